// Stand-in for the game's own classes that the mod calls, and the game's part in two calls: a level
// (the local player's camera with its HUD pass and post-processing layer at the screen size, clustered
// rendering, the lit-volume pass, a few textures and sprites, the settings page) and a frame; plus an
// enemy placed in the level and the game's quit.
using System.Runtime.CompilerServices;
using CellMenu;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

public sealed class PlayerAgent : Component
{
    public FPSCamera FPSCamera;
}

public sealed class FPSCamera : Component
{
    public Camera m_camera;
    public PostProcessingAdapter postProcessing;
}

public sealed class PostProcessingAdapter : Component
{
    public PostProcessLayer m_ppLayer;
    public bool m_useOldStack;
}

/// <summary>The pass that blits the HUD over the world picture.</summary>
public sealed class UI_Apply : Behaviour
{
    public Material m_UIBlitterMaterial;
    public Material m_UIBlitterMaterial_Instance;
    public Material GetUIBlitterInstance() => m_UIBlitterMaterial_Instance ??= new Material { name = "UI blitter instance" };
}

public sealed class ClusteredRendering : Behaviour
{
    public static ClusteredRendering Current;
    public int m_width, m_height;
    public void OnResolutionchange(int width, int height) => (m_width, m_height) = (width, height);
}

/// <summary>The lit-volume pass; it sizes its commands by the screen it reads.</summary>
public sealed class PreLitVolume : Behaviour
{
    public int m_width, m_height;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollectCommands() => (m_width, m_height) = (Screen.width, Screen.height);
}

public enum eCM_MenuPage { Settings = 1 }
public enum eFocusState { FPS, MainMenu }

public static class FocusStateManager
{
    public static eFocusState CurrentState { get; private set; } = eFocusState.FPS;
    public static void EnterMenu(eCM_MenuPage page, bool force) => CurrentState = eFocusState.MainMenu;
    public static void ExitMenu(bool force) => CurrentState = eFocusState.FPS;
}

public static class GuiManager
{
    public static CM_MenuLayer MainMenuLayer;
}

/// <summary>The game's part: a level, its frames, its enemies and its quit.</summary>
public static class Game
{
    private static readonly List<UnityEngine.Object> Level = new();
    private static PreLitVolume _volume;

    private static T Keep<T>(T made) where T : UnityEngine.Object
    {
        Level.Add(made);
        return made;
    }

    /// <summary>Ends the last level and starts one at the given screen size.</summary>
    public static void StartLevel(int width, int height)
    {
        Level.ForEach(UnityEngine.Object.Destroy);
        Level.Clear();
        Screen.SetResolution(width, height, FullScreenMode.FullScreenWindow);
        var player = Keep(new GameObject("Player")).AddComponent<PlayerAgent>();
        var view = Keep(new GameObject("FPSCamera"));
        var camera = view.AddComponent<Camera>();
        camera.depthTextureMode = DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
        var lights = new CommandBuffer { name = "Clustered lights" };
        lights.Blit(Texture2D.blackTexture, new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget));
        camera.AddCommandBuffer(CameraEvent.BeforeLighting, lights);
        view.AddComponent<UI_Apply>().m_UIBlitterMaterial = new Material { name = "UI blitter" };
        var layer = view.AddComponent<PostProcessLayer>();
        layer.antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
        var adapter = view.AddComponent<PostProcessingAdapter>();
        adapter.m_ppLayer = layer;
        player.FPSCamera = view.AddComponent<FPSCamera>();
        (player.FPSCamera.m_camera, player.FPSCamera.postProcessing) = (camera, adapter);
        ForgeCore.Players.Local = player;
        ClusteredRendering.Current = view.AddComponent<ClusteredRendering>();
        ClusteredRendering.Current.OnResolutionchange(width, height);
        _volume = view.AddComponent<PreLitVolume>();
        float[] ownBias = [0f, 0.25f, -0.5f];
        for (int i = 0; i < ownBias.Length; i++)
            Keep(new Texture2D(2048 >> i, 2048 >> i, TextureFormat.RGBA32, true, false) { name = "world " + i, mipMapBias = ownBias[i] });
        Keep(new Texture2D(64, 64, TextureFormat.RGBA32, false, false) { name = "lightmap" });
        for (int i = 0; i < 2; i++)
            Keep(new Sprite { name = "icon " + i, texture = Keep(new Texture2D(256, 256, TextureFormat.RGBA32, true, false) { name = "icons " + i }) });
        GuiManager.MainMenuLayer = new CM_MenuLayer();
        ForgeCore.GameEvents.Raise();
    }

    /// <summary>One frame: the engine's, then the lit-volume pass.</summary>
    public static void Frame()
    {
        Engine.Frame();
        _volume?.CollectCommands();
    }

    public static EnemyAgent AddEnemy(Vector3 position)
    {
        var enemy = Keep(new GameObject("Enemy " + (ForgeCore.Enemies.Live.Count() + 1))).AddComponent<EnemyAgent>();
        enemy.transform.position = position;
        return enemy;
    }

    public static void Quit() => ForgeCore.Frame.Quit();
}

namespace Enemies
{
    public sealed class EnemyAgent : Component
    {
        public bool Alive = true;
    }
}

namespace CellMenu
{
    public enum eSettingsSubMenuId { Gameplay, Video, Audio, Controls }

    public sealed class CM_SettingsWindow
    {
        public eSettingsSubMenuId m_id;
    }

    public class CM_PageBase : Il2CppObjectBase { }

    public sealed class CM_PageSettings : CM_PageBase
    {
        public List<CM_SettingsWindow> m_allSettingsWindows = Enum.GetValues<eSettingsSubMenuId>().Select(id => new CM_SettingsWindow { m_id = id }).ToList();
        public eSettingsSubMenuId m_currentSubMenuId;
        public void ShowSettingsWindow(CM_SettingsWindow window) => m_currentSubMenuId = window.m_id;
    }

    public sealed class CM_MenuLayer
    {
        private readonly CM_PageSettings _settings = new();
        public CM_PageBase GetPage(eCM_MenuPage page) => page == eCM_MenuPage.Settings ? _settings : null;
    }
}
