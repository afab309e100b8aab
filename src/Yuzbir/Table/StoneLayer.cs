using System;
using System.Collections.Generic;
using System.Linq;
using Calrario;
using Velleza;

namespace Yuzbir.Table
{
    /// <summary>
    /// The player's rack: two rows of StonesPerRow slots (a stone's Order is its slot) holding
    /// Stones. A press on a stone starts a StoneDragBehaviour; on release the dragged stones go to
    /// the playground, onto the player's discard spot, or to the slots they were dropped on.
    /// </summary>
    public class StoneLayer : UISprite
    {
        public static int StonesPerRow = 15;
        public static int StonesGap = 4;
        public static float BoardStoneScale = .6f;
        /// <summary>
        /// The centre of each row's first slot.
        /// </summary>
        public static Point2D[] ISTAKA_ROWS = { new Point2D(Stone.WIDTH / 2, Stone.HEIGHT / 2), new Point2D(Stone.WIDTH / 2, Stone.HEIGHT * 3 / 2 + 8) };

        public List<Stone> DraggingStones = new List<Stone>();
        public int LastHighlightedRow = -1;
        public int DraggingStoneNo = -1;

        private YuzbirTableModel Model => (YuzbirTableModel)Calrario.Model.GlobalModel.tableModel;
        private YuzbirController Controller => (YuzbirController)CalrarioController.instance;

        public StoneLayer()
        {
            Width = StonesPerRow * (Stone.WIDTH + StonesGap);
            Height = Stone.HEIGHT * 2 + 8;
            OnPointerDown += Press;
            OnPointerUp += Release;
        }

        public IEnumerable<Stone> Stones => Children().OfType<Stone>();

        private IEnumerable<Sprite2D> Children()
        {
            for (var c = FirstChild; c != null; c = c.Next)
                yield return c;
        }

        /// <summary>
        /// The rack's stones by slot (their Anim), leaving out except.
        /// </summary>
        public Stone[] CollectAnimatedHand(Stone except)
        {
            var hand = new Stone[StonesPerRow * 2];
            foreach (var s in Stones)
                if (s != except && s.Anim >= 0)
                    hand[s.Anim] = s;
            return hand;
        }

        /// <summary>
        /// The rack as tile codes by slot, -1 for an empty slot.
        /// </summary>
        public int[] Board()
        {
            return CollectAnimatedHand(null).Select(s => s?.No ?? -1).ToArray();
        }

        /// <summary>
        /// Puts a new stone into the slot, first at the point (rack space) it flies from.
        /// </summary>
        public Stone Add(int no, int slot, Point2D from)
        {
            var stone = new Stone { Source = Stone.SRC_ISTAKA };
            stone.No = no;
            stone.Order = slot;
            AddChild(stone);
            stone.MoveToOrder(true);
            if (from != null)
            {
                stone.X = from.x;
                stone.Y = from.y;
                stone.MoveToOrder();
            }
            return stone;
        }

        public bool CheckIfStoneInPlayground(Stone stone)
        {
            var playground = (Scene2D.currentScene as TableScene)?.Playground;
            return playground != null && Over(playground, stone, 0);
        }

        /// <summary>
        /// Whether the stone's centre lies within the target's box grown by margin (a fraction of
        /// its size) on each side.
        /// </summary>
        public bool Over(Sprite2D target, Stone stone, float margin)
        {
            var p = ToCoordinateSystem(target, stone.X, stone.Y);
            float w = target.GetNaturalWidth(), h = target.GetNaturalHeight();
            return p.x >= -w * margin && p.y >= -h * margin && p.x < w * (1 + margin) && p.y < h * (1 + margin);
        }

        /// <summary>
        /// While a run is dragged: whether the held stone (index) is over the playground, with the
        /// row under it highlighted.
        /// </summary>
        public void CheckIfPerInPlayground(int index)
        {
            var scene = Scene2D.currentScene as TableScene;
            var stone = DraggingStones[index];
            bool over = Model.StoneInPlayground = CheckIfStoneInPlayground(stone);
            var p = ToCoordinateSystem(scene.Playground, stone.X, stone.Y);
            int row = over ? (int)p.y / 50 : -1;
            if (row != LastHighlightedRow)
            {
                scene.Playground.RemoveHighlightedRow();
                if (row >= 0)
                    scene.Playground.HighlightRow(row);
                scene.Playground.LastHighlightedRow = LastHighlightedRow = row;
            }
        }

        private void Press(Sprite2D hit)
        {
            var stone = hit as Stone;
            if (stone == null || stone.Parent != this || DraggingStones.Count > 0)
                return;
            DraggingStones.Add(stone);
            AddBehaviour(new StoneDragBehaviour());
        }

        private void Release(Sprite2D hit)
        {
            if (DraggingStones.Count == 0)
                return;
            RemoveBehaviour<StoneDragBehaviour>();
            // The dragged stones stay listed until the drop is done: an opening takes them from there.
            var stones = DraggingStones.ToArray();
            foreach (var s in stones)
            {
                s.Dragging = false;
                s.Scale = 1;
            }
            var scene = Scene2D.currentScene as TableScene;
            if (Model.StoneInPlayground)
            {
                Model.StoneInPlayground = false;
                if (stones.Length == 1)
                    Controller.OpenUsefulStones(stones[0]);
                else
                    Controller.OpenPersToPlayground(stones.Select(s => s.No).ToList(), false, -1, true);
                Controller.SetCollectBackToPlayground();
                DraggingStones.Clear();
                Controller.CollectBackStones();
            }
            else
            {
                DraggingStones.Clear();
                if (stones.Length > 1 || scene == null || !scene.Throw(stones[0]))
                    Place(stones);
            }
        }

        /// <summary>
        /// Puts the dropped stones into the slots under them, from the first stone's slot on: a
        /// single stone swaps with one already there; a run needs free slots. Anything else goes
        /// back.
        /// </summary>
        private void Place(Stone[] stones)
        {
            var first = stones[0];
            int col = (int)Math.Round((first.X - ISTAKA_ROWS[0].x) / (Stone.WIDTH + StonesGap));
            int row = first.Y < (ISTAKA_ROWS[0].y + ISTAKA_ROWS[1].y) / 2 ? 0 : 1;
            bool inside = first.Y > ISTAKA_ROWS[0].y - Stone.HEIGHT && first.Y < ISTAKA_ROWS[1].y + Stone.HEIGHT;
            var hand = CollectAnimatedHand(null);
            int slot = row * StonesPerRow + col;
            if (inside && col >= 0 && col + stones.Length <= StonesPerRow)
            {
                if (stones.Length == 1 && hand[slot] != null && hand[slot] != first)
                    hand[slot].Order = first.Order;
                if (stones.Length == 1 || Enumerable.Range(slot, stones.Length).All(i => hand[i] == null || stones.Contains(hand[i])))
                    for (int i = 0; i < stones.Length; i++)
                        stones[i].Order = slot + i;
            }
            foreach (var s in Stones)
                s.MoveToOrder();
        }

        /// <summary>
        /// The groups of stones standing side by side in each row.
        /// </summary>
        public List<List<Stone>> Segments()
        {
            var hand = CollectAnimatedHand(null);
            var segments = new List<List<Stone>>();
            for (int i = 0; i < hand.Length; i++)
            {
                if (hand[i] == null)
                    continue;
                if (i == 0 || i == StonesPerRow || hand[i - 1] == null)
                    segments.Add(new List<Stone>());
                segments[segments.Count - 1].Add(hand[i]);
            }
            return segments;
        }
    }
}
