using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Xaml.Interactivity;

namespace Tabula.PWGClient
{
    // a page of the main tabs that wants to know when it is shown or hidden
    public interface ITabbedPage
    {
        void OnTabSelected();
        void OnTabUnselected();
    }

    // a group node of the hierarchy tree (StructureGroup, OutputSurfaceGroup)
    public class HierarchyItem : BasePropertyChanged
    {
        public string Title { get; set; }

        public ObservableCollection<object> Items { get; set; } = new ObservableCollection<object>();

        bool _is_expanded;
        public bool IsExpanded
        {
            get { return _is_expanded; }
            set
            {
                if (_is_expanded == value) return;
                _is_expanded = value;
                RaisePropertyChanged(nameof(IsExpanded));
            }
        }

        public virtual FontWeight FontWeight { get { return FontWeight.Normal; } }

        public virtual double FontSize { get { return 12; } }

        public virtual ObservableCollection<MenuItem> MenuItems { get { return new ObservableCollection<MenuItem>(); } }

        public override string ToString() => Title;
    }

    // an icon of the running module, by name (see App.GetIcon)
    public class UserBitmap : ContentControl
    {
        public static readonly StyledProperty<string> PathProperty = AvaloniaProperty.Register<UserBitmap, string>(nameof(Path));

        public string Path
        {
            get => GetValue(PathProperty);
            set => SetValue(PathProperty, value);
        }

        static UserBitmap()
        {
            PathProperty.Changed.AddClassHandler<UserBitmap>((c, e) => c.Content = new Image { Source = LoadBitmap(c.Path, 64) });
        }

        public static Bitmap LoadBitmap(string icon, int width)
        {
            var bytes = App.GetIcon(icon);
            if (bytes == null) return null;
            try
            {
                using var stream = new MemoryStream(bytes);
                return Bitmap.DecodeToWidth(stream, width);
            }
            catch { return null; }
        }
    }

    // binds a TextBox's text to a value that is written back only when the box loses the focus
    // (a styled element, so that its binding takes the TextBox's data context even when bound before it is attached)
    public class LostFocusUpdateBindingBehavior : StyledElement, IBehavior
    {
        public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<LostFocusUpdateBindingBehavior, string>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public AvaloniaObject AssociatedObject { get; private set; }

        TextBox TextBox => AssociatedObject as TextBox;

        static LostFocusUpdateBindingBehavior()
        {
            TextProperty.Changed.AddClassHandler<LostFocusUpdateBindingBehavior>((b, e) => { if (b.TextBox != null) b.TextBox.Text = b.Text; });
        }

        public void Attach(AvaloniaObject associatedObject)
        {
            AssociatedObject = associatedObject;
            Bind(DataContextProperty, TextBox.GetObservable(DataContextProperty));
            TextBox.Text = Text;
            TextBox.LostFocus += OnLostFocus;
        }

        public void Detach()
        {
            if (TextBox != null)
                TextBox.LostFocus -= OnLostFocus;
            AssociatedObject = null;
        }

        void OnLostFocus(object sender, RoutedEventArgs e) => Text = TextBox.Text;
    }

    // a choice field shown as a drop-down of its Choices (Key/Value), selecting its value
    public class ChoiceSelectorField : UserControl
    {
        public ChoiceSelectorField()
        {
            var choices = new ComboBox
            {
                SelectedValueBinding = new Binding("Key"),
                DisplayMemberBinding = new Binding("Value"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            choices.Classes.Add("property");
            choices.Bind(ComboBox.ItemsSourceProperty, new Binding("Choices"));
            choices.Bind(ComboBox.SelectedValueProperty, new Binding("value"));
            Content = choices;
        }
    }
}
