using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Calrario;
using Calrario.Model;
using Calrario.Module;
using Calrario.Net;
using Velleza;
using Velleza.Plugin.Facebook;
using Xunit;
using static ServerStandIn;

/// <summary>
/// Records the controller hooks the game network calls.
/// </summary>
public class RecordingController : CalrarioController
{
    /// <summary>
    /// Hook names in the order they fired, some with a reason, flag or table id appended; tests
    /// compare the exact sequence or just its last entry.
    /// </summary>
    public List<string> Calls = new List<string>();

    public override void refreshPlayer(Dynamic player, string reason, Dynamic oldPlayer = null) { Calls.Add("refreshPlayer:" + reason); }
    public override void processEvent(string type, Dynamic args) { Calls.Add(type); }
    public override void refreshLobbyList() { Calls.Add("refreshLobbyList"); }
    public override void refreshTableList() { Calls.Add("refreshTableList"); }
    /// <summary>
    /// The id is read from GlobalModel when the hook fires, so the entry records which table was
    /// current at that moment, e.g. "refreshTable:1".
    /// </summary>
    public override void refreshTable() { Calls.Add("refreshTable:" + GlobalModel.tableModel.id); }
    public override void networkDisconnected(bool isKilled) { Calls.Add("networkDisconnected:" + isKilled); }
    public override void refreshBlockedList() { Calls.Add("refreshBlockedList"); }
}

/// <summary>
/// Login, game connection and their error paths against the server stand-in (stubs/Server), run
/// as a child process on free ports.
/// </summary>
public class CalrarioTests : IDisposable
{
    /// <summary>
    /// Stays null when Start gets a null login answer, which is why Dispose tests it before
    /// killing.
    /// </summary>
    Process _server;
    UISprite _root;
    readonly RecordingController _controller = new RecordingController();

    /// <summary>
    /// Points the API at a free port, with the server stand-in on it unless loginAnswer is null,
    /// and loads the test layout with a fresh controller.
    /// </summary>
    AuthModule2 Start(string loginAnswer = "")
    {
        // Awaits in the game's code go on on the game thread, not on xunit's context.
        SynchronizationContext.SetSynchronizationContext(null);
        TestHost.Start();
        Stage2D.Setup(new Point2D(1280, 720));
        int api = FreePort(), game = FreePort();
        Environment.SetEnvironmentVariable("GAME_API_URL", $"http://127.0.0.1:{api}/");
        // With a null answer nothing listens on the API port; the NoResponse case and the
        // server-less rate test rely on that.
        if (loginAnswer != null)
        {
            _server = StartServer(api, game, loginAnswer);
        }
        // Clears a privacy answer an earlier test may have stored.
        Storage.Delete("__privacyStatus__");
        CalrarioController.Setup(_controller, new TableModel());
        _root = XmlLoader.loadFromAsset<UISprite>(Path.Combine(AppContext.BaseDirectory, "Data", "calrario.xml"));
        Stage2D.I.AddChild(_root);
        // Nothing is accepted on this device yet, so AuthModule2.Init shows the privacy panel (the
        // animation's frame runs before the marker is hidden again).
        Until(() => Played("Auth:Privacy"));
        TestHost.Frames(1);
        // Hiding the marker resets it, so later waits on Auth:Privacy succeed only when the panel
        // is shown again.
        _root.GetChildByNameRecursive("Auth:Privacy").Visible = false;
        return _root.GetChildByNameRecursive<AuthModule2>("Auth");
    }

    /// <summary>
    /// Markers are named children made visible when their animation plays; this only reads
    /// visibility, so a marker left visible still reads true.
    /// </summary>
    bool Played(string animation)
    {
        return _root.GetChildByNameRecursive(animation).Visible;
    }

    /// <summary>
    /// Shared prelude for tests that need a live session: login succeeds once the lobby list
    /// refresh arrives.
    /// </summary>
    void LoginAndConnect(AuthModule2 auth)
    {
        auth.GuestLogin();
        Until(() => Played("Auth:Privacy"));
        auth.PrivacyStepAccept();
        Until(() => _controller.Calls.Contains("refreshLobbyList"));
    }

