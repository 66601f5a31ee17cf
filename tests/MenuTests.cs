/*
 * Checks the text and behaviour of the upscale menu. Row hints follow what the bridge reports as
 * running, not just the stored settings, and they update only after frames run. Clicks and Choose
 * apply a setting at once, while disabled rows take no click and leave the setting alone.
 * UIKit.Reset brings every setting back to its default.
 */
using Xunit;

namespace ForgeFrameGen.Tests;

public class MenuTests
{
    /// <summary>
    /// One string per menu row; the menu has eight.
    /// </summary>
    private static string[] Rows() => UpscaleMenu.Rows().Split('\n');

    [Fact]
    public void RowsAndHintsFollowTheBridge()
    {
        Host.Level("NVIDIA 40 566.36 on");
        Plugin.Upscaler.Value = UpscalerMethod.Off;
        var rows = Rows();
        Assert.Equal(8, rows.Length);
        Assert.EndsWith("(enabled) - Off: no upscaler and no frame generation; the game's own anti-aliasing runs.", rows[0]);
        // With the upscaler off, every row after the first is disabled.
        Assert.All(rows[1..], row => Assert.Contains("(disabled)", row));
        Assert.DoesNotContain("<missing", UpscaleMenu.Rows());

        Plugin.Upscaler.Value = UpscalerMethod.Auto;
        // Before any frame has run, the frame-generation row stays disabled even though the
        // upscaler is now Auto, because nothing has run yet.
        Assert.EndsWith("(disabled) - Frame generation cannot run until the upscaler has run.", Rows()[5]);
        // After two frames the hints describe what is actually running.
        Host.Frames(2);
        rows = Rows();
        Assert.EndsWith("- NVIDIA® DLSS runs.", rows[0]);
        Assert.EndsWith("(enabled) - Model M, and model L in the Ultra Performance mode.", rows[2]);
        Assert.Contains("[Off] | Auto | NVIDIA® DLSS | AMD FSR™ (enabled) - A generated frame", rows[4]);
        Assert.Contains("(enabled) - Low latency with DLSS Frame Generation.", rows[6]);

        Host.Level("NVIDIA 30 520.10 on");
        Plugin.Upscaler.Value = UpscalerMethod.DLSS;
        Host.Frames(2);
        rows = Rows();
        // Driver 520.10 is below the 531.18 floor, so the requested upscaler falls back and the
        // hint names both versions.
        Assert.EndsWith("- NVIDIA® DLSS cannot run on this PC (the NVIDIA driver 520.10 is older than 531.18, the oldest it takes); AMD FSR™ runs instead.", rows[0]);
        Assert.EndsWith("(disabled) - Only while NVIDIA® DLSS runs.", rows[2]);
        Assert.EndsWith("- AMD FSR™ Frame Generation gets the picture without the HUD. Turn it off if the HUD flickers or doubles.", rows[5]);
        Assert.EndsWith("(disabled) - Runs with DLSS Frame Generation only, not with AMD FSR™ Frame Generation.", rows[7]);

        Plugin.Upscaler.Value = UpscalerMethod.Auto;
        Plugin.FrameGeneration.Value = FrameGenerationMethod.DLSS;
        Host.Frames(2);
        rows = Rows();
        // Under Auto the same fallback is reported with an "Auto:" prefix, and the
        // frame-generation request falls back too.
        Assert.EndsWith("- Auto: NVIDIA® DLSS cannot run on this PC (the NVIDIA driver 520.10 is older than 531.18, the oldest it takes); AMD FSR™ runs instead.", rows[0]);
        Assert.EndsWith("- DLSS Frame Generation cannot run on this PC (the NVIDIA driver is too old); AMD FSR™ Frame Generation runs instead.", rows[4]);
    }

    [Fact]
    public void ClicksApplyAtOnceDisabledRowsTakeNoneAndResetRestores()
    {
        Host.Level();
        Host.Frames(1);
        // Click(row, column) picks column 4 of row 2, Performance, and returns that row with the
        // choice in brackets.
        Assert.StartsWith("2 Mode: DLAA | Quality | Balanced | [Performance]", ForgeUI.UIKit.Click(2, 4));
        Host.Frames(1);
        // Performance renders at half of 2560x1440 in each direction.
        Assert.Contains("render=1280x720", WorldPass.Readback());
        // A click on a disabled row is refused and the preset keeps its value.
        Assert.Equal("row 3 is disabled", ForgeUI.UIKit.Click(3, 2));
        Assert.Equal(DlssPreset.Auto, Plugin.Preset.Value);
        ForgeUI.UIKit.Click(6, 1);
        Assert.Contains("upscaler=FSR running=FSR mode=Performance", UpscaleMenu.Choose("FSR"));
        // The "fg:" prefix routes the name to the frame-generation setting instead of the upscaler
        // or the mode.
        UpscaleMenu.Choose("fg:Auto");
        Assert.Contains("mode=UltraPerformance generation=Auto", UpscaleMenu.Choose("UltraPerformance"));
        // An unknown name throws, and the mode chosen just before stays in place.
        Assert.Throws<ArgumentException>(() => UpscaleMenu.Choose("Fastest"));
        Assert.Equal(DlssMode.UltraPerformance, Plugin.Mode.Value);

        ForgeUI.UIKit.Reset();
        // The defaults after Reset: Auto upscaler, DLAA, frame generation off, HUD in generated
        // frames on, and no frame limit.
        Assert.Equal((UpscalerMethod.Auto, DlssMode.DLAA, FrameGenerationMethod.Off, true, 0),
            (Plugin.Upscaler.Value, Plugin.Mode.Value, Plugin.FrameGeneration.Value, Plugin.HudInGeneratedFrames.Value, Plugin.FrameLimit.Value));
        Assert.StartsWith("page=Video\n1 Upscaler: [Auto]", UpscaleMenu.Show(1));
        Assert.Equal("windows: 4", UpscaleMenu.Show(9));
        Assert.Equal("closed", UpscaleMenu.Show(-1));
    }
}
