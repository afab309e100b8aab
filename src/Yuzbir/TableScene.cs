using System;
using System.Collections.Generic;
using System.Linq;
using Calrario;
using Calrario.Model;
using Calrario.Net;
using Velleza;
using Yuzbir.Table;
using Yuzbir.Ui;

namespace Yuzbir
{
    /// <summary>
    /// The table: four seats (Seat0 the player's at the bottom, then the others in turn order), the
    /// rack, the centre pile and the indicator, the discard spot right of each seat (Discard0..3),
    /// the playground of opened melds, chat and game log, the scores of the hands and the turn
    /// timer. It shows YuzbirTableModel and sends the player's moves; YuzbirController's relays
    /// play the server's acts on it.
    /// </summary>
    public class TableScene : Scene2D, IBindingContext
    {
        public static PlayType lastPlayType, playType;
        /// <summary>
        /// Hands dealt since sitting down, and the player's turns in the current hand; G.LeaveTable
        /// reads them for the outcome it tracks.
        /// </summary>
        public static int gameCount, roundCount;
        public static MatchMakingSuccess successType;

        public const int TurnSeconds = 30;

        public Playground Playground;
        public StoneLayer Rack;
        public TableScores Scores;
        public Stone Pile, Indicator, Discard0, Discard1, Discard2, Discard3;
        public Sprite2D Chat;
        public Label Timer0, Timer1;
        public Binding PileCount = new Binding(0);
        public Binding TableChat = new Binding(null, XmlConstants.TagTableChat);

        private TimerClockDigit _clock;
        private int _turn = -1, _turnStart;

        public YuzbirTableModel TableModel => GlobalModel.tableModel as YuzbirTableModel;
        private YuzbirController Controller => (YuzbirController)CalrarioController.instance;

        public override void Init()
        {
            base.Init();
            _clock = new TimerClockDigit { label0 = Timer0, label1 = Timer1 };
            TableChat.OnChange = (s, v, o) =>
            {
                AddChat(v as Dynamic);
                return null;
            };
            Refresh(true);
        }

        /// <summary>
        /// Seats are shown from the player's one: visual 0 is the player, 1 the next in turn.
        /// </summary>
        private int Visual(int seat) => (seat - Math.Max(0, TableModel.MySeat) + 4) % 4;
        private Sprite2D SeatSprite(int seat) => GetChildByNameRecursive("Seat" + Visual(seat));
        private Stone DiscardSpot(int seat) => new[] { Discard0, Discard1, Discard2, Discard3 }[Visual(seat)];

        /// <summary>
        /// The seats; all: the whole table anew from the model, rack included.
        /// </summary>
        public void Refresh(bool all)
        {
            if (all)
            {
                foreach (var stone in Rack.Stones.ToList())
                    stone.RemoveSelf();
                Board(null);
            }
            RefreshSeats();
        }

        public void RefreshSeats()
        {
            var m = TableModel;
            for (int seat = 0; seat < m.seats.Count; seat++)
            {
                var data = m.seats[seat];
                var sprite = SeatSprite(seat);
                bool empty = m.isSeatEmpty(seat);
                sprite.GetChildByNameRecursive<Label>("Name").Text = empty ? "Bot" : data.ToString("name");
                sprite.GetChildByNameRecursive<Label>("Money").Text = empty ? "" : (seat == m.MySeat ? GlobalModel.myMoney : data.ToLong("money")).ToString();
                sprite.GetChildByNameRecursive<Label>("Count").Text = seat < m.Counts.Count ? m.Counts[seat] + " tiles" : "";
                sprite.GetChildByNameRecursive("Turn").Visible = seat == m.Turn;
                sprite.GetChild<Avatar>().Id = data.ToLong("id");
            }
            if (m.Turn != _turn)
            {
                _turn = m.Turn;
                _turnStart = Platform.GameTime;
            }
        }

