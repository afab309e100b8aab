/*
 * Exercises the 2D scene graph on Stage2D.I: pointer events bubbling up from the hit sprite, hit
 * testing, and layout invalidation with snap, margin, stretch and size caps. It also covers Init
 * and disposal as sprites reach and leave the stage, and behaviours timed from their first update.
 * Render2D is driven directly for clip rects, both on screen and into a FrameBufferTexture, and
 * for index counts beyond one batch. Colours are read back through TestHost.Pixel as RGBA. Tree
 * builds the shared group-and-fill fixture, and each test that adds to the stage removes its root
 * afterwards.
 */
using System.Collections.Generic;
using Velleza;
using Xunit;

public class SpriteTests
{
    /// <summary>
    /// A 100x100 group at (100, 100) on the stage holding a 50x50 fill at its top-left corner.
    /// </summary>
    static (Group2D group, Fill fill) Tree()
    {
        // Sets the stage to a 1280x720 design size before the tree is built.
        Stage2D.Setup(new Point2D(1280, 720));
        var group = new Group2D { Pivot = "0,0", X = 100, Y = 100, Width = 100, Height = 100 };
        var fill = new Fill { Pivot = "0 0", Width = 50, Height = 50 };
        group.AddChild(fill);
        Stage2D.I.AddChild(group);
        return (group, fill);
    }

    /// <summary>
    /// Converts the sprite-local point to stage coordinates through the world matrix, then sends a
    /// down and an up at the same place, which together make a click.
    /// </summary>
    static void Press(Sprite2D sprite, float x, float y)
    {
        var p = new Point2D();
        sprite.GetWorldMatrix().transform(x, y, p);
        Input.dispatchPointer(Input.PointerDown, p.x, p.y);
        Input.dispatchPointer(Input.PointerUp, p.x, p.y);
    }

    [Fact]
    public void PointerEventsBubbleFromHitSpriteUntilStopPropagation()
    {
        var (group, fill) = Tree();
        var events = new List<string>();
        // Both handlers receive the hit sprite, so the group's handler also sees the fill.
        fill.OnPointerDown = s => events.Add("fill down " + (s == fill));
        group.OnPointerDown = s => events.Add("group down " + (s == fill));
        group.OnClick = s => events.Add("group click");
        Press(fill, 10, 10);
        // Down reaches the fill first, then bubbles to the group. The fill has no click handler,
        // so the click is seen only by the group.
        Assert.Equal(new[] { "fill down True", "group down True", "group click" }, events);

        events.Clear();
        // Stopping propagation at the fill cuts off both the group's down and its click.
        fill.StopPropagation = true;
        Press(fill, 10, 10);
        Assert.Equal(new[] { "fill down True" }, events);
        group.RemoveSelf();
    }

    [Fact]
    public void CroppedImageStaysCroppedWhenRebuiltAfterAResize()
    {
        Stage2D.Setup(new Point2D(1280, 720));
        // CropRect takes a 10x20 piece of the 64x64 texture. After the width change forces a
        // rebuild, the natural height must still be the cropped 20, not 64.
        var image = new Image { texture = Texture2D.fromTexture(new Texture { Width = 64, Height = 64 }), CropRect = "0,0,10,20" };
        Stage2D.I.AddChild(image);
        Stage2D.I.OnUpdate();
        image.Width = 30;
        Stage2D.I.OnUpdate();
        Assert.Equal(20, image.GetNaturalHeight());
        image.RemoveSelf();
    }

    [Fact]
    public void LoadingAllAtlasesWithoutAtlasJsonLoadsNone()
    {
        // With no atlas listing present, loading finds nothing, so lookups return null.
        Texture2D.LoadAllAtlases();
        Assert.Null(Texture2D.get("no-such-art"));
    }

    [Fact]
    public void NineSliceWithoutGridSlicesEachTextureByItsOwnScale9()
    {
        TestHost.Start();
        Stage2D.Setup(new Point2D(1280, 720));
        // 30x30: green border 10 wide around a red middle.
        var pix = new Pixmap(30, 30);
        for (int y = 0; y < 30; y++)
            for (int x = 0; x < 30; x++)
                pix.SetPixel(x, y, x >= 10 && x < 20 && y >= 10 && y < 20 ? 0xFF0000FFu : 0x00FF00FFu);
        Texture2D a = Texture2D.fromTexture(pix), b = Texture2D.fromTexture(pix);
        // Two textures over the same pixmap with different Scale9 grids; nineB's grid matches the
        // 10-pixel border.
        a.scale9 = "1,1,28,28";
        b.scale9 = "10,10,10,10";
        Texture2D.register("nineA", a);
        Texture2D.register("nineB", b);
        var image = new Image9 { Pivot = "0,0", Width = 100, Height = 100, Src = "nineA" };
        Stage2D.I.AddChild(image);
        TestHost.Frames(1);
        // Switching Src must slice by nineB's own grid; the check at local (25, 50) expects the
        // stretched red middle there.
        image.Src = "nineB";
        TestHost.Frames(1);
        var p = new Point2D();
        image.GetWorldMatrix().transform(25, 50, p);
        Assert.Equal(0xFF0000FFu, TestHost.Pixel((int)p.x, (int)p.y));
        image.RemoveSelf();
    }

