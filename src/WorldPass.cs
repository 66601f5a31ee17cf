using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using ForgeCore;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace ForgeFrameGen;

internal static partial class WorldPass
{
#region Bridge

    /// <summary>
    /// Start adds and Stop removes _evaluate at this event, so both must use the same value or the
    /// removal misses the buffer.
    /// </summary>
    const CameraEvent EvaluateEvent = CameraEvent.AfterImageEffects;
    const DepthTextureMode InputTextures = DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
    static CommandBuffer _evaluate;
    /// <summary>
    /// Native handles of the world camera and the presenter; Stop zeroes _cameraPointer when the
    /// pass ends.
    /// </summary>
    static nint _cameraPointer, _presenterPointer;
    static RenderTargetIdentifier _colorId, _depthId, _motionId;
    /// <summary>
    /// Pixel scale of a one-pixel projection shift, filled by MeasureJitter; Start clears
    /// _jitterMeasured so it is measured again for each new camera.
    /// </summary>
    static float _jitterScaleX, _jitterScaleY;
    static bool _jitterMeasured;
    static bool _reversedDepth, _linearColour;
    /// <summary>
    /// Registration that swaps in the presenter's HUD; disposing it in Stop gives the HUD back to
    /// the game.
    /// </summary>
    static IDisposable _standIn;
    static Camera _camera, _presenter;
    static PostProcessLayer _layer;
    /// <summary>
    /// The player's post-processing anti-aliasing mode, saved so Stop can put it back after TAA was
    /// forced off.
    /// </summary>
    static PostProcessLayer.Antialiasing _layerMode;
    static UI_Apply _hud, _presentHud;
    static Material _hudMaterial;
    /// <summary>
    /// _world and the three inputs are at render resolution, while _output and the two HUD captures
    /// are at output resolution.
    /// </summary>
    static RenderTexture _world, _color, _depth, _motion, _output;
    static RenderTexture _hudOnBlack, _hudOnWhite;
    static nint _colorPointer, _depthPointer, _motionPointer, _outputPointer;
    static nint _hudOnBlackPointer, _hudOnWhitePointer;
    static DlssMode _mode;
    static int _renderWidth, _renderHeight, _outputWidth, _outputHeight, _jitterIndex;
    static bool _active, _reset, _presenting, _measureHud, _jittered;
    static IDisposable _preCull;
    /// <summary>
    /// CountLateFieldOfView compares the camera's field of view with this value and counts the
    /// frames that differ in _fovLate out of _fovFrames.
    /// </summary>
    static float _fovAtPreCull;
    static int _fovFrames, _fovLate;
    static Matrix4x4 _previousViewToClip, _previousWorldToView;
    static bool _hasPrevious;
    static CommandBuffer _held;
    static CameraEvent _heldAt;
    static ForgeVisual.OutlineHandle _outline;

    static readonly int DepthTextureId = Shader.PropertyToID("_CameraDepthTexture");
    static readonly int MotionTextureId = Shader.PropertyToID("_CameraMotionVectorsTexture");
    static readonly RenderTargetIdentifier CameraTargetId = new(BuiltinRenderTextureType.CameraTarget);
    /// <summary>
    /// One delegate instance, handed to StandInForHud in Start.
    /// </summary>
    static readonly Func<RenderTexture> PresentedFrameStep = PresentedFrame;
    static int _phases = 8;
    /// <summary>
    /// Time.frameCount is never -1, so PresentedFrame and CountLateFieldOfView return early until a
    /// frame is recorded.
    /// </summary>
    static int _lastFrame = -1;
    /// <summary>
    /// Multipliers set only through Signs; the default of 1 leaves jitter and motion unchanged.
    /// </summary>
    static float _signJitterX = 1f, _signJitterY = 1f, _signMotionX = 1f, _signMotionY = 1f;
    static int _flipRows = 1;
    /// <summary>
    /// Last signature and frame for each probed stage name, so Probe can report whether a stage
    /// changed and how many frames ago.
    /// </summary>
    static readonly Dictionary<string, (double signature, int frame)> ProbeLast = new();
    /// <summary>
    /// One CPU readback texture for each size and format, reused across Probe calls and rebuilt
    /// only if Unity collected it.
    /// </summary>
    static readonly Dictionary<(int, int, TextureFormat), Texture2D> ProbeReadback = new();

