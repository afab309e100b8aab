// Stands in for the game's servers, not a rebuild of them: the HTTP JSON API that Calrario.Net.Api
// and Auth call, and the game socket that Calrario.Net.GameNetwork talks to (TCP, one JSON object
// per line), both on 127.0.0.1, with players, lobbies, tables and seats kept in memory.
//   dotnet Server.dll --api 8080 --game 8081 [--login banned|oldversion|newversion]
// --login picks the answer every login gets: a banned player, a client older than the server
// accepts, or a newer version on offer; without it logins succeed.
using System;
using System.Threading;

static class Program
{
    public const string Host = "127.0.0.1";

    static void Main(string[] args)
    {
        int api = 8080, game = 8081;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--api") api = int.Parse(args[i + 1]);
            else if (args[i] == "--game") game = int.Parse(args[i + 1]);
            else if (args[i] == "--login") World.LoginAnswer = args[i + 1];
        }
        World.GamePort = game;
        HttpApi.Start(api);
        Session.Listen(game);
        Console.WriteLine($"[Server] api http://{Host}:{api}/ game {Host}:{game}");
        Thread.Sleep(Timeout.Infinite);
    }
}
