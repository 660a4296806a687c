using UnityEngine;

namespace BrateNo
{
    // ===================================================================
    //  The Veiled Stalker: a thin emaciated humanoid with ragged strands
    //  of dark cloth hanging from the back of its head and swaying as it
    //  hunts. Head thrust forward on a stalk neck, a glowing brow and a
    //  hinged jaw full of teeth. Long thin arms end in three curved
    //  claws, the feet in splayed ones. 45 bones.
    // ===================================================================
    public sealed class VeiledStalker : MonsterSpecies
    {
        int root, pelvis, chest, head, jaw, shoulderL, shoulderR;
        int veil0;
        const int VeilStrands = 7, VeilSegs = 4;

        LegSpec[] legs;
        LegSpec armL, armR;

        public VeiledStalker()
        {
            Radius = 0.55f; HalfHeight = 1.5f; AttackRange = 1.3f; AttackDuration = 0.7f;
            AttackCooldown = 1.6f; Lunge = 1.4f;
            DeathDuration = 1.5f; SinkDuration = 0.9f; SpawnDuration = 1.3f;
            BloodColor = new Color(0.1f, 0.08f, 0.1f);
        }

        /// <summary>
        /// Voxel size 0.075 sets the scale of every offset given in voxels.
        /// </summary>
        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.075f); }

        protected override float GlowStrength { get { return 2.8f; } }

        protected override void Build(RigBuilder b)
        {
            Color skin = Hex(0x231C1C);
            Color skinPale = Hex(0x140F10);
            Color skinLit = Hex(0x352A2A);
            Color bone = Hex(0xC9C0AA);
            Color boneLit = Hex(0xD6CEB4);
            Color gum = Hex(0x100505);
            Color claw = Hex(0xCFC7B0);
            Color veilLit = Hex(0x16110F);
            Color veilDeep = Hex(0x2A201C);
            Color glow = b.Glow(Hex(0xFFA51A));
            Color eye = b.Glow(Hex(0xFFE8A0));
            Color brow = Hex(0x1A0A04);

            // bones
            root = b.Bone("Root");
            pelvis = b.Bone("Pelvis", root, new Vector3(0, 22, 0));
            chest = b.Bone("Chest", pelvis, new Vector3(0, 5, 0));
            head = b.Bone("Head", chest, new Vector3(0, 10, 2));
            jaw = b.Bone("Jaw", head, new Vector3(0, 4, 3));
            shoulderL = b.Bone("ShoulderL", chest, new Vector3(-4, 9, 0));
            b.Bone("ElbowL", shoulderL, new Vector3(0, -13, 0));
            // Bone ids are consecutive here: shoulderL + 1 is the ElbowL bone just created, so the
            // hand chains from the elbow. Inserting a bone between these calls would break that
            // parenting.
            b.Bone("HandL", shoulderL + 1, new Vector3(0, -13, 0));
            shoulderR = b.Bone("ShoulderR", chest, new Vector3(4, 9, 0));
            b.Bone("ElbowR", shoulderR, new Vector3(0, -13, 0));
            b.Bone("HandR", shoulderR + 1, new Vector3(0, -13, 0));
            int hipL = b.Bone("HipL", pelvis, new Vector3(-2, -1, 0));
            b.Bone("KneeL", hipL, new Vector3(0, -11, 0));
            b.Bone("FootL", hipL + 1, new Vector3(0, -9, 0));
            int hipR = b.Bone("HipR", pelvis, new Vector3(2, -1, 0));
            b.Bone("KneeR", hipR, new Vector3(0, -11, 0));
            b.Bone("FootR", hipR + 1, new Vector3(0, -9, 0));

            // cloth strands, left to right across the rear arc, each a
            // chain from the nape; every segment is a tapered rope
            veil0 = -1;
            for (int s = 0; s < VeilStrands; s++)
            {
                // Strands fan from -150 to +150 degrees around the back of the head; with 7
                // strands that is a 50-degree step, and a = 0 is the centre strand at the nape.
                float a = Mathf.Lerp(-150f, 150f, s / (float)(VeilStrands - 1)) * Mathf.Deg2Rad;
                Vector3 nape = new Vector3(Mathf.Sin(a) * 4f, 10f + Mathf.Cos(a) * 1.5f, -Mathf.Cos(a) * 3f - 0.5f);
                int p = head;
                Vector3 off = nape;
                for (int q = 0; q < VeilSegs; q++)
                {
                    // Only the first segment gets the outward tilt (28 degrees, rolled by the
                    // strand's angle); later segments add 10 degrees each so the chain curls.
                    int j = b.Bone("Veil" + s + q, p, off, q == 0 ? new Vector3(28, 0, -Mathf.Sin(a) * 25f) : new Vector3(10, 0, 0));
                    // Records the first veil bone so later loops can address all strands by
                    // offset.
                    if (veil0 < 0) veil0 = j;
                    p = j;
                    // Every segment after the first hangs 7 voxels below its parent, matching the
                    // 7-voxel rope each segment draws.
                    off = new Vector3(0, -7, 0);
                }
            }

            // pelvis: a small block
            VoxelGrid g = b[pelvis];
            g.Box(-2, -2, -1, 2, 1, 1, skin);
            g.Grime(0.12f, 371);

            // chest: narrow cage of ribs
            g = b[chest];
            g.Ellipsoid(0f, 4f, 0f, 2.8f, 5f, 2f, skin);
            g.Box(-4, 8, -1, 4, 9, 1, skin);                    // shoulder bar
            for (int y = 2; y <= 7; y += 2)                     // ribs
                g.TintM(1, y, 1, 3, y, 2, bone);
            g.Box(0, 2, 2, 0, 7, 2, bone);                      // sternum seam
            for (int y = 1; y <= 8; y += 2)                     // dark gaps between ribs
                g.Set(0, y, -2, skinLit);
            g.Grime(0.1f, 372);

            // head: thrust forward on a stalk neck, bald and narrow
            g = b[head];
            g.Line(Vector3.zero, new Vector3(0, 3, 1), 0.9f, skin, -1f);
            g.Ellipsoid(0f, 8.5f, 0f, 4.4f, 4.4f, 3.8f, skin);
            g.Ellipsoid(0f, 9.5f, 3.2f, 2.6f, 2.6f, 1.4f, glow);        // glowing brow
            g.Set(0, 9, 5, brow);     // sunken pits
            g.Set(0, 10, 5, brow);
            g.Set(1, 11, 5, eye);
            g.Tint(-3, 5, 2, 3, 6, 5, skinPale);                         // sunken cheeks
            g.EraseBox(-4, 3, 2, 4, 4, 6);                       // sunken behind the jaw hinge
            g.Box(-3, 5, 3, 3, 5, 4, gum);
            for (int x = -3; x <= 3; x++)
                g.Set(x, 5, 4, (x & 1) == 0 ? boneLit : gum);      // bared upper teeth
            g.Grime(0.08f, 373);

            // jaw: hinges open to show the teeth
            g = b[jaw];
            g.Box(-3, -2, -2, 3, 0, 2, skin);
            g.Box(-2, 0, -1, 2, 0, 1, gum);
            for (int x = -3; x <= 3; x++)
                g.Set(x, 0, 2, (x & 1) == 0 ? gum : boneLit);       // lower teeth
            g.Tint(-3, -2, -2, 3, -2, 2, skinPale);                      // jaw hinge

            // veil strands hang down the back in alternating shades;
            // the last segment of each ends in a hem prong
            for (int s = 0; s < VeilStrands * VeilSegs; s++)
            {
                // Relies on the veil bones being allocated contiguously from veil0, strand-major:
                // index s covers strand s / VeilSegs, segment s % VeilSegs, 28 bones in all.
                g = b[veil0 + s];
                int seg = s % VeilSegs;
                // Taper runs from 0.9 at the nape to 0.3 at the hem; the divisor 4 matches
                // VeilSegs, so segment 3 spans 0.45 to 0.3.
                float top = Mathf.Lerp(0.9f, 0.3f, seg / 4f), bottom = Mathf.Lerp(0.9f, 0.3f, (seg + 1f) / 4f);
                g.Line(Vector3.zero, new Vector3(0f, -7f, 0f), top, ((s & 1) == 0) ? veilLit : veilDeep, bottom);
                if (seg == VeilSegs - 1)
                    g.Line(new Vector3(0f, -7f, 0f), new Vector3(0f, -9f, -1f), 0.3f, veilLit, 0f);   // hem prong
            }

            // arms: long, endlessly thin, each ending in three curved claws
            for (int side = -1; side <= 1; side += 2)
            {
                int s = side < 0 ? shoulderL : shoulderR;
                g = b[s];
                g.Line(Vector3.zero, new Vector3(0f, -13f, 0f), 0.8f, skin, 0.6f);
                g.Ellipsoid(0f, 0f, 0f, 1.4f, 1.4f, 1.4f, skinLit);     // elbow knob
                g.Grime(0.1f, 374 + side);
                // s + 1 and s + 2 are the elbow and hand bones created straight after each
                // shoulder; the same ordering rule as the bone section applies.
                g = b[s + 1];
                g.Line(Vector3.zero, new Vector3(0f, -13f, 0f), 0.6f, skin, 0.5f);
                g.Ellipsoid(0f, 0f, 0f, 1f, 1f, 1f, skinLit);
                g = b[s + 2];
                g.Box(-1, -2, 0, 1, 0, 1, skinPale);
                for (int f = -1; f <= 1; f++)
                {
                    g.Line(new Vector3(f, -2f, 1), new Vector3(f * 1.5f, -8f, 2), 0f, skinPale, -1f);
                    VoxelArt.Claw(g, new Vector3(f * 1.5f, -8f, 2), new Vector3(0f, -1f, 0.6f), 2f, 0.3f, claw);
                }
            }
            // legs: thin too, ending in splayed feet
            for (int side = -1; side <= 1; side += 2)
            {
                // hipL/hipR come from the bone section, so s + 1 is the knee and s + 2 the foot by
                // creation order.
                int s = side < 0 ? hipL : hipR;
                g = b[s];
                g.Line(Vector3.zero, new Vector3(0f, -11f, 0f), 0.9f, skin, 0.7f);
                g.Grime(0.1f, 376 + side);
                g = b[s + 1];
                g.Ellipsoid(0f, 0f, 0f, 1.1f, 1.1f, 1.1f, skinLit);
                g.Line(Vector3.zero, new Vector3(0f, -9f, 0f), 0.7f, skin, 0.5f);
                g = b[s + 2];
                g.Box(-1, -1, -1, 1, 0, 1, skinPale);
                for (int f = -1; f <= 1; f++)
                    VoxelArt.Claw(g, new Vector3(f, -0.5f, 1), new Vector3(f * 0.3f, 0f, 1f), 3f, 0.3f, claw);
            }
        }

        protected override void AfterBake()
        {
            legs = new LegSpec[]
            {
                Leg(Rig.Find("HipL"), new Vector3(-2.5f, 0f, 0f), 0f, flatFoot: true),
                Leg(Rig.Find("HipR"), new Vector3(2.5f, 0f, 0f), 0.5f, flatFoot: true),
            };
            // bend -1 with no flat foot points the arm chain downward from the shoulder.
            armL = Leg(shoulderL, new Vector3(-6f, 0f, -4f), 0f, bend: -1f, flatFoot: false);
            armR = Leg(shoulderR, new Vector3(6f, 0f, -4f), 0f, bend: -1f, flatFoot: false);
        }

        public override void Vocalize(Enemy e, float volume) { }
        public override void OnAttack(Enemy e)
        {
            // No player means no distance to test, so the sound is skipped.
            if (Player.Instance == null) return;
            // 324 is 18 squared, so the shriek only plays within 18 units of the player.
            if ((e.Position - Player.Instance.Position).sqrMagnitude < 324f)
                Sfx.Play(SfxId.Shriek, 0.4f, Random.Range(0.55f, 0.65f), 0.04f);
        }
        public override void OnDeath(Enemy e) { Sfx.Play(SfxId.Shriek, 0.35f, 0.45f, 0.04f); }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;
            if (i.Death >= 0f) { Die(b, i.Death, t); return; }

            float spd2 = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            // run eases from 0 below speed 0.05 to 1 at 0.7, scaling every gait-driven sway.
            float run = ProcAnim.SmoothRange(0.05f, 0.7f, spd2);

            // stride quickens with speed
            float freq = Mathf.Clamp(1.8f + 0.25f * spd2, 1.9f, 2.6f);
            AdvanceGait(b, freq, dt);
            float w = b.Phase * Mathf.PI * 2f;

            float atk = i.Attack;
            // Bump is only taken while an attack is running; a negative Attack means none.
            float lunge = atk >= 0f ? ProcAnim.Bump(atk) : 0f;
            // spawn is 1 at the start of spawning and falls to 0 once it completes.
            float spawn = 1f - i.Spawn;

            // stalking posture: low, prowling, slightly graceful
            float stalk = ProcAnim.SmoothRange(14f, 5f, i.Distance);
            float ribsY = -Mathf.Abs(Mathf.Cos(w)) * 0.05f * run;
            Offset(b, pelvis, new Vector3(Mathf.Sin(w) * 0.03f * run, -0.12f + ribsY, 0f));
            Rot(b, pelvis, 6f, Mathf.Cos(w) * 6f * run, Bank(b, 0.012f, 16f));
            // the upper body hunches, straightening a little up close and pitching into the strike
            float crouch = 24f - stalk * 10f + Mathf.Sin(t * 0.8f) * 2f + lunge * 25f + b.HitPitch.Value * 0.5f - spawn * 30f;
            Rot(b, chest, crouch,
                -Mathf.Cos(w) * 8f * run, Mathf.Sin(w) * 4f * run + b.HitRoll.Value * 0.5f);
            Vector2 look = LookAngles(b[head], i.Target + Vector3.up * 0.4f);
            // the head sways while far off and follows the target as it closes in
            float pitch = Mathf.Sin(t * 0.4f) * 25f * (1f - stalk) + stalk * 30f;
            // Head tracking is off while spawning and fades in between distance 20 and 10, or
            // sooner through stalk.
            float follow = Mathf.Max(stalk, ProcAnim.SmoothRange(20f, 10f, i.Distance)) * (1f - spawn);
            // Subtracting the chest crouch keeps the gaze level while the torso pitches forward.
            Rot(b, head, Mathf.Clamp(look.y, -45f, 40f) * follow - crouch * 0.6f * follow,
                Mathf.Clamp(look.x, -70f, 70f) * follow, pitch + b.HitRoll.Value * 0.3f);
            // jaw: barely open, flinging wide in the strike
            Rot(b, jaw, 4f + stalk * 8f + lunge * 35f, 0f, 0f);

            float swish = b.S0.Step(Mathf.Clamp(b.LocalVelocity.z * 14f, -10f, 45f) + lunge * 40f, 1.1f, 0.5f, dt);
            for (int s = 0; s < VeilStrands * VeilSegs; s++)
            {
                int seg = s % VeilSegs;
                int str = s / VeilSegs;
                // Phase shifts per segment and strand make the ripple run down each strand and
                // differ between them; amplitude grows toward the hem.
                float wave = Mathf.Sin(t * 1.6f - seg * 0.9f + str * 0.8f) * (6f + seg * 5f);
                RotBind(b, veil0 + s,
                    swish * (seg == 0 ? 0.6f : 0.25f) + wave - (seg == 0 ? crouch * 0.4f : 0f),
                    0f, Mathf.Sin(t * 1.2f + str) * 6f);
            }
            StepLegs(b, legs, 0.66f, freq, 0.32f, run, 0.7f, 0f);

            // arms: on a strike they thrust forward in a single clawing
            // motion, otherwise they swing in counter-beat; rising from the
            // ground they are held up high
            for (int side = -1; side <= 1; side += 2)
            {
                LegSpec a = side < 0 ? armL : armR;
                float armSwing = Mathf.Sin(w + side) * 0.06f * run;
                // The hand rests just above the sole height, pulled back slightly when running;
                // arms swing half a cycle offset by side.
                Vector3 hang = a.Neutral + new Vector3(0f, a.Sole + 0.08f + armSwing, -0.15f * run + armSwing);
                Vector3 strike = new Vector3(side * 0.4f, 1.4f, 1.6f);
                Vector3 hunt = new Vector3(side * 0.6f, 3.4f + Mathf.Sin(t * 8f + side) * 0.2f, 0.6f);
                Vector3 low = Vector3.Lerp(hang, strike, lunge);
                // Spawn blend is applied last, so the raised pose overrides both hang and strike
                // while rising.
                Reach(b, a, Vector3.Lerp(low, hunt, spawn));
            }
        }

        void Die(MonsterBody b, float d, float t)
        {
            // Collapse completes over the first 0.5 of death time; the lie-down starts at 0.35 and
            // spans 0.6, overlapping it.
            float f = ProcAnim.Smooth01(d / 0.5f);                       // collapse
            float w = ProcAnim.Smooth01((d - 0.35f) / 0.6f);             // lies down
            Offset(b, pelvis, new Vector3(0, -1.1f * f, 0));
            Rot(b, root, w * 70f, 0f, b.DeathDir.x * 15f * w);
            Rot(b, pelvis, 20f * f, 0f, 0f);
            // The tremble fades as the collapse completes, since it is scaled by 1 - f.
            Rot(b, chest, 50f * f, 0f, Mathf.Sin(t * 22f) * 4f * (1f - f));
            Rot(b, head, 40f * f, 0f, 50f * f);
            Rot(b, jaw, 40f * f, 0f, 0f);
            for (int s = 0; s < VeilStrands * VeilSegs; s++)
                RotBind(b, veil0 + s, 20f * f, 0f, 0f);
            // Index 0 is the left leg and arm and 1 the right, matching the order built in
            // AfterBake.
            for (int i = 0; i < 2; i++)
            {
                LegSpec l = legs[i];
                Reach(b, l, l.Neutral + new Vector3(0f, l.Sole + 0.1f * f, -0.5f * f));
                LegSpec arm = i == 0 ? armL : armR;
                float side = i == 0 ? -1f : 1f;
                // Arms are posed directly rather than through Reach, so they go limp during death.
                b[arm.Upper].localRotation = Quaternion.Euler(-30f * f, 0f, side * 15f * f);
                b[arm.Lower].localRotation = Quaternion.Euler(-60f * f, 0f, 0f);
            }
        }
    }

    // ===================================================================
    //  The Unborn Sky: a huge floating head, one bumpy dark ball with a
    //  single great eye, studded with spines and glowing warts and ringed
    //  by twelve writhing tentacles. It rises out of the floor as it
    //  spawns and slams with all its tentacles at once. 51 bones.
    // ===================================================================
    public sealed class UnbornSky : MonsterSpecies
    {
        int root, body, eye, tentacle0;
        const int Tentacles = 12, Segs = 4;

        public UnbornSky()
        {
            Radius = 2.8f; HalfHeight = 3.5f; AttackRange = 3f;
            AttackDuration = 1.6f; AttackCooldown = 3f; Lunge = 1f;
            DeathDuration = 3.4f; SinkDuration = 2.4f; SpawnDuration = 3f;
            BloodColor = new Color(0.2f, 0.1f, 0.25f);
        }

        /// <summary>
        /// Voxels of 0.25 make this body over three times larger per unit than the stalker.
        /// </summary>
        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.25f); }

        protected override float GlowStrength { get { return 3.2f; } }

        protected override void Build(RigBuilder b)
        {
            Color skin = Hex(0x1C1420);
            Color skinDeep = Hex(0x100B12);
            Color skinLit = Hex(0x2C1E30);
            Color bump = Hex(0x3E2A40);
            Color wart = Hex(0x3A2228);
            Color horn = Hex(0xD6D0BE);
            Color hornDark = Hex(0xA99F8A);
            Color crack = Hex(0x120604);
            Color pupil = b.Glow(Hex(0xFFB020));
            Color iris = b.Glow(Hex(0xC8540C));
            Color wartTip = b.Glow(Hex(0x3A9C98));
            Color wartTipDim = b.Glow(Hex(0x1E5C5A));
            Color vein = b.Glow(Hex(0x8A3A10));

            root = b.Bone("Root");
            body = b.Bone("Body", root, new Vector3(0, 30, 0));
            eye = b.Bone("Eye", body, new Vector3(0, 1, 8));
            tentacle0 = -1;
            for (int s = 0; s < Tentacles; s++)
            {
                // The half-step offset keeps tentacles off the axes: 12 tentacles at 30 degrees
                // apart, the first at 15 degrees. Hash jitter is seeded, so the layout repeats on
                // every build.
                float ang = (s + 0.5f) * Mathf.PI * 2f / Tentacles, rim = 4.5f + VoxelArt.Hash(s, 1, 541) * 2.5f;
                Vector3 mount = new Vector3(Mathf.Cos(ang) * rim, -6 + VoxelArt.Hash(s, 2, 541) * 2f, Mathf.Sin(ang) * rim * 0.85f);
                float length = 34f + VoxelArt.Hash(s, 3, 541) * 14f;
                int parent = body; Vector3 off = mount;
                for (int q = 0; q < Segs; q++)
                {
                    // first segment sweeps out sideways and the rest curl back
                    Vector3 pose = q == 0
                        ? new Vector3(-Mathf.Sin(ang) * length, 0f, Mathf.Cos(ang) * length)
                        : new Vector3(Mathf.Sin(ang) * 12, 0, -Mathf.Cos(ang) * 12);
                    int j = b.Bone("Tentacle" + s + q, parent, off, pose);
                    if (tentacle0 < 0) tentacle0 = j;
                    parent = j;
                    off = new Vector3(0f, -7f, 0f);
                }
            }

            // one big ball for the body, shaded by three overlapping lobes
            VoxelGrid g = b[body];
            g.Ellipsoid(0f, 0f, 0f, 10f, 8.5f, 8.5f, skin);
            g.Ellipsoid(-4f, 4f, -2f, 7f, 6f, 6f, skinLit);
            g.Ellipsoid(5f, 3f, -1f, 6f, 6.5f, 6f, skin);
            g.Ellipsoid(2f, -4f, 1f, 7f, 5f, 6.5f, skinDeep);
            // bumps scattered over the surface
            for (int i = 0; i < 26; i++)
            {
                float yaw = VoxelArt.Hash(i, 1, 542) * Mathf.PI * 2f;
                float lat = (VoxelArt.Hash(i, 2, 542) - 0.4f) * 2.6f;
                Vector3 p = new Vector3(Mathf.Cos(yaw) * Mathf.Cos(lat) * 9f, Mathf.Sin(lat) * 7.5f, Mathf.Sin(yaw) * Mathf.Cos(lat) * 7.5f);
                g.Ellipsoid(p.x, p.y, p.z, 2f, 1.8f, 2f, VoxelArt.Hash(i, 3, 542) > 0.5f ? bump : skinLit);
            }
            // spines on the upper half, each rising from a raised base
            for (int i = 0; i < 11; i++)
            {
                float yaw = VoxelArt.Hash(i, 4, 543) * Mathf.PI * 2f;
                float lat = 0.2f + VoxelArt.Hash(i, 5, 543) * 1.1f;
                Vector3 dir = new Vector3(Mathf.Cos(yaw) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Sin(yaw) * Mathf.Cos(lat));
                Vector3 at = new Vector3(dir.x * 9f, dir.y * 7.5f, dir.z * 7.5f);
                float len = 2.5f + VoxelArt.Hash(i, 6, 543) * 3f;
                g.Line(at - dir, at + dir * len + Vector3.up * len * 0.4f, 1.1f, i % 2 == 0 ? horn : hornDark, 0f);
                g.Ellipsoid(at.x, at.y, at.z, 1.6f, 1f, 1.6f, hornDark);
            }
            // glowing warts over the front, clear of the face
            for (int i = 0; i < 14; i++)
            {
                float yaw = Mathf.Lerp(-1.1f, 1.1f, VoxelArt.Hash(i, 7, 544));
                float lat = Mathf.Lerp(-0.7f, 0.9f, VoxelArt.Hash(i, 8, 544));
                Vector3 dir = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Cos(yaw) * Mathf.Cos(lat));
                Vector3 wp = new Vector3(dir.x * 10.2f, dir.y * 8.7f, dir.z * 8.7f);
                // Warts landing inside the eye area (within 6 of the centre line, 5 of the eye's
                // height) are dropped, so fewer than 14 may appear.
                if (Mathf.Abs(wp.x) < 6f && Mathf.Abs(wp.y - 1f) < 5f) continue;    // keep the face
                float rr = 0.9f + VoxelArt.Hash(i, 9, 544) * 0.8f;
                g.Ellipsoid(wp.x, wp.y, wp.z, rr + 0.7f, rr + 0.7f, rr + 0.7f, wart);
                g.Ellipsoid(wp.x + dir.x * 0.6f, wp.y + dir.y * 0.6f, wp.z + dir.z * 0.6f, rr, rr, rr,
                    i % 3 == 0 ? wartTip : wartTipDim);
                g.Set(Mathf.RoundToInt(wp.x + dir.x * (rr + 0.6f)), Mathf.RoundToInt(wp.y + dir.y * (rr + 0.6f)), Mathf.RoundToInt(wp.z + dir.z * (rr + 0.6f)), crack);
            }
            // glowing veins radiating out from around the eye
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                g.Line(
                    new Vector3(Mathf.Cos(a) * 6.5f, 1f + Mathf.Sin(a) * 5.5f, 6f),
                    new Vector3(Mathf.Cos(a) * 9f, 1f + Mathf.Sin(a) * 7.5f, 3f),
                    0f, vein, -1f);
            }
            VoxelArt.Drips(g, -9, 9, -8, 8, -3, -9, 1, 4, skinDeep, skinLit, 545, 0.5f);
            g.Grime(0.1f, 546);

            // huge eye: a rimmed disc with a glowing iris and pupil
            g = b[eye];
            for (int x = -7; x <= 7; x++) for (int y = -6; y <= 6; y++)
            {
                // Elliptical distance: d < 1 is inside the 6.4 by 5.4 disc; 0.72 to 1 becomes the
                // rim, under 0.5 the pupil.
                float d = (x / 6.4f) * (x / 6.4f) + (y / 5.4f) * (y / 5.4f);
                if (d > 1f) continue;
                if (d > 0.72f) { g.Set(x, y, 0, wart); g.Set(x, y, 1, d > 0.86f ? bump : wart); }
                else
                {
                    g.Set(x, y, 0, d > 0.5f ? iris : pupil);
                    if (d < 0.45f) g.Set(x, y, 1, pupil);
                }
            }
            g.Box(0, -4, 1, 0, 4, 2, crack);    // slit down the middle
            g.Box(-1, -2, 2, 1, 2, 2, crack);   // and across: a plus
            g.Set(2, 3, 2, Hex(0xFFE8B0));      // glint

            // tentacles: a tube that tapers toward the tip, ringed with
            // dark bands, the last segment ending in a bulb with spikes
            for (int s = 0; s < Tentacles * Segs; s++)
            {
                // Tentacle bones are contiguous from tentacle0, tentacle-major, so s / Segs is the
                // tentacle and s % Segs its segment (48 bones).
                g = b[tentacle0 + s];
                int seg = s % Segs;
                float top = Mathf.Lerp(1.2f, 0.6f, seg / (float)Segs);
                float bottom = Mathf.Lerp(1.2f, 0.6f, (seg + 1) / (float)Segs);
                g.Line(Vector3.zero, new Vector3(0f, -7f, 0f), top, ((s / Segs) & 1) == 0 ? skin : skinLit, bottom);
                for (int y = -2; y >= -7; y -= 3)             // rings
                    g.Tint(-3, y, -3, 3, y, 3, bump);
                if (seg == Segs - 1)
                {
                    // bulbous tip with four spikes pointing down and out
                    g.Ellipsoid(0f, -7.5f, 0f, 2.2f, 2.4f, 2.2f, skinLit);
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * Mathf.PI / 2f + 0.4f;
                        Vector3 dir = new Vector3(Mathf.Cos(a), -0.8f, Mathf.Sin(a)).normalized;
                        g.Line(new Vector3(0, -8f, 0), new Vector3(0, -8f, 0) + dir * 3f, 0.6f, horn, 0.2f);
                    }
                }
                g.Grime(0.08f, 547 + s);
            }
        }

        public override void OnSpawned(Enemy e)
        {
            Sfx.Play(SfxId.Roar, 1f, 0.3f, 0.02f);
            // The ring is drawn at the feet so the spawn effect sits on the ground.
            Fx.Ring(e.FeetPosition, new Color(0.22f, 0.16f, 0.26f), 9f, 48, 1.4f);
        }

        public override void OnAttack(Enemy e)
        {
            // 1600 is 40 squared: the zap is only heard within 40 units.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 1600f)
                Sfx.Play(SfxId.Zap, 0.7f, 0.4f, 0.03f);
        }

        public override void OnDeath(Enemy e)
        {
            Sfx.Play(SfxId.Roar, 1f, 0.28f, 0.02f);
        }

        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Growl, volume * 2.2f, Random.Range(0.25f, 0.35f), 0.02f);
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;
            float atk = i.Attack;
            // Clamp keeps Bump fed a 0..1 value even if Attack overshoots.
            float lunge = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01(atk)) : 0f;
            float spawn = 1f - i.Spawn;
            float death = i.Death;
            // Sinking completes 2.4 time units into death, matching SinkDuration.
            float die = death >= 0f ? ProcAnim.Smooth01(death / 2.4f) : 0f;
            float S = Rig.VoxelSize;

            // a barely-there bob and a slow roll; it dips on the slam,
            // rises while spawning and sinks as it dies
            float bob = Mathf.Sin(t * 0.7f);
            // The sink is in voxel units times S, about 18 voxels down.
            Offset(b, body, new Vector3(Mathf.Sin(t * 0.3f) * 0.3f, bob * 0.35f - lunge * 2.2f - die * 18f * S + spawn * 3f, 0));
            float slamLean = Mathf.Clamp(b.LocalVelocity.z * 2f, -6f, 8f) + lunge * 6f + b.HitPitch.Value * 0.1f + die * 18f;
            Rot(b, body, slamLean + Mathf.Sin(t * 0.37f) * 3f, Mathf.Sin(t * 0.21f) * 6f, Mathf.Sin(t * 0.29f) * 4f + Bank(b, 0.005f, 6f) + die * 12f);
            // Scale is squashed on y and stretched on x/z in step with the bob, as a slow
            // breathing pulse.
            b[body].localScale = new Vector3(1f + bob * 0.015f, 1f - bob * 0.01f, 1f + bob * 0.015f);

            // eye tracks you while it lives, widens on the slam and closes as it dies
            Vector2 look = LookAngles(b[eye], i.Target);
            // Once dying, gaze becomes 0 and the eye stops tracking.
            float gaze = death >= 0f ? 0f : 1f;
            // Subtracting slamLean keeps the eye on target while the body pitches.
            Rot(b, eye, (Mathf.Clamp(look.y, -30f, 30f) - slamLean) * 0.6f * gaze,
                Mathf.Clamp(look.x, -35f, 35f) * 0.6f * gaze, 0f);
            float eyeOpen = 1f + lunge * 0.2f + Mathf.Sin(t * 2.3f) * 0.02f;
            // Death closes the eye to 15 percent height.
            b[eye].localScale = new Vector3(eyeOpen, eyeOpen * (1f - die * 0.85f), 1f);

            // the root segments sway with its motion; on a slam every
            // tentacle kicks at once
            float pitchSway = b.S0.Step(-b.LocalVelocity.z * 5f, 0.5f, 0.4f, dt);
            float rollSway = b.S1.Step(b.LocalVelocity.x * 5f, 0.5f, 0.4f, dt);
            for (int s = 0; s < Tentacles * Segs; s++)
            {
                int seg = s % Segs;
                int strand = s / Segs;
                // Must match the angle used when the tentacles were built, so the kick pushes each
                // tentacle along its own ring direction.
                float ang = (strand + 0.5f) * Mathf.PI * 2f / Tentacles;
                // writhing: each segment waves on its own phase, harder at the tip
                float wave = Mathf.Sin(t * 0.9f - seg * 0.8f + strand * 0.9f) * (5f + seg * 3f);
                // Root segments kick one way and the rest the other, so the slam folds each
                // tentacle rather than just swinging it.
                float kick = lunge * (seg == 0 ? -10f : 8f) - die * 6f;
                RotBind(b, tentacle0 + s,
                    wave * Mathf.Cos(ang) + (seg == 0 ? pitchSway : 0f) + kick * -Mathf.Sin(ang),
                    Mathf.Sin(t * 0.6f + strand) * 4f,
                    wave * Mathf.Sin(ang) + (seg == 0 ? rollSway : 0f) + kick * Mathf.Cos(ang));
            }
        }
    }
}
