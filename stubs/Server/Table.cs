// The server stand-in's table play (the rest of Table is in World.cs), plain: it deals when a
// person sits at a table with no hand running, plays every seat no person holds as a bot (draw
// from the pile, discard what was drawn, at once), relays a person's moves to the table and ends
// the hand when a rack or the pile is empty. The client does the game's checks; this only keeps
// the tiles where the moves put them. Tiles: 0..51 = colour * 13 + number - 1, 52 = joker, each
// twice. SERVER_SEED (environment) makes the deals repeat, for tests.
// Every table-play message is {"t": kind, "table": the table record with "game": the hand as that
// seat sees it, its "act" = {k: kind, seat, stone, stones}}; kinds deal, turn, draw, take,
// takeback, discard, open, useful, finish. A person's moves: draw, take, takeback,
// discard{stone}, open{melds}, useful{meld, stone, stones}, finish{stone, melds}.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

partial class Table
{
    static readonly Random Rng = int.TryParse(Environment.GetEnvironmentVariable("SERVER_SEED"), out int seed) ? new Random(seed) : new Random();
    readonly List<int>[] _racks = new List<int>[4], _discards = new List<int>[4];
    readonly List<(int seat, List<int> stones)> _melds = new List<(int, List<int>)>();
    readonly bool[] _opened = new bool[4];
    readonly List<int[]> _scores = new List<int[]>();
    List<int> _pile;
    int _turn = -1, _indicator, _taken = -1, _hands;
    bool _drew;

    bool Person(int seat) { return Seats[seat] != null && !Seats[seat].Bot; }

    /// <summary>
    /// A person sat down: a new hand when none runs, else the hand as it stands.
    /// </summary>
    public void Start()
    {
        if (_turn < 0)
            Deal();
        else
            Send("turn", _turn);
    }

    void Deal()
    {
        if (_scores.Count >= Tpc)
            _scores.Clear();
        var tiles = Enumerable.Range(0, 106).Select(i => i % 53).OrderBy(_ => Rng.Next()).ToList();
        _indicator = tiles.First(t => t != 52);
        tiles.Remove(_indicator);
        int dealer = _hands++ % 4;
        for (int s = 0; s < 4; s++)
        {
            _racks[s] = tiles.GetRange(0, s == dealer ? 22 : 21);
            tiles.RemoveRange(0, _racks[s].Count);
            _discards[s] = new List<int>();
            _opened[s] = false;
        }
        _pile = tiles;
        _melds.Clear();
        _turn = dealer;
        _drew = true;
        _taken = -1;
        Send("deal", dealer);
        Chat("Good luck!");
        Play();
    }

    /// <summary>
    /// Bots take their turns until a person's turn; with nobody seated the hand stops.
    /// </summary>
    public void Play()
    {
        if (!Enumerable.Range(0, 4).Any(Person))
            _turn = -1;
        while (_turn >= 0 && !Person(_turn))
        {
            if (!_drew && !Draw(_turn))
                return;
            Discard(_turn, _racks[_turn].Last());
        }
    }

    bool Draw(int seat)
    {
        if (_pile.Count == 0)
        {
            Finish(-1);
            return false;
        }
        _racks[seat].Add(_pile[0]);
        _pile.RemoveAt(0);
        _drew = true;
        Send("draw", seat, _racks[seat].Last());
        return true;
    }

    void Discard(int seat, int stone)
    {
        _racks[seat].Remove(stone);
        _discards[seat].Add(stone);
        _drew = false;
        _taken = -1;
        Send("discard", seat, stone);
        if (_racks[seat].Count == 0)
        {
            Finish(seat);
            return;
        }
        _turn = (seat + 1) % 4;
        Send("turn", _turn);
    }

    /// <summary>
    /// Takes the stones from the seat's rack when it holds them all.
    /// </summary>
    bool FromRack(int seat, List<int> stones)
    {
        var rest = new List<int>(_racks[seat]);
        if (!stones.All(rest.Remove))
            return false;
        _racks[seat] = rest;
        return true;
    }

    static List<int> Ints(JsonNode n)
    {
        return n?.AsArray().Select(x => (int)x.GetValue<double>()).ToList() ?? new List<int>();
    }

