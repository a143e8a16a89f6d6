using SkiaSharp;

namespace Tabula.SKRenderGraph
{
    public static class SKExtensions
    {
        // true when inner lies wholly within outer
        public static bool IsInside(this SKRect inner, SKRect outer)
        {
            return inner.Left >= outer.Left && inner.Top >= outer.Top && inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;
        }
    }
}
