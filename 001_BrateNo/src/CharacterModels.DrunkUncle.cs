/*
 * Builds one rigged voxel character. It first sets up the skeleton, then draws mirrored legs,
 * sandals and arms in one loop over the two sides, and then draws the shorts, the jiggling belly,
 * the tank top and the head. Each part is drawn into a voxel model attached to a rig bone or
 * pivot, and springy pivots make the belly and the carried cooler sway. The shared VoxelBody is
 * baked once at the end, after every model is drawn. Only after that are the face renderer and
 * face colour stored on the rig.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Voxel builds of the game's characters, rigged for animation.
    /// </summary>
    public static partial class CharacterModels
    {
        /// <summary>
        /// The drunk uncle: sunburnt and hairy, in a white tank top with a gold chain,
        /// shorts, white socks under sandals, a red cap and sunglasses. His stained
        /// belly hangs on a spring and jiggles. The right hand holds a bottle, the
        /// left wrist wears a watch and the left hand carries a cooler.
        /// </summary>
        public static CharacterRig BuildDrunkUnc(Transform m)
        {
            var rig = m.gameObject.AddComponent<CharacterRig>();
            // Every model below is created from this one body, and its Bake call at the end runs
            // only after all drawing is done.
            var body = new VoxelBody(m, .04f);
            var rob = VoxelDraw.Hex(0xF0EEE4);
            var robS = VoxelDraw.Shade(rob, -2);
            var trouser = VoxelDraw.Hex(0x8E8558);
            var trouserS = VoxelDraw.Shade(trouser, -3);
            var trouserH = VoxelDraw.Hex(0x4A3020);
            var skin = VoxelDraw.Hex(0xEDB792);
            var skinS = VoxelDraw.Shade(skin, -2);
            var burn = VoxelDraw.Hex(0xEE8C78);
            var hair = VoxelDraw.Hex(0x9C6E52);
            var stubble = VoxelDraw.Hex(0xB98C70);
            var sock = VoxelDraw.Hex(0xF4F4F0);
            var sockRed = VoxelDraw.Hex(0xC8282E);
            var sockBlue = VoxelDraw.Hex(0x2D4FA0);
            var strapR = VoxelDraw.Hex(0x6B4122);
            var strapRS = VoxelDraw.Shade(strapR, -3);
            var cap = VoxelDraw.Hex(0xD02828);
            var capS = VoxelDraw.Shade(cap, -3);
            var coolerBody = VoxelDraw.Hex(0x2F6FD6);
            var coolerBodyS = VoxelDraw.Shade(coolerBody, -3);
            var lid = VoxelDraw.Hex(0xF2F2EE);
            var bottleGlass = VoxelDraw.Hex(0x6A3A12);
            var bottleHi = VoxelDraw.Hex(0x9C5E24);
            var label = VoxelDraw.Hex(0xF2E6C8);
            var gold = VoxelDraw.Hex(0xE0B23C);
            var brow = VoxelDraw.Hex(0x6A4428);
            var taupe = VoxelDraw.Hex(0x857262);
            var sauce = VoxelDraw.Hex(0xB8281C);
            var mustard = VoxelDraw.Hex(0xE2B226);
            var gravy = VoxelDraw.Hex(0xB98A3E);
            var shades = VoxelDraw.Hex(0x111114);
            var nose = VoxelDraw.Hex(0xD9665A);
            var mouth = VoxelDraw.Hex(0x5A2A22);

            rig.BuildSkeleton(m, -.36f, .18f, -.42f, .24f, .22f, -.22f, .48f, .43f, .32f, .28f);
            // These are set after BuildSkeleton, so these values are the ones the rig keeps.
            rig.Toe = .24f;
            rig.Heel = .12f;

            // Legs, sandals and arms, one per side. The left hand carries the cooler.
            for (int side = -1; side <= 1; side += 2)
            {
                // s is the mirror sign for x. With s = -1, a span of s*3 to s*6 becomes -3 to -6,
                // so one set of coordinates draws both sides.
                int s = side;
                var g = body.Model(Limb(rig, side, true, true), "Thigh", .07f);
                VoxelDraw.Prism(g, s * 3, -16, -2, s * 6, -11, 1, skin);
                // The trouser prism covers the skin prism drawn just before it, except where the
                // skin reaches further down.
                VoxelDraw.Prism(g, s * 2, -15, -3, s * 8, -10, 3, trouser);
                g.Box(s * 2, -15, -3, s * 8, -15, 3, trouserS);
                g.Box(s * 9, -14, -2, s * 9, -12, 1, VoxelDraw.Shade(trouser, -1));
                g.Box(s * 9, -12, -2, s * 9, -12, 1, trouserS);
                g.Set(s * 9, -13, 0, trouserH);
                // The last argument depends on side, giving 1 and 3, so the two legs get different
                // values from the same call.
                VoxelDraw.Speckle(g, s * 2, -14, -3, s * 8, -10, 3, VoxelDraw.Shade(trouser, 1), .08f, 2 + side);

                g = body.Model(Limb(rig, side, true, false), "Shin", .07f);
                VoxelDraw.Prism(g, s * 3, -22, -2, s * 6, -17, 1, skin);
                g.Box(s * 4, -16, -1, s * 5, -16, 0, skin);
                VoxelDraw.Speckle(g, s * 3, -18, -2, s * 6, -16, 1, hair, .35f, 1 + side);
                // Both stripe rows lie inside the sock tint's rows -22 to -19 and are tinted after
                // it, so they replace the sock colour on those rows.
                g.Tint(s * 3, -22, -2, s * 6, -19, 1, sock);
                g.Tint(s * 3, -19, -2, s * 6, -19, 1, sockRed);
                g.Tint(s * 3, -20, -2, s * 6, -20, 1, sockBlue);

                g = body.Model(Foot(rig, side), "Sandal", .07f);
                g.Box(s * 2, -25, -3, s * 7, -25, 6, strapR);
                // The two erased cells are the corners of the sole's z = 6 edge, which rounds that
                // end; the same is done to the sock at z = 5 just below.
                g.Erase(s * 2, -25, 6);
                g.Erase(s * 7, -25, 6);
                g.Box(s * 2, -25, -3, s * 7, -25, -3, strapRS);
                VoxelDraw.Prism(g, s * 3, -24, -2, s * 6, -23, 5, sock);
                g.Erase(s * 3, -23, 5);
                g.Erase(s * 6, -23, 5);
                g.Box(s * 2, -24, 2, s * 7, -23, 3, strapR);
                g.Box(s * 2, -24, -3, s * 7, -24, -2, strapR);
                g.Set(s * 7, -23, 2, gold);

                g = body.Model(Limb(rig, side, false, true), "Upper Arm", .07f);
                VoxelDraw.Prism(g, s * 9, 1, -2, s * 12, 8, 1, skin);
                g.Tint(s * 9, 6, -2, s * 12, 8, 1, burn);
                VoxelDraw.Speckle(g, s * 9, 1, -2, s * 12, 5, 1, hair, .06f, 5 + side);
                // The tattoo uses plain x = 12 rather than s * 12 because this branch only runs
                // for the right side.
                if (side > 0)
                {
                    // A heart tattoo with a banner under it.
                    g.Set(12, 5, -1, sauce); g.Set(12, 5, 1, sauce);
                    g.Box(12, 4, -1, 12, 4, 1, sauce);
                    g.Set(12, 3, 0, sauce);
                    g.Box(12, 2, -2, 12, 2, 1, VoxelDraw.Hex(0x2A4A8A));
                }

                g = body.Model(Limb(rig, side, false, false), "Forearm", .07f);
                VoxelDraw.Prism(g, s * 9, -5, -2, s * 12, 0, 1, skin);
                g.Box(s * 10, 1, -1, s * 11, 1, 0, skin);
                VoxelDraw.Speckle(g, s * 9, -5, -2, s * 12, 0, 1, hair, .18f, 7 + side);
                if (side > 0)
                {
                    // The bottle in the right hand, with its label, neck and cap.
                    VoxelDraw.CylY(g, 10.5f, 1.5f, 1.45f, -12, -4, bottleGlass, -1f);
                    // As with the tattoo, the bottle coordinates are not mirrored because only the
                    // right forearm draws them.
                    g.Box(10, -12, 2, 10, -5, 2, bottleHi);
                    g.Tint(9, -11, 0, 12, -10, 3, label);
                    g.Tint(9, -11, 3, 12, -11, 3, sauce);
                    VoxelDraw.CylY(g, 10.5f, 1.5f, .75f, -3, 0, bottleGlass, -1f);
                    g.Box(10, 1, 1, 11, 1, 2, gold);
                }
                else
                {
                    // Watch strap and face.
                    VoxelDraw.Prism(g, s * 9, -5, -3, s * 12, -5, 2, VoxelDraw.Hex(0x1C1C20));
                    g.Box(s * 13, -5, -1, s * 13, -5, 0, gold);
                }

                // The hand is drawn after both branches, into the forearm model, so each side's
                // hand moves with its forearm.
                VoxelDraw.Prism(g, s * 9, -9, -2, s * 12, -6, 2, skin);
                g.Box(s * 9, -8, 2, s * 12, -8, 2, skinS);
                g.Box(s * 9, -6, 2, s * 12, -6, 2, VoxelDraw.Shade(skin, 1));
                g.Box(s * 8, -7, 1, s * 8, -6, 2, skin);

                // The hand pivot hangs under the forearm bone at a fixed offset. It is stored as
                // HandR or HandL before the right side leaves the loop.
                var hand = ModelKit.Pivot(Limb(rig, side, false, false), "Hand", new Vector3(0, -.32f, .04f));
                if (side > 0) rig.HandR = hand; else rig.HandL = hand;
                // Only the left side goes on, so only one cooler is built, on the left hand.
                if (side > 0) continue;

                // The cooler's pivot is a child of the left hand, so it follows the hand, and
                // Springy then adds its own sway on top.
                var cooler = ModelKit.Pivot(hand, "Cooler", new Vector3(-.06f, -.14f, 0));
                var gc = body.Local(cooler, "Cooler", default, .07f);
                VoxelDraw.Prism(gc, -3, -7, -5, 3, -1, 5, coolerBody);
                gc.Box(-3, -7, -5, 3, -7, 5, coolerBodyS);
                VoxelDraw.Prism(gc, -4, 0, -6, 4, 1, 6, lid);
                gc.Box(-4, 0, -6, 4, 0, 6, VoxelDraw.Shade(lid, -2));
                gc.Box(1, 2, -3, 1, 2, -3, lid);
                gc.Box(1, 2, 3, 1, 2, 3, lid);
                gc.Box(1, 3, -3, 1, 3, 3, VoxelDraw.Shade(lid, -1));
                VoxelDraw.TextSide(gc, "UNC", 0, -2, -4, lid, true);
                gc.Box(-1, -6, 6, 1, -6, 6, lid);
                gc.Set(2, -3, 6, mustard);
                gc.Set(3, -2, 6, sauce);
                Springy(cooler, 1.6f, 1.4f, .3f, 0, 0, false, 35);
                rig.Cooler = cooler;
            }

            // Shorts with their waistband.
            var hips = body.Model(rig.Pelvis, "Shorts", .07f);
            // Rows -9 to -6 form the shorts. The last prism redraws the top row -6 in the
            // waistband colour.
            VoxelDraw.Prism(hips, -8, -9, -5, 8, -6, 5, trouser);
            hips.Box(-1, -10, -3, 1, -10, 3, trouser);
            hips.Box(0, -9, 5, 0, -7, 5, trouserS);
            hips.BoxM(3, -8, -5, 5, -7, -5, VoxelDraw.Shade(trouser, -1));
            VoxelDraw.Prism(hips, -8, -6, -5, 8, -6, 5, trouserH);

            // The belly pokes out under the tank top, stained with food, and jiggles.
            var belly = rig.PivotAt(rig.Chest, "Belly", new Vector3(0, -.02f, .06f));
            var gut = body.Local(belly, "Belly", default, .07f);
            gut.Ellipsoid(0, 0, 1, 8.5f, 9, 8.5f, rob);
            // Rows -9 to -6 of the ellipsoid are tinted skin, which shows the belly under the
            // shirt, and row -5 gets the darker shirt hem.
            gut.Tint(-9, -9, -9, 9, -6, 10, skin);
            gut.Tint(-9, -5, -9, 9, -5, 10, robS);
            VoxelDraw.Speckle(gut, -9, -9, 2, 9, -6, 10, hair, .2f, 3);
            VoxelDraw.PaintFront(gut, 0, -7, 0, -7, VoxelDraw.Shade(skin, -4));
            VoxelDraw.Splat(gut, 3, 2, 1.7f, sauce, 1, false);
            VoxelDraw.Splat(gut, -3, -2, 1.3f, mustard, 2, false);
            VoxelDraw.Splat(gut, 1, -3, .9f, gravy, 3, false);
            VoxelDraw.Splat(gut, -4, 4, .8f, gravy, 4, false);
            VoxelDraw.Splat(gut, 5, -2, .6f, sauce, 5, false);
            // Springy returns an object whose jiggle field is set here just for the belly; the
            // cooler's call keeps its own default.
            Springy(belly, .8f, 3.2f, .18f, 0, 0, false, 8).jiggle = .012f;

            // Tank top with bare, sunburnt shoulders, chest hair and a gold chain.
            var chest = body.Model(rig.Chest, "Tank Top", .07f);
            // Three stacked prisms narrow toward the top: the full torso, the upper chest at rows
            // 6 to 9, and a narrower row 10.
            VoxelDraw.Prism(chest, -8, -5, -5, 8, 5, 1, rob);
            VoxelDraw.Prism(chest, -8, 6, -5, 8, 9, 3, rob);
            VoxelDraw.Prism(chest, -6, 10, -4, 6, 10, 2, rob);
            for (int side = -1; side <= 1; side += 2)
            {
                chest.Ellipsoid(side * 9.5f, 8.5f, -1, 2.6f, 2.2f, 2.6f, skin);
                chest.Tint(side * 7, 10, -4, side * 12, 11, 2, burn);
                // Tinting columns 7 to 8 back to skin on each side opens the armholes next to the
                // rounded shoulders.
                chest.Tint(side * 7, 5, -5, side * 8, 9, 3, skin);
            }
            chest.Tint(-3, 8, 2, 3, 10, 3, skin);
            VoxelDraw.Speckle(chest, -3, 8, 2, 3, 10, 3, hair, .4f, 6);
            VoxelDraw.Ring(chest, new Vector3(0, 10, -.5f), 1, 3.3f, .4f, gold, 1);
            // Two gold lines run from either side of the neck ring and meet at (0, 7, 4), where a
            // two-voxel pendant hangs.
            chest.Line(new Vector3(-2, 10, 3), new Vector3(0, 7, 4), 0, gold, -1);
            chest.Line(new Vector3(2, 10, 3), new Vector3(0, 7, 4), 0, gold, -1);
            chest.Box(0, 6, 4, 0, 7, 4, gold);
            // Only the z = -5 layer is speckled, so the shirt shading stays on that one face.
            VoxelDraw.Speckle(chest, -8, -5, -5, 8, 9, -5, robS, .25f, 8);

            // Neck and head: stubbled face, red nose and cheeks, moustache,
            // sideburns, the red cap and the sunglasses.
            var neck = body.Model(rig.Neck, "Head", .07f);
            neck.Box(-2, 10, -2, 2, 12, 2, skin);
            neck.Ellipsoid(0, 15.5f, .5f, 5, 5, 4.8f, skin);
            neck.Ellipsoid(0, 11.5f, 2, 3.6f, 1.6f, 3, skin);
            // Each side gets a skin box at x = ±5 and two cells at x = ±6 on rows 15 to 16, so
            // both sides of the head match.
            for (int right = -1; right <= 1; right += 2)
            {
                neck.Box(right * 5, 15, -1, right * 5, 16, 0, skin);
                neck.Set(right * 6, 15, 0, skinS);
                neck.Set(right * 6, 16, 0, skin);
            }
            VoxelDraw.Speckle(neck, -5, 10, -1, 5, 13, 6, stubble, .35f, 9);
            VoxelDraw.PaintFront(neck, -3, 15, -2, 15, Black);
            VoxelDraw.PaintFront(neck, 2, 15, 3, 15, Black);
            VoxelDraw.PaintFront(neck, -3, 16, -2, 16, skinS);
            VoxelDraw.PaintFront(neck, 2, 16, 3, 16, skinS);
            VoxelDraw.PaintFront(neck, -4, 17, -2, 17, brow);
            VoxelDraw.PaintFront(neck, 2, 17, 4, 17, brow);
            VoxelDraw.CoatFront(neck, -1, 13, 1, 13, nose);
            VoxelDraw.CoatFront(neck, 0, 14, 0, 14, nose);
            VoxelDraw.CoatFront(neck, 0, 13, 0, 13, VoxelDraw.Shade(nose, 1));
            VoxelDraw.PaintFront(neck, -3, 13, -3, 13, burn);
            VoxelDraw.PaintFront(neck, 3, 13, 3, 13, burn);
            VoxelDraw.CoatFront(neck, -3, 12, 3, 12, brow);
            VoxelDraw.CoatFront(neck, -4, 11, -3, 11, brow);
            VoxelDraw.CoatFront(neck, 3, 11, 4, 11, brow);
            VoxelDraw.PaintFront(neck, -1, 11, 1, 11, mouth);
            neck.Box(-5, 16, -4, -5, 18, -1, taupe);
            neck.Box(5, 16, -4, 5, 18, -1, taupe);

            for (int x = -6; x <= 6; x++)
                for (int y = 18; y <= 23; y++)
                    for (int z = -6; z <= 6; z++)
                    {
                        // Each voxel's offset from the dome centre (0, 17.5, 0.5) is scaled by the
                        // radii 5.5, 4.9 and 5.4. It is filled when the squared sum is at most 1.
                        // For example, (5, 18, 0) gives about 0.83 + 0.01 + 0.01, roughly 0.85, so
                        // it is filled. Since y only starts at 18, only the upper part of the dome
                        // is drawn.
                        float nx = x / 5.5f, ny = (y - 17.5f) / 4.9f, nz = (z - .5f) / 5.4f;
                        if (nx * nx + ny * ny + nz * nz <= 1f)
                            neck.Set(x, y, z, (x == 0 || z == 0) && y >= 20 ? capS : cap);
                    }
            // The top centre (0, 23, 0) scores about 1.26 in the test above and is left out, so it
            // is set here to finish the seam.
            neck.Set(0, 23, 0, capS);
            // The brim runs from z -5, against the dome's edge at -4, to -8, the side where the taupe
            // sideburns and the cap front are, and the corners erased next round it off.
            neck.Box(-3, 18, -5, 3, 18, -8, cap);
            neck.Erase(-3, 18, -8);
            neck.Erase(3, 18, -8);
            neck.Box(-3, 17, -5, 3, 17, -7, capS);
            VoxelDraw.PaintFront(neck, -1, 19, 1, 20, taupe);
            VoxelDraw.PaintFront(neck, -2, 18, 2, 18, VoxelDraw.Hex(0x222226));
            VoxelDraw.PaintFront(neck, -1, 20, 1, 21, lid, true);
            VoxelDraw.PaintFront(neck, 0, 20, 0, 21, cap, true);
            // The two lenses, the gold bridge between them and the white cells on row 20 all sit
            // on the z = 6 layer.
            neck.Box(-4, 19, 6, -2, 20, 6, shades);
            neck.Box(2, 19, 6, 4, 20, 6, shades);
            neck.Box(-1, 20, 6, 1, 20, 6, gold);
            neck.Set(-3, 20, 6, White);
            neck.Set(3, 20, 6, White);

            var face = body.Model(rig.Neck, "Face", .07f);
            // This runs after every paint step on the neck model, so MoveTo sees the finished
            // head; it is given the skin colour as its only entry.
            VoxelDraw.MoveTo(neck, face, new[] { skin });
            // The head point is a separate pivot 0.64 above the neck bone. It is stored as
            // rig.Head apart from the drawn models.
            rig.Head = rig.PivotAt(rig.Neck, "Head Point", new Vector3(0, .64f, 0));

            body.Bake("Drunk Unc");
            // The face renderer is looked up only after Bake, and FaceColor is stored as the same
            // skin colour that was given to MoveTo.
            rig.Face = body.RendererOf(face);
            rig.FaceColor = skin;
            return rig;
        }
    }
}
