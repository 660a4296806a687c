using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static partial class StageBuilder
    {
        /// <summary>
        /// ArcherTowerHeight sets the archer-tower roof at floor + 5. DragonEv holds the event that
        /// BuildDragonEvent creates until BuildDragonRuins reads and clears it, so BuildDragonEvent
        /// must run first.
        /// </summary>
        const float ArcherTowerHeight = 5; static DragonEvent DragonEv;
        /// <summary>
        /// BuildCastle leaves out west-wall torches within 10 units of this z.
        /// </summary>
        const float BreachZ = 140;   // centre of the breach wall's gate
        /// <summary>
        /// WallBase is the bottom of the east and back curtain walls and of the deep corner towers.
        /// The front wall and the front-west tower stop at -26 instead.
        /// </summary>
        const float WallBase = -34; static ZoneGate yardSeal; const float BeyondX0 = -264, BeyondX1 = 336, BeyondZ0 = -440, BeyondZ1 = 476, AbyssFloor = -150;
        const float WestNear = 36, Near0 = 150, Near1 = 460, NearScale = 1.25f;
        const float Far0 = 440, Far1 = 1100, FarScale = 1.8f;
        const float NearBlock = 5, FarBlock = 10;
        const float HermitageY = 54, MineY = 20, WindmillY = 28,
                    TownY = 54, TownR = 24, AbbeyY = 9, BeaconY = 12;
        const int CrownNone = 0, CrownTower = 1, CrownNest = 2, CrownTree = 3, CrownGibbet = 4, CrownArch = 5;

        static Scenery LandNear, WorksNear, LandFar, WorksFar; static ColumnField Outland, Rootage; static SparseVoxels TreesNear, TreesFar;
        static Transform BeyondNear; static System.Random BeyondRng; static int beyondVerts;
        static Vector2 WindmillAt, TownAt, AbbeyAt, BeaconAt; static float BridgeX; static float BridgeFarZ;
        static Vector2[] SouthRoad, HermitPath;
        const int NoSolid = int.MaxValue; static int[] lowest; static int lowW, lowD;
        static bool[] mapOpen; static int mI0, mK0, mW, mD;
        static float[] outH; static int oI0, oK0, oW, oD;
        const float HallHalf = 7, HallTop = -2.5f, WestGalleryX = -124, CryptNorthZ = 246;
        const float PitX = -96, DrainZ = 134, SinkX0 = -131, SinkX1 = -117, SinkZ0 = 72, SinkZ1 = 92, UndercroftX0 = -30, UndercroftX1 = 10, UndercroftZ0 = 196, UndercroftZ1 = 256, CisternR = 12, WellShaft = 1.75f;
        static Vector3[] boneAnchors =
        {
            new Vector3(-27, 0, 202.5f), new Vector3(-17, 0, 250.5f),
            new Vector3(-3, 0, 222.5f), new Vector3(17.5f, 0, 194.5f),
            new Vector3(3, 0, 258.5f), new Vector3(23, 0, 252.5f),
            new Vector3(21, 0, 194.5f), new Vector3(35, 0, 240.5f),
        };
        static ZoneGate boneSeal;
        const float EastRoomSlot = 171;
        const int Deep = 17; const float DeepY = -22, DeepRoof = -14.5f, DeepShellY = -25;
        const float DropX0 = 22, DropX1 = 38, DropZ0 = 164, DropZ1 = 184;
        const float OublietteX0 = 33, OublietteX1 = 38, OublietteZ0 = 174, OublietteZ1 = 182, HoleX0 = 34.5f, HoleX1 = 37.5f, HoleZ0 = 176, HoleZ1 = 180;
        const float GnawX0 = -2, GnawX1 = 30, GnawZ0 = 196, GnawZ1 = 222, BroodR = 12, PoolR = 6, IsleR = 2.5f;
        const float KingStairX0 = -30, KingStairX1 = -25, KingStairZ0 = 212, KingStairOpenZ = 223, KingStairZ1 = 236, KingGateZ = 219.5f;
        const float DemonY = -25.5f, DemonRoof = -12.5f, DemonShellY = -29.5f, CavernHalf = 38, CavernZ0 = 102, CavernZ1 = 158;
        const float DemonShellX = 40, DemonShellZ0 = 86, DemonShellZ1 = 160, DemonGateX = -42, DemonGateZ = 127, DemonPassHalf = 3;
        const float StairZ0 = 92, StairZ1 = 98, StairX0 = -39, LandingX1 = 5; const int StairSteps = 31;
        const float CircleZ = 132, PortalZ = 152, RecessHalf = 11, RecessZ1 = 170;
        static GameObject[] demonLamps;
        const float GaolX = 27, GaolHalf = 6, GaolZ0 = 88, GaolZ1 = 186, GaolCellsW0 = 15, GaolCellsE1 = 38.5f, GaolCellLen = 4.5f, CisternDoorZ = 134, GuardroomZ = 171;
        const float LarderX0 = 11.5f, LarderX1 = 30, LarderZ0 = 196, LarderZ1 = 256, LarderDoorZ = 216, KitchenStairX0 = 19, KitchenStairX1 = 27;
        static Bounds[] depthDistricts; static Vector2 StartCamp;
        const float RoyalX = -96, RoyalFront = 200, RoyalBack = 236, RoyalGateZ = 215, RoyalStairZ = 216;
        static ZoneGate deadSeal;
        const float TerraceMid = 1.5f, TerraceWest = 3, TerraceRoyal = 4, TerraceRidge = 5.5f, TerraceBones = 2;
        // Cardinal directions, index order N, S, E, W.
        const int RiseN = 0, RiseS = 1, RiseE = 2, RiseW = 3;
        static MournerEvent.Statue[] porticoStatues;
        const float HallX = 30, HallCeiling = 20, HallFront = 188, HallBack = 258, GalleryZ = 246, DaisZ = 228;
        const float UndercroftStairX0 = -27, UndercroftStairX1 = -19, UndercroftStairZ = 198, WingX0 = 13.5f, WingZ0 = 196, WingZ1 = 226, WalkwayX1 = 23.5f, BridgeZ = 216;
        const float TowerR = 7.5f, BelfryY = 34, BridgeZ0 = 218, BridgeZ1 = 226, GapZ0 = 131, GapZ1 = 136;
        static List<RoomObjective> roomList; static List<CastleCourt> courtList;
        static bool cryptTrial, tortureCache, ossuaryCache, barredTomb;
        const float BonePitDepth = 1.5f;
        const float HillWestX = -134;

        static bool[] landMask; static int lX0, lZ0, lW, lD;
        static float[] edgeDist; static int edgeW, edgeD; const float EdgeCell = 2;
        static float[] heights; static int hX0, hZ0, hW, hD; const float WaterLine = -1;
        static byte[] pools;
        const float LychgateZ = 64.25f;

        // ------------------------------------------------------------ zone maps
        const int Gallows = 0, Bailey = 1, Graveyard = 2, Catacombs = 3, Hall = 4, Ramparts = 5, DemonGate = 6, Ashwick = 7,
            PyreField = 8, BlackMere = 9, HangmansCrown = 10, PilgrimsLeap = 11, Quarry = 12, LastCompany = 13, Gaol = 14, Larder = 15, Vaults = 16,
            Sump = 18, AreaCount = 19;
        const float CrownY = 12, QuarryY = -5, MereY = -2, LeapX = 150, LeapTipZ = -12, CryptY = -10, WalkY = 10;
        /// <summary>
        /// The west wall runs from x -52 to -44, and the east wall from WallIn to WallOut. The
        /// courtyard floor spans z FrontZ1..BackZ0, between the front wall band (76..84) and the
        /// back wall band (262..268).
        /// </summary>
        const float WallIn = 44, WallOut = 52, FrontZ0 = 76, FrontZ1 = 84, BackZ0 = 262, BackZ1 = 268, KeepX = 34, KeepZ0 = 184, MoatZ0 = 64, MoatZ1 = 76;
        const float GraveX0 = -146, GraveZ0 = 64, GraveZ1 = 256;
        static VoxelWorld W; static LevelMap Map; static Transform Level, PropRoot, LightRoot; static StageDirector Director;
        static OpenStageDirector Open; static LevelLights Lights;
        static int StageNo;

        /// <summary>
        /// Clearing the list first keeps footprints from a previous build from piling up. The two
        /// front towers at x = ±31 put their stairs on the outer side, since the sign of x picks
        /// stairSide, and get range 62. The three side towers get range 50.
        /// </summary>
        static void BuildArcherTowers()
        {
            archerFootprints.Clear();
            foreach (float x in new[] { -31f, 31f })
                ArcherTower(true, x, x < 0 ? -1 : 1, 62);
            ArcherTower(false, 120, 1, 50);
            ArcherTower(false, 164, -1, 50);
            ArcherTower(false, 193, -1, 50);
            Message(new Vector3(20, 6.5f, 75.9f), 0, "NOT YET.\nTHEY SEE YOU", 3);
        }

        /// <summary>
        /// Open is copied to a local so the lambda keeps the director that exists at build time,
        /// not whatever the static field holds later. A point counts as outdoors only if it is
        /// above y = -3 and its zone index passes Outdoors.
        /// </summary>
        static void BuildDragonEvent()
        {
            var go = new GameObject("Dragon Event");
            go.transform.SetParent(LightRoot, false);
            var ev = go.AddComponent<DragonEvent>();
            DragonEv = ev;
            OpenStageDirector open = Open;
            ev.outdoors = p => p.y > -3 && Outdoors(open.ZoneIndexAt(p));
            // One perch per front archer tower. For x = -31, side is -1: the wall hand sits at x
            // -42, the root at x -36.5, and the tower hand at height 15, which is floor 10 plus
            // ArcherTowerHeight.
            foreach (float x in new[] { -31f, 31f })
            {
                float side = x < 0 ? -1 : 1;
                ev.perches.Add(new DragonEvent.Perch
                {
                    towerHand = new Vector3(x, 15, 81.5f),
                    wallHand = new Vector3(x + side * 11, 10, 79.5f),
                    root = new Vector3(x + side * 5.5f, 0, 108.5f),
                    facing = Vector3.back,
                });
            }
        }

        /// <summary>
        /// Reads DragonEv once and nulls it, so a second call, or a call without BuildDragonEvent,
        /// returns early. For each perch, the castle section around its tower is split into an
        /// intact copy and a procedural rubble version, and both are baked.
        /// </summary>
        static void BuildDragonRuins()
        {
            DragonEvent ev = DragonEv;
            DragonEv = null;
            if (ev == null) return;
            foreach (DragonEvent.Perch perch in ev.perches)
            {
                bool west = perch.root.x < 0;
                // West perches use x -52..-19 and east perches use 19..WallOut. Both cover the
                // front wall band z 75..85 up to y 20.
                float x0 = west ? -52f : 19f;
                float x1 = west ? -19f : WallOut;
                float z0 = 75, z1 = 85, top = 20;
                int i0 = VoxelWorld.Vx(x0), i1 = VoxelWorld.Vx(x1);
                int k0 = VoxelWorld.Vx(z0), k1 = VoxelWorld.Vx(z1);
                int jTop = VoxelWorld.Vx(top);

                // The copy must be made before the Carve below, which empties these voxels from W.
                var intact = new VoxelWorld();
                for (int i = i0; i < i1; i++)
                    for (int j = 0; j < jTop; j++)
                        for (int k = k0; k < k1; k++)
                        {
                            byte b = W.Get(i, j, k);
                            if (b != 0) intact.Set(i, j, k, b);
                        }
                W.Carve(x0, 0, z0, x1, top, z1);

                var ruin = new VoxelWorld();
                perch.ruinTop = 5.5f;
                for (int i = i0; i < i1; i++)
                    for (int k = k0; k < k1; k++)
                    {
                        // edge is the column's distance in voxels to the nearest side of the
                        // footprint, halved. Columns closer than 3 sink by up to 2.7: a border
                        // column has edge 0 and loses 3 * 0.9.
                        float edge = Mathf.Min(Mathf.Min(i - i0, i1 - 1 - i), Mathf.Min(k - k0, k1 - 1 - k)) * 0.5f;
                        // Integer division by 2 gives each 2x2 block of columns the same hash, so
                        // the rubble height varies in clumps rather than per column.
                        float height = 4.5f + 2 * VoxelWorld.Hash(i / 2, 0, k / 2, 41) - Mathf.Max(0, 3 - edge) * 0.9f;
                        // Each layer is 0.5 tall, and at least 2 layers are kept. For example, a
                        // height of 4.5 gives 9 layers.
                        int layers = Mathf.Max(2, Mathf.RoundToInt(height / 0.5f));
                        for (int j = 0; j < layers; j++)
                        {
                            float roll = VoxelWorld.Hash(i, j, k, 42);
                            // Rolls under 0.07 in the top two layers pick one block byte. Other
                            // rolls under 0.45 pick a second byte, and the rest pick a third.
                            ruin.Set(i, j, k, roll < 0.07f && j >= layers - 2 ? (byte)19 : roll < 0.45f ? (byte)6 : (byte)5);
                        }
                    }

                // The region is centred at y 10 with height 24, so it spans y -2..22 and covers
                // the carved 0..20 slab. Prop collection below uses it.
                perch.region = new Bounds(new Vector3((x0 + x1) * 0.5f, 10, (z0 + z1) * 0.5f), new Vector3(x1 - x0, 24, z1 - z0));
                // Only the intact section is added to the map.
                Map?.Add(intact);
                perch.intact = intact.Bake(Level, "Castle section (intact)", true).gameObject;
                perch.ruin = ruin.Bake(Level, "Castle section (ruin)", true).gameObject;
                // Only the intact section is visible after building.
                perch.ruin.SetActive(false);
                // Only direct children of PropRoot and LightRoot are checked, by position alone.
                // Props must therefore be placed before this runs to be collected, and the
                // DragonEvent object itself is excluded.
                foreach (Transform root in new[] { PropRoot, LightRoot })
                    for (int n = 0; n < root.childCount; n++)
                    {
                        Transform child = root.GetChild(n);
                        if (child.GetComponent<DragonEvent>() == null && perch.region.Contains(child.position))
                            perch.props.Add(child.gameObject);
                    }
            }
        }

        /// <summary>
        /// Tests x and z against each stored footprint widened by 1 unit on every side. Height is
        /// ignored.
        /// </summary>
        static bool OnArcherTower(Vector3 p)
        {
            foreach (Bounds b in archerFootprints)
                if (p.x > b.min.x - 1 && p.x < b.max.x + 1 && p.z > b.min.z - 1 && p.z < b.max.z + 1)
                    return true;
            return false;
        }

        /// <summary>
        /// Builds in tower-local coordinates (across, depth) that TowerBox and TowerAt map through
        /// the TowerFrame. The floor at 10 matches the curtain-wall top. Every footprint is
        /// recorded for OnArcherTower and BuildArcherTowers.
        /// </summary>
        static void ArcherTower(bool front, float along, int stairSide, float range)
        {
            TowerFrame t;
            t.front = front;
            t.along = along;
            float floor = 10, roof = floor + ArcherTowerHeight;
            TowerBox(-3, 1.5f, 3, 8, floor, roof, Block.CastleStone, ref t);
            TowerBox(-3.5f, 1, 3.5f, 8, roof - 0.5f, roof, Block.DarkStone, ref t);
            // The air box is wider (±3.5) than the stone body (±3), so it opens a passage through
            // both side walls between depth 3.5 and 6.
            TowerBox(-3.5f, 3.5f, 3.5f, 6, floor, floor + 3.5f, Block.Air, ref t);
            foreach (float m in new[] { -2f, 2f })
                TowerBox(m - 0.25f, 1.4f, m + 0.25f, 1.6f, floor + 2.5f, floor + 3.5f, Block.Embers, ref t);

            TowerBox(-3.5f, 1, 3.5f, 1.5f, roof, roof + 0.5f, Block.CastleStone, ref t);
            TowerBox(-3.5f, 7.5f, 3.5f, 8, roof, roof + 0.5f, Block.CastleStone, ref t);
            TowerBox(-3.5f, 1, -3, 8, roof, roof + 0.5f, Block.CastleStone, ref t);
            TowerBox(3, 1, 3.5f, 8, roof, roof + 0.5f, Block.CastleStone, ref t);
            // Places four corner merlons but skips the back corner on the stair side, because cx *
            // stairSide > 0 and cz > 6 there. That keeps the stair landing open.
            foreach (float cx in new[] { -3.5f, 2.5f })
                foreach (float cz in new[] { 1f, 7f })
                    if (!(cx * stairSide > 0) || !(cz > 6))
                        TowerBox(cx, cz, cx + 1, cz + 1, roof, roof + 1.5f, Block.CastleStone, ref t);

            // Ten steps, each 0.6 wide and 0.5 taller, run from across 9 inward. The last step
            // spans 3.6..3.0 and tops out at floor + 5, which equals roof.
            for (int step = 0; step < 10; step++)
            {
                float s0 = stairSide * (9 - step * 0.6f);
                float s1 = stairSide * (9 - (step + 1) * 0.6f);
                TowerBox(s0, 6, s1, 8, floor, floor + 0.5f * (step + 1), Block.CastleStone, ref t);
            }
            // Opens the roof parapet where the top step meets it.
            TowerBox(stairSide * 3, 6, stairSide * 3.5f, 8, roof, roof + 0.5f, Block.Air, ref t);

            // TowerAt can swap corner order depending on orientation, so Min/Max rebuild the box.
            // Seeds derive from along, so each tower weathers differently but the same on every
            // build.
            Vector2 a = TowerAt(-3.5f, 1, ref t);
            Vector2 b = TowerAt(3.5f, 8, ref t);
            W.Recolor(Mathf.Min(a.x, b.x), floor, Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), roof, Mathf.Max(a.y, b.y), Block.MossStone, 0.07f, Block.CastleStone, Mathf.RoundToInt(t.along));
            W.Erode(Mathf.Min(a.x, b.x), floor + 1, Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), roof - 0.5f, Mathf.Max(a.y, b.y), 0.04f, Mathf.RoundToInt(t.along) + 5);

            Vector2 postAt = TowerAt(0, 3, ref t);
            var go = new GameObject("Archer Post");
            go.transform.SetParent(LightRoot, false);
            go.transform.position = new Vector3(postAt.x, roof, postAt.y);
            var post = go.AddComponent<ArcherPost>();
            // Front towers face -z; side towers face -x.
            post.outward = t.front ? Vector3.back : Vector3.left;
            post.range = range;
            VoxelProps.AddLight(go.transform, Vector3.up * 3.4f, new Color(0.2f, 0.9f, 0.85f), 11, 1.7f, 0.25f);

            Vector2 skullsAt = TowerAt(-stairSide * 2, 6.5f, ref t);
            Skulls(new Vector3(skullsAt.x, roof, skullsAt.y), 4, 0.8f);

            // The footprint is widened to across ±9 on the stair side so it includes the outside
            // stair, and reaches 2 above the roof.
            Vector2 lo = TowerAt(stairSide < 0 ? -9 : -3.5f, 1, ref t);
            Vector2 hi = TowerAt(stairSide > 0 ? 9 : 3.5f, 8, ref t);
            var footprint = new Bounds();
            footprint.SetMinMax(new Vector3(Mathf.Min(lo.x, hi.x), floor, Mathf.Min(lo.y, hi.y)),
                                new Vector3(Mathf.Max(lo.x, hi.x), roof + 2, Mathf.Max(lo.y, hi.y)));
            archerFootprints.Add(footprint);
        }

        /// <summary>
        /// Steps run in order: floor and stains, the central flagstone strip, then walls, gate and
        /// breach. After those come wall stairs, buildings, well, lanes, and finally scattered
        /// props. OffStreet rejects points within 8 units of WellCenter (64 is 8 squared). Rejected
        /// props are skipped, not retried, so the loop counts are upper bounds.
        /// </summary>
        static void BuildCastle()
        {
            bool OffStreet(Vector3 p) => (p - WellCenter).sqrMagnitude > 64;

            Floor(-44, FrontZ1, WallIn, BackZ0, 0, Block.Cobble);
            Blotches(-44, FrontZ1, WallIn, BackZ0, 0, Block.Mud, 60, 1.5f, 5);
            Blotches(-38, FrontZ1, 38, 184, 0, Block.Blood, 10, 0.8f, 2.2f);
            W.Recolor(-6, -0.5f, FrontZ1, 6, 0, 184, Block.Flagstone, 0.8f, Block.Air, 0);
            CurtainWalls();
            FrontGate();
            Breach();

            // Four stairs climb from the courtyard corners to the wall walk at 10. A fifth sits
            // outside the west wall, with a gap carved through the west parapet (x -52..-51) at z
            // 213..219.
            foreach (var (x, z) in new[] { (-44f, 88f), (40f, 88f), (-44f, 236f), (40f, 236f) })
                W.StairsZ(x, x + 4, z, 0, 10, 1, Block.CastleStone, 0);
            W.StairsZ(-56, -52, 196, 0, 10, 1, Block.CastleStone, 0);
            W.Carve(-52, 10, 213, -51, 13, 219);
            Chest(new Vector3(-26, 10, 80));

            // Torches go at z 114, 130, 146, 162 and 178. On the west side, 130 and 146 fall
            // within 10 of BreachZ and are skipped, leaving three; the east side gets all five.
            for (int side = -1; side <= 1; side += 2)
                for (float z = 114; z < 180; z += 16)
                    if (side > 0 || Mathf.Abs(z - BreachZ) > 10)
                        Torch(new Vector3(side * 43.8f, 3.5f, z), side > 0 ? 90 : -90, 10, 2.4f);

            var buildings = new List<Building>
            {
                Building.Stables, Building.Smithy, Building.Barracks,
                Building.Chapel, Building.Storehouse, Building.Ruin,
            };
            // A Fisher–Yates shuffle. There are six buildings but only five plots, so one building
            // is left out of each build.
            for (int i = buildings.Count - 1; i > 0; i--)
            {
                int j = RI(0, i + 1);
                (buildings[i], buildings[j]) = (buildings[j], buildings[i]);
            }
            // The west side has no plot around z 128..152, the span that holds BreachZ.
            var plots = new (int side, float z0, float z1)[]
            {
                (-1, 92, 122), (-1, 158, 182), (1, 92, 122), (1, 128, 152), (1, 158, 182),
            };
            for (int p = 0; p < plots.Length; p++)
                BuildingAt(buildings[p], plots[p].side, plots[p].z0, plots[p].z1);

            Well();
            Lanes();

            for (int n = 0; n < 3; n++)
            {
                var at = new Vector3(R(-9f, 9f), 0, R(94f, 174f));
                if (OffStreet(at))
                    Prop(VoxelProps.Cart(), at, R(0f, 360f), true, 1, new Vector3(0, 0, Chance(0.5f) ? R(8f, 16f) : 0));
            }
            for (int n = 0; n < 14; n++)
            {
                var at = new Vector3(Pick(new[] { -1f, 1f }) * R(8f, 12f), 0, R(89f, 179f));
                if (OffStreet(at))
                    Prop(Chance(0.5f) ? VoxelProps.Barrel(RI(0, 2)) : VoxelProps.Crate(RI(0, 2)), at, R(0f, 360f), true, 1, default(Vector3));
            }
            // West braziers go at z 94, 120, 146 and 172. East ones are staggered by 13, at 107,
            // 133, 159 and 185. Any within 10 of the well's z is skipped.
            for (float z = 94; z < 176; z += 26)
            {
                if (Mathf.Abs(z - WellCenter.z) > 10)
                    Brazier(new Vector3(-7.5f, 0, z), 12);
                if (Mathf.Abs(z + 13 - WellCenter.z) > 10)
                    Brazier(new Vector3(7.5f, 0, z + 13), 12);
            }
            for (int n = 0; n < 5; n++)
            {
                var at = new Vector3(R(-10f, 10f), 0, R(92f, 176f));
                if (OffStreet(at))
                    Bonfire(at, R(0.7f, 1.2f));
            }
            // Corpses and skeletons skip the OffStreet check and can land anywhere in the yard,
            // including near the well.
            for (int n = 0; n < 26; n++)
                Corpse(new Vector3(R(-40f, 40f), 0, R(88f, 180f)));
            for (int n = 0; n < 10; n++)
                Skeleton(new Vector3(R(-40f, 40f), 0, R(88f, 180f)));
            for (int n = 0; n < 6; n++)
                Prop(VoxelProps.Impaled(RI(0, 4)), new Vector3(Pick(new[] { -1f, 1f }) * R(9f, 12.5f), 0, R(89f, 179f)), R(0f, 360f), true, 1, default(Vector3));

            Sign(new Vector3(5.5f, 0, 91), R(-10f, 10f), "LEAVE NOW");
            Sign(new Vector3(-6, 0, WellCenter.z + 12), R(-10f, 10f), "THEY CAME\nFROM BELOW");
            Sign(new Vector3(6, 0, 179), R(-10f, 10f), "THE KING\nSLEEPS");
        }

        /// <summary>
        /// The front and east/back walls go down to -26 and WallBase, while the west wall's main
        /// run stops at -2. The top half-layer is first recoloured entirely to flagstone, and then
        /// a small share of that flagstone turns to moss, so the two Recolor calls must stay in
        /// this order.
        /// </summary>
        static void CurtainWalls()
        {
            W.Box(-52, -26, 76, WallOut, 10, FrontZ1, Block.CastleStone);
            W.Box(-52, -26, 64, -44, 10, 76, Block.CastleStone);
            W.Box(-52, -2, FrontZ1, -44, 10, BackZ1, Block.CastleStone);
            W.Box(WallIn, WallBase, 76, WallOut, 10, BackZ1, Block.CastleStone);
            W.Box(-52, WallBase, BackZ0, WallOut, 10, BackZ1, Block.CastleStone);
            W.Recolor(-52, 9.5f, 64, WallOut, 10, BackZ1, Block.Flagstone, 1, Block.CastleStone, 0);
            W.Recolor(-52, 9.5f, 64, WallOut, 10, BackZ1, Block.MossStone, 0.06f, Block.Flagstone, 200);

            W.Box(-52, 10, 76, WallOut, 11.5f, 77, Block.CastleStone);
            W.CrenelX(-52, WallOut, 76, 77, 11.5f, Block.CastleStone, 1);
            W.Box(-52, 10, 64, -44, 11.5f, 65, Block.CastleStone);
            W.CrenelX(-52, -44, 64, 65, 11.5f, Block.CastleStone, 1);
            ParapetZ(-52, 64, BackZ1, 10);
            ParapetZ(51, 76, BackZ1, 10);
            W.Box(-52, 10, 267, WallOut, 11.5f, BackZ1, Block.CastleStone);
            W.CrenelX(-52, WallOut, 267, BackZ1, 11.5f, Block.CastleStone, 1);
            W.Erode(-52, 11, 76, WallOut, 12.5f, 77, 0.12f, 76);
            W.Erode(-52, 11, 267, WallOut, 12.5f, BackZ1, 0.12f, 268);

            // Corner towers: only the front-west one uses the shallower -26 base. inX and inZ
            // point toward the courtyard.
            foreach (var (x, z, deep) in new[] { (-48f, 80f, false), (48f, 80f, true), (-48f, 265f, true), (48f, 265f, true) })
            {
                float inX = x < 0 ? 1 : -1;
                float inZ = z < 150 ? 1 : -1;
                W.Cylinder(x, z, 6.5f, deep ? WallBase : -26, 19, Block.CastleStone, 0);
                W.Cylinder(x, z, 7, 18.5f, 19.5f, Block.DarkStone, 0);
                // n steps by 2 through 14, so 7 merlons sit at multiples of 2π/7 around the rim.
                for (int n = 0; n < 14; n += 2)
                {
                    float angle = n * Mathf.PI / 7;
                    float mx = x + Mathf.Cos(angle) * 6.5f;
                    float mz = z + Mathf.Sin(angle) * 6.5f;
                    W.Box(mx - 0.5f, 19.5f, mz - 0.5f, mx + 0.5f, 20.5f, mz + 0.5f, Block.CastleStone);
                }
                W.Cone(x, z, 6, 19.5f, 9, Block.Slate);
                // Hollows a room at wall-walk level. The two carves open it onto the walks running
                // along x and z.
                W.Cylinder(x, z, 4.5f, 10, 14, Block.Air, 0);
                W.Carve(x, 10, z - 3, x + inX * 8, 13.5f, z + 3);
                W.Carve(x - 3, 10, z, x + 3, 13.5f, z + inZ * 8);
                // The front-west tower gets an extra opening south to z 65, onto the wall stretch
                // at z 64..76.
                if (z < 150 && x < 0)
                    W.Carve(x - 3, 10, z, x + 3, 13.5f, 65);
                // Ember slits at y 4, 9 and 14 are set on the tower's outward face.
                for (float y = 4; y < 17; y += 5)
                    W.Box(x - inX * 6.6f - 0.5f, y, z - 0.5f, x - inX * 6.2f + 0.5f, y + 1.5f, z + 0.5f, Block.Embers);
                Torch(new Vector3(x - inX * 4.2f, 12.5f, z - inZ * 2), inX > 0 ? -90 : 90, 8, 1.8f);
            }

            // The hanged figures sit just outside the front wall face (z 76), at random x between
            // 16 and 40 on either side.
            for (int n = 0; n < 4; n++)
                Hanged(new Vector3(Pick(new[] { -1f, 1f }) * R(16f, 40f), 10.5f, 75.4f), 3);
        }

        /// <summary>
        /// A 1-wide, 1.5-high parapet runs along z at x0..x0+1, with crenels on top and erosion
        /// seeded from x0 * 7 (-364 for the west wall, 357 for the east at x0 = 51).
        /// </summary>
        static void ParapetZ(float x0, float z0, float z1, float y)
        {
            W.Box(x0, y, z0, x0 + 1, y + 1.5f, z1, Block.CastleStone);
            W.CrenelZ(z0, z1, x0, x0 + 1, y + 1.5f, Block.CastleStone, 1);
            W.Erode(x0, y + 1, z0, x0 + 1, y + 2.5f, z1, 0.12f, Mathf.RoundToInt(x0 * 7));
        }
    }
}
