/*
 * Builds the rows of a property editor for bool, text, color and file fields. Each Build method
 * makes its own editor control and hands it to CreatePropertyRow, which puts a label in a fixed
 * 70-pixel left column and the editor in a star column that takes the remaining width. Every
 * binding is a path on the row's inherited data context, so one row layout serves whatever field
 * object it is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;


namespace Tabula.PWGClient;

public partial class App : Application
{
    private Grid CreatePropertyRow(Control editor)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(70d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
            }
        };

        var label = new TextBlock();
        Grid.SetColumn(label, 0);
        label.Classes.Add("property");
        // The tooltip reads the "tooltip" path, while the label text reads "Label" through
        // LabelConverter rather than showing it as-is.
        label.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        label.Bind(TextBlock.TextProperty, new Binding("Label") { Converter = FindConverter("LabelConverter") });
        label.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(label);

        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);

        return grid;
    }

    internal Control BuildBoolFieldRow()
    {
        // No binding is set here, so the field control depends only on the data context it
        // inherits from the row.
        return CreatePropertyRow(new BoolCardsField());
    }

    internal Control BuildTextFieldRow()
    {
        var textBox = new TextBox();
        textBox.Classes.Add("property");
        textBox.Bind(TextBox.TextProperty, new Binding("value"));
        textBox.VerticalAlignment = VerticalAlignment.Center;

        return CreatePropertyRow(textBox);
    }

    internal Control BuildColorFieldRow()
    {
        // All the optional parts of the picker's view are switched off in this initializer.
        var colorPicker = new ColorPicker
        {
            Margin = new Thickness(10d, 10d, 10d, 10d),
            VerticalAlignment = VerticalAlignment.Center,
            IsHexInputVisible = false,
            ColorModel = ColorModel.Hsva,
            ColorSpectrumShape = ColorSpectrumShape.Box,
            IsComponentSliderVisible = false,
            IsColorPaletteVisible = false,
            IsColorComponentsVisible = false,
            IsColorModelVisible = false,
            IsAccentColorsVisible = false,
            IsColorSpectrumVisible = false
        };
        // The bound value passes through HexColorConverterRGBA before it reaches the picker's
        // Color.
        colorPicker.Bind(ColorView.ColorProperty, new Binding("value") { Converter = FindConverter("HexColorConverterRGBA") });

        return CreatePropertyRow(colorPicker);
    }

    // the file's path, and a button opening the file picker
    internal Control BuildFileFieldRow()
    {
        var button = new Button { Content = "...", HorizontalAlignment = HorizontalAlignment.Right };
        button.Bind(ToolTip.TipProperty, new Binding("title"));
        button.Click += bt_entity_file_field_button;

        // Long paths are cut with an ellipsis instead of widening the row.
        var path = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        path.Bind(TextBlock.TextProperty, new Binding("value"));

        var panel = new DockPanel();
        // The button docks right and is added first; the path, added last, fills the space left
        // over.
        DockPanel.SetDock(button, Dock.Right);
        panel.Children.Add(button);
        panel.Children.Add(path);

        return CreatePropertyRow(panel);
    }
}
