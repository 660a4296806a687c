using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>What a point holds: the liquid there, its surface, bed and depth, and whether the ground burns.</summary>
    public struct GroundSample
    {
        public LiquidKind liquid;
        public float surface, bed, depth;
        public bool hot;   // burning ground
        public bool InLiquid => liquid != LiquidKind.None;
    }

    /// <summary>Where the level's liquids and burning ground are, column by column, registered while the level is
    /// processed. Every enabled map lists itself in <see cref="Active"/>.</summary>
    public sealed class SurfaceMap : MonoBehaviour
    {
        /// <summary>One column's run of liquid or burning ground, in half-metre cells, for the processing to hand over.</summary>
        public readonly struct Cell
        {
            public readonly int x, z;
            public readonly short top, bottom;
            public readonly byte block;
            public Cell(int x, int z, int top, int bottom, byte block) { this.x = x; this.z = z; this.top = (short)top; this.bottom = (short)bottom; this.block = block; }
        }

        // One liquid run in a column; the runs of a column are chained through next.
        private struct Run { public short top, bottom; public byte block; public int next; }

        /// <summary>
        /// Each column key maps to the newest run added; older runs follow through next, ending at
        /// -1.
        /// </summary>
        private readonly Dictionary<long, int> wet = new Dictionary<long, int>();          // packed column -> index into runs
        private readonly List<Run> runs = new List<Run>();
        private readonly Dictionary<long, short> hot = new Dictionary<long, short>();      // burning ground: the highest burning cell
        private readonly Dictionary<long, Vector2> coarse = new Dictionary<long, Vector2>();  // coarse cell -> min/max y, for "is there anything near here"

        /// <summary>Every enabled map.</summary>
        public static readonly List<SurfaceMap> Active = new List<SurfaceMap>();
        /// <summary>
        /// Clears the list at start-up, so maps from a previous play session do not linger when
        /// domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Active.Clear(); }

        /// <summary>How the columns and the coarse cells are joined into one integer: an offset of 2^20 keeps each
        /// coordinate non-negative, and 21 bits hold it.</summary>
        private static long Key(int x, int z) => ((long)(x + (1 << 20)) << 21) | (long)(z + (1 << 20));
        /// <summary>
        /// Cells are half a metre, the same as LevelMap.Cell.
        /// </summary>
        private const float V = 0.5f;
        public const float CoarseCell = 4f;

        /// <summary>
        /// The Contains check keeps a map listed once across repeated enables.
        /// </summary>
        private void OnEnable() { if (!Active.Contains(this)) Active.Add(this); ElementalGround.Ensure(); }
        private void OnDisable() { Active.Remove(this); }

        public int WetColumns => wet.Count;
        public int HotColumns => hot.Count;

        /// <summary>Take in one world's worth of liquids and burning ground, in the same cell grid as the rest of the map.</summary>
        public void Add(List<Cell> wetCells, List<Cell> hotCells)
        {
            foreach (var c in wetCells)
            {
                long k = Key(c.x, c.z);
                var run = new Run { top = c.top, bottom = c.bottom, block = c.block, next = -1 };
                // New runs go in front, so lookups see the latest world's runs first.
                if (wet.TryGetValue(k, out int head)) run.next = head;     // chain onto the runs already in this column
                runs.Add(run); wet[k] = runs.Count - 1;
                // The coarse grid records heights in metres; x * V converts a cell index to metres
                // before dividing by 4.
                Mark(c.x, c.z, c.top * V - 0.15f);   // the surface sits a little below the run's top
                Mark(c.x, c.z, c.bottom * V - 0.35f);   // and the run reaches down to its bed
            }
            foreach (var c in hotCells)
            {
                long k = Key(c.x, c.z);
                // Only the highest burning cell of a column is kept.
                if (!hot.TryGetValue(k, out short prev) || c.top > prev) hot[k] = c.top;
                Mark(c.x, c.z, c.top * V);
            }
        }

        private void Mark(int x, int z, float y)
        {
            long k = Key(Mathf.FloorToInt(x * V / CoarseCell), Mathf.FloorToInt(z * V / CoarseCell));
            // Each coarse cell holds the lowest and highest registered height as (x, y).
            coarse[k] = coarse.TryGetValue(k, out var r) ? new Vector2(Mathf.Min(r.x, y), Mathf.Max(r.y, y)) : new Vector2(y, y);
        }

        /// <summary>Call once every world has contributed; logs what was registered.</summary>
        public void Finish() => Debug.Log($"[Liquids] {name}: {wet.Count} water columns, {hot.Count} burning ground columns");

        /// <summary>What is in column (x, z) at height y, if there is liquid there: the first run of the column that
        /// holds y fills in the sample.</summary>
        public bool Wet(int x, int z, float y, ref GroundSample s)
        {
            if (!wet.TryGetValue(Key(x, z), out int i)) return false;
            for (; i >= 0; i = runs[i].next)
            {
                var r = runs[i];
                float top = r.top * V - 0.15f, bottom = r.bottom * V;
                // The run counts 0.35 below its bed and 0.2 above its surface; the first matching
                // run in chain order wins even if another overlaps.
                if (y < bottom - 0.35f || y > top + 0.2f) continue;   // under it, or off the top of it
                s.liquid = Liquids.KindOf(r.block);
                // Depth is measured from y, or from the bed when y is under it, and never goes
                // negative.
                s.surface = top; s.bed = bottom; s.depth = Mathf.Max(0f, top - Mathf.Max(y, bottom));
                return true;
            }
            return false;
        }

        /// <summary>The liquid surface of column (x, z) nearest to <paramref name="nearY"/>, within
        /// <paramref name="range"/>, and its kind.</summary>
        /// <param name="nearY">Where the thing being placed comes from: a model's average height, say.</param>
        public bool Surface(int x, int z, float nearY, float range, out float surface, out LiquidKind kind)
        {
            surface = 0f; kind = LiquidKind.None;
            if (!wet.TryGetValue(Key(x, z), out int i)) return false;
            // best shrinks to each accepted distance, so on a tie a later run in the chain
            // replaces the earlier one.
            float best = range;   // only a run at least as close to that height may replace the one already found
            for (; i >= 0; i = runs[i].next)
            {
                var r = runs[i];
                float top = r.top * V - 0.15f;
                if (Mathf.Abs(top - nearY) > best) continue;
                best = Mathf.Abs(top - nearY); surface = top; kind = Liquids.KindOf(r.block);
            }
            // A run further than range from nearY is never taken, and then false is returned with
            // surface 0.
            return kind != LiquidKind.None;
        }

        /// <summary>True where the ground of column (x, z) burns and y is close to its top.</summary>
        public bool Hot(int x, int z, float y)
        {
            if (!hot.TryGetValue(Key(x, z), out short top)) return false;
            float teeth = top * V;
            return y > teeth - 0.3f && y < teeth + 0.45f;   // 0.3 below the cell's base and 0.45 above it
        }

        /// <summary>Whether any registered liquid or burning ground lies within <paramref name="radius"/> horizontally and
        /// <paramref name="yRange"/> vertically of <paramref name="p"/>, checked on the coarse grid.</summary>
        public bool AnyNear(Vector3 p, float radius, float yRange)
        {
            // The coarse cells covering the square around p; the height and circle tests below
            // then prune them.
            int x0 = Mathf.FloorToInt((p.x - radius) / CoarseCell), x1 = Mathf.FloorToInt((p.x + radius) / CoarseCell);
            int z0 = Mathf.FloorToInt((p.z - radius) / CoarseCell), z1 = Mathf.FloorToInt((p.z + radius) / CoarseCell);
            for (int gx = x0; gx <= x1; gx++)
                for (int gz = z0; gz <= z1; gz++)
                {
                    if (!coarse.TryGetValue(Key(gx, gz), out var r)) continue;
                    // Skips cells whose recorded heights are all more than yRange from p.
                    if (p.y < r.x - yRange || p.y > r.y + yRange) continue;
                    // Closest point of the cell's footprint to the player, for the horizontal part
                    float qx = Mathf.Clamp(p.x, gx * CoarseCell, (gx + 1) * CoarseCell);
                    float qz = Mathf.Clamp(p.z, gz * CoarseCell, (gz + 1) * CoarseCell);
                    if ((qx - p.x) * (qx - p.x) + (qz - p.z) * (qz - p.z) <= radius * radius) return true;
                }
            return false;
        }
    }
}
