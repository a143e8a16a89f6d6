/*
 * Loads the current scenario's calibration image into the scene and overlays four numbered point
 * sprites that can be read back as a list of positions. The image is a sprite sized to its pixel
 * dimensions at the origin, so scene coordinates match image pixels. The points start at the image
 * corners, or at the stored image markers when exactly four markers of type 1 exist.
 * ConfigureScene is queued on the UI thread after the XAML loads, and it fills CalibSprite and
 * CalibPoints, which GetCalibrationPoints then reads.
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
using System.Linq;
using DialogHostAvalonia;
using Tabula.SKRenderGraph;
using SkiaSharp;
using Material.Icons.Avalonia;

namespace Tabula.PWGClient
{
    //---------------------------------------------------------------------------------------
    public partial class ImageCalibrationEditor : SKSceneUserControl
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed editor.
        /// </summary>
        public static ImageCalibrationEditor Instance;

        public override bool IsSceneVisible => true;

        /// <summary>
        /// Remains null when no calibration image could be loaded.
        /// </summary>
        SKSprite CalibSprite;

        /// <summary>
        /// Filled in the loop order i = 0..3, which is also the order GetCalibrationPoints returns
        /// positions in.
        /// </summary>
        List<SKSprite> CalibPoints = new List<SKSprite>();

        //---------------------------------------------------------------------------------------
        public ImageCalibrationEditor()
        {
            Instance = this;
        }

        //---------------------------------------------------------------------------------------
        void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await ConfigureScene();
            });
        }

        //---------------------------------------------------------------------------------------
        public void Unloaded(object sender, EventArgs args)
        {
        }

        //---------------------------------------------------------------------------------------
        public override async Task ConfigureScene()
        {
            // A missing scenario or a null path both leave calib_image null.
            var calib_image_path = App.Instance.GetCurrentScenario()?.CalibrationImagePath;
            SKImage calib_image = calib_image_path != null && FileSystem.Exists(calib_image_path) ? SKImage.FromEncodedData(FileSystem.ReadAllBytes(calib_image_path)) : null;

            // Without an image nothing is added, CalibPoints stays empty, and GetCalibrationPoints
            // returns an empty list.
            if (calib_image == null) return;

            // Hit testing is off so pointer input reaches the calibration points drawn above the
            // image.
            CalibSprite = new SKSprite(Scene, new SKRect(0, 0, calib_image.Width, calib_image.Height)) { Bitmap = calib_image, IsHitTestVisible = false };
            Scene.Add(CalibSprite, null);

            // Requires exactly four type-1 markers; three or five fall back to the corner
            // placement below.
            bool has_markers = App.Client.Model.Screen.image_markers.Where(c => c.type == 1).Count() == 4;

            for (int i = 0; i < 4; i++)
            {
                // The embedded resources are numbered 1..4, hence i + 1; each point is a 100x100
                // sprite.
                var calib_point = SKSprite.CreateFromEmbeddedResource(Scene, new SKRect(0, 0, 100, 100), $"Tabula.PMCore.Images.embedded.calibration_point_{i + 1}.png");
                CalibPoints.Add(calib_point);
                Scene.Add(calib_point, null);

                var pos = new SKPoint(0, 0);

                if (!has_markers)
                {
                    // The corners go clockwise from the top-left: for a 1920x1080 image they are
                    // (0,0), (1920,0), (1920,1080), (0,1080).
                    switch (i)
                    {
                        case 0: pos = new SKPoint(0, 0); break;
                        case 1: pos = new SKPoint(calib_image.Width, 0); break;
                        case 2: pos = new SKPoint(calib_image.Width, calib_image.Height); break;
                        case 3: pos = new SKPoint(0, calib_image.Height); break;
                    }
                }
                else
                {
                    // Indexed by i in the full marker list, not in the filtered type-1 subset
                    // counted above.
                    var markers = App.Client.Model.Screen.image_markers;
                    pos = new SKPoint(markers[i].position.x, markers[i].position.y);
                }

                calib_point.SetPosition(pos);
            }

            // Runs after every sprite is added so the fit covers the image and all four points.
            Scene.CenterAndFit();
        }

        //---------------------------------------------------------------------------------------
        public List<SKPoint> GetCalibrationPoints() => CalibPoints.Select(c => c.GetPosition()).ToList();
    
        //---------------------------------------------------------------------------------------
        public async Task RefreshCalibrationImageIfChanged()
        {
        }

        //---------------------------------------------------------------------------------------

    }
}
