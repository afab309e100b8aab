/*
 * A one-column ScrollView that grows by appending text blocks. appendText adds a multiline Label
 * styled from the view's font fields, appendHtml adds an HtmlLabel, and clear removes them all.
 * With reversed set, sortedChildren is reversed around each AddChild, so the new child is placed
 * according to the reversed order.
 */
using System;

namespace Velleza
{

    class ScrollTextView : ScrollView
    {
        public string fontName;
        public float fontSize;
        public bool supportsSmiley;
        public bool reversed;
        public float kerning;

        public ScrollTextView()
        {
            colCount = 1;
            reversed = false;
        }

        public void appendText(string text, int alignment = 0)
        {
            Label l = new Label();
            l.HAlign = alignment;
            l.Multiline = true;
            l.Face = fontName;
            l.Size = fontSize;
            l.Color = Color;
            l.Kerning = kerning;
            l.Width = GetNaturalWidth();
            l.Text = text;
            if (reversed)
                sortedChildren.Reverse();
            AddChild(l);
            if (reversed)
                sortedChildren.Reverse();
        }

        /// <summary>
        /// The width limit subtracts both paddings, unlike appendText, and Text is assigned after
        /// the label is added.
        /// </summary>
        public void appendHtml(string html)
        {
            HtmlLabel l = new HtmlLabel();
            l.MaxWidth = GetNaturalWidth() - (paddingLeft + paddingRight);

            if (reversed)
                sortedChildren.Reverse();
            AddChild(l);
            if (reversed)
                sortedChildren.Reverse();

            l.Text = html;
        }

        public void clear()
        {
            RemoveAllChildren();
        }
    }
}
