/*
 * Scene editor whose behaviour depends on MainWindowUI.ProjectionSetupMode. In
 * CalibrateImageMarkers mode, selecting an image-marker view makes it the main selected item. In
 * the same mode, BeforeDraw decodes any image requested through LoadCalibrationImage and draws it
 * under the scene. AfterDraw outlines the visual screen and a dashed yellow marker safe area in
 * CalibrateScreenMarkers mode. In every mode except the two calibration modes it outlines the full
 * screen size, and Region mode also prints the visual screen size in the centre. Loading is
 * deferred: calibration_image_path holds a pending request that the draw pass consumes.
 */
using Material.Icons;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Converters;
using Avalonia.Controls;

using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Tabula;
using Tabula.PMCore;
using Tabula.AvaloniaUtils;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Input;
using DialogHostAvalonia;
using Material.Icons.Avalonia;
using SkiaSharp;
using Tabula.SKRenderGraph;
using Tabula.PWGClient;

namespace Tabula.PWGClient
{
    //---------------------------------------------------------------------------------------
    //
    //---------------------------------------------------------------------------------------

    public partial class ScreenEditor : SKSceneUserControl
    {
        public static ScreenEditor Instance;

        /// <summary>
        /// Kept across frames and redrawn each frame until it is replaced or cleared.
        /// </summary>
        SKImage CalibrationImage;
        /// <summary>
        /// null means nothing pending, "" means clear the image, and any other value is a file to
        /// load on the next draw.
        /// </summary>
        string calibration_image_path;

        public override bool IsSceneVisible => this.FindAncestor<TabItem>()?.IsSelected == true;
        
        //---------------------------------------------------------------------------------------
        public ScreenEditor()
        {
            Instance = this;
        }

        //---------------------------------------------------------------------------------------
        protected override void OnInitialized()
        {
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await ConfigureScene();
            });

            base.OnInitialized();
        }

        //---------------------------------------------------------------------------------------
        public override Task ConfigureScene()
        {
            Scene.BeforeDraw += BeforeDraw;
            Scene.AfterDraw += AfterDraw;
            // Attached once per ConfigureScene call.
            Scene.OnObjectSelected += sel =>
            {
                // Outside image-marker calibration, selections are ignored here.
                if(MainWindowUI.Instance.ProjectionSetupMode != MainWindowUI.ProjectionSetupModes.CalibrateImageMarkers) return;

                if (sel == null) return;
                var sel_pmview = sel.GetPMViewFromVisual();
                // Only image-marker views are promoted; other selectable visuals are left alone.
                if (sel_pmview != null && sel_pmview is PMImageMarkerView)
                {
                    var view = Dispatcher.UIThread.Invoke(() => MainWindowUI.Instance.MainSelectedItem = sel_pmview.GetView());
                }
            };

            return Task.CompletedTask;
        }

        //---------------------------------------------------------------------------------------
        public override void OnCanvasAvailable()
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                MainWindowUI.Instance.Fit();
            });

            base.OnCanvasAvailable();
        }

        //---------------------------------------------------------------------------------------
        public void LoadCalibrationImage(string image_path)
        {
            // Only records the request; the file is read during the next BeforeDraw while in
            // CalibrateImageMarkers mode.
            calibration_image_path = image_path;
        }

        //---------------------------------------------------------------------------------------
        void BeforeDraw()
        {
            // No drawing happens without a main view or a connection.
            if (MainWindowUI.Instance.View == null) return;
            if (!App.IsConnected) return;

            if(MainWindowUI.Instance.ProjectionSetupMode == MainWindowUI.ProjectionSetupModes.CalibrateImageMarkers)
            {

                // An empty path clears the image; the path stays "", so the draw below is skipped.
                if (calibration_image_path == string.Empty)
                {
                    CalibrationImage?.Dispose();
                    CalibrationImage = null;
                }
                else if (!String.IsNullOrEmpty(calibration_image_path))
                {
                    CalibrationImage?.Dispose();
                    // Setting the path to null marks the request as consumed, so the file is read
                    // once, not every frame.
                    CalibrationImage = SKImage.FromEncodedData(FileSystem.ReadAllBytes(calibration_image_path));
                    calibration_image_path = null;
                }

                // The source and destination rectangles are equal, so the image is drawn unscaled
                // at the origin in scene units.
                if (calibration_image_path == null && CalibrationImage != null)
                {
                    SKPaint paint = new SKPaint() { IsAntialias = true, FilterQuality = SKFilterQuality.High };
                    Scene.Canvas.DrawImage(CalibrationImage,
                        new SKRect(0, 0, CalibrationImage.Width, CalibrationImage.Height),
                        new SKRect(0, 0, CalibrationImage.Width, CalibrationImage.Height), paint);
                }
            }
        }

        //---------------------------------------------------------------------------------------
        void AfterDraw()
        {
            if (MainWindowUI.Instance.View == null) return;
            if (!App.IsConnected) return;

            SKPaint paint = new SKPaint() { Color = new SKColor(255, 255, 255), IsStroke = true, StrokeWidth = 2, IsAntialias = true };

            if(MainWindowUI.Instance.ProjectionSetupMode == MainWindowUI.ProjectionSetupModes.CalibrateScreenMarkers)
            {
                // Converts the visual screen's x, y, width and height for screen 0 into edges.
                var vscreen = App.Client.Model.GetVisualScreenSize(0);
                SKRect rsc = new SKRect(vscreen.x, vscreen.y, vscreen.x + vscreen.width, vscreen.y + vscreen.height);
                Scene.Canvas.DrawRect(rsc, paint);

                // The safe area gets the same edge conversion, drawn dashed in yellow over the
                // white screen outline.
                var vsafe = App.Client.Model.GetVisualMarkerSafeArea(0);
                SKRect rsa = new SKRect(vsafe.x, vsafe.y, vsafe.x + vsafe.width, vsafe.y + vsafe.height);
                paint.PathEffect = SKPathEffect.CreateDash(new float[] { 10, 10 }, 0); // 10 pixel dash followed by 10 pixel gap
                paint.Color = SKColors.Yellow;
                Scene.Canvas.DrawRect(rsa, paint);


            }
            else if(MainWindowUI.Instance.ProjectionSetupMode != MainWindowUI.ProjectionSetupModes.CalibrateImageMarkers)
                Scene.Canvas.DrawRect(new SKRect(0,0, App.Client.Model.Screen.size.width, App.Client.Model.Screen.size.height), paint);

            // Region mode labels the visual screen size, e.g. "1280 x 720".
            if(MainWindowUI.Instance.ProjectionSetupMode == MainWindowUI.ProjectionSetupModes.Region)
            {
                // Any exception while measuring or drawing the label is swallowed, so the frame
                // still completes.
                try
                {
                    var vscreen = App.Client.Model.GetVisualScreenSize(0);
                    string text = $"{vscreen.width} x {vscreen.height}";
                    // The centre of the screen model's size, e.g. 1920x1080 gives (960, 540).
                    var pt = new SKPoint(App.Client.Model.Screen.size.width / 2.0f, App.Client.Model.Screen.size.height / 2.0f);
                    // Dividing by CanvasScale keeps the label about 18 pixels on the display at
                    // any zoom: at scale 2 the size is 9 units, drawn as 18.
                    Scene.Canvas.DrawText(text, pt.X, pt.Y 
                        , new SKPaint() { Color = SKColors.White, TextSize = 18/Scene.CanvasScale, TextAlign = SKTextAlign.Center, IsAntialias = true, FilterQuality = SKFilterQuality.High });
                } catch { }
            }
        }
    }
}
