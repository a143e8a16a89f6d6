using SkiaSharp;
using Tabula.SKRenderGraph;

namespace Tabula.PMCore
{
    // the scene of the level editor
    public class Level : SKScene
    {
        public Level(SKCanvas canvas, SKSurface surface) : base(canvas, surface)
        {
        }
    }
}
