using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeFrameGen;

/// <summary>The bridge's native half: loading ForgeFrameGen.Native.dll, the choice of upscaler and
/// frame generator from the settings and the card's facts, the initialize event, and what the native
/// side reads back.</summary>
internal static unsafe partial class DlssBridge
{
    /// <summary>The frame-generation backends the native side reports: DLSS Frame Generation runs on
    /// the Vulkan one.</summary>
    internal enum BackendKind { None, FSR, Vulkan }

    /// <summary>The oldest NVIDIA driver DLSS takes, in hundredths (531.18).</summary>
    private const int MinimumDriver = 53118;

    private static delegate* unmanaged<int, int> _read;
    private static delegate* unmanaged<int, byte*, int, int> _text;
    private static delegate* unmanaged<int, int, void> _marker;
    private static delegate* unmanaged<int, int, int, void> _generation;

    /// <summary>Loads the native library from the plugin folder and starts the frame markers. Without
    /// it, Loaded stays false and the mod stays off.</summary>
    internal static void Load()
    {
        var path = Path.Combine(Plugin.Folder, Plugin.NativeFile);
        if (!NativeLibrary.TryLoad(path, out var library))
        {
            Plugin.Info.LogWarning($"{path} is missing or could not be loaded; the upscaler and frame generation stay off.");
            return;
        }
        RenderEvent = ((delegate* unmanaged<nint>)NativeLibrary.GetExport(library, "ForgeRenderEvent"))();
        RenderSubmitStartEvent = ((delegate* unmanaged<nint>)NativeLibrary.GetExport(library, "ForgeSubmitStartEvent"))();
        _read = (delegate* unmanaged<int, int>)NativeLibrary.GetExport(library, "ForgeRead");
        _text = (delegate* unmanaged<int, byte*, int, int>)NativeLibrary.GetExport(library, "ForgeText");
        _marker = (delegate* unmanaged<int, int, void>)NativeLibrary.GetExport(library, "ForgeMarker");
        _generation = (delegate* unmanaged<int, int, int, void>)NativeLibrary.GetExport(library, "ForgeGeneration");
        _frames = (FrameParams*)NativeMemory.AllocZeroed(Slots, (nuint)sizeof(FrameParams));
        _generationFrames = (FrameGenerationParams*)NativeMemory.AllocZeroed(Slots, (nuint)sizeof(FrameGenerationParams));
        Loaded = true;
        FrameMarkers.Load();
        ForgeCore.Frame.OnLateUpdate(Plugin.Id, Drain);
        ReportChoice();
    }

    /// <summary>The upscaler's state, as the native side answers.</summary>
    internal static State Status => Loaded ? (State)_read(0) : State.Idle;
    internal static int PresentState => Loaded ? _read(1) : 0;
    internal static int FrameGenerationBackend => Loaded ? _read(2) : 0;
    internal static bool Generating => Loaded && _read(3) != 0;
    internal static int Evaluations => Loaded ? _read(4) : 0;
    internal static string Counters() => Read(1, CountersBuffer);
    internal static string FrameGeneration() => Read(2, FrameGenerationBuffer);

    private static string Read(int what, byte[] buffer)
    {
        if (!Loaded) return "";
        fixed (byte* text = buffer)
            return Encoding.UTF8.GetString(text, Math.Clamp(_text(what, text, buffer.Length), 0, buffer.Length - 1));
    }

    /// <summary>Passes the native side's messages to the log, and a change of its state.</summary>
    private static void Drain()
    {
        for (string line; (line = Read(0, MessageBuffer)).Length > 0;)
            Plugin.Info.LogInfo("framegen-native: " + line);
        var state = Status;
        if (state == _reported) return;
        if (!_restarting || state != State.Idle)
            Plugin.Info.LogInfo($"framegen-bridge: {_reported} -> {state}");
        _restarting = false;
        _reported = state;
    }

    /// <summary>The card's facts as the native side reports them.</summary>
    private static (bool nvidia, int series, int driver, bool scheduling) Card() =>
        Loaded ? (_read(5) != 0, _read(6), _read(7), _read(8) != 0) : (false, 0, 0, false);

    private static string Reason(Missing missing, double driver, double minimum, bool generation) => missing switch
    {
        Missing.NotNvidia => "this is not an NVIDIA card",
        Missing.Gpu => generation ? "it needs an RTX 40 or 50 series card" : "it needs an NVIDIA RTX card",
        Missing.Driver => $"the NVIDIA driver {driver:0.00} is older than {minimum:0.00}, the oldest it takes",
        Missing.Scheduling => "Windows' hardware-accelerated GPU scheduling is off",
        _ => "it runs",
    };

    /// <summary>Why DLSS cannot run on this card, with the driver and the oldest driver it takes.</summary>
    internal static (Missing missing, double driver, double minimum) DlssMissing()
    {
        var (nvidia, series, driver, _) = Card();
        var missing = !nvidia ? Missing.NotNvidia : series < 20 ? Missing.Gpu : driver < MinimumDriver ? Missing.Driver : Missing.Runs;
        return (missing, driver / 100.0, MinimumDriver / 100.0);
    }

