using UnityEngine;

namespace BrateNo
{
    // Playable-character bodies for Repo Man Bonk: explicit voxel placement on
    // rig pivots, baked into one mesh, with spring bones on the loose parts.
    public static partial class CharacterModels
    {
        /// <summary>
        /// Builds the full body on m and returns the rig; every voxel grid registered through b
        /// only becomes visible once b.Bake runs at the end, so all drawing must happen before that
        /// call.
        /// </summary>
        public static CharacterRig BuildRepoMan(Transform m)
        {
            var r = m.gameObject.AddComponent<CharacterRig>();
            var b = new VoxelBody(m, 0.04f);
            // Materials: brown work jacket over a white shirt, blue trousers,
            // brown work boots, grey cap, gold-framed dark glasses.
            Color jacket = VoxelDraw.Hex(0x4A2E1E);                    // brown jacket
            Color jacketDeep = VoxelDraw.Shade(jacket, -3);
            Color jacketFold = VoxelDraw.Hex(0x6E4A32);
            Color trouser = VoxelDraw.Hex(0x3E5288);
            Color trouserHi = VoxelDraw.Hex(0x6276AA);
            Color trouserSeam = VoxelDraw.Hex(0xC88A3A);
            Color boot = VoxelDraw.Hex(0x6E4A28);                      // work boot
            Color bootSole = VoxelDraw.Hex(0x3A2616);
            Color shirt = VoxelDraw.Hex(0xEEEEE8);
            Color cap = VoxelDraw.Hex(0x55555C);
            Color capDeep = VoxelDraw.Hex(0x6E6E76);
            Color glow = b.Glow(RepoManKit.Gold);
            Color cableGlow = b.Glow(RepoManKit.Spectral);
            Color steel = VoxelDraw.Hex(0x8C9098);
            Color steelDeep = VoxelDraw.Hex(0x5A5E66);
            Color clipBoard = VoxelDraw.Hex(0x9A7046);
            Color sheet = VoxelDraw.Hex(0xF6F4E8);
            Color stamp = VoxelDraw.Hex(0xC42424);
            Color skin = VoxelDraw.Hex(0xD9A07A);
            Color skinShade = VoxelDraw.Shade(skin, -2);
            Color stubble = VoxelDraw.Hex(0x7A6252);
            Color lens = VoxelDraw.Hex(0x1A1A24);
            Color frame = VoxelDraw.Hex(0xC8A040);
            Color toothpick = VoxelDraw.Hex(0xE6D2A0);
            Color hair = VoxelDraw.Hex(0x3A2E26);

            // Skeleton proportions, then the foot contact points.
            r.BuildSkeleton(m, -0.26f, 0.17f, -0.34f, 0.29f, 0.27f, -0.1f,
                0.52f, 0.4f, 0.38f, 0.27f);
            // BuildSkeleton leaves Toe and Heel alone, so the foot contact points are set here.
            r.Toe = 0.28f; r.Heel = 0.13f;

            // sd takes only -1 and 1; every X coordinate in the loop is multiplied by it, so one
            // pass draws the left side and the next mirrors it onto the right.
            for (int sd = -1; sd <= 1; sd += 2)
            {
                int sign = sd;

                // Thigh / shin: trousers with a lighter speckle and a seam
                // running down the outside of each leg.
                VoxelGrid th = b.Model(Limb(r, sd, true, true), "Thigh", 0.07f);
                VoxelDraw.Prism(th, sign * 2, -16, -2, sign * 6, -8, 2, trouser);
                th.Box(sign * 6, -16, 0, sign * 6, -8, 0, trouserSeam);         // outer seam
                // The seed 1 + sd gives 0 on the left and 2 on the right, so the two legs get
                // different speckle patterns; the later speckles offset their seeds the same way
                // (3, 5, 7, 9 + sd) to keep each part distinct.
                VoxelDraw.Speckle(th, sign * 2, -14, 2, sign * 6, -9, 2, trouserHi, 0.45f, 1 + sd);
                VoxelGrid sh = b.Model(Limb(r, sd, true, false), "Shin", 0.07f);
                VoxelDraw.Prism(sh, sign * 2, -22, -2, sign * 6, -17, 2, trouser);
                sh.Box(sign * 3, -16, -1, sign * 5, -16, 1, trouser);           // knee
                sh.Box(sign * 6, -21, 0, sign * 6, -17, 0, trouserSeam);        // outer seam
                // Starts at X = sign and runs to sign * 7, one voxel wider than the shin on each
                // side, so the cuff stands proud of the trouser leg.
                VoxelDraw.Prism(sh, sign, -22, -3, sign * 7, -21, 3, trouserHi); // turned-up cuff
                VoxelDraw.Speckle(sh, sign * 2, -20, 2, sign * 6, -17, 2, trouserHi, 0.25f, 3 + sd);

                // Boot: upper, sole, steel toe cap and laces across the top
                VoxelGrid ft = b.Model(Foot(r, sd), "Work Boot", 0.07f);
                VoxelDraw.Prism(ft, sign, -24, -3, sign * 7, -23, 5, boot);
                VoxelDraw.Prism(ft, sign, -25, -3, sign * 7, -25, 6, bootSole);
                ft.Box(sign * 2, -24, 6, sign * 6, -23, 6, steel);              // toe cap
                VoxelDraw.Speckle(ft, sign * 2, -24, 5, sign * 6, -23, 6, VoxelDraw.Shade(boot, 2), 0.4f, 5 + sd);
                // For k = 1..4 the two lace columns swap colours, so the outer columns alternate
                // seam and boot colour in opposite phase (k = 2 gives seam on X = 3 and boot on X
                // = 5); the box after the loop then fills the centre column X = 4.
                for (int k = 1; k <= 4; k++)
                {
                    ft.Set(sign * 3, -22, k, (k & 1) == 0 ? trouserSeam : boot);
                    ft.Set(sign * 5, -22, k, (k & 1) == 0 ? boot : trouserSeam);
                }
                ft.Box(sign * 4, -22, 1, sign * 4, -22, 4, VoxelDraw.Shade(boot, -2));

                // Upper arm then forearm, each with a darker band
                VoxelGrid arm = b.Model(Limb(r, sd, false, true), "Sleeve", 0.07f);
                VoxelDraw.Prism(arm, sign * 8, 3, -2, sign * 12, 10, 2, jacket);
                arm.Box(sign * 8, 7, -2, sign * 12, 7, 2, jacketDeep);
                VoxelDraw.Speckle(arm, sign * 8, 3, -2, sign * 12, 10, 2, jacketFold, 0.12f, 7 + sd);

                // The hand is drawn into the same forearm grid, so it moves with the elbow pivot
                // and needs no grid of its own.
                VoxelGrid fore = b.Model(Limb(r, sd, false, false), "Sleeve", 0.07f);
                VoxelDraw.Prism(fore, sign * 8, -3, -2, sign * 12, 2, 2, jacket);
                fore.Box(sign * 8, 0, -2, sign * 12, 0, 2, jacketDeep);
                fore.Box(sign * 12, -3, 0, sign * 12, -1, 0, steel);            // steel watch
                VoxelDraw.Speckle(fore, sign * 8, -3, -2, sign * 12, 2, 2, jacketFold, 0.1f, 9 + sd);
                // Hand
                VoxelDraw.Prism(fore, sign * 8, -8, -2, sign * 12, -4, 3, skin);
                fore.Box(sign * 8, -5, 3, sign * 12, -5, 3, VoxelDraw.Shade(skin, 1));      // lit top
                fore.Box(sign * 8, -7, 3, sign * 12, -7, 3, skinShade);                     // shade
                fore.Box(sign * 7, -6, 1, sign * 7, -5, 3, skin);                           // thumb

                if (sign > 0)
                {
                    // X = 9 is written without sign, so the ring exists only on the right hand; on
                    // the left it would have to be -9.
                    fore.Set(9, -6, 4, glow);                                   // glowing ring
                }

                // Hand pivot at the end of the forearm
                Transform hand = ModelKit.Pivot(Limb(r, sd, false, false), "Hand", new Vector3(0, -0.32f, 0.04f));

                // sign > 0 is the right side: that hand gets the hook and HandR, and the left gets
                // the clipboard and HandL.
                if (sign > 0)
                {
                    r.HandR = hand;

                    // A short glowing chain with the hook hanging off it
                    Transform chain = ModelKit.Pivot(hand, "Hook Chain", Vector3.zero);
                    VoxelGrid cg = b.Local(chain, "Chain", default(Vector3), 0.07f);
                    for (int c = 0; c < 3; c++)
                    {
                        // Each link is centred 2 units lower than the one before (Y = -2, -4, -6),
                        // and the middle argument switches between 0 and 2 from one link to the
                        // next.
                        VoxelDraw.Ring(cg, new Vector3(0, -2f - c * 2f, 0), c % 2 == 0 ? 0 : 2, 1f, 0.35f, cableGlow);
                    }
                    // The hook hangs under the chain pivot, so the spring on the chain swings the
                    // links and the hook together.
                    Transform hook = RepoHook.BuildHook(chain);
                    hook.localPosition = new Vector3(0, -0.32f, 0);
                    hook.localRotation = Quaternion.Euler(0, 90, 0);

                    // max: 60 allows a wider swing than the helper's default of 45 degrees.
                    Springy(chain, 3.0f, 1.8f, 0.25f, max: 60f);
                    r.SetPoint("Hook", hook);
                }
                else
                {
                    // Other hand: a clipboard with an overdue notice clipped to it
                    r.HandL = hand;

                    Transform board = ModelKit.Pivot(hand, "Clipboard", new Vector3(0.02f, -0.05f, 0.06f), new Vector3(-10, 0, 0));
                    VoxelGrid bg = b.Local(board, "Clipboard", default(Vector3), 0.07f);
                    bg.Box(0, -4, -3, 0, 4, 3, clipBoard);                      // flat face, pointing forward
                    bg.Box(1, 3, -1, 1, 4, 1, steel);                           // spring clip over the lip
                    bg.Set(1, 4, 0, steelDeep);

                    // The sheet gets its own pivot at the top of the board so it can flutter apart
                    // from the clipboard, which itself has no spring.
                    Transform sheetPivot = ModelKit.Pivot(board, "Sheet", new Vector3(0.04f, 0.14f, 0));
                    VoxelGrid sg = b.Local(sheetPivot, "Overdue Notice", default(Vector3), 0.07f);
                    sg.Box(0, -7, -2, 0, 0, 2, sheet);
                    for (int ln = -6; ln <= -1; ln += 2)
                    {
                        // Ruled lines are drawn at Y = -6, -4 and -2 and stop at Z = 1, one voxel
                        // short of the sheet's right edge.
                        sg.Box(0, ln, -2, 0, ln, 1, VoxelDraw.Hex(0xA8A8B0));
                    }
                    sg.Box(0, -5, -2, 0, -4, 2, stamp);                         // red stamp
                    // Puts sheet colour back into two voxels of the stamp's top row, leaving gaps
                    // in the stamp.
                    sg.Set(0, -4, -1, sheet); sg.Set(0, -4, 1, sheet);

                    // The sheet flutters in the breeze
                    Springy(sheetPivot, 2f, 3f, 0.2f, 3f, 12f, max: 40f);
                }
            }

            // Hips: rounded barrel block spanning X -6 to +6
            VoxelGrid hips = b.Model(r.Pelvis, "Hips", 0.07f);
            VoxelDraw.Prism(hips, -6, -9, -3, 6, -6, 3, trouser);
            // BoxM is used here and for the seam below, where the other parts use plain Box.
            hips.BoxM(2, -8, -4, 5, -6, -4, VoxelDraw.Shade(trouser, -1));      // back crease
            hips.BoxM(2, -8, -4, 5, -8, -4, trouserSeam);
            VoxelDraw.Prism(hips, -7, -5, -4, 7, -5, 4, jacketDeep);            // belt band
            hips.Box(-2, -6, 5, 2, -4, 5, glow);                                // buckle
            hips.Box(-1, -5, 5, 1, -5, 5, VoxelDraw.Shade(RepoManKit.Gold, -3));

            // Steel ring hanging at the hip
            for (int ring = 0; ring < 3; ring++)
            {
                // 24 steps of 15 degrees around each ring; the radius is 2.3, 2.0 and 1.7 for
                // rings 0 to 2, and X alternates between 7 and 8. Rounding to whole voxels makes
                // neighbouring steps land on the same cell, and the colour written last wins.
                for (int k = 0; k < 24; k++)
                {
                    float a = k / 24f * Mathf.PI * 2f;
                    hips.Set(
                        7 + ring % 2,
                        Mathf.RoundToInt(-8 + Mathf.Sin(a) * (2.3f - ring * 0.3f)),
                        Mathf.RoundToInt(Mathf.Cos(a) * (2.3f - ring * 0.3f)),
                        k % 2 == 0 ? steel : steelDeep
                    );
                }
            }

            // Torso: jacket block, narrower at the shoulders
            VoxelGrid chest = b.Model(r.Chest, "Jacket", 0.07f);
            VoxelDraw.Prism(chest, -8, -3, -4, 8, 10, 4, jacket);
            // A single layer at Y = 11 that is narrower than the body (X -6..6) to taper the
            // shoulders.
            VoxelDraw.Prism(chest, -6, 11, -3, 6, 11, 3, jacket);

            // Open front with the shirt showing
            chest.Box(-2, -3, 4, 2, 10, 4, shirt);
            // The lapel edges sit at Z = 5, one voxel in front of the shirt at Z = 4, so the
            // jacket reads as open.
            chest.Box(-3, -3, 5, -3, 9, 5, jacketDeep);
            chest.Box(3, -3, 5, 3, 9, 5, jacketDeep);

            // Collar, pocket flaps and the back panel edges
            for (int ln = -1; ln <= 1; ln += 2)
            {
                chest.Line(new Vector3(ln * 3, 11, 4), new Vector3(ln * 5, 8, 5), 0, jacketFold, -1);
                chest.Line(new Vector3(ln * 3, 12, 3), new Vector3(ln * 6, 11, 3), 0, jacketFold, -1);
                chest.Line(new Vector3(ln * 5, 0, 5), new Vector3(ln * 7, 2, 5), 0, steel, -1);
                chest.Box(ln * 8, 0, -4, ln * 8, 9, -4, jacketDeep);
            }

            VoxelDraw.Speckle(chest, -8, -3, -4, 8, 11, 4, jacketFold, 0.08f, 11);

            // "REPO" across the back with a stripe under it
            VoxelDraw.Text(chest, "REPO", 0, 8, -5, VoxelDraw.Hex(0xEDE2C8), true);
            chest.Box(-8, 2, -5, 8, 2, -5, VoxelDraw.Hex(0xEDE2C8));

            // Glowing chevron badge on the front
            for (int k = -3; k <= 3; k++)
            {
                // Y = 9 - (3 - |k|) gives 6 at the centre and 9 at k = ±3, a V pointing down.
                chest.Set(k, 9 - (3 - Mathf.Abs(k)), 5, glow);
            }
            chest.Box(-1, 5, 5, 1, 5, 5, glow);

            // Head
            VoxelGrid headG = b.Model(r.Neck, "Head", 0.07f);
            headG.Box(-3, 11, -2, 3, 14, 3, skin);
            VoxelDraw.Prism(headG, -4, 14, -4, 4, 23, 4, skin);
            VoxelDraw.Prism(headG, -4, 14, -3, 4, 15, 5, skin);
            VoxelDraw.Speckle(headG, -4, 14, -3, 4, 16, 5, stubble, 0.45f, 13);
            // Ears
            headG.Box(-5, 18, -1, -5, 19, 0, skin);
            headG.Box(5, 18, -1, 5, 19, 0, skin);

            // Hair at the sides and back
            headG.Box(-4, 17, -2, -4, 21, -3, hair);
            headG.Box(4, 17, -2, 4, 21, -3, hair);
            headG.Box(-4, 18, -4, 4, 21, -4, hair);

            // Dark glasses with gold frames and side arms
            for (int side = -1; side <= 1; side += 2)
            {
                headG.Box(side, 18, 5, side * 3, 19, 5, lens);
                headG.Set(side * 2, 19, 5, cableGlow);                        // highlight
                headG.Box(side, 20, 5, side * 3, 20, 5, frame);
                // Arms run from the lens face at Z = 5 back to Z = 1 along each side of the head.
                headG.Box(side * 4, 19, 5, side * 4, 19, 1, frame);
            }

            // The bridge between the two lenses at X = 0.
            headG.Set(0, 19, 5, frame);

            // Nose, mouth and toothpick
            headG.Box(0, 16, 5, 0, 18, 6, skin);
            headG.Set(-1, 16, 5, skinShade);
            headG.Set(1, 16, 5, skinShade);
            headG.Tint(-2, 15, 5, 1, 15, 5, VoxelDraw.Hex(0x6A3A2E));
            // Runs out and down from the right corner of the mouth, ending at Z = 8, past the
            // face.
            headG.Line(new Vector3(2, 15, 6), new Vector3(4, 14, 8), 0, toothpick, -1);
            headG.Tint(0, 14, 5, 0, 14, 5, skinShade);

            // Cap with a brim
            VoxelDraw.Prism(headG, -5, 22, -5, 5, 24, 5, cap);
            VoxelDraw.Prism(headG, -4, 25, -4, 4, 25, 4, cap);
            headG.Box(-4, 22, 6, 4, 22, 7, cap);
            headG.Box(-3, 21, 8, 3, 21, 8, cap);
            VoxelDraw.Speckle(headG, -5, 21, -5, 5, 25, 8, capDeep, 0.3f, 14);
            headG.Set(0, 26, 0, VoxelDraw.Shade(cap, -2)); // button on top

            // Head uses PivotAt on the neck rather than the head grid, which is drawn directly on
            // r.Neck.
            r.Head = r.PivotAt(r.Neck, "Head Point", new Vector3(0, 0.74f, 0.02f));

            b.Bake("Repo Man");
            return r;
        }

        // ---- Small helpers to keep the build code readable ----

        static Transform Limb(CharacterRig rig, int side, bool leg, bool upper)
        {
            if (!leg)
            {
                return side < 0 ? (upper ? rig.ShoulderL : rig.ElbowL) : (upper ? rig.ShoulderR : rig.ElbowR);
            }

            return side < 0 ? (upper ? rig.HipL : rig.KneeL) : (upper ? rig.HipR : rig.KneeR);
        }

        static Transform Foot(CharacterRig rig, int side) => side < 0 ? rig.FootL : rig.FootR;

        /// <summary>
        /// Adds a spring to t and returns it; drag and flutter default to 0, and max is stored as
        /// maxAngle with a default of 45.
        /// </summary>
        static SpringBone Springy(Transform t, float inertia, float frequency, float damping, float drag = 0, float flutter = 0, bool upright = false, float max = 45)
        {
            var s = t.gameObject.AddComponent<SpringBone>();
            s.inertia = inertia; s.frequency = frequency; s.damping = damping;
            s.drag = drag; s.flutter = flutter; s.upright = upright; s.maxAngle = max;
            return s;
        }
    }
}
