// Stand-in for NetSparkleUpdater.UI.Avalonia (not served here): the UI factory the editor configures and the
// update window it closes on restart, which tells the newer version and downloads it on request.
using System.Threading;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NetSparkleUpdater.UI.Avalonia
{
    public class UIFactory
    {
        /// <summary>
        /// This stub ignores both release-notes templates because its window shows no release
        /// notes, while the real factory uses them to format the notes it displays.
        /// </summary>
        public UIFactory(WindowIcon applicationIcon, string releaseNotesSeparatorTemplate = "", string releaseNotesHTMLTemplate = "")
        {
            ApplicationIcon = applicationIcon;
        }

        public WindowIcon ApplicationIcon { get; }

        public IBrush UpdateWindowGridBackgroundBrush { get; set; }

        // the window here has no skip button
        public bool HideSkipButton { get; set; }

        internal void ShowUpdateAvailable(SparkleUpdater sparkle, AppCastItem item)
        {
            if (UpdateAvailableWindow.Instance == null)
                new UpdateAvailableWindow(sparkle, item, this).Show();
        }
    }

    public class UpdateAvailableWindow : Window
    {
        readonly CancellationTokenSource download_cts = new CancellationTokenSource();

        internal UpdateAvailableWindow(SparkleUpdater sparkle, AppCastItem item, UIFactory factory)
        {
            Title = "Software Update";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            if (factory.ApplicationIcon != null)
                Icon = factory.ApplicationIcon;

            var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var download = new Button { Content = "Download", HorizontalAlignment = HorizontalAlignment.Right };
            download.Click += async (s, e) =>
            {
                download.IsEnabled = false;
                status.Text = "Downloading...";
                string path = await sparkle.DownloadUpdate(item, download_cts.Token);
                status.Text = path != null ? $"Downloaded to {path}" : "The download did not succeed.";
            };
            Content = new Grid
            {
                Background = factory.UpdateWindowGridBackgroundBrush,
                Children =
                {
                    new StackPanel
                    {
                        Margin = new global::Avalonia.Thickness(15),
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock { Text = $"Version {item.Version} is available (this is {SparkleUpdater.InstalledVersion}).", TextWrapping = TextWrapping.Wrap },
                            status,
                            download,
                        }
                    }
                }
            };

            Instance = this;
            Closed += (s, e) =>
            {
                Instance = null;
                download_cts.Cancel();
            };
        }

        public static UpdateAvailableWindow Instance { get; private set; }
    }
}
