/*
 * A scene editor that, once configured, outlines the connected client's screen area in white after
 * each scene draw.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;

using SkiaSharp;

using Tabula;
using Tabula.AvaloniaUtils;
using Dispatcher = Avalonia.Threading.Dispatcher;
using System.Threading.Tasks;
using Avalonia.Platform;

namespace Tabula.PWGClient;

public partial class ScreenRegionEditor : SKSceneUserControl
{ public static ScreenRegionEditor Instance;
  /// <summary>
  /// True only while the nearest enclosing TabItem is selected; false when there is none.
  /// </summary>
  public override bool IsSceneVisible => Tabula.AvaloniaUtils.AvaloniaUtils.FindAncestor<TabItem>(this)?.IsSelected ?? false;
  public ScreenRegionEditor()
  { Instance = this;
  }
  private void InitializeComponent()
  { AvaloniaXamlLoader.Load(this);
    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
    { await ConfigureScene();
    });
  }

  /// <summary>
  /// Subscribes to AfterDraw, so the outline is drawn over each finished scene frame.
  /// </summary>
  public override Task ConfigureScene()
  { Scene.AfterDraw += DrawScreenBoundsAndSize;
    return Task.CompletedTask;
  }
  public void DrawScreenBoundsAndSize()
  { using SKPaint blackPaint = new SKPaint
    { Color = new SKColor(255, 255, 255),
      IsStroke = true,
      StrokeWidth = 2,
      IsAntialias = true
    };
    // Draws nothing until a client connection exists, since the screen size comes from the
    // connected model.
    if (App.IsConnected)
      Scene.Canvas.DrawRect(new(0, 0, App.Client.Model.Screen.size.width, App.Client.Model.Screen.size.height), blackPaint);
  }
}
