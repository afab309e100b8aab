// Thin replacement for the StbTrueType port that StbFont calls: each call hands on to
// StbTrueTypeSharp; glyph bitmaps go into the atlas's pixmap as premultiplied white.
using Velleza;
using Stb = StbTrueTypeSharp.StbTrueType;

public unsafe class StbTrueType
{
    public class Stbtt_fontinfo
    {
        internal Stb.stbtt_fontinfo info;
    }

    /// <summary>
    /// False when the bytes are not a font.
    /// </summary>
    public static bool stbtt_InitFont(Stbtt_fontinfo font, byte[] data, int offset)
    {
        font.info = Stb.CreateFont(data, offset);
        return font.info != null;
    }

    public static float stbtt_ScaleForPixelHeight(Stbtt_fontinfo font, float height)
    {
        return Stb.stbtt_ScaleForPixelHeight(font.info, height);
    }

    public static (int ascent, int descent, int lineGap) stbtt_GetFontVMetrics(Stbtt_fontinfo font)
    {
        int ascent, descent, lineGap;
        Stb.stbtt_GetFontVMetrics(font.info, &ascent, &descent, &lineGap);
        return (ascent, descent, lineGap);
    }

    public static (int advanceWidth, int leftSideBearing) stbtt_GetGlyphHMetrics(Stbtt_fontinfo font, int glyph)
    {
        int advanceWidth, leftSideBearing;
        Stb.stbtt_GetGlyphHMetrics(font.info, glyph, &advanceWidth, &leftSideBearing);
        return (advanceWidth, leftSideBearing);
    }

    public static int stbtt_FindGlyphIndex(Stbtt_fontinfo font, int codepoint)
    {
        return Stb.stbtt_FindGlyphIndex(font.info, codepoint);
    }

    public static (int x0, int y0, int x1, int y1) stbtt_GetGlyphBitmapBox(Stbtt_fontinfo font, int glyph, float scaleX, float scaleY)
    {
        int x0, y0, x1, y1;
        Stb.stbtt_GetGlyphBitmapBox(font.info, glyph, scaleX, scaleY, &x0, &y0, &x1, &y1);
        return (x0, y0, x1, y1);
    }

    /// <summary>
    /// Rasterizes the glyph into a w x h coverage map, then writes it at the atlas offset as white
    /// with alpha = coverage, premultiplied.
    /// </summary>
    public static void stbtt_MakeGlyphBitmapSubpixel(Stbtt_fontinfo font, StbTTF2Atlas atlas, int w, int h, float scaleX, float scaleY, float shiftX, float shiftY, int glyph)
    {
        var coverage = new byte[w * h];
        fixed (byte* output = coverage)
            Stb.stbtt_MakeGlyphBitmapSubpixel(font.info, output, w, h, w, scaleX, scaleY, shiftX, shiftY, glyph);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                uint v = coverage[y * w + x];
                atlas.pixmap.SetPixel(atlas.offsetX + x, atlas.offsetY + y, v << 24 | v << 16 | v << 8 | v);
            }
    }
}
