using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Tabula.GameModule;
using Tabula.PMCore;
using Tabula.SharedObjectMap;
using Tabula.SKRenderGraph;
using Xunit;
using SKObject = Tabula.SKRenderGraph.SKObject;
using SOM = Tabula.SharedObjectMap.SharedObjectMap;

namespace PWGClient.Tests;

public class SKSceneTests
{
    static SKImage SolidImage(SKColor color)
    {
        using var bmp = new SKBitmap(10, 10);
        bmp.Erase(color);
        return SKImage.FromBitmap(bmp);
    }

    static void Click(SKScene scene, float x, float y)
    {
        scene.NativeMousePosition = new SKPoint(x, y);
        scene.MousePressed[0] = true;
        scene.Update();
        scene.MousePressed[0] = false;
        scene.Update();
    }

    [Fact]
    public void SceneDrawsSpriteAndPolygonWherePlaced()
    {
        using var bitmap = new SKBitmap(200, 200);
        using var canvas = new SKCanvas(bitmap);
        var scene = new SKScene(canvas, null);

        var sprite = new SKSprite(scene, new SKRect(0, 0, 20, 20)) { Bitmap = SolidImage(SKColors.Red) };
        sprite.SetPosition(new SKPoint(50, 50));
        var polygon = new SKFreePolygon(scene) { FillColor = SKColors.Lime, Color = SKColors.Lime };
        polygon.SetVertices(new SKPoint(150, 150), new List<SKPoint> { new(-20, -20), new(20, -20), new(20, 20), new(-20, 20) });
        scene.Add(sprite);
        scene.Add(polygon);

        scene.Draw();

        Assert.Equal(SKColors.Red, bitmap.GetPixel(50, 50));
        Assert.Equal(SKColors.Lime, bitmap.GetPixel(150, 150));
        Assert.Equal(scene.BackgroundColor, bitmap.GetPixel(100, 20));
        Assert.Equal(scene.BackgroundColor, bitmap.GetPixel(150, 50));
    }

    [Fact]
    public void ClickSelectsObjectAndClickElsewhereClearsSelection()
    {
        var scene = new SKScene(null, null);
        scene.CreateSurfaceIfNeeded(200, 200, false);
        var sprite = new SKSprite(scene, new SKRect(40, 40, 60, 60));
        scene.Add(sprite);
        var selected = new List<SKObject>();
        scene.OnObjectSelected += o => selected.Add(o);

        Click(scene, 50, 50);
        Assert.True(sprite.IsSelected);
        Assert.Equal(new SKObject[] { sprite }, selected);

        Click(scene, 150, 20);
        Assert.False(sprite.IsSelected);
        Assert.Equal(new SKObject[] { sprite, null }, selected);
    }

    [Fact]
    public async Task DraggingAWarpCornerWritesTheOutputSurfaceViewAndReachesTheModule()
    {
        var model_path = Path.Combine(Path.GetTempPath(), $"gamemodule_{Guid.NewGuid():N}.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "model.json"), model_path);
        var module = new GameModuleServer(model_path);
        module.Start(0);
        var client = new SharedObjectMap_Client<Model, ModelView, PMCore_Client>();
        var scene = new SKScene(null, null);
        scene.CreateSurfaceIfNeeded(400, 300, false);
        PMOutputSurfaceView pm = null;
        try
        {
            // as the editor does: a bridge for each output surface the module's model brings
            Tabula.SharedObjectMap.Dispatcher.Set(null, -1);
            SOM.notifyObjectAdded = o => { if (o is OutputSurface os) pm = new PMOutputSurfaceView(scene, os, "OutputSurface"); };
            Assert.True(await client.Connect(new ConnectionInfo() { rpc_port = module.Port }, new CancellationTokenSource(2000).Token) > 0);
            await client.ReceiveModel(false, true, null);
            scene.CenterAndFit(new SKRect(0, 0, 1920, 1080));

            var quad = (SKWarpQuad)pm.Visual;
            Click(scene, 200, 150);     // inside the quad: selects it, its corners show
            Assert.True(quad.IsSelected);

            var corner = scene.ToNative(quad.Vertices[2]);
            scene.NativeMousePosition = corner;
            scene.Update();
            scene.MousePressed[0] = true;
            scene.Update();
            scene.NativeMousePosition = new SKPoint(corner.X - 30, corner.Y - 27);
            scene.Update();
            scene.MousePressed[0] = false;
            scene.Update();

            // 30 and 27 canvas pixels at the fitted scale: 160 and 144 screen pixels
            var vertex = client.View.OutputSurfaces[0].vertices[2];
            Assert.Equal(1f - 160f / 1920f, vertex.x, 3);
            Assert.Equal(1f - 144f / 1080f, vertex.y, 3);
            var module_vertex = module.Model.OutputSurfaces[0].vertices[2];
            for (int i = 0; i < 200 && module_vertex.y != vertex.y; i++)
                await Task.Delay(10);
            Assert.Equal(vertex.x, module_vertex.x);
            Assert.Equal(vertex.y, module_vertex.y);
        }
        finally
        {
            SOM.notifyObjectAdded = null;
            pm?.Destroy();
            await client.Disconnect();
            module.Stop();
            File.Delete(model_path);
        }
    }

    [Fact]
    public void SelfIntersectingPolygonIsDetected()
    {
        var bow_tie = new List<SKPoint> { new(0, 0), new(10, 10), new(10, 0), new(0, 10) };
        var square = new List<SKPoint> { new(0, 0), new(10, 0), new(10, 10), new(0, 10) };

        Assert.True(SKFreePolygon.IsPolygonAutoIntersecting(bow_tie));
        Assert.False(SKFreePolygon.IsPolygonAutoIntersecting(square));
    }
}
