/*
 * Checks how DlssBridge picks the upscaler and frame generation, how it warns about fallbacks, and
 * how it hands blocks to the native library. Most tests start a level on a described card with
 * Host.Level, set a Plugin setting, and read back the bridge's choice, its reason and the log.
 * They share static state: Host's level, the Plugin settings, the bridge's Status and its rings.
 * So each test that needs a card starts its own level, while the ring test only reads block
 * addresses and headers.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static ForgeFrameGen.DlssBridge;

namespace ForgeFrameGen.Tests;

public class BridgeTests
{
    /// <summary>
    /// Starts a level on the given card and sets the upscaler setting. It then returns the method
    /// Upscaler() resolves to and whether that was a fallback.
    /// </summary>
    private static (UpscalerMethod, bool) Choice(string card, UpscalerMethod picked)
    {
        Host.Level(card);
        Plugin.Upscaler.Value = picked;
        return (Upscaler().method, Upscaler().fellBack);
    }

    [Fact]
    public void UpscalerFollowsTheAutoRuleAndFallsBackWithItsReason()
    {
        // An empty card string counts as not NVIDIA, so Auto settles on FSR without calling it a
        // fallback; a 10-series NVIDIA card below gets FSR from Auto the same way.
        Assert.Equal((UpscalerMethod.FSR, false), Choice("", UpscalerMethod.Auto));
        Assert.Equal("Auto: AMD FSR, as this is not an NVIDIA card", Upscaler().reason);
        Assert.Equal((UpscalerMethod.DLSS, false), Choice("NVIDIA 40 566.36 on", UpscalerMethod.Auto));
        Assert.Equal((UpscalerMethod.FSR, false), Choice("NVIDIA 10 566.36 on", UpscalerMethod.Auto));
        Assert.Equal((UpscalerMethod.FSR, false), Choice("NVIDIA 40 566.36 on", UpscalerMethod.FSR));
        Assert.Equal((UpscalerMethod.Off, false), Choice("NVIDIA 40 566.36 on", UpscalerMethod.Off));
        // An explicit DLSS pick that cannot run is a fallback, unlike Auto choosing FSR on its
        // own.
        Assert.Equal((UpscalerMethod.FSR, true), Choice("AMD 7000 24.12 on", UpscalerMethod.DLSS));
        Assert.Contains("picked NVIDIA DLSS, which cannot run on this PC (this is not an NVIDIA card)", Upscaler().reason);
        // Auto wants DLSS on a 40-series card, so a driver that is too old turns it into a
        // fallback; DlssMissing gives the reason with the found and the needed driver versions.
        Assert.Equal((UpscalerMethod.FSR, true), Choice("NVIDIA 40 522.25 on", UpscalerMethod.Auto));
        Assert.Contains("Auto wanted NVIDIA DLSS, which cannot run on this PC (the NVIDIA driver 522.25 is older than 531.18", Upscaler().reason);
        Assert.Equal((Missing.Driver, 522.25, 531.18), DlssMissing());
    }

    [Fact]
    public void FrameGenerationFallsBackOnlyFromAWantedDlss()
    {
        (FrameGenerationMethod?, FrameGenerationMethod, Missing) Generation(string card, FrameGenerationMethod picked)
        {
            Host.Level(card);
            Plugin.FrameGeneration.Value = picked;
            return (FrameGenerationFallback(), GenerationMethod(), FrameGenerationDlssMissing().missing);
        }
        // The fallback is null when nothing wanted DLSS, as with Auto on a 30-series or non-NVIDIA
        // card. An explicit DLSS pick on that same 30-series card reports DLSS as the method it
        // fell from. The missing reason is reported even when FSR is picked.
        Assert.Equal((null, FrameGenerationMethod.DLSS, Missing.Runs), Generation("NVIDIA 40 566.36 on", FrameGenerationMethod.Auto));
        // The same card with its last field off makes Auto fall back from DLSS, with Scheduling as
        // the reason.
        Assert.Equal((FrameGenerationMethod.DLSS, FrameGenerationMethod.FSR, Missing.Scheduling), Generation("NVIDIA 40 566.36 off", FrameGenerationMethod.Auto));
        Assert.Equal((null, FrameGenerationMethod.FSR, Missing.Gpu), Generation("NVIDIA 30 566.36 on", FrameGenerationMethod.Auto));
        Assert.Equal((FrameGenerationMethod.DLSS, FrameGenerationMethod.FSR, Missing.Gpu), Generation("NVIDIA 30 566.36 on", FrameGenerationMethod.DLSS));
        Assert.Equal((null, FrameGenerationMethod.FSR, Missing.NotNvidia), Generation("", FrameGenerationMethod.Auto));
        Assert.Equal((null, FrameGenerationMethod.FSR, Missing.Runs), Generation("NVIDIA 50 566.36 on", FrameGenerationMethod.FSR));
    }

    [Fact]
    public void FallbacksAreWarnedOnceUntilTheSettingChanges()
    {
        // The old driver and the off field make both DLSS paths fail, so every DLSS pick below
        // falls back.
        Host.Level("NVIDIA 40 522.25 off");
        Plugin.FrameGeneration.Value = FrameGenerationMethod.Auto;
        Host.Frames(1);
        var log = Host.LogFromNow();
        Plugin.Upscaler.Value = UpscalerMethod.DLSS;
        Plugin.FrameGeneration.Value = FrameGenerationMethod.DLSS;
        Host.Frames(3);
        // Going from a DLSS pick to Auto changes the reason, so that warning is logged once more;
        // frames with an unchanged setting add no repeats.
        Plugin.FrameGeneration.Value = FrameGenerationMethod.Auto;
        Host.Frames(2);
        Assert.Equal(1, Host.Count(log(), "framegen-upscaler-fallback: picked NVIDIA DLSS"));
        Assert.Equal(1, Host.Count(log(), "framegen-frame-generation-fallback: picked DLSS frame generation, which cannot run on this PC (the NVIDIA driver"));
        Assert.Equal(1, Host.Count(log(), "framegen-frame-generation-fallback: Auto wanted DLSS"));
        // Changing the upscaler shuts the native side down, and the bridge ends up running again
        // with the new Auto reason warned once.
        Plugin.Upscaler.Value = UpscalerMethod.Auto;
        Host.Frames(1);
        Assert.Contains("framegen-native: shut down", log());
        Assert.Equal(1, Host.Count(log(), "framegen-upscaler-fallback: Auto wanted NVIDIA DLSS"));
        Assert.Equal(State.Running, Status);
    }

    [Fact]
    public unsafe void RingsWrapAfterFourBlocksAndStampEach()
    {
        // Five requests from a ring of four blocks: the fifth reuses the first address. Each block
        // carries its size and version so the native side can check the layout.
        var frames = Enumerable.Range(0, 5).Select(_ => (nint)NextFrame()).ToArray();
        Assert.Equal(4, frames.Distinct().Count());
        Assert.Equal(frames[0], frames[4]);
        Assert.Equal((112u, AbiVersion), (((FrameParams*)frames[1])->Size, ((FrameParams*)frames[1])->Version));
        var generation = Enumerable.Range(0, 5).Select(_ => (nint)NextGenerationFrame()).ToArray();
        Assert.Equal((4, generation[0]), (generation.Distinct().Count(), generation[4]));
        Assert.Equal((424u, FrameGenerationVersion), (((FrameGenerationParams*)generation[2])->Size, ((FrameGenerationParams*)generation[2])->Version));
    }

    [Fact]
    public unsafe void NativeSideRefusesABlockOfAnotherLayout()
    {
        Host.Level();
        Host.Frames(1);
        var log = Host.LogFromNow();
        var frame = NextFrame();
        // A bad size on an otherwise valid evaluate block gets it refused. The initialize block
        // below has the 40 bytes its size field claims but the previous version.
        frame->Size = 100;
        Send(EventEvaluate, (nint)frame);
        var init = stackalloc uint[10];
        (init[0], init[1]) = (40, AbiVersion - 1);
        Send(EventInitialize, (nint)init);
        Host.Frames(1);
        Assert.Contains("refused the evaluate block: size 100 version 3, this library reads size 112 version 3", log());
        Assert.Contains("refused the initialize block: size 40 version 2", log());
        // After a refusal the bridge is Failed and the world pass inactive until Restart; two
        // frames after that it is Running again.
        Assert.Equal(State.Failed, Status);
        Assert.Contains("active=False", WorldPass.Readback());
        Restart();
        Host.Frames(2);
        Assert.Equal(State.Running, Status);
    }

    /// <summary>
    /// Puts the block in a plugin event on a fresh command buffer and executes it at once, so it
    /// reaches the native library through RenderEvent.
    /// </summary>
    private static void Send(int id, nint block)
    {
        var buffer = new CommandBuffer();
        buffer.IssuePluginEventAndData(RenderEvent, id, block);
        Graphics.ExecuteCommandBuffer(buffer);
    }
}
