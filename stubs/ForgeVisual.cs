// Stand-in for ForgeVisual, the maker's outline library: outlines kept per enemy until removed.
using Enemies;

namespace ForgeVisual
{
    public readonly record struct OutlineColor(float R, float G, float B, float A);

    public sealed class OutlineHandle
    {
        public void Remove() => Outlines.Drawn.Remove(this);
    }

    public static class Outlines
    {
        internal static readonly List<OutlineHandle> Drawn = new();
        public static bool Enabled => true;

        public static OutlineHandle Add(string owner, EnemyAgent enemy, OutlineColor color, int priority, float pulse, bool throughWalls)
        {
            var handle = new OutlineHandle();
            Drawn.Add(handle);
            return handle;
        }
    }
}
