/*
 * Two voxel monster species are defined here: each builds a bone hierarchy and paints voxel shapes
 * onto each bone's grid in Build, then drives those bones every frame from a MonsterInput in
 * Animate. The bone indices returned while building are kept in fields, so Build has to run before
 * Animate reads them. AntleredPursuer also looks up its limb bones by name in AfterBake and turns
 * them into LegSpecs, which StepLegs uses while it walks and Die uses while it collapses. Sound
 * and effect hooks play growls or a puff of dust on attack, death and vocalizing.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Tall man-shaped animal with antlers and slab claws. Canted stag-style gait
    /// with an overhanging head, lowered point-first for the charge.</summary>
    [UsedImplicitly]
    public sealed class AntleredPursuer : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by b.Bone in Build and read back in Animate and Die as the targets
        /// of Rot and Offset.
        /// </summary>
        private int root;
        private int pelvis;
        private int chest;
        private int head;
        private int jaw;
        /// <summary>
        /// Created in AfterBake, not Build, because it is resolved from the rig by bone name; Die
        /// indexes it with no null check.
        /// </summary>
        private LegSpec[] limbs;

        /// <summary>
        /// Per-species tuning read by the shared MonsterSpecies code; AshDeacon sets the same
        /// fields with its own values.
        /// </summary>
        public AntleredPursuer()
        {
            Radius = 0.7f;
            HalfHeight = 0.9f;
            AttackRange = 1.4f;
            AttackDuration = 0.9f;
            AttackCooldown = 2.2f;
            Lunge = 1.6f;
            DeathDuration = 1.5f;
            SinkDuration = 1.0f;
            SpawnDuration = 1.1f;
        }

        protected override RigBuilder MakeBuilder()
        {
            return new RigBuilder(0.075f);
        }

        protected override void Build(RigBuilder b)
        {
            // palette
            Color body = Hex(0x231814);
            Color hide = Hex(0x140D0B);
            Color bodyHi = Hex(0x4A2418);
            Color tuft = Hex(0x3A2820);
            Color boneDark = Hex(0x4A3A34);
            Color skullHi = Hex(0xCDBFB2);
            Color skull = Hex(0x9C8E82);
            Color mouth = Hex(0x1A0505);
            Color tooth = Hex(0xE2DBC4);
            Color nail = Hex(0xCFC7B0);
            Color rib = Hex(0xD6D0BE);
            Color ribDark = Hex(0xA89F8A);
            Color antler = Hex(0x141010);
            Color antlerHi = Hex(0x2A2220);
            // Only the eye colour goes through b.Glow, so it is the only colour here treated as
            // emissive.
            Color eyeW = b.Glow(Hex(0xD8DED4));

            // ---- skeleton ----
            root = b.Bone("Root", -1, Vector3.zero);
            // Offsets place each bone relative to its parent, so the pelvis sits 12 up and 6 back
            // from the root and the chest, head and jaw chain forward and upward from it.
            pelvis = b.Bone("Pelvis", root, new Vector3(0f, 12f, -6f));
            chest = b.Bone("Chest", pelvis, new Vector3(0f, 4f, 7f));
            head = b.Bone("Head", chest, new Vector3(0f, 3f, 8f));
            jaw = b.Bone("Jaw", head, new Vector3(0f, -1f, 2f));

            // Each limb is a chain of three bones. FootL's parent is given as hl + 1, which is
            // KneeL only if the builder numbers bones in the order they are created; the limb loop
            // below relies on the same +1 and +2 layout.
            int hl = b.Bone("HipL", pelvis, new Vector3(-3f, -1f, 0f));
            b.Bone("KneeL", hl, new Vector3(0f, -6f, 0f));
            b.Bone("FootL", hl + 1, new Vector3(0f, -5f, 0f));
            int hr = b.Bone("HipR", pelvis, new Vector3(3f, -1f, 0f));
            b.Bone("KneeR", hr, new Vector3(0f, -6f, 0f));
            b.Bone("FootR", hr + 1, new Vector3(0f, -5f, 0f));
            int sl = b.Bone("ShoulderL", chest, new Vector3(-5f, 1f, 3f));
            b.Bone("ElbowL", sl, new Vector3(0f, -8f, 0f));
            b.Bone("HandL", sl + 1, new Vector3(0f, -8f, 0f));
            int sr = b.Bone("ShoulderR", chest, new Vector3(5f, 1f, 3f));
            b.Bone("ElbowR", sr, new Vector3(0f, -8f, 0f));
            b.Bone("HandR", sr + 1, new Vector3(0f, -8f, 0f));

            // Branch captures g by reference, so it draws into whichever grid g holds when it is
            // called, which for the antlers is the head grid.
            var g = b[pelvis];
            void Branch(Vector3 a, Vector3 t, float r0, float r1)
            {
                // Thick branch bases (start radius above 0.5) get the darker antler colour and
                // thin tines get antlerHi; for example 0.9 gives antler and 0.4 gives antlerHi.
                g.Line(a, t, r0, r0 > 0.5f ? antler : antlerHi, r1);
            }

            // ---- pelvis ----
            g.Ellipsoid(0f, 0f, 0f, 3.4f, 3.0f, 4.0f, body);
            VoxelArt.Drips(g, -3, 3, -3, 3, 0, -4, 1, 3, hide, bodyHi, 321, 0.6f);
            g.Grime(0.14f, 321);

            // ---- chest ----
            g = b[chest];
            g.Ellipsoid(0f, 0f, -1f, 4.4f, 4.2f, 6.5f, body);
            g.Ellipsoid(0f, 2.5f, 2f, 4.8f, 3.4f, 3.5f, body);
            // rib tops along the spine
            for (int z = -6; z <= 4; z += 2)
                for (int y = 8; y >= 0; y--)
                {
                    // For each z from -6 to 4 in steps of 2, the inner loop scans down from y = 8
                    // to find the highest filled voxel on the centre line and puts a rib voxel one
                    // above it. z % 4 is 0 for -4, 0 and 4, which get rib, while -6, -2 and 2 give
                    // a nonzero remainder and get ribDark.
                    if (!g.Has(0, y, z)) continue;
                    g.Set(0, y + 1, z, (z % 4 == 0) ? rib : ribDark);
                    break;
                }
            // rib arcs down both flanks
            for (int z = -4; z <= 1; z += 2)
                for (int s = -1; s <= 1; s += 2)
                    VoxelArt.Arc(g, new Vector3(0f, 0f, z), new Vector3(s, 0f, 0f), Vector3.up,
                        4.3f, 4.0f, -55f, 35f, 0.30f, ribDark);
            VoxelArt.Mottle(g, bodyHi, 3.0f, 0.62f, 322);
            VoxelArt.Drips(g, -4, 4, -6, 4, 0, -5, 1, 4, hide, bodyHi, 323, 0.6f);
            VoxelArt.Tufts(g, new Vector3(0f, 0.5f, -0.85f), 2, 0.2f, hide, tuft, 324);
            g.Grime(0.14f, 325);

            // ---- head — bone face, eye sockets, antlers ----
            g = b[head];
            g.Ellipsoid(0f, 1f, 0f, 3.2f, 3.4f, 3.0f, body);
            g.Ellipsoid(0f, 1f, 2.2f, 2.8f, 3.2f, 1.6f, skullHi);
            g.Ellipsoid(0f, 3.5f, 0.5f, 2.6f, 1.5f, 2.6f, skullHi);
            g.Tint(-3, 3, 2, 3, 3, 4, skull);
            // eyes
            g.Box(-2, 2, 3, -1, 2, 3, eyeW);
            g.Box(1, 2, 3, 2, 2, 3, eyeW);
            g.Set(-2, 1, 3, skull);
            g.Set(2, 1, 3, skull);
            g.Set(0, 1, 4, skull);
            // mouth + upper teeth
            g.EraseBox(-2, -2, 2, 2, -1, 5);
            g.Box(-2, 0, 2, 2, 0, 3, mouth);
            // With two's complement, x & 1 is 0 for -2, 0 and 2, so those columns become teeth and
            // -1 and 1 stay dark.
            for (int x = -2; x <= 2; x++) g.Set(x, 0, 3, ((x & 1) == 0) ? tooth : mouth);
            // antlers — -X side
            Branch(new Vector3(-2f, 4f, 0f), new Vector3(-4f, 8f, -1f), 0.9f, 0.7f);
            Branch(new Vector3(-4f, 8f, -1f), new Vector3(-5f, 13f, -2f), 0.7f, 0.4f);
            Branch(new Vector3(-5f, 13f, -2f), new Vector3(-4f, 16f, -1f), 0.4f, 0.00f);
            Branch(new Vector3(-4f, 8f, -1f), new Vector3(-8f, 10f, 0f), 0.5f, 0.0f);
            Branch(new Vector3(-5f, 11f, -2f), new Vector3(-8f, 14f, -3f), 0.4f, 0.0f);
            Branch(new Vector3(-5f, 13f, -2f), new Vector3(-2f, 15f, 0f), 0.3f, 0.0f);
            // antlers — +X side
            Branch(new Vector3(2f, 4f, 0f), new Vector3(5f, 7f, -1f), 0.9f, 0.6f);
            Branch(new Vector3(5f, 7f, -1f), new Vector3(9f, 9f, -2f), 0.6f, 0.3f);
            Branch(new Vector3(9f, 9f, -2f), new Vector3(11f, 12f, -2f), 0.3f, 0.0f);
            Branch(new Vector3(6f, 8f, -1f), new Vector3(6f, 12f, 0f), 0.4f, 0.0f);
            Branch(new Vector3(8f, 9f, -2f), new Vector3(10f, 8f, 1f), 0.3f, 0.0f);
            g.Grime(0.08f, 326);

            // ---- jaw ----
            g = b[jaw];
            g.Box(-2, -3, -1, 2, -1, 2, skullHi);
            g.Box(-1, -1, -1, 1, -1, 1, mouth); // mouth slit
            // The parity test is the reverse of the upper teeth, so lower teeth fill the odd
            // columns -1 and 1 and sit between the upper ones.
            for (int x = -2; x <= 2; x++) g.Set(x, -1, 2, ((x & 1) == 0) ? mouth : tooth); // lower teeth
            g.Tint(-2, -3, -1, 2, -3, 2, skull);
            VoxelArt.Drips(g, -2, 2, -1, 1, -3, -4, 1, 2, hide, body, 327, 0.6f);

            // ---- limbs: two hips + two forelimbs ----
            int[] limbChains = { hl, hr, sl, sr };
            // Walks the four limb roots; each root's elbow or knee is at +1 and its hand or foot
            // at +2, following the order the bones were created in.
            foreach (int lb in limbChains)
            {
                // Forelimbs (shoulders) get longer, thicker upper segments and fists; hind limbs
                // get shorter segments and flat feet.
                bool paw = lb == sl || lb == sr;
                g = b[lb];
                g.Line(Vector3.zero, new Vector3(0f, paw ? -8f : -6f, 0f), paw ? 1.5f : 1.7f, body, 1.2f);
                // Adding lb to the seed gives each limb a different mottle and drip pattern.
                VoxelArt.Mottle(g, bodyHi, 2.5f, 0.65f, lb + 330);
                VoxelArt.Drips(g, -2, 2, -2, 2, -1, -9, 1, 2, hide, body, lb + 340, 0.35f);
                g.Grime(0.14f, lb);
                g = b[lb + 1];
                g.Line(Vector3.zero, new Vector3(0f, paw ? -8f : -5f, 0f), paw ? 1.1f : 1.0f, body, 0.8f);
                // tuft at the joint
                g.Ellipsoid(0f, 0f, 0f, 1.3f, 1.3f, 1.3f, tuft);
                g.Grime(0.14f, lb + 1);
                g = b[lb + 2];
                // A forelimb ends in a fist with three long claws fanned by k * 0.3 in x; a hind
                // limb ends in a longer, lower foot block with shorter claws.
                if (paw)
                {
                    g.Box(-1, -2, -1, 1, 0, 2, boneDark); // fist
                    for (int k = -1; k <= 1; k++)
                        VoxelArt.Claw(g, new Vector3(k, -1.5f, 2f), new Vector3(k * 0.3f, -0.2f, 1f), 2.6f, 0.4f, nail);
                }
                else
                {
                    g.Box(-1, -1, -1, 1, 0, 3, hide);
                    for (int k = -1; k <= 1; k++) VoxelArt.Claw(g, new Vector3(k, -0.5f, 3f), new Vector3(k * 0.3f, -0.2f, 1f), 1.8f, 0.35f, nail);
                }
            }
        }

        protected override void AfterBake()
        {
            // These names have to match the strings passed to b.Bone in Build; Rig.Find is how the
            // baked rig maps back to bone indices.
            int hipL = Rig.Find("HipL");
            int hipR = Rig.Find("HipR");
            int sl = Rig.Find("ShoulderL");
            int sr = Rig.Find("ShoulderR");
            // The list order is left hind, left fore, right hind, right fore, and the third
            // argument steps 0, 0.25, 0.5, 0.75 along it. Die uses the odd positions 1 and 3 to
            // pick out the forelimbs.
            limbs = new[]
            {
                Leg(hipL, new Vector3(-3.5f, 0f, -5f), 0.0f, +1f, 0f, true),
                Leg(sl, new Vector3(-8.5f, 0f, 10f), 0.25f, -1f, -15f, false),
                Leg(hipR, new Vector3(+3.5f, 0f, -5f), 0.5f, +1f, 0f, true),
                Leg(sr, new Vector3(+8.5f, 0f, 10f), 0.75f, -1f, 15f, false),
            };
        }

        /// <summary>Growls when the player is close enough to hear it.</summary>
        public override void OnAttack(Enemy e)
        {
            Player p = Player.Instance;
            // Compares the squared distance with 16 squared (256), which means within 16 units
            // without taking a square root.
            if (p != null && (e.Position - p.Position).sqrMagnitude < 16f * 16f)
                Sfx.Play(SfxId.Growl, 0.5f, UnityEngine.Random.Range(0.8f, 0.95f), 0.05f);
        }
        public override void OnDeath(Enemy e) { Sfx.Play(SfxId.Growl, 0.45f, 0.65f, 0.05f); }
        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Growl, volume * 1.3f, UnityEngine.Random.Range(0.65f, 0.8f), 0.05f);
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;
            // Once i.Death is non-negative, the whole walk and attack pose is skipped and Die
            // poses the body instead.
            if (i.Death >= 0f) { Die(b, i.Death, t); return; }
            float raw = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            // raw is horizontal speed in the body's local frame, with vertical motion ignored.
            float mov = ProcAnim.SmoothRange(0.05f, 1f, raw);
            // The clamp keeps pace between 1 and 1.9: standing still gives 0.9, raised to 1; raw 3
            // gives 1.5; any raw of 5 or more gives 1.9.
            float pace = Mathf.Clamp(0.9f + 0.2f * raw, 1f, 1.9f);
            AdvanceGait(b, pace, dt);
            // b.Phase is scaled by 2π so one full gait cycle is one sine period for swingF and the
            // bob.
            float ph = b.Phase * 6.2831855f;
            float atk = i.Attack;
            // windUp rises and falls over attack time 0 to 0.5 and swing over 0.4 to 0.9, so
            // between 0.4 and 0.5 the snap starts before the lowering has ended.
            float windUp = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01(atk / 0.5f)) : 0f; // lowering into charge
            float swing = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01((atk - 0.4f) / 0.5f)) : 0f; // lunging snap
            // When i.Spawn is 0, sp is 1 and the chest pitch below drops by 30 degrees; when
            // i.Spawn is 1 it adds nothing.
            float sp = 1f - i.Spawn;

            float swingF = Mathf.Sin(ph) * mov;
            // small hip sway and bob with the stride, pushed forward on the swing
            Vector3 gait = new Vector3(
                swingF * 0.03f,
                -Mathf.Abs(Mathf.Cos(ph)) * 0.05f * mov,
                swing * 0.1f);
            Offset(b, pelvis, gait);
            Rot(b, pelvis,
                6f + b.HitPitch.Value * 0.3f,
                swingF * 5f,
                -swingF * 3f + Bank(b, 0.01f, 12f));
            // Sum of a 16-degree forward hunch, a slow breathing sway, a wind-up dip, a snap-back,
            // a hit reaction and the spawn offset. The head reads it back below.
            float chestPitch = 16f
                    + Mathf.Sin(t * 1.5f) * 2f
                    + windUp * 15f
                    - swing * 5f
                    + b.HitPitch.Value * 0.5f
                    - sp * 30f;
            Rot(b, chest, chestPitch,
                -swingF * 7f,
                swingF * 6f + b.HitRoll.Value * 0.4f);
            // head tracks the target, half-cancels the chest pitch and drops antlers-first on the wind-up
            Vector2 look = LookAngles(b[head], i.Target + Vector3.up * 0.5f);
            // S0 and S1 are smoothing state stored on the body, so each instance eases its own yaw
            // and pitch toward the clamped look angles across frames.
            float yaw = b.S0.Step(Mathf.Clamp(look.x, -55f, 55f), 1.6f, 0.9f, dt);
            float pitch = b.S1.Step(Mathf.Clamp(look.y, -30f, 30f), 1.6f, 0.9f, dt);
            // fast side-to-side head shake while lowering into the charge
            float lunge = Mathf.Sin(t * 18f) * 12f * windUp;
            // Taking off half of chestPitch keeps the head from tilting fully with the hunched
            // chest. Yaw tracking is multiplied by (1 - windUp), so at full wind-up the shake
            // alone sets the side-to-side angle.
            Rot(b, head,
                pitch - chestPitch * 0.5f + windUp * 35f + swing * 15f,
                yaw * (1f - windUp) + lunge,
                ProcAnim.Wobble(t * 0.3f, 4f) * 10f + b.HitRoll.Value * 0.3f);
            // The jaw angle is 6 + 16 × mouthOpen plus the attack snap and a slow breathing term,
            // so mouthOpen adds at most 16 degrees.
            float mouthOpen = ProcAnim.SmoothRange(10f, 3f, i.Distance);
            Rot(b, jaw,
                6f + mouthOpen * 16f + swing * 20f + Mathf.Sin(t * 2.4f) * 2f,
                0f, 0f);

            // Leg placement runs last, after the pelvis and chest have been posed for this frame.
            StepLegs(b, limbs, 0.6f, pace, 0.18f, mov, 0.5f, 0f);
        }

        private void Die(MonsterBody b, float death, float t)
        {
            // A DeathDir.x of exactly 0 counts as the positive side.
            float side = b.DeathDir.x >= 0f ? 1f : -1f;
            // A short rise before the fall: it peaks at 8 degrees when death is 0.175 and is back
            // to 0 at 0.35.
            float raise = Mathf.Sin(Mathf.Clamp01(death / 0.35f) * Mathf.PI) * 8f;
            // fall starts at 0.25 and reaches 1 at 0.85, and squaring it eases the start; for
            // example death 0.55 gives 0.5, squared to 0.25.
            float fall = Mathf.Clamp01((death - 0.25f) / 0.6f); fall *= fall;
            // The rise fades out as fall grows, so the root roll ends at 85 degrees toward -side.
            Rot(b, root, 0f, 0f, -side * (raise * (1f - fall) + fall * 85f));
            Rot(b, chest, 10f, 0f, side * 10f * fall);
            Rot(b, head, 25f * fall, 0f, side * 20f * fall);
            Rot(b, jaw, 30f * fall, 0f, 0f);
            for (int k = 0; k < limbs.Length; k++)
            {
                LegSpec s = limbs[k];
                // Each foot target lifts by up to 0.4 as fall grows; forelimbs (odd k) slide 0.5
                // forward and hind limbs 0.3 back.
                Reach(b, in s, s.Neutral + new Vector3(0f, s.Sole + fall * 0.4f,
                    fall * (k % 2 == 1 ? 0.5f : -0.3f)));
            }
        }
    }

    /// <summary>Robed figure with flailing arms, curled horns, ember eyes and a halo ring behind its head.</summary>
    [UsedImplicitly]
    public sealed class AshDeacon : MonsterSpecies
    {
        /// <summary>
        /// Bone indices saved in Build and used in Animate; armL and armR are the shoulder bones,
        /// with elbow at +1 and hand at +2.
        /// </summary>
        private int root;
        private int skirt;
        private int chest;
        private int head;
        private int halo;
        private int armL;
        private int armR;

        public AshDeacon()
        {
            Radius = 0.6f;
            HalfHeight = 1.3f;
            AttackRange = 1.4f;
            AttackDuration = 1.0f;
            AttackCooldown = 2.4f;
            Lunge = 1.0f;
            DeathDuration = 1.6f;
            SinkDuration = 1.0f;
            SpawnDuration = 1.3f;
            // Unlike AntleredPursuer, this species overrides BloodColor with a dull grey-brown.
            BloodColor = new Color(0.2f, 0.18f, 0.16f);
        }

        protected override RigBuilder MakeBuilder()
        {
            return new RigBuilder(0.065f);
        }

        /// <summary>Brighter glow so the ember eyes stand out.</summary>
        protected override float GlowStrength => 2.6f;

        protected override void Build(RigBuilder b)
        {
            // palette
            Color body = Hex(0x1E1918);
            Color bodyHi = Hex(0x110D0D);
            Color ash = Hex(0x2E221E);
            Color rim = Hex(0x3A2E28);
            Color band = Hex(0xD6D0BE);
            Color bandDim = Hex(0xA9A08C);
            Color flesh = Hex(0x0A0707);
            Color horn = Hex(0x2A1E18);
            Color hornTip = Hex(0x4A3A30);
            Color gilt = Hex(0xC9C0AC);
            Color giltDim = Hex(0x9C9482);
            Color crack = Hex(0x6E675A);
            Color rust = Hex(0x3A3230);
            Color ember = b.Glow(Hex(0xFFB020));
            Color emberDim = b.Glow(Hex(0xD0600C));
            Color eye = b.Glow(Hex(0xFF8A20));

            // ---- skeleton ----
            root = b.Bone("Root", -1, Vector3.zero);
            // The halo hangs off the chest, not the head, so it follows chest lean and slump but
            // not head turns.
            skirt = b.Bone("Skirt", root, new Vector3(0f, 15f, 0f));
            chest = b.Bone("Chest", skirt, new Vector3(0f, 7f, 0f));
            head = b.Bone("Head", chest, new Vector3(0f, 12f, 1f));
            halo = b.Bone("Halo", chest, new Vector3(0f, 15f, -4f));
            // As with the other species, ElbowL is parented to armL + 1, which relies on bones
            // being numbered in creation order.
            armL = b.Bone("ShoulderL", chest, new Vector3(-6f, 9f, 0f));
            b.Bone("ElbowL", armL, new Vector3(0f, -9f, 0f));
            b.Bone("HandL", armL + 1, new Vector3(0f, -9f, 0f));
            armR = b.Bone("ShoulderR", chest, new Vector3(6f, 9f, 0f));
            b.Bone("ElbowR", armR, new Vector3(0f, -9f, 0f));
            b.Bone("HandR", armR + 1, new Vector3(0f, -9f, 0f));

            // ---- skirt: bell narrowing upward, ragged hem ----
            var g = b[skirt];
            // The loop variable z is written into the second (vertical) coordinate of Set and y
            // into the third, so each pass fills one horizontal elliptical slice of the bell.
            for (int z = SkirtTop; z <= SkirtBottom; z++)
            {
                // u goes from 0 at SkirtTop (-15) to 1 at SkirtBottom (7), so the slices narrow
                // from radii 8 by 6.5 at -15 to 4.2 by 3.4 at 7. The 0.8 power makes the narrowing
                // quicker near -15.
                float u = (z - SkirtTop) / (float)(SkirtBottom - SkirtTop);
                float rx = Mathf.Lerp(8f, 4.2f, Mathf.Pow(u, 0.8f));
                float rz = Mathf.Lerp(6.5f, 3.4f, Mathf.Pow(u, 0.8f));
                for (int x = -9; x <= 9; x++)
                    for (int y = -8; y <= 8; y++)
                    {
                        float nx = x / rx, ny = y / rz;
                        // Keeps only cells inside the ellipse for this slice.
                        if (nx * nx + ny * ny > 1f) continue;
                        // The hem rows below -11 are cut per column: cut = -15 + (int)(hash × 5),
                        // so a hash of 0.5 gives -13 and that column loses rows -15 and -14, which
                        // makes the edge ragged.
                        if (z < -11)
                        {
                            int cut = -15 + (int)(VoxelArt.Hash(x, y, 201) * 5f);
                            if (z < cut) continue;
                        }
                        // sin(7a) gives seven stripe periods around the bell; values above 0.55
                        // pick bodyHi, below -0.6 pick ash, and the band in between stays body.
                        float a = Mathf.Atan2(y, x);
                        // two stripe tones on a periodic angle
                        bool hiT = Mathf.Sin(a * 7f) > 0.55f;
                        bool loT = Mathf.Sin(a * 7f) < -0.6f;
                        Color col = hiT ? bodyHi : (loT ? ash : body);
                        g.Set(x, z, y, col);
                    }
            }
            g.Grime(0.12f, 202);

            // ---- chest ----
            g = b[chest];
            g.Ellipsoid(0f, 4f, 0f, 4.6f, 6.0f, 3.6f, body);
            g.Ellipsoid(0f, 9f, -0.5f, 6.5f, 2.6f, 3.8f, body);
            // collar ring
            VoxelArt.Arc(g, new Vector3(0f, 10.5f, -0.5f), Vector3.right, Vector3.forward, 3.4f, 3.0f, 0f, 360f, 0.9f,
                rim);
            // opening in the chest: ember glow behind a ladder of bone bars
            g.EraseBox(-2, 2, 2, 2, 8, 5);
            // After the EraseBox hollows the opening, this fills its back wall at z = 1; the bars
            // at z = 2 then sit in front of it.
            g.Box(-2, 2, 1, 2, 8, 1, emberDim);
            g.Box(0, 2, 2, 0, 8, 2, band);
            // Horizontal bars at y = 3, 5 and 7 on both sides of the centre bar at x = 0 make the
            // ladder.
            for (int y = 3; y <= 7; y += 2)
            {
                g.Box(-2, y, 2, -1, y, 2, band);
                g.Box(1, y, 2, 2, y, 2, band);
            }
            // Drawn after the dim back wall, so the bright core replaces it at y 4 to 6.
            g.Box(-1, 4, 1, 1, 6, 1, ember);
            // two banded strips running down the front
            for (int side = -1; side <= 1; side += 2)
                for (int y = 9; y >= -14; y--)
                {
                    // fz stays 3.4 (rounded to 3) down to y = 2 and then moves forward by 0.12 per
                    // row, reaching 5.32 (rounded to 5) at y = -14, so the strips lean out toward
                    // the bottom.
                    float fz = 3.4f + Mathf.Max(0f, (2 - y) * 0.12f);
                    g.Set(side * 3, y, Mathf.RoundToInt(fz), (y & 1) == 0 ? band : bandDim);
                }
            VoxelArt.Drips(g, -6, 6, -4, 4, 8, 4, 1, 4, bodyHi, ash, 203, 0.4f);
            g.Grime(0.10f, 204);

            // ---- head — pale mask, ember eyes, curled horns ----
            g = b[head];
            g.Line(new Vector3(0, -3, -1), new Vector3(0, 0, 0f), 1.2f, bodyHi, -1f); // neck
            g.Ellipsoid(0f, 2.0f, 0.5f, 2.6f, 3.0f, 2.8f, band);
            g.Ellipsoid(0f, 0f, 1.5f, 1.8f, 1.4f, 1.8f, bandDim);
            for (int side = -1; side <= 1; side += 2)
            {
                // Fills a dark socket block beside the face centre, then puts the glowing eye
                // voxel in it.
                g.Box(side, 2, 3, side * 2, 3, 3, flesh);
                g.Set(side, 2, 3, eye);
                Vector3[] path =
                {
                    new Vector3(side * 2, 4f, 0f),
                    new Vector3(side * 4.5f, 5.5f, -1f),
                    new Vector3(side * 6.5f, 8f, -0.5f),
                    new Vector3(side * 6.8f, 11f, 1f),
                    new Vector3(side * 5.6f, 13f, 2.5f),
                };
                // Five points make four segments, and each segment tapers from radii[k] to
                // radii[k+1], so a horn goes from 1.4 at the skull to 0.15 at the tip; only the
                // last segment (k = 3) uses hornTip.
                float[] radii = { 1.4f, 1.2f, 0.9f, 0.6f, 0.15f };
                for (int k = 0; k + 1 < path.Length; k++)
                    g.Line(path[k], path[k + 1], radii[k], k >= 3 ? hornTip : horn, radii[k + 1]);
            }
            // nose + mouth with teeth
            g.Set(0, 1, 3, flesh);
            g.Box(-1, -1, 3, 1, -1, 3, flesh);
            // Only x = 0 passes the parity test, so one pale tooth sits between two dark gaps.
            for (int x = -1; x <= 1; x++) g.Set(x, -1, 3, (x & 1) == 0 ? band : flesh);
            g.Grime(0.06f, 205);

            // ---- halo ring with side lugs, cracks and a broken gap ----
            g = b[halo];
            for (int x = -11; x <= 11; x++)
                for (int y = -11; y <= 11; y++)
                {
                    // Cells whose distance from the centre is between 8.6 and 10.6 form the ring,
                    // two voxels deep in z; the outer part beyond 10 uses the dimmer gilt.
                    float r = Mathf.Sqrt(x * x + y * y);
                    if (r < 8.6f || r > 10.6f) continue;
                    for (int z = 0; z <= 1; z++)
                        g.Set(x, y, z, r > 10f ? giltDim : gilt);
                }
            // A spike above the ring and a shorter one below it, both tapering from the ring
            // outward.
            g.Line(new Vector3(0f, 10f, 0f), new Vector3(0f, 14f, 0f), 1.1f, gilt, 0.2f);
            g.Line(new Vector3(0f, -10f, 0f), new Vector3(0f, -12f, 0f), 0.9f, giltDim, 0.3f);
            // Blocks from x = ±10 to ±12 at y -1 to 1 stick out of the ring at each side as lugs.
            for (int side = -1; side <= 1; side += 2)
                g.Box(side * 10, -1, 0, side * 12, 1, 1, rust);
            for (int k = 0; k < 4; k++)
            {
                // The four crack angles are 30, 127, 224 and 321 degrees. Adding r × 0.05 radians
                // bends each crack slightly as it crosses the ring.
                float a = (k * 97f + 30f) * Mathf.Deg2Rad;
                for (float r = 8.6f; r <= 10.6f; r += 0.5f)
                    g.Set(Mathf.RoundToInt(Mathf.Cos(a + r * 0.05f) * r), Mathf.RoundToInt(Mathf.Sin(a + r * 0.05f) * r), 1, crack);
            }
            // Erases the z = 1 layer of the ring between 200 and 212 degrees in 2-degree steps,
            // which opens the gap.
            for (float s = 200f; s <= 212f; s += 2f)
                for (float r = 8.6f; r <= 10.6f; r += 0.5f)
                    g.Erase(Mathf.RoundToInt(Mathf.Cos(s * Mathf.Deg2Rad) * r), Mathf.RoundToInt(Mathf.Sin(s * Mathf.Deg2Rad) * r), 1);
            VoxelArt.Mottle(g, giltDim, 2.5f, 0.66f, 206);

            // ---- arms: draped upper arm, bony forearm and fingers ----
            foreach (int arm in new[] { armL, armR })
            {
                // Each arm repeats the three-bone layout: the shoulder gets a padded upper arm, +1
                // a thin forearm, and +2 a palm with fingers.
                g = b[arm];
                g.Ellipsoid(0f, -1f, 0f, 2.2f, 2.2f, 2.2f, body);
                g.Line(Vector3.zero, new Vector3(0f, -9f, 0f), 1.6f, body, 2f);
                VoxelArt.Drips(g, -2, 2, -2, 2, -6, -10, 1, 4, bodyHi, ash, arm, 0.7f);
                g.Grime(0.1f, arm);
                g = b[arm + 1];
                g.Line(Vector3.zero, new Vector3(0f, -9f, 0f), 0.7f, band, 0.6f);
                // A zero start radius paired with -1 gives a thin second strand beside the main
                // forearm bone.
                g.Line(new Vector3(1f, -1f, 0f), new Vector3(1f, -8f, 0f), 0.0f, bandDim, -1f); // second bone
                g = b[arm + 2];
                g.Box(-1, -2, 0, 1, 0, 1, band); // palm
                // fingers
                for (int k = -1; k <= 2; k++)
                {
                    // k from -1 to 2 gives offsets -1.65, -0.55, 0.55 and 1.65, four fingers set
                    // evenly about the centre; each is bent in two segments that spread outward by
                    // the 1.5 and 1.6 multipliers.
                    float ox = (k - 0.5f) * 1.1f;
                    g.Line(new Vector3(ox, -2f, 0.5f), new Vector3(ox * 1.5f, -6f, 1.5f), 0f, band, -1f);
                    g.Line(new Vector3(ox * 1.5f, -6f, 1.5f), new Vector3(ox * 1.6f, -8f, 2.5f), 0f, bandDim, -1f);
                }
            }
        }

        /// <summary>Low growl when the player is close enough to hear it.</summary>
        public override void OnAttack(Enemy e)
        {
            Player p = Player.Instance;
            // Hearing range is 18 units here, compared as a squared distance (324).
            if (p != null && (e.Position - p.Position).sqrMagnitude < 18f * 18f)
                Sfx.Play(SfxId.Growl, 0.3f, 0.5f, 0.05f);
        }
        public override void OnDeath(Enemy e)
        {
            Sfx.Play(SfxId.Shatter, 0.3f, 0.6f, 0.05f);
            // The dust puff starts 1.2 above the feet and uses a grey close to BloodColor.
            Fx.Burst(FxKind.Puff, e.FeetPosition + Vector3.up * 1.2f,
                new Color(0.25f, 0.23f, 0.21f), 14, 2f, 0.5f, 1.2f, 0.6f);
        }
        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Growl, volume * 0.9f, UnityEngine.Random.Range(0.4f, 0.5f), 0.03f);
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;
            float atk = i.Attack;
            // The wind-up uses the raw attack value with no rescale, so its rise and fall covers
            // attack 0 to 1.
            float windUp = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01(atk)) : 0f; // arms pulling back
            // recoil is 1 when i.Spawn is 0 and 0 when it is 1; like windUp, it pulls the chest
            // back and raises the arms overhead.
            float recoil = 1f - i.Spawn;
            float death = i.Death;
            bool dying = death >= 0f;
            // limp stays 0 while alive and eases up once i.Death is non-negative, with death / 1.2
            // as its input.
            float limp = dying ? ProcAnim.Smooth01(death / 1.2f) : 0f;

            // bell sway, fading out and sinking as it collapses
            float sway = Mathf.Sin(t * 1.4f) * 0.04f * (1f - limp);
            // The idle sway is multiplied by (1 - limp), so it fades as the body sinks up to 0.9
            // lower.
            Offset(b, skirt, new Vector3(0f, sway - limp * 0.9f, 0f));

            // Forward local speed times 3, limited to -8..10 degrees; the skirt tilts half of it
            // one way and the chest and arms take it the other way.
            float lean = Mathf.Clamp(b.LocalVelocity.z * 3f, -8f, 10f);
            Rot(b, skirt,
                -lean * 0.5f + Mathf.Sin(t * 0.9f) * 1.5f + b.HitPitch.Value * 0.2f,
                0f,
                Mathf.Sin(t * 0.7f) * 1.5f + Bank(b, 0.008f, 8f) + b.HitRoll.Value * 0.2f);
            // At limp 1 the skirt is squashed to 0.45 of its height.
            b[skirt].localScale = new Vector3(1f, 1f - limp * 0.55f, 1f);

            // chest leans with movement, pulls back on the wind-up and slumps on death;
            // its scale undoes the skirt's squash
            Rot(b, chest,
                lean + 6f - windUp * 10f - recoil * 20f + limp * 35f,
                0f,
                Mathf.Sin(t * 0.8f) * 2f);
            // The max with 0.45 matches the smallest skirt scale, so at limp 1 the chest's y scale
            // is 1 / 0.45 ≈ 2.22 and its product with the parent's 0.45 is 1.
            b[chest].localScale = new Vector3(1f, 1f / Mathf.Max(0.45f, 1f - limp * 0.55f), 1f);

            // head follows the target until it dies
            Vector2 look = LookAngles(b[head], i.Target + Vector3.up * 1f);
            // Both look terms are multiplied by this, so on death the head stops tracking and the
            // yaw eases back to 0 through S0.
            float lookWeight = dying ? 0f : 1f;
            Rot(b, head,
                Mathf.Clamp(look.y, -30f, 30f) * 0.6f * lookWeight - windUp * 15f + limp * 30f,
                b.S0.Step(Mathf.Clamp(look.x, -50f, 50f) * lookWeight, 0.8f, 1f, dt),
                Mathf.Sin(t * 0.5f) * 4f);
            // halo trembles during the wind-up and tips away on death
            Rot(b, halo,
                Mathf.Sin(t * 13f) * 0.6f * windUp - limp * 40f,
                0f,
                Mathf.Sin(t * 0.3f) * 1.5f + limp * 25f);

            // arms flail idly, swing overhead on the wind-up or spawn, and drop on death
            for (int side = -1; side <= 1; side += 2)
            {
                int a = side < 0 ? armL : armR;
                float flail = Mathf.Sin(t * 1.1f + side) * 8f;
                // Idle angle is -18 plus flail minus lean; the overhead pose is -150 with a small
                // fast shake. Whichever of windUp and recoil is larger picks the blend, so a full
                // wind-up gives about -150.
                float reach = Mathf.Lerp(-18f + flail - lean, -150f + Mathf.Sin(t * 6f + side) * 6f,
                    Mathf.Max(windUp, recoil));
                // The death blend pulls the arm toward -10 regardless of the pose it came from,
                // and the side term spreads both arms further out at wind-up and on death.
                Rot(b, a, Mathf.Lerp(reach, -10f, limp), 0f, side * (14f + windUp * 20f + limp * 10f));
                Rot(b, a + 1, -25f - Mathf.Sin(t * 1.3f + side) * 8f - windUp * 10f, 0f, 0f);
                Rot(b, a + 2, -10f + Mathf.Sin(t * 2.1f + side * 2f) * 10f, 0f, side * 6f);
            }
        }

        // vertical extent of the skirt grid
        const int SkirtTop = -15;
        /// <summary>
        /// Used as bounds of the vertical loop in Build; the loop runs from -15 up to 7.
        /// </summary>
        const int SkirtBottom = 7;
    }
}
