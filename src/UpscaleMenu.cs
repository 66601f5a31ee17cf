/*
 * Builds the upscaling and frame-generation settings page and registers it with UIKit. Each row
 * reads and writes one Plugin config entry, and its enabled and hint callbacks query DlssBridge
 * each time they are evaluated. Upscaling and Off wrap those callbacks so every row except the
 * upscaler picker greys out and shows the off hint while the upscaler is off. Available can start
 * bridge initialization as a side effect. Show, Choose and Rows return plain strings that open the
 * game's settings page, set a value, or read the page back.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using CellMenu;
using ForgeUI;
using UnityEngine;

namespace ForgeFrameGen;

internal static class UpscaleMenu
{
    /// <summary>
    /// Used as the page key both when registering and in Rows, so the two lookups must agree.
    /// </summary>
    private const string Name = "Dlss";

    /// <summary>
    /// The array order is the row's option order; the mode row converts between option index and
    /// value through this array, so a Mode value not listed here gives index -1.
    /// </summary>
    private static readonly DlssMode[] Modes =
    [
        DlssMode.DLAA, DlssMode.Quality, DlssMode.Balanced,
        DlssMode.Performance, DlssMode.UltraPerformance
    ];

    private static readonly UIText NoDlss = UIText.Key("mode.unavailable");
    private static readonly UIText NoGeneration = UIText.Key("generation.unavailable");
    private static readonly UIText DlssOnly =
        UIText.Key("model.dlssonly");

    internal static void Load()
    {
        // Rows appear in this order. The generation row stays enabled while frame generation is on
        // even without the bridge, so it can still be switched off.
        List<SettingsRow> rows =
        [
            Choice(
                "upscaler.title",
                Plugin.Upscaler,
                () => DlssBridge.Loaded,
                UpscalerHint),

            new SettingsChoice(UIText.Key("mode.title"), [.. System.Array.ConvertAll(Modes,
                    static mode => UIText.Key("mode." + mode))],
                () => System.Array.IndexOf(Modes, Plugin.Mode.Value),
                index => Plugin.Mode.Value = Modes[index],
                Upscaling(Available), Dlss("mode.hint")),

            Choice(
                "model.title",
                Plugin.Preset,
                Upscaling(DlssRuns),
                Off(() => !Available() ? NoDlss : DlssRuns() ? ModelHints[(int)Plugin.Preset.Value] : DlssOnly)),

            Choice(
                "exposure.title",
                Plugin.Exposure,
                Upscaling(Available),
                Dlss("exposure.hint")),

            Choice(
                "generation.title",
                Plugin.FrameGeneration,
                Upscaling(() => Plugin.FrameGenerationOn || Bridged()),
                Off(GenerationStatus)),

            new SettingsToggle(UIText.Key("hud.title"),
                () => Plugin.HudInGeneratedFrames.Value,
                on => Plugin.HudInGeneratedFrames.Value = on,
                Upscaling(Bridged), Bridge("hud.hint", "hud.hint.fsr")),

            Choice(
                "reflex.title",
                Plugin.Reflex,
                Upscaling(Reflex),
                Bridge("reflex.hint", "reflex.fsr")),

            new SettingsChoice(UIText.Key("limit.title"),
                [.. System.Array.ConvertAll(Plugin.FrameLimits,
                    static limit => limit == 0
                        ? UIText.Key("limit.off")
                        : UIText.Key("limit.fps", limit))],
                () => System.Array.IndexOf(Plugin.FrameLimits,
                    Plugin.FrameLimit.Value),
                index => Plugin.FrameLimit.Value =
                    Plugin.FrameLimits[index],
                Upscaling(Reflex), Bridge("limit.hint", "reflex.fsr"))
        ];

        // Reset is passed as the page's reset callback and must cover every entry used above.
        UIKit.Mod(Plugin.Id).AddSettings(Name, default(SettingsBlock), rows, Reset);
    }

    /// <summary>
    /// Builds a choice row over every value of an enum, ordered as Enum.GetValues returns them,
    /// with labels keyed by the title's prefix.
    /// </summary>
    private static SettingsChoice Choice<T>(
        string title,
        ConfigEntry<T> setting,
        System.Func<bool> enabled,
        System.Func<UIText> hint)
        where T : struct, System.Enum
    {
        T[] values = System.Enum.GetValues<T>();
        // The prefix runs up to and including the first dot, so "reflex.title" yields "reflex."
        // and a value named X gets the key "reflex.X"; a title with no dot gives IndexOf -1, hence
        // an empty prefix.
        string prefix = title[..(title.IndexOf('.') + 1)];
        return new SettingsChoice(UIText.Key(title), [.. System.Array.ConvertAll(values,
                value => UIText.Key(prefix + value))],
            () => System.Array.IndexOf(values, setting.Value),
            index => setting.Value = values[index],
            enabled, hint);
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so the inner predicate, which may be Available with its
    /// initialization side effect, runs only while the upscaler is on.
    /// </summary>
    private static System.Func<bool> Upscaling(System.Func<bool> enabled) =>
        () => Plugin.UpscalerOn && enabled();

    private static System.Func<UIText> Off(System.Func<UIText> hint) =>
        () => Plugin.UpscalerOn ? hint() : UpscalerOff;

    private static System.Func<UIText> Dlss(string key)
    {
        // The key is resolved once per row and reused on every hint evaluation.
        UIText text = UIText.Key(key);
        return Off(() => Available() ? text : NoDlss);
    }

    private static System.Func<UIText> Bridge(string key, string fsr)
    {
        UIText text = UIText.Key(key);
        UIText fsrText = UIText.Key(fsr);
        // Checks run in order: no bridge gives NoGeneration, an FSR backend gives the FSR-specific
        // text, and any other backend gives the normal text.
        return Off(() => !Bridged() ? NoGeneration : Backend() == (int)DlssBridge.BackendKind.FSR ? fsrText : text);
    }

    private static void Reset()
    {
        // Must list the same entries the rows edit, or Reset would leave some unchanged.
        foreach (ConfigEntryBase setting in new ConfigEntryBase[]
                 {
                     Plugin.Upscaler, Plugin.Mode, Plugin.Preset, Plugin.Exposure,
                     Plugin.FrameGeneration, Plugin.HudInGeneratedFrames, Plugin.Reflex,
                     Plugin.FrameLimit
                 })
        {
            setting.BoxedValue = setting.DefaultValue;
        }
    }

    internal static string Rows() => UIKit.Mod(Plugin.Id).SettingsReadback(Name);

    /// <summary>
    /// A negative window closes the menu; any other value opens the settings page and selects that
    /// window by index.
    /// </summary>
    internal static string Show(int window)
    {
        if (window < 0)
        {
            FocusStateManager.ExitMenu(true);
            return "closed";
        }

        FocusStateManager.EnterMenu(eCM_MenuPage.Settings, true);
        // page is null when the main menu layer is missing or the page is not a CM_PageSettings.
        CM_PageSettings page = GuiManager.MainMenuLayer?.GetPage(eCM_MenuPage.Settings)
            ?.TryCast<CM_PageSettings>();
        if (page is null)
            return "no settings page";
        // An out-of-range index reports how many windows exist instead of selecting one.
        if (window >= page.m_allSettingsWindows.Count)
            return "windows: " + page.m_allSettingsWindows.Count;
        page.ShowSettingsWindow(page.m_allSettingsWindows[window]);
        return "page=" + page.m_currentSubMenuId + "\n" + Rows();
    }

    /// <summary>
    /// Routes the string by order of tests. "fg:" plus a name sets frame generation, for example
    /// "fg:Auto" sets FrameGenerationMethod.Auto. Otherwise an UpscalerMethod name sets the
    /// upscaler, so a bare "Auto" never reaches the mode parse. Anything else must be a DlssMode
    /// name, or Enum.Parse throws.
    /// </summary>
    internal static string Choose(string row)
    {
        if (row.StartsWith("fg:"))
            Plugin.FrameGeneration.Value = System.Enum.Parse<FrameGenerationMethod>(row[3..]);
        else if (System.Enum.TryParse(row, out UpscalerMethod method))
            Plugin.Upscaler.Value = method;
        else
            Plugin.Mode.Value = System.Enum.Parse<DlssMode>(row);
        // The first tuple element is the method actually in use, reported as "running".
        var (running, _, _) = DlssBridge.Upscaler();
        return "upscaler=" + Plugin.Upscaler.Value + " running=" + running +
               " mode=" + Plugin.Mode.Value +
               " generation=" + Plugin.FrameGeneration.Value +
               " backend=" + DlssBridge.FrameGenerationBackend +
               " bridge=" + DlssBridge.PresentState +
               " status=" + GenerationStatus();
    }

    private static bool Available()
    {
        if (!DlssBridge.Loaded)
            return false;
        // Initialization is attempted only while the status is still Idle and the upscaler is
        // on, so showing the page with the upscaler off never starts it.
        if (DlssBridge.Status == DlssBridge.State.Idle && Plugin.UpscalerOn)
            DlssBridge.Initialize(Texture2D.whiteTexture);
        DlssBridge.State state = DlssBridge.Status;
        // Any state other than these three counts as available, including Idle when
        // initialization has not moved it.
        return state != DlssBridge.State.ForeignLibrary && state != DlssBridge.State.Unavailable &&
               state != DlssBridge.State.Failed;
    }

    private static bool Bridged() => DlssBridge.Bridged;

    private static int Backend() => DlssBridge.FrameGenerationBackend;

    /// <summary>
    /// The Reflex and frame-limit rows are enabled only with the bridge active on the Vulkan
    /// backend.
    /// </summary>
    private static bool Reflex() =>
        Bridged() && Backend() == (int)DlssBridge.BackendKind.Vulkan;

    private static bool DlssRuns() => Available() &&
                                      DlssBridge.Upscaler().method == UpscalerMethod.DLSS;

    /// <summary>
    /// Returns the first hint that applies: upscaler off, DLSS unavailable, no method running,
    /// running as chosen, then the two fallback cases.
    /// </summary>
    private static UIText UpscalerHint()
    {
        if (!Plugin.UpscalerOn)
            return UpscalerOff;
        if (!Available())
            return NoDlss;
        var (method, _, fellBack) = DlssBridge.Upscaler();
        if (method == UpscalerMethod.Off)
            return UpscalerText;
        if (!fellBack)
            return UIText.Key("upscaler.running", Brand(method));
        // DLSS running after a fallback means FSR was requested but missing, so the reason is the
        // FSR-missing text.
        if (method == UpscalerMethod.DLSS)
            return UIText.Key("upscaler.fallback",
                Brand(UpscalerMethod.FSR), Brand(method),
                Text("fsr.missing"));
        var (missing, driver, minimum) = DlssBridge.DlssMissing();
        // The driver-version wording, with both numbers, is used only when a driver version above
        // zero was reported; otherwise the generic text for the Missing value is used.
        string reason = missing == DlssBridge.Missing.Driver && driver > 0
            ? Text("dlss.missing.DriverVersion",
                driver, minimum)
            : MissingText(missing);
        // An explicitly chosen upscaler names both brands; the Auto setting gets the automatic
        // wording.
        return Plugin.Upscaler.Value != UpscalerMethod.Auto
            ? UIText.Key("upscaler.fallback",
                Brand(UpscalerMethod.DLSS), Brand(method),
                reason)
            : UIText.Key("upscaler.auto.fallback", reason);
    }

    /// <summary>
    /// With generation set, a missing GPU uses the frame-generation key; every other case uses
    /// "dlss.missing." plus the enum name.
    /// </summary>
    private static string MissingText(DlssBridge.Missing missing, bool generation = false) =>
        Text(generation && missing == DlssBridge.Missing.Gpu
            ? "dlssg.missing.Gpu" : "dlss.missing." + missing);

    private static string Text(string key, params object[] args) =>
        UIKit.Mod(Plugin.Id).Text(key, args);

    /// <summary>
    /// Any method other than FSR is branded as DLSS, including Off and Auto.
    /// </summary>
    private static string Brand(UpscalerMethod method) =>
        method == UpscalerMethod.FSR
            ? "AMD FSR™" : "NVIDIA® DLSS";

    private static string GenerationBrand(int backend) =>
        backend == (int)DlssBridge.BackendKind.FSR
            ? "AMD FSR™" : "NVIDIA® DLSS";

    /// <summary>
    /// The order matters: no bridge or no backend, then generation off, then fallback, then running
    /// or waiting.
    /// </summary>
    private static UIText GenerationStatus()
    {
        if (!DlssBridge.Bridged || Backend() == (int)DlssBridge.BackendKind.None)
            return NoGeneration;
        if (!Plugin.FrameGenerationOn)
            return UIText.Key("generation.hint");
        FrameGenerationMethod? fell = DlssBridge.FrameGenerationFallback();
        // An FSR fallback needs no reason. A DLSS fallback explains why DLSS frame generation is
        // missing, with wording that depends on whether Auto was chosen.
        if (fell != null)
            return fell == FrameGenerationMethod.FSR
                ? UIText.Key("generation.fallback.fsr")
                : UIText.Key(Plugin.FrameGeneration.Value == FrameGenerationMethod.Auto
                        ? "generation.auto.fallback"
                        : "generation.fallback.dlss",
                    MissingText(DlssBridge.FrameGenerationDlssMissing().missing, true));
        return UIText.Key(DlssBridge.Generating
            ? "generation.running" : "generation.waiting",
            GenerationBrand(Backend()));
    }

    /// <summary>
    /// Indexed by the preset's numeric value in the model row, which matches only when DlssPreset
    /// values run 0, 1, 2 and so on in declaration order.
    /// </summary>
    private static readonly UIText[] ModelHints = System.Array.ConvertAll(
        System.Enum.GetValues<DlssPreset>(),
        static model => UIText.Key("model.hint." + model));

    /// <summary>
    /// Declared after Load, yet static initializers finish before any method of the class runs, so
    /// the callbacks never see these fields unset.
    /// </summary>
    private static readonly UIText UpscalerText = UIText.Key("upscaler.hint");
    private static readonly UIText UpscalerOff = UIText.Key("upscaler.offhint");
}
