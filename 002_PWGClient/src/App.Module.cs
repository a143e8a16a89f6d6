/*
 * Glue code for the editor client's side of a running module: it loads package icons into the
 * shared static Icons dictionary, fetches auth codes and player and server statistics in the
 * background, and writes them back through the UI thread into MainWindowUI.Instance. It also
 * reacts to model objects being removed and handles the hierarchy panel's button events on entity,
 * structure-effect and file fields. It stops the module process, applies license results and fades
 * notifications. It checks the store for package updates, checks the protocol version and opens
 * URLs. GetIconsFromPackageFolder must run while a module is running before GetIcon can return
 * package icons; until then only a "_default" entry can be found.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Concurrent;

using Newtonsoft.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using Tabula;
using Tabula.PWG.SARGAME;
using Tabula.PMCore;
using System.Diagnostics;

using Material.Icons.Avalonia;

namespace Tabula.PWGClient
{
    public partial class App : Application
    {
        // MainWindow
        public static MainWindowUI MainWindowUI = new MainWindowUI();

        ///////////////

        public static ConcurrentDictionary<string,byte[]> Icons = new ConcurrentDictionary<string,byte[]>();

        private string calibration_image_time_path = "calibration_image.json";

        /// <summary>
        /// Loads every top-level .png in the running module's icons folder into Icons, keyed by
        /// file name without extension; for example "star.png" becomes "star". It returns without
        /// doing anything when no module is running.
        /// </summary>
        public void GetIconsFromPackageFolder() {
            // get package picture if exists
            if (MainWindowUI.Instance.RunningModule == null) return;

            // GetFiles runs outside the try, so a missing folder surfaces as its own exception
            // rather than the wrapped one thrown below.
            string[] files = Directory.GetFiles(MainWindowUI.Instance.RunningModule.Package.IconsFolder, "*.png",SearchOption.TopDirectoryOnly).ToArray();
            byte[] data = null;
            // name lives outside the loop so the catch can report which file was being read when
            // the failure happened.
            string name = "";
            try
            {
                foreach(var f in files)
                {
                    name = Path.GetFileNameWithoutExtension(f);
                    
                    data = FileSystem.ReadAllBytes(f);
                    // TryAdd keeps the first bytes stored under a name, so a later call does not
                    // replace icons already loaded under the same name; files that yield null data
                    // are skipped.
                    if(data != null)
                        Icons.TryAdd(name,data);
                }
            }
            catch (Exception e)
            {
                // A failure stops the remaining files, while icons added before it stay in the
                // dictionary.
                throw new Exception("Cannot GetIcon() name = " + name + " from package folder");
            }
        }

        /// <summary>
        /// Looks up an icon by name and falls back to "_default" when the name is null, empty or
        /// not found; it returns null only when neither exists. For example, GetIcon("missing")
        /// with only "_default" loaded returns the default bytes.
        /// </summary>
        public static byte[] GetIcon(string icon_name)
        {
            byte[] data;
            if (!string.IsNullOrEmpty(icon_name))
            {
                if (Icons.TryGetValue(icon_name,out data))
                        return data;
            }
            if (Icons.TryGetValue("_default",out data))
                return data;
            return null;
        }

        /// <summary>
        /// Starts a background fetch and returns at once; nothing happens unless connected with a
        /// live client.
        /// </summary>
        public static void RefreshAuthcodes()
        {
            if(IsConnected && Client is not null && Client.Client is not null)
            {
                _ = Task.Run(async () => {
                    try {
                        List<string> authcodes = await Client.Client.GetAuthCodes();
                        // The results are written through the UI thread because they are
                        // MainWindowUI properties. Entry 0 becomes the normal code and entry 1 the
                        // admin code, so a list with fewer than two entries throws into the catch.
                        Dispatcher.UIThread.Invoke(() => {
                            MainWindowUI.Instance.AuthCode = authcodes[0];
                            MainWindowUI.Instance.AdminAuthCode = authcodes[1];
                        });
                    } catch {
                        // Any failure, including a short list, clears both codes; these writes run
                        // on the background thread, not through the dispatcher.
                        MainWindowUI.Instance.AuthCode = null;
                        MainWindowUI.Instance.AdminAuthCode = null;
                    }

                });
            }        
        }

        /// <summary>
        /// Fetches server statistics in the background and returns at once; the values land on the
        /// UI thread.
        /// </summary>
        public static void GetPlayerStatistics()
        {
            if(IsConnected && Client is not null && Client.View is not null)
            {
                _ = Task.Run(async () =>
                {
                    try {
                        // The statistics come back as a list of name/value pairs that are read by
                        // key below.
                        List<NamedValue> stats = await Client.Client.GetStatistics();
                        Dispatcher.UIThread.Invoke(() => {
                            // players in game
                            try {
                                MainWindowUI.Instance.PlayersWaiting = NamedValue.GetInt(stats, "players_waiting");
                                MainWindowUI.Instance.PlayersSetup = NamedValue.GetInt(stats, "players_setup");
                                MainWindowUI.Instance.PlayersReady = NamedValue.GetInt(stats, "players_ready");
                                MainWindowUI.Instance.PlayersPlaying = NamedValue.GetInt(stats, "players_playing");
                            } catch {
                                MainWindowUI.Instance.PlayersWaiting = -1;
                                MainWindowUI.Instance.PlayersSetup = -1;
                                MainWindowUI.Instance.PlayersReady = -1;
                                MainWindowUI.Instance.PlayersPlaying = -1;
                            }

                            // Generic Server stats
                            try {
                                MainWindowUI.Instance.ServerConnections = NamedValue.GetInt(stats, "server_connections");
                                MainWindowUI.Instance.ServerExceptions = NamedValue.GetInt(stats, "server_exceptions");
                                MainWindowUI.Instance.ServerCalls = NamedValue.GetInt(stats, "server_calls");
                                MainWindowUI.Instance.ServerMessagesSent = NamedValue.GetInt(stats, "server_messages_sent_count");
                                MainWindowUI.Instance.ServerMessagesReceived = NamedValue.GetInt(stats, "server_messages_received_count");
                            } catch {
                                MainWindowUI.Instance.ServerConnections = -1;
                                MainWindowUI.Instance.ServerExceptions = -1;
                                MainWindowUI.Instance.ServerCalls = -1;
                                MainWindowUI.Instance.ServerMessagesSent = -1;
                                MainWindowUI.Instance.ServerMessagesReceived = -1;
                            }
                        });

                    } catch {
                    }
                });
            }
        }

        internal static bool CalibrationEnabled = true;
        /// <summary>
        /// Disables the visual of the first output surface region view found once the model has
        /// loaded; other region views keep their state, and nothing happens if there is none.
        /// </summary>
        public void AfterModelLoaded() {
            var region_view = PMViewExt.GetPMViewsOfType<PMOutputSurfaceRegionView>().FirstOrDefault();
            
            if (region_view != null) {
                region_view.Visual.IsEnabled = false;
            }
        }

        /// <summary>
        /// Invoke blocks the calling thread until the UI work finishes. The work destroys every
        /// view built for the removed object, so no visual outlives its model object.
        /// </summary>
        public void OnModelRemoved(SharedObjectMap.GuidObject o) {
            Dispatcher.UIThread.Invoke(()=> {
                // new: create visual entity using concrete PMView_<Entity>
                var pm_views = o.GetPMViewsFromModel();
                if (pm_views!=null)
                {
                    foreach(var v in pm_views)
                    {
                        v.Destroy();
                    }
                }

                // Only structures and entities that are not structure effects trigger a hierarchy
                // rebuild; removing an effect relies on its view being destroyed above.
                if(o is Structure || (o is Entity e_ && e_ is not StructureEffect))
                {
                    MainWindowUI.Instance?.RefreshHierarchy(null);
                }                    
            });
        }

        /// <summary>
        /// Returns null when there is no client, no model or an empty scenario id; otherwise it
        /// looks the scenario up by id.
        /// </summary>
        public ScenarioEntry GetCurrentScenario()
        {
            if (Client == null || Client.Model == null)
                return null;
            if (string.IsNullOrEmpty(Client.Model.ScenarioId))
                return null;
            return SARGAME.Instance.GetScenario(Client.Model.ScenarioId);            
        }

        /////////////
        // HIERARCHY

            /////////
            // FIELD GROUP
            private async void bt_entity_fieldgroup_header_pressed(object sender, PointerPressedEventArgs args)
            {
                // Each handler takes its target from the DataContext of the control that raised
                // the event, so the control must be bound to that view type; any other DataContext
                // leads to a null reference.
                FieldGroup field_group = ((sender as Control).DataContext as FieldGroup);
                field_group.IsExpanded = !field_group.IsExpanded;
            }


            /////////
            // BUTTON FIELD

            private async void bt_entity_tools_button(object sender, PointerPressedEventArgs args)
            {
                EntityView entity_view = ((sender as Control).DataContext as EntityView);

                // The Tag picks the tool. Only "lock" is handled, and it toggles IsLocked; other
                // tags do nothing, and a null Tag throws.
                string tag = (sender as Control).Tag.ToString();
                switch(tag)
                {
                    case "lock":
                        entity_view.IsLocked = !entity_view.IsLocked;
                        break;
                }
            }

            private async void bt_entity_field_button(object sender, RoutedEventArgs args)
            {
                ButtonFieldView field_view = ((sender as Control).DataContext as ButtonFieldView);
                
                // The field's parent must be an EntityView or the cast throws.
                EntityView o = (EntityView)field_view.__Parent;
                // Calls the method named by action, or the field's own name when action is empty;
                // for example name "reset" with action "" calls "reset".
                o.CallMethod(string.IsNullOrEmpty(field_view.action) ? field_view.name : field_view.action, null);
            }

            //////////
            // STRUCTURE EFFECTS

            private async void bt_structure_effects_add_pressed(object sender, PointerPressedEventArgs args)
            {
                StructureView structure_view = ((sender as Control).DataContext as StructureView);
                // The dialog returns null when dismissed, and then nothing is created.
                var new_effect = await StructureEffectAddDialog.Show();
                
                if(new_effect!=null)
                {
                    // create new entity 
                    var new_entity = (StructureEffect)await PMEntityView.CreateEntityOnServer(new_effect,0,0,structure_view.__Guid,false);
                    if (new_entity!=null)
                    {
                        var new_entity_view = new_entity.getView();
                        if(new_entity_view!=null)
                        {
                            new_entity_view.IsExpanded = true;
                        }
                    }
                    else
                    {
                        // A null result means the server-side creation failed.
                        await ProgressDialog.ShowMessageAsync("Error creating Effect","OK",false,"dialog");
                    }
                }
            }

            private async void bt_structureeffect_header_pressed(object sender, PointerPressedEventArgs args)
            {
                StructureEffectView effect_view = ((sender as Control).DataContext as StructureEffectView);
                effect_view.IsExpanded = !effect_view.IsExpanded;
            }

            private async void bt_structure_effect_delete_pressed(object sender, PointerPressedEventArgs args)
            {
                StructureEffectView effect_view = ((sender as Control).DataContext as StructureEffectView);
                StructureView structure_view = effect_view.GetParent() as StructureView;
                // The effect is removed by its index in the parent's effects list; when it is no
                // longer listed, IndexOf gives -1 and nothing is removed.
                int index = structure_view.effects.IndexOf(effect_view);
                if(index != -1)
                    structure_view.effects_Remove(index);
            }

            //
            // FILES

            public static FilePickerFileType CustomFiles(string title, string[] file_types)
            {
                // Builds a picker filter from a title and glob patterns, for example ("Videos",
                // ["*.mp4"]).
                return new FilePickerFileType(title)
                {
                    Patterns = file_types,                    
                };
            }

            private async void bt_entity_file_field_button(object sender, RoutedEventArgs args)
            {
                FileFieldView field_view = ((sender as Control).DataContext as FileFieldView);
                
                var custom_type = new List<FilePickerFileType>();
                // With no file types configured the picker accepts all images; otherwise it uses
                // the model's patterns under the field's title.
                if(field_view.file_types == null || field_view.file_types.Count == 0)
                {
                    custom_type = new List<FilePickerFileType>()
                    {
                        FilePickerFileTypes.ImageAll
                    };                    
                }
                else
                {
                    custom_type = new List<FilePickerFileType>()
                    {
                        new FilePickerFileType(field_view.title) { Patterns = field_view.Model.file_types }
                    };
                }

                // The storage provider comes from the top-level window that hosts MainView.
                var topLevel = TopLevel.GetTopLevel(MainView.Instance);
                var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = field_view.title,
                    FileTypeFilter = custom_type,
                    AllowMultiple = false
                });

                // Cancelling the picker clears the value to an empty string instead of keeping the
                // previous path; TryGetLocalPath can give null for items that are not local files.
                if (files != null && files.Count >= 1)
                {
                    field_view.value = files[0].TryGetLocalPath();
                }    
                else
                {
                    field_view.value = "";
                }
            }

        //
        //
        // MODULE run & stop
        
        public async Task<bool> StopModule(int wait_seconds = 10)
        {
            // ReadProcessInfo returns a tuple whose second item describes the module process.
            var game_info = SARGAME.Instance.ReadProcessInfo();
            var process_info = game_info.Item2;
            if (process_info == null)
            {
                SARGAME.App.log("StopModule(): cannot get process info");
                return false;
            }

            Process process_module = process_info.GetProcess();
            if (process_module == null)
            {
                SARGAME.App.log("StopModule(): cannot get process module");
                return false;
            }

            // On Windows the main window is asked to close, letting the module shut down itself;
            // on macOS and Linux the process is killed at once. On any other platform neither
            // runs, and the wait below simply times out.
            if (OperatingSystem.IsWindows())
            {
                // Close
                process_module.CloseMainWindow();                
            }
            else if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            {
                SARGAME.App.log($"StopModule(): (Mac) killing process {process_module.Id}");
                process_module.Kill();
            }


            // The token cancels after wait_seconds (10 by default). The dialog closes when the
            // process exits or when the timeout or the cancel button stops the wait.
            CancellationTokenSource tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(wait_seconds));
            await ProgressDialog.ShowAsync(new ProgressDialogView
            {
                Message = "Stopping...",
                IsProgressIndeterminate = true,
                ShowCancelButton = true,
                CancellationToken = tokenSource.Token,
                Action = async (token) =>
                {
                    await process_module.WaitForExitAsync(token);
                },
                CloseOnTaskFinish = true,
                OnTaskCanceled = () =>
                {
                    SARGAME.App.logError("S-ARKADE_Editor::StopGame() timeout");
                }
            }, "dialog");


            // The result reports whether the process really exited, so a timeout returns false
            // unless the exit happened in the meantime.
            return process_module.HasExited;
        }

        /// <summary>
        /// Runs on the UI thread. A check result above zero means licensed. The serial shows empty
        /// for trials or when there is no license, and time-license expiry is forced to false for
        /// trials. Only IsLicensed, IsTrial and IsTrialExpired raise change notifications.
        /// </summary>
        internal static void ApplyLicense(int license_check_ret)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                MainWindowUI.EditedLicenseSerial = (LicenseInfo != null ? (LicenseInfo.IsTrial() ? "" : LicenseInfo.Serial) : "");
                IsLicensed = (license_check_ret > 0);
                LicenseCheck = license_check_ret;
                IsTimeLicense = (LicenseInfo != null ? LicenseInfo.HasExpirationDate() : false);
                IsTimeLicenseExpired = (LicenseInfo != null ? (LicenseInfo.IsTrial() ? false : LicenseInfo.HasExpirationDateExpired()) : false);
                IsTrial = (LicenseInfo != null? LicenseInfo.IsTrial() : false);
                IsTrialExpired = (LicenseInfo != null ? LicenseInfo.IsTrialExpired() : false);
                MainWindowUI.Instance.RaisePropertyChanged("IsLicensed");
                MainWindowUI.Instance.RaisePropertyChanged("IsTrial");
                MainWindowUI.Instance.RaisePropertyChanged("IsTrialExpired");
            });
        }

        internal static async Task ShowNotification()
        {            
            MainWindowUI.NotificationOpacity = 0;
            // Fades in with 20 steps of 0.05 every 10 ms, holds for 6 seconds, then fades out in
            // steps of 20 ms. The assignments after each loop pin exactly 1 and 0, because summing
            // 0.05 in floating point need not land on them.
            for(double f=0;f<1;f+=0.05)
            {
                MainWindowUI.NotificationOpacity = f;
                await Task.Delay(10);
            }
            MainWindowUI.NotificationOpacity = 1;

            await Task.Delay(6000);

            for(double f=1;f>=0;f-=0.05)
            {
                MainWindowUI.NotificationOpacity = f;
                await Task.Delay(20);
            }
            MainWindowUI.NotificationOpacity = 0;
        }

        internal async Task CheckForStoreUpdates()
        {
            try
            {
                await SARGAME.Instance.GetStore();

                int found_store_updates = 0;
                // ToArray takes a snapshot so the awaits inside the loop cannot break enumeration
                // if the package list changes.
                foreach(var package_entry in SARGAME.Instance.Packages.ToArray())
                {
                    var store_package = package_entry.Package.StorePackage;
                    if (store_package != null)
                    {
                        // find in store and get info...
                        var update = await store_package.CheckForStoreUpdatesUsingXML(GetVersion(),true);
                        if (update.Item1!=null)
                            found_store_updates++;
                    }
                }

                // A notification appears only when at least one package has an update, for example
                // "There are 2 package updates!".
                if (found_store_updates > 0)
                {
                    Instance.ShowNotification($"There are {found_store_updates} package updates!");
                }
            }
            catch (Exception ex)
            {
                SARGAME.App?.logException("CheckForStoreUpdates()",ex);
            }
            // The flag is cleared after both success and failure, since the catch swallows every
            // exception.
            _is_checking_store_updates = false;
        }

        public async Task CheckProtocolVersion()
        {
            await SharedObjectMap.Dispatcher.DispatchAsync(async () =>
            {
                // 10 is the protocol version this editor expects. A lower version from the server
                // asks for a package update and a higher one for an editor update, and either
                // mismatch ends with a disconnect after the message is closed.
                if (MainWindowUI.Instance.View.Version != 10)
                {
                    // version mistmach
                    string message = "";
                    if (MainWindowUI.Instance.View.Version < 10)
                    {
                        message = "Version mismatch.\nPlease update the Package";
                    }
                    else
                    {
                        message = "Version mismatch.\nPlease update the Editor";
                    }

                    await ProgressDialog.ShowMessageAsync(message,"OK",false,"dialog");
                    await Instance.DisconnectFromServer();
                }
            });
        }

        /// <summary>
        /// Opens the URL with the system handler. Windows uses shell execute, Linux uses xdg-open
        /// and macOS uses open; on any other platform nothing happens.
        /// </summary>
        public static void OpenURL(string url)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
        }        
    }
}
