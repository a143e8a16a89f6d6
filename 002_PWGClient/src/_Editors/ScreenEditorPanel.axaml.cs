/*
 * Runs the projection setup panel on top of the shared screen editor and main window singletons.
 * Warp and Region switch to corner-warp or region-resize mode: each enables one kind of
 * output-surface visual, selects it, hides the markers and asks the remote calibrator view to
 * reconfigure. Calibrate is a long async flow driven by info box buttons, a background auth-code
 * task and dialogs. The user places screen markers, a phone photo is downloaded, image markers are
 * reviewed, shapes are detected and then built into the level. Its failure and cancel paths fall
 * back to Warp, so Warp is the resting mode of the panel.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Collections.Generic;

using SkiaSharp;

using Material.Icons;

using Tabula.PMCore;
using Tabula.SKRenderGraph;

using ReactiveUI;

namespace Tabula.PWGClient
{
    /// <summary>
    /// Interaction logic for ScreenEditorPanel.xaml
    /// </summary>
    public partial class ScreenEditorPanel : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; the mode methods below work through singletons, not through
        /// state held in this control.
        /// </summary>
        public ScreenEditorPanel()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Switches to corner-warp mode, where the output surface is editable and selected while
        /// its regions are disabled, so only the four corners can be dragged. Returns with no
        /// change when no view is loaded; if the model yields no views it returns after the mode
        /// and info box are already set.
        /// </summary>
        public void Warp()
        {
            if (MainWindowUI.Instance.View == null)
                return;

            // Enables both surface and region visuals with hit testing; the loop below then
            // disables the region visuals again.
            _show_output_surface(true);

            MainWindowUI.Instance.MainSelectedItem = null;

            MainWindowUI.Instance.ProjectionSetupMode = MainWindowUI.ProjectionSetupModes.Warp;

            MainWindowUI.Instance.InfoBox.IsVisible = true;
            MainWindowUI.Instance.InfoBox.Icon = MaterialIconKind.PerspectiveMore;
            MainWindowUI.Instance.InfoBox.Message = "Move the corners to create a rectangular projection zone.";
            MainWindowUI.Instance.InfoBox.ErrorMessage = null;
            MainWindowUI.Instance.InfoBox.IsActionButtonVisible = false;
            MainWindowUI.Instance.InfoBox.IsCancelButtonVisible = false;
            // Stops the periodic check that Region or Calibrate may have started, so their error
            // messages cannot overwrite this mode's info box.
            InfoBox.StopCheckAction();

            // Only the first output surface is handled; the returned list can hold both the
            // surface view and its region views, told apart by type below.
            var pm_output_surfaces_and_regions = PMViewExt.GetPMViewsFromModel(MainWindowUI.Instance.View.Model.OutputSurfaces[0]);

            if (pm_output_surfaces_and_regions == null)
                return;

            // Deselecting first leaves the surface as the only selected object after the loop.
            ScreenEditor.Instance.Scene.UnSelectAllObjects();

            for (int i = 0; i < pm_output_surfaces_and_regions.Count; i++)
            {
                if (pm_output_surfaces_and_regions[i] is PMOutputSurfaceView pm_os)
                {
                    pm_os.Visual.IsEnabled = true;
                    pm_os.VisualIsDirty = true;
                    pm_os.Visual.Scene.SelectObject(pm_os.Visual);
                }
                else if (pm_output_surfaces_and_regions[i] is PMOutputSurfaceRegionView pm_osr)
                {
                    pm_osr.VisualIsDirty = true;
                    pm_osr.Visual.IsEnabled = false;
                }
            }

            // The calibrator call runs on a thread-pool thread and its task is not awaited here,
            // so Warp returns at once; the boolean sets passed differ between Warp, Region and the
            // first calibration step.
            _show_screen_markers(false);
            _show_image_markers(false);
            Task.Run(async () => 
                await (Task<object>)MainWindowUI.Instance.View.CallMethod("ConfigureCalibrator", false, true, false, true, false));
        }

        /// <summary>
        /// Region-resize mode, the counterpart of Warp: region visuals are enabled and selected,
        /// the surface is disabled, and a periodic check warns when the inner screen area is too
        /// small.
        /// </summary>
        public void Region()
        {
            if (MainWindowUI.Instance.View == null)
                return;

            _show_output_surface(true);

            MainWindowUI.Instance.MainSelectedItem = null;

            MainWindowUI.Instance.ProjectionSetupMode = MainWindowUI.ProjectionSetupModes.Region;

            MainWindowUI.Instance.InfoBox.IsVisible = true;
            MainWindowUI.Instance.InfoBox.Icon = MaterialIconKind.PerspectiveMore;
            MainWindowUI.Instance.InfoBox.Message = "If needed, resize the projection area until you see perfect circles and squares, even if not complete.";
            MainWindowUI.Instance.InfoBox.ErrorMessage = null;
            MainWindowUI.Instance.InfoBox.IsActionButtonVisible = false;
            MainWindowUI.Instance.InfoBox.IsCancelButtonVisible = false;
            // Runs with an interval argument of 0.5 while this mode is active. For example, a
            // 1024x576 inside area fails the height test and shows the warning, while 800x600
            // passes both tests. Exceptions from the model are swallowed, so a failed read keeps
            // the previous message.
            InfoBox.StartCheckAction(() => {
                // Skips the tick while no client or model exists, leaving the current error
                // message as it is.
                if (App.Client == null || App.Client.Model == null) return;

                try
                {
                    var rect = App.Client.Model.GetVisualScreenSize(0); // get the inside area
                    if (rect.width < 800 || rect.height < 600)
                        MainWindowUI.Instance.InfoBox.ErrorMessage = $"The region may be too small for playing";
                    else
                        MainWindowUI.Instance.InfoBox.ErrorMessage = null;
                }
                catch (Exception) { }

            }, 0.5);

            var pm_output_surfaces_and_regions = PMViewExt.GetPMViewsFromModel(MainWindowUI.Instance.View.Model.OutputSurfaces[0]);
            ScreenEditor.Instance.Scene.UnSelectAllObjects();

            for (int i = 0; i < pm_output_surfaces_and_regions.Count; i++)
            {
                if (pm_output_surfaces_and_regions[i] is PMOutputSurfaceView pm_os)
                {
                    // With the surface disabled, the regions are the only editable objects in this
                    // mode.
                    pm_os.Visual.IsEnabled = false;
                }
                else if (pm_output_surfaces_and_regions[i] is PMOutputSurfaceRegionView pm_osr)
                {
                    pm_osr.Visual.IsEnabled = true;
                    pm_osr.Visual.Scene.SelectObject(pm_osr.Visual);
                }
            }

            _show_screen_markers(false);
            _show_image_markers(false);
            Task.Run(async () =>
                await (Task<object>)MainWindowUI.Instance.View.CallMethod("ConfigureCalibrator", true, false, false, false, false));
        }

        /// <summary>
        /// Runs the whole calibration as one async method over locals that UI callbacks, a timer
        /// and background tasks also write. Failure exits after the marker step go through the
        /// local cleanup, which shows a message and returns to Warp; the earlier checks return
        /// directly or call Warp themselves.
        /// </summary>
        public async Task Calibrate()
        {
            // Handshake with the info box buttons, polled every 50 ms. 0 means waiting, 1 means
            // Start pressed (also the value set after a rejected marker review), 2 means markers
            // confirmed and -1 means cancelled.
            int user_calibration_step = 0;
            List<PMScreenMarkerView> pm_screen_markers = null;
            // Written by the periodic check closure and read only after the user presses Start
            // Calibration.
            bool markers_are_well_positioned = false;
            // Written by a thread-pool task and read by the dispatcher timer callback. Null means
            // not arrived yet; on failure it receives an error text, so the timer still finds a
            // non-empty value.
            string authcode = null;
            CalibrationProcessing.View calib_view = null;
            CalibrationProcessing.Result calib_processing_result = null;
            string error_msg = string.Empty;

            {
                if (MainWindowUI.Instance.View == null)
                    return;

                MainWindowUI.Instance.MainSelectedItem = null;

                // Returns before any mode change when App.CalibrationEnabled is off.
                if(!App.CalibrationEnabled)
                {
                    await ProgressDialog.ShowMessageAsync("Calibration is not available yet", "OK", identifier: "dialog");
                    return;
                }

                // The mode is set before the module and choice checks; those checks that bail out
                // call Warp to leave this mode.
                MainWindowUI.Instance.ProjectionSetupMode = MainWindowUI.ProjectionSetupModes.CalibrateScreenMarkers;
                ScreenEditor.Instance.LoadCalibrationImage("");

                if (MainWindowUI.Instance.View.ProjectName != "calibrator")
                {
                    await ProgressDialog.ShowMessageAsync("Calibration can only be used with the Calibrator module", "OK", identifier: "dialog");
                    Warp();
                    return;
                }

                // Choice2 (Cancel) or a dismissed dialog (None) returns to Warp without touching
                // the stored calibration image.
                var choice = await ProgressDialog.ShowChoicesAsync("You are about to start a new calibration, discarding the current one.",
                                                                   new string[] { "Continue", "Cancel" }, identifier: "dialog");
                if (choice == ProgressDialog.Choice.Choice2 || choice == ProgressDialog.Choice.None)
                {
                    Warp();
                    return;
                }

                var scenario = App.Instance.GetCurrentScenario();
                if (scenario == null)
                {
                    await ProgressDialog.ShowMessageAsync("ERROR: Scenario cannot be found", "OK", identifier: "dialog");
                    return;
                }


                // Choice3 sets the retry flag and keeps the stored image; any other choice clears
                // the flag and deletes the previous calibration image, ignoring delete errors.
                if (choice == ProgressDialog.Choice.Choice3)
                {
                    MainWindowUI.Instance.RetryCalibration = true;
                }
                else
                {
                    MainWindowUI.Instance.RetryCalibration = false;

                    if (FileSystem.Exists(scenario.CalibrationImagePath))
                    {
                        try
                        {
                            FileSystem.Delete(scenario.CalibrationImagePath);
                        }
                        catch { }
                    }
                }
              

                // ------------ STEP 1: Adjust markers in UI ------------------

                user_calibration_step = 0;

                MainWindowUI.Instance.InfoBox.IsVisible = true;
                MainWindowUI.Instance.InfoBox.Icon = MaterialIconKind.PerspectiveMore;
                MainWindowUI.Instance.InfoBox.Message = "Make sure all four calibration points are visible and positioned near the corner areas and on the the wall plane.\nThey should not overlap objects and be surrounded by enough white space.";
                MainWindowUI.Instance.InfoBox.ErrorMessage = null;
                MainWindowUI.Instance.InfoBox.IsActionButtonVisible = true;
                MainWindowUI.Instance.InfoBox.IsCancelButtonVisible = false;
                MainWindowUI.Instance.InfoBox.ActionButtonText = "Start Calibration";
                MainWindowUI.Instance.InfoBox.OnActionButton = () => { user_calibration_step = 1; };
                // The marker list is fetched once; the check closure below reuses the same list on
                // every tick.
                pm_screen_markers = PMViewExt.GetPMViewsOfType<PMScreenMarkerView>();
                markers_are_well_positioned = false;
                // Each tick turns the model's x, y, width and height into left, top, right,
                // bottom; for example x=100, y=50, w=1720, h=980 gives (100, 50, 1820, 1030). The
                // first marker whose rect is not inside stops the scan and sets the error.
                InfoBox.StartCheckAction(() =>
                {
                    if (App.Client == null || App.Client.Model == null) return;

                    try
                    {
                        var safearea = App.Client.Model.GetVisualMarkerSafeArea(0); // get the inside area
                        var safe_area = new SKRect((float)safearea.x, (float)safearea.y, (float)(safearea.x + safearea.width), (float)(safearea.y + safearea.height));

                        bool there_is_error = false;
                        foreach (var marker in pm_screen_markers)
                        {
                            if (!marker.Rect.IsInside(safe_area))
                            {
                                there_is_error = true;
                                break;
                            }
                        }

                        if (there_is_error)
                            MainWindowUI.Instance.InfoBox.ErrorMessage = $"All calibration points must be inside the dashed marker area.";
                        else
                            MainWindowUI.Instance.InfoBox.ErrorMessage = null;
                        markers_are_well_positioned = !there_is_error;
                    }
                    catch (Exception) { }
                }, 0.5);

                // Both surface and region visuals are disabled so only the screen markers can be
                // dragged in this step.
                var pm_output_surfaces_and_regions = PMViewExt.GetPMViewsFromModel(MainWindowUI.Instance.View.Model.OutputSurfaces[0]);
                ScreenEditor.Instance.Scene.UnSelectAllObjects();
                foreach (var pm_obj in pm_output_surfaces_and_regions)
                {
                    if (pm_obj is PMOutputSurfaceView pm_os)
                        pm_os.Visual.IsEnabled = false;
                    else if (pm_obj is PMOutputSurfaceRegionView pm_osr)
                        pm_osr.Visual.IsEnabled = false;
                }

                _show_output_surface(false);
                _show_screen_markers(true);
                _show_image_markers(false);
                Task.Run(async () =>
                    await (Task<object>)MainWindowUI.Instance.View.CallMethod("ConfigureCalibrator", false, false, true, false, true));

                // Waits until Start is pressed while the last check passed. A press with badly
                // placed markers shows a dialog and resets the step to 0, so the user must press
                // again. The flag read here can be up to one check interval old.
                while (true)
                {
                    // Wait for user to adjust calibration markers in step 1
                    while (user_calibration_step != 1)
                    {
                        await Task.Delay(50);
                    }

                    if (markers_are_well_positioned)
                        break;

                    await ProgressDialog.ShowMessageAsync("Position markers in the projection.\nThey must be near the corners, not overlapping objects and inside the yellow area.", "OK", identifier: "dialog");
                    user_calibration_step = 0;
                }

                // -------------------------------------

                MainWindowUI.Instance.InfoBox.IsVisible = false;

                calib_processing_result = null;
                error_msg = string.Empty;

                // At this point calib_processing_result is null, so cleanup shows only "Not
                // licensed!" and returns to Warp.
                if (MainWindowUI.Instance.LicenseSerial == null)
                {
                    error_msg = "Not licensed!";
                    await cleanup();
                    return;
                }

                // ------------- STEP 2: Receive Auth Code from Cloud ------------------

                authcode = null;
                // The auth code is fetched in the background so the calibration dialog can open at
                // once; the timer callback below picks it up.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        authcode = Tabula.Licensing.LicenseActivator.LicenseActivatorLib.GetAuthCode(MainWindowUI.Instance.LicenseSerial, true, false, true);
                    }
                    catch (Exception e)
                    {
                        PWG.SARGAME.SARGAME.App.logException("GetAuthCode() in StartCalibration()", e);
                        authcode = null;
                    }
                    if (authcode == null)
                        authcode = "ERROR: Please check your internet connection";
                });

                calib_view = new CalibrationProcessing.View()
                {
                    Message = "Receiving Auth Code...",
                    Icon = MaterialIconKind.Qrcode,
                    IsProgressVisible = false,
                    IsAuthCodeVisible = false,
                    AuthCode = null
                };
                calib_view.IsProgressVisible = true;

                // On each tick the callback waits for a non-empty authcode, then fills the dialog
                // with it, sets StartCalibration and stops its own timer. An error text also
                // counts as non-empty and is shown in place of the code.
                var timer_showauthcode = new DispatcherTimer(TimeSpan.FromSeconds(0.05), DispatcherPriority.Default, (e,a) => {
                    if (!string.IsNullOrEmpty(authcode))
                    {
                        calib_view.Message = "Take a picture of the projection using the S-ARGAME Mobile App and the provided Auth Code.";
                        calib_view.AuthCode = authcode; 
                        calib_view.IsAuthCodeVisible = true;
                        calib_view.IsProgressVisible = true;
                        calib_view.StartCalibration = true;
                        (e as DispatcherTimer).Stop();
                    }
                });

                // CalibrationStep1 receives calib_view, which the timer fills in; any outcome
                // other than Success goes to cleanup, which maps the outcome to a message.
                calib_processing_result = await CalibrationProcessing.CalibrationStep1(calib_view);
                if (calib_processing_result.outcome != CalibrationProcessing.CalibrationOutcome.Success)
                {
                    await cleanup();
                    return;
                }

                // ------------- STEP 4: Download Image ------------------

                var sourcefilename = await Tabula.Licensing.LicenseActivator.LicenseActivatorLib.CalibrationImageDownload(calib_view.AuthCode, 120);
                // An empty or null path means the download failed. The auth code is archived in
                // the background and the outcome is set, so cleanup shows the download error.
                if (string.IsNullOrEmpty(sourcefilename))
                {
                    calib_processing_result.outcome = CalibrationProcessing.CalibrationOutcome.ErrorCannotDownloadImage;
                    PWG.SARGAME.SARGAME.App.logError("Calibration ERROR, cannot download image");

                    _ = Task.Run(() => Tabula.Licensing.LicenseActivator.LicenseActivatorLib.CalibrationArchive(calib_view.AuthCode));

                    await cleanup();
                    return;
                }
                else
                {
                    try
                    {
                        // Overwrites the scenario's calibration image. On a copy failure the
                        // outcome is still Success, so cleanup shows only error_msg.
                        FileSystem.Copy(sourcefilename, scenario.CalibrationImagePath, true);
                    }
                    catch
                    {
                        error_msg = "Error saving calibration image";
                        await cleanup();
                        return;
                    }
                }

                // ------------------  STEP 5: Select The image markers -----------

                // Copy trigger markers from image data
                var image_markers = calib_processing_result.image_data.ImageMarkers;

                // Marker changes are wrapped in a CommitBegin and CommitEnd pair, as is the later
                // copy of the refined positions.
                App.Client.View.Screen.CommitBegin();
                // Slots beyond the detected count are zeroed and disabled. With 6 slots and 3
                // detections, for example, slots 0 to 2 take the detected positions and slots 3 to
                // 5 become disabled at (0,0).
                for (int i = 0; i < App.Client.View.Screen.image_markers.Count; i++)
                {
                    var m = App.Client.View.Screen.image_markers[i];

                    if (i < image_markers.Count)
                    {
                        m.position.x = (float)image_markers[i].position.x;
                        m.position.y = (float)image_markers[i].position.y;
                        m.enabled = true;
                    }
                    else
                    {
                        m.position.x = 0;
                        m.position.y = 0;
                        m.enabled = false;
                    }
                }


                // in some ocassion the number of markers is less than 4, enable enabled 4 of them
                var marker_count = image_markers.Count;
                // Enables the first disabled slots in order until four are enabled, leaving them
                // at (0,0) for the user to move. With 2 detections, slots 2 and 3 are enabled;
                // with fewer than four slots it stops at the slot count.
                if (marker_count < 4)
                {
                    for(int i=0; i < App.Client.View.Screen.image_markers.Count; i++)
                    {
                        var marker = App.Client.View.Screen.image_markers[i];
                        if(!marker.enabled)
                        {
                            marker.enabled = true;      
                            marker_count++;
                        }

                        if (marker_count == 4)
                            break;
                    }
                }

                App.Client.View.Screen.CommitEnd();
                MainWindowUI.Instance.ProjectionSetupMode = MainWindowUI.ProjectionSetupModes.CalibrateImageMarkers; // let the screeneditor know we are in calibration mode

                // Review is skipped only when exactly four markers were found and all four have a
                // rating of at least 1.0. Four markers with one rated 0.8 still go to manual
                // review.
                bool markers_needs_manual_mode = image_markers.Count != 4 || image_markers.Where(m=>m.rating >= 1.0).Count() != 4;
                _show_screen_markers(false);
                if (markers_needs_manual_mode)
                {
                    MainWindowUI.Instance.InfoBox.IsVisible = true;
                    MainWindowUI.Instance.InfoBox.Icon = MaterialIconKind.PerspectiveMore;
                    MainWindowUI.Instance.InfoBox.Message = "Review the detected markers. There must be exactly 4 of them.";
                    MainWindowUI.Instance.InfoBox.ErrorMessage = null;
                    MainWindowUI.Instance.InfoBox.IsActionButtonVisible = true;
                    MainWindowUI.Instance.InfoBox.ActionButtonText = "Confirm Markers";
                    // Confirm sets step 2 and Cancel sets -1; the loop below polls for either
                    // value.
                    MainWindowUI.Instance.InfoBox.OnActionButton = () => 
                    { 
                        user_calibration_step = 2;
                    };
                    MainWindowUI.Instance.InfoBox.IsCancelButtonVisible = true;
                    MainWindowUI.Instance.InfoBox.OnCancelButton = () => {
                        user_calibration_step = -1; 
                    };

                    ScreenEditor.Instance.LoadCalibrationImage(scenario.CalibrationImagePath);
                    _show_image_markers(true);
                    ScreenEditor.Instance.Refresh();

                    await ProgressDialog.ShowMessageAsync("Review the detected markers.\nThere must be exactly 4 of them.", "OK", identifier: "dialog");

                    // A confirm with other than four enabled markers shows a dialog and sets the
                    // step back to 1, which keeps the loop waiting for the next confirm or cancel.
                    while (true)
                    {
                        // Wait for user to confirm the 4 image markers
                        while (user_calibration_step != 2)
                        {
                            // Cancel marks the outcome as Cancel, so cleanup shows no message and
                            // returns to Warp.
                            if (user_calibration_step == -1)
                            {
                                calib_processing_result.outcome = CalibrationProcessing.CalibrationOutcome.Cancel;
                                await cleanup();
                                return;
                            }

                            await Task.Delay(50);
                        }

                        if (App.Client.View.Screen.image_markers.Where(i=>i.enabled).Count() == 4)
                            break;

                        await ProgressDialog.ShowMessageAsync("There must be exactly 4 detected markers.", "OK", identifier: "dialog");
                        user_calibration_step = 1;
                    }
                }

                ScreenEditor.Instance.Refresh();

                // ------------------ STEP 6: Perform Calibration -----------


                calib_view.Message = $"Detecting shapes...";
                calib_view.IsProgressVisible = true;
                calib_view.IsAuthCodeVisible = false;

                // Passes the image data returned by step 1 and replaces the result with the one
                // from step 2.
                calib_processing_result = await CalibrationProcessing.CalibrationStep2(calib_view, calib_processing_result.image_data);
                if (calib_processing_result.outcome != CalibrationProcessing.CalibrationOutcome.Success)
                {
                    await cleanup();
                    return;
                }

                // Copies the refined positions back by index, so slot i in the screen model takes
                // entry i of each result list.
                var screen_markers = calib_processing_result.image_data.screen_markers;
                var img_markers = calib_processing_result.image_data.ImageMarkers;
                App.Client.View.Screen.CommitBegin();
                for (int i = 0; i < screen_markers.Count; i++)
                {
                    App.Client.View.Screen.screen_markers[i].position.x = (float)screen_markers[i].x;
                    App.Client.View.Screen.screen_markers[i].position.y = (float)screen_markers[i].y;
                }

                for (int i = 0; i < img_markers.Count; i++)
                {
                    App.Client.View.Screen.image_markers[i].position.x = (float)img_markers[i].position.x;
                    App.Client.View.Screen.image_markers[i].position.y = (float)img_markers[i].position.y;
                }
                App.Client.View.Screen.CommitEnd();

                // ------------------  STEP 7: Create new group and add the shapes  -----------
                if (calib_processing_result.image_data.Shapes.Count > 0)
                {
                    // The token is passed only to Task.Run; the catch below handles the
                    // cancellation exception thrown when awaiting a cancelled task.
                    ProgressDialog progress_dialog = null;
                    CancellationTokenSource cts = new CancellationTokenSource();

                    progress_dialog = ProgressDialog.ShowMessage("Creating shapes...", "Cancel", cts.Token, () => {
                        cts.Cancel();
                    }, identifier: "dialog");

                    Task done = Task.Run(async () =>
                    { 
                        await MainWindowUI.Instance.View.AddStructuresFromCalibration(calib_processing_result.image_data, true);

                    }, cts.Token);
                    try { await done; } catch (OperationCanceledException) { }

                    // Closes the dialog whether shape creation finished or was cancelled, then
                    // refreshes the hierarchy and switches to the level design tab.
                    progress_dialog.Close(null);

                    MainWindowUI.Instance?.RefreshHierarchy();
                    MainView.Instance.tab_level_design.IsSelected = true;
                    progress_dialog = null;
                }

                await ProgressDialog.ShowMessageAsync("The calibration succeeded!", "OK", identifier: "dialog");
                return;

                // Maps the outcome to a message; Success and Cancel add none. It shows error_msg
                // if any, then always ends in Warp. When the result is null, any error_msg set
                // earlier is shown as it is.
                async Task cleanup()
                {
                    if (calib_processing_result != null)
                    {
                        switch (calib_processing_result.outcome)
                        {
                            case CalibrationProcessing.CalibrationOutcome.Success:
                                break;
                            case CalibrationProcessing.CalibrationOutcome.ErrorFromServer:
                                error_msg = $"The calibration failed on the server.";
                                break;
                            case CalibrationProcessing.CalibrationOutcome.ErrorCannotDownloadImage:
                                error_msg = $"The calibration failed.\nCannot download image.";
                                break;
                            case CalibrationProcessing.CalibrationOutcome.ErrorNoShapes:
                                error_msg = $"No shapes could be found.";
                                break;
                            case CalibrationProcessing.CalibrationOutcome.Cancel:
                                Warp();
                                break;
                            default:
                                error_msg = $"Unknown error";
                                break;
                        }
                    }

                    if (!string.IsNullOrEmpty(error_msg))
                    {
                        await ProgressDialog.ShowMessageAsync(error_msg, "OK", identifier: "dialog");
                    }

                    Warp();
                }
            } 
        }

        /// <summary>
        /// Enables or disables every screen marker visual together with its hit testing, so hidden
        /// markers cannot be picked.
        /// </summary>
        private void _show_screen_markers(bool toggle)
        {
            var pm_screenmarker_views = PMViewExt.GetPMViewsOfType<PMScreenMarkerView>();
            foreach (var pmview in pm_screenmarker_views)
            {
                pmview.Visual.IsEnabled = toggle;
                pmview.Visual.IsHitTestVisible = toggle;
            }
        }

        /// <summary>
        /// Same toggle as for screen markers, applied to the image marker visuals shown during the
        /// review step.
        /// </summary>
        private void _show_image_markers(bool toggle)
        {
            var pm_imagemarker_views = PMViewExt.GetPMViewsOfType<PMImageMarkerView>();
            foreach (var pmview in pm_imagemarker_views)
            {
                pmview.Visual.IsEnabled = toggle;
                pmview.Visual.IsHitTestVisible = toggle;
            }
        }

        /// <summary>
        /// Toggles the surface and region visuals together; Warp and Region then disable one of the
        /// two kinds again.
        /// </summary>
        public void _show_output_surface(bool toggle)
        {
            var pm_output_surface_views = PMViewExt.GetPMViewsOfType<PMOutputSurfaceView>();
            foreach (var pmview in pm_output_surface_views)
            {
                pmview.Visual.IsEnabled = toggle;
                pmview.Visual.IsHitTestVisible = toggle;
            }

            // regions

            var pm_output_surface_regions_views = PMViewExt.GetPMViewsOfType<PMOutputSurfaceRegionView>();
            foreach (var pmview in pm_output_surface_regions_views)
            {
                pmview.Visual.IsEnabled = toggle;
                pmview.Visual.IsHitTestVisible = toggle;
            }
        }

        /// <summary>
        /// Builds the string from independent cryptographic draws of 0 to 9, so leading zeros are
        /// kept. For example, length 4 can give "0371", and a length of 0 or less returns an empty
        /// string.
        /// </summary>
        internal static string RandomDigits(int length)
        {
            string digits = string.Empty;
            for (int i = 0; i < length; i++)
                digits += System.Security.Cryptography.RandomNumberGenerator.GetInt32(10).ToString();
            return digits;
        }
    }
}