    #endregion

#region Load

    internal static void Load()
    {
        // Without the native bridge nothing is hooked, so the pass can never start.
        if (!DlssBridge.Loaded) return;
        ForgeCore.Frame.OnLateUpdate(Plugin.Id, FollowWorldCamera);
        // On an upscaler change the pass is stopped before the bridge restarts. SyncPreCull is
        // also called here because Stop returns early, without syncing, when the pass was not
        // active.
        Plugin.Upscaler.SettingChanged += (_, _) =>
        {
            Stop();
            DlssBridge.Restart();
            SyncPreCull();
        };
        SyncPreCull();
        ForgeCore.GameEvents.StateChanged += () =>
        {
            // The bias depends on the render and output sizes, so it is reapplied after each game
            // state change while the pass runs.
            if (_active) MipBias.Apply(Bias());
            LogCounters();
        };
        ForgeCore.Frame.OnQuit(Plugin.Id, LogCounters);
    }

    static void LogCounters()
    {
        if (ForgeCore.Log.Developer && DlssBridge.Bridged)
            Plugin.Info.LogInfo("Frame generation so far: " + DlssBridge.Counters());
    }

    static void SyncPreCull()
    {
        // The pre-cull hook is kept while the setting is on or the pass is still active, so a
        // running pass keeps its hook until Stop clears _active and calls this again.
        bool want = Plugin.UpscalerOn || _active;
        if (want && _preCull == null) _preCull = ForgeCore.Frame.OnPreCull(Plugin.Id, PreCull);
        else if (!want && _preCull != null) { _preCull.Dispose(); _preCull = null; }
    }

    static void RestoreProjection()
    {
        // _jittered is cleared before the reset, so calling this again in the same frame does
        // nothing.
        if (!_jittered) return;
        _jittered = false;
        if (!NativeObjects.Gone(_camera)) _camera.ResetProjectionMatrix();
    }

    static void FollowWorldCamera()
    {
        if (!_active) return;
        // If Unity destroyed the world camera, the whole pass is torn down rather than left
        // pointing at a dead object.
        if (NativeObjects.Gone(_camera))
        {
            Stop();
            return;
        }
        RestoreProjection();
        bool active = _camera.isActiveAndEnabled;
        // The presenter copies the world camera's enabled state; it is written only when that
        // state changes, and only while the presenter still exists.
        if (active == _presenting || _presenter == null || _presenter.WasCollected) return;
        _presenter.enabled = _presenting = active;
    }

    #endregion

#region Readback

    internal static string Readback()
    {
        // A collected camera is treated as absent, so the report can still be built after a scene
        // change.
        var camera = _camera != null && !_camera.WasCollected ? _camera : null;
        var clusteredRendering = ClusteredRendering.Current;
        return "status=" + DlssBridge.Status + " upscaler=" + DlssBridge.Upscaler().reason +
            " evaluations=" + DlssBridge.Evaluations + " active=" + _active + " mode=" + Plugin.Mode.Value +
            " render=" + _renderWidth + "x" + _renderHeight + " output=" + _outputWidth + "x" + _outputHeight +
            " phases=" + _phases + " target=" + (camera?.targetTexture == null ? "screen" : camera.targetTexture.width + "x" + camera.targetTexture.height) +
            " pixels=" + (camera == null ? "none" : camera.pixelWidth + "x" + camera.pixelHeight) +
            " clusters=" + (clusteredRendering == null ? "none" : clusteredRendering.m_width + "x" + clusteredRendering.m_height) +
            " hudApply=" + (_hud == null || _hud.WasCollected ? "none" : _hud.enabled ? "on" : "off") +
            " hudMaterial=" + (_hudMaterial != null) + " presenting=" + (_presentHud != null && !_presentHud.WasCollected && _presentHud.enabled && _presenter != null && _presenter.enabled) +
            " mipTextures=" + MipBias.Count + " fovLate=" + _fovLate + "/" + _fovFrames +
            " hdr=" + (camera != null && camera.allowHDR) +
            " stackAA=" + (_layer == null || _layer.WasCollected ? "none" : _layer.antialiasingMode.ToString()) +
            " playerAA=" + _layerMode + " model=" + Plugin.Preset.Value + " exposure=" + Plugin.Exposure.Value +
            " hudMeasured=" + _measureHud + " focus=" + ForgeCore.Frame.Focus;
    }

