namespace Velleza
{
    /// <summary>
    /// One drawn character: its region in the font texture (with the drawX/drawY offset from the
    /// pen position at the line top), ink width and advance in pixels.
    /// </summary>
    public class Glyph
    {
        public Texture2D texture;
        public int width;
        public float advance;
        public int code;
        public int leftSideBearing;
        /// <summary>
        /// Glyph index in the face.
        /// </summary>
        public int nativeCode;

        public Glyph(Texture2D texture, int width, int advance, int code)
        {
            this.texture = texture;
            this.width = width;
            this.advance = advance;
            this.code = code;
        }
    }
}
