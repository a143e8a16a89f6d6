/*
 * Builds property-editor rows in code. Each row is a two-column grid: a label bound to the item's
 * Label and tooltip, with an editor in the second column. Integer and float rows share one
 * text-box builder and differ only in the converter resource key. Boolean rows bind a check box
 * straight to value. Converters are looked up from the application resources by key when a
 * template is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater;
using Avalonia.Threading;

namespace Tabula.PWGClient;

public partial class App : Application
{
    /// <summary>
    /// A missing key, or a resource that is not a converter, gives null, and the bindings below
    /// then run without a converter.
    /// </summary>
    private IValueConverter? FindConverter(string key)
    {
        return this.FindResource(key) as IValueConverter;
    }

    private Grid CreatePropertyGrid()
    {
        // The label column is fixed at 70 pixels, and the editor takes the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*") };

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(label);
        Grid.SetColumn(label, 0);
        label.Classes.Add("property");
        label.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        label.Bind(TextBlock.TextProperty, new Binding("Label") { Converter = FindConverter("LabelConverter") });

        return grid;
    }

    private Control BuildTextPropertyTemplate(string converterKey)
    {
        var grid = CreatePropertyGrid();

        var textBox = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(textBox);
        Grid.SetColumn(textBox, 1);
        textBox.Classes.Add("property");

        var behavior = new LostFocusUpdateBindingBehavior();
        // The binding's source is the TextBox, so the path follows the box's current DataContext.
        // The behavior therefore sees the value of whatever item the row is showing.
        behavior.Bind(LostFocusUpdateBindingBehavior.TextProperty, new Binding("DataContext.value") { Source = textBox, Converter = FindConverter(converterKey) });
        Interaction.GetBehaviors(textBox).Add(behavior);

        return grid;
    }

    private Control BuildIntegerPropertyTemplate()
    {
        return BuildTextPropertyTemplate("IntConverter");
    }

    private Control BuildFloatPropertyTemplate()
    {
        return BuildTextPropertyTemplate("FloatConverter2");
    }

    private Control BuildBooleanPropertyTemplate()
    {
        var grid = CreatePropertyGrid();

        var checkBox = new CheckBox
        {
            Margin = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        grid.Children.Add(checkBox);
        Grid.SetColumn(checkBox, 1);
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("value"));

        return grid;
    }
}
