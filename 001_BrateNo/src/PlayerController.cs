using UnityEngine;

namespace BrateNo
{
    [RequireComponent(typeof(CharacterController), typeof(PlayerStats))]
    public class PlayerController : MonoBehaviour
    {
        [Header("Movement")] private float hazardSlowUntil;

        /// <summary>Slow the player for a while.</summary>
        public void ApplyHazardSlow(float seconds) => hazardSlowUntil = Mathf.Max(hazardSlowUntil, Time.time + seconds);
        /// <summary>While set, this velocity overrides movement; jumps and slides are off.</summary>
        public Vector3? Carry { get; set; }
        public float groundAcceleration = 70f;
        public float airAcceleration = 25f;
        public float gravity = -32f;
        public float jumpHeight = 2.4f;
        public float coyoteTime = 0.12f;
        public float jumpBufferTime = 0.15f;

        [Tooltip("A jump pressed this long after a Bounce (Pogo Heel) still goes off from it at full height.")]
        public float bounceJumpWindow = 0.2f;

        [Header("Slide")] public float slideBoost = 1.35f;
        [Tooltip("Friction on flat ground (m/s²); less on a slope, by its cosine.")]
        public float slideFriction = 3f;
        public float slideMinSpeed = 4f;
        [Tooltip("Gravity along the slope (m/s², times the sine of its angle): what speeds you up downhill and slows you uphill.")]
        public float slideSlopeAcceleration = 22f;
        public float slideSteering = 1.5f;
        public float slideHeight = 1f;
        [Tooltip("Top slide speed, times run speed: air drag holds you there on a 30° slope.")]
        public float slideTopSpeed = 2.6f;
        [Tooltip("A slope this steep (degrees) starts a slide from a standstill.")]
        public float slideStartSlope = 12f;
        [Tooltip("How far round (m) the slide reads the hill, so a flight of 0.5 m voxel terraces reads as the slope it makes.")]
        public float slideProbeRadius = 2f;
        [Tooltip("Between terrace steps the slide keeps hold of ground this far (m) below the feet.")]
        public float slideGroundReach = 0.75f;

        bool slideGround;

        [Header("Crest launch")]
        [Tooltip("Sliding this fast (m/s) over a crest whose far side drops away throws you off it.")]
        public float crestMinSpeed = 10f;
        [Tooltip("How far (m) your free flight must clear the ground ahead before the crest lets go of you.")]
        public float crestClearance = 0.6f;

        [Header("Visuals")] public float turnSpeed = 720f;

        CharacterController cc;
        PlayerStats stats;
        ThirdPersonCamera cam;
        Vector3 horizontal;
        float vertical;
        int airJumpsUsed;
        float standHeight;
        Vector3 spawnPoint;
        bool slopeRead;
        Vector3 slopeNormal = Vector3.up;
        float lastGroundedTime = -10f;
        float lastJumpPressTime = -10f;
        float lastBounceTime = -10f;
        Vector3 dashVelocity;
        float dashTimer;
        float dashSteering;
        float dashVertical;
        float dashExitCarry;
        bool dashIgnoresGravity;

        public bool IsGrounded { get; private set; }
        public bool IsSliding { get; private set; }
        public Vector3 Velocity => horizontal + Vector3.up * vertical;
        public float Speed => horizontal.magnitude;
        public float RunSpeed { get; private set; } = 8f;
        public float TerrainSpeedScale { get; set; } = 1f;
        /// <summary>Top slide speed (m/s).</summary>
        public float TopSlideSpeed => RunSpeed * slideTopSpeed;
        /// <summary>How close you are to the sliding top speed, 0..1.</summary>
        public float SpeedRush => Mathf.Clamp01((Speed - RunSpeed * 1.1f) / Mathf.Max(1f, TopSlideSpeed - RunSpeed * 1.1f));
        /// <summary>Rise per metre travelled along the slope under a slide — positive uphill.</summary>
        public float SlopeRise { get; private set; }
        /// <summary>True from a slide's launch off a crest until the controller touches ground again.</summary>
        public bool CrestLaunched { get; private set; }
        /// <summary>Camera-relative direction the move input asks for.</summary>
        public Vector3 WishDirection { get; private set; }
        /// <summary>The wish direction, else where the player faces.</summary>
        public Vector3 AimDirection => WishDirection.sqrMagnitude > 0.01f ? WishDirection.normalized : transform.forward;
        /// <summary>True while a dash is running.</summary>
        public bool IsDashing => dashTimer > 0f;
        /// <summary>True after a midair jump, until grounded or bounced.</summary>
        public bool AirJumped { get; private set; }
        /// <summary>Scales the slide speed down by a 0..1 factor.</summary>
        public void ScaleSlideSpeed(float keep)
        {
            if (IsSliding) horizontal *= Mathf.Clamp01(keep);
        }
        /// <summary>Extra velocity (m/s) added to every move.</summary>
        public Vector3 ExternalDrift { get; set; }
        /// <summary>Push the player by an impulse.</summary>
        public void AddImpulse(Vector3 impulse)
        {
            horizontal += new Vector3(impulse.x, 0, impulse.z);
            // Any falling speed is dropped first, so an upward impulse always lifts the full
            // amount even while falling.
            vertical = Mathf.Max(vertical, 0f) + impulse.y;
        }

