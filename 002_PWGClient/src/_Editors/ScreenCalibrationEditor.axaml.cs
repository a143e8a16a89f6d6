/*
 * Scene control that, after each draw while the client is connected, outlines the screen model's
 * full size from the origin with a white 2-unit stroke. It counts as visible only while its
 * enclosing tab is selected.
 */
using System;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;

using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Tabula;
using Tabula.PMCore;
using Tabula.AvaloniaUtils;
using Avalonia;
using DialogHostAvalonia;
using SkiaSharp;
using Tabula.SKRenderGraph;
using SukiUI.Controls;

namespace Tabula.PWGClient
{
    //---------------------------------------------------------------------------------------
    //
    //---------------------------------------------------------------------------------------
    public partial class ScreenCalibrationEditor : SKSceneUserControl
    {
        /// <summary>
        /// Assigned in the constructor to the most recently created instance.
        /// </summary>
        public static ScreenCalibrationEditor Instance;

        /// <summary>
        /// False when there is no TabItem ancestor.
        /// </summary>
        public override bool IsSceneVisible => this.FindAncestor<TabItem>()?.IsSelected == true;

        //---------------------------------------------------------------------------------------
        public ScreenCalibrationEditor()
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
        public override Task ConfigureScene()
        {
            // Each call adds another subscription, so the outline would be drawn once per call.
            Scene.AfterDraw += DrawScreenBoundsAndSize;

            return Task.CompletedTask;
        }
  
        //---------------------------------------------------------------------------------------
        public void DrawScreenBoundsAndSize()
        {
            // A new paint is built on every frame.
            SKPaint paint = new SKPaint() { Color = new SKColor(255, 255, 255), IsStroke = true, StrokeWidth = 2, IsAntialias = true };
            if (App.IsConnected)
            {
                // Anchored at (0,0) with the model's width and height, e.g. 1920x1080 gives
                // (0,0)-(1920,1080).
                Scene.Canvas.DrawRect(new SKRect(0, 0, App.Client.Model.Screen.size.width, App.Client.Model.Screen.size.height), paint);
            }
        }
    }
}
