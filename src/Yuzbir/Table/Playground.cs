using System.Collections.Generic;
using System.Linq;
using Velleza;

namespace Yuzbir.Table
{
    /// <summary>
    /// The shared board where opened melds lie, one meld per row of cells SmallStone.WIDTH plus
    /// WidthSpaceBetweenCells wide and 50 high, 13 rows a page: runs and sets fill the two serial
    /// pages (rows 0-25), pairs the pages after SerialPageSpacer (rows 26 on, two cells wide,
    /// DoubleSpacer apart). StoneDragBehaviour finds the row under a stone by the same measures.
    /// </summary>
    public class Playground : UISprite
    {
        public int WidthSpaceBetweenCells = 2;
        public int SerialPageSpacer = 20;
        public int DoubleSpacer = 40;
        public int LastHighlightedRow = -1;

        private readonly Fill _highlight = new Fill { Pivot = "0", Height = 50, Color = 0x60FFEB3B, Visible = false, Interactive = false };
        private readonly List<int> _rows = new List<int>();
        private List<List<int>> _melds = new List<List<int>>();

        private int Cell => SmallStone.WIDTH + WidthSpaceBetweenCells;

        private float RowX(int row)
        {
            int page = row / 13;
            return page < 2 ? page * 13 * Cell : 26 * Cell + SerialPageSpacer + (page - 2) * (2 * Cell + DoubleSpacer);
        }

        /// <summary>
        /// Lays out the melds (seat, stones) anew.
        /// </summary>
        public void Show(List<Dynamic> melds)
        {
            RemoveAllChildren();
            AddChild(_highlight);
            _rows.Clear();
            _melds = melds.Select(m => (m["stones"] as List<object>).Select(x => x.ToInt()).ToList()).ToList();
            int serial = 0, pairs = 26;
            foreach (var meld in _melds)
            {
                int row = meld.Count == 2 ? pairs++ : serial++;
                _rows.Add(row);
                for (int i = 0; i < meld.Count; i++)
                {
                    var stone = new Stone { Source = Stone.SRC_BOARD, InPlayground = true, Interactive = false };
                    stone.Scale = (float)SmallStone.WIDTH / Stone.WIDTH;
                    stone.No = meld[i];
                    stone.X = RowX(row) + i * Cell + SmallStone.WIDTH / 2;
                    stone.Y = row % 13 * 50 + 25;
                    AddChild(stone);
                }
            }
        }

        /// <summary>
        /// The index of the meld in that row, or -1.
        /// </summary>
        public int MeldAt(int row)
        {
            return _rows.IndexOf(row);
        }

        /// <summary>
        /// The meld of that index with the stone added at its start or end, where the result is a
        /// run or a set; null where neither is (pairs take no stones).
        /// </summary>
        public List<int> With(int meld, int no)
        {
            if (meld < 0 || _melds[meld].Count == 2)
                return null;
            var front = _melds[meld].Prepend(no).ToArray();
            var back = _melds[meld].Append(no).ToArray();
            return YuzbirCheck.RunCheck(back) || YuzbirCheck.SetCheck(back) ? back.ToList()
                : YuzbirCheck.RunCheck(front) ? front.ToList() : null;
        }

        public void RemoveHighlightedRow()
        {
            _highlight.Visible = false;
        }

        public void HighlightRow(int row)
        {
            _highlight.Visible = MeldAt(row) >= 0;
            _highlight.Width = row < 26 ? 13 * Cell : 2 * Cell;
            _highlight.X = RowX(row);
            _highlight.Y = row % 13 * 50;
        }

        /// <summary>
        /// Marks (on) or unmarks the stones of every meld the stone could join.
        /// </summary>
        public void HighlightUseful(int no, bool on)
        {
            int i = 0;
            foreach (var stone in Children().OfType<Stone>())
            {
                stone.Useful = on && With(MeldOf(i++), no) != null;
            }
        }

        private IEnumerable<Sprite2D> Children()
        {
            for (var c = FirstChild; c != null; c = c.Next)
                yield return c;
        }

        /// <summary>
        /// The meld the i-th stone of the board belongs to.
        /// </summary>
        private int MeldOf(int i)
        {
            int m = 0;
            while (m < _melds.Count && i >= _melds[m].Count)
                i -= _melds[m++].Count;
            return m < _melds.Count ? m : -1;
        }
    }
}
