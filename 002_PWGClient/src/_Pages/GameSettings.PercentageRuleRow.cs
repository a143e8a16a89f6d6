/*
 * Builds in code the visual template for one percentage-rule settings row and returns it as a
 * two-column grid. The left column holds a tooltip icon and a bold label, and the right column
 * holds a text box, a slider and an info line. Every binding is a path relative to the grid's
 * DataContext, so the same template shows whichever rule object is assigned to it. Converters are
 * looked up by resource key from this control, so those resources must be reachable from here when
 * the template is built.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using Tabula.PWGClient.Controls;
using System.Reactive;
using LicenseActivatorLib_Net_Standard;
using System.Collections.Immutable;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ReactiveUI;
using System.Reactive;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Net.Http;
using Material.Icons;
using System.Runtime;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Xaml.Interactivity;
using Material.Icons.Avalonia;

namespace Tabula.PWGClient
{
    public partial class GameSettings : UserControl
    {
        /// <summary>
        /// The grid is built without a DataContext, so the bindings resolve only once the caller
        /// assigns a rule object to it or to an ancestor.
        /// </summary>
        private Control BuildPercentageRuleTemplate()
        {
            // Star sizing splits the width 3:7; for example, an 800 px row gives 240 px to the
            // label and 560 px to the value column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(7, GridUnitType.Star))
                }
            };

            // Label column
            var labelPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(labelPanel, 0);
            grid.Children.Add(labelPanel);

            var tooltipIcon = new MaterialIcon
            {
                Kind = SettingTooltipIconKind,
                Margin = new Thickness(0, 5, 5, 5)
            };
            labelPanel.Children.Add(tooltipIcon);
            tooltipIcon.Bind(ToolTip.TipProperty, new Binding("tooltip"));
            // A zero delay shows the tooltip as soon as the pointer rests on the icon.
            ToolTip.SetShowDelay(tooltipIcon, 0);
            // Hiding through opacity keeps the icon's space in layout, so labels stay at the same
            // offset whether or not a rule has a tooltip.
            tooltipIcon.Bind(Visual.OpacityProperty, new Binding("HasTooltip")
            {
                Converter = (IValueConverter)this.FindResource("BoolToOpacityConverter")
            });

            var labelText = new TextBlock();
            labelPanel.Children.Add(labelText);
            labelText.Classes.Add("property");
            // A binding with no path passes the whole DataContext to LabelConverter, not a single
            // property.
            labelText.Bind(TextBlock.TextProperty, new Binding
            {
                Converter = (IValueConverter)this.FindResource("LabelConverter")
            });
            labelText.VerticalAlignment = VerticalAlignment.Center;
            labelText.FontWeight = FontWeight.Bold;
            labelText.HorizontalAlignment = HorizontalAlignment.Left;
            labelText.TextAlignment = TextAlignment.Left;
            labelText.Padding = new Thickness(20, 20, 20, 20);
            labelText.FontSize = 14;
            labelText.Width = 200;
            labelText.MinWidth = 200;

            // Value column
            var valuePanel = new StackPanel();
            grid.Children.Add(valuePanel);
            Grid.SetColumn(valuePanel, 1);
            valuePanel.Orientation = Orientation.Horizontal;

            var valueBox = new TextBox();
            valuePanel.Children.Add(valueBox);
            valueBox.Classes.Add("property");
            valueBox.VerticalAlignment = VerticalAlignment.Center;
            valueBox.HorizontalAlignment = HorizontalAlignment.Left;
            valueBox.Width = 100;
            // The text box and the slider share this flag, so a rule can be edited only when it is
            // enabled.
            valueBox.Bind(InputElement.IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));

            var updateBehavior = new LostFocusUpdateBindingBehavior();
            // The value binding is set on the behavior attached to the box, not on the TextBox's
            // own Text property.
            updateBehavior.Bind(LostFocusUpdateBindingBehavior.TextProperty, new Binding("value")
            {
                Converter = (IValueConverter)this.FindResource("FloatToPercentageConverter"),
                ConverterParameter = new Binding("percentage_factor")
            });
            Interaction.GetBehaviors(valueBox).Add(updateBehavior);

            var valueSlider = new Slider();
            valuePanel.Children.Add(valueSlider);
            valueSlider.Bind(Slider.MinimumProperty, new Binding("min"));
            valueSlider.Bind(Slider.MaximumProperty, new Binding("max"));
            // The slider writes back to value as it moves, within the range set by min and max.
            valueSlider.Bind(Slider.ValueProperty, new Binding("value") { Mode = BindingMode.TwoWay });
            valueSlider.VerticalAlignment = VerticalAlignment.Center;
            valueSlider.Width = 200;
            valueSlider.Bind(InputElement.IsEnabledProperty, new Binding("IsRuleAndSelectedPresetEditable"));

            var infoText = new TextBlock();
            valuePanel.Children.Add(infoText);
            infoText.Bind(TextBlock.TextProperty, new Binding("info"));
            infoText.VerticalAlignment = VerticalAlignment.Center;
            infoText.FontSize = 12;

            return grid;
        }
    }
}
