/*
 * Builds two Avalonia control trees in code for the App's templates. The cursor tree is an
 * expanded Expander holding a two-column grid of text boxes bound to position.x and position.y of
 * the data context. The projection surface tree is a two-row grid whose second row holds an
 * expanded Expander with an empty vertical panel. Each Build ignores its IServiceProvider and
 * returns the root control as object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Xaml.Interactivity;

namespace Tabula.PWGClient;

public partial class App : Application
{
    private class CursorTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            var expander = new Expander
            {
                Header = "Cursor",
                ExpandDirection = ExpandDirection.Down,
                IsExpanded = true,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            expander.Content = panel;

            var grid = new Grid();
            panel.Children.Add(grid);
            // Two equal star columns give each coordinate box half the width, with x in column 0
            // and y in column 1.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(1, GridUnitType.Star)
            };

            grid.Children.Add(CreateCoordinateBox(0, "position.x"));
            grid.Children.Add(CreateCoordinateBox(1, "position.y"));

            return expander;
        }

        /// <summary>
        /// The binding targets the behavior's TextProperty rather than the TextBox itself, so how
        /// edits reach the bound source is up to that behavior.
        /// </summary>
        private static TextBox CreateCoordinateBox(int column, string path)
        {
            var textBox = new TextBox
            {
                Margin = new Thickness(10, 10, 10, 10),
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(textBox, column);

            var behavior = new LostFocusUpdateBindingBehavior();
            behavior.Bind(LostFocusUpdateBindingBehavior.TextProperty, new Binding(path)
            {
                Converter = Application.Current?.FindResource("FloatConverter2") as IValueConverter
            });
            Interaction.GetBehaviors(textBox).Add(behavior);

            return textBox;
        }
    }

    private class ProjectionSurfaceTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(1, GridUnitType.Star)
                }
            };

            var expander = new Expander
            {
                Header = "Projection Surface #0",
                ExpandDirection = ExpandDirection.Down,
                IsExpanded = true,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Row 0 is Auto-sized and stays empty, so it takes no height, and the expander in row
            // 1 fills the remaining space.
            Grid.SetRow(expander, 1);
            grid.Children.Add(expander);

            expander.Content = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 10, 0, 0)
            };

            return grid;
        }
    }
}
