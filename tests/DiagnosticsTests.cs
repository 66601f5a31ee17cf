/*
 * Exercises the diagnostic calls on WorldPass and the frame-generation counter log, driving the
 * game through Host. Each test starts a level, advances frames and then compares the strings these
 * calls return. Host keeps one loaded game across tests, so anything a test changes has to be set
 * back before it ends.
 */
using UnityEngine;
using Xunit;

namespace ForgeFrameGen.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void DiagnosticsHoldTheirOwnRules()
    {
        Host.Level();
        Host.Frames(1);
        // Holding a buffer takes it off its camera event, so the listing that follows shows only
        // the lighting buffer.
        Assert.Equal("taken ForgeFrameGen DLSS from AfterImageEffects", WorldPass.HoldBuffer("ForgeFrameGen DLSS"));
        Assert.Equal("count=1 | BeforeLighting: [Clustered lights 32B]", WorldPass.CommandBuffers());
        Assert.Equal("no buffer named nothing", WorldPass.HoldBuffer("nothing"));
        // An empty name puts the held buffer back where it was, and the count returns to 2.
        Assert.EndsWith("count=2 | BeforeLighting: [Clustered lights 32B] | AfterImageEffects: [ForgeFrameGen DLSS 144B]", WorldPass.HoldBuffer(""));

        Assert.Equal("no live enemy", WorldPass.OutlineNearestEnemy());
        Game.AddEnemy(new Vector3(0, 0, 20));
        Game.AddEnemy(new Vector3(3, 0, 4)).name = "near";
        Game.AddEnemy(new Vector3(1, 0, 1)).Alive = false;
        // The enemy at (1,0,1) is closer but dead, so it is skipped; "near" at (3,0,4) is 5 away,
        // since 3² + 4² = 25, which beats the one at (0,0,20).
        Assert.StartsWith("outlined near look 3 1 4 distance 5 added=True", WorldPass.OutlineNearestEnemy());
        Assert.Equal("outline removed", WorldPass.OutlineNearestEnemy());

        Assert.Throws<ArgumentException>(() => WorldPass.SetMode("Fast"));
        Assert.Equal(DlssMode.DLAA, Plugin.Mode.Value);
        Assert.Equal("signs=1,-1,1,1", WorldPass.Signs(1, -1, 1, 1));
        Assert.StartsWith("flipRows=0 backend=FSR", WorldPass.FlipRows(0));
        // Puts signs and flip rows back to their defaults so later tests see the usual state.
        WorldPass.Signs(1, 1, 1, 1);
        WorldPass.FlipRows(1);
    }

    [Fact]
    public void CountersReachTheLogOnAStateChangeAndAtQuitInDeveloperMode()
    {
        Host.Level();
        Host.Frames(2);
        var log = Host.LogFromNow();
        ForgeCore.Log.Developer = true;
        Game.StartLevel(2560, 1440);
        Game.Quit();
        ForgeCore.Log.Developer = false;
        Game.Quit();
        // Two lines are expected, one for the level start and one for the first quit, both while
        // Developer is on; the quit after it is switched off adds none.
        Assert.Equal(2, Host.Count(log(), "[Info: Forge FrameGen] Frame generation so far: inits="));
    }
}
