using UnityEngine;

namespace ForgeFrameGen;

internal static partial class ScreenSpace
{
    /// <summary>The WorldToScreenPoint postfix: the routed camera's point, in render pixels, is
    /// scaled to the output's; every other camera's point stays native.</summary>
    private static void Scale(Camera __instance, ref Vector3 __result)
    {
        if (__instance.Pointer != _camera) return;
        __result.x *= _x;
        __result.y *= _y;
    }
}
