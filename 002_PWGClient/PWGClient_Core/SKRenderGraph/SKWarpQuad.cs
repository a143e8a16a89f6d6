/*
 * Draws an image region perspective-warped so that SourceRect's corners land on four editable
 * vertices, ordered top-left, top-right, bottom-right, bottom-left. Four Corner children, one per
 * vertex index, act as drag handles: they hit-test and draw only while the quad is selected, and
 * moving one writes straight into the quad's Vertices list. Moving the quad itself shifts all four
 * vertices, and both paths call Scene.Refresh. Drawing concatenates GetWarpMatrix onto the canvas,
 * draws the source region, restores the canvas, then outlines the quad path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Tabula.SKRenderGraph
{
    //---------------------------------------------------------------------------------------
    // An image (source rect) drawn perspective-warped onto four vertices (TL, TR, BR, BL);
    // when selected, its corners show as handles that can be dragged
    //---------------------------------------------------------------------------------------
    public class SKWarpQuad : SKObject
    {
        public SKImage Image;
        public SKRect SourceRect;
        public List<SKPoint> Vertices;

        /// <summary>
        /// Handle radius in screen pixels; Corner divides it by the scene's canvas scale so handles
        /// keep their on-screen size at any zoom, e.g. 8 at scale 2 gives 4 canvas units.
        /// </summary>
        public float HandleRadius = 8f;   // canvas pixels

        //---------------------------------------------------------------------------------------
        public class Corner : SKObject
        {
            public SKWarpQuad Quad;
            public int Index;

            public Corner(SKWarpQuad quad, int index) : base(quad.Scene)
            {
                Quad = quad;
                Index = index;
                // Corners are flagged not selectable; they still answer hit tests while the quad
                // is selected (see HitTest).
                IsSelectable = false;
            }

            float _radius => Quad.HandleRadius / (Scene?.CanvasScale ?? 1f);

            public override SKRect GetBounds()
            {
                var p = Quad.Vertices[Index];
                return new SKRect(p.X - _radius, p.Y - _radius, p.X + _radius, p.Y + _radius);
            }

            /// <summary>
            /// A hidden handle must not catch clicks, so the corners of an unselected quad report
            /// no hit.
            /// </summary>
            public override SKObject HitTest(SKPoint p) => Quad.IsSelected ? base.HitTest(p) : null;

            public override void Move(SKPoint delta)
            {
                Quad.Vertices[Index] += delta;
                Quad.Scene?.Refresh();
                // Unlike the quad's own Move, a corner drag also raises the quad's OnMove, passing
                // the quad rather than the corner.
                Quad.OnMove?.Invoke(Quad);
            }

            public override void Draw(SKCanvas canvas)
            {
                if (!Quad.IsSelected)
                    return;
                using var paint = MakePaint(SKColors.Yellow);
                canvas.DrawCircle(Quad.Vertices[Index], _radius, paint);
            }
        }

        //---------------------------------------------------------------------------------------
        public SKWarpQuad(SKScene scene, SKRect rect) : base(scene)
        {
            SourceRect = rect;
            // Vertices start on the source rect's corners, so the initial warp is the identity.
            Vertices = new List<SKPoint>() { new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Right, rect.Top), new SKPoint(rect.Right, rect.Bottom), new SKPoint(rect.Left, rect.Bottom) };
            for (int i = 0; i < 4; i++)
                Children.Add(new Corner(this, i) { Parent = this });
        }

        //---------------------------------------------------------------------------------------
        public void SetVertices(List<SKPoint> vertices)
        {
            // Copies into the existing list rather than replacing it; the argument must hold at
            // least four points, and any extra ones are ignored.
            for (int i = 0; i < 4; i++)
                Vertices[i] = vertices[i];
            Scene?.Refresh();
        }

        SKPath _make_path()
        {
            var path = new SKPath();
            // The polygon is closed, so the outline and Contains cover all four edges.
            path.AddPoly(Vertices.ToArray(), true);
            return path;
        }

        public override SKRect GetBounds()
        {
            using var path = _make_path();
            return path.Bounds;
        }

        public override bool Contains(SKPoint p)
        {
            using var path = _make_path();
            // Hit-testing follows the actual quadrilateral, not its bounding box.
            return path.Contains(p.X, p.Y);
        }

        public override void Move(SKPoint delta)
        {
            for (int i = 0; i < 4; i++)
                Vertices[i] += delta;
            Scene?.Refresh();
        }

        //---------------------------------------------------------------------------------------
        // the perspective transform taking SourceRect onto the vertices
        public SKMatrix GetWarpMatrix()
        {
            float x0 = Vertices[0].X, y0 = Vertices[0].Y, x1 = Vertices[1].X, y1 = Vertices[1].Y;
            float x2 = Vertices[2].X, y2 = Vertices[2].Y, x3 = Vertices[3].X, y3 = Vertices[3].Y;

            // unit square -> quad
            float dx1 = x1 - x2, dx2 = x3 - x2, dx3 = x0 - x1 + x2 - x3;
            float dy1 = y1 - y2, dy2 = y3 - y2, dy3 = y0 - y1 + y2 - y3;
            float g = 0, h = 0;
            // den is the cross product of the two edges meeting at vertex 2; g and h are the
            // perspective terms and stay 0 when dx3 and dy3 are both 0 (a parallelogram, giving an
            // affine map) or when den is 0.
            float den = dx1 * dy2 - dx2 * dy1;
            if ((dx3 != 0 || dy3 != 0) && den != 0)
            {
                g = (dx3 * dy2 - dx2 * dy3) / den;
                h = (dx1 * dy3 - dx3 * dy1) / den;
            }
            // Maps the unit square corners (0,0),(1,0),(1,1),(0,1) onto vertices 0 to 3; for
            // vertices equal to that square, g and h are 0 and this matrix is the identity.
            var square_to_quad = new SKMatrix(
                x1 - x0 + g * x1, x3 - x0 + h * x3, x0,
                y1 - y0 + g * y1, y3 - y0 + h * y3, y0,
                g, h, 1);

            // source rect -> unit square
            var rect_to_square = SKMatrix.CreateScaleTranslation(1f / SourceRect.Width, 1f / SourceRect.Height,
                                                                  -SourceRect.Left / SourceRect.Width, -SourceRect.Top / SourceRect.Height);
            // PreConcat applies rect_to_square first: a SourceRect point is normalised to 0..1,
            // then sent onto the quad. For SourceRect (10,20)-(110,220), the point (60,120)
            // becomes (0.5,0.5).
            return square_to_quad.PreConcat(rect_to_square);
        }

        //---------------------------------------------------------------------------------------
        public override void Draw(SKCanvas canvas)
        {
            // A zero-width or zero-height SourceRect would divide by zero in GetWarpMatrix, so the
            // image is skipped then while the outline still draws.
            if (Image != null && SourceRect.Width > 0 && SourceRect.Height > 0)
            {
                // Save and Restore scope the warp to the image, so the outline and the base draw
                // work in plain canvas coordinates.
                canvas.Save();
                var m = GetWarpMatrix();
                canvas.Concat(ref m);
                using (var paint = MakePaint(SKColors.White))
                {
                    paint.FilterQuality = SKFilterQuality.Medium;
                    canvas.DrawImage(Image, SourceRect, paint);
                }
                canvas.Restore();
            }

            // The outline is yellow while selected, matching the corner handles, and otherwise the
            // object's Color.
            using (var path = _make_path())
            using (var stroke = MakePaint(IsSelected ? SKColors.Yellow : Color, true, 2f))
                canvas.DrawPath(path, stroke);

            base.Draw(canvas);
        }
    }
}