        /// <summary>
        /// Shows the pile, indicator, discards, playground and seats as the model has them, and
        /// makes the rack hold the model's hand: stones it no longer holds go, new ones fly in
        /// from `from` into the last free slots.
        /// </summary>
        private void Board(Sprite2D from)
        {
            var m = TableModel;
            PileCount.Value = m.Pile;
            Pile.Visible = m.Turn >= 0;
            Indicator.Visible = m.Indicator >= 0;
            Indicator.No = m.Indicator;
            for (int seat = 0; seat < 4; seat++)
            {
                var discards = m.Discards.ElementAtOrDefault(seat);
                var spot = DiscardSpot(seat);
                spot.Visible = discards?.Count > 0;
                if (spot.Visible)
                    spot.No = discards.Last();
            }
            Playground.Show(m.Melds);
            var missing = new List<int>(m.Hand);
            foreach (var stone in Rack.Stones.ToList())
                if (!missing.Remove(stone.No))
                    stone.RemoveSelf();
            var hand = Rack.CollectAnimatedHand(null);
            var p = from?.ToCoordinateSystem(Rack, from.GetNaturalWidth() / 2, from.GetNaturalHeight() / 2);
            foreach (var no in missing)
            {
                int slot = from == null ? Array.IndexOf(hand, null) : Array.LastIndexOf(hand, null);
                hand[slot] = Rack.Add(no, slot, p);
            }
            SetStoneUsefulColor();
            RefreshSeats();
        }

        /// <summary>
        /// A stone of that number flying over the table from one sprite to another.
        /// </summary>
        private void Fly(Sprite2D from, Sprite2D to, int no)
        {
            var a = from.ToCoordinateSystem(this, from.GetNaturalWidth() / 2, from.GetNaturalHeight() / 2);
            var b = to.ToCoordinateSystem(this, to.GetNaturalWidth() / 2, to.GetNaturalHeight() / 2);
            var stone = new Stone { Source = Stone.SRC_THROW, X = a.x, Y = a.y, RemoveWhenArrive = true, Interactive = false };
            stone.No = no < 0 ? 53 : no;
            AddChild(stone);
            stone.MoveTo(b.x, b.y, 0, 400);
        }

        public override void UpdateBehaviours(float time, bool isParentVisible = true)
        {
            base.UpdateBehaviours(time, isParentVisible);
            if (_clock == null)
                return;
            Timer0.Parent.Visible = _turn >= 0;
            _clock.SetValue(Math.Max(0, TurnSeconds - (Platform.GameTime - _turnStart) / 1000));
        }

        #region moves

        private bool CanMove(bool drawn)
        {
            var m = TableModel;
            if (m.isMyTurn && m.Drew == drawn)
                return true;
            GameLog(!m.isMyTurn ? "It is not your turn." : drawn ? "Draw a tile first." : "You have drawn already.");
            return false;
        }

        /// <summary>
        /// Draws from the centre pile.
        /// </summary>
        public void PickStone()
        {
            if (CanMove(false))
                GameNetwork.sendDraw();
        }

        /// <summary>
        /// Takes the discard of the player before, or gives back the one taken this turn while
        /// nothing is opened with it.
        /// </summary>
        public void TakeStone()
        {
            var m = TableModel;
            if (m.isMyTurn && m.Taken >= 0 && !m.DidIOpenedStonesThisTurn)
                GameNetwork.sendTakeBack();
            else if (CanMove(false))
                GameNetwork.sendTake();
        }

        /// <summary>
        /// A rack stone dropped on the player's discard spot is discarded once a tile is drawn.
        /// </summary>
        public bool Throw(Stone stone)
        {
            if (!Rack.Over(Discard0, stone, .5f) || !CanMove(true))
                return false;
            GameNetwork.sendDiscard(stone.No);
            Discard0.No = stone.No;
            Discard0.Visible = true;
            stone.RemoveSelf();
            return true;
        }

        public void Sort()
        {
            Arrange(new Sorter2().sort(Rack.Stones.Select(s => s.No).ToList()).OrderedHand);
        }

