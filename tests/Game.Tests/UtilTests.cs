/*
 * Tests Velleza utilities: JSON parsing, writing and model mapping, StateManager rounds, Bag
 * storage and Bounds growth.
 */
using System.Collections.Generic;
using Velleza;
using Xunit;

public class UtilTests
{
    [Fact]
    public void JsonRoundTripKeepsTypesAndReadsLeniently()
    {
        // The escaped quote, the nested array and the nested object must all survive, because the
        // round trip below must return this exact text.
        const string text = "{\"a\":1,\"b\":2.5,\"c\":\"x\\\"y\",\"d\":[true,null,\"12\"],\"e\":{\"f\":false}}";
        var d = Json.parse<Dynamic>(text);
        Assert.IsType<long>(d["a"]);
        Assert.IsType<double>(d["b"]);
        Assert.Null(d["missing"]);
        // The string "12" is read as 12 by ToInt.
        Assert.Equal(12, (d["d"] as List<object>)[2].ToInt());
        Assert.False(d.ToDynamic("e").ToBool("f"));
        Assert.Equal(text, Json.stringify(d));
        // An object read as a list gives null.
        Assert.Null(Json.parse<List<object>>(text));
    }

    [Fact]
    public void StateManagerEndReportsOnlyNewValues()
    {
        var states = new StateManager<string>();
        states.Begin();
        states.Add("a");
        states.Add("b");
        // End returns the values added since Begin that were absent in the previous round, joined
        // by commas: "b" repeats, so only "c" is returned, and a round with nothing new returns
        // null.
        Assert.Equal("a,b", states.End());
        states.Begin();
        states.Add("b");
        states.Add("c");
        Assert.Equal("c", states.End());
        states.Begin();
        states.Add("c");
        Assert.Null(states.End());
    }

    [Fact]
    public void BagGrowsAndRemoveAtSwapsInTheLastItem()
    {
        var bag = new Bag<int>(2);
        for (int i = 0; i < 5; i++)
            bag.Add(i);
        // The removed item is returned, and the last item, 4, moves into slot 0.
        Assert.Equal(0, bag.RemoveAt(0));
        Assert.Equal(new[] { 4, 1, 2, 3 }, new[] { bag[0], bag[1], bag[2], bag[3] });
        Assert.Equal(4, bag.Count);
        // A capacity of zero still grows on the first Add.
        var empty = new Bag<int>(0);
        empty.Add(7);
        Assert.Equal(7, empty[0]);
    }

    [Fact]
    public void JsonModelDeserializesListsOfValuesAndOfLists()
    {
        Assert.Equal(new List<string> { "a", "b" }, JsonModel.Deserialize<List<string>>(Json.parse("[\"a\",\"b\"]")));
        Assert.Equal(new List<double> { 1, 2.5 }, JsonModel.Deserialize<List<double>>(Json.parse("[1,2.5]")));
        var nested = JsonModel.Deserialize<List<List<int>>>(Json.parse("[[1,2],[3]]"));
        Assert.Equal(new[] { 1, 2 }, nested[0]);
        Assert.Equal(new[] { 3 }, nested[1]);
    }

    [Fact]
    public void EmptyBoundsGrowToTheAddedPoints()
    {
        var b = new Bounds();
        // After Empty the bounds span the added points, so the width is 30 - 10 = 20 and the
        // height is 60 - 20 = 40.
        b.Empty();
        var p = new Vec3(10, 20);
        b.Add(ref p);
        p = new Vec3(30, 60);
        b.Add(ref p);
        Assert.Equal((20.0, 40.0), (b.Width, b.Height));
    }
}
