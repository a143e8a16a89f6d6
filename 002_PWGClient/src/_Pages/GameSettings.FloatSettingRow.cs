/*
 * Builds in code the control tree for one editable decimal setting, and every shown piece gets its
 * content from bindings against the row's data context. A 3:7 grid holds a label column and a
 * value column. The tooltip icon, label text, enabled state, value and description each bind to
 * that context, several through converters looked up by name with FindConverter. The value does
 * not bind to the text box's own Text; it goes through a behavior attached to the box.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Tabula.PWGClient;

public partial class GameSettings : UserControl {

    private const MaterialIconKind SettingTooltipIconKind = (MaterialIconKind)3946;

    // One row of a decimal setting: label with tooltip icon on the left, value editor and description on the right.
    private Control BuildFloatSettingRow() {
        // Star sizing splits the width 3 to 7, so a 1000 px row gives 300 px to the label and 700
        // px to the value.
        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions {
                new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(7, GridUnitType.Star))
            }
        };

        var labelPanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(labelPanel, 0);
        grid.Children.Add(labelPanel);

        var tooltipIcon = new MaterialIcon {
            Kind = SettingTooltipIconKind,
            Margin = new Thickness(0, 5, 5, 5)
        };
        tooltipIcon.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        // A zero delay shows the tooltip as soon as the pointer rests on the icon.
        ToolTip.SetShowDelay(tooltipIcon, 0);
        // Opacity, unlike visibility, does not change layout, so the icon keeps its space and
        // labels line up whether or not a tooltip exists.
        tooltipIcon.Bind(Visual.OpacityProperty, new Binding("HasTooltip") { Converter = FindConverter("BoolToOpacityConverter") });
        labelPanel.Children.Add(tooltipIcon);

        var label = new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left,
            Padding = new Thickness(20, 20, 20, 20),
            FontSize = 14,
            Width = 200,
            MinWidth = 200
        };
        label.Classes.Add("property");
        // A binding with no path binds to the whole data context, so LabelConverter receives the
        // entire setting object.
        label.Bind(TextBlock.TextProperty, new Binding { Converter = FindConverter("LabelConverter") });
        labelPanel.Children.Add(label);

        var valuePanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(valuePanel, 1);
        grid.Children.Add(valuePanel);

        var valueBox = new TextBox {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 100
        };
        valueBox.Classes.Add("property");
        valueBox.Bind(InputElement.IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));
        var updateBehavior = new LostFocusUpdateBindingBehavior();
        // The value binds to the behavior's Text property, not the box's, so the behavior stands
        // between typed text and the source value.
        updateBehavior.Bind(LostFocusUpdateBindingBehavior.TextProperty, new Binding("value") { Converter = FindConverter("FloatConverter2") });
        Interaction.GetBehaviors(valueBox).Add(updateBehavior);
        valuePanel.Children.Add(valueBox);

        var info = new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        info.Bind(TextBlock.TextProperty, new Binding("info"));
        valuePanel.Children.Add(info);

        return grid;
    }
}
