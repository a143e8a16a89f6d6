/*
 * Hosts an SKScene in an Avalonia control. Pointer, wheel and key handlers store input in fields,
 * and the scene pulls that input through its OnGetMouseState callback. On each Avalonia render
 * pass, a custom draw operation updates the scene, draws it into the scene's own surface and
 * copies that surface onto the leased Skia canvas. Every pass queues the next invalidation, so
 * rendering repeats.
 */
namespace Tabula.PWGClient;

using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;
using ReactiveUI;
using Dispatcher = Avalonia.Threading.Dispatcher;
using System.Threading.Tasks;
using Tabula.SKRenderGraph;
using Avalonia.Logging;

public partial class SKSceneUserControl : UserControl
{ public float DeltaScale = 1.0f;
  public SKScene Scene;
  /// <summary>
  /// (-1, -1) means the pointer is outside the control; the exit handler resets it to this.
  /// </summary>
  protected Point NativeMousePosition = new(-1, -1);
  protected PointerPointProperties MouseProperties = PointerPointProperties.None;
  protected bool KeyboardPanPressed => MainView.KeyboardPanPressed;
  /// <summary>
  /// Counts frames drawn since the control last became visible; while it is zero, the next draw
  /// calls OnCanvasAvailable.
  /// </summary>
  public long RenderedFrameCount = 0;
  public bool UpdateScene = true;
  public bool RenderScene = true;

  public SKSceneUserControl()
  { InitializeComponent ();
  }

  public virtual bool IsSceneVisible => true;
  public virtual void OnBecameVisible()
  { RenderedFrameCount = 0;
  }
  public virtual void OnBecameInvisible()
  { }
  protected void RaisePropertyChanged (PropertyChangedEventArgs args) => ((IReactiveObject) this).RaisePropertyChanged (args);
  protected void RaisePropertyChanged (string name)                       => ((IReactiveObject) this).RaisePropertyChanged (name);

