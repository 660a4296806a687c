using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Trash Wizard: a bathrobe, a traffic-cone hat and a scruffy beard, and a broomstick
    /// wrapped in Christmas lights for a staff.
    /// </summary>
    public static partial class CharacterModels
    {
        public static CharacterRig BuildTrashWizard(Transform m)
        {
            var r = m.gameObject.AddComponent<CharacterRig>();
            var b = new VoxelBody(m, 0.04f);
            // A faded purple robe with a towelling speckle and a cord belt, fluffy slippers,
            // pasty shins, the cone's orange with its white reflective bands.
            Color robe = VoxelDraw.Hex(0x6A4C8C);
            Color robeDeep = VoxelDraw.Shade(robe, -3);
            Color robeFleck = VoxelDraw.Hex(0x8466A8);
            Color trim = VoxelDraw.Hex(0xE8DCC0);
            Color cord = VoxelDraw.Hex(0xC8A040);
            Color skin = VoxelDraw.Hex(0xE0B48C);
            Color skinShade = VoxelDraw.Shade(skin, -2);
            Color beard = VoxelDraw.Hex(0xB8B4A8);
            Color beardDeep = VoxelDraw.Shade(beard, -3);
            Color slipper = VoxelDraw.Hex(0x8FB84A);
            Color slipperDeep = VoxelDraw.Shade(slipper, -3);
            Color cone = VoxelDraw.Hex(0xFF6A14);
            Color coneDeep = VoxelDraw.Shade(cone, -3);
            Color wood = VoxelDraw.Hex(0x8C6234);
            Color woodDeep = VoxelDraw.Shade(wood, -2);
            Color straw = VoxelDraw.Hex(0xD8B85A);
            Color strawDeep = VoxelDraw.Shade(straw, -3);
            Color wire = VoxelDraw.Hex(0x2E4A26);
            Color eye = b.Glow(new Color(0.55f, 1f, 0.4f));
            Color tape = VoxelDraw.Hex(0xB0B0A8);

            // Thin and a little stooped.
            r.BuildSkeleton(m, -0.28f, 0.15f, -0.36f, 0.27f, 0.27f, -0.12f, 0.46f, 0.32f, 0.32f, 0.25f);
            r.Toe = 0.24f; r.Heel = 0.12f;

            for (int s = -1; s <= 1; s += 2)
            {
                // Bare shins under the robe, in slippers.
                VoxelGrid th = b.Model(Limb(r, s, true, true), "Robe Leg", 0.07f);
                VoxelDraw.Prism(th, s * 1, -16, -3, s * 6, -8, 3, robe);
                VoxelGrid sh = b.Model(Limb(r, s, true, false), "Shin", 0.05f);
                VoxelDraw.Prism(sh, s * 2, -22, -1, s * 5, -17, 2, skin);
                sh.Box(s * 2, -18, -2, s * 5, -17, 2, robeDeep);                        // the hem swinging over it
                VoxelGrid ft = b.Model(Foot(r, s), "Slipper", 0.05f);
                VoxelDraw.Prism(ft, s * 1, -25, -3, s * 6, -22, 6, slipper);
                ft.Box(s * 1, -25, -3, s * 6, -25, 6, slipperDeep);
                ft.Set(s * 2, -21, 5, slipperDeep); ft.Set(s * 5, -21, 5, slipperDeep); // floppy ears
                ft.Set(s * 3, -23, 7, Black); ft.Set(s * 4, -23, 7, Black);            // button eyes

                // Wide robe sleeves, the hands sticking out.
                VoxelGrid up = b.Model(Limb(r, s, false, true), "Sleeve", 0.07f);
                VoxelDraw.Prism(up, s * 6, 2, -3, s * 11, 9, 3, robe);
                VoxelGrid fore = b.Model(Limb(r, s, false, false), "Sleeve", 0.07f);
                VoxelDraw.Prism(fore, s * 5, -3, -4, s * 12, 2, 4, robe);
                fore.Box(s * 5, -3, -4, s * 12, -3, 4, trim);                            // towelling cuff
                VoxelDraw.Prism(fore, s * 7, -7, -2, s * 10, -4, 2, skin);
                fore.Box(s * 7, -7, -2, s * 10, -7, 2, skinShade);
                VoxelDraw.Speckle(fore, s * 5, -2, -4, s * 12, 2, 4, robeFleck, 0.2f, 3 + s);
                Transform hand = ModelKit.Pivot(Limb(r, s, false, false), "Hand", new Vector3(0f, -0.28f, 0.04f));
                if (s < 0) r.HandL = hand;
                else
                {
                    r.HandR = hand;

                    // The staff: a broomstick held upright, bristles down, a string of lights
                    // spiralling up it to the taped-on tip.
                    Transform broom = ModelKit.Pivot(hand, "Broomstick", new Vector3(0f, 0f, 0.1f));
                    VoxelGrid bg = b.Local(broom, "Broomstick", default, 0.08f);
                    // Just in front of the fist, the handle standing up along the hanging arm.
                    bg.Box(0, -10, 0, 0, 26, 0, wood);
                    for (int y = -10; y <= 26; y += 5) bg.Set(0, y, 0, woodDeep);
                    bg.Box(-1, -12, -1, 1, -11, 1, tape);                                 // binding
                    VoxelDraw.Prism(bg, -3, -18, -2, 3, -13, 2, straw);                   // bristles
                    for (int x = -3; x <= 3; x += 2) bg.Box(x, -19, 0, x, -19, 0, strawDeep);
                    bg.Box(-1, 26, -1, 1, 28, 1, tape);                                   // the tip, taped up
                    r.StaffTip = ModelKit.Pivot(broom, "Staff Tip", new Vector3(0f, 1.16f, 0f));
                    // Christmas lights: a green wire wound round the handle, a bulb every few turns.
                    Color[] bulbs =
                    {
                        new Color(1f, 0.2f, 0.15f), new Color(0.3f, 1f, 0.35f),
                        new Color(0.3f, 0.55f, 1f), new Color(1f, 0.85f, 0.2f),
                    };
                    int n = 0;
                    for (int y = -8; y <= 24; y++)
                    {
                        // One turn every eight voxels up the handle.
                        float a = y * Mathf.PI / 4f;
                        int x = Mathf.RoundToInt(Mathf.Cos(a) * 1.4f), z = Mathf.RoundToInt(Mathf.Sin(a) * 1.4f);
                        bg.Set(x, y, z, wire);
                        if ((y + 8) % 4 != 0) continue;
                        Color c = bulbs[n % bulbs.Length];
                        var bulb = ModelKit.Part(broom, PrimitiveType.Cube, c, new Vector3(x * 1.6f, y, z * 1.6f) * 0.04f,
                                                 Vector3.one * 0.05f, glow: true, name: "Bulb");
                        r.Lights.Add(bulb.GetComponent<Renderer>());
                        r.LightColors.Add(c);
                        n++;
                    }
                }
            }

            // Hips: the robe, belted with a cord, its ends hanging.
            VoxelGrid hips = b.Model(r.Pelvis, "Robe Skirt", 0.07f);
            VoxelDraw.Prism(hips, -7, -14, -5, 7, -5, 5, robe);
            hips.Box(-7, -14, -5, 7, -14, 5, trim);
            VoxelDraw.Speckle(hips, -7, -14, -5, 7, -6, 5, robeFleck, 0.15f, 7);
            VoxelDraw.Prism(hips, -8, -6, -6, 8, -5, 6, cord);
            hips.Box(-3, -11, 6, -3, -7, 6, cord); hips.Box(2, -10, 6, 2, -7, 6, cord);

            // The robe's body: towelling, a shawl collar open down the front, a pocket with a
            // can poking out.
            VoxelGrid chest = b.Model(r.Chest, "Bathrobe", 0.07f);
            VoxelDraw.Prism(chest, -7, -4, -4, 7, 9, 4, robe);
            VoxelDraw.Prism(chest, -5, 10, -3, 5, 10, 3, robe);
            chest.Box(-1, 2, 5, 1, 9, 5, skinShade);                                    // chest showing
            for (int y = -4; y <= 9; y++)
            {
                // The collar lapels close in toward the belt.
                int x = 2 + Mathf.Max(0, (y - 2) / 3);
                chest.Set(-x, y, 5, trim); chest.Set(x, y, 5, trim);
            }
            chest.Box(3, -3, 5, 6, 0, 5, robeDeep);                                      // pocket
            chest.Box(4, 1, 5, 5, 2, 6, tape);                                           // the can in it
            VoxelDraw.Speckle(chest, -7, -4, -4, 7, 10, 4, robeFleck, 0.15f, 9);
            VoxelDraw.Text(chest, "EVIL", 0, 6, -5, trim, true);

            // Head: a long face behind a scruffy beard, squinting eyes with a faint green glint,
            // and the traffic cone jammed on top.
            VoxelGrid head = b.Model(r.Neck, "Head", 0.06f);
            head.Box(-2, 11, -2, 2, 13, 2, skin);
            VoxelDraw.Prism(head, -4, 13, -4, 4, 22, 4, skin);
            head.Box(0, 17, 5, 0, 19, 6, skinShade);                                     // nose
            head.Set(-2, 19, 5, eye); head.Set(2, 19, 5, eye);
            head.Box(-3, 20, 5, -1, 20, 5, beardDeep); head.Box(1, 20, 5, 3, 20, 5, beardDeep);   // brows
            VoxelDraw.Prism(head, -4, 9, 2, 4, 16, 6, beard);                            // the beard
            head.Box(-2, 7, 3, 2, 8, 5, beard);
            head.Box(-1, 16, 6, 1, 16, 6, beardDeep);                                    // moustache
            VoxelDraw.Speckle(head, -4, 7, 2, 4, 16, 6, beardDeep, 0.3f, 13);
            head.Box(-4, 17, -4, 4, 21, -4, beard);                                      // hair at the back
            head.Box(-5, 18, -1, -5, 19, 0, skin); head.Box(5, 18, -1, 5, 19, 0, skin);   // ears
            // The cone: a square base plate, then a taper to a blunt point, with white bands.
            VoxelDraw.Prism(head, -6, 22, -6, 6, 22, 6, Black);
            for (int y = 23; y <= 36; y++)
            {
                float rad = Mathf.Lerp(5f, 1.2f, (y - 23) / 13f);
                bool band = y == 27 || y == 28 || y == 32;
                VoxelDraw.CylY(head, 0f, 0f, rad, y, y, band ? White : y % 3 == 0 ? coneDeep : cone);
            }

            r.Head = r.PivotAt(r.Neck, "Head Point", new Vector3(0f, 0.7f, 0.02f));

            b.Bake("Trash Wizard");
            return r;
        }
    }
}
