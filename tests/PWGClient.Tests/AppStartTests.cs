/*
 * Starts the editor's main window on the headless Avalonia platform with a fresh local data folder
 * and checks what the first start shows: the licence prompt, the Dashboard with its License tab
 * selected, the window title with the version, and the unlicensed state. StartEditor sets
 * XDG_DATA_HOME before the window is built. RunUntil then pumps the UI dispatcher so the start's
 * queued steps run between the checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Tabula.PWGClient;
using Xunit;

// the editor's own App runs the headless tests (one Avalonia application per test assembly)
[assembly: AvaloniaTestApplication(typeof(PWGClient.Tests.AppStartTests))]

namespace PWGClient.Tests
{
    public class AppStartTests
    {
        /// <summary>
        /// The headless test runner finds this static method through the assembly attribute above
        /// and builds the editor's App with default headless options.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        /// <summary>
        /// One folder per test run. The GUID in "N" format (32 hex digits, no dashes) keeps runs
        /// from sharing settings or logs.
        /// </summary>
        static readonly string DataHome = Path.Combine(Path.GetTempPath(), "sargame-editor-test-" + Guid.NewGuid().ToString("N"));

        // the editor keeps its folders (settings, log, licence) under the user's local data folder: a fresh one here
        static MainWindow StartEditor()
        {
            // This is set before the window is constructed, so the folders the editor makes at
            // start land under DataHome. The RootFolder assertion below depends on it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            var window = new MainWindow();
            window.Show();
            return window;
        }

        /// <summary>
        /// Polls done, running queued UI jobs every 20 ms, and gives up after 20 seconds without
        /// failing. The last RunJobs flushes work posted by the final step before the caller
        /// asserts.
        /// </summary>
        static void RunUntil(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < until)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(20);
            }
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public void Editor_starts_on_the_dashboard_and_shows_it_is_unlicensed()
        {
            var window = StartEditor();
            var view = window.GetVisualDescendants().OfType<MainView>().Single();

            // the start (App.OnStartup) ends asking for a licence: "No license found", then OK opens the Dashboard's License page
            Button ok = null;
            // Waits for a visible OK button inside any ProgressDialog and keeps it in ok for the
            // click below.
            RunUntil(() => (ok = window.GetVisualDescendants().OfType<ProgressDialog>().SelectMany(d => d.GetVisualDescendants().OfType<Button>())
                .FirstOrDefault(b => b.IsEffectivelyVisible && b.Content as string == "OK")) != null);
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("No license found.") == true);
            // Raising Button.ClickEvent directly acts as a press without any pointer input.
            ok.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            RunUntil(() => view.page_dashboard.FindControl<TabItem>("tab_license").IsSelected);

            Assert.Equal("S-ARGAME Editor (" + MainWindowUI.Instance.Version + ")", window.Title);
            Assert.Same(view.tab_dashboard, view.maintab.SelectedItem);
            Assert.StartsWith(Path.Combine(DataHome, "sargame", "Editor"), App.Local.RootFolder);

            RunUntil(() => view.page_dashboard.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Unlicensed\n"));
            var page = view.page_dashboard.GetVisualDescendants().OfType<LicensePage>().Single();
            Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Unlicensed\n");
            Assert.False(MainWindowUI.Instance.IsLicensed);
            window.Close();
        }
    }
}
