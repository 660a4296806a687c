/*
 * Lays out the castle yard in voxels and scene objects: the gate towers, the breach in the west
 * wall, the well with its scare triggers, the pen and stable lanes, and the yard buildings that
 * BuildingAt picks from a Building kind and a side. The building methods take side as +1 or -1 and
 * multiply x offsets by it, so one routine builds a mirror pair across x = 0, and they order each
 * corner pair with Min/Max before passing it to W. Well keeps its floating seal in the shared
 * yardSeal field, and RuinedHouse appends hatch centres to ruinHatches. Siege places nothing and
 * returns a SiegeEvent that describes the arena around WellCenter and its four named openings.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class StageBuilder
    {
        static void FrontGate()
        {
            // The towers are centred at x = s * (back / 2 + 4), which is ±8.5, and each is 8 wide,
            // so the gap between their inner faces (-4.5 to 4.5) matches back = 9, the width used
            // for the arch and the floor strip below.
            float gz = 80, back = 9, z1 = KitchenStairX0;
            for (int s = -1; s <= 1; s += 2)
            {
                // Runs once for each side (s = -1, then +1), so the left and right towers are
                // mirror images.
                float cx = s * (back * 0.5f + 4);
                W.Box(cx - 4, -26, gz - 5, cx + 4, z1, gz + 5, Block.CastleStone);
                W.Box(cx - GaolCellLen, z1 - 1, gz - TerraceRidge, cx + GaolCellLen, z1, gz + TerraceRidge, Block.DarkStone);
                W.CrenelX(cx - GaolCellLen, cx + GaolCellLen, gz - TerraceRidge, gz - GaolCellLen, z1, Block.CastleStone);
                W.CrenelZ(gz - TerraceRidge, gz + TerraceRidge, cx + s * GaolCellLen - 0.5f, cx + s * GaolCellLen + 0.5f, z1, Block.CastleStone);
                W.Pyramid(cx - 3.5f, gz - GaolCellLen, cx + 3.5f, gz + GaolCellLen, z1, Block.Slate);
                // Stacks ember slits every 5 units, starting at y = 4 and stopping 3 below the
                // tower top z1, so the last slit stays clear of the parapet.
                for (float y = 4; y < z1 - 3; y += 5)
                    W.Box(cx - 0.5f, y, gz - TerraceRidge, cx + 0.5f, y + 1.5f, gz - GaolCellLen, Block.Embers);
                W.Carve(cx - 4, 10, gz - 3, cx + 4, WingX0, gz + 3);
                // The two torches sit 0.6 beyond the tower's z faces (gz ± 5 against gz ± 5.6),
                // and they are given yaws of 0 and 180, the opposite rotation for each face.
                Torch(new Vector3(s * (back * 0.5f + 0.25f), 3.5f, gz - 5.6f), 0, 10, 2.4f);
                Torch(new Vector3(s * (back * 0.5f + 0.25f), 3.5f, gz + 5.6f), 180, 10, 2.4f);
                VoxelProps.Place(PropRoot, VoxelProps.Banner(RI(0, 3)), new Vector3(cx, z1 - 12, gz - 5.6f), 0, 1, false);
                Prop(VoxelProps.Gargoyle(true), new Vector3(cx, z1, gz - 5.6f), 0, false);
            }
            // The arch and the flagstone strip are built once, after both towers, and span the
            // passage between them.
            W.ArchZ(0, back, 0, 9, gz - 6, gz + 6);
            W.Box(-back * 0.5f, -0.5f, gz - 5, back * 0.5f, 0, gz + 5, Block.Flagstone);
            Message(new Vector3(-20, 6.5f, gz - 4.1f), 0, "TURN BACK", 3.2f);
        }

        static void Breach()
        {
            float z = BreachZ;
            // Carves a 9-wide opening between x = -52.5 and -43.5. The erode call that follows
            // covers the same x span but reaches 2 further in z and higher in y, so the edges of
            // the hole look ragged.
            W.Carve(-52.5f, 0, z - 6, -43.5f, 6.5f, z + 6);
            W.Erode(-52.5f, 0, z - 8, -43.5f, 8, z + 8, 0.35f, 61);
            for (int i = 0; i < Quarry; i++)
            {
                // Chance picks the sign, so each boulder lands on one side of the breach, 6 to 9
                // units in z from its centre.
                float dz = Chance(0.5f) ? 1f : -1f;
                Boulder(new Vector3(R(-61, -35), R(-.5f, 1.2f), z + dz * R(6f, 9f)),
                        new Vector3(R(1.2f, 2.2f), R(1, 2), R(1.2f, 2.2f)), Chance(0.6f) ? Block.CastleStone : Block.Rock);
            }
            W.Rubble(-62, z - 7, WallBase, z + 7, 0, 0.05f, Block.CastleStone, 62);
            Message(new Vector3(-52.1f, 4, z - 9.5f), 90, "THEY GOT IN", 2f);

            AmbushScare amb = ScareRoot("Scare: Breach Ambush", new Vector3(-38, 0, z)).gameObject.AddComponent<AmbushScare>();
            amb.radius = 10;
            // Adds eight ambush points, each offset 4 to 8 units in z from the breach line on a
            // side picked at random, with x between DemonGateX and WallBase.
            for (int i = 0; i < 8; i++)
                amb.points.Add(new Vector3(R(DemonGateX, WallBase), .5f, z + Pick(new[] { -1f, 1f }) * R(4f, 8f)));
        }

        static void Well()
        {
            Vector3 c = WellCenter;
            // Builds the well ring as a cylinder of radius 2.75 and height 1.2, then recolours
            // part of that same footprint with moss.
            W.Cylinder(c.x, c.z, 2.75f, 0, 1.2f, Block.CastleStone, WellShaft);
            W.Recolor(c.x - 3, 0, c.z - 3, c.x + 3, 1.2f, c.z + 3, Block.MossStone, 0.3f, Block.CastleStone, 71);
            // Two posts 0.5 thick stand at c.x ± 2.25 and rise to 4.5, the height where the
            // crossbeam below starts.
            for (int s = -1; s <= 1; s += 2)
                W.Box(c.x + s * 2.25f - .25f, 1.2f, c.z - .25f, c.x + s * 2.25f + .25f, 4.5f, c.z + .25f, Block.Beam);
            W.Box(c.x - IsleR, 4.5f, c.z - .25f, c.x + IsleR, 5, c.z + .25f, Block.Beam);
            Prop(VoxelProps.Chain(70), new Vector3(c.x, 0.3f, c.z), 0, false);
            W.Splat(c.x, c.z, 4.5f, 0, Block.Mud, 0.4f, 70);

            Component zone = ScareRoot("Scare: Well", c);
            WhisperZone wh = zone.gameObject.AddComponent<WhisperZone>();
            wh.maxDistance = 12;
            StingerScare zs = zone.gameObject.AddComponent<StingerScare>();
            zs.radius = 5;
            zs.stinger = StingerId.Scream;
            zs.positional = true;
            // yardSeal is a shared field. GetComponentInChildren returns null when no Bob is
            // found, so FloatingSeal must give back an object with a Bob child, or setting spin
            // throws.
            yardSeal = FloatingSeal(c + Vector3.up * 6, 0, 1.6f);
            yardSeal.GetComponentInChildren<Bob>().spin = 25;

            // Places four braziers at 45, 135, 225 and 315 degrees on a 6.5 radius, so they stand
            // on the diagonals around the well.
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                Brazier(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 6.5f, RecessHalf);
            }
        }

        /// <summary>
        /// Only fills in data for the siege. The ring and the wake point are set from WellCenter,
        /// with the wake point 4.5 units south of the well, and the four openings are world points
        /// on the gatehouse, the breach and the two lane fronts.
        /// </summary>
        static SiegeEvent Siege()
        {
            SiegeEvent s = new SiegeEvent();
            s.ringCenter = WellCenter;
            s.ringRadius = 6;
            s.ringWhere = "round the well";
            s.wakePoint = WellCenter + new Vector3(0, 0, -4.5f);
            s.arenaZones = new[] { 1, 5 };
            s.arenaRadius = 110;
            s.arenaFloor = -3;
            s.arenaName = "THE YARD";
            s.well = WellCenter;
            s.openings = new[]
            {
                new SiegeEvent.Opening { name = "THE GATEHOUSE", point = new Vector3(0, 0, FrontZ1 + 5) },
                new SiegeEvent.Opening { name = "THE BREACH", point = new Vector3(-40, 0, BreachZ) },
                new SiegeEvent.Opening { name = "THE KENNELS", point = new Vector3(-40.5f, 0, HallFront + 6) },
                new SiegeEvent.Opening { name = "THE STABLES", point = new Vector3(+40.5f, 0, HallFront + 6) },
            };
            return s;
        }

        static void Lanes()
        {
            // LaneEnd bounds both the pen loop and the random z range of the stacks and props on
            // the east side.
            float z0 = HallFront, LaneEnd = 234f;
            // Pen fences.
            for (float z = z0; z < LaneEnd; z += 6)
            {
                VoxelProps.Place(PropRoot, VoxelProps.Bars(4), new Vector3(-37, 0, z + 3), 90);
                W.Box(-37, 0, z, -34, 3, z + 0.5f, Block.Iron);
                if (Chance(0.6f)) Skeleton(new Vector3(-35.5f, 0, z + 3));
                W.Rubble(-37, z, WallBase, z + 6, 0, 0.15f, Block.Thatch, (int)z);
            }
            Gibbet(DemonGateX, z0 + 2, 1, 0);
            Skulls(new Vector3(StairX0, 0, z0 + 10), 6, 2f);
            Brazier(new Vector3(StairX0, 0, z0 + 20), 10);
            Chest(new Vector3(-38, 0, LaneEnd - 2));

            Sign(new Vector3(-38, 0, z0 + 2), R(-10, 10), "BEWARE\nTHE DOGS");
            Room<BroodNest>(new BroodNest { name = "THE KENNEL BROOD", point = new Vector3(-39.5f, 0, z0 + OublietteX0) });

            // Adds six thatch stacks along x 35 to 37, each at a z drawn between the lane ends
            // with a random height and depth.
            for (int i = 0; i < 6; i++)
            {
                float z = R(z0 + 2, LaneEnd - 2);
                W.Box(35, 0, z, 37, R(1f, 2f), z + R(1.5f, 3f), Block.Thatch);
            }
            Prop(VoxelProps.Cart(), new Vector3(39, 0, z0 + 14), R(-20, 20), true, 1f, new Vector3(0, 0, 10));
            for (int i = 0; i < 3; i++)
                Prop(VoxelProps.BonePile(RI(0, 3)), new Vector3(R(WestNear, 42), 0, R(z0 + 20, LaneEnd)), R(0, 360));
            Bonfire(new Vector3(39, 0, z0 + 30));
        }

        // ----- the buildings -----

        static void BuildingAt(Building kind, int side, float za, float zb)
        {
            // With side = ±1, ix is the inner edge of the building plot (±13) and fx is its outer
            // edge (±39). Smithy, Storehouse and RuinedHouse take only ix and work out their own
            // far edge from it.
            float ix = side * 13, fx = side * 39;
            switch (kind)
            {
                case Building.Stables: Stables(side, ix, fx, za, zb); break;
                case Building.Smithy: Smithy(side, ix, za, zb); break;
                case Building.Barracks: Barracks(side, ix, fx, za, zb); break;
                case Building.Chapel: Chapel(side, ix, fx, za, zb); break;
                case Building.Storehouse: Storehouse(side, ix, za, zb); break;
                // Any kind not matched above becomes a ruined house with a floor hatch. This is
                // the only call that asks RuinedHouse for a hatch.
                default: RuinedHouse(side, ix, za, zb, true); break;
            }

        }
        static void Stables(int side, float xa, float xb, float za, float zb)
        {
            // f is the outer edge, for example 39 for side +1, and back = f - side * 10 puts the
            // stable's back line at 29. bw and be then sort the two, so the boxes get ordered x
            // bounds for either side.
            float w = Mathf.Min(xa, xb), east = Mathf.Max(xa, xb);
            float hw = 10, f = side > 0 ? east : w;
            float back = f - side * hw;
            float bw = Mathf.Min(f, back), be = Mathf.Max(f, back);
            W.Box(bw, 0, za, be, 0.5f, zb, Block.Planks);
            W.Box(f - side * 0.5f, 0, za, f, 5, zb, Block.Planks);
            W.Box(bw, 0, za, be, 5, za + 0.5f, Block.Planks);
            W.Box(bw, 0, zb - 0.5f, be, 5, zb, Block.Planks);
            // Beams every 4 units along the back line, with pen dividers 4 deep from the outer
            // wall at the same spacing, leaving the end bays open.
            for (float z = za; z <= zb; z += 4) W.Box(back, 0, z, back + side * 0.5f, 5, z + 0.5f, Block.Beam);
            for (float z = za + 4; z < zb - 1; z += 4)
                W.Box(f, 0.5f, z, f - side * 4, 2, z + .5f, Block.Planks); // pen dividers
            float roofY = 5;
            // Steps the roof in from both sides by 0.5 and up by 0.5 per layer. For a span of 11
            // (10 plus 0.5 overhang each side), that gives 11 layers, from width 11 down to 1,
            // topping out at y = 10.5.
            for (float a = bw - .5f, b = be + .5f; b - a > .6f; a += .5f, b -= .5f, roofY += .5f)
                W.Box(a, roofY, za - .5f, b, roofY + .5f, zb + .5f, Block.Thatch);
            // The charred recolour, the erosion and the embers recolour all cover y 5 to 12, the
            // band of the roof, and they run in this order.
            W.Recolor(bw - 1, 5, za - 1, be + 1, 12, zb + 1, Block.Charred, 0.35f);
            W.Erode(bw - 1, 5, za - 1, be + 1, 12, zb + 1, 0.30f, 81);
            W.Recolor(bw - 1, 5, za - 1, be + 1, 12, zb + 1, Block.Embers, 0.12f, Block.Thatch, 82);
            // Burnt-out feed fires and what they warmed.
            for (float z = za + 3; z < zb - 2; z += R(5, 8))
            {
                Bonfire(new Vector3(f - side * R(2f, 6f), 0.5f, z), R(0.8f, 1.3f));
                W.Box(f - side * 3, 0.5f, z + 1, f - side * 1, 1.5f, z + 2.5f, Block.Thatch);
            }
            for (int i = 0; i < 4; i++) Corpse(new Vector3(f - side * R(2f, 8f), .5f, R(za + 2f, zb - 2f)));
            // Only stables whose front reaches z 128 or more get the back stair and the barred
            // gate.
            if (za < 128) return;
            // The stair runs between x 40 and 44 on the east side, or -44 and -40 on the west,
            // just beyond the ±39 outer edge.
            float scx = side > 0 ? 40 : -44;
            W.StairsZ(scx, scx + 4, za + 2f, 0, 10, 1f, Block.CastleStone, 0);
            // Covers x scx - 0.5 to scx + 4.5, y 0 to 10 and z za + 1.5 to za + 22.5, the volume
            // around the stair. A torch inside it is removed when it lies below a plane that
            // starts at 2.2 at z = za + 2 and rises 0.5 per unit of z.
            Bounds prone = new Bounds(new Vector3(scx + 2, 5, za + 12), new Vector3(5, 10, 21));
            foreach (Transform t in LightRoot)
                if (t.name == "Torch" && prone.Contains(t.position) && t.position.y < 2.2f + 0.5f * (t.position.z - za - 2))
                { t.gameObject.SetActive(false); Object.Destroy(t.gameObject); }
            BarredGate(new Vector3(side * 41.75f, 0, za + 1), 0, 5, 5, Vector3.forward, "The stair behind the stables is open");
        }

        static void Smithy(int side, float xa, float za, float zb)
        {
            float cz = (za + zb) * .5f;
            // For side +1, a is 15 and c is 29, so the smithy is 14 deep. The only walls are the
            // back wall at c and the two end walls at cz ± 7, which leaves the yard side open.
            float a = xa + side * 2, c = xa + side * 16;
            float w = Mathf.Min(a, c), e = Mathf.Max(a, c);
            W.Box(w, 0, cz - 7, e, 0.5f, cz + 7, Block.Flagstone);
            W.Box(c - side * 1, 0, cz - 7, c, 6, cz + 7, Block.CastleStone);
            W.Box(w, 0, cz - 7, e, 6, cz - 6, Block.CastleStone);
            W.Box(w, 0, cz + 6, e, 6, cz + 7, Block.CastleStone);
            float roofY = 6;
            // The roof does not step in here: it repeats the same span four times, at y 6, 6.5, 7
            // and 7.5.
            for (float a2 = w - .5f, b2 = e + .5f; roofY < 8; roofY += .5f)
                W.Box(a2, roofY, cz - TowerR, b2, roofY + .5f, cz + TowerR, Block.Slate);
            W.Erode(w - 1, 6, cz - 8, e + 1, 8, cz + 8, 0.25f, 91);
            // The forge, burning red in the ruin.
            float fx = c - side * 3;
            W.Box(fx - 1.5f, 0, cz - 2, fx + 1.5f, 1.5f, cz + 2, Block.DarkStone);
            W.Box(fx - 1, 1.5f, cz - 1.5f, fx + 1, 2, cz + 1.5f, Block.Embers);
            W.Box(fx - 1, 4, cz - 1, fx + 1, 12, cz + 1, Block.DarkStone);      // chimney
            // The smoke is attached to the new light's transform, so it rises from the forge glow
            // at height 2.5.
            Particles.Smoke(VoxelProps.AddLight(LightRoot, new Vector3(fx, 2.5f, cz), new Color(1f, .4f, .12f), 12, 3f, .4f).transform, Vector3.up * 10, 1.5f);
            Prop(VoxelProps.Anvil(), new Vector3(fx - side * 3, .5f, cz - 1), R(0, 360));
            Prop(VoxelProps.Stakes(1), new Vector3(c - side * 1.5f, .5f, cz + 4), side > 0 ? -90 : 90, false);
            Prop(VoxelProps.Barrel(0), new Vector3(fx - side * 2, .5f, cz + GaolCellLen), 0);
            Corpse(new Vector3(fx - side * 4, .5f, cz + 2));
            Room<RoomFixture>(new RoomFixture { name = "THE FORGE", kind = RoomFixture.Kind.Forge, point = new Vector3(fx - side * 2.2f, .5f, cz) });
        }

        static void Barracks(int side, float xa, float xb, float za, float zb)
        {
            // a is 2 inside the inner plot edge and b is the outer edge, so for side +1 the
            // barracks spans x 15 to 39.
            float a = xa + side * 2, b = xb;
            float w = Mathf.Min(a, b), e = Mathf.Max(a, b);
            W.Box(w, -.5f, za, e, 0, zb, Block.Planks);
            W.Walls(w, za, e, zb, 0, 9, 1, Block.CastleStone);
            // Registers the interior, inset 1 from each wall, with height 8.5. The ?. skips this
            // when Map is null.
            Map?.Cutaways.Add((Rect.MinMaxRect(w + 1, za + 1, e - 1, zb - 1), 8.5f));
            float roofY = 9;
            // The same stepped roof as the stables. A 25-wide start gives 24 layers before the
            // width drops to 1, ending at y = 21.
            for (float a2 = w - .5f, b2 = e + .5f; b2 - a2 > 1; a2 += .5f, b2 -= .5f, roofY += .5f)
                W.Box(a2, roofY, za - .5f, b2, roofY + .5f, zb + .5f, Block.Slate);
            W.Erode(w, 9, za, e, 18, zb, 0.06f, 101);
            float cz = (za + zb) * .5f;
            // The door arch is cut through the yard-side wall at a, centred on cz.
            W.ArchX(cz, 3, 0, 4.5f, a - side * 0.5f, a + side * 1.5f);
            // Openings in the front wall every 6 units at two heights, y 3 and 7. Each is filled
            // with embers or left as air.
            for (float z = za + 4; z < zb - 3; z += 6)
                for (float y = 3; y < 8; y += 4)
                    W.Box(a - side * 0.1f, y, z, a + side * 1, y + 1.5f, z + 1, Chance(0.6f) ? Block.Embers : Block.Air);
            // Bunk boxes run along the far wall at b every 4 units. A corpse lies on about three
            // in five of them.
            for (float z = za + 3; z < zb - 3; z += 4)
            {
                W.Box(b - side * 1, 0, z, b - side * 4, 1, z + 2, Block.Planks);
                if (Chance(0.6f)) Corpse(new Vector3(b - side * 2.5f, 1, z + 1));
            }
            Torch(new Vector3(b - side * 1.25f, 3.5f, cz), side > 0 ? 90 : -90, 10, 2.4f);
            Bonfire(new Vector3((w + e) * .5f, 0, cz + 4), 1.1f);
            for (int i = 0; i < 5; i++) Corpse(new Vector3(R(w + 2, e - 2), 0, R(za + 2, zb - 2)));

            // Three dead guards who do not move until they are tried.
            float gx = (w + e) * 0.5f;
            Room<TrialRoom>(new TrialRoom
            {
                name = "THE BARRACKS",
                title = "THE GARRISON WAKES",
                sub = "The dead of the guard bar the door",
                guardName = "Dead Guardsman",
                point = new Vector3(gx, 0, cz),
                ringCenter = new Vector3(gx, 0, cz - 4f),
                ringRadius = 2.5f,
                bars = new[] { new TrialRoom.Bar { at = new Vector3(a - side * 0.6f, 0, cz), yaw = 90, width = 4, height = 5 } },
                guards = new[] { new Vector3(b - side * 6, 0, za + 5), new Vector3(b - side * 6, 0, cz), new Vector3(b - side * 6, 0, zb - 5) },
                reward = new Vector3(b - side * 3, 0, za + 2.5f),
            });

            // A door that slams shut on its own.
            Transform door = new GameObject("Barracks Door").transform;
            // The empty door object is the hinge pivot. It sits 1.5 south of cz, and the door
            // model is offset 1.5 north, so it sits over the arch centre.
            door.SetParent(PropRoot, false);
            door.position = new Vector3(a + side * 0.5f, 0, cz - 1.5f);
            VoxelProps.Place(door, VoxelProps.Door(), door.position + new Vector3(0, 0, 1.5f), 90);
            // The door starts swung open by 100 degrees, and DoorSlam is given closedYaw 0 and a
            // radius of 3.5 around a point 6 units inside the hall.
            door.rotation = Quaternion.Euler(0, side > 0 ? 100 : -100, 0);
            DoorSlam slam = ScareRoot("Scare: Barracks Door", new Vector3(a + side * 6, 0, cz)).gameObject.AddComponent<DoorSlam>();
            slam.door = door;
            slam.closedYaw = 0;
            slam.radius = 3.5f;
        }

        static void Chapel(int side, float xa, float xb, float za, float zb)
        {
            float a = xa + side * 3, b = xb;
            float w = Mathf.Min(a, b), e = Mathf.Max(a, b);
            // The nave is capped at 30. For example, za = 100 and zb = 150 give z1 = 130 and cz =
            // 115, and the rest of the plot is left empty.
            float nave = Mathf.Min(zb - za, 30);                  // a church, not an airfield
            float z0 = za, z1 = za + nave; float cz = (z0 + z1) * .5f;
            W.Box(w, -.5f, z0, e, 0, z1, Block.Flagstone);
            W.Walls(w, z0, e, z1, 0, 10, 1, Block.CastleStone);
            float roofY = 10;
            for (float a2 = w - .5f, b2 = e + .5f; b2 - a2 > 1; a2 += .5f, b2 -= .5f, roofY += .5f)
                W.Box(a2, roofY, z0 - .5f, b2, roofY + .5f, z1 + .5f, Block.Slate);
            W.ArchX(cz, 3.5f, 0, 6, a - side * 0.5f, a + side * 1.5f);
            for (float z = w + 4; z < e - 3; z += 5)
                for (int side2 = 0; side2 < 2; side2++)
                {
                    float zz = side2 == 0 ? z0 : z1 - 1;
                    W.Box(z, 3, zz, z + 1.5f, TowerR, zz + 1, Chance(0.75f) ? Block.StainedGlass : Block.Air);
                }
            // Benches down the centre line every 3 units, stopping 4 short of z1 to leave room
            // before the tower end.
            for (float z = z0 + 3; z < z1 - 4; z += 3)
                Prop(VoxelProps.Bench(), new Vector3((w + e) * .5f, 0, z), 90);
            // The altar stands 3 in from the far wall at b. Its yaw and the candles' offset of
            // side * 1.5 both point it toward the door on the yard side.
            float hz = b - side * 3;
            Prop(VoxelProps.Altar(), new Vector3(hz, 0, cz), side > 0 ? -90 : 90);
            CandleLight(new Vector3(hz - side * 1.5f, 0, cz - 2), -1);
            CandleLight(new Vector3(hz - side * 1.5f, 0, cz + 2), -1);
            // The message sits 1.05 from the outer edge, just inside the 1-thick wall, turned to
            // face into the nave.
            Message(new Vector3(b - side * 1.05f, 5, cz), side > 0 ? 90 : -90, "HE IS\nCOMING", 2.4f);
            for (int i = 0; i < 4; i++) Corpse(new Vector3(R(w + 2, e - 2), 0, R(z0 + 2, z1 - 2)));
            Room<RoomFixture>(new RoomFixture { name = "THE CHAPEL ALTAR", kind = RoomFixture.Kind.Altar, point = new Vector3(hz - side * 1.8f, 0, cz) });

            // The bell tower.
            float tz = b - side * 3, tzc = z1 - 3;
            W.Box(tz - 3, 0, tzc - 3, tz + 3, 18, tzc + 3, Block.CastleStone);
            // These two carves cross at y 13 to 17, opening the belfry on all four sides.
            W.Carve(tz - 2, 13, tzc - 3, tz + 2, 17, tzc + 3);
            W.Carve(tz - 3, 13, tzc - 2, tz + 3, 17, tzc + 2);
            W.Pyramid(tz - 3.5f, tzc - 3.5f, tz + 3.5f, tzc + 3.5f, 18, Block.Slate);
            Transform bell = new GameObject("Chapel Bell").transform;
            // The bell's pivot is at y 17 and the model hangs 2.1 below it. BellToll goes on the
            // pivot object, with a radius of 40 and an interval vector of (22, 45).
            bell.SetParent(PropRoot, false); bell.position = new Vector3(tz, 17, tzc);
            VoxelProps.Place(bell, VoxelProps.Bell(), bell.position + Vector3.down * 2.1f, 0, 1, false);
            BellToll bt = bell.gameObject.AddComponent<BellToll>();
            bt.radius = 40;
            bt.interval = new Vector2(22, 45);
        }

        static void Storehouse(int side, float xa, float za, float zb)
        {
            float cz = (za + zb) * .5f;
            // The half length in z is capped at 9, or at half the plot if that is smaller. A plot
            // 14 long gives storeTop = 7, so the walls span cz ± 7.
            float storeTop = Mathf.Min(9f, (zb - za) * 0.5f);
            float a = xa + side * 2, c = xa + side * 14;
            float w = Mathf.Min(a, c), e = Mathf.Max(a, c);
            W.Box(w, -.5f, cz - storeTop, e, 0, cz + storeTop, Block.Planks);
            W.Walls(w, cz - storeTop, e, cz + storeTop, 0, 5, .5f, Block.Planks);
            // Beams every 3 units line both long walls, from one end to the other.
            for (float z = cz - storeTop; z <= cz + storeTop; z += 3)
            {
                W.Box(w, 0, z, w + .5f, 5, z + .5f, Block.Beam);
                W.Box(e - .5f, 0, z, e, 5, z + .5f, Block.Beam);
            }
            W.GableZ(w - .5f, cz - storeTop - .5f, e + .5f, cz + storeTop + .5f, 5, Block.Thatch, Block.Air);
            // The archway in.
            W.ArchX(cz, IsleR, 0, 3.5f, a - side * 0.5f, a + side * 1);
            W.Erode(w, 5, cz - storeTop, e, 12, cz + storeTop, 0.1f, 111);
            // Crates and barrels, some of them stacked.
            for (int i = 0; i < HangmansCrown; i++)
            {
                Vector3 p = new Vector3(R(w + 1.5f, e - 1.5f), 0, R(cz - storeTop + 1.5f, cz + storeTop - 1.5f));
                // Skipped positions are not retried, so a run can place fewer than HangmansCrown
                // props.
                if (Mathf.Abs(p.z - cz) < 1.5f && Mathf.Abs(p.x - a) < 4) continue;    // a way in stays clear
                Prop(Chance(0.5f) ? VoxelProps.Crate(0) : VoxelProps.Barrel(0), p, R(0, 90));
                // About three in ten placements get a crate stacked 0.9 above.
                if (Chance(0.3f))
                    Prop(VoxelProps.Crate(RI(0, 2)), p + Vector3.up * .9f, R(0, 90));
            }
            Torch(new Vector3(c - side * 0.75f, 3, cz), side > 0 ? 90 : -90, 8, FarScale);
            Corpse(new Vector3((w + e) * .5f, 0, cz + 2));
            Room<RoomCache>(new RoomCache { name = "THE STOREHOUSE", what = "Break open the quartermaster's strongbox", point = new Vector3(c - side * 2f, 0, cz - storeTop + 2) });
        }

        static void RuinedHouse(int side, float xa, float za, float zb, bool hatch = false)
        {
            float cz = (za + zb) * .5f;
            // For side +1, a is 15 and d is 29. hw is capped at 8, like the storehouse's half
            // length.
            float hw = Mathf.Min(8f, (zb - za) * 0.5f);
            float a = xa + side * 2, d = xa + side * 16;
            float w = Mathf.Min(a, d), e = Mathf.Max(a, d);
            W.Walls(w, cz - hw, e, cz + hw, 0, 7, 1f, Block.CastleStone);
            W.ArchX(cz, 3, 0, 4, a - side * 0.5f, a + side * 1.5f);
            // The two erode passes start at y 1 and y 2 with the same fraction and different last
            // arguments, so the band from 2 to 8 goes through both.
            W.Erode(w - 1, 1, cz - hw - 1, e + 1, 8, cz + hw + 1, 0.40f, 121);
            W.Erode(w - 1, 2, cz - hw - 1, e + 1, 8, cz + hw + 1, 0.40f, 122);
            W.Recolor(w - 1, 0, cz - hw - 1, e + 1, 8, cz + hw + 1, Block.Charred, 0.25f);
            W.Rubble(w, cz - hw, e, cz + hw, 0, 0.08f, Block.CastleStone, 123);
            for (int i = 0; i < 4; i++)
            {
                float x = R(w + 1f, e - 1f), z = R(cz - hw + 1f, cz + hw - 1f);
                W.Box(x, 0, z, x + .5f, R(1, 3), z + 3, Block.Charred);
            }
            Bonfire(new Vector3((w + e) * .5f, 0, cz), 1.4f);
            for (int i = 0; i < 3; i++) Skeleton(new Vector3(R(w + 1, e - 1), 0, R(cz - hw + 1f, cz + hw - 1f)));

            // A hatch in the floor.
            if (!hatch) return;
            // The hatch x is a fixed 26 on the east side and DemonY on the west, not derived from
            // the house bounds. Its z is 4 south of centre.
            float hx = side > 0 ? 26 : DemonY;
            float hz = cz - 4;
            W.Box(hx - 2, 0, hz - 2, hx + 2, .25f, hz + 2, Block.Planks);
            // Cuts a 3 by 3 hole from y -2 up through the 4 by 4 plank pad, leaving a 0.5 plank
            // rim around it.
            W.Carve(hx - 1.5f, -2, hz - 1.5f, hx + 1.5f, .5f, hz + 1.5f);
            // The door prop lies beside the hole, 2.6 toward the far side, tipped 84 degrees about
            // x.
            Prop(VoxelProps.Door(), new Vector3(hx + side * 2.6f, 0.3f, hz), 0, false, 1f, new Vector3(84, 0, 0));
            Sign(new Vector3(hx - side * 2.8f, 0, hz + 1.5f), R(-10, 10) + (side > 0 ? 90 : -90), "MIND\nTHE DROP");
            // Records the hatch centre at floor level in the shared ruinHatches list, for code
            // outside these builders to read.
            ruinHatches.Add(new Vector3(hx, 0, hz));
        }
    }
}
