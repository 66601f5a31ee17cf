// Stand-in for the Unity engine (UnityEngine, .Rendering, .Rendering.PostProcessing, .PostProcessing):
// plain objects that keep what the mod sets and give it back, and the engine's frame. No pixels: a
// renderer is not rebuilt; the cameras run their callbacks and command buffers, and plugin events
// reach the native library through their function pointers.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new();
        public Object() => Live.Add(this);
        public string name { get; set; } = "";
        /// <summary>
        /// Does nothing here, unlike Unity, where the object is kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Destroys at once here, unlike Unity, which waits until after the current Update loop. A
        /// destroyed GameObject's components are marked collected as well.
        /// </summary>
        public static void Destroy(Object target)
        {
            target.WasCollected = true;
            Live.Remove(target);
            if (target is GameObject gameObject) gameObject.Components.ForEach(Destroy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !WasCollected;
    }

    /// <summary>Position only; nothing turns a camera, so its axes are the world's.</summary>
    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        /// <summary>
        /// These are fixed world axes here, unlike Unity, where right, up and forward follow the
        /// transform's rotation.
        /// </summary>
        public Vector3 right => new(1, 0, 0);
        public Vector3 up => new(0, 1, 0);
        public Vector3 forward => new(0, 0, 1);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            Components.Add(component);
            return component;
        }
        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault(c => !c.WasCollected);
    }

    public enum CameraClearFlags { Nothing = 4 }
    public enum RenderingPath { Forward = 1 }
    [Flags] public enum DepthTextureMode { Depth = 1, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Mono = 2 }
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new();
        private Matrix4x4? _projection;
        private RenderTexture _depthTexture, _motionTexture;

        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; }
        public RenderingPath renderingPath { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool useJitteredProjectionMatrixForTransparentRendering { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;
        public int commandBufferCount => _buffers.Values.Sum(list => list.Count);

        /// <summary>Unity's OpenGL-style perspective from the field of view, the target's aspect and the
        /// clip planes (0.1 and 1000), unless a projection was set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection is { } set) return set;
                // The near and far planes are fixed here; Unity lets them be set through
                // nearClipPlane and farClipPlane.
                float f = 1f / MathF.Tan(fieldOfView * MathF.PI / 360f), n = 0.1f, r = 1000f;
                return new Matrix4x4 { m00 = f * pixelHeight / pixelWidth, m11 = f, m22 = -(r + n) / (r - n), m23 = -2f * r * n / (r - n), m32 = -1f };
            }
            set => _projection = value;
        }
        public void ResetProjectionMatrix() => _projection = null;

        /// <summary>World to camera space: the camera looks down its -z, so z flips.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                // Uses the position only, while Unity's view matrix also applies the camera's
                // rotation.
                var p = transform.position;
                return new Matrix4x4 { m00 = 1, m11 = 1, m22 = -1, m33 = 1, m03 = -p.x, m13 = -p.y, m23 = p.z };
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToScreenPoint(Vector3 position) => ScreenPoint(position);
        /// <summary>
        /// The eye is ignored here, unlike Unity, which projects with that eye's matrices.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye) => ScreenPoint(position);

        private Vector3 ScreenPoint(Vector3 position)
        {
            var view = worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f);
            var clip = projectionMatrix * view;
            return new Vector3((clip.x / clip.w + 1f) * 0.5f * pixelWidth, (clip.y / clip.w + 1f) * 0.5f * pixelHeight, -view.z);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : [];
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (_buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        /// <summary>One camera's part of the engine's frame: the depth and motion textures it keeps are
        /// made global, its pre-cull callbacks run, then its command buffers by event, then the HUD.</summary>
        internal void Render()
        {
            if (depthTextureMode.HasFlag(DepthTextureMode.Depth))
                Shader.Globals[Shader.PropertyToID("_CameraDepthTexture")] = _depthTexture ??= new RenderTexture(pixelWidth, pixelHeight, 24, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
            if (depthTextureMode.HasFlag(DepthTextureMode.MotionVectors))
                Shader.Globals[Shader.PropertyToID("_CameraMotionVectorsTexture")] = _motionTexture ??= new RenderTexture(pixelWidth, pixelHeight, 0, RenderTextureFormat.RGHalf, RenderTextureReadWrite.Linear);
            ForgeCore.Frame.PreCull(this);
            foreach (var evt in _buffers.Keys.Order().ToArray())
                foreach (var buffer in _buffers[evt].ToArray()) buffer.Execute();
            ForgeCore.Frame.Present(this);
        }
    }

    /// <summary>The engine's main loop, one call a frame.</summary>
    public static class Engine
    {
        public static void Frame()
        {
            Time.frameCount++;
            ForgeCore.Frame.Update();
            foreach (var camera in Object.Live.OfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                camera.Render();
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public float mipMapBias { get; set; }
        /// <summary>
        /// Gives the object's interop Pointer here, unlike Unity, which gives the graphics API's
        /// native texture.
        /// </summary>
        public nint GetNativeTexturePtr() => Pointer;
    }

    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            (this.width, this.height) = (width, height);
            mipmapCount = mipChain ? (int)Math.Log2(Math.Max(width, height)) + 1 : 1;
        }
        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false, false) { name = "white" };
        public static Texture2D blackTexture { get; } = new(4, 4, TextureFormat.RGBA32, false, false) { name = "black" };
        public int mipmapCount { get; }
        /// <summary>
        /// Both do nothing here. Unity's ReadPixels copies from the active render target and its
        /// GetPixel returns that colour, while this GetPixel always gives zeroes.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public Color GetPixel(int x, int y) => default;
    }

    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, RFloat = 14, RGHalf = 13 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public sealed class RenderTexture : Texture
    {
        private bool _created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            (this.width, this.height) = (width, height);
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Fixed at 1 here, unlike Unity, where it can be set.
        /// </summary>
        public int antiAliasing => 1;
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool IsCreated() => _created;
        public bool Create() => _created = true;
        public void Release() => _created = false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
    }

    public sealed class Material : Object { }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new();
        internal static readonly Dictionary<int, Texture> Globals = new();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out var id) ? id : Ids[name] = Ids.Count + 1;
        public static Texture GetGlobalTexture(int id) => Globals.GetValueOrDefault(id);
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();
        /// <summary>
        /// Draws nothing here; only the active render texture changes, as Unity's Blit also leaves
        /// dest active.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material material) => RenderTexture.active = dest;
    }

    public static unsafe class GL
    {
        /// <summary>Unity's conversion for Direct3D: rows flipped when rendering into a texture, depth
        /// from OpenGL's -1..1 to 0..1, reversed when the buffer is.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            var m = proj;
            if (renderIntoTexture) (m.m10, m.m11, m.m12, m.m13) = (-m.m10, -m.m11, -m.m12, -m.m13);
            float s = SystemInfo.usesReversedZBuffer ? -0.5f : 0.5f;
            (m.m20, m.m21, m.m22, m.m23) = (s * m.m20 + 0.5f * m.m30, s * m.m21 + 0.5f * m.m31, s * m.m22 + 0.5f * m.m32, s * m.m23 + 0.5f * m.m33);
            return m;
        }
        public static void IssuePluginEvent(nint callback, int eventId)
        {
            if (callback != 0) ((delegate* unmanaged<int, void>)callback)(eventId);
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow }

    public static class Screen
    {
        private static int _width = 1920, _height = 1080;
        public static int width { [MethodImpl(MethodImplOptions.NoInlining)] get => _width; }
        public static int height { [MethodImpl(MethodImplOptions.NoInlining)] get => _height; }
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;
        public static void SetResolution(int width, int height, FullScreenMode mode) =>
            (_width, _height, fullScreenMode) = (width, height, mode);
    }

    public static class SystemInfo
    {
        /// <summary>Direct3D 12, as the game runs on.</summary>
        public static bool usesReversedZBuffer => true;
    }

    public enum ColorSpace { Linear = 1 }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear here, unlike Unity, which reports the project's colour space.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class Mathf
    {
        public static float Log(float f, float p) => MathF.Log(f, p);
    }

    public static class Debug { }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public struct Color
    {
        public float r, g, b, a;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
    }

    public struct Vector4(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
    }

    /// <summary>Unity's memory order: column by column.</summary>
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeLighting = 6, AfterImageEffects = 18 }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }

    public readonly struct RenderTargetIdentifier
    {
        /// <summary>
        /// Both drop their argument here, so all identifiers are alike, while Unity's keep their
        /// target.
        /// </summary>
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { }
        public RenderTargetIdentifier(Texture texture) { }
    }

    /// <summary>Records its blits (no pixels) and plugin events; executing calls each plugin event
    /// into the native library.</summary>
    public sealed unsafe class CommandBuffer : Il2CppObjectBase
    {
        private readonly List<(Action run, int size)> _commands = new();
        public string name { get; set; } = "";
        public int sizeInBytes => _commands.Sum(c => c.size);
        public void Blit(Texture source, RenderTargetIdentifier dest) => _commands.Add((() => { }, 32));
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => _commands.Add((() => { }, 32));
        public void IssuePluginEventAndData(nint callback, int eventId, nint data) =>
            _commands.Add((() => ((delegate* unmanaged<int, nint, void>)callback)(eventId, data), 24));
        public void Clear() => _commands.Clear();
        public void Release() => _commands.Clear();
        internal void Execute() => _commands.ToList().ForEach(c => c.run());
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : Behaviour
    {
        public enum Antialiasing { None, TemporalAntialiasing = 3 }
        public Antialiasing antialiasingMode { get; set; }
    }
}

namespace UnityEngine.PostProcessing
{
    /// <summary>The old post-processing stack's component.</summary>
    public sealed class PostProcessingBehaviour : Behaviour { }
}
