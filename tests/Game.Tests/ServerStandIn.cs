using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// For the tests that talk to the server stand-in: free ports, the server as a child process
/// (stubs/Server's Server.dll, copied beside the tests) and frames run until a condition holds.
/// </summary>
public static class ServerStandIn
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts the server on the two ports (with --login loginAnswer and SERVER_SEED seed when
    /// given) and returns once its game socket takes connections.
    /// </summary>
    public static Process StartServer(int api, int game, string loginAnswer = null, int seed = 0)
    {
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Server.dll"), "--api", api.ToString(), "--game", game.ToString() } };
        if (!string.IsNullOrEmpty(loginAnswer))
        {
            start.ArgumentList.Add("--login");
            start.ArgumentList.Add(loginAnswer);
        }
        if (seed != 0)
            start.Environment["SERVER_SEED"] = seed.ToString();
        var server = Process.Start(start);
        Until(() => { try { new TcpClient("127.0.0.1", game).Close(); return true; } catch (SocketException) { return false; } });
        return server;
    }

    /// <summary>
    /// Runs frames until the condition holds (5 s at most).
    /// </summary>
    public static void Until(Func<bool> condition)
    {
        for (var clock = Stopwatch.StartNew(); !condition() && clock.ElapsedMilliseconds < 5000; Thread.Sleep(5))
            TestHost.Frames(1);
        Assert.True(condition());
    }
}
