/*
 * On load, shows the selected module's HTML guide in an HTML panel, with the panel's base path set
 * to the module's guide folder, or a fallback message if that fails.
 */
namespace Tabula.PWGClient;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;

public partial class ModuleInfoWindow : Window
{
		public ModuleInfoWindow()
		{
				this.InitializeComponent();
		}

		protected override void OnLoaded(RoutedEventArgs e)
		{
				var module = MainWindowUI.Instance.SelectedModule;
				if (module is null)
				{
					base.OnLoaded(e);
					return;
				}

				try{
						TheArtOfDev.HtmlRenderer.Core.Handlers.TabulaExtensions.BaseUri = @module.GuideFolderPath;
						var html = FileSystem.ReadAllText(@module.GuideHtmlPath);
						this.html_panel.Text = "";
						this.html_panel.Text = html;
				}
				catch{
						// Any exception while setting the base path or reading the guide shows
						// this message instead.
						this.html_panel.Text = "<b style=\"color: white;\">Sorry, module info is not yet available :(</b>";
				}

				if (string.IsNullOrWhiteSpace(this.html_panel.GetHtml()))
				{
						this.html_panel.InvalidateMeasure();
						this.html_panel.InvalidateVisual();
				}

				base.OnLoaded(e);
		}

}
