/*
 * Base class for everything an SKScene holds. It carries the enabled, hit-test, selectable and
 * draggable flags, a layer, an opacity and a tree of children. Subclasses supply GetBounds,
 * Contains, Move and Draw. The base HitTest tries children before the object itself, and the base
 * Draw only draws enabled children. Setters that change appearance call Scene.Refresh, and
 * MakePaint scales alpha by opacity and stroke width by the zoom.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Tabula.SKRenderGraph
{
    //---------------------------------------------------------------------------------------
    // Base of everything an SKScene holds: drawn in scene coordinates, hit-tested, selected, dragged
    //---------------------------------------------------------------------------------------
    public class SKObject
    {
        public SKScene Scene;
        public string Name;
        /// <summary>
        /// Parent and Children are linked by SKScene.Add and SKScene.Remove; a child is not stored
        /// in the scene's Objects list.
        /// </summary>
        public SKObject Parent;
        public List<SKObject> Children = new List<SKObject>();

        public bool IsHitTestVisible = true;
        public bool IsDraggable = true;
        public bool IsSelectable = true;
        /// <summary>
        /// Only scene code can change this, through SelectObject, UnSelectAllObjects and Remove.
        /// </summary>
        public bool IsSelected { get; internal set; }

        public SKColor Color = SKColors.White;

        // raised after the user moved the object (drag or keys)
        public Action<SKObject> OnMove;

        bool _enabled = true;
        public bool IsEnabled
        {
            get { return _enabled; }
            set { _enabled = value; Scene?.Refresh(); }
        }

        int _layer = 0;
        public int Layer
        {
            get { return _layer; }
            // The scene draws in ascending layer order and hit-tests in descending layer order.
            set { _layer = value; Scene?.Refresh(); }
        }

        float _opacity = 1f;
        public float Opacity
        {
            get { return _opacity; }
            set { _opacity = value; Scene?.Refresh(); }
        }

        //---------------------------------------------------------------------------------------
        public SKObject(SKScene scene)
        {
            Scene = scene;
        }

        //---------------------------------------------------------------------------------------
        public void Select()
        {
            Scene?.SelectObject(this);
        }

        //---------------------------------------------------------------------------------------
        public virtual SKRect GetBounds() => SKRect.Empty;

        /// <summary>
        /// With the default empty bounds an object is never hit unless a subclass overrides this.
        /// </summary>
        public virtual bool Contains(SKPoint p) => GetBounds().Contains(p);

        // the object (itself or a child handle) under the point, null if none
        public virtual SKObject HitTest(SKPoint p)
        {
            if (!IsEnabled || !IsHitTestVisible)
                return null;

            // Children are tried last-added first, matching the order in which the last one is
            // drawn on top.
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                var hit = Children[i].HitTest(p);
                if (hit != null)
                    return hit;
            }

            // A disabled or hit-test-invisible object hides its children from hit-testing as well.
            return Contains(p) ? this : null;
        }

        // user move, in scene units
        public virtual void Move(SKPoint delta)
        {
        }

        //---------------------------------------------------------------------------------------
        public virtual void Draw(SKCanvas canvas)
        {
            foreach (var c in Children)
                if (c.IsEnabled)
                    c.Draw(canvas);
        }

        /// <summary>
        /// For example, opacity 0.5 turns an alpha of 255 into 127, and a 2 px stroke at
        /// CanvasScale 4 becomes 0.5 scene units, which is still 2 pixels on screen.
        /// </summary>
        protected SKPaint MakePaint(SKColor color, bool stroke = false, float stroke_width = 1f)
        {
            return new SKPaint()
            {
                Color = color.WithAlpha((byte)(color.Alpha * Math.Clamp(Opacity, 0f, 1f))),
                IsStroke = stroke,
                StrokeWidth = stroke_width / (Scene?.CanvasScale ?? 1f),
                IsAntialias = true
            };
        }

        /// <summary>
        /// The caller passes the rectangle to outline, and nothing is drawn unless the object is
        /// selected.
        /// </summary>
        protected void DrawSelection(SKCanvas canvas, SKRect bounds)
        {
            if (!IsSelected)
                return;
            using var paint = MakePaint(SKColors.Yellow, true, 2f);
            canvas.DrawRect(bounds, paint);
        }
    }
}
