using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Hand-driven procedural animation — no Animator, no clips. The skeleton of the CharacterRig is posed
    // from the body's measured movement: legs, arm swing, and a little give for the whole body — a squash
    // on big moves and a dip at a landing. Kits layer their own moves on top: throws, authored arm
    // motions, poses, tumbles, spins, aiming and recoil.
    public partial class WalkAnimator : MonoBehaviour
    {
        // === Swing by the hands =============================================
        // A body hanging from one hand: it swings under the point it holds on
        // to, and that point follows whatever is moving under it, so it
        // travels as it swings. The Birthday Clown's balloon is the user.
        //
        // The swing is a hinge at the bonding point, so the body stays inside
        // the rope's circle: its feet are that much higher the more it leans,
        // the way any pendulum's are.

        [Tooltip("0..1: hanging by one hand from something overhead (the Birthday Clown's balloon). Kits set it every frame.")]
        [Range(0, 1)] public float hang;
        [Tooltip("The hand that holds on (the clown's balloon hand is his left).")]
        public bool hangRight;
        Spring swingPitch, swingRoll, hangKick;
        Vector3 hangPrevVel, hangAccel;
        bool hangPrimed;
        float hangW, dangleW, hangArmLen;

        // Where the hold pulls the hand, in world space.
        public Vector3 HangPull { get; set; } = Vector3.up;

        const float SwingFrequency = 0.8f;
        const float SwingDamping = 0.16f;
        const float SwingMaxPitch = 26f, SwingMaxRoll = 22f;
        const float HangDrag = 0.35f;

        void StepHang(float dt, float t, Vector3 vel, Quaternion bodyQ, bool dead)
        {
            float targetW = dead ? 0f : Mathf.Clamp01(hang);
            // The weight rises at rate 10 and falls at rate 5, so grabbing on is quick and letting
            // go eases out over roughly twice as long.
            hangW = ProcAnim.Damp(hangW, targetW, targetW > hangW ? 10f : 5f, dt);
            // The swing dies with the airborne weight too, so the body settles
            // the instant it lands instead of swinging out its last time.
            dangleW = hangW * airW;
            hangKick.Step(0f, 1.4f, 0.75f, dt);
            // Only once the weight is gone and the swing has all but stopped is the state cleared,
            // so a release never snaps the body upright mid-swing.
            if (hangW < 0.001f && Mathf.Abs(swingPitch.Value) + Mathf.Abs(swingRoll.Value) < 0.05f)
            {
                hangPrimed = false;
                swingPitch = swingRoll = default;
                return;
            }
            // The first frame after priming reuses this frame's velocity, so the measured
            // acceleration starts at zero instead of a spike from a stale velocity.
            if (!hangPrimed) { hangPrevVel = vel; hangAccel = Vector3.zero; hangPrimed = true; }
            // Velocity change over the frame; dt comes from Update, where the dead and show paths
            // cap it at 0.05.
            Vector3 accel = (vel - hangPrevVel) / dt;
            hangPrevVel = vel;
            // Acceleration is capped at 30 before smoothing, so one teleport or impact frame
            // cannot throw the swing to its limit.
            hangAccel = ProcAnim.Damp(hangAccel, Vector3.ClampMagnitude(accel, 30f), 8f, dt);

            // What pulls on the body, seen from where it faces: the hold's own
            // acceleration, plus the body's own air speed as drag — at full run
            // the body swings back underneath the hold.
            Vector3 local = Quaternion.Inverse(root.rotation * bodyQ) * (hangAccel + new Vector3(vel.x, 0f, vel.z) * HangDrag);
            // The lean is the angle of the pull against gravity: 9.81 forward gives atan2(9.81,
            // 9.81) = 45 degrees, clamped to 26.
            float forward = Mathf.Clamp(Mathf.Atan2(local.z, 9.81f) * Mathf.Rad2Deg, -SwingMaxPitch, SwingMaxPitch);
            // Negated so a pull to the body's right rolls it the other way, the way a hanging
            // weight trails a sideways push.
            float side = Mathf.Clamp(-Mathf.Atan2(local.x, 9.81f) * Mathf.Rad2Deg, -SwingMaxRoll, SwingMaxRoll);
            forward += Mathf.Sin(t * 1.1f) * 2.5f;          // life even standing
            side += Mathf.Sin(t * 0.83f + 1f) * 3f;

            // The target is scaled by dangleW, so on the ground the springs are driven back toward
            // zero even while still holding on.
            swingPitch.Step(forward * dangleW, SwingFrequency, SwingDamping, dt);
            // The roll runs at 94% of the pitch frequency, so the two axes drift out of step and
            // the swing traces a loose ellipse rather than a line.
            swingRoll.Step(side * dangleW, SwingFrequency * 0.94f, SwingDamping, dt);
            // Once let go, value and velocity are also decayed directly (about 11% per frame at 60
            // fps), so the springs reach the reset threshold quickly.
            if (targetW <= 0f)
            {
                float fade = Mathf.Exp(-7f * dt);
                swingPitch.Value *= fade; swingPitch.Velocity *= fade;
                swingRoll.Value *= fade;  swingRoll.Velocity *= fade;
            }
        }

        // The swing as a rotation about the hand — a series rotation, so the
        // torso it is fed through and everything hanging off it turn together.
        Quaternion HangSwing(out Vector3 offset)
        {
            offset = Vector3.zero;
            // Below a hundredth of a degree the swing is left out, so a resting body keeps its
            // exact pose and no offset.
            if (Mathf.Abs(swingPitch.Value) + Mathf.Abs(swingRoll.Value) < 0.01f) return Quaternion.identity;
            Transform shoulder = hangRight ? rig.ShoulderR : rig.ShoulderL;
            if (shoulder == null) return Quaternion.identity;
            // The hinge is the bonding point: the hand, out from the shoulder
            // along the pull by the arm's length.
            Vector3 holdDir = HangPull.sqrMagnitude > 0.0001f ? HangPull.normalized : Vector3.up;
            // The hand is found in this object's space, because the offset returned is applied
            // there.
            Vector3 hand = base.transform.InverseTransformPoint(shoulder.position) + base.transform.InverseTransformDirection(holdDir) * HangArmLength();
            Quaternion rot = Quaternion.Euler(swingPitch.Value, 0f, swingRoll.Value);
            // The offset moves the body so the hand stays put under the rotation: it is the hand's
            // position minus where the rotation would carry it.
            offset = hand - rot * hand;
            return rot;
        }

        float HangArmLength()
        {
            // The arm length is measured once and cached; a rig whose bones change length needs
            // hangArmLen reset to 0.
            if (hangArmLen > 0f) return hangArmLen;
            Transform e = hangRight ? rig.ElbowR : rig.ElbowL, h = hangRight ? rig.HandR : rig.HandL;
            // Without an elbow there is nothing to measure, so half a unit is used and nothing is
            // cached.
            if (e == null) return 0.5f;
            // Upper arm plus forearm; with no hand bone the forearm is taken to be as long as the
            // upper arm.
            hangArmLen = e.localPosition.magnitude + (h != null ? e.InverseTransformPoint(h.position).magnitude : e.localPosition.magnitude);
            return hangArmLen;
        }

        // Where a foot goes while the body hangs: dangling under the hold, or
        // kicking out while a swing-kick is playing.
        Vector3 HangFoot(bool left, float x, float soleY, float L, float t)
        {
            // The legs run half a cycle apart, so one swings forward as the other swings back.
            float dangle = Mathf.Sin(t * 2.6f + (left ? 0f : Mathf.PI));
            // Swinging forward (feet chasing the hold) kicks them back, the
            // way a pendulum's legs trail it.
            float lag = Mathf.Clamp(swingPitch.Velocity * 0.003f, -0.12f, 0.12f);
            // Only the back half of the dangle lifts the foot, up to 7% of the leg above a 6%
            // base.
            Vector3 dangleFoot = new Vector3(x * 0.8f, soleY + L * (0.06f + 0.07f * Mathf.Max(0f, -dangle)),
                                             L * (-0.08f + 0.13f * dangle) + lag);
            Vector3 kickFoot = new Vector3(x * 1.15f, soleY + L * 0.62f, L * 0.42f);   // kicked out and up
            // The kick spring's value, clamped to 0..1, blends the foot from dangling to kicked
            // out; the spring's overshoot is cut off at full kick.
            return Vector3.Lerp(dangleFoot, kickFoot, Mathf.Clamp01(hangKick.Value));
        }

        float HangToes(bool left, float t)
        {
            // Toes point 28 to 48 degrees, on the dangle's clock but 0.6 radians behind it, so the
            // toes trail the foot.
            return 38f + 10f * Mathf.Sin(t * 2.6f + (left ? 0f : Mathf.PI) - 0.6f);
        }

        // Arms: the hand that holds on is raised overhead; the free one
        // swings about while the body dangles.
        void HangArm(bool left, int side, float act, float t, ref float sp, ref float el, ref float roll)
        {
            if (hangW < 0.001f) return;
            // This branch is the holding arm: the left arm holds when hangRight is false and the
            // right one when it is true.
            if (left != hangRight)
            {
                // -170 degrees raises the holding arm almost straight overhead; PointHangArm later
                // aims it exactly along the pull.
                sp = Mathf.Lerp(sp, -170f, hangW);
                el = Mathf.Lerp(el, -8f, hangW);
                roll = Mathf.Lerp(roll, side * 10f, hangW);
                return;
            }
            // The free arm follows dangleW, not hangW, so it drops its dangle as soon as the body
            // lands while the other hand still holds on.
            if (dangleW < 0.001f) return;
            float idle = Mathf.Sin(t * 2.3f);
            sp = Mathf.Lerp(sp, -35f + 14f * idle + act, dangleW);
            el = Mathf.Lerp(el, -50f - 12f * Mathf.Sin(t * 2.3f + 0.8f), dangleW);
            roll = Mathf.Lerp(roll, side * (58f + 8f * Mathf.Sin(t * 1.6f)), dangleW);
        }

        // Hang pose, late: the hand that holds on points along the pull.
        void PointHangArm()
        {
            if (hangW < 0.001f) return;
            Transform shoulder = hangRight ? rig.ShoulderR : rig.ShoulderL,
                      elbow = hangRight ? rig.ElbowR : rig.ElbowL, hand = hangRight ? rig.HandR : rig.HandL;
            if (shoulder == null || elbow == null) return;
            // Arm straightened so the hand is the arm's tip, so the hand really
            // is where the hold pulls it.
            elbow.localRotation = Quaternion.Slerp(elbow.localRotation, Quaternion.Euler(-8f, 0f, 0f), hangW);
            // Without a hand bone the forearm is assumed to carry on along the upper arm, putting
            // the tip twice as far out from the shoulder as the elbow.
            Vector3 handDir = (hand != null ? hand.position : elbow.position + (elbow.position - shoulder.position)) - shoulder.position;
            Vector3 holdDir = HangPull.sqrMagnitude > 0.0001f ? HangPull.normalized : Vector3.up;
            if (handDir.sqrMagnitude < 1e-6f) return;
            // The turn is applied in world space on top of the posed shoulder, and weighted by
            // hangW so letting go eases back.
            shoulder.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(handDir, holdDir), hangW) * shoulder.rotation;
        }

        // === Authored arm motions ============================================
        // A named full-body motion: arms from a script, chest and lean over
        // them. It replaces the swing for its whole length; `moveRight` is the
        // hand that does the motion, and Retarget keeps its aim on a point.
        // A fresh play blends out of the motion it replaces.
        const float BodyTurn = 70f;
        const float ChestTurn = 80f;
        const float ResidualMax = 70f;

        ArmMove move;
        bool moveRight;
        float moveRate = 1f;
        float moveClock;
        MoveSample moveNow, moveFrom;
        float moveFromW;
        Vector3 moveDir = Vector3.forward;
        Vector3 faceDir = Vector3.forward;
        float faceTime, faceBody, faceChest, faceTurn, faceW;
        float bodyYawNow, chestAimNow;
        float moveW, moveChestYaw, moveLean, moveDrop, moveResidual;
        float moveLookW;
        Vector3 moveLookDir = Vector3.forward;

        public float Play(ArmMove m, bool right, Vector3 worldDir, float rate = 1f)
        {
            if (m == null) return 0f;
            // While the show blocks kit moves nothing plays, but the release time is still
            // returned so the caller's timing carries on.
            if (ShowBlocks) return m.Release / Mathf.Max(0.2f, rate);
            // The sample being replaced is kept, with its weight, so the new motion fades in from
            // it; a motion that had already faded out starts from nothing.
            if (move != null && moveW > 0.01f) { moveFrom = moveNow; moveFromW = moveW; }   // fresh plays blend in alone
            else moveFromW = 0f;
            move = m;
            moveRight = right;
            // The rate floor of 0.2 keeps a motion from stretching past five times its length and
            // guards the division in the return.
            moveRate = Mathf.Max(0.2f, rate);
            moveClock = 0f;
            Retarget(worldDir);
            // The return is when the motion releases, in real seconds: a release at 0.3 played at
            // rate 1.5 returns 0.2.
            return m.Release / moveRate;
        }

        // Point this motion's arm the way a fresh throw would point it. Cheap to
        // call every frame; ignores directions too small to say anything about.
        public void Retarget(Vector3 worldDir)
        {
            worldDir.y = 0f;
            // A near-zero direction keeps the old aim instead of normalizing noise into a random
            // heading.
            if (worldDir.sqrMagnitude > 0.0001f) moveDir = worldDir.normalized;
        }

        public bool Playing(ArmMove m = null)
        {
            return move != null && (m == null || move == m);
        }

        public void StopMove() { move = null; }

        // The body facing some direction for a while; the hips turn toward it
        // as a motion's own drive does. `body` is how much of the bearing the
        // hips take, `chest` how much of the rest the chest takes, and
        // `maxTurn` caps how far the hips turn.
        public void Face(Vector3 worldDir, float hold, float body = 0.6f, float chest = 1f, float maxTurn = BodyTurn)
        {
            worldDir.y = 0f;
            if (worldDir.sqrMagnitude < 0.0001f) return;
            faceDir = worldDir.normalized;
            faceTime = hold;
            faceBody = body;
            faceChest = chest;
            faceTurn = maxTurn;
        }

        float Bearing(Vector3 dir)
        {
            return Mathf.DeltaAngle(root.eulerAngles.y, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg);
        }

        void UpdateMoves(float dt, bool dead)
        {
            moveW = moveChestYaw = moveLean = moveDrop = moveResidual = 0f;

            if (move != null)
            {
                moveClock += dt * moveRate;
                // A motion past its end, or any motion on a dead body, is dropped; moveW stays
                // zero this frame.
                if (moveClock >= move.Length || dead) move = null;
                else
                {
                    ArmMoves.Sample(move, moveClock, out MoveSample now);
                    if (moveFromW > 0f)                               // blend over the motion it replaced
                    {
                        // The crossfade runs over the new motion's FadeIn, on the motion's own
                        // scaled clock.
                        float k = Mathf.Clamp01(moveClock / move.FadeIn);
                        // Once fully blended the old sample is forgotten, so later frames skip the
                        // blend.
                        if (k >= 1f) moveFromW = 0f;
                        else
                        {
                            now.Lead = Blend(moveFrom.Lead, now.Lead, k);
                            now.Off = Blend(moveFrom.Off, now.Off, k);
                            now.Twist = Mathf.Lerp(moveFrom.Twist, now.Twist, k);
                            now.Lean = Mathf.Lerp(moveFrom.Lean, now.Lean, k);
                            now.Drop = Mathf.Lerp(moveFrom.Drop, now.Drop, k);
                            // The weight blends from the old motion's weight up to full, not from
                            // zero, so the body does not sag between two motions.
                            now.Weight = Mathf.Lerp(moveFromW, 1f, k);
                        }
                    }
                    moveNow = now;
                    moveW = now.Weight;
                }
            }

            if (faceTime > 0f) faceTime -= dt;
            // Facing eases in at rate 10 and out at 5, and drops to zero on death.
            faceW = ProcAnim.Damp(faceW, faceTime > 0f && !dead ? 1f : 0f, faceTime > 0f ? 10f : 5f, dt);
            // A playing motion takes precedence: facing only gets what the motion's weight leaves.
            float fw = faceW * (1f - moveW);
            Vector3 vel = controller != null ? controller.Velocity : measuredVel;
            // At speed the hips take less of the bearing, so the body keeps
            // running the way it goes rather than spinning round to face it.
            float speed = ProcAnim.SmoothRange(1.5f, 6f, new Vector2(vel.x, vel.z).magnitude);
            float pace = Mathf.Lerp(1f, 0.45f, speed);
            float moveAim = move != null ? Bearing(moveDir) : 0f;
            float faceAim = fw > 0.001f ? Bearing(faceDir) : 0f;
            // The motion's bearing is clamped to 70 degrees before its Pivot share is taken, so a
            // throw behind the body never spins the hips round.
            float bodyAim = move != null ? Mathf.Clamp(moveAim, -BodyTurn, BodyTurn) * move.Pivot * pace * moveW : 0f;
            if (fw > 0.001f) bodyAim += Mathf.Clamp(faceAim * faceBody * pace, -faceTurn, faceTurn) * fw;
            if (dead) bodyAim = 0f;
            // The hips turn toward a bigger aim at rate 16 and return at rate 6, so they snap into
            // a throw and unwind slowly.
            bodyYawNow = ProcAnim.Damp(bodyYawNow, bodyAim, Mathf.Abs(bodyAim) > Mathf.Abs(bodyYawNow) ? 16f : 6f, dt);

            // What the hips do NOT take, the chest takes instead — so the chest
            // is the part that keeps lining up as the body turns. What is past
            // the chest's limit too is left over for the arms and the head.
            float moveChest = 0f, resid = 0f;
            if (move != null && moveW > 0f)
            {
                // The chest works from what is left after the hips' current turn, not their
                // target, so it covers the gap while the hips catch up.
                float rel = Mathf.DeltaAngle(bodyYawNow, moveAim);
                moveChest = Mathf.Clamp(rel, -ChestTurn, ChestTurn) * moveW;
                // Whatever is past the chest limit of 80 degrees goes to the arms, itself capped
                // at 70: a bearing 200 degrees off the hips gives 80 to the chest and 70 to the
                // arms.
                resid = Mathf.Clamp(rel - Mathf.Clamp(rel, -ChestTurn, ChestTurn), -ResidualMax, ResidualMax) * moveW;
            }
            // Facing takes its share the same way, scaled by its own chest share.
            if (fw > 0.001f) moveChest += Mathf.Clamp(Mathf.DeltaAngle(bodyYawNow, faceAim), -ChestTurn, ChestTurn) * faceChest * fw;
            // The chest smooths at rate 20, fast enough to keep up with the hips, and straightens
            // on death.
            chestAimNow = ProcAnim.Damp(chestAimNow, dead ? 0f : moveChest, 20f, dt);
            moveResidual = resid;

            moveChestYaw = chestAimNow;
            moveLookW = Mathf.Max(moveW, fw);    // who the head follows needs this frame's motion
            moveLookDir = moveW >= fw ? moveDir : faceDir;
            // The twist, lean and drop below come from the motion's sample, so they are left at
            // zero without a live motion.
            if (move == null || moveW <= 0f) return;
            // The twist is mirrored for a left-hand motion, so motions are authored for the right
            // hand.
            moveChestYaw += (moveRight ? 1f : -1f) * moveNow.Twist * moveW;
            moveLean = moveNow.Lean * moveW;
            // The drop is in thigh lengths, so it scales with the rig.
            moveDrop = moveNow.Drop * moveW * rig.Thigh;
        }

        static ArmKey Blend(ArmKey a, ArmKey b, float k)
        {
            return new ArmKey(Mathf.Lerp(a.Pitch, b.Pitch, k), Mathf.Lerp(a.Out, b.Out, k),
                              Mathf.Lerp(a.Across, b.Across, k), Mathf.Lerp(a.Elbow, b.Elbow, k));
        }

        // An arm under its motion (lead or off-hand); returns its weight.
        float MoveArm(bool left, ref float sp, ref float el, ref float roll, ref float armYaw)
        {
            if (move == null || moveW <= 0.001f) return 0f;
            bool lead = (left != moveRight);
            // The off-hand stays on its own pose unless the motion keys it too.
            if (!lead && !move.KeysOff) return 0f;
            int side = left ? -1 : 1;
            ArmKey k = lead ? moveNow.Lead : moveNow.Off;
            sp = Mathf.Lerp(sp, k.Pitch, moveW);
            el = Mathf.Lerp(el, k.Elbow, moveW);
            roll = Mathf.Lerp(roll, side * k.Out, moveW);
            // The residual goes on both arms, so they keep pointing at the aim
            // once the chest has reached its limit.
            armYaw = Mathf.Lerp(armYaw, -side * k.Across, moveW) + moveResidual;
            return moveW;
        }

        // The head follows the motion's aim, seen from the chest and tipped a
        // little down.
        bool MoveLook(out float yaw, out float pitch)
        {
            yaw = pitch = 0f;
            if (moveLookW <= 0.01f || rig.Chest == null) return false;
            // The look direction is pushed slightly downward before going into chest space,
            // tipping the head down a little.
            Vector3 local = rig.Chest.InverseTransformDirection(moveLookDir + Vector3.down * 0.15f);
            yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -75f, 75f);
            pitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -25f, 30f);
            return true;
        }

        // === Idle show pose ==================================================
        public struct Showpiece
        {
            public float Lift, Yaw, Pitch, Roll, Scale;
            public float Air, Rise;        // feet tucked, knees folded and body drifting up a little
            public float Tremble;          // metres of shake
            public static Showpiece Idle => new Showpiece { Scale = 1f };
        }

        bool showOn, showBypass;
        Showpiece show = Showpiece.Idle;

        public bool Showing => showOn;

        public void Show(in Showpiece s) { showOn = true; show = s; }

        public void EndShow() { showOn = false; show = Showpiece.Idle; }

        // A menu playing one of the kit's moves on its body while it is shown.
        public float PlayShow(ArmMove m, Vector3 worldDir, bool right = true)
        {
            showBypass = true;
            // The bypass is set only around the call, and the finally clears it even if the call
            // throws, so the kits stay blocked afterwards.
            try { return Play(m, right, worldDir); }
            finally { showBypass = false; }
        }

        public void ShowPose(BodyPose kind, float duration)
        {
            showBypass = true;
            try { Pose(kind, duration); }
            finally { showBypass = false; }
        }

        public void ShowTumble(float duration, bool sideways, Vector3 travel = default)
        {
            showBypass = true;
            try { Tumble(duration, sideways, travel); }
            finally { showBypass = false; }
        }

        // While shown, the kit's own moves wait till the menu is gone.
        bool ShowBlocks => showOn && !showBypass;

        bool ShowClock(out float dt, out float t)
        {
            // The show runs on the unscaled clock capped at 0.05, so a paused menu still animates
            // and a hitch cannot jolt the springs.
            dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            t = Time.unscaledTime;
            return showOn;
        }

        void ShowSense(ref Vector3 vel, ref bool grounded, ref bool sliding)
        {
            if (!showOn) return;
            vel = Vector3.zero;
            grounded = true;
            sliding = false;
        }

        void ShowLegs()
        {
            if (!showOn || show.Air <= 0f) return;
            airW = Mathf.Max(airW, show.Air);
            gaitW = Mathf.Min(gaitW, 1f - show.Air);
            // Air blends the rise toward the show's value, so a half-tucked show rises half as
            // far.
            rise = Mathf.Lerp(rise, show.Rise, show.Air);
        }

        void ApplyShow(float t)
        {
            if (!showOn) return;
            Showpiece s = show;
            Quaternion lean = Quaternion.Euler(0f, s.Yaw, 0f) * Quaternion.Euler(s.Pitch, 0f, s.Roll);
            Vector3 shake = Vector3.zero;
            if (s.Tremble > 0f)
            {
                float n = t * 30f;
                // Each axis samples the noise along a different line, so the three shakes are
                // uncorrelated; the result spans ±Tremble.
                shake = new Vector3(Mathf.PerlinNoise(n, 0.4f) - 0.5f, Mathf.PerlinNoise(2.1f, n) - 0.5f,
                                    Mathf.PerlinNoise(n, 5.3f) - 0.5f) * (2f * s.Tremble);
            }
            // The lean is applied on top of whatever transform the frame has already set, so this
            // must run after the rest of the pose.
            transform.localRotation = lean * transform.localRotation;
            transform.localPosition = lean * transform.localPosition + Vector3.up * s.Lift + shake;
            // Scale is floored at 5% so a zero or negative showpiece scale cannot collapse or flip
            // the body.
            transform.localScale *= Mathf.Max(0.05f, s.Scale);
        }

        // === One-shots from the kits =========================================
        // An attack keeps the motion on the attack's own clock: it is sped up
        // so the whole motion fits in ~90% of the attack interval, never slowed.
        public float PlayAttack(ArmMove m, bool right, Vector3 worldDir, float interval)
        {
            if (m == null) return 0f;
            // The rate is the length over 90% of the interval, never below 1: a 1.2 s motion in a
            // 0.8 s interval plays at 1.67.
            float rate = interval > 0.01f ? Mathf.Max(1f, m.Length / (interval * 0.9f)) : 1f;
            return Play(m, right, worldDir, rate);
        }

        // A squash-and-stretch kick on the whole body.
        public void Bounce(float amount)
        {
            squash.Kick(amount);
        }

        // The stomp: crush the legs into the ground and squash the body in the
        // same instant.
        public void Stomp(float strength)
        {
            land.Kick(-2.6f * strength);
            squash.Kick(-2f * strength);
        }

        // One swing-kick of the legs while hanging (the Birthday Clown's balloon).
        public void HangKick(float amount = 1f) { hangKick.Kick(20f * amount); }

        // === Kit settings ====================================================
        [Tooltip("Side-to-side wobble in degrees (Drunk Unc's buzz turns this up). Purely visual.")]
        public float swayAmount;
        [Tooltip("Arm swing in degrees at a walk (a bit more at a run).")]
        public float armAngle = 30f;
        [Tooltip("Arm pose added on top of the swing, e.g. -75 holds rifles forward.")]
        public float armRestL;
        [Tooltip("Arm pose added on top of the swing, e.g. -75 holds rifles forward.")]
        public float armRestR;
        [Tooltip("0..1: sinks the whole body into the ground (the Grave Digger's tunnel).")]
        [Range(0,1)] public float sink;
        [Tooltip("0..1: a braced firing stance, knees bent wide and chest over the guns (the Major's rotary cannons). Kits set it every frame.")]
        [Range(0,1)] public float brace;
        [Tooltip("Degrees of upper-body judder while something heavy is firing. Kits set it every frame.")]
        public float judder;

        [Header("Without a PlayerController (menus)")]
        [Tooltip("Kept for compatibility: actors are now animated from their measured movement.")]
        public float previewSpeed;
        public bool previewGrounded = true;
        [Tooltip("Show the slide pose (menus and previews).")]
        public bool previewSliding;
        [Tooltip("Collapsed as if dead without a PlayerHealth (a co-op teammate who is down).")]
        public bool forceDead;

        // Spin: a free yaw of `degrees` over a set duration, optionally hopping up.
        public void Spin(float degrees, float duration, float hop)
        {
            if (ShowBlocks) return;
            spinDeg = degrees;
            spinHop = hop;
            spinDuration = Mathf.Max(0.1f, duration);
            spinTime = spinDuration;
        }

        public bool Spinning => spinTime > 0f;


        // === Wiring ==========================================================
        PlayerController controller;
        PlayerHealth health;
        CharacterRig rig;
        JetPack jet;
        Transform root;
        Vector3 pelvisRest;

        // Measured movement
        Vector3 lastPos, measuredVel;
        float lastYaw, turnRate, lastForward, accel;
        float airTime, lastVy, prevVy;
        bool wasAir, primed;

        // Gait and body state
        float phase, gaitW, airW, slideW, deadW, deathTime, rise;
        Spring land, squash, flinch, flinchRoll, actionL, actionR, headYaw, headPitch, bank;
        float actionTargetL, actionTargetR, holdL, holdR;
        float tumbleTime, tumbleDuration;
        bool tumbleGrounded, tumbleSideways;
        Vector3 tumbleTravel;
        float tumbleLead = 1f;
        float forcedSlide;
        float leanAngle, leanTime, lean;
        float swayPhase;
        float lookTimer;
        Vector3 lookPoint;
        bool hasLook;
        float dustTimer;
        float slopeTilt, footOffsetL, footOffsetR;
        Spring recoil;
        BodyPose pose;
        float poseTime, poseDuration;
        float twistAngle, twistTime, twistNow;
        float braceNow;
        float spinDeg, spinHop, spinDuration, spinTime, spinYawNow, spinHopNow;
        float chestAimYaw;

        readonly ArmAim[] aims = { new ArmAim { seed = 3.1f }, new ArmAim { seed = 17.7f } };

        static readonly List<Enemy> nearby = new List<Enemy>();
        static readonly Color Dust = new Color(0.55f, 0.5f, 0.44f, 0.8f);

        void Awake()
        {
            rig = GetComponent<CharacterRig>();
            jet = GetComponent<JetPack>();
            root = transform.parent != null ? transform.parent : transform;     // this object lives under the body
            if (rig != null && rig.Pelvis != null) pelvisRest = rig.Pelvis.localPosition;
            swayPhase = Random.value * 10f;                                     // kits in a crowd never sway in sync
        }

        void Start()
        {
            controller = GetComponentInParent<PlayerController>();
            health = GetComponentInParent<PlayerHealth>();
            if (health != null) health.Damaged += OnDamaged;
        }

        void OnDestroy()
        {
            if (health != null) health.Damaged -= OnDamaged;
        }

        void Update()
        {
            // A forced death counts as dead even with no health component.
            bool dead = forceDead || (health != null && health.IsDead);
            // The show is skipped for a dead body, so death collapses even while shown.
            if (!dead && ShowClock(out float showDt, out float showT))
            {
                Step(showDt, showT, false);
                return;
            }
            // A dead body keeps collapsing on the unscaled clock.
            Step(dead ? Mathf.Min(Time.unscaledDeltaTime, 0.05f) : Time.deltaTime, dead ? Time.unscaledTime : Time.time, dead);
        }

        // A hit: the body flinches back and twists, harder for bigger hits.
        void OnDamaged(float amount)
        {
            // Hit strength runs from 0.45 to 1, reaching full at 25 damage.
            float k = 0.45f + 0.55f * Mathf.Clamp01(amount / 25f);
            flinch.Kick(-320f * k);
            // The roll direction is random per hit, so repeated hits do not all twist the same
            // way.
            flinchRoll.Kick(Random.Range(-180f, 180f) * k);
            squash.Kick(-1.2f * k);
        }

        // An airborne flip, unless a tumble is already playing.
        void StartFlip(float duration)
        {
            if (tumbleTime > 0f) return;
            tumbleDuration = duration;
            tumbleTime = duration;
            tumbleGrounded = false;
            tumbleSideways = false;
        }

        // A landing dips the legs and squashes the body; hard ones kick up dust.
        void Landed(float impactSpeed)
        {
            // Landings under 3 units a second do nothing; the effect grows to full at 18.
            float k = Mathf.Clamp01((impactSpeed - 3f) / 15f);
            if (k <= 0f) return;
            land.Kick(-2.6f * k);
            squash.Kick(-3.2f * k);
            // Dust only for fairly hard landings and only on a controlled body, not in menus.
            if (k > 0.3f && controller != null)
                Fx.Ring(root.position + Vector3.down * 0.95f, Dust, 0.6f + k, 14, 0.3f);
        }

        // ---- Overrides for motion ----
        // Trigger a weapon throw. If right or left weapon is thrown, it triggers the correct arm motion.
        public void Throw(bool right, float angle = -140f, float hold = 0.1f)
        {
            if (ShowBlocks) return;
            if (right) { actionTargetR = angle; holdR = hold; }
            else { actionTargetL = angle; holdL = hold; }
        }

        // Tumble motion for a while, optionally sideways and toward a travel direction.
        public void Tumble(float duration, bool sideways = false, Vector3 travel = default)
        {
            if (ShowBlocks) return;
            tumbleDuration = Mathf.Max(0.1f, duration);
            tumbleTime = tumbleDuration;
            // Without a controller the tumble is treated as grounded.
            tumbleGrounded = controller == null || controller.IsGrounded;
            tumbleSideways = sideways;
            travel.y = 0f;
            tumbleTravel = travel.sqrMagnitude > 0.0001f ? travel.normalized : Vector3.zero;
            // Which way round the body rolls: forward unless the travel lies
            // more than a quarter turn away. Chosen now, held while the body turns.
            tumbleLead = tumbleTravel == Vector3.zero || Mathf.Abs(TravelAngle(Quaternion.Euler(0f, bodyYawNow, 0f))) <= 90f ? 1f : -1f;
        }

        // Which way the travel lies, relative to where the body faces.
        float TravelAngle(Quaternion bodyQ)
        {
            Vector3 l = Quaternion.Inverse(root.rotation * bodyQ) * tumbleTravel;
            // Atan2 of z over x measures from the body's right, so 0 means travel to the right and
            // 90 straight ahead.
            return Mathf.Atan2(l.z, l.x) * Mathf.Rad2Deg;
        }

        // The rotation a cartwheel is played over: a turn toward the travel
        // (eased in by `turnIn`), then the roll itself.
        Quaternion CartwheelSpin(float tumble, float turnIn, Quaternion bodyQ)
        {
            float turn = 0f;
            if (tumbleTravel != Vector3.zero)
            {
                float travel = TravelAngle(bodyQ);
                // A forward roll turns the body so its right side faces the travel; a backward one
                // turns it the opposite way round.
                turn = Mathf.DeltaAngle(0f, tumbleLead > 0f ? -travel : 180f - travel) * turnIn;
            }
            return Quaternion.Euler(0f, turn, 0f) * Quaternion.Euler(0f, 0f, -360f * tumble * tumbleLead);
        }

        // Override sliding mode
        public void Slide(float duration)
        {
            // A longer running slide is never shortened by a shorter request.
            if (!ShowBlocks) forcedSlide = Mathf.Max(forcedSlide, duration);
        }

        // Lean the body by an angle for a while.
        public void Lean(float angle, float duration)
        {
            if (ShowBlocks) return;
            leanAngle = angle;
            leanTime = duration;
        }

        // ---- Recoil ----

        public void Recoil(float degrees)
        {
            // The recoil kick is 54 times the degrees given, as spring velocity.
            recoil.Kick(-degrees * 54f);
        }

        // ---- Pose ----
        public void Pose(BodyPose kind, float duration)
        {
            if (ShowBlocks) return;
            pose = kind;
            poseDuration = Mathf.Max(0.1f, duration);
            poseTime = 0f;
        }

        // The pose kind currently playing. Other kits read this to adjust their own motions.
        public BodyPose CurrentPose => pose;

        // ---- Twisting ----
        public void Twist(float yaw, float duration)
        {
            if (ShowBlocks) return;
            twistAngle = yaw;
            twistTime = duration;
        }

        // ---- Angle-based arm aim ----
        // The angle between a hand's line of fire and a wanted direction, 0 when
        // straight. The line runs from the muzzle's parent to the muzzle, or
        // from shoulder to hand when there is no muzzle.
        public float AimError(bool right, Vector3 worldDir)
        {
            if (!AimLine(right, out Vector3 from, out Vector3 to)) return 0f;
            return Vector3.Angle(to - from, worldDir);
        }

        bool AimLine(bool right, out Vector3 from, out Vector3 to)
        {
            from = to = default;
            if (rig == null) return false;
            Transform muzzle = right ? rig.MuzzleR : rig.MuzzleL;
            if (muzzle != null && muzzle.parent != null) { from = muzzle.parent.position; to = muzzle.position; return true; }
            Transform shoulder = right ? rig.ShoulderR : rig.ShoulderL, hand = right ? rig.HandR : rig.HandL;
            if (shoulder == null || hand == null) return false;
            from = shoulder.position;
            to = hand.position;
            return true;
        }

        void ApplyAim(ArmAim a, bool right, Transform shoulder, float recoil, float gate, float dt)
        {
            a.timer -= dt;
            bool wanted = a.timer > 0f && gate > 0.01f;
            // Easing in follows the aim's snap, capped at 14 and taken at 70%; easing out is a
            // fixed rate of 4.
            a.w = ProcAnim.Damp(a.w, wanted ? 1f : 0f, wanted ? Mathf.Min(a.snap, 14f) * 0.7f : 4f, dt);
            if (a.w < 0.003f) return;

            if (!AimLine(right, out Vector3 from, out Vector3 to)) return;
            Vector3 cur = (to - from).normalized;
            // The first frame of an aim adopts the hand as it stands, so the
            // ease-in is a turn and never a snap.
            if (a.fresh) { a.dir = cur; a.fresh = false; a.justStarted = true; }
            // The direction turns toward the target exponentially at the snap rate, so the ease is
            // the same whatever the frame rate.
            a.dir = Vector3.Slerp(a.dir, a.target, 1f - Mathf.Exp(-a.snap * dt)).normalized;

            float t = Time.time * 5f + a.seed;
            // Jitter wobbles the direction by up to ±jitter degrees, and recoil then tips it
            // upward by half the recoil angle.
            Vector3 fired = Vector3.RotateTowards(Quaternion.Euler((Mathf.PerlinNoise(t, 0.3f) - 0.5f) * 2f * a.jitter,
                           (Mathf.PerlinNoise(0.7f, t) - 0.5f) * 2f * a.jitter, 0f) * a.dir, Vector3.up,
                           Mathf.Abs(recoil) * 0.5f * Mathf.Deg2Rad, 0f);
            // Keep the arm in front of the chest: a direction past the limit is
            // held at the limit instead of swinging the arm through the body.
            if (rig.Chest != null)
            {
                float side = right ? 1f : -1f;
                Vector3 fl = rig.Chest.InverseTransformDirection(fired);
                // Yaw is mirrored for the left arm, so positive is always out to the arm's own
                // side.
                float yaw = Mathf.Atan2(fl.x * side, fl.z) * Mathf.Rad2Deg;
                // Angles below -130 are wrapped up past 180, so a direction behind the arm's own
                // shoulder clamps to the outside limit, not across the body.
                if (yaw < -130f) yaw += 360f;
                // The arm may cross 20 degrees in front of the chest and swing out to 100 degrees
                // on its own side.
                float held = Mathf.Clamp(yaw, -20f, 100f);
                if (held != yaw)
                {
                    float flat = new Vector2(fl.x, fl.z).magnitude;
                    float r = held * Mathf.Deg2Rad;
                    // The clamp keeps the vertical part and the horizontal length, changing only
                    // the heading.
                    fl = new Vector3(Mathf.Sin(r) * side * flat, fl.y, Mathf.Cos(r) * flat);
                    fired = rig.Chest.TransformDirection(fl);
                }
                if (a.justStarted) { a.shown = cur; a.justStarted = false; }
                a.shown = Vector3.Slerp(a.shown, fired, 1f - Mathf.Exp(-28f * dt)).normalized;
                fired = a.shown;
            }
            shoulder.rotation = Quaternion.Slerp(Quaternion.identity,
                                Quaternion.FromToRotation(cur, fired), a.w * gate) * shoulder.rotation;
        }

        // ---- Aim an arm ----
        // Point one arm along a world direction for `hold` seconds: it turns there at `snap`,
        // wobbles by `jitter` degrees, and bends its elbow to `elbow` (NaN leaves the elbow to the
        // pose). Kits call it every frame while aiming; the arm eases back once they stop.
        public void AimArm(bool right, Vector3 worldDir, float hold, float snap, float jitter, float elbow = float.NaN)
        {
            if (worldDir.sqrMagnitude < 1e-6f) return;
            ArmAim a = aims[right ? 1 : 0];
            // An arm that is not aiming yet adopts its hand as it stands on its first frame.
            if (a.w < 0.003f) a.fresh = true;
            a.timer = hold;
            a.target = worldDir.normalized;
            a.snap = Mathf.Max(0.1f, snap);
            a.jitter = jitter;
            a.elbow = elbow;
        }

        // Let go of an arm's aim at once; it eases back to the pose.
        public void StopAim(bool right) { aims[right ? 1 : 0].timer = 0f; }

        // === The frame ========================================================
        // One pose a frame: sense how the body moves, advance the gait and the springs, then pose
        // the body, hips, legs, chest, arms and head in that order; last come the layers that work
        // in world space on the posed bones (aim, the hanging hand) and the show.
        void Step(float dt, float t, bool dead)
        {
            if (rig == null || rig.Pelvis == null || dt <= 0f) return;

            // ---- Sense: measured movement, for bodies without a controller too.
            Vector3 pos = root.position;
            float yaw = root.eulerAngles.y;
            if (!primed) { lastPos = pos; lastYaw = yaw; primed = true; }
            Vector3 step = (pos - lastPos) / dt;
            // A jump of more than 40 m/s is a teleport, not a movement.
            if (step.sqrMagnitude < 1600f) measuredVel = ProcAnim.Damp(measuredVel, step, 14f, dt);
            lastPos = pos;
            turnRate = ProcAnim.Damp(turnRate, Mathf.DeltaAngle(lastYaw, yaw) / dt, 10f, dt);
            lastYaw = yaw;

            Vector3 vel = controller != null ? controller.Velocity : measuredVel;
            bool grounded = controller != null ? controller.IsGrounded : previewGrounded;
            bool sliding = controller != null ? controller.IsSliding : previewSliding;
            if (forcedSlide > 0f) { forcedSlide -= dt; sliding = true; }
            ShowSense(ref vel, ref grounded, ref sliding);
            if (dead) { grounded = true; sliding = false; }

            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            float speed = flat.magnitude;
            float forward = Vector3.Dot(flat, root.forward);
            // Forward acceleration, smoothed: speeding up tips the body into the run, braking
            // rocks it back.
            accel = ProcAnim.Damp(accel, Mathf.Clamp((forward - lastForward) / dt, -40f, 40f), 6f, dt);
            lastForward = forward;

            // ---- Air: take-off, a second jump in the air (a flip) and the landing.
            bool air = !grounded;
            prevVy = lastVy;
            lastVy = vel.y;
            if (air)
            {
                if (!wasAir && vel.y > 2f && jet != null) jet.Fire();
                // A sharp rise once well in the air is a second jump: the body flips.
                else if (wasAir && airTime > 0.1f && vel.y - prevVy > 6f) { StartFlip(0.45f); if (jet != null) jet.Fire(); }
                airTime += dt;
            }
            else
            {
                if (wasAir) Landed(-prevVy);
                airTime = 0f;
            }
            wasAir = air;

            // ---- Weights.
            float runSpeed = controller != null ? Mathf.Max(1f, controller.RunSpeed) : 8f;
            float run = Mathf.Clamp01(speed / runSpeed);
            if (dead) deathTime += dt; else deathTime = 0f;
            // The collapse is quick; getting back up (a revive) is slower.
            deadW = ProcAnim.Damp(deadW, dead ? 1f : 0f, dead ? 7f : 3f, dt);
            // A short hop (a stair, a bump) is not worth tucking the legs for.
            airW = ProcAnim.Damp(airW, air && airTime > 0.08f ? 1f : 0f, air ? 8f : 16f, dt);
            slideW = ProcAnim.Damp(slideW, sliding && !air ? 1f : 0f, 12f, dt);
            gaitW = ProcAnim.Damp(gaitW, !air && !sliding && !dead ? ProcAnim.SmoothRange(0.25f, 1.5f, speed) : 0f, 10f, dt);
            rise = ProcAnim.Damp(rise, 0f, 6f, dt);
            ShowLegs();
            braceNow = ProcAnim.Damp(braceNow, dead ? 0f : Mathf.Clamp01(brace), 8f, dt);
            StepHang(dt, t, vel, Quaternion.Euler(0f, bodyYawNow, 0f), dead);

            // ---- Gait: the cycle advances by distance, one cycle every two strides.
            float L = Mathf.Max(0.05f, rig.Thigh + rig.Shin);
            float stride = L * Mathf.Lerp(0.8f, 1.6f, run);
            float prevPhase = phase;
            phase += speed / (2f * stride) * dt;
            if (phase > 1000f) { phase -= 1000f; prevPhase -= 1000f; }
            // Dust at the footfalls of a hard run, only on a controlled body.
            dustTimer -= dt;
            if (controller != null && gaitW > 0.5f && run > 0.85f && dustTimer <= 0f &&
                (ProcAnim.Planted(prevPhase, phase) || ProcAnim.Planted(prevPhase + 0.5f, phase + 0.5f)))
            {
                dustTimer = 0.2f;
                Fx.Burst(FxKind.Puff, root.position + Vector3.down * 0.95f, Dust, 1, 0.8f, 0.2f, 0.35f, 0.05f);
            }

            // ---- Timed layers.
            if (leanTime > 0f) leanTime -= dt;
            lean = ProcAnim.Damp(lean, leanTime > 0f && !dead ? leanAngle : 0f, 8f, dt);
            if (twistTime > 0f) twistTime -= dt;
            twistNow = ProcAnim.Damp(twistNow, twistTime > 0f && !dead ? twistAngle : 0f, 10f, dt);
            float tumble = 0f;
            if (tumbleTime > 0f)
            {
                tumbleTime = Mathf.Max(0f, tumbleTime - dt);
                tumble = ProcAnim.Smooth01(1f - tumbleTime / tumbleDuration);
            }
            spinYawNow = spinHopNow = 0f;
            if (spinTime > 0f)
            {
                spinTime = Mathf.Max(0f, spinTime - dt);
                float s = 1f - spinTime / spinDuration;
                spinYawNow = spinDeg * ProcAnim.Smooth01(s);
                spinHopNow = spinHop * ProcAnim.Bump(s);
            }
            float poseW = 0f, poseK = 0f;
            if (pose != BodyPose.None)
            {
                poseTime += dt;
                poseK = Mathf.Clamp01(poseTime / poseDuration);
                // In over the first 0.12 s, out over the last 0.2 s.
                poseW = Mathf.Min(Mathf.Clamp01(poseTime / 0.12f), Mathf.Clamp01((poseDuration - poseTime) / 0.2f));
                if (poseTime >= poseDuration || dead) { pose = BodyPose.None; poseW = 0f; }
            }
            UpdateMoves(dt, dead);

            // ---- Springs.
            land.Step(0f, 2.6f, 0.45f, dt);
            squash.Step(0f, 3.2f, 0.35f, dt);
            flinch.Step(0f, 3f, 0.4f, dt);
            flinchRoll.Step(0f, 3f, 0.4f, dt);
            recoil.Step(0f, 4f, 0.45f, dt);
            // Banking into turns, more at speed.
            bank.Step(dead ? 0f : Mathf.Clamp(-turnRate * 0.025f * (0.3f + run), -14f, 14f), 2f, 0.7f, dt);
            if (holdL > 0f) holdL -= dt; else actionTargetL = 0f;
            if (holdR > 0f) holdR -= dt; else actionTargetR = 0f;
            actionL.Step(actionTargetL, 4.5f, 0.6f, dt);
            actionR.Step(actionTargetR, 4.5f, 0.6f, dt);

            // ---- The whole body: facing, lean, bank, flinch, tumble, spin, death.
            Quaternion bodyQ = Quaternion.Euler(0f, bodyYawNow, 0f);
            float sway = swayAmount * Mathf.Sin(t * 1.3f + swayPhase) * (1f - deadW);
            // Running tips the body forward, accelerating more so; the slide leans back.
            float pitch = (6f * run + Mathf.Clamp(accel * 0.6f, -8f, 10f)) * gaitW + lean + moveLean
                          - 10f * slideW + flinch.Value + 10f * braceNow + recoil.Value * 0.3f;
            float roll = bank.Value + sway + flinchRoll.Value;
            Quaternion tilt = Quaternion.Euler(pitch * (1f - deadW), 0f, roll * (1f - deadW));
            Quaternion tumbleQ = Quaternion.identity;
            if (tumbleTime > 0f)
                tumbleQ = tumbleSideways ? CartwheelSpin(tumble, ProcAnim.Smooth01(tumble * 4f), bodyQ)
                                         : Quaternion.Euler(360f * tumble, 0f, 0f);
            // Dead: the body topples back onto the ground, with a last twitch.
            float twitch = deathTime < 1.2f ? Mathf.Sin(deathTime * 30f) * 3f * (1.2f - deathTime) : 0f;
            Quaternion fall = Quaternion.Euler(-84f * deadW + twitch * deadW, 0f, 0f);
            Quaternion swing = HangSwing(out Vector3 hangOffset);
            Quaternion spinQ = Quaternion.Euler(0f, spinYawNow, 0f);
            transform.localRotation = swing * spinQ * bodyQ * tilt * fall * tumbleQ;

            // The body turns about its middle for a tumble, so it is lifted by what the turn
            // swings its feet down.
            Vector3 offset = hangOffset + Vector3.up * (spinHopNow + rise);
            if (tumbleTime > 0f) offset += Vector3.up * (tumbleGrounded ? 0.15f : 0.3f) * ProcAnim.Bump(tumble);
            // Lying down, the body's middle is about a torso's depth above the ground.
            offset += Vector3.down * (0.75f * deadW);
            offset += Vector3.down * (Mathf.Clamp01(sink) * 2.1f);
            transform.localPosition = offset;
            // Squash and stretch, keeping the volume.
            float sq = Mathf.Clamp(squash.Value, -0.35f, 0.35f);
            transform.localScale = new Vector3(1f - sq * 0.5f, 1f + sq, 1f - sq * 0.5f);

            // ---- Hips: down for landings, braces, crouches, slides and motions; a bob at a run.
            float bob = -Mathf.Abs(Mathf.Sin(phase * 2f * Mathf.PI)) * 0.04f * L * gaitW * (0.5f + run);
            float drop = land.Value + bob - moveDrop - 0.18f * L * braceNow - 0.32f * L * slideW
                         - 0.12f * L * airW + (PoseDrop(pose, poseK) * L * poseW);
            // On uneven ground the hips come down far enough for the lower foot to reach.
            drop += Mathf.Min(0f, Mathf.Min(footOffsetL, footOffsetR));
            rig.Pelvis.localPosition = pelvisRest + Vector3.up * drop;
            rig.Pelvis.localRotation = Quaternion.Euler(0f, -Mathf.Sin(phase * 2f * Mathf.PI) * 6f * gaitW, 0f);

            // ---- Legs.
            PoseLegs(dt, t, L, run, bodyQ, tumble);

            // ---- Chest: the motion's and the facing's share of the turn, the twist, the
            // counter-swing of a run and any judder.
            if (rig.Chest != null)
            {
                Vector3 shake = judder > 0f ? new Vector3(Mathf.PerlinNoise(t * 25f, 1.3f) - 0.5f, Mathf.PerlinNoise(4.1f, t * 25f) - 0.5f, 0f) * (2f * judder) : Vector3.zero;
                chestAimYaw = moveChestYaw + twistNow + PoseTwist(pose, poseK, t) * poseW;
                float counter = Mathf.Sin(phase * 2f * Mathf.PI) * 8f * gaitW;
                rig.Chest.localRotation = Quaternion.Euler(shake.x + recoil.Value * 0.5f + 8f * braceNow + PoseLean(pose, poseK) * poseW,
                                                           (chestAimYaw + counter + shake.y) * (1f - deadW), 0f);
            }

            // ---- Arms.
            PoseArm(true, t, run, poseW, poseK);
            PoseArm(false, t, run, poseW, poseK);

            // ---- Head: the motion's aim first, else the nearest foe now and then, else ahead.
            PoseHead(dt, t);

            // ---- World-space layers on the posed bones.
            float gate = (1f - deadW) * (tumbleTime > 0f ? 0.3f : 1f);
            if (rig.ShoulderR != null) ApplyAim(aims[1], true, rig.ShoulderR, recoil.Value, gate * (hangRight ? 1f - hangW : 1f), dt);
            if (rig.ShoulderL != null) ApplyAim(aims[0], false, rig.ShoulderL, recoil.Value, gate * (hangRight ? 1f : 1f - hangW), dt);
            PointHangArm();
            ApplyShow(t);
        }

        // How far each pose sinks the hips, in leg lengths (negative is down).
        static float PoseDrop(BodyPose p, float k)
        {
            switch (p)
            {
                case BodyPose.Slam: return -0.3f * ProcAnim.Smooth01((k - 0.35f) * 4f);
                case BodyPose.Plant: return -0.22f;
                case BodyPose.Chug: return 0.02f;
                case BodyPose.Reel: return -0.12f;
                case BodyPose.Light: return -0.15f;
                case BodyPose.Swing: return -0.08f;
                default: return 0f;
            }
        }

        // How far each pose bows the chest forward, in degrees.
        static float PoseLean(BodyPose p, float k)
        {
            switch (p)
            {
                case BodyPose.Slam: return Mathf.Lerp(-12f, 30f, ProcAnim.Smooth01((k - 0.3f) * 4f));
                case BodyPose.Flex: return -6f;
                case BodyPose.Chug: return -14f;
                case BodyPose.Reel: return -10f + 6f * Mathf.Sin(k * 18f);
                case BodyPose.Light: return 14f;
                case BodyPose.Plant: return 12f;
                default: return 0f;
            }
        }

        // How far each pose turns the chest, in degrees.
        static float PoseTwist(BodyPose p, float k, float t)
        {
            switch (p)
            {
                case BodyPose.Swing: return Mathf.Lerp(-50f, 60f, ProcAnim.Smooth01((k - 0.2f) * 2.5f));
                case BodyPose.Twirl: return 10f * Mathf.Sin(t * 9f);
                default: return 0f;
            }
        }

        // The arms a pose holds: shoulder pitch, out and elbow, per side. False leaves the arm alone.
        static bool PoseArmKey(BodyPose p, float k, float t, bool right, out float sp, out float outward, out float el)
        {
            sp = outward = el = 0f;
            switch (p)
            {
                case BodyPose.Flex:      // both biceps up
                    sp = -85f; outward = 80f; el = -115f; return true;
                case BodyPose.Slam:      // overhead, then down hard
                    sp = Mathf.Lerp(-170f, -20f, ProcAnim.Smooth01((k - 0.35f) * 4f)); outward = 12f; el = -15f; return true;
                case BodyPose.Plant:     // braced, hands low in front
                    sp = -40f; outward = 25f; el = -30f; return true;
                case BodyPose.Twirl:     // the lead arm circling overhead
                    if (!right) { sp = -30f; outward = 30f; el = -60f; return true; }
                    sp = -150f + 12f * Mathf.Sin(t * 14f); outward = 25f + 15f * Mathf.Cos(t * 14f); el = -25f; return true;
                case BodyPose.Swing:     // both hands on the handle, swept across
                    sp = -75f; outward = right ? 10f : -10f; el = -35f; return true;
                case BodyPose.Chug:      // the right hand to the mouth
                    if (!right) return false;
                    sp = Mathf.Lerp(-60f, -140f, ProcAnim.Smooth01(k * 3f)); outward = -20f; el = -130f; return true;
                case BodyPose.Reel:      // hauling hand over hand
                    sp = -55f + 25f * Mathf.Sin(t * 12f + (right ? 0f : Mathf.PI)); outward = 10f; el = -70f; return true;
                case BodyPose.Light:     // the right hand reaching low and forward
                    if (!right) return false;
                    sp = -55f; outward = 5f; el = -30f; return true;
            }
            return false;
        }

        void PoseLegs(float dt, float t, float L, float run, Quaternion bodyQ, float tumble)
        {
            float thigh = rig.Thigh, shin = rig.Shin;
            if (thigh <= 0f || shin <= 0f) return;
            // The ground is a capsule's half height (1) below the body's middle, and the ankle
            // rests AnkleHeight above it.
            float ankleY = rig.AnkleHeight - 1f;
            // Planted feet stay on the ground in the body's space; in the air, lying dead or
            // tumbling they go with the body.
            // A sinking body takes its feet down with it.
            float planted = (1f - airW) * (1f - deadW) * (tumbleTime > 0f ? 0f : 1f) * (1f - Mathf.Clamp01(sink));
            Quaternion ground = root.rotation * bodyQ;
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                Transform hip = left ? rig.HipL : rig.HipR, knee = left ? rig.KneeL : rig.KneeR, foot = left ? rig.FootL : rig.FootR;
                if (hip == null || knee == null) continue;
                float side = left ? -1f : 1f;
                float x = side * rig.HipWidth * (1f + 0.5f * braceNow + 0.2f * slideW);
                // Walking: the foot path over the cycle, the legs half a cycle apart.
                float u = phase + (left ? 0f : 0.5f);
                // The stance sweeps the foot back as far as the body goes over it, within the leg's reach.
                float stride = L * Mathf.Lerp(0.8f, 1.6f, run);
                Vector3 path = ProcAnim.FootPath(u, 0.6f, Mathf.Min(0.45f * L, 0.6f * stride), L * Mathf.Lerp(0.15f, 0.3f, run), out float toes, L * 0.1f * run);
                Vector3 stand = new Vector3(x, ankleY, 0f);
                Vector3 walk = stand + path;
                Vector3 target = Vector3.Lerp(stand, walk, gaitW);
                float toe = toes * gaitW;
                // Sliding: the lead foot out front, the other tucked.
                target = Vector3.Lerp(target, new Vector3(x, ankleY + (left ? 0.05f * L : 0f), left ? -0.15f * L : 0.45f * L), slideW);
                // In the air the feet tuck up under the body; hanging they dangle.
                Vector3 tuck = new Vector3(x, ankleY + L * (0.3f + 0.1f * (left ? 1f : 0f)), L * (left ? 0.05f : 0.15f));
                target = Vector3.Lerp(target, tuck, airW * (1f - hangW));
                if (hangW > 0.001f) { target = Vector3.Lerp(target, HangFoot(left, x, ankleY, L, t), hangW); toe = Mathf.Lerp(toe, HangToes(left, t), hangW); }
                // Dead: the legs lie straight and a little apart, going down with the body.
                target = Vector3.Lerp(target, new Vector3(x * 1.4f, ankleY + 0.02f, 0f), deadW);
                // Tucked into a ball through a tumble.
                if (tumbleTime > 0f) target = Vector3.Lerp(target, new Vector3(x, ankleY + L * 0.55f, L * 0.25f), ProcAnim.Bump(tumble));

                Vector3 bodySpace = ground * target + root.position;
                // A planted foot of a controlled body stands on what is under it: a step, a
                // slope or a rock lifts or drops it (within a third of the leg), and tips it
                // to the slope.
                float offset = 0f;
                if (controller != null && planted > 0.01f &&
                    Physics.Raycast(new Vector3(bodySpace.x, root.position.y - 0.4f, bodySpace.z), Vector3.down, out RaycastHit hit, 1.2f))
                {
                    offset = Mathf.Clamp(hit.point.y - (root.position.y - 1f), -0.33f * L, 0.33f * L);
                    if (!left) slopeTilt = ProcAnim.Damp(slopeTilt, Mathf.Clamp(Mathf.Asin(Mathf.Clamp(Vector3.Dot(hit.normal, ground * Vector3.forward), -1f, 1f)) * Mathf.Rad2Deg, -30f, 30f), 10f, dt);
                }
                else if (!left) slopeTilt = ProcAnim.Damp(slopeTilt, 0f, 10f, dt);
                if (left) footOffsetL = ProcAnim.Damp(footOffsetL, offset, 20f, dt);
                else footOffsetR = ProcAnim.Damp(footOffsetR, offset, 20f, dt);
                bodySpace += Vector3.up * ((left ? footOffsetL : footOffsetR) * planted);
                toe += slopeTilt * planted;
                Vector3 withBody = transform.parent != null ? transform.TransformPoint(target) : bodySpace;
                Vector3 world = Vector3.Lerp(withBody, bodySpace, planted);
                Quaternion footRot = Quaternion.Slerp(transform.rotation, ground, planted) * Quaternion.Euler(toe, 0f, 0f);
                ProcAnim.SolveLimb(hip, knee, foot, world, 0f, 1f, thigh, shin, foot != null ? footRot : (Quaternion?)null);
            }
        }

        void PoseArm(bool right, float t, float run, float poseW, float poseK)
        {
            Transform shoulder = right ? rig.ShoulderR : rig.ShoulderL, elbow = right ? rig.ElbowR : rig.ElbowL;
            if (shoulder == null) return;
            bool left = !right;
            int side = right ? 1 : -1;
            // The swing runs against the legs: the right arm forward with the left foot.
            float swingK = Mathf.Sin((phase + (right ? 0f : 0.5f)) * 2f * Mathf.PI) * gaitW;
            float sp = (right ? armRestR : armRestL) - armAngle * (1f + 0.3f * run) * swingK;
            float el = -15f - 45f * run * gaitW;
            float roll = side * (8f + 4f * Mathf.Sin(t * 1.7f + (right ? 0f : 1.3f)));
            float armYaw = 0f;
            // The slide throws the arms back and out; the air raises them for balance.
            sp = Mathf.Lerp(sp, 35f, slideW); roll = Mathf.Lerp(roll, side * 35f, slideW);
            sp = Mathf.Lerp(sp, -40f, airW * 0.6f); roll = Mathf.Lerp(roll, side * 40f, airW);
            // A brace holds the arms in to the guns.
            el = Mathf.Lerp(el, -25f, braceNow);
            // Dead: the arms flung out on the ground.
            sp = Mathf.Lerp(sp, -10f, deadW); roll = Mathf.Lerp(roll, side * 70f, deadW); el = Mathf.Lerp(el, -20f, deadW);
            if (poseW > 0.001f && PoseArmKey(pose, poseK, t, right, out float psp, out float pout, out float pel))
            {
                sp = Mathf.Lerp(sp, psp, poseW); roll = Mathf.Lerp(roll, side * pout, poseW); el = Mathf.Lerp(el, pel, poseW);
            }
            float act = right ? actionR.Value : actionL.Value;
            MoveArm(left, ref sp, ref el, ref roll, ref armYaw);
            HangArm(left, side, act, t, ref sp, ref el, ref roll);
            sp += act;
            ArmAim a = aims[right ? 1 : 0];
            if (!float.IsNaN(a.elbow)) el = Mathf.Lerp(el, a.elbow, a.w);
            shoulder.localRotation = Quaternion.Euler(sp, armYaw, roll);
            if (elbow != null) elbow.localRotation = Quaternion.Euler(el, 0f, 0f);
        }

        void PoseHead(float dt, float t)
        {
            if (rig.Neck == null) return;
            float yaw = 0f, pitch = 0f;
            if (!MoveLook(out yaw, out pitch))
            {
                // Every so often the head picks the nearest foe in reach to keep an eye on.
                lookTimer -= dt;
                if (lookTimer <= 0f)
                {
                    lookTimer = 0.4f + Random.value * 0.5f;
                    hasLook = false;
                    if (controller != null)
                    {
                        EnemyRegistry.GetNearest(root.position, 12f, 1, nearby);
                        if (nearby.Count > 0 && nearby[0] != null) { lookPoint = nearby[0].Position; hasLook = true; }
                        nearby.Clear();
                    }
                }
                if (hasLook && rig.Chest != null)
                {
                    Vector3 local = rig.Chest.InverseTransformDirection(lookPoint - rig.Neck.position);
                    yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -60f, 60f);
                    pitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -20f, 25f);
                    // A foe behind the shoulder is not worth craning round for.
                    if (local.z < 0f) yaw = pitch = 0f;
                }
                else
                {
                    // Idle: a slow look about.
                    yaw = ProcAnim.Wobble(t * 0.4f, swayPhase) * 12f;
                    pitch = ProcAnim.Wobble(t * 0.3f, swayPhase + 4f) * 4f;
                }
            }
            headYaw.Step(yaw * (1f - deadW), 2.2f, 0.8f, dt);
            headPitch.Step(pitch * (1f - deadW) - 20f * deadW, 2.2f, 0.8f, dt);
            rig.Neck.localRotation = Quaternion.Euler(headPitch.Value, headYaw.Value, 0f);
        }

        class ArmAim
        {
            public float timer, w, jitter, seed;
            public float snap = 10f;
            /// <summary>
            /// NaN marks the elbow as unset.
            /// </summary>
            public float elbow = float.NaN;
            public Vector3 target, dir, shown;
            public bool fresh, justStarted;
        }
    }
}
