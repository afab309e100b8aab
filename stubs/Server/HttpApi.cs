// The server stand-in's HTTP JSON API: POST http://127.0.0.1:<api>/<route> with a JSON object,
// answered with a JSON object. Every route but login and agreement (which names the device by
// its "key") needs the "token" of the login answer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

static class HttpApi
{
    public static void Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{Program.Host}:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }) { IsBackground = true }.Start();
    }

    static void Answer(HttpListenerContext context)
    {
        JsonObject answer = null;
        try
        {
            var body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()).AsObject();
            lock (World.Gate)
                answer = Route(context.Request.Url.AbsolutePath.Trim('/'), body);
        }
        catch (Exception) { }
        context.Response.StatusCode = answer == null ? 400 : 200;
        var bytes = Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? "{}");
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    static JsonObject Route(string route, JsonObject b)
    {
        if (route == "login")
            return Login(b);
        // The device that accepted the agreement, before login or after, logs in with it accepted.
        if (route == "agreement")
        {
            World.AcceptedKeys.Add((string)b["key"]);
            return new JsonObject { ["accepted"] = true };
        }
        var p = World.Players.FirstOrDefault(x => x.Token != null && x.Token == (string)b["token"]);
        if (p == null)
            return null;
        switch (route)
        {
            case "message":
                return new JsonObject { ["id"] = p.Id, ["unread"] = p.Unread };
            case "blocked":
                return new JsonObject { ["ids"] = new JsonArray(p.Relations.Where(r => r.Value == Relation.Blocked).Select(r => (JsonNode)r.Key).ToArray()) };
            case "ask2rate":
                return new JsonObject { ["ratedBefore"] = p.Rated };
            case "rate":
                // The first rating is rewarded.
                if (!p.Rated)
                    Credit(p, 1000, "rate");
                p.Rated = true;
                return new JsonObject();
            case "purchase":
                // A product "coins_N" gives N money.
                long.TryParse(((string)b["productId"]).Split('_').Last(), out long money);
                Credit(p, money, "purchase");
                return new JsonObject { ["transaction"] = DateTime.UtcNow.Ticks, ["product"] = new JsonObject { ["id"] = (string)b["productId"], ["money"] = money } };
            case "offers":
                return new JsonObject { ["list"] = new JsonArray(new JsonObject { ["id"] = 1, ["product"] = "coins_5000", ["money"] = 5000 }) };
            case "leaders":
                return new JsonObject { ["list"] = new JsonArray(World.Players.OrderByDescending(x => x.Money).Take(10).Select(x => (JsonNode)x.Json()).ToArray()) };
        }
        return null;
    }

    static void Credit(Player p, long money, string reason)
    {
        p.Money += money;
        p.Send(new JsonObject { ["t"] = "player", ["player"] = p.Json(), ["reason"] = reason });
    }

    /// <summary>
    /// Guest and Apple players are known by their device key, Facebook players by their token.
    /// </summary>
    static JsonObject Login(JsonObject b)
    {
        if (World.LoginAnswer == "banned")
            return new JsonObject { ["errorCode"] = ErrorCode.Banned, ["banDuration"] = 86400 };
        if (World.LoginAnswer == "oldversion")
            return new JsonObject { ["errorCode"] = ErrorCode.OldVersion };
        var type = (string)b["type"];
        var p = World.Login(type + ":" + (string)(type == "Facebook" ? b["token"] : b["key"]), out bool isNew);
        int version = (int)b["version"] + (World.LoginAnswer == "newversion" ? 1 : 0);
        return new JsonObject
        {
            ["errorCode"] = ErrorCode.Success, ["privacy"] = World.AcceptedKeys.Contains((string)b["key"]) ? 1 : 0, ["availableVersion"] = version, ["isNew"] = isNew, ["token"] = p.Token,
            ["game"] = new JsonObject { ["host"] = Program.Host, ["port"] = World.GamePort, ["token"] = p.Token }
        };
    }
}
