/*
 * Defines a skeletal archer monster species as a bone rig of voxel grids and animates it by hand
 * each frame. Build creates the bones and paints each bone's grid, including a bow, strings, an
 * arrow, wisps and a sword on the hands. Animate reads MonsterInput and either hands off to
 * Collapse while dying, or blends a ranged cycle (quiver reach, draw, release, follow-through)
 * with a melee sword swing, then places the limbs with the two-bone solver SolveLimb.
 * Frame-to-frame memory lives in the body's State array at the S* slots, and in its S0 and S1
 * objects. OnReset clears that state.
 */
using UnityEngine;

namespace BrateNo
{
    public sealed class TowerArcher : MonsterSpecies
    {
        /// <summary>
        /// Half the bow's length in voxels. It sets the height of the limb curve, the offsets of
        /// the string bones, and the rest length that AimString divides by when it stretches a
        /// string.
        /// </summary>
        const float BowHalf = 11f;
        /// <summary>
        /// The distance in voxels that the bow tips sit behind the grip along -z. The legs reuse it
        /// as the length of the outer toes.
        /// </summary>
        const float BowBend = 3.5f;
        /// <summary>
        /// The arrow shaft runs from the nock to ArrowLength - 2 = 13 voxels, and the glowing point
        /// fills z 13 to 15.
        /// </summary>
        const float ArrowLength = 15f;

        /// <summary>
        /// The grip position inside the left hand's grid. The string, arrow and wisp bones, the bow
        /// curve and Muzzle are all placed relative to it.
        /// </summary>
        static readonly Vector3 Grip = new Vector3(0f, -1.5f, 0f);
        /// <summary>
        /// The offset from the right wrist to its hooking fingers, in voxels. Animate scales it,
        /// rotates it and subtracts it from a target so that the fingers, not the wrist, land on
        /// the string.
        /// </summary>
        static readonly Vector3 RightHook = new Vector3(0f, -1f, 1.5f);

        /// <summary>
        /// These hold the indices returned by b.Bone. b[sh + 1], b[hip + 2] and SolveLimb's up + 1
        /// and up + 2 assume that each shoulder, elbow and hand, and each hip, knee and foot, got
        /// consecutive indices from the creation order in Build.
        /// </summary>
        int root, pelvis, chest, head, jaw;
        int shL, elL, haL, shR, elR, haR;
        int hipL, knL, ftL, hipR, knR, ftR;
        int stringTop, stringBot, arrow;
        int wispA, wispB, wispC;
        int sword;

        /// <summary>
        /// Slot indices into MonsterBody.State. Animate writes SAim, SStance, SFlick and SSword.
        /// Collapse uses slot 7 directly as its one-shot debris flag.
        /// </summary>
        const int SAim = 0;
        const int SDraw = 1;
        const int SQuiver = 2;
        const int SHold = 3;
        const int SFlick = 4;
        const int SFired = 5;
        const int SStance = 6;
        const int SSword = 8;