        /// <summary>Pogo Heel bounce: rise at least this fast, a jump within <see cref="bounceJumpWindow"/>
        /// still goes off, and the air jumps refill.</summary>
        public void Bounce(float speed)
        {
            vertical = Mathf.Max(vertical, speed);
            airJumpsUsed = 0;
            AirJumped = false;
            lastBounceTime = Time.time;
        }

        /// <summary>Gives back one spent air jump; false if none was spent.</summary>
        public bool RefundAirJump()
        {
            if (airJumpsUsed <= 0) return false;
            airJumpsUsed--;
            return true;
        }

        /// <summary>Springs up with at least a full jump and refunds an air jump.</summary>
        public bool StompBounce()
        {
            float vBounce = Mathf.Sqrt(2f * jumpHeight * -gravity);
            vertical = Mathf.Max(vertical, vBounce);
            return RefundAirJump();
        }
        /// <summary>World height of the bottom of the capsule.</summary>
        public float FeetY => transform.position.y + cc.center.y - cc.height * 0.5f;

        void Awake()
        {
            cc = GetComponent<CharacterController>();
            stats = GetComponent<PlayerStats>();
            standHeight = cc.height;
            spawnPoint = transform.position;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (cam == null && Camera.main != null) cam = Camera.main.GetComponent<ThirdPersonCamera>();

            GameManager gm = GameManager.Instance;
            bool inputLocked = (Coop.Active && gm != null && !gm.IsPlaying) || BuildMoments.Holding;
            Vector2 move = inputLocked ? Vector2.zero : GameInput.Move;
            Vector3 forward = cam != null ? cam.FlatForward : Vector3.forward;
            Vector3 right = cam != null ? cam.FlatRight : Vector3.right;
            Vector3 wish = Vector3.ClampMagnitude(forward * move.y + right * move.x, 1f);
            float runSpeed = stats.Get(StatType.MoveSpeed) * (Time.time < hazardSlowUntil ? 0.65f : 1f) * TerrainSpeedScale;
            WishDirection = wish;
            RunSpeed = runSpeed;

            // between terrace steps a slide keeps hold of ground a little below the feet
            slideGround = IsSliding && IsGrounded && !CrestLaunched && !cc.isGrounded && !Carry.HasValue && !IsDashing
                          && GroundWithin(slideGroundReach);
            // This is cleared only on real contact. Slide-held ground must not end a crest flight,
            // since slideGround already excludes crest flights.
            if (cc.isGrounded) CrestLaunched = false;
            IsGrounded = cc.isGrounded || slideGround;
            if (IsGrounded)
            {
                lastGroundedTime = Time.time;
                airJumpsUsed = 0;
                AirJumped = false;
            }
            if (!inputLocked && GameInput.JumpPressed) lastJumpPressTime = Time.time;

            bool jumped = false;
            if (!Carry.HasValue && Time.time - lastJumpPressTime <= jumpBufferTime)
            {
                // Coyote time needs a non-rising body, so a jump can't be fired again during the
                // lift of the jump it starts.
                bool coyote = Time.time - lastGroundedTime <= coyoteTime && vertical <= 0.1f;
                bool fromBounce = Time.time - lastBounceTime <= bounceJumpWindow;
                int extraJumps = Mathf.RoundToInt(stats.Get(StatType.ExtraJumps));
                if (coyote || fromBounce || airJumpsUsed < extraJumps)
                {
                    if (!coyote && !fromBounce)
                    {
                        airJumpsUsed++;
                        AirJumped = true;
                    }
                    float jumpSpeed = Mathf.Sqrt(2f * jumpHeight * -gravity);
                    // A bounce jump never cuts the bounce's upward speed; other jumps set it
                    // exactly. For jumpHeight 2.4 and gravity -32, the speed is √153.6 ≈ 12.4 m/s.
                    vertical = fromBounce ? Mathf.Max(vertical, jumpSpeed) : jumpSpeed;
                    if (IsSliding && coyote) vertical += Mathf.Max(0f, Speed * SlopeRise); // a slide uphill carries its rise into the jump
                    lastJumpPressTime = -10f;
                    // Clearing these stamps stops the same buffered press or grounded moment from
                    // firing a second jump next frame.
                    lastGroundedTime = -10f;
                    lastBounceTime = -10f;
                    jumped = true;
                    if (IsSliding) SetSliding(false);
                    if (IsDashing) { float jumpVertical = vertical; EndDash(); vertical = jumpVertical; }
                }
            }

            bool slideHeld = !inputLocked && GameInput.SlideHeld;
            if (IsGrounded && !jumped && slideHeld && !IsSliding && !IsDashing && !Carry.HasValue)
            {
                if (horizontal.magnitude >= slideMinSpeed)
                {
                    SetSliding(true);
                    // The boost is capped at runSpeed × slideBoost (8 × 1.35 = 10.8 by default),
                    // but a faster entry speed is never reduced.
                    float boosted = Mathf.Min(horizontal.magnitude * slideBoost, runSpeed * slideBoost);
                    horizontal = horizontal.normalized * Mathf.Max(horizontal.magnitude, boosted);
                }
                else if (ReadHill(out Vector3 startHill) && startHill.y < Mathf.Cos(slideStartSlope * Mathf.Deg2Rad))
                {
                    // steep enough to start from a standstill: set off downhill
                    SetSliding(true);
                    Vector3 downhill = new Vector3(startHill.x, 0f, startHill.z).normalized;
                    // Starting from a standstill gives 0.75 × slideMinSpeed (3 m/s by default)
                    // downhill, or more if already moving that way.
                    horizontal = downhill * Mathf.Max(Vector3.Dot(horizontal, downhill), slideMinSpeed * 0.75f);
                    slopeNormal = startHill;
                    slopeRead = true;
                }
            }
            // The stop speed is half the start speed, so a slide near the threshold doesn't
            // flicker on and off. The speed check applies only when grounded, so a slide may slow
            // in the air.
            if (IsSliding && (!slideHeld || Carry.HasValue || (IsGrounded && horizontal.magnitude < slideMinSpeed * 0.5f)))
                SetSliding(false);

            bool crestLaunch = false;
            if (IsDashing)
            {
                dashTimer -= dt;
                if (dashSteering > 0f && wish.sqrMagnitude > 0.01f && dashVelocity.sqrMagnitude > 0.01f)
                    dashVelocity = Vector3.RotateTowards(dashVelocity, wish.normalized * dashVelocity.magnitude, dashSteering * dt, 0f);
                horizontal = dashVelocity;
                if (dashTimer <= 0f) EndDash();
            }
            else if (IsGrounded && !jumped)
            {
                if (IsSliding)
                {
                    if (ReadHill(out Vector3 hill))
                    {
                        // The normal is smoothed exponentially so terrace steps don't jerk the
                        // slide. At 60 fps it moves about 18% of the way per frame. The first read
                        // after SetSliding snaps straight to the hill.
                        slopeNormal = slopeRead ? Vector3.Slerp(slopeNormal, hill, 1f - Mathf.Exp(-12f * dt)) : hill;
                        slopeRead = true;
                    }
                    Vector3 n = slopeNormal;
                    horizontal += new Vector3(n.x, 0f, n.z) * (slideSlopeAcceleration * dt);
                    float top = TopSlideSpeed;
                    // Drag grows with the square of speed and is zero when stopped. With the
                    // defaults it is max(0, 11 - 2.6) = 8.4 m/s² at top speed, which holds a slide
                    // on a 30° slope near RunSpeed × slideTopSpeed.
                    float drag = Mathf.Max(0f, slideSlopeAcceleration * 0.5f - slideFriction * 0.866f) * horizontal.sqrMagnitude / (top * top);
                    horizontal = Vector3.MoveTowards(horizontal, Vector3.zero, (slideFriction * n.y + drag) * dt);
                    if (wish.sqrMagnitude > 0.01f && horizontal.sqrMagnitude > 0.01f)
                        horizontal = Vector3.RotateTowards(horizontal, wish * horizontal.magnitude, slideSteering * dt, 0f);
                    float slideSpeed = horizontal.magnitude;
                    // This is the rise per metre of slide path. Moving against the normal's flat
                    // part is uphill, and dividing by n.y turns it into a slope gradient. The 0.2
                    // floor keeps near-vertical normals from blowing it up.
                    SlopeRise = slideSpeed > 0.1f ? -(n.x * horizontal.x + n.z * horizontal.z) / (slideSpeed * Mathf.Max(0.2f, n.y)) : 0f;
                    if (slideSpeed >= crestMinSpeed && CrestAhead())
                    {
                        crestLaunch = true;
                        CrestLaunched = true;
                    }
                }
                else
                    horizontal = Vector3.MoveTowards(horizontal, wish * runSpeed, groundAcceleration * dt);
            }
            else
            {
                // In the air, input can steer but can't push past run speed. Speed already gained,
                // from a slide or dash, is kept and not raised.
                float airCap = Mathf.Max(runSpeed, horizontal.magnitude);
                horizontal += wish * airAcceleration * dt;
                horizontal = Vector3.ClampMagnitude(horizontal, airCap);
            }

            Vector3? carry = Carry;
            if (carry.HasValue)
            {
                horizontal = new Vector3(carry.Value.x, 0f, carry.Value.z);
                vertical = carry.Value.y;
            }
            else if (IsDashing && dashIgnoresGravity)
                vertical = dashVertical;
            else if (crestLaunch)
                vertical = Speed * SlopeRise;
            else if (IsSliding && IsGrounded && !jumped && SlopeRise < 0f)
            {
                float follow = Speed * SlopeRise - 1f; // hug the slope on the way down
                // When really touching ground, hold at least -2 so the capsule stays pressed down.
                // Between terrace steps, fall no slower than gravity and no slower than the
                // slope's own drop plus 1 m/s.
                vertical = cc.isGrounded ? Mathf.Min(-2f, follow) : Mathf.Min(follow, vertical + gravity * dt);
            }
            else if (cc.isGrounded && !jumped && vertical < 0f)
                vertical = -2f;
            else
                vertical += gravity * dt;

            CollisionFlags flags = cc.Move((horizontal + Vector3.up * vertical + ExternalDrift) * dt);
            if ((flags & CollisionFlags.Above) != 0 && vertical > 0f) vertical = 0f;
            if ((flags & CollisionFlags.Sides) != 0)
            {
                // The drift is an outside push, not the player's own speed, so it is left out of what
                // is read back.
                Vector3 actual = cc.velocity - ExternalDrift;
                horizontal = new Vector3(actual.x, 0f, actual.z);
                if (IsDashing) dashVelocity = horizontal;
            }

            Vector3 face = IsSliding || IsDashing || carry.HasValue ? horizontal : wish.sqrMagnitude > 0.01f ? wish : Vector3.zero;
            if (face.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face),
                                                              turnSpeed * (carry.HasValue ? 0.3f : 1f) * dt);

