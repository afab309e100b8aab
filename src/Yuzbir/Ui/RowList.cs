using System;
using System.Reflection;
using Velleza;

namespace Yuzbir.Ui
{
    /// <summary>
    /// One XmlPath row per item of Items (set XmlPath first; a text is a comma list), placed Gap
    /// apart down or, when Horizontal, across. A click on a row sets Selected to First plus the
    /// row's index, then calls OnSelect; with Selected, the other rows are dimmed. A type as
    /// Selected (CreateTable's TableFlags) selects the number its static bool properties make as
    /// bits, the first property 1, the next 2, and so on.
    /// </summary>
    public class RowList : Group2D
    {
        public string XmlPath;
        public float Gap = 40;
        public bool Horizontal;
        public Binding Selected;
        public int First;
        public Action<Sprite2D> OnSelect;
        private readonly ListBinding _rows = new ListBinding();

        public RowList()
        {
            OnClick += Click;
        }

        public object Items
        {
            set
            {
                _rows.Container = this;
                _rows.XmlPath = XmlPath;
                _rows.Value = value is string text ? text.Split(',') : value;
            }
        }

        public override void UpdateBehaviours(float time, bool isParentVisible)
        {
            base.UpdateBehaviours(time, isParentVisible);
            int i = 0;
            object selected = Selected?.Value is Type flags ? Bits(flags) : Selected?.Value;
            for (Sprite2D row = FirstChild; row != null; row = row.Next, i++)
            {
                row.X = Horizontal ? i * Gap : 0;
                row.Y = Horizontal ? 0 : i * Gap;
                if (Selected != null)
                    row.Alpha = selected is IConvertible && selected.ToInt() == First + i ? 1 : 0.5f;
            }
        }

        private static int Bits(Type flags)
        {
            int bits = 0, bit = 1;
            foreach (var p in flags.GetProperties(BindingFlags.Public | BindingFlags.Static))
                if (p.PropertyType == typeof(bool))
                {
                    if ((bool)p.GetValue(null))
                        bits |= bit;
                    bit <<= 1;
                }
            return bits;
        }

        private void Click(Sprite2D hit)
        {
            int i = 0;
            for (Sprite2D row = FirstChild; row != null; row = row.Next, i++)
            {
                for (Sprite2D s = hit; s != null; s = s.Parent)
                    if (s == row)
                    {
                        if (Selected != null)
                            Selected.Value = First + i;
                        OnSelect?.Invoke(hit);
                        return;
                    }
            }
        }
    }
}
