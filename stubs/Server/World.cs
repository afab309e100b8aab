// The server stand-in's memory: players (people and bots), lobbies, tables and their four seats.
// Everything is reached under World.Gate, one request or socket message at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

static class Relation
{
    // The client's Calrario.Model.RelationType values.
    public const int None = 0, Pending = 1, Friend = 2, Deny = 3, Blocked = 4;
}

static class ErrorCode
{
    // The client's Calrario.Model.LoginError values the API answers with.
    public const int Success = 0, Banned = 2, OldVersion = 3;
    // Error types of the game socket's "error" message.
    public const int NoMoney = 1, TableFull = 3, NoXP = 9;
}

class Player
{
    public int Id;
    public string Key, Name, Token, Loc;
    public long Money = 10000;
    public int Xp, Unread = 1;
    public bool Bot, Rated;
    public Dictionary<int, int> Relations = new Dictionary<int, int>();
    public Session Session;
    public Lobby Lobby;
    public Table Table;

    public JsonObject Json()
    {
        return new JsonObject { ["id"] = Id, ["name"] = Name, ["money"] = Money, ["xp"] = Xp, ["level"] = 1 + Xp / 100, ["levelPercent"] = Xp % 100, ["country"] = "US", ["psid"] = Key };
    }

    public JsonObject FriendJson(int relation)
    {
        return new JsonObject { ["id"] = Id, ["name"] = Name, ["relation"] = relation, ["online"] = Bot || Session != null, ["loc"] = Loc, ["unread"] = 0 };
    }

    public void Send(JsonObject message) { Session?.Send(message); }
}

class Lobby
{
    public string Id, Name;
    public JsonObject Params;
    public List<Table> Tables = new List<Table>();

    public JsonObject Json()
    {
        return new JsonObject { ["id"] = Id, ["name"] = Name, ["params"] = Params.DeepClone() };
    }

    public JsonObject TablesMessage()
    {
        return new JsonObject { ["t"] = "tables", ["list"] = new JsonArray(Tables.Select(t => (JsonNode)t.Json()).ToArray()) };
    }
}

partial class Table
{
    public int Id;
    public Lobby Lobby;
    public long Bet;
    public int Tpc, Fl;
    public Player[] Seats = new Player[4];

    public JsonObject Json()
    {
        var seats = new JsonArray(Seats.Select(p => (JsonNode)(p?.Json() ?? new JsonObject { ["id"] = -1 })).ToArray());
        return new JsonObject { ["id"] = Id, ["lobby"] = Lobby.Id, ["bet"] = Bet, ["tpc"] = Tpc, ["fl"] = Fl, ["count"] = Seats.Count(p => p != null), ["seats"] = seats };
    }

    /// <summary>
    /// Sends to the people seated here.
    /// </summary>
    public void Send(JsonObject message)
    {
        foreach (var p in Seats)
            p?.Send((JsonObject)message.DeepClone());
    }
}

static class World
{
    public static readonly object Gate = new object();
    public static int GamePort;
    public static string LoginAnswer = "";
    public static readonly List<Player> Players = new List<Player>();
    public static readonly List<Lobby> Lobbies = new List<Lobby>();
    /// <summary>
    /// The device keys that accepted the privacy agreement.
    /// </summary>
    public static readonly HashSet<string> AcceptedKeys = new HashSet<string>();
    static int _tableId;

    static World()
    {
        foreach (var name in new[] { "Ayse", "Mehmet", "Zeynep", "Can" })
            NewPlayer("bot:" + name, name).Bot = true;
        AddLobby("1", "Beginners", 100, 1000, "[[100,300],[300,1000]]", 0, 0);
        AddLobby("2", "Pros", 1000, 10000, "[[1000,3000],[3000,10000]]", 5000, 0);
        // "Masters" admits by money, so that its experience need is what refuses a new player.
        AddLobby("3", "Masters", 10000, 100000, "[[10000,30000],[30000,100000]]", 5000, 500);
        // A few tables with bots seated, so the lists are not empty.
        foreach (var lobby in Lobbies)
        {
            NewTable(lobby, (long)lobby.Params["minBet"], 11, 0).Seats[0] = Players[0];
            var t = NewTable(lobby, 2 * (long)lobby.Params["minBet"], 5, 5);
            t.Seats[0] = Players[1];
            t.Seats[2] = Players[2];
        }
        // A table in "Pros" whose bet is above anyone's money.
        NewTable(Lobbies[1], 50000, 11, 1).Seats[0] = Players[3];
    }

