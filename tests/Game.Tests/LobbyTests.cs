using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Calrario;
using Calrario.Model;
using Calrario.Module;
using Calrario.Net;
using Velleza;
using Xunit;
using static ServerStandIn;
using Yuzbir;
using Yuzbir.Dialogs;
using Yuzbir.Ui;

/// <summary>
/// The game from its start through login, the lobby and its dialogs, against the server stand-in
/// (stubs/Server) on free ports.
/// </summary>
public class LobbyTests : IDisposable
{
    /// <summary>
    /// Null until Login runs; tests that only call StartGame leave it null, which Dispose checks.
    /// </summary>
    Process _server;
    int _api, _game;

    /// <summary>
    /// The controller YuzbirGame.Start installs; the cast fails if another controller was set up.
    /// </summary>
    static YuzbirController Controller => (YuzbirController)CalrarioController.instance;

    /// <summary>
    /// Depth-first and parent before children, siblings in order; the root itself is never
    /// included, and nested matches are returned too.
    /// </summary>
    static List<T> All<T>(Sprite2D root) where T : Sprite2D
    {
        var found = new List<T>();
        for (var c = root.FirstChild; c != null; c = c.Next)
        {
            if (c is T t)
                found.Add(t);
            found.AddRange(All<T>(c));
        }
        return found;
    }

    void StartServer()
    {
        _server = ServerStandIn.StartServer(_api, _game);
    }

