/*
 * Builds the bool and string setting rows. Each binds its editor to the field's value and disables
 * it unless IsRuleAndSelectedPresetEditable is true. BuildSettingRow then wraps the editor in a
 * 3:7 grid, with an info icon and the label on the left and the editor and info text on the right.
 * All bindings resolve against the row's data context, and the converters are looked up by key
 * among the resources.
 */
using Avalonia;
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
    private Control BuildBoolSettingRow()
    {
        var editor = new CheckBox();
        editor.Bind(CheckBox.IsCheckedProperty, new Binding("value"));
        editor.VerticalAlignment = VerticalAlignment.Center;
        editor.HorizontalAlignment = HorizontalAlignment.Left;
        editor.Width = 100;
        editor.Margin = new Thickness(15, 0, 0, 0);
        editor.Bind(IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));
        return BuildSettingRow(editor);
    }

    private Control BuildStringSettingRow()
    {
        var editor = new TextBox();
        editor.Classes.Add("property");
        editor.Bind(TextBox.TextProperty, new Binding("value"));
        editor.VerticalAlignment = VerticalAlignment.Center;
        editor.HorizontalAlignment = HorizontalAlignment.Left;
        editor.Width = 200;
        editor.Bind(IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));
        return BuildSettingRow(editor);
    }

    private Control BuildSettingRow(Control editor)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,7*")
        };

        var labelPanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(labelPanel, 0);

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.InformationOutline,
            Margin = new Thickness(0, 5, 5, 5)
        };
        // The tooltip shows with no delay; without a tooltip the icon keeps its place in the
        // layout but BoolToOpacityConverter makes it fully transparent.
        icon.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        ToolTip.SetShowDelay(icon, 0);
        icon.Bind(Visual.OpacityProperty, new Binding("HasTooltip") { Converter = FindConverter("BoolToOpacityConverter") });
        labelPanel.Children.Add(icon);

        var label = new TextBlock();
        label.Classes.Add("property");
        // The binding has no path, so LabelConverter receives the whole field object rather than
        // one of its properties.
        label.Bind(TextBlock.TextProperty, new Binding { Converter = FindConverter("LabelConverter") });
        label.VerticalAlignment = VerticalAlignment.Center;
        label.FontWeight = FontWeight.Bold;
        label.HorizontalAlignment = HorizontalAlignment.Left;
        label.TextAlignment = TextAlignment.Left;
        label.Padding = new Thickness(20);
        label.FontSize = 14;
        label.Width = 200;
        label.MinWidth = 200;
        labelPanel.Children.Add(label);

        grid.Children.Add(labelPanel);

        var valuePanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(valuePanel, 1);
        valuePanel.Children.Add(editor);

        var info = new TextBlock();
        info.Bind(TextBlock.TextProperty, new Binding("info"));
        info.VerticalAlignment = VerticalAlignment.Center;
        info.FontSize = 12;
        valuePanel.Children.Add(info);

        grid.Children.Add(valuePanel);

        return grid;
    }

    private IValueConverter? FindConverter(string key)
        => this.FindResource(key) as IValueConverter;
}
