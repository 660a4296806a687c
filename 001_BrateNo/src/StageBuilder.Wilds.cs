using UnityEngine;

namespace BrateNo
{
    // Generates the whole chapter by stamping geometry into the voxel world.
    public static partial class StageBuilder
    {
        /// The bones, gibbets and lights round the Gaoler's stand.
        static void GaolersRoad()
        {
            var p = GaolerPost;
            Gibbet(p.x - 12f, p.z - 3f, 1f);
            Gibbet(p.x + 12f, p.z - 6f, -1f);
            Prop(VoxelProps.BonePile(0), p + new Vector3(CryptY, 0f, -11f), R(0f, 360), true);
            Skulls(p + new Vector3(IsleR + 1.5f, 0f, -2f), 6, IsleR);
            Skulls(p + new Vector3(-5f, 0f, 3f), 4, 2f);
            for (var i = 0; i < 4; i++)
                Skeleton(p + new Vector3(R(-9f, 9f), 0f, R(CryptY, 2f)));
            Brazier(p + new Vector3(9f, 0f, -9f), 13f);
            WardenLights(p);
            Sign(p + new Vector3(9.5f, 0f, 2f), R(LeapTipZ, 12f),
                "THE GAOLER\nKEEPS THE KEYS");
        }

        static void WardenLights(Vector3 post)
        {
            // Both warden braziers get intensity 3.4 after placement, overriding whatever Brazier
            // sets by default.
            Brazier(post + new Vector3(-5.5f, 0f, -5f), 17f).intensity = 3.4f;
            Brazier(post + new Vector3(TerraceRidge, 0f, -5f), 17f).intensity = 3.4f;
        }

        /// The bones and dead round the Hound's kennel.
        static void HoundsLair()
        {
            var p = HoundPost;
            Prop(VoxelProps.BonePile(1), p + new Vector3(CryptY, 0f, -8f), R(0f, 360f), true);
            Prop(VoxelProps.Stakes(0), p + new Vector3(8f, 0f, -9f), R(0f, 360f));
            Skulls(p + new Vector3(-9f, 0f, -6f), 7, IsleR);
            // Five corpses scatter over a box beside the kennel; the blood splat below is seeded
            // 361 so it comes out the same on every build.
            for (var i = 0; i < 5; i++) Corpse(p + new Vector3(R(CryptY, 10f), 0f, R(-11f, 3f)));
            W.Splat(p.x, p.z - 4f, 6f, 0f, Block.Blood, 0.35f, 361);
            Brazier(p + new Vector3(-9f, 0f, 3f), 13f);
            WardenLights(p);
            Sign(p + new Vector3(8.5f, 0f, 2f), R(LeapTipZ, 12f), "BEWARE\nTHE HOUND");
        }

        /// open sky: lots of moon, some rain, no bright ceiling
        static bool Outdoors(int zone)
        {
            // Zones listed here count as open-sky areas; any zone left out is treated as indoors.
            return zone == 0 || zone == 1 || zone == 2 || zone == 5 ||
                   zone is >= 7 and <= 13 || zone == Sump;
        }

        /// The wild acts' flat walkable ground.
        static void WildPads()
        {
            FlatPads.Add(P(AshwickAt.x, AshwickAt.y, 34f, 12f, 0f, AshwickShape));
            FlatPads.Add(P(PyresAt.x, PyresAt.y, 20f, 12f, 0f, PyresShape));
            FlatPads.Add(P(CompanyAt.x, CompanyAt.y, 14f, 10f, 0f, CompanyShape));
            FlatPads.Add(P(CompanyNorth.x, CompanyNorth.y, 7f, 8f, 0f, CompanyNorthShape));
            FlatPads.Add(P(CompanySouth.x, CompanySouth.y, 6f, 8f, 0f, CompanySouthShape));
        }

        static void WildRaisedPads()
        {
            RaisedPads.Add(P(MereAt.x, MereAt.y, 20f, 12f, -2f, MereShape));
            RaisedPads.Add(P(QuarryAt.x, QuarryAt.y, 10f, 14f, -5f, QuarryShape, true));
            RaisedPads.Add(P(CrownAt.x, CrownAt.y, 8f, 30f, 12f, CrownShape));
        }

