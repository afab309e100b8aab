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

        /// <summary>
        /// Width in pixels of length characters from start: glyph steps, spaceWidth for a
        /// character without glyph, plus kerning after each character. trimRight leaves trailing
        /// spaces out.
        /// </summary>
        public int measureText(string text, int start, int length, float kerning, bool trimRight)
        {
            if (trimRight)
                while (length > 0 && text[start + length - 1] == ' ')
                    length--;
            float x = 0;
            Glyph prev = null;
            for (int i = start; i < start + length; i++)
            {
                var g = getGlyph(text[i]);
                if (prev != null)
                    x += getKerning(prev, g);
                if (g == null)
                    x += spaceWidth;
                x += kerning;
                prev = g;
            }
            if (prev != null)
                x += prev.advance;
            return (int)MathF.Ceiling(x);
        }
    }
}
