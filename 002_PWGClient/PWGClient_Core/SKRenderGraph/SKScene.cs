/*
 * Holds the top-level SKObjects and the zoom and pan transform (CanvasScale, CanvasOffset) that
 * maps scene coordinates to canvas pixels. It turns polled mouse state into selection, dragging,
 * panning, zooming and click capture. Before each Update, the host fills NativeMousePosition,
 * MousePressed and DeltaScale, possibly from OnGetMouseState. Refresh only raises IsDrawNeeded and
 * Draw clears it, so a caller can skip repaints when nothing has changed. Objects is locked when
 * modified and copied through _objects before iteration. CreateSurfaceIfNeeded owns the offscreen
 * surface and applies any fit that was requested before the canvas had a size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using SkiaSharp;

namespace Tabula.SKRenderGraph
{
    //---------------------------------------------------------------------------------------
    // The scene an editor draws: objects in scene coordinates, shown through a zoom/pan transform
    // onto the canvas the control hands it; mouse handling for selection, dragging, panning and click capture
    //---------------------------------------------------------------------------------------
    public class SKScene
    {
        // mouse state, filled by OnGetMouseState (canvas pixels; -1,-1 outside)
        public SKPoint NativeMousePosition = new SKPoint(-1, -1);
        /// <summary>
        /// Index 0 selects and drags, while indexes 1 and 2 always pan.
        /// </summary>
        public bool[] MousePressed = new bool[3];
        /// <summary>
        /// While held, button 0 pans instead of selecting.
        /// </summary>
        public bool KeyboardPanPressed;
        /// <summary>
        /// A multiplicative zoom factor that Update applies around the mouse and then resets to 1.
        /// </summary>
        public float DeltaScale = 1f;

        public event Action OnGetMouseState;
        public event Action BeforeDraw;
        public event Action AfterDraw;
        public event Action<SKObject> OnObjectSelected;

        public SKCanvas Canvas { get; private set; }
        public SKSurface Surface { get; private set; }
        public SKSize CanvasSize { get; private set; }
        public float CanvasScale { get; private set; } = 1f;
        public SKPoint CanvasOffset { get; private set; }
        public bool IsDrawNeeded { get; private set; } = true;

        public SKColor BackgroundColor = new SKColor(32, 32, 32);

        public List<SKObject> Objects = new List<SKObject>();

        public bool IsMouseInScene => NativeMousePosition.X >= 0 && NativeMousePosition.Y >= 0
                                      && NativeMousePosition.X < CanvasSize.Width && NativeMousePosition.Y < CanvasSize.Height;

        public SKPoint MousePosition => ToScene(NativeMousePosition);

        /// <summary>
        /// The button states from the previous Update, used to detect presses and releases.
        /// </summary>
        bool[] _was_pressed = new bool[3];
        /// <summary>
        /// Where each button went down, in canvas pixels, used to decide whether a release counts
        /// as a click.
        /// </summary>
        SKPoint[] _press_position = new SKPoint[3];
        /// <summary>
        /// Mouse position from the previous Update, the base for pan and drag deltas.
        /// </summary>
        SKPoint _last_native;
        SKObject _dragged;
        bool _panning;
        Action<int, SKPoint> _click_capture;
        /// <summary>
        /// A fit requested while the canvas had no size, applied once a surface is created.
        /// </summary>
        SKRect? _fit_pending;

        /// <summary>
        /// In canvas pixels, not scene units.
        /// </summary>
        const float ClickTolerance = 4f;

        //---------------------------------------------------------------------------------------
        public SKScene(SKCanvas canvas, SKSurface surface)
        {
            Surface = surface;
            // A canvas passed in wins over the surface's own canvas. Without either, CanvasSize
            // stays zero until CreateSurfaceIfNeeded.
            Canvas = canvas ?? surface?.Canvas;
            if (Canvas != null)
                CanvasSize = Canvas.DeviceClipBounds.Size;
        }

        //---------------------------------------------------------------------------------------
        public SKPoint ToScene(SKPoint native) => new SKPoint((native.X - CanvasOffset.X) / CanvasScale, (native.Y - CanvasOffset.Y) / CanvasScale);

        public void Refresh()
        {
            IsDrawNeeded = true;
        }

        //---------------------------------------------------------------------------------------
        public bool CreateSurfaceIfNeeded(int width, int height, bool force)
        {
            // Returns true only when a new surface was created.
            if (width <= 0 || height <= 0)
                return false;
            // If the size is unchanged, the existing surface is kept unless force is set.
            if (!force && Surface != null && CanvasSize.Width == width && CanvasSize.Height == height)
                return false;

            // The old surface is disposed and Canvas points at the new surface from here on.
            Surface?.Dispose();
            Surface = SKSurface.Create(new SKImageInfo(width, height));
            Canvas = Surface.Canvas;
            CanvasSize = new SKSize(width, height);

            // Cleared before the call so CenterAndFit, now that the size is known, does not store
            // it again.
            if (_fit_pending != null)
            {
                var r = _fit_pending.Value;
                _fit_pending = null;
                CenterAndFit(r);
            }

            Refresh();
            return true;
        }

        //---------------------------------------------------------------------------------------
        public void Add(SKObject obj, SKObject parent = null)
        {
            // Runs recursively, so children attached before Add also get this scene.
            _set_scene(obj);
            obj.Parent = parent;
            // Children are kept only in their parent's list and are drawn and hit-tested through
            // the parent.
            if (parent != null)
                parent.Children.Add(obj);
            else
                lock (Objects)
                    Objects.Add(obj);
            Refresh();
        }

        // the objects are drawn on the render thread while the UI thread adds and removes them
        List<SKObject> _objects()
        {
            lock (Objects)
                return Objects.ToList();
        }

        void _set_scene(SKObject obj)
        {
            obj.Scene = this;
            foreach (var c in obj.Children)
                _set_scene(c);
        }

        public void Remove(SKObject obj)
        {
            if (obj == null)
                return;
            if (obj.Parent != null)
                obj.Parent.Children.Remove(obj);
            else
                lock (Objects)
                    Objects.Remove(obj);
            obj.IsSelected = false;
            // Stops dragging the removed object or one of its direct children.
            if (_dragged == obj || _dragged?.Parent == obj)
                _dragged = null;
            Refresh();
        }

        //---------------------------------------------------------------------------------------
        public void SelectObject(SKObject obj)
        {
            if (obj == null || !obj.IsSelectable)
                return;
            // Clears only other top-level objects, because children are not in Objects.
            foreach (var o in _objects())
                if (o != obj)
                    o.IsSelected = false;
            obj.IsSelected = true;
            Refresh();
            // Raised even when obj was already selected.
            OnObjectSelected?.Invoke(obj);
        }

        public void UnSelectAllObjects(bool notify = false)
        {
            foreach (var o in _objects())
                o.IsSelected = false;
            Refresh();
            if (notify)
                OnObjectSelected?.Invoke(null);
        }

        //---------------------------------------------------------------------------------------
        // topmost enabled, hit-test visible object under a scene point
        public SKObject HitTest(SKPoint p)
        {
            var objects = _objects();
            // OrderByDescending is stable after the reversal, so the highest layer comes first
            // and, within a layer, the last-added object. For A (layer 0), B (layer 1) and C
            // (layer 0), the order is B, C, A.
            foreach (var o in Enumerable.Range(0, objects.Count).Reverse().OrderByDescending(i => objects[i].Layer).Select(i => objects[i]))
            {
                var hit = o.HitTest(p);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        //---------------------------------------------------------------------------------------
        public void BeginClickCapture(Action<int, SKPoint> on_click)
        {
            // While capturing, mouse-down neither selects nor starts a drag, and any drag in
            // progress is dropped.
            _click_capture = on_click;
            _dragged = null;
        }

        public void EndClickCapture()
        {
            _click_capture = null;
        }

        //---------------------------------------------------------------------------------------
        public void CenterAndFit()
        {
            // Unions the non-empty bounds of enabled top-level objects. If there are none, the
            // rectangle stays empty and CenterAndFit leaves the view unchanged.
            var bounds = SKRect.Empty;
            foreach (var o in _objects().Where(o => o.IsEnabled))
            {
                var b = o.GetBounds();
                if (b.IsEmpty)
                    continue;
                bounds = bounds.IsEmpty ? b : SKRect.Union(bounds, b);
            }
            CenterAndFit(bounds);
        }

        public void CenterAndFit(SKRect rect)
        {
            // A zero or negative size cannot be scaled to, so it is ignored.
            if (rect.Width <= 0 || rect.Height <= 0)
                return;
            if (CanvasSize.Width <= 0 || CanvasSize.Height <= 0)
            {
                // Kept until CreateSurfaceIfNeeded gives the canvas a size.
                _fit_pending = rect;
                return;
            }

            const float margin = 0.9f;
            // On an 800x600 canvas with a 400x100 rect, min(2, 6) * 0.9 gives a scale of 1.8. The
            // rect's midpoint (200, 50) then gets an offset of (400 - 360, 300 - 90) = (40, 210),
            // which puts it at the canvas centre.
            CanvasScale = Math.Min(CanvasSize.Width / rect.Width, CanvasSize.Height / rect.Height) * margin;
            CanvasOffset = new SKPoint(CanvasSize.Width / 2 - rect.MidX * CanvasScale, CanvasSize.Height / 2 - rect.MidY * CanvasScale);
            Refresh();
        }

        //---------------------------------------------------------------------------------------
        public void Update()
        {
            // Gives the host a chance to fill in the mouse fields before they are read.
            OnGetMouseState?.Invoke();

            var native = NativeMousePosition;

            // zoom around the mouse
            if (DeltaScale != 1f && DeltaScale > 0f)
            {
                // Keeps the scene point under the mouse fixed. At scale 1 with offset 0, mouse
                // (100, 100) and DeltaScale 2 give offset (-100, -100), and (100, 100) still maps
                // back to scene (100, 100).
                var anchor = ToScene(native);
                CanvasScale *= DeltaScale;
                CanvasOffset = new SKPoint(native.X - anchor.X * CanvasScale, native.Y - anchor.Y * CanvasScale);
                DeltaScale = 1f;
                Refresh();
            }

            // Compares each button with its previous state, so a press or release is handled
            // exactly once.
            for (int b = 0; b < 3; b++)
            {
                bool pressed = MousePressed[b];
                if (pressed && !_was_pressed[b])
                    _mouse_down(b, native);
                else if (!pressed && _was_pressed[b])
                    _mouse_up(b, native);
                _was_pressed[b] = pressed;
            }

            // Computed with the transform after zooming, so a zoom with a still mouse yields no
            // drag movement.
            var prev_mouse = ToScene(_last_native);

            if (_panning)
            {
                // Panning ends once no pan button is held; button 0 keeps a pan going only while
                // KeyboardPanPressed is also held.
                if (!MousePressed[1] && !MousePressed[2] && !(MousePressed[0] && KeyboardPanPressed))
                    _panning = false;
                else if (native != _last_native)
                {
                    // The pixel delta is added straight to the offset, so the scene follows the
                    // mouse at any zoom.
                    CanvasOffset += native - _last_native;
                    Refresh();
                }
            }
            else if (_dragged != null)
            {
                var mouse = ToScene(native);
                if (mouse != prev_mouse)
                {
                    // The delta is in scene units, so the dragged object stays under the mouse
                    // whatever the zoom.
                    _dragged.Move(mouse - prev_mouse);
                    _dragged.OnMove?.Invoke(_dragged);
                    Refresh();
                }
            }

            // Any mouse movement requests a redraw, even when nothing is panned or dragged.
            if (native != _last_native)
                Refresh();
            _last_native = native;
        }

        void _mouse_down(int button, SKPoint native)
        {
            _press_position[button] = native;
            _last_native = native;      // drags and pans start where the button went down

            // Any button other than 0, or button 0 with keyboard pan, starts a pan even outside
            // the scene.
            if (button != 0 || KeyboardPanPressed)
            {
                _panning = true;
                return;
            }

            // In capture mode, or outside the canvas, a press only records its position for the
            // click test in _mouse_up.
            if (_click_capture != null || !IsMouseInScene)
                return;

            var hit = HitTest(ToScene(native));
            if (hit == null)
            {
                // A press on empty space clears the selection and notifies listeners with null.
                UnSelectAllObjects(true);
                return;
            }

            // a handle (child) keeps its parent selected
            if (hit.Parent == null && hit.IsSelectable)
                SelectObject(hit);
            // A child handle can be dragged only if its parent is draggable as well.
            if (hit.IsDraggable && (hit.Parent == null || hit.Parent.IsDraggable))
                _dragged = hit;
        }

        void _mouse_up(int button, SKPoint native)
        {
            // Only releasing button 0 ends a drag.
            if (button == 0)
                _dragged = null;

            // A release within 4 pixels of its press counts as a click. A press at (10, 10)
            // released at (13, 13) is about 4.24 away, so it is not reported.
            if (_click_capture != null && IsMouseInScene && SKPoint.Distance(native, _press_position[button]) <= ClickTolerance)
                _click_capture(button, ToScene(native));
        }

        //---------------------------------------------------------------------------------------
        // arrow keys nudge the selected objects (shift: 10 units), escape unselects
        public void HandleKey(bool is_down, KeyEventArgs key_args)
        {
            // Only key-down events are handled, and Ctrl combinations are left to other handlers.
            if (!is_down || key_args.KeyModifiers.HasFlag(KeyModifiers.Control))
                return;

            float step = key_args.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10f : 1f;
            SKPoint delta;
            switch (key_args.Key)
            {
                case Key.Left: delta = new SKPoint(-step, 0); break;
                case Key.Right: delta = new SKPoint(step, 0); break;
                case Key.Up: delta = new SKPoint(0, -step); break;
                case Key.Down: delta = new SKPoint(0, step); break;
                case Key.Escape: UnSelectAllObjects(true); return;
                default: return;
            }

            // Only top-level objects are nudged, since children are not in Objects.
            foreach (var o in _objects().Where(o => o.IsSelected && o.IsEnabled && o.IsDraggable))
            {
                o.Move(delta);
                o.OnMove?.Invoke(o);
            }
            Refresh();
        }

        //---------------------------------------------------------------------------------------
        public void Draw()
        {
            if (Canvas == null)
                return;

            // The matrix is reset so this frame's transform does not stack on the previous one;
            // Restore puts back the caller's state afterwards.
            Canvas.Save();
            Canvas.ResetMatrix();
            Canvas.Clear(BackgroundColor);
            // From here on, BeforeDraw, the objects and AfterDraw all draw in scene coordinates.
            Canvas.SetMatrix(SKMatrix.CreateScaleTranslation(CanvasScale, CanvasScale, CanvasOffset.X, CanvasOffset.Y));

            BeforeDraw?.Invoke();

            // by layer, then in the order they were added
            var objects = _objects();
            // OrderBy is stable, so objects draw by ascending layer and, within a layer, in the
            // order added, with later ones on top.
            foreach (var o in Enumerable.Range(0, objects.Count).OrderBy(i => objects[i].Layer).Select(i => objects[i]))
                if (o.IsEnabled)
                    o.Draw(Canvas);

            AfterDraw?.Invoke();

            Canvas.Restore();
            Canvas.Flush();
            IsDrawNeeded = false;
        }
    }
}