        static void WildKeepOuts()
        {
            Keep(AshwickAt.x, AshwickAt.y, 38f, AshwickShape);
            Keep(PyresAt.x, PyresAt.y, 22f, PyresShape);
            Keep(MereAt.x, MereAt.y, 27f, MereShape);
            Keep(CrownAt.x, CrownAt.y, 12f, CrownShape);
            Keep(QuarryAt.x, QuarryAt.y, 18f, QuarryShape);
            Keep(CompanyAt.x, CompanyAt.y, 17f, CompanyShape);
            Keep(CompanyNorth.x, CompanyNorth.y, 9f, CompanyNorthShape);
            Keep(CompanySouth.x, CompanySouth.y, 8f, CompanySouthShape);
            // These two keep-outs are plain circles with no shape, unlike the act keep-outs above.
            Keep(150f, WallBase, 12f);
            Keep(-56f, -116f, 6f);
        }

        /// The wild acts' areas: each one's spawn, focus, palette and bounds.
        static void WildAreas(StageDirector.Zone[] areas)
        {
            // The Last Company reuses zone 0's fog colour, brightened by 10%, so zone 0 must
            // already be filled in before this runs.
            var vault = areas[0].palette;

            // Every wild act passes -1 as its second Area argument.
            areas[7] = Area("ASHWICK", -1,
                new Vector3(RoadX(AbyssFloor), 1.1f, AbyssFloor),
                new Vector3(AshwickAt.x, 0f, AshwickAt.y),
                new Palette
                {
                    fog = C(0.18f, 0.17f, 0.12f), fogDensity = 0.014f,
                    ambient = C(0.34f, 0.32f, 0.25f), moon = C(0.85f, 0.8f, 0.62f),
                    moonIntensity = 0.85f, rain = 0.8f, lightning = 0.9f,
                },
                Box(-42f, LeapTipZ, -194f, 44f, 30f, -106f));
            areas[8] = Area("THE PYRE FIELD", -1,
                new Vector3(PyresAt.x, 1.1f, PyresAt.y - 7f),
                new Vector3(PyresAt.x, 0f, PyresAt.y),
                new Palette
                {
                    fog = C(0.22f, 0.08f, 0.05f), fogDensity = 0.012f,
                    ambient = C(0.4f, 0.18f, 0.12f), moon = C(1f, 0.45f, 0.28f),
                    moonIntensity = 0.8f, rain = 0.4f, ash = 0.6f, lightning = 0.9f,
                },
                Box(40f, LeapTipZ, -122f, 104f, 30f, -70f));
            areas[9] = Area("THE BLACK MERE", -1,
                Up(new Vector3(-55f, 1.1f, -126f)),
                new Vector3(MereAt.x, 0f, MereAt.y),
                new Palette
                {
                    fog = C(0.1f, 0.17f, 0.15f), fogDensity = 0.02f,
                    ambient = C(0.22f, 0.33f, 0.31f), moon = C(0.5f, 0.85f, 0.75f),
                    moonIntensity = 0.8f, rain = 0.7f, lightning = 0.8f,
                },
                Box(WestGalleryX, LeapTipZ, -160f, -48f, 30f, -86f));
            areas[HangmansCrown] = Area("THE HANGMAN'S CROWN", -1,
                new Vector3(CrownAt.x, 13.1f, CrownAt.y + 4f),
                new Vector3(CrownAt.x, 12f, CrownAt.y),
                new Palette
                {
                    fog = C(0.15f, 0.16f, 0.25f), fogDensity = 0.008f,
                    ambient = C(0.3f, 0.32f, 0.46f), moon = C(0.7f, 0.76f, 1f),
                    moonIntensity = 1.1f, rain = 1f, lightning = 1.6f,
                },
                Box(90f, LeapTipZ, -222f, 154f, 50f, -154f));
            areas[PilgrimsLeap] = Area("THE PILGRIM'S LEAP", -1,
                new Vector3(150f, 1.1f, DemonGateX),
                new Vector3(150f, 0f, -30f),
                new Palette
                {
                    fog = C(0.13f, 0.15f, 0.24f), fogDensity = 0.009f,
                    ambient = C(0.3f, 0.33f, 0.47f), moon = C(0.65f, 0.72f, 1f),
                    moonIntensity = 1.05f, rain = 1f, lightning = 1.3f,
                },
                Box(GapZ1, -40f, -56f, DropZ0, 30f, 2f));
            areas[Quarry] = Area("THE QUARRY", -1,
                new Vector3(QuarryAt.x, -3.9f, QuarryAt.y),
                new Vector3(QuarryAt.x, 0f, QuarryAt.y),
                new Palette
                {
                    fog = C(0.17f, 0.15f, 0.14f), fogDensity = 0.013f,
                    ambient = C(0.33f, 0.3f, 0.3f), moon = C(0.75f, 0.72f, 0.8f),
                    moonIntensity = 0.9f, rain = 0.9f, lightning = 1f,
                },
                Box(-128f, -14f, -240f, -72f, 20f, -190f));
            areas[LastCompany] = Area("THE LAST COMPANY", -1,
                new Vector3(CompanyAt.x, 1.1f, CompanyAt.y - 8f),
                new Vector3(CompanyAt.x, 0f, CompanyAt.y),
                new Palette
                {
                    fog = vault.fog * 1.1f, fogDensity = 0.012f,
                    ambient = C(0.33f, 0.3f, 0.36f), moon = C(0.8f, 0.7f, 0.9f),
                    moonIntensity = 0.9f, rain = 1f, lightning = 1f,
                },
                Box(20f, LeapTipZ, -234f, 66f, 30f, -194f));

            // Subtitles are set after the areas are built, so each one must follow its Area call.
            areas[7].subtitle = "The plague took them. The fire took the rest.";
            areas[8].subtitle = "They burned her here. She did not stay burned.";
            areas[9].subtitle = "Something sings beneath the water.";
            areas[HangmansCrown].subtitle = "Every rope is taken.";
            areas[PilgrimsLeap].subtitle = "They said faith would carry them across.";
            areas[Quarry].subtitle = "They worked them until the pit was full.";
            areas[LastCompany].subtitle = "Paid in full. Every last one.";
        }

