/*
 * Runs a two-step server calibration behind a modal wait dialog. Each step builds this control,
 * binds the given View as its DataContext and installs a fresh shared Result. It then starts a
 * background task that calls LicenseActivatorLib and awaits DialogHost.Show until that task or the
 * cancel button closes the "dialog" host, and returns the Result. Step 1 waits for the view's
 * StartCalibration flag, may re-upload the scenario's calibration image, then polls for server
 * image data. Step 2 sends that data back with the screen geometry and the enabled markers,
 * downloads the processed image and archives the session. The cancel button and the tasks share
 * the static result, and the tasks check its outcome between calls.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using DialogHostAvalonia;
using Material.Icons;
using PropertyChanged;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Tabula.Licensing.LicenseActivator;
using Tabula.PMCore;
using Tabula.PWG.SARGAME;
using Tabula.WebServices.Arguments;

namespace Tabula.PWGClient
{
    public partial class CalibrationProcessing : UserControl
    {
        /// <summary>
        /// Bindable state of the wait dialog; StartCalibration is a plain field that step 1 polls
        /// every 100 ms.
        /// </summary>
        public class View : INotifyPropertyChanged
        {
            public MainWindowUI Main => MainWindowUI.Instance;
            public string Message { get; set; }
            public string AuthCode { get; set; }
            public bool IsAuthCodeVisible { get; set; }
            public bool IsProgressVisible { get; set; }
            public MaterialIconKind Icon { get; set; }
            public bool StartCalibration;

            public event PropertyChangedEventHandler PropertyChanged;
        }
        /// <summary>
        /// None stays the outcome of a fresh Result until a task or the cancel button sets another
        /// value.
        /// </summary>
        public enum CalibrationOutcome
        {
            None,
            Success,
            Cancel,
            Timeout,
            ErrorInRequest,
            ErrorFromServer,
            ErrorInClientProcessing,
            ErrorNoShapes,
            ErrorCannotDownloadImage,
        }
        public class Result
        {
            public CalibrationOutcome outcome;
            public string temp_image_path;
            public ImageData image_data;
        }
        /// <summary>
        /// Shared with bt_cancel_Click; each step replaces it, so Cancel reaches only the most
        /// recent step's Result.
        /// </summary>
        public static Result result;
        public string dialog_identifier = "calibrationwait_dialog";
        public CalibrationProcessing()
        {
            InitializeComponent();
        }
        public static async Task<Result> CalibrationStep1(View view)
        {
            CalibrationProcessing v = new CalibrationProcessing();
            v.DataContext = view;
            // The local and the static field point to the same object, so a Cancel written by the
            // button is seen inside the background task.
            var result = CalibrationProcessing.result = new Result();



            // Fire-and-forget; the continuation below runs only if the task faults.
            _ = Task.Run(async () =>
              {

                  // No timeout here: the task waits until StartCalibration becomes true or the
                  // outcome becomes Cancel; on Cancel it returns without closing the dialog, since
                  // the cancel handler already did.
                  while (!view.StartCalibration)
                  {
                      if (result.outcome == CalibrationOutcome.Cancel) return;
                      await Task.Delay(100);
                  }

                  // On a retry, re-sends the current scenario's saved calibration image for this
                  // auth code; upload failures are swallowed so polling still runs.
                  if (MainWindowUI.Instance.RetryCalibration)
                  {
                      var scenario = App.Instance.GetCurrentScenario();
                      if (scenario != null && FileSystem.Exists(scenario.CalibrationImagePath))
                      {
                          try
                          {
                              await Task.Run(() => LicenseActivatorLib.CalibrationImageUpload(view.AuthCode, scenario.CalibrationImagePath));
                          }
                          catch
                          {
                          }
                      }
                  }

                  var time_check_start = DateTime.Now;
                  int image_ttl = 120;
                  // Polls for about 120 s of wall-clock time, sleeping 1 s between attempts.
                  while ((DateTime.Now-time_check_start).TotalSeconds<120)
                  {
                      if (result.outcome == CalibrationOutcome.Cancel) return;
                      // Blocking call for step 1 with no image data; a null response, or a result
                      // of 0 or below other than -1, counts as not ready yet and the loop retries.
                      var response = LicenseActivatorLib.Calibration(view.AuthCode, 1, null, image_ttl);
                      if (response != null)
                      {
                          // A result of -1 means a rejected request and ends the step; any
                          // positive result means the image data is ready.
                          if (response.result <= 0)
                          {
                              if (response.result == -1)
                              {
                                  result.outcome = CalibrationOutcome.ErrorInRequest;
                                  SARGAME.App.logError($"Calibration ERROR, malformed request");
                                  Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                  {
                                      DialogHost.Close("dialog");
                                  });
                                  return;
                              }
                          }
                          else
                          {
                              if (response.image_data == null)
                              {
                                  result.outcome = CalibrationOutcome.ErrorFromServer;
                                  SARGAME.App.logError($"Calibration ERROR, ErrorFromServer image_data is null");
                                  Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                  {
                                      DialogHost.Close("dialog");
                                  });
                                  return;
                              }
                              result.outcome = CalibrationOutcome.Success;
                              result.image_data = response.image_data;
                              // Logs -1 as the marker count when ImageMarkers is null.
                              SARGAME.App.log($"Calibration STEP1, result={response.result} markes_count={response.image_data.ImageMarkers?.Count??-1} ");
                              Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                              {
                                  DialogHost.Close("dialog");
                              });
                              return;
                          }
                      }
                      await Task.Delay(1000);
                  }
                  // Checked again so a cancel that arrives just as the time runs out is not
                  // overwritten by Timeout.
                  if (result.outcome == CalibrationOutcome.Cancel) return;
                  result.outcome = CalibrationOutcome.Timeout;
                  SARGAME.App.logError($"Calibration ERROR, timeout");
                  Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                  {
                      DialogHost.Close("dialog");
                  });
                  return;
              }).ContinueWith(t =>
              {
                  // An unhandled exception is logged and, unless the user cancelled, becomes
                  // ErrorInClientProcessing; closing the dialog lets the awaited Show return.
                  SARGAME.App.logException("Calibration STEP1", t.Exception);
                  if (result.outcome == CalibrationOutcome.Cancel) return;
                  result.outcome = CalibrationOutcome.ErrorInClientProcessing;
                  Avalonia.Threading.Dispatcher.UIThread.Invoke(() => DialogHost.Close("dialog"));
              }, TaskContinuationOptions.OnlyOnFaulted);
            // Returns only after some path has closed the dialog; the caller reads the outcome
            // from the shared Result.
            await DialogHost.Show(v);
            return result;
        }

        public static async Task<Result> CalibrationStep2(View view, ImageData image_data)
        {
            CalibrationProcessing v = new CalibrationProcessing();
            v.DataContext = view;
            var result = CalibrationProcessing.result = new Result();

            _ = Task.Run(async () =>
            {
                // The visible screen area becomes the crop rectangle, and the model's full screen
                // size is sent as screen_full.
                var size = App.Client.Model.GetVisualScreenSize();

                image_data.screen_full = new ImageData.ScreenFull { width= App.Client.Model.Screen.size.width , height= App.Client.Model.Screen.size.height };
                image_data.screen_crop = new ImageData.ScreenCrop { x=size.x,y=size.y,width=size.width,height=size.height };
                image_data.screen_markers = new System.Collections.Generic.List<ImageData.ScreenMarker>();
                // Screen marker positions are truncated to int, e.g. 12.7 becomes 12.
                foreach (var im in App.Client.Model.Screen.screen_markers)
                {
                    image_data.screen_markers.Add(new ImageData.ScreenMarker { x = (int)im.position.x,y=(int)im.position.y });
                }
                // exactly 4 enabled markers
                var enabled_markers = App.Client.View.Screen.image_markers.Where(i=>i.enabled);
                // The server is not contacted unless the view has exactly 4 enabled image markers.
                if (enabled_markers.Count() != 4)
                {
                    result.outcome = CalibrationOutcome.ErrorInClientProcessing;
                    SARGAME.App.logError($"Calibration ERROR, ErrorInClientProcessing enabled markers are not 4");
                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                    {
                        DialogHost.Close("dialog");
                    });
                    return;
                }
                // sync marker list, replicate the same position so the count is the same as the view
                var new_markers = new System.Collections.Generic.List<System.Collections.Generic.List<object>>();
                foreach (var im in enabled_markers)
                {
                    // The marker's index in the full view list selects the server entry at the
                    // same index. Each entry is a list of objects whose first two items are x and
                    // y, and they are overwritten with the view position while the other items are
                    // kept. E.g. enabled view indices 0, 2, 3, 5 with 5 server entries reuse
                    // entries 0, 2 and 3, and build a new one for 5.
                    var old_index = App.Client.View.Screen.image_markers.IndexOf(im);
                    if( old_index< ((System.Collections.Generic.List<System.Collections.Generic.List<object>>)image_data.image_markers).Count)
                    {
                        var im_old = ((System.Collections.Generic.List<System.Collections.Generic.List<object>>)image_data.image_markers)[old_index];
                        im_old[0] = Convert.ToDouble( im.position.x );
                        im_old[1] = Convert.ToDouble(im.position.y);
                        new_markers.Add(im_old);
                    }
                    else
                    {
                        // A marker the server did not return gets the average color and radius of
                        // image_data.ImageMarkers. If that list is empty it gets 1.0 per channel
                        // and radius 0; alpha is always 1.0.
                        var im_copy = new ImageData.ImageMarker
                        {
                            position = new ImageData.Point { x = im.position.x, y = im.position.y },
                            color = new ImageData.Color
                            {
                                r = image_data.ImageMarkers.Count>0 ? image_data.ImageMarkers.Select(m => m.color.r).Average() : 1.0,
                                g = image_data.ImageMarkers.Count > 0 ? image_data.ImageMarkers.Select(m => m.color.g).Average() : 1.0,
                                b = image_data.ImageMarkers.Count > 0 ? image_data.ImageMarkers.Select(m => m.color.b).Average() : 1.0,
                                a = 1.0
                            },
                            radius = image_data.ImageMarkers.Count > 0 ? image_data.ImageMarkers.Select(m => m.radius).Average() : 0
                        };
                        new_markers.Add(im_copy.ToObjectList());
                    }
                }
                // The server now receives only the 4 enabled markers, in view order.
                image_data.image_markers = new_markers;

                int image_ttl = 120;
                // Single blocking call for step 2, with no retry loop.
                var response = LicenseActivatorLib.Calibration(view.AuthCode, 2, image_data, image_ttl);
                // Cancel is checked only after the blocking call returns; the session is archived
                // in the background and the dialog is left to the cancel handler.
                if (result.outcome == CalibrationOutcome.Cancel)
                {
                    _ = Task.Run(() => LicenseActivatorLib.CalibrationArchive(view.AuthCode));
                    return;
                }
                // A null response or a result of 0 or below archives the session and reports
                // ErrorFromServer; the log shows an empty error value when the response is null.
                if (response == null || (response != null && response.result <= 0) )
                {
                    _ = Task.Run(() => LicenseActivatorLib.CalibrationArchive(view.AuthCode));
                    result.outcome = CalibrationOutcome.ErrorFromServer;
                    SARGAME.App.logError($"Calibration ERROR, server reported error={response?.result}");
                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                    {
                        DialogHost.Close("dialog");
                    });
                    return;
                }
                if (response.image_data == null)
                {
                    result.outcome = CalibrationOutcome.ErrorFromServer;
                    SARGAME.App.logError($"Calibration ERROR(2), ErrorFromServer image_data is null");
                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                    {
                        DialogHost.Close("dialog");
                    });
                    return;
                }

                result.image_data= response.image_data;
                // Downloads the processed image to a temporary file; a null path means the
                // download failed.
                result.temp_image_path = await LicenseActivatorLib.CalibrationImageDownload(view.AuthCode, image_ttl);
                if (result.outcome == CalibrationOutcome.Cancel)
                {
                    _ = Task.Run(() => LicenseActivatorLib.CalibrationArchive(view.AuthCode));
                    return;
                }
                if (result.temp_image_path == null)
                {
                    result.outcome = CalibrationOutcome.ErrorCannotDownloadImage;
                    SARGAME.App.logError($"Calibration ERROR, cannot download image");
                    _ = Task.Run(() => LicenseActivatorLib.CalibrationArchive(view.AuthCode));
                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                    {
                        DialogHost.Close("dialog");
                    });

                    return;
                }
                // The session is archived in the background once the image is downloaded, before
                // the outcome is decided.
                _ = Task.Run(() => LicenseActivatorLib.CalibrationArchive(view.AuthCode));

                // Success requires at least one shape in the returned image data; otherwise the
                // step reports ErrorNoShapes.
                if (result.image_data.Shapes.Count == 0)
                {
                    result.outcome = CalibrationOutcome.ErrorNoShapes;
                }
                else
                {
                    result.outcome = CalibrationOutcome.Success;

                }
                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                {
                    DialogHost.Close("dialog");
                });
                return;
            }).ContinueWith(t =>
            {
                SARGAME.App.logException("Calibration STEP2", t.Exception);
                if (result.outcome == CalibrationOutcome.Cancel) return;
                result.outcome = CalibrationOutcome.ErrorInClientProcessing;
                Avalonia.Threading.Dispatcher.UIThread.Invoke(() => DialogHost.Close("dialog"));
            }, TaskContinuationOptions.OnlyOnFaulted);
            await DialogHost.Show(v);
            return result;
        }

        /// <summary>
        /// Marks the shared Result as cancelled and closes the dialog at once. The running task
        /// sees Cancel at its next check and returns without closing the dialog again or replacing
        /// the outcome.
        /// </summary>
        void bt_cancel_Click(object sender, RoutedEventArgs args)
        {
            result.outcome = CalibrationOutcome.Cancel;
            DialogHost.Close("dialog");
        }
    }
}
