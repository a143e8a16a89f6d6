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
    public class LostFocusUpdateBindingBehavior : Behavior<TextBox>
    {
        public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<LostFocusUpdateBindingBehavior, string>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        static LostFocusUpdateBindingBehavior()
        {
            TextProperty.Changed.AddClassHandler<LostFocusUpdateBindingBehavior>((b, e) => { if (b.AssociatedObject != null) b.AssociatedObject.Text = b.Text; });
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Text = Text;
            AssociatedObject.LostFocus += OnLostFocus;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.LostFocus -= OnLostFocus;
            base.OnDetaching();
        }

        void OnLostFocus(object sender, RoutedEventArgs e) => Text = AssociatedObject.Text;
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
