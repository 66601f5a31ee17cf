// Stand-in for ForgeCore, the maker's shared mod library: per-frame callbacks by owner, focus, the HUD
// stand-in that draws a presented frame, its logs, game events, the local player and live enemies, and
// hooks owned through Harmony. Written from the mod's calls.
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ForgeCore
{
    public sealed class ModLog(string id)
    {
        private readonly ManualLogSource _source = new(id);
        private readonly HashSet<string> _said = new();

        /// <summary>Logs an error once per key.</summary>
        public void ErrorOnce(string key, string text)
        {
            if (_said.Add(key)) _source.LogError(text);
        }
    }

    public static class Log
    {
        /// <summary>ForgeCore's developer mode; FORGE_DEVELOPER=1 turns it on.</summary>
        public static bool Developer { get; set; } = Environment.GetEnvironmentVariable("FORGE_DEVELOPER") == "1";
        public static ModLog For(string id) => new(id);
    }

    public static class Frame
    {
        private static readonly List<(string owner, Action callback)> Updates = new(), LateUpdates = new(), Quits = new();
        private static readonly List<Action<Camera>> PreCulls = new();
        private static readonly List<(UI_Apply hud, Func<RenderTexture> frame)> StandIns = new();

        /// <summary>A callback is kept once per owner, however often it is asked for.</summary>
        private static void Add(List<(string, Action)> list, string owner, Action callback)
        {
            if (!list.Contains((owner, callback))) list.Add((owner, callback));
        }
        public static void OnUpdate(string owner, Action callback) => Add(Updates, owner, callback);
        public static void OnLateUpdate(string owner, Action callback) => Add(LateUpdates, owner, callback);
        public static void OnQuit(string owner, Action callback) => Add(Quits, owner, callback);

        public static IDisposable OnPreCull(string owner, Action<Camera> callback)
        {
            PreCulls.Add(callback);
            return new Undo(() => PreCulls.Remove(callback));
        }

        /// <summary>The game's focus: the world, a menu, the map or a terminal.</summary>
        public static eFocusState Focus => FocusStateManager.CurrentState;

        /// <summary>Puts standIn in hud's place: when standIn's camera renders, it draws the frame
        /// that frame hands out (none: nothing), with the HUD over it.</summary>
        public static IDisposable StandInForHud(string owner, UI_Apply hud, UI_Apply standIn, Func<RenderTexture> frame)
        {
            var entry = (standIn, frame);
            StandIns.Add(entry);
            return new Undo(() => StandIns.Remove(entry));
        }

        internal static void Update()
        {
            foreach (var (_, callback) in Updates.ToArray()) callback();
            foreach (var (_, callback) in LateUpdates.ToArray()) callback();
        }

        internal static void PreCull(Camera camera)
        {
            foreach (var callback in PreCulls.ToArray()) callback(camera);
        }

        internal static void Present(Camera camera)
        {
            foreach (var (hud, frame) in StandIns.ToArray())
                if (hud.gameObject == camera.gameObject && hud.enabled && frame() is { } picture)
                    Graphics.Blit(picture, null, hud.GetUIBlitterInstance());
        }

        internal static void Quit()
        {
            foreach (var (_, callback) in Quits.ToArray()) callback();
        }

        private sealed class Undo(Action undo) : IDisposable
        {
            public void Dispose() => undo();
        }
    }

    public static class GameEvents
    {
        public static event Action StateChanged;
        internal static void Raise() => StateChanged?.Invoke();
    }

    public static class Players
    {
        public static PlayerAgent Local { get; internal set; }
    }

    public static class Enemies
    {
        public static IEnumerable<global::Enemies.EnemyAgent> Live =>
            UnityEngine.Object.Live.OfType<global::Enemies.EnemyAgent>().Where(e => e.Alive).ToArray();
    }

    public static class NativeObjects
    {
        public static bool Gone(Camera camera) => camera == null || camera.WasCollected;
    }

    public sealed record HookPart(HarmonyMethod Prefix, HarmonyMethod Postfix);

    /// <summary>Patches owned by a mod, by its id.</summary>
    public static class Hooks
    {
        public static void Own(string owner, MethodBase method, HookPart[] parts)
        {
            var harmony = new Harmony(owner);
            foreach (var part in parts) harmony.Patch(method, part.Prefix, part.Postfix);
        }

        public static void Disown(string owner, MethodBase method) =>
            new Harmony(owner).Unpatch(method, HarmonyPatchType.All, owner);
    }
}
