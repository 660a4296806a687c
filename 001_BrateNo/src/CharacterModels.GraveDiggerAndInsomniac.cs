/*
 * Builds two voxel characters, each in one static method that adds a CharacterRig to the object's
 * GameObject, lays out the skeleton with BuildSkeleton, fills VoxelGrid pieces made by body.Model
 * or body.Local on rig bones and on extra pivots, then calls body.Bake before returning the rig.
 * In each method a loop over side = -1 and 1 draws left and right limbs from one set of
 * coordinates, multiplying x by side to mirror them, and gives each hand a different prop. Colours
 * are made once at the top and reused. Loose parts get Springy only after their grids are drawn.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class CharacterModels
    {
        // ==================================== The Grave Digger ====================================
        public static CharacterRig BuildGraveDigger(Transform m)
        {
            // The rig comes first because every later step hangs geometry off it; r.Pelvis,
            // r.Chest and r.Neck are read only after BuildSkeleton has run.
            CharacterRig r = m.gameObject.AddComponent<CharacterRig>();
            VoxelBody body = new VoxelBody(m, 0.04f);

            Color coat   = VoxelDraw.Hex(0x24242A); // 2368554 frock coat
            Color lining = VoxelDraw.Hex(0x3A3A42); // 3816002 coat lining
            Color linM   = VoxelDraw.Hex(0x8C8676); // 9209462
            Color trou   = VoxelDraw.Hex(0x4A3E30); // 4865584 trousers
            Color trouM  = VoxelDraw.Hex(0x6A5A42); // 6969922
            Color boot   = VoxelDraw.Hex(0x33261A); // 3352090 boots
            // dirt2 is a shade step of dirt, used as a second speckle colour on the boots and
            // blade.
            Color dirt   = GraveDiggerKit.Dirt;
            Color dirt2  = VoxelDraw.Shade(dirt, -3);
            Color vest   = VoxelDraw.Hex(0xC9C6B8); // 13223608
            Color vestM  = VoxelDraw.Shade(vest, -3);
            Color hatTone = VoxelDraw.Hex(0x2E2A26); // 3025446 hat
            Color hatBand = VoxelDraw.Hex(0x5A4630); // 5916208 hat band
            Color haft   = VoxelDraw.Hex(0x7A5634); // 8017460
            Color haftS  = VoxelDraw.Shade(haft, -3);
            Color spade  = VoxelDraw.Hex(0x8C9098); // 9212056 spade blade
            Color spadeS = VoxelDraw.Hex(0x7A4A2A); // 8014378
            Color wisp   = body.Glow(GraveDiggerKit.Wisp);
            Color bone   = GraveDiggerKit.Bone;
            Color notch  = VoxelDraw.Hex(0x2A2A2C); // 2763308
            Color cores  = VoxelDraw.Hex(0xD87A8A); // 14187146
            Color curlC  = VoxelDraw.Hex(0x8A8A86); // 9079430

            r.BuildSkeleton(m, -0.20f, 0.13f, -0.28f,
                0.32f, 0.30f, -0.04f,
                0.40f, 0.30f, 0.30f, 0.28f);
            r.Toe = 0.27f;
            r.Heel = 0.12f;

            // ---------------------------------- legs, feet and arms
            for (int side = -1; side <= 1; side += 2)
            {
                // Limb's two flags pick leg (true) or arm (false) and upper (true) or lower
                // (false), as the y ranges drawn on each grid show.
                VoxelGrid tr = body.Model(Limb(r, side, true, true), "Trouser", 0.07f);
                VoxelDraw.Prism(tr, side * 2, -15, -2, side * 5, -7, 2, trou);
                // Only the right thigh gets this patch and its two corner stitches, so the two
                // legs are not exact mirror copies.
                if (side > 0)
                {
                    VoxelDraw.CoatFront(tr, 2, -13, 4, -11, trouM, false, -64, 64);
                    tr.Set(2, -11, 3, VoxelDraw.Hex(0xB8A88A));
                    tr.Set(4, -13, 3, VoxelDraw.Hex(0xB8A88A));
                }

                tr = body.Model(Limb(r, side, true, false), "Trouser", 0.07f);
                VoxelDraw.Prism(tr, side * 2, -22, -2, side * 5, -16, 2, trou);
                // The cuff row sits at y = -15, the same height as the bottom row of the thigh
                // grid, so the two pieces overlap at the knee.
                tr.Box(side * 3, -15, -1, side * 4, -15, 1, trou);          // trouser cuff lip
                // Dirt covers only the bottom four rows, y -22 to -19; the seed 1 + side is 0 for
                // the left leg and 2 for the right.
                VoxelDraw.Speckle(tr, side * 2, -22, -2, side * 5, -19, 2, dirt, 0.45f, 1 + side);

                VoxelGrid bt = body.Model(Foot(r, side), "Boot", 0.07f);
                VoxelDraw.Prism(bt, side, -24, -3, side * 6, -22, 6, boot);
                // The sole is a full row one below the boot; erasing its two z = 6 cells at both x
                // extremes (side and side * 6) rounds the toe.
                bt.Box(side, -25, -3, side * 6, -25, 6, VoxelDraw.Hex(0x1E160E));    // dark sole
                bt.Erase(side, -25, 6);
                bt.Erase(side * 6, -25, 6);
                // Seeds 3 + side and 5 + side give each boot and each pass its own value: 2 and 4
                // on the left, 4 and 6 on the right.
                VoxelDraw.Speckle(bt, side, -25, -3, side * 6, -22, 6, dirt, 0.40f, 3 + side);
                VoxelDraw.Speckle(bt, side, -25, -3, side * 6, -24, 6, dirt2, 0.30f, 5 + side);

                VoxelGrid up = body.Model(Limb(r, side, false, true), "Coat Sleeve", 0.07f);
                VoxelDraw.Prism(up, side * 6, 1, -2, side * 9, 7, 1, coat);

                VoxelGrid lo = body.Model(Limb(r, side, false, false), "Coat Sleeve", 0.07f);
                VoxelDraw.Prism(lo, side * 6, -5, -2, side * 9, 0, 1, coat);
                // A ragged hem below the sleeve: at z = 6, 7, 8, 9 the depth -2 + (z % 4) is 0, 1,
                // -2, -1, and a cell is set only when H(z, side, 3) is under 0.5.
                for (int z = 6; z <= 9; z++)
                    if (VoxelDraw.H(z, side, 3) < 0.5f) lo.Set(side * z, -6, -2 + (z % 4), coat);
                VoxelDraw.Prism(lo, side * 7, -9, -1, side * 8, -6, 2, vest);
                lo.Box(side * 7, -11, 1, side * 7, -10, 1, vest);
                lo.Box(side * 8, -11, 2, side * 8, -10, 2, vest);
                lo.Box(side * 6, -8, 1, side * 6, -7, 2, vest);
                // vestM overwrites part of the vest prism's top row at y = -7, leaving a darker
                // band there.
                lo.Box(side * 7, -7, 2, side * 8, -7, 2, vestM);

                Transform hand = ModelKit.Pivot(Limb(r, side, false, false), "Hand",
                    new Vector3(0f, -0.33f, 0.04f), Vector3.zero);
                // The left hand only records its pivot and skips the rest of the loop body, so the
                // spade is built once, on the right hand.
                if (side < 0) { r.HandL = hand; continue; }
                r.HandR = hand;

                // ---------------------------------- the spade
                Transform spadeRoot = ModelKit.Pivot(hand, "Shovel", Vector3.zero, new Vector3(-37f, 0f, -8f));
                VoxelGrid sp = body.Local(spadeRoot, "Shovel", Vector3.zero, 0.07f);
                sp.Box(0, -2, 0, 0, 30, 0, haft);
                // Every fourth haft voxel, y = 0, 4, ..., 28, is redrawn in haftS, eight bands in
                // all.
                for (int y = 0; y <= 28; y += 4) sp.Set(0, y, 0, haftS);
                sp.Box(-2, -4, 0, 2, -4, 0, haft);                        // grip bar
                // Two posts at x = ±2, y -3 to -2 join the grip bar at y = -4 to the haft end at y
                // = -2.
                sp.Box(-2, -3, 0, -2, -2, 0, haft); sp.Box(2, -3, 0, 2, -2, 0, haft);

                // The blade has a pivot of its own under the spade root and is registered as the
                // Blade point after it is drawn.
                Transform bladeRoot = ModelKit.Pivot(spadeRoot, "Blade", new Vector3(0f, 1.25f, 0f), Vector3.zero);
                VoxelGrid bl = body.Local(bladeRoot, "Blade", Vector3.zero, 0.07f);
                bl.Box(-3, 1, 0, 3, 8, 0, spade);
                // The top corners at y = 8 are erased before the y = 9 row is added, so the tip
                // steps in.
                bl.Erase(-3, 8, 0); bl.Erase(3, 8, 0);
                bl.Set(-2, 9, 0, spade); bl.Box(-1, 9, 0, 1, 9, 0, spade);
                // The collar spans y -1 to 1 and z 0 to 1, where the blade meets the haft.
                bl.Box(-1, -1, 0, 1, 1, 1, VoxelDraw.Shade(spade, -3));     // collar
                VoxelDraw.Speckle(bl, -3, 1, 0, 3, 9, 0, spadeS, 0.15f, 2);
                // dirt caked on the blade
                for (int x = -3; x <= 3; x++)
                    for (int y = 2; y <= 7; y++)
                        if (VoxelDraw.H(x, y, 9) < 0.35f) bl.Set(x, y, 1, VoxelDraw.H(y, x, 4) < 0.3f ? dirt2 : dirt);
                // cores sit at z = 2, one layer in front of the caked dirt at z = 1, which in turn
                // is in front of the blade at z = 0.
                bl.Set(-1, 4, 2, cores); bl.Set(0, 4, 2, cores); bl.Set(0, 5, 2, cores); bl.Set(2, 6, 2, cores);
                r.SetPoint("Blade", bladeRoot);
            }

            // ---------------------------------- hips, coat tails, lantern
            VoxelGrid hip = body.Model(r.Pelvis, "Hips", 0.07f);
            VoxelDraw.Prism(hip, -5, -8, -3, 5, -5, 3, trou);
            // The belt row at y = -5 is one voxel wider than the trousers on every side, and the
            // notch box at z = 5 sits just in front of it.
            VoxelDraw.Prism(hip, -6, -5, -4, 6, -5, 4, VoxelDraw.Hex(0x3A2A1C));
            hip.Box(-1, -5, 5, 1, -5, 5, notch);

            Transform tails = r.PivotAt(r.Pelvis, "Coat Tails", new Vector3(0f, -0.30f, 0f), Vector3.zero);
            VoxelGrid cg = body.Model(tails, "Coat Tails", 0.07f);
            // an elliptical shell that widens going down, open at the front
            for (int z = -20; z <= -6; z++)
            {
                // Here z is the vertical axis and y the depth, as cg.Set(x, z, y) shows; t goes
                // from 0 at z = -6 to 1 at z = -20, so the half-axes grow from 6 by 4.4 to 7.4 by
                // 5.6.
                float t = (-6 - z) / 14f;
                float a = Mathf.Lerp(6.00f, 7.4f, t);
                float b = Mathf.Lerp(4.40f, 5.6f, t);
                for (int x = -8; x <= 8; x++)
                    for (int y = -7; y <= 6; y++)
                    {
                        float d = x * x / (a * a) + y * y / (b * b);
                        // Keeping d only between 0.55 and 1 leaves a hollow shell: at z = -6, x =
                        // 6, y = 0 gives d = 1 and is kept, while x = 3 gives 0.25 and is skipped.
                        if (d > 1f || d < 0.55f) continue;
                        // The front gap for y > 2 is |x| <= 1 while t < 0.5, |x| <= 2 from z = -13
                        // where t = 0.5, and |x| <= 3 only at z = -20 where t = 1.
                        if (y > 2 && Mathf.Abs(x) <= 1 + (int)(t * 2)) continue; // open front panel, wider lower
                        // ragged bottom edge
                        if (z <= -18 && VoxelDraw.H(x, y, 7) < (z == -20 ? 0.65f : 0.30f)) continue;
                        // Lining falls where the sum is a multiple of 7: x = 0, z = -6 gives 42
                        // and lining, x = 1 gives 43 and coat; negative sums also give 0 only at
                        // exact multiples.
                        cg.Set(x, z, y, (x + z * 3 + 60) % 7 == 0 ? lining : coat);
                    }
            }
            Springy(tails, 1.3f, 1.8f, 0.3f, 2.5f, 4f, false, 30f);

            // The lantern hangs from the pelvis on the left (x = -0.26), apart from the coat
            // tails.
            Transform lite = r.PivotAt(r.Pelvis, "Lantern", new Vector3(-0.26f, -0.22f, 0.08f), Vector3.zero);
            VoxelGrid li = body.Local(lite, "Lantern", Vector3.zero, 0.07f);
            li.Box(0, -1, 0, 0, 0, 0, notch);
            li.Box(-1, -2, -1, 1, -2, 1, notch);
            li.Box(-1, -5, -1, 1, -3, 1, wisp);
            for (int a = -1; a <= 1; a += 2) for (int b = -1; b <= 1; b += 2)
                li.Box(a, -5, b, a, -3, b, notch);
            li.Box(-1, -6, -1, 1, -6, 1, notch);
            Springy(lite, 2.0f, 1.5f, 0.25f, 0f, 0f, false, 40f);

            // ---------------------------------- the coat (torso)
            VoxelGrid ch = body.Model(r.Chest, "Coat", 0.07f);
            for (int y = -1; y <= 9; y++)
            {
                // Mathf.RoundToInt rounds halves to even, so step is 0 for y -1 to 2 (2 * 0.25 =
                // 0.5 gives 0), 1 for y 3 to 5, and 2 for y 6 to 9; the front leans forward by up
                // to two voxels.
                int step = Mathf.RoundToInt(y * 0.25f);
                VoxelDraw.Prism(ch, -6, y, -4 + step, 6, y, 3 + step, coat);
                // linM and the lining cells sit at depth 4 + step, one in front of the coat's
                // front face at 3 + step, for rows below y = 8.
                if (y < 8) ch.Box(-2, y, 4 + step, 2, y, 4 + step, linM);
                if (y < 8 && y > -1) { ch.Set(-3, y, 4 + step, lining); ch.Set(3, y, 4 + step, lining); }
            }
            ch.Ellipsoid(0f, 7f, -3f, 5.2f, 3.6f, 3.2f, coat);
            // Buttons at y = 1, 4, 7 get depth 5, 6, 7, one in front of the linM strip as the step
            // grows.
            for (int y = 1; y <= 7; y += 3) ch.Set(0, y, 5 + Mathf.RoundToInt(y * 0.25f), bone); // buttons

            VoxelDraw.Prism(ch, -6, 9, 0, 6, 11, 4, lining);
            // The inner coat box overwrites the lining collar except at |x| >= 5 and at depth 0,
            // which keep the lining colour.
            VoxelDraw.Prism(ch, -4, 9, 1, 4, 11, 4, coat);
            // Very sparse dirt across the whole chest box, depth -7 to 6.
            VoxelDraw.Speckle(ch, -6, -1, -7, 6, 11, 6, dirt, 0.03f, 8);
            VoxelDraw.Splat(ch, -4, 2, 0.8f, lining, 9, false);

            // ---------------------------------- head
            VoxelGrid hd = body.Model(r.Neck, "Head", 0.07f);
            hd.Box(-1, 9, 0, 1, 11, 3, vest);
            VoxelDraw.Prism(hd, -3, 10, 0, 3, 19, 7, vest);
            hd.Box(-3, 12, 0, 3, 12, 7, vestM);
            for (int s = -1; s <= 1; s += 2)
            {
                hd.Box(s, 14, 7, s * 2, 15, 7, VoxelDraw.Hex(0x2E2A30));
                // The wisp cell lies inside the dark socket box drawn just before it and replaces
                // one of its cells.
                hd.Set(s * 2, 15, 7, wisp);
                hd.Box(s * 4, 14, 2, s * 4, 15, 3, vestM);
                hd.Set(s * 3, 13, 7, vestM);
            }
            hd.Box(0, 13, 8, 0, 15, 8, vest);
            hd.Set(0, 12, 9, vest);
            hd.Set(0, 13, 9, vestM);
            // The teeth at x = ±1 overwrite two cells of this mouth row.
            hd.Box(-2, 11, 7, 2, 11, 7, VoxelDraw.Hex(0x1E1012));
            hd.Set(-1, 11, 7, bone);
            hd.Set(1, 11, 7, bone);
            VoxelDraw.Speckle(hd, -3, 10, 3, 3, 12, 7, curlC, 0.35f, 10);
            hd.Box(-4, 13, 0, -4, 18, 3, curlC);
            hd.Box(4, 13, 0, 4, 18, 3, curlC);
            // curlC covers the head's sides at x = ±4 and the back at depth -1, and the loop below
            // adds strands down to y = 10 at x = -3, -1, 1, 3.
            hd.Box(-3, 12, -1, 3, 18, -1, curlC);
            for (int x = -3; x <= 3; x += 2)
                hd.Box(x, 10, -1, x, 12, -1, curlC);

            r.Head = r.PivotAt(r.Neck, "Head Point", new Vector3(0f, 0.60f, 0.14f), Vector3.zero);

            // the hat is its own loosely bound piece
            Transform hatT = r.PivotAt(r.Neck, "Hat", new Vector3(0f, 0.80f, 0.12f), new Vector3(8f, 0f, -6f));
            VoxelGrid hat = body.Local(hatT, "Hat", Vector3.zero, 0.07f);
            for (int x = -8; x <= 8; x++)
                for (int z = -8; z <= 8; z++)
                {
                    float d = x * x + z * z;
                    // Only cells with x² + z² <= 60 form the brim, a radius of about 7.7.
                    if (d > 60f) continue;
                    // Outer cells (d > 40) are shaded, and those where (x + 2z + 40) % 5 < 2 drop
                    // to y = -1; e.g. x = 7, z = 2 gives d = 53 and 51 % 5 = 1, so it drops. The
                    // sum stays between 16 and 64, so it is never negative.
                    int notchGate = d > 40f && (x + z * 2 + 40) % 5 < 2 ? -1 : 0;
                    hat.Set(x, notchGate, z, d > 40f ? VoxelDraw.Shade(hatTone, -2) : hatTone);
                }
            for (int y = 1; y <= 4; y++)
                VoxelDraw.CylY(hat, 0f, 0f, y == 4 ? 3.4f : 4f, y, y, y == 1 ? hatBand : hatTone, -1f);
            // Erasing three cells at the centre of the top layer dents the crown.
            hat.Erase(0, 4, 0); hat.Erase(0, 4, 1); hat.Erase(0, 4, -1);
            hat.Line(new Vector3(3f, 1f, 2f), new Vector3(5f, 7f, 1f), 0f, VoxelDraw.Hex(0x141418), -1f);
            hat.Set(4, 4, 2, VoxelDraw.Hex(0x2A2A40)); hat.Set(5, 6, 2, VoxelDraw.Hex(0x2A2A40));
            Springy(hatT, 1.4f, 2.6f, 0.25f, 0f, 0f, true, 15f);

            // Bake comes after every grid of the character has been drawn.
            body.Bake("Grave Digger");
            return r;
        }

        // ==================================== The Insomniac ====================================
        public static CharacterRig BuildInsomniac(Transform m)
        {
            CharacterRig r = m.gameObject.AddComponent<CharacterRig>();
            VoxelBody body = new VoxelBody(m, 0.04f);

            Color pyj   = VoxelDraw.Hex(0x5468C4); // 5531844
            Color pyjS  = VoxelDraw.Shade(pyj, -3);
            Color moon  = VoxelDraw.Hex(0xFFE27A); // 16769658
            // Recolours cells only where G.Has is true and H is under 0.05. x runs from the
            // smaller to the larger bound because mirrored callers pass x0 = side and x1 = side *
            // 5, so for side = -1 it covers -5 to -1; y and z must be given in ascending order.
            void Print(VoxelGrid G, int x0, int y0, int z0, int x1, int y1, int z1, int seed)
            {
                for (int x = Mathf.Min(x0, x1); x <= Mathf.Max(x0, x1); x++)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++)
                            if (G.Has(x, y, z) && VoxelDraw.H(x + seed * 13, y, z) < 0.05f) G.Set(x, y, z, moon);
            }
            Color sloth  = VoxelDraw.Hex(0xDCE0F8); // 14475512
            Color grogu  = VoxelDraw.Hex(0x8C4C82); // 9194626
            Color grogS  = VoxelDraw.Shade(grogu, 3);
            Color hail   = VoxelDraw.Hex(0xE8E8E8); // 15263976
            Color claw   = VoxelDraw.Hex(0xD23C3C); // 13777980
            Color ring   = VoxelDraw.Hex(0x4CA058); // 5021784
            Color redSl  = VoxelDraw.Hex(0x6E4A30); // 7227952
            Color deepR  = VoxelDraw.Hex(0x8A6040); // 9068608
            Color jam    = VoxelDraw.Hex(0x7A5480); // 8017024
            Color white  = VoxelDraw.Hex(0xF0CDB4); // 15781300
            Color whiteS = VoxelDraw.Shade(white, -2);
            Color capS   = InsomniacKit.Feather;
            Color capHL  = VoxelDraw.Shade(capS, -2);
            Color fang   = VoxelDraw.Hex(0xBCC8E0); // 12372192
            Color fangM  = VoxelDraw.Hex(0xD23A3A); // 13777466
            Color iris   = VoxelDraw.Hex(0x3A2214); // 3809812
            Color rimG   = VoxelDraw.Hex(0xE07070); // 14708848
            Color blind  = VoxelDraw.Hex(0x4A1A22); // 4856354

            r.BuildSkeleton(m, -0.24f, 0.13f, -0.32f,
                0.29f, 0.28f, -0.08f,
                0.44f, 0.27f, 0.32f, 0.25f);
            r.Toe = 0.25f;
            r.Heel = 0.12f;

            // ------------------------------ pyjama legs, slippers, sleeves and hands
            for (int side = -1; side <= 1; side += 2)
            {
                VoxelGrid tr = body.Model(Limb(r, side, true, true), "Pyjama Leg", 0.07f);
                VoxelDraw.Prism(tr, side, -15, -2, side * 5, -8, 2, pyj);
                // The print box matches the prism exactly; seeds differ per limb and side.
                Print(tr, side, -15, -2, side * 5, -8, 2, 1 + side);

                tr = body.Model(Limb(r, side, true, false), "Pyjama Leg", 0.07f);
                VoxelDraw.Prism(tr, side, -21, -2, side * 5, -16, 2, pyj);
                // The cuff row at y = -15 overlaps the thigh grid's bottom row.
                tr.Box(side * 2, -15, -1, side * 4, -15, 1, pyj);
                VoxelDraw.Prism(tr, side, -21, -2, side * 5, -21, 2, sloth); // ankle rim
                // The print starts at y = -20, so the sloth ankle rim at y = -21 keeps its colour.
                Print(tr, side, -20, -2, side * 5, -16, 2, 3 + side);
                // The band colour depends on side, claw on the left and ring on the right, and
                // only the left band gets the hail stripe at depth -1.
                VoxelDraw.Prism(tr, side * 2, -22, -1, side * 4, -22, 1, side < 0 ? claw : ring);
                if (side < 0) tr.Box(-4, -22, -1, -2, -22, -1, hail);

                VoxelGrid bt = body.Model(Foot(r, side), "Slipper", 0.07f);
                bt.Ellipsoid(side * 3, -24f, 2f, 2.7f, 1.6f, 4.3f, grogu);
                bt.Box(side, -25, -3, side * 5, -25, 6, VoxelDraw.Shade(grogu, -3));
                bt.Ellipsoid(side * 3, -22.6f, 3.6f, 2f, 1f, 2f, grogS);
                // Erasing the rear upper part of the slipper (depth -3 to -1, y -23 to -22) opens
                // it at the heel.
                bt.EraseBox(side, -23, -3, side * 5, -22, -1);
                // The side colour is repeated on a small block at the slipper's heel.
                bt.Box(side * 2, -24, -2, side * 4, -23, 0, side < 0 ? claw : ring);

                VoxelGrid up = body.Model(Limb(r, side, false, true), "Sleeve", 0.07f);
                VoxelDraw.Prism(up, side * 5, 2, -2, side * 8, 8, 1, pyj);
                Print(up, side * 5, 2, -2, side * 8, 8, 1, 5 + side);

                VoxelGrid lo = body.Model(Limb(r, side, false, false), "Sleeve", 0.07f);
                VoxelDraw.Prism(lo, side * 5, -3, -2, side * 8, 1, 1, pyj);
                // The cuff is one voxel wider than the sleeve on both sides and one deeper at the
                // front and back.
                VoxelDraw.Prism(lo, side * 4, -3, -3, side * 9, -3, 2, sloth);   // cuff
                VoxelDraw.Prism(lo, side * 5, -7, -1, side * 8, -4, 2, white);
                lo.Box(side * 4, -6, 1, side * 4, -5, 2, white);

                Transform hand = ModelKit.Pivot(Limb(r, side, false, false), "Hand",
                    new Vector3(0f, -0.28f, 0.04f), Vector3.zero);
                // The right hand holds the pillow and the left the mug; both branches still record
                // HandR or HandL.
                if (side > 0)
                {
                    r.HandR = hand;
                    Transform pill = ModelKit.Pivot(hand, "Pillow", new Vector3(0f, -0.02f, 0.02f), Vector3.zero);
                    VoxelGrid pg = body.Local(pill, "Pillow", Vector3.zero, 0.07f);
                    VoxelDraw.Prism(pg, -2, -10, -3, 2, -1, 5, capS);
                    // These four EraseBox calls each remove a whole x row on one of the long edges
                    // (y -10 or -1, depth -3 or 5), bevelling the pillow.
                    pg.EraseBox(-2, -10, -3, 2, -10, -3);    // square corners
                    pg.EraseBox(-2, -10, 5, 2, -10, 5);
                    pg.EraseBox(-2, -1, -3, 2, -1, -3);
                    pg.EraseBox(-2, -1, 5, 2, -1, 5);
                    // The middle box pushes one voxel out at x = ±3 and stays inside the depth
                    // range.
                    pg.Box(-3, -8, -1, 3, -3, 3, capS);
                    pg.Box(-2, -10, 1, 2, -10, 1, capHL);
                    pg.Box(-2, -1, 1, 2, -1, 1, capHL);
                    // The fang strip sits on the x = 3 face that the middle box created.
                    pg.Box(3, -6, 0, 3, -4, 2, fang);
                    pg.Set(3, -7, 1, fang);
                    pg.Box(0, 0, 1, 0, 1, 2, capHL);
                    r.SetPoint("Pillow", pill);
                    Springy(pill, 2.5f, 2f, 0.30f, 0f, 0f, false, 45f);
                }
                else
                {
                    r.HandL = hand;
                    Transform mug = ModelKit.Pivot(hand, "Mug", new Vector3(0f, 0f, 0.06f), Vector3.zero);
                    mug.gameObject.AddComponent<StayLevel>();
                    VoxelGrid mg = body.Local(mug, "Mug", Vector3.zero, 0.07f);
                    // Drawing order matters: the y = 2 layer is redrawn white over the outer side,
                    // then the top layer gets a smaller iris disc.
                    VoxelDraw.CylY(mg, 0f, 0f, 1.7f, 0, 3, fangM, -1f);       // outer side
                    VoxelDraw.CylY(mg, 0f, 0f, 1.7f, 2, 2, white, -1f);
                    VoxelDraw.CylY(mg, 0f, 0f, 1.1f, 3, 3, iris, -1f);        // inner step
                    // The handle ring sits at x = -2.6, just outside the 1.7 radius of the body.
                    VoxelDraw.Ring(mg, new Vector3(-2.6f, 1.5f, 0f), 2, 1f, 0.4f, fangM, 1f); // handle
                    r.SetPoint("Mug", mug);
                }
            }

            // ------------------------------ pyjama top
            VoxelGrid hip = body.Model(r.Pelvis, "Hips", 0.07f);
            VoxelDraw.Prism(hip, -5, -9, -3, 5, -6, 3, pyj);
            Print(hip, -5, -9, -3, 5, -6, 3, 7);

            // The top hangs from the chest on its own pivot with no offset or turn.
            Transform top = r.PivotAt(r.Chest, "Pyjama Top", Vector3.zero, Vector3.zero);
            VoxelGrid tp = body.Model(top, "Pyjama Top", 0.07f);
            VoxelDraw.Prism(tp, -5, -7, -3, 5, 8, 3, pyj);
            VoxelDraw.Prism(tp, -4, 9, -2, 4, 9, 2, pyj);
            VoxelDraw.Prism(tp, -6, -7, -4, 6, -7, 4, pyjS);           // darker hem line
            // The print starts at y = -6, so the darker hem at y = -7 is not recoloured.
            Print(tp, -5, -6, -3, 5, 8, 3, 9);
            for (int y = 3; y <= 9; y++)                               // lapels
            {
                // Integer division gives step 1 for y = 3 and 4, 2 for y = 5 to 7, and 3 for y = 8
                // and 9, so the lapels spread outward going up.
                int step = (y - 2) / 3 + 1;
                tp.Set(-step, y, 4, sloth);
                tp.Set(step, y, 4, sloth);
            }
            // The placket runs at x = 0 from the hem up to y = 3, where the lapels begin.
            tp.Box(0, -7, 4, 0, 3, 4, pyjS);
            tp.Set(-1, 6, 4, sloth); tp.Set(-1, 2, 4, sloth); tp.Set(-1, -2, 4, sloth); tp.Set(1, -4, 4, sloth);
            tp.Tint(-1, 4, 3, 1, 9, 3, white);
            VoxelDraw.CoatFront(tp, 2, 4, 4, 6, pyjS, false, -64, 64);
            tp.Set(3, 7, 5, VoxelDraw.Hex(0x3AA0E0));
            tp.Set(3, 8, 5, white);

            // ------------------------------ the head
            VoxelGrid hd = body.Model(r.Neck, "Head", 0.07f);
            hd.Box(-1, 10, -1, 1, 12, 1, white);
            // The head is an ellipsoid centred at y = 16 on top of the neck box at y 10 to 12.
            hd.Ellipsoid(0f, 16f, 0f, 5f, 5.2f, 4.8f, white);
            for (int s = -1; s <= 1; s += 2)
            {
                // Ear bumps at x = ±5 on the ellipsoid's widest point.
                hd.Box(s * 5, 15, 0, s * 5, 16, 0, whiteS);
                VoxelDraw.CoatFront(hd, s, 16, s * 3, 18, white, false, -64, 64);
                // Each eye is a single black cell at x = ±2, y = 17, with a rimG cell beside it
                // and jam cells below at y = 15 and 16.
                VoxelDraw.PaintFront(hd, s * 2, 17, s * 2, 17, Black, false, -64, 64);
                VoxelDraw.PaintFront(hd, s * 3, 16, s * 3, 16, rimG, false, -64, 64);
                VoxelDraw.PaintFront(hd, s, 15, s * 3, 15, jam, false, -64, 64);
                VoxelDraw.PaintFront(hd, s * 4, 15, s * 4, 16, jam, false, -64, 64);
                // redSl cells at y 19 to 20 above the eyes.
                VoxelDraw.PaintFront(hd, s, 20, s, 20, redSl, false, -64, 64);
                VoxelDraw.PaintFront(hd, s * 2, 19, s * 3, 19, redSl, false, -64, 64);
            }
            VoxelDraw.CoatFront(hd, 0, 14, 0, 15, whiteS, false, -64, 64);

            // The mouth area spans x -1 to 1, y 11 to 13, with one differently coloured centre
            // cell.
            VoxelDraw.PaintFront(hd, -1, 11, 1, 13, blind, false, -64, 64);
            VoxelDraw.PaintFront(hd, 0, 12, 0, 12, VoxelDraw.Hex(0xC85A6A), false, -64, 64);

            // ------------------------------ the hair
            for (int x = -7; x <= 7; x++)
                for (int y = 13; y <= 24; y++)
                    for (int z = -7; z <= 7; z++)
                    {
                        float sin = VoxelDraw.H(x, y, z) * 1.6f; // per-voxel jitter
                        // The jitter widens each half-axis, half as much on y, so the surface is
                        // uneven; the centre is at y = 16.8, depth -0.4. With no jitter, x = 5 at
                        // that centre gives 5 / 5.6 squared, about 0.80, so it is inside.
                        float a = x / (5.6f + sin), b = (y - 16.8f) / (5.6f + sin * .5f), c = (z + 0.4f) / (5.4f + sin);
                        if (a * a + b * b + c * c > 1f) continue;
                        // Only parts of the ellipsoid are drawn: everything from y = 21 up, the
                        // back (depth <= -1) from y = 14, depth <= 2 from y = 19, and the sides
                        // (|x| >= 5, depth <= 1) from y = 17; lower front cells stay empty.
                        bool flat = y >= 21 || (z <= -1 && y >= 14) || (z <= 2 && y >= 19) || (Mathf.Abs(x) >= 5 && y >= 17 && z <= 1);
                        // Sums divisible by 3, negative ones included, give deepR.
                        if (flat) hd.Set(x, y, z, (x + y + z) % 3 == 0 ? deepR : redSl);
                    }
            hd.Line(new Vector3(2f, 22f, 1f), new Vector3(4f, 25f, 2f), 0f, redSl, -1f);
            hd.Line(new Vector3(-5f, 19f, -2f), new Vector3(-8f, 20f, -2f), 0f, deepR, -1f);

            // the face rides on the head as its own model so it can be recoloured
            VoxelGrid fc = body.Model(r.Neck, "Face", 0.07f);
            // white, the head's base colour, is the colour passed to MoveTo and is also stored as
            // FaceColor below.
            VoxelDraw.MoveTo(hd, fc, new[] { white });

            r.Head = r.PivotAt(r.Neck, "Head Point", new Vector3(0f, 0.66f, 0f), Vector3.zero);

            // The nightcap is tilted by its pivot's rotation rather than by drawing it at an
            // angle.
            Transform ncap = r.PivotAt(r.Neck, "Nightcap", new Vector3(-0.04f, 0.84f, -0.02f),
                new Vector3(-20f, 0f, 25f));
            VoxelGrid tier = body.Local(ncap, "Cap", Vector3.zero, 0.07f);
            VoxelDraw.CylY(tier, 0f, 0f, 4.4f, 0, 0, sloth, -1f); // brim
            for (int y = 1; y <= 8; y++)
                VoxelDraw.CylY(tier, 0f, 0f, Mathf.Lerp(4.0f, 1.6f, (y - 1) / 7f), y, y, pyj, -1f);
            // The print box begins at y = 1, so the brim at y = 0 stays sloth.
            Print(tier, -5, 1, -5, 5, 8, 5, 11);

            // the limp end of the cap
            Transform capTip = ModelKit.Pivot(ncap, "Cap Tip", new Vector3(0f, 0.36f, 0f), Vector3.zero);
            VoxelGrid tt = body.Local(capTip, "Floppy End", Vector3.zero, 0.07f);
            tt.Line(new Vector3(0f, 0f, 0f), new Vector3(-3f, 0f, 0f), 1f, pyj, -1f);
            // The end runs level from 0 to -3, bends down to (-5, -3), and ends in the ball at
            // (-6, -5).
            tt.Line(new Vector3(-3f, 0f, 0f), new Vector3(-5f, -3f, 0f), 0.6f, pyj, -1f);
            tt.Ellipsoid(-6f, -5f, 0f, 1.6f, 1.6f, 1.6f, sloth);
            Springy(capTip, 3f, 2.2f, 0.20f, 2f, 0f, false, 60f);

            body.Bake("Insomniac");

            // The face renderer is fetched only after Bake.
            r.Face = body.RendererOf(fc);
            r.FaceColor = white;
            r.FlushColor = new Color(0.68f, 0.76f, 0.66f);
            return r;
        }
    }
}