    /// <summary>
    /// A person's move, on their turn.
    /// </summary>
    public void Move(Player p, string type, JsonObject m)
    {
        int seat = Array.IndexOf(Seats, p), stone = m["stone"] == null ? -1 : (int)m["stone"].GetValue<double>();
        if (seat != _turn || _turn < 0)
            return;
        var melds = m["melds"]?.AsArray().Select(Ints).ToList() ?? new List<List<int>>();
        var left = _discards[(seat + 3) % 4];
        switch (type)
        {
            case "draw":
                if (!_drew)
                    Draw(seat);
                break;
            case "take":
                if (_drew || left.Count == 0)
                    break;
                _taken = left.Last();
                left.RemoveAt(left.Count - 1);
                _racks[seat].Add(_taken);
                _drew = true;
                Send("take", seat, _taken);
                break;
            case "takeback":
                if (_taken < 0 || !FromRack(seat, new List<int> { _taken }))
                    break;
                left.Add(_taken);
                _drew = false;
                Send("takeback", seat, _taken);
                _taken = -1;
                break;
            case "discard":
                if (_drew && _racks[seat].Contains(stone))
                {
                    Discard(seat, stone);
                    Play();
                }
                break;
            case "open":
            case "finish":
                if (!_drew || !FromRack(seat, melds.SelectMany(x => x).Concat(type == "finish" ? new[] { stone } : new int[0]).ToList()))
                    break;
                _melds.AddRange(melds.Select(x => (seat, x)));
                _opened[seat] = true;
                if (type == "open")
                    Send("open", seat, -1, melds.SelectMany(x => x.Append(-1)));
                if (type == "finish")
                    _discards[seat].Add(stone);
                if (type == "finish" || _racks[seat].Count == 0)
                    Finish(seat);
                break;
            case "useful":
                int meld = (int)(m["meld"]?.GetValue<double>() ?? -1);
                if (meld < 0 || meld >= _melds.Count || !FromRack(seat, new List<int> { stone }))
                    break;
                _melds[meld] = (_melds[meld].seat, Ints(m["stones"]));
                Send("useful", seat, stone);
                if (_racks[seat].Count == 0)
                    Finish(seat);
                break;
        }
    }

    /// <summary>
    /// Ends the hand (winner -1: the pile ran out): scores are the face values left in each rack,
    /// -101 for the winner; people get money and XP; a new hand follows while anyone sits here.
    /// </summary>
    void Finish(int winner)
    {
        _scores.Add(Enumerable.Range(0, 4).Select(s => s == winner ? -101 : _racks[s].Sum(t => t == 52 ? 0 : t % 13 + 1)).ToArray());
        _turn = -1;
        Send("finish", winner);
        Chat("Well played!");
        for (int s = 0; s < 4; s++)
        {
            var p = Seats[s];
            if (!Person(s))
                continue;
            int level = 1 + p.Xp / 100, gain = s == winner ? 30 : 10;
            p.Xp += gain;
            p.Money = Math.Max(0, p.Money + (s == winner ? 3 * Bet : -Bet));
            // A new level brings a gift of money, which the client holds back until claimed.
            bool up = 1 + p.Xp / 100 > level;
            if (up)
                p.Money += 100 * level;
            var json = p.Json();
            json["gndxp"] = gain;
            json["gift"] = up ? 100 * level : 0;
            p.Send(new JsonObject { ["t"] = "player", ["player"] = json, ["reason"] = up ? "levelup" : "hand" });
        }
        var bot = Seats.FirstOrDefault(o => o != null && o.Bot);
        if (bot != null)
            Send(new JsonObject { ["t"] = "tablegift", ["gift"] = new JsonObject { ["id"] = 2, ["sender"] = new JsonObject { ["id"] = bot.Id, ["name"] = bot.Name } } });
        if (Enumerable.Range(0, 4).Any(Person))
            Deal();
    }

    /// <summary>
    /// A line in the table chat from the first seat a bot plays.
    /// </summary>
    void Chat(string text)
    {
        int seat = Enumerable.Range(0, 4).FirstOrDefault(s => !Person(s), -1);
        if (seat >= 0)
            Send(new JsonObject { ["t"] = "chat", ["chat"] = new JsonObject { ["Nick"] = Seats[seat]?.Name ?? "Bot", ["Message"] = text, ["PlayerIndex"] = seat, ["Seat"] = seat } });
    }

    static JsonArray Arr(IEnumerable<int> list) { return new JsonArray(list.Select(x => (JsonNode)x).ToArray()); }

    /// <summary>
    /// Sends the act to each person seated, with the hand as their seat sees it: their own rack,
    /// the others' tile counts, and a drawn stone only to its drawer.
    /// </summary>
    void Send(string kind, int seat, int stone = -1, IEnumerable<int> stones = null)
    {
        for (int v = 0; v < 4; v++)
        {
            if (!Person(v))
                continue;
            var table = Json();
            table["game"] = new JsonObject
            {
                ["turn"] = _turn, ["drew"] = _drew, ["pile"] = _pile.Count, ["indicator"] = _indicator, ["taken"] = _taken,
                ["hand"] = Arr(_racks[v]), ["counts"] = Arr(_racks.Select(r => r.Count)),
                ["discards"] = new JsonArray(_discards.Select(d => (JsonNode)Arr(d)).ToArray()),
                ["melds"] = new JsonArray(_melds.Select(x => (JsonNode)new JsonObject { ["seat"] = x.seat, ["stones"] = Arr(x.stones) }).ToArray()),
                ["opened"] = new JsonArray(_opened.Select(o => (JsonNode)o).ToArray()),
                ["scores"] = new JsonArray(_scores.Select(x => (JsonNode)Arr(x)).ToArray()),
                ["act"] = new JsonObject { ["k"] = kind, ["seat"] = seat, ["stone"] = kind == "draw" && seat != v ? -1 : stone, ["stones"] = Arr(stones ?? new int[0]) }
            };
            Seats[v].Send(new JsonObject { ["t"] = kind, ["table"] = table });
        }
    }
}
