/*
 * Builds a voxel figure on transform m: a CharacterRig is added to m's GameObject, its skeleton is
 * set up, and each voxel part is modelled onto a rig bone or an extra pivot through one shared
 * VoxelBody. Legs and arms are drawn once per side in a loop, with every x coordinate multiplied
 * by the side sign so the left half mirrors the right, plus a few one-sided extras. Briefs, torso,
 * face, hair, bandana, a mask knot and a towel cape follow; the knot, the cape and the right
 * hand's rope each hang from a pivot passed to Springy. Bake on the VoxelBody runs once, after
 * every voxel write, and the rig is returned.
 */
using UnityEngine;

namespace BrateNo {
    public static partial class CharacterModels {
        public static CharacterRig BuildRopeBoy(Transform m) {
            var rig = m.gameObject.AddComponent<CharacterRig>();
            const float pitch = 0.04f;
            // The VoxelBody is built with pitch, while every Model and Local call below is given
            // this voxel value.
            const float voxel = 0.07f;
            var sculpt = new VoxelBody(m, pitch);

            // Each base colour has signed Shade variants derived from it, e.g. boarSide at -3 and
            // boarUp at +2, so a tint change here carries through to its variants.
            Color boar = VoxelDraw.Hex(0xD02533), boarSide = VoxelDraw.Shade(boar, -3), boarUp = VoxelDraw.Shade(boar, 2);
            Color ink = VoxelDraw.Hex(0x34509E), inkSide = VoxelDraw.Shade(ink, -3);
            Color sole = VoxelDraw.Hex(0x6884C8);
            Color bandage = VoxelDraw.Hex(0xE8DDB0);
            Color gold = VoxelDraw.Hex(0xFFD21F), goldSide = VoxelDraw.Shade(gold, -3);
            Color leadTape = VoxelDraw.Hex(0x6AB43C), leadTapeSide = VoxelDraw.Shade(leadTape, -3);
            Color leadTapeLight = VoxelDraw.Hex(0xD6E85A);
            Color trim = VoxelDraw.Hex(0xFF7A14), trimSide = VoxelDraw.Shade(trim, -3);
            Color ropeL = VoxelDraw.Hex(0xD6B272), ropeD = VoxelDraw.Hex(0x9C7A40);
            Color iron = VoxelDraw.Hex(0xA4AAB2), ironDark = VoxelDraw.Hex(0x5C626B);
            Color tape = VoxelDraw.Hex(0xB4B7BB), tapeShade = VoxelDraw.Hex(0x8A8D92);
            Color towel = VoxelDraw.Hex(0x2EC4D4), towelSide = VoxelDraw.Shade(towel, -2), towelLight = VoxelDraw.Shade(towel, 2);
            Color hair = VoxelDraw.Hex(0x5A3620), hairLight = VoxelDraw.Hex(0x7B4D2C);
            Color skin = VoxelDraw.Hex(0xF0C29C), skinShade = VoxelDraw.Shade(skin, -2);
            Color mouth = VoxelDraw.Hex(0x9A5444);
            Color bandana = VoxelDraw.Hex(0x17171C);
            Color eyeWhite = VoxelDraw.Hex(0xF6F6F0);
            Color shoe = VoxelDraw.Hex(0xF4F4F0), shoeSole = VoxelDraw.Hex(0x8C8676), lace = VoxelDraw.Hex(0xB9BDC3);

            // Runs before any part is modelled, since every later model is attached to a rig bone
            // or to a pivot under one.
            rig.BuildSkeleton(m, -0.22f, 0.14f, -0.3f, 0.3f, 0.28f, -0.06f, 0.42f, 0.3f, 0.32f, 0.24f);
            rig.Toe = 0.27f; rig.Heel = 0.13f;

            // side is -1 on the first pass and 1 on the second; multiplying x by it mirrors each
            // part, e.g. thigh x from 2 to 5 becomes -2 to -5 on the left.
            for (int side = -1; side <= 1; side += 2) {
                int s = side;
                var thigh = sculpt.Model(Limb(rig, side, true, true), "Thigh", voxel);
                VoxelDraw.Prism(thigh, s * 2, -15, -2, s * 5, -7, 2, ink);
                thigh.Box(s * 5, -15, 0, s * 5, -8, 0, inkSide);                                                              // outer vertical cliff
                VoxelDraw.Prism(thigh, s, -11, -3, s * 6, -10, 3, trim);
                thigh.Box(s * 6, -11, 1, s * 6, -10, 2, iron);
                thigh.Box(s, -10, -3, s * 6, -10, 3, trimSide);
                // Left leg only: a strip at z = 3 across rows -15 to -13.
                if (side < 0) {
                    thigh.Box(-5, -15, 3, -2, -13, 3, sole);
                    // C# keeps the sign on %, so x = -4 and -2 give 0 and x = -5 and -3 give -1:
                    // row -13 reads sole, bandage, sole, bandage and row -15 the reverse, a
                    // checker over the solid row -14.
                    for (int x = -5; x <= -2; x++) { thigh.Set(x, -13, 3, x % 2 == 0 ? bandage : sole); thigh.Set(x, -15, 3, x % 2 == 0 ? sole : bandage); }
                }

                var shin = sculpt.Model(Limb(rig, side, true, false), "Shin", voxel);
                VoxelDraw.Prism(shin, s * 2, -22, -2, s * 5, -16, 2, ink);
                shin.Box(s * 3, -15, -1, s * 4, -15, 1, ink);                                               // tops out clasped around the knee
                shin.Box(s * 5, -19, 0, s * 5, -16, 0, inkSide);
                VoxelDraw.Prism(shin, s, -21, -3, s * 6, -20, 3, sole);
                shin.Box(s, -20, -3, s * 6, -20, 3, VoxelDraw.Shade(sole, 1));
                // The last argument is 3 + side, 2 on the left and 4 on the right, so the two
                // shins get different values here.
                VoxelDraw.Speckle(shin, s * 2, -19, -2, s * 5, -16, 2,
                    VoxelDraw.Shade(ink, 1), 0.12f, 3 + side);

                var foot = sculpt.Model(Foot(rig, side), "Sneaker", voxel);
                foot.Box(s, -25, -3, s * 6, -25, 6, shoeSole);
                foot.Box(s, -24, -3, s * 6, -23, 5, shoe);                                         // upper block
                foot.Box(s, -22, -3, s * 6, -22, 1, shoe);
                foot.Box(s * 2, -22, 2, s * 5, -22, 3, shoe);
                // Clearing both outer corners at the front of the sole and upper rounds the toe.
                foot.Erase(s, -25, 6); foot.Erase(s * 6, -25, 6);
                foot.Erase(s, -24, 5); foot.Erase(s * 6, -24, 5);
                foot.Erase(s, -23, 5); foot.Erase(s * 6, -23, 5);
                // Adds a z = 6 front face on rows -24 and -23 for the inner columns only, since
                // the upper stops at z = 5.
                foot.Box(s * 2, -23, 6, s * 5, -24, 6, VoxelDraw.Shade(shoeSole, 3));
                // The loop variable y is passed as the z coordinate; columns 3 and 4 alternate
                // lace and shoe in opposite phase, giving a crossed lacing on row -21.
                for (int y = 0; y <= 3; y++) { foot.Set(s * 3, -21, y, y % 2 == 0 ? lace : shoe); foot.Set(s * 4, -21, y, y % 2 == 0 ? shoe : lace); }
                // row takes only 1 and 6 (the next step, 11, ends the loop), so the same stripe is
                // drawn on the inner and outer side faces of the shoe.
                for (int row = 1; row <= 6; row += 5) {
                    foot.Set(s * row, -24, -1, boar); foot.Set(s * row, -24, 0, boar); foot.Set(s * row, -23, 1, boar);
                    foot.Set(s * row, -23, 2, boar); foot.Set(s * row, -22, 3, boar); foot.Set(s * row, -24, 1, boar);
                }
                foot.Box(s * 3, -21, -3, s * 4, -21, -3, boar);
                foot.Box(s, -25, -3, s * 6, -25, -3, VoxelDraw.Shade(shoeSole, -2));                   // sole slab

                var arm = sculpt.Model(Limb(rig, side, false, true), "Upper Arm", voxel);
                VoxelDraw.Prism(arm, s * 6, 2, -2, s * 9, 8, 1, boar);
                arm.Box(s * 7, 9, -1, s * 8, 9, 0, boar);
                arm.Box(s * 9, 2, -1, s * 9, 7, -1, boarSide);
                // Left arm only: a taped band over rows 4 to 5 with grey speckle.
                if (side < 0) {
                    VoxelDraw.Prism(arm, s * 5, 4, -3, s * 10, 5, 2, tape);
                    VoxelDraw.Speckle(arm, s * 5, 4, -3, s * 10, 5, 2, tapeShade, 0.3f, 9);
                }

                var forearm = sculpt.Model(Limb(rig, side, false, false), "Forearm", voxel);
                VoxelDraw.Prism(forearm, s * 6, -3, -2, s * 9, 1, 1, boar);
                forearm.Box(s * 7, 2, -1, s * 8, 2, 0, boar);
                forearm.Box(s * 9, -3, -1, s * 9, 0, -1, boarSide);
                VoxelDraw.Prism(forearm, s * 5, -5, -3, s * 10, -4, 3, leadTapeSide);
                forearm.Box(s * 5, -4, -3, s * 10, -4, 3, VoxelDraw.Shade(leadTapeSide, 2));
                forearm.Set(s * 10, -5, 0, gold);
                VoxelDraw.Prism(forearm, s * 5, -8, -2, s * 10, -6, 2, leadTape);
                // Four wrap bands at x = 6, 7, 8, 9 (times s), alternating between leadTape and
                // one step darker.
                for (int band = 0; band < 4; band++) {
                    int px = s * (6 + band); Color rr = (band % 2 == 0) ? leadTape : VoxelDraw.Shade(leadTape, -1);
                    forearm.Box(px, -10, -1, px, -9, 2, rr);
                    forearm.Set(px, -10, 3, rr); forearm.Set(px, -9, 3, rr);
                }
                forearm.Box(s * 4, -7, 1, s * 4, -6, 3, leadTape);
                forearm.Set(s * 4, -8, 3, VoxelDraw.Shade(leadTape, -1));
                // The first speckle covers only the x = 5 face, the second only the z = 3 face,
                // with different densities and side-dependent last arguments.
                VoxelDraw.Speckle(forearm, s * 5, -10, -2, s * 5, -6, 3, leadTapeLight, 0.5f, 4 + side);
                VoxelDraw.Speckle(forearm, s * 5, -10, 3, s * 10, -6, 3, leadTapeLight, 0.25f, 6 + side);

                // Hung under the same Limb(rig, side, false, false) bone as the Forearm model,
                // offset 0.36 down and 0.06 forward.
                var hand = ModelKit.Pivot(Limb(rig, side, false, false), "Hand",
                    Vector3.up * (-0.36f) + Vector3.forward * 0.06f, Vector3.zero);
                if (side > 0) {
                    rig.HandR = hand;                                  // the lead hand carries the rope and the weight
                    // Rope and Weight are both parented under this pivot, so the Springy call on
                    // it carries both.
                    var dangle = ModelKit.Pivot(hand, "Dangle", Vector3.zero, Vector3.zero);
                    var ropeV = sculpt.Local(dangle, "Rope", Vector3.zero, voxel);
                    // Six rope voxels from y = -1 down to -6; even rows (-2, -4, -6) take ropeL
                    // and odd rows ropeD.
                    for (int py = -1; py >= -6; py--) ropeV.Set(0, py, 0, py % 2 == 0 ? ropeL : ropeD);
                    rig.Weight = ModelKit.Pivot(dangle, "Weight", new Vector3(0f, -0.3f, 0f), new Vector3(0f, 30f, 0f));
                    var vox = sculpt.Local(rig.Weight, "Steel Weight", Vector3.zero, voxel);
                    VoxelDraw.Prism(vox, -2, -2, -2, 2, 1, 2, iron);
                    vox.Box(-1, 2, -1, 1, 2, 1, iron);
                    vox.Box(-2, -2, -2, 2, -2, 2, ironDark);
                    vox.Box(-2, 0, -2, 2, 0, 2, VoxelDraw.Shade(iron, -2));
                    VoxelDraw.Ring(vox, new Vector3(0f, 3.5f, 0f), 2, 1.2f, 0.45f, ironDark, 1f);   // eyelet at the rope end
                    Springy(dangle, 3.5f, 1.6f, 0.25f, 0f, 0f, false, 70f);
                } else {
                    rig.HandL = hand;
                }
            }

            // Gold briefs with the bottom-row corners erased at both sides, a wider trim band on
            // top, and a small iron piece at the front centre.
            var briefs = sculpt.Model(rig.Pelvis, "Briefs", voxel);
            VoxelDraw.Prism(briefs, -5, -9, -3, 5, -6, 3, gold);
            briefs.EraseBox(-5, -9, -3, -4, -9, 3); briefs.EraseBox(4, -9, -3, 5, -9, 3);
            briefs.Box(-1, -9, -3, 1, -9, -3, goldSide);
            VoxelDraw.Prism(briefs, -6, -6, -4, 6, -5, 4, trim);
            briefs.Box(-6, -5, -4, 6, -5, 4, trimSide);
            briefs.Box(-1, -6, 4, 1, -5, 4, iron);
            briefs.Set(0, -6, 4, ironDark);
            VoxelDraw.Ring(briefs, new Vector3(-3, -8, 5), 2, 1.2f, 0.45f, iron, 1.5f);

            var chest = sculpt.Model(rig.Chest, "Torso", voxel);
            VoxelDraw.Prism(chest, -5, -5, -3, 5, 8, 3, boar);
            VoxelDraw.Prism(chest, -4, 9, -2, 4, 9, 2, boar);
            chest.Box(-5, -5, 0, -5, 8, 0, boarSide);
            chest.Box(5, -5, 0, 5, 8, 0, boarSide);
            chest.Box(-3, 2, 3, 3, 2, 3, VoxelDraw.Shade(boar, -1));
            chest.Box(0, -4, 3, 0, 1, 3, VoxelDraw.Shade(boar, -1));
            chest.Box(-4, 7, 3, 4, 8, 3, boarUp);
            // Fills the cells within Manhattan distance 3 of (0, 5) on the z = 4 layer; e.g. x =
            // 2, y = 6 gives r = 3 and takes the darker edge, while (0, 5) gives 0 and takes gold.
            // The loop bounds are exactly that diamond's extent.
            for (int x = -3; x <= 3; x++) for (int y = 2; y <= 8; y++) {
                int r = Mathf.Abs(x) + Mathf.Abs(y - 5);
                if (r <= 3) chest.Set(x, y, 4, r == 3 ? goldSide : gold);
            }
            VoxelDraw.Text(chest, "R", 0, 7, 4, boar, false);
            for (int side = -1; side <= 1; side += 2) {
                chest.Box(side * 4, -1, 4, side * 4, 9, 4, trim);
                chest.Box(side * 4, 10, -3, side * 4, 10, 3, trim);                          // shoulder caps
                // On the back face (z = -4) each side draws a diagonal to the opposite side, so
                // the two passes cross.
                chest.Line(new Vector3(side * 4, 9, -4), new Vector3(-side * 4, -1, -4), 0f,
                    trim, -1f);
                chest.Box(side * 4, 3, 5, side * 4, 4, 5, iron);
            }
            // Coiled rope around the waist.
            for (int z = -4; z <= -1; z++) for (int x = -6; x <= 6; x++) for (int y = -4; y <= 4; y++) {
                // Semi-axes 6 and 4: x = 6, y = 0 and x = 0, y = 4 both give 1.0 and are kept,
                // while x = 3, y = 2 gives 0.5 and is skipped.
                float u = (x * x) / 36f + (y * y) / 16f;
                if (u > 1.05f || u < 0.62f) continue;
                // The smallest x + y + z is -14, so adding 60 keeps the sum positive before % 3;
                // every third diagonal takes ropeD and the rest alternate by height.
                chest.Set(x, z, y, (x + y + z + 60) % 3 == 0 ? ropeD : (z % 2 == 0 ? ropeL : VoxelDraw.Shade(ropeL, -1)));
            }
            // A short rope end drawn down the front from the coil.
            chest.Line(new Vector3(3, -4, 5), new Vector3(4, -7, 5), 0f, ropeL, -1f); chest.Set(4, -8, 5, ropeD);
            chest.Box(-3, 9, -3, 3, 9, -3, towel); chest.Box(-2, 9, 3, 2, 9, 3, towel);
            chest.Set(0, 9, 4, towelSide); chest.Set(-1, 8, 4, towel); chest.Set(1, 8, 4, towelSide);

            // A separate Head pivot, 0.62 above the Neck, stored on the rig; the face voxels below
            // are modelled on rig.Neck.
            var head = rig.PivotAt(rig.Neck, "Head", new Vector3(0f, 0.62f, 0f), Vector3.zero);
            rig.Head = head;

            var neck = sculpt.Model(rig.Neck, "Face", voxel);
            neck.Box(-1, 9, -1, 1, 11, 1, skin);
            neck.Ellipsoid(0f, 15f, 0f, 5f, 5.4f, 5f, skin);
            for (int s = -1; s <= 1; s += 2) { neck.Box(s * 6, 13, 0, s * 6, 14, 0, skin); neck.Set(s * 6, 14, -1, skinShade); }   // ears

            // Hair: the skull's shell above and behind the face.
            for (int x = -6; x <= 6; x++) for (int y = 11; y <= 22; y++) for (int z = -7; z <= 6; z++) {
                // The hair ellipsoid (radii 5.6, 5.6, 5.5, centred at y 15.6, z -0.4) is slightly
                // larger than the skin ellipsoid, so it forms a shell around the head.
                float hx = x / 5.6f, hy = (y - 15.6f) / 5.6f, hz = (z + 0.4f) / 5.5f;
                if (hx * hx + hy * hy + hz * hz > 1f) continue;
                // Hair covers the crown (y >= 19), the back (z <= -1), the upper middle and the
                // sides; e.g. x = 0, y = 15, z = 4 matches none of these and stays face.
                bool inHair = y >= 19 || (z <= -1 && y >= 12) || (z <= 1 && y >= 17)
                    || (Mathf.Abs(x) >= 5 && y >= 15 && z <= 2);
                if (inHair) neck.Set(x, y, z, (x + y + z) % 3 == 0 ? hairLight : hair);
            }
            // Read as x, y, z triples; i runs 0, 3, 6, 9, 12, 15, so the first, third and fifth
            // triples take hairLight and the others hair.
            int[] pip = { -3, 21, 1, 0, 22, -1, 2, 21, 0, -1, 21, -3, 3, 20, -3, 1, 22, 2 };
            for (int i = 0; i < pip.Length; i += 3)
                neck.Set(pip[i], pip[i + 1], pip[i + 2], i % 2 == 0 ? hairLight : hair);
            neck.Box(-3, 19, 5, -1, 19, 5, hair); neck.Set(-2, 18, 5, hair);

            // Bandana band around the head, one row higher on the right.
            for (int x = -7; x <= 7; x++) for (int z = -7; z <= 7; z++) {
                // e.g. x = 3 gives rows 16 to 18 and x = -3 rows 15 to 17, within an ellipsoid of
                // radii 5.7, 6, 5.7 centred at y 15.5.
                int y0 = x > 0 ? 16 : 15;
                for (int y = y0; y <= y0 + 2; y++) {
                    float bx = x / 5.7f, by = (y - 15.5f) / 6f, bz = z / 5.7f;
                    if (bx * bx + by * by + bz * bz <= 1f) neck.Set(x, y, z, bandana);
                }
            }
            // The eye whites sit at row 16 on the left and 17 on the right, inside the tilted
            // band; the brows follow at rows 18 and 19, one row above each eye.
            VoxelDraw.PaintFront(neck, -3, 16, -2, 16, eyeWhite, false, -64, 64);
            VoxelDraw.PaintFront(neck, 2, 17, 3, 17, eyeWhite, false, -64, 64);
            VoxelDraw.PaintFront(neck, -3, 18, -2, 18, hair, false, -64, 64);
            VoxelDraw.PaintFront(neck, -1, 18, -1, 18, hair, false, -64, 64);
            VoxelDraw.PaintFront(neck, 2, 19, 3, 19, hair, false, -64, 64);
            VoxelDraw.PaintFront(neck, 1, 19, 1, 19, hair, false, -64, 64);
            VoxelDraw.CoatFront(neck, 0, 14, 0, 14, skinShade, false, -64, 64);
            VoxelDraw.PaintFront(neck, -1, 12, 1, 12, mouth, false, -64, 64);
            VoxelDraw.PaintFront(neck, 2, 13, 2, 13, mouth, false, -64, 64);
            VoxelDraw.PaintFront(neck, -3, 13, -3, 14, VoxelDraw.Shade(skin, -1), false, -64, 64);
            VoxelDraw.PaintFront(neck, 3, 13, 3, 14, VoxelDraw.Shade(skin, -1), false, -64, 64);

            // Placed at the back of the head (z -0.23); its two tails are drawn downward at
            // different lengths with lighter tips.
            var knotMount = rig.PivotAt(rig.Neck, "Mask Knot", new Vector3(0f, 0.68f, -0.23f), Vector3.zero);
            var knotVox = sculpt.Local(knotMount, "Knot", Vector3.zero, voxel);
            knotVox.Box(-1, -1, 0, 1, 0, 0, bandana);
            knotVox.Line(new Vector3(1, -1, 0), new Vector3(2, -6, -1), 0f, bandana, -1f);
            knotVox.Line(new Vector3(-1, -1, 0), new Vector3(-2, -5, 0), 0f, bandana,
                -1f);
            knotVox.Set(2, -6, -1, VoxelDraw.Shade(bandana, 3));
            knotVox.Set(-2, -5, 0, VoxelDraw.Shade(bandana, 3));
            Springy(knotMount, 3f, 3f, 0.25f, 6f, 10f, false, 75f);
            rig.Mask = knotMount;

            // Hung from the chest's back with a (10, 0, 0) last argument; the towel hangs from y 0
            // down to -21.
            var capeMount = rig.PivotAt(rig.Chest, "Cape", new Vector3(0f, 0.38f, -0.17f), new Vector3(10f, 0f, 0f));
            var cape = sculpt.Local(capeMount, "Towel", Vector3.zero, voxel);
            cape.Box(-4, 0, 0, 4, 0, 0, towelSide);
            cape.Box(-6, -21, 0, 6, -1, 0, towel);
            cape.Box(-6, -6, 0, 6, -5, 0, White);
            cape.Box(-6, -16, 0, 6, -15, 0, White);
            cape.Box(-6, -8, 0, 6, -8, 0, gold);
            VoxelDraw.Speckle(cape, -6, -21, 0, 6, -1, 0, towelLight, 0.12f, 2);
            VoxelDraw.Speckle(cape, -6, -21, 0, 6, -1, 0, towelSide, 0.1f, 5);
            // x steps by two from -6 to 6, so seven white fringe cells sit below the bottom row.
            for (int x = -6; x <= 6; x += 2) cape.Set(x, -22, 0, White);
            Springy(capeMount, 2.2f, 1.8f, 0.3f, 7f, 6f, false, 80f);

            // Called once, after every Model and Local on sculpt has been filled.
            sculpt.Bake("Rope Boy");
            return rig;
        }
    }
}
