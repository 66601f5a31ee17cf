using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.PostProcessing;
using ForgeCore;

namespace ForgeFrameGen;

/// <summary>Marks the start and end of each game update for the frame generator, and tells the
/// render thread which frame it is submitting.</summary>
internal static class FrameMarkers
{
    /// <summary>The marker ids the bridge reads.</summary>
    private const int SimulationStart = 0, SimulationEnd = 1;

    /// <summary>
    /// This keeps the frame count read in Update, so the end marker and the submit event carry the
    /// same number even if LateUpdate sees another count.
    /// </summary>
    private static int _frame;

    /// <summary>Subscribes the two markers to ForgeCore's per-frame events.</summary>
    internal static void Load()
    {
        // Update brackets the start of the game's simulation and LateUpdate its end.
        Frame.OnUpdate(Plugin.Id, Start);
        Frame.OnLateUpdate(Plugin.Id, End);
    }

    /// <summary>Marks the start of the update, tagged with the frame it will render.</summary>
    private static void Start() => DlssBridge.Marker(SimulationStart, _frame = Time.frameCount);

    /// <summary>Marks the end of the update, and where the render thread's submission of this
    /// frame starts.</summary>
    private static void End()
    {
        DlssBridge.Marker(SimulationEnd, _frame);
        // The frame number travels as the event id, so the native callback learns which frame the
        // render thread is submitting.
        GL.IssuePluginEvent(DlssBridge.RenderSubmitStartEvent, _frame);
    }
}
