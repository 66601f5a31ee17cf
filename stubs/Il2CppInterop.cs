// Stand-in for Il2CppInterop, BepInEx's bridge to the game's IL2CPP objects: each engine object has a
// unique Pointer, can be gone (WasCollected) and casts with TryCast.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        public nint Pointer { get; } = (nint)Interlocked.Add(ref _next, 0x100);
        public bool WasCollected { get; internal set; }
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}
