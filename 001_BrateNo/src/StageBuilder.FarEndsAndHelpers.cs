using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The far ends of the level: the crown, the leap, the quarry pit and the
    /// company's camp, plus the shared helpers that place props, lights and gates.
    /// </summary>
    public static partial class StageBuilder
    {
        /// <summary>
        /// The western crown: corner posts and a raised beam with hanged bodies
        /// under it, a ring of gibbet posts with skulls, a fire, a chest and a
        /// path back down.
        /// </summary>
        private static void BuildCrown()
        {
            float cx = CrownAt.x, cz = CrownAt.y;

            /* Two posts either side of the front. */
            float floor = HangmansCrown + 2f, roof = floor + 8f, front = cz + 1f;
            W.Box(cx - 4.75f, floor, front - 0.375f, cx - 4f, roof + 0.5f, front + 0.375f, Block.Beam);
            W.Box(cx + 4f, floor, front - 0.375f, cx + 4.75f, roof + 0.5f, front + 0.375f, Block.Beam);

            /* The beam across them, with stepped braces down each side. */
            W.Box(cx - TerraceRidge, roof, front - 0.375f, cx + TerraceRidge, roof + 0.75f, front + 0.375f, Block.Beam);
            // side is -1 then 1, mirroring the braces about cx; i steps 0, 0.5, 1, 1.5, so each
            // brace climbs half a block in and half a block up four times.
            for (int side = -1; side <= 1; side += 2)
                for (float i = 0; i < 2f; i += 0.5f)
                    W.Box(cx + side * (4f - i) - 0.25f, roof - 2f + i, front - 0.25f,
                          cx + side * (4f - i) + 0.25f, roof - 1.5f + i, front + 0.25f, Block.Beam);

            /* Six hanged in a row along the front; coming near stirs them. */
            StirScare stir = ScareRoot("Scare: The Crown", new Vector3(cx, 0f, cz)).gameObject.AddComponent<StirScare>();
            stir.radius = 9f;
            for (int n = 0; n < 6; n++)
            {
                // The six bodies are 1.3 apart starting 3.25 left of centre, so they run from cx -
                // 3.25 to cx + 3.25 and stay inside the posts at plus and minus 4.
                var h = Hanged(new Vector3(cx - 3.25f + n * 1.3f, 8f, front), R(2f, 4f));
                var sway = h.GetComponent<Sway>();
                // Only bodies that carry a Sway are handed to the scare; one without it is
                // skipped, so the list never holds null.
                if (sway != null) stir.targets.Add(sway);
            }
            /* The five crows. */
            for (int i = 0; i < 5; i++)
                Prop(VoxelProps.Crow(), new Vector3(cx + R(-5f, 5f), 8.75f, front), R(0f, 360f));

            /* Ten gibbet posts in a ring, a skull on each. */
            for (int i = 0; i < HangmansCrown; i++)
            {
                // Spreads the posts evenly on a full circle, so each post sits a turn divided by
                // HangmansCrown after the one before.
                float a = i * Mathf.PI * 2f / HangmansCrown;
                float x = cx + Mathf.Cos(a) * TowerR, z = cz + Mathf.Sin(a) * TowerR;
                W.Box(x - 0.25f, floor, z - 0.25f, x + 0.25f, floor + 3f, z + 0.25f, Block.Beam);
                PropAt(VoxelProps.Skull(), new Vector3(x, floor + 3f, z), R(0f, 360f));
            }

            /* A fire, a chest and three skeletons on the ground. */
            Bonfire(new Vector3(cx, 0f, cz - 4f), 2.2f);
            Chest(new Vector3(cx + 2f, 0f, front + 2f));
            for (int i = 0; i < 3; i++)
                Skeleton(new Vector3(cx + R(-5f, 5f), 0f, cz + R(-5f, 5f)));

            /* The path back down. */
            Path(IsleR, Block.Soil, 0.8f, 0f,
                new Vector2(cx - 2f, cz + WestNear), new Vector2(cx + 18f, cz + DropX0),
                new Vector2(cx + 20f, cz), new Vector2(cx + 8f, cz - 10f), new Vector2(cx, cz - 6f));
            Sign(new Vector3(cx - 4f, 0f, cz + 38f),
                HoleZ1 + R(CryptY, 10f), "THE CROWN\nALL ROADS\nEND HERE");
            Gust(new Vector3(cx, floor - 2f, cz), 18f, 16f, new Vector3(-0.6f, 0f, 1f), GaolCellLen);
        }

        /// <summary>
        /// The south-eastern leap: a stone slab with low walls down each flank on a
        /// weathered foundation, a lantern at its tip, and a statue with candles,
        /// skulls and bones out beyond it.
        /// </summary>
        private static void BuildLeap()
        {
            const float X = 150f;
            /* The slab. */
            const float Z0 = -16f;
            W.Box(X - 2f, -1f, Z0, X + 2f, 0f, -2f, Block.CastleStone);
            /* A low wall down each flank. */
            W.Box(X - 2f, 0f, Z0, X - 1.5f, 1f, -2f, Block.CastleStone);
            W.Box(X + 1.5f, 0f, Z0, X + 2f, 1f, -2f, Block.CastleStone);
            /* The pier under it, then moss and weathering. */
            W.Box(X - 1.5f, CryptY - 14f, -9f, X + 1.5f, -1f, -7f, Block.CastleStone);
            // About three in ten stones in the slab and walls turn to moss; the fixed seed keeps
            // the pattern the same each build.
            W.Recolor(X - 2f, CryptY - 14f, Z0, X + 2f, 1f, -2f, Block.MossStone, 0.3f, Block.CastleStone, 741);
            // The different fixed seeds give each erosion its own repeatable pattern.
            W.Erode(X - IsleR, CryptY - 14f, -6f, X + IsleR, 1f, -1f, 0.5f, 742);
            W.Erode(X - IsleR, 0f, -16f, X + IsleR, 1f, -6f, 0.3f, 743);
            W.Erode(X - IsleR, CryptY - 14f, -16f, X + IsleR, -1f, -6f, 0.2f, 744);

            ChestAt(new Vector3(X, 0f, -4f));
            VoxelProps.AddLight(PropAt(VoxelProps.LanternPost(), new Vector3(X + 1f, 0f, -17f), 0f, true),
                VoxelProps.LanternFlame, new Color(1f, 0.65f, 0.35f), RecessHalf, 2.2f, 0.15f);

            // The statue stands ten blocks beyond the slab's end at -16, across open air.
            Vector3 isle = new Vector3(X, 0f, -26f);
            Statue(isle, HoleZ1, false);
            CandleLight(isle + new Vector3(-1.5f, 0f, -1f), 1);
            CandleLight(isle + new Vector3(1.5f, 0f, -1.2f), 5, false);
            Skulls(isle + new Vector3(0f, 0f, -2f), 6, 1.4f);
            Prop(VoxelProps.BonePile(0), isle + new Vector3(-1.8f, 0f, -4f), R(0f, 360f));
            /* Four skeletons further out past the statue. */
            for (int i = 0; i < 4; i++) Skeleton(new Vector3(X + R(-2f, 2f), 0f, R(-40f, -24f)));
            Sign(new Vector3(X - 4f, 0f, -48f), R(CryptY, 10f), "THE LEAP\nOF FAITH");
            Gust(new Vector3(X, -1f, -26f), 16f, 12f, Vector3.back, 3.5f);
        }

        /// <summary>
        /// The quarry pit to the north-west: scattered rubble around a sunken hut
        /// with a thatched roof, gibbets, carts and crates, lanterns, the dead, and
        /// an ambush scare around it.
        /// </summary>
        private static void BuildQuarry()
        {
            float qx = QuarryAt.x, qz = QuarryAt.y;

            float depth = -5f;
            float x0 = qx - 7f, x1 = qx - 2f, z0 = qz - 8f, z1 = qz - 4f;
            /* Rubble around the pit, kept off the hut's footprint. */
            for (int i = 0; i < 10; i++)
            {
                // Angle, distance from the pit centre and half-size are drawn fresh for each rock,
                // so the layout differs on every build.
                float a = R(0f, Mathf.PI * 2f), r = R(4f, 9f), cr = R(0.75f, 1.25f);
                float cx = qx + Mathf.Cos(a) * r, cz = qz + Mathf.Sin(a) * r, h = R(1f, IsleR);
                // A rock whose centre falls inside the hut rectangle grown by IsleR on each side
                // is dropped, so rubble never fills the hut or its doorway.
                if (cx > x0 - IsleR && cx < x1 + IsleR && cz > z0 - IsleR && cz < z1 + IsleR) continue;
                W.Box(cx - cr, depth, cz - cr, cx + cr, depth + h, cz + cr,
                    Chance(0.5f) ? Block.Sandstone : Block.Rock);
            }

            /* The hut: a plank floor, three plank walls and a thatched roof. */
            W.Box(x0, depth - 0.5f, z0, x1, depth, z1, Block.Planks);
            W.Box(x0, depth, z0, x1, depth + 3f, z0 + 0.5f, Block.Planks);
            W.Box(x0, depth, z0, x0 + 0.5f, depth + 3f, z1, Block.Planks);
            W.Box(x1 - 0.5f, depth, z0, x1, depth + 3f, z1, Block.Planks);
            W.Box(x0 - 0.5f, depth + 3f, z0 - 0.5f, x1 + 0.5f, depth + 3.5f, z1 + 0.5f, Block.Thatch);
            W.Erode(x0 - 1f, depth + 3f, z0 - 1f, x1 + 1f, depth + 4f, z1 + 1f, 0.25f, 751);
            ChestAt(new Vector3(x0 + 1.5f, depth, z0 + 1.5f));
            Prop(VoxelProps.Crate(0), new Vector3(x1 - 1.3f, 0f, z0 + 1.3f), R(0f, 90f), true);
            CandleLight(new Vector3(x0 + 3f, 0f, z0 + 1f), 2);

            /* Two gibbets, arms facing each other. */
            Gibbet(qx + 6f, qz + 4f, -1f);
            Gibbet(qx - 2f, qz + 8f, 1f);

            /* The work's cart and crates, and lanterns for the approach. */
            Prop(VoxelProps.Cart(), new Vector3(qx + 7f, 0f, qz - 6f), R(0f, 360f), true);
            for (int i = 0; i < 3; i++)
                Prop(VoxelProps.Crate(1), new Vector3(qx + 8f + R(-1.5f, 1.5f), 0f, qz - 3f + R(-1f, 1f)), R(0f, 90f), true);
            foreach (Vector3 post in new[] { new Vector3(qx + 3f, 0f, qz - 8f), new Vector3(qx - 7f, 0f, qz + 5f) })
                VoxelProps.AddLight(Prop(VoxelProps.LanternPost(), post, 0f, true),
                    VoxelProps.LanternFlame, new Color(1f, 0.65f, 0.35f), RecessHalf, 2f, 0.15f);

            /* The dead of the pit. */
            for (int i = 0; i < 7; i++)
                Skeleton(new Vector3(qx + R(-9f, 9f), 0f, qz + R(-9f, 9f)));
            for (int i = 0; i < 3; i++)
                Corpse(new Vector3(qx + R(-8f, 8f), 0f, qz + R(-8f, 8f)));

            /* An ambush from eight points in a ring around the pit. */
            AmbushScare pit = ScareRoot("Scare: The Pit", new Vector3(qx, 0f, qz)).gameObject.AddComponent<AmbushScare>();
            pit.radius = 6f;
            for (int i = 0; i < 8; i++)
            {
                // Eight points a quarter of pi apart, which is 45 degrees, close the ring at 9
                // units, three outside the 6 unit trigger radius.
                float a = i * Mathf.PI * 0.25f;
                pit.points.Add(Up(new Vector3(qx + Mathf.Cos(a) * 9f, 0f, qz + Mathf.Sin(a) * 9f)));
            }

            Sign(new Vector3(qx + 3f, 0f, qz + 27f), HoleZ1 + R(CryptY, 10f), "THE PIT\nNO ONE\nCLIMBS OUT");
        }

        /// <summary>
        /// The Last Company's camp: a ring of carts with gaps, four tents around a
        /// fire with the dead seated at it, a rack and armour, a banner on a beam,
        /// a chest, scattered bodies, a howl and two signs.
        /// </summary>
        private static void BuildCompany()
        {
            float cx = CompanyAt.x, cz = CompanyAt.y;
            Vector3 camp = new Vector3(cx, 0f, cz);

            /* A ring of carts, some tipped, with gaps left in it. */
            for (int i = 0; i < Quarry; i++)
            {
                // The step is a twelfth of a turn, so 30 degrees each; the gap tests below are in
                // degrees, so each position is converted once here.
                float a = i * Mathf.PI * 2f / 12, angle = a * Mathf.Rad2Deg;
                // Positions at 90 and 120 degrees are skipped, leaving a gap in the ring on that
                // side.
                if (angle > 70f && angle < 130f) continue;
                // Skips the position at 210 degrees for a second, narrower gap.
                if (angle > 195f && angle < 245f) continue;
                // Skips the position at 0 degrees, which is the only angle under 10.
                if (angle < 10f) continue;
                Vector3 o = new Vector3(cx + Mathf.Cos(a) * RecessHalf, 0f, cz + Mathf.Sin(a) * RecessHalf);
                // The yaw is the negative of the ring angle so each cart turns with the ring;
                // about three in ten get a 10 to 18 degree roll about z to look tipped.
                Prop(VoxelProps.Cart(), o, -angle + R(-8f, 8f),
                    true, 1f, Chance(0.3f) ? new Vector3(0f, 0f, R(10f, 18f)) : default);
            }
            for (int i = 0; i < 4; i++)
            {
                float ta = (i * 90f + 45f) * Mathf.Deg2Rad;
                Tent(new Vector3(cx + Mathf.Cos(ta) * 6f, 0f, cz + Mathf.Sin(ta) * 6f), i % 2 == 0);
            }
            /* The fire, with three seated dead and a bench around it. */
            Bonfire(camp, 0.9f);
            for (int i = 0; i < 4; i++)
            {
                float ta = i * Mathf.PI * 0.5f;
                Vector3 on = camp + new Vector3(Mathf.Cos(ta), 0f, Mathf.Sin(ta)) * 2.6f;
                if (i < 3)
                    Prop(VoxelProps.SeatedCorpse(RI(0, 4)), on, FaceYaw(on, camp));
                else
                    Prop(VoxelProps.Bench(), on, FaceYaw(on, camp) + 90f, true);
            }
            /* A weapon rack and a suit of armour. */
            Prop(VoxelProps.Rack(), camp + new Vector3(-8f, 0f, 1f), 90f, true);
            Prop(VoxelProps.ArmorBody(), camp + new Vector3(-7.5f, 0f, HallTop), -90f, true);
            Prop(VoxelProps.ArmorHelm(false), camp + new Vector3(-7.5f, 2.05f, HallTop), -90f, false);
            /* A post and arm with the company's banner. */
            Vector3 hold = camp + new Vector3(3f, 0f, 9f);
            W.Box(hold.x - 0.25f, 0f, hold.z - 0.25f, hold.x + 0.25f, 6.5f, hold.z + 0.25f, Block.Beam);
            W.Box(hold.x - 1.5f, 6f, hold.z - 0.25f, hold.x + 0.25f, 6.5f, hold.z + 0.25f, Block.Beam);
            Prop(VoxelProps.Banner(2), new Vector3(hold.x - 0.8f, 3.1f, hold.z - 0.3f), 0f);
            Chest(camp + new Vector3(GaolCellLen, 0f, -6.5f));
            /* The dead scattered through the camp. */
            for (int i = 0; i < 6; i++)
                Corpse(camp + new Vector3(R(-9f, 9f), 0f, R(-9f, 9f)));
            for (int i = 0; i < 4; i++)
                Skeleton(camp + new Vector3(R(CryptY, 10f), 0f, R(CryptY, 10f)));
            /* A howl, heard from where it is. */
            StingerScare gut = ScareRoot("Scare: The Company", camp).gameObject.AddComponent<StingerScare>();
            gut.stinger = StingerId.Howl;
            gut.radius = 10f;
            gut.positional = true;

            Sign(camp + new Vector3(-12f, 0f, -12f), 45f + R(-10f, 10f),
                "THE LAST\nCOMPANY");
            Sign(camp + new Vector3(13f, 0f, 3f), -90f + R(-10f, 10f),
                "PAID\nIN FULL");
        }

        /// <summary>
        /// A tent: a gabled canvas roof along one axis with its inside carved open,
        /// a centre pole, and sometimes a body beside it.
        /// </summary>
        static void Tent(Vector3 p, bool alongZ)
        {
            // Raises the point to the ground so the roof, the carve and the pole all start on the
            // surface.
            p = Up(p);
            if (alongZ)
            {
                W.GableZ(p.x - 2f, p.z - IsleR, p.x + 2f, p.z + IsleR, p.y, Block.Banner, Block.Air);
                W.Carve(p.x - 1.5f, p.y, p.z - 2f, p.x + 1.5f, p.y + 1.5f, p.z + 3f);
            }
            else
            {
                W.GableX(p.x - IsleR, p.z - 2f, p.x + IsleR, p.z + 2f, p.y, Block.Banner);
                W.Carve(p.x - 2f, p.y, p.z - 1.5f, p.x + 3f, p.y + 1.5f, p.z + 1.5f);
            }
            W.Box(p.x - 0.25f, p.y, p.z - 0.25f, p.x + 0.25f, p.y + IsleR, p.z + 0.25f, Block.Beam);  /* the pole */
            // Ground is read at the pole's raised point and taken back off, because Corpse raises
            // its point again through Prop.
            if (Chance(0.6f)) Corpse(p + new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)) - Vector3.up * Ground(p));
        }

        // Helpers

        static float R(float min, float max) { return Random.Range(min, max); }
        /// <summary>
        /// The upper bound is never returned.
        /// </summary>
        static int RI(int min, int maxExclusive) { return Random.Range(min, maxExclusive); }
        /// <summary>
        /// Random.value is in 0 to 1, so p of 0 never passes and p of 1 always does.
        /// </summary>
        static bool Chance(float p) { return Random.value < p; }
        /// <summary>
        /// Throws on an empty array, since Random.Range(0, 0) gives 0 and indexes past the end.
        /// </summary>
        static T Pick<T>(params T[] items) { return items[Random.Range(0, items.Length)]; }
        static Bounds Box(float x0, float y0, float z0, float x1, float y1, float z1)
        {
            Bounds b = new Bounds();
            b.SetMinMax(new Vector3(x0, y0, z0), new Vector3(x1, y1, z1));
            return b;
        }

        static Color C(float r, float g, float b) { return new Color(r, g, b); }

        /// <summary>
        /// A portcullis with a lit blood seal hanging on it, driven by a
        /// <see cref="ZoneGate"/> that sinks it into the floor.
        /// </summary>
        static ZoneGate SealedPortcullis(float x, float z, float floorY, float width, float height)
        {
            Transform trap = new GameObject("Sealed Gate").transform;
            trap.SetParent(Level, false);
            trap.position = new Vector3(x, floorY, z);
            ZoneGate g = trap.gameObject.AddComponent<ZoneGate>();
            Transform slab = VoxelProps.Place(trap, VoxelProps.Portcullis(width, height),
                new Vector3(x, floorY, z), 0f, 1f, true, default, "Portcullis");
            Transform seal = VoxelProps.Place(slab, VoxelProps.BloodSeal(),
                new Vector3(x, floorY + height * 0.45f - 1.6f, z - 0.35f), 0f, 1f, false, default, "Blood Seal");
            VoxelProps.AddLight(seal, new Vector3(0f, 1.6f, -2f), new Color(1f, 0.1f, 0.05f), 14f, 3f, 0.35f).name = "Seal Light";
            g.portcullis = slab;
            g.seal = seal.gameObject;
            // Sinking one block more than the gate is tall takes its top below the floor line.
            g.sinkDepth = height + 1f;
            // The footprint spans the width, one block below the floor up to two above, and IsleR
            // either side in z.
            g.footprint = Box(x - width * 0.5f, floorY - 1f, z - IsleR, x + width * 0.5f, floorY + 2f, z + IsleR);
            return g;
        }

        /// <summary>
        /// A lit blood seal floating on its own, bobbing gently, with no
        /// portcullis behind it.
        /// </summary>
        static ZoneGate FloatingSeal(Vector3 at, float yaw, float scale)
        {
            Transform trap = new GameObject("Blood Seal").transform;
            trap.SetParent(Level, false);
            trap.position = at;
            ZoneGate g = trap.gameObject.AddComponent<ZoneGate>();
            Transform seal = VoxelProps.Place(trap, VoxelProps.BloodSeal(), at, yaw, scale, false, default, "Blood Seal");
            // Bob gives the free seal its drift, a quarter block up and down.
            seal.gameObject.AddComponent<Bob>().amplitude = 0.25f;
            VoxelProps.AddLight(seal, new Vector3(0f, 1.6f, 0f), new Color(1f, 0.1f, 0.05f), 16f, 3.2f, 0.35f).name = "Seal Light";
            // Here the whole parent is the seal, so turning it off takes the light and the bob
            // with it; there is no portcullis to set.
            g.seal = trap.gameObject;
            return g;
        }

        /// <summary>
        /// A barred shortcut gate: a portcullis with two chains and a padlock on
        /// the side it opens from, raised by a <see cref="ShortcutDoor"/> and
        /// registered with the open-stage director.
        /// </summary>
        static ShortcutDoor BarredGate(Vector3 at, float yaw, float width, float height,
            Vector3 openFrom, string where)
        {
            Transform trap = new GameObject("Barred Gate").transform;
            trap.SetParent(Level, false);
            trap.position = at;
            ShortcutDoor s = trap.gameObject.AddComponent<ShortcutDoor>();
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            s.door = VoxelProps.Place(trap, VoxelProps.Portcullis(width, height),
                at, yaw, 1f, true, default, "Portcullis");
            /* Two chains hanging on the opening side. */
            Vector3 outward = openFrom.normalized * 0.4f;
            for (int c = -1; c <= 1; c += 2)
                VoxelProps.Place(s.door, VoxelProps.Chain(40),
                    at + rot * new Vector3(c * width * 0.3f, height - 0.2f - 2.4f, 0f) + outward, yaw);
            /* The padlock: a small crate on the opening side. */
            VoxelProps.Place(s.door, VoxelProps.Crate(0), at + Vector3.up * 0.9f + openFrom.normalized * 0.8f,
                yaw, 0.35f, false, default, "Padlock");

            // The door keeps the normalized direction, so the length of openFrom never matters
            // past here.
            s.openFrom = openFrom.normalized;
            s.raise = height + 1f;
            // Rotating the extents by yaw and taking absolute values keeps the bounds axis-aligned
            // with positive sizes; at 90 degrees width and depth swap.
            Vector3 half = rot * new Vector3(width, 3.0f, 4.0f);
            s.footprint = new Bounds(at + Vector3.up * 0.5f,
                new Vector3(Mathf.Abs(half.x), 3.0f, Mathf.Abs(half.z)));
            s.where = where;
            // Registered with the director so it can find every shortcut door; each call adds one
            // more entry.
            Open.doors.Add(s);
            return s;
        }

        static Transform Prop(PropModel m, Vector3 pos, float yaw = 0f,
            bool collider = false, float scale = 1f, Vector3 tilt = default)
        {
            return VoxelProps.Place(PropRoot, m, Up(pos), yaw, scale, collider, tilt);
        }

        /// <summary>
        /// A wall torch with its light placed at the flame.
        /// </summary>
        static Light Torch(Vector3 pos, float yaw, float range = 10f, float intensity = 2.4f)
        {
            Transform mount = VoxelProps.Place(LightRoot, VoxelProps.Torch(),
                Up(pos), yaw, 1f, false, default, "Torch");
            return VoxelProps.AddLight(mount, VoxelProps.TorchFlame + new Vector3(0f, 0.1f, -0.4f),
                new Color(1f, 0.55f, 0.25f), range, intensity, 0.3f);
        }

        static Light Brazier(Vector3 pos, float range = 12f)
        {
            Transform mount = VoxelProps.Place(LightRoot, VoxelProps.Brazier(),
                Up(pos), R(0f, 360f), 1f, true, default, "Brazier");
            Particles.Embers(mount, Vector3.up * 1.2f, 0.7f);
            return VoxelProps.AddLight(mount, new Vector3(0f, 1.8f, 0f),
                new Color(1f, 0.5f, 0.2f), range, 2.8f, 0.3f);
        }

        static Light Bonfire(Vector3 pos, float size = 1f)
        {
            Transform mount = VoxelProps.Place(LightRoot, VoxelProps.Bonfire(RI(0, 3)),
                Up(pos), R(0f, 360f), size, false, default, "Bonfire");
            Particles.Embers(mount, Vector3.up * size, size);
            Particles.Smoke(mount, Vector3.up * size * 2f, size);
            // The range grows with size: size 1 gives 14, the crown's 2.2 gives 20.
            return VoxelProps.AddLight(mount, new Vector3(0f, 1.5f, 0f), new Color(1f, 0.48f, 0.18f),
                9f + size * 5f, 2.6f, 0.3f);
        }

        static void CandleLight(Vector3 pos, int variant = -1, bool lit = true)
        {
            // A negative variant picks one of six at random; zero or more is used as given.
            Transform mount = VoxelProps.Place(LightRoot, VoxelProps.Candles(variant < 0 ? RI(0, 6) : variant),
                Up(pos), R(0f, 360f), 1f, false, default, "Candles");
            if (lit) VoxelProps.AddLight(mount, new Vector3(0f, 0.6f, 0f),
                new Color(1f, 0.72f, 0.4f), 5f, 1.6f, 0.25f);
        }

        static void Corpse(Vector3 p)
        {
            Prop(VoxelProps.Corpse(RI(0, 8)), p, R(0f, 360f));
        }

        static void Skeleton(Vector3 p)
        {
            Prop(VoxelProps.Skeleton(RI(0, 5)), p, R(0f, 360f));
        }

        static void Skulls(Vector3 p, int n, float spread)
        {
            for (int i = 0; i < n; i++)
                Prop(VoxelProps.Skull(), p + new Vector3(R(-spread, spread), 0f, R(-spread, spread)),
                    R(0f, 360f), false, 1f, new Vector3(R(-25f, 25f), 0f, R(-25f, 25f)));
        }

        /// <summary>A body hanging from a point, swaying slightly.</summary>
        static Transform Hanged(Vector3 hook, float swing = 5f)
        {
            hook = Up(hook);
            Transform pivot = new GameObject("Hanged").transform;
            pivot.SetParent(PropRoot, false);
            pivot.position = hook;
            // The body takes the pivot's random yaw so it faces the same way the sway swings it.
            pivot.rotation = Quaternion.Euler(0f, R(0f, 360f), 0f);
            pivot.gameObject.AddComponent<Sway>().amplitude = swing;
            VoxelProps.Place(pivot, VoxelProps.Hanged(RI(0, 6)),
                hook + Vector3.down * 2.7f, pivot.eulerAngles.y);
            return pivot;
        }

        static Transform Cage(Vector3 hook)
        {
            Transform pivot = new GameObject("Hanging Cage").transform;
            pivot.SetParent(PropRoot, false);
            pivot.position = hook;
            pivot.gameObject.AddComponent<Sway>().amplitude = 4f;
            VoxelProps.Place(pivot, VoxelProps.GibbetCage(), hook + Vector3.down * 3.1f, R(0f, 360f));
            return pivot;
        }

        /// <summary>
        /// A gibbet: a post snapped to the half-block grid with an arm out to one
        /// side and a swaying cage hanging from its end.
        /// </summary>
        static void Gibbet(float px, float z, float armDir, float y = 0f)
        {
            // Rounding doubled values to whole numbers snaps the post to the half-block grid; 3.3
            // becomes 3.5 and 3.2 becomes 3.0.
            px = Mathf.Round(px * 2f) / 2f;
            z = Mathf.Round(z * 2f) / 2f;
            y += Ground(px, z);
            W.Box(px, y, z, px + 0.5f, y + 7f, z + 0.5f, Block.Beam);
            // armDir gives the side the arm points to, so a negative value runs the box from px
            // back toward smaller x.
            W.Box(px, y + 6.5f, z, px + armDir * IsleR, y + 7f, z + 0.5f, Block.Beam);
            // The cage hangs a quarter block in from the arm's end, centred on the half-block-wide
            // beam.
            Cage(new Vector3(px + armDir * (IsleR - 0.25f) + 0.25f, y + 6.5f, z + 0.25f));
        }

        static void Chest(Vector3 p)
        {
            // Chest spots are raised to the ground and then kept above water before the director
            // takes them.
            Director.chestSpots.Add(AboveWater(Up(p)));
        }

        static void HoardSpot(Vector3 p)
        {
            Director.hoardSpots.Add(Up(p));
        }

        static void Sign(Vector3 p, float yaw, string text)
        {
            Props.WarningSign(PropRoot, Up(p), yaw, text);
        }

        /// <summary>A message written on a wall.</summary>
        static void Message(Vector3 p, float yaw, string text, float height)
        {
            Props.WallMessage(PropRoot, Up(p), yaw, text, height);
        }

        /// <summary>
        /// A slab of <paramref name="b"/> two blocks deep whose top face sits at
        /// <paramref name="y"/>.
        /// </summary>
        static void Floor(float x0, float z0, float x1, float z1, float y, Block b)
        {
            // The slab reaches two blocks down from y, so its top face sits exactly at y.
            W.Box(x0, y - 2f, z0, x1, y, z1, b);
        }

        /// <summary>
        /// Random patches of <paramref name="b"/> scattered over a rectangle.
        /// </summary>
        static void Blotches(float x0, float z0, float x1, float z1, float y, Block b,
            int count, float minR, float maxR)
        {
            for (int i = 0; i < count; i++)
                W.Splat(R(x0, x1), R(z0, z1), R(minR, maxR), y, b, 0.5f, RI(0, 9999));
        }

        static void Boulder(Vector3 c, Vector3 r, Block b = Block.Rock)
        {
            W.Ellipsoid(Up(c), r, b, 0.35f, RI(0, 9999));
        }

        static void Path(float width, Block b, float chance, float y, params Vector2[] points)
        {
            // With fewer than two points no segment is laid.
            for (int seg = 0; seg + 1 < points.Length; ++seg)
            {
                Vector2 a = points[seg], c = points[seg + 1];
                float len = Vector2.Distance(a, c);
                // Steps every half unit, including the far end; two equal points give a length of
                // zero, only t = 0 runs, and 0 / 0 in the Lerp gives NaN.
                for (float t = 0f; t <= len; t += 0.5f)
                {
                    Vector2 p = Vector2.Lerp(a, c, t / len);
                    // The sine adds up to 0.4 either way so the edge wanders; adding seg shifts
                    // the phase so the segments do not repeat one another.
                    float w = width * 0.5f + Mathf.Sin(t * 0.7f + seg) * 0.4f;
                    float py = y + Ground(p.x, p.y);
                    // The seed depends only on the segment index, so every step within a segment
                    // shares one recolour pattern.
                    W.Recolor(p.x - w, py - 0.5f, p.y - w, p.x + w, py, p.y + w,
                        b, chance, Block.Air, seg * 31 + 7);
                }
            }
        }

        static GameObject Barrier(Vector3 center, Vector3 size)
        {
            // Layer 2 is Unity's Ignore Raycast layer, so the wall blocks movement but not
            // raycasts.
            var go = new GameObject("Invisible Barrier") { layer = 2 };   /* Ignore Raycast */
            go.transform.SetParent(Level, false);
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        static Transform Group(Transform parent, string name)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }

        /// <summary>
        /// An empty object under the level, set on the ground at
        /// <paramref name="pos"/>, for a scare component to sit on.
        /// </summary>
        static Transform ScareRoot(string name, Vector3 pos)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(Level, false);
            t.position = Up(pos);
            return t;
        }

        static Color StageTint(int stage)
        {
            // C# % keeps the sign of the left operand, so stage 0 or below gives 0 or a negative
            // remainder and falls to white; stages 1, 4, 7 are white, 2, 5, 8 green and 3, 6, 9
            // violet.
            switch ((stage - 1) % 3)
            {
                case 1: return new Color(0.8f, 1.15f, 0.8f);
                case 2: return new Color(0.9f, 0.8f, 1.25f);
                default: return Color.white;
            }
        }

        static Palette Tint(Palette p, Color t)
        {
            p.fog *= t;
            p.ambient *= t;
            return p;
        }
    }
}
