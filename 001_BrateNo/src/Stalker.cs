/*
 * Defines one monster species: Build lays out a bone hierarchy and paints voxel shapes onto each
 * bone, and AfterBake turns the stored bone indices into leg and arm reach specs and clones two
 * brighter glare materials. Each frame, SpeedScale counts down timers in State[5] and State[6] and
 * steps a mode in State[4] through stalk, stare, charge and recover, returning a speed multiplier.
 * Animate reads the same mode to swap materials, smooth stare and charge weights and pose the
 * bones, and hands off to Die once a death time is present. OnReset seeds the three state slots.
 */
using UnityEngine;

namespace BrateNo
{
    public sealed class Stalker : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by Build; AfterBake, Animate and Die address bones through them,
        /// so they must be set before those run.
        /// </summary>
        private int root, pelvis, chest, head, jaw, shoulderL, shoulderR;
        private LegSpec[] legs;
        private LegSpec armL, armR;
        private Material glare;
        private Material glareElite;

        /// <summary>
        /// Stored as floats in State[4] and read back by casting; Recover has no case of its own
        /// and is handled by the default branch of SpeedScale.
        /// </summary>
        private const int Stalk = 0, Stare = 1, Charge = 2, Recover = 3;

        // A tall, lanky creature on two legs with long dangling arms, a plated back and glowing eyes: it drifts
        // slowly, stops to stare, then charges. While it stares or charges it switches to a glaring material.
        public Stalker()
        {
            Radius = 0.55f; HalfHeight = 1.4f; AttackRange = 1.2f; AttackDuration = 0.6f; AttackCooldown = 1.4f;
            Lunge = 1.3f; DeathDuration = 1.5f; SinkDuration = 0.9f; SpawnDuration = 1.3f;
            BloodColor = new Color(0.10f, 0.08f, 0.10f);
        }

        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.07f); }
        protected override float GlowStrength { get { return 2.6f; } }

        protected override void Build(RigBuilder b)
        {
            var body = Hex(0x232327);
            var plate = Hex(0x37373D);
            var mid = Hex(0x4A3E37);
            var under = Hex(0x2C2420);
            var skin = Hex(0xD6CEB4);
            var shadow = Hex(0x100505);
            var dark = Hex(0x121010);

            var eye = b.Glow(Hex(0x8FF0FF));
            var token = b.Glow(Hex(0xFFFFFF));
            var gild = b.Glow(Hex(0xFF4A28));

            // Parent -1 makes Root the top of the hierarchy; every later bone names an earlier
            // index as its parent.
            root = b.Bone("Root", -1, Vector3.zero, Vector3.zero);
            pelvis = b.Bone("Pelvis", root, new Vector3(0, 22, 0), Vector3.zero);
            chest = b.Bone("Chest", pelvis, new Vector3(0, 5, 0), Vector3.zero);
            head = b.Bone("Head", chest, new Vector3(0, 10, 2), Vector3.zero);
            jaw = b.Bone("Jaw", head, new Vector3(0, 4, 3), Vector3.zero);
            shoulderL = b.Bone("ShoulderL", chest, new Vector3(-5, 9, 0), Vector3.zero);
            b.Bone("ElbowL", shoulderL, new Vector3(0, -12, 0), Vector3.zero);
            // The parent shoulderL + 1 is taken to be ElbowL, so these three Bone calls must stay
            // in this order with nothing between them; the limb loop below indexes sh + 1 and sh +
            // 2 the same way, and the hips rely on it too.
            b.Bone("HandL", shoulderL + 1, new Vector3(0, -12, 0), Vector3.zero);
            shoulderR = b.Bone("ShoulderR", chest, new Vector3(5, 9, 0), Vector3.zero);
            b.Bone("ElbowR", shoulderR, new Vector3(0, -12, 0), Vector3.zero);
            b.Bone("HandR", shoulderR + 1, new Vector3(0, -12, 0), Vector3.zero);
            int hipL = b.Bone("HipL", pelvis, new Vector3(-2, -1, 0), Vector3.zero);
            b.Bone("KneeL", hipL, new Vector3(0, -11, 0), Vector3.zero);
            b.Bone("FootL", hipL + 1, new Vector3(0, -9, 0), Vector3.zero);
            int hipR = b.Bone("HipR", pelvis, new Vector3(2, -1, 0), Vector3.zero);
            b.Bone("KneeR", hipR, new Vector3(0, -11, 0), Vector3.zero);
            b.Bone("FootR", hipR + 1, new Vector3(0, -9, 0), Vector3.zero);

            // Pelvis - slim, with plated strips hanging behind it.
            var g = b[pelvis];
            g.Box(-2, -2, -1, 2, 1, 1, body);
            // Each strip hangs from y = -2 down by (int)(H(x, 1, 51) * 6) voxels, so a hash of 0.5
            // adds 3 voxels; the fixed seed keeps the pattern the same on every build.
            for (int x = -2; x <= 2; x++) g.Box(x, -2 - (int)(H(x, 1, 51) * 6f), 1, x, -2, 1, plate);
            g.Grime(0.12f, 51);

            // Chest - long and narrow, with a row of vertical plates along the back.
            g = b[chest];
            g.Ellipsoid(0, 4, 0, 3, 5, 2, body);
            g.Box(-4, 8, -1, 4, 9, 1, body);                               // spine ridge
            // z takes only -2 and 2, giving a front and a back row of nine plates each.
            for (int x = -4; x <= 4; x++) for (int z = -2; z <= 2; z += 4)
            {
                int top = 8 - (int)(H(x, z, 52) * 3f);
                int h = 4 + (int)(H(x, z, 53) * 8f);
                // With z even, the parity of x + z follows x; C# % keeps the sign, so x = -3, z =
                // -2 gives -5 % 2 = -1 and picks plate, just as odd positive x does.
                g.Box(x, top - h, z, x, top, z, (x + z) % 2 == 0 ? body : plate);   // plates
            }
            g.Grime(0.12f, 52);

            // Head - neck, skull, a recessed face with glowing eyes and marks, a pale face band with teeth,
            // and spines along the back of the skull.
            g = b[head];
            g.Line(Vector3.zero, new Vector3(0, 3, 1), 1f, body, -1);       // neck, swept up and forward
            g.Ellipsoid(0, 9, 0, 5.4f, 5f, 4.4f, body);                     // skull - wider than the neck
            g.Ellipsoid(0, 8, 2, 5f, 4.6f, 3.6f, mid);                      // recessed face
            g.Ellipsoid(0, 10, 5, 2.4f, 2.4f, 1.2f, eye);                   // the eyes
            g.Set(0, 10, 6, token); g.Set(0, 11, 6, token); g.Set(1, 10, 6, token);
            g.Set(-3, 11, 4, gild); g.Set(3, 12, 4, gild);
            g.Tint(-4, 5, 3, 4, 6, 6, under);
            // Runs after the face shapes so it carves a gap through them; the shadow row and teeth
            // below are then drawn back into the top of that gap.
            g.EraseBox(-5, 3, 2, 5, 4, 7);
            g.Box(-4, 5, 4, 4, 5, 5, shadow);
            // x & 1 works on negative values too: -4 gives 0 (skin) and -3 gives 1 (shadow), so
            // the teeth alternate across all nine columns.
            for (int x = -4; x <= 4; x++) g.Set(x, 5, 5, (x & 1) == 0 ? skin : shadow);   // teeth
            g.Set(-5, 6, 3, skin); g.Set(5, 6, 3, skin);                    // cheekbones
            // x runs -5, -3, …, 5, giving six spines on the back face at z = -3, each starting up
            // to five voxels below y = 4.
            for (int x = -5; x <= 5; x += 2) g.Box(x, 4 - (int)(H(x, 2, 54) * 5f), -3, x, 8, -3, body);   // spines at the back
            g.Grime(0.08f, 53);

            // Jaw - small, a wedge of teeth.
            g = b[jaw];
            g.Box(-4, -2, -2, 4, 0, 2, mid);
            g.Box(-3, 0, -1, 3, 0, 1, shadow);                              // narrow slot mouth
            // The parity test is the reverse of the upper row, so the lower teeth fall where the
            // upper row has gaps.
            for (int x = -4; x <= 4; x++) g.Set(x, 0, 2, (x & 1) == 0 ? shadow : skin);  // lower teeth at the slot
            g.Tint(-4, -2, -2, 4, -2, 2, under);
            for (int x = -3; x <= 3; x += 2) g.Box(x, -2 - (int)(H(x, 3, 55) * 4f), -1, x, -2, -1, body);

            // Limbs - thin, with long dark feet.
            for (int side = -1; side <= 1; side += 2)
            {
                int sh = side < 0 ? shoulderL : shoulderR;
                // b[sh] is the shoulder, b[sh + 1] the elbow and b[sh + 2] the hand, following the
                // order of the Bone calls.
                g = b[sh]; g.Line(Vector3.zero, new Vector3(0, -12, 0), 0.9f, body, 0.7f);
                for (int j = 0; j < 4; j++) g.Line(new Vector3(0, -2 - j * 3, -1), new Vector3(0, -5 - j * 3, -2), 0f, plate, -1);
                g.Grime(0.12f, 56 + side);
                g = b[sh + 1]; g.Line(Vector3.zero, new Vector3(0, -12, 0), 0.7f, body, 0.5f);
                g = b[sh + 2];
                g.Box(-1, -2, 0, 1, 0, 1, under);
                // Mathf.RoundToInt rounds halves to even, so k = -1 puts the claw tip at x = -2
                // and k = 1 at x = 2, while k = 0 stays at 0.
                for (int k = -1; k <= 1; k++) { g.Line(new Vector3(k, -2, 1), new Vector3(k * 1.5f, -8, 2), 0, under, -1); g.Set(Mathf.RoundToInt(k * 1.5f), -9, 2, dark); }

                int hip = side < 0 ? hipL : hipR;
                g = b[hip]; g.Line(Vector3.zero, new Vector3(0, -11, 0), 1f, body, 0.8f);
                g.Grime(0.12f, 58 + side);
                g = b[hip + 1]; g.Line(Vector3.zero, new Vector3(0, -9, 0), 0.8f, body, 0.6f);
                g = b[hip + 2];
                g.Box(-1, -1, -1, 1, 0, 1, under);
                for (int k = -1; k <= 1; k++) g.Line(new Vector3(k, -1, 1), new Vector3(k, -1, 4), 0, under, -1);
            }
        }

        protected override void AfterBake()
        {
            // HipL and HipR are found by name, while the arms use the stored shoulder indices; Die
            // walks exactly two entries, pairing legs[0] with armL and legs[1] with armR.
            legs = new[]
            {
                Leg(Rig.Find("HipL"), new Vector3(-2.5f, 0, 0), 0f, 1, 0), Leg(Rig.Find("HipR"), new Vector3(2.5f, 0, 0), 0.5f, 1, 0),
            };
            // Very long, dangling arms, reaching down and forward on their own phase.
            armL = Leg(shoulderL, new Vector3(-6f, 0, -3), 0f, -1, 0, false);
            armR = Leg(shoulderR, new Vector3(6f, 0, -3), 0f, -1, 0, false);

            // new Material copies the rig's normal and elite materials; Animate tells the four
            // apart by reference, so these instances must not be replaced later.
            glare = new Material(Rig.Normal) { name = "Stalker Glare" };
            glare.SetColor("_EmissionColor", Color.white * 7f);
            glareElite = new Material(Rig.Elite) { name = "Stalker Glare Elite" };
            glareElite.SetColor("_EmissionColor", Color.white * 9f);
        }

        /// <summary>
        /// Slot 4 is the mode, slot 5 the phase timer and slot 6 the stalk-to-stare timer, so the
        /// first stare can come after 1 to 3 seconds.
        /// </summary>
        public override void OnReset(MonsterBody b) { b.State[4] = Stalk; b.State[5] = 0; b.State[6] = Random.Range(1f, 3f); }
        public override void Vocalize(Enemy e, float volume) { }      // a stalker makes no idle sounds

        private int Mode(MonsterBody b) { return (int)b.State[4]; }
        private void SetMode(MonsterBody b, int mode, float time) { b.State[4] = mode; b.State[5] = time; }

        /// <summary>
        /// Besides scaling speed, this is the only place the mode advances, so the behaviour stalls
        /// if it is not called each frame. Both timers drop every call in every mode; State[6]
        /// keeps going negative and is refilled only on leaving Recover.
        /// </summary>
        public override float SpeedScale(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            b.State[5] -= dt;                       // phase timer
            b.State[6] -= dt;                       // stalk-to-stare timer

            switch (Mode(b))
            {
                case Stalk:
                    // Once the timer has run out, a target outside 3 to 15 units leaves the
                    // stalker drifting, and it stares as soon as the distance falls into range.
                    if (b.State[6] <= 0 && i.Distance < 15f && i.Distance > 3f)
                    {
                        SetMode(b, Stare, Random.Range(0.8f, 1.2f));
                        if (Player.Instance != null && i.Distance < 20f) Sfx.Play(SfxId.Growl, 0.35f, 1.6f, 0.05f);
                    }
                    return 0.75f;                   // a slow, unreadable drift
                case Stare:
                    if (b.State[5] <= 0)
                    {
                        // A stare lasts 0.8 to 1.2 seconds and then becomes a 1.7 second charge.
                        SetMode(b, Charge, 1.7f);
                        Sfx.Play(SfxId.Shriek, 0.45f, Random.Range(0.6f, 0.7f), 0.04f);
                    }
                    return 0f;
                case Charge:
                    // A charge ends early once the target is within 1 unit, then Recover holds for
                    // 1.1 seconds at the lowest speed.
                    if (b.State[5] <= 0 || i.Distance < 1f) SetMode(b, Recover, 1.1f);
                    return 2.6f;
                default:
                    // Back to Stalk with a fresh 2.5 to 4 second wait, so the full loop runs
                    // stalk, stare, charge, recover, stalk.
                    if (b.State[5] <= 0) { SetMode(b, Stalk, 0f); b.State[6] = Random.Range(2.5f, 4f); }
                    return 0.35f;
            }
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;
            var sheet = b.Renderer;
            int mode = Mode(b);
            // Glare only while alive, so a dying stalker drops back to its plain glow.
            bool glaring = i.Death < 0 && (mode == Stare || mode == Charge);
            // Elite status is read from the current material, so it carries through swaps between
            // the plain and glare variants.
            bool elite = sheet.sharedMaterial == Rig.Elite || sheet.sharedMaterial == glareElite;
            Material glow = glaring ? (elite ? glareElite : glare) : (elite ? Rig.Elite : Rig.Normal);
            // The material is only replaced when it is one of the four known ones, leaving any
            // other material alone; this runs before the death return so the swap still happens on
            // the frame death begins.
            if (sheet.sharedMaterial != glow && (sheet.sharedMaterial == Rig.Normal || sheet.sharedMaterial == Rig.Elite || sheet.sharedMaterial == glare || sheet.sharedMaterial == glareElite)) sheet.sharedMaterial = glow;

            if (i.Death >= 0) { Die(b, i.Death, t); return; }

            // Only horizontal velocity counts toward the gait, so vertical motion does not start
            // the legs.
            float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float trot = ProcAnim.SmoothRange(0.05f, 0.7f, speed);

            float chase = b.S1.Step(mode == Charge ? 1f : 0f, 2.5f, 0.8f, dt);
            float gaze = b.S0.Step(mode == Stare ? 1f : 0f, 3f, 0.9f, dt);

            // A cadence of 1.9 at chase 0 rises to 2.4 at full charge.
            float cadence = Mathf.Lerp(1.9f, 2.4f, chase);          // stalking is slow; charging is quick
            MonsterSpecies.AdvanceGait(b, cadence, dt);
            // b.Phase is scaled by 2π to give the gait angle in radians.
            float ph = b.Phase * 6.2831855f;

            float spawn = 1f - i.Spawn;

            float attack = i.Attack >= 0 ? ProcAnim.Bump(i.Attack) : 0f;

            // Body - a long low glide.
            float gait = -Mathf.Abs(Mathf.Cos(ph)) * 0.05f * trot;
            Offset(b, pelvis, new Vector3(Mathf.Sin(ph) * 0.03f * trot, -0.12f - chase * 0.12f + gait, 0));
            MonsterSpecies.Rot(b, pelvis, 6f + chase * 16f, Mathf.Cos(ph) * 6f * trot, MonsterSpecies.Bank(b, 0.012f, 16f));
            // At rest with nothing else active the lean is 22 degrees plus a 2 degree sway; a full
            // charge adds 30 for 52, and a spawn value of 1 takes 30 away.
            float lean = 22f + chase * 30f + Mathf.Sin(t * 0.9f) * 2f * (1f - gaze) + attack * 20f + b.HitPitch.Value * 0.5f - spawn * 30f;
            MonsterSpecies.Rot(b, chest, lean, -Mathf.Cos(ph) * 9f * trot, Mathf.Sin(ph) * 4f * trot + b.HitRoll.Value * 0.5f);

            // Head - tracks the target, tilts slowly while stalking and cocks to one side while staring;
            // the jaw opens wider as it stares, charges and attacks.
            float target = Mathf.Lerp(Mathf.Sin(t * 0.45f) * 22f * (1f - gaze) * (1f - chase), 38f * Mathf.Clamp01(b.State[5] < 0 ? 1f : 1f - b.State[5]), gaze);
            // The roll target above blends from an idle tilt to a cocked head as gaze rises; its
            // 38 degree cock scales with 1 - State[5], so 0.6 seconds left gives 38 × 0.4 = 15.2
            // degrees, and a spent timer gives the full 38.
            Vector2 look = MonsterSpecies.LookAngles(b[head], i.Target + Vector3.up * 0.4f);
            // aim is at least the stare or charge weight, so the head locks on during either
            // however far the target is, and it is scaled down by spawn.
            float aim = Mathf.Max(ProcAnim.SmoothRange(18f, 8f, i.Distance), Mathf.Max(gaze, chase)) * (1f - spawn);
            MonsterSpecies.Rot(b, head,
                Mathf.Clamp(look.y, -50, 40) * aim - lean * 0.55f * aim + Mathf.Sin(ph * 2) * 3f * trot,
                Mathf.Clamp(look.x, -70, 70) * aim,
                target + b.HitRoll.Value * 0.3f);
            // The jaw rests at 4 degrees, opens by 10 when staring, 35 when charging and 30 in an
            // attack, and chatters by 2 degrees only while charging.
            MonsterSpecies.Rot(b, jaw, 4f + gaze * 10f + chase * 35f + attack * 30f + Mathf.Sin(t * 7f) * 2f * chase, 0, 0);

            MonsterSpecies.StepLegs(b, legs, Mathf.Lerp(0.66f, 0.42f, chase), cadence, Mathf.Lerp(0.32f, 0.26f, chase), trot);

            // Arms - dangling while stalking, swinging while charging, raised while spawning.
            for (int side = -1; side <= 1; side += 2)
            {
                var spec = side < 0 ? armL : armR;
                // Both blocks run when chase is between 0.02 and 0.98, so the dangling reach pose
                // is computed first and the swing below blends over it.
                if (chase < 0.98f && spawn < 0.5f)
                {
                    float wave = Mathf.Sin(ph + side) * 0.06f * trot;
                    Vector3 goal = spec.Neutral + new Vector3(0, spec.Sole + 0.08f + wave, -0.15f * trot + wave);
                    MonsterSpecies.Reach(b, spec, goal, null);
                }
                if (chase > 0.02f || spawn >= 0.5f || attack > 0.02f)
                {
                    // Read after Reach so the slerp starts from the reached pose rather than from
                    // the previous frame's rotation.
                    var upArm = b[spec.Upper].localRotation;
                    // A π offset puts the right arm half a cycle behind the left, so the arms
                    // swing in turn.
                    float sway = Mathf.Sin(ph + (side < 0 ? 0f : Mathf.PI)) * 70f;
                    Quaternion spine = Quaternion.Euler(-40f + sway - lean * 0.6f - attack * 80f, 0,
                        side * (25f + Mathf.Sin(t * 5f + side) * 10f));
                    // While spawning, the swing is replaced by arms raised about 150 degrees, and
                    // the weight below is forced to 1.
                    if (spawn >= 0.5f) spine = Quaternion.Euler(-150f + Mathf.Sin(t * 8 + side * 2) * 20f, 0, side * 20f);
                    float weight = Mathf.Max(chase, Mathf.Max(attack, spawn >= 0.5f ? 1f : 0f));
                    b[spec.Upper].localRotation = Quaternion.Slerp(upArm, spine, weight);
                    b[spec.Lower].localRotation = Quaternion.Slerp(b[spec.Lower].localRotation,
                        Quaternion.Euler(-30f - Mathf.Sin(ph) * 20f, 0, 0), Mathf.Max(chase, attack));
                }
            }
        }

        // Death: the pelvis drops, the body tips over, head and jaw hang and the limbs go limp.
        private void Die(MonsterBody b, float d, float t)
        {
            // fall covers the first 0.5 seconds, while lower starts at 0.35 and spans 0.6 seconds,
            // so at d = 0.5 fall is done and lower has gone a quarter of its input range.
            float fall = ProcAnim.Smooth01(d / 0.5f);
            float lower = ProcAnim.Smooth01((d - 0.35f) / 0.6f);
            Offset(b, pelvis, new Vector3(0, -1f * fall, 0));
            // The whole rig tips forward by up to 70 degrees and rolls toward DeathDir.x.
            MonsterSpecies.Rot(b, root, lower * 70f, 0, b.DeathDir.x * 15f * lower);
            MonsterSpecies.Rot(b, pelvis, 20f * fall, 0, 0);
            // The chest shudder fades to nothing as fall reaches 1.
            MonsterSpecies.Rot(b, chest, 50f * fall, 0, Mathf.Sin(t * 22f) * 4f * (1 - fall));
            MonsterSpecies.Rot(b, head, 40f * fall, 0, 50f * fall);
            MonsterSpecies.Rot(b, jaw, 40f * fall, 0, 0);
            for (int i = 0; i < 2; i++)
            {
                var l = legs[i];
                MonsterSpecies.Reach(b, l, l.Neutral + new Vector3(0, l.Sole + 0.1f * fall, -0.5f * fall), null);
                var arm = i == 0 ? armL : armR;
                float swing = i == 0 ? -1f : 1f;
                // Arm rotations are set outright rather than blended, so the arm pose from the
                // last live frame is dropped.
                b[arm.Upper].localRotation = Quaternion.Euler(-30f * fall, 0, swing * 15f * fall);
                b[arm.Lower].localRotation = Quaternion.Euler(-60f * fall, 0, 0);
            }
        }
    }
}
