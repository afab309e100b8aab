using System;

namespace Velleza
{
    /// <summary>
    /// A face at one pixel size: metrics in pixels and glyphs by character code.
    /// </summary>
    public abstract class Font
    {
        /// <summary>
        /// Fonts by name, size and blur ("Face-20-0").
        /// </summary>
        public static Map<string, Font> fontCache = new Map<string, Font>();

        public string id;
        public int size;
        public float ascent;
        public int lineHeight;
        public int lineStep;
        public int spaceWidth;
        public Map<int, Glyph> glyphMap = new Map<int, Glyph>();
        public int version;
        /// <summary>
        /// The texture the glyphs are drawn into.
        /// </summary>
        public Texture texture;

        /// <summary>
        /// Null for spaces, control codes and characters the face lacks.
        /// </summary>
        public abstract Glyph getGlyph(int code);

        /// <summary>
        /// Step from g1 to the next glyph g2.
        /// </summary>
        public abstract float getKerning(Glyph g1, Glyph g2);
    }
}
