using Avalonia;
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;
using Tabula.PWGClient.Behaviors;

namespace Tabula.PWGClient.Controls
{
    public partial class StringPropertyView : UserControl
    {
        public StringPropertyView()
        {
            InitializeComponent();
        }
    }
}
