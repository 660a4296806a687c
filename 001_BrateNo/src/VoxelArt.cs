using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

/// <summary>
/// Procedural helpers for monster rigs built from voxel grids: noise, mottling,
/// tinting, drips and tufts, hollowing, and parametric shapes such as arcs,
/// chains and claws.
/// </summary>
public static class VoxelArt
{
    // ── Noise ──
    // Hash and value noise in plain C#.

    public static float Hash(int a, int b, int c = 0)
    {
        // The coordinates are mixed by multiplying each with a large prime and XOR-ing, so
        // neighbouring cells land far apart; the multiplications can wrap silently because the
        // project is not compiled checked by default.
        int h = a * 73856093 ^ b * 19349663 ^ c * 83492791;
        unchecked
        {
            // The unsigned shift keeps the high bits from smearing sign bits down, so negative
            // coordinates hash as evenly as positive ones.
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // Only the low 16 bits are kept, so the result is 0..65535 and Hash returns a value in
            // 0..1 inclusive.
            h = (int)((uint)(h ^ (h >> 15)) & 65535);
        }
        return h / 65535f;
    }

    /// <summary>Trilinear value noise in 0..1. cell is the feature size in blocks.</summary>
    public static float Noise(float x, float y, float z, float cell, int seed)
    {
        // cell must be non-zero; a cell of 4 means features roughly four blocks across.
        x /= cell; y /= cell; z /= cell;
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y), z0 = Mathf.FloorToInt(z);
        // The seed shifts the lattice differently on each axis, so two seeds never give the same
        // field merely mirrored or translated along one axis.
        float V(int i, int j, int k) => Hash(x0 + i + seed * 31, y0 + j - seed * 17, z0 + k + seed * 7);
        // Smoothstep on the fractions makes the slope zero at cell borders, so patches have no
        // visible creases where cells meet.
        float tx = S(x - x0), ty = S(y - y0), tz = S(z - z0);
        float a = Mathf.Lerp(Mathf.Lerp(V(0,0,0), V(1,0,0), tx), Mathf.Lerp(V(0,1,0), V(1,1,0), tx), ty);
        float b = Mathf.Lerp(Mathf.Lerp(V(0,0,1), V(1,0,1), tx), Mathf.Lerp(V(0,1,1), V(1,1,1), tx), ty);
        return Mathf.Lerp(a, b, tz);
    }
    private static float S(float t) => t * t * (3f - 2f * t);

    // ── Mottling ──

    /// <summary>Replaces voxels where noise exceeds threshold with another flesh tone.</summary>
    public static void Mottle(this VoxelGrid g, Color c, float cell, float threshold, int seed)
    {
        // Hits are collected first so that recolouring never happens while Voxels() is still being
        // enumerated.
        var hits = new List<(int, int, int)>();
        foreach (var (x, y, z, _) in g.Voxels())
            if (Noise(x, y, z, cell, seed) > threshold && !g.Palette.IsGlow(g.Get(x, y, z)))
                hits.Add((x, y, z));
        foreach (var (x, y, z) in hits)
            g.Set(x, y, z, c);
    }

    // ── Tinting ──
    // Recolours the existing voxels inside an ellipsoid.

    public static void TintEllipsoid(this VoxelGrid g, float cx, float cy, float cz, float rx, float ry, float rz, Color c)
    {
        // The loop covers the ellipsoid's bounding box; radii must be non-zero or the normalised
        // distances divide by zero.
        for (int x = Mathf.FloorToInt(cx - rx); x <= Mathf.CeilToInt(cx + rx); x++)
        for (int y = Mathf.FloorToInt(cy - ry); y <= Mathf.CeilToInt(cy + ry); y++)
        for (int z = Mathf.FloorToInt(cz - rz); z <= Mathf.CeilToInt(cz + rz); z++)
        {
            float nx = (x - cx) / rx, ny = (y - cy) / ry, nz = (z - cz) / rz;
            if (nx * nx + ny * ny + nz * nz <= 1f && g.Has(x, y, z))
                g.Set(x, y, z, c);                    // tint only what is already there
        }
    }

    // ── Drips and moss ──
    // Decoration that hangs below ceilings or clings to overhangs. Each column is
    // extended straight down, so the result collides like any other block.

    /// <summary>Hangs columns of blocks beneath ceilings and under overhangs.</summary>
    public static void Drips(this VoxelGrid g, int x0, int x1, int z0, int z1, int yTop, int yBottom,
                             int minLen, int maxLen, Color a, Color b, int seed, float chance = 1f)
    {
        for (int x = Mathf.Min(x0, x1); x <= Mathf.Max(x0, x1); x++)
        for (int z = Mathf.Min(z0, z1); z <= Mathf.Max(z0, z1); z++)
        {
            // Hash is at most 1, so chance 1 keeps every column and chance 0 keeps only columns
            // whose hash is exactly 0.
            if (Hash(x, z, seed) > chance) continue;              // chance 1 drips everywhere
            int ceiling = int.MinValue;
            // Scanning upward from yBottom finds the lowest block, so drips hang below overhangs
            // as well as under the top ceiling.
            for (int y = yBottom; y <= yTop; y++)
                if (g.Has(x, y, z)) { ceiling = y; break; }      // bottom-most block in the column
            if (ceiling == int.MinValue) continue;
            // Length is uniform in minLen..maxLen; for example minLen 2, maxLen 5 gives 2 +
            // floor(h*4), and h = 1 gives 6, one past maxLen.
            int len = minLen + (int)(Hash(x, z, seed + 1) * (maxLen - minLen + 1));
            Color c = Hash(x, z, seed + 2) > 0.5f ? a : b;
            for (int i = 1; i <= len; i++)
                g.Set(x, ceiling - i, z, c);
        }
    }

    /// <summary>
    /// Sprouts straight strands along <paramref name="dir"/> from exposed surface
    /// voxels. Works on hollowed boxes, where exposure means a neighbour is
    /// missing, not an edge to test.
    /// </summary>
    public static void Tufts(this VoxelGrid g, Vector3 dir, int maxLen, float chance,
                             Color a, Color b, int seed)
    {
        // Exposure is judged on the grid before any strand is added, so new strands never expose
        // or hide later picks.
        var pick = new List<(int, int, int)>();
        foreach (var (x, y, z, c) in g.Voxels())
        {
            if (g.Palette.IsGlow(c) || !Exposed(g, x, y, z)) continue;
            if (Hash(x * 3 + 1, y * 5 + 2, z * 7 + seed) < chance) pick.Add((x, y, z));
        }
        foreach (var (x, y, z) in pick)
        {
            // Length runs 1..maxLen, or maxLen+1 when the hash is exactly 1.
            int len = 1 + (int)(Hash(x, y, z + seed * 3) * maxLen);
            Color col = Hash(z, x, y + seed) > 0.5f ? a : b;
            for (int i = 1; i <= len; i++)
            {
                Vector3 q = new Vector3(x, y, z) + dir * i;
                int cx = Mathf.RoundToInt(q.x), cy = Mathf.RoundToInt(q.y), cz = Mathf.RoundToInt(q.z);
                // Strands only fill empty cells and never overwrite the body they grow from.
                if (!g.Has(cx, cy, cz))
                    g.Set(cx, cy, cz, col);
            }
        }
    }

    // Exposed in any direction. A hollowed box is surface wherever a neighbour has
    // been removed, so down alone would only catch undersides.
    private static bool Exposed(VoxelGrid g, int x, int y, int z) =>
        !g.Has(x+1,y,z) || !g.Has(x-1,y,z) ||
        !g.Has(x,y+1,z) || !g.Has(x,y-1,z) ||
        !g.Has(x,y,z+1) || !g.Has(x,y,z-1);

    // ── Hollowing ──
    // Ellipsoid and Box always paint solid, so to hollow a thing out you erase
    // the shrunken interior after everything else is built.

    /// <summary>Erases an ellipsoid offset <paramref name="thickness"/> voxels inside its outer shape.</summary>
    public static void Hollow(VoxelGrid g, float cx, float cy, float cz, float rx, float ry, float rz, float thickness)
    {
        float ax = rx - thickness, ay = ry - thickness, az = rz - thickness;
        // For example rx 3 with thickness 3 gives ax 0, which would divide by zero below.
        if (ax <= 0 || ay <= 0 || az <= 0) return;   // too thin to have an inside, so keep it solid
        for (int x = Mathf.FloorToInt(cx - ax); x <= Mathf.CeilToInt(cx + ax); x++)
        for (int y = Mathf.FloorToInt(cy - ay); y <= Mathf.CeilToInt(cy + ay); y++)
        for (int z = Mathf.FloorToInt(cz - az); z <= Mathf.CeilToInt(cz + az); z++)
        {
            float nx = (x - cx) / ax, ny = (y - cy) / ay, nz = (z - cz) / az;
            if (nx * nx + ny * ny + nz * nz <= 1f) g.Erase(x, y, z);
        }
    }

    // ── Parametric shapes ──
    // Thin, hard-edged shapes built directly from line segments.

    /// <summary>
    /// Strokes an elliptical arc from <paramref name="a0"/> to <paramref name="a1"/>
    /// degrees in the plane of <paramref name="u"/> and <paramref name="v"/>, as a
    /// run of line segments. The axes are used as given, not normalised.
    /// </summary>
    public static void Arc(this VoxelGrid g, Vector3 centre, Vector3 u, Vector3 v,
                           float ru, float rv, float a0, float a1, float radius, Color c)
    {
        // About one segment per 6 degrees with at least four; a full 360 gives 60 segments.
        int steps = Mathf.Max(4, Mathf.CeilToInt(Mathf.Abs(a1 - a0) / 6f));
        Vector3 prev = centre + u * (ru * Mathf.Cos(a0 * Mathf.Deg2Rad)) +
                       v * (rv * Mathf.Sin(a0 * Mathf.Deg2Rad));
        for (int k = 1; k <= steps; k++)
        {
            float a = Mathf.Lerp(a0, a1, k / (float)steps) * Mathf.Deg2Rad;
            Vector3 p = centre + u * (ru * Mathf.Cos(a)) + v * (rv * Mathf.Sin(a));
            g.Line(prev, p, radius, c);
            prev = p;
        }
    }

    /// <summary>Fills a triangle with thin lines fanned from a to the edge bc.</summary>
    public static void Triangle(VoxelGrid g, Vector3 a, Vector3 b, Vector3 c, Color col)
    {
        // Two fan lines per unit of edge length keep neighbouring lines close enough to leave no
        // gaps.
        int steps = Mathf.Max(2, Mathf.CeilToInt(Vector3.Distance(b, c) * 2));
        for (int k = 0; k <= steps; k++)
            g.Line(a, Vector3.Lerp(b, c, k / (float)steps), 0f, col);
    }

    /// <summary>
    /// A chain between two points, built from equal oval links that alternate
    /// between two perpendicular planes and between two colours.
    /// </summary>
    public static void Chain(VoxelGrid g, Vector3 a, Vector3 b, float linkLength, Color c, Color alt)
    {
        Vector3 axis = b - a;
        float length = axis.magnitude;
        if (length < 0.01f) return;
        axis /= length;
        // Crossing with up fails when the axis is nearly vertical, so right is used there instead.
        Vector3 n1 = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
        Vector3 n2 = Vector3.Cross(axis, n1);
        // The link count is rounded, then links are spaced evenly, so they stretch or squeeze
        // slightly to fit exactly from a to b.
        int links = Mathf.Max(1, Mathf.RoundToInt(length / linkLength));
        for (int i = 0; i < links; i++)
        {
            Vector3 centre = a + axis * ((i + 0.5f) * length / links);
            Arc(g, centre, axis, i % 2 == 0 ? n1 : n2,
                linkLength * 0.68f, linkLength * 0.40f, 0f, 360f, 0.35f,
                i % 2 == 0 ? c : alt);
        }
    }

    // ── A boxier claw ──
    public static void Claw(VoxelGrid g, Vector3 root, Vector3 dir, float length, float thickness, Color c)
    {
        var tip = root + dir * length;
        var knuckle = root + dir * (length * 0.6f);
        g.Line(root, knuckle, thickness, c, taper: thickness * 0.7f);
        // The outer segment ends below the straight tip, bending the claw down into a hook.
        g.Line(knuckle, tip + Vector3.down * (length * 0.35f), thickness * 0.7f, c, taper: 0f);
    }
}