        /// <summary>
        /// The acts are built in story order; each builder places its own chests, scares and signs.
        /// </summary>
        static void BuildWilds()
        {
            BuildAshwick();
            BuildPyres();
            BuildMere();
            BuildCrown();
            BuildLeap();
            BuildQuarry();
            BuildCompany();
        }

        static Transform PropAt(PropModel m, Vector3 pos, float yaw,
            bool collider = false, float scale = 1f, Vector3 tilt = default)
            => VoxelProps.Place(PropRoot, m, pos, yaw, scale, collider, tilt);

        /// Registers a chest spot with the director.
        static void ChestAt(Vector3 p) => Director.chestSpots.Add(p);

        /// Yaw (degrees) facing `from` -> `to` on the ground plane.
        static float FaceYaw(Vector3 from, Vector3 to)
            => Mathf.Atan2(-(to.x - from.x), -(to.z - from.z)) * Mathf.Rad2Deg;

        /// Act 1: a plague village, its mass grave, and the ruined church.
        /// The cottages sit either side of the road.
        static void BuildAshwick()
        {
            var a = AshwickAt.y;

            // The village: cot on cot, the plague's own percussion.
            Cottage(RoadX(-168f) - 10f, -168f, -1, burnt: true);
            var lane = Cottage(RoadX(-151f) - 10f, -151f, -1);
            var servery = Cottage(RoadX(-163f) + 10f, -163f, 1);
            Cottage(RoadX(GraveX0) + 10f, GraveX0, 1, half: true);
            Cottage(RoadX(-133f) + 10f, -133f, 1, burnt: true);

            // A chest in two of the cottages.
            Chest(lane + new Vector3(-2.5f, 0f, 2.5f));
            Chest(servery + new Vector3(2.5f, 0f, -2.5f));

            AshwickChapel(RoadX(-130f) - 10f, -136f, WestGalleryX);

            // The well, and a gallows with its hanged man.
            const float wellZ = -155f;
            Prop(VoxelProps.Well(), new Vector3(RoadX(wellZ) + 7f, 0f, wellZ), R(0f, 360), true);
            {
                var wx = RoadX(-141f) - 6.5f;
                var wz = -141f;
                W.Box(wx - 1.5f, 0f, wz - 1.5f, wx + 1.5f, 0.5f, wz + 1.5f, Block.Flagstone);
                W.Box(wx - 1f, 0.5f, wz - 1f, wx + 1f, 1f, wz + 1f, Block.Flagstone);
                W.Box(wx - 0.25f, 1f, wz - 0.25f, wx + 0.25f, 5f, wz + 0.25f,
                    Block.MossStone);
                W.Box(wx - NearScale, 3.75f, wz - 0.25f, wx + NearScale, 4.25f, wz + 0.25f,
                    Block.MossStone);
                Hanged(new Vector3(wx + 1f, 4f, wz), 3f);
            }

            var cartAt = new Vector3(RoadX(-178f) + 2f, 0f, -178f);
            Prop(VoxelProps.Cart(), cartAt, R(-20f, 20f), true);
            for (var i = 0; i < 4; i++)
                Prop(VoxelProps.Corpse(RI(0, 8)), cartAt + new Vector3(R(-.5f, .5f), .9f, R(-1f, 1f)),
                    R(0f, 360));

            for (var i = 0; i < 10; i++)
            {
                // Bodies and skeletons scatter over 52 units of road centred on the village's z,
                // and up to 8 units either side of the road line.
                var z = R(a - 26f, a + 26f);
                Corpse(new Vector3(RoadX(z) + R(-8f, 8f), 0f, z));
            }

            for (var i = 0; i < 6; i++)
            {
                var z = R(a - 26f, a + 26f);
                Skeleton(new Vector3(RoadX(z) + R(-8f, 8f), 0f, z));
            }

            W.Splat(RoadX(-160f), -160f, 3f, 0f, Block.Blood, 0.5f, 701);

            // The mass grave: a shallow pit of bones and bodies, an ambush
            // when the player passes it.
            const float gx = -28f, gz = -154f;
            // The pit is carved half a unit deep over an 8 by 6 footprint; the recolour then turns
            // half the blocks of the layer beneath it to bone, leaving air untouched.
            W.Carve(gx - 4f, -0.5f, gz - 3f, gx + 4f, 0f, gz + 3f);
            W.Recolor(gx - 4f, -1f, gz - 3f, gx + 4f, -0.5f, gz + 3f,
                Block.BoneWhite, 0.5f, Block.Air, 0);
            for (var i = 0; i < 8; i++)
                Prop(VoxelProps.Skeleton(RI(0, 5)),
                    new Vector3(gx + R(-3.5f, 3.5f), -0.5f, gz + R(-2.5f, 2.5f)),
                    R(0f, 360));
            for (var i = 0; i < 4; i++)
                Prop(VoxelProps.Corpse(RI(0, 8)),
                    new Vector3(gx + R(-3f, 3f), -0.5f, gz + R(-2f, 2f)), R(0f, 360));
            Chest(new Vector3(gx + 5f, 0f, gz - 3.5f));
            // The scare component goes onto the GameObject of the root ScareRoot returns, so it is
            // positioned at the pit's centre.
            var scare = ScareRoot("Scare: Plague Pit", new Vector3(gx, 0f, gz)).gameObject
                .AddComponent<AmbushScare>();
            scare.radius = 7f;
            scare.dirtBurst = true;
            for (var i = 0; i < 6; i++)
                scare.points.Add(Up(new Vector3(gx + R(-3.5f, 3.5f), 0f, gz + R(-2.5f, 2.5f))));

            // Gibbets at either end of the village.
            Gibbet(RoadX(SinkX1) + 6f, SinkX1, -1f);
            Gibbet(RoadX(-184f) - 6f, -184f, 1f);

            Sign(new Vector3(RoadX(-186f) + 5f, 0f, -186f), R(CryptY, 10f),
                "PLAGUE\nKEEP OUT");
            // one sign faces toward the Cut from district one
            Sign(new Vector3(RoadX(-114f) - 5f, 0f, -114f), HoleZ1 + R(CryptY, 10f),
                "PLAGUE\nKEEP OUT");
        }

