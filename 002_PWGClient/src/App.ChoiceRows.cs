/*
 * Builds Avalonia controls for property rows that pick one value from a set. Each row is a grid
 * with a fixed 70-unit label column and a stretching editor column, and both row builders share
 * CreatePropertyLabel. The rows bind by path to their data context, which must expose Label and
 * tooltip, and for the combo box also Choices and value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Tabula.PWGClient;

public partial class App : Avalonia.Application
{
    // Label shown in the first column of a property row, with its tooltip and converted text.
    private TextBlock CreatePropertyLabel()
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 0);
        label.Classes.Add("property");
        label.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        label.Bind(TextBlock.TextProperty, new Binding("Label")
        {
            Converter = this.FindResource("LabelConverter") as IValueConverter
        });
        return label;
    }

    internal Control BuildChoicePropertyRow()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*") };
        row.Children.Add(CreatePropertyLabel());

        var choices = new ComboBox
        {
            FontWeight = FontWeight.Medium,
            FontSize = 8,
            IsTextSearchEnabled = true,
            SelectedValueBinding = new Binding("Key"),
            DisplayMemberBinding = new Binding("Value"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(choices, 1);
        choices.Classes.Add("property");
        choices.Bind(ComboBox.ItemsSourceProperty, new Binding("Choices"));
        choices.Bind(ComboBox.SelectedValueProperty, new Binding("value"));
        row.Children.Add(choices);

        return row;
    }

    internal Control BuildChoiceSelectorPropertyRow()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*") };
        row.Children.Add(CreatePropertyLabel());

        // The selector gets no bindings here, so it works from the data context it inherits from
        // the row.
        var selector = new ChoiceSelectorField();
        Grid.SetColumn(selector, 1);
        row.Children.Add(selector);

        return row;
    }

    internal Control BuildStackedLayout()
    {
        // The first two rows size to their content and the third takes the remaining height.
        return new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
    }

    internal Control BuildSecondStackedLayout()
    {
        return new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
    }
}
