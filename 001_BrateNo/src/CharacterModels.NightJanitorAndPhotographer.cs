/*
 * Builds two voxel characters onto a given root transform, one method per character. Each method
 * adds a CharacterRig, shapes its skeleton with BuildSkeleton, and only then draws into grids hung
 * on the rig's limbs, pelvis, chest and neck. Left and right limbs come from one loop over side −1
 * and +1, with x coordinates multiplied by the side to mirror them. Props hang on extra pivots,
 * and some of those pivots get Springy or a behaviour component. Named points are registered with
 * SetPoint, rig.Head is set, and body.Bake runs last, after every grid is drawn.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class CharacterModels
    {
        /* ---------- Night Janitor Stan: a graveyard-shift cleaner ---------- */

        public static CharacterRig BuildNightJanitor(Transform root)
        {
            // AddComponent adds a new CharacterRig on every call, so running a builder twice on
            // the same root gives that object two rigs.
            CharacterRig rig = root.gameObject.AddComponent<CharacterRig>();
            VoxelBody body = new VoxelBody(root, 0.04f);

            // cs and cl are shades of cc three steps darker and two steps lighter, so changing
            // cc's hex re-tints all the coverall shading with it.
            Color cc = VoxelDraw.Hex(0x5E7488), cs = VoxelDraw.Shade(cc, -3), cl = VoxelDraw.Shade(cc, 2);
            Color patch = VoxelDraw.Hex(0x48607C), boot = VoxelDraw.Hex(0x23272A);
            Color trim = VoxelDraw.Hex(0x3C4246), sole = VoxelDraw.Hex(0x141618);
            Color skin = VoxelDraw.Hex(0xE6B894), skinS = VoxelDraw.Shade(skin, -2);
            Color wood = VoxelDraw.Hex(0xA87C4C), woodS = VoxelDraw.Shade(wood, -3);
            Color mop = VoxelDraw.Hex(0xD2CDBA), mopS = VoxelDraw.Hex(0x8E8A7C);
            Color metal = VoxelDraw.Hex(0xAAB0B8);
            Color yel = NightJanitorKit.Yellow, yelS = VoxelDraw.Shade(NightJanitorKit.Yellow, -3);
            Color strap = VoxelDraw.Hex(0x2A2A30), rim = VoxelDraw.Hex(0x47474F), brow = VoxelDraw.Hex(0x5A4030);
            Color cap = VoxelDraw.Hex(0x6E6258), brass = VoxelDraw.Hex(0xD0A848), rag = VoxelDraw.Hex(0xB83A2E);
            // Only lamp and headGlow go through body.Glow; every other colour here is a plain hex
            // or a shade.
            Color lamp = body.Glow(VoxelDraw.Hex(0xFF3A2A));
            Color headGlow = body.Glow(VoxelDraw.Hex(0x3AFF6A));
            Color badge = VoxelDraw.Hex(0xEDEDE4), eyeBag = VoxelDraw.Hex(0xB98C86);

            // This call must come before anything that reads rig.Pelvis, rig.Chest or rig.Neck
            // further down. The Photographer calls it with slightly different numbers.
            rig.BuildSkeleton(root, -0.20f, 0.130f, -0.28f, 0.32f, 0.30f, -0.04f,
                0.46f, 0.28f, 0.36f, 0.27f);
            rig.Toe = 0.26f; rig.Heel = 0.12f;

            // The loop makes exactly two passes, side −1 then +1. Every mirrored x is written as s
            // times a constant: for example, a box at s*5 lands at x = −5 on the left and +5 on
            // the right.
            for (int side = -1; side <= 1; side += 2)
            {
                int s = side;
                VoxelGrid thigh = body.Model(Limb(rig, side, true, true), "Thigh");
                // The prism runs from x = s to x = s*5, which is 1..5 on the right and −5..−1 on
                // the left, so the two legs never share the x = 0 column.
                VoxelDraw.Prism(thigh, s, -15, -2, s * 5, -7, 2, cc);
                thigh.Box(s * 5, -15, 0, s * 5, -8, 0, cs);
                // The legs differ here. Only the right thigh gets the patch at x 2..4 on the z = 3
                // face, with two lighter corner voxels. The left thigh instead gets a shaded strip
                // and one metal voxel at x = −6.
                if (side > 0)
                {
                    thigh.Box(2, -15, 3, 4, -13, 3, patch);
                    thigh.Set(2, -13, 3, cl); thigh.Set(4, -15, 3, cl);
                }
                else
                {
                    thigh.Box(s * 6, -12, -1, s * 6, -9, 1, cs);
                    thigh.Set(s * 6, -9, 0, metal);
                }

                VoxelGrid shin = body.Model(Limb(rig, side, true, false), "Shin");
                VoxelDraw.Prism(shin, s, -21, -2, s * 5, -16, 2, cc);
                shin.Box(s * 2, -15, -1, s * 4, -15, 1, cc);
                // The boot prism covers y −22..−19 and is one voxel wider in z than the shin. The
                // trim box on the next line lies on its top row, y = −19.
                VoxelDraw.Prism(shin, s, -22, -3, s * 6, -19, 3, boot);
                shin.Box(s, -19, -3, s * 6, -19, 3, trim);

                // Work boot: sole down to the ankle, steel cap at the front.
                VoxelGrid ft = body.Model(Foot(rig, side), "Boot");
                VoxelDraw.Prism(ft, s, -24, -3, s * 6, -23, 5, boot);
                ft.Box(s, -25, -3, s * 6, -25, 6, sole);
                // These two Erase calls remove the outer voxels of the sole's front row at z = 6.
                // For s = 1 that row keeps only x 2..5, which gives the stepped toe.
                ft.Erase(s, -25, 6); ft.Erase(s * 6, -25, 6);   // stepped toe
                // z takes the values −3, −1, 1, 3 and 5, so five trim voxels are spaced along the
                // outer edge of the sole.
                for (int z = -3; z <= 6; z += 2) ft.Set(s * 6, -25, z, trim);
                ft.Box(s * 2, -23, 5, s * 5, -23, 5, trim);

                VoxelGrid slL = body.Model(Limb(rig, side, false, true), "Sleeve");
                VoxelDraw.Prism(slL, s * 6, 2, -2, s * 8, 9, 1, cc);
                slL.Box(s * 8, 3, -1, s * 8, 8, -1, cs);

                VoxelGrid fa = body.Model(Limb(rig, side, false, false), "Forearm");
                // Rolled-up sleeve cuff, then the bare forearm.
                VoxelDraw.Prism(fa, s * 5, 0, -2, s * 9, 1, 2, cl);
                VoxelDraw.Prism(fa, s * 6, -4, -2, s * 8, -1, 1, skin);
                // The last argument is 3 + side: 2 on the left and 4 on the right, so the two
                // forearm Speckle calls differ.
                VoxelDraw.Speckle(fa, s * 6, -4, -2, s * 8, -1, 1, skinS, 0.25f, 3 + side);
                VoxelDraw.Prism(fa, s * 6, -8, -2, s * 8, -5, 2, skin);
                fa.Box(s * 6, -7, 2, s * 8, -7, 2, skinS);
                fa.Box(s * 5, -6, 1, s * 5, -5, 2, skin);              // fist
                // Only the left forearm gets the dark band across y = −3.
                if (side < 0)
                    fa.Box(s * 6, -3, -2, s * 8, -3, 1, VoxelDraw.Hex(0x3C3C40));

                // The hand pivot hangs on the same limb as the forearm grid, offset 0.30 down. It
                // is stored as HandL or HandR by side, and only the right hand gets the mop.
                Transform palm = ModelKit.Pivot(Limb(rig, side, false, false), "Hand", new Vector3(0f, -0.30f, 0.03f), Vector3.zero);
                if (side < 0) { rig.HandL = palm; }
                else
                {
                    rig.HandR = palm;
                    // Mop: mostly vertical, bobbing head in a hard clamp.
                    Transform pv = ModelKit.Pivot(palm, "Mop Pole", Vector3.zero, new Vector3(50f, 0f, 0f));
                    pv.gameObject.AddComponent<MopSwing>();
                    VoxelGrid po = body.Local(pv, "Pole");
                    // The pole runs y −28..2. The box after it colours the top five voxels, y
                    // −2..2, in a second colour.
                    po.Box(0, -28, 0, 0, 2, 0, wood);
                    po.Box(0, -2, 0, 0, 2, 0, VoxelDraw.Hex(0x2E5AA0));
                    // Here the loop variable z is passed as the y coordinate. It marks the pole
                    // with darker voxels at y −26, −21, −16, −11 and −6.
                    for (int z = -26; z <= -6; z += 5) po.Set(0, z, 0, woodS);
                    po.Box(0, 3, -1, 0, 3, 0, metal);
                    Transform pivot = ModelKit.Pivot(pv, "Mop Head", new Vector3(0f, -1.14f, 0f), new Vector3(-50f, 0f, 0f));
                    VoxelGrid cp = body.Local(pivot, "Clamp");
                    cp.Box(-3, 0, -1, 3, 1, 1, metal);
                    cp.Box(-3, 0, -1, 3, 0, 1, VoxelDraw.Shade(metal, -3));
                    cp.Set(0, 2, 0, VoxelDraw.Shade(metal, -2));
                    Transform str = ModelKit.Pivot(pivot, "Strands", Vector3.zero, Vector3.zero);
                    VoxelGrid st = body.Local(str, "Strands");
                    for (int x = -3; x <= 3; x++)
                        for (int z = -1; z <= 1; z++)
                        {
                            // The (int) cast truncates, so H = 0.7 gives 3 + 2 = 5. If H returns a
                            // value in [0,1), each strand is 3 to 5 voxels long.
                            int len = 3 + (int)(VoxelDraw.H(x, z, 4) * 3f);
                            // Each strand runs from y = −1 down to −len. Its lowest two voxels
                            // take mopS, and the rest alternate by the parity of x + z. For
                            // negatives the & 1 test still works, for example x = −3, z = 0 gives
                            // 1.
                            for (int y = -1; y >= -len; y--)
                                st.Set(x, y, z, y <= -len + 1 ? mopS : ((x + z) & 1) == 0 ? mop : VoxelDraw.Shade(mop, -1));
                        }
                    // These two extra voxels sit just outside the 7 by 3 strand block, at x = ±4.
                    st.Set(4, -2, 0, mop); st.Set(-4, -3, 1, mopS);
                    Springy(str, 2.5f, 2.2f, 0.3f, 4f, 0f, false, 50f);
                    // The "Mop" point is the head pivot, not the Strands pivot that Springy acts
                    // on.
                    rig.SetPoint("Mop Pole", pv);
                    rig.SetPoint("Mop", pivot);
                }
            }

            // Belt and hips.
            VoxelGrid hp = body.Model(rig.Pelvis, "Hips");
            VoxelDraw.Prism(hp, -5, -9, -3, 5, -5, 3, cc);
            // The belt row at y = −5 spans x −6..6 and z −4..4, one voxel wider on each side than
            // the hip prism.
            VoxelDraw.Prism(hp, -6, -5, -4, 6, -5, 4, boot);
            hp.Box(-1, -5, 5, 1, -5, 5, metal);
            hp.BoxM(2, -8, -4, 4, -6, -4, cs);                      // rear pocket
            hp.Box(-7, -9, -1, -6, -5, 1, strap);                   // belt loop
            hp.Box(-7, -4, 1, -7, -2, 1, strap);
            // The glowing lamp voxel sits on the belt-loop side at x = −7, with two rim voxels
            // below it.
            hp.Set(-7, -6, 2, lamp); hp.Set(-6, -8, 2, rim); hp.Set(-7, -8, 2, rim);

            // Key ring on the belt, swaying gently.
            Transform rTp = rig.PivotAt(rig.Pelvis, "Keys", new Vector3(0.2f, -0.2f, 0.1f), Vector3.zero);
            VoxelGrid ty = body.Local(rTp, "Keys");
            VoxelDraw.Ring(ty, new Vector3(0f, -1.5f, 0f), 2, 1.3f, 0.4f, metal);
            for (int k = 0; k < 4; k++)
            {
                // k = 0..3 maps to x = −2..1, and even k uses metal while odd k uses brass. Each
                // key is a three-voxel bar at y −5..−3, with one extra voxel at z = 1 on its tip.
                int x = k - 2; Color tg = k % 2 == 0 ? metal : brass;
                ty.Box(x, -5, 0, x, -3, 0, tg); ty.Set(x, -5, 1, tg);
            }
            // Springy returns an object, and only for the keys is its jiggle field set, to 0.01.
            Springy(rTp, 3f, 3.5f, 0.15f, 0f, 0f, false, 45f).jiggle = 0.01f;

            // Rag hanging at the back, swishing.
            Transform rg = rig.PivotAt(rig.Pelvis, "Rag", new Vector3(-0.1f, -0.22f, -0.15f), Vector3.zero);
            VoxelGrid rgm = body.Local(rg, "Rag");
            rgm.Box(-1, -4, 0, 1, 0, 0, rag);
            rgm.Set(-1, -5, 0, rag);
            rgm.Set(1, -3, 0, VoxelDraw.Shade(rag, -3));
            rgm.Set(0, -1, 0, VoxelDraw.Shade(rag, -3));
            Springy(rg, 2f, 2.6f, 0.25f, 3f, 6f, false, 50f);

            // Torso: work coveralls with a front zip.
            VoxelGrid te = body.Model(rig.Chest, "Coveralls");
            VoxelDraw.Prism(te, -5, -1, -3, 5, 10, 3, cc);
            VoxelDraw.Prism(te, -4, 11, -2, 4, 11, 2, cs);         // collar
            // The zip is in the x = 0 column on the front face, z = 4, between the braces drawn
            // later at x = ±3.
            te.Box(0, -1, 4, 0, 9, 4, metal);                   // front zip
            te.Box(-1, 10, 4, 1, 10, 4, cs);
            VoxelDraw.CoatFront(te, -4, 7, -2, 8, badge, false, -64, 64);
            VoxelDraw.CoatFront(te, 2, 5, 4, 7, cs, false, -64, 64);
            te.Set(3, 8, 4, yel);
            te.Set(2, 8, 4, VoxelDraw.Hex(0x2244AA));
            te.Set(3, 9, 4, yel);
            VoxelDraw.Speckle(te, -5, -1, -3, 5, 10, 3, cl, 0.06f, 7);
            // MeshAt already receives a 0.0045 scale, and the returned transform's localScale is
            // then set to the same value again. The same pattern is used for the Wet Floor text.
            rig.MeshAt(rig.Chest, Shapes.PaintedText("STAN"),
                VoxelDraw.Hex(0xB02020), new Vector3(-0.12f, 0.310f, 0.161f),
                Vector3.one * 0.0045f, new Vector3(0f, 180f, 0f), "Name").localScale = Vector3.one * 0.0045f;

            // Braces down the front and over the shoulders.
            for (int side = -1; side <= 1; side += 2)
            {
                // Each brace runs up the front at z = 4 from y 2 to 10. It then crosses the
                // shoulder row y = 11 from front to back, z −3..3.
                te.Box(side * 3, 2, 4, side * 3, 10, 4, boot);
                te.Box(side * 3, 11, -3, side * 3, 11, 3, boot);
                te.Set(side * 3, 3, 5, metal);
            }

            // The sign's pivot sits behind the chest at z −0.18. The board fills z −2..−1, the
            // black pictogram voxels lie on z = −3 outside it, and yelS outlines all four edges
            // plus the handle at y = 8.
            Transform dp = rig.PivotAt(rig.Chest, "Sign", new Vector3(0f, 0.2f, -0.18f), Vector3.zero);
            VoxelGrid dg = body.Local(dp, "Sign");
            dg.Box(-5, -7, -2, 5, 7, -1, yel);
            dg.Box(-5, -7, -2, 5, -7, -1, yelS);
            dg.Box(-5, 7, -2, 5, 7, -1, yelS);
            dg.Box(-5, -7, -2, -5, 7, -1, yelS);
            dg.Box(5, -7, -2, 5, 7, -1, yelS);
            dg.Box(-2, 8, -2, 2, 8, -1, yelS);
            dg.Box(-1, 9, -2, 1, 9, -2, boot);
            dg.Set(1, 1, -3, Black);
            dg.Line(new Vector3(0f, 0f, -3f), new Vector3(-2f, -2f, -3f), 0f, Black, -1);
            dg.Line(new Vector3(-2f, -2f, -3f), new Vector3(-3f, -4f, -3f), 0f, Black, -1);
            dg.Line(new Vector3(-1f, -2f, -3f), new Vector3(1f, -3f, -3f), 0f, Black, -1);
            dg.Line(new Vector3(-1f, -1f, -3f), new Vector3(1f, -1f, -3f), 0f, Black, -1);
            dg.Box(-4, -5, -3, 3, -5, -3, Black);
            // Unlike the chest name, this text gets no 180° y rotation.
            ModelKit.MeshPart(dp, Shapes.PaintedText("WET\nFLOOR"), Black, new Vector3(0f, 0.180f, -0.121f),
                Vector3.one * 0.0065f, Vector3.zero, false, "Wet Floor").localScale = Vector3.one * 0.0065f;

            // Head: cap with a headband, tired eyes, ear pieces and a frown.
            VoxelGrid hd = body.Model(rig.Neck, "Head");
            // All head features are drawn into the grid on rig.Neck. The neck box is y 11..13 and
            // the head prism y 12..21, so the two overlap on row 12.
            hd.Box(-2, 11, -1, 2, 13, 2, skin);             // neck
            VoxelDraw.Prism(hd, -4, 12, -3, 4, 21, 4, skin);
            VoxelDraw.Prism(hd, -3, 12, -2, 3, 12, 3, skinS);         // chin
            hd.Box(-4, 21, -3, 4, 21, 4, cap);              // crown
            hd.Box(-4, 18, -3, -4, 20, 1, cap);             // cheek flaps
            hd.Box(4, 18, -3, 4, 20, 1, cap);
            // The back of the cap is this z = −3 slab, y 15..20. The cheek flaps are the x = ±4
            // columns above.
            hd.Box(-4, 15, -3, 4, 20, -3, cap);
            hd.Box(-3, 22, -2, 3, 22, 3, cap);
            for (int side = -1; side <= 1; side += 2)   // eyes, brows and ear pieces
            {
                // The eyes are at x = ±2, y = 17 on the face plane z = 5. eyeBag sits one row
                // below, and brow is two rows above.
                hd.Set(side * 2, 17, 5, Black); hd.Box(side, 18, 5, side * 3, 18, 5, skinS);
                hd.Set(side * 2, 16, 5, eyeBag);
                hd.Box(side, 19, 5, side * 3, 19, 5, brow); // brow
                // The three CylX calls step outward at x = ±5, ±6..±7 and ±8, with third arguments
                // 2.2, 2.7 and 1.2.
                VoxelDraw.CylX(hd, 17f, 0.5f, 2.2f, side * 5, side * 5, rim);
                VoxelDraw.CylX(hd, 17f, 0.5f, 2.7f, side * 6, side * 7, strap);
                VoxelDraw.CylX(hd, 17f, 0.5f, 1.2f, side * 8, side * 8, rim);
            }
            // The glow voxel at x = 8 lies only on the right side's outermost ear piece.
            hd.Set(8, 18, 1, headGlow);                       // indicator light
            hd.Box(-5, 23, 0, 5, 23, 1, strap);                 // headband
            hd.Box(-6, 20, 0, -6, 22, 1, strap);
            hd.Box(6, 20, 0, 6, 22, 1, strap);
            hd.Box(0, 15, 5, 0, 17, 6, skin);               // slim nose
            hd.Set(0, 15, 7, skinS);
            hd.Box(-3, 14, 5, 3, 14, 5, brow);              // frown
            hd.Box(-3, 13, 5, -3, 13, 5, brow);
            hd.Box(3, 13, 5, 3, 13, 5, brow);
            // Stubble speckles only the lower face, y 12..13, on its front half, z 2..5.
            VoxelDraw.Speckle(hd, -4, 12, 2, 4, 13, 5, VoxelDraw.Shade(skin, -3), 0.35f, 9); // stubble
            hd.Tint(-2, 20, 4, 2, 20, 4, skinS);
            // Both builders place the head point at the same offset, (0, 0.68, 0.01), from the
            // neck.
            rig.Head = rig.PivotAt(rig.Neck, "Head Point", new Vector3(0f, 0.68f, 0.01f), Vector3.zero);
            body.Bake("Night Janitor");
            return rig;
        }

        /* ---------------- Photographer Percy ---------------- */

        public static CharacterRig BuildPhotographer(Transform root)
        {
            CharacterRig rig = root.gameObject.AddComponent<CharacterRig>();
            VoxelBody body = new VoxelBody(root, 0.04f);

            Color cc = VoxelDraw.Hex(0xB89A6A), cs = VoxelDraw.Shade(cc, -3), cl = VoxelDraw.Shade(cc, 2);
            Color trou = VoxelDraw.Hex(0x4E4E58), trouL = VoxelDraw.Shade(trou, -2);
            Color shoe = VoxelDraw.Hex(0x6A3E22);
            Color brogue = VoxelDraw.Hex(0xC8A070);
            Color hat = VoxelDraw.Hex(0x54483C);
            Color hatBand = VoxelDraw.Hex(0x1C1A1A);
            Color barrel = VoxelDraw.Hex(0x1E1E22);
            Color cam = VoxelDraw.Hex(0x2C2C32);
            Color camE = VoxelDraw.Hex(0xD2D6DE);
            Color steel = VoxelDraw.Hex(0x8C9098);
            // glass and flash are the only Glow colours here, and flash starts from
            // PhotographerKit.Flash.
            Color glass = body.Glow(VoxelDraw.Hex(0x4A78B8));
            Color flash = body.Glow(PhotographerKit.Flash);
            Color strap = VoxelDraw.Hex(0x6A4426);
            Color skin = VoxelDraw.Hex(0xEEC0A0), skinS = VoxelDraw.Shade(skin, -2);
            Color tache = VoxelDraw.Hex(0x3A2A1E);
            Color hair = VoxelDraw.Hex(0x2A2420);
            Color gold = VoxelDraw.Hex(0xF2C42A);

            rig.BuildSkeleton(root, -0.22f, 0.13f, -0.3f, 0.3f, 0.29f, -0.06f,
                0.46f, 0.28f, 0.34f, 0.26f);
            rig.Toe = 0.26f; rig.Heel = 0.12f;

            for (int s = -1; s <= 1; s += 2)
            {
                // The thigh and shin grids share the name "Trouser", and the upper arm and forearm
                // share "Coat Sleeve".
                VoxelGrid tg = body.Model(Limb(rig, s, true, true), "Trouser");
                VoxelDraw.Prism(tg, s * 2, -15, -2, s * 5, -8, 2, trou);
                tg.Box(s * 3, -15, 2, s * 3, -9, 2, VoxelDraw.Shade(trou, 2));

                VoxelGrid shn = body.Model(Limb(rig, s, true, false), "Trouser");
                VoxelDraw.Prism(shn, s * 2, -22, -2, s * 5, -16, 2, trou);
                shn.Box(s * 3, -15, -1, s * 4, -15, 1, trou);
                shn.Box(s * 3, -21, 2, s * 3, -16, 2, VoxelDraw.Shade(trou, 2));
                // The hem row at y = −22 is wider than the trouser leg, x s..s*6 and z −3..3.
                VoxelDraw.Prism(shn, s, -22, -3, s * 6, -22, 3, trouL);

                VoxelGrid ft = body.Model(Foot(rig, s), "Brogue");
                VoxelDraw.Prism(ft, s * 2, -24, -3, s * 5, -23, 5, brogue);
                ft.Box(s * 2, -24, 3, s * 5, -23, 5, shoe);
                ft.Box(s * 2, -24, -3, s * 5, -23, -2, shoe);
                ft.Box(s, -25, -3, s * 6, -25, 6, VoxelDraw.Hex(0x3A2216));
                ft.Erase(s, -25, 6); ft.Erase(s * 6, -25, 6);
                for (int z = 3; z <= 5; z++) ft.Set(s * 2, -23, z, z % 2 == 0 ? brogue : shoe);
                ft.Box(s * 3, -23, 0, s * 4, -23, 1, VoxelDraw.Hex(0x2A1A10));

                VoxelGrid sl = body.Model(Limb(rig, s, false, true), "Coat Sleeve");
                VoxelDraw.Prism(sl, s * 5, 2, -2, s * 9, 8, 2, cc);
                sl.Box(s * 9, 3, 0, s * 9, 7, 0, cs);
                VoxelDraw.Prism(sl, s * 5, 8, -2, s * 9, 9, 2, cl);   // shoulder
                sl.Set(s * 7, 9, 2, steel);

                VoxelGrid fa = body.Model(Limb(rig, s, false, false), "Coat Sleeve");
                VoxelDraw.Prism(fa, s * 5, -3, -2, s * 9, 1, 2, cc);
                // The cuff band at y = −2 sticks out one voxel further in z than the sleeve.
                VoxelDraw.Prism(fa, s * 5, -2, -3, s * 9, -2, 3, cs);
                fa.Set(s * 9, -2, 3, steel);
                VoxelDraw.Prism(fa, s * 6, -7, -2, s * 8, -4, 2, skin); // wrist and hand
                fa.Box(s * 5, -6, 1, s * 5, -5, 2, skin);
                fa.Box(s * 6, -8, 0, s * 8, -8, 2, skinS);

                Transform palm = ModelKit.Pivot(Limb(rig, s, false, false), "Hand", new Vector3(0f, -0.30f, 0.04f), Vector3.zero);
                if (s < 0) { rig.HandL = palm; }
                else
                {
                    rig.HandR = palm;
                    // The camera keeps itself level as the hand swings.
                    Transform ty = ModelKit.Pivot(palm, "Camera", new Vector3(-0.12f, 0.02f, 0.06f), Vector3.zero);
                    // follow is the only StayLevel field set here.
                    ty.gameObject.AddComponent<StayLevel>().follow = 0.15f;
                    VoxelGrid ce = body.Local(ty, "Camera");
                    VoxelDraw.Prism(ce, -4, -3, -2, 3, 2, 2, cam);          // body
                    ce.Box(-4, 3, -2, 3, 3, 2, camE);                  // top plate
                    ce.Box(-4, -3, -2, 3, -3, 2, steel);                  // base plate
                    ce.Box(1, 4, -1, 2, 4, 0, steel); ce.Set(-3, 4, 0, VoxelDraw.Hex(0xC83030));   // rewind knob
                    // The lens barrel runs z 3..5, with the barrel colour on even z (4) and a
                    // lighter grey on 3 and 5. The rings at z 6..7 cap its front.
                    for (int z = 3; z <= 5; z++) ce.Box(-2, -2, z, 2, 2, z, (z & 1) == 0 ? barrel : VoxelDraw.Hex(0x3C3C44));
                    VoxelDraw.CylZ(ce, 0f, 0f, 1.8f, 6, 6, camE);
                    VoxelDraw.CylZ(ce, 0f, 0f, 1.1f, 6, 7, glass);
                    ce.Box(-3, 1, -3, -2, 2, -3, steel);                  // grip
                    // "Lens" is registered 0.30 in front of the camera pivot, past the glass.
                    rig.SetPoint("Lens", ModelKit.Pivot(ty, "Lens", new Vector3(0f, 0f, 0.30f), Vector3.zero));
                    ce.Box(-5, 0, 0, -5, 7, 0, camE);                  // flash bracket
                    Transform fl = ModelKit.Pivot(ty, "Flash Dish", new Vector3(-0.2f, 0.3f, 0.06f), Vector3.zero);
                    VoxelGrid el = body.Local(fl, "Flash Dish");
                    // The dish is built from two discs on z = 0 and a reflector on z = −1 with an
                    // extra 2.8 argument. The bulb ellipsoid is centred at z = 1, and the Flash
                    // point sits 0.10 further forward.
                    VoxelDraw.CylZ(el, 0f, 0f, 3.6f, 0, 0, camE);
                    VoxelDraw.CylZ(el, 0f, 0f, 2.6f, 0, 0, VoxelDraw.Shade(camE, -1));
                    VoxelDraw.CylZ(el, 0f, 0f, 3.6f, -1, -1, steel, 2.8f); // reflector
                    el.Ellipsoid(0f, 0f, 1f, 1f, 1f, 1f, flash);         // bulb
                    rig.SetPoint("Flash", ModelKit.Pivot(fl, "Flash", new Vector3(0f, 0f, 0.10f), Vector3.zero));
                }
            }

            // The hips grid is drawn in one call and not kept.
            VoxelDraw.Prism(body.Model(rig.Pelvis, "Hips"), -5, -8, -3, 5, -5, 3, cc);
            // Coat tails: a flared ring open at the front, with a vent at the back.
            Transform tp = rig.PivotAt(rig.Pelvis, "Coat Tails", new Vector3(0f, -0.3f, 0f), Vector3.zero);
            VoxelGrid ct = body.Model(tp, "Coat Tails");
            // In this loop z is the height and y the depth: Set receives (x, z, y). f = (−8 −
            // z)/11 goes from 0 at the top row to 1 at z = −19, so rw grows 6 to 7.2 and rh 4.2 to
            // 5.4, and the ring flares downward.
            for (int z = -19; z <= -8; z++)
            {
                float f = (-8 - z) / 11f;
                float rw = Mathf.Lerp(6f, 7.2f, f), rh = Mathf.Lerp(4.2f, 5.4f, f);
                for (int x = -8; x <= 8; x++)
                    for (int y = -6; y <= 6; y++)
                    {
                        // r is the squared elliptical radius. Keeping 0.55 ≤ r ≤ 1 leaves a hollow
                        // shell.
                        float r = x * x / (rw * rw) + y * y / (rh * rh);
                        // When y > 2 (the front), x from −1 to round(f*2.5) is dropped. RoundToInt
                        // rounds 2.5 to 2, so the gap widens from x −1..0 at the top to −1..2 at
                        // the bottom. Back cells with y < −3 at x = 0 are cut below z = −14,
                        // forming the vent. The bottom row takes cs.
                        if (r <= 1f && r >= 0.55f && (y <= 2 || x < -1 || x > Mathf.RoundToInt(f * 2.5f)) && !(y < -3 && x == 0 && z < -14))
                            ct.Set(x, z, y, z == -19 ? cs : cc);
                    }
            }
            VoxelDraw.Speckle(ct, -8, -19, -6, 8, -8, 6, cl, 0.05f, 3);
            // Unlike the other Springy call sites, the coat tails' Springy pivot has its grid made
            // with body.Model rather than body.Local.
            Springy(tp, 1.4f, 2.0f, 0.3f, 2.5f, 3f, false, 30f);

            // Torso: the coat, a shirt and tie in the gap, a camera case at the hip.
            VoxelGrid te = body.Model(rig.Chest, "Trench Coat");
            VoxelDraw.Prism(te, -5, -3, -3, 5, 9, 3, cc);
            VoxelDraw.Prism(te, -4, 10, -2, 4, 10, 2, cc);          // collar stand
            VoxelDraw.Prism(te, -6, -2, -4, 6, -1, 4, cs);           // belt
            te.Box(-1, -2, 5, 1, -1, 5, steel);                     // buckle
            for (int s = -1; s <= 1; s += 2)
            {
                // Buttons sit at y = 1, 4 and 7 on each side at x = ±2.
                for (int y = 1; y <= 7; y += 3) te.Set(s * 2, y, 4, VoxelDraw.Hex(0x2E241A)); // buttons
                te.Line(new Vector3(s, 9f, 4f), new Vector3(s * 4f, 4f, 4f), 0f, cs);    // notched lapels
                te.Box(s * 3, 10, -2, s * 5, 11, 2, cl); // shoulder points
            }
            te.Box(-4, 10, -3, 4, 11, -3, cs);   // collar back
            // The shirt tint is on z = 3, one layer behind the front face, and the tie voxels at z
            // = 4 are in front of it.
            te.Tint(-1, 7, 3, 1, 9, 3, VoxelDraw.Hex(0xE8E8E0));             // shirt in the gap
            te.Set(0, 7, 4, VoxelDraw.Hex(0x7A1A1A)); te.Set(0, 8, 4, VoxelDraw.Hex(0x7A1A1A)); // tie
            // The camera strap runs diagonally from shoulder to hip.
            te.Line(new Vector3(-5f, 9f, 4f), new Vector3(5f, -2f, 4f), 0f, strap);
            te.Line(new Vector3(-5f, 9f, -4f), new Vector3(5f, -2f, -4f), 0f, strap);
            // Camera case at the hip.
            VoxelDraw.Prism(te, 6, -5, -3, 8, -1, 3, strap);
            te.Box(6, -1, -3, 8, -1, 3, VoxelDraw.Shade(strap, -3));
            te.Box(9, -4, 0, 9, -3, 0, gold);      // clip
            te.Box(9, -4, 1, 9, -3, 1, Black);

            // Head: one eye wide, the other squinting, a moustache and a hat.
            VoxelGrid hd = body.Model(rig.Neck, "Head");
            hd.Box(-1, 11, -1, 1, 12, 1, skin); // neck
            VoxelDraw.Prism(hd, -3, 12, -3, 3, 21, 4, skin);
            hd.Box(-4, 16, -1, -4, 17, 0, skinS); hd.Box(4, 16, -1, 4, 17, 0, skinS);
            hd.Box(-3, 16, -3, 3, 20, -3, hair);
            hd.Box(-3, 17, -2, -3, 20, 1, hair); hd.Box(3, 17, -2, 3, 20, 1, hair);
            // The left eye is white x −3..−1 with a black pupil at x = −2, and its brow is at y =
            // 20. The right eye is black x 1..2 with skinS below it and a brow one row lower at y
            // = 19, which gives the squint.
            VoxelDraw.PaintFront(hd, -3, 18, -1, 18, White, false, -64, 64);
            VoxelDraw.PaintFront(hd, -2, 18, -2, 18, Black, false, -64, 64);
            VoxelDraw.CoatFront(hd, -3, 20, -1, 20, hair, false, -64, 64);
            VoxelDraw.PaintFront(hd, 1, 18, 2, 18, Black, false, -64, 64);
            VoxelDraw.PaintFront(hd, 1, 17, 2, 17, skinS, false, -64, 64);
            VoxelDraw.CoatFront(hd, 1, 19, 3, 19, hair, false, -64, 64);
            VoxelDraw.CoatFront(hd, 0, 15, 0, 17, skin, false, -64, 64);
            VoxelDraw.CoatFront(hd, 0, 15, 0, 15, skinS, false, -64, 64);
            VoxelDraw.PaintFront(hd, -2, 14, 2, 14, tache, false, -64, 64);
            VoxelDraw.PaintFront(hd, -1, 13, 1, 13, VoxelDraw.Hex(0x8A4A40), false, -64, 64);
            // The brim is a y = 21 disc, radius 6.4, shaded again with an extra 5.5 argument. The
            // band ring at y = 22 has radius 4.2, and the crown fills y 23..24 at radius 4.
            VoxelDraw.CylY(hd, 0f, 0.5f, 6.4f, 21, 21, hat);
            VoxelDraw.CylY(hd, 0f, 0.5f, 6.4f, 21, 21, VoxelDraw.Shade(hat, -2), 5.5f);
            VoxelDraw.CylY(hd, 0f, 0.5f, 4.2f, 22, 22, hatBand);
            VoxelDraw.CylY(hd, 0f, 0.5f, 4f, 23, 24, hat);
            // These Erase calls cut a groove along z −1..2 at x = 0 in the crown's top row, plus
            // two voxels at the front, z = 4.
            hd.Erase(0, 24, -1); hd.Erase(0, 24, 0); hd.Erase(0, 24, 1); hd.Erase(0, 24, 2);
            hd.Erase(-1, 24, 4); hd.Erase(1, 24, 4);

            // Press card tucked in the hat band.
            Transform cd = rig.PivotAt(rig.Neck, "Press Card", new Vector3(0.12f, 0.95f, 0.12f), new Vector3(0f, 35f, 0f));
            VoxelGrid cr = body.Local(cd, "Card");
            cr.Box(-1, 0, 0, 1, 2, 0, White); cr.Box(-1, 1, 1, 1, 1, 1, Black);
            cr.Box(-1, 2, 0, 1, 2, 0, VoxelDraw.Hex(0xC83030));
            Springy(cd, 2f, 4f, 0.2f, 0f, 0f, true, 20f);
            rig.Head = rig.PivotAt(rig.Neck, "Head Point", new Vector3(0f, 0.68f, 0.01f), Vector3.zero);
            // Bake runs after the last grid is drawn, as in the janitor builder.
            body.Bake("Photographer");
            return rig;
        }
    }
}