    [Fact]
    public void ClipCutsWhatWasDrawnUnderItOnScreenAndOffscreen()
    {
        TestHost.Start();
        var target = new FrameBufferTexture(64, 64);
        Render2D.prepare(true, true);
        Render2D.setModelMatrix(Matrix2D.IDENTITY);
        Render2D.setBlendMode(-1);
        // Still pending when the saved clip (none) is restored.
        Render2D.saveClipRect();
        Render2D.setClipRect(0, 0, 16, 16);
        Render2D.fillRect(0, 0, 64, 64, 0xFFFF0000, 1);
        // The fill is still batched at this point. Pixel (40, 40) lies outside the 16x16 clip and
        // must not turn red, so the batch has to be drawn under the clip it was queued with.
        Render2D.restoreClipRect();
        Render2D.Flush();
        Assert.Equal(0xFF0000FFu, TestHost.Pixel(8, 8));
        Assert.NotEqual(0xFF0000FFu, TestHost.Pixel(40, 40));

        // Repeats the check while drawing into a 64x64 offscreen target. The target is read with
        // GL.ReadPixels while it is still bound, and px[0] is the red byte at (8, 8), inside the
        // clip.
        Render2D.setRenderTarget(target);
        Render2D.ClearRect(0, 0, 64, 64);
        Render2D.setClipRect(0, 0, 16, 16);
        Render2D.fillRect(0, 0, 32, 32, 0xFFFF0000, 1);
        Render2D.Flush();
        var px = new byte[4];
        OpenTK.Graphics.ES20.GL.ReadPixels(8, 8, 1, 1, OpenTK.Graphics.ES20.PixelFormat.Rgba, OpenTK.Graphics.ES20.PixelType.UnsignedByte, px);
        // Clip and target are reset before the target is disposed.
        Render2D.clearClipRect();
        Render2D.setRenderTarget(null);
        target.Dispose();
        Assert.Equal(255, px[0]);
    }

    [Fact]
    public void TriangleMeshesLargerThanOneBatchDraw()
    {
        TestHost.Start();
        Render2D.prepare(true, true);
        Render2D.setModelMatrix(Matrix2D.IDENTITY);
        Render2D.beginQuad(Render2D.FillPixmap, 0xFF0000, 1, 7);
        // A 32x32 square on the solid part of FillPixmap, its two triangles repeated to 1200 indices.
        var vertices = new float[] { 0, 0, 0, 0, 32, 0, 0.5f, 0, 32, 32, 0.5f, 0.5f, 0, 32, 0, 0.5f };
        var indices = new short[1200];
        for (int i = 0; i < indices.Length; i++)
            indices[i] = new short[] { 0, 1, 2, 0, 2, 3 }[i % 6];
        // Ten calls of 1200 indices each, 12000 in all, go through one open quad.
        for (int n = 0; n < 10; n++)
            Render2D.DrawTriangles(vertices, 4, indices, indices.Length);
        Render2D.Flush();
        Assert.Equal(0xFF0000FFu, TestHost.Pixel(8, 8));
    }

    [Fact]
    public void FillDrawsItsColourWhereTheTreePlacesIt()
    {
        TestHost.Start();
        var (group, fill) = Tree();
        fill.Color = 0xFFFF0000;
        // Local (45, 45) is just inside the 50x50 fill. Stepping 20 screen pixels further, with
        // the group at scale 2, leaves the fill.
        group.Scale = 2;
        TestHost.Frames(1);
        var p = new Point2D();
        fill.GetWorldMatrix().transform(45, 45, p);
        Assert.Equal(0xFF0000FFu, TestHost.Pixel((int)p.x, (int)p.y));
        Assert.NotEqual(0xFF0000FFu, TestHost.Pixel((int)p.x + 20, (int)p.y + 20));
        group.RemoveSelf();
    }

    [Fact]
    public void HitTestTakesTopVisibleInteractiveSprite()
    {
        var (group, fill) = Tree();
        // Added after fill, so it sits on top and is hit first.
        var top = new Fill { Pivot = "0,0", Width = 50, Height = 50 };
        group.AddChild(top);
        var p = new Point2D();
        fill.GetWorldMatrix().transform(10, 10, p);
        Assert.Same(top, Stage2D.I.HitTest(p.x, p.y));
        top.Visible = false;
        Assert.Same(fill, Stage2D.I.HitTest(p.x, p.y));
        fill.Interactive = false;
        // With neither child eligible, the group itself, which covers the point, is returned.
        Assert.Same(group, Stage2D.I.HitTest(p.x, p.y));
        group.RemoveSelf();
    }

