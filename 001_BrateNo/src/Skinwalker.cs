/*
 * Defines a four-legged monster species. The constructor sets its size and timing values, and
 * Build places a 17-bone rig and paints voxel shapes onto each bone. AfterBake finds the hip and
 * shoulder bones by name to build the leg specs. Animate then poses the body each frame from the
 * input's time, attack, spawn and death values. Animate and Die read limbs, which only AfterBake
 * fills, so AfterBake must run first. Body State slots 4 and 5 act as one-shot latches for the
 * bite impact and the death landing, and OnReset clears them.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Skinwalker: a four-legged, dire-wolf shaped monster with a hinged jaw.
    /// Procedural diagonal gait, bite attack with a ground ring, sideways collapse on death.
    ///
    /// Bone layout (17 bones):
    /// • 0–4    Root/Pelvis/Chest/Head/Jaw
    /// • 5–7    HipL/KneeL/FootL, 8–10 HipR/KneeR/FootR — hind legs
    /// • 11–13  ShoulderL/ElbowL/HandL, 14–16 ShoulderR/ElbowR/HandR — front legs
    /// </summary>
    public sealed class Skinwalker : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by b.Bone in Build; Animate and Die pose the body through them.
        /// </summary>
        int root, pelvis, chest, head, jaw;
        /// <summary>
        /// Filled in AfterBake in the order hind-left, front-left, hind-right, front-right, so
        /// indices 1 and 3 are the front legs, which the bracing loop in Animate and the k % 2 test
        /// in Die rely on.
        /// </summary>
        LegSpec[] limbs;

        public Skinwalker()
        {
            Radius = 0.85f;
            HalfHeight = 1f;
            AttackRange = 1.3f;
            AttackDuration = 1f;
            AttackCooldown = 2.4f;
            Lunge = 1.2f;
            DeathDuration = 1.5f;
            SinkDuration = 1f;
            SpawnDuration = 1.2f;
        }

        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.08f); }

        protected override void Build(RigBuilder b)
        {
            Color skin = Hex(0x3A291D), darker = Hex(0x231810), hair = Hex(0x54402D);
            Color claw = Hex(0x5E4A40), fang = Hex(0xE2DBC4), bone = Hex(0xC4A495);
            Color stone = Hex(0x1E0505), muzzle = Hex(0x977A6D), gum = Hex(0x6E2424), nail = Hex(0x161210), eye = b.Glow(Hex(0xC9D2C4));

            root = b.Bone("Root", -1, new Vector3(0, 0, 0));
            pelvis = b.Bone("Pelvis", root, new Vector3(0, 13, -4));
            chest = b.Bone("Chest", pelvis, new Vector3(0, 4, 4));
            head = b.Bone("Head", chest, new Vector3(0, 4, 7));
            jaw = b.Bone("Jaw", head, new Vector3(0, -1, 2));
            // Knee and foot are parented to hl + 1, which assumes Bone hands out consecutive
            // indices; the leg painting loop below uses the same li, li + 1, li + 2 pattern.
            int hl = b.Bone("HipL", pelvis, new Vector3(-4, -1, 0));
            b.Bone("KneeL", hl, new Vector3(0, -6, 0));
            b.Bone("FootL", hl + 1, new Vector3(0, -5, 0));
            int hr = b.Bone("HipR", pelvis, new Vector3(4, -1, 0));
            b.Bone("KneeR", hr, new Vector3(0, -6, 0));
            b.Bone("FootR", hr + 1, new Vector3(0, -5, 0));
            int sl = b.Bone("ShoulderL", chest, new Vector3(-7, 4, 3));
            b.Bone("ElbowL", sl, new Vector3(0, -10, 0));
            b.Bone("HandL", sl + 1, new Vector3(0, -10, 0));
            int sr = b.Bone("ShoulderR", chest, new Vector3(7, 4, 3));
            b.Bone("ElbowR", sr, new Vector3(0, -10, 0));
            b.Bone("HandR", sr + 1, new Vector3(0, -10, 0));

            var p = b[pelvis];
            p.Ellipsoid(0, 0, 0, 4.5f, 3.5f, 4f, skin);
            // Hangs a one-voxel fringe column under the pelvis at each x and at z = -3, -1, 1, 3;
            // the length comes from H(x, z, 31) * 3 truncated, so if H gives 0.7 the column runs
            // from y = -5 to -3.
            for (int x = -4; x <= 4; x++)
                for (int z = -3; z <= 3; z += 2)
                {
                    int by = -3 - (int)(H(x, z, 31) * 3);
                    p.Box(x, by, z, x, -3, z, darker);
                }
            p.Grime(0.14f, 31);

            var c = b[chest];
            c.Ellipsoid(0, 1, 1, 6.5f, 5.5f, 6f, skin);
            c.Ellipsoid(0, 4, -1, 5f, 3f, 4f, darker);
            c.Tint(-4, -3, 4, 4, 2, 7, hair);
            for (int x = -5; x <= 5; x++)
                for (int z = -2; z <= 5; z += 2)
                {
                    int by = -5 - (int)(H(x, z, 32) * 4);
                    // Chest fringe alternates skin and darker by x parity, with an extra H-based
                    // drop of up to four voxels.
                    c.Box(x, by, z, x, -4, z, ((x & 1) == 0) ? skin : darker);
                }
            c.Grime(0.14f, 32);

            var h = b[head];
            h.Ellipsoid(0, 1, 0, 3.8f, 3.8f, 3.4f, skin);
            h.Ellipsoid(0, 1, 2.6f, 3f, 3.2f, 1.6f, bone);
            h.Tint(-3, 3, 2, 3, 3, 5, muzzle);
            h.Box(-2, 2, 4, -1, 2, 4, eye);
            h.Box(1, 2, 4, 2, 2, 4, eye);
            h.Set(0, 1, 5, muzzle);
            // Carves the mouth cavity out of the head ellipsoids, then lays gums and an upper
            // tooth row at y = 0, z = 4, where even x gets fang and odd x gets stone.
            h.EraseBox(-3, -3, 1, 3, -1, 5);
            h.Box(-3, 0, 3, 3, 0, 4, gum);
            for (int x = -3; x <= 3; x++) h.Set(x, 0, 4, ((x & 1) == 0) ? fang : stone);
            h.Set(-3, 1, 3, fang);
            h.Set(3, 1, 3, fang);
            h.Grime(0.08f, 33);

            var j = b[jaw];
            j.Box(-3, -3, -1, 3, -1, 2, bone);
            j.Box(-2, -1, -1, 2, -1, 1, stone);
            // Lower teeth use the opposite parity (odd x gets fang), so upper and lower fangs
            // interleave when the jaw closes.
            for (int x = -3; x <= 3; x++) j.Set(x, -1, 2, ((x & 1) == 0) ? stone : fang);
            j.Box(-2, -4, -1, 2, -4, 1, skin);
            j.Tint(-3, -3, -1, 3, -3, 2, muzzle);

            // Each leg paints three segments: li is the upper segment, li + 1 the middle and li +
            // 2 the paw.
            foreach (int li in new int[] { hl, hr, sl, sr })
            {
                bool front = li == sl || li == sr;
                var u = b[li];
                // Segment length matches the child bone offsets: -10 for front legs and -6 for the
                // hind thigh (then -5 for the shin below).
                u.Line(Vector3.zero, new Vector3(0, front ? -10 : -6, 0), front ? 1.6f : 1.8f, skin, front ? 1.3f : 1.4f);
                for (int k = 0; k < 4; k++)
                    u.Line(new Vector3(0, -2 - k * 2, -1), new Vector3(0, -4 - k * 2, -3), 0, darker, -1f);
                u.Grime(0.14f, li);

                u = b[li + 1];
                u.Line(Vector3.zero, new Vector3(0, front ? -10 : -5, 0), front ? 1.3f : 1.3f, skin, 1);
                u.Grime(0.14f, li + 1);

                u = b[li + 2];
                if (front)
                {
                    u.Box(-2, -2, -1, 2, 0, 2, claw);
                    u.Box(-2, -2, 2, 2, -1, 3, claw);
                    for (int k = -2; k <= 2; k += 2) u.Set(k, -2, 3, nail);
                    u.Tint(-2, -1, -1, 2, 0, 2, darker);
                }
                else
                {
                    u.Box(-2, -1, -1, 2, 0, 3, darker);
                    u.Box(-2, -1, 3, 2, -1, 4, claw);
                    for (int k = -2; k <= 2; k += 2) u.Set(k, -1, 4, nail);
                }
            }
        }

        protected override void AfterBake()
        {
            int hl = Rig.Find("HipL"), hr = Rig.Find("HipR");
            int sl = Rig.Find("ShoulderL"), sr = Rig.Find("ShoulderR");
            // The third argument steps by 0.25 in list order, spacing the four legs a quarter
            // cycle apart with each hind leg half a cycle from its mate.
            limbs = new LegSpec[]
            {
                Leg(hl, new Vector3(-4.5f, 0, -4), 0, +1, 0.0f, true),
                Leg(sl, new Vector3(-8, 0, 8), 0.25f, -1, 0f, false),
                Leg(hr, new Vector3(4.5f, 0, -4), 0.5f, +1, 0.0f, true),
                Leg(sr, new Vector3(8, 0, 8), 0.75f, -1, 0f, false),
            };
        }

        public override void OnAttack(Enemy e)
        {
            // Growls only if the player is within 16 units; squared distances avoid a square root.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 16f * 16f)
                Sfx.Play(SfxId.Growl, 0.55f, UnityEngine.Random.Range(0.75f, 0.9f), 0.05f);
        }

        public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Growl, 0.45f, 0.6f, 0.05f);
        public override void Vocalize(Enemy e, float volume) => Sfx.Play(SfxId.Growl, volume * 1.3f, UnityEngine.Random.Range(0.6f, 0.75f), 0.05f);

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;

            // Death takes over the whole pose and skips gait, attack and footstep logic.
            if (i.Death >= 0) { Die(b, i.Death, t); return; }

            float spd = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float locomotion = ProcAnim.SmoothRange(0.05f, 0.8f, spd);
            // Cadence is 0.7 + 0.2 × speed clamped to 0.8–1.3: standing still gives 0.8, and speed
            // 3 or more gives 1.3.
            float cadence = Mathf.Clamp(0.7f + 0.2f * spd, 0.8f, 1.3f);
            // Captured before AdvanceGait so the footstep check below can tell whether a plant
            // point was crossed this frame.
            float prevGait = b.Phase;

            AdvanceGait(b, cadence, dt);

            float drive = b.Phase * (Mathf.PI * 2f);
            float a = i.Attack;
            // A negative Attack means no attack. Wind-up ramps over 0–0.45, strike over 0.45–0.6
            // and recovery over 0.7–1.0.
            float wind = a >= 0 ? ProcAnim.Smooth01(a / 0.45f) : 0;
            float strike = a >= 0 ? ProcAnim.Smooth01((a - 0.45f) / 0.15f) : 0;
            float recover = a >= 0 ? ProcAnim.Smooth01((a - 0.7f) / 0.3f) : 0;
            // Bite peaks at the end of the wind-up and fades during the strike. Swing rises with
            // the strike and fades during recovery.
            float bite = wind * (1 - strike), swing = strike * (1 - recover);
            // Inverted, so spawn is 1 when i.Spawn is 0 and 0 when it is 1.
            float spawn = 1 - i.Spawn;

            // Fires the impact once per attack after 0.55, latched by State[4]; the latch is
            // released only once Attack goes negative.
            if (a >= 0 && b.State[4] < 0.5f && a > 0.55f)
            {
                b.State[4] = 1f;
                // The impact point is 1.3 units ahead of the root in its local space; the effects
                // play only if the player is within 25 units.
                Vector3 at = b[0].TransformPoint(new Vector3(0, 0, 1.3f));
                if (Player.Instance != null && (at - Player.Instance.Position).sqrMagnitude < 25f * 25f)
                {
                    Fx.Ring(at, new Color(0.2f, 0.17f, 0.13f), 2.2f, 20, 0.5f);
                    Fx.Burst(FxKind.Debris, at, new Color(0.15f, 0.12f, 0.09f), 10, 5, 0.14f, 0.7f, 0.6f);
                    Sfx.Play(SfxId.Thud, 0.6f, 0.8f, 0.08f);
                }
            }
            if (a < 0) b.State[4] = 0f;

            float bob = Mathf.Sin(drive) * locomotion;
            // Dips the pelvis twice per gait cycle, at the peaks of |cos|.
            float step = -Mathf.Abs(Mathf.Cos(drive)) * 0.05f * locomotion;
            Offset(b, pelvis, new Vector3(bob * 0.04f, step + bite * 0.25f - swing * 0.12f, 0));
            Rot(b, pelvis,
                8 - bite * 45f + swing * 18f + b.HitPitch.Value * 0.3f,
                bob * 6f, -bob * 4f + Bank(b, 0.01f, 10f));

            float breathe = Mathf.Sin(t * 1.4f) * 2.5f;
            Rot(b, chest, 12 + breathe - bite * 25f + swing * 22f + b.HitPitch.Value * 0.5f - spawn * 30f,
                -bob * 8f, bob * 7f + b.HitRoll.Value * 0.4f);

            var aim = LookAngles(b[head], i.Target + Vector3.up * 0.6f);
            // Head aim is clamped to ±55° yaw and ±30° pitch, then eased through the S0 and S1
            // steppers so it lags behind the target.
            float yaw = b.S0.Step(Mathf.Clamp(aim.x, -55, 55), 1.4f, 0.9f, dt);
            float pitch = b.S1.Step(Mathf.Clamp(aim.y, -30, 30), 1.4f, 0.9f, dt);
            Rot(b, head, pitch - 10 + bite * 20f, yaw,
                ProcAnim.Wobble(t * 0.3f, 4) * 12f + b.HitRoll.Value * 0.3f);

            // The edges run high to low (10 then 3), the reverse of the locomotion ramp, so the
            // jaw's gape follows the distance to the target in the opposite direction.
            float gape = ProcAnim.SmoothRange(10f, 3f, i.Distance);
            Rot(b, jaw, 5 + gape * 14f + bite * 22f + Mathf.Sin(t * 2.2f) * 2f, 0, 0);

            StepLegs(b, limbs, 0.68f, cadence, 0.16f, locomotion, 0.4f, 0f);

            // A footstep thud plays when either front leg (phase offsets 0.25 and 0.75) plants
            // this frame, only at locomotion above 0.5 and with the player within 14 units.
            if (locomotion > 0.5f &&
                (ProcAnim.Planted(prevGait + 0.25f, b.Phase + 0.25f) ||
                 ProcAnim.Planted(prevGait + 0.75f, b.Phase + 0.75f)) &&
                Player.Instance != null && (b.Model.position - Player.Instance.Position).sqrMagnitude < 14f * 14f)
                Sfx.Play(SfxId.Thud, 0.12f, 1.3f, 0.15f);

            float bracing = Mathf.Max(bite, spawn);
            // Only the front legs (limbs 1 and 3) move. sd is -1 for the left leg and +1 for the
            // right.
            if (bracing > 0.01f || swing > 0.01f)
                for (int k = 1; k <= 3; k += 2)
                {
                    var m = limbs[k];
                    float sd = (k == 1) ? -1f : 1f;
                    Vector3 rest = m.Neutral + Vector3.up * m.Sole;
                    Vector3 lunge = new Vector3(sd * 0.5f, 2.6f, 0.4f);
                    // During spawn the lunge becomes a pawing motion, with height oscillating by
                    // ±0.3 at sin(t·10).
                    if (spawn > 0.01f) lunge = new Vector3(sd * 0.7f, 1.9f + Mathf.Sin(t * 10f + sd) * 0.3f, 0.9f);
                    Vector3 sweep = new Vector3(sd * 0.3f, m.Sole, 1.3f);
                    // The paw blends from rest toward the lunge by bracing, then toward the
                    // forward sweep by swing.
                    Vector3 target = Vector3.Lerp(rest, lunge, bracing);
                    target = Vector3.Lerp(target, sweep, swing);
                    Reach(b, m, target, null);
                }
        }

        void Die(MonsterBody b, float d, float t)
        {
            // DeathDir.x of exactly zero counts as falling to the positive side.
            float side = b.DeathDir.x >= 0 ? 1f : -1f;
            // Stagger is a sine hump of up to 8° over d 0–0.4. Fall eases in quadratically over
            // 0.3–0.9 to an 88° roll. After 0.9 a decaying shudder is added. At d = 0.6 fall =
            // 0.25 and stagger = 0, so the roll is 22° in the -side direction.
            float stagger = Mathf.Sin(Mathf.Clamp01(d / 0.4f) * Mathf.PI) * 8f;
            float fall = Mathf.Clamp01((d - 0.3f) / 0.6f); fall *= fall;
            float shudder = (d > 0.9f) ? Mathf.Sin((d - 0.9f) * 16f) * 5f * Mathf.Exp(-(d - 0.9f) * 6) : 0f;
            Rot(b, root, 0, 0, -side * (stagger * (1 - fall) + fall * 88f + shudder));

            // State[5] makes the landing ring and thud fire once, on the first frame after d
            // passes 0.9.
            if (b.State[5] < 0.5f && d > 0.9f)
            {
                b.State[5] = 1f;
                Fx.Ring(b[0].TransformPoint(new Vector3(-side * 1.2f, 0, 0)), new Color(0.2f, 0.17f, 0.13f), 2.5f, 22, 0.5f);
                Sfx.Play(SfxId.Thud, 0.5f, 0.7f, 0.08f);
            }
            Rot(b, chest, 12, 0, side * 10f * fall);
            Rot(b, head, 20f * fall, 0, side * 25f * fall);
            Rot(b, jaw, 30f * fall, 0, 0);
            for (int k = 0; k < limbs.Length; k++)
            {
                var m = limbs[k];
                // As the body falls, the feet lift 0.4 and spread: front legs (odd k) move 0.5
                // forward and hind legs move 0.3 back.
                Reach(b, m, m.Neutral + new Vector3(0, m.Sole + fall * 0.4f, fall * ((k % 2 == 1) ? 0.5f : -0.3f)), null);
            }
        }

        /// <summary>
        /// Clears both one-shot latches so a reused body plays its bite impact and death landing
        /// again.
        /// </summary>
        public override void OnReset(MonsterBody b)
        {
            b.State[4] = 0f;
            b.State[5] = 0f;
        }
    }
}
