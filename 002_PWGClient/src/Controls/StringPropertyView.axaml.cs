/*
 * Code-behind for a string property editor; its constructor just loads the markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;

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