            if (transform.position.y < -30f) Respawn();
        }

        /// <summary>Dash overriding movement: flat velocity for a duration, optionally steering toward the input
        /// (radians per second) and, when it ignores gravity, holding its vertical speed while it lasts.</summary>
        public void Dash(Vector3 velocity, float duration, float steering = 0f, bool ignoreGravity = false, float exitCarry = 0.5f)
        {
            if (IsSliding) SetSliding(false);
            dashVelocity = new Vector3(velocity.x, 0f, velocity.z);
            // The 0.01 floor keeps a zero duration from making a dash that IsDashing never
            // reports.
            dashTimer = Mathf.Max(0.01f, duration);
            dashSteering = steering;
            dashIgnoresGravity = ignoreGravity;
            dashVertical = velocity.y;
            dashExitCarry = exitCarry;
            if (!ignoreGravity && velocity.y > 0f)
                vertical = Mathf.Max(vertical, velocity.y);
            horizontal = dashVelocity;
        }
        /// <summary>Cancel any running dash, carrying some of its speed into the next movement.</summary>
        public void EndDash()
        {
            // The guard keeps a second call from wiping horizontal with a zero carry.
            if (dashTimer <= 0f && dashVelocity == Vector3.zero) return;
            dashTimer = 0f;
            horizontal = dashVelocity * dashExitCarry;
            if (dashIgnoresGravity)
                vertical = Mathf.Max(0f, dashVertical * dashExitCarry);
            dashVelocity = Vector3.zero;
        }

