/*
 * Defines a boss monster species. The constructor sets size and timing, Build assembles a voxel
 * rig of a body, a head, two mandibles, eight three-bone legs and three three-segment tendrils,
 * and AfterBake derives per-leg walking data from that rig. OnReset prepares each body's foot
 * arrays and state slots. Animate then poses the rig every frame from MonsterInput and the boss
 * controller's decisions. Across frames Animate keeps its own MonsterBody.State slots: slot 4
 * times the emergence, slots 5 to 7 hold a frozen strike target, slot 8 latches the strike stage
 * and slot 9 spaces footfall effects. Bone indices are found by arithmetic on Build's creation
 * order, so Build, AfterBake and Animate must keep the same layout.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Mother of the Tunnel: a large eight-legged crawler with snapping mandibles and
    /// three trailing tendrils. Her front legs carry the strike, the grab and the sweep.
    /// </summary>
    public sealed class Mother : MonsterSpecies
    {
        /// <summary>
        /// Fixes the body size, attack timing and lifecycle durations that the base species reads
        /// for every Mother.
        /// </summary>
        public Mother()
        {
            Radius = 2.6f;
            HalfHeight = 3.4f;
            AttackRange = 2.6f;
            AttackDuration = 1.15f;
            AttackCooldown = 2.8f;
            Lunge = 1.0f;
            DeathDuration = 3.4f;
            SinkDuration = 2f;
            SpawnDuration = 2.8f;
            BloodColor = new Color(0.25f, 0.05f, 0.02f);
        }

        // ------------------------------------------------------------------ shape

        private int root, body, head, mandL, mandR, tendril0;
        /// <summary>
        /// LegCount must stay twice the number of FootVoxels rows, because each row supplies one
        /// left and one right foot. The tendril constants drive both Build and the index arithmetic
        /// in Animate.
        /// </summary>
        private const int LegCount = 8, Tendrils = 3, TendrilSegs = 3;
        /// <summary>
        /// Resting foot positions for the right-hand legs in voxel units, one per row from front to
        /// back; left legs mirror x.
        /// </summary>
        private static readonly Vector3[] FootVoxels =
        {
            new Vector3(17, 0, 17), new Vector3(22, 0, 6), new Vector3(22, 0, -6),
            new Vector3(17, 0, -17),
        };
        /// <summary>
        /// Per-leg walking data built in AfterBake, indexed by leg number, where even numbers are
        /// left legs.
        /// </summary>
        private LegSpec[] legs;
        /// <summary>
        /// Gait group of each leg, 0 or 1. A planted leg starts a step only when no leg of the
        /// other group is mid-step.
        /// </summary>
        private int[] group;
        private const float Voxel = 0.18f;

        /// <summary>
        /// leg / 2 picks the row (clamped to the four rows), even legs flip to negative x, and the
        /// result is scaled by Voxel. Example: leg 3 reads row 1 (22, 0, 6), keeps x positive and
        /// becomes (3.96, 0, 1.08).
        /// </summary>
        public static Vector3 NeutralFoot(int leg)
        {
            var f = FootVoxels[Mathf.Clamp(leg / 2, 0, 3)];
            return new Vector3(f.x * (leg % 2 == 0 ? -1 : 1), 0, f.z) * Voxel;
        }

        /// <summary>
        /// The builder uses the same voxel size that NeutralFoot scales by.
        /// </summary>
        protected override RigBuilder MakeBuilder() => new RigBuilder(Voxel);
        protected override float GlowStrength => 3.0f;

        protected override void Build(RigBuilder b)
        {
            var shell = Hex(0x1c1513); var dark = Hex(0x2a1f1a);
            var mid = Hex(0x3b2c24); var rib = Hex(0x4a2420);
            var wet = Hex(0x7a5a50); var bone = Hex(0xcbbe9c);
            var slit = b.Glow(Hex(0x5c1806));
            var eye = b.Glow(Hex(0xffb020));
            var throat = b.Glow(Hex(0xd03a0c));

            // Bones must be created in exactly this order. Later code reaches legs as first + L *
            // 3 and tendril segments as tendril0 + t * 3 + s, which relies on each Bone call
            // returning the next consecutive index.
            root = b.Bone("Root", -1, Vector3.zero);
            body = b.Bone("Body", root, new Vector3(0, 22, 0));
            head = b.Bone("Head", body, new Vector3(0, -1, 9));
            mandL = b.Bone("MandibleL", head, new Vector3(-3, -2, 3));
            mandR = b.Bone("MandibleR", head, new Vector3(3, -2, 3));

            // Index of the first hip bone. Legs are created row by row, left then right, so leg L
            // = row * 2 + (right ? 1 : 0), which matches NeutralFoot's rule that even legs are on
            // the left.
            int first = -1;
            int[] zRow = { 6, 2, -2, -6 };
            for (int row = 0; row < 4; row++)
                for (int side = -1; side <= 1; side += 2)
                {
                    int hip = b.Bone($"Leg{row}{(side < 0 ? "L" : "R")}", body,
                        new Vector3(5 * side, 1, zRow[row]));
                    b.Bone($"Knee{row}{(side < 0 ? "L" : "R")}", hip, new Vector3(0, -20, 0));
                    // hip + 1 is the knee created on the line above, so each leg is a chain of
                    // three consecutive bones: hip, knee, tip.
                    b.Bone($"Tip{row}{(side < 0 ? "L" : "R")}", hip + 1, new Vector3(0, -31, 0));
                    if (first < 0) first = hip;
                }

            // Three trailing tendrils of three segments each.
            tendril0 = -1;
            // Rest offsets of each tendril's first segment on the body. Every later segment hangs
            // 4 voxels below its parent.
            var shoulders = new[] { new Vector3(-2, -4, -3), new Vector3(2, -4, -6), new Vector3(0, -4, 1) };
            for (int t = 0; t < Tendrils; t++)
            {
                int parent = body;
                var rest = shoulders[t];
                for (int s = 0; s < TendrilSegs; s++)
                {
                    int seg = b.Bone($"Tendril{t}{s}", parent, rest);
                    if (tendril0 < 0) tendril0 = seg;
                    parent = seg;
                    rest = new Vector3(0, -4, 0);
                }
            }

            var m = b[body];
            m.Ellipsoid(0, 0, 0, 7f, 5f, 8f, shell);
            m.Ellipsoid(0, 1, -9, 6f, 5.5f, 6.5f, dark);
            m.Ellipsoid(0, -3, -4, 5, 3, 7, rib);
            // Twenty-six lumps sit on an ellipse 6 wide and 4.6 high around the body axis, and the
            // clamped Lerp keeps their z between -14 and 6.
            for (int i = 0; i < 26; i++)
            {
                float ang = H(i, 1, 61) * Mathf.PI * 2;
                float z = Mathf.Lerp(-14f, 6f, H(i, 2, 61));
                var c = new Vector3(Mathf.Cos(ang) * 6f, Mathf.Sin(ang) * 4.6f + 0.5f, z);
                m.Ellipsoid(c.x, c.y, c.z, 1.4f, 1.2f, 1.6f, H(i, 3, 61) > 0.5f ? mid : shell);
            }
            // Drying arcs between her flanks and her sides: a web with the weaver gone.
            for (int i = 0; i < 6; i++)
            {
                // s runs from -5.5 to 5.5 in steps of 2.2 across six strands. Each strand drops by
                // a quarter of |s|, so outer strands sit lower, and its back end spreads 1.2 times
                // wider.
                float s = (i - 2.5f) * 2.2f;
                m.Line(new Vector3(s, 4.6f - Mathf.Abs(s) * 0.25f, 5f),
                       new Vector3(s * 1.2f, 4.5f - Mathf.Abs(s) * 0.25f, -12f), 0f, slit, -1);
            }
            // Pallid fingers hanging from her underside.
            for (int i = 0; i < 10; i++)
                m.Line(new Vector3((H(i, 4, 0) - .5f) * 8f, -5, (H(i, 5, 0) - .5f) * 12f - 3),
                       new Vector3((H(i, 4, 0) - .5f) * 8f, -7 - H(i, 6, 0) * 3f, (H(i, 5, 0) - .5f) * 12f - 3),
                       0f, wet, -1);
            m.Grime(0.12f, 62);

            m = b[head];
            m.Ellipsoid(0, 0, 2, 4.6f, 4.2f, 4f, shell);
            m.Box(-1, -4, 5, 1, 1, 6, throat);
            // Two staggered rows of teeth, with the loop value used as y. The left row sits at z 5
            // on even values and at 6 on odd ones, and the right row does the opposite. For -4 the
            // left tooth lands at 5 and the right at 6; negative values still give parity through
            // & 1.
            for (int z = -4; z <= 1; z++) { m.Set(-2, z, 5 + (z & 1), bone); m.Set(2, z, 5 + ((z + 1) & 1), bone); }
            foreach (var e in new[] { new Vector3Int(-1, 3, 5), new Vector3Int(1, 3, 5),
                new Vector3Int(-3, 2, 4), new Vector3Int(3, 2, 4), new Vector3Int(0, 4, 4),
                new Vector3Int(-2, 4, 4), new Vector3Int(2, 4, 4), new Vector3Int(-3, 0, 5),
                new Vector3Int(3, 0, 5) })
                m.Set(e.x, e.y, e.z, eye);
            m.Grime(0.10f, 63);

            foreach (int side in new[] { -1, 1 })
            {
                m = b[side < 0 ? mandL : mandR];
                m.Line(Vector3.zero, new Vector3(side * 2f, -3, 4), 1f, shell, 0.8f);
                m.Line(new Vector3(side * 2f, -3, 4), new Vector3(-side * .5f, -5, 6), .6f, mid, 0);
                m.Set(Mathf.RoundToInt(-side * .5f), -5, 6, bone);
            }

            for (int L = 0; L < LegCount; L++)
            {
                // hip, hip + 1 and hip + 2 are the hip, knee and tip bones from the creation loop.
                int hip = first + L * 3;
                m = b[hip];
                // Each limb line runs the same length as the child bone offset set earlier: 20
                // voxels for the thigh and 31 for the shin.
                m.Line(Vector3.zero, new Vector3(0, -20, 0), 1.7f, shell, 1.1f);
                for (int s = 0; s < 5; s++)
                {
                    float y = -2f - s * 3.8f;
                    m.Ellipsoid((H(L, s, 64) - .5f) * 1.5f, y, (H(L, s, 65) - .5f) * 1.5f,
                        1.4f, 1.6f, 1.4f, s % 2 == 0 ? dark : mid);
                }
                // Pillar growth: vertical seams the web stretched wherever there was height.
                for (int s = 0; s < 4; s++)
                    if (H(L, s, 67) > .35f)
                        m.Line(new Vector3(0, -2 - s * 4.5f, 1.5f),
                               new Vector3(0, -4.5f - s * 4.5f, 1.3f), 0f, slit, -1);
                m.Grime(0.12f, 66 + L);

                m = b[hip + 1];
                m.Line(Vector3.zero, new Vector3(0, -31, 0), 1.2f, shell, .45f);
                for (int s = 0; s < 5; s++)
                    m.Ellipsoid(0, -3f - s * 5.5f, 0, 1.2f, 1.4f, 1.2f, dark);
                m.Grime(0.12f, 76 + L);

                m = b[hip + 2];
                m.Line(Vector3.zero, new Vector3(0, -3, 0), .6f, mid, 0);
            }
            for (int t = 0; t < Tendrils; t++)
                for (int s = 0; s < TendrilSegs; s++)
                {
                    // Same segment layout as Build: tendril0 + t * TendrilSegs + s.
                    m = b[tendril0 + t * TendrilSegs + s];
                    // The tendril thins along its length, with radii 0.9, 0.65 and 0.4 for
                    // segments 0 to 2. Colours alternate in a checker by t + s.
                    float r = 0.9f - s * 0.25f;
                    m.Line(Vector3.zero, new Vector3(0, -4, 0), r, (t + s) % 2 == 0 ? rib : wet, r * 0.7f);
                }
        }

        protected override void AfterBake()
        {
            legs = new LegSpec[LegCount];
            group = new int[LegCount];
            var feet = FootVoxels;
            // Finds the first hip by name, then steps by three bones per leg, which is the layout
            // Build created.
            int left = Rig.Find("Leg0L");
            for (int L = 0; L < LegCount; L++)
            {
                int row = L / 2;
                float side = L % 2 == 0 ? -1 : 1;
                int hip = left + L * 3;
                // Hip position relative to the root in voxel units. It adds the body offset
                // because the hip is the body's child, and it ignores bone rotations.
                var assem = (Rig.LocalPositions[body] + Rig.LocalPositions[hip]) / Rig.VoxelSize;
                var neutral = new Vector3(feet[row].x * side, 0, feet[row].z);
                var toFoot = neutral - assem;
                // Horizontal heading from hip to resting foot in degrees, measured from +z toward
                // +x. With the Build offsets in voxels, leg 0 gets toFoot x = -12 and z = 11,
                // giving a yaw of about -47.5 degrees.
                float yaw = Mathf.Atan2(toFoot.x, toFoot.z) * Mathf.Rad2Deg;
                legs[L] = Leg(hip, neutral, 0, 1.0f, yaw, false);
                // Checkerboard split: legs 0, 3, 4 and 7 form group 0, so each group mixes both
                // sides and alternating rows. Example: leg 3 (row 1, right) gives (1 + 1) % 2 = 0.
                group[L] = (row + (side > 0 ? 1 : 0)) % 2;
            }
        }

        public override void OnReset(MonsterBody b)
        {
            // Foot arrays are allocated once per body and reused on later resets; after that only
            // their contents are reset.
            if (b.Feet == null)
            {
                b.Feet = new Vector3[LegCount];
                b.FeetFrom = new Vector3[LegCount];
                b.FeetTo = new Vector3[LegCount];
                b.StepTime = new float[LegCount];
            }
            // -1 marks a leg as planted rather than mid-step.
            for (int i = 0; i < LegCount; i++) b.StepTime[i] = -1;
            // Makes the next living Animate frame plant every stored foot on its target instead of
            // stepping from stale positions.
            b.FeetReady = false;
            // Clears the emergence timer and the strike latch, so a reused body replays her rise
            // and can strike again.
            b.State[4] = 0;
            b.State[8] = 0;
        }

        // --------------------------------------------------------------- behaviour

        public override void OnSpawned(Enemy e)
        {
            Sfx.Play(SfxId.Roar, 1f, 0.8f, 0.02f);
            Fx.Ring(e.FeetPosition, new Color(0.18f, 0.14f, 0.1f), 7f, 40, 1.2f);
        }
        public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Roar, 0.9f, 0.55f, 0.02f);
        public override void Vocalize(Enemy e, float volume) =>
            Sfx.Play(SfxId.Growl, volume * 2f, UnityEngine.Random.Range(0.45f, 0.55f), 0.03f);

        /// <summary>
        /// She stands still until the emergence timer reaches 1.7 s, the same span that drives the
        /// emergence pose in Animate. A scream resets that timer and so halts her again.
        /// </summary>
        public override float SpeedScale(MonsterBody b, ref MonsterInput i) =>
            b.State[4] < 1.7f ? 0f : 1f;

        // ----------------------------------------------------------- animation

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;
            var root = b[0];
            float S = b.Model.lossyScale.x;

            // Footfall effect cooldown. It counts down every frame and allows an effect only once
            // it is at or below zero.
            b.State[9] -= dt;

            // The boss brain has done the sensing and hands down a finished decision.
            // What is left here is the acting-out: the strike, the grab, the sweep, the exposed pose.
            var boss = b.Boss;
            // Each Scream request is consumed once here. It restarts the emergence timer, which
            // replays the rise pose and the SpeedScale stop.
            if (boss != null && boss.Scream)
            {
                boss.Scream = false;
                b.State[4] = 0f;
            }
            float exposedWeight = boss != null && i.Death < 0 ? boss.Exposed : 0f;

            // ---------------------- phases: her coming down, lifecycle, strike ------
            if (i.Spawn >= 1f && i.Death < 0) b.State[4] += dt;
            // The emergence timer runs only after spawning completes and while she is alive;
            // otherwise emerge is zero.
            float emerge = i.Death < 0 && i.Spawn >= 1f ? ProcAnim.Bump(Mathf.Clamp01(b.State[4] / 1.7f)) : 0f;
            float wake = 1f - i.Spawn;
            float death = i.Death >= 0 ? i.Death : -1f;
            float atk = i.Attack;
            // Strike latch in State[8]: 0 when idle, 1 once the target is captured on the attack's
            // first frame, 2 once the impact has played. The target's x, the ground height and z
            // are frozen in State[5..7], so the claw lands where the target stood at wind-up.
            if (atk >= 0 && b.State[8] == 0)
            {
                b.State[8] = 1;
                Vector3 tg = i.Target;
                b.State[5] = tg.x;
                b.State[6] = i.GroundY;
                b.State[7] = tg.z;
            }
            // The latch clears only after the attack ends, so each attack plays its impact once.
            if (atk < 0 && b.State[8] >= 1) b.State[8] = 0;
            // Three ramps over attack progress. raise reaches full at 0.5, snap climbs from 0.5 to
            // 0.62, and relax climbs from 0.75 to 1. At atk = 0.56, snap's argument is 0.5 and
            // relax's is negative.
            float raise = atk >= 0 ? ProcAnim.Smooth01(atk / 0.5f) : 0f;
            float snap = atk >= 0 ? ProcAnim.Smooth01((atk - 0.50f) / 0.12f) : 0f;
            float relax = atk >= 0 ? ProcAnim.Smooth01((atk - 0.75f) / 0.25f) : 0f;
            // The impact fires once at the frozen strike point, partway through the snap.
            if (atk > 0.60f && b.State[8] == 1)
            {
                b.State[8] = 2;
                Vector3 strikeAt = new Vector3(b.State[5], b.State[6], b.State[7]);
                Fx.Ring(strikeAt, new Color(0.2f, 0.15f, 0.1f), 3f, 26, 0.7f);
                Fx.Burst(FxKind.Debris, strikeAt, new Color(0.14f, 0.11f, 0.08f), 16, 7f, 0.22f, 0.8f, 0.8f);
                Sfx.Play(SfxId.Thud, 0.9f, 0.6f, 0.05f);
            }

            float breathe = Mathf.Sin(t * 0.9f);
            float collapse = death >= 0 ? ProcAnim.Smooth01(death / 1.5f) : 0f;
            float stepPulse = 0f;
            // Each mid-step leg adds 0.05 times Bump of its progress to the body's height. This is
            // skipped until the feet are initialised.
            if (b.FeetReady)
                for (int k = 0; k < LegCount; k++)
                    if (b.StepTime[k] >= 0) stepPulse += ProcAnim.Bump(b.StepTime[k]) * 0.05f;
            // Body height combines breathing and the step bob. It sinks 3.1 as collapse completes
            // 1.5 s into death, rises 0.6 with emerge, lifts 0.4 during the wind-up and drops 2.6
            // when fully exposed.
            Offset(b, body, new Vector3(Mathf.Sin(t * 0.6f) * 0.15f,
                breathe * 0.12f + stepPulse - collapse * 3.1f + emerge * 0.6f +
                raise * (1 - relax) * 0.4f - exposedWeight * 2.6f, 0));
            float pitch = -emerge * 22f - raise * (1 - snap) * 14f + snap * (1 - relax) * 8f +
                          Mathf.Clamp(b.Accel * 2f, -6f, 6f) + b.HitPitch.Value * 0.15f +
                          exposedWeight * 12f;
            // On death a fast shudder is added, decaying as exp(-0.8 * death), and it enters both
            // the pitch and the third rotation axis.
            float roll = death >= 0 ? Mathf.Sin(t * 37f) * 4f * Mathf.Exp(-death * 0.8f) : 0f;
            MonsterSpecies.Rot(b, body, pitch + roll + collapse * 6f, Mathf.Sin(t * 0.45f) * 4, Mathf.Sin(t * 0.7f) * 3
                + MonsterSpecies.Bank(b, 0.01f, 8) + b.HitRoll.Value * .15f + roll);
            // Breathing widens x and z by up to 2% while y shrinks by up to 1.5%.
            b[body].localScale = new Vector3(1 + breathe * 0.02f, 1 - breathe * 0.015f, 1 + breathe * 0.02f);

            var face = LookAngles(b[head], i.Target);
            // look drops to zero on death, so the clamped head targets (±50 yaw, -40 to 30 tilt)
            // become zero.
            float look = death >= 0 ? 0f : 1f;
            float yaw = b.S0.Step(Mathf.Clamp(face.x, -50, 50) * look, 0.9f, 0.9f, dt);
            float tilt = b.S1.Step(Mathf.Clamp(face.y, -40, 30) * look - emerge * 25f +
                                   exposedWeight * 18f, 0.9f, 0.9f, dt);
            // anger takes the strongest of emergence, exposure, wind-up and waking. On death it is
            // replaced by a fade from 1 to 0 over 2 s; for example, death = 1 gives 0.5.
            float anger = Mathf.Max(Mathf.Max(emerge, exposedWeight * 0.7f), Mathf.Max(raise * (1 - relax), wake * 0.6f));
            if (death >= 0) anger = Mathf.Clamp01(1 - death / 2f);
            MonsterSpecies.Rot(b, head, tilt + Mathf.Sin(t * 29f) * 3f * anger, yaw,
                Mathf.Sin(t * 0.8f) * 6 + Mathf.Sin(t * 23f) * 4 * anger);

            // Mandibles chatter when idle and spread wider with focus and anger.
            float focus = ProcAnim.SmoothRange(14f, 5f, i.Distance) * look;
            foreach (int side in new[] { -1, 1 })
            {
                float chatter = Mathf.Max(0f, Mathf.Sin(t * 3.1f + side * 1.3f)) * 10f;
                // Chatter is a half-wave that fades as anger rises, while focus and anger widen
                // the gape. At rest with zero focus and anger, spread ranges from 6 to 16 degrees.
                // Each side yaws the opposite way through -side.
                float spread = 6f + chatter * (1 - anger) + focus * 12f + anger * 42f + Mathf.Sin(t * 41f + side) * 5f * anger;
                MonsterSpecies.Rot(b, side < 0 ? mandL : mandR, -anger * 15f, -side * spread, 0f);
            }

            // Three limbs drift behind her motion and toss as she goes.
            float vz = Mathf.Clamp(b.LocalVelocity.z * 6f, -25f, 25f);
            // k walks all nine segments in creation order, so tendril0 + k matches Build. Deeper
            // segments toss wider (10, 16 and 22 degrees) and lag in phase by 0.8 rad each.
            for (int k = 0; k < Tendrils * TendrilSegs; k++)
            {
                int seg = k % TendrilSegs;
                int tendril = k / TendrilSegs;
                float toss = Mathf.Sin(t * 1.3f - seg * 0.8f + tendril * 2f) * (10f + seg * 6f);
                MonsterSpecies.Rot(b, tendril0 + k, -vz * 0.4f + toss,
                    Mathf.Sin(t * 0.9f + tendril) * 8f, toss * 0.5f);
            }

            Vector3 drift = new Vector3(i.Velocity.x, 0, i.Velocity.z);
            // A step lasts tAir = 0.42 s. apexLift is the horizontal lag that triggers a step, and
            // arc scales the step's lift; both scale with the model's world scale S.
            const float tAir = 0.42f;
            float apexLift = 1.5f * S, arc = 1.3f * S;
            for (int L = 0; L < LegCount; L++)
            {
                var leg = legs[L];
                // Each foot's target is its rest point moved ahead by 30% of the velocity and
                // pinned to the ground height.
                Vector3 foot = root.TransformPoint(leg.Neutral) + drift * 0.3f;
                foot.y = i.GroundY;

                // ------------------------------------------------ her coming down
                if (death >= 0)
                {
                    // Over 1.4 s each foot slides out to 1.35 times its rest spread. From 1.6 s to
                    // 2.8 s it curls up to a point 2.6 above the root at 0.3 of its spread,
                    // trembling at a different frequency per leg.
                    float nail = ProcAnim.Smooth01((death - 1.6f) / 1.2f);
                    Vector3 dropped = root.TransformPoint(new Vector3(leg.Neutral.x * 1.35f, 0, leg.Neutral.z * 1.35f));
                    dropped.y = i.GroundY;
                    Vector3 knuckles = root.TransformPoint(new Vector3(leg.Neutral.x * 0.3f, 2.6f, leg.Neutral.z * 0.3f));
                    Vector3 t_ = Vector3.Lerp(Vector3.Lerp(b.FeetReady ? b.Feet[L] : foot, dropped,
                        ProcAnim.Smooth01(death / 1.4f)), knuckles, nail);
                    t_ += Vector3.up * Mathf.Sin(t * (13f + L)) * 0.15f * nail;
                    ProcAnim.SolveLimb(b[leg.Upper], b[leg.Lower], b[leg.End], t_ + Vector3.up * leg.Sole * S,
                        leg.Yaw, leg.Bend, leg.UpperLen, leg.LowerLen);
                    // Dying legs skip stepping, strikes and boss moves.
                    continue;
                }

                // On the first living frame after a reset, every foot is planted on its target, so
                // no leg starts with a large lag.
                if (!b.FeetReady) { b.Feet[L] = foot; b.StepTime[L] = -1; }

                // caught indexes boss.Phase and boss.At. A caught or swept leg never starts a new
                // step, but it finishes one already in progress.
                int caught = boss != null ? boss.StrikeOf(L) : -1;
                bool swept = boss != null && boss.Sweep >= 0 && L < 2;
                if (b.StepTime[L] >= 0)
                {
                    // Progress advances so that one step takes tAir seconds. The foot eases
                    // between the recorded endpoints and lifts by arc times Bump(u).
                    b.StepTime[L] += dt / tAir;
                    float u = Mathf.Clamp01(b.StepTime[L]);
                    b.Feet[L] = Vector3.Lerp(b.FeetFrom[L], b.FeetTo[L], ProcAnim.Smooth01(u)) +
                                Vector3.up * arc * ProcAnim.Bump(u);
                    if (u >= 1f)
                    {
                        b.StepTime[L] = -1;
                        b.Feet[L] = b.FeetTo[L];
                        // On landing, a thud plays only when the cooldown has run out and the foot
                        // is within 30 units of the player, checked by squared distance. The 0.12
                        // s cooldown keeps legs landing together from stacking effects.
                        if (b.State[9] <= 0 && Player.Instance != null &&
                            (b.Feet[L] - Player.Instance.Position).sqrMagnitude < 30f * 30f)
                        {
                            b.State[9] = 0.12f;
                            Fx.Ring(b.Feet[L], new Color(0.17f, 0.14f, 0.11f), 1.2f, 12, 0.5f);
                            Sfx.Play(SfxId.Thud, 0.3f, 0.75f, 0.12f);
                        }
                    }
                }
                else
                {
                    Vector3 target = foot;
                    Vector3 deficit = (target - b.Feet[L]);
                    deficit.y = 0;
                    bool otherMoving = false;
                    for (int k = 0; k < LegCount; k++)
                        if (group[k] != group[L] && b.StepTime[k] >= 0)
                        { otherMoving = true; break; }
                    // A step starts only for a leg that lags by more than apexLift horizontally,
                    // has no leg of the other group mid-step, and is neither caught nor swept.
                    if (deficit.magnitude > apexLift && !otherMoving && caught < 0 && !swept)
                    {
                        b.StepTime[L] = 0;
                        b.FeetFrom[L] = b.Feet[L];
                        // The landing point leads by 0.6 of the drift covered during the step. At
                        // speed 5 that is 5 × 0.42 × 0.6 = 1.26 ahead.
                        Vector3 to = foot + drift * tAir * 0.6f;
                        to.y = i.GroundY;
                        b.FeetTo[L] = to;
                    }
                }

                Vector3 point = b.Feet[L];

                // ------------------------------------------ the head-raid front legs
                if (L < 2)
                {
                    float side = L == 0 ? -1f : 1f;
                    // Raised pose near the head that the front claws rise to before striking.
                    Vector3 voice = root.TransformPoint(new Vector3(side * 2.2f, 6.5f, 4.5f));
                    if (emerge > 0.01f || wake > 0.01f)
                    {
                        Vector3 uncurl = root.TransformPoint(new Vector3(side * 3f,
                            5.5f + Mathf.Sin(t * 6f + side) * 0.8f, 4f));
                        // During emergence or waking the front claws blend toward a curled,
                        // swaying pose, weighted by the larger of emerge and 0.8 × wake.
                        point = Vector3.Lerp(point, uncurl, Mathf.Max(emerge, wake * 0.8f));
                    }
                    if (atk >= 0)
                    {
                        Vector3 aim = new Vector3(b.State[5], b.State[6], b.State[7]) +
                                      root.TransformVector(new Vector3(side * 0.6f, 0, 0));
                        // Nested blend: raise lifts the claw from the foot to the raised pose,
                        // snap drives it to the frozen aim shifted 0.6 to its side, and relax
                        // returns it. The stored foot is pulled toward the result by relax.
                        point = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(point, voice, raise), aim, snap), point, relax);
                        b.Feet[L] = Vector3.Lerp(b.Feet[L], point, relax);
                    }
                }

                // ------------------------- boss moves: a leg's grab, or the sweep
                if (caught >= 0)
                {
                    // A grab follows the same rhythm. The claw rises above the leg's own rest
                    // point by 0.5, crunches onto boss.At by 0.6, and returns from 0.75, lifted by
                    // Bump(back) × 2.5 × S. A caught leg takes priority over the sweep.
                    float u = boss.Phase[caught];
                    float inte = ProcAnim.Smooth01(u / 0.5f);
                    float crunch = ProcAnim.Smooth01((u - 0.5f) / 0.10f);
                    float back = ProcAnim.Smooth01((u - 0.75f) / 0.25f);
                    Vector3 voice = root.TransformPoint(new Vector3(leg.Neutral.x * 0.55f, 7f, leg.Neutral.z * 0.55f + 1.5f));
                    point = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(point, voice, inte), boss.At[caught], crunch), point, back)
                        + Vector3.up * ProcAnim.Bump(back) * 2.5f * S;
                }
                else if (swept)
                {
                    // Only the two forward legs sweep.
                    float u = boss.Sweep;
                    // Sweep: the claw reaches up by 0.5, drops to SweepTo by 0.6, drags back
                    // toward SweepFrom by 0.85 and returns home by 1.
                    float side = L == 0 ? -1f : 1f;
                    float reach = ProcAnim.Smooth01(u / 0.5f);
                    float drop = ProcAnim.Smooth01((u - 0.5f) / 0.10f);
                    float carry = ProcAnim.Smooth01((u - 0.6f) / 0.25f);
                    float home = ProcAnim.Smooth01((u - 0.85f) / 0.15f);
                    Vector3 travel = boss.SweepTo - boss.SweepFrom; travel.y = 0;
                    // Places the two claws 1.2 × S on opposite sides of the sweep line. When the
                    // sweep is nearly zero length, the root's forward is used as the direction
                    // instead.
                    Vector3 across = Vector3.Cross(Vector3.up, travel.sqrMagnitude > 0.01f ? travel.normalized : root.forward) * side * 1.2f * S;
                    Vector3 voice = root.TransformPoint(new Vector3(side * 2.4f, 7.5f, 4.5f));
                    Vector3 carried = Vector3.Lerp(boss.SweepTo, boss.SweepFrom, carry) + across;
                    point = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(point, voice, reach), carried, drop),
                                         point, home) + Vector3.up * ProcAnim.Bump(home) * 2f * S;
                }

                // Aims the limb at the blended point, raised by Sole × S.
                ProcAnim.SolveLimb(b[leg.Upper], b[leg.Lower], b[leg.End],
                    point + Vector3.up * leg.Sole * S, leg.Yaw, leg.Bend, leg.UpperLen, leg.LowerLen);
            }
            // FeetReady stays false while dying, so the death branch blends from the computed
            // target until a living frame has planted the feet.
            if (death < 0) b.FeetReady = true;
        }
    }
}
