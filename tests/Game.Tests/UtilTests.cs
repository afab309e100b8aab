using System.Collections.Generic;
using Velleza;
using Xunit;

public class UtilTests
{
    [Fact]
    public void JsonRoundTripKeepsTypesAndReadsLeniently()
    {
        const string text = "{\"a\":1,\"b\":2.5,\"c\":\"x\\\"y\",\"d\":[true,null,\"12\"],\"e\":{\"f\":false}}";
        var d = Json.parse<Dynamic>(text);
        Assert.IsType<long>(d["a"]);
        Assert.IsType<double>(d["b"]);
        Assert.Null(d["missing"]);
        Assert.Equal(12, (d["d"] as List<object>)[2].ToInt());
        Assert.False(d.ToDynamic("e").ToBool("f"));
        Assert.Equal(text, Json.stringify(d));
        Assert.Null(Json.parse<List<object>>(text));
    }

    [Fact]
    public void StateManagerEndReportsOnlyNewValues()
    {
        var states = new StateManager<string>();
        states.Begin();
        states.Add("a");
        states.Add("b");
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
        Assert.Equal(0, bag.RemoveAt(0));
        Assert.Equal(new[] { 4, 1, 2, 3 }, new[] { bag[0], bag[1], bag[2], bag[3] });
        Assert.Equal(4, bag.Count);
    }
}