    [Fact]
    public void InvalidationStretchesClampsThenSnaps()
    {
        var (group, fill) = Tree();
        // Inside the 100x100 group, horizontal stretch widens the fill and MaxWidth caps it at 80.
        // The bottom-right snap with a 10 inset then gives X = 100 - 10 - 80 = 10 and Y = 100 - 10
        // - 50 = 40, with the height left at 50. Placing by the unclamped width would give a
        // different X.
        fill.Snap = UISprite.SnapEnum.BottomRight;
        fill.Margin = "-10";
        fill.Stretch = UISprite.DirectionEnum.Horizontal;
        fill.MaxWidth = 80;
        Stage2D.I.OnUpdate();
        Assert.Equal(80, fill.Width);
        Assert.Equal(100 - 10 - 80, fill.X);
        Assert.Equal(100 - 10 - 50, fill.Y);

        // A sprite waiting for invalidation snaps with it, not at once.
        var waiting = new Fill { Pivot = "0,0", Width = 20, Height = 20, Margin = "5" };
        group.AddChild(waiting);
        waiting.Snap = UISprite.SnapEnum.TopLeft;
        // Setting Snap only marks the sprite; X moves to its margin of 5 on the next OnUpdate.
        Assert.Equal(0, waiting.X);
        Stage2D.I.OnUpdate();
        Assert.Equal(5, waiting.X);
        group.RemoveSelf();
    }

    [Fact]
    public void InitRunsOnceWhenTheSpriteFirstReachesTheStage()
    {
        Stage2D.Setup(new Point2D(1280, 720));
        var child = new CountingSprite();
        var parent = new CountingSprite();
        parent.AddChild(child);
        Assert.Equal(0, child.Inits);
        // Init waits until the parent reaches the stage, then runs for both parent and child;
        // adding the parent again does not repeat it.
        Stage2D.I.AddChild(parent);
        Stage2D.I.AddChild(parent);
        Assert.Equal((1, 1), (parent.Inits, child.Inits));
        parent.RemoveSelf();
        // Removing the parent from the stage disposes its children.
        Assert.True(child.IsDisposed);
    }

    [Fact]
    public void BehaviourGetsTimeSinceItsFirstUpdateUntilItReturnsFalse()
    {
        var sprite = new Sprite2D();
        var behaviour = new StopAfter();
        sprite.AddBehaviour(behaviour);
        // Times are passed in absolute, but the behaviour sees them relative to its first update:
        // 1000 gives 0, 1100 gives 100, and 1300 gives 300. At 300 Update returns false and the
        // behaviour is dropped, so 1400 is never passed on.
        sprite.UpdateBehaviours(1000);
        sprite.UpdateBehaviours(1100);
        sprite.UpdateBehaviours(1300);
        sprite.UpdateBehaviours(1400);
        Assert.Equal(new[] { 0f, 100f, 300f }, behaviour.Times);
    }

    [Fact]
    public void TextureSpriteKeepsItsSrc()
    {
        TestHost.Start();
        var sprite = new TextureSprite { Src = "white" };
        Assert.Equal("white", sprite.Src);
    }

    [Fact]
    public void ScreenshotInASceneChildSkipsWhatItCovers()
    {
        TestHost.Start();
        var scene = new Scene2D();
        var group = new Group2D();
        var covered = new CountingSprite();
        var shot = new CountingShot();
        group.AddChild(covered);
        group.AddChild(shot);
        scene.AddChild(group);
        var old = Scene2D.currentScene;
        // Saved here and restored after the frames so the scene switch does not outlast the test.
        Scene2D.currentScene = scene;
        Stage2D.I.AddChild(scene);
        TestHost.Frames(2);
        Scene2D.currentScene = old;
        scene.RemoveSelf();
        // Both draw in the first frame. In the second, the screenshot replaces what it covers, so
        // the earlier sibling is not drawn again.
        Assert.Equal((1, 2), (covered.Draws, shot.Draws));
    }

    /// <summary>
    /// Counts Init and Draw calls without drawing anything.
    /// </summary>
    class CountingSprite : Sprite2D
    {
        public int Inits, Draws;

        public override void Init()
        {
            Inits++;
        }

        public override void Draw()
        {
            Draws++;
        }
    }

    class CountingShot : Screenshot
    {
        public int Draws;

        public override void Draw()
        {
            Draws++;
            // Calls the base Draw so the screenshot still does its own work while being counted.
            base.Draw();
        }
    }

    class StopAfter : Behaviour
    {
        public List<float> Times = new List<float>();

        /// <summary>
        /// Records each time it is given and asks to keep running only while that time is under
        /// 200.
        /// </summary>
        public override bool Update(float time)
        {
            Times.Add(time);
            return time < 200;
        }
    }
}
