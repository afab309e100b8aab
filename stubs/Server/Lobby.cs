// The server stand-in's lobby events: what a player in the lobby gets without asking (a friend
// request, the daily bonus, a level up, a badge).
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

static class LobbyEvents
{
    static readonly HashSet<Player> _greeted = new HashSet<Player>();

    /// <summary>
    /// After the game socket first took the player: a bot asks to be friends (3 s), the daily
    /// bonus is paid (6 s), the player levels up with a gift (9 s) and earns a badge (12 s), each
    /// while that connection is still the player's and they are not at a table.
    /// </summary>
    public static void LoggedIn(Player p)
    {
        if (!_greeted.Add(p))
            return;
        var session = p.Session;
        Later(3000, p, session, () =>
        {
            var bot = World.Find(3);
            if (p.Relations.ContainsKey(bot.Id))
                return;
            p.Relations[bot.Id] = Relation.Pending;
            p.Send(new JsonObject { ["t"] = "friend", ["friend"] = bot.FriendJson(Relation.Pending), ["changed"] = new JsonObject { ["relation"] = Relation.Pending } });
        });
        Later(6000, p, session, () =>
        {
            p.Money += 500;
            p.Send(new JsonObject { ["t"] = "player", ["player"] = p.Json(), ["reason"] = "bonus:lobbyadbonus" });
        });
        Later(9000, p, session, () =>
        {
            p.Xp += 100;
            p.Money += 200;
            var player = p.Json();
            player["gift"] = 200;
            p.Send(new JsonObject { ["t"] = "player", ["player"] = player, ["reason"] = "levelup" });
        });
        Later(12000, p, session, () => p.Send(new JsonObject { ["t"] = "badge", ["badge"] = new JsonObject { ["name"] = "First steps" } }));
    }

    static void Later(int ms, Player p, Session session, Action action)
    {
        Task.Delay(ms).ContinueWith(_ =>
        {
            lock (World.Gate)
                if (p.Session == session && p.Table == null)
                    action();
        });
    }
}