        public void SortTwins()
        {
            Arrange(new Sorter2().sortTwins(Rack.Stones.Select(s => s.No).ToList()).OrderedHand);
        }

        /// <summary>
        /// Moves the stones to the slots of a sorted rack (tile codes by slot, -1 empty).
        /// </summary>
        private void Arrange(List<int> slots)
        {
            if (slots == null)
            {
                GameLog("The tiles do not fit the rack in that order.");
                return;
            }
            var stones = Rack.Stones.ToList();
            for (int i = 0; i < slots.Count; i++)
            {
                var stone = stones.FirstOrDefault(s => s.No == slots[i]);
                if (stone == null)
                    continue;
                stone.Order = i;
                stones.Remove(stone);
            }
            foreach (var stone in Rack.Stones)
                stone.MoveToOrder();
        }

        /// <summary>
        /// Opens the melds standing side by side in the rack.
        /// </summary>
        public void Open()
        {
            TryOpen(Rack.Segments());
        }

        /// <summary>
        /// The client's rules for opening, of groups of stones: the runs and sets (YuzbirCheck)
        /// among them or, when there are none, the pairs; the first opening worth 101 points or
        /// five pairs; a tile kept to discard.
        /// </summary>
        private bool TryOpen(List<List<Stone>> groups)
        {
            if (!CanMove(true))
                return false;
            int[] Codes(List<Stone> x) => x.Select(s => s.No).ToArray();
            bool Meld(List<Stone> x) => x.Count >= 3 && (YuzbirCheck.RunCheck(Codes(x)) || YuzbirCheck.SetCheck(Codes(x)));
            var chosen = groups.Where(Meld).ToList();
            bool pairs = chosen.Count == 0;
            if (pairs)
                chosen = groups.Where(x => x.Count == 2 && YuzbirCheck.DoubleCheck(Codes(x))).ToList();
            var bad = groups.FirstOrDefault(x => x.Count >= 3 && !Meld(x));
            int points = chosen.Sum(x => YuzbirCheck.CalculateValuesOf(Codes(x)));
            string refusal = chosen.Count == 0 ? (bad != null ? "Not a meld: " + string.Join(" ", Codes(bad).Select(Name)) + "." : "Put the tiles of each meld side by side in the rack.")
                : TableModel.DidIOpened ? null
                : pairs ? (chosen.Count < 5 ? "Five pairs are needed to open." : null)
                : points < 101 ? "Melds worth " + points + " points; 101 are needed to open." : null;
            if (refusal == null && chosen.Sum(x => x.Count) >= Rack.Stones.Count())
                refusal = "Keep a tile to discard.";
            if (refusal != null)
            {
                GameLog(refusal);
                return false;
            }
            GameNetwork.sendOpen(chosen.Select(x => Codes(x).ToList()).ToList());
            // The opened stones leave the rack now, the very ones the player laid out.
            foreach (var stone in chosen.SelectMany(x => x))
                stone.RemoveSelf();
            return true;
        }

        private static string Name(int no)
        {
            return no == 52 ? "J" : "YBKR"[no / 13] + (no % 13 + 1).ToString();
        }

        /// <summary>
        /// Finishes when the rack, less one stone to discard, forms melds (OkeyCheck2, or pairs).
        /// </summary>
        public void Finish()
        {
            if (!CanMove(true))
                return;
            var board = Rack.Board();
            for (int i = 0; i < board.Length; i++)
            {
                var rest = (int[])board.Clone();
                rest[i] = -1;
                if (board[i] >= 0 && (OkeyCheck2.CanFinishGame(rest) || OkeyCheck2.CheckDoubles(rest)))
                {
                    var stone = Rack.Stones.First(s => s.Order == i);
                    stone.RemoveSelf();
                    GameNetwork.sendFinish(board[i], Rack.Segments().Select(x => x.Select(s => s.No).ToList()).ToList());
                    return;
                }
            }
            GameLog("Your tiles do not all form melds yet.");
        }