        /// Ashwick's church: a mossy stone hall with a broken roof, stained
        /// glass along both long walls, pews with a few dead in them, an
        /// altar end, and a bell tower beside it.
        static void AshwickChapel(float xDoor, float z0, float z1)
        {
            float xW = xDoor, xE = xDoor - 16f;
            var zMid = (z0 + z1) * 0.5f;

            W.Box(xE, -0.5f, z0, xW, 0f, z1, Block.Flagstone);
            W.Walls(xE, z0, xW, z1, 0f, 6.5f, 1f, Block.CastleStone);
            W.Recolor(xE, 0f, z0, xW, 6.5f, z1, Block.MossStone, 0.35f, Block.CastleStone, 711);
            W.GableX(xE - 0.5f, z0 - 0.5f, xW + 0.5f, z1 + 0.5f, 6.5f, Block.Slate);

            // The caved-in roof: a slice taken out of it, its edges worn away.
            const float brC = 6f, brW = 5f;
            // The slice is carved one unit past both end walls in z so the break runs clean
            // through the whole roof width.
            W.Carve(xE + 5f, brC, z0 - 1f, xE + 5f + brW, 14f, z1 + 1f);
            // Erosion runs over a box one unit wider than the hall on every side and from just
            // below the roof slice up, so it frays the broken roof edge and the top of the walls
            // together.
            W.Erode(xE - 1f, brC - 1f, z0 - 1f, xW + 1f, 14f, z1 + 1f, 0.15f, 712);

            // The door arch, and windows along both long walls: stained
            // glass, some panes gone.
            W.ArchX(zMid, 3f, 0f, GaolCellLen, xW - 1.5f, xW + 0.5f);
            const float lt = IsleR;
            // Windows stop three units short of each end wall so the corners stay solid; each pane
            // has a 60% chance of glass, otherwise the opening is left as air.
            for (var wx = xE + 3f; wx < xW - 3f; wx += GaolCellLen)
            {
                W.Box(wx, lt, z0, wx + 1.5f, 5f, z0 + 1f,
                    Chance(0.6f) ? Block.StainedGlass : Block.Air);
                W.Box(wx, lt, z1 - 1f, wx + 1.5f, 5f, z1, Chance(0.6f) ? Block.StainedGlass : Block.Air);
            }

            // The nave: pew pairs, a seated corpse in a few.
            for (var px = xE + 5f; px < xW - 3f; px += IsleR)
            {
                Prop(VoxelProps.Bench(), new Vector3(px, 0f, zMid - IsleR), 0f, true);
                Prop(VoxelProps.Bench(), new Vector3(px, 0f, zMid + IsleR), 0f, true);
                if (Chance(0.35f))
                    Prop(VoxelProps.SeatedCorpse(RI(0, 4)),
                        new Vector3(px, 0f, zMid + (Chance(0.5f) ? IsleR : -2.5f)), 90f);
            }

            // The altar end: altar on the axis, two candles flanking.
            Prop(VoxelProps.Altar(), new Vector3(xE + IsleR, 0f, zMid), -90f, true);
            CandleLight(new Vector3(xE + 3.5f, 0f, zMid - 2f), -1, lit: true);
            CandleLight(new Vector3(xE + 3.5f, 0f, zMid + 2f), -1, lit: true);
            Message(new Vector3(xE + 1.05f, 3.8f, zMid), -90f, "LORD HAVE\nMERCY ON US", 2.2f);
            Chest(new Vector3(xE + 4f, 0f, zMid + IsleR + 1f));

            var song = ScareRoot("Choir", new Vector3(xE + 3f, 1.5f, zMid)).gameObject
                .AddComponent<WhisperZone>();
            song.sound = StingerId.Choir;
            song.maxDistance = 14f;
            song.volume = 0.4f;

            // The bell tower: a small stone tower by the altar end, open at
            // the top, under a slate spire.
            const float ws = 2f; // half-width
            var vx = xE + ws;
            var vz = z1 + IsleR;
            W.Box(vx - ws, 0f, vz - ws, vx + ws, RecessHalf, vz + ws, Block.CastleStone);
            // The two crossing carves open the tower through all four faces from TowerR up to
            // 10.5, leaving only the corners as pillars under the spire.
            W.Carve(vx - 1.5f, TowerR, vz - ws, vx + 1.5f, 10.5f, vz + ws);
            W.Carve(vx - ws, TowerR, vz - 1.5f, vx + ws, 10.5f, vz + 1.5f);
            W.Pyramid(vx - IsleR, vz - IsleR, vx + IsleR, vz + IsleR, RecessHalf, Block.Slate);
            W.Recolor(vx - ws, 0f, vz - ws, vx + ws, RecessHalf, vz + ws,
                Block.MossStone, 0.3f, Block.CastleStone, 713);

            // The tower bell, tolling now and then when the player is near.
            var bell = new GameObject("Ashwick Bell").transform;
            bell.SetParent(PropRoot, false);
            // The bell root hangs 1.6 below 12, and the bell model sits a further 2.1 below that,
            // inside the open belfry.
            bell.position = new Vector3(vx, 12f - 1.6f, vz);
            VoxelProps.Place(bell, VoxelProps.Bell(),
                bell.position + Vector3.down * 2.1f, 0f);
            var toll = bell.gameObject.AddComponent<BellToll>();
            toll.radius = 45f;
            toll.interval = new Vector2(25f, 50f);
            toll.tollOnArrival = TownR;
        }

