using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.PostProcessing;
using ForgeCore;

namespace ForgeFrameGen;

/// <summary>The native upscaler bridge: DLSS on an NVIDIA RTX card, AMD FSR everywhere else.
/// Loads ForgeFrameGen.Native.dll from the plugin folder and sends it the initialize, evaluate,
/// shutdown and frame-generation events. This mod is not an NVIDIA or AMD product.</summary>
internal static partial class DlssBridge
{
    /// <summary>The version of the frame parameter block the native side reads.</summary>
    internal const uint AbiVersion = 3;
    /// <summary>
    /// These event ids are passed to the native render-event callback and must match the numbers
    /// the native side switches on.
    /// </summary>
    internal const int EventInitialize = 1;
    internal const int EventEvaluate = 2;
    internal const int EventShutdown = 3;
    internal const int EventFrameGeneration = 4;
    /// <summary>
    /// This is stamped into every FrameGenerationParams.Version. Raise it together with any change
    /// to that struct's layout.
    /// </summary>
    internal const uint FrameGenerationVersion = 2;
    private const int FrameGenerationSize = 424;
    /// <summary>
    /// Each ring holds four blocks, so a block is written again four Next calls later. The render
    /// thread must have read it by then.
    /// </summary>
    private const int Slots = 4;

    /// <summary>A frame's parameters as one block, in the layout the native side reads.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal unsafe struct FrameParams
    {
        /// <summary>
        /// The Size and Version fields are stamped by NextFrame. Fields must keep this order and
        /// type, since the native side reads the block by offset.
        /// </summary>
        public uint Size;
        public uint Version;
        public nint Color;
        public nint Depth;
        public nint Motion;
        public nint Output;
        public uint RenderWidth, RenderHeight, OutputWidth, OutputHeight;
        public float JitterX, JitterY, MotionScaleX, MotionScaleY;
        /// <summary>
        /// Flags are ints rather than bools so each keeps a fixed four-byte size across the
        /// boundary.
        /// </summary>
        public int Reset;
        public int Hdr;
        public int DepthInverted;
        public int Quality;
        public int Exposure;
        public int Preset;
        public float CameraNear, CameraFar, CameraFov;
    }

    /// <summary>A frame's frame-generation parameters as one block, in the layout the native
    /// side reads.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal unsafe struct FrameGenerationParams
    {
        public uint Size;
        public uint Version;
        public int Frame;
        public int Enabled;
        public nint Depth;
        public nint Motion;
        public nint Hudless;
        public nint HudOnBlack;
        public nint HudOnWhite;
        public uint RenderWidth, RenderHeight, OutputWidth, OutputHeight;
        public Matrix4x4 ViewToClip;
        public Matrix4x4 ClipToView;
        public Matrix4x4 ClipToPrevClip;
        public Matrix4x4 PrevClipToClip;
        public float JitterX, JitterY, MotionScaleX, MotionScaleY;
        public Vector3 CameraPosition, CameraUp, CameraRight, CameraForward;
        public float CameraNear, CameraFar, CameraFov, CameraAspect;
        public int Reset;
        public int DepthInverted;
        public int FlipRows;
        public int EncodeSrgb;
    }

    /// <summary>Why an upscaler or frame generator cannot run on this PC.</summary>
    internal enum Missing
    {
        /// <summary>
        /// Zero means the method can run. Every other value names why it cannot.
        /// </summary>
        Runs = 0,
        NotNvidia,
        Driver,
        Gpu,
        Scheduling,
        Windows,
        Failed,
        OtherCard,
    }

    /// <summary>Where the bridge is now.</summary>
    internal enum State
    {
        /// <summary>
        /// Idle is zero, so a fresh or zeroed state reads as Idle.
        /// </summary>
        Idle = 0,
        Ready,
        Running,
        Unavailable,
        Failed,
        ForeignLibrary,
    }

    /// <summary>
    /// This is a native function pointer and stays zero until the native library is loaded. Restart
    /// issues its shutdown through it.
    /// </summary>
    internal static nint RenderEvent { get; private set; }
    internal static nint RenderSubmitStartEvent { get; private set; }
    internal static bool Loaded { get; private set; }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct InitParams
    {
        public uint Size;
        public uint Version;
        /// <summary>
        /// These are native pointers, not managed strings or objects. Whatever they point to must
        /// stay alive until the initialize event has run.
        /// </summary>
        public nint AnyTexture;
        public nint LibraryFolder;
        public nint DataFolder;
        public int Method;
    }

    /// <summary>The native quality mode a setting reads as: DLAA is quality mode 5 (Native
    /// AA); the rest are DLSS's native quality modes (the same order as
    /// NVSDK_NGX_PerfQuality_Value).</summary>
    internal static int Quality(DlssMode mode) => mode switch
    {
        DlssMode.Quality => 2,
        DlssMode.Balanced => 1,
        DlssMode.Performance => 0,
        DlssMode.UltraPerformance => 3,
        _ => 5,                      // DLAA: the Native-AA quality-mode value
    };

