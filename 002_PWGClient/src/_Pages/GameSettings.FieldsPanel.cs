/*
 * Builds, in code, a view of settings fields: a one-column grid holds a vertical stack with the
 * normal field list, followed by an expander holding the advanced field list. Both lists come from
 * BuildFieldsList, and every binding path resolves against the DataContext that the returned
 * control inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons.Avalonia;

namespace Tabula.PWGClient
{
    /// <summary>
    /// Interaction logic for GameSettings.
    /// </summary>
    public partial class GameSettings : UserControl
    {
        /// <summary>
        /// Builds the panel that lists the normal fields and, inside an expander, the advanced fields.
        /// </summary>
        private static Control BuildFieldsPanel()
        {
            // Only the stack is added, so it sits in row 0 by default.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                ColumnDefinitions = new ColumnDefinitions("*")
            };

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            grid.Children.Add(stack);

            stack.Children.Add(BuildFieldsList("NormalFieldsShown"));

            var advanced = new Expander
            {
                Header = "Advanced",
                Margin = new Thickness(5, 0, 0, 0)
            };
            // The expander shows only while HasAdvancedFieldsShown is true.
            advanced.Bind(Visual.IsVisibleProperty, new Binding("HasAdvancedFieldsShown"));
            advanced.Content = BuildFieldsList("AdvancedFieldsShown");
            stack.Children.Add(advanced);

            return grid;
        }

        /// <summary>
        /// Builds a list of fields bound to the given collection path.
        /// </summary>
        private static ItemsControl BuildFieldsList(string itemsPath)
        {
            var list = new ItemsControl
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
            };
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            Grid.SetRow(list, 4);
            // Both lists share this one HasFields flag.
            list.Bind(Visual.IsVisibleProperty, new Binding("HasFields"));
            list.ItemTemplate = new FuncDataTemplate<object>((item, scope) =>
            {
                var content = new ContentControl();
                // An empty Binding binds to the item itself, so the item's own data template picks
                // its look.
                content.Bind(ContentControl.ContentProperty, new Binding());
                return content;
            });

            return list;
        }
    }
}
