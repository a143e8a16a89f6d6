/*
 * Code-behind for a dashboard view where the user can inspect, install and launch game modules,
 * and then connect the editor to the launched module. Each button handler takes its module from
 * the clicked control's DataContext. StartModule works through a guarded sequence: license check,
 * install redirect, compatibility checks, conflicts with an already running module, scenario and
 * monitor choice, process start with status polling, and finally a cancellable server connection.
 * The last scenario, monitor and windowed choice are kept on MainWindowUI, so a later quick start
 * can skip the choosers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Tabula.Unity;
using static Tabula.PWG.SARGAME.SARGAME;

namespace Tabula.PWGClient;
public partial class DashboardPage : UserControl
{
    public DashboardPage()
    {
        InitializeComponent();
    }

    private void dashboard_tabcontrol_selectionchanged(object? sender, SelectionChangedEventArgs args)
    {
        // Only the first newly selected item is checked. Choosing the games tab reloads installed
        // packages and modules, and choosing the store tab asks the app to check for store
        // updates.
        if (args.AddedItems[0]==this.tab_games)
        {
            PWG.SARGAME.SARGAME.Instance?.LoadInstalledPackagesAndModules();
        }
        else if (args.AddedItems[0] == this.tab_store)
        {
            App.Instance?.CheckForStoreUpdates();
        }
    }

    private async void bt_info_Click(object sender, RoutedEventArgs args)
    {
        // The module is stored on the shared MainWindowUI before the modal info window opens over
        // the main window.
        var module = (sender as Avalonia.Controls.Control)!.DataContext as PWG.SARGAME.PackageModule;
        MainWindowUI.Instance.SelectedModule = module;
        var win = new ModuleInfoWindow();
        await win.ShowDialog(App.MainWindow);
    }

    private async void bt_start_Click(object sender, RoutedEventArgs args)
    {
        var module = (sender as Avalonia.Controls.Control)!.DataContext as PWG.SARGAME.PackageModule;
        if (null == module) return;

        bool quickstart = false;
        // Quick start is offered only when both a previous monitor and a previous scenario exist.
        // Declining clears the remembered windowed flag, so windowed mode later defaults to false
        // unless the desktop-monitor question sets it.
        if ((null != MainWindowUI.Instance.LastMonitor) && (null != MainWindowUI.Instance.LastScenario))
        {
            quickstart = (await ProgressDialog.ShowChoicesAsync("Use last configuration?", new string[] { "Yes", "No" })) == ProgressDialog.Choice.Choice1;
            if(!quickstart)
                MainWindowUI.Instance.LastIsWindowed = null;
        }

        StartModule(module, quickstart);
    }

    /// <summary>
    /// With quickswitch true, a connected editor running a different module is disconnected and
    /// that module stopped before this one starts; with false, the user is told to do that first.
    /// </summary>
    private async void StartModule(PWG.SARGAME.PackageModule module, bool quickstart = false, bool quickswitch = true)
    {
        bool isWindowed = false;
        // Nothing proceeds unless license activation is confirmed.
        if (false==await MainView.Instance.AskLicenseActivation()) return;
        
        // An uninstalled module is sent to the store install flow and not started, so the user
        // must press start again afterwards.
        if (!module.IsInstalled)
        {
            await InstallPackage(module);
            return;
        }

        var cm = PWG.SARGAME.SARGAME.Instance.GetRunningModule();
        // Packages whose protocol number is above 10 are rejected before any launch.
        if (10 < module.Package.protocol)
        {
            await ProgressDialog.ShowMessageAsync("This application is not compatible with the current Editor.\nPlease update both editor and package", "OK");
            return;
        }
        if (!PWG.SARGAME.Utils.VersionChecker.IsCompatibleVersion(App.Instance.GetVersion(),module.Package.StorePackage.Version))
        {
            await ProgressDialog.ShowMessageAsync("This application is not compatible with the current Editor.\nPlease update it from the Packages page.", "OK");
            return;
        }

        // Connected to the same module ends with a message; connected to a different one
        // disconnects first; connected with no running module returns silently. Not connected
        // while this module already runs offers a connect-only path; another running module is
        // refused.
        bool connected = App.IsConnected;
        bool connect_only = false;
        if (connected)
        {
            if (null != cm)
            {
                if (cm.Package.id == module.Package.id && cm.id == module.id)
                {
                    await ProgressDialog.ShowMessageAsync("Editor is already connected.", "OK");
                    return;
                }
                if (!quickswitch)
                {
                    await ProgressDialog.ShowMessageAsync("Editor is connected.\nPlease disconnect and stop to play another application", "OK");
                    return;
                }
                await App.Instance.DisconnectAndStopModule();
            }
            else return;
        }
        else if (null != cm)
        {
            if (cm.Package.id == module.Package.id && cm.id == module.id)
            {
                var ans = await ProgressDialog.ShowChoicesAsync("This application is already running.", new string[] { "Connect", "Cancel" });
                if (ans != ProgressDialog.Choice.Choice1)
                    return;
                connect_only = true;
            }
            else
            {
                await ProgressDialog.ShowMessageAsync("Another application is already running.", "OK");
                return;
            }
        }

        // connect_only skips this check because an already running process needs no install.
        if (!connect_only && !module.IsInstalled)
        {
            PWG.SARGAME.SARGAME.Instance.LoadInstalledPackagesAndModules();
            return;
        }

        var start_status = 0;
        // A new process is launched only when not merely connecting and the module has no process
        // yet.
        if (!connect_only && null == module.GetProcess())
        {
            var scenario = quickstart ? MainWindowUI.Instance.LastScenario : await ScenarioChooser.Show();
            if (null == scenario) return;
            MainWindowUI.Instance.LastScenario = scenario;
            var ScenarioName = scenario.Name;
            var monitor = quickstart ? MainWindowUI.Instance.LastMonitor : await MonitorChooser.Show();
            if (null == monitor)
                return;

            MainWindowUI.Instance.LastMonitor = monitor;
            isWindowed = MainWindowUI.Instance.LastIsWindowed.HasValue ? MainWindowUI.Instance.LastIsWindowed.Value : false;

            if (monitor.IsCurrentScreen)
            {
                // The desktop-monitor question is skipped only on a quick start that still has a
                // remembered windowed flag.
                if (!quickstart || !MainWindowUI.Instance.LastIsWindowed.HasValue)
                {
                    var ans = await ProgressDialog.ShowChoicesAsync("This is the desktop monitor!\n\nIf you run the application fullscreen you will not be able to use the editor easily (ALT+Tab to select it).", new string[] { "Start in a Window", "Start Fullscreen" });
                    isWindowed = ans == ProgressDialog.Choice.Choice1;
                }
            }

            MainWindowUI.Instance.LastIsWindowed = isWindowed;
            module.SelectedScenario = scenario;
            if (!isWindowed)
            {
                // Fullscreen on a monitor wider than 3840 pixels is refused unless custom
                // resolution is on; for example, a 5120-wide monitor stops here, while windowed
                // mode skips this check.
                if ((!MainWindowUI.Instance.CustomResolutionEnabled) && (monitor.system_width > 3840))
                {
                    await ProgressDialog.ShowMessageAsync("The monitor resolution is too high!\nMaximum allowed is 3840 pixels wide, please lower the resolution.", "OK");
                    return;
                }
            }

            // This timestamp is passed to WaitProcessInfo below, together with its 60000 ms limit.
            var start_check = DateTime.Now;
            Sentry.SentrySdk.StartTransaction("module_start", $"module:{module.id} display:({monitor.system_width}x{monitor.system_height}) windowed:{isWindowed}").Finish();
            start_status = 0;
            // Start runs on a pool task and reports through the callback into start_status, which
            // the loop below polls every 20 ms for up to 10 seconds. When custom resolution is on,
            // the Spout setting chooses capture over desktop output; when it is off, both are
            // false.
            _ = Task.Run(async () =>
            {
                var use_spout = MainWindowUI.Instance.CustomResolutionEnabled && MainWindowUI.Instance.CustomResolutionSpout;
                var use_desktop = MainWindowUI.Instance.CustomResolutionEnabled && !MainWindowUI.Instance.CustomResolutionSpout;
                var capture = use_spout;
                await module.Start(isWindowed, monitor, use_desktop, capture, (int s) => { start_status = s; });
            });
            var msgbox = ProgressDialog.ShowMessage("Starting...");
            var sw = new Stopwatch();
            sw.Start();
            while ((0 == start_status) && (sw.ElapsedMilliseconds < 10000))
                await Task.Delay(20);
            string? error = null;
            // A status still 0 means no report arrived within 10 seconds. The listed negative
            // codes are errors, and any other value counts as a successful start.
            switch (start_status)
            {
                case -20:
                    error = "ERROR: General Exception";
                    break;
                case -11:
                    error = "ERROR: Missing project file.";
                    break;
                case -10:
                    error = "ERROR: Copying template project file.";
                    break;
                case 0:
                    error = "ERROR: The module did not start.";
                    break;
                default:
                    break;
            }
            if (!string.IsNullOrEmpty(error))
            {
                msgbox.Close();
                // A license error takes precedence over the specific error text.
                await ProgressDialog.ShowMessageAsync((PWG.SARGAME.SARGAME.Instance.IsLicenseError)? "License error. Please reactivate it.": error, "OK");
                MainView.Instance.ToggleSceneControlsRendering(true);
                return;
            }
            var pi = await module.WaitProcessInfo(start_check, 60000);
            if (null == pi)
            {
                msgbox.Close();
                await ProgressDialog.ShowMessageAsync((PWG.SARGAME.SARGAME.Instance.IsLicenseError) ? "License error. Please reactivate it." : "Cannot start module. Please retry.", "OK");
                MainView.Instance.ToggleSceneControlsRendering(true);
                return;
            }
            await Task.Delay(2000);
            msgbox.Close();
        }

        MainWindowUI.Instance.AreStructuresLocked = false;

        // The connection attempt is cancelled after 15 seconds or when the user presses Cancel.
        // The flag lets a user cancel skip the error dialog.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
        bool user_cancelled = false;
        var msgbox2 = ProgressDialog.ShowMessage("Connecting...", "Cancel", default, () => { user_cancelled = true; cts.Cancel(); });
        var result = await App.Instance.ConnectToServer(cts.Token);
        // Any result of zero or below is a failure, and -30 adds a protocol-mismatch explanation.
        // The failure path still logs, restores scene rendering and disconnects.
        if (result <= 0)
        {
            msgbox2.Close();
            string str_error = "";
            if (result == -30)
                str_error = "Protocol mismatch. Please update or use a compatible Editor version";

            App.Local.log("Cannot connect to server: " + str_error);
            if (!user_cancelled)
                await ProgressDialog.ShowMessageAsync("Cannot connect to server.\n" + str_error + "\nPlease retry.", "OK");
            MainView.Instance.ToggleSceneControlsRendering(true);
            await App.Instance.DisconnectFromServer();
            return;
        }

        // The calibrator module opens the projection tab, and every other module opens level
        // design.
        if (module.id == "calibrator")
             MainView.Instance.tab_projection.IsSelected = true;
        else MainView.Instance.tab_level_design.IsSelected = true;
        msgbox2.Close();
        // Re-assigning DataContext and raising all property changes refreshes bindings now that a
        // connection exists.
        this.DataContext = MainWindowUI.Instance;
        MainWindowUI.Instance.RaiseAllPropertyChanged();
        MainView.Instance.ToggleSceneControlsRendering(true);
        await App.Instance.CheckProtocolVersion();
        if (isWindowed)
        {
            // In a windowed start, the first output surface's warp is reset. Any exception, such
            // as no surface existing, is ignored.
            try
            {
                MainWindowUI.Instance.View.OutputSurfaces[0].ResetSurfaceWarp();
            }
            catch { }
        }
    }

    private async void bt_install_Click(object sender, RoutedEventArgs args)
    {
        var module = (sender as Avalonia.Controls.Control)!.DataContext as PWG.SARGAME.PackageModule;
        await InstallPackage(module);
    }

    /// <summary>
    /// The store tab is selected while the store package whose id matches the module's package_id
    /// is downloaded and installed. With no match, nothing is installed. Errors are logged and
    /// shown, and the games tab is selected again in every case.
    /// </summary>
    public async Task InstallPackage(PWG.SARGAME.PackageModule module)
    {
        try
        {
            this.tab_store.IsSelected = true;
            var package = PWG.SARGAME.SARGAME.Instance.CurrentStore.packages.Where(p => p.id == module.package_id).FirstOrDefault();
            if (package != null)
            {
                await StorePage.DownloadAndInstallPackage(package, true);
            }
        }
        catch (Exception ev)
        {
            PWG.SARGAME.SARGAME.App.logException("bt_install_Click", ev);
            await ProgressDialog.ShowMessageAsync("An error occurred installing the package", "Continue");
        }
        this.tab_games.IsSelected = true;
    }
}
