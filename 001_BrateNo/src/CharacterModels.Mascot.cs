/*
 * Builds a voxel mascot (a fur costume with a creature hidden inside the head) on the transform
 * passed in, and returns its CharacterRig. BuildMascot sets up the skeleton, then fills one
 * VoxelGrid per bone or pivot through the shared VoxelBody and calls vb.Bake once at the end.
 * CostumeRip cuts flaps out of the chest and head grids. It moves the lifted voxels into separate
 * flap and stuffing grids. The creature pivot and both claw pivots are switched off after Bake.
 * Renderers for the six flap grids and six stuffing grids are looked up only after Bake and
 * grouped into three stages on a CostumeWear component, which is left showing stage 0.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class CharacterModels
    {
        public static CharacterRig BuildMascot(Transform m)
        {
            var r = m.gameObject.AddComponent<CharacterRig>();
            var vb = new VoxelBody(m, 0.04f);

            var fur = MascotKit.Fur;
            Color furDark = VoxelDraw.Shade(MascotKit.Fur, -2);
            Color furHi = VoxelDraw.Shade(MascotKit.Fur, 2);

            // Sprinkles light and dark fur over the given box. The dark pass gets its own seed, 50
            // above the light one. Callers pass values like 1 + s, so the left side (s = -1) and
            // the right side (s = 1) get different seeds.
            void shag(VoxelGrid cs, int x0, int y0, int z0,
                      int x1, int y1, int z1, int seed)
            {
                VoxelDraw.Speckle(cs, x0, y0, z0, x1, y1, z1, furHi, 0.14f, seed);
                VoxelDraw.Speckle(cs, x0, y0, z0, x1, y1, z1, furDark, 0.12f, seed + 50);
            }

            Color cream = VoxelDraw.Hex(14215423);
            Color creamShade = VoxelDraw.Hex(10274047);
            Color trim = VoxelDraw.Hex(16765491);
            Color eye = VoxelDraw.Hex(15085616);
            Color hand = VoxelDraw.Hex(16185078);
            Color handBand = VoxelDraw.Hex(13290190);
            Color muzzle = VoxelDraw.Hex(16448250);
            // the creature's own palette
            Color blob = MascotKit.Creature;
            Color blobShade = VoxelDraw.Shade(MascotKit.Creature, -3);
            Color spot = VoxelDraw.Hex(3803668);
            Color blobGlow = vb.Glow(MascotKit.Eye);
            Color nails = VoxelDraw.Hex(15920080);
            Color mouthRed = VoxelDraw.Hex(16754880);
            Color bow = VoxelDraw.Hex(2763306);
            Color bowShade = VoxelDraw.Hex(1311752);
            Color trimPale = VoxelDraw.Hex(12572415);

            r.BuildSkeleton(m, -0.32f, 0.17f, -0.4f, 0.25f, 0.24f, -0.16f,
                0.38f, 0.42f, 0.3f, 0.26f);
            r.Toe = 0.36f;
            r.Heel = 0.14f;

            VoxelGrid vg;
            // Runs twice, s = -1 then s = 1. Multiplying x by side mirrors every part, so 4.5
            // places the left leg at x = -4.5 and the right leg at 4.5.
            for (int s = -1; s <= 1; s += 2)
            {
                int side = s;
                // thigh and shin
                vg = vb.Model(Limb(r, s, true, true), "Furry Leg", 0.07f);
                vg.Ellipsoid(side * 4.5f, -13f, 0f, 3.3f, 4.2f, 3.3f, fur);
                shag(vg, side, -18, -4, side * 8, -8, 4, 1 + s);
                vg.Box(side * 2, -16, 0, side * 2, -10, 0, creamShade);
                vg = vb.Model(Limb(r, s, true, false), "Furry Leg", 0.07f);
                vg.Ellipsoid(side * 4.5f, -19.5f, 0f, 2.9f, 3.6f, 2.9f, fur);
                shag(vg, side, -24, -4, side * 8, -15, 4, 3 + s);
                vg = vb.Model(Foot(r, s), "Costume Foot", 0.07f);
                vg.Ellipsoid(side * 4.5f, -23.6f, 3.5f, 3.6f, 2f, 6.6f, fur);
                vg.Box(side, -25, -2, side * 8, -25, 9, trimPale);   // sole
                vg.EraseBox(side, -25, 9, side * 8, -25, 9);         // rounded toe
                shag(vg, 0, -26, -4, side * 9, -21, 11, 5 + s);
                // three pads under the toes
                for (int i = -1; i <= 1; i++)
                    vg.Ellipsoid(side * 4.5f + i * 2, -23.5f, 9.3f, 0.9f, 1.1f,
                        0.9f, cream);
                // upper arm and forearm with the glove hand
                vg = vb.Model(Limb(r, s, false, true), "Furry Arm", 0.07f);
                vg.Ellipsoid(side * 10.5f, 4f, 0f, 2.7f, 4f, 2.7f, fur);
                shag(vg, side * 7, -1, -3, side * 14, 9, 3, 7 + s);
                vg = vb.Model(Limb(r, s, false, false), "Furry Arm", 0.07f);
                vg.Ellipsoid(side * 10.5f, -2f, 0f, 2.4f, 3.4f, 2.4f, fur);
                shag(vg, side * 7, -6, -3, side * 14, 2, 3, 9 + s);
                vg.Ellipsoid(side * 10.5f, -7.5f, 0.5f, 3.2f, 3f, 3f, hand);
                // glove cuff bands
                for (int y = -10; y <= -7; y++)
                {
                    // Three voxels across the back of the glove at z = 3 for rows y = -10 to -7:
                    // band colour, a darker hand voxel, then band colour again.
                    vg.Set(side * 10, y, 3, handBand);
                    vg.Set(side * 11, y, 3, VoxelDraw.Shade(hand, -1));
                    vg.Set(side * 12, y, 3, handBand);
                }
                vg.Ellipsoid(side * 7.5f, -6f, 2f, 1.2f, 1.4f, 1.2f, hand);   // thumb
                VoxelDraw.Prism(vg, side * 8, -5, -3, side * 13, -4, 3,
                    VoxelDraw.Shade(hand, -1));                                // knuckles
                // The live hand pivot sits at -0.33 on the forearm. The claw pivot below it is
                // 0.05 lower, so the claws hang just under the glove.
                Transform liveHand = ModelKit.Pivot(Limb(r, s, false, false),
                    "Hand", new Vector3(0f, -0.33f, 0.05f), default);
                if (s < 0) r.HandL = liveHand; else r.HandR = liveHand;
                Transform claws = ModelKit.Pivot(Limb(r, s, false, false),
                    s < 0 ? "ClawsL" : "ClawsR",
                    new Vector3(0f, -0.38f, 0.05f), default);
                // The claws get their own grid on the claw pivot, so turning that pivot off later
                // hides only the claws. For i = -1, 0, 1 each line runs from (1.5i, 0, 1) to (2i,
                // -4, 3). A tip voxel is added one row below each line at x = RoundToInt(2i), that
                // is -2, 0 and 2.
                VoxelGrid nl = vb.Local(claws, "Claws", default, 0.07f);
                for (int i = -1; i <= 1; i++)
                {
                    // three claws fanning from the knuckles
                    nl.Line(new Vector3(i * 1.5f, 0f, 1f),
                            new Vector3(i * 2f, -4f, 3f), 0f, nails, -1f);
                    nl.Set(Mathf.RoundToInt(i * 2f), -5, 3,
                        VoxelDraw.Shade(nails, -3));                           // rounded end
                }
                // The right hand registers "Claws" and the left "ClawsL". Both names are looked up
                // again after Bake to hide them, so they must stay in step with those lookups.
                if (s > 0) r.SetPoint("Claws", claws);
                else r.SetPoint("ClawsL", claws);
            }

            // hips
            VoxelGrid hips = vb.Model(r.Pelvis, "Hips", 0.07f);
            hips.Ellipsoid(0f, -9.5f, 0f, 7.6f, 4f, 6.2f, fur);
            shag(hips, -9, -14, -7, 9, -5, 7, 11);
            // round body with its painted front
            vg = vb.Model(r.Chest, "Round Body", 0.07f);
            vg.Ellipsoid(0f, 1f, 0f, 10.6f, 9.6f, 8.6f, fur);
            shag(vg, -12, -10, -10, 12, 12, 10, 13);
            vg.Ellipsoid(0f, 0f, 3f, 7f, 6.2f, 6f, cream);
            // The band rows y = 2 to 7 are trim. The Tint calls just below give rows 1 and 8 the
            // eye colour, framing the bands top and bottom. Each Tint spans x ±12 and z ±10, wider
            // than the body's 10.6 by 8.6 radii.
            for (int y = 2; y <= 7; y++) vg.Tint(-12, y, -10, 12, y, 10, trim);   // bands
            vg.Tint(-12, 1, -10, 12, 1, 10, eye);
            vg.Tint(-12, 8, -10, 12, 8, 10, eye);
            VoxelDraw.CoatFront(vg, -4, 6, 4, 2, trim, false, 0, 64);
            VoxelDraw.TextOnSurface(vg, "GO", 0, 6, eye, false);
            VoxelDraw.TextOnSurface(vg, "00", 0, 6, eye, true);
            VoxelDraw.PaintFront(vg, 0, -5, 0, 7, bowShade, true, -64, 64);
            VoxelDraw.PaintFront(vg, 1, -5, 1, 7, VoxelDraw.Hex(13159636), true, -64, 64);
            VoxelDraw.PaintFront(vg, 0, 4, 0, 4, blobGlow, true, -64, 64);
            VoxelDraw.PaintSide(vg, 3, -1, 4, 1, creamShade, true, -64, 64);

            // tail: pom-pom at the end of a stub
            Transform tail = r.PivotAt(r.Pelvis, "Tail",
                new Vector3(0f, -0.3f, -0.26f), new Vector3(-30f, 0f, 0f));
            VoxelGrid tg = vb.Local(tail, "Pom Tail", default, 0.07f);
            tg.Ellipsoid(0f, 2.5f, 0f, 2.2f, 2.2f, 2.2f, fur);
            shag(tg, -3, 0, -3, 3, 5, 3, 15);
            Springy(tail, 2f, 3f, 0.15f, 0f, 0f, true, 40f);

            // head
            Transform headRoot = r.PivotAt(r.Neck, "Costume Head",
                new Vector3(0f, 0.66f, 0.02f), default);
            VoxelGrid mg = vb.Model(headRoot, "Big Head", 0.07f);
            mg.Ellipsoid(0f, 16.5f, 0.5f, 10f, 9.5f, 9.2f, fur);
            shag(mg, -11, 6, -10, 11, 27, 11, 17);
            mg.Ellipsoid(0f, 13.5f, 7.5f, 5.6f, 3.8f, 2.6f, cream);    // muzzle fluff
            mg.Ellipsoid(0f, 15.5f, 10f, 1.6f, 1.1f, 0.9f, Black);     // nose
            // The mouth is a dark box over x -4 to 4, y 11 to 12, z 8 to 10. Erasing the inner
            // front row (y 11, x -3 to 3) leaves a recess. Five tooth voxels at x = -4, -2, 0, 2,
            // 4 sit on its top edge. Two glow voxels at x = ±2 sit inside it.
            mg.Box(-4, 11, 8, 4, 12, 10, bowShade);                    // mouth
            mg.EraseBox(-3, 11, 10, 3, 11, 10);
            for (int x = -4; x <= 4; x += 2) mg.Set(x, 12, 10, muzzle);       // teeth top edge
            mg.Set(-2, 11, 9, blobGlow);
            mg.Set(2, 11, 9, blobGlow);
            for (int s = -1; s <= 1; s += 2)
            {
                mg.Ellipsoid(s * 3.75f, 19.5f, 9f, 2.5f, 3f, 1.4f, muzzle);
                VoxelDraw.PaintFront(mg, s * 2, 18, s * 3, 19, Black, false, -64, 64);
                VoxelDraw.PaintFront(mg, s * 2, 19, s * 2, 19, White, false, -64, 64);
                VoxelDraw.CoatFront(mg, s * 2, 23, s * 3, 23, Black, false, -64, 64);
                VoxelDraw.CoatFront(mg, s * 4, 24, s * 5, 24, Black, false, -64, 64);
            }
            // One step per i draws a diagonal from (-8, 15) down to (-5, 12). The loop after it
            // adds two parallel bow-coloured diagonals one row below and one column right, giving
            // a stitched seam.
            for (int i = 0; i < 4; i++)
                VoxelDraw.PaintFront(mg, -8 + i, 15 - i, -8 + i, 15 - i, creamShade, false, -64, 64);
            for (int i = 0; i < 4; i++)
            {
                VoxelDraw.CoatFront(mg, -8 + i, 14 - i, -8 + i, 14 - i, bow, false, -64, 64);
                VoxelDraw.CoatFront(mg, -7 + i, 15 - i, -7 + i, 15 - i, bow, false, -64, 64);
            }
            mg.Box(0, 25, -1, 0, 26, 1, creamShade);

            // r.Head is a separate pivot under headRoot with no voxels of its own. The head voxels
            // stay on headRoot's grid.
            r.Head = r.PivotAt(headRoot, "Big Head",
                new Vector3(0f, 0.68f, 0.02f), default);

            // ears, each on its own spring
            for (int s = -1; s <= 1; s += 2)
            {
                // Each ear pivot sits at x = ±0.3 and is rolled 20° with the sign flipped per
                // side. Each ear has its own spring.
                Transform ep = r.PivotAt(headRoot, "Ear",
                    new Vector3(s * 0.3f, 1f, 0f), new Vector3(0f, 0f, s * -20f));
                VoxelGrid eg = vb.Local(ep, "Ear", default, 0.07f);
                eg.Ellipsoid(0f, 2.5f, 0f, 2.7f, 3.2f, 1.2f, fur);
                eg.Ellipsoid(0f, 2.5f, 1f, 1.6f, 2.2f, 0.5f, mouthRed);    // inside
                shag(eg, -3, -1, -2, 3, 6, 2, 19 + s);
                Springy(ep, 2.2f, 3f, 0.18f, 0f, 0f, true, 35f);
            }
            r.SetPoint("CostumeHead", headRoot);

            // Both ear pivots are named "Ear", so this lookup yields only one of them. That
            // transform is what CostumeWear receives.
            Transform ear = headRoot.Find("Ear");

            // ---- the creature: a blob with a tentacle crown ----
            Transform mob = r.PivotAt(r.Neck, "Creature",
                new Vector3(0f, 0.6f, 0.05f), default);
            VoxelGrid blob_ = vb.Model(mob, "Mass", 0.07f);
            blob_.Ellipsoid(0f, 16.5f, 1f, 6.2f, 5.8f, 6.2f, blob);    // the body
            VoxelDraw.Speckle(blob_, -7, 10, -6, 7, 23, 8, blobShade, 0.25f, 21);
            VoxelDraw.Speckle(blob_, -7, 10, -6, 7, 23, 8, spot, 0.08f, 22);
            // glowing specks over the body
            int[] glow = { -3, 19, 6, 2, 20, 6, 4, 17, 6, -5, 16, 5, 0, 22, 5, -1, 17, 7 };
            for (int i = 0; i < glow.Length; i += 3)
            {
                blob_.Ellipsoid(glow[i], glow[i + 1], glow[i + 2],
                    0.9f, 0.9f, 0.9f, blobGlow);
            }
            blob_.Box(-4, 13, 6, 4, 14, 7, bowShade);                  // mouth
            for (int x = -4; x <= 4; x++)                              // teeth
            {
                // The teeth zigzag by parity. For x = -4, (x & 1) is 0, so the top tooth goes at z
                // 7. (x + 1) & 1 is 1, so the bottom tooth goes at z 8. Odd x swap this, so every
                // other tooth stands one voxel in front of the box.
                blob_.Set(x, 14, 7 + (x & 1), nails);
                blob_.Set(x, 13, 7 + ((x + 1) & 1), nails);
            }
            // four tentacles ring the crown at 90°, each on its own spring
            for (int i = 0; i < 4; i++)
            {
                // The angles are 45°, 135°, 225° and 315°. For i = 0 the pivot lands at (0.127,
                // 0.84, 0.077), since 0.18·cos45 ≈ 0.127 and 0.18·sin45 − 0.05 ≈ 0.077. Its tilt
                // is (21.2°, 0, −21.2°), so each tentacle leans away from the crown's centre line.
                float a = (i * 90f + 45f) * Mathf.Deg2Rad;                 // 45° off the ring
                Transform tp = r.PivotAt(mob, "Tentacle",
                    new Vector3(Mathf.Cos(a) * 0.18f, 0.84f, Mathf.Sin(a) * 0.18f - 0.05f),
                    new Vector3(Mathf.Sin(a) * 30f, 0f, -Mathf.Cos(a) * 30f));
                VoxelGrid tt = vb.Local(tp, "Tentacle", default, 0.07f);
                tt.Line(new Vector3(0f, 0f, 0f), new Vector3(0f, 6f, 0f), 0.8f, blob, 0.3f);
                VoxelDraw.Speckle(tt, -1, 0, -1, 1, 6, 1, blobShade, 0.3f, 23 + i);
                // Adds a glow tip one voxel past the end of the y 0 to 6 stem.
                tt.Set(0, 7, 0, blobGlow);
                Springy(tp, 3.5f, 2f, 0.15f, 0f, 20f, true, 60f);
            }

            r.SetPoint("Creature", mob);
            r.SetPoint("Mouth", r.PivotAt(mob, "Mouth",
                new Vector3(0f, 0.54f, 0.3f), default));

            // ---- costume seams: torn flaps with stuffing behind them ----
            Color stuffing = MascotKit.Stuffing;
            // Index 2i holds stage i's chest grids and 2i + 1 its head grids. The rips below write
            // into slots 0 (stage 0), 2 and 3 (stage 1), and 4 and 5 (stage 2). Slot 1 gets no
            // rip.
            var patches = new VoxelGrid[3 * 2];
            var guts = new VoxelGrid[3 * 2];
            for (int i = 0; i < 3; i++)
            {
                patches[i * 2] = vb.Model(r.Chest, "Costume Seam " + (i + 1), 0.07f);
                guts[i * 2] = vb.Model(r.Chest, "Torn Seam " + (i + 1), 0.07f);
                patches[i * 2 + 1] = vb.Model(headRoot, "Head Seam " + (i + 1), 0.07f);
                guts[i * 2 + 1] = vb.Model(headRoot, "Torn Head Seam " + (i + 1), 0.07f);
            }

            // vg still holds the round body grid from above, and mg the head, so these rips carve
            // voxels out of those grids.
            CostumeRip(vg, patches[0], guts[0], 2, -1, 0.5f, 2f, 2f, 4.5f,
                blob, bowShade, stuffing, false, 1);
            VoxelDraw.PaintFront(vg, 0, 3, 0, 3, blobGlow, true, -64, 64);
            VoxelDraw.PaintFront(vg, 1, 1, 1, 1, blobGlow, true, -64, 64);
            CostumeRip(vg, patches[0], guts[0], 2, -1, -6f, 5.5f, 2.2f, 2f,
                stuffing, bowShade, stuffing, true, 2);
            CostumeRip(mg, patches[3], guts[3], 2, -1, 3.5f, 18f, 2.6f, 2.4f,
                stuffing, bowShade, stuffing, true, 3);
            CostumeRip(mg, patches[3], guts[3], 2, 1, -6f, 13.5f, 1.8f, 2.4f,
                blob, bowShade, stuffing, false, 4);
            VoxelDraw.PaintFront(mg, -6, 14, -6, 14, blobGlow, false, -64, 64);
            CostumeRip(vg, patches[2], guts[2], 2, -1, 5.5f, -3f, 2.4f, 2.2f,
                stuffing, bowShade, stuffing, true, 5);
            // This rip runs on the same face as the two stage-0 rips and overlaps them. Where it
            // overlaps, their surface voxels are already gone, so it finds the lowered face and
            // lifts the next voxels down.
            CostumeRip(vg, patches[4], guts[4], 2, -1, 0.5f, 1.5f, 4.2f, 6.8f,
                blob, bowShade, stuffing, false, 6);
            foreach (var (u, v) in new (int, int)[] { (-2, 5), (3, 4), (-2, -2), (2, -3) })
                VoxelDraw.PaintFront(vg, u, v, u, v, blobGlow, true, -64, 64);
            for (int i = -1; i <= 2; i++)
                VoxelDraw.PaintFront(vg, i, 0, i, 0,
                    (i & 1) == 0 ? nails : bowShade, true, -64, 64);
            CostumeRip(mg, patches[5], guts[5], 1, 1, -2.5f, -1f, 3f, 2.6f,
                stuffing, bowShade, stuffing, true, 7);
            CostumeRip(vg, patches[4], guts[4], 2, 1, 3f, -3.5f, 2.6f, 2.4f,
                stuffing, bowShade, stuffing, true, 8);

            // SetFocus attaches one rip pivot per stage: index 0 on the chest and indices 1 and 2
            // on headRoot.
            CostumeWear cw = m.gameObject.AddComponent<CostumeWear>();
            cw.Ear = ear;
            cw.SetFocus(0, r.PivotAt(r.Chest, "Rip 1", new Vector3(0.02f, 0.1f, -0.36f), default));
            cw.SetFocus(1, r.PivotAt(headRoot, "Rip 2", new Vector3(0.14f, 0.74f, -0.34f), default));
            cw.SetFocus(2, r.PivotAt(headRoot, "Rip 3", new Vector3(-0.1f, 1.08f, -0.04f), default));
            vb.Bake("Mascot");
            // These SetActive calls come after vb.Bake, so the hidden creature and claw parts were
            // already built.
            mob.gameObject.SetActive(false);
            r.Point("Claws").gameObject.SetActive(false);
            r.Point("ClawsL").gameObject.SetActive(false);
            // Stage i receives both its chest pair and its head pair, each flap renderer matched
            // with its stuffing renderer.
            for (int i = 0; i < 3; i++)
            {
                cw.Add(i, vb.RendererOf(patches[i * 2]), vb.RendererOf(guts[i * 2]));
                cw.Add(i, vb.RendererOf(patches[i * 2 + 1]), vb.RendererOf(guts[i * 2 + 1]));
            }
            cw.Show(0);
            return r;
        }

        /// <summary>Tear a slit into the costume: the surface voxels are lifted
        /// off into the flap (axis/sign locate the face, (cu,cv) its centre,
        /// ru/rv the radii; the edge is irregular), the rim is recoloured and a
        /// pocket of stuffing is placed behind it.</summary>
        static void CostumeRip(VoxelGrid body, VoxelGrid patch, VoxelGrid guts,
                               int axis, int sign, float cu, float cv, float ru, float rv,
                               Color inside, Color rim, Color stuffing, bool stuffed, int seed)
        {
            // Maps face-plane coordinates (u, v) and depth w onto grid axes. For axis 0, w runs
            // along x and u along z. For axis 1, w runs along y. Any other axis puts w on z.
            Vector3Int At(int u, int v, int w) => axis switch
            {
                0 => new Vector3Int(w, v, u),
                1 => new Vector3Int(u, w, v),
                _ => new Vector3Int(u, v, w)
            };
            // The loops cover the ellipse's bounding box, widened outward to whole voxels.
            for (int u = Mathf.FloorToInt(cu - ru); u <= Mathf.CeilToInt(cu + ru); u++)
            for (int v = Mathf.FloorToInt(cv - rv); v <= Mathf.CeilToInt(cv + rv); v++)
            {
                float f = (u - cu) / ru, g = (v - cv) / rv;
                // n is the squared normalised distance from the centre plus half of (H − 0.5). At
                // f = 1, g = 0, the edge cell survives only when that noise term is not positive,
                // which makes the rim ragged.
                float n = f * f + g * g + (VoxelDraw.H(u + seed * 17, v, seed) - 0.5f) * 0.5f;
                if (n > 1f) continue;
                // lift the topmost surface voxel off into the flap (2 deep)
                int face = int.MinValue;
                // The scan steps from 48·sign toward the middle, so the first filled voxel it
                // meets is the outermost one on the sign side. Voxels at depth 48 or beyond are
                // never found. With sign = 0 the loop never runs and the column is skipped.
                for (int w = 48 * sign; w != -48 * sign; w -= sign)
                {
                    var p = At(u, v, w);
                    if (body.Has(p.x, p.y, p.z)) { face = w; break; }
                }
                if (face == int.MinValue) continue;
                // Moves up to two voxels, the face and one inward, into the flap with the body's
                // palette colour. It stops at the first empty cell.
                for (int d = 0; d < 2; d++)
                {
                    var p = At(u, v, face - sign * d);
                    int ci2 = body.Get(p.x, p.y, p.z);
                    if (ci2 < 0) break;
                    patch.Set(p.x, p.y, p.z, body.Palette.Colors[ci2]);
                    body.Erase(p.x, p.y, p.z);
                }
                // recolour what is left under the flap
                float beard = VoxelDraw.H(u * 3 + seed, v * 5, seed + 7);
                // puff is the first voxel not lifted. Cells with n > 0.6 get the rim colour. Inner
                // cells get the inside colour, darkened one step when beard < 0.25.
                var puff = At(u, v, face - sign * 2);
                if (body.Has(puff.x, puff.y, puff.z))
                    body.Set(puff.x, puff.y, puff.z, n > 0.6f ? rim
                        : beard < 0.25f ? VoxelDraw.Shade(inside, -1) : inside);
                // stuffing pocket behind (and 1-2 voxels deep into) the wound
                bool core = stuffed ? n < 0.7f && beard < 0.75f
                                    : n > 0.5f && beard < 0.4f;
                if (!core) continue;
                int gDepth = stuffed ? (n < 0.3f && beard < 0.5f ? 2 : 1) : 0;
                // Positive d points inward. d = 1 and 0 reuse the two lifted cells, and negative d
                // stands proud of the old surface. For example, n = 0.2 and beard = 0.4 give
                // gDepth 2: stuffing goes one voxel inward, at the face, and two voxels outward.
                for (int d = 1; d >= -gDepth; d--)
                {
                    var p = At(u, v, face - sign * d);
                    guts.Set(p.x, p.y, p.z, beard < 0.2f
                        ? VoxelDraw.Shade(stuffing, -1) : stuffing);
                }
            }
        }
    }
}
