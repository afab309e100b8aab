using System.Collections.Generic;
using Velleza;
using Xunit;

public class SpriteTests
{
    /// <summary>
    /// A 100x100 group at (100, 100) on the stage holding a 50x50 fill at its top-left corner.
    /// </summary>
    static (Group2D group, Fill fill) Tree()
    {
        Stage2D.Setup(new Point2D(1280, 720));
        var group = new Group2D { Pivot = "0,0", X = 100, Y = 100, Width = 100, Height = 100 };
        var fill = new Fill { Pivot = "0 0", Width = 50, Height = 50 };
        group.AddChild(fill);
        Stage2D.I.AddChild(group);
        return (group, fill);
    }

    static void Press(Sprite2D sprite, float x, float y)
    {
        var p = new Point2D();
        sprite.GetWorldMatrix().transform(x, y, p);
        Input.dispatchPointer(Input.PointerDown, p.x, p.y);
        Input.dispatchPointer(Input.PointerUp, p.x, p.y);
    }

    [Fact]
    public void PointerEventsBubbleFromHitSpriteUntilStopPropagation()
    {
        var (group, fill) = Tree();
        var events = new List<string>();
        fill.OnPointerDown = s => events.Add("fill down " + (s == fill));
        group.OnPointerDown = s => events.Add("group down " + (s == fill));
        group.OnClick = s => events.Add("group click");
        Press(fill, 10, 10);
        Assert.Equal(new[] { "fill down True", "group down True", "group click" }, events);

        events.Clear();
        fill.StopPropagation = true;
        Press(fill, 10, 10);
        Assert.Equal(new[] { "fill down True" }, events);
        group.RemoveSelf();
    }

    [Fact]
    public void FillDrawsItsColourWhereTheTreePlacesIt()
    {
        TestHost.Start();
        var (group, fill) = Tree();
        fill.Color = 0xFFFF0000;
        group.Scale = 2;
        TestHost.Frames(1);
        var p = new Point2D();
        fill.GetWorldMatrix().transform(45, 45, p);
        Assert.Equal(0xFF0000FFu, TestHost.Pixel((int)p.x, (int)p.y));
        Assert.NotEqual(0xFF0000FFu, TestHost.Pixel((int)p.x + 20, (int)p.y + 20));
        group.RemoveSelf();
    }

    [Fact]
    public void HitTestTakesTopVisibleInteractiveSprite()
    {
        var (group, fill) = Tree();
        var top = new Fill { Pivot = "0,0", Width = 50, Height = 50 };
        group.AddChild(top);
        var p = new Point2D();
        fill.GetWorldMatrix().transform(10, 10, p);
        Assert.Same(top, Stage2D.I.HitTest(p.x, p.y));
        top.Visible = false;
        Assert.Same(fill, Stage2D.I.HitTest(p.x, p.y));
        fill.Interactive = false;
        Assert.Same(group, Stage2D.I.HitTest(p.x, p.y));
        group.RemoveSelf();
    }

    [Fact]
    public void InvalidationStretchesClampsThenSnaps()
    {
        var (group, fill) = Tree();
        fill.Snap = UISprite.SnapEnum.BottomRight;
        fill.Margin = "-10";
        fill.Stretch = UISprite.DirectionEnum.Horizontal;
        fill.MaxWidth = 80;
        Stage2D.I.OnUpdate();
        Assert.Equal(80, fill.Width);
        Assert.Equal(100 - 10 - 80, fill.X);
        Assert.Equal(100 - 10 - 50, fill.Y);

        // A sprite waiting for invalidation snaps with it, not at once.
        var waiting = new Fill { Pivot = "0,0", Width = 20, Height = 20, Margin = "5" };
        group.AddChild(waiting);
        waiting.Snap = UISprite.SnapEnum.TopLeft;
        Assert.Equal(0, waiting.X);
        Stage2D.I.OnUpdate();
        Assert.Equal(5, waiting.X);
        group.RemoveSelf();
    }

    [Fact]
    public void InitRunsOnceWhenTheSpriteFirstReachesTheStage()
    {
        Stage2D.Setup(new Point2D(1280, 720));
        var child = new CountingSprite();
        var parent = new CountingSprite();
        parent.AddChild(child);
        Assert.Equal(0, child.Inits);
        Stage2D.I.AddChild(parent);
        Stage2D.I.AddChild(parent);
        Assert.Equal((1, 1), (parent.Inits, child.Inits));
        parent.RemoveSelf();
        Assert.True(child.IsDisposed);
    }

    [Fact]
    public void BehaviourGetsTimeSinceItsFirstUpdateUntilItReturnsFalse()
    {
        var sprite = new Sprite2D();
        var behaviour = new StopAfter();
        sprite.AddBehaviour(behaviour);
        sprite.UpdateBehaviours(1000);
        sprite.UpdateBehaviours(1100);
        sprite.UpdateBehaviours(1300);
        sprite.UpdateBehaviours(1400);
        Assert.Equal(new[] { 0f, 100f, 300f }, behaviour.Times);
    }

    class CountingSprite : Sprite2D
    {
        public int Inits;

        public override void Init()
        {
            Inits++;
        }
    }

    class StopAfter : Behaviour
    {
        public List<float> Times = new List<float>();

        public override bool Update(float time)
        {
            Times.Add(time);
            return time < 200;
        }
    }
}
