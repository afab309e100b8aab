/*
 * Exercises the layout engine on small XML layouts from the test Data folder: loading into a
 * context type, drawing, touch input, tag-dispatched bindings, list bindings and keyed animations.
 * LayoutTestContext and InnerTestContext are the contexts those layouts bind their names and
 * handlers to. Screen maps a sprite's local point to stage pixels, so tests can read the frame
 * buffer or touch there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Velleza;
using Xunit;

/// <summary>
/// Context of the test layouts (element names are looked up in the game and test assemblies).
/// </summary>
public class LayoutTestContext : UISprite, IBindingContext
{
    /// <summary>
    /// Starts at "Hello"; DispatchByTag with the same tag sets the value and the label bound to it.
    /// </summary>
    public Binding Title = new Binding("Hello", "LayoutTest:Title");
    /// <summary>
    /// Filled by the loader from the layout; the tests read these fields without ever assigning
    /// them.
    /// </summary>
    public Label TitleLabel;
    public Fill Hidden;
    public List<string> Calls = new List<string>();

    /// <summary>
    /// Joins the layout's arguments with '|'; e.g. 2, "a, b", true gives "2|a, b|True", since bool
    /// prints as True.
    /// </summary>
    public void Pick(int n, string s, bool b)
    {
        Calls.Add(n + "|" + s + "|" + b);
    }
}

public class InnerTestContext : UISprite, IBindingContext
{
    /// <summary>
    /// Static, so it keeps its value across tests that share this type.
    /// </summary>
    public static Binding Count = new Binding(1);

    /// <summary>
    /// Static handler: its result names the animation to play, as the nested layout test checks.
    /// </summary>
    public static int Twice(int n)
    {
        return 2 * n;
    }
}

public class LayoutTests
{
    static string Data(string name)
    {
        return Path.Combine(AppContext.BaseDirectory, "Data", name);
    }

    /// <summary>
    /// Passes the local point through the sprite's world matrix, giving stage coordinates.
    /// </summary>
    static Point2D Screen(Sprite2D sprite, float x, float y)
    {
        var p = new Point2D();
        sprite.GetWorldMatrix().transform(x, y, p);
        return p;
    }

    [Fact]
    public void LayoutDrawsAndAnswersClickBindingAndAnimation()
    {
        TestHost.Start();
        Stage2D.Setup(new Point2D(1280, 720));
        TruetypeFont.registerTTF("fonts/DejaVuSans.ttf", "DejaVu");
        var layout = XmlLoader.loadFromAsset<LayoutTestContext>(Data("layout.xml"));
        Stage2D.I.AddChild(layout);
        // Two frames so the layout and its text are drawn before pixels are read.
        TestHost.Frames(2);

        var fill = Screen(layout.FirstChild, 50, 25);
        Assert.Equal(0x0000FFFFu, TestHost.Pixel((int)fill.x, (int)fill.y));
        var label = layout.TitleLabel;
        Assert.Equal("Hello", label.Text);
        var from = Screen(label, 0, 0);
        var to = Screen(label, label.GetNaturalWidth(), label.GetNaturalHeight());
        int red = 0;
        // Scans every second row of the label's natural box for pixels whose top byte is over 200
        // and third byte under 50; more than 100 such pixels means the text was drawn in that
        // colour.
        for (int x = (int)from.x; x < to.x; x++)
            for (int y = (int)from.y; y < to.y; y += 2)
                if (TestHost.Pixel(x, y) >> 24 > 200 && (TestHost.Pixel(x, y) >> 8 & 255) < 50)
                    red++;
        Assert.True(red > 100, "red text pixels: " + red);

        var button = Screen(layout.GetChildByNameRecursive("Button"), 50, 25);
        // Phase 0 then phase 2 at the same point make one click, which calls Pick once with the
        // layout's arguments.
        TestHost.Touch(0, button.x, button.y);
        TestHost.Touch(2, button.x, button.y);
        Assert.Equal(new[] { "2|a, b|True" }, layout.Calls);

        Binding.DispatchByTag("LayoutTest:Title", "Changed");
        Assert.Equal("Changed", label.Text);

        // Setting the stage's animation reaches the layout; Hidden's point is read before removal,
        // and the pixel after removal is still the last drawn frame because no frame runs in
        // between.
        Stage2D.I.Animation = "Show";
        TestHost.Frames(1);
        var hidden = Screen(layout.Hidden, 50, 25);
        layout.RemoveSelf();
        Assert.Equal(0x00FF00FFu, TestHost.Pixel((int)hidden.x, (int)hidden.y));
    }

    [Fact]
    public void BindingsAndNamesReachTheNearestContextThatHasThem()
    {
        Stage2D.Setup(new Point2D(1280, 720));
        // Extra load arguments are readable through Script.Arg: index 1 gives "x", and an index
        // past the end gives null.
        var layout = XmlLoader.loadFromAsset<LayoutTestContext>(Data("nested.xml"), 4, "x");
        Assert.Equal(("x", null), (Script.Arg(1), Script.Arg(2)));

        // The inner context has no Title: the outer one's binding and field are used.
        layout.Title.Value = "Outer";
        Assert.Equal("Outer", layout.TitleLabel.Text);
        // The static binding is found in the inner context, and its int shows as the text "5".
        InnerTestContext.Count.Value = 5;
        Assert.Equal("5", ((Label)layout.GetChildByNameRecursive("CountLabel")).Text);

        // A static handler's result 42 plays "Twice:42", which shows Hidden.
        Stage2D.I.AddChild(layout);
        // OnClick is called directly, with no touch; the layout is on the stage only while the
        // handler runs.
        var button = layout.GetChildByNameRecursive("Button");
        button.OnClick(button);
        layout.RemoveSelf();
        Assert.True(layout.Hidden.Visible);
    }

    [Fact]
    public void ListBindingBuildsOneRowPerItemBoundToIt()
    {
        Stage2D.Setup(new Point2D(1280, 720));
        var context = new LayoutTestContext();
        var container = new Group2D();
        context.AddChild(container);
        // Each item gets one row loaded from row.xml into the container; handlers in the rows
        // reach the context above the container.
        var list = new ListBinding { Container = container, XmlPath = Data("row.xml") };
        list.Value = new List<Dynamic> { new Dynamic { ["nick"] = "ann", ["money"] = 5L }, new Dynamic { ["nick"] = "bob", ["money"] = 7L } };

        var second = (Label)container.FirstChild.Next;
        Assert.Equal(("ann", "bob"), (((Label)container.FirstChild).Text, second.Text));
        // The click calls Pick with the second row's money and nick and false, giving
        // "7|bob|False".
        second.OnClick(second);
        Assert.Equal(new[] { "7|bob|False" }, context.Calls);

        // A new Value replaces the rows instead of adding to them: one item leaves one row.
        list.Value = new List<Dynamic> { new Dynamic { ["nick"] = "cem", ["money"] = 1L } };
        Assert.Equal("cem", ((Label)container.FirstChild).Text);
        Assert.Null(container.FirstChild.Next);
    }

    [Fact]
    public void AnimationKeysHoldBeforeTheFirstEaseBetweenAndStayAfterTheLast()
    {
        var root = XmlLoader.loadFromAsset<UISprite>(Data("anim.xml"));
        var box = root.GetChildByNameRecursive("Box");
        root.Animation = "Move";
        // Times are absolute clock values; at 1000 the box is still hidden and unmoved, so keys
        // hold their first state before the first ease.
        root.UpdateBehaviours(1000);
        Assert.Equal((false, 0f), (box.Visible, box.AnimX));

        root.UpdateBehaviours(1200);
        // At 1200 AnimX sits at 10 × backOut(0.5), halfway through an eased move to 10, while
        // scale is still 0.
        Assert.Equal((true, 10 * Ease.backOut(0.5f), 0f), (box.Visible, box.AnimX, box.AnimScale));

        root.UpdateBehaviours(1400);
        // After the last key the animation no longer writes AnimX, so the 3 set here survives the
        // 1500 update and scale rests at 1.
        box.AnimX = 3;
        root.UpdateBehaviours(1500);
        Assert.Equal((3f, 1f), (box.AnimX, box.AnimScale));
    }
}
