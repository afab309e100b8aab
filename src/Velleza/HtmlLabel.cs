using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Velleza
{
    /// <summary>
    /// Label whose Text is markup: &lt;Font Color="#rgb" or "#rrggbb" Face=".." Size=".."&gt;text&lt;/Font&gt;,
    /// nestable. An attribute left out or empty keeps the enclosing value, at the top the label's
    /// own Face, Size and Color. Text may hold &amp;lt;, &amp;gt; and &amp;amp;.
    /// </summary>
    public class HtmlLabel : Label
    {
        private static readonly Regex Attribute = new Regex("(\\w+)=\"([^\"]*)\"");

        /// <summary>
        /// Slant in degrees; negative leans right, as italics.
        /// </summary>
        public float SkewX { set { _skewX = value; } }

        protected override void AddRuns()
        {
            var text = Text ?? "";
            var styles = new Stack<(string face, float size, uint? color)>();
            styles.Push((Face, Size, null));
            int i = 0;
            while (i < text.Length)
            {
                int open = text.IndexOf('<', i);
                var style = styles.Peek();
                var run = text.Substring(i, (open < 0 ? text.Length : open) - i);
                AddText(run.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&"), style.face != null ? TruetypeFont.getTTF(style.face, style.size) : null, style.color);
                int close = open < 0 ? -1 : text.IndexOf('>', open);
                if (close < 0)
                    break;
                if (text[open + 1] == '/')
                {
                    if (styles.Count > 1)
                        styles.Pop();
                }
                else
                {
                    foreach (Match m in Attribute.Matches(text.Substring(open, close - open)))
                    {
                        var value = m.Groups[2].Value;
                        if (value == "")
                            continue;
                        if (m.Groups[1].Value == "Face")
                            style.face = value;
                        else if (m.Groups[1].Value == "Size")
                            style.size = value.ToFloat();
                        else if (m.Groups[1].Value == "Color")
                            style.color = ParseColor(value);
                    }
                    styles.Push(style);
                }
                i = close + 1;
            }
        }

        /// <summary>
        /// "#rgb" doubles each digit; "#rrggbb" as is.
        /// </summary>
        private static uint ParseColor(string value)
        {
            var hex = value.TrimStart('#');
            if (hex.Length == 3)
                hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            return Convert.ToUInt32(hex, 16);
        }
    }
}
