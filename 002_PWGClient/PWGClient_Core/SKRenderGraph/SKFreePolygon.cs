/*
 * Draws an editable polygon or open polyline in an SKScene, keeping its vertices as offsets from
 * Position so that a move only shifts Position. Bounds, hit-testing and drawing all rebuild the
 * same SKPath from the current vertices through _make_path. SetVertices and Move ask the scene to
 * redraw. IsPolygonAutoIntersecting is a separate static check that tests every pair of
 * non-adjacent edges of a closed outline with orientation tests.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Tabula.SKRenderGraph
{
    //---------------------------------------------------------------------------------------
    // A polygon (or open polyline) of vertices relative to its position
    //---------------------------------------------------------------------------------------
    public class SKFreePolygon : SKObject
    {
        public SKPoint Position;
        /// <summary>
        /// Offsets from Position, not scene coordinates.
        /// </summary>
        public List<SKPoint> Vertices = new List<SKPoint>();
        /// <summary>
        /// When false, the shape is never filled or closed and cannot be hit through Contains.
        /// </summary>
        public bool IsClosed = true;
        /// <summary>
        /// The default alpha of 0 means no fill is drawn.
        /// </summary>
        public SKColor FillColor = SKColors.Transparent;

        //---------------------------------------------------------------------------------------
        public SKFreePolygon(SKScene scene) : base(scene)
        {
        }

        //---------------------------------------------------------------------------------------
        public void SetVertices(SKPoint position, List<SKPoint> vertices)
        {
            Position = position;
            // The caller's list is kept by reference, so later edits to it show up at the next
            // draw without a Refresh.
            Vertices = vertices;
            Scene?.Refresh();
        }

        SKPath _make_path()
        {
            var path = new SKPath();
            for (int i = 0; i < Vertices.Count; i++)
            {
                var p = Position + Vertices[i];
                // The first vertex starts the path and every later one adds a straight segment to
                // it.
                if (i == 0) path.MoveTo(p); else path.LineTo(p);
            }
            // A closing edge needs at least three vertices; with two, the shape stays a single
            // segment.
            if (IsClosed && Vertices.Count > 2)
                path.Close();
            return path;
        }

        public override SKRect GetBounds()
        {
            using var path = _make_path();
            return path.Bounds;
        }

        public override bool Contains(SKPoint p)
        {
            // An open shape or one with fewer than three vertices has no area, so it never reports
            // a hit itself; its children can still be hit through HitTest.
            if (!IsClosed || Vertices.Count < 3)
                return false;
            using var path = _make_path();
            return path.Contains(p.X, p.Y);
        }

        public override void Move(SKPoint delta)
        {
            Position += delta;
            Scene?.Refresh();
        }

        //---------------------------------------------------------------------------------------
        public override void Draw(SKCanvas canvas)
        {
            using var path = _make_path();
            // Fill is drawn first so the outline stays visible on top of it.
            if (IsClosed && FillColor.Alpha > 0)
            {
                using var fill = MakePaint(FillColor);
                canvas.DrawPath(path, fill);
            }
            // MakePaint divides the 2 px width by the zoom, so the outline keeps the same
            // on-screen thickness; a selected polygon is drawn in yellow.
            using (var stroke = MakePaint(IsSelected ? SKColors.Yellow : Color, true, 2f))
                canvas.DrawPath(path, stroke);
            // Children, such as vertex handles, are drawn after the outline and so appear above
            // it.
            base.Draw(canvas);
        }

        //---------------------------------------------------------------------------------------
        // true when two non-adjacent edges of the closed polygon touch or cross
        public static bool IsPolygonAutoIntersecting(List<SKPoint> points)
        {
            int n = points.Count;
            // With three points, every pair of edges shares a vertex, so a triangle cannot
            // self-intersect by this test.
            if (n < 4)
                return false;

            for (int i = 0; i < n; i++)
            {
                // Starting j at i + 2 skips the edge that shares a vertex with edge i. With n = 4
                // only the pairs (0,2) and (1,3) are tested, because (0,3) is skipped below.
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1)
                        continue;   // adjacent through the closing edge
                    if (_segments_intersect(points[i], points[(i + 1) % n], points[j], points[(j + 1) % n]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The sign tells on which side of the line from o to a the point b lies; zero means the
        /// three points are collinear.
        /// </summary>
        static float _cross(SKPoint o, SKPoint a, SKPoint b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        static bool _on_segment(SKPoint a, SKPoint b, SKPoint p) =>
            Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);

        static bool _segments_intersect(SKPoint p1, SKPoint p2, SKPoint q1, SKPoint q2)
        {
            float d1 = _cross(q1, q2, p1), d2 = _cross(q1, q2, p2);
            float d3 = _cross(p1, p2, q1), d4 = _cross(p1, p2, q2);

            // A proper crossing: each segment's endpoints lie strictly on opposite sides of the
            // other segment.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            // Collinear cases count as intersecting when an endpoint lies within the other
            // segment's box, so edges that merely touch also return true.
            return (d1 == 0 && _on_segment(q1, q2, p1)) || (d2 == 0 && _on_segment(q1, q2, p2))
                || (d3 == 0 && _on_segment(p1, p2, q1)) || (d4 == 0 && _on_segment(p1, p2, q2));
        }
    }
}
