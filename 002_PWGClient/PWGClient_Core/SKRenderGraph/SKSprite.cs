/*
 * Holds a sprite as a rectangle in canvas coordinates whose centre is its position, drawn as a
 * decoded image stretched into it or, without one, a filled rectangle. SetPosition keeps the size
 * and asks the scene to redraw, and Move adds the drag delta to the centre. GetBounds returns that
 * same rectangle.
 */
using System;
using System.IO;
using SkiaSharp;

namespace Tabula.SKRenderGraph
{
    //---------------------------------------------------------------------------------------
    // An image (or, without one, a filled rectangle) centred on its position
    //---------------------------------------------------------------------------------------
    public class SKSprite : SKObject
    {
        public SKImage Bitmap;
        public SKRect Rect;

        //---------------------------------------------------------------------------------------
        public SKSprite(SKScene scene, SKRect rect) : base(scene)
        {
            Rect = rect;
        }

        //---------------------------------------------------------------------------------------
        // name is the manifest resource name in this assembly (e.g. "Tabula.PMCore.Images.embedded.calibration_point_1.png")
        public static SKSprite CreateFromEmbeddedResource(SKScene scene, SKRect rect, string name)
        {
            // The resource is looked up in the assembly that declares SKSprite, so a resource
            // embedded in another assembly is reported as not found.
            using var stream = typeof(SKSprite).Assembly.GetManifestResourceStream(name);
            if (stream == null)
                throw new FileNotFoundException($"Embedded resource not found: {name}");
            using var data = SKData.Create(stream);
            // The resource name also becomes the sprite's Name.
            return new SKSprite(scene, rect) { Bitmap = SKImage.FromEncodedData(data), Name = name };
        }

        //---------------------------------------------------------------------------------------
        public SKPoint GetPosition() => new SKPoint(Rect.MidX, Rect.MidY);

        public void SetPosition(SKPoint pos)
        {
            // Rebuilds the rect around the new centre with the same size: a 40x20 rect moved to
            // (100,50) becomes left 80, top 40, right 120, bottom 60.
            Rect = SKRect.Create(pos.X - Rect.Width / 2, pos.Y - Rect.Height / 2, Rect.Width, Rect.Height);
            Scene?.Refresh();
        }

        public override SKRect GetBounds() => Rect;

        public override void Move(SKPoint delta)
        {
            // Dragging shifts the centre, so the size never changes: centre (100,50) plus delta
            // (5,-3) gives (105,47).
            SetPosition(GetPosition() + delta);
        }

        //---------------------------------------------------------------------------------------
        public override void Draw(SKCanvas canvas)
        {
            using (var paint = MakePaint(Color))
            {
                // Medium filtering smooths the image when Rect is not the image's pixel size.
                paint.FilterQuality = SKFilterQuality.Medium;
                // Without a bitmap the sprite is a solid rect in the object's Color.
                if (Bitmap != null)
                    canvas.DrawImage(Bitmap, Rect, paint);
                else
                    canvas.DrawRect(Rect, paint);
            }
            // The selection is drawn after the content so it lies over it, and the base draw runs
            // after that.
            DrawSelection(canvas, Rect);
            base.Draw(canvas);
        }
    }
}