        public void CloseScores()
        {
            Scores.Visible = false;
        }

        #endregion

        #region acts (YuzbirController's relays)

        public void PickFromBoard(int stoneNo)
        {
            Board(Pile);
        }

        public void PickFromBoardAndThrow(int seat)
        {
            Fly(Pile, SeatSprite(seat), 53);
            Board(null);
        }

        public void PickFromPlayer(int seat)
        {
            Board(DiscardSpot(seat));
        }

        public void PickFromPlayerAndThrow(int seat)
        {
            Fly(DiscardSpot((seat + 3) % 4), SeatSprite(seat), TableModel.Act.ToInt("stone"));
            Board(null);
        }

        /// <summary>
        /// The next player took the player's discard.
        /// </summary>
        public void CollectThrowedStone()
        {
            PickFromPlayerAndThrow((TableModel.MySeat + 1) % 4);
        }

        public void ThrowStone(int seat)
        {
            if (seat != TableModel.MySeat)
                Fly(SeatSprite(seat), DiscardSpot(seat), TableModel.Act.ToInt("stone"));
            Board(null);
        }

        /// <summary>
        /// The player gave the taken discard back to the player before (from).
        /// </summary>
        public void GiveBackToPlayer(int from)
        {
            Fly(Rack, DiscardSpot(from), TableModel.Act.ToInt("stone"));
            Board(null);
        }

        /// <summary>
        /// Another player gave back the discard they took.
        /// </summary>
        public void CollectBackFromPlayer(int seat)
        {
            Fly(SeatSprite(seat), DiscardSpot((seat + 3) % 4), TableModel.Act.ToInt("stone"));
            Board(null);
        }

        /// <summary>
        /// Marks the rack stones that fit an opened meld, once the player has opened.
        /// </summary>
        public void SetStoneUsefulColor()
        {
            foreach (var stone in Rack.Stones)
                stone.Useful = TableModel.DidIOpened && Enumerable.Range(0, TableModel.Melds.Count).Any(i => Playground.With(i, stone.No) != null);
        }

        /// <summary>
        /// A run dragged onto the playground (the rack's DraggingStones) opens as one meld, by the
        /// rules of TryOpen.
        /// </summary>
        public List<int> OpenPersToPlayground(List<int> per, bool isMale, int perId, bool findFromDragging)
        {
            return TryOpen(new List<List<Stone>> { Rack.DraggingStones.ToList() }) ? per : null;
        }

        /// <summary>
        /// A stone dropped on an opened meld joins it where it fits; returns the row, or -1.
        /// </summary>
        public int OpenUsefulStones(Stone stone, bool overrideRow)
        {
            int row = Playground.LastHighlightedRow, meld = Playground.MeldAt(row);
            var stones = Playground.With(meld, stone.No);
            if (stone.No == 52)
                Controller.UseOkeyManually();
            else if (stones == null)
                Controller.CantUseThisRow();
            else if (CanMove(true))
            {
                GameNetwork.sendUseful(stone.No, meld, stones);
                stone.RemoveSelf();
                return row;
            }
            return -1;
        }

        /// <summary>
        /// The player's opening went through: the opened stones leave the rack for the playground.
        /// </summary>
        public void GatherOpenedPlaygroundPers()
        {
            Board(null);
        }

        public void CheckIfIsThereAnyStoneLeftInIstaka()
        {
            if (!Rack.Stones.Any())
                GameLog("No tiles are left in your rack.");
        }

        /// <summary>
        /// Another player opened these stones.
        /// </summary>
        public void OpenStonesToPlayGround(List<int> openedStones, int seat)
        {
            Fly(SeatSprite(seat), Playground, openedStones.FirstOrDefault());
            Board(null);
        }

        /// <summary>
        /// The rack stones go back to their slots.
        /// </summary>
        public void CollectBackStones()
        {
            foreach (var stone in Rack.Stones)
                stone.MoveToOrder();
        }

