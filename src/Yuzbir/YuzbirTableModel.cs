using System.Collections.Generic;
using System.Linq;
using Calrario.Model;
using Velleza;

namespace Yuzbir
{
    /// <summary>
    /// The table as the game reads it: the table record, and the hand in its "game" (turn, the
    /// player's rack, tile counts, discards, opened melds, scores and the last act).
    /// </summary>
    public class YuzbirTableModel : TableModel
    {
        public bool AmIWinner;
        /// <summary>
        /// One line per hand played: the hand's scores by seat; TotalScores sums them.
        /// </summary>
        public List<object> ScoreList = new List<object>();
        public object TotalScores;
        public bool isMyTurn;
        public bool DidIOpened;
        public bool DidIOpenedStonesThisTurn;
        public bool StoneInPlayground;
        public bool IsAssisted;

        public int Turn = -1, Pile, Indicator = -1, Taken = -1;
        public bool Drew;
        public List<int> Hand = new List<int>(), Counts = new List<int>(), ActStones = new List<int>();
        public List<List<int>> Discards = new List<List<int>>();
        /// <summary>
        /// The opened melds: seat and stones.
        /// </summary>
        public List<Dynamic> Melds = new List<Dynamic>();
        public Dynamic Act = new Dynamic();

        public int MySeat => getSeatNoByPlayerId(GlobalModel.myId);

        static List<int> Ints(object list)
        {
            return (list as List<object> ?? new List<object>()).Select(x => x.ToInt()).ToList();
        }

        /// <summary>
        /// A table record without a game (the one of sitting down) clears the hand.
        /// </summary>
        public override void Update(Dynamic table)
        {
            base.Update(table);
            TableFlags.Init(table.ToInt("fl"));
            IsAssisted = TableFlags.Assisted;
            var game = table.ToDynamic("game") ?? new Dynamic { ["turn"] = -1, ["indicator"] = -1, ["taken"] = -1 };
            Act = game.ToDynamic("act") ?? new Dynamic();
            string kind = Act.ToString("k");
            bool mine = Act.ToInt("seat") == MySeat;
            Turn = game.ToInt("turn");
            Drew = game.ToBool("drew");
            Pile = game.ToInt("pile");
            Indicator = game.ToInt("indicator");
            Taken = game.ToInt("taken");
            Hand = Ints(game["hand"]);
            Counts = Ints(game["counts"]);
            ActStones = Ints(Act["stones"]);
            Discards = (game["discards"] as List<object> ?? new List<object>()).Select(Ints).ToList();
            Melds = (game["melds"] as List<object> ?? new List<object>()).Cast<Dynamic>().ToList();
            isMyTurn = MySeat >= 0 && Turn == MySeat;
            DidIOpened = MySeat >= 0 && (game["opened"] as List<object>)?.ElementAtOrDefault(MySeat).ToBool() == true;
            DidIOpenedStonesThisTurn = isMyTurn && (DidIOpenedStonesThisTurn || mine && (kind == "open" || kind == "useful"));
            if (kind == "finish")
                AmIWinner = mine;

            var scores = (game["scores"] as List<object> ?? new List<object>()).Select(Ints).ToList();
            ScoreList = scores.Select((s, i) => (object)Line("Hand " + (i + 1), s)).ToList();
            TotalScores = Line("Total", Enumerable.Range(0, 4).Select(i => scores.Sum(s => s[i])));
        }

        static string Line(string title, IEnumerable<int> scores)
        {
            return title.PadRight(10) + string.Concat(scores.Select(s => s.ToString().PadLeft(8)));
        }

        /// <summary>
        /// The picture id of a tile code (0..51, 52 joker).
        /// </summary>
        public int GetStoneId(int no)
        {
            return no;
        }
    }
}
