/*
 * Builds, in code, a two-column row that shows and edits one numeric rule, with every control
 * bound to properties of whatever DataContext the row inherits. The text box and the slider both
 * bind the same "value" property, so an edit made in either one reaches the other through that
 * shared source. Both editors are enabled only while IsRuleAndSelectedPresetEditable is true. The
 * converters are fetched with FindResource at build time, so they must be reachable from this
 * control when the method runs.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Reactive.Subjects;

namespace Tabula.PWGClient;

public partial class GameSettings : UserControl
{
    // Row for a numeric rule: label with help icon on the left, value editor, slider and info on the right
    private Control BuildFloatRuleRow()
    {
        // Star widths split the row 30/70, so a row 1000 pixels wide gives 300 to the label and
        // 700 to the editors.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,7*")
        };

        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        Grid.SetColumn(labelPanel, 0);

        var helpIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.HelpCircleOutline,
            Margin = new Thickness(0, 5, 5, 5)
        };
        helpIcon.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        ToolTip.SetShowDelay(helpIcon, 0);
        // Opacity, unlike visibility, leaves the icon's space in the layout, so labels stay
        // aligned whether or not a rule has a tooltip.
        helpIcon.Bind(Visual.OpacityProperty, new Binding("HasTooltip")
        {
            Converter = (IValueConverter)this.FindResource("BoolToOpacityConverter")
        });
        labelPanel.Children.Add(helpIcon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left,
            Padding = new Thickness(20),
            FontSize = 14,
            Width = 200,
            MinWidth = 200
        };
        label.Classes.Add("property");
        // A binding with no path passes the whole DataContext, so LabelConverter receives the rule
        // object itself.
        label.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = (IValueConverter)this.FindResource("LabelConverter")
        });
        labelPanel.Children.Add(label);

        grid.Children.Add(labelPanel);

        var valuePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        Grid.SetColumn(valuePanel, 1);

        var valueBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 100
        };
        valueBox.Classes.Add("property");
        valueBox.Bind(InputElement.IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));
        var updateOnLostFocus = new LostFocusUpdateBindingBehavior();
        // The binding to value sits on the behavior, not on the TextBox's own Text property, and
        // passes through FloatConverter2.
        updateOnLostFocus.Bind(LostFocusUpdateBindingBehavior.TextProperty, new Binding("value")
        {
            Converter = (IValueConverter)this.FindResource("FloatConverter2")
        });
        Interaction.GetBehaviors(valueBox).Add(updateOnLostFocus);
        valuePanel.Children.Add(valueBox);

        var slider = new Slider
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 200
        };
        slider.Bind(Slider.MinimumProperty, new Binding("min"));
        slider.Bind(Slider.MaximumProperty, new Binding("max"));
        // TwoWay lets dragging write back to value, while min and max set the slider's range.
        slider.Bind(Slider.ValueProperty, new Binding("value") { Mode = BindingMode.TwoWay });
        slider.Bind(InputElement.IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));
        valuePanel.Children.Add(slider);

        var info = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        info.Bind(TextBlock.TextProperty, new Binding("info"));
        valuePanel.Children.Add(info);

        grid.Children.Add(valuePanel);

        // No DataContext is set here, so the bindings resolve only once the caller puts the grid
        // under a rule's context.
        return grid;
    }
}
