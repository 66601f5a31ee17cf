/*
 * Checks the frame-generation state the bridge reports as play, menus and display settings change.
 * Each step changes a setting or the screen, runs a frame or more, and reads DlssBridge and
 * WorldPass. The second test checks that per-frame markers and submits reach the native side once
 * per frame.
 */
using UnityEngine;
using Xunit;

namespace ForgeFrameGen.Tests;

public class FrameGenerationTests
{
    [Fact]
    public void GeneratesWhileThePlayerPlaysAndPausesOtherwise()
    {
        Host.Level("NVIDIA 40 566.36 on");
        Plugin.FrameGeneration.Value = FrameGenerationMethod.Auto;
        Plugin.Reflex.Value = ReflexMode.Boost;
        Plugin.FrameLimit.Value = 144;
        // A snapshot of the counters, used later to show that the native side did work during the
        // frames.
        var counters = DlssBridge.Counters();
        Host.Frames(2);
        Assert.StartsWith("backend=Vulkan generating=yes reflex=Boost limit=144", DlssBridge.FrameGeneration());
        Assert.Contains("hudMeasured=True", WorldPass.Readback());
        Assert.NotEqual(counters, DlssBridge.Counters());

        // With a menu page open, generation pauses; closing the menu lets it resume.
        UpscaleMenu.Show(1);
        Host.Frames(1);
        Assert.Contains("generating=no", DlssBridge.FrameGeneration());
        UpscaleMenu.Show(-1);
        Host.Frames(1);
        Assert.True(DlssBridge.Generating);
        // Switching to exclusive fullscreen stops generation.
        Screen.SetResolution(2560, 1440, FullScreenMode.ExclusiveFullScreen);
        Host.Frames(1);
        Assert.False(DlssBridge.Generating);

        // With the other card string the backend falls back to FSR, and the HUD is no longer
        // measured in the readback.
        Host.Level("NVIDIA 40 566.36 off");
        Plugin.FrameGeneration.Value = FrameGenerationMethod.Auto;
        Host.Frames(2);
        Assert.StartsWith("backend=FSR generating=yes", DlssBridge.FrameGeneration());
        Assert.Contains("hudMeasured=False", WorldPass.Readback());
        // Frame generation needs the upscaler, so turning the upscaler off leaves backend 0 and
        // nothing generating.
        Plugin.Upscaler.Value = UpscalerMethod.Off;
        Host.Frames(1);
        Assert.Equal((0, false), (DlssBridge.FrameGenerationBackend, DlssBridge.Generating));
    }

    [Fact]
    public void MarkersAndSubmitsReachTheNativeSideEachFrame()
    {
        Host.Level();
        Host.Frames(1);
        // Keeps only the markers= and submits= tokens from the counter string.
        string Markers() => DlssBridge.Counters().Split(' ').Where(c => c.StartsWith("markers=") || c.StartsWith("submits=")).Aggregate((a, b) => a + " " + b);
        var before = Markers();
        Host.Frames(3);
        // Splits on space, '=' and '/' and keeps the integers, so "submits=10/12" gives 10 and 12.
        int[] Numbers(string text) => text.Split(' ', '=', '/').Where(p => int.TryParse(p, out _)).Select(int.Parse).ToArray();
        // Every number grows by exactly 3 over three frames, one per frame.
        Assert.Equal(Numbers(before).Select(n => n + 3), Numbers(Markers()));
        Assert.EndsWith("frame=" + Time.frameCount, DlssBridge.FrameGeneration());
    }
}