        /// <summary>Moves the controller by an offset at once, horizontally first, then vertically.</summary>
        public void Blink(Vector3 offset)
        {
            cc.Move(new Vector3(offset.x, 0f, offset.z));
            cc.Move(Vector3.up * offset.y);
        }

        /// <summary>Where falling below the world puts you back.</summary>
        public void SetCheckpoint(Vector3 point) => spawnPoint = point;

        /// <summary>Puts the body elsewhere, facing the given yaw, and stops all motion.</summary>
        public void Teleport(Vector3 position, float yaw)
        {
            EquipmentCombat.Inventory?.ResetFall();
            hazardSlowUntil = 0f;
            // The CharacterController is switched off for the move because an enabled controller
            // can override a direct position set.
            cc.enabled = false;
            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            cc.enabled = true;
            horizontal = Vector3.zero;
            vertical = 0f;
            dashTimer = 0f;
            dashVelocity = Vector3.zero;
            CrestLaunched = false;
        }

        const float SafeGroundMaxRise = 1.5f;   // a floor this far above feet doesn't count as ground

        static bool GroundHeight(Vector3 p, float feet, out float height)
        {
            if (!Physics.Raycast(new Vector3(p.x, feet + 2f, p.z), Vector3.down, out RaycastHit hit,
                                  12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            { height = feet - 10f; return true; } // over nothing: counts as a deep drop
            height = hit.point.y;
            // A floor 1.5 m or more above the feet is a wall or overhang, not ground, and it makes
            // ReadHill and CrestAhead fail.
            return height < feet + SafeGroundMaxRise;
        }

        /// <summary>True if walkable ground lies within reach below the capsule. Sphere, not ray, so a
        /// gap between tiles doesn't read as no ground.</summary>
        bool GroundWithin(float reach)
        {
            float radius = cc.radius * 0.9f;
            return Physics.SphereCast(transform.position + cc.center, radius, Vector3.down,
                                       out RaycastHit hit, cc.height * 0.5f - radius + reach,
                                       Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.5f;
        }

        void Respawn()
        {
            // Teleport keeps the current yaw. Spawning 2 m up keeps the capsule out of the
            // checkpoint floor.
            Teleport(spawnPoint + Vector3.up * 2f, transform.eulerAngles.y);
            if (TryGetComponent(out PlayerHealth health))
                health.TakeDamage(health.Max * 0.15f); // falling costs
        }

        void SetSliding(bool slide)
        {
            IsSliding = slide;
            slopeRead = false;
            slopeNormal = Vector3.up;
            SlopeRise = 0f;
            float height = slide ? slideHeight : standHeight;
            // This keeps the capsule's bottom at the same height. Shrinking from 2 m to 1 m gives
            // a center of -0.5.
            float shift = (height - standHeight) * 0.5f; // capsule is centered: lower it as it shrinks
            cc.height = height;
            cc.center = new Vector3(0f, shift, 0f);
        }

        /// <summary>The hill's surface normal under you: read from sample points a body-width around, because a slide spans far more than a voxel.</summary>
        bool ReadHill(out Vector3 normal)
        {
            Vector3 at = transform.position;
            float feet = FeetY;
            float r = slideProbeRadius;
            if (GroundHeight(at + new Vector3(r, 0, 0), feet, out float px)
                && GroundHeight(at - new Vector3(r, 0, 0), feet, out float nx)
                && GroundHeight(at + new Vector3(0, 0, r), feet, out float pz)
                && GroundHeight(at - new Vector3(0, 0, r), feet, out float nz)
                && Mathf.Max(Mathf.Abs(px - nx), Mathf.Abs(pz - nz)) < r * 2.4f) // a cliff face in reach means not a slope: don't slide on it
            {
                // Central differences over 2r: the normal tips away from higher ground. With px -
                // nx = 1 at r = 2, the result is (-1, 4, 0) normalised.
                normal = new Vector3(nx - px, 2f * r, nz - pz).normalized;
                return true;
            }
            if (Physics.Raycast(at, Vector3.down, out RaycastHit hit, standHeight, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            { normal = hit.normal; return true; }
            normal = Vector3.up;
            return false;
        }

        /// <summary>True if crossing a crest this fast takes you off it, the ballistic arc clearing the ground ahead.</summary>
        bool CrestAhead()
        {
            float v = Speed;
            float feet = FeetY;
            float vRise = v * SlopeRise;            // the ballistic arc's own rise: leaving a slope carries its rise with it
            // This is called only when Speed ≥ crestMinSpeed, so dividing by v is safe.
            Vector3 unit = horizontal / v;
            for (int step = 1; step <= 2; step++)   // two samples along the arc
            {
                float t = 0.15f * step;
                float rise = vRise * t + 0.5f * gravity * t * t;
                if (!GroundHeight(transform.position + unit * (v * t), feet, out float ground)) return false;
                // The arc must clear ground by 0.3 m at 0.15 s and by 0.6 m at 0.3 s. One sample
                // that hits ground or a wall keeps the slide on the hill.
                if (rise - (ground - feet) < crestClearance * step * 0.5f) return false; // the clearance needed grows the longer you're out
            }
            return true;
        }
    }
}
