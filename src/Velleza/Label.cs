using System;
using System.Collections.Generic;

namespace Velleza
{
    /// <summary>
    /// Text in a TrueType face (TruetypeFont.getTTF(Face, Size)) and the sprite's Color. Lines
    /// break at '\n' and, when Multiline, at the last space before the wrap width (Width, else
    /// MaxWidth); a word longer than the width stays whole. HAlign 0, 1, 2 puts each line left,
    /// centred or right in the wider of Width and the text. The content size is the widest line
    /// by the sum of the line steps.
    /// </summary>
    public class Label : UISprite
    {
        private string _text;
        private string _face;
        private float _size;
        private int _hAlign;
        private bool _multiline;

        public string Text { get { return _text; } set { if (value != _text) { _text = value; MarkContentInvalid(); } } }
        public string Face { get { return _face; } set { if (value != _face) { _face = value; MarkContentInvalid(); } } }
        public float Size { get { return _size; } set { if (value != _size) { _size = value; MarkContentInvalid(); } } }
        public int HAlign { get { return _hAlign; } set { if (value != _hAlign) { _hAlign = value; MarkContentInvalid(); } } }
        public bool Multiline { get { return _multiline; } set { if (value != _multiline) { _multiline = value; MarkContentInvalid(); } } }

        /// <summary>
        /// The font of Face and Size, looked up when the content is rebuilt; null without a Face
        /// or when the face is not registered.
        /// </summary>
        public Font Font { get; private set; }

        /// <summary>
        /// Slant of the glyphs in degrees around their baseline; negative leans right.
        /// </summary>
        protected float _skewX;

        private struct Piece
        {
            public Font Font;
            public Glyph Glyph;
            public char Code;
            public uint? Color;
            public float Advance;
        }

        private struct Placed
        {
            public Texture2D Texture;
            public float X, Y, Baseline;
            public uint? Color;
        }

        private readonly List<Piece> _pieces = new List<Piece>();
        private readonly List<Placed> _placed = new List<Placed>();

        /// <summary>
        /// Appends text in one font and colour (0xRRGGBB; null is the sprite's Color) to the
        /// content being rebuilt. A glyph steps by its advance, a character without glyph by the
        /// font's spaceWidth.
        /// </summary>
        protected void AddText(string text, Font font, uint? color)
        {
            if (text == null || font == null)
                return;
            foreach (var c in text)
            {
                var g = c == '\n' ? null : font.getGlyph(c);
                float advance = c == '\n' ? 0 : g != null ? g.advance : font.spaceWidth;
                _pieces.Add(new Piece { Font = font, Glyph = g, Code = c, Color = color, Advance = advance });
            }
        }

        /// <summary>
        /// Adds the text runs of the content; a Label has one, Text in Font.
        /// </summary>
        protected virtual void AddRuns()
        {
            AddText(_text, Font, null);
        }

        public override void RebuildContent()
        {
            Font = _face != null ? TruetypeFont.getTTF(_face, _size) : null;
            _pieces.Clear();
            _placed.Clear();
            AddRuns();

            var lines = new List<(int start, int end, float width)>();
            float wrap = _multiline ? (Width > 0 ? Width : MaxWidth) : 0;
            int lineStart = 0, lastSpace = -1;
            float x = 0;
            for (int i = 0; i < _pieces.Count; i++)
            {
                var p = _pieces[i];
                if (p.Code == '\n' || (wrap > 0 && p.Glyph != null && x + p.Advance > wrap && lastSpace > lineStart))
                {
                    // A wrap ends the line at the last space and goes on after it.
                    int end = p.Code == '\n' ? i : lastSpace;
                    lines.Add((lineStart, end, LineWidth(lineStart, end)));
                    i = end;
                    lineStart = end + 1;
                    lastSpace = -1;
                    x = 0;
                    continue;
                }
                if (p.Code == ' ')
                    lastSpace = i;
                x += p.Advance;
            }
            lines.Add((lineStart, _pieces.Count, LineWidth(lineStart, _pieces.Count)));

            float contentWidth = 0;
            foreach (var line in lines)
                contentWidth = Math.Max(contentWidth, line.width);
            float boxWidth = Math.Max(Width, contentWidth);

            // Glyphs of different sizes on one line share the baseline of its tallest font.
            float y = 0;
            foreach (var line in lines)
            {
                float ascent = line.start < line.end ? 0 : Font != null ? Font.ascent : 0;
                int step = line.start < line.end ? 0 : Font != null ? Font.lineStep : 0;
                for (int i = line.start; i < line.end; i++)
                {
                    ascent = Math.Max(ascent, _pieces[i].Font.ascent);
                    step = Math.Max(step, _pieces[i].Font.lineStep);
                }
                x = _hAlign == 1 ? (boxWidth - line.width) / 2 : _hAlign == 2 ? boxWidth - line.width : 0;
                for (int i = line.start; i < line.end; i++)
                {
                    var p = _pieces[i];
                    if (p.Glyph != null)
                        _placed.Add(new Placed { Texture = p.Glyph.texture, X = x, Y = y + ascent - p.Font.ascent, Baseline = y + ascent, Color = p.Color });
                    x += p.Advance;
                }
                y += step;
            }
            ContentWidth = contentWidth;
            ContentHeight = y;
        }

        /// <summary>
        /// Sum of the steps, trailing spaces left out.
        /// </summary>
        private float LineWidth(int start, int end)
        {
            while (end > start && _pieces[end - 1].Code == ' ')
                end--;
            float width = 0;
            for (int i = start; i < end; i++)
                width += _pieces[i].Advance;
            return width;
        }

        public override void Draw()
        {
            Render2D.setBlendMode(BlendMode);
            float skew = MathF.Tan(_skewX * MathF.PI / 180);
            foreach (var p in _placed)
            {
                var t = p.Texture;
                float top = p.Y + t.drawY, bottom = top + t.drawHeight, x = p.X + t.drawX;
                float xTop = x + skew * (top - p.Baseline), xBottom = x + skew * (bottom - p.Baseline);
                Render2D.beginQuad(t.handle, p.Color ?? Color, 1);
                Render2D.drawTextureQuad(xTop, top, xTop + t.drawWidth, top, xBottom + t.drawWidth, bottom, xBottom, bottom, t.x1, t.y1, t.x2, t.y2, t.x3, t.y3, t.x4, t.y4);
            }
        }
    }
}
