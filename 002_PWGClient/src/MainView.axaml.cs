/*
 * Main editor view: it hosts the top-level tabs, sends keyboard input to the first visible scene
 * editor, and handles the toolbar actions for connecting, saving, exporting, stepping backgrounds
 * and scenes, and bringing the running module's window forward. Initialization binds the view to
 * MainWindowUI.Instance, registers the level editor and then the screen editor as scene controls,
 * and installs window-wide key handlers. It then starts app startup in the background and runs a
 * 100 ms timer that keeps SelectedItem in step with MainSelectedItem. Tab changes decide whether
 * the inspector shows, clear every editor selection, notify tab pages and hand scene visibility
 * from one editor to the next. Load and export share _last_folder, so each file dialog reopens
 * where the last successful one ended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Newtonsoft.Json;
using ReactiveUI;
using Tabula;
using Tabula.PMCore;
using System.Security.Cryptography;
using Avalonia.Input;
using Avalonia.Input.Raw;
using System.Reflection;
using Tabula.SharedObjectMap;
using System.Runtime.InteropServices;
using Material.Icons;
using HomographySharp;
using DialogHostAvalonia;
using Avalonia.Media.Imaging;
using Avalonia.Data.Core;
using SkiaSharp;

namespace Tabula.PWGClient
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed view; other
        /// code reaches this view through it, for example Instance.tab_level_design after
        /// connecting.
        /// </summary>
        public static MainView Instance;
        public static bool KeyboardPanPressed = false;
        /// <summary>
        /// The scene control most recently sent OnBecameVisible; tab changes compare against it to
        /// decide which editor gets OnBecameInvisible.
        /// </summary>
        public SKSceneUserControl VisibleSceneControl;
        /// <summary>
        /// Order matters: GetFirstVisibleScene walks this list front to back, so the level editor
        /// wins over the screen editor when both report visible.
        /// </summary>
        public List<SKSceneUserControl> SceneControls = new List<SKSceneUserControl>();
        /// <summary>
        /// Null means the file dialogs open in the executable's directory; it is updated only after
        /// a file has been read and deserialized, or written.
        /// </summary>
        private string _last_folder = null;
        /// <summary>
        /// Starts at -1 so the first "next background" click computes (-1 + 1) % count = 0.
        /// </summary>
        private int current_background_index = -1;
        private int scene_index = 0;

        /// <summary>
        /// These Win32 imports are only called behind an OperatingSystem.IsWindows() check.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern nint SetFocus(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        public MainView()
        {
            // Instance is set before InitializeComponent, so it is already available while the
            // XAML tree is built.
            Instance = this;
            this.InitializeComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            this.DataContext = MainWindowUI.Instance;

            // Both editors' Instance must exist by now, because the scene loops read every entry
            // of SceneControls without null checks.
            SceneControls.Add(LevelEditor.Instance);
            SceneControls.Add(ScreenEditor.Instance);

            // Registered on every TopLevel with handledEventsToo set to true, so key presses that
            // another control already marked handled still reach the visible scene.
            Avalonia.Input.InputElement.KeyDownEvent.AddClassHandler<Avalonia.Controls.TopLevel>(OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            Avalonia.Input.InputElement.KeyUpEvent.AddClassHandler<Avalonia.Controls.TopLevel>(OnKeyUp, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);

            FileSystem.Configure(this);
            // OnStartup runs on the thread pool and is not awaited, so initialization continues at
            // once without waiting for it.
            var t = Task.Run(async () =>
            {
                await App.Instance.OnStartup();
            });

            // Ticks every tenth of a second (1/10 s) on the UI thread to resync the selection.
            var ui_timer = new DispatcherTimer(TimeSpan.FromSeconds(1F / 10f), DispatcherPriority.Normal, (s, e) =>
            {
                CheckUI();
            });

            // A null args value takes the initialization branch: inspector hidden, selection
            // cleared and scene visibility set.
            tabcontrol_selectionchanged(null, null);
        }

        private void CheckUI()
        {
            // Nothing is synced while disconnected, so the two selection properties may differ
            // until a connection exists.
            if (MainWindowUI.Instance == null) return;
            if (!MainWindowUI.Instance.IsConnected) return;
            // When they differ, SelectedItem is cleared and then given MainSelectedItem, so
            // MainSelectedItem always wins.
            if(MainWindowUI.Instance.MainSelectedItem != MainWindowUI.Instance.SelectedItem)
            {
                MainWindowUI.Instance.SelectedItem = null;
                MainWindowUI.Instance.SelectedItem = MainWindowUI.Instance.MainSelectedItem;
            }
        }

        private void OnKeyDown(object s, KeyEventArgs e)
        {
            // Key down and key up share one router; the bool tells the scene which one it is.
            RouteKeyToFirstVisibleScene(true, e);
        }

        private async void OnKeyUp(object s, KeyEventArgs e)
        {
            RouteKeyToFirstVisibleScene(false, e);
        }

        /// <summary>
        /// Returns true when the app may go on: expired trial (after a warning), active trial or a
        /// valid license. Returns false only when unlicensed, after moving the UI to the
        /// dashboard's license tab. Startup welcome messages appear only when app_startup is true.
        /// </summary>
        public async Task<bool> AskLicenseActivation(bool app_startup = false)
        {
            if (App.IsTrialExpired)
            {
                await ProgressDialog.ShowMessageAsync("Your S-ARGAME Trial is expired!\n\nIt will run for a shorter time.", "OK", true, "dialog");
                return true;
            }
            else if (App.IsTrial)
            {
                if (app_startup)
                {
                    // Day 0 shows a plain welcome; otherwise the progress is shown, e.g.
                    // getTrialDay() 3 and getTrialDays() 14 give "You are on day 3 of 14".
                    if (App.LicenseInfo.getTrialDay() == 0)
                        await ProgressDialog.ShowMessageAsync($"Welcome to S-ARGAME Trial", "OK", true, "dialog");
                    else
                        await ProgressDialog.ShowMessageAsync($"Welcome to S-ARGAME Trial\n\nYou are on day {App.LicenseInfo.getTrialDay()} of {App.LicenseInfo.getTrialDays()}", "OK", true, "dialog");
                }
                return true;
            }
            else if (!App.IsLicensed)
            {
                var reason = "";
                // -100 maps to "No license found.", -8 and -2 both map to "License has expired.",
                // and any other code is shown as is, e.g. -5 gives "Cannot load license (error:
                // -5)".
                switch (App.LicenseCheck)
                {
                    case -100: reason = "No license found."; break;
                    case -8:
                    case -2: reason = "License has expired."; break;
                    default: reason = $"Cannot load license (error: {App.LicenseCheck})"; break;
                }
                reason += "\n\nPlease activate a new license or Trial.";
                await ProgressDialog.ShowMessageAsync(reason, "OK", true, "dialog");
                // The outer dashboard tab is selected first so that the nested license tab inside
                // page_dashboard becomes reachable.
                this.tab_dashboard.IsSelected = true;

                this.page_dashboard.FindControl<TabItem>("tab_license").IsSelected = true;

                return false;
            }

            return true;
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs args)
        {
            ((IReactiveObject)this).RaisePropertyChanged(args);
        }

        protected void RaisePropertyChanged(string name)
        {
            ((IReactiveObject)this).RaisePropertyChanged(name);
        }

        /// <summary>
        /// Handles selection changes of the main tab control. Each known tab sets inspector
        /// visibility and clears the main selection plus both editors' scene selections. Pages
        /// implementing ITabbedPage then hear about unselection before selection, and finally scene
        /// visibility is handed over.
        /// </summary>
        private async void tabcontrol_selectionchanged(object sender, SelectionChangedEventArgs args)
        {
            // It can be raised before the XAML tree has assigned maintab, so early calls are
            // ignored.
            if (this.maintab == null) return;

            if (args == null) // Called during intialization
            {
                MainWindowUI.Instance.IsInspectorVisible = false;
                MainWindowUI.Instance.MainSelectedItem = null;
                LevelEditor.Instance?.Scene.UnSelectAllObjects(true);
                ScreenEditor.Instance?.Scene.UnSelectAllObjects(true);
            }
            else if (args.AddedItems.Count > 0)
            {
                // Dashboard, projection and level design show the inspector; game settings and
                // initialization hide it.
                if(args.AddedItems[0] == tab_dashboard || args.AddedItems[0] == tab_projection)
                {
                    MainWindowUI.Instance.IsInspectorVisible = true;
                    MainWindowUI.Instance.MainSelectedItem = null;
                    LevelEditor.Instance?.Scene.UnSelectAllObjects(true);
                    ScreenEditor.Instance?.Scene.UnSelectAllObjects(true);
                }
                else if (args.AddedItems[0] == tab_level_design)
                {
                    MainWindowUI.Instance.IsInspectorVisible = true;
                    MainWindowUI.Instance.MainSelectedItem = null;
                    LevelEditor.Instance?.Scene.UnSelectAllObjects(true);
                    ScreenEditor.Instance?.Scene.UnSelectAllObjects(true);
                }
                else if (args.AddedItems[0] == tab_game_settings)
                {
                    MainWindowUI.Instance.IsInspectorVisible = false;
                    MainWindowUI.Instance.MainSelectedItem = null;
                    LevelEditor.Instance?.Scene.UnSelectAllObjects(true);
                    ScreenEditor.Instance?.Scene.UnSelectAllObjects(true);
                }
                else return;
            }

            if (args != null && this.maintab != null)
            {
                if (args.RemovedItems != null)
                {
                    // Pages leaving view are told first, so a page's OnTabUnselected runs before
                    // the new page's OnTabSelected.
                    foreach (var item in args.RemovedItems)
                    {
                        var child = (item as TabItem)?.Content as ITabbedPage;
                        if (child == null) continue;
                        child.OnTabUnselected();
                    }
                }

                if (args.AddedItems != null)
                {
                    foreach (var item in args.AddedItems)
                    {
                        var child = (item as TabItem)?.Content as ITabbedPage;
                        if (child == null) continue;
                        child.OnTabSelected();
                    }
                }
            }

            // If the visible editor changed, the old one gets OnBecameInvisible. The new one then
            // always gets OnBecameVisible, even when it is the same control as before. With no
            // visible editor, the old one is told it is invisible but stays stored in
            // VisibleSceneControl.
            var newVisibleSceneControl = GetFirstVisibleScene();
            if (newVisibleSceneControl != null)
            {
                if (!newVisibleSceneControl.Equals(VisibleSceneControl))
                {
                    if (VisibleSceneControl != null)
                        VisibleSceneControl.OnBecameInvisible();
                }
                VisibleSceneControl = newVisibleSceneControl;

                if (VisibleSceneControl != null)
                    VisibleSceneControl?.OnBecameVisible();
            }
            else
            {
                if (VisibleSceneControl != null)
                    VisibleSceneControl?.OnBecameInvisible();
            }
        }

        /// <summary>
        /// Clicking the join code jumps to the dashboard's tools tab; the outer tab is selected
        /// first, then the inner one.
        /// </summary>
        private async void joincode_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            this.tab_dashboard.IsSelected = true;
            this.page_dashboard.tab_tools.IsSelected = true;
        }

        /// <summary>
        /// On Windows, asks the connected module for its window handle as a string, parses it as a
        /// 64-bit number and brings that window to the front. ShowWindow is skipped when
        /// CustomResolutionSpout is set. Any failure, such as a handle string that is not numeric,
        /// is swallowed.
        /// </summary>
        private async void bt_runningmodule_thumb_Click(object sender, RoutedEventArgs args)
        {
            if (MainWindowUI.Instance.IsConnected)
            {
                if (System.OperatingSystem.IsWindows())
                {
                    try
                    {
                        var hwndString = await App.Client.Client.GetWindowHandle();
                        var hwnd = new IntPtr(Convert.ToInt64(hwndString));
                        SetForegroundWindow(hwnd);
                        SetFocus(hwnd);

                        if (!MainWindowUI.Instance.CustomResolutionSpout)
                            ShowWindow(hwnd, 10);
                    }
                    catch (Exception e) { }
                }
            }
        }

        /// <summary>
        /// Toggles the connection. When disconnected it connects behind a cancellable
        /// "Connecting..." dialog; when connected it asks for confirmation and disconnects. Scene
        /// rendering is switched back on at the end, and also in the catch block, so an exception
        /// turns it on twice.
        /// </summary>
        private async void bt_connect_server_Click(object sender, RoutedEventArgs args)
        {
            try
            {
                if (!App.IsConnected)
                {
                    var cts = new System.Threading.CancellationTokenSource();
                    var msgbox = ProgressDialog.ShowMessage("Connecting...", "Cancel", default, () => { cts.Cancel(); });
                    int success = await App.Instance.ConnectToServer(cts.Token);

                    // ConnectToServer returns a positive value on success. Zero or a negative
                    // value is failure, and -30 adds the protocol-mismatch text to the message.
                    if (success <= 0)
                    {
                        msgbox.Close();

                        string reason = "";
                        if (success == -30)
                            reason = "Protocol mismatch. Update or use a compatible Editor version";

                        App.Local.log("Cannot connect to server: " + reason );

                        // A failure caused by the user pressing Cancel shows no error dialog, but
                        // the disconnect below still runs so the app does not stay half connected.
                        if (!cts.IsCancellationRequested) await ProgressDialog.ShowMessageAsync($"Cannot connect to server.\n{reason}\nPlease retry.", "OK", false, "dialog");
                        await App.Instance.DisconnectFromServer();
                        return;
                    }
                    else
                    {
                        msgbox.Close();
                        // Rebinding and raising every property refreshes bindings with the state
                        // of the new connection before the level design tab opens.
                        this.DataContext = MainWindowUI.Instance;
                        MainWindowUI.Instance.RaiseAllPropertyChanged();
                        Instance.tab_level_design.IsSelected = true;
                        await App.Instance.CheckProtocolVersion();
                    }

                }
                else
                {
                    var choice = await ProgressDialog.ShowChoicesAsync("Disconnect ?", new string[] { "Yes", "No" }, "dialog");
                    // "No" (Choice2) and a dismissed dialog (None) both leave the connection as it
                    // is.
                    if(choice == ProgressDialog.Choice.Choice2 || choice == ProgressDialog.Choice.None)
                        return;

                    MainWindowUI.Instance.IsInspectorVisible = false;
                    MainWindowUI.Instance.MainSelectedItem = null;

                    var msgbox = ProgressDialog.ShowMessage("Disconnecting...","");
                    await App.Instance.DisconnectFromServer();
                    msgbox.Close();
                }
            }
            catch (Exception e) {
                ToggleSceneControlsRendering(true);
                Log.Logger.DefaultLog.logException("Connect",e);
            }
            ToggleSceneControlsRendering(true);
        }

        /// <summary>
        /// Asks for a JSON file and deserializes it into a Model. It returns null when the chosen
        /// path does not exist, and rethrows any read or parse error to the caller. _last_folder
        /// changes only after a successful parse.
        /// </summary>
        private async Task<Model> LoadModelFromFile()
        {
            var file = await OpenDialog("Load Project", _last_folder, "", "JSON files", new List<string> { "json" });
            if (FileSystem.Exists(file))
            {
                try
                {
                    var json = FileSystem.ReadAllText(file);
                    Model model = JsonConvert.DeserializeObject<Model>(json);
                    _last_folder = new System.IO.FileInfo(file).DirectoryName;
                    return model;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return null;
        }

        private async void bt_stop_module_Click(object sender, RoutedEventArgs args)
        {
            // Dismissing the dialog counts as "No".
            var choice = await ProgressDialog.ShowChoicesAsync("Stop the application?\nMake sure you saved your changes.", new string[] { "Yes", "No" }, "dialog");
            if (choice == ProgressDialog.Choice.Choice2 || choice == ProgressDialog.Choice.None)
                return;
            await App.Instance.DisconnectAndStopModule();
        }

        private async void bt_reset_module_Click(object sender, RoutedEventArgs args)
        {
            var choice = await ProgressDialog.ShowChoicesAsync("Reset the game?", new string[] { "Yes", "No" }, "dialog");
            if (choice == ProgressDialog.Choice.Choice2 || choice == ProgressDialog.Choice.None)
                return;
            // Null-conditional calls make this a no-op when there is no client or view.
            App.Client?.View?.CallMethod("ResetGame");
        }

        private async void bt_save_project_Click(object sender, RoutedEventArgs args)
        {
            // Disconnected clicks are ignored. IsBusy stays true for two seconds after SaveModel
            // finishes, not only while it runs.
            if (!App.IsConnected) return;
            MainWindowUI.Instance.IsBusy = true;
            await MainWindowUI.Instance.View.SaveModel();
            await Task.Delay(2000);
            MainWindowUI.Instance.IsBusy = false;
        }

        /// <summary>
        /// Downloads the model, strips GUIDs from its JSON and saves it under
        /// "&lt;ProjectName&gt;.json". A null model or a cancelled dialog writes nothing. Errors
        /// are shown to the user instead of being thrown.
        /// </summary>
        private async void bt_download_project_Click(object sender, RoutedEventArgs args)
        {
            try
            {
                var sm = await App.Client.DownloadModel(false);
                if (sm == null) return;
                var json = JsonConvert.SerializeObject(sm);
                json = Tabula.SharedObjectMap.SharedObjectMap.CleanJsonFromGuids(json);
                var file = await SaveDialog("Save Project", _last_folder, sm.ProjectName + ".json", "JSON files", new List<string> { "json" });

                if (!string.IsNullOrEmpty(file))
                {
                    FileSystem.WriteAllText(file, json);
                    _last_folder = new System.IO.FileInfo(file).DirectoryName;
                }
            }
            catch (Exception e)
            {
                await ProgressDialog.ShowMessageAsync("Cannot export the project.\n" + e.Message, "OK");
            }
        }

        private async void hierarchy_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            object selected_object = args.AddedItems != null && args.AddedItems.Count > 0 ? args.AddedItems[0] : null;
            if (selected_object == null) return;

            // Clicking a group or entity that has children only toggles its expansion and
            // reapplies the current main selection, so the clicked row is not selected. Leaf items
            // fall through and become the main selection.
            if(selected_object is StructureGroup)
            {
                var _struct = (StructureGroup)selected_object;
                if (_struct.HasItems)
                {
                    _struct.IsExpanded = !_struct.IsExpanded;
                    MainWindowUI.Instance.ForceMainSelectedItem(MainWindowUI.Instance.MainSelectedItem);
                    return;
                }
            }

            if(selected_object is EntityView)
            {
                var ev = (EntityView)selected_object;
                if(ev.HasItems)
                {
                    ev.IsExpanded = !ev.IsExpanded;
                    MainWindowUI.Instance.ForceMainSelectedItem(MainWindowUI.Instance.MainSelectedItem);
                    return;
                }
            }

            // Selecting a structure or entity also switches to the level design tab, so the editor
            // showing it becomes visible.
            if (selected_object is StructureView || selected_object is EntityView) tab_level_design.IsSelected = true;
            MainWindowUI.Instance.MainSelectedItem = selected_object;
        }

        /// <summary>
        /// Cycles the module's backgrounds with wrap-around, e.g. with 3 backgrounds the index goes
        /// 0, 1, 2, 0. A count of 0 throws DivideByZeroException, which the empty catch absorbs
        /// along with any client error.
        /// </summary>
        private async void bt_next_background_Click(object sender, RoutedEventArgs args)
        {
            try
            {
                var count = Convert.ToInt32(await App.Client.View.GetProperty("BackgroundCount"));
                current_background_index = (current_background_index + 1) % count;
                await App.Client.View.CallMethod("SetBackground", current_background_index);
            }
            catch { }
        }

        private void bt_flyout(object sender, RoutedEventArgs args)
        {
            var item = (sender as Control);
            FlyoutBase.ShowAttachedFlyout(item);
        }

        private void bt_about_Click(object sender, RoutedEventArgs args) => App.Instance.AboutMenuItem_OnClick(sender, args);

        private async void bt_calibrate_Click(object sender, RoutedEventArgs args)
        {
            var window = new RoomCalibrationWindow();
            await window.ShowDialog(MainWindow.Instance);
        }

        /// <summary>
        /// Starts from the server's current scene index rather than the stored scene_index, so it
        /// stays correct if the scene was changed elsewhere; e.g. 4 scenes and current 3 give (3 +
        /// 1) % 4 = 0.
        /// </summary>
        private async void bt_next_scene_Click(object sender, RoutedEventArgs args)
        {
            var scenes = await App.Client.Client.GetScenes();
            var current = await App.Client.Client.GetCurrentSceneIndex();
            scene_index = (current + 1) % scenes.Count;
            await App.Client.Client.LoadScene(scene_index);
        }

        /// <summary>
        /// Shows a single-file open dialog and returns the chosen path, or null when cancelled. A
        /// null workdir opens the executable's directory. A filter is added only when extensions
        /// are given, and filter_name is ignored without them.
        /// </summary>
        public async Task<string> OpenDialog(string title, string workdir, string filename, string filter_name = "All Files", List<string> filter_extensions = null)
        {
            var diag = new OpenFileDialog();
            diag.AllowMultiple = false;
            diag.Title = title;
            diag.InitialFileName = filename;
            diag.Directory = workdir == null ? System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) : workdir;

            var exts = new List<FileDialogFilter>();
            var json_filter = new FileDialogFilter();

            if (filter_extensions != null)
            {
                json_filter.Extensions = filter_extensions;
                json_filter.Name = filter_name;
                exts.Add(json_filter);
                diag.Filters = exts;
            }

            var result = await diag.ShowAsync(MainWindow.Instance);
            if (result != null && result.Length > 0)
                return result[0];
            else
                return null;
        }

        /// <summary>
        /// Same directory and filter rules as OpenDialog; the dialog's result is passed on
        /// unchanged, and callers treat null or empty as cancel.
        /// </summary>
        public async Task<string> SaveDialog(string title, string workdir, string filename, string filter_name = "All Files", List<string> filter_extensions = null)
        {
            var diag = new SaveFileDialog();
            diag.Title = title;
            diag.InitialFileName = filename;
            diag.Directory = workdir == null ? System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) : workdir;

            var exts = new List<FileDialogFilter>();
            var json_filter = new FileDialogFilter();

            if (filter_extensions != null)
            {
                json_filter.Extensions = filter_extensions;
                json_filter.Name = filter_name;
                exts.Add(json_filter);
                diag.Filters = exts;
            }

            return await diag.ShowAsync(MainWindow.Instance);
        }

        /// <summary>
        /// Sets RenderScene on every registered editor; the connect handler uses it to turn
        /// rendering back on.
        /// </summary>
        public void ToggleSceneControlsRendering(bool toggle)
        {
            foreach (var control in SceneControls)
                control.RenderScene = toggle;
        }

        /// <summary>
        /// Returns the first control in SceneControls order whose IsSceneVisible is true, or null
        /// when none is visible.
        /// </summary>
        public SKSceneUserControl GetFirstVisibleScene()
        {
            foreach (var control in SceneControls)
            {
                if (control.IsSceneVisible)
                    return control;
            }
            return null;
        }

        /// <summary>
        /// Key events are dropped when no scene is visible; otherwise only that one scene receives
        /// them.
        /// </summary>
        public void RouteKeyToFirstVisibleScene(bool is_down, KeyEventArgs args)
        {
            SKSceneUserControl visible_control = GetFirstVisibleScene();

            if (visible_control == null) return;

            visible_control.HandleKey(is_down, args);
        }
    }
}