  /// <summary>
  /// Wheel up stores a zoom factor of 1.05 and wheel down 0.95. The scene callback reads it with
  /// Interlocked.Exchange, which resets it to 1, so each notch zooms once. If zoom happens with the
  /// pointer outside the scene, the zoom point moves to the canvas centre, for example 400,300 on
  /// an 800x600 canvas. ConfigureScene is queued on the UI dispatcher rather than called directly.
  /// </summary>
  private void InitializeComponent()
  { AvaloniaXamlLoader.Load(this);
    PointerEntered += (s, e) => { NativeMousePosition = e.GetPosition(this); };
    PointerMoved += (s, e) => { NativeMousePosition = e.GetPosition(this); };
    PointerExited += (s, e) => { NativeMousePosition = new Point(-1, -1); };
    PointerPressed += (s, e) => {
      MouseProperties = e.GetCurrentPoint(this).Properties;
      Focus();
    };
    PointerReleased += (s, e) => {
      MouseProperties = e.GetCurrentPoint(this).Properties;
    };
    PointerWheelChanged += (s, e) => {
      if (e.Delta.Y > 0)
        DeltaScale = 1.05f;
      if (e.Delta.Y < 0)
        DeltaScale = 0.95f;
      Focus();
    };

    Scene = this is LevelEditor ? new Tabula.PMCore.Level (null, null) : new SKScene (canvas: null, surface: null);
    Scene.OnGetMouseState += () => 
    { Scene.NativeMousePosition = new SKPoint ((float) NativeMousePosition.X, (float) NativeMousePosition.Y);
      Scene.MousePressed[0]     = MouseProperties.IsLeftButtonPressed;
      Scene.MousePressed[1]     = MouseProperties.IsMiddleButtonPressed;
      Scene.MousePressed[2]     = MouseProperties.IsRightButtonPressed;

      Scene.KeyboardPanPressed = KeyboardPanPressed || MainWindowUI.Instance.PanToggle;

      Scene.DeltaScale          = System.Threading.Interlocked.Exchange(ref DeltaScale, 1.0f);
      if (Scene.DeltaScale != 1f && !Scene.IsMouseInScene)
      { Scene.NativeMousePosition.X = Scene.CanvasSize.Width / 2;
        Scene.NativeMousePosition.Y = Scene.CanvasSize.Height / 2;
      }
    };

    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
    { await ConfigureScene();
    });
  }
  public virtual void OnCanvasAvailable()
  { }
  public virtual Task ConfigureScene()
  { return Task.CompletedTask;
  }
  /// <summary>
  /// Ctrl+Up and Ctrl+Down zoom like the wheel, and these keys are still forwarded to the scene
  /// like every other key.
  /// </summary>
  public virtual void HandleKey(bool is_down, KeyEventArgs key_args)
  { if (is_down && key_args.KeyModifiers.HasFlag(KeyModifiers.Control))
    { if (key_args.Key == Key.Up)
        DeltaScale = 1.05f;
      else if (key_args.Key == Key.Down)
        DeltaScale = 0.95f;
    }
    Scene.HandleKey(is_down, key_args);
  }
  public void Refresh()
  { Scene?.Refresh ();
  }

  /// <summary>
  /// A new instance is built for every render pass and never reports itself equal to another
  /// operation.
  /// </summary>
  class SkiaPageDrawOperation : ICustomDrawOperation
  {
    private SKSceneUserControl control;
    private SKScene scene;
    public Func<long> onFrameRendered;
    public SkiaPageDrawOperation(SKSceneUserControl _control, Rect bounds, SKScene _scene)
    { control = _control;
      Bounds = bounds;
      scene = _scene;
    }
    public void Dispose()
    {      
    }

    public Rect Bounds { get; }
    public bool HitTest(Point p) => false;

    public bool Equals(ICustomDrawOperation other) => false;

    /// <summary>
    /// Returns without drawing if the Skia lease or its canvas is missing, or if RenderScene is
    /// off.
    /// </summary>
    public void Render(ImmediateDrawingContext context)
    { try
      { var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
        if (leaseFeature is null)
          return;
        using var lease = leaseFeature.Lease();
        var canvas = lease.SkCanvas;
        if (canvas is null)
        {
          return;
        }

        if (!control.RenderScene)
          return;

        bool surface_recreated = false;
        canvas.GetDeviceClipBounds(out SKRectI rect);

        // Sizes the scene surface to the device clip bounds; a recreated surface forces a draw
        // even when the scene reports nothing to draw.
        surface_recreated = scene.CreateSurfaceIfNeeded(rect.Width, rect.Height, false);
        bool exception_in_render = false;
        try
        { if (control.UpdateScene)
            scene.Update();
          if (scene.IsDrawNeeded | surface_recreated)
          { scene.Draw();
            if (control.RenderedFrameCount == 0)
              control.OnCanvasAvailable();
            control.RenderedFrameCount++;
          }
        }
        catch (Exception ex)
        { App.Local.logException("SKSceneUserControl.Render() during scene Update() and Draw()", ex);
          exception_in_render = true;
        }
        // The surface is copied even after a failure, so whatever was last drawn stays visible
        // under the red error text.
        using var surface_paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.Low };
        canvas.DrawSurface(scene.Surface, new SKPoint(0, 0), surface_paint);
        if (exception_in_render)
        { using var error_paint = new SKPaint() { TextSize = 12, Color = SKColors.Red };
          canvas.DrawText("ERROR: In rendered objects", 20, 20, error_paint);
        }
      }
      catch (Exception ex)
      { App.Local.logException("SKSceneUserControl.Render() problem", ex);
      }
    }
  }

  public override void Render(DrawingContext context)
  { var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
    // The scene is refreshed only when the size changes, for example from 800x600 to 1024x768.
    if (!rect.Equals(last_rect))
    { Scene.Refresh();
      last_rect = rect;
    }
    var custom_op = new SkiaPageDrawOperation (this, rect, Scene);
    context.Custom((ICustomDrawOperation)custom_op);
    // Queuing another invalidation at background priority after every pass keeps frames coming
    // without waiting for a property change.
    Dispatcher.UIThread.InvokeAsync(InvalidateVisual, DispatcherPriority.Background);
  }
  Rect last_rect;
  long frame = 0;
}