        /// <summary>
        /// Sets the inherited species tuning: the capsule size, the phase durations, the attack
        /// timing and the blood colour used by the base class.
        /// </summary>
        public TowerArcher()
        {
            Radius = 0.5f;
            HalfHeight = 1.15f;
            SpawnDuration = 0.05f;
            DeathDuration = 1.9f;
            SinkDuration = 1.1f;
            AttackDuration = 2.2f;
            AttackCooldown = 4.0f;
            AttackRange = 0f;
            Lunge = 1.0f;
            BloodColor = new Color(0.78f, 0.74f, 0.62f);
        }

        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.07f); }

        protected override float GlowStrength { get { return 2.6f; } }

        /// <summary>
        /// Builds the rig in two passes. First every bone is created with a parent index (-1 for
        /// the root) and a local offset. Then each bone's grid is fetched through b[index] and
        /// painted with primitives. Later calls overwrite voxels set by earlier ones, so draw order
        /// decides which colour survives.
        /// </summary>
        protected override void Build(RigBuilder b)
        {
            Color bone = Hex(0xE6DCC4), boneLo = Hex(0xBDB196), boneDk = Hex(0x8F8470);
            Color tooth = Hex(0xF4EDDA), socket = Hex(0x1A1512);
            Color cloth = Hex(0x575D62), clothHi = Hex(0x6E5240), trim = Hex(0x6B1E22), trimLo = Hex(0x3E1216);
            Color bowC = Hex(0x4C2F22), bowLo = Hex(0x2E1B13), bowHi = Hex(0x74513A);
            Color hide = Hex(0x4A3226), hideLo = Hex(0x2B1C15);
            Color cord = Hex(0xD8D0B8);
            // The glow colours pass through b.Glow before use. The cores, eyes, arrow fletching
            // and wisps all paint with these two results.
            Color glow = b.Glow(Hex(0x35F2EA));
            Color glowEye = b.Glow(Hex(0x18B5C2));

            root = b.Bone("Root", -1, Vector3.zero, Vector3.zero);
            pelvis = b.Bone("Pelvis", root, new Vector3(0f, 13.0f, 0f), Vector3.zero);
            chest = b.Bone("Chest", pelvis, new Vector3(0f, 4.0f, 0f), Vector3.zero);
            head = b.Bone("Head", chest, new Vector3(0f, 9.0f, 1.0f), Vector3.zero);
            jaw = b.Bone("Jaw", head, new Vector3(0f, -1f, 1.5f), Vector3.zero);
            shL = b.Bone("ShoulderL", chest, new Vector3(-5.5f, 7.0f, 0f), Vector3.zero);
            elL = b.Bone("ElbowL", shL, new Vector3(0f, -6f, 0f), Vector3.zero);
            haL = b.Bone("HandL", elL, new Vector3(0f, -6f, 0f), Vector3.zero);
            shR = b.Bone("ShoulderR", chest, new Vector3(5.5f, 7.0f, 0f), Vector3.zero);
            elR = b.Bone("ElbowR", shR, new Vector3(0f, -6f, 0f), Vector3.zero);
            haR = b.Bone("HandR", elR, new Vector3(0f, -6f, 0f), Vector3.zero);
            hipL = b.Bone("HipL", pelvis, new Vector3(-2.5f, -1.0f, 0f), Vector3.zero);
            knL = b.Bone("KneeL", hipL, new Vector3(0f, -6f, 0f), Vector3.zero);
            ftL = b.Bone("FootL", knL, new Vector3(0f, -6f, 0f), Vector3.zero);
            hipR = b.Bone("HipR", pelvis, new Vector3(2.5f, -1.0f, 0f), Vector3.zero);
            knR = b.Bone("KneeR", hipR, new Vector3(0f, -6f, 0f), Vector3.zero);
            ftR = b.Bone("FootR", knR, new Vector3(0f, -6f, 0f), Vector3.zero);
            // The strings, arrow and wisps hang from the bow hand, 3.5 voxels behind the grip.
            // Animate and Collapse use that same z = -3.5 plane to find where the strings meet.
            stringTop = b.Bone("StringTop", haL, Grip + new Vector3(0f, BowHalf, -3.5f), Vector3.zero);
            stringBot = b.Bone("StringBot", haL, Grip + new Vector3(0f, -BowHalf, -3.5f), Vector3.zero);
            arrow = b.Bone("Arrow", haL, Grip + new Vector3(0f, 0f, -3.5f), Vector3.zero);
            wispA = b.Bone("WispA", haL, Grip + new Vector3(2.5f, 6f, -2f), Vector3.zero);
            wispB = b.Bone("WispB", haL, Grip + new Vector3(-2.5f, 0f, -2f), Vector3.zero);
            wispC = b.Bone("WispC", haL, Grip + new Vector3(2.5f, -6f, -2f), Vector3.zero);
            // The sword hangs from the right hand. Animate shows or hides it only through its
            // localScale.
            sword = b.Bone("Sword", haR, new Vector3(0f, -1f, 0.5f), Vector3.zero);

            VoxelGrid g;

            // ---------------------------------------------------------- pelvis
            g = b[pelvis];
            // side takes -1 and then 1, which mirrors the hip blades. The socket ellipsoid is
            // painted over the bone ellipsoid, so it darkens a hollow in the middle.
            for (int side = -1; side <= 1; side += 2)
            {
                g.Ellipsoid(side * 3.0f, 1.5f, -0.5f, 2.3f, 2.5f, 1.4f, bone);
                g.Ellipsoid(side * 3.0f, 1.5f, -0.5f, 1.1f, 1.2f, 1.6f, socket);
                g.Ellipsoid(side * 2.5f, -0.5f, 0.5f, 1.4f, 1.2f, 1.4f, boneLo);
            }
            g.Ellipsoid(0f, 0.2f, -1.3f, 1.8f, 2.0f, 1.3f, bone);
            g.Line(new Vector3(0f, 1f, -1.5f), new Vector3(0f, BowBend, -1.8f), 0.6f, boneLo);
            g.Box(-3, -1, 0, 3, -1, 0, boneDk);
            // Cloth strips hang from the belt on each column from x = -2 to 2, at z = 2 in front
            // and z = -3 behind. The hash H picks a length per column. For example, if H returns
            // 0.5, rr = 3 + 2 = 5. The strip then covers y -1 to -6, and because z > -(5 / 2) = z
            // > -2, only its top two voxels are trim and the rest are trimLo.
            for (int x = -3; x <= 3; x++)
            {
                int rr = 3 + (int)(H(x, 5, 91) * 4f);
                int rf = 4 + (int)(H(x, 7, 92) * 5f);
                if (x != 3 && x != -3)
                    for (int z = 0; z >= -rr; z--)
                        g.Set(x, z - 1, 2, z > -(rr / 2) ? trim : trimLo);
                if (x != 3 && x != -3)
                    for (int z = 0; z >= -rf; z--)
                        g.Set(x, z - 1, -3, z > -(rf / 2) ? trim : trimLo);
            }
            // The belt band is painted after the strips, so it overwrites their top row on z 1 to
            // 2 across the full width.
            g.Box(-4, -1, 1, 4, -1, 2, hide);
            g.Set(0, -1, 3, glowEye);
            g.Grime(0.07f, 11);

            // ----------------------------------------------------------- chest
            g = b[chest];
            // spine rises into shoulders
            g.Line(new Vector3(0f, -1f, -2f), new Vector3(0f, 8f, -2f), 0.6f, bone, -1f);
            // Vertebra bumps, one voxel behind the spine, on every second row from y = -1 to 7.
            for (int y = -1; y <= 8; y += 2) g.Set(0, y, -3, boneLo);
            g.Line(new Vector3(0f, 8f, -2f), new Vector3(0f, 9.5f, -0.5f), 0.6f, bone, -1f);
            // sternum
            g.Line(new Vector3(0f, -0.5f, 3.2f), new Vector3(0f, 7.5f, 3.4f), 0.4f, boneLo, -1f);
            // ribs sweeping off both sides
            for (int r = 0; r < 5; r++)
            {
                // Five ribs sit at heights 0, 1.8, 3.6, 5.4 and 7.2. Their width follows a half
                // sine over the chest. At r = 0, sin(pi * 1.5 / 10.5) ≈ 0.43, so ax ≈ 3.6. At r =
                // 2, the sine is about 1, so ax ≈ 4.6 and az ≈ 3.1.
                float ry = 0f + r * 1.8f;
                float ax = 2.8f + 1.8f * Mathf.Sin(Mathf.PI * (ry + 1.5f) / 10.5f);
                float az = 2.6f + 0.5f * Mathf.Sin(Mathf.PI * (ry + 1.5f) / 10.5f);
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 prev = new Vector3(side * 0.3f, ry, 3.1f);
                    // Each rib starts beside the sternum and is drawn as nine segments over angles
                    // from 18° to 165°. At 165°, cos is negative, so the rib ends behind the spine
                    // line. The -0.25 * sin(t) term makes each rib sag slightly at its widest
                    // point.
                    for (int s = 1; s <= 9; s++)
                    {
                        float t = Mathf.Lerp(18f, 165f, s / 9f) * Mathf.Deg2Rad;
                        Vector3 next = new Vector3(side * ax * Mathf.Sin(t), ry - 0.25f * Mathf.Sin(t),
                            0.5f + az * Mathf.Cos(t));
                        g.Line(prev, next, 0.3f, r % 2 == 0 ? bone : boneLo, -1f);
                        prev = next;
                    }
                }
            }
            // collarbones
            g.Line(new Vector3(0f, 8f, 1.8f), new Vector3(-5.2f, 7.4f, 0.4f), 0.4f, bone, -1f);
            g.Line(new Vector3(0f, 8f, 1.8f), new Vector3(5.2f, 7.4f, 0.4f), 0.4f, bone, -1f);
            // glowing core
            g.Ellipsoid(0f, 3.2f, 0.4f, 1.7f, 1.9f, 1.6f, glow);
            g.Set(0, 3, 3, glowEye);
            // diagonal baldric
            g.Line(new Vector3(3.6f, 8.2f, 1.2f), new Vector3(-3.6f, -0.5f, 3.4f), 0.4f, hide, -1f);
            // quiver slung across the back, arrows poking out of the top
            g.Line(new Vector3(-1.5f, -0.5f, -4.5f), new Vector3(3.2f, 9.5f, -5.2f), 1.0f, hideLo, 1.15f);
            g.Ellipsoid(3.2f, 9.8f, -5.2f, 1.6f, 0.6f, 1.6f, bowC);
            Vector3 top = new Vector3(3.2f, 10.0f, -5.2f);
            Vector3[] tips = {
                new Vector3(1.4f, 15.5f, -5.6f), new Vector3(3.6f, 16.5f, -5.4f),
                new Vector3(5.6f, 15.2f, -4.9f), new Vector3(4.6f, 14.5f, -6.6f),
            };
            // Each arrow in the quiver is a thin shaft from the quiver mouth to its tip, capped by
            // a 3×2×2 glowing box at the rounded tip position.
            foreach (Vector3 tip in tips)
            {
                g.Line(top, tip, 0f, bowHi, -1f);
                g.Box(Mathf.RoundToInt(tip.x) - 1, Mathf.RoundToInt(tip.y), Mathf.RoundToInt(tip.z) - 1,
                    Mathf.RoundToInt(tip.x) + 1, Mathf.RoundToInt(tip.y) + 1, Mathf.RoundToInt(tip.z), glow);
            }
            g.Grime(0.07f, 12);

            // ------------------------------------------------------------ head
            g = b[head];
            // neck
            g.Line(new Vector3(0f, 0f, -1f), new Vector3(0f, 1.8f, 0f), 0.6f, bone, -1f);
            // skull
            g.Ellipsoid(0f, 4.2f, 0.2f, 3.3f, 3.4f, 3.8f, bone);
            g.Ellipsoid(0f, 1.8f, 1.8f, 2.7f, 2.7f, 2.7f, bone);
            // Mirrored eye sockets, each with two glowing pupil voxels at z = 4 and bone cheek
            // voxels on the outer sides.
            for (int side = -1; side <= 1; side += 2)
            {
                g.Ellipsoid(side * 1.6f, 2.9f, 3.0f, 1.1f, 1.2f, 1.4f, socket);
                g.Set(side * 2, 2, 4, glow);
                g.Set(side * 2, 3, 4, glow);
                g.Set(side * 3, 1, 2, boneLo);
                g.Set(side * 3, 2, 1, boneLo);
            }
            g.EraseBox(0, 0, 3, 0, 1, 4); // nasal cavity
            g.Set(0, 1, 4, socket);
            g.Set(0, 2, 4, socket);
            // teeth row
            for (int x = -2; x <= 2; x++) g.Set(x, 0, 3, (x & 1) == 0 ? tooth : boneDk);
            // hood
            DomeAbove(g, 0f, 4.9f, 0.3f, 3.9f, 3.6f, 4.2f, 4, cloth);
            // brim of the hood
            for (int x = -5; x <= 5; x++)
                for (int z = -5; z <= 5; z++)
                {
                    // An elliptical ring at y = 4 forms the brim. For example, (5, 0) gives rd =
                    // √21.25 ≈ 4.61 and (0, 5) gives √20 ≈ 4.47, so both are inside 4.4 to 5.2. (x
                    // + z & 1) parses as ((x + z) & 1) and checkers the brim between two cloth
                    // colours.
                    float rd = Mathf.Sqrt((x * x) * 0.85f + z * z * 0.8f);
                    if (rd >= 4.4f && rd <= 5.2f) g.Set(x, 4, z, (x + z & 1) == 0 ? cloth : clothHi);
                }
            g.Line(new Vector3(0f, 4f, 4.5f), new Vector3(0f, 1.6f, 4.8f), 0.3f, cloth, -1f);
            g.Tint(-3, 5, -2, 3, 8, 3, clothHi);
            g.Grime(0.08f, 13);

            // ------------------------------------------------------------- jaw
            g = b[jaw];
            // Each side of the jaw is drawn as two segments, from the hinge down to the angle and
            // from the angle forward to the chin, and the chin bar joins the two sides.
            for (int side = -1; side <= 1; side += 2)
            {
                g.Line(new Vector3(side * 2.5f, 2f, -0.8f), new Vector3(side * 2.4f, -0.4f, -0.4f), 0.3f, boneLo);
                g.Line(new Vector3(side * 2.4f, -0.4f, -0.4f), new Vector3(side * 1.6f, -1f, 2.8f), 0.3f, bone);
            }
            g.Line(new Vector3(-1.6f, -1f, 2.8f), new Vector3(1.6f, -1f, 2.8f), 0.3f, bone);
            // three teeth under the chin
            for (int x = -1; x <= 1; x++) g.Set(x, 0, 2, (x & 1) == 0 ? tooth : boneDk);
            g.Grime(0.06f, 14);

            // ------------------------------------------------- pauldrons + arms
            int[] shoulders = { shL, shR };
            // The same loop paints the upper arm on b[sh] and the forearm on b[sh + 1]. Only the
            // left, bow-side shoulder gets the cloth pauldron. The bone index doubles as the Grime
            // seed, so each segment gets a different pattern.
            foreach (int sh in shoulders)
            {
                bool fit = sh == shL;
                g = b[sh];
                g.Ellipsoid(0f, 0f, 0f, 1.5f, 1.5f, 1.5f, bone);
                if (fit) DomeAbove(g, 0f, 0.8f, 0f, 2.2f, 1.7f, 2.2f, 0, cloth); // one wears cloth

                g.Line(Vector3.zero, new Vector3(0f, -6f, 0f), 0.6f, bone, -1f);
                g.Ellipsoid(0f, -6f, 0f, 1.2f, 1.2f, 1.2f, boneLo);
                g.Grime(0.07f, sh);

                g = b[sh + 1];
                g.Line(Vector3.zero, new Vector3(0f, -6f, 0f), 0.6f, bone, -1f);
                g.Line(new Vector3(0f, -1f, -1f), new Vector3(0f, -5.5f, -1f), 0.3f, boneLo);
                g.Ellipsoid(0f, -6f, 0f, 1.0f, 0.9f, 1.0f, boneLo);
                g.Grime(0.07f, sh + 1);
            }

            // left hand: the bow hand
            g = b[haL];
            // The bow hand's fingers wrap the grip as two slabs, at z = -1 behind and z = 2 in
            // front, with the z = 1 rows filled at the top and bottom.
            g.Box(-1, -3, -1, 1, -1, -1, bone);
            g.Box(-1, -3, 2, 1, -1, 2, boneLo);
            for (int x = -1; x <= 1; x++) { g.Set(x, -3, 1, boneLo); g.Set(x, -1, 1, boneLo); }
            g.Set(-2, -1, 0, bone); g.Set(-2, -2, 0, bone); // thumb
            g.Set(0, 0, 0, boneLo);

            // Bow (+z forward, grip at origin). Limbs bend backward (-z) into a parabolic taper.
            for (int side = -1; side <= 1; side += 2)
            {
                // Each limb runs 11 one-voxel steps from the grip, curving back along z = -BowBend
                // * (y / BowHalf)². For example, y = 5.5 gives z = -0.875 and y = 11 gives z =
                // -3.5. Every third segment is darker, and steps 2, 6 and 10 get a highlight voxel
                // one step forward.
                Vector3 prev = Grip;
                for (int s = 1; s <= 11; s++)
                {
                    float y = s;
                    float z = -BowBend * (y / BowHalf) * (y / BowHalf);
                    Vector3 pt = Grip + new Vector3(0f, side * y, z);
                    g.Line(prev, pt, 0.3f, s % 3 == 0 ? bowLo : bowC);
                    if (s % 4 == 2) g.Set(Mathf.RoundToInt(pt.x), Mathf.RoundToInt(pt.y), Mathf.RoundToInt(pt.z) + 1, bowHi);
                    prev = pt;
                }
                // A light cap goes at each tip, with a dark voxel one step toward the grip (tip.y
                // - side).
                Vector3 tip = Grip + new Vector3(0f, side * BowHalf, -BowBend);
                g.Set(0, Mathf.RoundToInt(tip.y), Mathf.RoundToInt(tip.z), boneLo);
                g.Set(0, Mathf.RoundToInt(tip.y) - side, Mathf.RoundToInt(tip.z), boneDk);
            }
            // the grip block
            g.Box(-1, -5, 0, 1, 2, 1, bowLo);
            g.Box(0, -5, 0, 0, 2, 1, bowC);
            g.Set(0, -2, 2, glow);
            g.Set(0, -1, 2, glowEye);
            g.Grime(0.06f, 15);

            // right hand: cupped fist around the arrow tail when drawing
            g = b[haR];
            g.Box(-1, -2, -1, 1, -1, 0, bone);
            g.Line(new Vector3(-1f, -1f, 0f), new Vector3(-1f, -1f, 2f), 0f, boneLo);
            g.Line(new Vector3(0f, -1f, 0f), new Vector3(0f, -1f, 2f), 0f, bone);
            g.Line(new Vector3(1f, -1f, 0f), new Vector3(1f, -1f, 2f), 0f, boneLo);
            g.Set(0, -2, 2, bone); g.Set(0, -2, 1, bone); // thumb over
            g.Set(0, 0, 0, boneLo);

            // strings (vertical at rest; hands stretch them to the nock when drawing)
            g = b[stringTop];
            // At rest, each string bone holds an 11-voxel line that runs toward the other, and
            // they meet on the grip plane. AimString later rotates each bone and stretches its y
            // scale, so that this line always reaches the nock.
            g.Line(Vector3.zero, new Vector3(0f, -BowHalf, 0f), 0f, cord);
            g = b[stringBot];
            g.Line(Vector3.zero, new Vector3(0f, BowHalf, 0f), 0f, cord);

            // arrow: feathered shaft with a glowing point
            g = b[arrow];
            // The shaft points along +z from the nock voxel at the bone origin. The single-voxel
            // Box then turns that origin voxel into the cord colour.
            g.Line(Vector3.zero, new Vector3(0f, 0f, ArrowLength - 2f), 0f, bowHi);
            for (int z = 0; z <= 3; z++)
            {
                g.Set(0, 1, z, glow); g.Set(0, -1, z, glow);
                g.Set(1, 0, z, glowEye); g.Set(-1, 0, z, glowEye);
            }
            g.Box(0, 0, 0, 0, 0, 0, cord);
            g.Set(0, 0, 13, glowEye); g.Set(0, 0, 14, glow); g.Set(0, 0, 15, glow);
            g.Set(0, 1, 13, glow); g.Set(0, -1, 13, glow); g.Set(1, 0, 13, glow); g.Set(-1, 0, 13, glow);

            // arcane wisps at the bow
            BuildWisp(b[wispA], glow, glowEye, 1f, 1f);
            BuildWisp(b[wispB], glow, glowEye, -1f, 0.8f);
            BuildWisp(b[wispC], glow, glowEye, 1f, 1.1f);

            // melee sword (shown only while fighting up close)
            g = b[sword];
            // The sword runs along +z from the right hand. The handle spans z -1 to 2 with a
            // pommel at -2, the guard at z = 3 is five voxels wide, and the blade runs z 4 to 17
            // with the point at 18.
            g.Line(new Vector3(0f, 0f, -1f), new Vector3(0f, 0f, 2f), 0f, hide);
            g.Set(0, 0, -2, boneLo);
            g.Box(-2, 0, 3, 2, 0, 3, cloth);            // cross guard
            g.Set(-2, -1, 3, clothHi); g.Set(2, -1, 3, clothHi);
            for (int z = 4; z <= 17; z++)
            {
                g.Set(0, 0, z, z % 4 == 0 ? clothHi : cloth);
                // The glowing edge voxels sit only on even z above 7, that is z = 8, 10, 12, 14
                // and 16.
                g.Set(0, 1, z, z > 7 && z % 2 == 0 ? glow : cloth); // runed edge
            }
            g.Set(0, 0, 18, cloth); g.Set(0, 1, 18, glow);       // point

            // legs and feet
            foreach (int hip in new[] { hipL, hipR })
            {
                // Like the arm loop, this relies on the consecutive hip, knee and foot indices
                // reached through hip + 1 and hip + 2.
                g = b[hip];
                g.Ellipsoid(0f, 0f, 0f, 1.4f, 1.4f, 1.4f, bone);
                g.Line(Vector3.zero, new Vector3(0f, -6f, 0f), 0.6f, bone, -1f);
                g.Line(new Vector3(0f, -1.5f, 0.6f), new Vector3(0f, -5.5f, 0.6f), 0.3f, boneLo);
                g.Ellipsoid(0f, -6f, 0f, 1.3f, 1.3f, 1.3f, bone);
                g.Grime(0.07f, hip);

                g = b[hip + 1];
                g.Line(Vector3.zero, new Vector3(0f, -6f, 0f), 0.6f, bone, -1f);
                g.Line(new Vector3(0f, -1f, -1f), new Vector3(0f, -5f, -1f), 0.3f, boneLo);
                // kneecap
                g.Ellipsoid(0f, 0.3f, 1.2f, 0.8f, 1f, 0.7f, boneLo);
                // dark flecks below the knee
                for (int px = -1; px <= 1; px++)
                    for (int pz = -1; pz <= 1; pz++)
                        if (H(px, pz, hip) > 0.45f) g.Set(px, -2 - (int)(H(px, pz, hip + 3) * 2f), pz, trimLo);
                g.Ellipsoid(0f, -6f, 0f, 1.1f, 1.0f, 1.1f, boneLo);
                g.Grime(0.07f, hip + 1);

                g = b[hip + 2];
                g.Box(0, -1, -2, 0, -1, 0, boneLo); // heel
                // Three toes fan out from the heel. The outer two end BowBend = 3.5 voxels
                // forward, and the middle one ends at 4.
                g.Line(new Vector3(0f, -0.5f, 0f), new Vector3(-1f, -1f, BowBend), 0f, bone);
                g.Line(new Vector3(0f, -0.5f, 0f), new Vector3(0f, -1f, 4f), 0f, bone);
                g.Line(new Vector3(0f, -0.5f, 0f), new Vector3(1f, -1f, BowBend), 0f, bone);
                g.Box(-1, -1, 1, 1, -1, 1, boneLo); // toe
                g.Grime(0.06f, hip + 2);
            }
        }

        // Fills every voxel at or above minY that lies inside the (rx, ry, rz) ellipsoid.
        static void DomeAbove(VoxelGrid g, float cx, float cy, float cz,
            float rx, float ry, float rz, int minY, Color c)
        {
            // The scan covers the ellipsoid's integer bounding box, with the lower y bound raised
            // to minY. For the hood (cy 4.9, ry 3.6, minY 4), y runs from max(4, 1) to 9, so rows
            // 1 to 3 are never visited.
            for (int x = Mathf.FloorToInt(cx - rx); x <= Mathf.CeilToInt(cx + rx); x++)
                for (int y = Mathf.Max(minY, Mathf.FloorToInt(cy - ry)); y <= Mathf.CeilToInt(cy + ry); y++)
                    for (int z = Mathf.FloorToInt(cz - rz); z <= Mathf.CeilToInt(cz + rz); z++)
                    {
                        float u = (x - cx) / rx, v = (y - cy) / ry, w = (z - cz) / rz;
                        if (u * u + v * v + w * w <= 1f) g.Set(x, y, z, c);
                    }
        }

        /// <summary>
        /// Draws one wisp: a thicker strand in the off colour from the origin to a head point
        /// scaled by length, plus a thinner on strand offset one voxel down and back. side mirrors
        /// the strands in x.
        /// </summary>
        static void BuildWisp(VoxelGrid g, Color off, Color on, float side, float length)
        {
            Vector3 headPt = new Vector3(side * 0.5f, 2.8f * length, 6.5f * length);
            g.Line(new Vector3(0f, 0f, 0f), headPt, 0.6f, off, 0f);
            g.Line(new Vector3(0f, -1f, -1f), new Vector3(side * 1.0f, 1.4f * length, 5f * length), 0.3f, on, 0f);
        }

        protected override void AfterBake() { }

        /// <summary>
        /// Returns the world point five voxels in front of the grip. TransformPoint already applies
        /// the hand's world scale, so the unscaled voxel size is correct here. Offsets added in
        /// world space, such as RightHook in Animate, must multiply by the model's scale
        /// themselves.
        /// </summary>
        public Vector3 Muzzle(MonsterBody body)
        {
            float vox = Rig.VoxelSize;
            return body[haL].TransformPoint((Grip + new Vector3(0f, 0f, 5f)) * vox);
        }

        public override void OnAttack(Enemy e) { }

        /// <summary>
        /// Plays the shatter sound and two bursts at the enemy position. The debris uses the same
        /// value as the bone colour, and the sparks, 0.2 higher, use the same value as the glow
        /// colour.
        /// </summary>
        public override void OnDeath(Enemy e)
        {
            Sfx.Play(SfxId.Shatter, 0.4f, 0.8f, 0.08f);
            Fx.Burst(FxKind.Debris, e.Position, Hex(0xE6DCC4), 14, 5f, 0.12f, 0.9f, 0.5f);
            Fx.Burst(FxKind.Spark, e.Position + Vector3.up * 0.2f, Hex(0x35F2EA), 8, 3f, 0.16f, 0.5f, 0.2f);
        }

        public override void Vocalize(Enemy e, float volume)
        {
            // A fresh random value in 0.55 to 0.7 is passed on each call, so repeated calls
            // differ.
            Sfx.Play(SfxId.Skitter, volume * 0.8f, Random.Range(0.55f, 0.7f), 0.05f);
        }

        public override void OnReset(MonsterBody b)
        {
            // Clearing every slot also resets SSword, SAim and Collapse's slot-7 flag. A reused
            // body therefore starts unbraced, with the sword hidden, and can play its death debris
            // again.
            for (int i = 0; i < b.State.Length; i++) b.State[i] = 0f;
        }

        // ------------------------------------------------------------- animation

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            // Steps run in a fixed order. First the blend weights, then the torso and head, then
            // the legs, then the bow arm. The left hand's transform is read only after its
            // SolveLimb call, so the grip, draw target, right arm, arrow and strings all use this
            // frame's bow-hand pose.
            float dt = i.Dt;
            // Adding the body's Seed offsets every sine-based idle motion, so separate archers do
            // not move in sync.
            float t = i.Time + b.Seed;
            Transform m = b.Bones[0];
            // The x component of the model's lossy scale stands for uniform scale, with a floor of
            // 0.01. vox is the world size of one voxel and scales world-space offsets such as
            // RightHook.
            float scale = Mathf.Max(0.01f, b.Model.lossyScale.x);
            float vox = Rig.VoxelSize * scale;
            float[] st = b.State;

            if (i.Death >= 0f) { Collapse(b, i.Death, t, scale); return; }

            bool melee = i.Melee;
            // i.Attack is routed by i.Melee. In melee, the ranged cycle atk is -1 and the sword
            // cycle msw carries the attack. Otherwise the reverse holds. Both run from 0 to 1
            // while active.
            float atk = melee ? -1f : i.Attack;   // ranged attack cycle 0..1, or -1
            float msw = melee ? i.Attack : -1f;   // melee strike cycle 0..1, or -1
            bool ranged = atk >= 0f;
            float wind = ProcAnim.SmoothRange(95f, 68f, i.Distance);
            float visible = 1f - i.Spawn;

            // The sword weight eases toward 1 in melee and toward 0 otherwise. It blends the right
            // arm's target, hand rotation and elbow pole, and decides whether the sword is shown.
            st[SSword] = ProcAnim.Damp(st[SSword], melee ? 1f : 0f, 7f, dt);
            float swordT = st[SSword];

            // The aim target is 0 in melee, 1 while shooting, and otherwise half of the
            // distance-driven wind. The rate is 9 while shooting and 3 otherwise, so the bow comes
            // up faster than it goes down.
            float draw = melee ? 0f : ranged ? 1f : wind * 0.5f;
            st[SAim] = ProcAnim.Damp(st[SAim], draw, ranged ? 9f : 3f, dt);
            // The 1.4 factor makes brace reach Smooth01(1) once SAim is about 0.71. The stance,
            // hip yaw and leg spread are all fully braced before the aim finishes.
            float brace = ProcAnim.Smooth01(st[SAim] * 1.4f);  // bow rises once and stays up
            st[SStance] = brace;

            // Phases: pull the string back, then release with a flick and a slight sag
            float phase = 0f;
            // Before the release at atk = 0.86, the draw phase maps atk 0.22 to 0.70 onto 0 to 1.
            // For example, atk = 0.46 gives (0.24 / 0.48) = 0.5, which is fed to Smooth01. After
            // firing, the phase target is 0.
            if (ranged && atk < 0.86f) phase = ProcAnim.Smooth01((atk - 0.22f) / 0.48f);
            bool fired = ranged && atk >= 0.86f;
            // stringPull follows the phase through the body's S1 object. After the release, its
            // second and third arguments switch from 14 and 1 to BowHalf and 0.12.
            float stringPull = b.S1.Step(phase, fired ? BowHalf : 14f, fired ? 0.12f : 1f, dt);
            // anchor is a short pulse that rises over atk 0 to 0.06 and falls over 0.08 to 0.20.
            // It is the moment the right hand visits the quiver.
            float anchor = ranged ? ProcAnim.Smooth01(atk / 0.06f) * (1f - ProcAnim.Smooth01((atk - 0.08f) / 0.12f)) : 0f;
            // release grows over atk 0.08 to 0.20 and moves the right hand from the quiver to the
            // string. It drops to 0 at 0.86.
            float release = ranged && atk < 0.86f ? ProcAnim.Smooth01((atk - 0.08f) / 0.12f) : 0f;
            // flick rises over atk 0.86 to 0.91 and fades over 0.90 to 1.0. It kicks the chest,
            // jaw, bow arm and wisps.
            float flick = fired ? ProcAnim.Smooth01((atk - 0.86f) / 0.05f) * (1f - ProcAnim.Smooth01((atk - 0.9f) / 0.1f)) : 0f;
            st[SFlick] = flick;

            // Head and torso follow the target
            Vector3 focus = i.Target + Vector3.up * 0.2f;
            Vector3 toP = focus - b[chest].position;
            // above is the target's elevation seen from the chest, in degrees, clamped to ±55.
            float above = Mathf.Clamp(Mathf.Atan2(toP.y, new Vector2(toP.x, toP.z).magnitude) * Mathf.Rad2Deg,
                -55f, 55f);

            float breathe = Mathf.Sin(t * 1.3f) * 1.2f;
            float hipTilt = 70f * brace;
            float hipYaw = 18f * brace;
            // aimLift comes from -above, which grows as the target drops below chest level, passed
            // through SmoothRange(22, 42) and scaled by brace.
            float aimLift = ProcAnim.SmoothRange(22f, 42f, -above) * brace;

            float up = -stringPull * 4f + flick * 5f + aimLift * 32f;
            Offset(b, pelvis, new Vector3(0f, -0.012f * brace + Mathf.Sin(t * 0.9f) * 0.004f, 0f)
                              - new Vector3(0f, visible * 0.15f, 0f));
            // A braced archer turns the pelvis 70° in the second angle and the chest a further
            // 18°, so the body stands side-on to the shot. The hit reactions add to the pitch and
            // roll.
            Rot(b, pelvis, b.HitPitch.Value * 0.25f - above * 0.1f * brace, hipTilt,
                b.HitRoll.Value * 0.2f);
            Rot(b, chest, breathe + up + b.HitPitch.Value * 0.3f, hipYaw,
                Mathf.Sin(t * 0.7f) * 1.2f * (1f - brace));

            // The head yaw is clamped to ±105° and then smoothed through S0. The pitch is clamped
            // to ±40° and applied at 80%.
            Vector2 look = LookAngles(b[head], focus);
            float fYaw = Mathf.Clamp(look.x, -105f, 105f);
            float fPitch = Mathf.Clamp(look.y, -40f, 40f);
            float hLat = b.S0.Step(fYaw, 6f, 0.9f, dt);
            Rot(b, head, fPitch * 0.8f + 4f * (1f - brace) + stringPull * 3f, hLat,
                Mathf.Sin(t * 0.5f) * 2f);
            Rot(b, jaw, 6f + Mathf.Sin(t * 1.7f) * 2f + flick * 16f, 0f, 0f);

            // Legs: the stance widens as the bow comes up
            Vector3 anchL = Vector3.Lerp(new Vector3(-2.8f, 0f, 0.5f), new Vector3(0f, 0f, 4.6f), brace) * Rig.VoxelSize;
            Vector3 anchR = Vector3.Lerp(new Vector3(2.8f, 0f, 0.5f), new Vector3(0f, 0f, -4.6f), brace) * Rig.VoxelSize;
            float knee = 82f * brace;
            Vector3 fwd = m.TransformDirection(Quaternion.Euler(0f, 60f * brace, 0f) * Vector3.forward);
            Quaternion pelvisRot = m.rotation * Quaternion.Euler(0f, knee, 0f);
            // The left foot's sole offset lifts both foot targets.
            float sole = Rig.SoleOffset[ftL];
            SolveLimb(b, hipL, m.TransformPoint(anchL + Vector3.up * sole), fwd, scale, pelvisRot);
            SolveLimb(b, hipR, m.TransformPoint(anchR + Vector3.up * sole), fwd, scale, pelvisRot);

            // Arms
            Transform pL = b[shL], pR = b[shR];
            // This is the aim direction from the bow shoulder. When the target is within 0.1 units
            // (squared distance below 0.01), the model's forward is used, because normalising a
            // near-zero vector would give no usable direction.
            Vector3 dir = focus - pL.position;
            if (dir.sqrMagnitude < 0.01f) dir = b.Model.forward;
            dir.Normalize();
            float ownPitch = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            // The pitch is limited to ±80° by rebuilding dir from its horizontal part, scaled by
            // cos 80°, plus the vertical sin of ±80°.
            if (Mathf.Abs(ownPitch) > 80f)
            {
                Vector3 fl = new Vector3(dir.x, 0f, dir.z);
                dir = fl.normalized * Mathf.Cos(80f * Mathf.Deg2Rad)
                    + Vector3.up * Mathf.Sin(Mathf.Sign(ownPitch) * 80f * Mathf.Deg2Rad);
                dir = dir.normalized;
            }

            // Tremble at full draw, kick on release
            float cast = ranged && atk >= 0.56f && atk < 0.86f ? 1f : 0f;
            dir = Quaternion.AngleAxis(Mathf.Sin(t * 23f) * 0.6f * cast + flick * -7f, b.Model.right) * dir;

            Quaternion chestRot = Quaternion.LookRotation(dir, Vector3.up);
            // This is the sum of the forearm and hand bone lengths, which SolveLimb treats as the
            // two arm segments. It is the arm's full reach in world units and scales every arm
            // target below.
            float upperLen = (BoneLen(elL) + BoneLen(haL)) * scale;
            float draw2 = ProcAnim.Smooth01(st[SAim]);
            Vector3 cf = b[chest].forward, cr = b[chest].right;

            // Bow arm reaches out toward the target while drawing
            Vector3 glideFrom = pL.position + Vector3.down * upperLen * 0.9f + cf * upperLen * 0.18f;
            Vector3 glideTo = pL.position + dir * upperLen * 0.97f;
            Vector3 shPos = Vector3.Lerp(glideFrom, glideTo, draw2);
            Quaternion shRot = Quaternion.Slerp(b[chest].rotation, chestRot, draw2);
            Vector3 pole = (Vector3.up * 0.25f + cf * 0.5f - cr * 0.5f).normalized; // elbow clears the limb
            SolveLimb(b, shL, shPos, pole, scale, shRot);

            // Grip and bowstring anchor: right hand draws back to the face and releases
            Transform hand = b[haL];
            // gripPos is where the strings meet at rest, on the z = -3.5 plane. cip is the grip
            // itself. Both are read from the bow hand after it has been solved.
            Vector3 gripPos = hand.TransformPoint((Grip + new Vector3(0f, 0f, -3.5f)) * Rig.VoxelSize);
            Vector3 headPos = b[head].position;
            Vector3 cip = hand.TransformPoint(Grip * Rig.VoxelSize);
            Vector3 bf = hand.forward;
            // The anchor depth is the distance from the grip back past the head along the bow's
            // forward axis, plus 0.04, clamped between 0.32 and 1.15 reach. lipPos lies that far
            // behind the grip and 0.02 lower, beside the face.
            float anchorDepth = Mathf.Clamp(Vector3.Dot(cip - headPos, bf) + 0.04f, 0.32f, upperLen * 1.15f);
            // anchor point by the face, back along the arrow line
            Vector3 lipPos = cip - bf * anchorDepth + Vector3.up * -0.02f;
            // drawTarget is the nock point, moving from the rest position toward the face as
            // stringPull rises. The arrow and both strings follow it.
            Vector3 drawTarget = Vector3.Lerp(gripPos, lipPos, Mathf.Clamp(stringPull, -0.25f, 1.08f));
            Vector3 rh = RightHook * vox;
            Quaternion cipRot = Quaternion.Slerp(b[chest].rotation, chestRot, Mathf.Max(release, draw2 * 0.6f));
            // The quiver reach point is in chest space at (3.2, BowHalf, -5), beside the quiver
            // mouth painted at (3.2, 10, -5.2) in the chest grid.
            Vector3 rhPos = b[chest].TransformPoint(new Vector3(3.2f, BowHalf, -5f) * Rig.VoxelSize);
            Vector3 rhRest = pR.position + Vector3.down * upperLen * 0.9f + cf * upperLen * 0.1f;

            // Right hand: rest, reach to the quiver, then hold the string as it is drawn
            Vector3 rhHold = drawTarget - cipRot * rh;           // where the wrist wants to be
            Vector3 rhGrip = rhPos - cipRot * rh * 0.3f;            // at the quiver
            Vector3 armTarget = Vector3.Lerp(rhRest, rhGrip, anchor);
            if (release > 0f) armTarget = Vector3.Lerp(armTarget, rhHold, release);

            // Follow-through after the release, then back to rest
            if (fired)
            {
                Vector3 hold = lipPos - cipRot * rh;
                Vector3 thrust = hold - bf * upperLen * 0.3f + Vector3.up * upperLen * 0.1f;
                float stab = ProcAnim.Smooth01((atk - 0.86f) / 0.05f);
                float back = ProcAnim.Smooth01((atk - 0.92f) / 0.08f);
                armTarget = Vector3.Lerp(Vector3.Lerp(hold, thrust, stab), rhRest, back);
            }

            // While reaching or drawing, the right elbow is pushed up and back. When anchor and
            // release are both under 0.05, a down-back-outward pole lets the arm hang naturally.
            Vector3 poleR = Vector3.up * 0.8f - cf * 0.6f - bf * 0.35f;
            Vector3 restPole = poleR.normalized;
            if (release < 0.05f && anchor < 0.05f)
            {
                restPole = Vector3.down * 0.3f - cf * 0.5f + cr * 0.4f;
                restPole = restPole.normalized;
            }
            // The sword swing has three key poses relative to the right shoulder: rest (forward,
            // low), high (raised and back) and stab (far forward and down). msw below 0.5 raises,
            // 0.5 to 0.65 strikes, and the rest recovers. For example, msw = 0.575 gives u =
            // Smooth01(0.5) between high and stab.
            if (swordT > 0.01f)
            {
                Vector3 f = b[chest].forward;
                Vector3 up2 = Vector3.up;
                Vector3 hBack = pR.position;
                Vector3 hhRest = hBack + f * upperLen * 0.55f - up2 * upperLen * 0.1f;
                Vector3 hhL = f + up2 * 0.5f;
                Vector3 hUp = hhL.normalized;
                Vector3 hhHigh = hBack + up2 * upperLen * 0.55f - f * upperLen * 0.25f;
                Vector3 hhR = up2 * 0.9f - f * 0.5f;
                Vector3 hDown = hhR.normalized;
                Vector3 hhStab = hBack + f * upperLen * 0.85f - up2 * upperLen * 0.35f;
                Vector3 hStab = (f - up2 * 0.55f).normalized;
                Vector3 hp;
                Vector3 hh;
                if (msw < 0f)
                {
                    hp = hhRest;
                    hh = hUp;
                }
                else if (msw < 0.5f)
                {
                    float u = ProcAnim.Smooth01(msw / 0.5f);
                    hp = Vector3.Lerp(hhRest, hhHigh, u);
                    hh = Vector3.Slerp(hUp, hDown, u);
                }
                else if (msw < 0.65f)
                {
                    float u = ProcAnim.Smooth01((msw - 0.5f) / 0.15f);
                    hp = Vector3.Lerp(hhHigh, hhStab, u);
                    hh = Vector3.Slerp(hDown, hStab, u);
                }
                else
                {
                    float u = ProcAnim.Smooth01((msw - 0.65f) / 0.35f);
                    hp = Vector3.Lerp(hhStab, hhRest, u);
                    hh = Vector3.Slerp(hStab, hUp, u);
                }
                // swordT blends the whole melee pose, including the position, hand facing and
                // elbow pole, over the ranged one, so switching modes eases instead of snapping.
                armTarget = Vector3.Lerp(armTarget, hp, swordT);
                cipRot = Quaternion.Slerp(cipRot, Quaternion.LookRotation(hh, up2), swordT);
                restPole = Vector3.Slerp(restPole, (Vector3.down * 0.4f - f * 0.3f + b[chest].right * 0.6f).normalized,
                    swordT);
            }
            SolveLimb(b, shR, armTarget, restPole, scale, cipRot);
            // The sword is shown at full size once the blend passes 0.15 and is hidden below it.
            b[sword].localScale = swordT > 0.15f ? Vector3.one : Vector3.zero;

            // Arrow and bowstring follow the draw
            Transform arrowBone = b[arrow];
            // The arrow is visible only from atk 0.1 until the release at 0.86. Its origin, the
            // nock, is put at drawTarget in hand space, and its identity rotation keeps the shaft
            // on the hand's +z axis toward the front of the bow.
            bool nocked = ranged && atk >= 0.1f && atk < 0.86f;
            arrowBone.localScale = nocked ? Vector3.one : Vector3.zero;
            arrowBone.localPosition = hand.InverseTransformPoint(drawTarget);
            arrowBone.localRotation = Quaternion.identity;
            // Each string is stretched from its bow tip to the current nock. At rest, drawTarget
            // equals gripPos, so each string spans exactly half the bow.
            AimString(b[stringTop], hand.TransformPoint((Grip + new Vector3(0f, BowHalf, -3.5f)) * Rig.VoxelSize),
                drawTarget, BowHalf, vox, true);
            AimString(b[stringBot], hand.TransformPoint((Grip + new Vector3(0f, -BowHalf, -3.5f)) * Rig.VoxelSize),
                drawTarget, BowHalf, vox, false);

            // Wisps glow with the draw
            float ws = Mathf.Clamp01(stringPull) * 0.9f + flick * 0.9f + st[SAim] * 0.15f;
            Transform[] wisps = { b[wispA], b[wispB], b[wispC] };
            for (int w = 0; w < wisps.Length; w++)
            {
                float pulse = 0.75f + 0.25f * Mathf.Sin(t * (9f + w * 2.3f) + w);
                float sc = Mathf.Max(0.001f, ws * pulse);
                wisps[w].localScale = new Vector3(sc, sc, sc);
                wisps[w].localRotation = Quaternion.Euler(Mathf.Sin(t * 5f + w) * 4f, 0f,
                    Mathf.Sin(t * 4f + w * 1.7f) * 6f);
            }
        }

        // Points and stretches a string bone from the bow tip to the nock
        static void AimString(Transform bone, Vector3 tipWorld, Vector3 nockWorld, float halfVox,
            float vox, bool down)
        {
            // When the tip and nock nearly coincide (under 0.001 apart), the bone keeps its
            // previous pose.
            Vector3 toNock = nockWorld - tipWorld;
            float dist = toNock.magnitude;
            if (dist < 0.001f) return;
            toNock /= dist;
            // LookRotation(side, -want) points the bone's local -y along want. The top bone's line
            // is drawn toward -y, so it uses the direction to the nock as is. The bottom bone's
            // line runs toward +y, so down = false flips it.
            Vector3 want = down ? toNock : -toNock;
            // The roll reference is the parent's forward axis, unless want is within about 18° of
            // it (|dot| > 0.95). Then the parent's right axis is used, so the cross products do
            // not collapse.
            Vector3 refAxis = Mathf.Abs(Vector3.Dot(want, bone.parent.forward)) > 0.95f
                ? bone.parent.right : bone.parent.forward;
            Vector3 side = Vector3.Cross(want, refAxis);
            side = Vector3.Cross(side, want).normalized;
            bone.rotation = Quaternion.LookRotation(side, -want);
            // The painted line is halfVox voxels long, so a y scale of dist / (halfVox * vox)
            // makes it end exactly at the nock. For example, with halfVox 11 and vox 0.07, a dist
            // of 0.77 gives a scale of 1.
            bone.localScale = new Vector3(1f, dist / (halfVox * vox), 1f);
        }

        // ---------------------------------------------------- two-bone IK solve

        void SolveLimb(MonsterBody body, int up, Vector3 target, Vector3 pole, float scale,
            Quaternion endRot)
        {
            Transform shoulder = body[up];
            Transform fore = body[up + 1];
            Transform hand = body[up + 2];

            // Each segment's length is the offset of the next bone in the chain, multiplied by the
            // model's scale.
            float upperLen = BoneLen(up + 1) * scale;
            float foreLen = BoneLen(up + 2) * scale;

            Vector3 origin = shoulder.position;
            Vector3 to = target - origin;
            float dist = to.magnitude;
            // A target at the root is replaced by a tiny downward vector, so dir never divides by
            // zero.
            if (dist < 0.0001f) { to = Vector3.down * 0.001f; dist = 0.001f; }
            Vector3 dir = to / dist;
            // Clamping d keeps the triangle solvable. The wrist stops short of targets beyond
            // 0.999 of full reach, and it never folds tighter than the difference of the segment
            // lengths. For example, with both segments 1 and d = 1.5, a = 2.25 / 3 = 0.75 and h =
            // √(1 - 0.5625) ≈ 0.66.
            float d = Mathf.Clamp(dist, Mathf.Abs(upperLen - foreLen) + 2e-3f, (upperLen + foreLen) * 0.999f);
            float a = (upperLen * upperLen - foreLen * foreLen + d * d) / (2f * d);
            float h = Mathf.Sqrt(Mathf.Max(0f, upperLen * upperLen - a * a));

            // The pole is made perpendicular to the reach direction and sets which side the elbow
            // or knee bends toward. If the pole lies along dir, a cross product with world right
            // takes its place.
            Vector3 p = pole - dir * Vector3.Dot(pole, dir);
            if (p.sqrMagnitude < 1e-4f) p = Vector3.Cross(dir, Vector3.right);
            p.Normalize();

            Vector3 elbow = origin + dir * a + p * h;
            Vector3 wrist = origin + dir * d;

            shoulder.rotation = Hang((elbow - origin).normalized, p);
            fore.rotation = Hang((wrist - elbow).normalized, p);
            hand.rotation = endRot;
        }

        // Bone with +y pointing along `down`, roll following `hint` (anatomically sane limb roll)
        static Quaternion Hang(Vector3 down, Vector3 hint)
        {
            // The roll comes from hint projected off the bone axis, falling back to world forward
            // and then world right when the projection vanishes. LookRotation with up = -down
            // turns the bone's -y axis, along which its child offsets such as (0, -6, 0) extend,
            // toward down.
            Vector3 side = Vector3.ProjectOnPlane(hint, down);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.ProjectOnPlane(Vector3.forward, down);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.ProjectOnPlane(Vector3.right, down);
            return Quaternion.LookRotation(side.normalized, -down);
        }

        /// <summary>
        /// Poses the dying body from death time d. fold eases in over 0 to 0.5 and crumple over 0.2
        /// to 0.9. The sign of DeathDir.x picks the side the body twists and rolls toward.
        /// </summary>
        void Collapse(MonsterBody b, float d, float t, float scale)
        {
            Transform m = b.Bones[0];
            float fold = ProcAnim.Smooth01(d / 0.5f);
            float crumple = ProcAnim.Smooth01((d - 0.2f) / 0.7f);
            float side = b.DeathDir.x >= 0f ? 1f : -1f;
            float upperLen = (BoneLen(elL) + BoneLen(haL)) * scale;

            Offset(b, pelvis, new Vector3(0f, -0.52f * fold, 0f));
            // As fold grows, the pelvis yaw unwinds from 60° to 0° while the hips drop by 0.52.
            Rot(b, pelvis, 6f * fold, 60f - fold * 60f, side * 10f * fold);
            Rot(b, chest, 20f + crumple * 62f, side * crumple * 14f, side * crumple * 10f);
            Rot(b, head, 10f + crumple * 28f, side * -crumple * 30f, side * crumple * 22f);
            Rot(b, jaw, 8f + crumple * 22f, 0f, 0f);

            // Legs fold under the body
            Vector3 h = m.forward;
            // gather grows from 0.5 to 1 with fold and moves the model-space foot targets out to
            // their final spread, for example the left foot from (-0.1, sole, 0.08) to (-0.2,
            // sole, 0.16).
            float gather = 0.5f + 0.5f * fold;
            Quaternion pelvisRot = m.rotation * Quaternion.Euler(0f, 30f * crumple, 0f);
            float sole = Rig.SoleOffset[ftL];
            Vector3 pole = m.forward + m.up * 0.4f;
            SolveLimb(b, hipL, m.TransformPoint(new Vector3(-0.2f * gather, sole, 0.16f * gather)), pole,
                scale, pelvisRot);
            SolveLimb(b, hipR, m.TransformPoint(new Vector3(0.2f * gather, sole, -0.12f * gather)), pole,
                scale, pelvisRot);

            // Arms drop and settle beside the body
            Vector3 rootL = b[shL].position, rootR = b[shR].position;
            // The arms start hanging at 0.9 reach below each shoulder and move to ground goals
            // beside the body as crumple grows. Both hands face the model's forward.
            Vector3 goalL = m.TransformPoint(new Vector3(-0.38f, 0.06f, 0.42f));
            Vector3 goalR = m.TransformPoint(new Vector3(0.4f, 0.06f, -0.2f));
            SolveLimb(b, shL, Vector3.Lerp(rootL + Vector3.down * upperLen * 0.9f, goalL, crumple),
                Vector3.up + h, scale, Quaternion.LookRotation(m.forward, Vector3.up));
            SolveLimb(b, shR, Vector3.Lerp(rootR + Vector3.down * upperLen * 0.9f, goalR, crumple),
                Vector3.up + h, scale, Quaternion.LookRotation(m.forward, Vector3.up));

            // Arrow gone, bowstring relaxed, wisps out
            b[arrow].localScale = Vector3.zero;
            Transform gripBone = b[haL];
            Vector3 grip = gripBone.TransformPoint((Grip + new Vector3(0f, 0f, -3.5f)) * Rig.VoxelSize);
            AimString(b[stringTop], gripBone.TransformPoint((Grip + new Vector3(0f, BowHalf, -3.5f)) * Rig.VoxelSize),
                grip, BowHalf, Rig.VoxelSize * scale, true);
            AimString(b[stringBot], gripBone.TransformPoint((Grip + new Vector3(0f, -BowHalf, -3.5f)) * Rig.VoxelSize),
                grip, BowHalf, Rig.VoxelSize * scale, false);
            foreach (int w in new[] { wispA, wispB, wispC }) b[w].localScale = Vector3.zero;

            // Slot 7 makes this fire once per death, after d passes 0.55. The flag is set even
            // when no player is within 40 units (squared distance 1600), so a far-away death never
            // plays its debris later.
            if (b.State[7] < 0.5f && d > 0.55f)
            {
                b.State[7] = 1f;
                Vector3 debrisAt = b[0].position;
                if (Player.Instance != null && (debrisAt - Player.Instance.Position).sqrMagnitude < 1600f)
                {
                    Fx.Burst(FxKind.Debris, debrisAt + Vector3.up * 0.2f, Hex(0xBDB196), 8, 3f, 0.1f, 0.8f, 0.3f);
                    Sfx.Play(SfxId.Skitter, 0.3f, 0.6f, 0.08f);
                }
            }
        }
    }
}
