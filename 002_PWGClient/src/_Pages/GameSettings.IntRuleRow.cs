/*
 * Builds the control tree for one integer-rule row as a two-column grid, with a label column
 * holding an info icon and a bold label, and a value column holding an editable box and an info
 * text. Every binding uses a relative path or no path, so it resolves against whatever data
 * context the returned grid receives from its caller. The converters come from resources looked up
 * from this control, so they must be reachable from it when the row is built.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Newtonsoft.Json.Linq;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Xaml.Interactivity;
using Avalonia.Controls.Presenters;

namespace Tabula.PWGClient
{
    /// <summary>
    /// a window to collect all game settings in an accessible place
    /// </summary>
    public partial class GameSettings : UserControl
    {
        /// <summary>
        /// row for an integer rule: label with tooltip icon, editable value and info text
        /// </summary>
        private Control BuildIntRuleView()
        {
            // Star sizes 3 and 7 split the width 30/70, so a 1000-pixel row gives 300 pixels to
            // the label column and 700 to the value column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(7, GridUnitType.Star))
                }
            };

            // label column
            var labelPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(labelPanel, 0);
            grid.Children.Add(labelPanel);

            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.InformationOutline,
                Margin = new Thickness(0, 5, 5, 5)
            };
            // The icon and the label both show the item's tooltip with zero delay. The icon's
            // opacity comes from HasTooltip through the converter, and because opacity does not
            // affect layout, the icon keeps its space either way.
            icon.Bind(ToolTip.TipProperty, new Binding("tooltip"));
            ToolTip.SetShowDelay(icon, 0);
            icon.Bind(Visual.OpacityProperty, new Binding("HasTooltip")
            {
                Converter = (IValueConverter)this.FindResource("BoolToOpacityConverter")
            });
            labelPanel.Children.Add(icon);

            var label = new TextBlock();
            label.Classes.Add("property");
            // A binding with no path passes the whole data context to LabelConverter, which
            // produces the label text.
            label.Bind(TextBlock.TextProperty, new Binding
            {
                Converter = (IValueConverter)this.FindResource("LabelConverter")
            });
            label.FontWeight = FontWeight.Bold;
            label.Bind(ToolTip.TipProperty, new Binding("tooltip"));
            ToolTip.SetShowDelay(label, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Left;
            label.TextAlignment = TextAlignment.Left;
            label.Padding = new Thickness(20, 20, 20, 20);
            label.FontSize = 14;
            // Fixed and minimum width of 200 with 20-pixel padding on each side leaves 160 pixels
            // for the text.
            label.Width = 200;
            label.MinWidth = 200;
            labelPanel.Children.Add(label);

            // value column
            var valuePanel = new StackPanel();
            Grid.SetColumn(valuePanel, 1);
            valuePanel.Orientation = Orientation.Horizontal;
            grid.Children.Add(valuePanel);

            var valueBox = new TextBox();
            valueBox.Classes.Add("property");
            valueBox.VerticalAlignment = VerticalAlignment.Center;
            valueBox.HorizontalAlignment = HorizontalAlignment.Left;
            valueBox.Width = 100;
            // The box is disabled whenever the rule or the selected preset is not editable.
            valueBox.Bind(InputElement.IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));

            // The value binding and its IntConverter sit on the attached behavior, not on the
            // box's Text property, so that behavior decides when edits reach the source.
            var updateBehavior = new LostFocusUpdateBindingBehavior();
            updateBehavior.Bind(LostFocusUpdateBindingBehavior.TextProperty, new Binding("value")
            {
                Converter = (IValueConverter)this.FindResource("IntConverter")
            });
            Interaction.GetBehaviors(valueBox).Add(updateBehavior);
            valuePanel.Children.Add(valueBox);

            var info = new TextBlock();
            info.Bind(TextBlock.TextProperty, new Binding("info"));
            info.VerticalAlignment = VerticalAlignment.Center;
            info.FontSize = 12;
            valuePanel.Children.Add(info);

            return grid;
        }
    }
}