    internal static string SetMode(string mode)
    {
        // Enum.Parse throws on a name that is not a DlssMode member, and then the setting is left
        // unchanged.
        Plugin.Mode.Value = Enum.Parse<DlssMode>(mode);
        return Readback();
    }

    #endregion

#region Diagnostics

    internal static string Signs(float jitterX, float jitterY, float motionX, float motionY)
    {
        _signJitterX = jitterX;
        _signJitterY = jitterY;
        _signMotionX = motionX;
        _signMotionY = motionY;
        // Raises _reset, the same flag Start sets, so the next evaluation sees the new signs from
        // a fresh start.
        _reset = true;
        return "signs=" + jitterX + "," + jitterY + "," + motionX + "," + motionY;
    }

    internal static string FlipRows(int flip)
    {
        _flipRows = flip;
        _reset = true;
        return "flipRows=" + flip + " " + DlssBridge.FrameGeneration();
    }

    internal static string CommandBuffers()
    {
        var camera = WorldCamera();
        if (camera == null) return "no world camera";
        var text = new System.Text.StringBuilder("count=" + camera.commandBufferCount);
        foreach (CameraEvent e in Enum.GetValues(typeof(CameraEvent)))
        {
            var buffers = camera.GetCommandBuffers(e);
            if (buffers == null || buffers.Length == 0) continue;
            text.Append(" | ").Append(e).Append(':');
            foreach (var command in buffers)
                text.Append(" [").Append(command.name).Append(' ').Append(command.sizeInBytes).Append("B]");
        }
        return text.ToString();
    }

    internal static string HoldBuffer(string name)
    {
        var camera = WorldCamera();
        if (camera == null) return "no world camera";
        // A buffer held from an earlier call goes back to its own event first, so at most one
        // buffer is held at a time; an empty name only puts it back.
        if (_held is not null)
        {
            camera.AddCommandBuffer(_heldAt, _held);
            _held = null;
        }
        if (name.Length == 0) return "put back; " + CommandBuffers();
        foreach (CameraEvent e in Enum.GetValues(typeof(CameraEvent)))
        {
            var buffers = camera.GetCommandBuffers(e);
            if (buffers == null) continue;
            foreach (var command in buffers)
            {
                if (command.name != name) continue;
                // Only the first buffer with this name is taken, searching events in enum order.
                camera.RemoveCommandBuffer(e, command);
                _held = command;
                _heldAt = e;
                return "taken " + name + " from " + e;
            }
        }
        return "no buffer named " + name;
    }

    internal static string OutlineNearestEnemy()
    {
        // Works as a toggle: when an outline exists, the call only removes it.
        if (_outline is not null)
        {
            _outline.Remove();
            _outline = null;
            return "outline removed";
        }
        var camera = WorldCamera();
        if (camera == null) return "no world camera";
        Vector3 origin = camera.transform.position;
        Enemies.EnemyAgent nearest = null;
        float nearestSquared = float.MaxValue;
        foreach (var enemy in ForgeCore.Enemies.Live)
        {
            if (enemy == null || !enemy.Alive) continue;
            Vector3 position = enemy.transform.position;
            // Squared distances order enemies the same way as distances, so the square root is
            // taken once, for the report.
            float dx = position.x - origin.x, dy = position.y - origin.y, dz = position.z - origin.z;
            float squared = dx * dx + dy * dy + dz * dz;
            if (squared < nearestSquared)
            {
                nearestSquared = squared;
                nearest = enemy;
            }
        }
        if (nearest == null) return "no live enemy";
        _outline = ForgeVisual.Outlines.Add(Plugin.Id, nearest, new ForgeVisual.OutlineColor(1f, 0.2f, 0.1f, 1f), 100, 0f, true);
        Vector3 look = nearest.transform.position;
        return "outlined " + nearest.name + " look " + look.x.ToString("0.##") + " " + (look.y + 1f).ToString("0.##") + " " + look.z.ToString("0.##") +
            " distance " + Math.Sqrt(nearestSquared).ToString("0.#") + " added=" + (_outline is not null) + " enabled=" + ForgeVisual.Outlines.Enabled;
    }

