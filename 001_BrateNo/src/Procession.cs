/*
 * Defines a monster species in three stages: Build creates and paints a voxel rig, AfterBake
 * derives per-leg gait settings from the baked rig, and Animate poses that rig every frame. Build
 * creates bones in a fixed order: root, body, face, three cord/organ pairs, then eight legs of
 * three bones each. Both AfterBake and Animate depend on that order, because they find leg n's
 * bones at the first leg bone plus 3n. Animate blends walking, a one-leg slam attack, spawn
 * emergence and death collapse. It uses b.State[4] as a latch so the slam's impact effects fire
 * once per attack, and OnReset clears it.
 */
using System;
using UnityEngine;
using static BrateNo.ProcAnim;

namespace BrateNo
{
    /// <summary>
    /// The Procession — a towering eight-legged creature of wax, tallow and bone with three glowing organs hanging beneath it.
    ///
    /// Attack: the front left leg is raised high and slammed down in front of it.
    /// </summary>
    public sealed class Procession : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by RigBuilder.Bone in Build; Animate uses them to address the
        /// posed transforms.
        /// </summary>
        int root, body, face;
        public Procession()
        {
            Radius = 2.8f;
            HalfHeight = 3.5f;
            AttackRange = 3f;
            AttackDuration = 1.6f;
            AttackCooldown = 3.0f;
            Lunge = 1.0f;
            DeathDuration = 3.4f;
            SinkDuration = 2.2f;
            SpawnDuration = 3.0f;
            BloodColor = new Color(0.25f, 0.08f, 0.03f);
        }
        protected override RigBuilder MakeBuilder() => new RigBuilder(0.25f);
        protected override float GlowStrength => 3.0f;

        const int LegCount = 8;
        /// <summary>
        /// Filled only in AfterBake and read by Animate, so Animate depends on AfterBake having
        /// run.
        /// </summary>
        LegSpec[] legs;
        /// <summary>
        /// Per-organ bone indices; organ[i] is created as a child of cord[i].
        /// </summary>
        readonly int[] cord = new int[3];
        readonly int[] organ = new int[3];

        protected override void Build(RigBuilder b)
        {
            Color bone = Hex(0x1A140C);
            Color wax = Hex(0x2A1F18);
            Color waxarm = Hex(0x3A2D1F);
            Color organ_l = Hex(0x38332B);
            Color teeth = Hex(0xD6CDBD);
            Color twist = Hex(0xA8A098);
            Color ember = Hex(0x0A100A);
            Color eye = Hex(0xD60A08);
            Color ember_orange = b.Glow(Hex(0xFF6E00));
            Color eye_glow = b.Glow(Hex(0xFF5B1E));
            Color organ_glow = b.Glow(Hex(0xC80B00));
            Color slit_glow = b.Glow(Hex(0x5C0200));

            // Root gets -1 as its parent, while every other bone names an index returned by an
            // earlier Bone call.
            root = b.Bone("Root", -1, Vector3.zero);
            body = b.Bone("Body", root, new Vector3(0, 28, 0));
            face = b.Bone("Face", body, new Vector3(0, -1, 10));

            // Offsets of the three cords from the body. Each organ sits organLen below its cord,
            // where the cord line drawn later ends; for example, organ 2 hangs 7 units below cord
            // 2.
            var cordLen = new Vector3[] { new Vector3(-3, -6, 4), new Vector3(3, -6, 4), new Vector3(0, -7, 1) };
            var organLen = new int[] { 5, 5, 7 };
            for (int i = 0; i < 3; i++)
            {
                cord[i] = b.Bone("Cord" + i, body, cordLen[i]);
                organ[i] = b.Bone("Organ" + i, cord[i], new Vector3(0, -organLen[i], 0));
            }

            // Four rows from front to back, each created left then right, giving Leg0L, Leg0R,
            // Leg1L and so on. firstLeg keeps the first upper-leg index, so leg n's upper bone is
            // firstLeg + 3n.
            float[] rowZ = { 7f, 3f, -2f, -7f };
            int firstLeg = -1;
            for (int row = 0; row < 4; row++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    int up = b.Bone(string.Format("Leg{0}{1}", row, side < 0 ? "L" : "R"), body, new Vector3(side * 6f, -2f, rowZ[row]));
                    b.Bone(string.Format("Knee{0}{1}", row, side < 0 ? "L" : "R"), up, new Vector3(0, -26, 0));
                    // up + 1 is the knee created on the previous line, which relies on Bone
                    // handing out consecutive indices.
                    b.Bone(string.Format("Hand{0}{1}", row, side < 0 ? "L" : "R"), up + 1, new Vector3(0, -40, 0));
                    if (firstLeg < 0) firstLeg = up;
                }
            }