    /// <summary>Why DLSS Frame Generation cannot run: it also needs an RTX 40 or 50 series card and
    /// GPU scheduling on.</summary>
    internal static (Missing missing, string reason) FrameGenerationDlssMissing()
    {
        var (_, series, _, scheduling) = Card();
        var (missing, driver, minimum) = DlssMissing();
        if (missing == Missing.Runs && series < 40) missing = Missing.Gpu;
        if (missing == Missing.Runs && !scheduling) missing = Missing.Scheduling;
        return (missing, Reason(missing, driver, minimum, true));
    }

    /// <summary>The upscaler that runs, the reason line, and whether a DLSS that was picked, or that
    /// Auto wanted on an NVIDIA RTX card, fell back to FSR.</summary>
    internal static (UpscalerMethod method, string reason, bool fellBack) Upscaler()
    {
        var picked = Plugin.Upscaler.Value;
        if (!Loaded) return (UpscalerMethod.Off, Plugin.NativeFile + " is not loaded", false);
        if (picked == UpscalerMethod.Off) return (UpscalerMethod.Off, "the upscaler is Off", false);
        if (picked == UpscalerMethod.FSR) return (UpscalerMethod.FSR, "AMD FSR, as picked", false);
        var (missing, driver, minimum) = DlssMissing();
        if (missing == Missing.Runs)
            return (UpscalerMethod.DLSS, picked == UpscalerMethod.Auto ? "Auto: NVIDIA DLSS on this NVIDIA RTX card" : "NVIDIA DLSS, as picked", false);
        var reason = Reason(missing, driver, minimum, false);
        if (picked == UpscalerMethod.Auto && missing is Missing.NotNvidia or Missing.Gpu)
            return (UpscalerMethod.FSR, "Auto: AMD FSR, as " + reason, false);
        return (UpscalerMethod.FSR, $"{(picked == UpscalerMethod.Auto ? "Auto wanted" : "picked")} NVIDIA DLSS, which cannot run on this PC ({reason}); AMD FSR runs instead", true);
    }

    /// <summary>The picked, or Auto-wanted, frame-generation method that cannot run; null when none
    /// fell back. Auto wants DLSS on an NVIDIA RTX 40 or 50 series card.</summary>
    internal static FrameGenerationMethod? FrameGenerationFallback()
    {
        var picked = Plugin.FrameGeneration.Value;
        if (picked is FrameGenerationMethod.Off or FrameGenerationMethod.FSR) return null;
        var missing = FrameGenerationDlssMissing().missing;
        if (missing == Missing.Runs || picked == FrameGenerationMethod.Auto && missing is Missing.NotNvidia or Missing.Gpu) return null;
        return FrameGenerationMethod.DLSS;
    }

    /// <summary>The frame generator that runs while frame generation is on, by the Auto rule and its
    /// fallback; tells the native side its backend, the Reflex mode and the frame limit.</summary>
    internal static FrameGenerationMethod GenerationMethod()
    {
        ReportGenerationFallback();
        var method = Plugin.FrameGeneration.Value == FrameGenerationMethod.FSR || FrameGenerationDlssMissing().missing != Missing.Runs
            ? FrameGenerationMethod.FSR : FrameGenerationMethod.DLSS;
        _generation((int)(method == FrameGenerationMethod.DLSS ? BackendKind.Vulkan : BackendKind.FSR), (int)Plugin.Reflex.Value, Plugin.FrameLimit.Value);
        return method;
    }

    /// <summary>Ends frame generation's part on the native side.</summary>
    internal static void ReleaseFrameGeneration() => _generation((int)BackendKind.None, 0, 0);

    /// <summary>Sends a simulation marker for frame.</summary>
    internal static void Marker(int id, int frame) => _marker(id, frame);

    /// <summary>Sends the initialize event with an InitParams block (the texture, the library and
    /// data folders, the upscaler that runs) through a command buffer, as Restart sends its event.</summary>
    internal static void Initialize(Texture2D texture)
    {
        if (!Loaded) return;
        if (_init == 0) _init = (nint)NativeMemory.AllocZeroed((nuint)sizeof(InitParams));
        var p = (InitParams*)_init;
        Marshal.FreeCoTaskMem(p->LibraryFolder);
        Marshal.FreeCoTaskMem(p->DataFolder);
        *p = new InitParams
        {
            Size = (uint)sizeof(InitParams),
            Version = AbiVersion,
            AnyTexture = texture.GetNativeTexturePtr(),
            LibraryFolder = Marshal.StringToCoTaskMemUTF8(Plugin.Folder),
            DataFolder = Marshal.StringToCoTaskMemUTF8(Path.GetTempPath()),
            Method = (int)Upscaler().method,
        };
        var cb = new CommandBuffer { name = "ForgeFrameGen upscaler start" };
        cb.IssuePluginEventAndData(RenderEvent, EventInitialize, _init);
        Graphics.ExecuteCommandBuffer(cb);
        cb.Release();
        _initIssued = true;
        Drain();
        ReportChoice();
    }
}
