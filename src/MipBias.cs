using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Il2CppInterop.Runtime;
using ForgeCore;

namespace ForgeFrameGen;

/// <summary>Raises every loaded texture's mip bias for the upscaled mode, so level of detail
/// follows the output resolution rather than the lower render resolution.</summary>
internal static class MipBias
{
    /// <summary>The textures the pass raised, by pointer, with the bias each had before.</summary>
    private static System.Collections.Generic.Dictionary<nint, (Texture2D texture, float was)>
        Biased = new();
    /// <summary>The mip bias the pass applies over every texture's own.</summary>
    private static float _bias;

    /// <summary>How many textures the last Apply raised.</summary>
    internal static int Count => Biased.Count;

    /// <summary>The textures that sprites draw from: the game's interface text and icons, which
    /// are left at their own bias. Rebuilt per Apply.</summary>
    private static readonly System.Collections.Generic.HashSet<nint> Interface = new();

    /// <summary>Raises every mipmapped, non-interface texture's bias by bias over the value it
    /// had, remembering that value.</summary>
    /// <param name="bias">The mode's correction (0 at DLAA).</param>
    internal static void Apply(float bias)
    {
        // A zero bias, as at DLAA, means putting every raised texture back rather than raising by
        // nothing.
        if (bias == 0) { Restore(); return; }
        var stopwatch = Stopwatch.StartNew();
        // This set is rebuilt each pass because sprites loaded since the last Apply must be
        // excluded too.
        Interface.Clear();
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Sprite>()))
        {
            var texture = o.TryCast<Sprite>()?.texture;
            if (texture != null) Interface.Add(texture.Pointer);
        }
        // Only textures found in this pass carry into the new map. A texture no longer found drops
        // out of it.
        var next = new System.Collections.Generic.Dictionary<nint, (Texture2D texture, float was)>(Biased.Count);
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>()))
        {
            var t = o.TryCast<Texture2D>();
            // A texture with one mip level or none has no level of detail to shift.
            if (t == null || t.mipmapCount <= 1) continue;  // nothing to bias
            // A record counts only while its wrapper has not been collected. Otherwise the texture
            // is treated as new.
            var known = Biased.TryGetValue(t.Pointer, out var rec) && !rec.texture.WasCollected;
            if (Interface.Contains(t.Pointer))
            {
                // An interface texture: give back what an earlier pass raised, if it is still ours.
                if (known && Math.Abs(t.mipMapBias - (rec.was + _bias)) < 0.0001f) t.mipMapBias = rec.was;
                continue;
            }
            if (!known)
                rec = (t, t.mipMapBias);
            else if (Math.Abs(t.mipMapBias - (rec.was + _bias)) >= 0.0001f)
                rec = (t, t.mipMapBias);                    // a new value: adopt it
            next[t.Pointer] = rec;
            t.mipMapBias = rec.was + bias;
        }
        Biased = next;
        // _bias is updated only after the loop, because the comparisons above need the previous
        // pass's bias.
        _bias = bias;
        if (ForgeCore.Log.Developer) Plugin.Info.LogInfo(
            $"Mip bias {bias:F3} on {Biased.Count} textures in {stopwatch.ElapsedMilliseconds} ms");
    }

    /// <summary>Puts every remembered texture back, skipping any whose bias has since changed
    /// away from the raised value.</summary>
    internal static void Restore()
    {
        foreach (var rec in Biased.Values)
        {
            var t = rec.texture;
            // WasCollected is checked first, before the wrapper is touched.
            if (t.WasCollected || t == null) continue;
            // A bias the game changed since the raise is left as it is. The 0.0001 tolerance
            // absorbs float rounding.
            if (Math.Abs(t.mipMapBias - (rec.was + _bias)) < 0.0001f) t.mipMapBias = rec.was;
        }
        Biased.Clear();
        _bias = 0f;
    }
}
