namespace Velleza
{
    /// <summary>
    /// Where StbTrueType.stbtt_MakeGlyphBitmapSubpixel writes a glyph: coverage c of glyph pixel
    /// (i, j) goes to pixmap pixel (offsetX + i, offsetY + j) as premultiplied white,
    /// c * 0x01010101.
    /// </summary>
    public class StbTTF2Atlas
    {
        public Pixmap pixmap;
        public int offsetX;
        public int offsetY;
    }
}
