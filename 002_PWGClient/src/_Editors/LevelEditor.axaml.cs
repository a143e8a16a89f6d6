/*
 * Scene editor for the level view. Scene selection, right-clicks, the Delete key and pointer
 * movement are forwarded to MainWindowUI and the public MousePosition field. Each time the tab
 * becomes visible, the scenario's calibration image is reloaded and drawn beneath everything as a
 * quad warped through the screen homography. After each draw while connected, the visual screen
 * rectangle is outlined. AfterDraw uses the stroke paint that BeforeDraw creates on its first
 * call.
 */
using Material.Icons;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Converters;
using Avalonia.Controls;
using System.Collections.Generic;

using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Tabula;
using Tabula.PMCore;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Input;
using DialogHostAvalonia;
using Material.Icons.Avalonia;
using SkiaSharp;
using Tabula.SKRenderGraph;
using Tabula.PWGClient;
using Tabula.PWG.SARGAME;
using Tabula.AvaloniaUtils;

namespace Tabula.PWGClient
{
    //---------------------------------------------------------------------------------------
    //
    //---------------------------------------------------------------------------------------
    public partial class LevelEditor : SKSceneUserControl
    {
        /// <summary>
        /// Set by the constructor to the latest instance for static access from other UI code.
        /// </summary>
        public static LevelEditor Instance;

        // Calibration Image
        SKImage CalibrationImage;
        /// <summary>
        /// Created on the first successful _applyCalibrationImage and removed again on each
        /// OnBecameVisible.
        /// </summary>
        SKWarpQuad CalibrationImageQuad = null;
        /// <summary>
        /// In this control's coordinates; (-1,-1) while the pointer is outside the control.
        /// </summary>
        public Point MousePosition;
        /// <summary>
        /// False when the control has no TabItem ancestor or that tab is not selected.
        /// </summary>
        public override bool IsSceneVisible => this.FindAncestor<TabItem>()?.IsSelected == true;

        //---------------------------------------------------------------------------------------
        public LevelEditor()
        {
            Instance = this;
        }

        //---------------------------------------------------------------------------------------
        protected override void OnInitialized()
        {
            // ConfigureScene is queued rather than awaited, so OnInitialized returns before the
            // scene handlers are attached.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await ConfigureScene();
            });

            PointerEntered += (s, e) => { MousePosition = e.GetPosition(this); };
            PointerMoved += (s, e) => { MousePosition = e.GetPosition(this); };
            // (-1,-1) marks that the pointer has left the control.
            PointerExited += (s, e) => { MousePosition = new Point(-1, -1); };
            // a right click on an object opens its menu
            PointerReleased += (s, e) => { if (e.InitialPressMouseButton == MouseButton.Right && Scene.HitTest(Scene.MousePosition).GetPMViewFromVisual() is PMEntityView v) MainWindowUI.Instance.OpenObjectMenu(v); };

