/*
 * Checks the world-camera session that WorldPass runs while upscaling. It covers render sizes, the
 * jittered projection, texture mip bias, command buffers and screen-space scaling, and what is put
 * back when the upscaler is turned off or the camera is destroyed. Private helpers for Halton
 * samples, projection planes, matrix product and inverse are reached by reflection. Most tests
 * pick a mode, run frames, and then read WorldPass.Readback or objects in the scene.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ForgeFrameGen.Tests;

public class WorldPassTests
{
    /// <summary>
    /// The local player's world camera, the one the session upscales.
    /// </summary>
    private static Camera WorldCamera => ForgeCore.Players.Local.FPSCamera.m_camera;

    /// <summary>
    /// Invokes a private static WorldPass method by reflection and casts its result.
    /// </summary>
    private static T Call<T>(string name, params object[] args) =>
        (T)typeof(WorldPass).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void SessionUpscalesTheWorldCameraAndStopPutsEverythingBack()
    {
        Host.Level();
        Plugin.Mode.Value = DlssMode.Performance;
        Host.Frames(2);
        int evaluations = DlssBridge.Evaluations;
        Host.Frames(3);
        var readback = WorldPass.Readback();
        foreach (var part in new[] { "active=True", "render=1280x720 output=2560x1440", "target=1280x720", "clusters=1280x720", "hudApply=off",
                     "presenting=True", "mipTextures=3", "stackAA=None playerAA=TemporalAntialiasing", "fovLate=0/" })
            Assert.Contains(part, readback);
        // Evaluations rise by one per frame while the session runs, so three frames add 3.
        Assert.Equal(evaluations + 3, DlssBridge.Evaluations);
        // Each world texture is offset by -2 from its own bias (0 to -2, 0.25 to -1.75, -0.5 to
        // -2.5), while the icons texture keeps 0.
        Assert.Equal((-2f, -1.75f, -2.5f, 0f), (Host.Texture("world 0").mipMapBias, Host.Texture("world 1").mipMapBias, Host.Texture("world 2").mipMapBias, Host.Texture("icons 0").mipMapBias));
        Assert.Contains("ForgeFrameGen DLSS", WorldPass.CommandBuffers());
        Assert.Contains("world: 1280x720", WorldPass.Probe());

        // Turning the upscaler off ends the session and puts back the biases, the buffer, the
        // player's anti-aliasing and an unjittered projection.
        Plugin.Upscaler.Value = UpscalerMethod.Off;
        Host.Frames(1);
        readback = WorldPass.Readback();
        foreach (var part in new[] { "active=False", "target=screen", "clusters=2560x1440", "hudApply=none", "presenting=False", "mipTextures=0", "stackAA=none playerAA=TemporalAntialiasing" })
            Assert.Contains(part, readback);
        Assert.True(WorldCamera.GetComponent<UI_Apply>().enabled);
        Assert.Equal(UnityEngine.Rendering.PostProcessing.PostProcessLayer.Antialiasing.TemporalAntialiasing,
            ForgeCore.Players.Local.FPSCamera.postProcessing.m_ppLayer.antialiasingMode);
        Assert.Equal((0f, 0.25f, -0.5f), (Host.Texture("world 0").mipMapBias, Host.Texture("world 1").mipMapBias, Host.Texture("world 2").mipMapBias));
        Assert.DoesNotContain("ForgeFrameGen DLSS", WorldPass.CommandBuffers());
        // m02 carries the horizontal jitter, so 0 means no jitter is left.
        Assert.Equal(0f, WorldCamera.projectionMatrix.m02);
        Assert.Contains("world: none", WorldPass.Probe());
    }

    [Fact]
    public void SessionStopsWhenTheCameraGoes()
    {
        Host.Level();
        Plugin.Mode.Value = DlssMode.Balanced;
        Host.Frames(2);
        // Destroying the camera ends the session on the next frame: the mip-bias list is emptied
        // and the clustered lights go back to the full 2560 width.
        UnityEngine.Object.Destroy(WorldCamera.gameObject);
        Host.Frames(1);
        Assert.Contains("active=False", WorldPass.Readback());
        Assert.Equal(0, MipBias.Count);
        Assert.Equal(2560, ClusteredRendering.Current.m_width);
    }

    [Fact]
    public void EachModeRendersAtItsShareOfTheScreen()
    {
        Host.Level();
        // Each size is the 2560x1440 output divided by the mode's ratio and rounded; for example
        // Quality gives 2560/1.5 = 1706.67, which rounds to 1707, and 1440/1.5 = 960, while
        // UltraPerformance gives 2560/3 = 853.33, which rounds to 853.
        var sizes = new Dictionary<DlssMode, string>
        {
            [DlssMode.DLAA] = "2560x1440", [DlssMode.Quality] = "1707x960", [DlssMode.Balanced] = "1485x835",
            [DlssMode.Performance] = "1280x720", [DlssMode.UltraPerformance] = "853x480",
        };
        foreach (var (mode, size) in sizes)
        {
            WorldPass.SetMode(mode.ToString());
            Host.Frames(1);
            Assert.Contains($"render={size} output=2560x1440 phases=8 target={size}", WorldPass.Readback());
        }
    }

    [Fact]
    public void ProjectionJittersOverEightHaltonPhases()
    {
        Host.Level();
        Plugin.Mode.Value = DlssMode.Performance;
        var offsets = new List<float>();
        // Nine frames, so the eight-phase sequence wraps once.
        for (int i = 0; i < 9; i++)
        {
            Host.Frames(1);
            var jittered = WorldCamera.projectionMatrix;
            // m02 times half the 1280 render width turns the jitter into pixels, and 0.5 minus
            // that gives the sample; a sample of 0.25 comes from m02 = 0.25 * 2 / 1280.
            offsets.Add(MathF.Round(0.5f - jittered.m02 * 1280 / 2f, 4));
        }
        float[] halton = [0.5f, 0.25f, 0.75f, 0.125f, 0.625f, 0.375f, 0.875f, 0.0625f];
        // The starting phase is read from the first offset, because the Host.Level setup may
        // already have advanced it before the loop.
        int phase = Array.IndexOf(halton, offsets[0]);
        Assert.Equal(Enumerable.Range(phase, 9).Select(i => halton[i % 8]), offsets);
        Assert.Equal(1f / 3f, Call<float>("Halton", 1, 3), 5);
        // 5 in base 3 is "12"; mirroring its digits gives 2/3 + 1/9.
        Assert.Equal(2f / 3f + 1f / 9f, Call<float>("Halton", 5, 3), 5);
    }

    [Fact]
    public void PlanesProductAndInverseReadUnityMatrices()
    {
        Host.Level();
        var projection = WorldCamera.projectionMatrix;
        // Planes gives the near and far planes and the vertical field of view in radians, which
        // converts to 60 degrees here.
        var (near, far, fov) = Call<(float, float, float)>("Planes", projection);
        Assert.Equal((0.1f, 60f), (MathF.Round(near, 4), MathF.Round(fov * 180f / MathF.PI, 3)));
        Assert.InRange(far, 999f, 1001f);
        // A view that flips z and translates by (3, -2, 5).
        var view = new Matrix4x4 { m00 = 1, m11 = 1, m22 = -1, m33 = 1, m03 = 3, m13 = -2, m23 = 5 };
        var point = new Vector4(1, 2, -7, 1);
        // Product(a, b) must match applying b first and then a.
        var both = Call<Matrix4x4>("Product", projection, view) * point;
        var each = projection * (view * point);
        Assert.Equal((each.x, each.y, each.z, each.w), (both.x, both.y, both.z, both.w));
        var back = Call<Matrix4x4>("Inverse", view) * (view * point);
        Assert.Equal((1f, 2f, -7f), (back.x, back.y, back.z));
        // The all-zero matrix gives 0 in m00.
        Assert.Equal(0f, Call<Matrix4x4>("Inverse", new Matrix4x4()).m00);
    }

    [Fact]
    public void MipBiasLeavesInterfaceTexturesAndBiasesTheGameChanged()
    {
        Host.Level();
        Plugin.Upscaler.Value = UpscalerMethod.Off;
        MipBias.Apply(-1f);
        // Apply shifts world textures from their own bias (0.25 - 1 = -0.75) and leaves interface
        // textures alone.
        Assert.Equal((-1f, -0.75f, 0f), (Host.Texture("world 0").mipMapBias, Host.Texture("world 1").mipMapBias, Host.Texture("icons 1").mipMapBias));
        Host.Texture("world 1").mipMapBias = 5f;
        // World 1's bias was changed to 5 by the game, so that value becomes its new base: 5 - 2 =
        // 3; world 0 is offset from its saved 0, giving -2 rather than -3.
        MipBias.Apply(-2f);
        Assert.Equal((-2f, 3f), (Host.Texture("world 0").mipMapBias, Host.Texture("world 1").mipMapBias));
        Host.Texture("world 2").mipMapBias = 7f;
        // Restore returns world 1 to the base of 5 recorded at the last Apply and keeps world 2's
        // later change to 7.
        MipBias.Restore();
        Assert.Equal((0f, 5f, 7f), (Host.Texture("world 0").mipMapBias, Host.Texture("world 1").mipMapBias, Host.Texture("world 2").mipMapBias));
        Assert.Equal(0, MipBias.Count);
    }

    [Fact]
    public void ScreenPointsAndTheLitVolumeScaleOnlyForTheWorldCamera()
    {
        Host.Level();
        Plugin.Mode.Value = DlssMode.Performance;
        Host.Frames(2);
        var other = new GameObject("other").AddComponent<Camera>();
        other.targetTexture = new RenderTexture(1280, 720, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        var ahead = new Vector3(0, 0, 10);
        // The world camera's projection is still this frame's jittered one: within a screen pixel.
        var world = WorldCamera.WorldToScreenPoint(ahead, Camera.MonoOrStereoscopicEye.Mono);
        Assert.InRange(world.x, 1279f, 1281f);
        Assert.InRange(world.y, 719f, 721f);
        Assert.InRange(WorldCamera.WorldToScreenPoint(ahead).x, 1279f, 1281f);
        // A camera drawing into its own 1280x720 texture is not scaled, so its centre is at 640.
        Assert.Equal(640f, MathF.Round(other.WorldToScreenPoint(ahead).x));
        var volume = WorldCamera.GetComponent<PreLitVolume>();
        // The lit volume takes the render size while Screen.width stays at the output width.
        Assert.Equal((1280, 720, 2560), (volume.m_width, volume.m_height, Screen.width));
        UnityEngine.Object.Destroy(other.gameObject);

        Plugin.Upscaler.Value = UpscalerMethod.Off;
        Host.Frames(1);
        // With the session over, the point still lands at 1280 and the volume is back to full
        // size.
        Assert.Equal(1280f, MathF.Round(WorldCamera.WorldToScreenPoint(ahead).x));
        Assert.Equal((2560, 1440), (volume.m_width, volume.m_height));
    }
}
