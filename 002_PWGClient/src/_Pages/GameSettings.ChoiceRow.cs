/*
 * Builds one settings row for a rule whose value is picked from a fixed list, as a two-column grid
 * split 3:7 with a label on the left and a drop-down plus info text on the right. No data context
 * is set here, so every binding resolves against whatever object the host gives the row. The
 * converters are looked up by resource key from this control, and a missing key leaves that
 * binding without a converter.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Tabula.PWGClient;

public partial class GameSettings : UserControl
{
    private Control BuildChoicePropertyRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(7, GridUnitType.Star))
            }
        };

        var labelPanel = new StackPanel();
        grid.Children.Add(labelPanel);
        labelPanel.Orientation = Orientation.Horizontal;
        Grid.SetColumn(labelPanel, 0);

        var infoIcon = new MaterialIcon();
        labelPanel.Children.Add(infoIcon);
        infoIcon.Kind = MaterialIconKind.InformationOutline;
        infoIcon.Margin = new Thickness(0, 5, 5, 5);
        // The tooltip shows with no delay, and opacity rather than visibility hides the icon when
        // there is no tooltip, so the icon keeps its space and the label never shifts sideways.
        infoIcon.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        ToolTip.SetShowDelay(infoIcon, 0);
        infoIcon.Bind(Visual.OpacityProperty, new Binding("HasTooltip")
        {
            Converter = this.FindResource("BoolToOpacityConverter") as IValueConverter
        });

        var label = new TextBlock();
        labelPanel.Children.Add(label);
        label.Classes.Add("property");
        // With no path, the binding hands the whole bound object to the converter, which derives
        // the label text from it.
        label.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = this.FindResource("LabelConverter") as IValueConverter
        });
        label.VerticalAlignment = VerticalAlignment.Center;
        label.FontWeight = FontWeight.Bold;
        label.HorizontalAlignment = HorizontalAlignment.Left;
        label.TextAlignment = TextAlignment.Left;
        label.Padding = new Thickness(20, 20, 20, 20);
        label.FontSize = 14;
        label.Width = 200;
        label.MinWidth = 200;

        var valuePanel = new StackPanel();
        grid.Children.Add(valuePanel);
        Grid.SetColumn(valuePanel, 1);
        valuePanel.Orientation = Orientation.Horizontal;

        var choices = new ComboBox();
        valuePanel.Children.Add(choices);
        choices.Classes.Add("property");
        choices.IsTextSearchEnabled = true;
        choices.HorizontalAlignment = HorizontalAlignment.Left;
        choices.VerticalAlignment = VerticalAlignment.Center;
        choices.Width = 200;
        // Each item in Choices must expose Key and Value: the selected item's Key is matched
        // against and written to value, and Value is the text shown.
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        choices.Bind(ComboBox.SelectedValueProperty, new Binding("value"));
        choices.SelectedValueBinding = new Binding("Key");
        choices.DisplayMemberBinding = new Binding("Value");
        // The drop-down is disabled, but still shows its value, whenever the rule or selected
        // preset cannot be edited.
        choices.Bind(InputElement.IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));

        var info = new TextBlock();
        valuePanel.Children.Add(info);
        info.Bind(TextBlock.TextProperty, new Binding("info"));
        info.VerticalAlignment = VerticalAlignment.Center;
        info.FontSize = 12;

        return grid;
    }
}
