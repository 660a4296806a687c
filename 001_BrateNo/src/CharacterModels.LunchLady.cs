/*
 * Builds the lunch lady character in one pass. A CharacterRig skeleton is created on the root,
 * then each body part gets its own voxel grid from one shared VoxelBody. Some grids attach to a
 * rig bone through Model, others to a new pivot transform through Local. One loop over side -1 and
 * 1 mirrors legs, arms and hands by multiplying x coordinates by side, and the two hands branch
 * into the ladle and tray props. Swinging parts get their own pivot with a Springy, every grid is
 * drawn before body.Bake, and the face renderer is read only after it.
 */
using UnityEngine;

namespace BrateNo {
    /// <summary>
    /// Character models built out of voxel grids on a CharacterRig skeleton.
    /// Parts that swing get a spring (Springy) on their own pivot.
    /// </summary>
    public static partial class CharacterModels {
        // ---- THE LUNCH LADY -------------------------------------------------------------
        //
        // A lunch lady in a uniform and apron. The right hand holds a ladle with slop in
        // its bowl; the left hand carries a tray that stays level, holding a scoop, peas, a
        // milk carton and a serving of slop with an eye and a swinging tentacle. Stiff
        // skirt, glasses, a hairnet-textured hairdo, and a bun with a pencil stuck through.
        public static CharacterRig BuildLunchLady(Transform root) {
            CharacterRig rig = root.gameObject.AddComponent<CharacterRig>();
            // The rig component and the VoxelBody share the same root, so every grid made through
            // body below is collected for the single Bake at the end.
            VoxelBody body = new VoxelBody(root, 0.04f);

            // Several shades are derived from a base colour with VoxelDraw.Shade, so changing a
            // base hex also moves its shades; slop comes from LunchLadyKit.Slop, so the ladle,
            // tray and serving all use that one value.
            Color uniform = VoxelDraw.Hex(0xF08FA0);
            Color uniformDark = VoxelDraw.Shade(uniform, -3);
            Color apron = VoxelDraw.Hex(0xF7F5EC);
            Color apronShade = VoxelDraw.Shade(apron, -2);
            Color tights = VoxelDraw.Hex(0xD9B39A);
            Color tightsShade = VoxelDraw.Shade(tights, -2);
            Color shoe = VoxelDraw.Hex(0xF2F2EE);
            Color sole = VoxelDraw.Hex(0xB9B6AE);
            Color lace = VoxelDraw.Hex(0xC9CCD2);
            Color glove = VoxelDraw.Hex(0xFFD733);
            Color gloveShade = VoxelDraw.Shade(glove, -2);
            Color steel = VoxelDraw.Hex(0xB4BAC2);
            Color steelDark = VoxelDraw.Hex(0x737A84);
            Color skin = VoxelDraw.Hex(0xF2C3A6);
            Color skinShade = VoxelDraw.Shade(skin, -2);
            Color blush = VoxelDraw.Hex(0xF59A94);
            Color hair = VoxelDraw.Hex(0xB9B2D4);
            Color hairDark = VoxelDraw.Hex(0x6E6886);
            Color gravyStain = VoxelDraw.Hex(0x8C5A2A);
            Color greenStain = VoxelDraw.Hex(0x8FA040);
            Color ketchupStain = VoxelDraw.Hex(0xB8281C);
            Color slop = LunchLadyKit.Slop;
            Color slopDark = VoxelDraw.Shade(LunchLadyKit.Slop, -3);
            Color pudding = VoxelDraw.Hex(0xF2E8C8);
            Color puddingTop = VoxelDraw.Hex(0xFFE066);
            Color peas = VoxelDraw.Hex(0x5BB03C);
            Color milkStripe = VoxelDraw.Hex(0x3A6EC8);
            Color pencil = VoxelDraw.Hex(0xFFCC22);
            Color lips = VoxelDraw.Hex(0xB0665C);

            // The skeleton is built before anything else because every Limb, Foot, Pelvis, Chest
            // and Neck lookup below reads from the rig.
            rig.BuildSkeleton(root, -0.34f, 0.17f, -0.42f, 0.24f, 0.24f, -0.16f, 0.46f, 0.42f, 0.34f, 0.26f);
            rig.Toe = 0.26f;
            rig.Heel = 0.12f;

            // The loop visits side -1 and 1 only, since the step of 2 skips 0. For example, the
            // thigh spans x 2..6 for side 1 and x -2..-6 for side -1.
            for (int side = -1; side <= 1; side += 2) {
                // Legs and shoes.
                VoxelDraw.Prism(body.Model(Limb(rig, side, true, true), "Thigh", 0.07f), side * 2, -16, -2, side * 6, -10, 2, tights);
                VoxelGrid shin = body.Model(Limb(rig, side, true, false), "Shin", 0.07f);
                VoxelDraw.Prism(shin, side * 2, -22, -2, side * 6, -17, 2, tights);
                shin.Box(side * 3, -16, -1, side * 5, -16, 1, tights);
                shin.Box(side * 4, -22, -2, side * 4, -17, -2, tightsShade);
                shin.Box(side * 2, -22, -2, side * 6, -22, 2, tightsShade);
                // The last argument, 2 + side, is 1 on one leg and 3 on the other, so the two
                // shins do not get identical Speckle calls.
                VoxelDraw.Speckle(shin, side * 2, -21, -2, side * 6, -17, 2, VoxelDraw.Shade(tights, 1), 0.1f, 2 + side);

                VoxelGrid shoeGrid = body.Model(Foot(rig, side), "Shoe", 0.07f);
                VoxelDraw.Prism(shoeGrid, side, -25, -3, side * 7, -25, 6, sole);
                VoxelDraw.Prism(shoeGrid, side * 2, -24, -3, side * 6, -23, 5, shoe);
                shoeGrid.Box(side, -23, 1, side * 7, -23, 1, lace);
                shoeGrid.Box(side, -23, 3, side * 7, -23, 3, lace);
                shoeGrid.Set(side * 7, -24, 1, steelDark);
                shoeGrid.Set(side * 7, -24, 3, steelDark);
                shoeGrid.Box(side * 2, -25, -3, side * 6, -25, -3, VoxelDraw.Shade(sole, -2));

                // Arms: short puffed sleeve, yellow rubber gloves.
                VoxelGrid upperArm = body.Model(Limb(rig, side, false, true), "Upper Arm", 0.07f);
                VoxelDraw.Prism(upperArm, side * 9, 2, -2, side * 12, 7, 1, skin);
                VoxelDraw.Prism(upperArm, side * 8, 5, -3, side * 13, 8, 2, uniform);
                upperArm.Box(side * 8, 5, -3, side * 13, 5, 2, apron);

                VoxelGrid forearm = body.Model(Limb(rig, side, false, false), "Forearm", 0.07f);
                VoxelDraw.Prism(forearm, side * 9, -1, -2, side * 12, 1, 1, skin);
                VoxelDraw.Prism(forearm, side * 8, -3, -3, side * 13, -2, 2, glove);
                forearm.Box(side * 8, -2, -3, side * 13, -2, 2, VoxelDraw.Shade(glove, 1));
                VoxelDraw.Prism(forearm, side * 9, -8, -2, side * 12, -4, 2, glove);
                forearm.Box(side * 9, -9, 0, side * 12, -9, 2, gloveShade);
                forearm.Box(side * 8, -6, 1, side * 8, -5, 2, glove);
                // The same approach as on the shins: 4 + side gives 3 and 5, so the two forearms
                // differ.
                VoxelDraw.Speckle(forearm, side * 9, -8, -2, side * 12, -3, 2, gloveShade, 0.12f, 4 + side);

                // The hand is an empty pivot offset below the forearm bone, and the props hang
                // from it, so they follow the forearm.
                Transform hand = ModelKit.Pivot(Limb(rig, side, false, false), "Hand", new Vector3(0f, -0.32f, 0.04f), Vector3.zero);
                // The positive-x side is stored as HandR and gets the ladle; side -1 falls to the
                // else branch and becomes HandL.
                if (side > 0) {
                    // Right hand: the ladle.
                    rig.HandR = hand;
                    // The grip tilts -60 degrees about x, and the bowl pivot turns +60 about the
                    // same axis. The handle is therefore angled while the bowl ends up with the
                    // hand's orientation.
                    Transform grip = ModelKit.Pivot(hand, "Ladle Grip", Vector3.zero, new Vector3(-60f, 0f, 0f));
                    VoxelGrid handle = body.Local(grip, "Ladle", Vector3.zero, 0.07f);
                    // The handle is a single column from y -11 to 0, with a bent tip at y 1 that
                    // reaches to z -1.
                    handle.Box(0, -11, 0, 0, 0, 0, steel);
                    handle.Box(0, 1, 0, 0, 1, -1, steelDark);

                    // The bowl sits 0.46 down the grip's own y axis, so it follows the tilted
                    // handle rather than the hand's vertical.
                    Transform bowl = ModelKit.Pivot(grip, "Bowl", new Vector3(0f, -0.46f, 0f), new Vector3(60f, 0f, 0f));
                    VoxelGrid bowlGrid = body.Local(bowl, "Ladle Bowl", Vector3.zero, 0.07f);
                    for (int x = -3; x <= 3; x++) {
                        for (int y = -2; y <= 0; y++) {
                            for (int z = -3; z <= 3; z++) {
                                // This keeps cells inside a half-ellipsoid with horizontal radius
                                // squared 7.8 and depth radius squared 4. At y 0, x=2, z=0 gives
                                // 4/7.8 = 0.51 and is kept, while x=3 gives 9/7.8 = 1.15 and is
                                // skipped. At y -2 only the centre survives, since 0 + 4/4 = 1 is
                                // not above 1.
                                if ((x * x + z * z) / 7.8f + y * y / 4f > 1f) continue;
                                // Only the top layer within radius 2 (x²+z² ≤ 4) becomes slop, so
                                // the outer ring at y 0 and all lower layers stay steel.
                                bool filled = y == 0 && x * x + z * z <= 4;
                                bowlGrid.Set(x, y, z, filled ? slop : steel);
                            }
                        }
                    }
                    // After the bowl loop, these calls put slop at y 1 over the centre and down
                    // the x 3 side to y -2.
                    bowlGrid.Set(0, 1, 0, slop);
                    bowlGrid.Set(1, 1, -1, slopDark);
                    bowlGrid.Box(3, -1, 0, 3, 0, 0, slop);
                    bowlGrid.Set(3, -2, 0, slopDark);
                    // The bowl pivot, not the grid, is registered on the rig under the name Ladle.
                    rig.SetPoint("Ladle", bowl);
                } else {
                    // Left hand: the tray, kept level.
                    rig.HandL = hand;
                    Transform tray = ModelKit.Pivot(hand, "Tray", new Vector3(0.1f, -0.02f, 0.14f), Vector3.zero);
                    // StayLevel sits on the tray pivot rather than on the hand. Whatever it does
                    // to orientation therefore applies to the tray grid and to the serving and
                    // tentacle pivots parented under it.
                    tray.gameObject.AddComponent<StayLevel>();
                    VoxelGrid trayGrid = body.Local(tray, "Tray", Vector3.zero, 0.07f);
                    // The tray is a 13 by 9 plate at y 0 (x -6..6, z -4..4). A one-voxel rim runs
                    // along all four edges at y 1, plus a divider at x 2 that separates the x 2..6
                    // compartment.
                    trayGrid.Box(-6, 0, -4, 6, 0, 4, steel);
                    trayGrid.Box(-6, 1, -4, 6, 1, -4, steelDark);
                    trayGrid.Box(-6, 1, 4, 6, 1, 4, steelDark);
                    trayGrid.Box(-6, 1, -4, -6, 1, 4, steelDark);
                    trayGrid.Box(6, 1, -4, 6, 1, 4, steelDark);
                    trayGrid.Box(2, 1, -4, 2, 1, 4, steelDark);

                    // The pudding sits in the divided-off compartment, with one top voxel at y 3.
                    trayGrid.Ellipsoid(4f, 1f, 2f, 1.6f, 1.6f, 1.6f, pudding);
                    trayGrid.Set(4, 3, 2, puddingTop);
                    for (int x = 3; x <= 5; x++) {
                        for (int z = -3; z <= -1; z++) {
                            // This is a checkerboard test. Of the 9 cells in x 3..5, z -3..-1,
                            // only those with an even x + z get a pea, giving 5: for example
                            // (3,-3) and (4,-2), but not (4,-3).
                            if (((x + z) & 1) == 0) {
                                trayGrid.Set(x, 1, z, peas);
                            }
                        }
                    }
                    // The milk carton is a 2 by 3 by 2 block, with a stripe drawn on its middle
                    // row at y 2 and a single-column top at y 4.
                    trayGrid.Box(-5, 1, 2, -4, 3, 3, White);
                    trayGrid.Box(-5, 2, 2, -4, 2, 3, milkStripe);
                    trayGrid.Box(-5, 4, 2, -4, 4, 2, apronShade);

                    // The serving has its own pivot under the tray, so its spring acts on this
                    // grid alone and not on the tray plate.
                    Transform serving = ModelKit.Pivot(tray, "Serving", new Vector3(-0.08f, 0.02f, -0.02f), Vector3.zero);
                    VoxelGrid special = body.Local(serving, "Today's Special", Vector3.zero, 0.07f);
                    special.Ellipsoid(0f, 1.5f, 0f, 2.6f, 1.8f, 2.6f, slop);
                    VoxelDraw.Speckle(special, -3, 0, -3, 3, 4, 3, slopDark, 0.2f, 3);
                    special.Box(0, 2, 3, 1, 3, 3, White);
                    special.Set(1, 2, 3, Black);
                    special.Set(-2, 3, 2, VoxelDraw.Shade(slop, 2));

                    // The tentacle pivot is a child of the serving pivot, so its spring adds on
                    // top of whatever motion the serving's spring gives it.
                    Transform tentacle = ModelKit.Pivot(serving, "Tentacle", new Vector3(-0.08f, 0.12f, 0f), Vector3.zero);
                    VoxelGrid tentacleGrid = body.Local(tentacle, "Tentacle", Vector3.zero, 0.07f);
                    tentacleGrid.Line(new Vector3(0f, 0f, 0f), new Vector3(1f, 4f, 0f), 0f, slopDark, -1f);
                    tentacleGrid.Set(2, 5, 0, VoxelDraw.Shade(slop, 2));
                    Springy(tentacle, 3f, 2.6f, 0.2f, 0f, 18f, true, 60f);
                    // Only the serving's spring has its jiggle field set.
                    Springy(serving, 0.6f, 4f, 0.15f, 0f, 0f, false, 10f).jiggle = 0.02f;
                    rig.SetPoint("Tray", tray);
                }
            }

            // Hips and the stiff flared skirt.
            VoxelDraw.Prism(body.Model(rig.Pelvis, "Hips", 0.07f), -6, -10, -4, 6, -7, 4, uniform);
            // The skirt gets a pivot 0.3 below the pelvis, so the Springy at the end of this block
            // can move it without moving the hips grid.
            Transform skirt = rig.PivotAt(rig.Pelvis, "Skirt", new Vector3(0f, -0.3f, 0f), Vector3.zero);
            VoxelGrid skirtGrid = body.Model(skirt, "Skirt", 0.07f);
            for (int y = -16; y <= -6; y++) {
                // t runs from 0 at the waist row y -6 to 1 at the hem row y -16. The ellipse radii
                // therefore grow from 7.6 by 6.2 to 8.8 by 7.2, which flares the skirt. The loops
                // over x -9..9 and z -8..8 just cover the widest row.
                float t = (-6 - y) / 10f;
                float rx = Mathf.Lerp(7.6f, 8.8f, t);
                float rz = Mathf.Lerp(6.2f, 7.2f, t);
                for (int x = -9; x <= 9; x++) {
                    for (int z = -8; z <= 8; z++) {
                        if (x * x / (rx * rx) + z * z / (rz * rz) <= 1f) {
                            // The hem row y -16 takes the dark shade. Elsewhere every fourth
                            // column gets the shade -1 colour: x + 30 stays positive over x -9..9,
                            // so the remainder test lands on x -6, -2, 2 and 6.
                            skirtGrid.Set(x, y, z, y == -16 ? uniformDark : (x + 30) % 4 == 0 ? VoxelDraw.Shade(uniform, -1) : uniform);
                        }
                    }
                }
            }
            // The apron panel, its hem line and a smaller patch with a narrower last-argument
            // range are coated on after the skirt volume exists; stains follow.
            VoxelDraw.CoatFront(skirtGrid, -5, -15, 5, -6, apron, false, -64, 64);
            VoxelDraw.CoatFront(skirtGrid, -5, -15, 5, -15, apronShade, false, -64, 64);
            VoxelDraw.CoatFront(skirtGrid, 1, -11, 4, -9, apronShade, false, -8, 9);
            VoxelDraw.Splat(skirtGrid, -2, -12, 1.5f, gravyStain, 1, false);
            VoxelDraw.Splat(skirtGrid, -4, -8, 0.8f, greenStain, 2, false);
            VoxelDraw.Splat(skirtGrid, 3, -14, 0.7f, ketchupStain, 3, false);
            Springy(skirt, 0.8f, 2.4f, 0.35f, 1f, 0f, false, 12f);

            // Uniform top with the stained apron bib.
            VoxelGrid top = body.Model(rig.Chest, "Uniform", 0.07f);
            // The torso is a chest block, a rounded ellipsoid reaching lower and forward, and a
            // narrower row at y 11. The apron bib is then coated on the front from y -4 to 8, with
            // a shade line at y 8.
            VoxelDraw.Prism(top, -9, -1, -6, 9, 10, 5, uniform);
            top.Ellipsoid(0f, -0.5f, 1.5f, 9.6f, 6f, 7.2f, uniform);
            VoxelDraw.Prism(top, -6, 11, -4, 6, 11, 4, uniform);
            VoxelDraw.CoatFront(top, -5, -4, 5, 8, apron, false, -64, 64);
            VoxelDraw.CoatFront(top, -5, 8, 5, 8, apronShade, false, -64, 64);
            VoxelDraw.Splat(top, -2, 2, 1.8f, gravyStain, 4, false);
            VoxelDraw.Splat(top, 3, 5, 0.9f, greenStain, 5, false);
            VoxelDraw.Splat(top, 1, -2, 0.7f, ketchupStain, 6, false);
            VoxelDraw.CoatFront(top, -7, 7, -6, 7, White, false, -64, 64);
            VoxelDraw.CoatFront(top, -7, 6, -6, 6, ketchupStain, false, -64, 64);
            // These mirrored boxes draw bib straps at x ±4..±5 up to y 12 and small white pieces
            // near the neckline.
            for (int side = -1; side <= 1; side += 2) {
                top.Box(side * 4, 9, -5, side * 5, 12, 5, apron);
                top.Box(side, 11, 4, side * 3, 11, 5, White);
            }
            // An apron band at y -4..-3 runs wider than the torso block (x -10..10 against -9..9).
            VoxelDraw.Prism(top, -10, -4, -7, 10, -3, 6, apron);
            top.Box(0, 9, 5, 0, 10, 5, White);

            // Apron bow at the back.
            Transform bow = rig.PivotAt(rig.Chest, "Apron Bow", new Vector3(0f, -0.06f, -0.3f), Vector3.zero);
            VoxelGrid bowGrid = body.Local(bow, "Apron Bow", Vector3.zero, 0.07f);
            bowGrid.Box(-2, -1, 0, 2, 0, 0, apron);
            bowGrid.Set(0, 0, -1, apronShade);
            // The two tails end at different heights (y -5 and -4), so the bow hangs unevenly.
            bowGrid.Line(new Vector3(-1f, -1f, 0f), new Vector3(-2f, -5f, 0f), 0f, apron, -1f);
            bowGrid.Line(new Vector3(1f, -1f, 0f), new Vector3(2f, -4f, 0f), 0f, apron, -1f);
            Springy(bow, 2f, 2.6f, 0.25f, 3f, 6f, false, 50f);

            // Head and face.
            VoxelGrid head = body.Model(rig.Neck, "Head", 0.07f);
            head.Box(-2, 11, -2, 2, 13, 2, skin);
            head.Ellipsoid(0f, 17f, 0f, 5.2f, 5.2f, 5f, skin);
            head.Ellipsoid(0f, 13f, 2f, 4f, 1.5f, 3.4f, skin);
            // The mirrored face details come from this loop: ears at x ±5..±6, eyes at x ±2 on row
            // 18, brow marks on rows 19 and 20, and blush on rows 15–16.
            for (int side = -1; side <= 1; side += 2) {
                head.Box(side * 5, 17, 0, side * 6, 18, 0, skin);
                head.Set(side * 6, 16, 1, White);
                VoxelDraw.PaintFront(head, side * 2, 18, side * 2, 18, Black, false, -64, 64);
                VoxelDraw.PaintFront(head, side, 19, side * 2, 19, hairDark, false, -64, 64);
                VoxelDraw.PaintFront(head, side * 3, 20, side * 3, 20, hairDark, false, -64, 64);
                VoxelDraw.PaintFront(head, side * 3, 15, side * 4, 16, blush, false, -64, 64);
            }
            // Glasses.
            for (int x = -4; x <= 4; x++) {
                // On glasses row y 17, the frame colour goes on x 0, ±1 and ±4, and the lens
                // colour on ±2 and ±3. The lenses therefore cover the eye columns at x ±2.
                Color glassesColor = x == 0 || Mathf.Abs(x) == 1 || Mathf.Abs(x) == 4 ? Black : VoxelDraw.Hex(0xC8DCE6);
                VoxelDraw.CoatFront(head, x, 17, x, 17, glassesColor, false, -64, 64);
            }
            VoxelDraw.CoatFront(head, 0, 15, 0, 16, skinShade, false, -64, 64);
            VoxelDraw.PaintFront(head, -1, 13, 1, 13, lips, false, -64, 64);
            VoxelDraw.PaintFront(head, -2, 12, -2, 12, lips, false, -64, 64);
            VoxelDraw.PaintFront(head, 2, 12, 2, 12, lips, false, -64, 64);
            VoxelDraw.PaintFront(head, -3, 14, -3, 14, VoxelDraw.Shade(skin, -4), false, -64, 64);

            // Hair under the net.
            for (int x = -7; x <= 7; x++) {
                for (int y = 12; y <= 24; y++) {
                    for (int z = -7; z <= 6; z++) {
                        // Each cell's radii grow by VoxelDraw.H(x,y,z) times 0.6, so the hair
                        // shell's edge is uneven. The ellipsoid is centred at y 17.6, z -0.4, with
                        // base radii 5.8, 5.3 and 5.7.
                        float wobble = VoxelDraw.H(x, y, z) * 0.6f;
                        float nx = x / (5.8f + wobble);
                        float ny = (y - 17.6f) / (5.3f + wobble);
                        float nz = (z + 0.4f) / (5.7f + wobble);
                        if (nx * nx + ny * ny + nz * nz > 1f) continue;
                        // Only the top, back and sides count as hair, and low front cells inside
                        // the shell are left untouched. For example, (0,18,3) fails every clause,
                        // while (0,18,-2) passes the z ≤ -1 clause.
                        bool isHair = y >= 21
                            || (z <= -1 && y >= 13)
                            || (z <= 2 && y >= 19)
                            || (Mathf.Abs(x) >= 5 && y >= 18 && z <= 1);
                        if (isHair) {
                            // Net lines fall on every third diagonal of x + y or z + y. Other hair
                            // cells alternate between the base colour and shade +1 by the parity
                            // of x + z.
                            bool net = (x + y + 30) % 3 == 0 || (z + y + 30) % 3 == 0;
                            head.Set(x, y, z, net ? hairDark : (x + z) % 2 == 0 ? hair : VoxelDraw.Shade(hair, 1));
                        }
                    }
                }
            }
            // MoveTo is given the head grid, this second neck grid and a colour list holding only
            // skin; this face grid is what rig.Face is taken from after baking.
            VoxelGrid face = body.Model(rig.Neck, "Face", 0.07f);
            VoxelDraw.MoveTo(head, face, new Color[] { skin });
            // The head point is an empty pivot 0.7 above the neck bone, separate from both head
            // grids.
            rig.Head = rig.PivotAt(rig.Neck, "Head Point", new Vector3(0f, 0.7f, 0f), Vector3.zero);

            // Bun with a pencil stuck through it.
            Transform bun = rig.PivotAt(rig.Neck, "Bun", new Vector3(0f, 0.97f, -0.04f), Vector3.zero);
            VoxelGrid bunGrid = body.Local(bun, "Bun", Vector3.zero, 0.07f);
            bunGrid.Ellipsoid(0f, 1f, 0f, 2.6f, 2.2f, 2.6f, hair);
            VoxelDraw.Speckle(bunGrid, -3, -1, -3, 3, 4, 3, hairDark, 0.35f, 7);
            // The pencil is a line from (-4,0,0) to (4,3,0) through the bun. The Set calls after
            // it recolour its end cells and the cell next to the low end.
            bunGrid.Line(new Vector3(-4f, 0f, 0f), new Vector3(4f, 3f, 0f), 0f, pencil, -1f);
            bunGrid.Set(4, 3, 0, VoxelDraw.Hex(0xF2A0B0));
            bunGrid.Set(-4, 0, 0, VoxelDraw.Hex(0x3A3A3A));
            bunGrid.Set(-3, 0, 0, VoxelDraw.Hex(0xE8C89A));
            Springy(bun, 1.6f, 3.2f, 0.25f, 0f, 0f, true, 25f);

            // Bake runs only after every grid above has been drawn; RendererOf is then called on
            // the face grid, and skin is stored as the face colour.
            body.Bake("Lunch Lady");
            rig.Face = body.RendererOf(face);
            rig.FaceColor = skin;
            return rig;
        }
    }
}
