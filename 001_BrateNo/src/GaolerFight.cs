/*
 * Runs one boss encounter on top of BossFight. The constructor registers three moves (a chain
 * lane, a grab circle and a stomp circle), and each move is gated by a predicate on the flat
 * distance to the nearest player target. Each move's begin callback places a hit shape, and its
 * landed callback pushes, slows and calls out to the targets inside it. A grab that touches no
 * target opens a timed weak part on the owner's anatomy, and OnTick keeps that part on the captive
 * bone; breaking the part calls Stagger, which holds and exposes the boss. At half health Rage
 * shortens every windup and adds a second chain lane. OnBegin creates two line renderers and a
 * light, OnTick and DrawChains update them each frame, OnGone hides them and OnEnd destroys them.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// THE GAOLER. Its chains reel you in, and its grab crushes. Make its grab miss and the cage on its chest hangs open for seconds; hitting the prisoner inside staggers it. At 50% it rages.
    /// </summary>
    public sealed class GaolerFight : BossFight
    {
        /// <summary>
        /// Limb ids carried on strikes; ChainRight and ChainLeft also serve as indices into chains,
        /// because DrawChains asks Pose for the limb whose value equals the array index.
        /// </summary>
        public const int ChainRight = 0;
        public const int ChainLeft = 1;
        public const int StompLeft = 2;
        public const int StompRight = 3;
        public const int Grab = 4;
        /// <summary>
        /// Written onto a grab strike's limb when the grab touches nobody, in place of Grab.
        /// </summary>
        public const int GrabMissed = 5;

        private static readonly Color Rust = new Color(0.36f, 0.2f, 0.12f);
        private static readonly Color Ember = new Color(1f, 0.62f, 0.15f);
        private static readonly Color Dust = new Color(0.2f, 0.16f, 0.12f);
        private static readonly Color Warning = new Color(1f, 0.55f, 0.2f);
        private static readonly Color Call = new Color(1f, 0.85f, 0.4f);

        private const float ChainHalfWidth = 1.2f;
        /// <summary>
        /// ChainMin and ChainReach bound both when the chain may be cast and how far its lane
        /// reaches.
        /// </summary>
        private const float ChainMin = 4f;
        private const float ChainReach = 16f;
        private const float GrabRadius = 2.3f;
        /// <summary>
        /// Grab reach is the target distance clamped to GrabNear..GrabFar times Scale; at scale 1,
        /// a target 1 away gets a 2.6 reach and one 6 away gets 4.2.
        /// </summary>
        private const float GrabNear = 2.6f;
        private const float GrabFar = 4.2f;
        private const float StompRadius = 5f;
        private const float CageOpenSeconds = 3.5f;
        /// <summary>
        /// The prisoner part's health as a share of MaxHealth; with MaxHealth 2000 the part has 80.
        /// </summary>
        private const float CaptiveShare = 0.04f;
        private const float StaggerSeconds = 3f;
        private const float StaggerMult = 1.5f;
        private const float RageAt = 0.5f;
        private const int ChainPoints = 14;

        private readonly BossMove chain;
        private readonly BossMove grab;
        private readonly BossMove stomp;
        private readonly LineRenderer[] chains = new LineRenderer[2];
        private readonly Vector3[] links = new Vector3[ChainPoints];
        private BossAnatomy.Part captive;
        private int chestBone = -1;
        private int captiveBone = -1;
        private int handL = -1;
        private int handR = -1;
        private Light cageLight;
        private bool raging;
        /// <summary>
        /// Starts on StompRight so that the first Stomp flips to StompLeft.
        /// </summary>
        private int lastFoot = StompRight;
        /// <summary>
        /// Stays at -1 while the cage is shut; OpenCage sets it to the time when the open cage
        /// closes again.
        /// </summary>
        private float cageShutAt = -1f;
        /// <summary>
        /// Holding stays true and rage cannot start until this time passes; only Rage and Stagger
        /// set it.
        /// </summary>
        private float holdUntil;
        /// <summary>
        /// Starts far in the past so that the 2.5 second chained window in OnTick is not active at
        /// the start.
        /// </summary>
        private float chainedAt = -99f;
        private float stride = 1f;

        public override string Status
        {
            get
            {
                // Checked in priority order: an open cage beats the stagger text, which beats the
                // rage text. OnTick copies the result onto the anatomy each frame.
                if (captive != null) return "ITS CAGE HANGS OPEN · HIT THE PRISONER";
                var a = Owner != null ? Owner.Anatomy : null;
                if (a != null && a.Exposed) return "STAGGERED · bonus damage";
                return raging ? "RAGING · MAKE ITS GRAB MISS" : "MAKE ITS GRAB MISS";
            }
        }

        public GaolerFight()
        {
            chain = new BossMove
            {
                name = "Chain cast", windup = 1.25f, recover = 0.7f, damage = 0.9f,
                cooldown = 3f, weight = 2f, begin = CastChain, landed = ChainLanded,
            };
            // Uses the flat distance without Scale, so the chain is allowed only between 4 and 16
            // units whatever the boss's size.
            chain.allowed = () => { var d = TargetFlat(); return d >= ChainMin && d <= ChainReach; };
            grab = new BossMove
            {
                name = "Cage grab", windup = 1.3f, recover = 0.8f, damage = 1.3f,
                cooldown = 4.5f, weight = StaggerMult, begin = GrabAt, landed = GrabLanded,
            };
            // Scales with the model; at scale 2 the grab is allowed under 14 units.
            grab.allowed = () => TargetFlat() < 6.5f * Scale + 1f;
            stomp = new BossMove
            {
                name = "Stomp", windup = 1.4f, recover = 0.8f, damage = ChainHalfWidth,
                cooldown = CageOpenSeconds, weight = StaggerMult, begin = Stomp, landed = StompLanded,
            };
            stomp.allowed = () => TargetFlat() < StompRadius * Scale + 1f;
            moves.Add(chain);
            moves.Add(grab);
            moves.Add(stomp);
        }

        protected override bool Holding { get { return Time.time < holdUntil; } }
        protected override float RestAfter { get { return raging ? 0.7f : 0.9f; } }
        protected override float Stride { get { return stride; } }

        /// <summary>
        /// Reads only the x of the lossy scale, so all scaled reaches follow the model's x size.
        /// </summary>
        private float Scale { get { return Owner.Body.Model.lossyScale.x; } }

        protected override void OnBegin()
        {
            var rig = Owner.Species.Rig;
            // Each consumer checks that a bone index is at least 0 before indexing Body, so a bone
            // the rig lacks just disables what depends on it.
            chestBone = rig.Find("Chest");
            captiveBone = rig.Find("Captive");
            handL = rig.Find("HandL");
            handR = rig.Find("HandR");
            for (int i = 0; i < chains.Length; i++)
            {
                var go = new GameObject("Gaoler's Chain");
                go.transform.SetParent(World.Root, false);
                var line = go.AddComponent<LineRenderer>();
                // World space, because DrawChains writes bone and ground positions directly.
                line.useWorldSpace = true;
                line.positionCount = ChainPoints;
                line.sharedMaterial = Prims.UnlitMat(Rust);
                line.startWidth = 0.2f;
                line.endWidth = 0.14f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // Hidden until DrawChains finds a live chain strike for this side.
                line.enabled = false;
                chains[i] = line;
            }
            cageLight = new GameObject("Gaoler's Cage Light").AddComponent<Light>();
            cageLight.transform.SetParent(World.Root, false);
            cageLight.type = LightType.Point;
            cageLight.color = Ember;
            cageLight.range = 6f;
            // Lit only while the cage is open; OnTick drives its position and intensity.
            cageLight.intensity = 0f;
            cageLight.shadows = LightShadows.None;
            cageLight.enabled = false;
            rest = 2f;
        }

        protected override void OnEnd()
        {
            foreach (var line in chains)
            {
                if (line != null) UnityEngine.Object.Destroy(line.gameObject);
            }
            if (cageLight != null) UnityEngine.Object.Destroy(cageLight.gameObject);
            // Nulled so that OnTick skips the light after it has been destroyed.
            cageLight = null;
        }

        protected override void OnGone()
        {
            // Hides everything without destroying it, so the same renderers and light can be shown
            // again.
            ShutCage();
            foreach (var line in chains)
            {
                if (line != null) line.enabled = false;
            }
            if (cageLight != null) cageLight.enabled = false;
        }

        protected override void OnTick(float dt)
        {
            var e = Owner;
            var a = e.Anatomy;
            if (a != null)
            {
                // The weak point rides on the chest: the cage. The captive's point only exists
                // while the cage hangs open.
                if (chestBone >= 0)
                {
                    // The core sits one unit above the chest but stays within 1 to 3.2 above the
                    // feet; with feet at 0 and the chest at 4.5, the core lands at 3.2.
                    var core = e.Body[chestBone].position + Vector3.up;
                    var floor = e.FeetPosition.y;
                    core.y = Mathf.Clamp(core.y, floor + 1f, floor + 3.2f);
                    a.Core = core;
                }
                if (captive != null)
                {
                    // Re-placed each tick so the part follows the captive bone as the body
                    // animates.
                    captive.point = CaptivePoint();
                    // Once the prisoner is broken, the Gaoler staggers.
                    if (a.TakeBroken() != null)
                    {
                        Stagger();
                    }
                    else if (Time.time >= cageShutAt)
                    {
                        // The cage closes on its own when the timer runs out.
                        ShutCage();
                    }
                }
                a.Status = Status;
            }
            // Rage fires once and never interrupts a strike or an active hold; the raging flag
            // stops it from firing again.
            if (!raging && !Striking && Time.time >= holdUntil && e.Health <= e.MaxHealth * RageAt)
            {
                Rage();
            }
            // Being chained drags you closer; the grab comes sooner then.
            grab.weight = Time.time - chainedAt < 2.5f ? 6f : StaggerMult;
            // Eases toward 1 while the anatomy is exposed and back to 0 otherwise, at 3 per
            // second, so a full change takes a third of a second.
            Pose.Exposed = Mathf.MoveTowards(Pose.Exposed, a != null && a.Exposed ? 1f : 0f, dt * 3f);
            DrawChains();
            if (cageLight != null)
            {
                var open = captive != null;
                cageLight.enabled = open;
                if (open)
                {
                    cageLight.transform.position = CaptivePoint();
                    // Flickers between 1.6 and 3.2.
                    cageLight.intensity = 2.4f + Mathf.Sin(Time.time * 9f) * 0.8f;
                }
            }
        }

        private void Rage()
        {
            raging = true;
            Pose.Scream = true;
            // Holds the boss for 1.5 seconds while it screams.
            holdUntil = Time.time + StaggerMult;
            chain.windup = 1.1f;
            grab.windup = 1.15f;
            stomp.windup = 1.2f;
            Callout("THE GAOLER RAGES", Warning, GrabRadius);
            Sfx.Play(SfxId.Roar, 1f, 0.5f, 0.02f);
            Stingers.PlayAt(StingerId.Clank, Owner.FeetPosition, 1f, 70f, 0.6f, AudioBus.Effects);
        }

        protected override Vector3 Roam(Vector3 chase, out bool followPaths)
        {
            followPaths = true;
            // Stride drops to 0 within 3.4 times Scale of the chase point, so the boss stops
            // striding once it is close.
            stride = Flat(Owner.FeetPosition, chase) > 3.4f * Scale ? 1f : 0f;
            return chase;
        }

        private Vector3 TargetPoint()
        {
            var t = PlayerTargets.Nearest(Owner.FeetPosition);
            // With no valid target this returns the boss's own feet, so TargetFlat is 0; that
            // blocks the chain but still allows the grab and the stomp.
            return t.Valid ? t.Position : Owner.FeetPosition;
        }

        private float TargetFlat()
        {
            return Flat(TargetPoint(), Owner.FeetPosition);
        }

        private Vector3 TowardTarget(out float distance)
        {
            var d = TargetPoint() - Owner.FeetPosition;
            d.y = 0f;
            distance = d.magnitude;
            // Below 0.1 the direction is unreliable, so the boss's facing is used instead.
            return distance > 0.1f ? d / distance : Owner.transform.forward;
        }

        private void CastChain()
        {
            var dir = TowardTarget(out float dist);
            // A non-negative y on this cross product means the target is straight ahead or to the
            // right, so the right-hand chain throws.
            var right = Vector3.Cross(Owner.transform.forward, dir).y >= 0f;
            // Overshoots the target by 3; a target 10 away gives reach 13, and one 2 away is
            // lifted to the minimum of 8.
            var reach = Mathf.Clamp(dist + 3f, ChainMin + 4f, ChainReach);
            // Starts half a radius out, so the lane begins at the body's edge rather than its
            // centre.
            var start = Owner.FeetPosition + dir * (Owner.Radius * 0.5f);
            var lane = Lane(start, start + dir * reach, ChainHalfWidth, false, 0f);
            lane.limb = right ? ChainRight : ChainLeft;
            if (NearPlayer(start, 40f)) Sfx.Play(SfxId.Chain, 0.9f, 0.5f, 0.05f);
            if (raging)
            {
                // Rotates 20 degrees toward the other side and uses the other limb, so both wrists
                // draw a chain.
                var other = Quaternion.Euler(0f, right ? -20f : 20f, 0f) * dir;
                var second = Lane(start, start + other * reach, ChainHalfWidth, false, 0.35f);
                second.limb = right ? ChainLeft : ChainRight;
            }
        }

        private void ChainLanded(Strike s)
        {
            foreach (var t in PlayerTargets.All)
            {
                if (!t.Valid || !Inside(s, t)) continue;
                // Every target inside is slowed, but only the local player, whose controller
                // Player.Instance holds, is pulled.
                t.HazardSlow(1.4f);
                if (!t.IsLocal || Player.Instance == null) continue;
                // The chain has hold of you: it reels you in.
                var away = Owner.FeetPosition - t.Position;
                away.y = 0f;
                if (away.sqrMagnitude > 0.01f) Player.Instance.Controller.AddImpulse(away.normalized * 9f + Vector3.up * 2f);
                // Starts the 2.5 second window in which OnTick makes the grab heavily weighted.
                chainedAt = Time.time;
                Callout("CHAINED · IT REELS YOU IN", Warning, 1.9f);
            }
            if (NearPlayer(s.to, 40f))
            {
                Sfx.Play(SfxId.Chain, 1f, 0.55f, 0.05f);
                Sfx.Play(SfxId.Clang, 0.6f, 0.6f, 0.05f);
            }
        }

        private void GrabAt()
        {
            var dir = TowardTarget(out float dist);
            var reach = Mathf.Clamp(dist, GrabNear * Scale, GrabFar * Scale);
            Circle(Owner.FeetPosition + dir * reach, GrabRadius * Scale, Grab, 0f);
            if (NearPlayer(Owner.FeetPosition, 35f)) Sfx.Play(SfxId.ChestCreak, 0.8f, 0.5f, 0.05f);
        }

        private void GrabLanded(Strike s)
        {
            // Any valid target counts, local or remote, so a remote player in the circle also
            // keeps the cage shut.
            bool caught = false;
            foreach (var t in PlayerTargets.All)
            {
                if (!t.Valid || !Inside(s, t)) continue;
                caught = true;
                if (!t.IsLocal || Player.Instance == null) continue;
                var away = t.Position - Owner.FeetPosition;
                away.y = 0f;
                Player.Instance.Controller.AddImpulse((away.sqrMagnitude > 0.01f ? away.normalized : Owner.transform.forward) * 14f + Vector3.up * 9f);
                Callout("CRUSHED · FLUNG FROM THE CAGE", Warning, 1.9f);
            }
            if (NearPlayer(s.to, 40f)) Sfx.Play(SfxId.Clang, 1f, 0.45f, 0.04f);
            if (caught)
            {
                // Restores the normal recovery after a miss has lengthened it.
                grab.recover = 0.8f;
                return;
            }
            // A clean miss: the cage hangs open for a moment.
            s.limb = GrabMissed;
            // Recovery matches the time the cage stays open, so the boss stays in recovery while
            // the prisoner is exposed.
            grab.recover = CageOpenSeconds;
            OpenCage();
        }

        private void Stomp()
        {
            // Alternates feet on each stomp.
            lastFoot = lastFoot == StompLeft ? StompRight : StompLeft;
            Circle(Owner.FeetPosition, StompRadius * Scale, lastFoot, 0f);
        }

        private void StompLanded(Strike s)
        {
            foreach (var t in PlayerTargets.All)
            {
                if (!t.Valid || !t.IsLocal || Player.Instance == null || !Inside(s, t)) continue;
                // Pushes away from the stomp centre, falling back to the boss's facing when the
                // player stands on the centre.
                var away = t.Position - s.to;
                away.y = 0f;
                Player.Instance.Controller.AddImpulse((away.sqrMagnitude > 0.01f ? away.normalized : Owner.transform.forward) * 11f + Vector3.up * 7f);
            }
            if (NearPlayer(s.to, 45f))
            {
                Fx.Ring(s.to, Dust, s.size * 1.5f, 32, 0.9f);
                Sfx.Play(SfxId.Thud, 1f, 0.45f, 0.04f);
                Sfx.Play(SfxId.Chain, 0.5f, 0.6f, 0.05f);
            }
            if (NearPlayer(s.to, 20f)) ThirdPersonCamera.Shake(0.4f);
        }

        // The cage's weak point (the captive's own, riding on the captive bone).
        private Vector3 CaptivePoint()
        {
            // Falls back to the boss's root when the rig has no captive bone.
            return captiveBone >= 0 ? Owner.Body[captiveBone].position : Owner.transform.position;
        }

        private void OpenCage()
        {
            var a = Owner.Anatomy;
            if (a == null) return;
            // The cage opens: the captive inside is the point to hit.
            a.ClearParts();
            captive = a.AddPart("prisoner", CaptivePoint(), Owner.MaxHealth * CaptiveShare);
            cageShutAt = Time.time + CageOpenSeconds;
            Callout("ITS CAGE HANGS OPEN · HIT THE PRISONER", Call, 2.1f);
            Stingers.PlayAt(StingerId.Clank, Owner.FeetPosition, 0.9f, 60f, 0.8f, AudioBus.Effects);
        }

        private void ShutCage()
        {
            captive = null;
            cageShutAt = -1f;
            // Also clears the parts, so a prisoner left unbroken cannot be hit after the cage
            // shuts.
            if (Owner != null && Owner.Anatomy != null) Owner.Anatomy.ClearParts();
        }

        // Hitting the captive staggers the Gaoler: the cage shuts, it reels back, and hits land harder.
        private void Stagger()
        {
            // The position is read first because the effects below play there.
            var where = CaptivePoint();
            ShutCage();
            CallOff(false);
            // The hold and the exposure both last 3 seconds, with hits multiplied by 1.5 during
            // the exposure.
            holdUntil = Time.time + StaggerSeconds;
            rest = 0.8f;
            // Stagger is only called from inside OnTick's anatomy check, so Anatomy is not null
            // here.
            Owner.Anatomy.Expose(StaggerSeconds, StaggerMult);
            Callout("THE PRISONER SHRIEKS · THE GAOLER STAGGERS", Warning, GrabRadius);
            Stingers.PlayAt(StingerId.Shriek, where, 1f, 70f, 0.9f, AudioBus.Effects);
            Fx.Burst(FxKind.Spark, where, Ember, 30, 9f, 0.25f, 0.6f, 0.5f);
            if (NearPlayer(where, 30f)) ThirdPersonCamera.Shake(0.35f);
        }

        // The chain: from the wrist that threw it (while raised) to the ground point it whipped out to.
        private void DrawChains()
        {
            for (int i = 0; i < chains.Length; i++)
            {
                var line = chains[i];
                if (line == null) continue;
                // StrikeOf returns a negative value when that side has no active chain strike, and
                // the chain is then hidden.
                var limb = Pose.StrikeOf(i == ChainRight ? ChainRight : ChainLeft);
                var bone = i == ChainRight ? handR : handL;
                if (limb < 0 || bone < 0 || !Owner.IsAlive)
                {
                    line.enabled = false;
                    continue;
                }
                line.enabled = true;
                var top = Owner.Body[bone].position;
                var far = Pose.At[limb];
                var phase = Pose.Phase[limb];
                float sag = 0f;
                float slack = 0f;
                Vector3 tip;
                if (phase < 0.5f)
                {
                    // Circled overhead: the lazy loop over the boss's own head.
                    var angle = Time.time * Mathf.Lerp(8f, ChainReach, phase / 0.5f) + i * Mathf.PI;
                    tip = top + new Vector3(Mathf.Cos(angle) * 1.8f, 0.5f, Mathf.Sin(angle) * 1.8f);
                }
                else if (phase < 0.6f)
                {
                    // Snapped down to the ground: the whole chain goes taut.
                    var arrive = ProcAnim.Smooth01((phase - 0.5f) / 0.1f);
                    // From phase 0.5 to 0.6 the tip travels from the wrist to the ground point,
                    // and the sag arcs up to 1.6 at the midpoint.
                    tip = Vector3.Lerp(top, far, arrive);
                    sag = 1.6f * Mathf.Sin(arrive * Mathf.PI);
                }
                else
                {
                    // Dragging: the ground end is reeled back toward the wrist and lies flat.
                    var reel = ProcAnim.Smooth01((phase - 0.75f) / 0.25f);
                    var coiled = new Vector3(top.x, far.y, top.z);
                    tip = Vector3.Lerp(far, coiled, reel);
                    // Slack 1 selects the laid-flat shape for every link.
                    slack = 1f;
                }
                for (int p = 0; p < ChainPoints; p++)
                {
                    // u runs from 0 at the wrist to 1 at the tip across the 14 links.
                    var u = p / (float)(ChainPoints - 1);
                    var hang = Vector3.Lerp(top, tip, u) + Vector3.up * sag * Mathf.Sin(u * Mathf.PI);
                    var laid = Vector3.Lerp(top, tip, u);
                    var drop = 1f - u;
                    // The cubic falloff keeps the links near the ground except close to the wrist;
                    // at u 0.5 a link sits an eighth of the way from 0.12 above the tip toward the
                    // wrist height.
                    laid.y = tip.y + 0.12f + (top.y - tip.y - 0.12f) * drop * drop * drop;
                    // Slack blends between the sagging arc and the laid chain; it is 0 or 1 here,
                    // so each phase uses one shape.
                    links[p] = Vector3.Lerp(hang, laid, slack);
                }
                line.SetPositions(links);
            }
        }
    }
}
