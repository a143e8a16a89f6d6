/*
 * Checks that an SKScene draws its objects onto a bitmap-backed canvas at their set positions, and
 * that simulated mouse clicks select an object and then clear the selection. SolidImage supplies
 * plain 10×10 images for sprites. Click fakes one mouse click by pressing then releasing button 0,
 * calling Update after each so the scene sees the press and the release on separate frames.
 */
using System.Collections.Generic;
using SkiaSharp;
using Tabula.SKRenderGraph;
using Xunit;
using SKObject = Tabula.SKRenderGraph.SKObject;

namespace PWGClient.Tests;

public class SKSceneTests
{
    static SKImage SolidImage(SKColor color)
    {
        using var bmp = new SKBitmap(10, 10);
        // Fills every pixel with the color, so whatever part of the image the scene samples comes
        // out exactly that color.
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
        // The scene renders into this canvas, so reading the bitmap's pixels after Draw shows what
        // was drawn.
        using var bitmap = new SKBitmap(200, 200);
        using var canvas = new SKCanvas(bitmap);
        var scene = new SKScene(canvas, null);

        var sprite = new SKSprite(scene, new SKRect(0, 0, 20, 20)) { Bitmap = SolidImage(SKColors.Red) };
        sprite.SetPosition(new SKPoint(50, 50));
        var polygon = new SKFreePolygon(scene) { FillColor = SKColors.Lime, Color = SKColors.Lime };
        // The vertices are offsets around (150, 150), giving a 40×40 square, so the checked pixel
        // (150, 150) lies inside it.
        polygon.SetVertices(new SKPoint(150, 150), new List<SKPoint> { new(-20, -20), new(20, -20), new(20, 20), new(-20, 20) });
        scene.Add(sprite);
        scene.Add(polygon);

        scene.Draw();

        Assert.Equal(SKColors.Red, bitmap.GetPixel(50, 50));
        Assert.Equal(SKColors.Lime, bitmap.GetPixel(150, 150));
        // These two points lie outside both objects, so they should still show only the background
        // color.
        Assert.Equal(scene.BackgroundColor, bitmap.GetPixel(100, 20));
        Assert.Equal(scene.BackgroundColor, bitmap.GetPixel(150, 50));
    }

    [Fact]
    public void ClickSelectsObjectAndClickElsewhereClearsSelection()
    {
        var scene = new SKScene(null, null);
        // This scene has no canvas, so it needs an offscreen 200×200 surface before Update can
        // handle input.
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
        // Clearing the selection raises OnObjectSelected again with null, so the list holds the
        // sprite and then null.
        Assert.Equal(new SKObject[] { sprite, null }, selected);
    }
}
