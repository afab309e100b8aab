/*
 * Checks the tutorial's touch blocker. The first test loads the tutorial layout on the shared host
 * and walks every value of TutorialScene.TutorialSteps in enum order, calling ProcessStep after
 * each check. At each step it compares the blocker's "pickstone" children with the sprites listed
 * in Holes and hit-tests inside and outside each hole. The second test checks that
 * BlockerLayer.AddHole splits the dim fill into pieces that tile the layer around the hole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velleza;
using Xunit;
using Yuzbir.Tutorial;
using Yuzbir.Ui;
using Steps = Yuzbir.Tutorial.TutorialScene.TutorialSteps;

public class TutorialTests
{
    /// <summary>
    /// Sprite names per step, in the order their pickstone children must appear; steps not listed
    /// expect no holes.
    /// </summary>
    static readonly Dictionary<Steps, string[]> Holes = new Dictionary<Steps, string[]>
    {
        [Steps.PickFromPlayer] = new[] { "THROWSTONE3GUIDE1" },
        [Steps.PutBack] = new[] { "THROWSTONE3GUIDE1" },
        [Steps.PickFromBoard1] = new[] { "BOARDSTONEZONE" },
        [Steps.OpenStones] = new[] { "OPENSERIAL" },
        [Steps.ThrowStone] = new[] { "STEP5TARGET", "STEP5SOURCE" },
        [Steps.PickFromBoard2] = new[] { "BOARDSTONEZONE" },
        [Steps.OpenSet] = new[] { "STEP8TARGET", "STEP8SOURCE" },
        [Steps.OpenRun] = new[] { "STEP10TARGET", "STEP10SOURCE" },
        [Steps.TakeOkeyFromGround] = new[] { "OPENUSEFUL" },
        [Steps.OpenRun2] = new[] { "STEP11TARGET", "STEP11SOURCE" },
        [Steps.ThrowStoneFinish] = new[] { "STEP12SOURCE", "GOSTERGEZONE" },
    };

    /// <summary>
    /// Each step cuts a hole over each sprite it names (widened by 4 each side, raised by 1): a
    /// touch at its centre reaches the table below, one in the corner hits the blocker.
    /// </summary>
    [Fact]
    public void ProcessStepWalksEveryStepAndCutsItsHoles()
    {
        TestHost.Start();
        Stage2D.Setup(new Point2D(1280, 720));
        var scene = (TutorialScene)Scene2D.GotoByLayout("layout/tutorial.scene.xml");
        TestHost.Frames(2);
        foreach (Steps step in Enum.GetValues(typeof(Steps)))
        {
            // The scene must move one step per ProcessStep call, so the enum order has to match
            // the order the scene walks.
            Assert.Equal(step, (Steps)scene.CurrentStep);
            string[] names = Holes.GetValueOrDefault(step, new string[0]);
            var cut = new List<Sprite2D>();
            for (var c = scene.BLOCKER.FirstChild; c != null; c = c.Next)
                if (c.Name == "pickstone")
                    cut.Add(c);
            // Only children named "pickstone" are counted, so holes left over from the previous
            // step would make this count too high.
            Assert.Equal(names.Length, cut.Count);
            for (int i = 0; i < names.Length; i++)
            {
                var target = (UISprite)scene.GetChildByNameRecursive(names[i]);
                var p = target.ToCoordinateSystem(scene.BLOCKER, 0, 0);
                // Both sides are truncated to int, so fractional positions that differ by less
                // than one still pass.
                Assert.Equal((int)(p.x - 4), (int)cut[i].X);
                Assert.Equal((int)(p.y - 1), (int)cut[i].Y);
                var centre = new Point2D();
                // The sprite's local centre goes through its world matrix to give the point passed
                // to Stage2D.I.HitTest.
                target.GetWorldMatrix().transform(target.Width / 2, target.Height / 2, centre);
                var hit = Stage2D.I.HitTest(centre.x, centre.y);
                // The hit must be neither the blocker nor a direct child of it, so the touch
                // passes through the hole.
                Assert.True(hit != scene.BLOCKER && hit.Parent != scene.BLOCKER, step + " " + names[i]);
            }
            // Point (2, 2) must hit a direct child of the blocker, so no step may cut a hole over
            // that corner.
            Assert.Same(scene.BLOCKER, Stage2D.I.HitTest(2, 2).Parent);
            scene.ProcessStep();
        }
        Scene2D.Goto(null);
    }

    /// <summary>
    /// The pieces left around a hole cover the 100x100 layer once everywhere but in the hole.
    /// </summary>
    [Theory]
    [InlineData(40, 40, 20, 20, 8)]
    [InlineData(0, 0, 20, 20, 3)]
    [InlineData(40, 0, 20, 20, 5)]
    [InlineData(90, 40, 20, 20, 5)]
    public void AddHoleSplitsTheDimFillAroundTheHole(int x, int y, int w, int h, int pieces)
    {
        // With a centred 20x20 hole, 8 pieces surround it; at a corner 3 remain, and on one edge 5
        // remain. The case at (90, 40) runs 10 past the right edge and still gives 5, so the part
        // outside the layer is dropped.
        var blocker = new BlockerLayer { Width = 100, Height = 100 };
        blocker.Rebuild();
        blocker.AddHole(x, y, w, h, "hole");
        var fills = new List<Fill>();
        for (var c = blocker.FirstChild; c != null; c = c.Next)
            if (c is Fill)
                fills.Add((Fill)c);
        Assert.Equal(pieces, fills.Count);
        // Odd sample points never land on the even hole edges used here.
        for (int px = 1; px < 100; px += 2)
            for (int py = 1; py < 100; py += 2)
            {
                bool inHole = px >= x && px < x + w && py >= y && py < y + h;
                // Half-open ranges: each sample must lie in exactly one fill outside the hole and
                // in none inside it, which rules out both gaps and overlaps.
                int covering = fills.Count(f => px >= f.X && px < f.X + f.Width && py >= f.Y && py < f.Y + f.Height);
                Assert.Equal(inHole ? 0 : 1, covering);
            }
    }
}
