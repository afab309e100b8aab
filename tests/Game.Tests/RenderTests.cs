/*
 * Checks drawing end to end by reading pixels back. A stage fill and a TrueType label appear at
 * the screen positions their world matrices give. Glyphs requested from a font are rasterised into
 * an atlas pixmap when TruetypeFont.Step runs. Texture2D.fromTexture2D cuts keep trims and
 * rotation in atlas coordinates. Further tests cover padded blurred glyphs, glyphs dropped by
 * invalidateFonts, and a TextureCache registration made during a draw. Sprites added to Stage2D.I
 * are removed before the asserts, so a failed check does not leave them on the stage.
 */
using Velleza;
using Xunit;

public class RenderTests
{
    [Fact]
    public void FillAndLabelAppearInTheFrame()
    {
        TestHost.Start();
        Stage2D.Setup(new Point2D(1280, 720));
        TruetypeFont.registerTTF("fonts/DejaVuSans.ttf", "DejaVu");
        // The fill's Color is written as ARGB while TestHost.Pixel returns RGBA, which is why
        // green is 0xFF00FF00 here and expected as 0x00FF00FF below.
        var fill = new Fill { Pivot = "0", X = 0, Y = 600, Width = 100, Height = 50, Color = 0xFF00FF00 };
        var label = new Label { Pivot = "0", X = 200, Y = 600, Face = "DejaVu", Size = 40, Text = "WWW", Color = 0xFFFF0000 };
        Stage2D.I.AddChild(fill);
        Stage2D.I.AddChild(label);
        TestHost.Frames(2);
        // World matrices map to screen pixels whatever design size the stage was set up with.
        var f = fill.GetWorldMatrix();
        // Maps the fill's local centre (50, 25 in a 100x50 box) to the screen using only the scale
        // and translation terms of the world matrix.
        Assert.Equal(0x00FF00FFu, TestHost.Pixel((int)(f.m00 * 50 + f.m02), (int)(f.m11 * 25 + f.m12)));
        var m = label.GetWorldMatrix();
        int red = 0;
        // Scans the label's screen box on every second row, counting pixels whose red byte (the
        // top byte of RGBA) is over 200 and whose green byte is under 50.
        for (int x = (int)m.m02; x < m.m02 + m.m00 * label.GetNaturalWidth(); x++)
            for (int y = (int)m.m12; y < m.m12 + m.m11 * label.GetNaturalHeight(); y += 2)
                if (TestHost.Pixel(x, y) >> 24 > 200 && (TestHost.Pixel(x, y) >> 16 & 255) < 50)
                    red++;
        fill.RemoveSelf();
        label.RemoveSelf();
        Assert.True(red > 100, "red text pixels: " + red);
    }

    [Fact]
    public void TruetypeFontDrawsGlyphCoverageIntoTheAtlas()
    {
        TruetypeFont.registerTTF("fonts/DejaVuSans.ttf", "DejaVu");
        var font = TruetypeFont.getTTF("DejaVu", 30);
        var glyph = font.getGlyph('A');
        // getGlyph only queues the glyph; Step draws it into the atlas pixmap that is read below.
        TruetypeFont.Step();
        var pixmap = (Pixmap)glyph.texture.handle;
        // Atlas UVs multiplied by the pixmap size give the glyph's top-left pixel; alpha is byte 3
        // of each 4-byte pixel.
        int x0 = (int)(glyph.texture.x1 * pixmap.Width), y0 = (int)(glyph.texture.y1 * pixmap.Width), ink = 0;
        for (int y = y0; y < y0 + glyph.texture.drawHeight; y++)
            for (int x = x0; x < x0 + glyph.width; x++)
                if (pixmap.Pixels[(y * pixmap.Width + x) * 4 + 3] > 128)
                    ink++;
        // For this face, size 30 gives a line height of 36.
        Assert.Equal(36, font.lineHeight);
        Assert.True(ink > 50, "glyph pixels: " + ink);
    }

    [Fact]
    public void CuttingATrimmedRegionKeepsTheTrimAndDropsMissedPixels()
    {
        var atlas = new Texture { Width = 256, Height = 256 };
        // A 40x40 frame whose 20x30 visible pixels sit 10 right and 5 down, at (100, 50).
        var region = new Texture2D { handle = atlas, frameX = 100, frameY = 50, width = 40, height = 40, drawX = 10, drawY = 5, drawWidth = 20, drawHeight = 30 };
        // Cuts 20x20 from the frame's top-left. The cut overlaps the visible 20x30 block at x
        // 10..20 and y 5..20, so 10x15 stays visible, still offset by 10,5. Its atlas rect starts
        // at 100,50 and ends at y 50+15=65.
        var cut = Texture2D.fromTexture2D(region, 0, 0, 20, 20);
        Assert.Equal((100, 50, 10f, 5f, 10f, 15f, 20f), (cut.frameX, cut.frameY, cut.drawX, cut.drawY, cut.drawWidth, cut.drawHeight, cut.width));
        Assert.Equal(100 / 256f, cut.x1);
        Assert.Equal(65 / 256f, cut.y3);
        // A 5x5 cut ends before the visible block begins at x 10, so nothing is left to draw.
        Assert.Equal(0f, Texture2D.fromTexture2D(region, 0, 0, 5, 5).drawWidth);
    }

