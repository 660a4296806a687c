/*
 * Runs one dragon visit at a time as a state machine. Waiting counts down while the player is
 * outdoors, Foreshadow plays sounds from a point offscreen, then the model spawns and Approach
 * flies its waypoints. From there the visit either lands on a perch (Landing, Perched, TakeOff,
 * Depart) or passes overhead and circles (Orbit, Depart), and Finish sets up the next wait. While
 * the dragon is spawned, Update also charges and aims its fire breath, writes a pose and emits
 * effects; LateUpdate then places the model and animates the shared rig with that pose. Presence
 * runs every frame to duck the music, part the storm's clouds and drive the looping sounds from
 * the dragon's distance.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// <b>Dragon events.</b> Now and then a dragon flies over the town, and on
    /// some visits it comes down on a perch, wrecking the section it lands on,
    /// and stays there a while before taking off again.
    ///
    /// The dragon is built on the shared <see cref="MonsterBody"/> rig. Each visit
    /// is heralded by rumbles, wingbeats and distant roars. It then either passes
    /// overhead and circles the player or lands. Either way it breathes aimed
    /// fireballs at the player and then departs. Its roar and passes flash the
    /// storm's clouds, and while it is close the sky clears and the music gives way.
    /// </summary>
    public sealed class DragonEvent : MonoBehaviour
    {
        /// <summary>
        /// Set in OnEnable and cleared in OnDisable only while it still points here; the static
        /// Summon and MusicDuck read it, so both act as if no dragon exists while it is null.
        /// </summary>
        public static DragonEvent Current { get; private set; }

        /// <summary>
        /// Runs at subsystem registration, before any scene loads, so a Current left over from an
        /// earlier play session does not survive when the static state is kept between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Current = null;

        /// <summary>
        /// A place where it can come down, with the intact and ruined models of
        /// the section it wrecks on landing.
        /// </summary>
        public sealed class Perch
        {
            /// <summary>
            /// On a wreck, DestroySection hides intact and shows ruin; either can be left null and
            /// is then skipped.
            /// </summary>
            public GameObject intact, ruin;
            /// <summary>The section's extent; the wreck's sound and debris are placed from it.</summary>
            public Bounds region;

            /// <summary>Whether the section has already been wrecked.</summary>
            public bool ruined;
            /// <summary>
            /// World points where the fore feet are set. WritePose decides which one is the left
            /// foot from the dragon's facing, and lowers both toward ruinTop as the section is
            /// wrecked. The landing also clears archers within 16 units of towerHand.
            /// </summary>
            public Vector3 towerHand, wallHand;

            /// <summary>
            /// root is where the dragon lands and stands, and NearestPerch may rewrite its y to the
            /// floor found under it. facing is the direction it looks while perched and leaps along
            /// on takeoff; its length scales the landing's end tangent and the 62-unit leap offset.
            /// </summary>
            public Vector3 root, facing;

            /// <summary>
            /// Hidden together with the intact model when the section is wrecked; null entries are
            /// skipped.
            /// </summary>
            public readonly System.Collections.Generic.List<GameObject> props = new System.Collections.Generic.List<GameObject>();
            /// <summary>
            /// Height the fore feet sink to once the section is ruined; WritePose adds a 2.8-unit
            /// claw offset on top.
            /// </summary>
            public float ruinTop = 5.5f;
        }

        /// <summary>
        /// x and y bound the random delay drawn in OnEnable; the countdown only runs while the
        /// player is alive and outdoors, no bot is running and the stage is not holding events.
        /// </summary>
        [Tooltip("Seconds after the stage starts (while the player is outside) before the first visit.")]
        public Vector2 firstDelay = new Vector2(80f, 150f);
        /// <summary>
        /// Range for the wait drawn by Finish after a normal departure; a foreshadowing abandoned
        /// because the player stayed indoors waits a fixed 60 s instead.
        /// </summary>
        [Tooltip("Seconds between visits.")] public Vector2 gap = new Vector2(150f, 300f);
        /// <summary>
        /// z of the spawn point; the foreshadowing sounds start from 60 units closer than this.
        /// </summary>
        [Tooltip("Where the dragon comes from: far to the north, over the keep.")]
        public float spawnZ = 430f;

        /// <summary>
        /// A visit can only land when this list is non-empty. NearestPerch indexes it directly, so
        /// both callers check Count first.
        /// </summary>
        public readonly System.Collections.Generic.List<Perch> perches = new System.Collections.Generic.List<Perch>();

        // ------------------------------------------------------------------ state

        private enum State { Waiting, Foreshadow, Approach, Landing, Perched, TakeOff, Orbit, Depart }

        /// <summary>
        /// Several tests read state &gt;= State.Approach as "the dragon is spawned", so Waiting and
        /// Foreshadow must stay first in the enum.
        /// </summary>
        private State state;
        /// <summary>
        /// stateT is the time spent in the current state and is zeroed by Enter; wait is the
        /// countdown used in Waiting.
        /// </summary>
        private float stateT, wait;
        /// <summary>
        /// True from the moment a visit begins until Finish returns to Waiting, so Summon refuses
        /// to overlap visits.
        /// </summary>
        public bool Busy => state != State.Waiting;

        /// <summary>
        /// landingVisit is decided once per visit in BeginVisit. quickSummon shortens the
        /// foreshadowing to 8 s and is cleared again by Finish.
        /// </summary>
        private bool landingVisit, quickSummon;
        /// <summary>
        /// Grows by 14 s each time the foreshadowing ends with the player indoors.
        /// </summary>
        private float foreshadowLength = 24f;

        /// <summary>
        /// Whether the model is out, as opposed to waiting or only being heard.
        /// </summary>
        public bool Arrived => state != State.Waiting && state != State.Foreshadow;

        /// <summary>
        /// Only assigned for landing visits, so a code path that reads it must first check
        /// landingVisit or null.
        /// </summary>
        private Perch perch;
        /// <summary>
        /// Counts indoor postponements; the fourth one abandons the visit.
        /// </summary>
        private int extensions;
        private Vector3 startPos;
        /// <summary>
        /// Points the approach steers to in order; route is the index of the next one and advances
        /// once the dragon comes within 35 units of it.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> waypoints = new System.Collections.Generic.List<Vector3>();
        private int route;
        /// <summary>
        /// One-shot roar flags for the visit, reset in BeginVisit; Touchdown clears roaredOverhead
        /// again so the perched roar can play.
        /// </summary>
        private bool roaredIn, roaredOverhead, roaredDepart;

        private float Roar
        {
            get
            {
                // Seconds since the roar began. Before the start or after roarLength the envelope
                // is zero, which is why roarStart is parked at -100 when no roar is wanted.
                float t = Time.time - roarStart;
                // Eases in over the first 0.55 s and out over the last 1.1 s. With a length of 4.6
                // the fade begins at 3.5 s and reaches zero at 4.6 s.
                return t < 0f || t > roarLength ? 0f
                    : ProcAnim.Smooth01(t / 0.55f) * (1f - ProcAnim.Smooth01((t - (roarLength - 1.1f)) / 1.1f));
            }
        }

        /// <summary>How much music should give way to it.</summary>
        public static float MusicDuck => Current != null ? Current.musicDuck : 1f;

        /// <summary>
        /// Starts a visit right away, with a short foreshadowing, unless one is
        /// already under way.
        /// </summary>
        public static bool Summon(bool landing)
        {
            // With no instance, or a visit already under way, nothing happens and the caller gets
            // false.
            var e = Current;
            if (e == null || e.Busy) return false;
            // Set before BeginVisit so that it picks the 8 s foreshadowing.
            e.quickSummon = true;
            // A landing is requested only when at least one perch exists, which is what
            // NearestPerch needs.
            e.BeginVisit(landing && e.perches.Count > 0);
            return true;
        }

        /// <summary>
        /// Supplied from outside to say whether a point is under open sky; while it is unset, every
        /// point counts as outdoors.
        /// </summary>
        public System.Func<Vector3, bool> outdoors;

        /// <summary>
        /// Gates the visit countdown, the start of the flight, each breath and the cancelling of a
        /// charge.
        /// </summary>
        private bool Outdoors(Vector3 p) => outdoors == null || outdoors(p);

        /// <summary>Whether the dragon can reach a point: only outdoors.</summary>
        public bool CanReach(Vector3 p) => Outdoors(p);

        // the dragon

        private Dragon species;
        /// <summary>
        /// Doubles as the "already built" flag, so EnsureBuilt does its work only once.
        /// </summary>
        private MonsterBody body;
        private GameObject modelGo;
        /// <summary>
        /// Its intensity is rewritten each flying frame by Effects and set to zero by Finish.
        /// </summary>
        private Light mouthLight;

        /// <summary>
        /// Unit flight direction. It starts along -z, pointing from the spawn at spawnZ back toward
        /// the origin.
        /// </summary>
        private Vector3 heading = Vector3.back;
        /// <summary>
        /// 1 leaves the music as it is; Presence eases it down to 0.35 when the dragon is close.
        /// </summary>
        private float musicDuck = 1f;

        /// <summary>
        /// The dragon's logical root. LateUpdate places the model at this point plus rootOffset,
        /// bob and a pivot correction.
        /// </summary>
        private Vector3 pos;
        private float speed;
        /// <summary>
        /// Degrees. LateUpdate applies yaw about world up on top of pitch and roll.
        /// </summary>
        private float yawDeg, pitchDeg, rollDeg;
        /// <summary>
        /// Pose channels copied into DragonPose by WritePose; stance runs from 0 in flight to 1
        /// standing, and several terms scale by 1 - stance.
        /// </summary>
        private float flap, flapAmp, spread, stance, tailDown, neckRaise, jaw;
        /// <summary>
        /// Whole flap cycles already counted, so Advance registers each new cycle exactly once.
        /// </summary>
        private float lastFlapCycle;
        private float bob;
        private const float BobHeight = 1.8f;
        /// <summary>
        /// Extra root offset while perched (a slow breathing heave) or crouching for takeoff; zero
        /// in flight.
        /// </summary>
        private Vector3 rootOffset;
        /// <summary>
        /// Ground height under the dragon, refreshed by ProbeGround every 0.25 s; KeepAboveGround,
        /// Downwash and the rig all read it.
        /// </summary>
        private float groundY, nextGroundProbe;
        /// <summary>
        /// Normalized turning and climbing cues in -1..1, mostly set by Fly.
        /// </summary>
        private float turn, climb;

        /// <summary>
        /// stoop leans into a gliding dive; reach pushes the head forward during the landing and
        /// while charging in orbit.
        /// </summary>
        private float stoop, reach;

        /// <summary>
        /// The wing rhythm Wings runs: beatsLeft counts down once per flap cycle in Advance, and
        /// when it reaches zero a glide of glideLeft seconds follows.
        /// </summary>
        private int beatsLeft;
        private float glideLeft;

        /// <summary>
        /// Set once the dragon has passed over the player; it switches the approach's aim from
        /// above the player to straight ahead.
        /// </summary>
        private bool swooped;
        private const float SwoopHeight = 20f;
        /// <summary>
        /// +1 or -1, set by BeginOrbit; it decides which way around the ring UpdateOrbit steers.
        /// </summary>
        private float orbitDir = 1f;

        // ------------------------------------------------------------------ body

        private void EnsureBuilt()
        {
            // Built lazily on the first visit, then reused by every later one.
            if (body != null) return;

            species = new Dragon();
            species.Init("Dragon");

            modelGo = new GameObject("Dragon");
            modelGo.transform.SetParent(transform, false);
            // Kept inactive until Spawn, so nothing shows during the foreshadowing.
            modelGo.SetActive(false);
            body = new MonsterBody(species, modelGo.transform);
            body.Reset();
            body.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // A light at the mouth, brightened by the roar and the charging breath.
            var mouth = new GameObject("Dragon mouth light");
            // Parented to the head bone so it moves with the head; it sits 16 units in front and
            // 1.5 below.
            mouth.transform.SetParent(species.HeadBone(body), false);
            mouth.transform.localPosition = new Vector3(0f, -1.5f, 16f);
            mouthLight = mouth.AddComponent<Light>();
            mouthLight.type = LightType.Point;
            mouthLight.color = new Color(1f, 0.45f, 0.14f);
            mouthLight.range = 70f;
            mouthLight.intensity = 3f;
            mouthLight.shadows = LightShadows.None;

            // Both loops are created once and parented to bones so their sound follows the body.
            // Presence sets their volumes each frame, and their low-pass filters are handed to
            // Sfx.Muffle.
            breathLoop = Sfx.Loop(SfxId.DragonBreath, species.HeadBone(body), 420f, 30f);
            breathLp = breathLoop.GetComponent<AudioLowPassFilter>();
            windLoop = Sfx.Loop(SfxId.DragonWind, species.ChestBone(body), 520f, 45f);
            windLp = windLoop.GetComponent<AudioLowPassFilter>();
            shadow = new DragonShadow(transform);

            heldFire = new GameObject("Dragon held breath");
            heldFire.transform.SetParent(transform, false);
            // One colour per shell. heldShells takes its length from this array, and PoseHeldFire
            // indexes HeldSize with the same index, so the two arrays must stay the same length.
            var cols = new[] { new Color(1f, 0.95f, 0.72f), new Color(1f, 0.68f, 0.2f), new Color(1f, 0.33f, 0.07f) };
            heldShells = new Transform[cols.Length];
            for (int s = 0; s < heldShells.Length; s++)
            {
                var shell = Prims.Make(PrimitiveType.Cube, cols[s], heldFire.transform, "Held fire", false, true);
                // Each shell starts at a different angle so the cubes never line up.
                shell.transform.localRotation = Quaternion.Euler(s * 37f, s * 61f, s * 23f);
                heldShells[s] = shell.transform;
            }
            heldFire.SetActive(false);
        }

        // Relative size of each held-fire shell.
        private static readonly float[] HeldSize = { 1.1f, 1.6f, 2f };

        // ------------------------------------------------------------------ cycle

        private void OnEnable()
        {
            // Draws a fresh first delay every time the component is enabled.
            Current = this;
            wait = UnityEngine.Random.Range(firstDelay.x, firstDelay.y);
        }

        private void OnDisable()
        {
            // Cleared only if it is still this instance, so another dragon enabled in the meantime
            // keeps its registration.
            if (Current == this) Current = null;
            DropAim();

            // The weather forgets the clearing it was asked for.
            if (Storm.Instance != null) Storm.Instance.Clearing = 0f;
        }

        private void DropAim()
        {
            // Destroys only the marker still held here; a marker already passed to a fireball
            // belongs to that fireball.
            if (aimMarker != null) Destroy(aimMarker.gameObject);
            aimMarker = null;
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            // Outside play the loops are silenced, and stateT and the countdown are not advanced,
            // so a visit resumes where it stopped.
            if (gm == null || !gm.IsPlaying || player == null) { HushLoops(); return; }
            float dt = Time.deltaTime;
            // Zero dt (a paused game) is skipped, because TrackPlayer, the landing velocity and
            // Fly's yaw rate all divide by it.
            if (dt <= 0f) return;
            stateT += dt;

            // Runs before the state update so this frame's breath aim uses the latest player
            // velocity.
            TrackPlayer(player, dt);
            if (state >= State.Approach) ProbeGround();

            switch (state)
            {
                case State.Waiting: UpdateWaiting(player, dt); break;
                case State.Foreshadow: UpdateForeshadow(player, dt); break;
                case State.Approach: UpdateApproach(player, dt); break;
                case State.Landing: UpdateLanding(player, dt); break;
                case State.Perched: UpdatePerched(player, dt); break;
                case State.TakeOff: UpdateTakeOff(player, dt); break;
                case State.Orbit: UpdateOrbit(player, dt); break;
                case State.Depart: UpdateDepart(player, dt); break;
            }

            // Breath, pose and effects only run once the model is out, because they read the rig's
            // bones.
            if (state >= State.Approach)
            {
                UpdateBreath(player, dt);
                WritePose(player, dt);
                Effects(player, dt);
            }

            // Runs in every state, including Waiting, so the music duck and the cloud clearing
            // ease back after a visit.
            Presence(player, dt);
        }

        private void LateUpdate()
        {
            // Runs after Update, so it consumes the pose WritePose has just stored.
            if (body == null || state < State.Approach) return;
            var gm = GameManager.Instance;
            var player = Player.Instance;
            if (gm == null || !gm.IsPlaying || player == null || Time.deltaTime <= 0f) return;

            var rot = Quaternion.Euler(0f, yawDeg, 0f) * Quaternion.Euler(pitchDeg, 0f, rollDeg);
            // The pivot height is the pelvis while flying and shrinks to zero as stance reaches 1.
            // Adding up - rot * up makes pitch and roll turn the body about that pivot rather than
            // the root; standing, the correction vanishes and it turns about its feet.
            var up = Vector3.up * (species.PelvisHeight * (1f - stance));
            modelGo.transform.position = pos + rootOffset + Vector3.up * bob + up - rot * up;
            modelGo.transform.rotation = rot;

            // Attack, Spawn and Death are fixed values sent every frame; only Dt, Time, Target,
            // Distance and GroundY change.
            var input = new MonsterInput
            {
                Dt = Time.deltaTime,
                Time = Time.time,
                Attack = -1f,
                Spawn = 1f,
                Death = -1f,
                Target = player.Position,
                Distance = Vector3.Distance(player.Position, pos),
                GroundY = groundY,
            };
            body.Animate(ref input);
            // Called after Animate, so the muzzle position it reads reflects this frame's
            // animation.
            PoseHeldFire();

            // The shadow is shaped from the head, the tail tip and both wings' root and tip
            // points.
            if (shadow != null)
                shadow.Update(
                    species.HeadPosition(body), species.TailTip(body),
                    species.WingRoot(body, 0), species.WingTip(body, 0),
                    species.WingRoot(body, 1), species.WingTip(body, 1), 1f);
        }

        private Vector3 lastPlayerPos;
        private Vector3 playerVel;
        private bool firstPos;
        private void TrackPlayer(Player player, float dt)
        {
            // Seeds the previous position on the first call, so the first velocity reads zero
            // rather than a jump from the origin.
            if (!firstPos) { lastPlayerPos = player.Position; firstPos = true; }
            // Velocity by finite difference over the frame.
            var raw = (player.Position - lastPlayerPos) / dt;
            lastPlayerPos = player.Position;
            // A fall or a sudden jump would swing the marker across the ground;
            // only a walking pace counts as a habit worth following.
            var clamped = Vector3.ClampMagnitude(new Vector3(raw.x, 0f, raw.z), 14f);
            // Exponential smoothing at 2 per second. A player walking 6 units/s from rest moves
            // playerVel to about 6 × (1 - e^-0.033) ≈ 0.2 after one 60 Hz frame, and to most of
            // the way within about a second.
            playerVel = Vector3.Lerp(playerVel, clamped, 1f - Mathf.Exp(-2f * dt));
        }

        // ------------------------------------------------------------------ appearances

        private void UpdateWaiting(Player player, float dt)
        {
            // Each of these early returns pauses the countdown without resetting it.
            if (player.Health.IsDead || !Outdoors(player.Position)) return;
            if (BotRunner.Instance != null) return;
            if (StageDirector.Current != null && StageDirector.Current.HoldEvents) return;
            wait -= dt;
            if (wait > 0f) return;
            // When perches exist, half the visits land.
            BeginVisit(perches.Count > 0 && UnityEngine.Random.value < 0.5f);
        }

        private void BeginVisit(bool landing)
        {
            // The perch is chosen before the foreshadowing, so its sounds already come from the
            // perch's x.
            landingVisit = landing;
            if (landing) perch = NearestPerch();
            foreshadowLength = quickSummon ? 8f : 24f;
            extensions = 0;
            roaredIn = roaredOverhead = roaredDepart = false;
            distantRoar1 = distantRoar2 = false;
            // The first rumble plays at once; the first wingbeat comes at 18% of the
            // foreshadowing, 4.32 s of 24.
            nextRumble = 0f; nextThump = foreshadowLength * 0.18f;
            leapt = false;
            shots = 0; breathPhase = 0; breathCooldown = 0f;
            lookSet = false;
            // The integer Random.Range excludes its upper bound, so each visit plans 3 or 4 shots.
            shotsPlanned = UnityEngine.Random.Range(3, 5);
            // Built before Foreshadow because Spawn, reached from it, activates the model.
            EnsureBuilt();
            Enter(State.Foreshadow);
        }

        private Perch NearestPerch()
        {
            // With no player, distances are measured from the origin.
            Vector3 p = Player.Instance != null ? Player.Instance.Position : Vector3.zero;
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < perches.Count; i++)
            {
                // Closest along x, with some randomness so it is not always the same one.
                float d = Mathf.Abs(perches[i].root.x - p.x) + UnityEngine.Random.Range(0f, 40f);
                if (d < bd) { bd = d; best = i; }
            }
            // Settle the root on the floor found under it, if there is one near ground level.
            var chosen = perches[best];
            // Casts 120 units down from height 60, ignoring triggers. Only a hit between -1 and 3
            // is accepted, and it permanently rewrites root.y on the shared Perch.
            if (Physics.Raycast(new Vector3(chosen.root.x, 60f, chosen.root.z),
                    Vector3.down, out var hit, 120f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.point.y > -1f && hit.point.y < 3f)
                chosen.root.y = hit.point.y;

            return chosen;
        }

        private void Enter(State s)
        {
            // Every state change goes through here so stateT always restarts at zero.
            state = s; stateT = 0f;
        }

        private bool distantRoar1, distantRoar2;
        private float nextRumble, nextThump;

        private void UpdateForeshadow(Player player, float dt)
        {
            // Progress through the foreshadowing, clamped to 0..1; it drops back below 1 when an
            // indoor postponement lengthens the foreshadowing.
            float t = Mathf.Clamp01(stateT / foreshadowLength);
            // On a non-landing visit the x is drawn anew each frame, so each sound is placed at a
            // fresh spot within 30 units of 0.3 × the player's x.
            Vector3 ghost = landingVisit ? new Vector3(perch.root.x, 70f, spawnZ - 60f)
                : new Vector3(UnityEngine.Random.Range(-30f, 30f) + player.Position.x * 0.3f, 70f, spawnZ - 60f);
            // creeping closer as the foreshadowing goes on
            Vector3 ghostLow = Vector3.Lerp(ghost, new Vector3(ghost.x, 60f, player.Position.z + 260f), t * 0.7f);

            if (stateT >= nextRumble)
            {
                // Rumbles every 3.8 s, growing from 0.16 to 0.34 in volume.
                nextRumble = stateT + 3.8f;
                Sfx.PlayAt(SfxId.DragonRumble, ghostLow, Mathf.Lerp(0.16f, 0.34f, t), 900f, 1f, 80f);
                ThirdPersonCamera.Shake(0.012f + 0.035f * t);
            }
            if (stateT >= nextThump)
            {
                // The gap between wingbeats shrinks from 2.7 s to 1.5 s, and their volume follows
                // t² so they swell late.
                nextThump = stateT + Mathf.Lerp(2.7f, 1.5f, t);
                Sfx.PlayAt(SfxId.DragonWing, ghostLow, Mathf.Lerp(0.12f, 0.6f, t * t), 900f, Mathf.Lerp(0.78f, 0.95f, t), 70f);
                ThirdPersonCamera.Shake(0.02f + 0.06f * t * t);
            }
            // Two distant roars, at 42% and at 82% of the way through; each flag keeps it to a
            // single play.
            if (!distantRoar1 && t > 0.42f) { distantRoar1 = true; Sfx.PlayAt(SfxId.DragonRoar, ghostLow, 0.3f, 1000f, 1.12f, 90f); }
            if (!distantRoar2 && t > 0.82f)
            {
                distantRoar2 = true;
                Sfx.PlayAt(SfxId.DragonRoar, ghostLow, 0.55f, 1000f, 1.02f, 80f);
                ThirdPersonCamera.Shake(0.1f);
            }

            if (stateT < foreshadowLength) return;
            // Reached only once the full length has passed.
            if (!Outdoors(player.Position))
            {
                // The player is indoors: hold off a little longer, and give up
                // after a few tries.
                if (++extensions > 3) { Finish(60f); return; }
                foreshadowLength += 14f;
                // Reschedules both sounds to now so the build-up resumes at once.
                nextThump = stateT; nextRumble = stateT;
                return;
            }
            Spawn();
        }

        // ------------------------------------------------------------------ flight

        private void Spawn()
        {
            modelGo.SetActive(true);
            // Landing visits come in straight down the perch's x; others start at a random x
            // within ±60.
            float ax = landingVisit ? perch.root.x : UnityEngine.Random.Range(-60f, 60f);
            startPos = new Vector3(ax, 95f, spawnZ);
            pos = startPos;
            heading = Vector3.back;
            speed = 36f;

            waypoints.Clear();
            if (landingVisit)
            {
                // Two legs: high at z 245, then down to 46 units, 64 units beyond the perch's root
                // in z, which is where the landing curve starts.
                waypoints.Add(new Vector3(perch.root.x, 72f, 245f));
                waypoints.Add(new Vector3(perch.root.x, 46f, perch.root.z + 64f));
            }
            else
            {
                // One midpoint halfway to x = 0, after which the approach goes for the player.
                waypoints.Add(new Vector3(ax * 0.5f, 74f, 250f));
            }
            route = 0;

            // A yaw of 180° faces -z, matching the initial heading.
            yawDeg = 180f; pitchDeg = 0f; rollDeg = 0f;
            flap = 0f; lastFlapCycle = 0f; flapAmp = 0.7f; spread = 1f; stance = 0f;
            turn = climb = stoop = reach = 0f;
            // 3 to 5 opening beats, since the integer upper bound is exclusive.
            beatsLeft = UnityEngine.Random.Range(3, 6); glideLeft = 0f;
            // Clearing sighted lets the storm flash play again on this visit.
            swooped = sighted = false;
            groundY = 0f; nextGroundProbe = 0f;
            // The first snort comes 6–12 s after the spawn.
            nextSnort = Time.time + UnityEngine.Random.Range(6f, 12f);
            if (breathLoop != null && !breathLoop.isPlaying) breathLoop.Play();
            if (windLoop != null && !windLoop.isPlaying) windLoop.Play();
            Enter(State.Approach);
        }

        private void UpdateApproach(Player player, float dt)
        {
            // The entry roar plays 2.5 s after the spawn.
            if (!roaredIn && stateT > 2.5f)
            {
                roaredIn = true;
                StartRoar(4.6f);
            }

            Vector2 toHead = new Vector2(player.Position.x - pos.x, player.Position.z - pos.z);
            // Landing visits always aim at a waypoint, clamped to the last one. Otherwise, once
            // the waypoints run out, the aim is 20 units above the player until the pass, then 120
            // units straight ahead and 30 up, so it flies away before turning.
            bool leadWpUsable = route < waypoints.Count || landingVisit;
            Vector3 aim = leadWpUsable ? waypoints[Mathf.Min(route, waypoints.Count - 1)]
                : !swooped ? new Vector3(player.Position.x, player.Position.y + SwoopHeight, player.Position.z)
                : pos + new Vector3(heading.x, 0f, heading.z).normalized * 120f + Vector3.up * 30f;

            Fly(aim, swooped ? 33f : 36f, 32f, dt);

            // A waypoint counts as reached within 35 units; route stops at waypoints.Count.
            if (route < waypoints.Count && (aim - pos).sqrMagnitude < 35f * 35f) route++;
            KeepAboveGround(14f, dt);
            // 0.5 Hz wingbeats in runs of 3–5, with glides of 2.5–4.5 s between them.
            Wings(dt, 0.5f, 3, 5, 2.5f, 4.5f);

            // route equals the waypoint count once the last one is reached, and the landing begins
            // from wherever the dragon is then.
            if (landingVisit) { if (route >= waypoints.Count) BeginLanding(); return; }

            // Positive dot means the player lies ahead.
            bool facing = Vector2.Dot(new Vector2(heading.x, heading.z), toHead) > 0f;
            // The pass triggers within 40 units horizontally, or within 75 if the player lies
            // ahead of it.
            if (!swooped && route >= waypoints.Count &&
                (toHead.magnitude < 40f || (facing && toHead.magnitude < 75f)))
            {
                swooped = true;
                PassOverhead(player);
            }
            // && binds tighter than ||, so it starts circling either after it has passed and drawn
            // more than 90 units away, or after 40 s of approach in any case.
            if (swooped && toHead.magnitude > 90f || stateT > 40f) BeginOrbit(player);
        }

        private void PassOverhead(Player player)
        {
            // Placed at the chest once the rig exists; otherwise at the root.
            Vector3 at = body != null ? species.Chest(body) : pos;
            Sfx.PlayAt(SfxId.DragonPass, at, 1f, 600f, UnityEngine.Random.Range(0.92f, 1.02f), 70f);
            // Only roars if no roar is already sounding, so it never restarts one mid-way.
            if (Roar < 0.01f) StartRoar(4.6f);
            if (Storm.Instance != null) Storm.Instance.SheetFlash(1f);
            ThirdPersonCamera.Shake(0.35f);
            Gust(player, 1f);
            // A fresh run of 4 to 5 beats, so it flaps out of the pass rather than gliding.
            beatsLeft = UnityEngine.Random.Range(4, 6); glideLeft = 0f;
        }

        /// <summary>
        /// What its wings throw back down around the player: twigs and dust
        /// lifted off the ground, and a ring of dust running out.
        /// </summary>
        private void Gust(Player player, float k)
        {
            // k scales everything. At k = 1 each of the five spots, scattered within ±9 units of
            // the player, gets 6 debris bits and 4 puffs, and the ring reaches 16 units.
            var dust = new Color(0.38f, 0.35f, 0.31f, 0.75f);
            var wood = new Color(0.22f, 0.2f, 0.1f);
            for (int i = 0; i < 5; i++)
            {
                var c = player.Position + new Vector3(UnityEngine.Random.Range(-9f, 9f), 0.3f, UnityEngine.Random.Range(-9f, 9f));
                Fx.Burst(FxKind.Debris, c, wood, 1 + (int)(5f * k), 3f + 7f * k, 0.13f, 1.6f, 2.5f);
                Fx.Burst(FxKind.Puff, c, dust, 1 + (int)(3f * k), 2f + 5f * k, 1.4f + k, 1.3f, 3f);
            }
            Fx.Ring(player.Position + Vector3.up * 0.3f, dust, 6f + 10f * k, 28, 1.4f + k);
        }

        // ------------------------------------------------------------------ landing

        private Vector3 hp0, hp1, hm0, hm1;
        /// <summary>
        /// hp0 and hp1 are the path's ends and hm0 and hm1 the tangents Hermite takes, already
        /// multiplied by the duration. They are filled by BeginLanding and then again on the
        /// takeoff leap.
        /// </summary>
        private float hDuration, hStartY, hEndY;

        /// <summary>
        /// Marks that the takeoff leap has been set up; BeginVisit clears it for each visit.
        /// </summary>
        private bool leapt;
        /// <summary>
        /// The heading when the landing began, which the yaw turns away from.
        /// </summary>
        private Vector3 landingHeading;

        /// <summary>
        /// roarShakeAt is the next time UpdateBreath may shake the camera for the current roar.
        /// </summary>
        private float roarLength, roarShakeAt;

        /// <summary>
        /// Runs 0 to 1 at 1.4 per second after the wreck, and lowers the fore feet from their
        /// hand-holds to the ruin.
        /// </summary>
        private float destroyBlend;

        private void BeginLanding()
        {
            hp0 = pos;
            hp1 = perch.root;

            hm0 = heading * speed;
            hm1 = perch.facing * 2f;
            float d = Vector3.Distance(hp0, hp1);
            // Scales with distance over speed and is held between 5.5 and 9 s. From 90 units away
            // at speed 36: 2.4 × 90 / 36 = 6 s.
            hDuration = Mathf.Clamp(2.4f * d / Mathf.Max(8f, speed), 5.5f, 9f);
            hm0 *= hDuration;
            hm1 *= hDuration;
            hStartY = hp0.y;
            hEndY = hp1.y;
            // On a perch that is already ruined the feet start on the ruin, and DestroySection's
            // !ruined guard keeps the wreck from playing again.
            destroyBlend = perch.ruined ? 1f : 0f;

            landingHeading = heading;
            Enter(State.Landing);
        }

        private void UpdateLanding(Player player, float dt)
        {
            float u = Mathf.Clamp01(stateT / hDuration);

            // Clear the tower before the claws reach it.
            if (u > 0.35f) ArcherPost.EvictNear(perch.towerHand, 16f);

            // The section breaks as the dragon comes down on it.
            if (u > 0.9f && !perch.ruined) DestroySection();
            // Also runs on the frames after the wreck, so the feet settle onto the ruin during the
            // last tenth of the landing.
            if (perch.ruined) destroyBlend = Mathf.MoveTowards(destroyBlend, 1f, dt * 1.4f);

            // The horizontal path eases out, while the height follows its own,
            // later curve, so it drops onto the perch at the end.
            float s = 1f - Mathf.Pow(1f - u, 2.2f);
            Vector3 flown = Vector3.Lerp(hp0, hp1, s);
            float t = Mathf.Pow(u, 1.7f);
            Vector3 prev = pos;
            pos = new Vector3(flown.x, Mathf.Lerp(hStartY, hEndY, t), flown.z);
            // Velocity from the frame's step; it drives the heading, speed, pitch and climb below.
            Vector3 vel = dt > 0f ? (pos - prev) / dt : Vector3.zero;

            // Turned to face out from the perch early on, then a pull-up flare
            // through the rest of the descent.
            const float Lead = 0.2f;
            float targetYaw = Mathf.Atan2(perch.facing.x, perch.facing.z) * Mathf.Rad2Deg;
            float fromYaw = Mathf.Atan2(landingHeading.x, landingHeading.z) * Mathf.Rad2Deg;
            yawDeg = Mathf.LerpAngle(fromYaw, targetYaw, ProcAnim.Smooth01(u / Lead));

            // A sine bump over the remaining 80% that peaks at u = 0.6; negative pitch raises the
            // nose, so subtracting 30 × pull flares it up.
            float pull = Mathf.Pow(Mathf.Sin(Mathf.Clamp01((u - Lead) / (1f - Lead)) * Mathf.PI), 0.7f);
            // A descending velocity gives positive pitch (nose down), clamped to -12..25°; its
            // weight fades out by u = 0.4.
            float wantPitch = Mathf.Clamp(-vel.y * 0.9f, -12f, 25f);
            pitchDeg = ProcAnim.Damp(pitchDeg, Mathf.Lerp(wantPitch, 0f, ProcAnim.Smooth01(u / 0.4f)) - 30f * pull, 4f, dt);
            rollDeg = ProcAnim.Damp(rollDeg, 0f, 2f, dt);
            heading = vel.sqrMagnitude > 0.01f ? vel.normalized : heading;
            speed = vel.magnitude;

            spread = 1f;
            // Full wingbeats until 93% of the way, then 0.35 as the feet take over.
            flapAmp = ProcAnim.Damp(flapAmp, u < 0.93f ? 1f : 0.35f, 3f, dt);
            // The wingbeat quickens as it comes down.
            Advance(Mathf.Lerp(0.7f, 1.3f, ProcAnim.Smooth01(u / 0.8f)), dt);

            // The legs come down between u = 0.5 and 0.95, the tail between 0.55 and 1, and the
            // head reaches forward between 0.2 and 0.5.
            stance = ProcAnim.Smooth01((u - 0.5f) / 0.45f);
            tailDown = ProcAnim.Smooth01((u - 0.55f) / 0.45f);
            reach = ProcAnim.Smooth01((u - 0.2f) / 0.3f);
            turn = ProcAnim.Damp(turn, 0f, 3f, dt);
            stoop = ProcAnim.Damp(stoop, 0f, 3f, dt);
            climb = ProcAnim.Damp(climb, Mathf.Clamp(vel.y / 20f, -1f, 1f), 3f, dt);

            // Dust kicked up below as it comes in.
            if (u > 0.4f && Time.time >= nextDust)
            {
                nextDust = Time.time + 0.3f;
                Fx.Ring(new Vector3(pos.x, perch.root.y + 0.5f, pos.z),
                    new Color(0.4f, 0.36f, 0.32f), 22f, 28, 3.5f);
            }

            if (u >= 1f) Touchdown();
        }

        /// <summary>
        /// The perch's section is wrecked: the intact model gives way to the
        /// ruin, its props are hidden, and a boom, debris, dust and sparks go off
        /// over its extent.
        /// </summary>
        private void DestroySection()
        {
            // Setting ruined first keeps the wreck to a single play per perch; the blend restarts
            // at 0 and is raised again by the landing and perched updates.
            perch.ruined = true;
            destroyBlend = 0f;
            if (perch.intact != null) perch.intact.SetActive(false);
            if (perch.ruin != null) perch.ruin.SetActive(true);
            foreach (var b in perch.props) if (b != null) b.SetActive(false);

            Vector3 place = perch.region.center;
            Sfx.PlayAt(SfxId.FireballBoom, place, 0.85f, 600f, 1.25f, 30f);
            Sfx.PlayAt(SfxId.Thud, place, 1f, 500f, 0.4f, 30f);
            var pp = Player.Instance;
            // Full shake within 38 units of the section's centre, fading to nothing at 228.
            if (pp != null) ThirdPersonCamera.Shake(Mathf.Clamp01(1.2f - Vector3.Distance(place, pp.Position) / 190f));

            var chalk = new Color(0.42f, 0.38f, 0.34f);
            var pale = new Color(0.34f, 0.3f, 0.27f);
            for (int i = 0; i < 6; i++)
            {
                // Six bursts spread evenly across the region's x, at the centres of sixths, at
                // height 9 and the centre's z.
                var at = new Vector3(Mathf.Lerp(perch.region.min.x, perch.region.max.x, (i + 0.5f) / 6f), 9f, place.z);
                Fx.Burst(FxKind.Debris, at, chalk, 40, 16f, 0.9f, 2.6f, 5f);
                Fx.Burst(FxKind.Puff, at, pale, 24, 7f, 7f, 4.5f, 5f);
            }
            Fx.Ring(new Vector3(place.x, 1f, place.z), pale, 40f, 64, 6f);
            Fx.Burst(FxKind.Spark, new Vector3(place.x, 6f, place.z), new Color(1f, 0.5f, 0.15f), 60, 18f, 0.4f, 1.2f, 6f);
        }

        /// <summary>
        /// Claws on the perch: settle at its root facing out, with a thud and
        /// dust from each side.
        /// </summary>
        private void Touchdown()
        {
            // Snaps exactly onto the root, discarding whatever error the eased path left.
            pos = perch.root;
            rootOffset = Vector3.zero;
            yawDeg = Mathf.Atan2(perch.facing.x, perch.facing.z) * Mathf.Rad2Deg;
            pitchDeg = 0f; rollDeg = 0f;
            Enter(State.Perched);
            reach = 0f;
            // The first mantle comes 9–13 s after touchdown.
            nextMantle = Time.time + UnityEngine.Random.Range(9f, 13f);
            Sfx.PlayAt(SfxId.Thud, pos, 1f, 500f, 0.45f, 30f);
            Sfx.PlayAt(SfxId.FireballBoom, pos, 0.55f, 500f, 1.35f, 30f);
            // Full shake within 20 units, none beyond 220.
            ThirdPersonCamera.Shake(Mathf.Clamp01(1.1f - Vector3.Distance(pos, Player.Instance.Position) / 200f));
            // dust from each side
            for (int s = -1; s <= 1; s += 2)
            {
                // Offsets of ±5.2 sideways and 3 back, turned to the dragon's yaw.
                var a = pos + Quaternion.Euler(0f, yawDeg, 0f) * new Vector3(s * 5.2f, 0.4f, -3f);
                Fx.Ring(a, new Color(0.45f, 0.4f, 0.35f), 26f, 36, 4f);
                Fx.Burst(FxKind.Debris, a, new Color(0.4f, 0.36f, 0.32f), 24, 14f, 0.5f, 1.6f, 2f);
            }
            // Re-armed so the perched state plays its own roar after 1.8 s.
            roaredOverhead = false;
        }

        /// <summary>
        /// Placed in the past, so no mantle or snort is under way at first.
        /// </summary>
        private float mantleStart = -100f, nextMantle;
        private float snortStart = -100f;

        private void UpdatePerched(Player player, float dt)
        {
            // The root is pinned each frame; only rootOffset moves it, by ±0.08 units at 0.8
            // rad/s.
            pos = perch.root;
            if (perch.ruined) destroyBlend = Mathf.MoveTowards(destroyBlend, 1f, dt * 1.4f);
            float face = Mathf.Atan2(perch.facing.x, perch.facing.z) * Mathf.Rad2Deg;
            yawDeg = face;
            pitchDeg = ProcAnim.Damp(pitchDeg, 0f, 3f, dt);
            rollDeg = ProcAnim.Damp(rollDeg, 0f, 3f, dt);
            rootOffset = Vector3.up * (Mathf.Sin(Time.time * 0.8f) * 0.08f);

            // The wings fold slowly after landing, and now and then it mantles.
            float folded = ProcAnim.Smooth01((stateT - 0.7f) / 2.4f);
            // A mantle only starts when it is neither roaring nor breathing fire.
            if (Time.time >= nextMantle && Roar < 0.01f && breathPhase == 0)
            { mantleStart = Time.time; nextMantle = Time.time + UnityEngine.Random.Range(9f, 15f); }
            float mantle = ProcAnim.Bump((Time.time - mantleStart) / 2.8f);

            // The wings stay as open as the largest of the unfolded amount, 0.9 × the roar and 0.4
            // × the mantle.
            spread = Mathf.Max((1f - folded) * 1f, Roar * 0.9f, mantle * 0.4f);
            flapAmp = ProcAnim.Damp(flapAmp, mantle * 0.22f, 3f, dt);
            // The flap phase only advances while the wings are open, so folded wings stay still.
            if (spread > 0.01f) Advance(0.5f, dt);
            stance = 1f;
            tailDown = ProcAnim.Damp(tailDown, 1f, 2f, dt);

            if (!roaredOverhead && stateT > 1.8f) { roaredOverhead = true; StartRoar(4.6f); }

            // The player must be within 85° of its facing and outdoors.
            bool pFront = PlayerInFront(player, 85f) && Outdoors(player.Position);
            // Fire waits until the perched roar has played and finished, and 7 s have passed.
            bool ready = roaredOverhead && stateT > 7f && Roar < 0.01f;
            breathCooldown -= dt;
            // One breath at a time, within the planned shots, after the cooldown, and only within
            // 240 units.
            if (breathPhase == 0 && ready && shots < shotsPlanned && breathCooldown <= 0f
                && pFront && Vector3.Distance(player.Position, pos) < 240f)
            { StartBreath(player); return; }
            // breathCooldown keeps falling below zero, so -2.5 means 2.5 s have passed since the
            // last cooldown ran out.
            if (breathPhase == 0 && shots >= shotsPlanned && breathCooldown <= -2.5f && Roar < 0.01f) { Enter(State.TakeOff); return; }

            // It leaves after a while even if it has not fired all its shots.
            if (breathPhase == 0 && ready && stateT > 70f) Enter(State.TakeOff);
        }

        private bool PlayerInFront(Player player, float halfAngle)
        {
            // Compared on the ground plane; a player within 1 unit always counts as in front.
            Vector3 to = new Vector3(player.Position.x - pos.x, 0f, player.Position.z - pos.z);
            Vector3 fwd = Quaternion.Euler(0f, yawDeg, 0f) * Vector3.forward;
            fwd.y = 0f;
            if (to.sqrMagnitude < 1f) return true;
            return Vector3.Angle(to, fwd) < halfAngle;
        }

        private void UpdateTakeOff(Player player, float dt)
        {
            // A crouch first, then the leap along a Hermite curve up and out.
            spread = ProcAnim.Damp(spread, 1f, 3.2f, dt);
            // True on the first update in this state, when stateT is one frame's dt, so the
            // takeoff roar plays once.
            if (stateT < dt * 1.5f) StartRoar(4.2f);
            if (stateT < 1.5f)
            {
                pos = perch.root;
                // Crouches by up to 2.2 units over 1.5 s before leaping.
                rootOffset = Vector3.down * (2.2f * ProcAnim.Smooth01(stateT / 1.5f));
                flapAmp = ProcAnim.Damp(flapAmp, 0.3f, 3f, dt);
                Advance(0.3f, dt);
                return;
            }
            if (!leapt)
            {
                leapt = true;
                hp0 = perch.root + rootOffset;
                Vector3 away = perch.facing;
                // Leaps from the crouched root to 62 units out along facing and 62 units up, over
                // 5.2 s. The start tangent is mostly upward and the end tangent mostly outward, so
                // it springs up, then levels off.
                hp1 = hp0 + away * 62f + Vector3.up * 62f;
                hDuration = 5.2f;
                hm0 = (Vector3.up * 30f + away * 5f) * hDuration;
                hm1 = (away * 36f + Vector3.up * 4f) * hDuration;
                ThirdPersonCamera.Shake(Mathf.Clamp01(1f - Vector3.Distance(pos, player.Position) / 190f));
                Sfx.PlayAt(SfxId.Thud, pos, 0.9f, 450f, 0.5f, 30f);
                for (int s = -1; s <= 1; s += 2)
                    Fx.Ring(new Vector3(pos.x + s * 5f, perch.root.y + 0.5f, pos.z), new Color(0.45f, 0.4f, 0.35f), 34f, 40, 5f);
            }

            float u = Mathf.Clamp01((stateT - 1.5f) / hDuration);
            Vector3 prev = pos;
            pos = Hermite(hp0, hp1, hm0, hm1, u);
            rootOffset = Vector3.zero;
            // The divisor is held above 1e-4 so a tiny dt cannot blow up the velocity.
            Vector3 vel = (pos - prev) / Mathf.Max(1e-4f, dt);
            if (vel.sqrMagnitude > 0.5f) heading = Vector3.Slerp(heading, vel.normalized, 1f - Mathf.Exp(-5f * dt));
            speed = vel.magnitude;
            yawDeg = Mathf.LerpAngle(yawDeg, Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg, 1f - Mathf.Exp(-3f * dt));
            // Pitches to 0.8 of the climb angle, plus an extra 14° nose-up at the start that fades
            // out along the curve.
            pitchDeg = ProcAnim.Damp(pitchDeg, -Mathf.Asin(Mathf.Clamp(heading.y, -0.7f, 0.7f)) * Mathf.Rad2Deg * 0.8f - 14f * (1f - u), 3f, dt);
            rollDeg = ProcAnim.Damp(rollDeg, 0f, 2f, dt);
            flapAmp = ProcAnim.Damp(flapAmp, 1f, 4f, dt);
            Advance(1.2f, dt);
            climb = ProcAnim.Damp(climb, Mathf.Clamp(heading.y / 0.5f, -1f, 1f), 3f, dt);
            turn = ProcAnim.Damp(turn, 0f, 3f, dt);
            reach = ProcAnim.Damp(reach, 0f, 3f, dt);
            // The legs fold away over the first 1.1 s of the leap.
            stance = 1f - ProcAnim.Smooth01((stateT - 1.5f) / 1.1f);
            tailDown = ProcAnim.Damp(tailDown, 0f, 1.5f, dt);

            if (u >= 1f)
            {
                // Departure flies at 44; this puts it at 36, and Fly accelerates from there.
                speed = 36f;
                Enter(State.Depart);
            }
        }

        private Vector3 orbitCenter;
        private const float OrbitRadius = 70f;
        private const float OrbitHeight = 40f;
        private void BeginOrbit(Player player)
        {
            // The centre lies on the ground plane, under the player.
            orbitCenter = new Vector3(player.Position.x, 0f, player.Position.z);
            Vector3 off = pos - orbitCenter; off.y = 0f;
            Vector3 right = Vector3.Cross(Vector3.up, off);
            // Circles in whichever direction it is already turning, so the orbit starts without
            // reversing: right points toward a smaller angle, and a positive orbitDir a larger.
            orbitDir = Vector3.Dot(right, heading) >= 0f ? -1f : 1f;
            // Roars only when it never passed overhead (the 40 s timeout) and no roar is sounding.
            if (!swooped && Roar < 0.01f) StartRoar(4.6f);
            Enter(State.Orbit);
        }

        private void UpdateOrbit(Player player, float dt)
        {
            Vector3 toward = new Vector3(player.Position.x, 0f, player.Position.z);
            // The centre follows the player at 0.35 per second, a lag of roughly 3 s.
            orbitCenter = Vector3.Lerp(orbitCenter, toward, 1f - Mathf.Exp(-0.35f * dt));

            // Flown as a ring the dragon steers around rather than a course set
            // for a moving point, so the orbit is the same wide circle whether the
            // player walks or runs.
            Vector3 off = new Vector3(pos.x - orbitCenter.x, 0f, pos.z - orbitCenter.z);
            // Aims 0.55 rad (about 31°) further around the ring, at radius 70 and height 40, so it
            // keeps circling rather than closing in.
            float a = Mathf.Atan2(off.z, off.x) + orbitDir * 0.55f;
            Vector3 want = new Vector3(
                orbitCenter.x + Mathf.Cos(a) * OrbitRadius, OrbitHeight,
                orbitCenter.z + Mathf.Sin(a) * OrbitRadius);
            // Slower and turning harder than on the approach, which is what keeps it on the
            // circle.
            Fly(want, 31f, 38f, dt);
            KeepAboveGround(16f, dt);

            spread = 1f;
            stance = ProcAnim.Damp(stance, 0f, 3f, dt);
            tailDown = ProcAnim.Damp(tailDown, 0f, 3f, dt);

            // Reach forward only while the breath is charging.
            reach = ProcAnim.Damp(reach, breathPhase == 1 ? 0.55f * Charge : 0f, 2f, dt);

            // Passing work while charging makes it flap instead of gliding.
            Wings(dt, 0.5f, 2, 4, 3f, 5f, breathPhase == 1);

            breathCooldown -= dt;
            Vector3 to = new Vector3(player.Position.x - pos.x, 0f, player.Position.z - pos.z);
            // The player must be more than 25 units away, within 100° of the flight direction, and
            // outdoors.
            bool ahead = to.magnitude > 25f
                && Vector3.Angle(to, new Vector3(heading.x, 0f, heading.z)) < 100f
                && Outdoors(player.Position);
            if (breathPhase == 0 && shots < shotsPlanned && breathCooldown <= 0f && stateT > 4f && ahead && Roar < 0.01f)
                StartBreath(player);
            // && binds first: it leaves 2 s after the last cooldown ran out, or after 55 s in any
            // case. A breath still charging then goes on in Depart, since UpdateBreath runs in
            // every flying state.
            if (shots >= shotsPlanned && breathPhase == 0 && breathCooldown < -2f || stateT > 55f)
            { StartRoar(4.2f); Enter(State.Depart); }
        }

        private void UpdateDepart(Player player, float dt)
        {
            Vector3 target;
            if (landingVisit)
                target = new Vector3(perch.root.x * 0.3f, 88f, -330f);
            else
            {
                // Other visits keep a moving goal 600 units straight ahead at height 110, so they
                // fly on in the direction they already face.
                Vector3 h = new Vector3(heading.x, 0f, heading.z).normalized;
                target = pos + h * 600f;
                target.y = 110f;
            }
            Fly(target, 44f, 26f, dt);
            KeepAboveGround(18f, dt);
            spread = 1f;
            stance = ProcAnim.Damp(stance, 0f, 3f, dt);
            tailDown = ProcAnim.Damp(tailDown, 0f, 3f, dt);
            reach = ProcAnim.Damp(reach, 0f, 2f, dt);
            Wings(dt, 0.6f, 4, 6, 2f, 3f);

            // Roars as it goes off
            Vector2 toP = new Vector2(player.Position.x - pos.x, player.Position.z - pos.z);
            // Only landing visits roar on the way out, once within 110 units of the player and 1.5
            // s into departing.
            if (!roaredDepart && landingVisit && toP.magnitude < 110f && stateT > 1.5f)
            {
                roaredDepart = true;
                StartRoar(4.6f);
            }
            // Ends once past z -300, more than 620 units from the player, or after 45 s.
            if (pos.z < -300f || (pos - player.Position).sqrMagnitude > 620f * 620f || stateT > 45f)
                Finish(UnityEngine.Random.Range(gap.x, gap.y));
        }

        private void Finish(float nextWait)
        {
            // Everything visible or audible is hidden or silenced; the objects are kept for the
            // next visit.
            if (modelGo != null) modelGo.SetActive(false);
            if (mouthLight != null) mouthLight.intensity = 0f;
            if (shadow != null) shadow.Hide();
            HushLoops();
            state = State.Waiting; stateT = 0f; wait = nextWait;
            quickSummon = false;
            // A roarStart of -100 zeroes the roar envelope.
            breathPhase = 0; roarStart = -100f;
            DropAim();
            if (heldFire != null) heldFire.SetActive(false);
        }

        // ------------------------------------------------------------------ flight

        private void Fly(Vector3 target, float wantSpeed, float turnRate, float dt)
        {
            // Speed changes by at most 7 units/s each second.
            speed = Mathf.MoveTowards(speed, wantSpeed, 7f * dt);
            Vector3 want = target - pos;
            // Right on the target it keeps its current heading, avoiding normalizing a zero
            // vector.
            if (want.sqrMagnitude < 0.01f) want = heading;
            // Turns by at most turnRate degrees per second; the 0 keeps its length unchanged.
            Vector3 newHeading = Vector3.RotateTowards(heading, want.normalized, turnRate * Mathf.Deg2Rad * dt, 0f);
            // Keep the climb or dive shallow.
            if (Mathf.Abs(newHeading.y) > 0.5f)
            {
                // Caps the vertical component at ±0.5 before renormalizing.
                newHeading.y = Mathf.Sign(newHeading.y) * 0.5f;
                newHeading.Normalize();
            }
            Vector3 ha = new Vector3(heading.x, 0f, heading.z), hv = new Vector3(newHeading.x, 0f, newHeading.z);
            // Yaw rate in degrees per second from the change of horizontal heading; zero when
            // either heading is near vertical.
            float yawRate = ha.sqrMagnitude > 0.001f && hv.sqrMagnitude > 0.001f
                ? Vector3.SignedAngle(ha, hv, Vector3.up) / dt : 0f;
            heading = newHeading;
            pos += heading * speed * dt;

            if (hv.sqrMagnitude > 0.001f)
                yawDeg = Mathf.LerpAngle(yawDeg, Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg, 1f - Mathf.Exp(-6f * dt));
            pitchDeg = ProcAnim.Damp(pitchDeg, -Mathf.Asin(Mathf.Clamp(heading.y, -1f, 1f)) * Mathf.Rad2Deg, 3f, dt);
            // Banks against the turn: 32°/s of yaw gives -35.2° of roll, and the bank stops at
            // ±38°.
            rollDeg = ProcAnim.Damp(rollDeg, Mathf.Clamp(-yawRate * 1.1f, -38f, 38f), 2.5f, dt);
            turn = ProcAnim.Damp(turn, Mathf.Clamp(yawRate / 30f, -1f, 1f), 3f, dt);
            climb = ProcAnim.Damp(climb, Mathf.Clamp(heading.y / 0.5f, -1f, 1f), 2.5f, dt);
            // Stoops only while gliding (flapAmp below 0.3) and diving, rising from 0 at heading.y
            // -0.12 to 1 at -0.37.
            stoop = ProcAnim.Damp(stoop, flapAmp < 0.3f ? Mathf.Clamp01((-heading.y - 0.12f) / 0.25f) : 0f, 2f, dt);
        }

        private void Wings(float dt, float hz, int minBeats, int maxBeats, float minGlide, float maxGlide, bool work = false)
        {
            // Climbing, or work being asked for, cuts any glide short and keeps a new one from
            // starting.
            bool climbing = work || climb > 0.25f;
            if (glideLeft > 0f)
            {
                glideLeft -= dt;
                if (climbing) glideLeft = 0f;
                // The run after a glide has minBeats to maxBeats beats, both included.
                if (glideLeft <= 0f) beatsLeft = UnityEngine.Random.Range(minBeats, maxBeats + 1);
            }
            else if (beatsLeft <= 0 && !climbing)
            {
                glideLeft = UnityEngine.Random.Range(minGlide, maxGlide);
            }
            bool gliding = glideLeft > 0f;
            // Wings fade out more slowly into a glide (1.4) than they come back (2.4).
            flapAmp = ProcAnim.Damp(flapAmp, gliding ? 0f : 1f, gliding ? 1.4f : 2.4f, dt);
            Advance(hz, dt);
        }

        private void Advance(float hz, float dt)
        {
            // flap counts wingbeat cycles; each time its whole part rises, one beat is complete.
            flap += hz * dt;
            // The body bobs against the stroke, shifted 0.08 of a cycle, up to BobHeight, and not
            // at all once standing.
            bob = BobHeight * flapAmp * -Dragon.Stroke(flap - 0.08f) * (1f - stance);
            float cycle = Mathf.Floor(flap);
            if (cycle > lastFlapCycle)
            {
                lastFlapCycle = cycle;
                if (beatsLeft > 0) beatsLeft--;
                // A full beat with the wings spread is heard, felt and pushes
                // air down onto the ground below.
                if (flapAmp > 0.25f && spread > 0.5f)
                {
                    Vector3 at = body != null ? species.Chest(body) : pos;
                    Sfx.PlayAt(SfxId.DragonWing, at, Mathf.Lerp(0.55f, 1f, flapAmp), 600f,
                        UnityEngine.Random.Range(0.85f, 1f), 30f);
                    if (Player.Instance != null)
                        ThirdPersonCamera.Shake(0.07f * flapAmp
                            * Mathf.Clamp01(1f - Vector3.Distance(Player.Instance.Position, at) / 170f));
                    Downwash(flapAmp);
                }
            }
        }

        /// <summary>
        /// The wingbeat's push on the ground below it, only while the dragon is
        /// still close to it: a ring of dust running out over the ground, and the
        /// player standing in it taking the gust. Skipped entirely once it is
        /// high up.
        /// </summary>
        private void Downwash(float power)
        {
            // Height above the ground of a point 0.6 of the pelvis height above the root while
            // flying; 26 is used in place of the pelvis height if the species is missing.
            float above = pos.y + bob + (species != null ? species.PelvisHeight : 26f) * 0.6f * (1f - stance) - groundY;
            if (above > 70f) return;

            // Full strength at 15 units or lower, none at 70. At 42.5 units k is half the power.
            float k = Mathf.Clamp01(1f - (above - 15f) / 55f) * power;
            Fx.Ring(new Vector3(pos.x, groundY + 0.6f, pos.z), new Color(0.4f, 0.36f, 0.32f, 0.8f), 12f + 16f * k, 36, 3f + 3f * k);

            var player = Player.Instance;
            if (player == null) return;
            float lat = new Vector2(player.Position.x - pos.x, player.Position.z - pos.z).magnitude;
            // The gust reaches 60 units out sideways, and keeps its full strength within 12 units.
            if (lat < 60f) Gust(player, k * Mathf.Clamp01(1.2f - lat / 60f));
        }

        private void ProbeGround()
        {
            if (Time.time < nextGroundProbe) return;
            nextGroundProbe = Time.time + 0.25f;
            // Casts from 60 units above the dragon, or above 0 if it has dipped lower, so it
            // starts above nearby roofs.
            Vector3 from = new Vector3(pos.x, Mathf.Max(pos.y, 0f) + 60f, pos.z);
            // With no hit, landing visits fall back to the perch's height; others keep the last
            // value found.
            if (Physics.Raycast(from, Vector3.down, out var hit, 400f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                groundY = hit.point.y;
            else if (landingVisit && perch != null)
                groundY = perch.root.y;
        }

        private void KeepAboveGround(float clearance, float dt)
        {
            float floor = groundY + clearance;
            if (pos.y < floor)
                pos.y = Mathf.MoveTowards(pos.y, floor, Mathf.Max(8f, floor - pos.y) * 2f * dt);
        }

        private static Vector3 Hermite(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, float u)
        {
            float u2 = u * u, u3 = u2 * u;
            // The cubic Hermite basis: u = 0 gives p0 and u = 1 gives p1, and the tangents are per
            // unit of u, hence their scaling by the duration.
            return (2f * u3 - 3f * u2 + 1f) * p0 + (u3 - 2f * u2 + u) * m0 + (-2f * u3 + 3f * u2) * p1 + (u3 - u2) * m1;
        }

        // ------------------------------------------------------------------ fire

        private float roarStart = -100f;
        /// <summary>
        /// Time spent in the current charging or recovering phase.
        /// </summary>
        private float breathT;
        private int breathPhase; // 0 none, 1 charging, 2 recovering
        /// <summary>
        /// Runs down in Perched and Orbit and keeps going negative, so negative values tell how
        /// long ago it ran out.
        /// </summary>
        private float breathCooldown;
        /// <summary>
        /// The smoothed gaze direction and distance WritePose uses; lookSet is cleared per visit so
        /// the first frame snaps to the target.
        /// </summary>
        private Vector3 lookDir = Vector3.forward;
        private float lookDist = 60f;
        private bool lookSet;
        /// <summary>
        /// Set to 1 when a ball is loosed, then decays at 3.5 per second.
        /// </summary>
        private float snap;
        private int shots, shotsPlanned;
        /// <summary>
        /// Of the 3.2 s charge, the cursor follows for 2.3 s and sits locked for the last 0.9 s.
        /// </summary>
        private const float ChargeTime = 3.2f;
        private const float LockTime = 0.9f;
        private const float RecoverTime = 1.7f;
        /// <summary>
        /// Used as a fraction of the predicted travel and as a height offset. At 5 units/s with a
        /// 3.1 s flight the lead is (0.9 + 3.1) × 5 × 0.4 = 8 units.
        /// </summary>
        private const float Lead = 0.4f;
        // How hard the cursor chases the aim point, its top speed and its acceleration.
        private const float AimGain = 1.1f, AimSweep = 11f, AimAccel = 12f;
        /// <summary>
        /// Created per breath; on launch it passes to the fireball and is forgotten here.
        /// </summary>
        private DragonTarget aimMarker;
        private Vector3 aim;

        /// <summary>
        /// The cursor's velocity: the aim point is swept smoothly toward where
        /// the player is heading rather than snapped there.
        /// </summary>
        private Vector3 aimVel;
        /// <summary>
        /// Zero outside charging; otherwise it eases from 0 to 1 over the full charge time.
        /// </summary>
        private float Charge => breathPhase == 1 ? ProcAnim.Smooth01(breathT / ChargeTime) : 0f;

        private void StartRoar(float length)
        {
            // A new roar always restarts the envelope, even over one already sounding.
            roarStart = Time.time;
            roarLength = length;
            // Zero lets UpdateBreath shake the camera on the very next frame.
            roarShakeAt = 0f;
            Vector3 at = body != null && species != null ? species.HeadPosition(body) : pos;
            Sfx.PlayAt(SfxId.DragonRoar, at, 1f, 700f, UnityEngine.Random.Range(0.92f, 1f), 36f);
        }

        private void StartBreath(Player player)
        {
            breathPhase = 1; breathT = 0f;
            // Reads the head from the rig, so it must only be called after Spawn.
            Sfx.PlayAt(SfxId.DragonCharge, species.HeadPosition(body), 1f, 620f, 1f, 40f);
            // Clears any marker left over before creating this breath's own.
            DropAim();
            aim = player.Position + Vector3.up * Lead;
            // The cursor starts moving with the player, at no more than AimSweep.
            aimVel = Vector3.ClampMagnitude(playerVel, AimSweep);
            aimMarker = DragonTarget.Create(DragonTarget.Ground(aim));
        }

        /// <summary>
        /// The ball's flight time from the muzzle to the aim point, longer the
        /// farther it has to go.
        /// </summary>
        private static float FlightTime(float dist)
        {
            // 2.6 s at point blank, up to 3.6 s at 170 units or more; 85 units gives 3.1 s.
            return Mathf.Lerp(2.6f, 3.6f, Mathf.Clamp01(dist / 170f));
        }

        private Vector3 AimPoint(Player player)
        {
            float dist = Vector3.Distance(species.Muzzle(body), player.Position);
            // Predicts where the player will be after the lock and the flight, led by only 40% of
            // that travel, and 0.4 units up.
            return player.Position + playerVel * (LockTime + FlightTime(dist)) * Lead + Vector3.up * Lead;
        }

        private void UpdateBreath(Player player, float dt)
        {
            // Decays every flying frame, so the recoil pose fades out.
            snap = ProcAnim.Damp(snap, 0f, 3.5f, dt);

            float t = Time.time - roarStart;
            // Shakes every 0.16 s while a roar sounds, scaled by the envelope and by nearness:
            // none beyond 260 units.
            if (t >= 0f && t <= roarLength && Time.time >= roarShakeAt)
            {
                roarShakeAt = Time.time + 0.16f;
                float near = Mathf.Clamp01(1f - Vector3.Distance(player.Position, pos) / 260f);
                ThirdPersonCamera.Shake(0.22f * near * Roar);
            }

            // A charge is abandoned if the player goes indoors before the lock; once the aim is
            // locked it goes through.
            if (breathPhase == 1 && (aimMarker == null || !aimMarker.Locked) && !Outdoors(player.Position))
            {
                breathPhase = 0; breathCooldown = UnityEngine.Random.Range(1.5f, 2.5f);
                DropAim();
            }

            if (breathPhase == 1)
            {
                breathT += dt;
                // The cursor follows only for the first 2.3 s of the charge.
                if (breathT < ChargeTime - LockTime)
                {
                    Vector3 want = AimPoint(player);
                    // Sweep the cursor toward the new point with acceleration and
                    // speed both capped, so a strafing player is led in a gliding
                    // arc. The height has its own, gentler rein.
                    Vector3 chase = Vector3.ClampMagnitude(
                        new Vector3(want.x - aim.x, 0f, want.z - aim.z) * AimGain,
                        AimSweep);
                    aimVel = Vector3.MoveTowards(aimVel, chase, AimAccel * dt);
                    aim += aimVel * dt;
                    // Height eases toward the target at 3 per second, independent of the
                    // horizontal sweep.
                    aim.y = Mathf.Lerp(aim.y, want.y, 1f - Mathf.Exp(-3f * dt));
                    if (aimMarker != null) aimMarker.Follow(DragonTarget.Ground(aim));
                }
                else if (aimMarker != null && !aimMarker.Locked)
                {
                    // The aim is locked shortly before the ball is loosed.
                    aimMarker.LockAt(DragonTarget.Ground(aim));
                    Sfx.Play(SfxId.DragonLock, 0.85f, 1f, 0.02f);
                    ThirdPersonCamera.Shake(0.1f);
                }

                // Loosed once the full charge time has passed.
                if (breathT >= ChargeTime) FireBall(player);
            }
            else if (breathPhase == 2)
            {
                breathT += dt;
                // After recovering, the next breath waits 2.6–4 s more.
                if (breathT >= RecoverTime) { breathPhase = 0; breathCooldown = UnityEngine.Random.Range(2.6f, 4f); }
            }
        }

        // ------------------------------------------------------------------ displayed breath

        private GameObject heldFire;
        private Transform[] heldShells;

        /// <summary>
        /// Holds the breath forming at the muzzle: three shells, each a size
        /// apart, spun on their own axes, growing from nothing as the charge
        /// builds and gone once it is loosed.
        /// </summary>
        private void PoseHeldFire()
        {
            // Shown only while charging; the object is toggled only when visibility changes.
            if (heldFire == null) return;
            float c = Charge;
            bool shown = c > 0.01f;
            if (heldFire.activeSelf != shown) heldFire.SetActive(shown);
            if (!shown) return;

            heldFire.transform.position = species.Muzzle(body);
            // At full charge the largest shell is 2.72 × 2 = 5.44 units across, wobbling by ±10%.
            float scale = 2.72f * c;
            float now = Time.time, dt = Time.deltaTime;
            for (int s = 0; s < heldShells.Length; s++)
            {
                // Each shell spins about its own mix of axes at its own speed, so the three never
                // turn together.
                heldShells[s].localRotation *= Quaternion.Euler(
                    (70f + s * 25f) * dt, (95f - s * 20f) * dt, (45f + s * 30f) * dt);
                heldShells[s].localScale = Vector3.one * scale * HeldSize[s] * (1f + 0.1f * Mathf.Sin(now * (12f + s * 4f) + s));
            }
        }

        private void FireBall(Player player)
        {
            Vector3 muzzle = species.Muzzle(body);
            // Flight time is taken from the locked aim, not from the player.
            float flight = FlightTime(Vector3.Distance(muzzle, aim));
            DragonFireball.Launch(muzzle, aim, flight, aimMarker);
            // The marker now belongs to the fireball, so Finish and DropAim leave it alone.
            aimMarker = null;
            Sfx.PlayAt(SfxId.FireballLaunch, muzzle, 1f, 520f, UnityEngine.Random.Range(0.9f, 1f), 30f);
            Fx.Burst(FxKind.Spark, muzzle, new Color(1f, 0.7f, 0.25f), 70, 26f, 0.5f, 1f, 2f);
            Fx.Burst(FxKind.Puff, muzzle, new Color(0.2f, 0.12f, 0.08f), 18, 9f, 3f, 2f, 2f);
            ThirdPersonCamera.Shake(0.28f * Mathf.Clamp01(1f - Vector3.Distance(muzzle, player.Position) / 200f));
            snap = 1f;
            shots++;
            // Recovery starts at once; the next breath waits for it and for the cooldown after it.
            breathPhase = 2; breathT = 0f;
        }

        // ------------------------------------------------------------------ pose

        private void WritePose(Player player, float dt)
        {
            float roar = Roar, charge = Charge;
            Vector3 head = species.HeadPosition(body);
            Vector3 want;
            float weight = 1f;
            float headReach = 0f;
            // While breathing, the head looks at the aim; perched, circling or landing, at the
            // player; otherwise along the flight path.
            if (breathPhase != 0)
            {
                want = aim + Vector3.up * 0.6f;
            }
            else if (state == State.Perched || state == State.Orbit || state == State.Landing)
            {
                want = player.Position + Vector3.up * 1f;
            }
            else
            {
                want = head + new Vector3(heading.x, heading.y - 0.1f, heading.z) * 120f;
                // Zero beyond 240 units, 0.85 within 120; at 180 units it blends 0.425 of the way
                // toward the player.
                headReach = Mathf.Clamp01((240f - Vector3.Distance(player.Position, head)) / 120f) * 0.85f;
                want = Vector3.Lerp(want, player.Position + Vector3.up * 1f, headReach);
            }
            // Perched, the gaze may dip no steeper than 1 unit in 2 below the head, measured over
            // at least 8 units, so the head does not bury into the ruin.
            if (state == State.Perched)
            {
                var flat = new Vector3(want.x - head.x, 0f, want.z - head.z);
                want.y = Mathf.Max(want.y, head.y - Mathf.Max(8f, flat.magnitude) * 0.5f);
            }

            Vector3 dir = want - head;
            float d = dir.magnitude;
            if (d > 0.01f)
            {
                if (!lookSet) { lookDir = dir / d; lookDist = d; lookSet = true; }
                else
                {
                    // Changes of aim are followed gently, faster while charging.
                    float rate = breathPhase == 1 ? 5f : 2f;
                    // A changing target is followed at 5 per second while charging and 2
                    // otherwise.
                    var wanted = Vector3.Slerp(lookDir, dir / d, 1f - Mathf.Exp(-rate * dt));
                    lookDir = wanted.normalized;
                    lookDist = Mathf.Lerp(lookDist, d, 1f - Mathf.Exp(-3f * dt));
                }
            }
            // The look point is kept at least 6 units from the head.
            want = head + lookDir * Mathf.Max(lookDist, 6f);

            // Roaring frees the head from its target, down to a quarter of its weight.
            if (roar > 0.01f) weight = Mathf.Lerp(1f, 0.25f, roar);
            if (state == State.Approach || state == State.Depart) weight = Mathf.Min(weight, 0.65f + headReach * 0.2f);

            // The neck drops when flying (-0.4) and rises when standing (0.55), and lifts further
            // with the roar.
            float targetRaise = Mathf.Lerp(-0.4f, 0.55f, stance) + roar * 0.7f;
            neckRaise = ProcAnim.Damp(neckRaise, targetRaise, 2.2f, dt);

            // The snort: a short pulse that briefly closes the jaw.
            float snort = ProcAnim.Bump((Time.time - snortStart) / 0.9f);

            // And a constant, faint working of the jaws.
            float mouthing = 0.04f * (0.5f + 0.5f * Mathf.Sin(Time.time * 0.9f));

            // The jaw opens for the largest of the roar, 0.7 of the charge, or 0.25 after a shot,
            // plus a resting gap, the faint mouthing, and minus the snort.
            float targetJaw = Mathf.Max(roar, charge * 0.7f, breathPhase == 2 ? 0.25f : 0f)
                + (state == State.Perched ? 0.12f : 0.05f) + mouthing - snort * 0.12f;
            jaw = ProcAnim.Damp(jaw, targetJaw, 5f, dt);

            // Vertical direction used to lift the hind feet onto their soles.
            Vector3 eye = Vector3.up;
            var yawRot = Quaternion.Euler(0f, yawDeg, 0f);

            var pose = new DragonPose
            {
                Flap = flap, FlapAmp = flapAmp, Spread = spread, Stance = stance,
                Look = want, LookWeight = weight, NeckRaise = neckRaise, Jaw = jaw,
                Roar = roar, Charge = charge, Snap = snap,
                TailSwing = Mathf.Clamp01(0.25f + roar * 0.8f + charge * 0.4f),
                TailDown = tailDown, Turn = turn, Climb = climb, Stoop = stoop,
                Airspeed = Mathf.Clamp01(speed / 40f), Reach = reach, Bob = bob, Snort = snort,
            };

            if (landingVisit)
            {
                // The hind feet are set behind the perch's root; the fore feet
                // go on the tower and wall hand-holds, dropping to the ruin's top
                // as the section is wrecked, and whichever of the two lies more
                // to the dragon's left becomes its fore left foot.
                const float claw = 2.8f;
                // Set 0.5 units below the species' hind sole height.
                float sole = species.HindSole - 0.5f;
                // Hind feet 5.25 units to each side and 3.2 behind the root, turned to the yaw.
                pose.FootHindLeft = perch.root + yawRot * new Vector3(-5.25f, 0f, -3.2f) + eye * sole;
                pose.FootHindRight = perch.root + yawRot * new Vector3(5.25f, 0f, -3.2f) + eye * sole;

                // Only a ruined perch lowers the hand-holds; the blend moves them to ruinTop.
                float w = ProcAnim.Smooth01(perch.ruined ? destroyBlend : 0f);
                Vector3 tower = perch.towerHand, wall = perch.wallHand;
                tower.y = Mathf.Lerp(tower.y, perch.ruinTop, w) + claw;
                wall.y = Mathf.Lerp(wall.y, perch.ruinTop, w) + claw;
                var iy = Quaternion.Inverse(yawRot);
                // Taken into the dragon's own frame, where a smaller x lies further to its left.
                Vector3 lt = iy * (tower - perch.root), lw = iy * (wall - perch.root);
                if (lt.x < lw.x) { pose.FootForeLeft = tower; pose.FootForeRight = wall; }
                else { pose.FootForeLeft = wall; pose.FootForeRight = tower; }
            }
            else
            {
                // Without a perch, all four feet point at the root.
                pose.FootForeLeft = pose.FootForeRight = pose.FootHindLeft = pose.FootHindRight = pos;
            }

            // Written every flying Update, before LateUpdate animates the rig.
            species.Pose = pose;
        }

        // ------------------------------------------------------------------ around

        private float nextDrip, nextEmber, nextSmoke, nextDust, nextInhale;
        private float nextDistantRoar;

        private void Effects(Player player, float dt)
        {
            if (species == null || body == null) return;
            float d = Vector3.Distance(player.Position, pos);
            // The mouth light brightens with the charging breath and the roar.
            if (mouthLight != null)
                mouthLight.intensity = 3f + 38f * Charge + 14f * Roar;
            // Particles stop beyond 330 units from the player.
            if (d > 330f) return;

            float now = Time.time;
            // Drips of fire from the jaws
            if (now >= nextDrip)
            {
                // A fire drip from the jaw every 0.13 s.
                nextDrip = now + 0.13f;
                Fx.Burst(FxKind.Debris, species.JawTip(body), new Color(1f, 0.42f, 0.08f),
                    1, 0.4f, 0.4f, 2.4f, 0.5f);
            }
            if (breathPhase == 1 && now >= nextInhale)
            {
                // Sparks gather at the muzzle every 0.05 s while charging, 3 to 9 of them as the
                // charge grows.
                nextInhale = now + 0.05f;
                float k = Charge;
                Fx.Burst(FxKind.Spark, species.Muzzle(body), new Color(1f, 0.68f, 0.2f),
                    3 + (int)(6f * k), 6f + 10f * k, 0.5f, 0.5f, 2f + 4f * k);
            }
            // Embers lifting off the body
            if (state >= State.Approach && now >= nextEmber)
            {
                // Embers every 0.17 s from within 11 units of the chest.
                nextEmber = now + 0.17f;
                Vector3 from = species.Chest(body) + UnityEngine.Random.insideUnitSphere * 11f;
                Fx.Burst(FxKind.Debris, from, new Color(1f, 0.4f, 0.1f),
                    1, 0.6f, 0.38f, 3.2f, 0.4f);
            }
            if (now >= nextSmoke)
            {
                // Smoke from both nostrils, s = -1 and 1, every 0.3 s.
                nextSmoke = now + 0.3f;
                for (int s = -1; s <= 1; s += 2)
                    Fx.Burst(FxKind.Puff, species.Nostril(body, s), new Color(0.16f, 0.12f, 0.1f),
                        1, 3f, 1.6f, 2.4f, 0.3f);
            }
        }

        // ------------------------------------------------------------------ audio

        private AudioSource breathLoop, windLoop;
        private AudioLowPassFilter breathLp, windLp;
        private DragonShadow shadow;
        /// <summary>
        /// clearing is the smoothed cloud opening sent to the storm; nextTrail, nextSnort and
        /// nextFlash are timer deadlines.
        /// </summary>
        private float clearing, nextTrail, nextSnort, nextFlash;
        /// <summary>
        /// Set by the first close pass of each visit, after which the flashes become occasional.
        /// </summary>
        private bool sighted;

        private void Presence(Player player, float dt)
        {
            bool here = state >= State.Approach && body != null;
            // Measured from the chest; 9999 stands for "not here" and drives every term below to
            // zero.
            float d = here ? Vector3.Distance(player.Position, species.Chest(body)) : 9999f;
            // 1 within 60 units, 0 beyond 320. At 190 units h is 0.5, and the music target becomes
            // 0.675.
            float h = Mathf.Clamp01(1f - (d - 60f) / 260f);

            // During the foreshadowing the music already dips, to 0.7 by its end.
            float want = here ? Mathf.Lerp(1f, 0.35f, h)
                : state == State.Foreshadow ? Mathf.Lerp(1f, 0.7f, Mathf.Clamp01(stateT / foreshadowLength))
                : 1f;
            musicDuck = ProcAnim.Damp(musicDuck, want, 1.2f, dt);

            // The clouds part while it is close.
            clearing = ProcAnim.Damp(clearing, here ? Mathf.Clamp01(1f - (d - 120f) / 260f) : 0f, 0.8f, dt);
            if (Storm.Instance != null) Storm.Instance.Clearing = clearing;

            if (!here)
            {
                // Nothing to hear or see until spawned, or after Finish.
                HushLoops();
                if (shadow != null) shadow.Hide();
                return;
            }

            float gain = GameSettings.EffectsGain;
            float airborne = 1f - stance;
            float near = Mathf.Clamp01(1f - d / 120f);
            if (breathLoop != null)
            {
                // The breathing falls silent under a roar and drops by 80% at full charge.
                breathLoop.volume = 0.75f * (1f - Roar) * (1f - 0.8f * Charge) * gain;
                breathLoop.spread = 120f * near;
                Sfx.Muffle(breathLoop, breathLp);
            }
            if (windLoop != null)
            {
                // Wind scales with airspeed up to 40 units/s and only while airborne; its volume
                // follows a 1.4 power, and its pitch runs from 0.8 to 1.15.
                float airspeed = Mathf.Clamp01(speed / 40f) * airborne;
                windLoop.volume = Mathf.Pow(airspeed, 1.4f) * 0.85f * (0.75f + 0.25f * flapAmp) * gain;
                windLoop.pitch = 0.8f + 0.35f * airspeed;
                windLoop.spread = Mathf.Lerp(30f, 160f, near);
                Sfx.Muffle(windLoop, windLp);
            }

            // A flare as it comes over - the sheet show - then the odd one.
            if (!sighted && d < 190f)
            {
                sighted = true;
                if (Storm.Instance != null) Storm.Instance.SheetFlash(0.9f);
                nextFlash = Time.time + UnityEngine.Random.Range(7f, 12f);
            }
            else if (sighted && airborne > 0.5f && d < 220f && Time.time >= nextFlash)
            {
                // After that, a flash has a 45% chance every 7–13 s while it flies within 220
                // units.
                nextFlash = Time.time + UnityEngine.Random.Range(7f, 13f);
                if (UnityEngine.Random.value < 0.45f && Storm.Instance != null)
                    Storm.Instance.SheetFlash(UnityEngine.Random.Range(0.6f, 0.95f));
            }

            // A smudge in the wingtips' wake at speed.
            if (airborne > 0.5f && speed > 12f && d < 220f && Time.time >= nextTrail)
            {
                // Two wingtip puffs every 0.05 s while flying faster than 12 units/s.
                nextTrail = Time.time + 0.05f;
                var smoke = new Color(0.4f, 0.41f, 0.45f, 0.3f);
                for (int s = 0; s < 2; s++)
                    Fx.Burst(FxKind.Puff, species.WingTip(body, s), smoke, 1, 0.4f, 2.2f, 1.8f, 0.4f);
            }

            // No snorts during roars, breaths, landing or takeoff; when perched they come more
            // often.
            if (Time.time >= nextSnort && Roar < 0.01f && breathPhase == 0
                && state != State.Landing && state != State.TakeOff)
            {
                nextSnort = Time.time + (state == State.Perched ? UnityEngine.Random.Range(6f, 11f) : UnityEngine.Random.Range(10f, 18f));
                Snort();
            }
        }

        private void Snort()
        {
            // Its start time drives the brief jaw-closing pulse WritePose applies.
            snortStart = Time.time;
            Sfx.PlayAt(SfxId.DragonSnort, species.HeadPosition(body), 0.9f, 400f,
                UnityEngine.Random.Range(0.9f, 1.05f), 30f);
            for (int s = -1; s <= 1; s += 2)
            {
                // Smoke and sparks at each nostril.
                Vector3 at = species.Nostril(body, s);
                Fx.Burst(FxKind.Puff, at, new Color(0.15f, 0.12f, 0.1f, 0.85f), 9, 6f, 2.6f, 2.2f, 1f);
                Fx.Burst(FxKind.Spark, at, new Color(1f, 0.55f, 0.15f), 6, 9f, 0.4f, 0.6f, 0.8f);
            }
        }

        private void HushLoops()
        {
            // Only the volume is zeroed; the sources keep playing, and Spawn restarts them only if
            // they have stopped.
            if (breathLoop != null) breathLoop.volume = 0f;
            if (windLoop != null) windLoop.volume = 0f;
        }
    }
}
