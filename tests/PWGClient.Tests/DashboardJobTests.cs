/*
 * Drives the editor's Dashboard and shell through their real windows and handlers with no licence.
 * The tests cover the update check, Apps and Store tiles, module start and stop, scenarios,
 * package install and update, support requests, the License page and link opening. StartEditor
 * writes a settings file naming a packages folder and a local HTTP store served from the
 * repository's stubs. It also points XDG_DATA_HOME and the process-info file at a per-test folder,
 * then waits until the licence prompt is answered and the License tab is selected. Shim puts
 * scripts first in PATH to take the place of system commands, and Dispose closes the window,
 * restores PATH and stops the store.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Tabula.PWG.SARGAME;
using Tabula.PWGClient;
using Xunit;

namespace PWGClient.Tests
{
    // The Dashboard and shell jobs, driven through the editor's own windows and handlers (unlicensed: the stand-in refuses)
    public class DashboardJobTests : IDisposable
    {
        /// <summary>
        /// Five folders up from the test binaries is taken as the repository root, which holds the
        /// stubs folder with packages and store.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Its Major number is written into store entries by the tests that need packages offered
        /// for this program.
        /// </summary>
        static readonly Version Editor = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "sargame-dash-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// PATH as it was when the instance was built. Dispose puts it back after Shim has prefixed
        /// it.
        /// </summary>
        readonly string path = Environment.GetEnvironmentVariable("PATH");
        HttpListener store;
        MainWindow window;
        MainView view;

        public void Dispose()
        {
            window?.Close();
            Environment.SetEnvironmentVariable("PATH", path);
            store?.Close();
        }

        /// <summary>
        /// Serves the repository's stub store with edit applied to the store text. The listener is
        /// kept so Dispose can close it, and the returned URL becomes store_url in the settings.
        /// </summary>
        string ServeStore(Func<string, string> edit)
        {
            store = StoreServer.Serve(Path.Combine(Repo, "stubs", "store"), edit, out var url);
            return url;
        }

        // the editor on a fresh local data folder whose settings name the packages folder and the store; the start
        // ends asking for a licence ("No license found.", answered OK) on the License tab
        void StartEditor(string packages = null, Func<string, string> store_xml = null)
        {
            // sargame.json is written into the editor's future settings folder before the editor
            // starts, so its first read finds packages_folder and store_url.
            Directory.CreateDirectory(Path.Combine(home, "sargame", "Editor", "settings"));
            File.WriteAllText(Path.Combine(home, "sargame", "Editor", "settings", "sargame.json"), Newtonsoft.Json.JsonConvert.SerializeObject(
                new { packages_folder = packages ?? Path.Combine(Repo, "stubs", "packages"), store_url = ServeStore(store_xml ?? (x => x)) }));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            // Process info goes into this test's own folder, so one test's module start is never
            // read by another. The licence-refused test checks that this file was never written.
            ProcessInfo.FilePath = Path.Combine(home, "process_info.json");
            new Tabula.LocalAppConfig();   // until the editor makes its own, no log of another test's (maybe deleted) folder
            window = new MainWindow();
            App.MainWindow = window;
            window.Show();
            view = window.GetVisualDescendants().OfType<MainView>().Single();
            // Either the prompt appears or the License tab is already selected. Only a visible
            // prompt is answered.
            RunUntil(() => HasText(window, "No license found.") || view.page_dashboard.tab_license.IsSelected);
            if (HasText(window, "No license found."))
                Answer("No license found.", "OK");
            // Waits until the SARGAME object has taken the packages folder from the settings above
            // and the License tab is selected. Every test therefore begins from a loaded state.
            RunUntil(() => App.SARGAME?.PackagesFolder == (packages ?? Path.Combine(Repo, "stubs", "packages")) && view.page_dashboard.tab_license.IsSelected);
        }

        // a command of the given name, first in PATH, running 'script'
        string Shim(string name, string script)
        {
            // A bin folder under the test home. It is returned so callers can put it first in
            // PATH.
            var bin = Directory.CreateDirectory(Path.Combine(home, "bin")).FullName;
            File.WriteAllText(Path.Combine(bin, name), "#!/bin/sh\n" + script + "\n");
            // Gives the owner read, write and execute, so the shell can run the script when it is
            // found through PATH.
            File.SetUnixFileMode(Path.Combine(bin, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return bin;
        }

        /// <summary>
        /// The same loop as the start test's, but with a timeout chosen by the caller. It never
        /// fails by itself, so callers assert afterwards.
        /// </summary>
        static void RunUntil(Func<bool> done, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(20);
            }
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// A substring match on visible TextBlocks, so a longer message, such as one with error
        /// codes after it, still matches.
        /// </summary>
        static bool HasText(Visual v, string text) => v.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text != null && t.Text.Contains(text));

        Button FindButton(Visual root, Func<Button, bool> which) => root.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && which(b));

        /// <summary>
        /// A button matches when a descendant TextBlock has exactly this text. This covers string
        /// content, which a button shows through a TextBlock.
        /// </summary>
        Button ButtonWithText(string text) => FindButton(window, b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

        Button ButtonWithTip(string tip) => FindButton(window, b => ToolTip.GetTip(b) as string == tip);

        static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // waits for a message, then clicks the button that answers it
        void Answer(string message, string button)
        {
            // Waits for both the message and the button, so the click never lands on a null button
            // while the dialog is still building.
            RunUntil(() => HasText(window, message) && ButtonWithText(button) != null);
            // On failure, the message lists every visible text, joined with " | ", to show what
            // was on screen instead.
            Assert.True(HasText(window, message), message + " | " + string.Join(" | ", window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text)));
            Click(ButtonWithText(button));
            // A short wait, at most five seconds, for the dialog to close. Its outcome is not
            // asserted here.
            RunUntil(() => !HasText(window, message), 5);
        }

        [AvaloniaFact]
        public void Editor_update_check_reads_the_appcast_it_is_given()
        {
            StartEditor();
            var appcast = Path.Combine(home, "appcast.xml");
            // A feed with a single item at version 999.0, written to a local file.
            File.WriteAllText(appcast, "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel><item><enclosure url=\"editor.zip\" sparkle:version=\"999.0\"/></item></channel></rss>");
            // AppCastUrl is a private instance field of App. It is set by reflection to the file
            // URI of the local feed, so the check reads that feed.
            typeof(App).GetField("AppCastUrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(App.Instance, new Uri(appcast).ToString());
            App.Instance.CheckEditorUpdates();
            // The log line is the evidence that the feed was read and its version compared.
            RunUntil(() => File.ReadAllText(SARGAME.App.LogFile).Contains("UpdateDetected, latest_version=999.0"));
            Assert.Contains("UpdateDetected, latest_version=999.0", File.ReadAllText(SARGAME.App.LogFile));
        }

        [AvaloniaFact]
        public void Apps_tab_lists_the_sample_module_with_its_thumbnail_and_guide()
        {
            StartEditor();
            view.page_dashboard.tab_games.IsSelected = true;
            RunUntil(() => ButtonWithTip("Module Info") != null);
            // The thumbnail is the Image whose DataContext is the sample_game module. The
            // assertion needs its Source to have been loaded.
            var thumbnail = view.page_dashboard.GetVisualDescendants().OfType<Image>().First(i => i.DataContext is PackageModule m && m.id == "sample_game");
            Assert.NotNull(thumbnail.Source);

            Click(ButtonWithTip("Module Info"));
            RunUntil(() => window.OwnedWindows.OfType<ModuleInfoWindow>().Any(w => HasText(w, "A sample module")));
            var info = window.OwnedWindows.OfType<ModuleInfoWindow>().Single();
            Assert.True(HasText(info, "A sample module"));
            info.Close();
        }

        [AvaloniaFact]
        public void Starting_a_module_unlicensed_asks_for_the_last_configuration_then_lands_on_the_License_tab()
        {
            StartEditor();
            view.page_dashboard.tab_games.IsSelected = true;
            RunUntil(() => ButtonWithTip("Start the module") != null);
            // A last scenario and monitor are set so that StartModule offers to reuse them, which
            // brings up the question answered below.
            MainWindowUI.Instance.LastScenario = new ScenarioEntry() { id = "s", Name = "s" };
            MainWindowUI.Instance.LastMonitor = new Tabula.Unity.Display();

            Click(ButtonWithTip("Start the module"));
            Answer("Use last configuration?", "Yes");
            Answer("No license found.", "OK");
            Assert.True(view.page_dashboard.tab_license.IsSelected);
            // The licence check stops the start before a process is launched, so no process-info
            // file is written.
            Assert.False(File.Exists(ProcessInfo.FilePath));
            // The shared MainWindowUI instance is reset so that later tests do not get the reuse
            // question.
            MainWindowUI.Instance.LastScenario = null;
            MainWindowUI.Instance.LastMonitor = null;
        }

        // what StartModule does behind the licence check: scenario, monitor, process start, then the user connects and stops
        [AvaloniaFact]
        public async Task Behind_the_licence_check_the_module_starts_connects_shows_its_join_code_and_stops()
        {
            StartEditor();
            var module = App.SARGAME.Modules.Single(m => m.id == "sample_game");

            // The chooser's task completes when a scenario is picked. The loop pumps the UI so the
            // clicks and the completion run before the await.
            var scenario_choice = ScenarioChooser.Show();
            RunUntil(() => ButtonWithText("Create new Scenario") != null);
            Click(ButtonWithText("Create new Scenario"));
            RunUntil(() => ButtonWithText("<new>") != null);
            Click(ButtonWithText("<new>"));
            RunUntil(() => scenario_choice.IsCompleted);
            var scenario = await scenario_choice;
            Assert.Equal("<new>", scenario.Name);

            // the display tool reads this machine's monitors from xrandr: one 1280x720 monitor here
            Environment.SetEnvironmentVariable("PATH", Shim("xrandr", "echo 'Monitors: 1'; echo ' 0: +*TEST-1 1280/300x720/200+0+0  TEST-1'") + ":" + path);
            // Picking Custom is refused while unlicensed, so the test then picks the detected
            // display.
            var monitor_choice = MonitorChooser.Show();
            // Waits for the Custom button, for the display tool's data and for the projector check
            // to finish, so the display list is final before any click.
            RunUntil(() => ButtonWithText("Custom") != null && MainWindowUI.Instance.UnityToolData != null && !HasText(window, "Checking projector"));
            Click(ButtonWithText("Custom"));
            Answer("You need to upgrade to use this feature", "OK");
            var display = MainWindowUI.Instance.UnityToolData.displays[0];
            // The display's button is the one whose DataContext is the first detected display.
            Click(FindButton(window, b => b.DataContext == display));
            RunUntil(() => monitor_choice.IsCompleted);
            Assert.Same(display, await monitor_choice);

            module.SelectedScenario = scenario;
            Tabula.SharedObjectMap.ConnectionInfo.DefaultRpcPort = 16100;   // the module listens on its default port (other tests may have moved it)
            // Set by the start callback. A negative value ends the wait early when the start
            // fails.
            int status = 0;
            // Start runs off the UI thread, so this thread can keep pumping dispatcher jobs while
            // it works.
            _ = Task.Run(() => module.Start(true, display, false, false, s => status = s));
            ProcessInfo info = null;
            // Waits up to 30 s for the process-info file to name a live process, or for the
            // callback to report a failure.
            RunUntil(() => (info = App.SARGAME.ReadProcessInfo().Item2) != null && info.IsProcessAlive() || status < 0, 30);
            Assert.NotNull(info);
            var process = info.GetProcess();
            // The finally kills the module when any step fails, so no process outlives the test.
            try
            {
                RunUntil(() => ButtonWithTip("Connect") != null);
                Click(ButtonWithTip("Connect"));
                // Connecting selects the Level Design tab and yields an auth code, which is then
                // looked for among the view's texts.
                RunUntil(() => MainWindowUI.Instance.IsConnected && view.tab_level_design.IsSelected && MainWindowUI.Instance.AuthCode != null, 30);
                Assert.True(MainWindowUI.Instance.IsConnected);
                Assert.True(view.tab_level_design.IsSelected);
                Assert.True(HasText(view, MainWindowUI.Instance.AuthCode));
                RunUntil(() => HasText(view, "connections:1"));
                Assert.True(HasText(view, "playing:0"));

                RunUntil(() => ButtonWithTip("Stop running module") != null);
                Click(ButtonWithTip("Stop running module"));
                Answer("Stop the application?", "Yes");
                // After Yes, the process must exit and the editor must notice it. The connection,
                // tab and hierarchy are then expected back at their start state.
                RunUntil(() => process.HasExited && !MainWindowUI.Instance.IsModuleProcessRunning, 20);
                Assert.True(process.HasExited);
                Assert.False(MainWindowUI.Instance.IsConnected);
                Assert.True(view.tab_dashboard.IsSelected);
                Assert.Equal(0, view.hierarchy.ItemCount);
            }
            finally
            {
                if (!process.HasExited)
                    process.Kill();
            }
        }

        [AvaloniaFact]
        public void A_scenario_created_in_the_chooser_is_listed_and_deleted_after_confirmation()
        {
            StartEditor();
            _ = ScenarioChooser.Show();
            RunUntil(() => ButtonWithText("Create new Scenario") != null);
            Click(ButtonWithText("Create new Scenario"));
            RunUntil(() => ButtonWithText("<new>") != null);
            // Creating adds the scenario to the list at once, before any pick is made.
            Assert.Single(App.SARGAME.Scenarios);

            Click(ButtonWithTip("Remove the Scenario"));
            Answer("Remove the Scenario?", "Yes");
            RunUntil(() => ButtonWithText("<new>") == null);
            Assert.Empty(App.SARGAME.Scenarios);
            // Cancel closes the chooser without a pick. Its task was discarded and is never
            // awaited.
            Click(ButtonWithText("Cancel"));
        }

        [AvaloniaFact]
        public void Installing_the_store_zip_from_a_tile_makes_it_startable_and_an_unpaid_one_is_refused()
        {
            // An empty packages folder, so every module starts uninstalled and shows an Install
            // button.
            var packages = Directory.CreateDirectory(Path.Combine(home, "packages")).FullName;
            // the store offers packages for the running program's major version (here the test host's)
            StartEditor(packages, x => x.Replace("version=\"1.0.0\"", $"version=\"{Editor.Major}.0.0\"").Replace("</store>",
                $"<package id=\"broken\" name=\"Broken\" version=\"{Editor.Major}.0.0\" protocol=\"10\" price=\"0\" file=\"store.xml\"><module id=\"broken_game\" name=\"Broken Game\"/></package></store>"));
            view.page_dashboard.tab_store.IsSelected = true;
            // Visiting the Store tab first and waiting for Premium Pack means the catalogue has
            // loaded before the Apps tab is checked.
            RunUntil(() => HasText(view.page_dashboard, "Premium Pack"));
            view.page_dashboard.tab_games.IsSelected = true;
            RunUntil(() => FindButton(view, b => ToolTip.GetTip(b) as string == "Install the module" && (b.DataContext as PackageModule).id == "premium_game") != null);

            // premium_game fails to download and is reported as an error. The other modules are
            // then tried.
            Click(FindButton(view, b => ToolTip.GetTip(b) as string == "Install the module" && (b.DataContext as PackageModule).id == "premium_game"));
            Answer("Error in download", "OK");
            Button broken = null;   // a package that is no zip: reported, not installed
            RunUntil(() => (broken = FindButton(view, b => ToolTip.GetTip(b) as string == "Install the module" && (b.DataContext as PackageModule).id == "broken_game")) != null);
            Click(broken);
            Answer("An error occurred installing the package", "Continue");
            // The failed package leaves no folder behind.
            Assert.False(Directory.Exists(Path.Combine(packages, "broken")));
            Button sample = null;
            RunUntil(() => (sample = FindButton(view, b => ToolTip.GetTip(b) as string == "Install the module" && (b.DataContext as PackageModule).id == "sample_game")) != null);
            Click(sample);
            RunUntil(() => FindButton(view, b => ToolTip.GetTip(b) as string == "Start the module") != null);
            // A successful install unpacks package.json into the sample folder and turns the
            // tile's button into Start.
            Assert.True(File.Exists(Path.Combine(packages, "sample", "package.json")));
            Assert.True(view.page_dashboard.tab_games.IsSelected);
        }

        [AvaloniaFact]
        public void Packages_tab_reports_a_newer_store_version_of_an_installed_package()
        {
            // Raising the store's 1.0.0 entry to this major version with minor 9 makes it newer
            // than the installed stub, so one update is counted.
            StartEditor(null, x => x.Replace("version=\"1.0.0\"", $"version=\"{Editor.Major}.9.0\""));
            view.page_dashboard.tab_store.IsSelected = true;
            RunUntil(() => MainWindowUI.Instance.NotificationText == "There are 1 package updates!" && ButtonWithText("Update") != null);
            Assert.Equal("There are 1 package updates!", MainWindowUI.Instance.NotificationText);
            Assert.NotNull(ButtonWithText("Update"));
        }

        [AvaloniaFact]
        public void Support_request_needs_an_email_and_a_filled_one_is_recorded()
        {
            StartEditor();
            view.page_dashboard.tab_support.IsSelected = true;
            // The email is null and a message is set, so Send fails validation before anything is
            // recorded.
            MainWindowUI.Instance.SupportRequestEmail = null;
            MainWindowUI.Instance.SupportRequestMessage = "The projector shows nothing.";
            RunUntil(() => ButtonWithText("Send") != null);
            Click(ButtonWithText("Send"));
            Answer("Please enter a valid email", "OK");

            MainWindowUI.Instance.SupportRequestEmail = "user@example.com";
            Click(ButtonWithText("Send"));
            Answer("Your request has been sent!", "OK");
            // Each request is appended to support_requests.txt under the local root as "email="
            // and the address, then the message on the next line. The message box is emptied
            // afterwards.
            var recorded = File.ReadAllText(Path.Combine(App.Local.RootFolder, "support_requests.txt"));
            Assert.Contains("email=user@example.com\nThe projector shows nothing.", recorded);
            Assert.Equal("", MainWindowUI.Instance.SupportRequestMessage);
        }

        [AvaloniaFact]
        public void License_page_shows_the_refused_activation_and_trial_and_the_unlicensed_state()
        {
            StartEditor();
            Assert.True(view.page_dashboard.tab_license.IsSelected);
            RunUntil(() => HasText(view.page_dashboard, "Unlicensed"));
            Assert.Null(ButtonWithText("Deactivate License"));

            // No serial is accepted here, so both the activation and the trial end in errors and
            // the editor stays unlicensed.
            MainWindowUI.Instance.EditedLicenseSerial = "ABCD-1234";
            Click(ButtonWithText("Activate License"));
            Answer("Error activating license.\n\nCodes: -1 / 0", "OK");
            Click(ButtonWithText("Activate Trial"));
            Answer("Error activating trial license.", "OK");
            Assert.False(App.IsLicensed);
            Assert.False(MainWindowUI.Instance.IsLicensed);
        }

        [AvaloniaFact]
        public void Tutorials_and_the_Mobile_Controller_links_open_through_the_URL_opener()
        {
            var opened = Path.Combine(home, "opened.txt");
            // xdg-open becomes a script that appends its first argument to opened.txt, so each
            // opened URL becomes one line.
            Environment.SetEnvironmentVariable("PATH", Shim("xdg-open", $"echo \"$1\" >> {opened}") + ":" + path);
            StartEditor();
            view.page_dashboard.tab_tutorials.IsSelected = true;
            RunUntil(() => HasText(view.page_dashboard, "First steps"));
            // The first tutorial tile. Its URL lies under the local store's prefix.
            Click(FindButton(view, b => b.DataContext is TutorialEntry));
            view.page_dashboard.tab_tools.IsSelected = true;
            RunUntil(() => view.page_dashboard.GetVisualDescendants().OfType<ToolsPage>().Any(p => p.IsEffectivelyVisible));
            var tools = view.page_dashboard.GetVisualDescendants().OfType<ToolsPage>().Single();
            // Every Tools page button is clicked. Together with the tutorial this must give
            // exactly three lines.
            foreach (var b in tools.GetVisualDescendants().OfType<Button>().ToList())
                Click(b);
            RunUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3);
            // Order() sorts the lines, so the check does not depend on the order in which the
            // openings finished.
            Assert.Equal(new[] { store.Prefixes.Single() + "tutorials/first_steps.html",
                "https://apps.apple.com/it/app/s-argame-controller/id6450183642",
                "https://play.google.com/store/apps/details?id=eu.dradazo.sargamecontroller" }, File.ReadAllLines(opened).Order());
            Assert.All(tools.GetVisualDescendants().OfType<Button>(), b => Assert.True(b.IsEffectivelyEnabled));
        }
    }
}
