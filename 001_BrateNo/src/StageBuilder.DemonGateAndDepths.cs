/*
 * Builds the demon gate and the levels below it: the rats' brood heart, the King's Stair up to the
 * undercroft, the sealed passage, the stair down, and the cavern with its ritual circle, portal
 * arch and colossus. It also builds the cellar tiers and their named areas. Each builder takes
 * world coordinates from shared constants such as DeepY, CryptY and DemonY. Several builders store
 * results in shared state that other code reads: the boss point, the portal, the final gate, the
 * seal lamps and the depth districts. BuildDemonGate lays its obsidian shell before calling its
 * six helpers in a fixed order.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class StageBuilder
    {
        // ==================================================================
        // THE BROOD HEART
        // ==================================================================

        /// <summary>
        /// The heart of the rats' nest: a toxic pool in a mud ring, boulders, bones and bodies
        /// around it, lit green from the pool and by torches on the wall.
        /// </summary>
        static void BuildBroodChamber()
        {
            float y = DeepY;
            // BroodAt is a Vector2 whose y holds the world z of the chamber's centre.
            float x = BroodAt.x, z = BroodAt.y;

            // Pool layers in order: air is cleared to radius 6 from y-1 to y, toxic water fills
            // the lower half, dark stone goes under a slightly wider radius 6.5, and a mud isle of
            // radius IsleR goes back in the middle.
            W.Cylinder(x, z, 6f, y - 1f, y, Block.Air);
            W.Cylinder(x, z, 6f, y - 1f, y - 0.5f, Block.ToxicWater);
            W.Cylinder(x, z, 6.5f, y - 1.5f, y - 1f, Block.DarkStone);
            W.Cylinder(x, z, IsleR, y - 1f, y, Block.Mud);

            // A ring of mud boulders, kept off the ways in
            for (int i = 0; i < HangmansCrown; i++)
            {
                // Angles are spaced 36 degrees apart (2π/10) with up to ±0.15 rad of jitter from
                // R, on a circle of radius 10.5 around the centre; boulder 3, for example, sits
                // near 108 degrees.
                float ang = i * Mathf.PI * 2f / 10f + R(-0.15f, 0.15f);
                var p = new Vector3(x + Mathf.Cos(ang) * 10.5f, y - 0.4f, z + Mathf.Sin(ang) * 10.5f);
                // Skips boulders that fall within 4 of x = -27.5, the King's Stair column set in
                // BuildKingsStair, on the +z side of the centre.
                if (Mathf.Abs(p.x - -27.5f) < 4f && p.z > z) continue;
                // Skips boulders east of the pool whose z is within 5 of UndercroftStairZ.
                if (p.x > x + 8f && Mathf.Abs(p.z - UndercroftStairZ) < 5f) continue;
                // Skips boulders in the quadrant more than 5 east and 6 north of the centre.
                if (p.x > x + 5f && p.z > z + 6f) continue;
                Boulder(p, new Vector3(R(1.5f, 2.2f), R(0.6f, 1f), R(1.5f, 2.2f)), Block.Mud);
                Skulls(p, 2, 1f);
            }
            // The floor under it, and the dead around it
            W.Rubble(x - 12f, z - 12f, x + 12f, z + 12f, y, 0.06f, Block.Bones, 941);
            // The six bodies lie between 7 and 9.5 from the centre, outside the 6.5 rim of the
            // pool.
            for (int i = 0; i < 6; i++)
            {
                float ang = R(0f, Mathf.PI * 2f);
                float rr = R(7f, 9.5f);
                Corpse(new Vector3(x + Mathf.Cos(ang) * rr, y, z + Mathf.Sin(ang) * rr));
            }

            // Green light 1.2 above the pool centre, matching the toxic water.
            VoxelProps.AddLight(LightRoot, new Vector3(x, y + 1.2f, z),
                new Color(0.45f, 0.85f, 0.25f), 16f, 2f, 0.12f);

            // Four torches on a circle of radius 11.7. At 150 degrees the torch is at cos ≈ -0.87,
            // sin = 0.5 from the centre, and its yaw is Atan2(cos, sin) in degrees.
            foreach (float deg in new[] { 150f, 210f, 265f, 320f })
            {
                float ang = deg * Mathf.Deg2Rad;
                var from = Mathf.Cos(ang); var toward = Mathf.Sin(ang);
                Torch(new Vector3(x + from * 11.7f, y + 3.2f, z + toward * 11.7f),
                    Mathf.Atan2(from, toward) * Mathf.Rad2Deg, 10f, 2.2f);
            }

            // Set 0.1 in from x-12, on the west side of the chamber, facing -90 degrees.
            Message(new Vector3(x - 12f + 0.1f, y + 3.6f, z), -90f, "LONG LIVE\nTHE KING", FarScale);

            // Registers the chamber as the heart nest. Rats come from the nest in batches of 3
            // every 2, up to 20, with 2500 health and the prize beside the pool.
            Room(new BroodNest
            {
                name = "THE BROOD HEART", point = new Vector3(x, y, z), isHeart = true,
                prizePoint = new Vector3(x - 5f, y, z - 7f), // beside the pool
                health = 2500f, broodEvery = 2f, ratsPer = 3, maxRats = 20,
                wakeRange = DropX0, sleepRange = 50f
            });
        }

        // ==================================================================
        // THE KING'S STAIR
        // ==================================================================

        /// <summary>
        /// A flight of flagstone steps rising from the deep level to the undercroft, with a
        /// landing at its top and a barred gate that opens the way.
        /// </summary>
        static void BuildKingsStair()
        {
            // The stair starts on the deep level and climbs along +z at x from -30 to -25, centred
            // on -27.5.
            float y = DeepY;
            float x = -27.5f;

            // 24 steps, each half a block higher; from KingStairOpenZ on, open up to the undercroft
            float roof = CryptY;
            // Each step k sits one block further along z and half a block higher: k = 0 tops out
            // at DeepY + 0.5 and k = 23 at DeepY + 12.
            for (int k = 0; k < 24; k++)
            {
                float z = KingStairZ0 + k;
                float top = y + 0.5f * (k + 1);
                // Steps at or past KingStairOpenZ are carved up to the crypt level, so the top of
                // the flight opens into the undercroft. Lower steps get headroom of GaolCellLen
                // above the tread, capped at DemonRoof.
                float ceiling = z >= KingStairOpenZ ? roof : Mathf.Min(top + GaolCellLen, DemonRoof);
                W.Carve(-30, top, z, -25, ceiling, z + 1);
                // Each step is filled solid from y - 1 up to its tread, so no gap is left under
                // the flight.
                W.Box(-30, y - 1, z, -25, top, z + 1, Block.Flagstone);
                if (k == 3) Torch(new Vector3(-29.75f, top + 2.8f, z + 0.5f), -90, 8f, 2f);
                if (k == Deep) Torch(new Vector3(-29.75f, top + 2.8f, z + 0.5f), -90, 8f, 2f);
            }
            // Applied after all 24 steps, so it covers the whole flight from KingStairZ0 to z 236.
            W.Recolor(-31, y, KingStairZ0, -24, roof, 236, Block.DarkStone, 1f, Block.Rock, 0);
            // A short landing at the top
            W.Box(-30, roof, 222.5f, -24.5f, -9f, KingStairOpenZ, Block.CastleStone);
            W.Box(-25, roof, 222.5f, -24.5f, -9f, 235, Block.CastleStone);
            Prop(VoxelProps.Sarcophagus(RI(0, 3)), new Vector3(-29f, roof, 221f), 0f, true, 1f, new Vector3(9, 0, -6));
            // Rubble beside the landing
            W.Rubble(-30, 219f, UndercroftStairX0, 222.5f, roof, 0.2f, Block.Rock, 951);
            Message(new Vector3(-29.95f, -6.6f, 232f), -90, "THEY CAME\nFROM BELOW", 1.6f);

            // The barred gate that opens the way between the undercroft and the deep level
            float landingY = y + 0.5f * (Mathf.Floor(TowerR) + 1f);
            // The gate is stored in KingsStairGate; its message is the text given for when the way
            // opens.
            KingsStairGate = BarredGate(new Vector3(x, landingY, KingGateZ), 0f, 5f, 4f, Vector3.back,
                "The King's Stair is open: a way down from the undercroft");
        }

        // ==================================================================
        // THE COLOSSUS
        // ==================================================================

        static Bounds[] DemonGateVolumes()
        {
            // Four bounds for the demon gate region. The first two match the x and y spans of the
            // two obsidian shell boxes. The third and fourth cover the start of the sealed passage
            // and the stair head, z 91.5 to 126.5 and 91.5 to 98.5, each with a half-block margin.
            return new[]
            {
                Box(-40f, -30f, DemonShellZ0, DemonShellX, LeapTipZ, 160.5f),
                Box(DemonRoof, -30f, DemonShellZ1, 12.5f, LeapTipZ, 172f),
                Box(-45.5f, -13f, 91.5f, -38.5f, -4f, 126.5f),
                Box(StairX0, -13f, 91.5f, -28f, -4f, 98.5f)
            };
        }

        /// <summary>
        /// Everything on the far side of the sealed gate: the volcanic shell, the passage and the
        /// stair down, the cavern, the ritual circle, the portal arch and the demon itself.
        /// </summary>
        static void BuildDemonGate()
        {
            // DemonY is the cavern floor used by the body-scatter loops below.
            float y = DemonY;

            // Volcanic shell over the cavern and the portal chamber
            W.Box(-40f, DemonShellY, DemonShellZ0, DemonShellX, LeapTipZ, DemonShellZ1, Block.Obsidian);
            W.Box(DemonRoof, DemonShellY, DemonShellZ1, 12.5f, LeapTipZ, 172f, Block.Obsidian);
            W.Recolor(-40f, DemonShellY, DemonShellZ0, DemonShellX, LeapTipZ, 172f,
                Block.Hellrock, 0.12f, Block.Obsidian, 360);

            // Order: passage, stair, cavern, circle, arch, colossus. RitualCircle sets the boss
            // point, and PortalArch builds the portal and leaves it inactive.
            DemonPassage();
            DemonStair();
            Cavern();
            RitualCircle();
            PortalArch();
            Colossus();

            // The dead on the cavern floor
            for (int i = 0; i < Quarry; i++)
                Corpse(new Vector3(R(-32f, 32f), y, R(106f, 148f)));
            // Corpses, skeletons and impaled bodies fall in x from -32 to 32 and z from 106 to
            // 148; the impaled ones keep to a band at z 110 to 112 near the way in.
            for (int i = 0; i < 8; i++)
                Skeleton(new Vector3(R(-32f, 32f), y, R(106f, 148f)));
            for (int i = 0; i < 6; i++)
            {
                Prop(VoxelProps.Impaled(RI(0, 4)),
                    new Vector3(Pick(-1f, 1f) * R(7f, 30f), y, R(110f, 112f)),
                    R(0f, 360f), true);
            }
            // The sign's second argument is drawn by R between CryptY and 10.
            Sign(new Vector3(5f, y, 106f), R(CryptY, 10f), "IT WAKES");
        }

        static void DemonPassage()
        {
            // The passage runs at crypt level along z from 92 to 126, from x -45 to StairX0, where
            // DemonStair begins.
            float y = CryptY;
            float x = -45f, x1 = StairX0;

            // The passage towards the stair
            W.Carve(x, y, 92f, x1, y + 5, 126f);
            W.ArchZ(DemonGateX, 6f, y, 6f, 125.5f, 129.5f);
            // Three passes over nested spans: dark stone over all of z 91 to 129.5, then obsidian
            // at 0.5 up to z 115, then obsidian at 1 up to z 105. This gives the darkening toward
            // the stair.
            W.Recolor(x - 1f, y - 0.5f, 91f, x1 + 1, y + 7f, 129.5f, Block.DarkStone, 1f, Block.Rock);
            // Darker towards the stair
            W.Recolor(x - 1, y - 0.5f, 91f, x1 + 1, y + 7, 115f, Block.Obsidian, 0.5f, Block.DarkStone, 361);
            W.Recolor(x - 1, y - 0.5f, 91f, x1 + 1, y + 7, 105f, Block.Obsidian, 1f, Block.DarkStone);
            // Hellrock ribs across the ceiling
            for (float z = 121f; z > 100f; z -= 8f)
                W.Box(x, y + GaolCellLen, z, x1, y + 5, z + 1, Block.Hellrock);
            W.Erode(x - 0.5f, y + 0.5f, StairZ1, x1 + 0.5f, y + 5, 125f, 0.06f, 362);
            // Three bodies between x + 1 and x1 - 1, z from CavernZ0 to 121.
            for (int i = 0; i < 3; i++)
                Corpse(new Vector3(R(x + 1, x1 - 1), y, R(CavernZ0, 121f)));
            Skulls(new Vector3(-43f, y, 94f), 5, 1.5f);

            Message(new Vector3(x + 0.05f, y + 2.8f, 104f), -90,
                "IT IS\nBELOW", 1.6f);
            VoxelProps.AddLight(LightRoot, new Vector3(DemonGateX, y + 2f, 95f),
                new Color(1f, 0.25f, 0.08f), 12f, FarScale, 0.2f);

            // The way back is shut: a portcullis and a blood seal
            var gate = new GameObject("Sealed Gate").transform;
            gate.SetParent(Level, false);
            gate.position = new Vector3(DemonGateX, y, DemonGateZ);
            var zg = gate.gameObject.AddComponent<ZoneGate>();
            var port = VoxelProps.Place(gate, VoxelProps.Portcullis(6f, 6f), gate.position, HoleZ1, 1f, true,
                default(Vector3), "Portcullis");
            // The seal is placed as a child of the portcullis rather than of the gate root, so it
            // moves with the portcullis.
            var seal = VoxelProps.Place(port, VoxelProps.BloodSeal(),
                new Vector3(DemonGateX, y + 2.7f - 1.6f, 127.35f), HoleZ1, 1f, false, default(Vector3), "Blood Seal");
            VoxelProps.AddLight(seal, new Vector3(0, 1.6f, -2), new Color(1f, 0.1f, 0.05f), 14f, 3f, 0.35f).name = "Seal Light";
            // The ZoneGate gets the portcullis, the seal object, a sink depth of 7 and a footprint
            // over x to x1, z 124.5 to 129.5.
            zg.portcullis = port; zg.seal = seal.gameObject; zg.sinkDepth = 7f;
            zg.footprint = Box(x, y - 1, 124.5f, x1, y + 2, 129.5f);
            // Open.finalGate is given this gate so other code can reach it.
            Open.finalGate = zg;
            // Three lamps above the seal
            demonLamps = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                Transform lamp = VoxelProps.Place(Level, VoxelProps.BloodSeal(),
                    new Vector3(DemonGateX + (i - 1) * 1.7f, y + 6.1f, 129.3f), HoleZ1, 0.4f, false,
                    default(Vector3), "Seal Lamp");
                VoxelProps.AddLight(lamp, new Vector3(0f, 1.6f, -3f), new Color(1f, 0.1f, 0.05f), 9f, 2.4f, 0.3f);
                demonLamps[i] = lamp.gameObject;
            }
        }

        static void DemonStair()
        {
            // Each step moves one block along +x and drops half a block from CryptY: i = 0 tops
            // out at CryptY - 0.5 and i = 9 at CryptY - 5. Each step is carved 5 high above its
            // tread.
            for (int i = 0; i < StairSteps; i++)
            {
                float x = StairX0 + i, top = CryptY - 0.5f * (i + 1);
                W.Carve(x, top, 92f, x + 1, top + 5, StairZ1);
                // The first six steps (i 0 to 5) are dark stone; the rest are obsidian.
                W.Box(x, top - 0.5f, 92f, x + 1, top, StairZ1, i < 6 ? Block.DarkStone : Block.Obsidian);
                // Torches on steps 3, 10, 17 and so on, every seventh step while i stays below
                // StairSteps.
                if (i % 7 == 3)
                    Torch(new Vector3(x + 0.5f, top + 2.8f, 92.25f), HoleZ1, 8f, FarScale).transform.parent.name = "Stair Torch";
            }
            // The stair opens onto the cavern floor
            float lip = -8f;
            // The foot of the stair: air from x -8 to 5 above the cavern floor, with hellrock
            // filling below it down to -26. The arch at x 0 frames the way into the cavern.
            W.Carve(lip, DemonY, 92f, 5f, -20.5f, StairZ1);
            W.Box(lip, -26, 92f, 5f, DemonY, StairZ1, Block.Hellrock);
            W.ArchZ(0, 8f, DemonY, 7f, 97.5f, 102.5f);
            Skulls(new Vector3(lip + 2, DemonY, 93.5f), 4, 1.2f);

            Message(new Vector3(0f, -22.3f, 92.05f), HoleZ1, "NO ONE\nCOMES BACK", 1.5f);
            VoxelProps.AddLight(LightRoot, new Vector3(0f, -22.5f, 95f),
                new Color(1f, 0.3f, 0.1f), 10f, FarScale, 0.2f);
        }

        static void Cavern()
        {
            float y = DemonY;
            // Carves the cavern from x -38 to 38 between CavernZ0 and CavernZ1, from the floor up
            // to DemonRoof.
            W.Carve(-38f, y, CavernZ0, 38f, DemonRoof, CavernZ1);

            // Rock bulging out of the side walls
            for (int i = 0; i < HangmansCrown; i++)
            {
                var size = new Vector3(R(3f, 6f), R(3f, 5f), R(3f, 6f));
                // Bulges sit on one of the two side walls at x = ±38, with y capped at DemonRoof -
                // size.y so each bulge stays under the roof.
                var p = new Vector3(Pick(-1f, 1f) * 38f, R(y + 1f, DemonRoof - size.y), R(110f, 150f));
                W.Ellipsoid(p, size, Chance(0.7f) ? Block.Obsidian : Block.Hellrock, 0.25f, RI(0, 9999));
            }

            // Stalactites, kept clear of the middle at both ends
            for (int i = 0; i < 30; i++)
            {
                float sx = R(-35f, 35f), sz = R(106f, 154f);
                // A roll within 9 of the centre line and before z 112 or past z 144 is dropped, so
                // fewer than 30 stalactites may be placed.
                if (Mathf.Abs(sx) < 9f && (sz < 112f || sz > 144f)) continue;
                Stalactite(sx, sz, R(0.8f, 2f), R(2f, 5f),
                    Chance(0.75f) ? Block.Obsidian : Block.Hellrock);
            }
            // A worn obsidian floor
            W.Erode(StairX0, y + 0.5f, 101f, 39f, -13f, 159f, 0.18f, 364);
            // Turns the floor layer from y - 1 to y to obsidian from StairX0 to x 39, over the
            // whole cavern depth.
            W.Recolor(StairX0, y - 1, CavernZ0, 39f, y, CavernZ1, Block.Obsidian, 1f, Block.Air);

            // Ash and embers on the floor
            Blotches(-38f, CavernZ0, 38f, CavernZ1, y, Block.Ash, 40, 2f, 6f);
            Blotches(-38f, CavernZ0, 38f, CavernZ1, y, Block.Hellrock, 20, 1.5f, 4f);

            // A hellrock strip down the middle, and lava veins wandering in from the sides
            W.Recolor(-4, y - 0.5f, CavernZ0, 4f, y, 120f, Block.Hellrock, 0.6f, Block.Air);
            for (int i = 0; i < 7; i++)
            {
                // Each vein starts on one side, 14 to WestNear out from the centre, and heads
                // toward the middle: d.x is minus the sign of p.x, with a z slope from -0.8 to
                // 0.8, normalised.
                var p = new Vector2(Pick(-1f, 1f) * R(14f, WestNear), R(108f, PortalZ));
                var d = new Vector2(-Mathf.Sign(p.x), R(-0.8f, 0.8f)).normalized;
                int steps = RI(30, 70);
                for (int k = 0; k < steps; k++)
                {
                    // A vein stops when it nears the centre strip (|x| < 6), reaches a wall (|x| >
                    // 37) or leaves z 104 to 156, so some end before their drawn 30 to 70 steps.
                    if (Mathf.Abs(p.x) < 6f || Mathf.Abs(p.x) > 37f || p.y < 104f || p.y > 156f) break;
                    W.Recolor(p.x, y - 1, p.y, p.x + 0.5f, y, p.y + 0.5f, Block.Lava);
                    // Every third step adds a second half-block cell beside the first, widening
                    // the vein.
                    if (k % 3 == 0)
                        W.Recolor(p.x + 0.5f, y - 1, p.y, p.x + 1, y, p.y + 0.5f, Block.Lava);
                    // Lights go on steps where k mod 22 equals PilgrimsLeap.
                    if (k % 22 == PilgrimsLeap)
                        VoxelProps.AddLight(LightRoot, new Vector3(p.x, y + 1, p.y), new Color(1f, 0.32f, 0.08f), 9f, 2f, 0.2f);
                    float turn = R(-0.5f, 0.5f);
                    // Rotates d by the turn angle with the standard 2D rotation, so d keeps its
                    // unit length and each step advances 0.5.
                    d = new Vector2(d.x * Mathf.Cos(turn) - d.y * Mathf.Sin(turn), d.x * Mathf.Sin(turn) + d.y * Mathf.Cos(turn));
                    p += d * 0.5f;
                }
            }
            // Lava pools near the walls
            for (int i = 0; i < 5; i++)
            {
                // Pools sit 26 to OublietteX0 out from the centre on either side, each lit one
                // unit above its centre.
                var p = new Vector3(Pick(-1f, 1f) * R(26f, OublietteX0), y, R(110f, 146f));
                W.Splat(p.x, p.z, R(2f, 3.5f), y, Block.Lava, 0.4f, 310 + i);
                VoxelProps.AddLight(LightRoot, p + Vector3.up, new Color(1f, 0.35f, 0.08f), RecessHalf, 2.4f, 0.25f);
            }
            // Bone spires and braziers on either side of the way in
            for (int i = -1; i <= 1; i += 2)
            {
                Prop(VoxelProps.BoneSpire(RI(0, 5)), new Vector3(i * 6.5f, y, 104.5f),
                    R(0f, 360f), true, 0.7f);
                Brazier(new Vector3(i * TerraceRidge, y, 107f), 12f);
                Prop(VoxelProps.BoneSpire(RI(0, 5)), new Vector3(i * R(9f, RecessHalf), y, CavernZ0 + R(9f, RecessHalf)),
                    R(0f, 360f), true, R(0.6f, 0.8f));
            }
            // Spires scattered about the whole cavern
            for (int i = 0; i < 9; i++)
            {
                // Spires are spread over both sides, TownR to OublietteX0 from the centre line.
                var p = new Vector3(Pick(-1f, 1f) * R(TownR, OublietteX0), y, R(108f, 146f));
                Prop(VoxelProps.BoneSpire(RI(0, 5)), p, R(0f, 360f), true, R(0.6f, 0.85f));
            }
            // Rocks floating over the arena
            for (int i = 0; i < 6; i++)
            {
                var p = new Vector3(Pick(-1f, 1f) * R(14f, 32f), y + R(7f, 9.5f), R(110f, 150f));
                // Floating rocks are placed with false as the fourth argument, unlike the ground
                // props, and each gets a Bob component.
                Prop(VoxelProps.FloatingRock(RI(0, 3)), p, R(0f, 360f), false, R(0.3f, 0.5f)).gameObject.AddComponent<Bob>();
            }
        }

        /// <summary>A cone of rock hanging from the cavern roof.</summary>
        static void Stalactite(float x, float z, float radius, float length, Block b)
        {
            // One 0.5-high ring per half block of length, at least two so the lerp below never
            // divides by zero. A length of 3 gives 6 rings, with radii stepping from radius down
            // to 0.3 and the first ring flush with DemonRoof.
            int rings = Mathf.Max(2, Mathf.RoundToInt(length / 0.5f));
            for (int i = 0; i < rings; i++)
            {
                float r = Mathf.Lerp(radius, 0.3f, i / (float)(rings - 1));
                float top = DemonRoof - i * 0.5f;
                W.Cylinder(x, z, r, top - 0.5f, top, b);
            }
        }

        // ==================================================================
        // THE SUMMONING, AND THE GATE TO IT
        // ==================================================================

        /// <summary>A pentagram in two rings of runes and a disc of blood in the middle of the
        /// cavern, ringed with spires, braziers and the dead.</summary>
        static void RitualCircle()
        {
            float y = DemonY;
            var c = new Vector3(0, y, CircleZ);
            // Gives Director the circle centre as the boss point and z 110 as the boss trigger z.
            Director.bossPoint = c;
            Director.bossTriggerZ = 110f;

            W.Splat(c.x, c.z, 13, y, Block.Obsidian, 0.1f, 320);
            // Two rings
            for (float ang = 0; ang < Mathf.PI * 2f; ang += 0.01f)
                foreach (float rr in new[] { 10f, 7f })
                {
                    float px = Mathf.Cos(ang) * rr;
                    float pz = c.z + Mathf.Sin(ang) * rr;
                    W.Recolor(px - 0.25f, y - 0.5f, pz - 0.25f, px + 0.25f, y, pz + 0.25f, Block.Rune, 1f, Block.Air);
                }
            // The star
            for (int i = 0; i < 5; i++)
            {
                // Vertices lie on radius 10 starting at 90 degrees. Each edge jumps 144 degrees
                // (4π/5) to the next, so the five edges link every second point and trace a
                // pentagram: 90 to 234, 234 to 18, and so on.
                float ang = Mathf.PI / 2 + i * Mathf.PI * 4f / 5f;
                float next = ang + Mathf.PI * 4f / 5f;
                var a = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 10f;
                var b = new Vector2(Mathf.Cos(next), Mathf.Sin(next)) * 10f;
                // Each edge is stamped about every hundredth of its length with the same 0.5 patch
                // as the rings.
                for (float t = 0; t <= 1f; t += 0.01f)
                {
                    var p = Vector2.Lerp(a, b, t);
                    W.Recolor(p.x - 0.25f, y - 0.5f, c.z + p.y - 0.25f, p.x + 0.25f, y, c.z + p.y + 0.25f, Block.Rune, 1f, Block.Air);
                }
            }
            W.Splat(c.x, c.z, 4, y, Block.Blood, 0.4f, 321);
            VoxelProps.AddLight(LightRoot, c + Vector3.up * 1.5f, new Color(1f, 0.1f, 0.05f), 18f, 3f, 0.3f);

            // Spires and braziers, a ring out from the disc
            for (int i = 0; i < 8; i++)
            {
                // Eight slots 45 degrees apart at radius 17. Spires skip i = 2 and 6, the slots on
                // the +z and -z axis. Braziers take the odd slots (45, 135, 225 and 315 degrees),
                // at radius 13.
                float ang = i * Mathf.PI / 4f;
                var p = c + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 17f;
                if (i % 4 != 2) Prop(VoxelProps.BoneSpire(RI(0, 5)), p, R(0, 360), true, 0.7f);
                if (i % 2 == 1) Brazier(c + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 13f, 13f);
            }

            // Bone piles with bodies around them
            for (int i = 0; i < 4; i++)
            {
                // Four piles on the diagonals at 45, 135, 225 and 315 degrees, TownR from the
                // centre, each with three bodies within 4 of it.
                float ang = i * Mathf.PI / 2 + Mathf.PI / 4f;
                var p = c + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * TownR;
                Prop(VoxelProps.BonePile(RI(1, 3)), p, R(0, 360), true);
                for (int j = 0; j < 3; j++)
                    Corpse(p + new Vector3(R(-4, 4), 0, R(-4, 4)));
            }
        }

        /// <summary>The portal arch: obsidian pillars with runes, a stepped top narrowing up toward
        /// the roof, a veil in the frame and a hidden portal with a spinning core.</summary>
        static void PortalArch()
        {
            float z = PortalZ, y = DemonY;

            // Mirrors each pillar, plinth and rune pass across x = 0; the seeds 330 + s and 332 +
            // s differ per side.
            for (int s = -1; s <= 1; s += 2)
            {
                W.Box(s * 4f, y - 1, z - 1.5f, s * 6.5f, y + 9, z + 1.5f, Block.Obsidian);
                W.Box(s * 3.5f, y, z - 2f, s * 7f, y + 1.5f, z + 2f, Block.Hellrock);
                W.Recolor(s * 4f, y + 1.5f, z - 2f, s * 6.5f, y + 9f,
                    z - 1f, Block.Rune, 0.18f, Block.Air, 330 + s);
                W.Recolor(s * 4f, y + 1.5f, z - 2f, s * 6.5f, y + 9f,
                    z + 2f, Block.BoneWhite, 0.08f, Block.Obsidian, 332 + s);
            }
            // The top narrows as it rises toward the roof
            for (float top = y + 9f, half = 6.5f; half > 0.6f && top < DemonRoof; top += 0.5f, half -= 0.8f)
                W.Box(-half, top, z - 1.5f, half, top + 0.5f, z + 1.5f, Block.Obsidian);
            W.ArchZ(0f, 8f, y, RecessHalf, z - 2f, z + 2f);
            W.Recolor(-6.5f, y + 9f, z - 2f, 6.5f, DemonRoof, z - 1f, Block.Rune, 0.15f, Block.Air, 334);

            // Spires, skulls and braziers at the sides
            for (int s = -1; s <= 1; s += 2)
            {
                Prop(VoxelProps.BoneSpire(RI(0, 5)), new Vector3(s * 9.5f, y, z - 0.5f), R(0, 360), true, 0.7f);
                Skulls(new Vector3(s * 5.2f, y, z - 3f), 4, 1f);
                Brazier(new Vector3(s * 3.5f, y, z - 5f), 12f);
            }

            // The portal itself
            var veil = VoxelProps.Place(Level, VoxelProps.PortalVeil(), new Vector3(0f, y, z), 0f, 0.5f, false,
                default(Vector3), "Portal Veil");
            // The veil gets a VeilPulse component and is later handed to the portal.
            veil.gameObject.AddComponent<VeilPulse>();
            var gate = new GameObject("Portal");
            gate.transform.SetParent(Level, false);
            gate.transform.position = new Vector3(0f, y + 4.4f, z);

            var ring = new GameObject("Ring").transform;
            ring.SetParent(gate.transform, false);
            // The holder is tilted -90 degrees about x. The placed ring's own rotation is then
            // reset to identity, so the ring takes the holder's tilt.
            ring.localRotation = Quaternion.Euler(-90, 0, 0);
            VoxelProps.Place(ring, VoxelProps.PortalRing(), gate.transform.position + Vector3.forward * 0.5f, 0f, 0.55f).localRotation = Quaternion.identity;

            var core = new GameObject("Core").transform;
            core.SetParent(gate.transform, false);
            core.localRotation = Quaternion.Euler(-90, 0, 0);
            var gem = VoxelProps.Place(core, VoxelProps.PortalCore(), gate.transform.position, 0f, 0.55f);
            gem.localRotation = Quaternion.identity;
            // The gem is zeroed onto the core pivot so it spins in place under the 70 degrees per
            // second Spin on the core.
            gem.localPosition = Vector3.zero;
            core.gameObject.AddComponent<Spin>().degreesPerSecond = 70f;

            VoxelProps.AddLight(gate.transform, new Vector3(0, 0, -3f), new Color(0.6f, 0.2f, 1f), DropX0, 4f, 0.15f).name = "Portal Light";

            // Director keeps the StagePortal, with radius 3.5 and the veil.
            Director.portal = gate.AddComponent<StagePortal>();
            Director.portal.radius = 3.5f;
            Director.portal.veil = veil.gameObject;
            // The portal root starts inactive, so its ring, core and light stay hidden until
            // something activates it.
            gate.SetActive(false);
        }

        /// <summary>The demon itself, in a recess at the far end of the cavern: an obsidian body and
        /// head with a bone-toothed jaw, glowing eyes, curling horns and clawed hands on the floor.</summary>
        static void Colossus()
        {
            float y = DemonY;

            // The recess it stands in, walled off behind
            W.Carve(-11f, y, 157.5f, RecessHalf, DemonRoof, RecessZ1);
            // The recess is carved from z 157.5 to RecessZ1, then refilled with obsidian from z
            // 166 back. That leaves a shallow alcove that the body ellipsoid fills.
            W.Box(-11f, y, 166f, RecessHalf, DemonRoof, RecessZ1, Block.Obsidian);

            // Body, head and jaw
            W.Ellipsoid(new Vector3(0, y + 6f, 166f), new Vector3(12f, 6.5f, 7f), Block.Obsidian, 0.12f, 342);
            W.Ellipsoid(new Vector3(0, y + 10.5f, DemonShellZ1), new Vector3(10f, 2f, IsleR), Block.Obsidian, 0.15f, 343);
            W.Ellipsoid(new Vector3(0, y + 1f, 159.5f), new Vector3(7f, IsleR, 3f), Block.Obsidian, 0.1f, 344);
            // Teeth
            W.Box(-5f, y + IsleR, 156.5f, 5f, y + 3f, 157f, Block.BoneWhite);
            W.Erode(-5f, y + 2f, 156f, 5f, y + 3.5f, 157.5f, 0.45f, 345);

            for (int s = -1; s <= 1; s += 2)
            {
                // An eye: a socket with runes at the back, lit red
                float ex = s * 8.5f;
                // Each socket is carved from CavernZ1 to z 162; a rune slab from 161.5 to 162
                // lines its back, and a red light sits in front of it at z 157.
                W.Carve(ex - 1.5f, y + 8f, CavernZ1, ex + 1.5f, y + 9.5f, 162f);
                W.Box(ex - 1.5f, y + 8f, 161.5f, ex + 1.5f, y + 9.5f, 162f, Block.Rune);
                VoxelProps.AddLight(LightRoot, new Vector3(ex, y + 8.75f, 157f), new Color(1f, 0.15f, 0.05f), 9f, 2.2f, 0.2f);

                // A horn curling outward and down, tipped in bone
                var pos = new Vector3(s * 10f, DeepRoof, 159f);
                // Thirty spheres per horn, with radius easing from 2 toward 0.5. Each step moves
                // 0.75 outward in x, sinks a little more than the last and drifts back in z. Steps
                // 0 to 20 (t < 0.7) are obsidian; the last nine are bone tips.
                for (int i = 0; i < 30; i++)
                {
                    float t = i / 30f;
                    float r = Mathf.Lerp(2f, 0.5f, t);
                    W.Ellipsoid(pos, new Vector3(r, r, r), t < 0.7f ? Block.Obsidian : Block.BoneWhite, 0f, 0);
                    pos += new Vector3(s * 0.75f, Mathf.Lerp(0f, -0.25f, t), Mathf.Lerp(-0.05f, -0.15f, t));
                }

                // A hand on the floor with four bone-clawed fingers
                float hx = s * WindmillY, hz = PortalZ;
                W.Ellipsoid(new Vector3(hx, y - 0.5f, hz + 2f), new Vector3(5f, 2f, 3.5f), Block.Obsidian, 0.1f, 350 + s);
                for (int j = 0; j < 4; j++)
                {
                    // Four fingers 3 apart starting GaolCellLen in from the hand centre. Each is a
                    // 2-wide obsidian bar ending at hz, with a 1-wide bone claw from hz - 5 to hz
                    // - 4.
                    float fx = hx - GaolCellLen + j * 3f;
                    W.Box(fx - 1f, y, hz - 4f, fx + 1f, y + 1.5f, hz, Block.Obsidian);
                    W.Box(fx - 0.5f, y, hz - 5f, fx + 0.5f, y + 1f, hz - 4f, Block.BoneWhite);
                }
            }
        }

        // ==================================================================
        // THE CELLAR TIERS
        // ==================================================================

        static void DepthAreas(StageDirector.Zone[] areas)
        {
            // Fills the Gaol, Larder and Vaults slots of the caller's array; the caller must pass
            // an array long enough for those indices. Each area gets a name, two points, a palette
            // with no moon light or rain, bounds, and a subtitle set afterward.
            areas[Gaol] = Area("THE GAOL", 2, new Vector3(27, -8.9f, 134.0f),
                new Vector3(27, CryptY, 120), new Palette
                {
                    fog = C(0.05f, 0.03f, 0.02f), fogDensity = 0.03f,
                    ambient = C(0.21f, 0.15f, 0.12f), moon = C(0.3f, 0.3f, 0.4f), moonIntensity = 0f,
                    rain = 0f, lightning = 0.5f
                }, new[]
                {
                    Box(13f, -16f, DemonShellZ0, DemonShellX, -3f, HallFront),
                    Box(8f, -16f, 163f, 21f, -3f, 179f)
                });
            areas[Gaol].subtitle = "The Gaoler kept them all, and he kept them down here";

            areas[Larder] = Area("THE LARDER", 2, new Vector3(20, -8.9f, 236f),
                new Vector3(20, CryptY, 230), new Palette
                {
                    fog = C(0.06f, 0.025f, 0.02f), fogDensity = 0.03f,
                    ambient = C(0.22f, 0.13f, 0.11f), moon = C(0.3f, 0.3f, 0.4f), moonIntensity = 0f,
                    rain = 0f, lightning = 0.5f
                }, new[]
                {
                    Box(12f, -16f, GaolZ1, 31f, -3f, 257f)
                });
            areas[Larder].subtitle = "Everything for the feast came up these stairs";

            areas[Vaults] = Area("THE VAULTS OF THE OLD LORDS", 2, new Vector3(-80, -8.9f, 157f),
                new Vector3(-80, CryptY, 165), new Palette
                {
                    fog = C(0.03f, 0.04f, 0.035f), fogDensity = 0.032f,
                    ambient = C(0.15f, 0.19f, 0.17f), moon = C(0.3f, 0.3f, 0.4f), moonIntensity = 0f,
                    rain = 0f, lightning = 0.5f
                }, new[]
                {
                    Box(-100.5f, -16f, 94f, -59f, -3f, DaisZ),
                    Box(-87f, -16f, 226f, -81f, -3f, 236f)
                });
            areas[Vaults].subtitle = "The old lords, their households, and what they took with them";
        }

        static bool InDepths(Vector3 p)
        {
            // depthDistricts stays null until BuildDepths assigns it; before then every point
            // counts as outside the depths.
            if (depthDistricts == null) return false;
            foreach (var b in depthDistricts)
                if (b.Contains(p)) return true;
            return false;
        }

        // ==================================================================
        // TIER BUILDERS
        // ==================================================================

        static void BuildDepths()
        {
            // Assigned before the tier builders run, so any InDepths check made from here on sees
            // all four boxes. The unlabelled fourth box spans x -33 to -20, from StairZ1 to z 172.
            depthDistricts = new[]
            {
                Box(7f, -13, DemonShellZ0, DemonShellX, -2f, 197f), // Gaol
                Box(LarderX0, -13, 196.0f, 31f, -2f, 257f), // Larder
                Box(-101f, -13, 94.0f, -59f, -2f, 241f), // Vaults
                Box(-33f, -13, StairZ1, -20f, -2f, 172f)
            };
            BuildGaol();
            BuildLarder();
            BuildVaults();
            RuinCellars();
        }

        static void BuildDepthStairs()
        {
            CryptStairs(KitchenStairX0, 27f, UndercroftStairZ, 0, false);
            // The two tomb stairs mirror each other. The south one starts 4 below its point's z
            // with direction 1, the north one 4 above with -1, and both span z ± 4 around their
            // own point.
            TombStairs(TombStairSouth.x, TombStairSouth.y - 4f, 1f, TombStairSouth.y - 4f, TombStairSouth.y + 4f);
            TombStairs(TombStairNorth.x, TombStairNorth.y + 4f, -1f, TombStairNorth.y - 4f, TombStairNorth.y + 4f);
        }
    }
}
