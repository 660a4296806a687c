using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A camera the director owns for one scene: posed relative to the hero, then
    /// held, craned or orbited over the scene's seconds, and handed back on Detach.
    ///
    /// It runs after everything else that moves the camera in a frame, so its
    /// <c>LateUpdate</c> has the last word.
    ///
    /// Every pose is collision-checked first, so the lens does not sit behind or
    /// inside the arena's walls and floor.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class BotDirectorCamera : MonoBehaviour
    {
        /// <summary>
        /// Seconds between collision checks.
        /// </summary>
        const float RecheckEvery = 0.25f;  // physics is expensive, the hero moves slowly
        /// <summary>
        /// Example: at 0.25-second checks, six clear checks in a row are needed before the planned
        /// pose returns.
        /// </summary>
        const float HomeAfter = 1.5f;      // clear poses must hold this long before snapping home

        // Where a blocked pose moves to, held until the planned one comes clear:
        // turning about the hero at the scene's own height first, lifting second.
        static readonly float[] AltYaw = { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 150f, -150f, 180f };
        static readonly float[] AltLift = { 0f, 4f, 9f };

        SceneCamera spec;
        Transform hero;
        Camera cam;
        float startYaw;     // the scene's angles are relative to the hero's at capture
        float elapsed;

        float recheck;
        float homeClear;
        int alt;
        Vector3 heroSmooth;
        Vector3 lockedPos;   // the locked mode's pose, fixed at attach
        Vector3 lensPos;     // the pose actually applied, eased toward the planned one
        /// <summary>
        /// Starts true so the first frame places the lens directly and runs the collision check at
        /// once.
        /// </summary>
        bool snap = true;
        float logClock;

        readonly RaycastHit[] hits = new RaycastHit[32];
        readonly Collider[] overlaps = new Collider[16];

        /// <summary>Take the reins for one scene, or null when there is nothing to steer.</summary>
        public static BotDirectorCamera Attach(SceneCamera spec, Transform hero, float? refYaw = null)
        {
            Camera cam = Camera.main;
            if (cam == null || hero == null || spec == null) return null;

            // The component lives on the main camera; Detach removes only it, and the camera keeps
            // its last pose.
            var c = cam.gameObject.AddComponent<BotDirectorCamera>();
            c.spec = spec;
            c.hero = hero;
            c.cam = cam;
            // The poses are relative to this bearing: the given one, or the hero's now.
            c.startYaw = refYaw ?? hero.eulerAngles.y;
            c.heroSmooth = hero.position;
            // Fixed from the hero's position at attach, so a locked lens does not follow the hero
            // afterward.
            c.lockedPos = c.Pose(spec.distance, spec.height, spec.yaw);
            return c;
        }

        public void Detach()
        {
            Destroy(this);
        }

        /// <summary>
        /// While a capture rate is set, time steps at that fixed rate so recorded motion matches
        /// the frames.
        /// </summary>
        float Dt => Time.captureDeltaTime > 0f ? Time.captureDeltaTime : Time.unscaledDeltaTime;

        /// <summary>A pose offset from the hero's position at capture, rotated with her then.</summary>
        Vector3 Pose(float distance, float height, float yaw)
        {
            // The yaw is subtracted from the bearing, so positive scene yaw turns the other way
            // from the hero's own heading.
            return heroSmooth + Quaternion.Euler(0f, startYaw - yaw, 0f) * new Vector3(0f, 0f, -distance)
                   + Vector3.up * height;
        }

        void LateUpdate()
        {
            // The hero or camera went away: give up the reins instead of steering toward nothing.
            if (hero == null || cam == null) { Destroy(this); return; }

            float dt = Dt;
            elapsed += dt;

            // Hand-held, a little behind the body.
            heroSmooth = snap
                ? hero.position
                : Vector3.Lerp(heroSmooth, hero.position, 1f - Mathf.Exp(-Mathf.Max(0.5f, spec.damping) * 2f * dt));

            // The scene's moves, over the scene's own seconds: `crane` travels from the
            // start pose to the end pose, eased, `orbit` turns the same way for the whole take.
            float distance = spec.distance, height = spec.height, yaw = spec.yaw;
            switch (spec.mode)
            {
                case "crane":
                    float t = Mathf.Clamp01(elapsed / Mathf.Max(0.1f, spec.seconds));
                    // Smoothstep: the move eases in and out, at a quarter of the time it is about
                    // 16% of the way.
                    t = t * t * (3f - 2f * t);
                    distance = Mathf.Lerp(spec.distance, spec.toDistance, t);
                    height = Mathf.Lerp(spec.height, spec.toHeight, t);
                    yaw = Mathf.Lerp(spec.yaw, spec.toYaw, t);
                    break;
                case "orbit":
                    yaw = spec.yaw + spec.orbit * elapsed;
                    break;
            }

            Vector3 look = heroSmooth + Vector3.up * spec.lookHeight;
            Vector3 want = spec.mode == "locked" ? lockedPos : Pose(distance, height, yaw);

            recheck -= dt;
            if (recheck <= 0f || snap)
            {
                recheck = RecheckEvery;
                bool inHome = Clear(look, want);
                // Clear time only builds up over unbroken clear checks; one blocked check starts
                // it again.
                homeClear = inHome ? homeClear + RecheckEvery : 0f;

                if (alt != 0 && inHome && homeClear >= HomeAfter)
                {
                    alt = 0; // the planned framing has been clear long enough
                    snap = true;
                }
                else if (!Clear(look, Alt(want, look, distance, height, yaw, alt)))
                {
                    // Nearest clear pose from the ladder, smallest swing first.
                    int pick = -1;
                    // Index 0 is the planned pose, which is already known blocked unless alt is
                    // nonzero; when no entry is clear the current alt is kept.
                    for (int i = 0; i < AltYaw.Length * AltLift.Length && pick < 0; i++)
                        if (Clear(look, Alt(want, look, distance, height, yaw, i))) pick = i;
                    if (pick >= 0 && pick != alt)
                    {
                        alt = pick;
                        snap = true;
                    }
                }
            }

            Vector3 target = Alt(want, look, distance, height, yaw, alt);
            // A locked lens on its planned pose does not ease; it sits exactly at the fixed point.
            if (snap || (spec.mode == "locked" && alt == 0))
            {
                lensPos = target;
            }
            else
            {
                // Eased, so a moving pose slides instead of cutting.
                lensPos = Vector3.Lerp(lensPos, target, 1f - Mathf.Exp(-spec.damping * dt));
            }

            transform.SetPositionAndRotation(lensPos, Quaternion.LookRotation(look - lensPos, Vector3.up));
            cam.fieldOfView = spec.fov;
            // Snap is cleared only after the pose is applied, so a snap lasts exactly one frame.
            snap = false;

            // One line a second names the pose, so a blocked or misplaced lens shows in the log.
            if ((logClock -= dt) <= 0f)
            {
                logClock = 1f;
                Debug.Log($"[Bot] Camera {spec.mode} t={elapsed:0.0}: wants {distance:0.#} m back, {height:0.#} m up, yaw {yaw:0}; " +
                          $"angle {alt}; {Vector3.Distance(lensPos, heroSmooth):0.#} m from the hero, {lensPos.y - heroSmooth.y:0.#} m above");
            }
        }

        /// <summary>
        /// A retry pose, for declutter. A locked lens turns about the look point and
        /// lifts; the other modes are posed again at a turned yaw and a raised height.
        /// </summary>
        Vector3 Alt(Vector3 want, Vector3 look, float distance, float height, float yaw, int i)
        {
            if (i <= 0) return want;
            // Yaw steps cycle fastest and lift steps change every ten indexes.
            float dYaw = AltYaw[i % AltYaw.Length], dLift = AltLift[i / AltYaw.Length];
            if (spec.mode == "locked")
            {
                Vector3 fromHero = want - look;
                return look + Quaternion.Euler(0f, dYaw, 0f) * fromHero + Vector3.up * dLift;
            }
            return Pose(distance, height + dLift, yaw + dYaw);
        }

        /// <summary>
        /// Nothing solid between the hero and the lens, and the lens itself clear.
        /// Triggers and the Ignore Raycast layer are skipped.
        /// </summary>
        bool Clear(Vector3 look, Vector3 lens)
        {
            Vector3 to = lens - look;
            float dist = to.magnitude;
            // A lens at the look point has nothing to check and counts as clear.
            if (dist < 0.1f) return true;

            // Layer 2 is Unity's Ignore Raycast layer; hits past the 32-entry buffer are not seen.
            int count = Physics.SphereCastNonAlloc(look, 0.2f, to / dist, hits, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (Solid(hits[i].collider)) return false;

            // The lens gets a wider sphere than the sight line, so it keeps a margin off walls.
            count = Physics.OverlapSphereNonAlloc(lens, 0.35f, overlaps, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (Solid(overlaps[i])) return false;

            return true;
        }

        bool Solid(Collider c)
        {
            if (c == null || c.transform.IsChildOf(hero)) return false;               // the hero herself
            if (c.GetComponentInParent<Enemy>() != null) return false;                // mobs move on
            if (c.GetComponentInParent<Player>() != null) return false;               // other heroes nearby
            // Anything with a rigidbody is treated as passing through the shot, not as a wall.
            if (c.attachedRigidbody != null) return false;                            // anything that moves
            return true;                                                              // floor, walls, decor
        }
    }
}