        /// <summary>
        /// A new hand: the table is laid anew from the model.
        /// </summary>
        public void ResetAfterFinish()
        {
            gameCount++;
            roundCount = 0;
            Refresh(true);
        }

        /// <summary>
        /// After a drop on the playground: no row stays highlighted.
        /// </summary>
        public void SetCollectBackToPlayground()
        {
            Playground.RemoveHighlightedRow();
            Playground.HighlightUseful(Rack.DraggingStoneNo, false);
            Playground.LastHighlightedRow = Rack.LastHighlightedRow = Rack.DraggingStoneNo = -1;
        }

        /// <summary>
        /// The hand is over: the scores of the hands so far, seats by name.
        /// </summary>
        public void ShowScores()
        {
            Board(null);
            Scores.Setup();
            Scores.GetChildByNameRecursive<Label>("Names").Text = "".PadRight(10) + string.Concat(Enumerable.Range(0, 4).Select(i =>
                (TableModel.isSeatEmpty(i) ? "Bot" : TableModel.seats[i].ToString("name")).PadLeft(8)));
            Scores.Visible = true;
        }

        #endregion

        #region chat and gifts

        /// <summary>
        /// A game log line: the message, a format whose {0} is the name.
        /// </summary>
        public void GameLog(string message, string name = null)
        {
            AddChat(new Dynamic { ["Nick"] = "", ["Message"] = string.Format(message, name), ["IsGameLog"] = true, ["PlayerIndex"] = 0 });
        }

        /// <summary>
        /// A row of the table chat (Nick, Message, IsGameLog, PlayerIndex), the last four shown; a
        /// player's line also shows in the bubble at their seat (Seat) for a while.
        /// </summary>
        private void AddChat(Dynamic row)
        {
            if (row == null || IsDisposed)
                return;
            Chat.AddChild(new TableChatRow { Row = row, FaceNick = "DejaVu", FaceMessage = "DejaVu", FontSize = "16", NickColors = "#FFD54F,#4FC3F7,#E0E0E0,#EF9A9A", Pivot = "0" });
            int count = 0;
            for (var c = Chat.FirstChild; c != null; c = c.Next)
                count++;
            for (; count > 4; count--)
                Chat.FirstChild.RemoveSelf();
            int y = 0;
            for (var c = Chat.FirstChild; c != null; c = c.Next, y += 22)
                c.Y = y;
            if (row.ToBool("IsGameLog") || row["Seat"] == null)
                return;
            var bubble = SeatSprite(row.ToInt("Seat")).GetChild<ChatBubble>();
            bubble.Refresh(row.ToString("Message"), row.ToLong("PlayerIndex"));
            bubble.GetChild<Label>().Text = string.Join("\n", (List<string>)bubble.ChatMessages.Value);
            bubble.Visible = true;
            Timer.delay(() =>
            {
                bubble.Dismiss = true;
                bubble.Visible = false;
            }, 5000);
        }

        /// <summary>
        /// The gift in the receiver's seat record arrives at their seat from the sender's.
        /// </summary>
        public void ReceiveGift(int receiverSeat, int senderSeat)
        {
            var box = SeatSprite(receiverSeat).GetChildByNameRecursive("GiftBox");
            var gift = (TableModel.seats[receiverSeat] as Dynamic).ToDynamic("gift");
            box.GetChild<Gift>().Id = gift.ToLong("id");
            box.GetChild<Label>().Text = "Gift from " + gift.ToDynamic("sender").ToString("name");
            box.Visible = true;
            var from = SeatSprite(senderSeat).ToCoordinateSystem(box.Parent, 0, 0);
            new Animation().AnimPosition().Key2(0, from.x - box.X, from.y - box.Y).Key2(800, 0, 0, Ease.backOut).End().Play(box);
        }

        public void ReceiveGiftToAll(int senderSeat)
        {
            for (int seat = 0; seat < TableModel.seats.Count; seat++)
                if (!TableModel.isSeatEmpty(seat))
                    ReceiveGift(seat, senderSeat);
        }

        #endregion
    }
}
