/*
 * Avalonia window that loads its XAML layout on construction and closes when its OK handler fires.
 */
namespace Tabula.PWGClient;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;

public partial class MessageBox : Window
{
		public MessageBox()
		{
				this.InitializeComponent();
		}

		private void InitializeComponent()
		{
		    AvaloniaXamlLoader.Load(this);
		}

		private void bt_ok(object sender, RoutedEventArgs args)
		{
				this.Close();
		}

}
