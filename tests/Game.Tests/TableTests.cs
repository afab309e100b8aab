using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Calrario;
using Calrario.Model;
using Calrario.Net;
using Velleza;
using Xunit;
using static ServerStandIn;
using Yuzbir;
using Yuzbir.Table;

/// <summary>
/// The table against the server stand-in: a guest logs in, sits at a table and plays through
/// TableScene, StoneLayer and YuzbirController.
/// </summary>
public class TableTests : IDisposable
{
    // TableScores reads the table model once, so every test shares one.
    static readonly YuzbirTableModel Model = new YuzbirTableModel();
    Process _server;

    static TableScene Scene => Scene2D.currentScene as TableScene;

    /// <summary>
    /// Runs frames until the condition holds, without the pauses that let a person watch others'
    /// turns.
    /// </summary>
    static void Until(Func<bool> condition, int ms = 20000)
    {
        for (var clock = Stopwatch.StartNew(); !condition() && clock.ElapsedMilliseconds < ms; Thread.Sleep(2))
        {
            if (GameNetwork.I != null)
                GameNetwork.I.DelayFrameCount = 0;
            TestHost.Frames(1);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Logs a guest in with the server's deals seeded, joins lobby 1 and creates a table (loc
    /// null) or sits at the table of loc; returns once the hand is dealt.
    /// </summary>
    void Sit(string loc = null, int seed = 1)
    {
        SynchronizationContext.SetSynchronizationContext(null);
        TestHost.Start();
        Stage2D.Setup(new Point2D(1280, 720));
        TruetypeFont.registerTTF("fonts/DejaVuSans.ttf", "DejaVu");
        CalrarioController.Setup(new YuzbirController(), Model);
        TableScene.gameCount = 0;
        GlobalModel.lobbyList.Clear();
        GlobalModel.RequestedLobby = null;
        Model.Hand.Clear();
        Scene2D.GotoByLayout("layout/lobby.scene.xml");
        int api = FreePort(), game = FreePort();
        Environment.SetEnvironmentVariable("GAME_API_URL", $"http://127.0.0.1:{api}/");
        _server = StartServer(api, game, null, seed);
        Auth.Login(LoginType.Guest, answer => GameNetwork.start(), null);
        Until(() => GlobalModel.lobbyList.Count > 0);
        GameNetwork.sendJoinLobby("1");
        Until(() => GlobalModel.lobbyId == "1");
        if (loc == null)
            GameNetwork.sendCreateTable("1", new Dynamic { ["bet"] = 100, ["tpc"] = 2, ["fl"] = 2 });
        else
            GameNetwork.sendSitdownByLocation(loc, 1);
        Until(() => Scene != null && Model.Hand.Count > 0 && Scene.Rack.Stones.Count() == Model.Hand.Count);
    }

    public void Dispose()
    {
        GameNetwork.I?.kill();
        if (_server != null && !_server.HasExited)
            _server.Kill();
        TestHost.Frames(2);
        Scene2D.Goto(null);
    }

    static int[] Slots() => Scene.Rack.Board();

    static IEnumerable<string> Rows()
    {
        for (var c = Scene.Chat.FirstChild; c != null; c = c.Next)
            yield return ((TableChatRow)c).Text;
    }

    /// <summary>
    /// Plays the player's turns (draw from the centre, discard the drawn tile) until the condition.
    /// </summary>
    static void PlayUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition() && clock.ElapsedMilliseconds < 60000)
        {
            Until(() => condition() || Model.isMyTurn);
            if (condition())
                break;
            if (!Model.Drew)
            {
                Scene.PickStone();
                Until(() => Model.Drew || condition());
                if (condition())
                    break;
            }
            var drawn = Scene.Rack.Stones.First(s => s.No == Model.Act.ToInt("stone"));
            Move(drawn, Scene.Discard0);
            Assert.True(Scene.Throw(drawn));
            Until(() => !Model.isMyTurn || condition());
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Puts the rack stone over the sprite (as a drag would).
    /// </summary>
    static void Move(Stone stone, Sprite2D target)
    {
        var p = target.ToCoordinateSystem(Scene.Rack, target.GetNaturalWidth() / 2, target.GetNaturalHeight() / 2);
        stone.X = p.x;
        stone.Y = p.y;
    }

    [Fact]
    public void SittingDealsTheRackOverTwoRowsWithTheTableAndABotsGreeting()
    {
        Sit();
        // The creator sits at seat 0 and deals first: 22 tiles in the first slots, 20 in the pile.
        Assert.Equal(0, Model.MySeat);
        Assert.Equal(22, Scene.Rack.Stones.Count());
        Assert.Equal(Model.Hand.OrderBy(x => x), Slots().Where(x => x >= 0).OrderBy(x => x));
        Assert.Equal(Enumerable.Range(0, 22), Scene.Rack.Stones.Select(s => s.Order).OrderBy(x => x));
        Assert.Equal(20, Scene.PileCount.Value);
        Assert.True(Scene.Indicator.Visible);
        Assert.True(Model.isMyTurn && Model.Drew && TableFlags.Assisted);
        Until(() => Rows().Any(r => r.Contains("Good luck!")));
        Assert.True(Scene.GetChildByNameRecursive("Seat1").GetChild<ChatBubble>().Visible);
        Assert.True(Scene.GetChildByNameRecursive("Seat0").GetChildByNameRecursive("Turn").Visible);
    }

    [Fact]
    public void DraggingATileMovesItToTheSlotItIsDroppedOn()
    {
        Sit();
        var stone = Scene.Rack.Stones.First(s => s.Order == 0);
        // Slot 0 and slot 29 (last of row 2) in screen pixels: the rack is at 136,532, scale 0.7.
        TestHost.Touch(0, 136 + .7f * 46, 532 + .7f * 63);
        TestHost.Touch(1, 600, 650);
        TestHost.Touch(1, 136 + .7f * (46 + 14 * 96), 532 + .7f * (63 + 134));
        TestHost.Touch(2, 136 + .7f * (46 + 14 * 96), 532 + .7f * (63 + 134));
        Assert.Equal(29, stone.Order);
        Assert.Equal(-1, Slots()[0]);
        // Dropped onto an occupied slot, it swaps with the stone there.
        var other = Scene.Rack.Stones.First(s => s.Order == 5);
        TestHost.Touch(0, 136 + .7f * (46 + 14 * 96), 532 + .7f * (63 + 134));
        TestHost.Touch(1, 136 + .7f * (46 + 5 * 96), 532 + .7f * 63);
        TestHost.Touch(2, 136 + .7f * (46 + 5 * 96), 532 + .7f * 63);
        Assert.Equal(5, stone.Order);
        Assert.Equal(29, other.Order);
    }

    [Fact]
    public void MovingATileAlongXEndsAtThatX()
    {
        Sit();
        var stone = Scene.Rack.Stones.First();
        var x = stone.X;
        stone.MoveToX(x);
        Assert.False(stone.Moving);
        stone.MoveToX(x + 200);
        Until(() => stone.X == x + 200, 2000);
        Assert.False(stone.Moving);
    }

    [Fact]
    public void SortingLaysTheRackOutAsSorter2Does()
    {
        Sit();
        Scene.Sort();
        Assert.Equal(new Sorter2().sort(Model.Hand).OrderedHand, Slots());
        Scene.SortTwins();
        Assert.Equal(new Sorter2().sortTwins(Model.Hand).OrderedHand, Slots());
    }

    [Fact]
    public void ADiscardLetsTheBotsPlayThenTheCentreGivesATile()
    {
        Sit();
        var stone = Scene.Rack.Stones.First();
        Assert.False(Scene.Throw(stone));
        Move(stone, Scene.Discard0);
        Assert.True(Scene.Throw(stone));
        // The three bots draw and discard at once; the player's next turn starts undrawn.
        Until(() => Model.isMyTurn && Model.Discards[3].Count == 1);
        Assert.False(Model.Drew);
        Assert.Equal(new[] { 21, 21, 21, 21 }, Model.Counts);
        Assert.Equal(new[] { 1, 1, 1, 1 }, Model.Discards.Select(d => d.Count));
        Assert.True(Scene.Discard3.Visible);
        Assert.Equal(Model.Discards[3][0], Scene.Discard3.No);
        Assert.Equal(17, Scene.PileCount.Value);
        // The left player's only discard, taken, is given back at its empty spot.
        TestHost.Click(200, 460);
        Until(() => Model.Drew && Model.Discards[3].Count == 0);
        Assert.False(Scene.Discard3.Visible);
        Until(() => !Scene.Rack.Stones.Any(t => t.Moving));
        TestHost.Click(200, 460);
        Until(() => !Model.Drew && Model.Discards[3].Count == 1);
        Scene.PickStone();
        Until(() => Model.Drew);
        Until(() => Scene.Rack.Stones.Count() == 22);
        Assert.Contains(Model.Act.ToInt("stone"), Slots());
    }

    [Fact]
    public void OpeningTakesValidMeldsWorth101AndRefusesOthers()
    {
        Sit(seed: 11);
        // Dealt in a row, each rack row is one group that is no meld.
        Scene.Open();
        Until(() => Rows().Any(r => r.Contains("Not a meld")));
        Scene.Sort();
        var melds = Scene.Rack.Segments().Select(m => m.Select(s => s.No).ToArray()).Where(m => YuzbirCheck.RunCheck(m) || YuzbirCheck.SetCheck(m)).ToList();
        Assert.Equal(150, melds.Sum(YuzbirCheck.CalculateValuesOf));
        Scene.Open();
        Until(() => Model.DidIOpened);
        Assert.Equal(melds.Count, Model.Melds.Count);
        Assert.Equal(22 - melds.Sum(m => m.Length), Scene.Rack.Stones.Count());
        Assert.Equal(melds.Sum(m => m.Length), CountStones(Scene.Playground));
    }

    static int CountStones(Sprite2D sprite)
    {
        int n = 0;
        for (var c = sprite.FirstChild; c != null; c = c.Next)
            n += c is Stone ? 1 : 0;
        return n;
    }

    [Fact]
    public void AHandEndsWithScoresAndAGiftThenTheNextIsDealtAndLeavingGoesToTheLobby()
    {
        // Table 1 has a bot at seat 0, which deals; the player sits at seat 1.
        Sit("1/1");
        Until(() => Scene.GetChildByNameRecursive("Seat0").GetChildByNameRecursive("GiftBox").Visible);
        PlayUntil(() => Scene.Scores.Visible);
        Assert.Single(Model.ScoreList);
        // Closing a lost hand's scores offers no rating; a won hand's does, once Rate allows.
        Storage.Delete("__rateStatus__" + GlobalModel.myId);
        Rate.Singleton.Setup(1, 0, 7, GlobalModel.myId, false);
        Until(() => Rate.Singleton.Check());
        var rate = Scene.GetChildByNameRecursive("RateDialog");
        TestHost.Click(910, 142);
        Assert.False(rate.Visible);
        Model.AmIWinner = true;
        Scene.ShowScores();
        TestHost.Click(910, 142);
        Assert.True(rate.Visible);
        Model.AmIWinner = false;
        Until(() => TableScene.gameCount == 2);
        Assert.True(Scene.GetChildByNameRecursive("Seat3").GetChildByNameRecursive("GiftBox").Visible);
        G.LeaveTable();
        Assert.Equal(0, TableScene.gameCount);
        Until(() => Scene2D.currentScene is LobbyScene);

        // Each later stay is tracked on its own: left before a turn, then after one.
        Stay(false);
        Assert.Equal(MatchMakingSuccess.Leave, TableScene.successType);
        Stay(true);
        Assert.Equal(MatchMakingSuccess.Draw, TableScene.successType);
    }

    /// <summary>
    /// Creates a table, plays a turn when asked, and leaves back to the lobby.
    /// </summary>
    static void Stay(bool playATurn)
    {
        GameNetwork.sendCreateTable("1", new Dynamic { ["bet"] = 100, ["tpc"] = 2, ["fl"] = 0 });
        Until(() => Scene != null && Model.Hand.Count == 22 && Scene.Rack.Stones.Count() == 22);
        if (playATurn)
        {
            var stone = Scene.Rack.Stones.First();
            Move(stone, Scene.Discard0);
            Assert.True(Scene.Throw(stone));
            Until(() => TableScene.roundCount == 1);
        }
        G.LeaveTable();
        Until(() => Scene2D.currentScene is LobbyScene);
    }
}
