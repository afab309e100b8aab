using System.Collections.Generic;
using System.Linq;
using Xunit;
using Yuzbir;
using Yuzbir.Table;

/// <summary>
/// The client's tile rules: meld checks and points (YuzbirCheck), the finish check of a rack
/// (OkeyCheck2) and the sorted rack layouts (Sorter2). Tiles are written as in the game log:
/// colour Y, B, K or R and the number, J the joker.
/// </summary>
public class RuleTests
{
    static int Tile(string t) => t == "J" ? 52 : "YBKR".IndexOf(t[0]) * 13 + int.Parse(t.Substring(1)) - 1;

    static int[] Tiles(string tiles) => tiles.Split(' ').Select(t => t == "-" ? -1 : Tile(t)).ToArray();

    static string Names(IEnumerable<int> rack) => string.Join(" ", rack.Select(t => t < 0 ? "-" : t == 52 ? "J" : "YBKR"[t / 13] + (t % 13 + 1).ToString()));

    /// <summary>
    /// A 30-slot rack from two rows of tiles, "-" an empty slot.
    /// </summary>
    static int[] Rack(string top, string bottom)
    {
        var rack = Enumerable.Repeat(-1, 30).ToArray();
        Tiles(top).CopyTo(rack, 0);
        Tiles(bottom).CopyTo(rack, 15);
        return rack;
    }

    [Theory]
    [InlineData("Y4 Y5 Y6", true, false, 15)]
    [InlineData("B11 B12 B13", true, false, 36)]
    [InlineData("Y4 J Y6 Y7", true, false, 22)]
    [InlineData("J Y4 Y5", true, false, 12)]
    [InlineData("J Y1 Y2", false, false, 0)]
    [InlineData("Y12 Y13 Y1", false, false, 0)]
    [InlineData("Y4 B5 Y6", false, false, 0)]
    [InlineData("Y4 Y5", false, false, 0)]
    [InlineData("Y8 B8 K8", false, true, 24)]
    [InlineData("Y8 B8 J R8", false, true, 32)]
    [InlineData("Y8 J J", true, true, 24)]
    [InlineData("Y8 Y8 B8", false, false, 0)]
    [InlineData("Y8 B8 K8 R8 J", false, false, 0)]
    public void RunsAndSetsWithJokersAndTheirPoints(string tiles, bool run, bool set, int points)
    {
        Assert.Equal(run, YuzbirCheck.RunCheck(Tiles(tiles)));
        Assert.Equal(set, YuzbirCheck.SetCheck(Tiles(tiles)));
        Assert.Equal(points, YuzbirCheck.CalculateValuesOf(Tiles(tiles)));
    }

    [Theory]
    [InlineData("R7 R7", true, 14)]
    [InlineData("J K13", true, 26)]
    [InlineData("R7 K7", false, 0)]
    public void PairsAndTheirPoints(string tiles, bool pair, int points)
    {
        Assert.Equal(pair, YuzbirCheck.DoubleCheck(Tiles(tiles)));
        Assert.Equal(points, YuzbirCheck.CalculateValuesOfDouble(Tiles(tiles)));
    }

    [Theory]
    // Groups split by gaps, in either row, the 1 after 13 and a joker in a group.
    [InlineData("Y1 Y2 Y3 - B5 K5 R5 - Y12 Y13 Y1", "K9 J K11 - B2 B3 B4 B5", true)]
    // A lone joker may stand in the top row, not in the bottom one.
    [InlineData("Y1 Y2 Y3 - J", "B5 K5 R5", true)]
    [InlineData("Y1 Y2 Y3", "B5 K5 R5 - J", false)]
    // A group does not run on from the end of the top row into the bottom one.
    [InlineData("- - - - - - - - - - - - - Y1 Y2", "Y3 B5 K5 R5", false)]
    [InlineData("Y1 Y2 Y4", "B5 K5 R5", false)]
    [InlineData("B5 B5 R5", "K1 K2 K3", false)]
    // A set has at most four tiles, jokers included.
    [InlineData("Y8 B8 K8 R8 J", "K1 K2 K3", false)]
    [InlineData("Y8 B8 K8 J J", "K1 K2 K3", false)]
    public void TheRackFinishesWhenEveryGroupOfEachRowIsARunOrASet(string top, string bottom, bool finishes)
    {
        Assert.Equal(finishes, OkeyCheck2.CanFinishGame(Rack(top, bottom)));
    }

    [Fact]
    public void PairsFinishWithAJokerForEachSingle()
    {
        Assert.True(OkeyCheck2.CheckDoubles(Rack("Y1 Y1 - B5 B5 - K9 K9 J", "R13 R13 - Y4")));
        Assert.False(OkeyCheck2.CheckDoubles(Rack("Y1 Y1 - B5 B5 - K9 K9", "R13 R13 - Y4")));
    }

    [Fact]
    public void SortLaysTheMeldsOverTwoRowsWithGapsAndTheRestFlushRight()
    {
        var rack = new Sorter2().sort(Tiles("R5 Y1 K9 Y2 B5 Y3 K5 K7 B12 K8").ToList()).OrderedHand;
        Assert.Equal(30, rack.Count);
        Assert.Equal("Y1 Y2 Y3 - K7 K8 K9 - B5 K5 R5 - - - - - - - - - - - - - - - - - - B12", Names(rack));
    }

    [Fact]
    public void SortScoresEveryTileOfARunThatGrowsOrJoinsAnother()
    {
        // Y2 Y3 Y4 grows by Y1; Y1 Y2 Y3 and Y4 Y5 Y6 join into one run.
        Assert.Equal(10, new Sorter2().sort(Tiles("Y1 Y2 Y3 Y4").ToList()).Score);
        Assert.Equal(21, new Sorter2().sort(Tiles("Y1 Y2 Y3 Y4 Y5 Y6").ToList()).Score);
    }

    [Fact]
    public void SortTwinsPairsTheTilesAndAJokerWithTheHighestSingle()
    {
        var rack = new Sorter2().sortTwins(Tiles("R5 Y1 R5 J B7 Y1 K2 B13").ToList()).OrderedHand;
        Assert.Equal("R5 R5 - Y1 Y1 - J B13 - - - - - - - - - - - - - - - - - - - - B7 K2", Names(rack));
        // A joker with no single left to pair stays loose.
        rack = new Sorter2().sortTwins(Tiles("Y1 Y1 J J B7").ToList()).OrderedHand;
        Assert.Equal("Y1 Y1 - J B7 - - - - - - - - - - - - - - - - - - - - - - - - J", Names(rack));
        // Eleven pairs do not fit two rows of fifteen with a gap after each.
        var pairs = Enumerable.Range(0, 11).SelectMany(i => new[] { i, i }).ToList();
        Assert.Null(new Sorter2().sortTwins(pairs).OrderedHand);
    }
}
