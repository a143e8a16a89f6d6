/*
 * Builds, in code, the visual tree that shows one entity. It has a header with an optional icon, a
 * bold name and a lock tool, then a separator line, then a body listing the entity's groups. Every
 * binding is a path on the DataContext (HasIcon, icon, Name, HasVisual, IsLocked, Groups,
 * HasFields), so the same tree serves any object that exposes those members. Brushes and the
 * converter are fetched with FindResource while the tree is built, so they must already be in the
 * application's resources when BuildEntityView runs.
 */
namespace Tabula.PWGClient;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Returns a ContentControl whose Content is bound to its own DataContext. Each item from
    /// Groups is therefore shown by whichever data template matches that item, not by a fixed
    /// layout.
    /// </summary>
    private Control BuildBoundContent()
    {
        var content = new ContentControl();
        content.Bind(ContentControl.ContentProperty, new Binding());
        return content;
    }

    private Control BuildEntityView()
    {
        // Row 0 holds the header, row 1 is a 2-pixel band filled by the separator rectangle, and
        // row 2 gives the remaining height to the body.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,2,*") };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(5)
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var title = new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true };
        header.Children.Add(title);

        var iconBox = new Viewbox
        {
            Width = 32,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconBox.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
        title.Children.Add(iconBox);

        var icon = new UserBitmap
        {
            Height = 32,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(3)
        };
        // The bitmap and its Viewbox both follow HasIcon, so no 32-pixel space is kept for an
        // entity without an icon.
        icon.Bind(UserBitmap.PathProperty, new Binding("icon"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("HasIcon"));
        iconBox.Child = icon;

        var name = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(3)
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Children.Add(name);

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(tools, 1);
        header.Children.Add(tools);

        // The Tag is what marks this viewbox when bt_entity_tools_button receives it as the sender
        // of a press.
        var lockTool = new Viewbox { Tag = "lock" };
        lockTool.Classes.Add("toolicon");
        lockTool.PointerPressed += bt_entity_tools_button;
        lockTool.Bind(Visual.IsVisibleProperty, new Binding("HasVisual"));
        tools.Children.Add(lockTool);

        var lockIcon = new MaterialIcon { Kind = MaterialIconKind.Lock };
        lockIcon.Classes.Add("toolicon");
        // The foreground follows IsLocked through the converter resource, with RedColor as its
        // parameter. A resource of another type makes this cast throw while the view is being
        // built.
        lockIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("IsLocked")
        {
            Converter = (IValueConverter)this.FindResource("BoolToColorToggleConverter"),
            ConverterParameter = this.FindResource("RedColor")
        });
        lockIcon.Background = (IBrush)this.FindResource("FakeBackground");
        lockTool.Child = lockIcon;

        var separator = new Rectangle { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(separator, 1);
        separator.Fill = (IBrush)this.FindResource("SukiPrimaryColor");
        root.Children.Add(separator);

        var body = new StackPanel { Orientation = Orientation.Vertical };
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        var groups = new ItemsControl
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBoundContent())
        };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
        Grid.SetRow(groups, 4);
        // The whole group list is hidden when HasFields is false.
        groups.Bind(Visual.IsVisibleProperty, new Binding("HasFields"));
        body.Children.Add(groups);

        return root;
    }
}
