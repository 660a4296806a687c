/*
 * Builds the outer and underground stage pieces by writing blocks into shared voxel targets
 * through shape calls: boxes, cylinders, lines, ellipsoids, carves, recolours and erosion. It also
 * places props, torches, lights and event data. Most builders first lay solid or carved volumes,
 * then recolour them, then erode them. A recolour only changes blocks of its `from` kind, so each
 * recolour depends on the blocks placed before it. The terrain helpers RangeHeight and RangeTop
 * give height and surface block for the mountain ranges, and Landmarks uses RangeHeight to seat
 * its buildings. Sever reads the shared boneAnchors array and CryptStretchLights to build its
 * anchors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static partial class StageBuilder
    {
        /// <summary>
        /// The dragon's nest: a ring of beams walled in bone with stray beams jutting out, three obsidian
        /// eggs among embers, and the bones of those who came for them.
        /// </summary>
        static void DragonsNest(float x, float y, float z)
        {
            // Every shape in the nest goes into WorksNear through this alias.
            var L = WorksNear;
            // Floor disc of beams, radius 8 and one unit thick, laid under the bone wall.
            L.Cylinder(x, z, 8f, y, y + 1f, Block.Beam, 0f);
            // Wall of bone two units high on the same radius, from y + 1 to y + 3.
            L.Cylinder(x, z, 8f, y + 1f, y + 3f, Block.BoneWhite, TerraceRidge);
            // Turns about 35% of the BoneWhite in the nest's box into Bones. Only BoneWhite is
            // touched, so the beam floor keeps its colour.
            L.Recolor(x - 8f, y, z - 8f, x + 8f, y + 3f, z + 8f, Block.Bones, 0.35f, Block.BoneWhite, 701);
            // Each pass places one stray beam. Its start sits on a circle of radius TowerR at
            // angles spaced 0.35 radians apart with a small jitter, and the beam runs out at a
            // random offset.
            for (int i = 0; i < Sump; i++)
            {
                // The angle keeps growing with i, so a large Sump wraps the beams more than once
                // around the circle.
                float a = i * 0.35f + BR(0f, 0.3f);
                var p = new Vector3(x + Mathf.Cos(a) * TowerR, y + BR(1f, 3f), z + Mathf.Sin(a) * TowerR);
                L.Line(p, p + new Vector3(BR(-4f, 4f), BR(-1f, 1.5f), BR(-4f, 4f)), Block.Beam);
            }
            // Erosion runs after the stray beams, so it also breaks up their lower parts. The box
            // is half a unit wider than the wall on each side.
            L.Erode(x - 8.5f, y + 1f, z - 8.5f, x + 8.5f, y + 3.5f, z + 8.5f, 0.25f, 702);
            // The three obsidian eggs are ellipsoids set off-centre and taller than they are wide.
            L.Ellipsoid(new(x - 1.5f, y + IsleR, z + 1f), new(1.6f, 2.2f, 1.6f), Block.Obsidian);
            L.Ellipsoid(new(x + 2f, y + 2.3f, z - 1f), new(1.5f, 2f, 1.5f), Block.Obsidian);
            L.Ellipsoid(new(x + .5f, y + 2f, z + 3.5f), new(1.5f, FarScale, 1.5f), Block.Obsidian);
            // Recolours about a tenth of the obsidian in the eggs' box as embers.
            L.Recolor(x - 4f, y + 1f, z - 4f, x + 4f, y + 5f, z + 6f, Block.Embers, 0.1f, Block.Obsidian, 703);
            // Cuts away the space above y + 3 over the third egg, which is centred at (x + .5, z +
            // 3.5), so its upper part is removed.
            L.Carve(x - 1f, y + 3f, z + 2f, x + 2f, y + 5f, z + 5f);
            // The bones, skull and helm sit one unit above the base, on top of the beam floor.
            NearProp(VoxelProps.Skeleton(1), new(x + 4f, y + 1f, z + 2f), 30f, 1.2f);
            NearProp(VoxelProps.BonePile(0), new(x - 3.5f, y + 1f, z - 3f), 0f, 1.6f);
            NearProp(VoxelProps.Skull(), new(x + 1f, y + 1f, z - 4f), 120f, 1.4f);
            NearProp(VoxelProps.ArmorHelm(false), new(x - 4f, y + 1f, z + 3f), RoyalFront, 1.2f);
        }

        /// <summary>
        /// The bridge across the pit: three stone piers with spans between them, broken off short toward
        /// either bank.
        /// </summary>
        static void PilgrimsBridge()
        {
            // PilgrimFrom and PilgrimTo are 2D points, with x as world x and y as world z.
            var a = PilgrimFrom;
            var b = PilgrimTo;
            // The piers stand 48, 96 and 144 units from the start along the straight line to the
            // far end.
            var dir = (b - a).normalized;
            var midA = a + dir * 48f;
            var midB = a + dir * 96f;
            var d = a + dir * 144f;
            Vector2[] mids = { midA, midB, d };
            float[] decks = { CryptY, CryptY, -24f };
            for (int i = 0; i < mids.Length; i++)
            {
                // The pier centres are rounded to whole units and written back into mids, so the
                // spans below start from the same rounded centres as the piers.
                float x = Mathf.Round(mids[i].x), z = Mathf.Round(mids[i].y);
                mids[i] = new(x, z);
                // A wide 8×8 footing from -170 up to -60, then a 6×6 shaft from -60 up to that
                // pier's deck height.
                WorksNear.Box(x - 4, -170f, z - 4f, x + 4f, -60f, z + 4f, Block.CastleStone);
                WorksNear.Box(x - 3, -60f, z - 3f, x + 3f, decks[i], z + 3f, Block.CastleStone);
                // Each pier gets its own seed (600 + i and 610 + i), so the moss pattern and the
                // erosion differ from pier to pier.
                WorksNear.Recolor(x - 4, -170f, z - 4f, x + 4f, decks[i], z + 4f, Block.MossStone, 0.3f,
                    Block.CastleStone, 600 + i);
                // Erodes the band from four units under the deck to one above it, which roughens
                // the top of the pier.
                WorksNear.Erode(x - 3.5f, decks[i] - 4f, z - 3.5f, x + 3.5f, decks[i] + 1f, z + 3.5f, 0.35f,
                    610 + i);
            }
            // The only span built full length joins the first two piers at CryptY.
            Span(mids[0], mids[1], CryptY, 0f, 1f);
            // From pier 0 back toward the start, only the first 20% is built. For pier 0 about 48
            // units out, that is roughly 9.6 units, and the end is eroded.
            Span(mids[0], a, CryptY, 0f, .2f);
            Span(mids[1], mids[2], CryptY, 0f, .2f);
            // The third pier's deck is lower, at -24, so it gets its own two short stubs at that
            // height. One points back toward the middle pier and one toward the far end.
            Span(mids[2], mids[1], -24f, 0f, .15f);
            Span(mids[2], b, -24f, 0f, .15f);
            // Every pier gets the same wide, light erosion between -40 and -8 with seed 620.
            foreach (var m in mids)
                WorksNear.Erode(m.x - 14f, -40f, m.y - 14f, m.x + 14f, -8f, m.y + 14f, .12f,
                    620);
        }

        /// <summary>
        /// One bridge span from p toward q, built over the fraction from..to of the way; a span that
        /// stops short is eroded at its broken end.
        /// </summary>
        private static void Span(Vector2 p, Vector2 q, float deck, float from, float to)
        {
            // n is d turned 90 degrees in the plane. It offsets the two parapet rows to either
            // side of the centre line.
            var d = (q - p).normalized;
            var n = new Vector2(-d.y, d.x);
            // Steps along the line every half unit, from from × length to to × length. from and to
            // are fractions of the full p–q distance.
            for (float t = from * (q - p).magnitude; t <= to * (q - p).magnitude; t += .5f)
            {
                var a = p + d * t;
                // The span's underside is deepest at the two ends, at deck − 18, because sin is 0
                // there. It is thinnest at mid-length, at deck − 2. A stub built only near p
                // therefore stays deep.
                var dip = Mathf.Lerp(deck - 18f, deck - 2f, Mathf.Sin(t / (q - p).magnitude * Mathf.PI));
                // A 4×4 block is stacked from the underside up to the deck at each step.
                WorksNear.Box(a.x - 2, dip, a.y - 2f, a.x + 2f, deck, a.y + 2f, Block.CastleStone);
                for (int s = -1; s <= 1; s += 2)
                {
                    var aa = a + n * (1.6f * s);
                    // A parapet block 1.6 units to each side is kept only where the hash of the
                    // step index and side is below .8, which leaves gaps in the parapet.
                    if (VoxelWorld.Hash((int)(t * 2), s, 0, 630) < .8f)
                        WorksNear.Box(aa.x - .5f, deck, aa.y - .5f, aa.x + .5f, deck + 1f, aa.y + .5f,
                            Block.CastleStone);
                }
            }

            // e is the point where building stopped. It is only used to erode the broken end of a
            // span that did not reach q.
            var e = p + d * (to * (q - p).magnitude);
            if (to < 1f)
                WorksNear.Erode(e.x - 4f, deck - 18f, e.y - 4f, e.x + 4f, deck + 1f, e.y + 4f, .5f, 640);
        }

        /// <summary>
        /// A floating island of hellrock and obsidian around (cx, cz), deepest under its middle, with two
        /// lava rivulets across the top, a lavafall off one edge and a few bone spires.
        /// </summary>
        private static void Isle(float cx, float cz, float y, float r, int seed)
        {
            // Packs the two offsets into one key: x in the upper 32 bits, and z cast to uint in
            // the lower 32. The uint cast stops a negative z from sign-extending over the x bits.
            long Key(int x, int z) => (long)x << 32 ^ (uint)z;
            var L = LandNear;
            // The island is built on a grid whose cells are centred at (index + .5) × 2. reach is
            // the number of cells to each side needed to cover 1.3 × r. For r = 20, reach =
            // ceil(13) = 13.
            int reach = Mathf.CeilToInt(r * 1.3f / 2f);
            int ix = L.I(cx), iz = L.I(cz);
            // Maximum thickness under the middle. For r = 20 this is 38, before the noise factor
            // is applied.
            float depth = r * 1.9f;
            var tops = new Dictionary<long, int>();
            for (int dz = -reach; dz <= reach; dz++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    // World-space centre of the cell at this offset from the island's centre cell.
                    float wx = (ix + dx + .5f) * 2f, wz = (iz + dz + .5f) * 2f;
                    float ox = wx - cx, oz = wz - cz;
                    // The island's edge radius varies with direction through noise. seed shifts
                    // the noise so different islands get different outlines.
                    float edge = r * (.75f + .5f * VNoise(ox * .08f + seed * 5f, oz * .08f, 95));
                    // t is 0 at the centre and 1 at the edge. Cells past the edge are skipped.
                    float t = Mathf.Sqrt(ox * ox + oz * oz) / edge;
                    if (t > 1f) continue;
                    // The top surface is jittered by noise within a 3-unit band and drops by t² ×
                    // 2 toward the rim, so at the edge it sits 2 units lower.
                    float top = y + (VNoise(wx * .1f, wz * .1f + seed, 96) - .5f) * 3f - t * t * 2f;
                    // The underside hangs down by depth × (1 − t)^.7, so the island is deepest at
                    // the middle and thins to about 2 units at the rim.
                    float bottom = top - 2f - depth * Mathf.Pow(1f - t, .7f) *
                        (.7f + .6f * VNoise(wx * .07f, wz * .07f, 97 + seed));
                    int yTop = L.I(top), yBottom = L.I(bottom);
                    // Records the top cell of each column. The rivulets, lavafall and spires below
                    // use this map both to find the surface and to tell whether an offset is on
                    // the island.
                    tops[Key(dx, dz)] = yTop;
                    for (int iy = yBottom; iy <= yTop; iy++)
                    {
                        float h = VoxelWorld.Hash(ix + dx, iy, iz + dz, 98 + seed);
                        // The top layer is Ash, Obsidian or Hellrock, split by hash at .3 and .75.
                        // Below the top, a hash under .01 leaves a lava pocket, under .35 gives
                        // Obsidian, and anything else gives Hellrock.
                        Block block = iy == yTop
                            ? h < .3f ? Block.Ash : h < .75f ? Block.Obsidian : Block.Hellrock
                            : h < .01f ? Block.Lava : h < .35f ? Block.Obsidian : Block.Hellrock;
                        L.Set(ix + dx, iy, iz + dz, block);
                    }
                }
            }

            // two wandering lava rivulets from the middle
            for (int k = 0; k < 2; k++)
            {
                // Each rivulet starts at the centre cell and turns a little at every step.
                int dx = 0, dz = 0;
                float heading = BR(0f, Mathf.PI * 2f);
                for (int step = 0; step < 40; step++)
                {
                    // A rivulet ends after 40 steps or as soon as it steps off the island.
                    if (!tops.TryGetValue(Key(dx, dz), out int top)) break;
                    L.Set(ix + dx, top, iz + dz, Block.Lava);
                    heading += BR(-.7f, .7f);
                    // Rounding dx + cos moves at most one cell per axis. When cos is near zero,
                    // that axis stays put, so a cell can be visited twice.
                    dx = Mathf.RoundToInt(dx + Mathf.Cos(heading));
                    dz = Mathf.RoundToInt(dz + Mathf.Sin(heading));
                }
            }

            // a lavafall off the rim
            float fall = BR(0f, Mathf.PI * 2f);
            // Walks outward along the chosen angle and remembers the last cell still on the island
            // as the lip. If even the first step leaves the island, the lip stays at the centre.
            int lipX = 0, lipZ = 0;
            for (int s = 1; s <= reach + 1; s++)
            {
                int sx = Mathf.RoundToInt(Mathf.Cos(fall) * s);
                int sz = Mathf.RoundToInt(Mathf.Sin(fall) * s);
                // Stops at the first gap, so a gap in the outline ends the walk even if more
                // island lies beyond it.
                if (!tops.ContainsKey(Key(sx, sz))) break;
                lipX = sx;
                lipZ = sz;
            }
            // The lip key is checked again because the centre cell itself need not be in the map.
            if (tops.TryGetValue(Key(lipX, lipZ), out int lipY))
            {
                // The fall column is one cell further out along the same angle, just off the rim.
                int fallX = lipX + Mathf.RoundToInt(Mathf.Cos(fall));
                int fallZ = lipZ + Mathf.RoundToInt(Mathf.Sin(fall));
                L.Set(ix + lipX, lipY, iz + lipZ, Block.Lava);
                // The fall runs 20 + (int)BR(0, 16) cells down, starting level with the lip.
                for (int length = 20 + (int)BR(0f, 16f), fy = lipY; fy > lipY - length; fy--)
                {
                    // All cells except the bottom seven are solid lava. The bottom seven are kept
                    // only where the hash is below .45. With length 25, the upper 18 cells are
                    // solid and the lowest 7 are broken.
                    if (fy > lipY - length + 7 || VoxelWorld.Hash(fallX, fy, fallZ, 99) < .45f)
                        L.Set(ix + fallX, fy, iz + fallZ, Block.Lava);
                }
            }

            // The spire count is one plus the truncated random draw.
            int spires = 1 + (int)BR(0f, 2.99f);
            for (int k = 0; k < spires; k++)
            {
                int sx = (int)BR(-reach * .5f, reach * .5f);
                int sz = (int)BR(-reach * .5f, reach * .5f);
                // A spire is placed only if its random offset, within half of reach, landed on the
                // island. It sits one cell above that column's top, converted to world units with
                // the same × 2 grid scale.
                if (tops.TryGetValue(Key(sx, sz), out int top))
                    NearProp(VoxelProps.BoneSpire((int)BR(0f, 3.99f)),
                        new((ix + sx + .5f) * 2f, (top + 1) * 2f, (iz + sz + .5f) * 2f), BR(0f, 360f),
                        BR(1.6f, 2.6f));
            }
        }

        /// <summary>
        /// A dead tree out beyond the wall: a leaning trunk with two or three limbs, each ending in a twig.
        /// </summary>
        private static void BeyondTree(SparseVoxels s, Vector3 at, float height, int seed)
        {
            // Every random value comes from a System.Random built from seed, so the same seed and
            // arguments give the same tree.
            var rng = new System.Random(seed);
            float R01() => (float)rng.NextDouble();
            // The crown point leans off vertical by at most an eighth of the height in x and in z.
            var top = at + new Vector3((R01() - .5f) * height * .25f, height, (R01() - .5f) * height * .25f);
            // The trunk starts s.Size below at and runs to the leaning top.
            s.Line(at - Vector3.up * s.Size, top, Block.Beam);
            // rng.Next(0, 2) returns 0 or 1, so each tree gets two or three limbs.
            for (int limbs = 2 + rng.Next(0, 2), i = 0; i < limbs; i++)
            {
                // Limbs grow from between 45% and 95% of the way up the trunk.
                float along = .45f + .5f * R01();
                float angle = R01() * Mathf.PI * 2f;
                var root = Vector3.Lerp(at, top, along);
                // The vertical part of the direction is .6 to 1.5 before normalising, so every
                // limb points upward.
                var dir = new Vector3(Mathf.Cos(angle), .6f + R01() * .9f, Mathf.Sin(angle)).normalized;
                // Higher limbs are shorter. With height 10, along .5 and a draw of .5, the length
                // is 10 × .425 × .95 ≈ 4.04.
                float length = height * (.3f + .25f * R01()) * (1.2f - along * .5f);
                var tip = root + dir * length;
                // Even-numbered limbs are Beam and odd-numbered ones are Ash.
                s.Line(root, tip, i % 2 == 0 ? Block.Beam : Block.Ash);
                // The twig turns up to one radian either way from its limb's heading and is 45% of
                // the limb's length.
                float twig = angle + (R01() - .5f) * 2f;
                s.Line(tip,
                    tip + new Vector3(Mathf.Cos(twig), .8f + R01(), Mathf.Sin(twig)).normalized * length * .45f,
                    Block.Ash);
            }
        }

        private static float NorthOf(float x, float z)
        {
            // Returns the fourth share component, the same one RangeHeight uses to weight the
            // hNorth terrain.
            return ShareOf(x, z).w;
        }

        /// <summary>
        /// Height of the mountain ranges between distances e0 and e1 outside the play area, blending four
        /// kinds of terrain by their share at (x, z) and rising in from the inner edge.
        /// </summary>
        private static float RangeHeight(float x, float z, float e0, float e1, float scale)
        {
            float dist = OutsideDistance(x, z);
            // Zero outside the band between e0 and e1 from the play area.
            if (dist < e0 || dist > e1) return 0f;
            Vector4 share = ShareOf(x, z);
            // Noise frequencies are divided by scale and the result is multiplied by scale, so a
            // larger scale stretches the same terrain in every direction.
            float k = 1f / scale;
            float h0 = 50f + 110f * Ridge(x * .004f * k + 1.3f, z * .004f * k, 201) +
                       35f * Ridge(x * .013f * k, z * .013f * k + 3.1f, 202);
            // On ranges whose inner edge is at Far0 or beyond, h1 gains a broad ridge term. Its
            // frequency is not divided by scale.
            float h1 = 22f + 40f * TNoise(x * .006f * k, z * .006f * k + 5.5f, 203) +
                       18f * TNoise(x * .02f * k + 2.2f, z * .02f * k, 204) +
                       (e0 >= Far0 ? 90f * Ridge(x * .003f, z * .003f, 205) : 0f);
            float h2 = 34f + 26f * TNoise(x * .008f * k + 9.1f, z * .008f * k, 206) +
                       110f * Sq(Ridge(x * .005f * k, z * .005f * k + 7.7f, 207));
            float hNorth = 40f + 190f * Mathf.Pow(TNoise(x * .009f * k + 4.4f, z * .009f * k, 208), 3f) +
                           50f * Ridge(x * .02f * k, z * .02f * k + 1.9f, 209);
            // Flattens the north terrain in a corridor around x = 40 once z passes about 800–900.
            // Where the first Smooth is 0 and the second is 1, the factor is 1 − .8 = .2.
            hNorth *= 1f - .8f * (1f - Smooth(40f, 160f, Mathf.Abs(x - 40f))) * Smooth(800f, 900f, z);
            // North peaks are scaled to 45% on the near ranges and 65% on the far ranges.
            hNorth *= e0 < Far0 ? .45f : .65f;
            // On near ranges, the slope starts up to 100 units further out where the north share
            // is high.
            float start = e0 + (e0 < Far0 ? 100f * share.w : 0f);
            float h = share.x * h0 + share.y * h1 + share.z * h2 + share.w * hNorth;
            // The height ramps up over the 140 units after start. Over the last 200 units before
            // e1, it is lowered by up to 30%.
            float rise = Smooth(start, start + 140f, dist) * (1f - .3f * Smooth(e1 - 200f, e1, dist));
            return h * rise * scale;
        }

        /// <summary>
        /// The surface block of the ranges: lava, obsidian and ash in the north, bone-white peaks, bare
        /// rock on steep slopes, and dead grass, needles and soil below.
        /// </summary>
        private static Block RangeTop(float x, float z, float h, float slope, float north, float scale)
        {
            // The hash uses the floored column and a fixed y of 7, so each column always gets the
            // same draw.
            float r = VoxelWorld.Hash(Mathf.FloorToInt(x), 7, Mathf.FloorToInt(z), 211);
            // More than half north share selects the volcanic palette. There, heights over 150 ×
            // scale, or a hash under .015, give lava.
            if (north > .5f)
            {
                if (r < .015f || h > 150f * scale) return Block.Lava;
                return r < .45f ? Block.Obsidian : r < .75f ? Block.Ash : Block.Hellrock;
            }
            // Peaks above 140 × scale are bone-coloured regardless of slope, because this check
            // runs before the slope check.
            if (h > 140f * scale) return r < .65f ? Block.BoneWhite : Block.Ash;
            if (slope > 1.2f) return Block.Rock;
            return r < .4f ? Block.DeadGrass : r < .7f ? Block.Needles : r < .85f ? Block.Soil : Block.Rock;
        }

        /// <summary>
        /// Landmarks on the ranges: a crenellated keep with a glowing window to the west, a beacon tower
        /// to the east, and two great obsidian towers on the far range reaching toward each other.
        /// </summary>
        private static void Landmarks()
        {
            var L = LandFar;
            // The keep's base is the rounded range height at its centre minus 6.
            float keepY = Mathf.Round(RangeHeight(-560f, 140f, 150f, Near1, NearScale)) - 6f;
            L.Box(-568f, keepY, 132f, -552f, keepY + 50f, 148f, Block.DarkStone);
            L.Box(-552f, keepY, 136f, -546f, keepY + 38f, 142f, Block.DarkStone);
            // Merlons two units wide every four units along the keep's two z faces, x from -568 to
            // -556.
            for (float x = -568f; x < -552f; x += 4f)
            {
                L.Box(x, keepY + 50f, 132f, x + 2f, keepY + 52f, 134f, Block.DarkStone);
                L.Box(x, keepY + 50f, 146f, x + 2f, keepY + 52f, 148f, Block.DarkStone);
            }
            // The glowing window is on the keep's +x face, above the 38-unit-high annex.
            L.Box(-552f, keepY + 42f, 138f, -550f, keepY + 46f, 140f, Block.Embers);
            L.Erode(-569f, keepY + 40f, 131f, -545f, keepY + 53f, 149f, .2f, 1601);

            float beaconY = Mathf.Round(RangeHeight(600f, -40f, 150f, Near1, NearScale)) - 6f;
            L.Cylinder(600f, -40f, 5f, beaconY, beaconY + 40f, Block.CastleStone, 0f);
            L.Cylinder(600f, -40f, 6f, beaconY + 40f, beaconY + 42f, Block.CastleStone, 0f);
            L.Cylinder(600f, -40f, 3f, beaconY + 42f, beaconY + 46f, Block.Embers, 0f);
            L.Cone(600f, -40f, 4f, beaconY + 46f, 6f, Block.Slate);

            // The towers' base is the far range height at (40, 1150), rounded to a multiple of 8
            // and lowered by 16.
            float towersY = Mathf.Round(RangeHeight(40f, 1150f, Far0, Far1, FarScale) / 8f) * 8f - 16f;
            for (int side = -1; side <= 1; side += 2)
            {
                // The towers stand 64 units either side of x = 40, at x = -24 and x = 104.
                float cx = 40f + side * 64f;
                L.Box(cx - 16f, towersY, 1134f, cx + 16f, towersY + 200f, 1166f, Block.Obsidian);
                L.Box(cx - 24f, towersY + 200f, 1134f, cx + 24f, towersY + 216f, 1166f, Block.Obsidian);
                // Each hellrock arm reaches 48 units toward the other tower. The arms end at x =
                // 24 and x = 56, leaving a 32-unit gap centred on x = 40.
                L.Box(cx - (side < 0 ? 0f : 48f), towersY + 184f, 1142f, cx + (side < 0 ? 48f : 0f),
                    towersY + 208f, 1158f, Block.Hellrock);
            }
            // Turns about 5% of the obsidian in both towers into lava, using one box that covers
            // both.
            L.Recolor(-60f, towersY, 1130f, 140f, towersY + 220f, 1170f, Block.Lava, .05f, Block.Obsidian, 1602);
        }

        /// <summary>
        /// Whether z lies within four units of one of the west room slots.
        /// </summary>
        private static bool NearWestDoor(float z)
        {
            // Returns true at the first slot within strictly less than four units of z.
            foreach (float d in WestRoomSlots)
                if (Mathf.Abs(z - d) < 4f)
                    return true;
            return false;
        }

        /// <summary>
        /// Recolours only the top layer of the crypt floor.
        /// </summary>
        private static void CryptFloor(float x0, float z0, float x1, float z1, Block to, float chance = 1f,
            Block from = Block.Flagstone, int seed = 0)
        {
            // The band is the half unit just under CryptY. Only blocks of the `from` kind change,
            // with the given chance and seed.
            W.Recolor(x0, CryptY - .5f, z0, x1, CryptY, z1, to, chance, from, seed);
        }

        /// <summary>
        /// The severing event in the catacombs: the ring on the rim of the pit and the three bone anchors,
        /// each with its lights, the tether from the pit to it and the stretch of crypt it darkens.
        /// </summary>
        private static SeverEvent Sever()
        {
            // F places a point on the crypt floor and T places one at the ceiling height of -4.5.
            // Heart lifts a point .9 above an anchor.
            float y = CryptY, ceiling = -4.5f;
            Vector3 Heart(Vector3 p) => p + Vector3.up * .9f;
            Vector3 F(float x, float z) => new(x, y, z);
            Vector3 T(float x, float z) => new(x, ceiling, z);
            // Every tether starts at this point, 3.5 units above the floor at the pit.
            var pit = new Vector3(-96f, y + 3.5f, 246f);
            var lights = CryptStretchLights();
            // The arena spans zone 3 and the Gaol, Larder and Vaults zones within radius 200.
            // arenaFloor is set to -60.
            return new SeverEvent
            {
                ringCenter = F(-96f, 246f),
                ringRadius = 6f,
                ringWhere = "on the rim of the pit",
                wakePoint = F(-96f, 240.5f),
                arenaZones = new[] { 3, Gaol, Larder, Vaults },
                arenaRadius = 200f,
                arenaFloor = -60f,
                leaveGrace = 15f,
                arenaName = "THE CATACOMBS",
                ringPressure = 1.3f,
                anchors = new[]
                {
                    new SeverEvent.Anchor
                    {
                        // Each anchor uses one entry of boneAnchors and one of lights, so both
                        // need at least three entries. Its tether runs from the pit along ceiling
                        // waypoints and drops to the anchor's heart. stretch is a floor polyline.
                        name = "by the pit",
                        point = boneAnchors[0],
                        lights = lights[0],
                        tether = new[] { pit, Heart(boneAnchors[0]) },
                        stretch = new[] { F(WestGalleryX, 92f), F(WestGalleryX, 246f), F(-96f, 238f) }
                    },
                    new SeverEvent.Anchor
                    {
                        name = "among the kings' tombs",
                        point = boneAnchors[1],
                        lights = lights[1],
                        tether = new[]
                        {
                            pit, T(-30f, 246f), T(boneAnchors[1].x, boneAnchors[1].z), Heart(boneAnchors[1])
                        },
                        stretch = new[] { F(-78f, 246f), F(-30f, 246f), F(-10f, 244f), F(-10f, 204f) }
                    },
                    new SeverEvent.Anchor
                    {
                        name = "at the cistern",
                        point = boneAnchors[2],
                        lights = lights[2],
                        tether = new[]
                        {
                            pit, T(WestGalleryX, 246f), T(WestGalleryX, 134f), T(-12f, 134f),
                            T(boneAnchors[2].x, boneAnchors[2].z), Heart(boneAnchors[2])
                        },
                        stretch = new[] { F(0f, 194f), F(0f, 148f), F(-14f, 134f), F(-115f, 134f) }
                    }
                }
            };
        }

        /// <summary>
        /// A barrel-vaulted passage from (x0, z0) to (x1, z1) along whichever axis is longer, with stone
        /// ribs and wall pillars every ten units.
        /// </summary>
        private static void Vault(float x0, float z0, float x1, float z1, float half)
        {
            float floorY = CryptY;
            var run = default(VaultRun);
            // The passage runs along z only when its z extent is strictly longer. Equal extents
            // run along x.
            run.alongZ = Mathf.Abs(z1 - z0) > Mathf.Abs(x1 - x0);
            run.a0 = run.alongZ ? Mathf.Min(z0, z1) : Mathf.Min(x0, x1);
            run.a1 = run.alongZ ? Mathf.Max(z0, z1) : Mathf.Max(x0, x1);
            // The cross-axis position comes from the first point only. x1 or z1 on that axis is
            // ignored.
            run.c = run.alongZ ? x0 : z0;
            // Three bands give a stepped barrel roof: the full width up to HallTop, then 2 units
            // narrower on each side up to -2, then 4 units narrower up to -1.5.
            CarveVaultBand(-half, half, floorY, HallTop, Block.Air, ref run);
            CarveVaultBand(-half + 2f, half - 2f, floorY, -2f, Block.Air, ref run);
            CarveVaultBand(-half + 4f, half - 4f, floorY, -1.5f, Block.Air, ref run);
            if (run.alongZ)
            {
                // The walls and vault one unit beyond the passage on each side go from Rock to
                // DarkStone.
                W.Recolor(run.c - half - 1f, floorY, run.a0, run.c + half + 1f, -.5f, run.a1, Block.DarkStone, 1f,
                    Block.Rock);
                // About 12% of that DarkStone becomes moss. The seed is the cross position, so
                // parallel passages get different patterns.
                W.Recolor(run.c - half - 1f, floorY, run.a0, run.c + half + 1f, -.5f, run.a1, Block.MossStone, .12f,
                    Block.DarkStone, (int)run.c);
            }
            else
            {
                W.Recolor(run.a0, floorY, run.c - half - 1f, run.a1, -.5f, run.c + half + 1f, Block.DarkStone, 1f,
                    Block.Rock);
                W.Recolor(run.a0, floorY, run.c - half - 1f, run.a1, -.5f, run.c + half + 1f, Block.MossStone, .12f,
                    Block.DarkStone, (int)run.c);
            }

            // Ribs start 6 units in and stop more than 4 units before the end. With a0 = 0 and a1
            // = 40, ribs sit at 6, 16 and 26.
            for (float a = run.a0 + 6f; a < run.a1 - 4f; a += 10f)
            {
                if (run.alongZ)
                {
                    // Each rib is a one-unit-thick band across the vault from -3.5 to -1.5, with a
                    // pillar against each wall from floor to HallTop.
                    W.Box(run.c - half, -3.5f, a, run.c + half, -1.5f, a + 1f, Block.CastleStone);
                    W.Box(run.c - half, floorY, a, run.c - half + 1f, HallTop, a + 1f, Block.CastleStone);
                    W.Box(run.c + half - 1f, floorY, a, run.c + half, HallTop, a + 1f, Block.CastleStone);
                }
                else
                {
                    W.Box(a, -3.5f, run.c - half, a + 1f, -1.5f, run.c + half, Block.CastleStone);
                    W.Box(a, floorY, run.c - half, a + 1f, HallTop, run.c - half + 1f, Block.CastleStone);
                    W.Box(a, floorY, run.c + half - 1f, a + 1f, HallTop, run.c + half, Block.CastleStone);
                }
            }
        }

        /// <summary>
        /// A twenty-step stair, half a unit down per step; roofed stairs get a pair of wall torches every
        /// sixth step.
        /// </summary>
        private static void CryptStairs(float x0, float x1, float z0 /*inner*/, float roofEnd /*lip*/,
            bool roofed)
        {
            float floorY = CryptY;
            for (int s = 0; s < 20; s++)
            {
                // Tread s is one unit along z and drops to -.5 × (s + 1), from -.5 at s = 0 down
                // to -10 at s = 19.
                float z = z0 + s, step = -.5f * (s + 1);
                // Unroofed stairs are open to .5. Roofed steps before roofEnd get headroom up to
                // 9. Roofed steps after it get a ceiling that follows the tread, capped at -1.
                float ceil = !roofed ? .5f :
                    z < roofEnd ? 9f :
                    Mathf.Min(step + TerraceRidge, -1f);
                // Unroofed steps that drop below HallTop keep at least HallTop as their ceiling.
                if (!roofed && step < HallTop) ceil = Mathf.Max(step + TerraceRidge, HallTop);
                W.Carve(x0, step, z, x1, ceil, z + 1f);
                // Fills flagstone from two units under the crypt floor up to each tread, so no
                // step floats.
                W.Box(x0, floorY - 2f, z, x1, step, z + 1, Block.Flagstone);
                // Torches go on steps 3, 9 and 15, on both side walls, facing inward.
                if (roofed && s % 6 == 3)
                {
                    Torch(new(x0 + .25f, step + 2.8f, z + .5f), -90f, 8f, 2f); // wall-mounted just above the tread
                    Torch(new(x1 - .25f, step + 2.8f, z + .5f), 90f, 8f, 2f);
                }
            }

            // The surrounding rock, one unit past each side, becomes DarkStone for the full
            // 20-unit run.
            W.Recolor(x0 - 1, floorY, z0, x1 + 1f, 0f, z0 + 20f, Block.DarkStone, 1f, Block.Rock);
        }

        /// <summary>
        /// The sinkhole: a slope of twenty half-steps down to the crypt floor, strewn with rubble,
        /// boulders and the dead.
        /// </summary>
        private static void Sinkhole()
        {
            float floorY = CryptY;
            for (int s = 0; s < 20; s++)
            {
                // Each slope row has the same half-unit drop per unit of z as CryptStairs.
                float z = SinkZ0 + s, step = -.5f * (s + 1);
                W.Carve(SinkX0, step, z, SinkX1, 2f, z + 1f);
                // Rock is filled from under the crypt floor up to each tread.
                W.Box(SinkX0, floorY - 2f, z, SinkX1, step, z + 1, Block.Rock);
                W.Recolor(SinkX0, step - .5f, z, SinkX1, step, z + 1f, Block.Soil, .6f, Block.Air, s);
            }

            W.Erode(-132f, floorY, 71f, -130.5f, 1f, 92f, .3f, 501);
            W.Erode(-117.5f, floorY, 71f, -116f, 1f, 92f, .3f, 503);
            W.Erode(SinkX0, -1f, 71f, SinkX1, 1f, 72.5f, .3f, 504);
            W.Rubble(SinkX0, SinkZ0, SinkX1, 92f, 0f, .04f, Block.Rock, 502);
            for (int i = 0; i < 5; i++)
            {
                float z = R(75f, 90f);
                // y = -.5 × (z − SinkZ0) − .5 puts a boulder on the slope at its z. A boulder 10
                // units down the slope gets -5.5, the height of tread 10.
                Boulder(new(Pick(-129.5f, -118.5f), -.5f * (z - SinkZ0) - .5f, z),
                    new(R(1f, FarScale), R(.8f, 1.4f), R(1f, FarScale)), Block.Rock);
            }

            // Corpses lie on treads 3, 7, 11 and 15, with y matching each tread. For tread 7, that
            // is -4.
            for (int i = 0; i < 4; i++)
                Corpse(new(R(-129f, -119f), -.5f * (i * 4 + 3f) - .5f, SinkZ0 + i * 4 + 3f));
            Prop(VoxelProps.Coffin(true), new(-121, floorY, 94), 30f, true);
            Torch(new(-117.25f, floorY + 3.2f, 95), 90f, 9f, 2f);
        }

        /// <summary>
        /// The undercroft: a pillared hall of sarcophagi under the barrel roof, with a carpet runner,
        /// statues and a chest at the far end, skeletons and whispers.
        /// </summary>
        private static void Undercroft()
        {
            // The stair's rectangle, kept clear of pillars and sarcophagi.
            bool Stairs(float x, float z) =>
                x > -29f && x < -17f && z > 197f && z < 220f;
            float floorY = CryptY;
            W.Carve(-30f, floorY, 196f, 10, HallTop, 256f);
            W.Recolor(-31f, floorY, 195f, RecessHalf, -1.5f, 257,
                Block.DarkStone, 1f, Block.Rock);
            // The Flagstone floor becomes Slate. This must run before the next call, because the
            // runner only replaces Slate.
            CryptFloor(-30f, 196f, 10, 256f, Block.Slate, 1f, Block.Flagstone);
            // A carpet runner three units wide down the hall's middle, from z 196 to 232.
            CryptFloor(-3f, 196f, 0, 232, Block.Carpet,
                1f, Block.Slate);
            // pillars with capitals, some carrying a torch, clear of the stair
            for (float x = -24f; x < 8f; x += 9f)
            {
                // Pillars sit on a 9-unit grid at x -24, -15, -6 and 3, and z 203 to 248.
                for (float z = 203f; z < 254f; z += 9f)
                {
                    // Any grid point inside the stair rectangle is skipped.
                    if (Stairs(x, z)) continue;
                    W.Box(x - 1, floorY, z - 1, x + 1f, HallTop, z + 1, Block.CastleStone);
                    // A wider 3×3 block from -3.5 up forms the capital above the 2×2 shaft.
                    W.Box(x - 1.5f, -3.5f, z - 1.5f, x + 1.5f, HallTop, z + 1.5f, Block.CastleStone);
                    if (Chance(.5f)) Torch(new(x + 1.25f, floorY + 3f, z), -90f, 9f, 2f);
                }
            }

            // a sarcophagus on a marble slab in each bay clear of the stair and the runner
            for (float x = -19.5f; x < 6f; x += 9f)
            {
                // Bays sit at x -19.5, -10.5, -1.5 and 7.5, and z 207 to 243, between the pillars.
                for (float z = 207f; z < 250f; z += 9f)
                {
                    // Bays at x = -1.5 are dropped for the runner. Those at x = -19.5 with z 207
                    // or 216 are dropped for the stair.
                    if (Stairs(x, z) || Mathf.Abs(x) < 4f) continue;
                    // This also drops the bay at (7.5, 216).
                    if (x > 4f && Mathf.Abs(z - 216f) < 4f) continue;
                    // Each sarcophagus stands on a 3×4 marble slab that replaces Slate.
                    CryptFloor(x - 1.5f, z - 2, x + 1.5f, z + 2f, Block.Marble, 1f, Block.Slate);
                    Prop(VoxelProps.Sarcophagus(RI(0, 3)), new(x, floorY, z), 0f, true);
                    if (Chance(.5f)) CandleLight(new(x + 1.5f, floorY, z - 1.5f), -1, Chance(.5f));
                }
            }

            Statue(new(LeapTipZ, floorY, 254.5f), 0f, true);
            Statue(new(2f, floorY, 254.5f), 0f, true);
            Chest(new(7f, floorY, 252f));
            for (int i = 0; i < 5; i++)
                Skeleton(new(R(-28f, 8f), floorY,
                    R(UndercroftStairZ, 254)));
            // Whispers are heard within 12 units of a point near the runner's far end.
            var n = ScareRoot("Whispers", new(-6f, floorY + 1, 246)).gameObject
                .AddComponent<WhisperZone>();
            n.maxDistance = 12f;
        }

        /// <summary>
        /// The cistern: a round domed chamber around a pool, ringed by pillars and torches, with a green
        /// glow over the water.
        /// </summary>
        private static void Cistern()
        {
            float floorY = CryptY;
            float ctrZ = 134f;
            // Stepped dome: radius 12 up to HallTop, 8 up to -2 and 4 up to -1.5, all centred at
            // (0, 134).
            W.Cylinder(0f, ctrZ, 12f, floorY, HallTop, Block.Air, 0f);
            W.Cylinder(0f, ctrZ, 8f, floorY, -2f, Block.Air, 0f);
            W.Cylinder(0f, ctrZ, 4f, floorY, -1.5f, Block.Air, 0f);
            W.Recolor(-13, floorY, ctrZ - 13f, 13f, -.5f, ctrZ + 13f, Block.MossStone, 1f,
                Block.Rock);
            // The pool is one unit deep under a radius of 5. Its lower half is water, and a
            // DarkStone bed lies under it.
            W.Cylinder(0f, ctrZ, 5f, floorY - 1, floorY, Block.Air, 0f);
            W.Cylinder(0f, ctrZ, 5f, floorY - 1, floorY - .5f, Block.Water, 0f);
            W.Cylinder(0f, ctrZ, TerraceRidge, floorY - 1.5f, floorY - 1, Block.DarkStone, 0f);
            for (int i = 0; i < 8; i++)
            {
                // Eight pillars at radius 8.5, turned 22.5 degrees off the axes.
                float th = i * Mathf.PI / 4 + .5f * Mathf.PI / 4, sx = Mathf.Cos(th) * 8.5f,
                    sz = ctrZ + Mathf.Sin(th) * 8.5f;
                W.Box(sx - .75f, floorY, sz - .75f, sx + .75f, -1.5f, sz + .75f, Block.CastleStone);
                // Every other pillar gets a torch, set one unit toward the centre with its angle
                // derived from th.
                if (i % 2 == 0)
                    Torch(new(sx - Mathf.Cos(th) * 1f, floorY + 3.2f, sz - Mathf.Sin(th) * 1f),
                        Mathf.Atan2(Mathf.Cos(th), Mathf.Sin(th)) * Mathf.Rad2Deg, 9f, 2f);
            }

            // A greenish light one unit above the middle of the pool.
            VoxelProps.AddLight(LightRoot, new(0f, floorY + 1f, ctrZ), new(.35f, .7f, .55f), 10f,
                1.4f, .1f);
            // Corpses land within three units of the centre, below floor level, inside the
            // five-unit pool.
            for (int i = 0; i < 4; i++)
                Corpse(new(R(-3f, 3f), floorY - .6f, ctrZ + R(-3f, 3f)));
            Room(new BroodNest { name = "THE CISTERN BROOD", point = new(-7f, floorY, ctrZ + 6f) });
            var r = ScareRoot("Whispers", new(0f, floorY + 1f, ctrZ)).gameObject
                .AddComponent<WhisperZone>();
            r.maxDistance = 10f;
        }
    }
}