            var vb = b[body];
            vb.Ellipsoid(0, 0, 0, 8f, 7.5f, 11f, wax);
            vb.Ellipsoid(0, -2, -3, 7f, 6.5f, 8f, bone);
            vb.Ellipsoid(0, -4, 1, 6f, 4f, 8f, organ_l);
            // Scatters 22 lumps around the body's long axis. Each gets an angle a around z and a
            // position z from -10 to 8. The fixed seed 501 makes Hash give the same layout on
            // every build.
            for (int i = 0; i < 22; i++)
            {
                float a = VoxelArt.Hash(i, 1, 501) * MathF.PI * 2f;
                float z = Mathf.Lerp(-10f, 8f, VoxelArt.Hash(i, 2, 501));
                vb.Ellipsoid(MathF.Cos(a) * 7f, MathF.Sin(a) * 6.5f, z, 1.6f, 1.4f, 1.8f, VoxelArt.Hash(i, 3, 501) > 0.5f ? waxarm : wax);
            }

            // Seven ribs at z = -9 to 7.8 in 2.8 steps. t follows the body ellipsoid's profile: at
            // z = 0 t = 7.5, and at z = -9 t = 7.5·sqrt(1 − 81/121) ≈ 4.3. The 0.1 floor keeps the
            // square root's argument positive.
            for (int r = 0; r < 7; r++)
            {
                float z = -9f + r * 2.8f;
                float t = 7.5f * MathF.Sqrt(Mathf.Max(0.1f, 1f - (z / 11f) * (z / 11f)));
                VoxelArt.Arc(vb, new Vector3(0, 0, z), Vector3.right, Vector3.up, t + 0.3f, t * 0.95f + 0.3f, 50f, 130f, 0.7f,
                    r % 2 == 0 ? twist : teeth);
                vb.Set(0, Mathf.RoundToInt(t * 0.95f) + 1, Mathf.RoundToInt(z), twist);
            }

            // Six glowing lines run front to back; the loop variable z is really the x offset,
            // going from -5 (i = 0) to 5 (i = 5). Each line drops 0.3 in height per unit away from
            // the centre.
            for (int i = 0; i < 6; i++)
            {
                float z = (i - 2.5f) * 2f;
                vb.Line(new Vector3(z, 6f - Mathf.Abs(z) * 0.3f, 7f),
                        new Vector3(z * 1.1f, 5.5f - Mathf.Abs(z) * 0.3f, -9f), 0f, slit_glow);
            }

            // Each paint pass uses its own seed (502, 503, …), so their noise patterns differ.
            VoxelArt.Drips(vb, -7, 7, -10, 9, -2, -9, 1, 4, organ_l, wax, 502, 0.5f);
            vb.Grime(0.12f, 503);

            var vf = b[face];
            vf.Ellipsoid(0, 0, -1, 3.4f, 3.6f, 2f, wax);
            vf.Ellipsoid(0, 0.5f, 0, 2.4f, 2.6f, 1.8f, teeth);
            for (int side = -1; side <= 1; side += 2)
            {
                vf.Set(side, 1, 2, eye);
                vf.Set(side, 1, 1, ember_orange);
                vf.Erase(side, 1, 2);
            }
            vf.Set(0, 0, 2, eye);
            vf.Box(-1, -3, 1, 1, -1, 1, twist);
            vf.Box(0, -3, 2, 0, -2, 2, eye);

            // Two vertical ember strips at x = ±1 running from y = -3 to -1.
            for (int i = -3; i <= -1; i++)
            {
                vf.Set(-1, i, 2, ember);
                vf.Set(1, i, 2, ember);
            }

            VoxelArt.Drips(vf, -2, 2, 0, 2, -3, -5, 1, 3, organ_l, wax, 504, 0.7f);