    /// <summary>The model kind a setting reads as: Auto leaves the choice to the mode (model M,
    /// model L in the Ultra Performance mode); the native's own kind numbers otherwise.</summary>
    internal static int Preset(DlssPreset preset) => preset switch
    {
        DlssPreset.K => 11,
        DlssPreset.M => 13,
        DlssPreset.L => 12,
        _ => 0,                      // Auto: the native resolves it from the mode
    };

    /// <summary>
    /// These are unmanaged rings of Slots blocks each, indexed only through NextFrame and
    /// NextGenerationFrame.
    /// </summary>
    private static unsafe FrameParams* _frames;
    private static unsafe FrameGenerationParams* _generationFrames;
    private static int _nextSlot;
    private static int _nextGenerationSlot;
    /// <summary>
    /// This is set once the initialize event has gone out. Restart clears it so the next frame
    /// initializes again.
    /// </summary>
    private static bool _initIssued;
    private static nint _init;
    private static int _pickedAt;
    /// <summary>The frame-generation mode whose fallback was already reported, if any.</summary>
    private static FrameGenerationMethod? _generationFallbackWarned;
    /// <summary>True while Restart() waits for the render thread to end the upscaler: the Off
    /// that ends it is its own doing, and the bridge log must not report it as the game's.</summary>
    private static bool _restarting;

    /// <summary>Takes the next frame-generation block from the ring and stamps its size and
    /// version.</summary>
    internal static unsafe FrameGenerationParams* NextGenerationFrame()
    {
        var p = _generationFrames + _nextGenerationSlot;
        // The slot wraps 0, 1, 2, 3, 0, and so on.
        _nextGenerationSlot = (_nextGenerationSlot + 1) % Slots;
        p->Size = (uint)sizeof(FrameGenerationParams);
        p->Version = FrameGenerationVersion;
        return p;
    }

    /// <summary>Ends the bridge and starts it again on the next frame, for a config reload.</summary>
    internal static void Restart()
    {
        if (!Loaded || !_initIssued) return;            // Off and Unavailable have nothing to end
        _initIssued = false;
        _restarting = true;                             // the Off that follows is the reload's own
        _reportedChoice = null;                         // the choice line follows the card again
        _fallbackWarned = false;                        // a new config may be answered again
        // Shutdown is queued on the render thread through a command buffer, the same path the
        // other native events take.
        var cb = new CommandBuffer { name = "ForgeFrameGen upscaler stop" };
        cb.IssuePluginEventAndData(RenderEvent, EventShutdown, nint.Zero);
        Graphics.ExecuteCommandBuffer(cb);
        cb.Release();
    }

    /// <summary>Takes the next frame's parameter block from the render-thread ring and stamps
    /// its size and version; the caller fills the per-frame fields.</summary>
    internal static unsafe FrameParams* NextFrame()
    {
        var p = _frames + _nextSlot;
        // The slot wraps the same way as the generation ring, independently of it.
        _nextSlot = (_nextSlot + 1) % Slots;
        p->Size = (uint)sizeof(FrameParams);
        p->Version = AbiVersion;
        return p;
    }

    /// <summary>The last reported choice line, and whether its fallback warning was given.</summary>
    private static string? _reportedChoice;
    private static bool _fallbackWarned;

    private static void ReportGenerationFallback()
    {
        var generation = FrameGenerationFallback();
        // There is one warning per FrameGeneration value. Changing the setting lets a fallback be
        // reported again, and a null fallback reports nothing.
        if (generation == null || Plugin.FrameGeneration.Value == _generationFallbackWarned) return;
        _generationFallbackWarned = Plugin.FrameGeneration.Value;
        var generationReason = generation == FrameGenerationMethod.DLSS
            ? FrameGenerationDlssMissing().reason : "see the bridge's error lines above";
        Plugin.Info.LogWarning($"framegen-frame-generation-fallback: " +
            $"{(Plugin.FrameGeneration.Value == FrameGenerationMethod.Auto ? "Auto wanted " : "picked ")}{generation} frame generation, which cannot run on this PC ({generationReason}); " +
            $"{(generation == FrameGenerationMethod.DLSS ? "AMD FSR" : "DLSS")} frame generation runs instead.");
    }

    private static void ReportChoice()
    {
        var (method, reason, fellBack) = Upscaler();
        // An unchanged reason string is never logged twice in a row.
        if (reason == _reportedChoice) return;
        _reportedChoice = reason;
        // The fallback warning is given at most once until Restart clears _fallbackWarned. Later
        // fallback reasons reach the log only in developer mode.
        if (fellBack && !_fallbackWarned)
            Plugin.Info.LogWarning($"framegen-upscaler-fallback: {reason}");
        _fallbackWarned |= fellBack;
        if (ForgeCore.Log.Developer)
            Plugin.Info.LogInfo($"framegen-upscaler-selected: {method}; {reason}");
    }

    /// <summary>Scratch for the bridge's global result lines.</summary>
    private static readonly byte[] MessageBuffer = new byte[1024];
    private static readonly byte[] MissingBuffer = new byte[512];
    private static readonly byte[] FrameGenerationBuffer = new byte[512];
    private static readonly byte[] CountersBuffer = new byte[1024];

    /// <summary>Whether the bridge has committed a frame on the DLSS path.</summary>
    internal static bool Bridged => PresentState == (int)State.Running;

    private static State _reported = State.Idle;

    private static bool _developer = true;
}
