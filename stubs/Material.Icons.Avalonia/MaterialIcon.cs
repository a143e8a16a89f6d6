// Stand-in for Material.Icons.Avalonia's MaterialIcon (the served package needs Avalonia 12):
// draws the icon's path from the served Material.Icons core package, in the control's Foreground.
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Material.Icons.Avalonia
{
    public class MaterialIcon : TemplatedControl
    {
        public static readonly StyledProperty<MaterialIconKind> KindProperty =
            AvaloniaProperty.Register<MaterialIcon, MaterialIconKind>(nameof(Kind));

        // the icons' paths are drawn on a 24x24 box
        const double IconBox = 24;

        static readonly Dictionary<MaterialIconKind, Geometry> geometries = new Dictionary<MaterialIconKind, Geometry>();

        static MaterialIcon()
        {
            AffectsRender<MaterialIcon>(KindProperty, ForegroundProperty, BackgroundProperty);
            AffectsMeasure<MaterialIcon>(PaddingProperty);
        }

        public MaterialIconKind Kind
        {
            get => GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        static Geometry GetGeometry(MaterialIconKind kind)
        {
            if (!geometries.TryGetValue(kind, out var geometry))
            {
                geometry = StreamGeometry.Parse(MaterialIconDataProvider.GetData(kind));
                geometries[kind] = geometry;
            }
            return geometry;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(IconBox + Padding.Left + Padding.Right, IconBox + Padding.Top + Padding.Bottom);
        }

        /// <summary>
        /// This draws the path itself, while Material.Icons.Avalonia's control gets its look from a
        /// template supplied by MaterialIconStyles.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            var bounds = new Rect(Bounds.Size);
            if (Background != null)
                context.FillRectangle(Background, bounds);

            var area = bounds.Deflate(Padding);
            double scale = Math.Min(area.Width, area.Height) / IconBox;
            if (scale <= 0)
                return;

            double x = area.X + (area.Width - IconBox * scale) / 2;
            double y = area.Y + (area.Height - IconBox * scale) / 2;
            using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(x, y)))
                context.DrawGeometry(Foreground, null, GetGeometry(Kind));
        }
    }
}
