using UnityEngine;

namespace BrateNo
{
    /// <summary>The fog of the in-run map: per level, one byte a FogCell square of how much of it
    /// has been seen (0 never, 255 fully), revealed around the players as they go.</summary>
    public sealed partial class WorldMap
    {
        /// <summary>Drops the fog of the old level map and starts a blank one for each level the new
        /// map has; the fog grid covers the map's area in FogCell squares from its corner. A null map
        /// leaves no fog at all.</summary>
        void Reset(LevelMap lm)
        {
            for (int i = 0; i < Levels; i++)
            {
                Destroy(fog[i]); fog[i] = null; seen[i] = null; dirty[i] = false;
            }
            level = lm;
            // The next tick reveals at once around the player on the new map.
            nextReveal = 0f;
            if (lm == null) { fogPixels = null; fogW = fogD = 0; return; }
            fogW = Mathf.Max(1, Mathf.CeilToInt(lm.Area.width / FogCell));
            fogD = Mathf.Max(1, Mathf.CeilToInt(lm.Area.height / FogCell));
            fogPixels = new Color32[fogW * fogD];
            for (int l = 0; l < Levels; l++)
            {
                if (!lm.HasLevel(l)) continue;
                seen[l] = new byte[fogW * fogD];
                fog[l] = FogTexture("Map fog: " + LevelNames[l]);
                // Uploaded on the next tick, so an unexplored level shows as all fog.
                dirty[l] = true;
            }
        }

        /// <summary>Reveals a world rectangle outright on every level the map has (the map table's
        /// castle), the cells it touches wholly seen.</summary>
        void RevealRect(Rect area)
        {
            if (level == null) return;
            Rect at = level.Area;
            int x0 = Mathf.Max(0, Mathf.FloorToInt((area.xMin - at.xMin) / FogCell));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((area.yMin - at.yMin) / FogCell));
            int x1 = Mathf.Min(fogW - 1, Mathf.CeilToInt((area.xMax - at.xMin) / FogCell) - 1);
            int z1 = Mathf.Min(fogD - 1, Mathf.CeilToInt((area.yMax - at.yMin) / FogCell) - 1);
            for (int l = 0; l < Levels; l++)
            {
                byte[] s = seen[l];
                if (s == null) continue;
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (s[z * fogW + x] != 255) { s[z * fogW + x] = 255; dirty[l] = true; }
            }
        }

        /// <summary>Reveals a disc of RevealRadius around a point on the level it stands on: fully
        /// seen out to RevealRadius - RevealFeather, then fading over the feather, so the edge of the
        /// explored ground is soft. Seen bytes only ever rise.</summary>
        void Reveal(Vector3 p)
        {
            if (level == null) return;
            int l = LevelOf(p);
            byte[] s = l >= 0 && l < Levels ? seen[l] : null;
            if (s == null) return;
            Rect at = level.Area;
            // The point in fog cells, measured to cell centres below.
            float px = (p.x - at.xMin) / FogCell, pz = (p.z - at.yMin) / FogCell;
            float r = RevealRadius / FogCell, inner = (RevealRadius - RevealFeather) / FogCell;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(px - r)), x1 = Mathf.Min(fogW - 1, Mathf.CeilToInt(px + r));
            int z0 = Mathf.Max(0, Mathf.FloorToInt(pz - r)), z1 = Mathf.Min(fogD - 1, Mathf.CeilToInt(pz + r));
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    float dx = x + 0.5f - px, dz = z + 0.5f - pz;
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    if (dist >= r) continue;
                    // 255 inside the inner radius, falling linearly to 0 at the rim.
                    byte v = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01((r - dist) / (r - inner)));
                    int i = z * fogW + x;
                    if (v > s[i]) { s[i] = v; dirty[l] = true; }
                }
        }

        /// <summary>How much of the fog cell under a point has been seen on a level, 0..1; 0 off the
        /// map or on a level without fog.</summary>
        float Explored(Vector3 at, int onLevel)
        {
            if (level == null || onLevel < 0 || onLevel >= Levels || seen[onLevel] == null) return 0f;
            int x = Mathf.FloorToInt((at.x - level.Area.xMin) / FogCell);
            int z = Mathf.FloorToInt((at.z - level.Area.yMin) / FogCell);
            if (x < 0 || z < 0 || x >= fogW || z >= fogD) return 0f;
            return seen[onLevel][z * fogW + x] / 255f;
        }
    }
}
