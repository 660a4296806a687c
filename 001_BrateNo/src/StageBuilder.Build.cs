using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static partial class StageBuilder
    {
        // ==================================================================
        // THE STAGE
        // ==================================================================

        /// <summary>
        /// Builds the whole stage under root: the forest and the wild acts south of the moat, the
        /// castle and its ramparts, the graveyard and the catacombs under it, the cellar tiers, the
        /// Deep and the Demon Gate, and the lands beyond; then its areas, seals and wardens, baked
        /// into one voxel mesh. Returns the director that runs it.
        /// </summary>
        public static StageDirector Build(Transform root, int stage)
        {
            StageNo = stage;
            // Everything the builders share is reset first, so nothing from an earlier stage's
            // build carries over.
            yardSeal = boneSeal = deadSeal = null;
            demonLamps = null; depthDistricts = null; porticoStatues = null; DragonEv = null;

            Level = Group(root, "Cursed Stage " + stage);
            PropRoot = Group(Level, "Props");
            LightRoot = Group(Level, "Lights");
            Open = Level.gameObject.AddComponent<OpenStageDirector>();
            Director = Open;
            Open.stage = stage;
            Open.area = MapRect;
            Open.lockedMaxZ = BackZ1;
            W = new VoxelWorld();
            Map = new LevelMap(MapRect);

            // The ground: the pads, the land and its heights first, since every builder after
            // this stands its work on Ground.
            ChooseStartCamp();
            PrepareForest();
            LayGround();
            ShapeForest();

            BeginRooms();
            // The castle, from the moat in; the dragon's perches go on the archer towers.
            Moat();
            BuildCastle();
            BuildArcherTowers();
            BuildGreatHall();
            BuildRamparts();
            BuildDragonEvent();
            // The graveyard and everything under the ground.
            BuildGraveyard();
            BuildDepths();
            BuildDepthStairs();
            BuildCatacombs();
            BuildDeep();
            BuildDemonGate();
            // The forest and the wild acts south of it.
            BuildForest();
            BuildWilds();
            // The water goes in last, round whatever now stands in the pools.
            FloodForest();

            var areas = new StageDirector.Zone[AreaCount];
            StageAreas(areas);
            WildAreas(areas);
            DepthAreas(areas);
            DeepArea(areas);
            SumpArea(areas);
            Open.zones.AddRange(areas);
            Open.zoneOrder = new[]
            {
                DemonGate, Deep, Gaol, Larder, Vaults, Catacombs, Hall, Ramparts, Bailey, Graveyard,
                Sump, Ashwick, PyreField, BlackMere, HangmansCrown, PilgrimsLeap, Quarry, LastCompany,
            };
            Open.defaultZone = Gallows;
            Open.bossZone = DemonGate;
            Open.walledZones = new[] { Bailey, Graveyard, Catacombs, Hall, Ramparts, Gaol, Larder, Vaults, Deep };
            Seals();
            Wardens();
            // The final gate keeps the boss's yard; an invisible wall stands in front of it too,
            // so nothing slips past the portcullis before the last seal breaks.
            Open.finalBarrier = Barrier(new Vector3(DemonGateX, CryptY + 3f, DemonGateZ - 1.5f), new Vector3(8f, 6f, 1f));
            Open.playerStart = Up(new Vector3(StartCamp.x, 1.1f, StartCamp.y));
            Open.merchant = Up(new Vector3(StartCamp.x - 4f, 0f, StartCamp.y + 4f));
            Open.torchCount = ChargeTorch.PerMap;
            // The torches keep their rings off every shortcut door's footprint.
            List<ShortcutDoor> doors = Open.doors;
            Open.torchSiteOk = p => doors.TrueForAll(d => d.footprint.SqrDistance(p) > ChargeTorch.Radius * ChargeTorch.Radius);
            FinishRooms();

            // The wall sections the dragon breaks are cut out of the world before it is baked.
            BuildDragonRuins();
            BuildBeyond();
            Map.Add(W);
            W.Bake(Level, "Stage", true);
            Map.AddProps(PropRoot);
            Map.Finish();
            Map.Paint();

            Lights = Level.gameObject.AddComponent<LevelLights>();
            Lights.storeyOf = KeepStorey;
            Lights.undergroundBelow = -3f;
            Lights.deepBelow = DeepRoof;
            Lights.Collect(Level);
            Level.gameObject.AddComponent<Storm>().paletteAt = Open.PaletteAt;
            Open.ApplyBounds();
            Physics.SyncTransforms();
            // The voxels are in the baked meshes now; the builder lets go of them.
            W = null; Map = null;
            return Open;
        }

        const float LandBottom = -8, UnderBottom = -16;

        /// <summary>
        /// The rock everything stands on: the forest's land by its mask, rock with dead grass on
        /// top, and the graveyard and the castle ground whole and deeper, for the crypts carved
        /// out of it. The moat between them stays open.
        /// </summary>
        static void LayGround()
        {
            // Each run of land cells in a row is one box.
            for (int k = 0; k < lD; k++)
            {
                float z = (lZ0 + k) * VoxelWorld.V;
                int i = 0;
                while (i < lW)
                {
                    if (!landMask[k * lW + i]) { i++; continue; }
                    int j = i + 1;
                    while (j < lW && landMask[k * lW + j]) j++;
                    float xa = (lX0 + i) * VoxelWorld.V, xb = (lX0 + j) * VoxelWorld.V;
                    W.Box(xa, LandBottom, z, xb, -0.5f, z + VoxelWorld.V, Block.Rock);
                    W.Box(xa, -0.5f, z, xb, 0f, z + VoxelWorld.V, Block.DeadGrass);
                    i = j;
                }
            }
            // The graveyard, from the moat's edge to the back wall, up to the castle's west wall.
            W.Box(MapRect.xMin, UnderBottom, MoatZ0 - 2f, -WallIn, -0.5f, BackZ1, Block.Rock);
            W.Box(MapRect.xMin, -0.5f, MoatZ0 - 2f, -WallIn, 0f, BackZ1, Block.DeadGrass);
            W.Recolor(MapRect.xMin, -0.5f, MoatZ0 - 2f, -WallIn, 0f, BackZ1, Block.Soil, 0.3f, Block.DeadGrass, 61);
            // The castle ground inside the curtain walls; its floors are laid over it.
            W.Box(-52f, UnderBottom, FrontZ0, WallOut, 0f, BackZ1, Block.Rock);
            // The moat's bed, far down, with standing water over it.
            W.Box(-44f, -28f, MoatZ0, WallOut, -26f, FrontZ0, Block.Rock);
            W.Box(-44f, -26f, MoatZ0, WallOut, -25f, FrontZ0, Block.Water);
        }

        // ------------------------------------------------------------ the land

        /// <summary>
        /// Dry land before the mask is baked: between the south wall and the moat, inside the map,
        /// and west of the drop, except south of the rim, where the land runs on east (and the
        /// Leap's tongue reaches north to its tip).
        /// </summary>
        static bool ForestLand(float x, float z)
        {
            if (z <= SouthWallZ || z >= MoatZ0 - 2f || x <= MapRect.xMin || x >= MapRect.xMax) return false;
            return x < EastEdge(z) || z < RimZ(x);
        }

        /// <summary>
        /// Metres from (x, z) to the nearest ground that is not land, in EdgeCell steps, from the
        /// baked field; before the field exists, 0 off the land and unbounded on it.
        /// </summary>
        static float EdgeDistance(float x, float z)
        {
            if (edgeDist == null) return IsLand(x, z) ? float.MaxValue : 0f;
            int i = Mathf.FloorToInt((x - lX0 * VoxelWorld.V) / EdgeCell);
            int k = Mathf.FloorToInt((z - lZ0 * VoxelWorld.V) / EdgeCell);
            return i >= 0 && k >= 0 && i < edgeW && k < edgeD ? edgeDist[k * edgeW + i] : 0f;
        }

        /// <summary>The land mask over the whole map, one cell a voxel column.</summary>
        static void BuildLandMask()
        {
            lX0 = Mathf.FloorToInt(MapRect.xMin / VoxelWorld.V);
            lZ0 = Mathf.FloorToInt(MapRect.yMin / VoxelWorld.V);
            lW = Mathf.CeilToInt(MapRect.xMax / VoxelWorld.V) - lX0;
            lD = Mathf.CeilToInt(MapRect.yMax / VoxelWorld.V) - lZ0;
            var mask = new bool[lW * lD];
            Rows(lD, k =>
            {
                float z = (lZ0 + k + 0.5f) * VoxelWorld.V;
                for (int i = 0; i < lW; i++)
                    mask[k * lW + i] = ForestLand((lX0 + i + 0.5f) * VoxelWorld.V, z);
            });
            landMask = mask;
        }

        /// <summary>
        /// How far each EdgeCell square of the mask lies from the nearest square off the land,
        /// in metres; anything further than 32 m reads as 34.
        /// </summary>
        static void BuildEdgeField()
        {
            edgeW = Mathf.CeilToInt(lW * VoxelWorld.V / EdgeCell);
            edgeD = Mathf.CeilToInt(lD * VoxelWorld.V / EdgeCell);
            var off = new bool[edgeW * edgeD];
            float x0 = lX0 * VoxelWorld.V, z0 = lZ0 * VoxelWorld.V;
            for (int k = 0; k < edgeD; k++)
                for (int i = 0; i < edgeW; i++)
                    off[k * edgeW + i] = !IsLand(x0 + (i + 0.5f) * EdgeCell, z0 + (k + 0.5f) * EdgeCell);
            int[] steps = Reach(off, edgeW, edgeD, 16);
            var field = new float[steps.Length];
            for (int n = 0; n < steps.Length; n++) field[n] = steps[n] * EdgeCell;
            edgeDist = field;
        }

        /// <summary>
        /// Bakes the procedural ground into the height grid over the land mask's columns, from
        /// its south edge up to z = 56, past which the ground is flat.
        /// </summary>
        static void BakeGround()
        {
            int w = lW, d = Mathf.Min(lD, Mathf.CeilToInt(56f / VoxelWorld.V) - lZ0);
            var h = new float[w * d];
            Rows(d, k =>
            {
                float z = (lZ0 + k + 0.5f) * VoxelWorld.V;
                for (int i = 0; i < w; i++)
                    h[k * w + i] = GroundRaw((lX0 + i + 0.5f) * VoxelWorld.V, z);
            });
            hX0 = lX0; hZ0 = lZ0; hW = w; hD = d;
            heights = h;
        }

        // ------------------------------------------------------------ the areas

        /// <summary>
        /// One area of the open map: its name, the encounter fought there (-1 = none), where a
        /// player is put back to in it, the point the map names it at, its palette under the
        /// stage's tint, and the boxes it covers.
        /// </summary>
        static StageDirector.Zone Area(string name, int encounter, Vector3 spawn, Vector3 focus, Palette palette,
            params Bounds[] volumes)
        {
            float z0 = float.MaxValue, z1 = float.MinValue, half = 0f;
            foreach (Bounds b in volumes)
            {
                z0 = Mathf.Min(z0, b.min.z); z1 = Mathf.Max(z1, b.max.z);
                half = Mathf.Max(half, Mathf.Max(-b.min.x, b.max.x));
            }
            return new StageDirector.Zone
            {
                name = name,
                encounter = encounter,
                checkpoint = spawn,
                label = focus,
                floorY = focus.y,
                palette = Tint(palette, StageTint(StageNo)),
                volumes = volumes,
                startZ = z0,
                endZ = z1,
                halfWidth = half,
                // Underground areas hide the crypts' caches; the castle's areas are set by their
                // builder.
                xpCacheTier = focus.y < -3f ? 2 : 0,
            };
        }

        /// <summary>The forest and the castle's own areas, and the boss's yard under it.</summary>
        static void StageAreas(StageDirector.Zone[] areas)
        {
            areas[Gallows] = Area("THE GALLOWS WOOD", -1,
                Up(new Vector3(StartCamp.x, 1.1f, StartCamp.y)),
                new Vector3(0f, 0f, 20f),
                new Palette
                {
                    fog = C(0.14f, 0.15f, 0.13f), fogDensity = 0.012f,
                    ambient = C(0.3f, 0.31f, 0.28f), moon = C(0.75f, 0.78f, 0.9f),
                    moonIntensity = 0.9f, rain = 0.8f, lightning = 1f,
                },
                Box(MapRect.xMin, LandBottom, SouthWallZ, MapRect.xMax, 40f, MoatZ0));
            areas[Bailey] = Area("THE OUTER BAILEY", 0,
                new Vector3(0f, 1.1f, FrontZ1 + 4f),
                WellCenter,
                new Palette
                {
                    fog = C(0.16f, 0.13f, 0.12f), fogDensity = 0.01f,
                    ambient = C(0.34f, 0.3f, 0.28f), moon = C(0.85f, 0.75f, 0.7f),
                    moonIntensity = 0.9f, rain = 0.8f, lightning = 1f,
                },
                Box(-WallIn, -3f, FrontZ0, WallIn, 30f, BackZ0));
            areas[Graveyard] = Area("THE ROYAL GRAVEYARD", 1,
                new Vector3(HoundPost.x, 1.1f, LychgateZ + 4f),
                new Vector3(-96f, 0f, 150f),
                new Palette
                {
                    fog = C(0.12f, 0.14f, 0.17f), fogDensity = 0.014f,
                    ambient = C(0.28f, 0.3f, 0.36f), moon = C(0.7f, 0.78f, 1f),
                    moonIntensity = 1f, rain = 0.9f, lightning = 1.2f,
                },
                Box(MapRect.xMin, -3f, MoatZ0 - 2f, -52f, 30f, BackZ1));
            areas[Catacombs] = Area("THE CATACOMBS", 2,
                new Vector3(WestGalleryX, CryptY + 1.1f, 96f),
                new Vector3(-96f, CryptY, CryptNorthZ),
                new Palette
                {
                    fog = C(0.04f, 0.035f, 0.03f), fogDensity = 0.03f,
                    ambient = C(0.18f, 0.15f, 0.13f), moon = C(0.3f, 0.3f, 0.4f), moonIntensity = 0f,
                    rain = 0f, lightning = 0.5f,
                },
                Box(MapRect.xMin, UnderBottom, MoatZ0, -52f, -3f, BackZ1),
                Box(-52f, UnderBottom, DrainZ - HallHalf, UndercroftX1 + 2f, -3f, BackZ0));
            areas[Hall] = Area("THE GREAT HALL", -1,
                new Vector3(0f, 1.1f, HallFront + 4f),
                new Vector3(0f, 0f, DaisZ),
                new Palette
                {
                    fog = C(0.08f, 0.05f, 0.04f), fogDensity = 0.02f,
                    ambient = C(0.3f, 0.22f, 0.18f), moon = C(0.3f, 0.3f, 0.4f), moonIntensity = 0.2f,
                    rain = 0f, lightning = 0.6f,
                },
                Box(WallBase, -1f, HallFront - 4f, -WallBase, 40f, BackZ0));
            areas[Ramparts] = Area("THE RAMPARTS", 0,
                new Vector3(-48f, 11.1f, 88f),
                new Vector3(WallIn + 4f, 10f, 150f),
                new Palette
                {
                    fog = C(0.15f, 0.15f, 0.2f), fogDensity = 0.008f,
                    ambient = C(0.32f, 0.32f, 0.4f), moon = C(0.75f, 0.8f, 1f),
                    moonIntensity = 1.1f, rain = 1f, lightning = 1.4f,
                },
                Box(-WallOut, 9f, MoatZ0, WallOut, 40f, BackZ1),
                Box(WallIn, -3f, FrontZ0, 130f, 50f, BackZ1));
            areas[DemonGate] = Area("THE DEMON GATE", 3,
                new Vector3(0f, DemonY + 1.1f, CavernZ0 + 4f),
                new Vector3(0f, DemonY, CircleZ),
                new Palette
                {
                    fog = C(0.2f, 0.04f, 0.02f), fogDensity = 0.018f,
                    ambient = C(0.4f, 0.12f, 0.08f), moon = C(1f, 0.4f, 0.2f), moonIntensity = 0f,
                    rain = 0f, ash = 0.8f, lightning = 0f,
                },
                DemonGateVolumes());
            areas[Bailey].xpCacheTier = areas[Hall].xpCacheTier = areas[Ramparts].xpCacheTier = 1;
            areas[Gallows].subtitle = "They hanged the first of them here, and the wood remembers.";
            areas[Bailey].subtitle = "The garrison held the yard to the last man.";
            areas[Graveyard].subtitle = "The kings lie here, and they do not lie still.";
            areas[Catacombs].subtitle = "Below the graves, the older dead.";
            areas[Hall].subtitle = "The feast was never cleared away.";
            areas[Ramparts].subtitle = "They still watch the road.";
            areas[DemonGate].subtitle = "It was always down here.";
        }

        /// <summary>
        /// The three Blood Seals: the yard's over the well, the graveyard's on the royal
        /// mausoleum's gate and the catacombs' over the pit, each fought as its set piece and
        /// each putting out one of the lamps over the Demon Gate.
        /// </summary>
        static void Seals()
        {
            EncounterDefinition[] encounters = CampaignDefinition.ForStage(StageNo).encounters;
            Open.seals.Add(new OpenStageDirector.Seal
            {
                name = "The Yard Seal", where = "over the well", zone = Bailey, encounter = 0,
                quota = encounters[0].quota, point = yardSeal.transform.position, gate = yardSeal,
                lamp = demonLamps[0], opens = "A lamp over the Demon Gate goes out", evt = Siege(),
            });
            Open.seals.Add(new OpenStageDirector.Seal
            {
                name = "The Royal Seal", where = "at the royal mausoleum", zone = Graveyard, encounter = 1,
                quota = encounters[1].quota, point = deadSeal.transform.position, gate = deadSeal,
                lamp = demonLamps[1], opens = "The royal mausoleum stands open", evt = Mourner(),
            });
            Open.seals.Add(new OpenStageDirector.Seal
            {
                name = "The Bone Seal", where = "over the pit", zone = Catacombs, encounter = 2,
                quota = encounters[2].quota, point = boneSeal.transform.position, gate = boneSeal,
                lamp = demonLamps[2], opens = "A lamp over the Demon Gate goes out", evt = Sever(),
            });
        }

        /// <summary>
        /// The two gate wardens: the Gaoler on the road before the causeway to the keep, the Hound
        /// before the graveyard's lychgate. Either one's gate opens every walled area.
        /// </summary>
        static void Wardens()
        {
            Transform padlock;
            ShortcutDoor causeway = WardenGate(new Vector3(0f, 0f, MoatZ0 - 1.5f), 0f, 10f, 6f,
                "The causeway to the keep is open.", out padlock);
            var gaoler = new OpenStageDirector.Warden
            {
                name = "The Gaoler", where = "causeway", title = "He keeps the keys to the keep",
                opens = "The causeway to the keep is open", model = EnemyModel.Gaoler,
                post = GaolerPost, door = causeway,
                // The causeway is the only way over the moat; the walls either side of it keep
                // anything from leaping the moat before a gate opens.
                barriers = new[]
                {
                    Barrier(new Vector3(-28.5f, 4f, MoatZ0 - 2.5f), new Vector3(47f, 16f, 1f)),
                    Barrier(new Vector3(28.5f, 4f, MoatZ0 - 2.5f), new Vector3(47f, 16f, 1f)),
                },
            };
            gaoler.look = WardenPost.Build(Level, gaoler, padlock, Vector3.forward, 10f, 0f, 180f);
            Open.wardens.Add(gaoler);

            ShortcutDoor lychgate = WardenGate(new Vector3(HoundPost.x, 0f, LychgateZ), 0f, 8f, 4.5f,
                "The graveyard's gate is open.", out padlock);
            var hound = new OpenStageDirector.Warden
            {
                name = "The Hound", where = "lychgate", title = "It guards the dead",
                opens = "The graveyard's gate is open", model = EnemyModel.Gatehound,
                post = HoundPost, door = lychgate,
                barriers = new[]
                {
                    Barrier(new Vector3((MapRect.xMin + HoundPost.x - 5f) * 0.5f, 4f, LychgateZ), new Vector3(HoundPost.x - 5f - MapRect.xMin, 16f, 1f)),
                    Barrier(new Vector3((HoundPost.x + 5f - 52f) * 0.5f, 4f, LychgateZ), new Vector3(-52f - HoundPost.x - 5f, 16f, 1f)),
                },
            };
            hound.look = WardenPost.Build(Level, hound, padlock, Vector3.forward, 8f, 0f, 180f);
            Open.wardens.Add(hound);
        }

        // ------------------------------------------------------------ the forest

        /// <summary>
        /// The forest between the south wall and the moat: the road and the trails, the start
        /// camp, the rockfall on the old road, the shrine, the hanging tree, the stone circle and the hangman's hut in the
        /// glades, the gibbet on the drop, the high places and the wardens' posts, then dead trees
        /// over whatever ground is left open.
        /// </summary>
        static void BuildForest()
        {
            // The old road from the south wall to the causeway, worn cobbles rutted with mud, and
            // the trails off it.
            var road = new List<Vector2>();
            for (float z = SouthWallZ + 1f; z < MoatZ0 - 2f; z += 4f) road.Add(new Vector2(RoadX(z), z));
            Path(6f, Block.Cobble, 0.55f, 0f, road.ToArray());
            Path(3f, Block.Mud, 0.25f, 0f, road.ToArray());
            Path(IsleR, Block.Soil, 0.8f, 0f, WestTrail);
            Path(IsleR, Block.Soil, 0.8f, 0f, EastTrail);
            foreach (Vector2[] trail in WildTrails) Path(IsleR, Block.Soil, 0.7f, 0f, trail);
            Path(2f, Block.Mud, 0.8f, 0f, CartTrack);
            StartCampDressing(StartCamp);
            Rockfall();
            Shrine(new Vector3(-16f, 0f, 6f));
            HangingTree(new Vector3(-2.2f, 0f, 30f), 30f);
            StoneCircle(new Vector3(58f, 0f, DemonShellX));
            HangmansHut(new Vector3(-69f, 0f, 16f));
            GibbetSpur();
            HighPlaces();
            GaolersRoad();
            HoundsLair();
            ForestTrees();
        }

        /// <summary>
        /// Dead trees over the open forest: off the road and the trails, the glades, the pads and
        /// the pools, and back from the edges.
        /// </summary>
        static void ForestTrees()
        {
            for (int tries = 0, placed = 0; tries < 6000 && placed < 420; tries++)
            {
                var p = new Vector3(R(MapRect.xMin + 4f, MapRect.xMax - 4f), 0f, R(SouthWallZ + 6f, 54f));
                if (!IsLand(p.x, p.z) || EdgeDistance(p.x, p.z) < 4f) continue;
                if (Mathf.Abs(p.x - RoadX(p.z)) < 9f || NearTrail(p, WestTrail, 4f) || NearTrail(p, EastTrail, 4f)
                    || NearAnyWildTrail(p, 4f) || NearHighPlace(p, 4f) || InKeepOut(p, 2f)) continue;
                if (Ground(p.x, p.z) <= -1.5f) continue;
                Prop(VoxelProps.DeadTree(RI(0, 8)), p, R(0f, 360f), true, R(0.8f, 1.3f));
                placed++;
            }
        }

        /// <summary>
        /// A village cottage beside the road at x on one side of it: stone walls under a thatched
        /// gable, the door on the road side, a window at the back. A burnt one is charred, its
        /// roof fallen in; a half one stands to a metre and a half, open to the sky. Returns the
        /// floor's centre.
        /// </summary>
        static Vector3 Cottage(float x, float z, int side, bool burnt = false, bool half = false)
        {
            const float hw = 4f, hd = 3.5f, eaves = 3.5f;
            float x0 = x - hw, x1 = x + hw, z0 = z - hd, z1 = z + hd;
            int seed = RI(0, 9999);
            W.Box(x0, -0.5f, z0, x1, 0f, z1, Block.Planks);
            W.Walls(x0, z0, x1, z1, 0f, half ? 1.5f : eaves, 0.5f, Block.CastleStone);
            W.Recolor(x0, 0f, z0, x1, eaves, z1, Block.MossStone, 0.3f, Block.CastleStone, seed);
            if (!half)
                W.GableX(x0 - 0.5f, z0 - 0.5f, x1 + 0.5f, z1 + 0.5f, eaves, burnt ? Block.Charred : Block.Thatch);
            // The door faces the road, the window the other way.
            float door = x - side * hw, back = x + side * hw;
            W.ArchX(z, 1.5f, 0f, 2.5f, door - 0.75f, door + 0.75f);
            if (!half) W.Carve(Mathf.Min(back - side, back + side), 1.5f, z - 0.75f, Mathf.Max(back - side, back + side), 2.5f, z + 0.75f);
            if (burnt)
            {
                W.Carve(x - 2f, eaves, z0 - 1f, x + 1.5f, eaves + 6f, z1 + 1f);
                W.Erode(x0 - 1f, eaves - 1f, z0 - 1f, x1 + 1f, eaves + 6f, z1 + 1f, 0.2f, seed + 1);
                W.Recolor(x0 - 0.5f, -0.5f, z0 - 0.5f, x1 + 0.5f, eaves + 6f, z1 + 0.5f, Block.Charred, 0.4f, Block.Air, seed + 2);
                W.Splat(x, z, 2.5f, 0f, Block.Ash, 0.5f, seed + 3);
            }
            else if (half)
            {
                W.Erode(x0, 0.5f, z0, x1, 1.5f, z1, 0.3f, seed + 1);
                W.Rubble(x0, z0, x1, z1, 0f, 0.06f, Block.CastleStone, seed + 2);
            }
            else
            {
                Prop(VoxelProps.Barrel(0), new Vector3(back - side * 1.2f, 0f, z1 - 1.2f), R(0f, 90f), true);
                CandleLight(new Vector3(back - side * 1.2f, 0f, z0 + 1.2f), -1, Chance(0.5f));
            }
            Corpse(new Vector3(x + R(-2f, 2f), 0f, z + R(-2f, 2f)));
            return new Vector3(x, 0f, z);
        }

        // ------------------------------------------------------------ the sump

        /// <summary>
        /// The runoff's bed from the bone pit down to the bog: a trickle of foul water in a
        /// sludge channel, bones washed along it.
        /// </summary>
        static void Gully()
        {
            for (int i = 0; i + 1 < Runoff.Length; i++)
            {
                Vector2 a = Runoff[i], b = Runoff[i + 1];
                int steps = Mathf.CeilToInt(Vector2.Distance(a, b) / 0.5f);
                for (int s = 0; s <= steps; s++)
                {
                    Vector2 p = Vector2.Lerp(a, b, (float)s / steps);
                    // The pit holds its own water; the channel starts at its rim.
                    if (BonePit.Contains(p)) continue;
                    float y = Ground(p.x, p.y);
                    W.Box(p.x - 1f, y - 1f, p.y - 1f, p.x + 1f, y - 0.5f, p.y + 1f, Block.Sludge);
                    W.Box(p.x - 0.75f, y - 0.5f, p.y - 0.75f, p.x + 0.75f, y, p.y + 0.75f, Block.ToxicWater);
                }
            }
            W.Recolor(-100f, -2f, 0f, -85f, 0.5f, 19f, Block.Bones, 0.08f, Block.Sludge, 821);
            for (int i = 0; i < 3; i++)
            {
                Vector2 at = OnRunoff(R(0.2f, 0.9f), Chance(0.5f) ? 1.6f : -1.6f);
                Prop(VoxelProps.Skeleton(RI(0, 5)), new Vector3(at.x, 0f, at.y), R(0f, 360f));
            }
        }

        /// <summary>
        /// The second vat: cold, rusted through on the pit side, its foul water spilling over the
        /// plinth and across the yard into the bone pit.
        /// </summary>
        static void LeakingVatAt(Vector2 c)
        {
            W.Cylinder(c.x, c.y, 1.9f, 0f, 0.5f, Block.CastleStone);
            W.Cylinder(c.x, c.y, 1.5f, 0.5f, 2.25f, Block.Iron, 1f);
            W.Cylinder(c.x, c.y, 1f, 0.5f, 1f, Block.Iron);
            W.Cylinder(c.x, c.y, 1f, 1f, 1.5f, Block.ToxicWater);
            W.Recolor(c.x - 1.6f, 0.5f, c.y - 1.6f, c.x + 1.6f, 2.25f, c.y + 1.6f, Block.Rust, 0.55f, Block.Iron, 815);
            // The hole faces west, toward the pit, and the spill runs from the plinth to its rim.
            W.Carve(c.x - 1.5f, 1f, c.y - 0.25f, c.x - 1f, 1.5f, c.y + 0.25f);
            W.Box(BonePit.xMax, -0.5f, c.y - 0.5f, c.x - 1.9f, 0f, c.y + 0.5f, Block.ToxicWater);
            W.Box(BonePit.xMax, -1f, c.y - 0.5f, c.x - 1.9f, -0.5f, c.y + 0.5f, Block.Sludge);
            VoxelProps.AddLight(LightRoot, Up(new Vector3(c.x, 1.5f, c.y)), PitGlow, 6f, 0.7f, 0.1f);
        }

        // ------------------------------------------------------------ the castle

        /// <summary>
        /// Tower-local (across, depth) to world (x, z). A front tower stands on the front wall's
        /// walk, depth running in from the wall's outer face; a side tower on the west wall's,
        /// its frame turned with the wall so depth runs in along +x.
        /// </summary>
        static Vector2 TowerAt(float across, float depth, ref TowerFrame t)
        {
            return t.front
                ? new Vector2(t.along + across, FrontZ0 + depth)
                : new Vector2(-WallOut + depth, t.along - across);
        }

        /// <summary>A box between two tower-local corners, from floor to roof.</summary>
        static void TowerBox(float a0, float d0, float a1, float d1, float floor, float roof, Block b, ref TowerFrame t)
        {
            Vector2 p = TowerAt(a0, d0, ref t), q = TowerAt(a1, d1, ref t);
            W.Box(Mathf.Min(p.x, q.x), floor, Mathf.Min(p.y, q.y), Mathf.Max(p.x, q.x), roof, Mathf.Max(p.y, q.y), b);
        }

        // ------------------------------------------------------------ the graveyard

        /// <summary>
        /// The graveyard: the terraces and their stairs, the paths, the plots with their graves,
        /// fences and tombs (a stair tomb over each tomb stair down to the vaults), the ambush
        /// among the headstones, the lychgate, the royal mausoleum, and what stands between.
        /// </summary>
        static void BuildGraveyard()
        {
            GraveTerraces();
            for (int i = 0; i < GraveRoutes.Length; i++)
                GravePath(GraveRoutes[i], 3f, 0.75f, 150 + i);
            var ambush = new List<Vector3>();
            foreach (var p in GravePlots)
            {
                float cx = (p.x0 + p.x1) * 0.5f, cz = (p.z0 + p.z1) * 0.5f;
                float y = GraveyardGround(cx, cz);
                // A tomb stair inside a plot gets its stair tomb; other plots may have a tomb at
                // their middle. Graves keep clear of either.
                Vector2 tomb = default;
                bool stairs = false, hasTomb = false;
                foreach (Vector2 s in new[] { TombStairSouth, TombStairNorth })
                    if (s.x > p.x0 && s.x < p.x1 && s.y > p.z0 && s.y < p.z1) { tomb = s; stairs = hasTomb = true; }
                if (!hasTomb && Chance(0.5f) && GraveFlat(cx, cz, 6f)) { tomb = new Vector2(cx, cz); hasTomb = true; }
                Rect keepOut = hasTomb ? Rect.MinMaxRect(tomb.x - 6f, tomb.y - 7f, tomb.x + 6f, tomb.y + 7f) : default;
                if (hasTomb) Mausoleum(new Vector3(tomb.x, GraveyardGround(tomb.x, tomb.y), tomb.y), -p.face, stairs);
                Graves(p.x0, p.x1, p.z0, p.z1, y, keepOut, ambush);
                FencePlot(p.x0, p.x1, p.z0, p.z1, p.face, y);
            }
            var scare = ScareRoot("Scare: Graveyard", GraveUp(GraveAmbushAt.x, GraveAmbushAt.y)).gameObject
                .AddComponent<AmbushScare>();
            scare.radius = 10f;
            scare.dirtBurst = true;
            scare.points.AddRange(ambush);
            Lychgate(HoundPost.x, LychgateZ);
            RoyalMausoleum();
            // Between the plots and off the paths: dead trees, statues (a few of them watching),
            // candles and the odd bone pile, clear of the sinkhole and the royal mausoleum.
            for (int tries = 0, placed = 0; tries < 1500 && placed < 70; tries++)
            {
                float x = R(-144f, -56f), z = R(70f, 252f);
                Vector3 at = GraveUp(x, z);
                if (GraveRouteDistance(x, z) < 3f || InGravePlot(x, z, 2f) || NearSinkhole(at, 3f)
                    || NearRoyal(at, 6f) || !GraveFlat(x, z, 1.5f)) continue;
                float roll = R(0f, 1f);
                if (roll < 0.5f) Prop(VoxelProps.DeadTree(RI(0, 8)), at, R(0f, 360f), true, R(0.8f, 1.2f));
                else if (roll < 0.7f) Statue(at, R(0f, 360f), Chance(0.3f));
                else if (roll < 0.85f) CandleLight(at, -1, Chance(0.5f));
                else Prop(VoxelProps.BonePile(RI(0, 3)), at, R(0f, 360f), true);
                placed++;
            }
        }

        // ------------------------------------------------------------ the catacombs

        /// <summary>
        /// The catacombs: the sinkhole down from the graveyard into the west gallery, the north
        /// gallery past the pit to the undercroft, the drain gallery under the vaults to the
        /// cistern and the gallery on from it to the undercroft, the rooms off the west gallery,
        /// and the stair down from the great hall.
        /// </summary>
        static void BuildCatacombs()
        {
            Sinkhole();
            Vault(WestGalleryX, SinkZ1, WestGalleryX, CryptNorthZ, HallHalf);
            Vault(WestGalleryX, CryptNorthZ, UndercroftX0, CryptNorthZ, HallHalf);
            Vault(WestGalleryX, DrainZ, 0f, DrainZ, HallHalf);
            Vault(0f, DrainZ, 0f, UndercroftZ0, HallHalf);
            GalleryTorches(WestGalleryX, SinkZ1, WestGalleryX, CryptNorthZ);
            GalleryTorches(WestGalleryX, CryptNorthZ, UndercroftX0, CryptNorthZ);
            GalleryTorches(WestGalleryX, DrainZ, 0f, DrainZ);
            GalleryTorches(0f, DrainZ, 0f, UndercroftZ0);
            PitChamber();
            Cistern();
            Undercroft();
            CryptStairs(UndercroftStairX0, UndercroftStairX1, UndercroftStairZ, UndercroftStairZ + 3f, true);

            var kinds = new List<CryptRoom>
            {
                CryptRoom.Prison, CryptRoom.Torture, CryptRoom.Ossuary, CryptRoom.Chapel,
                CryptRoom.Niches, CryptRoom.Flooded, CryptRoom.CaveIn,
            };
            // Shuffled as the castle's buildings are. There are five doors for seven kinds, the
            // four on the west gallery's west side and the one on its east side, so two kinds are
            // left out of each build.
            for (int i = kinds.Count - 1; i > 0; i--)
            {
                int j = RI(0, i + 1);
                (kinds[i], kinds[j]) = (kinds[j], kinds[i]);
            }
            int n = 0;
            foreach (float z in WestRoomSlots)
                CryptRoomAt(kinds[n++], WestGalleryX, -1, z, R(9f, 12f));
            CryptRoomAt(kinds[n], WestGalleryX, 1, EastRoomSlot, R(9f, 11f));

            // The Seal of Bone's anchors stand on the crypt floor where its tethers end and its
            // stretches lie (the Sever in StageBuilder.BeyondAndCatacombs): by the pit on the west
            // gallery's side, among the kings' tombs in the undercroft, and in the cistern where the
            // drain gallery enters.
            boneAnchors = new[]
            {
                new Vector3(PitX - 9f, CryptY, CryptNorthZ), new Vector3(boneAnchors[1].x, CryptY, boneAnchors[1].z),
                new Vector3(2f - CisternR, CryptY, DrainZ),
            };
        }

        /// <summary>
        /// Torches down a gallery between its ribs, every ten units and on alternate walls, the
        /// west gallery's west wall kept clear at its doors.
        /// </summary>
        static void GalleryTorches(float x0, float z0, float x1, float z1)
        {
            bool alongZ = Mathf.Abs(z1 - z0) > Mathf.Abs(x1 - x0);
            float a0 = alongZ ? Mathf.Min(z0, z1) : Mathf.Min(x0, x1), a1 = alongZ ? Mathf.Max(z0, z1) : Mathf.Max(x0, x1);
            float c = alongZ ? x0 : z0, y = CryptY + 3.2f;
            int n = 0;
            for (float a = a0 + 11f; a < a1 - 4f; a += 10f, n++)
            {
                int side = n % 2 == 0 ? -1 : 1;
                if (alongZ)
                {
                    if (side < 0 && c == WestGalleryX && NearWestDoor(a)) continue;
                    Torch(new Vector3(c + side * (HallHalf - 0.25f), y, a), side < 0 ? -90f : 90f, 9f, 2f);
                }
                else Torch(new Vector3(a, y, c + side * (HallHalf - 0.25f)), side < 0 ? 0f : 180f, 9f, 2f);
            }
        }

        /// <summary>One band of a vault's stepped barrel: lo to hi across the run, y0 to y1, all along it.</summary>
        static void CarveVaultBand(float lo, float hi, float y0, float y1, Block b, ref VaultRun run)
        {
            if (run.alongZ) W.Box(run.c + lo, y0, run.a0, run.c + hi, y1, run.a1, b);
            else W.Box(run.a0, y0, run.c + lo, run.a1, y1, run.c + hi, b);
        }

        /// <summary>
        /// The catacombs' torches by the stretch of gallery each bone anchor keeps lit: the west
        /// gallery, the north gallery and the undercroft, and the drain and cistern galleries. The
        /// cellar tiers' own lights are left out.
        /// </summary>
        static List<Light>[] CryptStretchLights()
        {
            var lists = new[] { new List<Light>(), new List<Light>(), new List<Light>() };
            foreach (Light l in LightRoot.GetComponentsInChildren<Light>(true))
            {
                Vector3 p = l.transform.position;
                if (p.y > HallTop || p.y < CryptY - 1f || InDepths(p)) continue;
                if (p.x < WestGalleryX + HallHalf + 1f && p.z < CryptNorthZ - HallHalf) lists[0].Add(l);
                else if (p.z >= UndercroftZ0) lists[1].Add(l);
                else lists[2].Add(l);
            }
            return lists;
        }

        // ------------------------------------------------------------ the ranges

        /// <summary>
        /// The south wall: the land ends here, and the old road with it. It is the map's front
        /// edge, as the land's west and east ends are its sides, so nothing lies open between the
        /// land and the bounds the director keeps.
        /// </summary>
        const float SouthWallZ = -261;

        /// <summary>
        /// Metres from (x, z) out to the nearest edge of the map; 0 inside it.
        /// </summary>
        static float OutsideDistance(float x, float z)
        {
            float dx = Mathf.Max(Mathf.Max(MapRect.xMin - x, 0f), x - MapRect.xMax);
            float dz = Mathf.Max(Mathf.Max(MapRect.yMin - z, 0f), z - MapRect.yMax);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// The share of each kind of range terrain at (x, z), summing to 1: jagged ridges (x),
        /// rolling hills (y) and high moors (z) blended by broad noise all round, and the burning
        /// north (w) taking over past the castle's end of the map.
        /// </summary>
        static Vector4 ShareOf(float x, float z)
        {
            float north = Smooth(MapRect.yMax + 60f, MapRect.yMax + 360f, z);
            float a = Sq(TNoise(x * .0025f, z * .0025f, 221)), b = Sq(TNoise(x * .0025f + 3.7f, z * .0025f, 222)),
                  c = Sq(TNoise(x * .0025f, z * .0025f + 6.1f, 223));
            float sum = a + b + c, rest = 1f - north;
            if (sum <= 0f) return new Vector4(rest, 0f, 0f, north);
            return new Vector4(rest * a / sum, rest * b / sum, rest * c / sum, north);
        }
    }
}