        /// Act 2: the Pyre Field. Scorched ground with a great burning pyre
        /// at the centre and a ring of smaller ones, some still burning, an
        /// altar platform beyond them, and a ring of stakes round the field.
        static void BuildPyres()
        {
            float x0 = PyresAt.x, z0 = PyresAt.y;

            // The scorched earth, blotched with charred patches.
            W.Splat(x0, z0, 18f, 0f, Block.Ash, 0.35f, 721);
            for (var i = 0; i < 10; i++)
                W.Splat(x0 + R(-15f, 15f), z0 + R(-15f, 15f), R(1.5f, 3.5f), 0f, Block.Charred, 0.5f,
                    722 + i);

            Pyre(new Vector3(x0, 0f, z0), true, true);
            for (var i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI * 0.25f;
                // Skipping i == 2 leaves the slot at a = PI/2, straight along +z from the centre,
                // empty; the other seven pyres sit 12 units out at 45 degree steps, e.g. i = 1
                // lands at (x0 + 8.49, z0 + 8.49).
                if (i == 2) continue; // a gap in the ring for the approach
                Pyre(new Vector3(x0 + Mathf.Cos(a) * 12f, 0f, z0 + Mathf.Sin(a) * 12f),
                    false, i % 3 == 0);
            }

            // The altar platform: a plank stage with steps up to it.
            var bz = z0 + 14f;
            W.Box(x0 - 6f, 0f, bz, x0 + 6f, 1.5f, bz + 5f, Block.Planks);
            W.Recolor(x0 - 6f, 0f, bz, x0 + 6f, 1f, bz + 5f, Block.Beam, 0.4f, Block.Air, 0);
            W.StairsZ(x0 - 1.5f, x0 + 1.5f, bz - 3f, 0f, 1.5f, 1f, Block.Planks, 0);
            Prop(VoxelProps.Altar(), new Vector3(x0, 1.5f, bz + 3f), 0f, true);

            // A beam frame behind the altar, hung with banners.
            W.Box(x0 - 4.5f, 1.5f, bz + 4.25f, x0 - 4f, 6.5f, bz + 4.75f, Block.Beam);
            W.Box(x0 + 4f, 1.5f, bz + 4.25f, x0 + 4.5f, 6.5f, bz + 4.75f, Block.Beam);
            W.Box(x0 - 4.5f, 6f, bz + 4.25f, x0 + 4.5f, 6.5f, bz + 4.75f, Block.Beam);
            Prop(VoxelProps.Banner(0), new Vector3(x0 - 2f, 3.1f, bz + 4.2f), 0f);
            Prop(VoxelProps.Banner(1), new Vector3(x0 + 2f, 3.1f, bz + 4.2f), 0f);
            Brazier(new Vector3(x0 - 5f, 1.5f, bz + 0.8f), 14f);
            Brazier(new Vector3(x0 + 5f, 1.5f, bz + 0.8f), 14f);
            Chest(new Vector3(x0 + 3f, 1.5f, bz + 2f));

            // A chest by the centre pyre.
            Chest(new Vector3(x0 + 3f, 0f, z0 - 3.5f));

            // A ring of stakes round the field, with gaps left for the ways in.
            for (var i = 0; i < Vaults; i++)
            {
                var a = i * Mathf.PI * 2f / Vaults;
                var deg = a * Mathf.Rad2Deg;
                // These four angle windows drop stakes to open the ways into the field; the ring
                // is Vaults evenly spaced slots, so a window only opens a gap if a slot's angle
                // falls strictly inside it.
                if (deg is > 150f and < 200f) continue;
                if (deg is > 20f and < 50f) continue;
                if (deg is > 60f and < 120f) continue;
                if (deg is > 290f and < 320f) continue;
                var stop = new Vector3(x0 + Mathf.Cos(a) * KitchenStairX0, 0f,
                    z0 + Mathf.Sin(a) * KitchenStairX0);
                // Yaw -deg + 90 turns each stake set tangent to the ring rather than facing the
                // centre.
                Prop(VoxelProps.Stakes(RI(0, 3)), stop, -deg + 90f, true);
            }

            for (var i = 0; i < 6; i++)
                Corpse(new Vector3(x0 + R(-16f, 16f), 0f, z0 + R(-16f, 16f)));
            for (var i = 0; i < 4; i++)
                Prop(VoxelProps.Crow(), new Vector3(x0 + R(-14f, 14f), 0f, z0 + R(-14f, 14f)),
                    R(0f, 360));

            // The field's warning sign.
            Sign(new Vector3(x0 - 21f, 0f, z0 - 4f), 90f + R(CryptY, 10f),
                "BURN\nTHE WITCH");

            var scare = ScareRoot("Scare: The Witch", new Vector3(x0, 2f, z0)).gameObject
                .AddComponent<StingerScare>();
            scare.radius = 8f;
            scare.positional = true;
        }