    /// <summary>
    /// Starts the game as the activity does, with nothing kept from earlier runs.
    /// </summary>
    void StartGame()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        TestHost.Start();
        // Stored filter options, the play-now entry kept under a key prefixed with 5, and the last
        // table percent and flags are removed.
        foreach (var key in new[] { TableFilter.TABLEFILTERPARAMKEY, "5" + YuzbirSettings.PlaynowParamsKey, "__lastTablePercent__", "__lastTableFlags__" })
            Storage.Delete(key);
        Storage.Delete("__privacyStatus__");
        // These statics live in memory, so deleting storage alone would leave an earlier test's
        // filter in effect.
        TableFilter.FinalFlags = new FilterFlags();
        TableFilter.FinalBetInterval = new BetInterval();
        new YuzbirGame().Start();
    }

    /// <summary>
    /// As on a fresh device: accepts privacy, logs in as a guest (not asked again), then picks
    /// Beginners from the login scene's lobby list and waits for its lobby.
    /// </summary>
    LobbyScene Login()
    {
        // Fresh ports on every Login, stored in fields for restarts.
        _api = FreePort();
        _game = FreePort();
        Environment.SetEnvironmentVariable("GAME_API_URL", $"http://127.0.0.1:{_api}/");
        TestHost.Start();
        StartServer();
        return LogIn();
    }

    LobbyScene LogIn()
    {
        StartGame();
        Assert.IsType<LoginScene>(Scene2D.currentScene);
        var auth = Scene2D.currentScene.GetChild<AuthModule2>();
        // Clicks the privacy panel's accept point; status 1 marks it accepted.
        TestHost.Click(640, 480);
        Until(() => auth.PrivacyStatus == 1);
        auth.GuestLogin();
        Until(() => Scene2D.currentScene.GetChildByNameRecursive("Lobbies").Visible);
        // The guest login must not ask for privacy a second time.
        Assert.False(auth.GetChildByNameRecursive("Privacy").Visible);
        // The server's welcome (an information panel over everything) is closed first.
        Until(() => Stage2D.I.GetChild<NotificationModule>() != null);
        Stage2D.I.GetChild<NotificationModule>().RemoveSelf();
        // The Beginners entry in the login scene's list; lobby id "1" confirms the choice.
        TestHost.Click(640, 255);
        Until(() => Scene2D.currentScene is LobbyScene && GlobalModel.lobbyId == "1");
        return (LobbyScene)Scene2D.currentScene;
    }

    public void Dispose()
    {
        // Restores a static preference one test turns off.
        UserPreferences.FriendRequest = true;
        if (_server != null && !_server.HasExited)
            _server.Kill();
        GameNetwork.I?.kill();
        // Lets the queued messages and the timers they start run out before the next test.
        for (int i = 0; i < 3; i++)
        {
            Thread.Sleep(60);
            TestHost.Frames(2);
        }
        // Empties the stage and forgets the scene so the next StartGame builds everything again.
        Stage2D.I.RemoveAllChildren();
        Scene2D.currentScene = null;
    }

    [Fact]
    public void GameStartsAtLoginAndAGuestReachesTheLobbyAndItsTables()
    {
        // The start clears the scenes' stored frame rates.
        TestHost.Start();
        Storage.Save("__fpscount__LobbyScene", 60);
        StartGame();
        // Start resets the stored frame rate: the 60 saved above reads back as 0.
        Assert.Equal(0, Storage.Load("__fpscount__LobbyScene", 0));
        var lobby = Login();
        Assert.Equal(3, ((List<object>)lobby.LobbyList.Value).Count);
        Assert.Equal(10000, GlobalModel.myMoney);
        Assert.Equal(2, ((List<object>)lobby.TableList.Value).Count);

        // A lobby button and a dialog button each report their click.
        var output = TestHost.Printed(() =>
        {
            TestHost.Click(84, 688);
            TestHost.Click(780, 500);
        });
        Assert.Contains("[AppCenter] event ButtonClickCount {Settings: Count}", output);
        Assert.Contains("[AppCenter] event Dialogs {Settings: Close}", output);
        // Two frames redraw the stage after the dialog closed, before the pixel is compared.
        TestHost.Frames(2);
        Assert.Equal(0x1F2630FFu, TestHost.Pixel(5, 450));

        // The Masters lobby needs experience: the server's answer is a notification.
        GameNetwork.sendJoinLobby("3");
        // Waits for a notification of Type 9 anywhere below the lobby.
        Until(() => All<NotificationModule>(lobby).Any(n => n.Info.Value.ToInt("Type") == 9));
    }

    [Fact]
    public void TableFilterKeepsCoupledOnlyAndOneBetRange()
    {
        var lobby = Login();
        Popup.Open("layout/table.filter.xml");
        var filter = Stage2D.I.GetChild<TableFilter>();
        // Option 1 is Coupled, as the check after the restart shows; any unsaved change turns
        // Changed on.
        filter.SetValues(1, TableFilter.YES);
        Assert.Equal(true, filter.Changed.Value);
        filter.SetTempBet(1);
        // With Coupled only and bet range 1 saved, one table is left, with bet 200.
        filter.SaveValues();
        var table = Assert.Single((List<object>)lobby.TableList.Value);
        Assert.Equal(200, table.ToLong("bet"));

        // A restart keeps the options (not the bet range) and the lobby applies them.
        TableFilter.FinalFlags = new FilterFlags();
        // Clearing the flags and building a lobby reloads the stored options, bringing Coupled
        // back as YES.
        new LobbyScene();
        Assert.Equal(TableFilter.YES, TableFilter.FinalFlags.Coupled);

        var tables = new List<object> { new Dynamic { ["bet"] = 100, ["fl"] = 0 }, new Dynamic { ["bet"] = 200, ["fl"] = 5 }, new Dynamic { ["bet"] = 300, ["fl"] = 1 } };
        TableFilter.FinalFlags = new FilterFlags(TableFilter.NO, TableFilter.YES);
        // Of the fl values 0, 5 and 1, only the table with fl 1 (bet 300) passes these flags.
        Assert.Equal(new long[] { 300 }, TableFilter.FilterTableList(tables).Select(t => t.ToLong("bet")));
        TableFilter.FinalFlags = new FilterFlags();
        TableFilter.FinalBetInterval.CopyFrom(new BetInterval { Min = 100, Max = 200 });
        // Bounds are inclusive: 100 and 200 pass, 300 does not, giving 2.
        Assert.Equal(2, TableFilter.FilterTableList(tables).Count);

        // Saving only a bet keeps the stored options; an option applied unsaved filters too.
        filter.RemoveSelf();
        Popup.Open("layout/table.filter.xml");
        filter = Stage2D.I.GetChild<TableFilter>();
        filter.SetTempBet(0);
        // Saving only a bet range leaves Coupled as it was stored.
        filter.SaveValues();
        Assert.Equal(TableFilter.YES, TableFilter.FinalFlags.Coupled);
        filter.SetValues(2, TableFilter.YES);
        // Option 2 is Assisted; UpdateTableList applies it to FinalFlags without SaveValues.
        filter.UpdateTableList();
        Assert.Equal(TableFilter.YES, TableFilter.FinalFlags.Assisted);
    }

    [Fact]
    public void CreateTableSendsBetHandsAndOptionsAndKeepsThem()
    {
        Login();
        UserPreferences.LastTablePercent = 0.5f;
        Popup.Open("layout/create.table.xml");
        var create = Stage2D.I.GetChild<CreateTable>();
        TestHost.Frames(1);
        // LastTablePercent 0.5 opens the dialog at bet 550.
        Assert.Equal(550L, create.Bet.Value);
        // All also returns nested fills, so only direct children count as hand choices.
        Assert.Equal(11, All<Fill>(create.HandCountContainer).Count(f => f.Parent == create.HandCountContainer));

        // Picks three hands and Coupled without Assisted.
        TestHost.Click(486, 330);
        TestHost.Click(450, 410);
        Assert.Equal(3, create.Hand.Value);
        Assert.True(TableFlags.Coupled && !TableFlags.Assisted);
        create.Accept();
        Until(() => GlobalModel.tableModel.Bet == 550);
        // Accept stores flags 1 and leaves the stored percent at 0.5.
        Assert.Equal(1, UserPreferences.LastTableFlags);
        Assert.Equal(0.5f, UserPreferences.LastTablePercent);

        // Reopened, the dialog lights the options Create sends.
        create.RemoveSelf();
        Popup.Open("layout/create.table.xml");
        TestHost.Frames(1);
        // The last RowList holds the options; the lit one has alpha 1, the others 0.5.
        var options = All<RowList>(Stage2D.I.GetChild<CreateTable>()).Last();
        Assert.Equal(1f, options.FirstChild.Next.Alpha);
        Assert.Equal(0.5f, options.FirstChild.Alpha);

        // Arguments 0 and 5 produce notification types 302 and 303.
        create.ShowNotification(0);
        Assert.Equal(302, Notification.Singleton.NotificationParams.ToInt("Type"));
        create.ShowNotification(5);
        Assert.Equal(303, Notification.Singleton.NotificationParams.ToInt("Type"));
    }

    [Fact]
    public void PlayNowAsksFirstThenSendsAtOnceWhenNotShownAgain()
    {
        var lobby = Login();
        // The Play Now button; on first use it opens the dialog instead of sending.
        TestHost.Click(430, 145);
        Assert.True(lobby.GetChildByNameRecursive("PlayNowDialog").Visible);
        var dialog = All<YuzbirSettings>(lobby).Single();
        // Coupled on and don't-show-again on; GetPlayNowModel shows both are kept at once.
        dialog.SetValues(1, 1);
        dialog.SetValues(3, 1);
        var kept = YuzbirSettings.GetPlayNowModel();
        Assert.True(kept.Coupled == 1 && kept.DontShowAgain);

        // 1 means a request was sent; the player sits at table 2.
        Assert.Equal(1, G.PlayNow());
        Until(() => GlobalModel.tableModel.getSeatNoByPlayerId(GlobalModel.myId) >= 0);
        Assert.Equal(2, GlobalModel.tableModel.id);
        G.LeaveTable();
        Until(() => Scene2D.currentScene is LobbyScene);

        // Settings shows the dialog again: it opens with what is saved, and Play sits again.
        lobby = (LobbyScene)Scene2D.currentScene;
        Popup.Open("layout/settings.xml");
        var settings = Stage2D.I.GetChild<YuzbirSettings>();
        // Turning don't-show-again off makes the next Play Now click show the dialog again, with
        // the saved Coupled.
        settings.SetValues(3, 0);
        settings.RemoveSelf();
        TestHost.Click(430, 145);
        Assert.True(lobby.GetChildByNameRecursive("PlayNowDialog").Visible);
        var shown = All<YuzbirSettings>(lobby).Single().PlayNowParameters.Value;
        Assert.True(shown.ToInt("Coupled") == 1 && !shown.ToBool("DontShowAgain"));
        Assert.Equal(1, G.PlayNow(true));
        Until(() => GlobalModel.tableModel.getSeatNoByPlayerId(GlobalModel.myId) >= 0);

        GlobalModel.ME["money"] = 0;
        // With no money PlayNow returns 0.
        Assert.Equal(0, G.PlayNow());
    }

    [Fact]
    public void FriendsListTurnsDownRequestsWhenOffAndShowsBlockedPlayersUntilUnblocked()
    {
        TestHost.Start();
        // Turned off before login so the pending request is turned down; Dispose turns it back on.
        UserPreferences.FriendRequest = false;
        var lobby = Login();
        // The request pending at login (Can's) is turned down at login.
        Until(() => GlobalModel.socialModel.SortedFriends.Count == 1);
        Assert.False(GlobalModel.socialModel.SortedFriends[0].IsPending);

        // Blocks players 1 and 2; the lobby's Blocked list grows to two.
        G.ConnectingPlayers((int)RelationType.Blocked, 1);
        G.ConnectingPlayers((int)RelationType.Blocked, 2);
        Until(() => ((List<FriendModel>)lobby.Blocked.Value).Count == 2);
        // One frame lays out the list before the click unblocks player 1.
        TestHost.Frames(1);
        TestHost.Click(1205, 458);
        Until(() => ((List<FriendModel>)lobby.Blocked.Value).Count == 1 && !BlockManager.IsBlocked(1));

        // After a restart the one still blocked is listed and known to BlockManager.
        GameNetwork.I.kill();
        BlockManager.SetBlockedIds(new List<float>());
        lobby = LogIn();
        Assert.Equal(2, Assert.Single((List<FriendModel>)lobby.Blocked.Value).PlayerId);
        Until(() => BlockManager.IsBlocked(2));
    }

    [Fact]
    public void JoinRefusesShortExperienceOrMoneyAndSitsByLocation()
    {
        Login();
        // Return codes: 2 for short experience (lobby 3), 0 when sitting by location "1/2"
        // succeeds, 1 for short money.
        Assert.Equal(2, G.Join("3", "5"));
        Assert.Equal(0, G.Join(null, null, "1/2"));
        Until(() => GlobalModel.tableModel.id == 2);
        GlobalModel.ME["money"] = 100;
        Assert.Equal(1, G.Join("2", "3"));

        UserPreferences.LastTablePercent = 0.5f;
        // With LastTablePercent 0.5 this sitdown ends at a table with bet 600.
        Assert.Equal(0, G.Sitdown(-1, 0));
        Until(() => GlobalModel.tableModel.Bet == 600);
    }

    [Fact]
    public void LevelUpMoneyIsHeldUntilClaimedAndCoinsShowOneAtATime()
    {
        StartGame();
        var old = new Dynamic { ["id"] = 5, ["money"] = 1000, ["level"] = 1, ["xp"] = 0 };
        GlobalModel.ME = new Dynamic { ["id"] = 5, ["money"] = 1200, ["level"] = 2, ["xp"] = 100, ["gift"] = 200 };
        Controller.refreshPlayer(GlobalModel.ME, "levelup", old);
        // A levelup holds back the new money and level: the old 1000 and level 1 show until
        // claimed.
        Assert.Equal(1000, GlobalModel.myMoney);
        Assert.Equal(1, GlobalModel.myLevelId);
        Assert.True(SummaryModel.Ready);

        Controller.ClaimLevelUpBonus();
        // Claiming applies money 1200, level 2 and a coin amount equal to the gift, 200.
        Assert.Equal(1200, GlobalModel.myMoney);
        Assert.Equal(2, GlobalModel.myLevelId);
        Assert.Equal(200L, Coins.Amount.Value);
        Coins.Update(1500, 1200, "rate");
        // A second Update while coins show adds no new coin sprite, and the amount stays 200 until
        // Finish, then becomes 300 (1500 − 1200).
        Assert.Single(All<Coins>(Stage2D.I));
        Assert.Equal(200L, Coins.Amount.Value);
        Coins.Finish();
        Assert.Equal(300L, Coins.Amount.Value);
        Coins.Finish();

        // A diff counts back from the balance.
        All<Coins>(Stage2D.I).ForEach(c => c.RemoveSelf());
        Coins.Update(0, 0, "bonus", 50);
        // Old coins are the balance minus the diff: 1200 − 50 = 1150.
        Assert.Equal(1150L, Coins.OldCoins.Value);
        Coins.Finish();

        // A new login shows the server's money and level, nothing held back or offered.
        Assert.False(SummaryModel.Ready);
        // With nothing ready this levelup keeps money at 1200; only the login after it shows 1400
        // and level 3.
        Controller.refreshPlayer(GlobalModel.ME = new Dynamic { ["id"] = 5, ["money"] = 1400, ["level"] = 3, ["xp"] = 200, ["gift"] = 200 }, "levelup", old);
        Assert.Equal(1200, GlobalModel.myMoney);
        Controller.refreshPlayer(GlobalModel.ME = new Dynamic { ["id"] = 5, ["money"] = 1400, ["level"] = 3, ["xp"] = 200 }, "login", old);
        Assert.Equal(1400, GlobalModel.myMoney);
        Assert.Equal(3, GlobalModel.myLevelId);
        Assert.False(SummaryModel.Ready);
    }

    [Fact]
    public void LostConnectionOpensTheDialogAndLoggingInAgainReachesTheLobby()
    {
        var lobby = Login();
        _server.Kill();
        // Killing the server opens the Connection dialog with GameserverDisconnected and empties
        // the lobby list.
        Until(() => Stage2D.I.GetChild<Connection>()?.Type.Value is int type && type == (int)LoginError.GameserverDisconnected);
        Assert.Empty((List<object>)lobby.LobbyList.Value);

        // Restarts on the same ports; Reconnect returns to the login scene, where privacy is asked
        // again.
        StartServer();
        Stage2D.I.GetChild<Connection>().Reconnect();
        Until(() => Scene2D.currentScene is LoginScene && Scene2D.currentScene.GetChildByNameRecursive("Privacy").Visible);
        Scene2D.currentScene.GetChild<AuthModule2>().PrivacyStepAccept();
        Until(() => Scene2D.currentScene.GetChildByNameRecursive("Lobbies")?.Visible == true);
        GameNetwork.sendJoinLobby("1");
        Until(() => Scene2D.currentScene is LobbyScene && Stage2D.I.GetChild<Connection>() == null);

        // A login elsewhere keeps the dialog open.
        Connection.Open(LoginError.GameserverDc);
        // With GameserverDc, Close leaves the dialog visible.
        Connection.Close();
        TestHost.Frames(1);
        Assert.True(Stage2D.I.GetChild<Connection>().Visible);
    }

    [Fact]
    public void RateStarCountsTheStarsUnderThePointer()
    {
        StartGame();
        Popup.Open("layout/rate.xml");
        var rate = All<RateStar>(Stage2D.I).Single();
        // Phases 0, 1 and 2 press, move and release; further left means fewer stars, and the
        // Feedback or Rate button follows the count.
        TestHost.Touch(0, 635, 310);
        TestHost.Frames(1);
        Assert.True(rate.GetChildByNameRecursive("FeedbackButton").Visible);
        Assert.False(rate.GetChildByNameRecursive("RateButton").Visible);
        TestHost.Touch(1, 860, 310);
        TestHost.Frames(1);
        Assert.True(rate.GetChildByNameRecursive("RateButton").Visible);
        TestHost.Touch(1, 300, 310);
        TestHost.Frames(1);
        Assert.False(rate.GetChildByNameRecursive("RateButton").Visible);
        Assert.True(Stage2D.I.GetChildByNameRecursive("Hint").Visible);
        TestHost.Touch(2, 300, 310);

        // Feedback with two stars mails support, closes the dialog and counts as the answer.
        Storage.Delete("__rateStatus__42");
        Rate.Singleton.Setup(1, 0, 7, 42, false);
        Until(() => Rate.Singleton.Check());
        // Touching at x 520 gives two stars.
        TestHost.Touch(0, 520, 310);
        TestHost.Touch(2, 520, 310);
        var output = TestHost.Printed(() => TestHost.Click(640, 450));
        Assert.Contains("[Activity] start android.intent.action.VIEW mailto:support@games.example", output);
        // The mail text carries the star count, with the space URL-encoded as %20.
        Assert.Contains("Stars:%202", output);
        Assert.Null(Stage2D.I.GetChild<Popup>());
        Assert.True(RateMe.GetRateModel(42).Completed);
    }

    [Fact]
    public void NotificationsShowByKindAndScene()
    {
        StartGame();
        var login = Scene2D.currentScene;
        Notification.Singleton.ShowError(new Dynamic { ["Type"] = 5 });
        Notification.Singleton.ShowInvite(new Dynamic { ["name"] = "Can", ["loc"] = "1/2" });
        Notification.Singleton.ShowError(new Dynamic { ["Type"] = 1, ["Nick"] = "no money" });
        // Of the three requests only one notification ends up below the login scene: the error of
        // Type 1.
        Until(() => All<NotificationModule>(login).Count == 1);
        Assert.Equal(1, All<NotificationModule>(login)[0].Info.Value.ToInt("Type"));
        // Information panels go onto the stage rather than the scene.
        Notification.Singleton.ShowInformation(new Dynamic { ["Title"] = "Hi" });
        Until(() => Stage2D.I.GetChild<NotificationModule>() != null);

        var lobby = Scene2D.GotoByLayout("layout/lobby.scene.xml");
        // With game invites off the invite is dropped; the next one shows tpc 5 as PlayCount.
        UserPreferences.GameInvite = false;
        Notification.Singleton.ShowInvite(new Dynamic { ["name"] = "Can", ["loc"] = "1/2" });
        UserPreferences.GameInvite = true;
        Notification.Singleton.ShowInvite(new Dynamic { ["name"] = "Can", ["loc"] = "1/2", ["tpc"] = 5, ["fl"] = 1 });
        Until(() => All<NotificationModule>(lobby).Count == 1);
        Assert.Equal(5, All<NotificationModule>(lobby)[0].Info.Value.ToInt("PlayCount"));
        // A badge replaces the open notification, as the others do.
        CalrarioController.instance.receiveBadge(new Dynamic { ["name"] = "First steps" });
        Until(() => All<NotificationModule>(lobby).Count == 2);
        Assert.False(All<NotificationModule>(lobby)[0].Visible);
        Assert.Equal(Notification.BadgeType, All<NotificationModule>(lobby)[1].Info.Value.ToInt("Type"));
    }

    [Fact]
    public void LevelBarShowsTheLevelAndOpensTheNewsOnlyAfterExperience()
    {
        StartGame();
        GlobalModel.ME = new Dynamic { ["id"] = 5, ["level"] = 3, ["levelPercent"] = 50, ["xp"] = 250 };
        SummaryModel.Setup(new Dynamic { ["level"] = 3, ["levelPercent"] = 1, ["xp"] = 250 }, GlobalModel.ME);
        var lobby = (LobbyScene)Scene2D.GotoByLayout("layout/lobby.scene.xml");
        TestHost.Frames(1);
        lobby.LEVEL.SetValues();
        // From the same player and summary data, SetValues() gives a thumb width of 5 and
        // SetValues(true) gives 100; Level reads 3.
        Assert.Equal(5f, LevelBar.THUMB.Width);
        lobby.LEVEL.SetValues(true);
        Assert.Equal(100f, LevelBar.THUMB.Width);
        Assert.Equal(3, LevelBar.Level.Value);

        lobby.LEVEL.Refresh();
        // No popup while the summary's xp equals the player's 250; after it drops to 200, Refresh
        // opens one.
        Assert.Null(Stage2D.I.GetChild<Popup>());
        SummaryModel.Setup(new Dynamic { ["xp"] = 200 }, GlobalModel.ME);
        lobby.LEVEL.Refresh();
        Assert.NotNull(Stage2D.I.GetChild<Popup>());
    }
}
