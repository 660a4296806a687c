/*
 * Builds two voxel characters, a beekeeper and a birthday clown, onto a given transform and
 * returns the CharacterRig each one adds to that transform's GameObject. Both builders follow the
 * same order. They create one VoxelBody and call BuildSkeleton, then loop s over -1 and +1 to draw
 * the left and right leg, foot and arm grids. Next come the pelvis, chest and neck grids, plus
 * extra pivots for props, named points and springy parts, and body.Bake runs last with the
 * character's name. The two methods share only the static Black and White colours and the helpers
 * Limb, Foot and Springy.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrateNo
{
    /// <summary>
    /// Two more characters: the Beekeeper and the Birthday Clown.
    /// </summary>
    public static partial class CharacterModels
    {
        // The kit's shared ink and paper, the same voxel black and white the gear files use.
        static readonly Color Black = DrunkUncGear.Art.Black;
        static readonly Color White = DrunkUncGear.Art.White;

        /// <summary>
        /// Adds a new CharacterRig to m's GameObject on every call. It draws every part of the
        /// beekeeper through one VoxelBody and bakes that body once at the end, so any grid drawn
        /// after Bake is outside this flow.
        /// </summary>
        public static CharacterRig BuildBeekeeper(Transform m)
        {
            CharacterRig r = m.gameObject.AddComponent<CharacterRig>();
            VoxelBody body = new VoxelBody(m, 0.04f);

            // Off-white suit quilted in bands, a dark veil and a brimmed hat.
            Color cloth = VoxelDraw.Hex(0xF2F2EA);
            Color quilt = VoxelDraw.Hex(0xD6D6CE);
            // Tints only the layers where y + 40 is a multiple of 3, which leaves two untinted
            // layers between quilt lines. For the thigh range -17..-8, the tinted layers are -16,
            // -13 and -10; -17 gives 23 and -8 gives 32, so both are skipped.
            void Quilt(VoxelGrid g, int x0, int y0, int z0, int x1, int y1, int z1)
            {
                for (int y = y0; y <= y1; y++)
                {
                    if ((y + 40) % 3 != 0) { continue; }
                    g.Tint(x0, y, z0, x1, y, z1, quilt);
                }
            }
            Color glove = VoxelDraw.Hex(0xCBA466);
            Color gloveShade = VoxelDraw.Shade(glove, -3);
            Color netting = VoxelDraw.Hex(0x1A1A1C);
            Color wire = VoxelDraw.Hex(0x3A3A3E);
            Color helmet = VoxelDraw.Hex(0xDCCC9C);
            Color helmetShade = VoxelDraw.Shade(helmet, -3);
            Color board = VoxelDraw.Hex(0xEDD48E);
            Color boardDark = VoxelDraw.Hex(0xC8A866);
            Color lid = VoxelDraw.Hex(0x9AA0A8);
            Color honey = body.Glow(BeekeeperKit.Honey);
            Color wax = VoxelDraw.Hex(0xE8A228);
            Color steel = VoxelDraw.Hex(0xB4BAC2);
            Color jointEnd = VoxelDraw.Hex(0x6E747C);
            Color bellows = VoxelDraw.Hex(0x7A4C2A);
            Color beeGlow = body.Glow(BeekeeperKit.Bee);
            Color boot = VoxelDraw.Hex(0xE6E6DE);
            Color sole = VoxelDraw.Hex(0x8A8A84);

            // Every bone read below (r.Pelvis, r.Chest, r.Neck and the bones reached through Limb
            // and Foot) comes after this call.
            r.BuildSkeleton(m, -0.28f, 0.16f, -0.36f, 0.27f, 0.27f, -0.12f, 0.48f, 0.36f, 0.34f, 0.25f);
            r.Toe = 0.26f; r.Heel = 0.13f;

            // Puffy quilted legs over boots.
            for (int s = -1; s <= 1; s += 2)
            {
                // dir mirrors x between the sides, so dir * 4 puts the left thigh at x = -4 and
                // the right at x = +4. As used here, Limb's two flags pick the thigh (true, true),
                // shin (true, false), upper sleeve (false, true) and forearm (false, false).
                int dir = s;
                // Puffy thigh, quilted.
                VoxelGrid skirt = body.Model(Limb(r, s, true, true), "Puffy Leg", 0.07f);
                skirt.Ellipsoid(dir * 4, -12.5f, 0, 3.3f, 4.5f, 3.3f, cloth);
                Quilt(skirt, 0, -17, -4, dir * 8, -8, 4);

                // Puffy shin with a waxed band at the ankle.
                VoxelGrid shin = body.Model(Limb(r, s, true, false), "Puffy Leg", 0.07f);
                shin.Ellipsoid(dir * 4, -19, 0, 3, 3.6f, 3, cloth);
                Quilt(shin, 0, -23, -4, dir * 8, -15, 4);

                VoxelDraw.Prism(shin, dir, -22, -3, dir * 7, -21, 3, wax);
                shin.Box(dir * 7, -22, 2, dir * 7, -21, 3, VoxelDraw.Shade(wax, -2));

                // Plain boots.
                VoxelGrid shoe = body.Model(Foot(r, s), "Boot", 0.07f);
                VoxelDraw.Prism(shoe, dir, -24, -3, dir * 7, -23, 6, boot);
                shoe.Box(dir, -25, -3, dir * 7, -25, 6, sole);
                // These erase the two outer corner voxels of the sole row at the toe end, z = 6,
                // at x = dir and x = dir * 7.
                shoe.Erase(dir, -25, 6);
                shoe.Erase(dir * 7, -25, 6);

                // Wide puffed sleeve, quilted.
                VoxelGrid sleeve = body.Model(Limb(r, s, false, true), "Puffy Sleeve", 0.07f);
                sleeve.Ellipsoid(dir * 9, 5, -0.5f, 2.8f, 4, 2.8f, cloth);
                Quilt(sleeve, dir * 5, 1, -4, dir * 13, 9, 3);

                // Sleeve below the shoulder, then the gloved hand.
                VoxelGrid arm = body.Model(Limb(r, s, false, false), "Puffy Sleeve", 0.07f);
                arm.Ellipsoid(dir * 9, -0.5f, -0.5f, 2.5f, 2.6f, 2.5f, cloth);
                VoxelDraw.Prism(arm, dir * 6, -4, -3, dir * 12, -2, 3, glove);
                arm.Box(dir * 6, -2, -3, dir * 12, -2, 3, gloveShade);
                VoxelDraw.Prism(arm, dir * 7, -8, -2, dir * 11, -5, 2, glove);
                arm.Box(dir * 7, -9, 0, dir * 11, -9, 2, gloveShade);
                arm.Box(dir * 6, -7, 1, dir * 6, -6, 2, glove);
                // The last argument is 3 + s, which is 2 on the left and 4 on the right, so the
                // two gloves get different values there.
                VoxelDraw.Speckle(arm, dir * 6, -9, -3, dir * 12, -2, 3, VoxelDraw.Shade(glove, 2), 0.1f, 3 + s);

                // A drop of honey on the right glove.
                if (s > 0) { VoxelDraw.Splat(arm, 9, -6, 0.8f, honey, 4, false); }

                // Both hands are pivots on the forearm bone. The right one is only stored, while
                // the left one also carries the smoker built below.
                Transform hand = ModelKit.Pivot(Limb(r, s, false, false), "Hand", new Vector3(0, -0.32f, 0.04f));
                if (s > 0) { r.HandR = hand; }
                else
                {
                    r.HandL = hand;

                    // The smoker, with a nozzle on top where the smoke comes out.
                    Transform smoke = ModelKit.Pivot(hand, "Smoker", new Vector3(0, -0.05f, 0.06f));
                    smoke.gameObject.AddComponent<StayLevel>();
                    VoxelGrid sg = body.Local(smoke, "Smoker");
                    VoxelDraw.CylY(sg, 0, 1, 1.9f, -2, 2, steel);
                    // The loop value fills the same slots that hold -2..2 on the line above. This
                    // gives three joint-coloured bands at -2, 0 and 2 with radius 2.2 and an extra
                    // 1.9, matching the can's radius.
                    for (int x = -2; x <= 2; x += 2) { VoxelDraw.CylY(sg, 0, 1, 2.2f, x, x, jointEnd, 1.9f); }
                    VoxelDraw.CylY(sg, 0, 1, 1.4f, 3, 3, steel);
                    VoxelDraw.CylY(sg, 0, 1.5f, 0.8f, 4, 5, steel);
                    sg.Box(0, 5, 2, 0, 6, 3, steel);
                    sg.Set(0, 6, 4, jointEnd);
                    VoxelDraw.Prism(sg, -1, -2, -4, 1, 2, -2, bellows);
                    sg.Box(-1, -1, -4, 1, -1, -2, VoxelDraw.Shade(bellows, -3));
                    sg.Box(-1, 1, -4, 1, 1, -2, VoxelDraw.Shade(bellows, -3));
                    sg.Box(-1, -2, -5, 1, 3, -5, boardDark);
                    sg.Set(1, 0, 3, jointEnd);
                    // The point is registered as "Smoker" but refers to the "Smoke Out" pivot
                    // above the nozzle, not to the smoker pivot itself.
                    r.SetPoint("Smoker", ModelKit.Pivot(smoke, "Smoke Out", new Vector3(0, 0.26f, 0.12f)));
                }
            }

            // Hips.
            VoxelGrid pelvis = body.Model(r.Pelvis, "Puffy Hips", 0.07f);
            pelvis.Ellipsoid(0, -8.5f, 0, 7.2f, 3.8f, 5.2f, cloth);
            Quilt(pelvis, -8, -13, -6, 8, -5, 6);

            // Quilted suit body.
            VoxelGrid chest = body.Model(r.Chest, "Puffy Suit", 0.07f);
            chest.Ellipsoid(0, 4, 0, 8.4f, 8.8f, 6, cloth);
            Quilt(chest, -9, -5, -7, 9, 13, 7);
            // A seam down the front and a grey stud at the collar.
            chest.Box(0, -3, 6, 0, 10, 6, VoxelDraw.Hex(0xA8A8A0));
            chest.Box(0, 10, 7, 0, 11, 7, steel);
            // A smear of honey, and two bees settled on the front.
            VoxelDraw.Splat(chest, 3, 0, 1.2f, honey, 5, false);
            VoxelDraw.CoatFront(chest, -4, 6, -4, 6, beeGlow, false);
            VoxelDraw.CoatFront(chest, -5, 6, -5, 6, Black, false);
            VoxelDraw.CoatFront(chest, 5, -2, 5, -2, beeGlow, false);
            VoxelDraw.CoatFront(chest, 6, -2, 6, -2, Black, false);
            // White collar ring at the neck.
            VoxelDraw.CylY(chest, 0, 0, 4.2f, 12, 13, White, 2.6f);

            // Hive on the back: three stacked boxes under a lid.
            Transform hivePiv = r.PivotAt(r.Chest, "Hive", new Vector3(0, 0.2f, -0.42f));
            VoxelGrid hive = body.Local(hivePiv, "Hive");
            // by is -7, -2 and 3, so the boxes span -7..-3, -2..2 and 3..7. Only the middle one (y
            // == 1) uses boardDark. The honey marks on the back face z = -5 step across x = -3, 0
            // and 3.
            for (int y = 0; y < 3; y++)
            {
                int by = -7 + y * 5;
                Color box = y == 1 ? boardDark : board;
                hive.Box(-6, by, -4, 6, by + 4, 4, box);
                hive.Box(-6, by + 4, -4, 6, by + 4, 4, VoxelDraw.Shade(box, -2));
                hive.Box(-7, by + 2, -1, -7, by + 2, 1, VoxelDraw.Shade(box, -4));
                hive.Box(7, by + 2, -1, 7, by + 2, 1, VoxelDraw.Shade(box, -4));
                hive.Box(y * 3 - 3, by + 3, -5, y * 3 - 3, by + 4, -5, honey);
                hive.Set(y * 3 - 3, by + 2, -5, honey);
            }
            // The lid starts at y = 8, one layer above the top box's last layer, 7. It is also one
            // voxel wider than the boxes on every side.
            hive.Box(-7, 8, -5, 7, 9, 5, lid);
            hive.Box(-7, 8, -5, 7, 8, 5, VoxelDraw.Shade(lid, -3));
            hive.Box(-3, -7, -5, 3, -7, -5, Black);
            hive.Box(-4, -8, -6, 4, -8, -4, boardDark);
            hive.Set(-2, -6, -6, beeGlow);
            hive.Set(2, -5, -6, beeGlow);
            hive.Set(4, -2, -6, beeGlow);
            // The "Hive" point is the entrance pivot below and behind the hive pivot, not the hive
            // pivot itself.
            r.SetPoint("Hive", ModelKit.Pivot(hivePiv, "Hive Entrance", new Vector3(0, -0.26f, -0.26f)));

            // Honey dripping from the hive bottom.
            Transform drip = ModelKit.Pivot(hivePiv, "Long Drip", new Vector3(-0.15f, -0.3f, -0.2f));
            VoxelGrid dripG = body.Local(drip, "Honey");
            dripG.Box(0, -3, 0, 0, 0, 0, honey);
            dripG.Set(0, -4, 0, honey);
            // Springy returns an object whose jiggle is overwritten here after the call, so this
            // drip ends up with 0.01 whatever Springy set.
            Springy(drip, 1, 2, 0.2f, 0, 0, false, 25f).jiggle = 0.01f;

            // Veil: a dark mesh around the head, flaring out towards the hat.
            VoxelGrid veil = body.Model(r.Neck, "Veil", 0.07f);
            for (int y = 12; y <= 21; y++)
            {
                // The radius widens from 3.4 at y = 12 to 4.3 at y = 13, then holds at 5.2 from y
                // = 14 through 21.
                float rr = y < 14 ? 3.4f + (y - 12) * 0.9f : 5.2f;
                for (int x = -6; x <= 6; x++)
                {
                    for (int z = -6; z <= 6; z++)
                    {
                        float d = x * x + z * z;
                        // The extra 0.25 admits cells just past the radius. At y = 14 the limit is
                        // 5.2² + 0.25 = 27.29, so (5, 1) with d = 26 is kept and (5, 2) with d =
                        // 29 is dropped.
                        if (d > rr * rr + 0.25f) { continue; }
                        // Cells farther out than rr - 1 form the outer shell, and in that shell
                        // even x + y + z gives wire, which makes a checker. At y = 14, cell (5, 1)
                        // has d = 26, which is above 4.2² = 17.64, and its sum is 20, so it
                        // becomes wire.
                        veil.Set(x, y, z, (x + y + z + 40) % 2 == 0 && d > (rr - 1) * (rr - 1) ? wire : netting);
                    }
                }
            }
            // White ring at the base of the veil.
            VoxelDraw.CylY(veil, 0, 0, 3.6f, 12, 12, White, 2.5f);

            // The head point is set only after the veil, but nothing between depends on it.
            r.Head = r.PivotAt(r.Neck, "Head Point", new Vector3(0, 0.7f, 0));

            // Four bees crawl on the veil.
            for (int i = 0; i < 4; i++)
            {
                // The x offsets are -0.105, -0.035, 0.035 and 0.105, and the height alternates
                // between 0.66 and 0.76 with i % 2.
                Transform bee = r.PivotAt(r.Neck, "Crawler", new Vector3((i - 1.5f) * 0.07f, 0.66f + (i % 2) * 0.1f, 0.22f));
                VoxelGrid bg = body.Local(bee, "Bee");
                bg.Set(0, 0, 0, beeGlow);
                bg.Set(0, -1, 0, Black);
                bg.Set(0, 0, -1, VoxelDraw.Hex(0xE8F0FF));
                Springy(bee, 4, 5, 0.1f, 0, 25, true, 60f);
            }

            // Brimmed hat with a band above the brim.
            Transform hat = r.PivotAt(r.Neck, "Hat", new Vector3(0, 0.9f, 0));
            VoxelGrid hg = body.Local(hat, "Hat");
            // The brim is drawn at radius 9 on layer 0, then redrawn in the shaded colour with the
            // extra 8. The crown radius falls from 5 at y = 1 through 4.4 and 3.8 to 3.2 at y = 4.
            // Only y = 1 takes the wax colour, which forms the band.
            VoxelDraw.CylY(hg, 0, 0, 9, 0, 0, helmet);
            VoxelDraw.CylY(hg, 0, 0, 9, 0, 0, helmetShade, 8);
            for (int y = 1; y <= 4; y++) { VoxelDraw.CylY(hg, 0, 0, Mathf.Lerp(5, 3.2f, (y - 1) / 3f), y, y, y == 1 ? wax : helmet); }
            VoxelDraw.Speckle(hg, -9, 0, -9, 9, 4, 9, VoxelDraw.Shade(helmet, -2), 0.12f, 6);
            Springy(hat, 1.2f, 3, 0.3f, 0, 0, true, 12f);

            body.Bake("Beekeeper");
            return r;
        }

        /// <summary>
        /// Follows the same flow as BuildBeekeeper: it adds a rig to m's GameObject, draws per
        /// side, then the body parts, and bakes once under the name "Birthday Clown".
        /// </summary>
        public static CharacterRig BuildBirthdayClown(Transform m)
        {
            CharacterRig r = m.gameObject.AddComponent<CharacterRig>();
            VoxelBody body = new VoxelBody(m, 0.04f);

            // Baggy yellow suit with polkadots, ruffles at the neck and wrists, rainbow wig puffs,
            // a bunch of balloons in one hand and a horn in the other.
            Color suit = VoxelDraw.Hex(0xFFD23C);
            Color suitShade = VoxelDraw.Shade(suit, -3);
            Color dotA = VoxelDraw.Hex(0xEE3E4C);
            Color dotB = VoxelDraw.Hex(0x3E7CF0);
            Color hat = VoxelDraw.Hex(0xE62230);
            Color hatShade = VoxelDraw.Shade(hat, 3);
            Color face = VoxelDraw.Hex(0xF8F6F2);
            Color faceShade = VoxelDraw.Shade(face, -1);
            Color nose = body.Glow(VoxelDraw.Hex(0xFF1A22));
            Color cuff = VoxelDraw.Hex(0xF6F6F6);
            Color cuffShade = VoxelDraw.Hex(0xC8C8CC);
            Color ruff = VoxelDraw.Hex(0xF8F8F8);
            Color ruffTrim = VoxelDraw.Hex(0xF4B8D4);
            Color brass = VoxelDraw.Hex(0xE8B840);
            Color[] wig = {
                VoxelDraw.Hex(0xFF4848), VoxelDraw.Hex(0xFF9A28), VoxelDraw.Hex(0xFFE838),
                VoxelDraw.Hex(0x48D860), VoxelDraw.Hex(0x4C8CFF), VoxelDraw.Hex(0xB46CFF),
            };
            // Only x is sorted with Min and Max, so callers must pass y0 <= y1 and z0 <= z1. Empty
            // cells are skipped, so only voxels already drawn get recoloured.
            void Dots(VoxelGrid g, int x0, int y0, int z0, int x1, int y1, int z1, int seed)
            {
                for (int xx = Mathf.Min(x0, x1); xx <= Mathf.Max(x0, x1); xx++)
                {
                    for (int yy = y0; yy <= y1; yy++)
                    {
                        for (int zz = z0; zz <= z1; zz++)
                        {
                            if (!g.Has(xx, yy, zz)) { continue; }
                            // The +40 and +60 keep y and c non-negative for every caller here
                            // (lowest yy is -20, lowest xx + zz is -17). This makes / and % behave
                            // as floor division and keeps the dot grid even across zero.
                            int y = yy + 40 + seed;
                            int band = y / 5;
                            int c = xx + zz + 60 + (band % 2) * 2 + seed;
                            // Dots are 2×2 cells repeating every 5 voxels in y and along x + z.
                            // Odd bands shift by 2 to stagger them. Example with hips seed 7, yy =
                            // -6, xx = 0, zz = 4: y = 41, band = 8, c = 71, both remainders are 1,
                            // and 8 + 14 is even, so the dot is dotA.
                            if (c % 5 < 2 && y % 5 < 2) { g.Set(xx, yy, zz, (band + c / 5) % 2 == 0 ? dotA : dotB); continue; }
                            // Rare specks in the wig colours between the dots.
                            if (VoxelDraw.H(xx + seed, yy, zz) < 0.012f) { g.Set(xx, yy, zz, wig[(int)(VoxelDraw.H(zz, xx, yy) * 5.99f)]); }
                        }
                    }
                }
            }
            Color mouth = VoxelDraw.Hex(0xE02A3A);
            Color mouthDark = VoxelDraw.Hex(0x5A1A22);
            Color eyePaint = VoxelDraw.Hex(0x3E6CE8);
            Color ear = VoxelDraw.Hex(0xF0C8A8);

            r.BuildSkeleton(m, -0.24f, 0.15f, -0.32f, 0.29f, 0.28f, -0.08f, 0.46f, 0.3f, 0.34f, 0.25f);
            // The toe length of 0.42 is much longer than the beekeeper's 0.26, which matches the
            // oversized shoe drawn below.
            r.Toe = 0.42f; r.Heel = 0.12f;

            // Baggy trousers, polkadotted, over big shoes.
            for (int s = -1; s <= 1; s += 2)
            {
                int dir = s;
                // Baggy trousers with polkadots.
                VoxelGrid pants = body.Model(Limb(r, s, true, true), "Baggy Leg", 0.07f);
                VoxelDraw.Prism(pants, dir, -15, -3, dir * 7, -8, 3, suit);
                Dots(pants, dir, -15, -3, dir * 7, -8, 3, 1 + s);

                VoxelGrid shin = body.Model(Limb(r, s, true, false), "Baggy Leg", 0.07f);
                VoxelDraw.Prism(shin, dir, -21, -3, dir * 6, -16, 3, suit);
                shin.Box(dir * 2, -15, -2, dir * 5, -15, 2, suit);
                Dots(shin, dir, -20, -3, dir * 6, -16, 3, 3 + s);
                VoxelDraw.Prism(shin, 0, -22, -4, dir * 7, -22, 4, ruff);
                for (int z = -4; z <= 4; z += 2) { shin.Set(dir * 7, -21, z, ruffTrim); }

                // Oversized clown shoes.
                VoxelGrid shoe = body.Model(Foot(r, s), "Clown Shoe", 0.07f);
                // The shoe body is stretched along z from centre 4, and the sole row then clears
                // its z = 10 cells from x = 0 to dir * 8.
                shoe.Ellipsoid(dir * 4, -24, 4, 3.4f, 1.9f, 7, hat);
                shoe.Box(dir, -25, -3, dir * 7, -25, 10, VoxelDraw.Shade(hat, -3));
                shoe.EraseBox(0, -25, 10, dir * 8, -25, 10);
                shoe.Ellipsoid(dir * 4, -23, 6.5f, 2f, 0.8f, 2f, hatShade);
                shoe.Box(dir * 3, -22, -1, dir * 5, -22, 2, hat);
                // z & 1 alternates the colour: z = -1 and 1 take cuffShade, while 0 and 2 take
                // White.
                for (int z = -1; z <= 2; z++) { shoe.Set(dir * 4, -21, z, (z & 1) == 0 ? White : cuffShade); }
                shoe.Set(dir * 2, -21, 0, White);
                shoe.Set(dir * 6, -21, 1, White);

                // Big ruffled sleeves with polkadots and white cuffs, hands holding things.
                VoxelGrid sleeve = body.Model(Limb(r, s, false, true), "Puffy Sleeve", 0.07f);
                sleeve.Ellipsoid(dir * 7.5f, 5.5f, -0.5f, 2.6f, 3.6f, 2.6f, suit);
                Dots(sleeve, dir * 4, 2, -4, dir * 11, 9, 3, 5 + s);
                VoxelGrid arm = body.Model(Limb(r, s, false, false), "Sleeve", 0.07f);
                VoxelDraw.Prism(arm, dir * 6, -2, -2, dir * 9, 1, 1, suit);
                // Twenty points on a circle of radius 3 around (dir * 7.5, -0.5) in x and z. The y
                // value alternates between -3 and -2 with i & 1, and i & 2 switches colour every
                // two points (i = 0, 1 ruff; 2, 3 trim).
                for (int i = 0; i < 20; i++)
                {
                    float a = (float)i / 20 * Mathf.PI * 2;
                    arm.Set(Mathf.RoundToInt(dir * 7.5f + Mathf.Cos(a) * 3), -3 + (i & 1), Mathf.RoundToInt(-0.5f + Mathf.Sin(a) * 3), (i & 2) == 0 ? ruff : ruffTrim);
                }
                VoxelDraw.Prism(arm, dir * 6, -8, -2, dir * 9, -4, 3, cuff);
                // The loop value fills the y slot, so this draws a vertical strip at y = -7..-5 on
                // the back face z = -3.
                for (int z = -7; z <= -5; z++) { arm.Set(dir * 7, z, -3, cuffShade); }
                arm.Set(dir * 8, -7, -3, cuffShade);
                arm.Box(dir * 5, -6, 1, dir * 5, -5, 3, cuff);
                arm.Box(dir * 6, -9, 0, dir * 9, -9, 2, cuff);

                Transform hand = ModelKit.Pivot(Limb(r, s, false, false), "Hand", new Vector3(0, -0.3f, 0.05f));
                if (s > 0)
                {
                    r.HandR = hand;
                    VoxelGrid h = body.Local(hand, "Horn");
                    h.Ellipsoid(0, 1, -1, 1.5f, 1.5f, 1.5f, dotA);
                    // The five rings run along z from 1 to 5 with radius growing from 0.5 to 1.8
                    // (1.15 at k = 3). The last ring at z = 5 is then overdrawn by a darker one of
                    // radius 1.0.
                    for (int k = 1; k <= 5; k++) { VoxelDraw.CylZ(h, 0, 1, Mathf.Lerp(0.5f, 1.8f, (k - 1) / 4f), k, k, brass); }
                    VoxelDraw.CylZ(h, 0, 1, 1.0f, 5, 5, VoxelDraw.Shade(brass, -4));
                }
                else
                {
                    r.HandL = hand;
                    // Five balloons fanned out on springy strings, each tied back to the hand by a cable.
                    Transform bunch = ModelKit.Pivot(hand, "Bunch", Vector3.zero);
                    for (int i = 0; i < 5; i++)
                    {
                        // The angles are 0, 72, 144, 216 and 288 degrees. The extra vector is (sin
                        // a·14, 0, cos a·14), which is (0, 0, 14) for i = 0 and about (13.3, 0,
                        // 4.3) for i = 1.
                        float a = i * 72 * Mathf.Deg2Rad;
                        Transform head = ModelKit.Pivot(bunch, "Balloon String", Vector3.zero, new Vector3(Mathf.Sin(a) * 14, 0, Mathf.Cos(a) * 14));
                        Renderer _;
                        // i % Length wraps the colour index if BalloonColors holds fewer than five
                        // entries. The renderer given through out is discarded.
                        Transform knot = ClownBalloon.BuildBalloon(head, BirthdayClownKit.BalloonColors[i % BirthdayClownKit.BalloonColors.Length], out _);
                        // (i % 3) staggers the knot heights at 0.85, 0.99, 1.13, 0.85 and 0.99.
                        knot.localPosition = new Vector3(0, 0.85f + (i % 3) * 0.14f, 0);
                        Springy(head, 2.5f + i * 0.3f, 1.4f + i * 0.15f, 0.2f, 2, 0, true, 35f);
                        // Each cable joins the hand and the balloon's knot and is created under
                        // the rig's root transform.
                        Cable.Make(r.transform, hand, knot, new Color(0.95f, 0.95f, 0.95f), 0.012f, 0.03f);
                    }
                    r.SetPoint("Bunch", bunch);
                }
            }

            // Hips: polkadot trousers and a hoop of waist pom-poms.
            VoxelGrid hips = body.Model(r.Pelvis, "Hips", 0.07f);
            VoxelDraw.Prism(hips, -6, -9, -4, 6, -6, 4, suit);
            Dots(hips, -6, -9, -4, 6, -6, 4, 7);
            for (int x = -8; x <= 8; x++)
            {
                for (int z = -6; z <= 6; z++)
                {
                    // The cells form an elliptical band with semi-axes 8 and 6, where the
                    // normalised distance lies between 0.7 and 1.05. Colours alternate in pairs
                    // along x + z, with +40 keeping the value non-negative for the division. For
                    // example, (8, 0) gives 48 / 2 = 24, which is even, so dotA. (0, 6) gives 23,
                    // which is odd, so White.
                    float d = x * x / 64f + z * z / 36f;
                    if (d <= 1.05f && d >= 0.7f) { hips.Set(x, -5, z, ((x + z + 40) / 2 & 1) == 0 ? dotA : White); }
                }
            }
            // Baggy coat with three big buttons down the front.
            VoxelGrid chest = body.Model(r.Chest, "Baggy Suit", 0.07f);
            chest.Ellipsoid(0, 3, 0, 7.4f, 8.6f, 5.4f, suit);
            Dots(chest, -8, -6, -6, 8, 12, 6, 9);
            for (int i = 0; i < 3; i++)
            {
                // The buttons take wig colours 0, 2 and 4 at y = 7, 3 and -1. Each is a 2×2 patch
                // on z = 6 with two voxels raised to z = 7.
                Color pf = wig[i * 2];
                int y = 7 - i * 4;
                chest.Box(-1, y, 6, 0, y + 1, 6, pf);
                chest.Set(0, y, 7, VoxelDraw.Shade(pf, 2));
                chest.Set(-1, y + 1, 7, pf);
            }
            chest.Box(-1, -6, 5, 0, -6, 5, suitShade);

            // Ruff around the neck.
            VoxelGrid neck = body.Model(r.Neck, "Ruff", 0.07f);
            // Thirty-six angles, each with radii 3 to 7 and z squashed by 0.9. Odd angles sit one
            // layer higher, and radius 7 one more again. Radii 6 and 7 alternate white and shade
            // by angle, while radii 3 to 5 use the trim colour. For example, i = 0 at rr = 7 sets
            // (7, 12, 0) to ruff.
            for (int i = 0; i < 36; i++)
            {
                float a = (float)i / 36 * Mathf.PI * 2;
                int off = i & 1;
                for (int rr = 3; rr <= 7; rr++)
                {
                    float px = Mathf.Cos(a) * rr, pz = Mathf.Sin(a) * rr * 0.9f;
                    neck.Set(Mathf.RoundToInt(px), 11 + off + (rr == 7 ? 1 : 0), Mathf.RoundToInt(pz), rr >= 6 ? (off == 0 ? ruff : VoxelDraw.Shade(ruff, -1)) : ruffTrim);
                }
            }

            // Head on the neck, above the ruff.
            VoxelGrid skull = body.Model(r.Neck, "Head", 0.07f);
            skull.Box(-1, 11, -1, 1, 13, 1, face);
            skull.Ellipsoid(0, 17, 0, 5.2f, 5.4f, 5.0f, face);
            for (int s = -1; s <= 1; s += 2)
            {
                // Ears, then painted eyes with a dark pupil and a white glint.
                skull.Box(s * 5, 16, 0, s * 6, 17, 0, ear);
                // The |dx| + |dy| <= 2 test paints an 11-cell diamond around (s * 2, 18). The
                // pupil and glint are painted after it, so they win on those two cells.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        if (Mathf.Abs(dx) + Mathf.Abs(dy) > 2) { continue; }
                        VoxelDraw.PaintFront(skull, s * 2 + dx, 18 + dy, s * 2 + dx, 18 + dy, eyePaint);
                    }
                }
                VoxelDraw.PaintFront(skull, s * 2, 18, s * 2, 18, Black);
                VoxelDraw.PaintFront(skull, s * 2, 19, s * 2, 19, White);
            }
            // A painted tear under one eye, then a wide smile.
            VoxelDraw.PaintFront(skull, 3, 15, 3, 15, eyePaint);
            VoxelDraw.PaintFront(skull, 3, 14, 3, 14, VoxelDraw.Shade(eyePaint, -2));
            VoxelDraw.PaintFront(skull, -3, 14, 3, 14, mouth);
            VoxelDraw.PaintFront(skull, -4, 15, -4, 15, mouth);
            VoxelDraw.PaintFront(skull, 4, 15, 4, 15, mouth);
            VoxelDraw.PaintFront(skull, -2, 13, 2, 13, mouth);
            VoxelDraw.PaintFront(skull, -5, 16, -5, 16, mouth);
            // The dark inner mouth comes after the red mouth lines, so it overwrites them at y =
            // 14, x = -1..1 and at y = 13, x = ±1.
            VoxelDraw.PaintFront(skull, -1, 14, 1, 14, mouthDark);
            VoxelDraw.PaintFront(skull, -1, 13, -1, 13, mouthDark);
            VoxelDraw.PaintFront(skull, 1, 13, 1, 13, mouthDark);
            // A little shading over the face.
            VoxelDraw.Speckle(skull, -5, 12, 0, 5, 20, 6, faceShade, 0.08f, 11);
            // Glowing red nose, and rainbow wig puffs around the head.
            for (int dz = -1; dz <= 1; dz++)
            {
                for (int y = 15; y <= 17; y++)
                {
                    skull.Set(dz, y, 5, nose);
                    if (dz == 0 || y == 16) { skull.Set(dz, y, 6, nose); }
                }
            }
            skull.Set(0, 16, 7, nose);
            // The array holds ten (x, y, z) triples. Colours cycle through the six wig colours, so
            // the seventh through tenth puffs reuse colours 0 to 3.
            int[] pearls = { -6, 18, -1, 6, 18, -1, -5, 20, -3, 5, 20, -3, -3, 21, -5, 3, 21, -5, 0, 20, -6, -6, 16, -3, 6, 16, -3, 0, 17, -6 };
            for (int i = 0; i < pearls.Length; i += 3)
            {
                skull.Ellipsoid(pearls[i], pearls[i + 1], pearls[i + 2], 2.2f, 2.2f, 2.2f, wig[(i / 3) % wig.Length]);
            }

            r.Head = r.PivotAt(r.Neck, "Head Point", new Vector3(0, 0.7f, 0));
            // The pivot is shifted 0.06 in x, and the extra vector (0, 0, -18) is passed only for
            // this hat.
            Transform party = r.PivotAt(r.Neck, "Party Hat", new Vector3(0.06f, 0.92f, 0), new Vector3(0, 0, -18));
            VoxelGrid ph = body.Local(party, "Hat");
            // A striped cone ending in a pompom.
            for (int y = 0; y <= 9; y++) { VoxelDraw.CylY(ph, 0, 0, Mathf.Lerp(2.8f, 0.4f, y / 9f), y, y, (y / 2) % 2 == 0 ? dotB : wig[2]); }
            ph.Ellipsoid(0, 10.5f, 0, 1.2f, 1.2f, 1.2f, wig[0]);
            Springy(party, 2.5f, 3, 0.18f, 0, 0, true, 30f);

            // Runs after every grid of the clown is drawn, including the hat on the line above.
            body.Bake("Birthday Clown");
            return r;
        }
    }
}
