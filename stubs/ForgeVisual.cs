// Stand-in for ForgeVisual, the maker's outline library: a plain one that draws nothing; an outline is a
// handle until removed.
using Enemies;

namespace ForgeVisual
{
    public readonly record struct OutlineColor(float R, float G, float B, float A);

    public sealed class OutlineHandle
    {
        public void Remove() { }
    }

    public static class Outlines
    {
        public static bool Enabled => true;

        public static OutlineHandle Add(string owner, EnemyAgent enemy, OutlineColor color, int priority, float pulse, bool throughWalls) => new();
    }
}