    internal static string Probe()
    {
        var text = new System.Text.StringBuilder("frame=" + Time.frameCount);
        // Every stage is read back as RGBAFloat, so half, single-channel and two-channel targets
        // all fill all four channels.
        Stage(text, "world", _world, TextureFormat.RGBAFloat);
        Stage(text, "colour", _color, TextureFormat.RGBAFloat);
        Stage(text, "depth", _depth, TextureFormat.RGBAFloat);
        Stage(text, "motion", _motion, TextureFormat.RGBAFloat);
        Stage(text, "output", _output, TextureFormat.RGBAFloat);
        return text.ToString();
    }

    static void Stage(System.Text.StringBuilder text, string name, RenderTexture texture, TextureFormat format)
    {
        text.Append(" | ").Append(name).Append(": ");
        if (texture == null || texture.WasCollected || !texture.IsCreated())
        {
            text.Append("none");
            return;
        }
        // Multisampled targets are reported and skipped, not read.
        if (texture.antiAliasing > 1)
        {
            text.Append("msaa, not read");
            return;
        }
        int width = texture.width, height = texture.height;
        var key = (width, height, format);
        // The readback texture is linear (last argument true) and has no mipmaps, matching the
        // linear render targets.
        if (!ProbeReadback.TryGetValue(key, out var readback) || readback.WasCollected)
        {
            readback = new Texture2D(width, height, format, false, true) { name = "ForgeFrameGen probe" };
            ProbeReadback[key] = readback;
        }
        // The active render texture is swapped only for ReadPixels and then restored, so later
        // rendering sees the previous target.
        var previous = RenderTexture.active;
        RenderTexture.active = texture;
        readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
        RenderTexture.active = previous;
        Span<double> sums = stackalloc double[4];
        Span<double> squares = stackalloc double[4];
        double signature = 0;
        bool nonZero = false;
        // Samples a 16 by 12 grid of cell centres, 192 pixels in all; for a width of 1920, column
        // 0 reads x 60 and column 15 reads x 31*1920/32 = 1860.
        for (int row = 0; row < 12; row++)
        {
            for (int column = 0; column < 16; column++)
            {
                Color pixel = readback.GetPixel((column * 2 + 1) * width / 32, (row * 2 + 1) * height / 24);
                for (int channel = 0; channel < 4; channel++)
                {
                    double value = channel switch { 0 => pixel.r, 1 => pixel.g, 2 => pixel.b, _ => pixel.a };
                    sums[channel] += value;
                    squares[channel] += value * value;
                    // The multiply runs before the modulo, so the weight is 1 + channel +
                    // (4*index) % 97; for row 0, column 1, channel 2 it is 1 + 2 + 4 = 7.
                    signature += value * (1 + channel + 4 * (row * 16 + column) % 97);
                    // Only colour channels count toward nonZero, so a target whose only nonzero
                    // channel is alpha still reports false.
                    if (value != 0 && channel < 3) nonZero = true;
                }
            }
        }
        text.Append(width).Append('x').Append(height).Append(" nonZero=").Append(nonZero);
        bool seen = ProbeLast.TryGetValue(name, out var last);
        // Prints "first" on the first probe of a stage; otherwise it prints yes or no, then the
        // frames since that stage's last probe.
        text.Append(" changed=").Append(seen ? Math.Abs(last.signature - signature) > 1e-6 ? "yes" : "no" : "first")
            .Append(seen ? "@" + (Time.frameCount - last.frame) + "f" : "");
        ProbeLast[name] = (signature, Time.frameCount);
        for (int channel = 0; channel < 4; channel++)
        {
            // Mean over the 192 samples, and a standard deviation from E[x²] − mean², clamped at
            // zero so rounding cannot produce the square root of a negative.
            double mean = sums[channel] / 192;
            text.Append(' ').Append("rgba"[channel]).Append('=').Append(mean.ToString("G4")).Append('±')
                .Append(Math.Sqrt(Math.Max(0, squares[channel] / 192 - mean * mean)).ToString("G3"));
        }
    }

