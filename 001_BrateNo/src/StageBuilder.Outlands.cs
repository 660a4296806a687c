using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static partial class StageBuilder
    {
        // ==================================================================== //
        // The lands beyond, the parts laid out before the works: where things
        // stand, the undersides of the map and the roots hanging from them, the
        // ravine's lip, the outlands' ground, the fallen bridge, the hermitage,
        // the mine, the woods and the mountain ranges all round.
        // ==================================================================== //

        /// <summary>
        /// Where the works stand and the roads run: the town and the windmill on the south lands
        /// past the ravine, the Abbey and the Beacon on the eastern shelf, the bridge the old road
        /// crossed the ravine by, the road on south from its far end, and the hermit's path up
        /// the western heights. Also sizes the outlands' 2 m grid over the lands beyond.
        /// </summary>
        private static void PlanBeyond()
        {
            oI0 = Mathf.FloorToInt(BeyondX0 / 2f); oK0 = Mathf.FloorToInt(BeyondZ0 / 2f);
            oW = Mathf.CeilToInt(BeyondX1 / 2f) - oI0; oD = Mathf.CeilToInt(BeyondZ1 / 2f) - oK0;

            BridgeX = Mathf.Round(RoadX(SouthWallZ));
            BridgeFarZ = Mathf.Round(SouthWallZ - RavineWidth(BridgeX));
            // The road goes on south from the bridge's far end, wandering a little each leg.
            SouthRoad = new Vector2[6];
            SouthRoad[0] = new Vector2(BridgeX, BridgeFarZ);
            for (int i = 1; i < SouthRoad.Length; i++)
                SouthRoad[i] = new Vector2(SouthRoad[i - 1].x + BR(-14f, 10f), BridgeFarZ - i * 28f);
            TownAt = new Vector2(Mathf.Round(BridgeX + BR(-90f, -60f)), Mathf.Round(BR(-410f, -396f)));
            WindmillAt = new Vector2(Mathf.Round(BridgeX + BR(50f, 80f)), Mathf.Round(BR(-360f, -340f)));
            AbbeyAt = new Vector2(Mathf.Round(BR(284f, 296f)), Mathf.Round(BR(40f, 80f)));
            BeaconAt = new Vector2(Mathf.Round(BR(290f, 306f)), Mathf.Round(BR(-150f, -110f)));
            // The hermit's path climbs from the western lip to the hermitage in switchbacks.
            HermitPath = new[]
            {
                new Vector2(WestLip(90f) - 6f, 90f),
                new Vector2(HermitageAt.x + 18f, 110f),
                new Vector2(HermitageAt.x - 14f, 122f),
                new Vector2(HermitageAt.x + 12f, 138f),
                HermitageAt,
            };
        }

        /// <summary>
        /// The underside of the map: the lowest solid voxel in each 2 m column over the map
        /// (NoSolid where there is none), and which columns have nothing in them at all.
        /// </summary>
        private static void ScanUndersides()
        {
            mI0 = Mathf.FloorToInt(MapRect.xMin / 2f); mK0 = Mathf.FloorToInt(MapRect.yMin / 2f);
            mW = lowW = Mathf.CeilToInt(MapRect.xMax / 2f) - mI0;
            mD = lowD = Mathf.CeilToInt(MapRect.yMax / 2f) - mK0;
            var low = new int[lowW * lowD];
            for (int n = 0; n < low.Length; n++) low[n] = NoSolid;
            // Four voxels to a cell each way; every chunk is visited once.
            W.ForEachChunk((x0, y0, z0, data) =>
            {
                const int cs = VoxelWorld.ChunkSize;
                for (int x = 0; x < cs; x++)
                    for (int z = 0; z < cs; z++)
                    {
                        int i = FloorDiv(x0 + x, 4) - mI0, k = FloorDiv(z0 + z, 4) - mK0;
                        if (i < 0 || k < 0 || i >= lowW || k >= lowD) continue;
                        for (int y = 0; y < cs; y++)
                            if (data[(x * cs + y) * cs + z] != 0)
                            {
                                if (y0 + y < low[k * lowW + i]) low[k * lowW + i] = y0 + y;
                                break;
                            }
                    }
            });
            lowest = low;
            var open = new bool[mW * mD];
            for (int n = 0; n < open.Length; n++) open[n] = low[n] == NoSolid;
            mapOpen = open;
        }

        private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        /// <summary>
        /// Earth and rock hanging under the map's underside, deepest under the middle of the land
        /// and thinning out to its edges, with roots trailing out of it.
        /// </summary>
        private static void Roots()
        {
            Rootage = new ColumnField(2f, mI0, mK0, mW, mD);
            // Steps in from the open columns: how far inside the land's outline each column lies.
            int[] inside = Reach(mapOpen, mW, mD, 20);
            for (int k = 0; k < mD; k++)
                for (int i = 0; i < mW; i++)
                {
                    int low = lowest[k * mW + i];
                    if (low == NoSolid) continue;
                    float x = (mI0 + i + 0.5f) * 2f, z = (mK0 + k + 0.5f) * 2f;
                    // The underside sags by up to 18 m where the land is wide, a few metres at
                    // its edges.
                    float edge = inside[k * mW + i] * 2f;
                    float sag = 2f + 16f * Smooth(0f, 40f, edge) * (0.6f + 0.4f * VNoise(x * 0.05f, z * 0.05f, 81));
                    float bottom = low * VoxelWorld.V;
                    int y1 = Mathf.FloorToInt(bottom / 2f), y0 = Mathf.FloorToInt((bottom - sag) / 2f);
                    if (y1 <= y0) continue;
                    Rootage.Column(mI0 + i, mK0 + k, y0, y1, Block.Soil,
                        VoxelWorld.Hash(i, 1, k, 82) < 0.3f ? Block.Soil : Block.Rock, false);
                    // A root now and then, trailing down from the underside.
                    if (BeyondRng.NextDouble() < 0.04)
                    {
                        var from = new Vector3(x, y0 * 2f, z);
                        var to = from + new Vector3(BR(-3f, 3f), -BR(4f, 14f), BR(-3f, 3f));
                        TreesNear.Line(from, Vector3.Lerp(from, to, 0.5f) + new Vector3(BR(-1f, 1f), 0f, BR(-1f, 1f)), Block.Beam);
                        TreesNear.Line(Vector3.Lerp(from, to, 0.5f), to, Block.Beam);
                    }
                }
        }

        /// <summary>
        /// The ravine's near lip under the south wall: the land's south face runs on down as a
        /// cliff, worn rock with soil seams, far below the land.
        /// </summary>
        private static void RavineLip()
        {
            int k0 = Mathf.FloorToInt((SouthWallZ - 2f) / 2f), k1 = Mathf.CeilToInt((SouthWallZ + 8f) / 2f);
            for (int k = k0; k < k1; k++)
                for (int i = mI0; i < mI0 + mW; i++)
                {
                    float x = (i + 0.5f) * 2f, z = (k + 0.5f) * 2f;
                    if (!IsLand(x, z + 2f)) continue;
                    float depth = 40f + 30f * VNoise(x * 0.03f, 5.5f, 83);
                    int y1 = Mathf.FloorToInt(LandBottom / 2f), y0 = Mathf.FloorToInt((LandBottom - depth) / 2f);
                    Rootage.Column(i, k, y0, y1, Block.Rock,
                        VoxelWorld.Hash(i, 2, k, 84) < 0.2f ? Block.Soil : Block.Rock, false);
                }
        }

        /// <summary>
        /// The outlands: the south lands past the ravine, rising away from it; the eastern shelf
        /// beyond the far rim; and the western heights past the west edge, with level pads for
        /// the works. Baked into the outlands' 2 m height grid and laid as columns from the abyss
        /// floor, the far ones drawn with the skyline.
        /// </summary>
        private static void Outlands()
        {
            var h = new float[oW * oD];
            Rows(oD, k =>
            {
                float z = (oK0 + k + 0.5f) * 2f;
                for (int i = 0; i < oW; i++)
                    h[k * oW + i] = OutlandHeight((oI0 + i + 0.5f) * 2f, z);
            });
            outH = h;
            Outland = new ColumnField(2f, oI0, oK0, oW, oD) { OneBand = true };
            int floor = Mathf.FloorToInt(AbyssFloor / 2f);
            for (int k = 0; k < oD; k++)
                for (int i = 0; i < oW; i++)
                {
                    float y = h[k * oW + i];
                    if (float.IsNaN(y)) continue;
                    float x = (oI0 + i + 0.5f) * 2f, z = (oK0 + k + 0.5f) * 2f;
                    // The map's own columns stay the map's.
                    int mi = Mathf.FloorToInt(x / 2f) - mI0, mk = Mathf.FloorToInt(z / 2f) - mK0;
                    if (mi >= 0 && mk >= 0 && mi < mW && mk < mD && !mapOpen[mk * mW + mi]) continue;
                    float s = Surface(x, z);
                    Block top = OutlandTop(x, z, s, OutSlope(x, z));
                    Outland.Column(oI0 + i, oK0 + k, floor, Mathf.RoundToInt(s / 2f), top,
                        OutSlope(x, z) > 1.2f ? Block.Rock : Block.Soil, OutsideDistance(x, z) > 90f);
                }
        }

        // The outlands' height at (x, z), before rounding; NaN over the map, the ravine and the abyss.
        private static float OutlandHeight(float x, float z)
        {
            if (x > MapRect.xMin && x < MapRect.xMax && z > MapRect.yMin && z < MapRect.yMax) return float.NaN;
            float east = EastHeight(x, z);
            if (!float.IsNaN(east) && z < MapRect.yMax) return east;
            float south = SouthWallZ - RavineWidth(x);
            if (z < south)
            {
                float w = south - z;
                float hs = SouthBed(w) + (VNoise(x * 0.03f, z * 0.03f, 76) - 0.5f) * 10f * Smooth(0f, 30f, w);
                hs = PadTo(hs, x, z, TownAt, TownR + 4f, 16f, TownY - 6f);
                hs = PadTo(hs, x, z, WindmillAt, 8f, 12f, WindmillY - 5f);
                hs = PadTo(hs, x, z, MineAt, 10f, 14f, MineY);
                // The road's bed is eased into the slope.
                if (SouthRoad != null && PolyDistance(SouthRoad, x, z) < 4f) hs = Mathf.Round(hs / 2f) * 2f;
                return hs;
            }
            float west = WestLip(z) - x;
            if (west > 0f && z < MapRect.yMax)
            {
                float hw = 8f + 40f * Smooth(0f, 80f, west) + (VNoise(x * 0.03f, z * 0.03f, 77) - 0.5f) * 14f;
                hw = PadTo(hw, x, z, HermitageAt, 8f, 14f, HermitageY);
                hw = PadTo(hw, x, z, MineAt, 10f, 14f, MineY);
                return hw;
            }
            return float.NaN;
        }

        // The near edge of the western heights, across a narrow gap from the map's west edge.
        private static float WestLip(float z)
            => MapRect.xMin - 14f - 6f * VNoise(z * 0.02f, 4.1f, 85);

        // The outlands' surface block: ash and charred ground on the burnt lands, rock on steep
        // ground, grass, needles and soil elsewhere.
        private static Block OutlandTop(float x, float z, float h, float slope)
        {
            float r = VoxelWorld.Hash(Mathf.FloorToInt(x), 8, Mathf.FloorToInt(z), 78);
            if (Burnt(x, z) > 0.5f) return r < 0.5f ? Block.Ash : Block.Charred;
            if (slope > 1.2f) return Block.Rock;
            return r < 0.45f ? Block.DeadGrass : r < 0.7f ? Block.Needles : r < 0.88f ? Block.Soil : Block.Rock;
        }

        /// <summary>
        /// How burnt the land is at (x, z), 0..1: the north of the eastern shelf, toward the
        /// burning north, in ragged patches.
        /// </summary>
        private static float Burnt(float x, float z)
        {
            return Smooth(120f, 300f, z) * Smooth(0.35f, 0.6f, VNoise(x * 0.02f, z * 0.02f, 79));
        }

        /// <summary>
        /// The bridge the old road crossed the ravine by: a pier on each lip, the first arch still
        /// standing off the near one and its deck broken off, the rest down in the ravine.
        /// </summary>
        private static void FallenBridge()
        {
            var works = WorksNear;
            float x = BridgeX, near = SouthWallZ, far = BridgeFarZ;
            works.Box(x - 4f, -60f, near - 6f, x + 4f, 0f, near, Block.CastleStone);
            float farTop = Surface(x, far - 1f);
            if (float.IsNaN(farTop)) farTop = 0f;
            works.Box(x - 4f, -60f, far, x + 4f, farTop, far + 6f, Block.CastleStone);
            // The standing arch: a deck running out a third of the way on its masonry, the arch
            // cut under it.
            float reach = (near - far) * 0.35f;
            works.Box(x - 2.5f, -14f, near - 6f - reach, x + 2.5f, -1.5f, near - 6f, Block.CastleStone);
            works.Box(x - 2.5f, -1.5f, near - 6f - reach, x + 2.5f, 0f, near - 6f, Block.Flagstone);
            works.ArchX(near - 6f - reach * 0.5f, reach * 0.8f, -12f, 10f, x - 2.5f, x + 2.5f);
            works.Erode(x - 3f, -4f, near - 8f - reach, x + 3f, 0.5f, near - 4f - reach, 0.5f, 1101);
            // The rest of it, fallen into the ravine.
            for (int i = 0; i < 8; i++)
            {
                float bz = BR(far + 4f, near - 6f - reach);
                works.Box(x + BR(-6f, 4f), AbyssFloor + BR(0f, 20f), bz, x + BR(4f, 8f), AbyssFloor + BR(22f, 30f), bz + BR(3f, 6f), Block.CastleStone);
            }
            works.Recolor(x - 10f, -70f, far, x + 10f, 1f, near, Block.MossStone, 0.3f, Block.CastleStone, 1102);
        }

        /// <summary>
        /// The hermitage on the western heights: a stone cell with a slate roof and a bell cote,
        /// a walled garden gone to weed, and a cairn where the hermit's path comes up.
        /// </summary>
        private static void Hermitage()
        {
            var works = WorksFar;
            float cx = Mathf.Round(HermitageAt.x), cz = Mathf.Round(HermitageAt.y), y = HermitageY;
            works.Box(cx - 5f, y - 2f, cz - 4f, cx + 5f, y, cz + 4f, Block.Rock);
            works.Walls(cx - 4f, cz - 3f, cx + 4f, cz + 3f, y, y + 5f, 1f, Block.CastleStone);
            works.GableX(cx - 5f, cz - 4f, cx + 5f, cz + 4f, y + 5f, Block.Slate);
            works.Carve(cx - 1f, y, cz - 4f, cx + 1f, y + 3f, cz - 2f);           // the door
            works.Box(cx + 3f, y + 5f, cz - 1f, cx + 4f, y + 9f, cz, Block.CastleStone); // the bell cote
            works.Box(cx + 3f, y + 7f, cz - 1f, cx + 4f, y + 8f, cz, Block.Gold);
            works.Box(cx - 1f, y + 2f, cz + 3f, cx, y + 3f, cz + 4f, Block.Embers);  // a lit window
            works.Walls(cx - 12f, cz - 12f, cx - 5f, cz + 4f, y, y + 1f, 1f, Block.MossStone);
            works.Recolor(cx - 12f, y - 1f, cz - 12f, cx - 5f, y, cz + 4f, Block.Ivy, 0.5f, Block.Air, 1201);
            works.Recolor(cx - 13f, y, cz - 13f, cx + 6f, y + 9f, cz + 5f, Block.MossStone, 0.3f, Block.CastleStone, 1202);
            works.Erode(cx - 13f, y, cz - 13f, cx - 4f, y + 1f, cz + 5f, 0.3f, 1203);
            Vector2 foot = HermitPath[0];
            float footY = Surface(foot.x, foot.y);
            if (float.IsNaN(footY)) footY = y;
            works.Cylinder(foot.x, foot.y, 1.5f, footY, footY + 3f, Block.Rock);
            // The path, a flagstone line up the switchbacks.
            for (int i = 0; i + 1 < HermitPath.Length; i++)
            {
                Vector2 a = HermitPath[i], b = HermitPath[i + 1];
                int steps = Mathf.CeilToInt(Vector2.Distance(a, b) / 2f);
                for (int t = 0; t <= steps; t++)
                {
                    Vector2 p = Vector2.Lerp(a, b, (float)t / steps);
                    float py = Surface(p.x, p.y);
                    if (float.IsNaN(py)) continue;
                    works.Box(p.x - 1f, py - 1f, p.y - 1f, p.x + 1f, py, p.y + 1f, Block.Flagstone);
                }
            }
        }

        /// <summary>
        /// The mine: a timbered adit into the hillside, rails running out of it to a spoil heap,
        /// an upturned cart, and a winch over a shaft.
        /// </summary>
        private static void Mine()
        {
            var works = WorksNear;
            float cx = Mathf.Round(MineAt.x), cz = Mathf.Round(MineAt.y), y = MineY;
            works.Box(cx - 10f, y, cz + 4f, cx + 10f, y + 14f, cz + 16f, Block.Rock);   // the hillside
            works.Recolor(cx - 10f, y + 13f, cz + 4f, cx + 10f, y + 14f, cz + 16f, Block.DeadGrass, 0.7f, Block.Rock, 1301);
            works.Carve(cx - 2f, y, cz + 3f, cx + 2f, y + 4f, cz + 14f);                   // the adit
            for (float z = cz + 3f; z < cz + 14f; z += 3f)
            {
                works.Box(cx - 2f, y, z, cx - 1.5f, y + 4f, z + 0.5f, Block.Beam);
                works.Box(cx + 1.5f, y, z, cx + 2f, y + 4f, z + 0.5f, Block.Beam);
                works.Box(cx - 2f, y + 3.5f, z, cx + 2f, y + 4f, z + 0.5f, Block.Beam);
            }
            for (int s = -1; s <= 1; s += 2)                                                 // the rails
                works.Box(cx + s * 0.75f - 0.25f, y, cz - 12f, cx + s * 0.75f + 0.25f, y + 0.5f, cz + 12f, Block.Iron);
            works.Ellipsoid(new Vector3(cx + 6f, y, cz - 10f), new Vector3(6f, 3f, 5f), Block.Rock, 0.3f, 1302); // the spoil heap
            works.Box(cx - 1f, y + 0.5f, cz - 7f, cx + 1f, y + 1.5f, cz - 4f, Block.Planks);  // the upturned cart
            works.Cylinder(cx - 7f, cz - 4f, 2f, y - 20f, y + 0.5f, Block.Air);              // the shaft
            works.Box(cx - 9f, y, cz - 4.5f, cx - 8.5f, y + 4f, cz - 3.5f, Block.Beam);       // the winch
            works.Box(cx - 5.5f, y, cz - 4.5f, cx - 5f, y + 4f, cz - 3.5f, Block.Beam);
            works.Box(cx - 9f, y + 4f, cz - 4.5f, cx - 5f, y + 4.5f, cz - 3.5f, Block.Beam);
            works.Box(cx - 0.5f, y + 4.5f, cz + 3f, cx + 0.5f, y + 5.5f, cz + 4f, Block.Embers); // a lamp over the adit
        }

        /// <summary>
        /// The dead woods of the lands beyond: trees scattered over the outlands' gentler ground,
        /// thicker on the south lands, none on the burnt ground, the road or the works' pads; the
        /// far ones drawn with the skyline.
        /// </summary>
        private static void Woods()
        {
            for (int n = 0, planted = 0; n < 3000 && planted < 260; n++)
            {
                float x = BR(BeyondX0, BeyondX1), z = BR(BeyondZ0, BeyondZ1);
                float y = Surface(x, z);
                if (float.IsNaN(y) || OutSlope(x, z) > 0.8f || Burnt(x, z) > 0.3f) continue;
                if (Within(x, z, TownAt, TownR + 10f) || Within(x, z, WindmillAt, 14f) || Within(x, z, AbbeyAt, 34f)
                    || Within(x, z, BeaconAt, 12f) || Within(x, z, HermitageAt, 16f) || Within(x, z, MineAt, 18f)) continue;
                if (SouthRoad != null && PolyDistance(SouthRoad, x, z) < 6f) continue;
                bool farOut = OutsideDistance(x, z) > 90f;
                BeyondTree(farOut ? TreesFar : TreesNear, new Vector3(Mathf.Round(x), y, Mathf.Round(z)),
                    BR(7f, 14f), 1700 + n);
                planted++;
            }
        }

        /// <summary>
        /// The mountain ranges round the map between e0 and e1 metres out: a height field of
        /// cell-sized columns by RangeHeight, faced by RangeTop, meshed under parent.
        /// </summary>
        private static void Range(Transform parent, float cell, float e0, float e1, float scale, string name)
        {
            int i0 = Mathf.FloorToInt((MapRect.xMin - e1) / cell), i1 = Mathf.CeilToInt((MapRect.xMax + e1) / cell);
            int k0 = Mathf.FloorToInt((MapRect.yMin - e1) / cell), k1 = Mathf.CeilToInt((MapRect.yMax + e1) / cell);
            int w = i1 - i0, d = k1 - k0;
            var h = new float[w * d];
            Rows(d, k =>
            {
                float z = (k0 + k + 0.5f) * cell;
                for (int i = 0; i < w; i++)
                    h[k * w + i] = Mathf.Round(RangeHeight((i0 + i + 0.5f) * cell, z, e0, e1, scale) / cell);
            });
            float At(int i, int k) => i < 0 || k < 0 || i >= w || k >= d ? 0f : h[k * w + i];
            var mesh = new SceneryMesh();
            for (int k = 0; k < d; k++)
                for (int i = 0; i < w; i++)
                {
                    float top = h[k * w + i];
                    if (top <= 0f) continue;
                    float x = (i0 + i + 0.5f) * cell, z = (k0 + k + 0.5f) * cell;
                    float slope = Mathf.Max(Mathf.Max(Mathf.Abs(At(i + 1, k) - top), Mathf.Abs(At(i - 1, k) - top)),
                                            Mathf.Max(Mathf.Abs(At(i, k + 1) - top), Mathf.Abs(At(i, k - 1) - top)));
                    byte b = (byte)RangeTop(x, z, top * cell, slope, NorthOf(x, z), scale);
                    mesh.Quad(b, 1, 1, top, k0 + k, 1f, i0 + i, 1f, cell);
                    // A side wherever the neighbour stands lower, down to it.
                    for (int n = 0; n < 4; n++)
                    {
                        int ni = i + (n == 0 ? 1 : n == 1 ? -1 : 0), nk = k + (n == 2 ? 1 : n == 3 ? -1 : 0);
                        float nt = Mathf.Max(0f, At(ni, nk));
                        if (nt >= top) continue;
                        if (n < 2) mesh.Quad(b, 0, n == 0 ? 1 : -1, i0 + i + (n == 0 ? 1 : 0), nt, top - nt, k0 + k, 1f, cell);
                        else mesh.Quad(b, 2, n == 2 ? 1 : -1, k0 + k + (n == 2 ? 1 : 0), i0 + i, 1f, nt, top - nt, cell);
                    }
                }
            mesh.Make(parent, name);
        }

        private sealed partial class ColumnField
        {
            /// <summary>
            /// Meshes the filled columns into the near group and, for the skyline ones, the far
            /// group (everything near when there is no far group): each column's top, its sides
            /// where its neighbours leave them open, and its foot unless the field is one band
            /// down to the abyss. The top cell takes the crown block, the rest the body.
            /// </summary>
            public void Mesh(Transform nearRoot, Transform farRoot, string name)
            {
                var near = new SceneryMesh();
                var distant = farRoot != null ? new SceneryMesh() : near;
                for (int k = K0; k < K0 + D; k++)
                    for (int i = I0; i < I0 + W; i++)
                    {
                        int c = At(i, k);
                        if (kind[c] != Filled) continue;
                        SceneryMesh m = far[c] ? distant : near;
                        int y0 = bottom[c], y1 = top[c];
                        m.Quad(crown[c], 1, 1, y1, k, 1f, i, 1f, Size);
                        if (!OneBand) m.Quad(body[c], 1, -1, y0, k, 1f, i, 1f, Size);
                        for (int n = 0; n < 4; n++)
                        {
                            int ni = i + (n == 0 ? 1 : n == 1 ? -1 : 0), nk = k + (n == 2 ? 1 : n == 3 ? -1 : 0);
                            int nc = At(ni, nk);
                            // A solid neighbour hides the whole side; a filled one the part it spans.
                            if (nc >= 0 && kind[nc] == Solid) continue;
                            int c0 = nc >= 0 && kind[nc] == Filled ? bottom[nc] : 0, c1 = nc >= 0 && kind[nc] == Filled ? top[nc] : 0;
                            bool covered = nc >= 0 && kind[nc] == Filled;
                            // The open stretches of [y0, y1): below and above the neighbour's span.
                            Side(m, n, i, k, y0, covered ? Mathf.Min(y1, c0) : y1, y1, c);
                            if (covered) Side(m, n, i, k, Mathf.Max(y0, c1), y1, y1, c);
                        }
                    }
                near.Make(nearRoot, name);
                if (farRoot != null) distant.Make(farRoot, name);
            }

            // One side of a column from a to b, the top cell's part in the crown block.
            private void Side(SceneryMesh m, int n, int i, int k, int a, int b, int y1, int c)
            {
                if (b <= a) return;
                if (b == y1) { SideQuad(m, n, i, k, b - 1, b, crown[c]); b--; }
                if (b > a) SideQuad(m, n, i, k, a, b, body[c]);
            }

            private void SideQuad(SceneryMesh m, int n, int i, int k, int a, int b, byte block)
            {
                if (n < 2) m.Quad(block, 0, n == 0 ? 1 : -1, i + (n == 0 ? 1 : 0), a, b - a, k, 1f, Size);
                else m.Quad(block, 2, n == 2 ? 1 : -1, k + (n == 2 ? 1 : 0), i, 1f, a, b - a, Size);
            }
        }
    }
}
