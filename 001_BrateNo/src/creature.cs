/*
 * Holds per-enemy animation state and the shared species logic that drives it. A species is set up
 * once through Init, which bakes its rig and finds the bones a climb can drive. Each MonsterBody
 * then instantiates that rig and is restored to bind pose by Reset. Each frame,
 * MonsterBody.Animate damps the locomotion history and impact springs, hands the body to the
 * species' Animate, and may finish with the climb pass. Species code poses bones through protected
 * helpers: leg stepping and reaching built on ProcAnim.SolveLimb, plus bank and twitch values read
 * from the body's history.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Per-enemy animation state for a <see cref="MonsterSpecies"/>: gait phase,
    /// twitch timers, locomotion history, per-limb IK state.
    /// </summary>
    public sealed class MonsterBody
    {
        public readonly MonsterSpecies Species;
        public readonly Transform Model;
        /// <summary>
        /// One transform per rig bone, returned by Rig.Instantiate; indices match
        /// Rig.LocalPositions, LocalRotations and Names, and index 0 is treated as the root.
        /// </summary>
        public readonly Transform[] Bones;
        public readonly SkinnedMeshRenderer Renderer;

        /// <summary>Twitch / idle timers etc: species-defined layout, zeroed by Reset.</summary>
        public readonly float[] State = new float[12];

        /// <summary>
        /// Gait phase in cycles; AdvanceGait adds to it without wrapping, and StepLegs adds each
        /// leg's offset to it.
        /// </summary>
        public float Phase;
        /// <summary>
        /// Random value in [0, 100) that shifts the sniff sine in Twitch, so instances don't sniff
        /// in sync.
        /// </summary>
        public float Seed;

        /// <summary>
        /// Horizontal velocity in model space, divided by the model's scale and damped, so gait
        /// code works in unscaled rig units.
        /// </summary>
        public Vector3 LocalVelocity;
        /// <summary>
        /// Yaw rate in degrees per second, clamped to ±720 before damping.
        /// </summary>
        public float TurnRate;
        /// <summary>
        /// Damped change of forward (local z) speed per second.
        /// </summary>
        public float Accel;

        /// <summary>
        /// Impact springs kicked by Hit and relaxed toward zero in Animate.
        /// </summary>
        public Spring HitPitch;
        public Spring HitRoll;

        // Secondary springs. Species give them meaning.
        public Spring S0, S1, S2, S3;

        public Vector3 DeathDir;
        public BossPose Boss;

        public Vector3[] Feet;
        public Vector3[] FeetFrom;
        public Vector3[] FeetTo;
        public float[] StepTime;
        /// <summary>
        /// Cleared by Reset.
        /// </summary>
        public bool FeetReady;

        public MonsterBody(MonsterSpecies species, Transform model)
        {
            Species = species;
            Model = model;
            // The renderer comes back through the out parameter, so Renderer is assigned together
            // with Bones.
            Bones = species.Rig.Instantiate(model, out Renderer);
        }

        public Transform this[int bone] => Bones[bone];

        public void Reset()
        {
            // Random start phase desyncs the gaits of enemies spawned together.
            Phase = Random.value;
            Seed = Random.value * 100f;
            HitPitch = HitRoll = S0 = S1 = S2 = S3 = default;
            for (int i = 0; i < State.Length; i++)
            {
                State[i] = 0f;
            }

            LocalVelocity = Vector3.zero;
            TurnRate = Accel = 0f;
            // Seeding lastYaw from the current heading keeps the first Animate from reading the
            // gap to a stale yaw as a huge turn.
            lastYaw = Model.eulerAngles.y;
            lastForward = 0f;
            FeetReady = false;
            VoxelRig rig = Species.Rig;
            // Puts every bone back to the baked bind pose and unit scale, undoing whatever the
            // last animation left.
            for (var i = 0; i < Bones.Length; i++)
            {
                Bones[i].localPosition = rig.LocalPositions[i];
                Bones[i].localRotation = rig.LocalRotations[i];
                Bones[i].localScale = Vector3.one;
            }

            // Runs last, so a species hook sees the zeroed state and bind pose and can override
            // them.
            Species.OnReset(this);
        }

        public void Hit(Vector3 push, float strength)
        {
            Vector3 local = Model.InverseTransformDirection(push);
            var lean = Mathf.Clamp(strength, 0.25f, 1.5f);
            // A push toward the model's front (positive local z) gives a negative pitch kick.
            // Strength is clamped to 0.25–1.5, so strength 3 kicks 630 and strength 0.1 kicks 105.
            HitPitch.Kick(-Mathf.Sign(local.z == 0 ? 1 : local.z) * 420f * lean);
            // Roll follows the sideways share of the push, plus a random ±90 so repeated hits
            // differ.
            HitRoll.Kick(-local.normalized.x * 300f * lean
                         + Random.Range(-90f, 90f));
        }

        #region frame update

        /// <summary>
        /// Returns at once for zero or negative dt, which also keeps the later divisions by dt
        /// safe.
        /// </summary>
        public void Animate(ref MonsterInput input)
        {
            var dt = input.Dt;
            if (dt <= 0f)
            {
                return;
            }

            // 1. Locomotion history
            var horizontal = new Vector3(input.Velocity.x, 0f, input.Velocity.z);
            // The 0.01 floor keeps a zero-scale model from dividing by zero.
            Vector3 localVelocity = Model.InverseTransformDirection(horizontal)
                                    / Mathf.Max(0.01f, Model.lossyScale.x);
            LocalVelocity = ProcAnim.Damp(LocalVelocity, localVelocity, 12f, dt);
            var yaw = Model.eulerAngles.y;
            // DeltaAngle handles the wrap: going from 350° to 10° is +20°, and at dt 0.02 that is
            // 1000°/s, which the next line clamps to 720.
            var turn = Mathf.DeltaAngle(lastYaw, yaw) / dt;
            lastYaw = yaw;
            TurnRate = ProcAnim.Damp(TurnRate, Mathf.Clamp(turn, -720f, 720f), 6f, dt);
            var forward = LocalVelocity.z;
            Accel = ProcAnim.Damp(Accel, (forward - lastForward) / dt, 5f, dt);
            lastForward = forward;

            // 2. Impact
            HitPitch.Step(0f, 2.6f, 0.32f, dt);
            HitRoll.Step(0f, 2.4f, 0.32f, dt);
            // The springs are stepped toward zero first, then a hurled body gets random kicks
            // scaled by dt, so the shake per second doesn't depend on frame rate.
            if (input.Hurled)
            {
                HitPitch.Kick(Random.Range(-1500f, 1500f) * dt);
                HitRoll.Kick(Random.Range(-1500f, 1500f) * dt);
            }

            // Runs after the history and springs are updated, so the species reads this frame's
            // values.
            Species.Animate(this, ref input);

            // 4. Climb runs as a separate pass after the species animation,
            //    so its large wind-up poses do not leak into the shared rest path.
            if (input.Climb > SpawnThreshold && input.Death < 0f)
            {
                Species.ApplyClimb(this, ref input);
            }
        }
        
        /// <summary>
        /// Climb weights at or below this are treated as no climb.
        /// </summary>
        private const float SpawnThreshold = 0.001f;

        /// <summary>
        /// Previous-frame yaw and forward speed, used to derive TurnRate and Accel.
        /// </summary>
        private float lastYaw;
        private float lastForward;

        #endregion
    }

    /// <summary>
    /// Shared, per-species configuration and posing logic; one instance can serve many MonsterBody
    /// objects, so per-enemy state lives in the body.
    /// </summary>
    public abstract class MonsterSpecies
    {
        #region knobs

        /// <summary>
        /// Besides its other uses, ClimbLimb floors how far a climbing limb reaches out at 0.85 ×
        /// Radius.
        /// </summary>
        public float Radius = 0.45f;
        public float HalfHeight = 0.8f; // feet-to-centre
        public float SpawnDuration = 0.8f;
        public float DeathDuration = 1.1f;
        public float SinkDuration = 0.7f;
        public float AttackRange = 1.2f;
        public float AttackDuration = 0.55f;
        public float AttackCooldown = 1.5f;
        public float Lunge = 1.5f;
        public Color BloodColor = new Color(0.32f, 0.02f, 0.03f);
        /// <summary>
        /// Null until Init has run; MonsterBody's constructor and most helpers read it.
        /// </summary>
        public VoxelRig Rig { get; private set; }
        /// <summary>
        /// Called from MonsterBody.Animate each frame after the body's history and impact springs
        /// are updated.
        /// </summary>
        public abstract void Animate(MonsterBody body, ref MonsterInput input);

        /// <summary>Climb limbs found after baking, used only by the separate climb pass below.</summary>
        private LegSpec[] climbArms = System.Array.Empty<LegSpec>();
        private LegSpec[] climbLegs = System.Array.Empty<LegSpec>();
        /// <summary>
        /// -1 means not found; ApplyClimb only uses indices above 0, so the root is never posed as
        /// chest or head.
        /// </summary>
        private int climbChest = -1;
        private int climbHead = -1;
        /// <summary>
        /// Set when an arm chain doesn't start with "Shoulder"; ApplyClimb then pitches the body
        /// steeply and raises the head.
        /// </summary>
        private bool climbQuadruped;
        
        /// <summary>
        /// Returns gait cycles per second and advances Phase by that rate times dt. At speed 2 and
        /// stride 1 that is 2 cycles per second, or +0.04 at dt 0.02; stride is floored at 0.05.
        /// </summary>
        protected static float AdvanceGait(MonsterBody b, float stride, float dt)
        {
            Vector3 v = b.LocalVelocity;
            var speed = new Vector2(v.x, v.z).magnitude;
            b.Phase += speed / Mathf.Max(0.05f, stride) * dt;
            return speed / Mathf.Max(0.05f, stride);
        }

        public virtual float SpeedScale(MonsterBody body, ref MonsterInput input)
        {
            return 1f;
        }

        public virtual void OnReset(MonsterBody body) { }
        public virtual void OnSpawned(Enemy e) { }
        public virtual void OnAttack(Enemy e) { }
        public virtual void OnDeath(Enemy e) { }

        /// <summary>
        /// Plays the growl at the given volume with a random pitch between 0.8 and 1.15.
        /// </summary>
        public virtual void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Growl, volume, UnityEngine.Random.Range(0.8f, 1.15f), 0.05f);
        }

        #endregion

        #region setup

        protected abstract void Build(RigBuilder b);
        protected abstract RigBuilder MakeBuilder();

        protected virtual float GlowStrength => 2.2f;

        /// <summary>
        /// The order matters: Build fills the builder, Bake makes Rig, and only then can AfterBake
        /// and FindClimbLimbs read it. Call it before creating any MonsterBody for this species.
        /// Returns this for chaining.
        /// </summary>
        public MonsterSpecies Init(string name)
        {
            RigBuilder b = MakeBuilder();
            Build(b);
            Rig = b.Bake(name, GlowStrength);
            AfterBake();
            FindClimbLimbs();
            return this;
        }

        protected virtual void AfterBake() { }

        #endregion

        #region helpers

        /// <summary>
        /// Unpacks 0xRRGGBB into 0–1 channels; 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        protected static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 0xff) / 255f,
                             ((rgb >> 8) & 0xff) / 255f,
                             (rgb & 0xff) / 255f);
        }

        /// <summary>
        /// Deterministic hash of up to three integers to a float in [0, 1]. The unchecked
        /// multiplies wrap on overflow, and the result keeps the low 16 bits divided by 65535, so
        /// both ends are reachable.
        /// </summary>
        protected static float H(int a, int b, int c = 0)
        {
            var h = unchecked(a * 73856093 ^ b * 19349663 ^ c * 83492791);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1540483477);
            return (float)(uint)((h ^ (int)((uint)h >> 15)) & 0xffff) / 0xffff;
        }

        #region climb pose

        /// <summary>
        /// Finds climb chains: a bone whose next index is its child and whose index after that is
        /// its grandchild, with an arm or leg name. Both chain lists are rebuilt from scratch.
        /// </summary>
        private void FindClimbLimbs()
        {
            List<LegSpec> arms = new List<LegSpec>();
            List<LegSpec> legs = new List<LegSpec>();
            string[] names = Rig.Names;
            int[] parents = Rig.Parents;
            // The i + 2 bound keeps the grandchild index inside the arrays.
            for (var i = 0; i + 2 < names.Length; i++)
            {
                // Only limb-like chains can climb: Shoulder/Arm/Fore for arms, Hip/Leg/Hind for legs.
                if (parents[i + 1] != i || parents[i + 2] != i + 1)
                {
                    continue;
                }

                var name = names[i];
                // Any bone name starting with "Shoulder" counts, but only the exact L/R forms of
                // Arm and Fore.
                var isArm = name.StartsWith("Shoulder") || name == "ArmL" || name == "ArmR"
                                                        || name == "ForeL" || name == "ForeR";
                var isLeg = name.StartsWith("Hip") || name == "LegL" || name == "LegR"
                                                   || name == "HindL" || name == "HindR";
                if (!isArm && !isLeg)
                {
                    continue;
                }

                // Phase: left limbs start 0.5 apart from right limbs so the climb alternates.
                // We use the side inferred from bone name, defaulting to left.
                var phase = name.EndsWith("R") ? 0.5f : 0f;
                if (isArm)
                {
                    arms.Add(Leg(i, Vector3.zero, phase, -1f, 0f));
                    if (!name.StartsWith("Shoulder"))
                    {
                        climbQuadruped = true;
                    }
                }
                else
                {
                    // Hind chains, or chains whose middle bone starts with "Hock", bend the other
                    // way (-1).
                    var bend = name.StartsWith("Hind") || names[i + 1].StartsWith("Hock") ? -1f : 1f;
                    legs.Add(Leg(i, Vector3.zero, Mathf.Repeat(phase + 0.6f, 1f), bend, 0f));
                }
            }

            climbArms = arms.ToArray();
            climbLegs = legs.ToArray();
            // Falls back to "Body"; if neither exists the chest stays -1 and is skipped.
            climbChest = Rig.Find("Chest");
            if (climbChest < 0)
            {
                climbChest = Rig.Find("Body");
            }

            climbHead = Rig.Find("Head");
        }

        #endregion

        #region climb application (separate pass, much larger than the normal rest offsets)

        /// <summary>
        /// Applies the big reach-up / brace-down climb wind-up poses as a final pass after the
        /// species has finished its normal proc-anim for this frame.
        /// Blends each driven limb toward its climb goal by i.Climb so the boost stays smooth and
        /// never fights the rest of the pipeline.
        /// </summary>
        public void ApplyClimb(MonsterBody b, ref MonsterInput i)
        {
            // Weight 1 fully replaces the species pose for root rotation and driven limbs; smaller
            // values blend.
            var weight = Mathf.Clamp01(i.Climb);
            var phase = i.ClimbPhase;
            // One sine per climb cycle sways the root, chest and head; the head sways opposite.
            var cycle = Mathf.Sin(phase * Mathf.PI * 2f);
            // Quadrupeds tip steeply (-68°) toward the wall; upright bodies tilt 12°.
            var bodyPitch = climbQuadruped ? -68f : 12f;
            var bodyRoll = climbArms.Length > 0 ? 3f : 9f;
            // Root rotation is slerped toward an absolute target, while chest and head get their
            // tilt multiplied on top of their current pose.
            b.Bones[0].localRotation = Quaternion.Slerp(b.Bones[0].localRotation,
                                                        Quaternion.Euler(bodyPitch, 0f, cycle * bodyRoll),
                                                        weight);
            if (climbChest > 0)
            {
                b.Bones[climbChest].localRotation = b.Bones[climbChest].localRotation
                                                    * Quaternion.Euler(climbQuadruped ? 0f : -8f * weight, 0f, cycle * 6f * weight);
            }

            if (climbHead > 0)
            {
                b.Bones[climbHead].localRotation = b.Bones[climbHead].localRotation
                                                   * Quaternion.Euler(climbQuadruped ? 50f * weight : -22f * weight, 0f, -cycle * 4f * weight);
            }

            for (var k = 0; k < climbArms.Length; k++)
            {
                ClimbLimb(b, climbArms[k], true, phase, weight);
            }

            for (var k = 0; k < climbLegs.Length; k++)
            {
                ClimbLimb(b, climbLegs[k], false, phase, weight);
            }
        }

        /// <summary>
        /// One limb's climb goal: up to an overhead handhold at full weight, down to a braced
        /// planting at its side, out slightly so the arms/legs look hung on the wall.
        /// </summary>
        private void ClimbLimb(MonsterBody b, in LegSpec L, bool arm, float ph, float w)
        {
            Transform mdl = b.Model;
            Transform up = b.Bones[L.Upper];
            Transform lo = b.Bones[L.Lower];
            Transform en = b.Bones[L.End];
            // Full reach of the chain; the vertical goal offset is a multiple of it.
            var len = L.UpperLen + L.LowerLen;
            Vector3 localCurrent = mdl.InverseTransformPoint(up.position);
            // Per-limb cycle position. The first 60% moves the limb linearly from top to bottom.
            // The last 40% brings it back up with smoothing and a sine lift. An arm at t 0.3 is
            // halfway down: liftY = 0.175.
            var t = Mathf.Repeat(ph + L.PhaseOffset, 1f);
            var topY = arm ? 0.85f : -0.3f;
            var bottomY = arm ? -0.5f : -0.9f;
            float liftY;
            var lift = 0f;
            if (t < 0.6f)
            {
                liftY = Mathf.Lerp(topY, bottomY, t / 0.6f);
            }
            else
            {
                var u = (t - 0.6f) / (1f - 0.6f);
                liftY = Mathf.Lerp(bottomY, topY, ProcAnim.Smooth01(u));
                lift = Mathf.Sin(u * Mathf.PI);
            }

            // Keep the reach on the wall face and hug it slightly on each lift.
            float outZ = Mathf.Max(Radius * 0.85f, localCurrent.z + 0.12f) - lift * 0.14f;
            // Arms spread 15% wider sideways; height is measured from the upper bone's current
            // position.
            Vector3 localGoal = new Vector3(localCurrent.x * (arm ? 1.15f : 1f), localCurrent.y + liftY * len, outZ);
            Vector3 worldGoal = mdl.TransformPoint(localGoal);
            // The solver is run at full strength, then each bone is slerped back from these saved
            // rotations by w. The end bone instead blends toward identity, not the solved
            // rotation.
            Quaternion rU0 = up.localRotation, rL0 = lo.localRotation, rE0 = en.localRotation;
            ProcAnim.SolveLimb(up, lo, en, worldGoal, 0f, L.Bend, L.UpperLen, L.LowerLen, null);
            up.localRotation = Quaternion.Slerp(rU0, up.localRotation, w);
            lo.localRotation = Quaternion.Slerp(rL0, lo.localRotation, w);
            en.localRotation = Quaternion.Slerp(rE0, Quaternion.identity, w);
        }

        #endregion

        /// <summary>
        /// Absolute local rotation. RotBind below applies the angles on top of the bind rotation
        /// instead.
        /// </summary>
        protected static void Rot(MonsterBody b, int bone, float pitch, float yaw = 0f, float roll = 0f)
        {
            b.Bones[bone].localRotation = Quaternion.Euler(pitch, yaw, roll);
        }

        protected void RotBind(MonsterBody b, int bone, float pitch, float yaw = 0f, float roll = 0f)
        {
            b.Bones[bone].localRotation = Rig.LocalRotations[bone] * Quaternion.Euler(pitch, yaw, roll);
        }

        protected void Offset(MonsterBody b, int bone, Vector3 offset)
        {
            // Position relative to the bind position, so repeated calls don't accumulate.
            b.Bones[bone].localPosition = Rig.LocalPositions[bone] + offset;
        }

        /// <summary>
        /// Distance of a bone from its parent in the bind pose.
        /// </summary>
        protected float BoneLen(int bone) => Rig.LocalPositions[bone].magnitude;

        /// <summary>
        /// Assumes the chain is upper, upper + 1, upper + 2. Segment lengths come from the lower
        /// and end bones' bind offsets, and the neutral foot position is given in voxels and
        /// converted with VoxelSize.
        /// </summary>
        protected LegSpec Leg(int upper, Vector3 neutralVoxels, float phaseOffset = 0f,
                              float bend = 1f, float yaw = 0f, bool flatFoot = true)
        {
            var lo = upper + 1;
            var en = upper + 2;
            return new LegSpec
            {
                Upper = upper, Lower = lo, End = en,
                Neutral = neutralVoxels * Rig.VoxelSize,
                PhaseOffset = phaseOffset, Yaw = yaw, Bend = bend,
                UpperLen = BoneLen(lo), LowerLen = BoneLen(en),
                Sole = Rig.SoleOffset[en],
                StrideScale = 1f, LiftScale = 1f,
                FlatFoot = flatFoot
            };
        }

        /// <summary>
        /// Solves each leg toward its gait foot point, using the body's Phase plus the leg's
        /// offset. Stride is laid along the travel direction and everything is given in root space.
        /// </summary>
        protected static void StepLegs(MonsterBody b, LegSpec[] legs, float duty, float stride,
                                       float lift, float weight, float maxAmplitude = 10f,
                                       float crouchLift = 0f)
        {
            Transform root = b.Bones[0];
            Vector3 v = b.LocalVelocity;
            var horizontal = new Vector2(v.x, v.z);
            var speed = horizontal.magnitude;
            // Below 0.05 speed the stride axis falls back to forward, which avoids dividing by a
            // near-zero speed.
            Quaternion face = Quaternion.LookRotation(speed > 0.05f
                    ? new Vector3(horizontal.x / speed, 0f, horizontal.y / speed)
                    : Vector3.forward);
            // Half the stance length, capped: duty 0.6 and stride 1 give 0.3, then scaled by
            // weight.
            var amp = Mathf.Min(duty * stride * 0.5f, maxAmplitude) * weight;
            for (var k = 0; k < legs.Length; k++)
            {
                ref LegSpec L = ref legs[k];
                Vector3 target = ProcAnim.FootPath(b.Phase + L.PhaseOffset,
                                                   duty, amp * L.StrideScale,
                                                   lift * L.LiftScale * weight,
                                                   out var toe);
                Vector3 localGoal = L.Neutral + face * new Vector3(0f, 0f, target.z)
                                    + Vector3.up * (target.y + L.Sole + crouchLift);
                Vector3 worldGoal = root.TransformPoint(localGoal);
                // Flat feet get an end rotation from the root's rotation plus toe pitch. Other
                // feet pass null, leaving the end rotation to the solver.
                Quaternion? endBank = L.FlatFoot ? root.rotation * Quaternion.Euler(toe * weight, 0f, 0f) : null;
                ProcAnim.SolveLimb(b.Bones[L.Upper], b.Bones[L.Lower], b.Bones[L.End],
                                   worldGoal, L.Yaw, L.Bend, L.UpperLen, L.LowerLen, endBank);
            }
        }

        /// <summary>
        /// Drive a free-standing limb (no gait) toward a body-local point. Called after
        /// <see cref="StepLegs"/>, it overrides the gait for that chain only.
        /// </summary>
        protected static void Reach(MonsterBody b, in LegSpec L, Vector3 localTarget,
                                    Quaternion? endLocalRot = null)
        {
            Transform root = b.Bones[0];
            ProcAnim.SolveLimb(b.Bones[L.Upper], b.Bones[L.Lower], b.Bones[L.End],
                    root.TransformPoint(localTarget), L.Yaw, L.Bend, L.UpperLen, L.LowerLen,
                    endLocalRot.HasValue ? root.rotation * endLocalRot.Value : (Quaternion?)null);
        }

        /// <summary>
        /// Returns (yaw, pitch) in degrees toward the point, in the parent's frame; pitch is
        /// negative when the point is above. The bone must have a parent.
        /// </summary>
        protected static Vector2 LookAngles(Transform bone, Vector3 worldPoint)
        {
            Vector3 local = bone.parent.InverseTransformDirection(worldPoint - bone.position);
            var z = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            var x = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            return new Vector2(z, x);
        }

        /// <summary>
        /// Leans against the turn, scaled by forward speed. A 90°/s turn at forward speed 2 with
        /// the default amount gives -1.8°, clamped to ±max.
        /// </summary>
        protected static float Bank(MonsterBody b, float amount = 0.01f, float max = 10f)
        {
            return Mathf.Clamp(-b.TurnRate * Mathf.Abs(b.LocalVelocity.z) * amount, -max, max);
        }

        /// <summary>
        /// Idle life: every few seconds a quick twitch of head and tail, sometimes with a
        /// sniff. Gives each instance its own rhythm.
        /// Uses <see cref="MonsterBody.State"/> slots slot..slot+3.
        /// </summary>
        protected static Vector3 Twitch(MonsterBody b, int slot, float dt, float time,
                                        float rollRange, float yawRange,
                                        float minGap, float maxGap)
        {
            // Slot holds a countdown. When it expires, a new gap and new roll and yaw targets are
            // drawn, and with 22% chance a 0.35 s sniff starts. Needs slot + 3 inside State, and
            // takes over springs S2 and S3.
            var s = b.State;
            s[slot] -= dt;
            if (s[slot] <= 0f)
            {
                s[slot] = UnityEngine.Random.Range(minGap, maxGap);
                s[slot + 1] = UnityEngine.Random.Range(-rollRange, rollRange);
                s[slot + 2] = UnityEngine.Random.Range(-yawRange, yawRange);
                if (UnityEngine.Random.value < 0.22f)
                {
                    s[slot + 3] = 0.35f;
                }
            }

            float roll = b.S2.Step(s[slot + 1], 11f, 0.45f, dt);
            float yaw = b.S3.Step(s[slot + 2], 9f, 0.5f, dt);
            var sniff = 0f;
            if (s[slot + 3] > 0f)
            {
                s[slot + 3] -= dt;
                // The sniff fades out over its last 0.1 s through the clamped ratio.
                sniff = Mathf.Sin(time * 61f + b.Seed) * 14f * Mathf.Clamp01(s[slot + 3] / 0.1f);
            }

            // Returned as (pitch, yaw, roll) degrees, with the sniff mixed into all three.
            return new Vector3(sniff * 0.5f, yaw + sniff * 0.3f, roll + sniff);
        }

        #endregion
    }
}