    #endregion

#region Frame stream

    static Camera WorldCamera()
    {
        // Returns null when there is no local player or its FPSCamera was collected.
        FPSCamera camera = ForgeCore.Players.Local?.FPSCamera;
        if (camera != null && !camera.WasCollected) return camera.m_camera;
        return null;
    }

    static void MeasureJitter(Matrix4x4 projection)
    {
        Matrix4x4 shifted = projection;
        // A shift of 2/width in clip space is one pixel, since normalized device coordinates span
        // 2 across the render width.
        shifted.m02 -= 2f / _renderWidth;
        shifted.m12 -= 2f / _renderHeight;
        // The point sits on the view axis at depth 1, where perspective clip w is 1.
        var point = new Vector4(0f, 0f, -1f, 1f);
        Vector4 original = GL.GetGPUProjectionMatrix(projection, true) * point;
        Vector4 moved = GL.GetGPUProjectionMatrix(shifted, true) * point;
        // When the GPU matrix keeps the x axis, x clip grows by 2/width, so the scale is 2/width *
        // width * 0.5 = +1. The y scale comes out +1 or −1, depending on whether
        // GetGPUProjectionMatrix flips y for render textures.
        _jitterScaleX = (moved.x / moved.w - original.x / original.w) * _renderWidth * 0.5f;
        _jitterScaleY = -(moved.y / moved.w - original.y / original.w) * _renderHeight * 0.5f;
        _jitterMeasured = true;
    }

    static void CopyGlobal(CommandBuffer command, int property, RenderTargetIdentifier target)
    {
        // Copies the global depth or motion texture into the bridge's own target. If the global is
        // unset, nothing is copied and the target keeps its last contents.
        Texture texture = Shader.GetGlobalTexture(property);
        if (texture is not null)
        {
            command.Blit(texture, target);
            return;
        }
        Plugin.Logger.ErrorOnce("framegen-input-missing", "The camera's depth or motion texture is not set; DLSS runs without it this frame.");
    }

    static RenderTexture PresentedFrame()
    {
        if (!_active || _lastFrame != Time.frameCount) return null;
        if (_measureHud) MeasureHud();
        return _output;
    }

    static void MeasureHud()
    {
        var previous = RenderTexture.active;
        // Blit changes the active render texture, so it is saved and restored around the two HUD
        // captures.
        Graphics.Blit(Texture2D.blackTexture, _hudOnBlack, _hudMaterial);
        Graphics.Blit(Texture2D.whiteTexture, _hudOnWhite, _hudMaterial);
        RenderTexture.active = previous;
    }

    static void CountLateFieldOfView()
    {
        // Counts only frames the pass recorded while the camera is alive, so both counters cover
        // the same frames.
        if (!_active || _lastFrame != Time.frameCount || NativeObjects.Gone(_camera)) return;
        _fovFrames++;
        if (_camera.fieldOfView != _fovAtPreCull) _fovLate++;
    }

