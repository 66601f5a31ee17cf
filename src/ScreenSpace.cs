using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using ForgeCore;

namespace ForgeFrameGen;

/// <summary>While the world renders below the screen's size, the HUD markers that follow world
/// positions must sit where they point, and the screen passes that stayed native must reach
/// world positions they could not see.</summary>
internal static partial class ScreenSpace
{
    /// <summary>
    /// These are the output/render ratios. A value of 1 means no scaling.
    /// </summary>
    private static float _x = 1f, _y = 1f;
    /// <summary>The camera whose WorldToScreenPoint is being routed; some other camera's call is
    /// left native.</summary>
    private static nint _camera = nint.Zero;
    private static int _renderWidth, _renderHeight;
    /// <summary>
    /// _failed is never cleared, so after one failed attempt Patch does nothing for the rest of the
    /// session.
    /// </summary>
    private static bool _patched, _failed, _volume;
    private static MethodBase? _single, _eye, _collect, _width, _height;

    /// <summary>Patches the screen-point, volume and screen-size methods on first use; a failure
    /// is reported once and not tried again.</summary>
    private static void Patch()
    {
        if (_patched || _failed) return;
        try
        {
            // One Scale postfix serves both WorldToScreenPoint overloads.
            var parts = new[] { new HookPart(null, new HarmonyMethod(typeof(ScreenSpace), nameof(Scale))) };
            _single = AccessTools.Method(typeof(Camera), nameof(Camera.WorldToScreenPoint), new[] { typeof(Vector3) });
            _eye = AccessTools.Method(typeof(Camera), nameof(Camera.WorldToScreenPoint),
                new[] { typeof(Vector3), typeof(Camera.MonoOrStereoscopicEye) });
            _collect = AccessTools.Method(typeof(PreLitVolume), nameof(PreLitVolume.CollectCommands));
            // The Screen.width and height getters are patched everywhere, but they change their
            // result only while _volume is set inside CollectCommands.
            _width = AccessTools.PropertyGetter(typeof(Screen), nameof(Screen.width));
            _height = AccessTools.PropertyGetter(typeof(Screen), nameof(Screen.height));
            Hooks.Own(Plugin.Id, _single, parts);
            Hooks.Own(Plugin.Id, _eye, parts);
            Hooks.Own(Plugin.Id, _collect, new[]
            {
                // Screen.width/height inside PreLitVolume.CollectCommands shrink to the world's
                // size for the pass.
                new HookPart(new HarmonyMethod(typeof(ScreenSpace), nameof(EnterVolume)),
                    new HarmonyMethod(typeof(ScreenSpace), nameof(LeaveVolume))),
            });
            Hooks.Own(Plugin.Id, _width, new[] { new HookPart(null, new HarmonyMethod(typeof(ScreenSpace), nameof(Width))) });
            Hooks.Own(Plugin.Id, _height, new[] { new HookPart(null, new HarmonyMethod(typeof(ScreenSpace), nameof(Height))) });
            // _patched is set only after all five hooks took. A throw part-way goes to the catch,
            // which takes off the ones that did.
            _patched = true;
        }
        catch (Exception e)
        {
            _failed = true;
            Unpatch();                                        // the ones that did take stop now
            Plugin.Logger.ErrorOnce("framegen-screen-points-unpatched",
                "Camera.WorldToScreenPoint, PreLitVolume.CollectCommands or Screen.width/height could not be " +
                "patched; while DLSS renders below the screen's resolution HUD markers that follow world " +
                "positions sit at the wrong place and distant surfaces lose their indirect light: " + e);
        }
    }

    private static void Unpatch()
    {
        try
        {
            foreach (var method in new[] { _single, _eye, _collect, _width, _height })
                if (method != null) Hooks.Disown(Plugin.Id, method);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("framegen-screen-points-not-released",
                "Camera.WorldToScreenPoint, PreLitVolume.CollectCommands or Screen.width/height could not be " +
                "taken off again: " + e);
        }
        _patched = _volume = false;                          // and handled once, whatever the result
    }

    /// <summary>Routes every WorldToScreenPoint on camera (in either overload) with frame's
    /// ratios.</summary>
    /// <param name="camera">The one camera the ratios apply to.</param>
    /// <param name="renderWidth">The pixels the world pass renders at.</param>
    /// <param name="renderHeight">The pixels the world pass renders at.</param>
    /// <param name="outputWidth">The scaled mode's output target's pixels (the screen's).</param>
    /// <param name="outputHeight">The scaled mode's output target's pixels (the screen's).</param>
    internal static void Route(Camera camera, int renderWidth, int renderHeight,
        int outputWidth, int outputHeight)
    {
        _camera = camera.Pointer;                       // other cameras' calls stay native
        (_renderWidth, _renderHeight) = (renderWidth, renderHeight);
        // For example, a 2560-pixel output over a 1280-pixel render gives 2.0, the Performance
        // mode's 50%.
        _x = outputWidth / (float)renderWidth;
        _y = outputHeight / (float)renderHeight;
        if (_x != 1f || _y != 1f) Patch();   // a scaled mode needs the patch; the screen's own size does not
        else if (_patched) Unpatch();
    }

    /// <summary>Stops routing: the native results again until the next switch.</summary>
    internal static void Clear()
    {
        // With _camera zero and ratios of 1, no camera's call is scaled, and the patches come off.
        _camera = nint.Zero;
        _x = _y = 1f;
        if (_patched) Unpatch();
    }

    private static void EnterVolume() => _volume = true;
    private static void LeaveVolume() => _volume = false;
    /// <summary>
    /// At Performance on a 2560x1440 screen, Screen.width reads 1280 inside CollectCommands and
    /// 2560 everywhere else.
    /// </summary>
    private static void Width(ref int __result) { if (_volume) __result = _renderWidth; }
    private static void Height(ref int __result) { if (_volume) __result = _renderHeight; }
}