        /// A stepped pyre of charred stone with a stake and a chained body;
        /// a burning one carries a fire, a dead one a few skulls.
        static void Pyre(Vector3 c, bool big, bool burning)
        {
            var half = big ? IsleR : 1.5f;
            var top = big ? 1.5f : 1f;

            var y = 0f;
            var halfNow = half;
            // Each 0.5-high layer shrinks by 0.5 on every side, so the pile steps inward; the big
            // pyre runs three layers to top 1.5, the small one two layers to top 1.
            while (y < top)
            {
                W.Box(c.x - halfNow, y, c.z - halfNow, c.x + halfNow, y + 0.5f,
                    c.z + halfNow, Block.Charred);
                y += 0.5f;
                halfNow -= 0.5f;
            }

            // Some of the pile glows as embers, more so on a burning pyre.
            W.Recolor(c.x - half, 0f, c.z - half, c.x + half, top, c.z + half,
                Block.Embers, burning ? 0.3f : 0.12f, Block.Charred, RI(0, 9999));

            // The stake, and the body chained to it.
            W.Box(c.x - 0.25f, top, c.z + 0.3f, c.x + 0.25f, top + (big ? 5.5f : 4f), c.z + 0.8f,
                Block.Beam);
            // The chained variant index carries the burn state in its parity: a burning pyre
            // always gets 1 or 3, a dead one 0 or 2, so each state keeps its own pair of models.
            Prop(VoxelProps.Chained(burning ? RI(0, 2) * 2 + 1 : RI(0, 2) * 2),
                new Vector3(c.x, top, c.z), 0f);

            if (burning)
            {
                Bonfire(new Vector3(c.x, top, c.z - 0.9f), big ? 1.5f : 0.8f);
            }
            else
            {
                // A dead pyre: a few skulls at its foot.
                Skulls(c + new Vector3(0f, 0f, -half - 0.5f), 2, 0.8f);
            }
        }