    static void AddLobby(string id, string name, long minBet, long maxBet, string betFilter, long minMoney, int minXP)
    {
        Lobbies.Add(new Lobby
        {
            Id = id,
            Name = name,
            Params = new JsonObject { ["minBet"] = minBet, ["maxBet"] = maxBet, ["betFilter"] = betFilter, ["tablePlayCount"] = 11, ["minTablePlayCount"] = 1, ["minMoney"] = minMoney, ["minXP"] = minXP }
        });
    }

    public static Player NewPlayer(string key, string name)
    {
        var p = new Player { Id = Players.Count + 1, Key = key, Name = name };
        Players.Add(p);
        return p;
    }

    /// <summary>
    /// The player of this key, made on first login with a friend and a friend request from bots.
    /// </summary>
    public static Player Login(string key, out bool isNew)
    {
        var p = Players.FirstOrDefault(x => x.Key == key);
        isNew = p == null;
        if (isNew)
        {
            p = NewPlayer(key, "Guest" + (Players.Count + 1));
            p.Relations[1] = Relation.Friend;
            p.Relations[4] = Relation.Pending;
        }
        p.Token = Guid.NewGuid().ToString("N");
        return p;
    }

    public static Table NewTable(Lobby lobby, long bet, int tpc, int fl)
    {
        var t = new Table { Id = ++_tableId, Lobby = lobby, Bet = bet, Tpc = tpc, Fl = fl };
        lobby.Tables.Add(t);
        return t;
    }

    public static Player Find(int id) { return Players.FirstOrDefault(p => p.Id == id); }

    /// <summary>
    /// Tells the people in the lobby list (not at a table) of the lobby's tables.
    /// </summary>
    public static void SendTables(Lobby lobby)
    {
        foreach (var p in Players.Where(p => p.Lobby == lobby && p.Table == null))
            p.Send(lobby.TablesMessage());
    }

    public static void Sit(Player p, Table t, int seat)
    {
        Stand(p, "leave");
        if (t.Seats[seat] != null)
            seat = Array.IndexOf(t.Seats, null);
        t.Seats[seat] = p;
        p.Table = t;
        p.Lobby = t.Lobby;
        p.Send(new JsonObject { ["t"] = "table", ["table"] = t.Json() });
        foreach (var other in t.Seats.Where(o => o != null && o != p))
            other.Send(new JsonObject { ["t"] = "sitdown", ["seat"] = seat, ["player"] = p.Id, ["data"] = p.Json() });
        SendTables(t.Lobby);
        // A bot at the table greets the newcomer with a gift.
        var bot = t.Seats.FirstOrDefault(o => o != null && o.Bot);
        if (bot != null)
            p.Send(new JsonObject { ["t"] = "gift", ["gift"] = new JsonObject { ["id"] = 1, ["receiver"] = p.Id, ["sender"] = new JsonObject { ["id"] = bot.Id, ["name"] = bot.Name } } });
        t.Start();
    }

    /// <summary>
    /// Takes the player off their table; a table nobody sits at any more goes away.
    /// </summary>
    public static void Stand(Player p, string reason)
    {
        var t = p.Table;
        if (t == null)
            return;
        int seat = Array.IndexOf(t.Seats, p);
        t.Send(new JsonObject { ["t"] = "standup", ["seat"] = seat, ["player"] = p.Id, ["reason"] = reason, ["data"] = p.Json() });
        t.Seats[seat] = null;
        t.Play();
        p.Table = null;
        if (t.Seats.All(o => o == null))
            t.Lobby.Tables.Remove(t);
        SendTables(t.Lobby);
    }
}
