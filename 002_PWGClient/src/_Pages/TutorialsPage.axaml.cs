/*
 * Code-behind for a page that starts the tutorial-list download each time it loads, and opens a
 * tutorial's link when one of its buttons is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Tabula.PWG.SARGAME;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;

namespace Tabula.PWGClient
{
    public partial class TutorialsPage : UserControl
    {
        public TutorialsPage()
        {
            this.InitializeComponent();
        }
        protected override void OnLoaded(RoutedEventArgs e)
        {
            // Download the tutorials list
            TutorialEntry.DownloadTutorials();

            base.OnLoaded(e);
        }
        // ReSharper disable once AsyncVoidMethod
        private async void bt_tutorial_click(object sender, RoutedEventArgs args)
        {
            try
            {
                // The button's DataContext must be a TutorialEntry; if it is null, of another
                // type, or opening the URL throws, the exception is swallowed and the click does
                // nothing.
                App.OpenURL(((sender as Control).DataContext as TutorialEntry).tutorial_url);
            }
            catch
            {
                /* pass */
            }
        }
    }
}
