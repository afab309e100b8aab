// The server stand-in's game socket: one connection per logged-in player, one JSON object per line
// each way. The first line is {"t":"auth","token":...} with the token of the API's login answer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

class Session
{
    readonly TcpClient _client;
    readonly StreamWriter _out;
    Player _me;
    bool _invited;

    Session(TcpClient client)
    {
        _client = client;
        _out = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    public static void Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Parse(Program.Host), port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var session = new Session(listener.AcceptTcpClient());
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    void Run()
    {
        try
        {
            var reader = new StreamReader(_client.GetStream());
            for (string line; (line = reader.ReadLine()) != null;)
                lock (World.Gate)
                    Handle(JsonNode.Parse(line).AsObject());
        }
        catch (Exception) { }
        lock (World.Gate)
        {
            _client.Close();
            if (_me == null || _me.Session != this)
                return;
            _me.Session = null;
            World.Stand(_me, "disconnect");
            _me.Lobby = null;
        }
    }

    public void Send(JsonObject message)
    {
        try { _out.WriteLine(message.ToJsonString()); }
        catch (Exception) { }
    }

    /// <summary>
    /// A number the client sent (it may write a whole number with decimals); 0 when missing.
    /// </summary>
    static int Num(JsonNode n) { return n == null ? 0 : (int)n.GetValue<double>(); }

    void Error(int code, string message)
    {
        Send(new JsonObject { ["t"] = "error", ["code"] = code, ["message"] = message });
    }

    void Handle(JsonObject m)
    {
        var type = (string)m["t"];
        if (_me == null && type != "auth")
            return;
        switch (type)
        {
            case "auth": Auth((string)m["token"]); break;
            case "joinLobby": JoinLobby((string)m["lobby"]); break;
            case "createTable": CreateTable((string)m["lobby"], m["params"].AsObject()); break;
            case "sitdown": Sitdown((string)m["loc"], Num(m["seat"])); break;
            case "playNow": PlayNow(m["params"].AsObject()); break;
            case "relation": Relate(Num(m["op"]), Num(m["target"])); break;
            case "props": _me.Loc = (string)m["props"]?["loc"] ?? _me.Loc; break;
            default: _me.Table?.Move(_me, type, m); break;
        }
    }

    /// <summary>
    /// Takes the player over from an older connection, then sends what the client starts with.
    /// </summary>
    void Auth(string token)
    {
        _me = World.Players.FirstOrDefault(p => p.Token == token && token != null);
        if (_me == null)
        {
            _client.Close();
            return;
        }
        var old = _me.Session;
        _me.Session = this;
        old?._client.Close();
        Send(new JsonObject { ["t"] = "player", ["player"] = _me.Json(), ["reason"] = "login" });
        Send(new JsonObject { ["t"] = "friends", ["list"] = new JsonArray(_me.Relations.Select(r => (JsonNode)World.Find(r.Key).FriendJson(r.Value)).ToArray()) });
        Send(new JsonObject { ["t"] = "login", ["RFDS"] = 3, ["RSDS"] = 2 });
        Send(new JsonObject { ["t"] = "lobbies", ["list"] = new JsonArray(World.Lobbies.Select(l => (JsonNode)l.Json()).ToArray()) });
        Send(new JsonObject { ["t"] = "bonus", ["id"] = "daily", ["info"] = new JsonObject { ["money"] = 500, ["remaining"] = 0 } });
        Send(new JsonObject { ["t"] = "custom", ["type"] = "custom", ["message"] = new JsonObject { ["Title"] = "Welcome", ["Text"] = "Tables are open." } });
        LobbyEvents.LoggedIn(_me);
    }

    /// <summary>
    /// The lobby, if the player meets its money and XP needs; null after an error was sent.
    /// </summary>
    Lobby Admit(string id)
    {
        var lobby = World.Lobbies.FirstOrDefault(l => l.Id == id);
        if (lobby == null || _me.Money < (long)lobby.Params["minMoney"])
            Error(ErrorCode.NoMoney, "not enough money");
        else if (_me.Xp < (int)lobby.Params["minXP"])
            Error(ErrorCode.NoXP, "not enough experience");
        else
            return lobby;
        return null;
    }

    void JoinLobby(string id)
    {
        var lobby = Admit(id);
        if (lobby == null)
            return;
        World.Stand(_me, "leave");
        _me.Lobby = lobby;
        Send(new JsonObject { ["t"] = "lobby", ["lobby"] = lobby.Json(), ["tables"] = lobby.TablesMessage()["list"].DeepClone() });
        // A friend invites the player to a table once per connection.
        var table = lobby.Tables.FirstOrDefault(t => t.Seats.Contains(null));
        if (!_invited && table != null)
        {
            _invited = true;
            Send(new JsonObject { ["t"] = "invite", ["invite"] = new JsonObject { ["id"] = 1, ["name"] = World.Find(1).Name, ["loc"] = lobby.Id + "/" + table.Id, ["bet"] = table.Bet, ["tpc"] = table.Tpc, ["fl"] = table.Fl } });
        }
    }

    void CreateTable(string lobbyId, JsonObject p)
    {
        var lobby = Admit(lobbyId);
        if (lobby == null)
            return;
        var bet = Math.Clamp((long)p["bet"].GetValue<double>(), (long)lobby.Params["minBet"], (long)lobby.Params["maxBet"]);
        if (_me.Money < bet)
        {
            Error(ErrorCode.NoMoney, "not enough money");
            return;
        }
        var tpc = Math.Clamp(p["tpc"] == null ? 11 : Num(p["tpc"]), (int)lobby.Params["minTablePlayCount"], (int)lobby.Params["tablePlayCount"]);
        World.Sit(_me, World.NewTable(lobby, bet, tpc, Num(p["fl"])), 0);
    }

    void Sitdown(string loc, int seat)
    {
        var parts = loc.Split('/');
        var lobby = Admit(parts[0]);
        var table = lobby?.Tables.FirstOrDefault(t => t.Id.ToString() == parts[1]);
        if (lobby == null)
            return;
        if (table == null || !table.Seats.Contains(null))
            Error(ErrorCode.TableFull, "no free seat");
        else if (_me.Money < table.Bet)
            Error(ErrorCode.NoMoney, "not enough money");
        else
            World.Sit(_me, table, Math.Clamp(seat, 0, 3));
    }

    /// <summary>
    /// Sits the player at a table of their lobby that fits the filters (m multiplied, c coupled,
    /// a assisted: 0 any, 1 yes, 2 no) and their money, or at a new one at the lobby's lowest bet.
    /// </summary>
    void PlayNow(JsonObject f)
    {
        var lobby = _me.Lobby ?? World.Lobbies[0];
        bool Fits(int want, bool on) => want == 0 || (want == 1) == on;
        var table = lobby.Tables.FirstOrDefault(t => t.Seats.Contains(null) && t.Bet <= _me.Money
            && Fits(Num(f["c"]), (t.Fl & 1) != 0) && Fits(Num(f["a"]), (t.Fl & 2) != 0) && Fits(Num(f["m"]), (t.Fl & 4) != 0));
        long bet = (long)lobby.Params["minBet"];
        if (table == null && _me.Money < bet)
            Error(ErrorCode.NoMoney, "not enough money");
        else
            World.Sit(_me, table ?? World.NewTable(lobby, bet, (int)lobby.Params["tablePlayCount"], (Num(f["c"]) == 1 ? 1 : 0) | (Num(f["a"]) == 1 ? 2 : 0) | (Num(f["m"]) == 1 ? 4 : 0)), table == null ? 0 : Array.IndexOf(table.Seats, null));
    }

    /// <summary>
    /// Sets the player's relation to another (op is the new RelationType; Deny and None end it).
    /// Bots take a friend request at once.
    /// </summary>
    void Relate(int op, int target)
    {
        var other = World.Find(target);
        if (other == null)
            return;
        _me.Relations.TryGetValue(target, out int was);
        int now = op == Relation.Pending && other.Bot ? Relation.Friend : op == Relation.Deny ? Relation.None : op;
        if (now == Relation.None)
            _me.Relations.Remove(target);
        else
            _me.Relations[target] = now;
        Send(new JsonObject { ["t"] = "friend", ["friend"] = other.FriendJson(now), ["changed"] = new JsonObject { ["relation"] = now } });
        if ((was == Relation.Blocked) != (now == Relation.Blocked))
            Send(new JsonObject { ["t"] = "block", ["id"] = target, ["on"] = now == Relation.Blocked });
    }
}