            // For each organ, a glowing ellipsoid is drawn and tinted, and a slightly smaller
            // glowing ellipsoid is drawn after the tint. Four wax arcs at 90° steps then cage it.
            for (int i = 0; i < 3; i++)
            {
                var vc = b[cord[i]];
                vc.Line(Vector3.zero, new Vector3(0, -organLen[i], 0), 0.6f, organ_l);
                var vo = b[organ[i]];
                vo.Ellipsoid(0, -2.5f, 0, 2.4f, 3.4f, 2.4f, organ_glow);
                VoxelArt.TintEllipsoid(vo, 0, -2.5f, 0, 2.4f, 3.4f, 2.4f, eye_glow);
                vo.Ellipsoid(0, -2.5f, 0, 2.1f, 3f, 2.1f, organ_glow);
                for (int j = 0; j < 4; j++)
                {
                    float a = j * (MathF.PI / 2);
                    VoxelArt.Arc(vo, new Vector3(0, -2.5f, 0), Vector3.up, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), 3.6f, 2.6f, -90f, 90f, 0.3f, wax);
                }
                vo.Box(0, -7, 0, 0, -6, 0, organ_l);
            }

            // Leg bones are addressed as firstLeg + 3n, matching their creation order. The 26- and
            // 40-unit lines match the knee and hand offsets given when the bones were created.
            for (int n = 0; n < LegCount; n++)
            {
                int up = firstLeg + n * 3, low = up + 1, foot = up + 2;
                var vu = b[up];
                vu.Ellipsoid(0, 0, 0, 2.2f, 2.2f, 2.2f, wax);
                vu.Line(Vector3.zero, new Vector3(0, -26, 0), 1.3f, bone);
                for (int k = 1; k < 4; k++) vu.Ellipsoid(0, -k * 6.5f, 0, 1.6f, 1.2f, 1.6f, k % 2 == 0 ? waxarm : wax);
                vu.Ellipsoid(0, -2, 0, 1.8f, 1.4f, 1.8f, twist);
                // Per-leg seeds 505+n, 513+n and 521+n occupy the separate ranges 505–512, 513–520
                // and 521–528 across the eight legs.
                VoxelArt.Drips(vu, -1, 1, -1, 1, -4, -12, 1, 3, organ_l, wax, 505 + n, 0.4f);
                vu.Grime(0.1f, 513 + n);

                var vl = b[low];
                vl.Ellipsoid(0, 0, 0, 1.8f, 1.8f, 1.8f, teeth);
                vl.Line(Vector3.zero, new Vector3(0, -40, 0), 1f, bone, 0.7f);
                for (int k = 1; k < 7; k++) vl.Ellipsoid(0, -k * 5.6f, 0, 1.2f, 0.9f, 1.2f, k % 2 == 0 ? waxarm : wax);
                vl.Ellipsoid(0, -39, 0, 1.3f, 1.3f, 1.3f, twist);
                vl.Grime(0.1f, 521 + n);

                var vt = b[foot];
                vt.Box(-1, -1, -1, 1, 0, 1, teeth);
                // Five toes for t = -2..2, fanned sideways and pointing forward, each ending in a
                // claw.
                for (int t = -2; t <= 2; t++)
                {
                    Vector3 d = new Vector3(t * 0.4f, -0.4f, 1f).normalized;
                    vt.Line(new Vector3(t * 0.6f, -0.5f, 0.5f), new Vector3(t * 0.6f, -0.5f, 0.5f) + d * 2.5f, 0.4f, twist);
                    VoxelArt.Claw(vt, new Vector3(t * 0.6f, -0.5f, 0.5f) + d * 2.5f, new Vector3(t * 0.2f, -1f, 0.6f).normalized, 1.6f, 0.35f, teeth);
                }
            }
        }

        protected override void AfterBake()
        {
            legs = new LegSpec[LegCount];
            // Recovers after baking the same first-leg index Build computed.
            int firstLeg = Rig.Find("Leg0L");
            // One stance per row: wider at the middle rows and farther forward or back at the end
            // rows. x is mirrored by side s; even n is a left leg, matching the left-then-right
            // creation.
            var stance = new Vector3[] { new Vector3(20, 0, 25), new Vector3(25, 0, 8), new Vector3(25, 0, -8), new Vector3(20, 0, -25) };
            for (int n = 0; n < LegCount; n++)
            {
                int row = n / 2;
                float s = n % 2 == 0 ? -1f : 1f;
                int up = firstLeg + n * 3;
                // The hip position in voxel units, as body offset plus leg offset. pre runs from
                // hip to foot plant, and its Atan2(x, z) gives the leg's resting yaw in degrees.
                Vector3 top = (Rig.LocalPositions[body] + Rig.LocalPositions[up]) / Rig.VoxelSize;
                Vector3 plant = new Vector3(stance[row].x * s, 0, stance[row].z);
                Vector3 pre = plant - top;
                // Sets up an alternating diagonal gait. Row 0 gives L 0, R 0.5; row 1 gives L
                // 0.56, R 0.06; each row adds a 0.06 ripple.
                float phase = ((row + (s > 0 ? 1 : 0)) % 2) * 0.5f + row * 0.06f;
                legs[n] = Leg(up, plant, phase, 1f, Mathf.Atan2(pre.x, pre.z) * Mathf.Rad2Deg);
            }
        }

        public override void OnSpawned(Enemy e)
        {
            Sfx.Play(SfxId.Roar, 1.0f, 0.40f, 0.02f);
            Fx.Ring(e.FeetPosition, new Color(0.20f, 0.16f, 0.12f), 9f, 48, 1.4f);
        }

        public override void OnAttack(Enemy e)
        {
            // The attack roar plays only within 40 units of the player; comparing squared lengths
            // avoids a square root.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 40f * 40f)
                Sfx.Play(SfxId.Roar, 0.6f, 0.50f, 0.03f);
        }

        public override void OnDeath(Enemy e)
        {
            Sfx.Play(SfxId.Roar, 1.0f, 0.35f, 0.02f);
        }

        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Growl, volume * 2.2f, UnityEngine.Random.Range(0.30f, 0.40f), 0.02f);
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            // Adding the per-body seed to time desynchronises idle sway between creatures.
            float dt = i.Dt, time = i.Time + b.Seed;
            float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            // The gait fades in as horizontal speed goes from 0.05 to 0.8.
            float step = SmoothRange(0.05f, 0.8f, speed);
            // Cycle length is 4 + 0.5·speed, clamped to 4.5–6: a standing creature gets 4.5, and
            // speed 4 reaches the cap of 6.
            float cycle = Mathf.Clamp(4f + 0.5f * speed, 4.5f, 6f);
            float oldPhase = b.Phase; MonsterSpecies.AdvanceGait(b, cycle, dt);
            float ph = b.Phase * MathF.PI * 2;
            float A = i.Attack;

            // A negative Attack means no attack, and every factor is then 0. Otherwise the factors
            // ramp in sequence: lift over A 0–0.5, strike over 0.5–0.62, recover over 0.75–1, and
            // the impact bump over 0.5–1.
            float lift = A >= 0 ? Smooth01(A / 0.5f) : 0f;
            float strike = A >= 0 ? Smooth01((A - 0.5f) / 0.12f) : 0f;
            float recover = A >= 0 ? Smooth01((A - 0.75f) / 0.25f) : 0f;
            float imp = A >= 0 ? Bump(Mathf.Clamp01((A - 0.5f) / 0.5f)) : 0f;

            float emerge = 1f - i.Spawn;
            float D = i.Death;
            // dissolve ramps over the first 2.2 of Death; a negative Death means the creature is
            // alive.
            float dissolve = D >= 0 ? Smooth01(D / 2.2f) : 0f;

            // Fires the ground-hit effects on the first frame Attack passes 0.6. The point (-1.2,
            // 0, 6) in root space is the same place the raised leg plants at. The latch resets
            // when no attack is active.
            if (i.Attack >= 0f && b.State[4] < 0.5f && i.Attack > 0.6f)
            {
                b.State[4] = 1f;
                var p = b[0].TransformPoint(new Vector3(-1.2f, 0, 6));
                Fx.Ring(p, new Color(0.20f, 0.16f, 0.12f), 4f, 30, 0.9f);
                Fx.Burst(FxKind.Debris, p, new Color(0.15f, 0.12f, 0.10f), 18, 8f, 0.3f, 0.9f, 1f);
                Sfx.Play(SfxId.Thud, 1f, 0.45f, 0.04f);
            }
            else if (i.Attack < 0f) b.State[4] = 0f;

            float wv = Mathf.Sin(ph) * step;
            // Combines side sway, a bob at twice the gait frequency, a drop at impact, sinking
            // while dying, and a 3-unit lowering when Spawn is 0.
            Offset(b, body, new Vector3(wv * 0.30f, Mathf.Sin(ph * 2) * 0.15f * step - imp * 2.4f - dissolve * 6.5f + emerge * -3f, 0));
            Rot(b, body, Mathf.Sin(time * 0.4f) * 2f - lift * (1f - recover) * 6f + imp * 10f + dissolve * 12f + b.HitPitch.Value * 0.1f,
                         wv * 3f, wv * 3 + Mathf.Sin(time * 0.3f) * 2f + Bank(b, 0.005f, 5f) + dissolve * 10f * (b.DeathDir.x >= 0 ? 1 : -1));

            var want = LookAngles(b[face], i.Target);
            // Head tracking is clamped per axis and fades out as the body dissolves.
            Rot(b, face, Mathf.Clamp(want.y, -45f, 20f) * 0.7f * (1f - dissolve), Mathf.Clamp(want.x, -40f, 40f) * 0.7f * (1f - dissolve), Mathf.Sin(time * 0.5f) * 6f);

            // dang is fed from backward velocity and acceleration through b.S0, and swings the
            // hanging cords.
            float dang = b.S0.Step(-b.LocalVelocity.z * 6f - b.Accel * 2f, 0.6f, 0.3f, dt);

            for (int n = 0; n < 3; n++)
            {
                Rot(b, cord[n], dang + Mathf.Sin(time * 0.9f + n * 1.7f) * 6f, 0, Mathf.Sin(time * 0.7f + n) * 7f + wv * 6);
                // Cords stretch up to 1.6× along their length at the peak of the impact bump.
                b[cord[n]].localScale = new Vector3(1f, 1f + imp * 0.6f, 1f);
            }

            // Leg stepping is scaled toward zero as dissolve reaches 1.
            StepLegs(b, legs, 0.75f, cycle, 1.4f, step * (1f - dissolve));

            // Footfall thuds are checked at phase offsets 0 and 0.5, only while walking and within
            // 45 units of the player.
            if (step > 0.3f && Player.Instance != null && (b.Model.position - Player.Instance.Position).sqrMagnitude < 45f * 45f)
                for (int fl = 0; fl < 2; fl++)
                {
                    if (Planted(oldPhase + fl * 0.5f, b.Phase + fl * 0.5f))
                        Sfx.Play(SfxId.Thud, 0.5f, 0.45f, 0.1f);
                }

            // Runs after StepLegs so it overrides leg 0, Leg0L, the front left leg. The nested
            // lerps go rest→high→plant→rest: lift = 1 with strike = 0 gives high, strike = 1 gives
            // plant, and recover = 1 returns to rest.
            if (lift > 0.001f && D < 0)
            {
                var sp = legs[0];
                Vector3 rest = sp.Neutral + Vector3.up * sp.Sole;
                Vector3 high = new Vector3(-3.5f, 9f, 6);
                Vector3 plant = new Vector3(-1.2f, sp.Sole, 6);
                Vector3 tPos = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(rest, high, lift), plant, strike), rest, recover);
                Reach(b, sp, tPos, null);
            }

            if (D >= 0)
            {
                // While dying, every leg reaches outward from its neutral spot, up to 30% wider
                // and 20% longer with the foot 0.5 higher.
                for (int n = 0; n < legs.Length; n++)
                {
                    var g = legs[n]; var nat = g.Neutral;
                    Reach(b, g, new Vector3(nat.x * (1f + dissolve * 0.3f), g.Sole + dissolve * 0.5f, nat.z * (1f + dissolve * 0.2f)), null);
                }
            }
        }

        public override void OnReset(MonsterBody b)
        {
            // Clears the slam latch so a reused body can trigger the impact effects again.
            b.State[4] = 0f;
        }
    }
}