    static void Start(Camera camera)
    {
        // The command buffer is created once and reused across restarts.
        _evaluate ??= new CommandBuffer { name = "ForgeFrameGen DLSS" };
        camera.AddCommandBuffer(EvaluateEvent, _evaluate);
        // The presenter is made once and survives scene loads. It culls nothing and clears
        // nothing, so it only hosts the presenter UI_Apply.
        if (_presenter == null || _presenter.WasCollected)
        {
            var presenterObject = new GameObject("ForgeFrameGen presenter");
            UnityEngine.Object.DontDestroyOnLoad(presenterObject);
            _presenter = presenterObject.AddComponent<Camera>();
            _presenter.cullingMask = 0;
            _presenter.clearFlags = CameraClearFlags.Nothing;
            _presenter.allowHDR = false;
            _presenter.allowMSAA = false;
            _presenter.useOcclusionCulling = false;
            _presenter.renderingPath = RenderingPath.Forward;
            _presenterPointer = _presenter.Pointer;
        }
        _cameraPointer = camera.Pointer;
        _reversedDepth = SystemInfo.usesReversedZBuffer;
        _linearColour = QualitySettings.activeColorSpace == ColorSpace.Linear;
        _jitterMeasured = false;
        camera.useJitteredProjectionMatrixForTransparentRendering = true;
        // A slightly higher depth makes the presenter render right after the world camera.
        _presenter.depth = camera.depth + 0.001f;
        _presenter.enabled = _presenting = true;
        PostProcessingAdapter adapter = ForgeCore.Players.Local?.FPSCamera?.postProcessing;
        _layer = adapter is null || adapter.WasCollected ? null : adapter.m_ppLayer;
        // With no v2 layer, or with the old stack, the player's mode is not captured and the layer
        // stays untouched.
        if (_layer == null || adapter.m_useOldStack)
            Plugin.Logger.ErrorOnce("framegen-postprocess-missing", "The world camera has no post-processing v2 layer to take TAA off; DLSS runs, but the game's own anti-aliasing may run on top of it.");
        else
            _layerMode = _layer.antialiasingMode;
        // The game's HUD compositor is turned off and its material instance is shared with a new
        // UI_Apply on the presenter, so the HUD is drawn once, over the upscaled frame.
        _hud = camera.GetComponent<UI_Apply>();
        _hudMaterial = _hud.GetUIBlitterInstance();
        _hud.enabled = false;
        _presentHud = _presenter.gameObject.AddComponent<UI_Apply>();
        _presentHud.m_UIBlitterMaterial = _hud.m_UIBlitterMaterial;
        _presentHud.m_UIBlitterMaterial_Instance = _hudMaterial;
        _presentHud.enabled = true;
        _standIn = ForgeCore.Frame.StandInForHud(Plugin.Id, _hud, _presentHud, PresentedFrameStep);
        // Bias reads _renderWidth and _outputWidth as they stand now.
        MipBias.Apply(Bias());
        _active = true;
        _reset = true;
    }

    static void Stop()
    {
        // Stop does nothing when the pass is not active, so it is safe to call from several
        // places.
        if (!_active) return;
        _active = false;
        _cameraPointer = 0;
        if (_camera != null && !_camera.WasCollected)
        {
            if (_evaluate is not null) _camera.RemoveCommandBuffer(EvaluateEvent, _evaluate);
            // The camera's target is cleared only when it is this pass's _world texture, compared
            // by native pointer.
            if (_world != null && _camera.targetTexture != null && _camera.targetTexture.Pointer == _world.Pointer)
                _camera.targetTexture = null;
            _camera.ResetProjectionMatrix();
            _jittered = false;
            _camera.useJitteredProjectionMatrixForTransparentRendering = false;
        }
        var clusteredRendering = ClusteredRendering.Current;
        if (clusteredRendering != null)
            clusteredRendering.OnResolutionchange(Math.Max(16, Screen.width), Math.Max(16, Screen.height));
        _standIn?.Dispose();
        _standIn = null;
        if (_hud != null && !_hud.WasCollected) _hud.enabled = true;
        _hud = null;
        if (_presenter != null && !_presenter.WasCollected) _presenter.enabled = false;
        _presenting = false;
        if (_presentHud != null && !_presentHud.WasCollected)
        {
            _presentHud.enabled = false;
            _presentHud.m_UIBlitterMaterial_Instance = null;
            UnityEngine.Object.Destroy(_presentHud);
        }
        _presentHud = null;
        _hudMaterial = null;
        // Puts back the anti-aliasing mode that KeepStackAntiAliasingOff saved.
        if (_layer != null && !_layer.WasCollected) _layer.antialiasingMode = _layerMode;
        _layer = null;
        ScreenSpace.Clear();
        MipBias.Restore();
        ReleaseTargets();
        DlssBridge.ReleaseFrameGeneration();
        // Runs after _active is cleared, so the pre-cull hook is dropped unless the upscaler
        // setting is still on.
        SyncPreCull();
    }

