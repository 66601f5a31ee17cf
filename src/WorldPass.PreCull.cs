/*
 * Fits the world camera's frame to the upscaler and frame generator. RenderScale gives each mode's
 * share of the output size, and PreCull runs for each camera before it culls. For the local
 * player's world camera, PreCull reads the settings and the bridge's state, sets the render
 * target, routing and mip bias again when the mode or a size changes, and jitters the projection.
 * It then refills the shared _evaluate command buffer with copies of depth, motion and colour,
 * followed by two plugin events. Each event points at a native block that DlssBridge hands out.
 * Fields kept from the last call (the mode, the sizes, _jitterIndex, the previous matrices and
 * _reset) decide whether this frame counts as a reset.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeFrameGen;

internal static partial class WorldPass
{
    /// <summary>The share of the screen's width and height each mode renders at.</summary>
    static float RenderScale(DlssMode mode) => mode switch
    {
        DlssMode.Quality => 1f / 1.5f,
        DlssMode.Balanced => 0.58f,
        DlssMode.Performance => 0.5f,
        DlssMode.UltraPerformance => 1f / 3f,
        _ => 1f,
    };

    /// <summary>
    /// Runs before each camera culls. The presenter counts late field-of-view changes. The local
    /// player's world camera starts or keeps the session: it renders into the world target at the
    /// mode's size with a jittered projection, and _evaluate is filled with this frame's copies, its
    /// evaluate block and its frame-generation block. With the upscaler Off or a choice that cannot
    /// run, the session stops.
    /// </summary>
    static unsafe void PreCull(Camera camera)
    {
        if (camera.Pointer == _presenterPointer) { CountLateFieldOfView(); return; }
        var world = WorldCamera();
        // Only the camera whose pointer matches the world camera's goes on; every other camera
        // returns untouched.
        if (world == null || camera.Pointer != world.Pointer) return;
        // A different world camera ends the session held for the earlier one before this one is
        // used.
        if (_active && camera.Pointer != _cameraPointer) Stop();
        // Status is read again on the next line, so a Failed, ForeignLibrary or Unavailable answer
        // stops the session in this same call.
        if (Plugin.UpscalerOn && DlssBridge.Status == DlssBridge.State.Idle) DlssBridge.Initialize(Texture2D.whiteTexture);
        if (!Plugin.UpscalerOn || DlssBridge.Status is DlssBridge.State.Failed or DlssBridge.State.ForeignLibrary or DlssBridge.State.Unavailable)
        {
            Stop();
            return;
        }
        var mode = Plugin.Mode.Value;
        int outputWidth = Screen.width, outputHeight = Screen.height;
        // Example: 1920x1080 at Quality gives 1280x720; Balanced gives 1113.6 → 1114 by 626.4 →
        // 626; DLAA keeps 1920x1080. Math.Max keeps a tiny window from giving a zero-sized target.
        int renderWidth = Math.Max(1, (int)MathF.Round(outputWidth * RenderScale(mode)));
        int renderHeight = Math.Max(1, (int)MathF.Round(outputHeight * RenderScale(mode)));
        // Called every culled frame, even with frame generation off, so the native side is told
        // the backend, Reflex mode and frame limit each time.
        var generation = DlssBridge.GenerationMethod();
        // Outside the FPS focus or in exclusive fullscreen, the generation block is still sent,
        // but with Enabled 0.
        bool generate = Plugin.FrameGenerationOn && Screen.fullScreenMode != FullScreenMode.ExclusiveFullScreen && ForgeCore.Frame.Focus == eFocusState.FPS;
        _measureHud = generate && generation == FrameGenerationMethod.DLSS && Plugin.HudInGeneratedFrames.Value;
        // Any one of the four sizes differing makes the tuples unequal. The first frame of a
        // session always counts as changed, so routing and clustered lighting get set up.
        bool changed = !_active || mode != _mode || (renderWidth, renderHeight, outputWidth, outputHeight) != (_renderWidth, _renderHeight, _outputWidth, _outputHeight);
        (_mode, _renderWidth, _renderHeight, _outputWidth, _outputHeight) = (mode, renderWidth, renderHeight, outputWidth, outputHeight);
        // A new session keeps the camera and starts. A change within a running session re-applies
        // the mip bias for the new scale and sets _reset, so both blocks below carry Reset 1.
        if (!_active)
        {
            _camera = camera;
            Start(camera);
        }
        else if (changed)
        {
            MipBias.Apply(Bias());
            _reset = true;
        }
        EnsureTargets();
        if (changed)
        {
            // Route gives this camera's render and output sizes to ScreenSpace, whose
            // WorldToScreenPoint postfix scales the routed camera's points to output pixels.
            ScreenSpace.Route(camera, renderWidth, renderHeight, outputWidth, outputHeight);
            ClusteredRendering.Current?.OnResolutionchange(renderWidth, renderHeight);
        }
        camera.targetTexture = _world;
        camera.depthTextureMode |= InputTextures;
        KeepStackAntiAliasingOff();

        RestoreProjection();
        // projection is a copy taken before the jitter, so Planes and the frame-generation
        // matrices below carry no jitter.
        var projection = camera.projectionMatrix;
        if (!_jitterMeasured) MeasureJitter(projection);
        // The index cycles through 1 to _phases: with _phases 8, index 8 becomes 8 % 8 + 1 = 1,
        // and a starting 0 also gives 1.
        _jitterIndex = _jitterIndex % _phases + 1;
        float jitterX = Halton(_jitterIndex, 2) - 0.5f, jitterY = Halton(_jitterIndex, 3) - 0.5f;
        var jittered = projection;
        // A pixel offset becomes 2/width in clip space. Example: a jitter of 0.25 at 1280 wide
        // moves m02 by 0.5/1280 = 0.000390625.
        jittered.m02 -= jitterX * 2f / renderWidth;
        jittered.m12 -= jitterY * 2f / renderHeight;
        camera.projectionMatrix = jittered;
        _jittered = true;
        _fovAtPreCull = camera.fieldOfView;
        // The matrix already used the raw offset; only the copies sent to the native side are
        // scaled and signed by what MeasureJitter found.
        jitterX *= _jitterScaleX * _signJitterX;
        jitterY *= _jitterScaleY * _signJitterY;
        float motionX = renderWidth * _signMotionX, motionY = renderHeight * _signMotionY;
        var (near, far, fov) = Planes(projection);

        // The copies are queued ahead of the evaluate event, so the textures it reads hold this
        // frame's depth, motion and colour.
        _evaluate.Clear();
        CopyGlobal(_evaluate, DepthTextureId, _depthId);
        CopyGlobal(_evaluate, MotionTextureId, _motionId);
        _evaluate.Blit(CameraTargetId, _colorId);
        // The slot is overwritten with an object initializer, which zeroes every field not named,
        // so Size and Version are carried over from the slot.
        var frame = DlssBridge.NextFrame();
        *frame = new DlssBridge.FrameParams
        {
            Size = frame->Size, Version = frame->Version,
            Color = _colorPointer, Depth = _depthPointer, Motion = _motionPointer, Output = _outputPointer,
            RenderWidth = (uint)renderWidth, RenderHeight = (uint)renderHeight, OutputWidth = (uint)outputWidth, OutputHeight = (uint)outputHeight,
            JitterX = jitterX, JitterY = jitterY, MotionScaleX = motionX, MotionScaleY = motionY,
            Reset = _reset ? 1 : 0, Hdr = camera.allowHDR ? 1 : 0, DepthInverted = _reversedDepth ? 1 : 0,
            Quality = DlssBridge.Quality(mode), Exposure = (int)Plugin.Exposure.Value, Preset = DlssBridge.Preset(Plugin.Preset.Value),
            CameraNear = near, CameraFar = far, CameraFov = fov,
        };
        // The event carries the slot's address, not a copy, so the block must stay as written
        // until the buffer executes.
        _evaluate.IssuePluginEventAndData(DlssBridge.RenderEvent, DlssBridge.EventEvaluate, (nint)frame);

        // Frame generation reprojects between this frame's clip space and the previous one's; after a
        // reset there is no previous frame to reach, so it is this one.
        var viewToClip = GL.GetGPUProjectionMatrix(projection, true);
        var worldToView = camera.worldToCameraMatrix;
        // Setting the previous matrices to this frame's makes clipToPrevClip the identity, up to
        // rounding.
        if (_reset || !_hasPrevious) (_previousViewToClip, _previousWorldToView) = (viewToClip, worldToView);
        var clipToView = Inverse(viewToClip);
        // Read right to left: clip to view, view to world, then world to view and clip through the
        // previous frame's matrices.
        var clipToPrevClip = Product(Product(_previousViewToClip, _previousWorldToView), Product(Inverse(worldToView), clipToView));
        var transform = camera.transform;
        // Hudless gets the output texture only when HUD-in-generated-frames is on; otherwise it is
        // 0.
        var block = DlssBridge.NextGenerationFrame();
        *block = new DlssBridge.FrameGenerationParams
        {
            Size = block->Size, Version = block->Version, Frame = Time.frameCount, Enabled = generate ? 1 : 0,
            Depth = _depthPointer, Motion = _motionPointer, Hudless = Plugin.HudInGeneratedFrames.Value ? _outputPointer : 0,
            HudOnBlack = _hudOnBlackPointer, HudOnWhite = _hudOnWhitePointer,
            RenderWidth = (uint)renderWidth, RenderHeight = (uint)renderHeight, OutputWidth = (uint)outputWidth, OutputHeight = (uint)outputHeight,
            ViewToClip = viewToClip, ClipToView = clipToView, ClipToPrevClip = clipToPrevClip, PrevClipToClip = Inverse(clipToPrevClip),
            JitterX = jitterX, JitterY = jitterY, MotionScaleX = motionX, MotionScaleY = motionY,
            CameraPosition = transform.position, CameraUp = transform.up, CameraRight = transform.right, CameraForward = transform.forward,
            CameraNear = near, CameraFar = far, CameraFov = fov, CameraAspect = (float)outputWidth / outputHeight,
            Reset = _reset ? 1 : 0, DepthInverted = _reversedDepth ? 1 : 0, FlipRows = _flipRows, EncodeSrgb = _linearColour ? 1 : 0,
        };
        // Both events sit on one buffer, so frame generation runs after the evaluate that writes
        // the output it may use as hudless.
        _evaluate.IssuePluginEventAndData(DlssBridge.RenderEvent, DlssBridge.EventFrameGeneration, (nint)block);
        (_previousViewToClip, _previousWorldToView, _hasPrevious) = (viewToClip, worldToView, true);
        // _reset is cleared only after both blocks have carried it, so one reset reaches the
        // upscaler and frame generation once.
        _reset = false;
        _lastFrame = Time.frameCount;
    }
}