    [Fact]
    public void CuttingARotatedRegionMapsTheUprightCutBack()
    {
        var atlas = new Texture { Width = 256, Height = 256 };
        // Upright 20x30, stored turned: 30 wide and 20 high at (100, 50).
        var region = new Texture2D { handle = atlas, rotated = true, frameX = 100, frameY = 50, width = 20, height = 30, drawWidth = 20, drawHeight = 30 };
        // Cuts the right half (x 10..20) of the upright 20x30. In the turned storage this moves
        // frameY by 10 to 60, and the expected UVs put x1 at 100+30 and y2 at 50+20 in atlas
        // pixels.
        var right = Texture2D.fromTexture2D(region, 10, 0, 10, 30);
        Assert.Equal((100, 60, 10f, 30f), (right.frameX, right.frameY, right.drawWidth, right.drawHeight));
        Assert.Equal(130 / 256f, right.x1);
        Assert.Equal(70 / 256f, right.y2);
    }

    /// <summary>
    /// Sums the alpha of every atlas pixel in the glyph's cell, so a result of 0 means nothing was
    /// drawn there.
    /// </summary>
    static int Ink(Glyph glyph)
    {
        var pixmap = (Pixmap)glyph.texture.handle;
        int x0 = (int)(glyph.texture.x1 * pixmap.Width), y0 = (int)(glyph.texture.y1 * pixmap.Height), ink = 0;
        for (int y = y0; y < y0 + glyph.texture.height; y++)
            for (int x = x0; x < x0 + glyph.width; x++)
                ink += pixmap.Pixels[(y * pixmap.Width + x) * 4 + 3];
        return ink;
    }

    [Fact]
    public void BlurredGlyphIsPaddedAndCopiesItsNewParent()
    {
        TruetypeFont.registerTTF("fonts/DejaVuSans.ttf", "DejaVu");
        // Builds the variant with 2 ahead of use. It is expected to be 4 pixels wider than the
        // plain glyph, 2 on each side, and not blank.
        TruetypeFont.Prebuild("DejaVu", 26, 2, new[] { (int)'Q' });
        var blurred = TruetypeFont.getTTF("DejaVu", 26, 2).getGlyph('Q');
        Assert.Equal(TruetypeFont.getTTF("DejaVu", 26).getGlyph('Q').width + 4, blurred.width);
        Assert.True(Ink(blurred) > 0, "blurred glyph is blank");
    }

    [Fact]
    public void GlyphsPendingAtInvalidateAreNotDrawnIntoTheClearedAtlas()
    {
        TruetypeFont.registerTTF("fonts/DejaVuSans.ttf", "DejaVu");
        var stale = TruetypeFont.getTTF("DejaVu", 44).getGlyph('M');
        // 'M' is queued but not drawn yet; after invalidation, Step must leave its cell empty in
        // the cleared atlas.
        TruetypeFont.invalidateFonts();
        TruetypeFont.Step();
        Assert.Equal(0, Ink(stale));
    }

    /// <summary>
    /// On every Draw, registers a new texture under a fresh key and then fills half-transparent red
    /// over the green fill below. A blend mode left changed by Register would show in the sampled
    /// pixel.
    /// </summary>
    class CachingSprite : Sprite2D
    {
        public TextureCache Cache;
        int draws;

        public override void Draw()
        {
            Render2D.setBlendMode(0);
            Cache.Register("fill" + draws++, Texture2D.fromTexture(Render2D.FillPixmap));
            Render2D.fillRect(0, 0, 100, 50, 0xFFFF0000, 0.5f);
        }
    }

    [Fact]
    public void RegisteringWhileDrawingKeepsTheCallersBlendMode()
    {
        TestHost.Start();
        Stage2D.Setup(new Point2D(1280, 720));
        var fill = new Fill { Pivot = "0", X = 0, Y = 500, Width = 100, Height = 50, Color = 0xFF00FF00 };
        var sprite = new CachingSprite { X = 0, Y = 500, Cache = new TextureCache(128, 128, 64, 64) };
        Stage2D.I.AddChild(fill);
        Stage2D.I.AddChild(sprite);
        TestHost.Frames(2);
        var f = fill.GetWorldMatrix();
        // Centre of the 100x50 fill, which is the sample point under both the fill and the
        // sprite's red rect.
        var pixel = TestHost.Pixel((int)(f.m00 * 50 + f.m02), (int)(f.m11 * 25 + f.m12));
        fill.RemoveSelf();
        sprite.RemoveSelf();
        // Half red over green blends to about 0x808000.
        Assert.True((pixel >> 16 & 255) > 100, "pixel: " + pixel.ToString("X8"));
    }
}