    /// <summary>
    /// Order matters: the server and network stop first, then the sleep and two frames give queued
    /// network work time to run on the game thread, and only then is the layout removed.
    /// </summary>
    public void Dispose()
    {
        if (_server != null && !_server.HasExited)
            _server.Kill();
        // Null-conditional because a test may end before any network was created.
        GameNetwork.I?.kill();
        Thread.Sleep(50);
        TestHost.Frames(2);
        _root?.RemoveSelf();
    }

    [Fact]
    public void GuestLoginRunsItsStepsConnectsAndReachesLobbyAndTable()
    {
        // The "newversion" answer makes login stop at the NewVersion panel until Proceed is
        // called.
        var auth = Start("newversion");
        auth.GuestLogin();
        Until(() => Played("Auth:Privacy"));
        auth.PrivacyStepAccept();
        Until(() => Played("Auth:NewVersion"));
        // No controller hook fires while the NewVersion panel waits.
        Assert.Empty(_controller.Calls);
        auth.Proceed();
        Until(() => _controller.Calls.Contains("refreshLobbyList"));
        Assert.Equal(new[] { "refreshPlayer:login", "LoginSuccess", "refreshLobbyList" }, _controller.Calls);
        Assert.Equal(3, GlobalModel.lobbyList.Count);
        // Status 1 is what an accepted privacy step leaves behind.
        Until(() => auth.PrivacyStatus == 1);

        GameNetwork.sendJoinLobby("1");
        Until(() => _controller.Calls.Contains("refreshTableList"));
        Assert.Equal(100, GlobalModel.lobbyParams.ToLong("minBet"));
        GameNetwork.sendCreateTable("1", new Dynamic { ["bet"] = 150, ["tpc"] = 3, ["fl"] = 1 });
        // Waits on the last entry because the new table's id is only known from the server's
        // answer.
        Until(() => _controller.Calls.Last().StartsWith("refreshTable:"));
        Assert.Equal(150, GlobalModel.tableModel.Bet);
        GameNetwork.sendSitdownByLocation("1/1", 0);
        Until(() => _controller.Calls.Contains("refreshTable:1"));
        Assert.Equal(1, GlobalModel.tableModel.getSeatNoByPlayerId(GlobalModel.myId));
    }

    [Fact]
    public void FacebookLoginIsKnownByItsFacebookToken()
    {
        var auth = Start();
        // The helper is initialized without an owner object; the resulting player id is the
        // provider name plus the token, joined by a colon.
        FbHelper.Initialize(null, false);
        auth.FacebookLogin();
        Until(() => Played("Auth:Privacy"));
        auth.PrivacyStepAccept();
        Until(() => _controller.Calls.Contains("refreshLobbyList"));
        Assert.Equal("Facebook:test-user-token", GlobalModel.ME.ToString("psid"));
    }

    [Theory]
    [InlineData("banned", LoginError.Banned, "Auth:Banned")]
    [InlineData("oldversion", LoginError.OldVersion, "Auth:OldVersion")]
    [InlineData(null, LoginError.NoResponse, "Auth:OnError")]
    public void LoginErrorsSetErrorAndPlayTheirAnimation(string loginAnswer, LoginError error, string animation)
    {
        // Each answer maps to one error code and one animation; a null answer means no server, so
        // no response at all.
        var auth = Start(loginAnswer);
        auth.GuestLogin();
        // Error stays null until login fails, so waiting on it marks the failure.
        Until(() => auth.Error.Value != null);
        Assert.Equal((int)error, auth.Error.Value);
        Until(() => Played(animation));
        // A failed login must call no controller hook.
        Assert.Empty(_controller.Calls);
    }