    static float Bias()
    {
        // log2(render/output) − 1: rendering 1280 for a 2560 output gives −1 − 1 = −2; equal or
        // larger render widths give 0.
        if (_renderWidth < _outputWidth) return Mathf.Log((float)_renderWidth / _outputWidth, 2f) - 1f;
        return 0f;
    }

    #endregion

#region Post-processing

    static void KeepStackAntiAliasingOff()
    {
        if (_layer is null) return;
        var mode = _layer.antialiasingMode;
        // An existing None is not saved, so _layerMode keeps the player's earlier choice.
        if (mode == PostProcessLayer.Antialiasing.None) return;
        _layerMode = mode;
        _layer.antialiasingMode = PostProcessLayer.Antialiasing.None;
    }

    #endregion

#region Targets

    static void EnsureTargets()
    {
        // The four render-resolution targets are rebuilt together when the render size changes;
        // the camera is first detached if it still renders into _world.
        if (_world == null || _world.width != _renderWidth || _world.height != _renderHeight)
        {
            if (_world != null && _camera != null && !_camera.WasCollected && _camera.targetTexture != null && _camera.targetTexture.Pointer == _world.Pointer)
                _camera.targetTexture = null;
            Release(ref _world);
            Release(ref _color);
            Release(ref _depth);
            Release(ref _motion);
            // Only _world has a 24-bit depth buffer; the inputs are half colour, float depth and
            // two-channel half motion.
            _world = Target(_renderWidth, _renderHeight, 24, RenderTextureFormat.ARGBHalf, false, "ForgeFrameGen world");
            _color = Target(_renderWidth, _renderHeight, 0, RenderTextureFormat.ARGBHalf, false, "ForgeFrameGen colour");
            _depth = Target(_renderWidth, _renderHeight, 0, RenderTextureFormat.RFloat, false, "ForgeFrameGen depth");
            _motion = Target(_renderWidth, _renderHeight, 0, RenderTextureFormat.RGHalf, false, "ForgeFrameGen motion");
            // Native pointers and identifiers are refreshed together with the textures they
            // describe.
            _colorPointer = _color.GetNativeTexturePtr();
            _depthPointer = _depth.GetNativeTexturePtr();
            _motionPointer = _motion.GetNativeTexturePtr();
            _colorId = new RenderTargetIdentifier(_color);
            _depthId = new RenderTargetIdentifier(_depth);
            _motionId = new RenderTargetIdentifier(_motion);
        }
        if (_output == null || _output.width != _outputWidth || _output.height != _outputHeight)
        {
            Release(ref _output);
            // The output alone has random write enabled, so it can be written as an
            // unordered-access texture.
            _output = Target(_outputWidth, _outputHeight, 0, RenderTextureFormat.ARGBHalf, true, "ForgeFrameGen output");
            _outputPointer = _output.GetNativeTexturePtr();
        }
        // && binds tighter than ||: the captures are dropped when measurement is off, or when they
        // exist at a size other than the output.
        if (!_measureHud || _hudOnBlack != null && (_hudOnBlack.width != _outputWidth || _hudOnBlack.height != _outputHeight))
        {
            Release(ref _hudOnBlack);
            Release(ref _hudOnWhite);
            _hudOnBlackPointer = _hudOnWhitePointer = 0;
        }
        if (_measureHud && _hudOnBlack == null)
        {
            // HUD captures are 8-bit sRGB, unlike the linear half-float targets.
            _hudOnBlack = Target(_outputWidth, _outputHeight, 0, RenderTextureFormat.ARGB32, false, "ForgeFrameGen HUD on black", RenderTextureReadWrite.sRGB);
            _hudOnWhite = Target(_outputWidth, _outputHeight, 0, RenderTextureFormat.ARGB32, false, "ForgeFrameGen HUD on white", RenderTextureReadWrite.sRGB);
            _hudOnBlackPointer = _hudOnBlack.GetNativeTexturePtr();
            _hudOnWhitePointer = _hudOnWhite.GetNativeTexturePtr();
        }
    }

