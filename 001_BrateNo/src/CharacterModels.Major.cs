using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Major: a hulking marine in a battered exosuit of mismatched panels, with warning
    /// stickers, a tiny cooling fan on the back and a laser rifle strapped along each forearm.
    /// </summary>
    public static partial class CharacterModels
    {
        public static CharacterRig BuildMajor(Transform m)
        {
            var r = m.gameObject.AddComponent<CharacterRig>();
            var b = new VoxelBody(m, 0.04f);
            // The suit's own olive, a scavenged blue panel here and there, gunmetal, and the
            // yellow-and-black of the warning stickers.
            Color armor = VoxelDraw.Hex(0x5E6B48);
            Color armorDeep = VoxelDraw.Shade(armor, -3);
            Color armorHi = VoxelDraw.Shade(armor, 2);
            Color panel = VoxelDraw.Hex(0x56708A);
            Color panelDeep = VoxelDraw.Shade(panel, -3);
            Color dark = VoxelDraw.Hex(0x2C2E33);
            Color darker = VoxelDraw.Hex(0x1C1D21);
            Color steel = VoxelDraw.Hex(0x9AA0A8);
            Color rust = VoxelDraw.Hex(0x7A4A2A);
            Color sticker = VoxelDraw.Hex(0xFFD81A);
            Color orange = VoxelDraw.Hex(0xF07F1E);
            Color visor = b.Glow(VoxelDraw.Hex(0x59E0FF));
            Color lamp = b.Glow(VoxelDraw.Hex(0xFF3A12));
            Color barrelCool = new Color(0.3f, 0.9f, 1f);

            // Big all over: the shoulders sit wide and high, the arms hang well out from the body.
            r.BuildSkeleton(m, -0.24f, 0.26f, -0.3f, 0.3f, 0.3f, 0.08f, 0.7f, 0.68f, 0.66f, 0.34f);
            r.Toe = 0.3f; r.Heel = 0.16f;

            // Stripes of a warning sticker on a flat face: yellow with black diagonals.
            void Hazard(VoxelGrid g, int x0, int y0, int x1, int y1, int z)
            {
                for (int x = Mathf.Min(x0, x1); x <= Mathf.Max(x0, x1); x++)
                    for (int y = y0; y <= y1; y++)
                        // +99 keeps the sum positive, so the stripes run on across the middle.
                        g.Set(x, y, z, (x + y + 99) % 4 < 2 ? sticker : Black);
            }

            for (int s = -1; s <= 1; s += 2)
            {
                // Armoured thighs and shins; the left knee pad is a scavenged blue one.
                VoxelGrid th = b.Model(Limb(r, s, true, true), "Thigh Armour", 0.1f);
                VoxelDraw.Prism(th, s * 2, -15, -4, s * 10, -7, 4, armor);
                th.Box(s * 10, -14, -2, s * 10, -9, 2, armorDeep);
                VoxelGrid sh = b.Model(Limb(r, s, true, false), "Shin Armour", 0.1f);
                VoxelDraw.Prism(sh, s * 2, -21, -4, s * 10, -15, 4, armor);
                sh.Box(s * 3, -17, 5, s * 9, -14, 5, s < 0 ? panel : armorHi);      // knee pad
                sh.Box(s * 4, -16, 6, s * 8, -15, 6, s < 0 ? panelDeep : armorDeep);
                VoxelDraw.Speckle(sh, s * 2, -21, -4, s * 10, -15, 4, rust, 0.08f, 2 + s);

                // Heavy boots with a steel toe.
                VoxelGrid ft = b.Model(Foot(r, s), "Boot", 0.1f);
                VoxelDraw.Prism(ft, s * 2, -24, -5, s * 11, -21, 7, dark);
                ft.Box(s * 2, -25, -5, s * 11, -25, 8, darker);
                ft.Box(s * 3, -24, 8, s * 10, -22, 8, steel);

                // Shoulder: a great rounded pad over the upper arm.
                VoxelGrid up = b.Model(Limb(r, s, false, true), "Shoulder", 0.1f);
                VoxelDraw.Prism(up, s * 12, 13, -7, s * 22, 18, 7, s > 0 ? armor : panel);
                up.Box(s * 12, 13, -7, s * 22, 13, 7, s > 0 ? armorDeep : panelDeep);
                if (s > 0) Hazard(up, 14, 15, 20, 17, 8);                              // sticker on the right pad
                else VoxelDraw.Text(up, "7", -17, 14, 8, Black);
                VoxelDraw.Prism(up, s * 14, 6, -4, s * 20, 12, 4, dark);                // the arm under it

                // Forearm in a gauntlet, the hand gripping the rifle.
                VoxelGrid fore = b.Model(Limb(r, s, false, false), "Gauntlet", 0.1f);
                VoxelDraw.Prism(fore, s * 13, -2, -5, s * 21, 7, 5, armor);
                fore.Box(s * 13, 2, -5, s * 21, 2, 5, armorDeep);
                VoxelDraw.Prism(fore, s * 14, -6, -3, s * 20, -3, 4, dark);             // the fist
                VoxelDraw.Speckle(fore, s * 13, -2, -5, s * 21, 7, 5, rust, 0.06f, 4 + s);
                Transform elbow = Limb(r, s, false, false);
                Transform hand = ModelKit.Pivot(elbow, "Hand", new Vector3(0f, -0.4f, 0.04f));
                if (s < 0) r.HandL = hand; else r.HandR = hand;

                // The rifle runs along the forearm from the elbow out: its bore is the rifle's
                // own -y, the stock against the elbow, the barrel far past the fist.
                Transform gun = ModelKit.Pivot(elbow, "Rifle", new Vector3(0f, 0f, -0.2f));
                VoxelGrid rifle = b.Local(gun, "Laser Rifle", default, 0.08f);
                VoxelDraw.Prism(rifle, -3, -26, -3, 3, 1, 3, dark);                     // receiver
                rifle.Box(-2, 2, -2, 2, 4, 2, darker);                                   // stock butt
                rifle.Box(-1, -24, 4, 1, -6, 4, darker);                                 // top rail
                rifle.Box(-1, -14, 5, 1, -10, 6, steel);                                 // sight
                rifle.Box(-4, -20, -2, -4, -8, 2, s < 0 ? panel : armor);               // side plates, mismatched
                rifle.Box(4, -20, -2, 4, -8, 2, s < 0 ? armor : panel);
                Hazard(rifle, -3, -25, 3, -22, -4);                                     // "do not look into"
                rifle.Box(-2, -28, -2, 2, -27, 2, steel);                                // barrel collar
                rifle.Box(-1, -6, -5, 1, -3, -4, darker);                                // grip under it
                // The barrel itself glows with the heat; the rig tints it from cool to hot.
                var barrel = ModelKit.Part(gun, PrimitiveType.Cube, barrelCool, new Vector3(0f, -1.3f, 0f),
                                           new Vector3(0.1f, 0.44f, 0.1f), glow: true, name: "Barrel");
                r.Barrels.Add(barrel.GetComponent<Renderer>());
                Transform muzzle = ModelKit.Pivot(gun, "Muzzle", new Vector3(0f, -1.52f, 0f));
                if (s < 0) r.MuzzleL = muzzle; else r.MuzzleR = muzzle;
            }

            // Hips: an armoured skirt over a belt of pouches.
            VoxelGrid hips = b.Model(r.Pelvis, "Hips", 0.1f);
            VoxelDraw.Prism(hips, -10, -11, -6, 10, -5, 6, armor);
            VoxelDraw.Prism(hips, -11, -6, -7, 11, -5, 7, dark);                         // belt
            hips.Box(-2, -7, 8, 2, -5, 8, steel);                                        // buckle
            for (int s = -1; s <= 1; s += 2) hips.Box(s * 5, -9, 7, s * 8, -6, 8, armorDeep);   // pouches

            // The exosuit: a barrel chest of plates, one of them blue, stickers, rivets and rust.
            VoxelGrid chest = b.Model(r.Chest, "Exosuit", 0.1f);
            VoxelDraw.Prism(chest, -13, -4, -9, 13, 16, 10, armor);
            VoxelDraw.Prism(chest, -9, 17, -7, 9, 18, 7, armorDeep);                    // collar ring
            chest.Box(-12, 3, 11, -3, 13, 11, panel);                                    // the odd panel
            chest.Box(-12, 3, 11, -12, 13, 11, panelDeep);
            chest.Box(3, 5, 11, 11, 13, 11, armorHi);
            Hazard(chest, 4, 6, 10, 9, 12);                                              // warning sticker
            chest.Box(-10, -3, 11, 10, 1, 11, armorDeep);                                // belly plate
            for (int x = -9; x <= 9; x += 6) { chest.Set(x, 14, 12, steel); chest.Set(x, -1, 12, steel); } // rivets
            VoxelDraw.Text(chest, "M-1", -6, 10, 12, Black);
            VoxelDraw.Speckle(chest, -13, -4, -9, 13, 16, 10, rust, 0.05f, 9);

            // The back: a power pack with a little fan that never stops.
            VoxelDraw.Prism(chest, -9, 0, -14, 9, 15, -10, dark);
            chest.Box(-9, 15, -14, 9, 15, -10, darker);
            VoxelDraw.CylZ(chest, 0f, 9f, 3.6f, -16, -15, darker);                       // fan housing
            chest.Box(-1, 13, -17, 1, 13, -17, orange);
            r.Fan = r.PivotAt(r.Chest, "Fan", new Vector3(0f, 0.36f, -0.7f));
            VoxelGrid blades = b.Local(r.Fan, "Fan", default, 0f);
            blades.Box(-3, 0, 0, 3, 0, 0, steel);
            blades.Box(0, -3, 0, 0, 3, 0, steel);
            blades.Set(0, 0, -1, orange);
            // Three stack lights on the pack's top that chase while the suit runs hot.
            Color[] stack = { new Color(1f, 0.65f, 0.1f), new Color(1f, 0.2f, 0.15f), new Color(0.3f, 1f, 0.4f) };
            for (int i = 0; i < stack.Length; i++)
            {
                var light = r.PartAt(r.Chest, PrimitiveType.Cube, stack[i], new Vector3((i - 1) * 0.16f, 0.66f, -0.48f),
                                     Vector3.one * 0.07f, default, true, "Stack Light");
                r.Lights.Add(light.GetComponent<Renderer>());
                r.LightColors.Add(stack[i]);
            }

            // The helmet: a rounded dome with a glowing visor slit and a jaw guard.
            VoxelGrid head = b.Model(r.Neck, "Helmet", 0.1f);
            VoxelDraw.Prism(head, -3, 17, -3, 3, 19, 3, darker);                         // neck seal
            head.Ellipsoid(0, 23, 0, 6.4f, 5.6f, 6.6f, armor);
            head.Box(-5, 21, 6, 5, 23, 7, darker);
            head.Box(-4, 22, 7, 4, 22, 7, visor);
            VoxelDraw.Prism(head, -5, 18, 4, 5, 20, 7, armorDeep);                       // jaw guard
            head.Box(-2, 19, 8, 2, 19, 8, dark);                                         // grille
            head.Box(-6, 22, -3, -6, 25, 2, panel);                                      // mismatched ear plate
            head.Box(6, 21, -1, 6, 23, 1, lamp);                                         // a warning lamp on the other side
            VoxelDraw.Speckle(head, -6, 18, -6, 6, 28, 7, rust, 0.05f, 12);
            // The antenna the lightning rod goes on.
            Transform antenna = r.PivotAt(r.Neck, "Antenna", new Vector3(0.16f, 1.08f, -0.12f));
            VoxelGrid mast = b.Local(antenna, "Antenna", default, 0f);
            mast.Box(0, 0, 0, 0, 4, 0, dark);

            r.Head = r.PivotAt(r.Neck, "Head Point", new Vector3(0f, 0.92f, 0.04f));

            b.Bake("The Major");
            return r;
        }
    }
}