            base.OnInitialized();
        }

        //---------------------------------------------------------------------------------------
        public override async Task ConfigureScene()
        {
            // Subscribes on every call, so each handler runs once per ConfigureScene invocation.
            Scene.BeforeDraw += BeforeDraw;
            Scene.AfterDraw += AfterDraw;
            // A deselect (null) or a visual without a PM view leaves the main window's selection
            // unchanged.
            Scene.OnObjectSelected += sel =>
            {
                if (sel == null) return;
                var sel_pmview = sel.GetPMViewFromVisual();
                if (sel_pmview != null)
                {
                    // Invoke runs the assignment on the UI thread and waits for it to finish.
                    var view = Dispatcher.UIThread.Invoke(() => MainWindowUI.Instance.MainSelectedItem = sel_pmview.GetView());
                }
            };
        }

        //---------------------------------------------------------------------------------------
        public override void OnCanvasAvailable()
        {
            // Fitting is queued on the UI thread once the canvas exists.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                MainWindowUI.Instance.Fit();
            });

            base.OnCanvasAvailable();
        }

        //---------------------------------------------------------------------------------------
        public override void HandleKey(bool is_down, KeyEventArgs key_args)
        {
            // The base class handles the key first; deletion reacts only to key-down, so one press
            // deletes once.
            base.HandleKey(is_down, key_args);

            if (key_args.Key == Key.Delete && is_down)
            {
                MainWindowUI.Instance.DeleteSelectedObject();
            }
        }

        //---------------------------------------------------------------------------------------
        bool _should_apply_calibration_image = false;

        //---------------------------------------------------------------------------------------
        public async Task RefreshCalibrationImage()
        {
            try
            {
                // The flag is true only when an image is currently loaded; Refresh then redraws
                // the scene.
                _should_apply_calibration_image = CalibrationImage != null;
                Scene.Refresh();
            }
            catch (Exception)
            {
                CalibrationImage = null;
                _should_apply_calibration_image = false;
            }
        }

        //---------------------------------------------------------------------------------------
        public override void OnBecameVisible()
        {
            // The old quad is dropped so it is rebuilt from the current scenario's image and
            // homography.
            if (CalibrationImageQuad != null)
            {

                Scene.Remove(CalibrationImageQuad);
                CalibrationImageQuad = null;
            }

            var current_scenario = App.Instance.GetCurrentScenario();
            // With no scenario or a missing file, no quad is shown and the previous
            // CalibrationImage is kept.
            if (current_scenario != null && FileSystem.Exists(current_scenario.CalibrationImagePath))
            {
                // The previous image is disposed before it is replaced, so only one decoded image
                // is held.
                CalibrationImage?.Dispose();
                CalibrationImage = SKImage.FromEncodedData(FileSystem.ReadAllBytes(current_scenario.CalibrationImagePath));
                _applyCalibrationImage(CalibrationImage);
            }

            base.OnBecameVisible();
        }

        //---------------------------------------------------------------------------------------
        void _applyCalibrationImage(SKImage calibration_image)
        {
            List<SKPoint> xformed = new List<SKPoint>();
            // Without a homography the method returns early, leaving no quad in the scene.
            var homo = App.Client.View.Screen.CreateHomography();
            if (homo == null) return;

            // Fills xformed with the warped positions of the image's corners for the given width
            // and height.
            App.Client.View.Screen.GetImageWarpedVertices(
                calibration_image.Width, calibration_image.Height, xformed);
            if(CalibrationImageQuad == null)
            {

                // Layer -1000 places the image under the level objects; hit testing is off so it
                // cannot be selected.
                CalibrationImageQuad = new SKWarpQuad(Scene, new SKRect(0, 0, calibration_image.Width, calibration_image.Height))
                { Layer = -1000, Opacity = 1f, Image = calibration_image, IsHitTestVisible = false };
                Scene.Add(CalibrationImageQuad);
            }
            // Vertices are set on every call, so an existing quad takes the new warp.
            CalibrationImageQuad.SetVertices(xformed);
        }
        //---------------------------------------------------------------------------------------
        SKPaint _paint;
        public void BeforeDraw()
        {
            if (_paint == null)
            {
                // Created once and reused for every AfterDraw outline: white, 2-unit antialiased
                // stroke.
                _paint = new SKPaint() { Color = new SKColor(255, 255, 255),IsStroke = true, StrokeWidth = 2, IsAntialias = true };
            }

        }

        //---------------------------------------------------------------------------------------
        public void AfterDraw()
        {
            if (App.IsConnected)
            {

                // Converts x, y, width, height for screen 0 to edges: x=100, y=50, w=800, h=600
                // gives (100,50,900,650).
                RectI vscreen = App.Client.Model.GetVisualScreenSize(0);
                Scene.Canvas.DrawRect(new SKRect(vscreen.x, vscreen.y, vscreen.x + vscreen.width, vscreen.y + vscreen.height), _paint);
            }
        }
    }
}