    static void ReleaseTargets()
    {
        if (_world != null && _camera != null && !_camera.WasCollected && _camera.targetTexture != null && _camera.targetTexture.Pointer == _world.Pointer)
            _camera.targetTexture = null;
        Release(ref _world);
        Release(ref _color);
        Release(ref _depth);
        Release(ref _motion);
        Release(ref _output);
        Release(ref _hudOnBlack);
        Release(ref _hudOnWhite);
        // Pointers are zeroed along with their textures, so no stale native handle stays cached.
        _colorPointer = _depthPointer = _motionPointer = _outputPointer = _hudOnBlackPointer = _hudOnWhitePointer = 0;
    }

    static RenderTexture Target(int width, int height, int depth, RenderTextureFormat format, bool unordered, string name, RenderTextureReadWrite space = RenderTextureReadWrite.Linear)
    {
        // The texture is created at once, has no mipmaps and survives scene loads until Release
        // destroys it.
        var texture = new RenderTexture(width, height, depth, format, space);
        texture.name = name;
        texture.enableRandomWrite = unordered;
        texture.useMipMap = false;
        texture.Create();
        UnityEngine.Object.DontDestroyOnLoad(texture);
        return texture;
    }

    static void Release(ref RenderTexture texture)
    {
        // GPU memory is released before the object is destroyed, and the reference is set to null
        // in every case.
        if (texture != null && !texture.WasCollected)
        {
            texture.Release();
            UnityEngine.Object.Destroy(texture);
        }
        texture = null;
    }

    #endregion

#region Maths

    /// <summary>
    /// Radical inverse in the given base: index 3, radix 2 gives 0.5, then 0.25 for a sum of 0.75;
    /// index 0 gives 0.
    /// </summary>
    static float Halton(int index, int radix)
    {
        float result = 0, fraction = 1f / radix;
        while (index > 0)
        {
            result += (index % radix) * fraction;
            index /= radix;
            fraction /= radix;
        }
        return result;
    }

    static (float near, float far, float vFov) Planes(Matrix4x4 projection)
    {
        // With m22 = −(f+n)/(f−n) and m23 = −2fn/(f−n), a/(b−1) yields n and a/(b+1) yields f; m11
        // is cot(fov/2), so the field of view is 2·atan(1/m11) in radians.
        float a = projection.m23, b = projection.m22;
        return (a / (b - 1), a / (b + 1), 2f * MathF.Atan(1f / projection.m11));
    }

    static Matrix4x4 Product(Matrix4x4 a, Matrix4x4 b)
    {
        // Unity stores matrices by column and System.Numerics by row, so reinterpreting
        // transposes. Multiplying Bᵀ by Aᵀ gives (AB)ᵀ, which reads back as a·b.
        var product = System.Numerics.Matrix4x4.Multiply(Unsafe.As<Matrix4x4, System.Numerics.Matrix4x4>(ref b), Unsafe.As<Matrix4x4, System.Numerics.Matrix4x4>(ref a));
        return Unsafe.As<System.Numerics.Matrix4x4, Matrix4x4>(ref product);
    }

    static Matrix4x4 Inverse(Matrix4x4 matrix)
    {
        // Inversion commutes with transposing, so the same reinterpretation holds; a singular
        // matrix returns the all-zero default.
        bool ok = System.Numerics.Matrix4x4.Invert(Unsafe.As<Matrix4x4, System.Numerics.Matrix4x4>(ref matrix), out System.Numerics.Matrix4x4 inverse);
        return ok ? Unsafe.As<System.Numerics.Matrix4x4, Matrix4x4>(ref inverse) : default;
    }

    #endregion
}
