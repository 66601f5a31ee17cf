/*
 * Sets the mod up when BepInEx loads it. It binds every setting under the DLSS and Frame
 * Generation sections and moves an old config's Off mode across to the newer Upscaler setting. It
 * then starts the bridge, the world pass and the menu. The old file has to be read before any Bind
 * runs, because binding rewrites it. Other code reads the settings through the static entries and
 * the UpscalerOn and FrameGenerationOn shortcuts, which are null and throw until Load has assigned
 * them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ForgeCore;
using BepInLog = BepInEx.Logging.ManualLogSource;
using UnityEngine;

namespace ForgeFrameGen;

/// <summary>
/// BepInEx loads the plugin only alongside ForgeCore 1.0.4 or later, and Load calls ForgeCore's Log
/// on its first line.
/// </summary>
[BepInPlugin(Id, DisplayName, Version)]
[BepInDependency("EvtaNix.ForgeCore", ">=1.0.4")]
internal sealed class Plugin : BasePlugin
{
    internal const string Id = "EvtaNix.ForgeFrameGen";
    internal const string DisplayName = "Forge FrameGen";
    internal const string Version = "1.0.1";
    internal const string NativeFile = "ForgeFrameGen.Native.dll";
    internal const string DlssLibrary = "nvngx_dlss.dll";
    internal const string FsrLoader = "amd_fidelityfx_loader_dx12.dll";

    /// <summary>
    /// Logger is ForgeCore's log for this id; Info is BepInEx's own log source, which the bridge
    /// uses for its warning and info lines.
    /// </summary>
    internal static ModLog Logger { get; private set; } = null!;
    internal static BepInLog Info { get; private set; } = null!;

    /// <summary>
    /// Each entry holds the value read from the config file, or the given default when the file has
    /// none.
    /// </summary>
    internal static ConfigEntry<UpscalerMethod> Upscaler = null!;
    internal static ConfigEntry<DlssMode> Mode = null!;
    internal static ConfigEntry<DlssPreset> Preset = null!;
    internal static ConfigEntry<DlssExposure> Exposure = null!;
    internal static ConfigEntry<FrameGenerationMethod> FrameGeneration = null!;
    internal static ConfigEntry<bool> HudInGeneratedFrames = null!;
    internal static ConfigEntry<ReflexMode> Reflex = null!;
    internal static ConfigEntry<int> FrameLimit = null!;

    /// <summary>The frame rate limits the FrameLimit setting accepts; 0 is no limit.</summary>
    internal static readonly int[] FrameLimits = { 0, 30, 40, 50, 60, 72, 90, 120, 144, 165, 240 };

    /// <summary>
    /// Appended to each setting's description, so every entry tells the player that the same row
    /// sits in the game's video settings.
    /// </summary>
    private const string InSettings = " Also in the game's settings (Video, Advanced Graphics), where a change applies at once.";

    internal static string Folder { get; private set; } = "";
    internal static bool UpscalerOn => Upscaler.Value != UpscalerMethod.Off;
    internal static bool FrameGenerationOn => FrameGeneration.Value != FrameGenerationMethod.Off;

    public override void Load()
    {
        Logger = ForgeCore.Log.For(Id);
        Info = Log;
        // The plugin DLL's own directory, or an empty string when the assembly path has no
        // directory part.
        Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
        // Off was once a Mode value and now has its own setting; carry an old config across,
        // read before the entries rewrite the file.
        var modeWasOff = StoredModeOff(Config.ConfigFilePath);
        Upscaler = Config.Bind("DLSS", "Upscaler", UpscalerMethod.Auto, "Which upscaler runs the mode below. Auto: NVIDIA® DLSS on an NVIDIA RTX card, AMD FSR™ on every other card (FSR 4 on the AMD Radeon cards AMD lists for it, RX 7000 and 9000 series; FSR 3.1 elsewhere). DLSS or FSR: that one; when this card cannot run it, Auto is used and the settings row says so. Off: no upscaler and no frame generation; the game's own anti-aliasing runs. Frame generation has its own setting." + InSettings + " This mod is not an NVIDIA or AMD product.");
        Mode = Config.Bind("DLSS", "Mode", DlssMode.DLAA, "The upscaling mode. DLAA: anti-aliasing at your screen resolution (FSR's Native AA), in place of the game's own anti-aliasing. Quality, Balanced, Performance, UltraPerformance: the world renders at a lower resolution (about 67%, 58%, 50% and 33% of the screen's width and height) and the upscaler brings it up to the screen's; the HUD stays at full resolution. Not used while the upscaler is Off." + InSettings + " DLSS needs an NVIDIA RTX graphics card: RTX 40 and 50 series supported, RTX 20 and 30 series untested. FSR runs on any DirectX 12 card.");
        Preset = Config.Bind("DLSS", "Model", DlssPreset.Auto, "The DLSS model. Auto: model M, and model L in the Ultra Performance mode. K, M, L: that model in every mode. K is the lightest on the graphics card. M and L give a sharper, steadier picture with less ghosting and cost more, L the most; they run best on RTX 40 and 50 series cards." + InSettings);
        Exposure = Config.Bind("DLSS", "Exposure", DlssExposure.Auto, "How the upscaler learns how bright the picture is. Auto: it measures it. Fixed: it is told the picture is already exposed; try it if dark scenes ghost or flicker with Auto. By NVIDIA's guide only DLSS model K takes it; M and L measure the picture themselves." + InSettings);
        FrameGeneration = Config.Bind("Frame Generation", "Method", FrameGenerationMethod.Off, "A generated frame between every two rendered frames. Off; Auto: " +
            "NVIDIA\u00AE DLSS Frame Generation with NVIDIA\u00AE Reflex on an RTX 40 or 50 series card with Windows' hardware-accelerated GPU scheduling turned on, AMD FSR\u2122 Frame Generation on every other DirectX 12 card; DLSS or FSR: that one, " +
            "with either upscaler (when this PC cannot run it, Auto is used and the settings row says so). Changes apply at once, while the game runs. Runs while the upscaler is not Off (any mode, DLAA included), in windowed or borderless mode only, and pauses while the map or the menu is open or you use a terminal." + InSettings);
        HudInGeneratedFrames = Config.Bind("Frame Generation", "HudInGeneratedFrames", true, "Keeps the HUD and crosshair out of the interpolation: DLSS Frame Generation gets the HUD as its own layer and composites it, AMD FSR Frame Generation gets the picture without the HUD. Turn it off if the HUD flickers or doubles while frame generation runs." + InSettings);
        Reflex = Config.Bind("Frame Generation", "Reflex", ReflexMode.On, "NVIDIA\u00AE Reflex low latency, which runs with DLSS Frame Generation (not with AMD FSR Frame Generation). On, or Boost (On + Boost: keeps the graphics card's clock up for a little less delay at more power)." + InSettings);
        // AcceptableValueList limits FrameLimit to the values in FrameLimits, so a value such as
        // 100 is not accepted; the default 0 means no limit.
        FrameLimit = Config.Bind("Frame Generation", "FrameLimit", 0, new ConfigDescription(
            "Reflex frame rate limit, in frames a second; 0 is no limit. Runs with DLSS Frame Generation." + InSettings,
            new AcceptableValueList<int>(FrameLimits)));
        // This runs after the Bind calls because Upscaler must be a bound entry before its Value
        // can be set.
        if (modeWasOff)
        {
            Upscaler.Value = UpscalerMethod.Off;
            Log.LogWarning("The config's DLSS Mode was Off; the upscaler is now Off instead (Off moved from Mode to Upscaler).");
        }
        // The settings are bound before these start, so each of them can read its values from its
        // first call.
        DlssBridge.Load();
        WorldPass.Load();
        UpscaleMenu.Load();
    }

    /// <summary>Whether the first Mode line in the file's DLSS section is Off.</summary>
    private static bool StoredModeOff(string path)
    {
        // With no file yet there is no old setting to carry across.
        if (!File.Exists(path)) return false;
        var section = "";
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            // A header such as "[Frame Generation]" sets section to "Frame Generation", and every
            // later line belongs to it until the next header.
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
            // The text after "Mode" must lead to "=", so "Model = Auto" in the same section is
            // skipped because its remainder "l = Auto" starts with "l". "Mode = Off" trims to
            // "Off" after the first '=' and returns true, while "Mode = DLAA" returns false at
            // once, so only the first Mode line counts.
            if (section == "DLSS" && line.StartsWith("Mode") && line[4..].TrimStart().StartsWith("="))
                return line[(line.IndexOf('=') + 1)..].Trim() == "Off";
        }
        // The result is also false when the DLSS section has no Mode line.
        return false;
    }

    public override bool Unload() => false;
}
