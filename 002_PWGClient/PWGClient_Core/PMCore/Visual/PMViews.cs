/*
 * Concrete bridges for each kind of model object the editors show: screen and image markers, the
 * cursor, the drawn polygon, structures, output surface warps and regions, and entities. Each one
 * creates a scene object and copies model coordinates into it in UpdateVisual. It also watches the
 * view objects whose changes matter; nested position, params and vertex lists need their own
 * subscriptions. Where the user may drag, the bridge writes the new position back through
 * PMVisuals. The output surface bridges convert between the fractions stored in the model and
 * screen pixels, using the screen size reached through the view's parent model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Tabula.SKRenderGraph;
using SKObject = Tabula.SKRenderGraph.SKObject;

namespace Tabula.PMCore
{
    //---------------------------------------------------------------------------------------
    // The model itself has no visual
    //---------------------------------------------------------------------------------------
    public class PMModelView : PMView<Model, ModelView>
    {
        /// <summary>
        /// With a null scene there is no visual and no BeforeDraw hook, but the bridge still
        /// registers and watches the model's view.
        /// </summary>
        public PMModelView(Model model) : base(null, model, "Model")
        {
        }
    }

    //---------------------------------------------------------------------------------------
    // A marker projected on the screen (screen pixels): a square the user drags
    //---------------------------------------------------------------------------------------
    public class PMScreenMarkerView : PMView<ScreenMarker, ScreenMarkerView>
    {
        public const float Size = 100f;

        public PMScreenMarkerView(SKScene scene, ScreenMarker model, string name) : base(scene, model, name)
        {
        }

        /// <summary>
        /// Casts the visual, which CreateVisual always builds as an SKSprite.
        /// </summary>
        public SKRect Rect => ((SKSprite)Visual).Rect;

        /// <summary>
        /// A 100 x 100 square in translucent white (alpha 160 of 255).
        /// </summary>
        protected override SKObject CreateVisual() => new SKSprite(Scene, new SKRect(0, 0, Size, Size)) { Color = SKColors.White.WithAlpha(160), Layer = 10 };

        /// <summary>
        /// Screen pixels are the scene units here, so the model position is used unscaled.
        /// </summary>
        protected override void UpdateVisual() => ((SKSprite)Visual).SetPosition(new SKPoint(Model.position.x, Model.position.y));

        protected override void WriteBack(ScreenMarkerView view) => PMVisuals.Write(view.position, ((SKSprite)Visual).GetPosition());

        /// <summary>
        /// Watch listens only to the object passed to it, so the nested position view needs its own
        /// subscription to catch x and y changes.
        /// </summary>
        protected override void WatchView(ScreenMarkerView view)
        {
            Watch(view);
            Watch(view.position);
        }
    }

    //---------------------------------------------------------------------------------------
    // A marker found in the calibration photo (photo pixels): green when enabled
    //---------------------------------------------------------------------------------------
    public class PMImageMarkerView : PMView<ImageMarker, ImageMarkerView>
    {
        public const float Size = 24f;

        public PMImageMarkerView(SKScene scene, ImageMarker model, string name) : base(scene, model, name)
        {
        }

        protected override SKObject CreateVisual() => new SKSprite(Scene, new SKRect(0, 0, Size, Size)) { Layer = 20 };

        protected override void UpdateVisual()
        {
            var sprite = (SKSprite)Visual;
            // Lime when enabled, red otherwise; the colour is recomputed each time the visual is
            // rebuilt.
            sprite.Color = Model.enabled ? SKColors.Lime : SKColors.Red;
            sprite.SetPosition(new SKPoint(Model.position.x, Model.position.y));
        }

        protected override void WriteBack(ImageMarkerView view) => PMVisuals.Write(view.position, ((SKSprite)Visual).GetPosition());

        protected override void WatchView(ImageMarkerView view)
        {
            Watch(view);
            Watch(view.position);
        }
    }

    //---------------------------------------------------------------------------------------
    // The module's cursor, shown while it is drawn
    //---------------------------------------------------------------------------------------
    public class PMCursorView : PMView<Cursor, CursorView>
    {
        public PMCursorView(SKScene scene, Cursor model, string name) : base(scene, model, name)
        {
        }

        protected override SKObject CreateVisual() => new SKSprite(Scene, new SKRect(0, 0, 12, 12)) { Color = SKColors.Orange, Layer = 1000, IsHitTestVisible = false };

        /// <summary>
        /// The sprite is disabled rather than removed while draw is false. This bridge has no
        /// WriteBack, so it only follows the model.
        /// </summary>
        protected override void UpdateVisual()
        {
            Visual.IsEnabled = Model.draw;
            ((SKSprite)Visual).SetPosition(new SKPoint(Model.position.x, Model.position.y));
        }

        protected override void WatchView(CursorView view)
        {
            Watch(view);
            Watch(view.position);
        }
    }

    //---------------------------------------------------------------------------------------
    // The shape being drawn (open until it becomes a structure)
    //---------------------------------------------------------------------------------------
    public class PMPolygonView : PMView<Polygon, PolygonView>
    {
        public PMPolygonView(SKScene scene, Polygon model, string name) : base(scene, model, name)
        {
        }

        protected override SKObject CreateVisual() => new SKFreePolygon(Scene) { IsClosed = false, Color = SKColors.Cyan, Layer = 900, IsHitTestVisible = false };

        /// <summary>
        /// Uses origin (0,0) because polygon vertices are absolute; the integer vertices become
        /// float points.
        /// </summary>
        protected override void UpdateVisual() => ((SKFreePolygon)Visual).SetVertices(SKPoint.Empty, Model.vertices.Select(v => new SKPoint(v.x, v.y)).ToList());

        protected override void WatchView(PolygonView view)
        {
            Watch(view);
            WatchList(view.vertices);
        }
    }

    //---------------------------------------------------------------------------------------
    // A structure: its polygon at its position, filled with its colour when enabled; dragging moves it
    //---------------------------------------------------------------------------------------
    public class PMStructureView : PMView<Structure, StructureView>
    {
        public PMStructureView(SKScene scene, Structure model, string name) : base(scene, model, name)
        {
        }

        protected override SKObject CreateVisual() => new SKFreePolygon(Scene);

        protected override void UpdateVisual()
        {
            var poly = (SKFreePolygon)Visual;
            // The structure's own colour applies only when params0 exists and color_enable is set.
            // Otherwise the fill is a faint white (alpha 40).
            poly.FillColor = Model.params0 != null && Model.params0.color_enable ? PMVisuals.ParseRGBA(Model.params0.color) : SKColors.White.WithAlpha(40);
            // Vertices are relative to position, so position is passed as the polygon's origin.
            poly.SetVertices(new SKPoint(Model.position.x, Model.position.y), Model.vertices.Select(v => new SKPoint(v.x, v.y)).ToList());
        }

        /// <summary>
        /// Only the position is written back: a drag moves the whole shape and leaves the relative
        /// vertices as they are.
        /// </summary>
        protected override void WriteBack(StructureView view) => PMVisuals.Write(view.position, ((SKFreePolygon)Visual).Position);

        protected override void WatchView(StructureView view)
        {
            Watch(view);
            Watch(view.position);
            Watch(view.params0);
            WatchList(view.vertices);
        }
    }

    //---------------------------------------------------------------------------------------
    // The warp of an output surface: a quad whose corners (fractions of the screen) the user drags
    //---------------------------------------------------------------------------------------
    public class PMOutputSurfaceView : PMView<OutputSurface, OutputSurfaceView>
    {
        public PMOutputSurfaceView(SKScene scene, OutputSurface model, string name) : base(scene, model, name)
        {
        }

        protected override SKObject CreateVisual() => new SKWarpQuad(Scene, new SKRect(0, 0, 1, 1)) { Color = SKColors.White, Layer = 30 };

        protected override void UpdateVisual()
        {
            // Stored fractions are scaled by the screen size, so on 1920x1080 a corner at (0.25,
            // 0.5) becomes (480, 540). With fewer than four stored vertices, the whole screen's
            // corners are shown instead, starting top-left and going clockwise. Vertices beyond
            // the fourth are ignored.
            var s = PMVisuals.ScreenSize(GetView());
            var v = Model.vertices;
            var corners = v != null && v.Count >= 4
                ? v.Take(4).Select(p => new SKPoint(p.x * s.Width, p.y * s.Height)).ToList()
                : new List<SKPoint>() { new SKPoint(0, 0), new SKPoint(s.Width, 0), new SKPoint(s.Width, s.Height), new SKPoint(0, s.Height) };
            ((SKWarpQuad)Visual).SetVertices(corners);
        }

        protected override void WriteBack(OutputSurfaceView view)
        {
            var s = PMVisuals.ScreenSize(view);
            var q = (SKWarpQuad)Visual;
            // Writes back only as many corners as the view holds, up to four. Each is divided by
            // the same screen size, so the stored values stay fractions.
            for (int i = 0; i < 4 && i < view.vertices.Count; i++)
            {
                view.vertices[i].x = q.Vertices[i].X / s.Width;
                view.vertices[i].y = q.Vertices[i].Y / s.Height;
            }
        }

        protected override void WatchView(OutputSurfaceView view)
        {
            Watch(view);
            WatchList(view.vertices);
        }
    }

    //---------------------------------------------------------------------------------------
    // The region of the screen an output surface shows: a rectangle moved by its body, resized by its corners
    //---------------------------------------------------------------------------------------
    public class PMOutputSurfaceRegionView : PMView<OutputSurface, OutputSurfaceView>
    {
        public PMOutputSurfaceRegionView(SKScene scene, OutputSurface model, string name) : base(scene, model, name)
        {
        }

        protected override SKObject CreateVisual() => new SKWarpQuad(Scene, new SKRect(0, 0, 1, 1)) { Color = SKColors.Yellow, Layer = 31 };

        protected override void UpdateVisual()
        {
            var s = PMVisuals.ScreenSize(GetView());
            // The region's fractions scaled to pixels. The corners run top-left, top-right,
            // bottom-right, bottom-left, the same order _corner_moved expects.
            var r = SKRect.Create(Model.x * s.Width, Model.y * s.Height, Model.width * s.Width, Model.height * s.Height);
            ((SKWarpQuad)Visual).SetVertices(new List<SKPoint>() { new SKPoint(r.Left, r.Top), new SKPoint(r.Right, r.Top), new SKPoint(r.Right, r.Bottom), new SKPoint(r.Left, r.Bottom) });
        }

        protected override void WriteBack(OutputSurfaceView view)
        {
            var s = PMVisuals.ScreenSize(view);
            var q = (SKWarpQuad)Visual;

            // the rectangle between the corner that moved and the opposite one (corners 0 and 2 when the whole moved)
            int moved = Enumerable.Range(0, 4).FirstOrDefault(i => _corner_moved(q, i, s));
            var a = q.Vertices[moved];
            var b = q.Vertices[(moved + 2) % 4];
            // Min and Max normalize the rectangle, so dragging a corner past its opposite still
            // gives a positive width and height. Example on a 1000 x 500 screen: model x 0.1, y
            // 0.2, width 0.5, height 0.4 puts the corners at (100,100) and (600,300). If only
            // corner 2 is dragged, to (800,400), then moved = 2 and b = (100,100), and the view
            // becomes x 0.1, y 0.2, width 0.7, height 0.6.
            var r = new SKRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

            view.x = r.Left / s.Width;
            view.y = r.Top / s.Height;
            view.width = r.Width / s.Width;
            view.height = r.Height / s.Height;
            // Marks the visual dirty so the next draw rebuilds the quad from Model as an
            // axis-aligned rectangle.
            VisualIsDirty = true;
        }

        // a corner no longer where the model's rectangle puts it
        bool _corner_moved(SKWarpQuad q, int i, SKSize s)
        {
            var r = SKRect.Create(Model.x * s.Width, Model.y * s.Height, Model.width * s.Width, Model.height * s.Height);
            var expected = new[] { new SKPoint(r.Left, r.Top), new SKPoint(r.Right, r.Top), new SKPoint(r.Right, r.Bottom), new SKPoint(r.Left, r.Bottom) }[i];
            // The 0.001 tolerance, in scene units, absorbs float rounding between the stored
            // fractions and the quad's points.
            return SKPoint.Distance(expected, q.Vertices[i]) > 0.001f;
        }
    }

    //---------------------------------------------------------------------------------------
    // An entity with a visual: its icon at its position; dragging moves it
    //---------------------------------------------------------------------------------------
    public class PMEntityView : PMView<Entity, EntityView>
    {
        public const float Size = 48f;

        /// <summary>
        /// Takes a Level as its scene, so entity bridges live only in a level scene.
        /// </summary>
        public PMEntityView(Level level, Entity model, string name) : base(level, model, name)
        {
        }

        protected override SKObject CreateVisual()
        {
            var sprite = new SKSprite(Scene, new SKRect(0, 0, Size, Size)) { Color = SKColors.SkyBlue, Layer = 100 };
            // Without an icon name or a main window, the entity keeps the plain sky-blue square.
            // Any failure while loading or decoding the icon is swallowed, so the entity still
            // appears.
            try
            {
                if (!string.IsNullOrEmpty(Model.icon) && PWG.SARGAME.SARGAME.iMainWindowUI != null)
                {
                    byte[] bytes = PWG.SARGAME.SARGAME.iMainWindowUI.GetIcon(Model.icon);
                    if (bytes != null)
                        sprite.Bitmap = SKImage.FromEncodedData(bytes);
                }
            }
            catch (Exception)
            {
            }
            return sprite;
        }

        protected override void UpdateVisual()
        {
            // Locked entities cannot be dragged; this setting is re-applied on every rebuild.
            Visual.IsDraggable = !Model.is_locked;
            ((SKSprite)Visual).SetPosition(new SKPoint(Model.position.x, Model.position.y));
        }

        protected override void WriteBack(EntityView view) => PMVisuals.Write(view.position, ((SKSprite)Visual).GetPosition());

        protected override void WatchView(EntityView view)
        {
            Watch(view);
            Watch(view.position);
        }

        //---------------------------------------------------------------------------------------
        // asks the module (through the main window) to create an entity of the given kind at x,y; null when it fails
        public static async Task<Entity> CreateEntityOnServer(EntityCreate create, float x, float y, long parent_guid, bool add_to_recent)
        {
            // The category decides the runtime class: "structure_effects" gives a StructureEffect
            // and anything else gives an Entity. Only type, name, icon, flags and position are
            // copied; all other members keep their defaults.
            Entity e = create.category == "structure_effects" ? new StructureEffect() : new Entity();
            e.type = create.type;
            e.name = create.name;
            e.icon = create.icon;
            e.flags = create.flags;
            e.position = new Vector2f(x, y);

            // Requires iMainWindowUI to be set, since the request goes through it.
            Task<Entity> t = PWG.SARGAME.SARGAME.iMainWindowUI.CreateEntityOnServer(e, parent_guid, add_to_recent);
            return await t;
        }
    }

    //---------------------------------------------------------------------------------------
    // A polyline entity: shown and moved like any visual entity
    //---------------------------------------------------------------------------------------
    public class PMPolyLineView : PMEntityView
    {
        /// <summary>
        /// Adds nothing to PMEntityView; being a distinct type lets GetPMViewsOfType pick out
        /// polyline bridges.
        /// </summary>
        public PMPolyLineView(Level level, Entity model, string name) : base(level, model, name)
        {
        }
    }

    //---------------------------------------------------------------------------------------
    static class PMVisuals
    {
        public static void Write(Vector2fView position, SKPoint p)
        {
            // A null position view is skipped, so nothing is written.
            if (position == null)
                return;
            position.x = p.X;
            position.y = p.Y;
        }

        // the screen's size in pixels (the scene units of the projection editor)
        public static SKSize ScreenSize(Tabula.SharedObjectMap.GuidObjectSyncView view)
        {
            // Prefers the model reached through the view's parent and falls back to
            // ModelView.Instance.
            var size = ((view?.GetParent() as ModelView) ?? ModelView.Instance)?.Model?.Screen?.size;
            // A missing or non-positive size gives 1 x 1. Divisions by it then never hit zero, and
            // fractions pass through unscaled.
            return size == null || size.width <= 0 || size.height <= 0 ? new SKSize(1, 1) : new SKSize(size.width, size.height);
        }

        // "#RRGGBBAA" (or "#RRGGBB")
        public static SKColor ParseRGBA(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return SKColors.White;
            hex = hex.TrimStart('#');
            // HexNumber parsing rejects a leading 0x and any non-hex character, and any parse
            // failure gives white.
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                return SKColors.White;
            // Eight digits are read as R, G, B, A from the high byte to the low one, so
            // "#FF800040" gives R 255, G 128, B 0, A 64. Any other length is taken as RRGGBB from
            // the low 24 bits, with an opaque alpha.
            return hex.Length == 8 ? new SKColor((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v) : new SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }
}
