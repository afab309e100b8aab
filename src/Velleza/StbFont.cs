/*
 * Wraps a stb_truetype font: Load parses the bytes, the metric methods return unscaled font-unit
 * values, and the factor from GetScaleForPixelHeight converts them to pixels. Draw rasterizes a
 * glyph through one static StbTTF2Atlas writer shared by every font, so the target pixmap and
 * offsets are set just before each call.
 */
using Velleza;

namespace Velleza
{
    public class StbFont
    {
        private StbTrueType.Stbtt_fontinfo font;

        /// <summary>
        /// Multiplies the space width (TruetypeFont.registerTTF).
        /// </summary>
        public float SpaceScale { get; set; }

        /// <summary>
        /// Atlas the glyphs are drawn into; null until the first glyph picks the shared one.
        /// </summary>
        public DynamicTextureAtlas TargetAtlas { get; set; }

        /// <summary>
        /// The scale is size divided by ascent minus descent; for example ascent 800, descent -200
        /// and size 20 give 0.02.
        /// </summary>
        public float GetScaleForPixelHeight(float size)
        {
            return StbTrueType.stbtt_ScaleForPixelHeight(font, size);
        }

        public void GetVMetrics(out int ascent, out int descent, out int lineGap)
        {
            var metrics = StbTrueType.stbtt_GetFontVMetrics(font);
            ascent = metrics.ascent;
            descent = metrics.descent;
            lineGap = metrics.lineGap;
        }

        public void GetHMetrics(int code, out int advance, out int leftSideBearing)
        {
            var metrics = StbTrueType.stbtt_GetGlyphHMetrics(font, code);
            advance = metrics.advanceWidth;
            leftSideBearing = metrics.leftSideBearing;
        }

        public int Find(int code)
        {
            return StbTrueType.stbtt_FindGlyphIndex(font, code);
        }

        /// <summary>
        /// Pixel bounds of the glyph bitmap at these scales, measured from the glyph origin.
        /// </summary>
        public void GetRect(int code, float scaleX, float scaleY, out int x0, out int y0, out int x1, out int y1)
        {
            var metrics = StbTrueType.stbtt_GetGlyphBitmapBox(font, code, scaleX, scaleY);
            x0 = metrics.x0;
            y0 = metrics.y0;
            x1 = metrics.x1;
            y1 = metrics.y1;
        }

        /// <summary>
        /// Rasterizes into pixmap at offset x,y, clipped to a w by h area, with no subpixel shift.
        /// </summary>
        public void Draw(int code, Pixmap pixmap, int x, int y, int w, int h, float scaleX, float scaleY)
        {
            PEN.pixmap = pixmap;
            PEN.offsetX = x;
            PEN.offsetY = y;
            StbTrueType.stbtt_MakeGlyphBitmapSubpixel(font, PEN, w, h, scaleX, scaleY, 0f, 0f, code);
        }

        private static StbTTF2Atlas PEN = new StbTTF2Atlas();

        /// <summary>
        /// Returns null when stb cannot parse the bytes as a font; offset 0 reads the font at the
        /// start of the data.
        /// </summary>
        public static StbFont Load(byte[] bytes)
        {
            var info = new StbTrueType.Stbtt_fontinfo();
            if (!StbTrueType.stbtt_InitFont(info, bytes, 0))
                return null;
            
            return new StbFont { font = info};
        }
    }
}