        /// Act 3: the Black Mere. A ruined chapel on the shore with its
        /// drowned choir, a plank gallery out over the water to the lair,
        /// and wisps drifting over the mere.
        static void BuildMere()
        {
            float x0 = MereAt.x, z0 = MereAt.y;

            // The chapel: one mossy hall, arched open at its east end, its
            // walls crumbling.
            float wx = x0 - 12f, ex = x0, zN = z0 - 14f, zS = z0 + 2f, floorY = -2f;
            W.Walls(wx, zN, ex, zS, floorY, floorY + 7f, 1f, Block.MossStone);
            W.Recolor(wx, floorY, zN, ex, floorY + 2.5f, zS, Block.Moss, 0.5f,
                Block.MossStone, 731);
            W.ArchX((zN + zS) * 0.5f, 3f, floorY, GaolCellLen, ex - 1.5f, ex + 0.5f);
            // gaps knocked through the west wall
            for (var zb = zN + 3f; zb < zS - 3f; zb += 4f)
                W.Box(wx, floorY + 3f, zb, wx + 1f, floorY + TerraceRidge, zb + 1.5f, Block.Air);
            // Two erosion passes overlap from floorY + 4 up, so the upper walls crumble more than
            // the lower band, which only the first pass touches.
            W.Erode(wx - 1f, floorY + 2f, zN - 1f, ex + 1f, floorY + 8f, zS + 1f, 0.42f, 732);
            W.Erode(wx - 1f, floorY + 4f, zN - 1f, ex + 1f, floorY + 8f, zS + 1f, 0.45f, 733);
            // the altar end, with the dead choir that sings under the water
            var zC = (zN + zS) * 0.5f;
            // The altar and the drowned choir stand at the west end, opposite the arch cut in the
            // east wall.
            Prop(VoxelProps.Altar(), new Vector3(wx + 2.5f, 0f, zC), -90f, true);
            CandleLight(new Vector3(wx + 3.5f, 1.1f, zC + 1.5f), 4, lit: true);
            Chest(new Vector3(wx + 4f, 0f, zC - 2.5f));
            var song = ScareRoot("Drowned Choir", new Vector3(wx + 4f, 1.5f, zC)).gameObject
                .AddComponent<WhisperZone>();
            song.sound = StingerId.Choir;
            song.maxDistance = 16f;
            song.volume = 0.5f;

            // The gallery out over the water: a plank walk on posts.
            float zW = z0 + 6f, xG0 = x0 + 12f, xG1 = x0 + 34f;
            // The deck height follows the ground at the gallery's far end but never drops below 0,
            // then sits half a unit above it, so the walk clears the water surface.
            float deckY = Mathf.Max(0f, Ground(xG1, zW)) + 0.5f;
            W.Box(xG0, deckY - 0.5f, zW - 1.25f, xG1, deckY, zW + 1.25f, Block.Planks);
            for (var bx = xG0; bx < xG1 - 1f; bx += 3f)
            {
                // Posts run from below the chapel floor up to the deck so they reach down into the
                // mere; the loop stops a unit short of xG1 so no post sticks out past the deck's
                // end.
                W.Box(bx, floorY - 0.5f, zW - 1.5f, bx + 0.5f, deckY, zW - 1f, Block.Beam);
                W.Box(bx, floorY - 0.5f, zW + 1f, bx + 0.5f, deckY, zW + 1.5f, Block.Beam);
            }

            // A lantern and a chest where the gallery starts, a body at its end.
            VoxelProps.AddLight(
                PropAt(VoxelProps.LanternPost(), new Vector3(xG0 + 1f, deckY, zW + 0.8f), 0f, true),
                VoxelProps.LanternFlame, new Color(0.6f, 1f, 0.8f), 10f, 1.8f, 0.2f);
            ChestAt(new Vector3(xG0 + 1.5f, deckY, zW - 0.5f));
            Corpse(new Vector3(xG1 + 2f, 0f, zW + 1.5f));

            // A cart sinking at the shore.
            Prop(VoxelProps.Cart(), new Vector3(x0 + 6f, -0.6f, z0 + 12f), R(0f, 360), true,
                1f, new Vector3(24f, 0f, 10f));
            // Dead trees round the mere.
            for (var i = 0; i < 3; i++)
            {
                var a = R(0f, Mathf.PI * 2f);
                var d = R(8f, 17f);
                Prop(VoxelProps.DeadTree(RI(0, 8)),
                    new Vector3(x0 + Mathf.Cos(a) * d, 0f, z0 + Mathf.Sin(a) * d),
                    R(0f, 360), true, R(0.9f, 1.2f));
            }

            // The dead along the shore, and wisps drifting over the water.
            for (var i = 0; i < 8; i++)
                Corpse(new Vector3(x0 + R(-16f, 16f), 0f, z0 + R(-16f, 16f)));
            for (var i = 0; i < 5; i++)
                Skeleton(new Vector3(x0 + R(-22f, 22f), 0f, z0 + R(-22f, 22f)));
            for (var i = 0; i < 7; i++)
            {
                var a = R(0f, Mathf.PI * 2f);
                var d = R(4f, 17f);
                var wisp = new GameObject("Wisp").transform;
                // Wisps are parented under the light root, not the prop root, since each carries
                // its own point light.
                wisp.SetParent(LightRoot, false);
                wisp.position = new Vector3(x0 + Mathf.Cos(a) * d, floorY + R(1.2f, 2.4f),
                    z0 + Mathf.Sin(a) * d);
                Prims.Make(PrimitiveType.Sphere, new Color(0.55f, 1f, 0.8f),
                    wisp, "Wisp Glow").transform.localScale = Vector3.one * 0.28f;
                VoxelProps.AddLight(wisp, Vector3.zero, new Color(0.45f, 1f, 0.75f),
                    6f, 1.3f, 0.2f);
                wisp.gameObject.AddComponent<Wisp>().wander = 6f;
            }

            Sign(new Vector3(x0 + 32f, 0f, z0 - 10f), -90f + R(CryptY, 10f),
                "THE MERE\nTAKES");

            // The lair is built last and handed the gallery's start and deck height so it lines up
            // with the plank walk.
            MotherLair(xG0, zW, deckY);
        }
    }
}