    [Fact]
    public void LostConnectionOpensTheErrorDialogThenRetriesThenFails()
    {
        LoginAndConnect(Start());
        var netError = _root.GetChildByNameRecursive<GameNetworkErrorModule>("NetError");
        // The connection drops without the game killing it, hence "networkDisconnected:False".
        _server.Kill();
        Until(() => Played("GameNetworkError:Open"));
        Assert.Equal("networkDisconnected:False", _controller.Calls.Last());

        // With the server gone each attempt fails; the first of two leaves a retry.
        netError.Reconnect();
        // After the first failed attempt the error is NetworkKilled and the disconnect is reported
        // as killed, but the Failed animation has not yet played.
        Until(() => (int)netError.Error.Value == (int)LoginError.NetworkKilled);
        Assert.Equal("networkDisconnected:True", _controller.Calls.Last());
        Assert.False(Played("GameNetworkError:Failed"));
        // The second attempt exhausts the retries: Failed plays and the error becomes NoResponse.
        netError.Reconnect();
        Until(() => Played("GameNetworkError:Failed"));
        Assert.Equal((int)LoginError.NoResponse, netError.Error.Value);
    }

    [Fact]
    public void BlockManagerFillsFromTheServerAndItsChangesRefreshTheController()
    {
        LoginAndConnect(Start());
        // Marks player 2 as blocked on the server; BlockManager learns it and the controller is
        // refreshed.
        SocialNetwork.ConnectingPlayers((int)RelationType.Blocked, 2);
        Until(() => BlockManager.IsBlocked(2));
        Assert.Equal("refreshBlockedList", _controller.Calls.Last());

        // Emptying the local list and fetching again shows the ids come back from the server, not
        // from a local copy.
        BlockManager.SetBlockedIds(new List<float>());
        BlockManager.FetchBlockedIds();
        Until(() => BlockManager.IsBlocked(2));

        SocialNetwork.ConnectingPlayers((int)RelationType.None, 2);
        Until(() => !BlockManager.IsBlocked(2));
        // Exactly two refreshes, one per relation change, so refilling through FetchBlockedIds
        // calls no hook.
        Assert.Equal(2, _controller.Calls.Count(c => c == "refreshBlockedList"));
    }

    [Fact]
    public void RateCountsASuccessPerLoginThroughRateMeUntilDeclined()
    {
        Start(null);
        Storage.Delete("__rateStatus__42");
        // No server: Ask2Rate's empty answer means not rated before.
        Rate.Singleton.Setup(1, 3, 7, 42, false);
        Until(() => Rate.Singleton.Check());
        // After RateUs with these arguments Check turns false while player 42's rate model keeps
        // zero successes and stays not completed.
        Rate.Singleton.RateUs(false, "app", false);
        Assert.False(Rate.Singleton.Check());
        Assert.Equal(0, RateMe.GetRateModel(42).Success);
        Assert.False(RateMe.GetRateModel(42).Completed);
    }

    [Fact]
    public void KeyVersionsComeFromTheDeviceWithTheDocumentedChecksum()
    {
        TestHost.Start();
        // Key caches its value in a private static field; clearing it by reflection forces Value
        // to be rebuilt for each Version.
        var cache = typeof(Key).GetField("_Value", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal("ab-C5", Key.CRC("ab"));
        // Version selects how Value is built; without clearing the cache the value from the
        // previous Version would come back.
        Key.Version = 0;
        cache.SetValue(null, null);
        Assert.Equal("2A722EBE6F82A6C704C91D7375B5434B", Key.Value);
        Key.Version = 1;
        cache.SetValue(null, null);
        Assert.Equal("0123456789abcdef-unknown-B7", Key.Value);
    }

    [Fact]
    public void AnalyticsEventsReachAppCenterAndFirebaseOneLineEach()
    {
        // Printed captures console output; each analytics call must write exactly one line.
        var output = TestHost.Printed(() =>
        {
            new Analytics().TrackButtonClick("Play");
            new Analytics().LogFirebaseEvent("PlayedEver");
        });
        // RemoveEmptyEntries drops the empty piece left after the trailing newline.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Equal("[AppCenter] event ButtonClickCount {Play: Count}", lines[0]);
        Assert.StartsWith("[Firebase] event PlayedEver", lines[1]);
    }
}
