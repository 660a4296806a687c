/*
 * Runs one pooled monster from Spawn to Release, advancing it once per frame in Update. Spawn
 * resets every per-life field, registers the body and decides which AI it gets. Update then picks
 * exactly one motion branch (emerging, leap, hurl, stun, dormant, archer, bat, fly or ground
 * chase), snaps the body to the ground, checks contact damage and animates the model. Hits go
 * through TakeDamage, which scales the amount, subtracts health, applies element statuses and
 * calls Die. Die pays out rewards and starts a timed sink that ends in Release, which hands the
 * object back through the stored callback. Network proxies skip the AI and replay buffered host
 * samples instead, and the static events and counters are shared by every instance.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A pooled monster: chases the nearest player, attacks on its species' timeline,
    /// carries element statuses, and topples and sinks into the ground when it dies.
    /// Network proxies and puppets are the same component with their AI switched off.
    /// </summary>
    public class Enemy : MonoBehaviour
    {
        /// <summary>
        /// Bat states. Wheel circles the target, Windup hovers before a dive, Dive flies straight
        /// at a led point, Recover coasts back into the circle, and Leave flies off until the body
        /// despawns.
        /// </summary>
        enum BatMode : byte { Wheel, Windup, Dive, Recover, Leave }

        /// <summary>
        /// Set only by ResetBat. While true, Update routes all motion through UpdateBat instead of
        /// the ground chase.
        /// </summary>
        bool isBat;
        BatMode batMode;
        /// <summary>
        /// batAngle is the orbit bearing in radians around the chase target, batOrbit its radius,
        /// batAlt this bat's own height above the flock's band floor, and batSpin the orbit
        /// direction, +1 or -1.
        /// </summary>
        float batAngle;
        float batOrbit;
        float batAlt;
        float batSpin;
        /// <summary>
        /// batTimer counts seconds inside the current mode. batNextDive is the Time.time before
        /// which no dive is tried. batDiveLeft is the distance still to fly in a dive, and batBob
        /// is a random phase for the height bob.
        /// </summary>
        float batTimer;
        float batNextDive;
        float batDiveLeft;
        float batBob;
        Vector3 batVelocity;
        Vector3 batDiveDir;
        /// <summary>
        /// The Time.time at which the daze sway ends; -1 means no daze has run yet. DazeWobble
        /// returns no rotation once the clock passes it.
        /// </summary>
        float dazeEnd = -1f;
        /// <summary>
        /// Sway tilt in degrees, the turning rate of the sway axis in radians per second, and the
        /// seconds spent fading the sway in at the start and out at the end.
        /// </summary>
        const float DazeSway = 11f;
        const float DazeSwaySpeed = 7f;
        const float DazeFade = 0.2f;

        /// <summary>
        /// Written only when a new daze begins, not when a running one is extended, so the sway
        /// phase carries on without a jump.
        /// </summary>
        float dazeStart;
        /// <summary>
        /// Created on the first Daze and reused by every later daze of this component.
        /// </summary>
        DazeStars dazeStars;

        public bool IsBat => isBat;

        /// <summary>
        /// Windup and Dive are the two modes that hold a dive slot claimed from BatFlock. BatLeave,
        /// Die and Release use this to hand the slot back.
        /// </summary>
        public bool IsBatDiving => isBat && (batMode == BatMode.Windup || batMode == BatMode.Dive);

        public bool IsBatLeaving => isBat && batMode == BatMode.Leave;

        /// <summary>
        /// Bat AI goes only to non-puppet, non-proxy bodies whose definition is a flying Bat model.
        /// It relies on Spawn having already run BeginLifeNet (for IsNetProxy) and set groundY. The
        /// first dive is 1.5 to 3 s away, the orbit is 5 to 11 units wide, the extra altitude is 0
        /// to 3.2, and the bob phase is random.
        /// </summary>
        void ResetBat(EnemyDefinition def, bool puppet)
        {
            isBat = !puppet && !IsNetProxy && def.model == EnemyModel.Bat && def.flying;
            if (!isBat) return;
            batMode = BatMode.Wheel;
            batVelocity = Vector3.zero;
            batTimer = 0f;
            batNextDive = Time.time + UnityEngine.Random.Range(1.5f, 3f);
            batOrbit = UnityEngine.Random.Range(5f, 11f);
            batAlt = UnityEngine.Random.Range(0f, 3.2f);
            // An 85% chance to orbit one way and 15% to orbit the other, so most of a flock
            // circles together.
            batSpin = UnityEngine.Random.value < 0.85f ? 1f : -1f;
            batBob = UnityEngine.Random.value * 10f;
            Vector3 pos = transform.position;
            // The bearing from the player to the spawn point becomes the start angle, so the bat
            // joins its orbit near where it appeared. With no player the angle is atan2(1, 0), a
            // quarter turn.
            Vector3 from = Player.Instance != null ? pos - Player.Instance.Position : Vector3.forward;
            batAngle = Mathf.Atan2(from.z, from.x);
            // Lifts a bat spawned low up to at least its band, but never pushes a higher one down.
            pos.y = Mathf.Max(pos.y, groundY + BatFlock.BandFloor + batAlt);
            transform.position = pos;
        }

        /// <summary>
        /// Does nothing for non-bats, dead bodies or a bat already leaving. A bat caught in Windup
        /// or Dive first gives its dive slot back. Clearing attackTime ends the attack pose, and
        /// Leave mode despawns the bat 4 s later inside UpdateBat.
        /// </summary>
        public void BatLeave()
        {
            if (!isBat || !IsAlive || batMode == BatMode.Leave) return;
            if (batMode == BatMode.Windup || batMode == BatMode.Dive) BatFlock.DiveDone();
            batMode = BatMode.Leave;
            batTimer = 0f;
            attackTime = -1f;
        }

        /// <summary>True when the bat left the arena and was despawned.</summary>
        bool UpdateBat(ref Vector3 pos, PlayerTarget chase, float dt)
        {
            // The flock's shared reading of the chase target. This method uses its Ground, Hunted,
            // AirJumped, Sheltered and Airborne values.
            var sky = BatFlock.Sky(chase);
            Vector3 target = chase.Position;
            // Cruise speed: 8% less per snare stack, then scaled by (1 - slowAmount) while slowed.
            // For example, Speed 6 with 2 stacks and a 0.3 slow gives 6 × 0.84 × 0.7 = 3.53.
            float move = Speed * (1f - 0.08f * SnareStacks) * (slowTimer > 0f ? 1f - slowAmount : 1f);

            // The ground probe runs on one frame in four. frameOffset (0 to 3) staggers it, so
            // bodies spawned together don't all cast on the same frame. Between probes, groundY
            // keeps its last value.
            if (((Time.frameCount + frameOffset) & 3) == 0 && Physics.Raycast(pos, Vector3.down, out var gh, 60f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                groundY = gh.point.y;

            switch (batMode)
            {
                case BatMode.Wheel:
                case BatMode.Recover:
                {
                    // Turns a linear speed of 0.7 × move along the circle into radians. With move
                    // 5 and orbit 10 the bat turns 0.35 rad per second.
                    batAngle += batSpin * move * 0.7f / batOrbit * dt;
                    // The flying band: ground under the target, plus the flock's floor, plus this
                    // bat's altitude, plus a ±0.4 sine bob at 0.9 rad/s.
                    float band = sky.Ground + BatFlock.BandFloor + batAlt + Mathf.Sin(Time.time * 0.9f + batBob) * 0.4f;
                    // When the target is hunted, the height moves halfway from the band toward a
                    // point just under the target, so circling bats drop toward it.
                    float alt = sky.Hunted ? Mathf.Lerp(band, target.y - 1.2f + batAlt * 0.5f, 0.5f) : band;
                    // Whatever the band says, the bat stays at least 1.8 above its own probed
                    // ground.
                    alt = Mathf.Max(alt, groundY + 1.8f);
                    Vector3 aim = new Vector3(target.x + Mathf.Cos(batAngle) * batOrbit, alt,
                                              target.z + Mathf.Sin(batAngle) * batOrbit) - pos;
                    // Steering is proportional, at 2.2 × the offset to the orbit point. It is
                    // capped at 1.15 × move, or 1.8 × move when the point is more than 8 units
                    // away (squared 64), so a far bat catches up faster.
                    Vector3 want = Vector3.ClampMagnitude(aim * 2.2f, move * (aim.sqrMagnitude > 64f ? 1.8f : 1.15f));
                    // Velocity changes by at most 20 units/s per second, so turns and stops are
                    // smooth.
                    batVelocity = Vector3.MoveTowards(batVelocity, want, 20f * dt);
                    if (batMode == BatMode.Recover)
                    {
                        batTimer += dt;
                        // Recover plays the last part of the attack pose: attackTime rises from
                        // 0.65 to 1 over 0.6 s, then returns to -1 as the bat goes back to Wheel.
                        attackTime = Mathf.Lerp(0.65f, 1f, batTimer / 0.6f);
                        if (batTimer >= 0.6f)
                        {
                            batMode = BatMode.Wheel;
                            attackTime = -1f;
                        }
                    }
                    else if (sky.Hunted && !Emerging && Time.time >= batNextDive)
                    {
                        // A dive is tried only between 3 and 18 units from the target, and only
                        // when BatFlock grants a slot. If no slot is free, batNextDive stays in
                        // the past and the bat tries again next frame.
                        float distance = (target - pos).magnitude;
                        if (distance < 18f && distance > 3f && BatFlock.TryClaimDive())
                        {
                            batMode = BatMode.Windup;
                            batTimer = 0f;
                            // attackTime 0 starts the species' attack timeline. Windup then drives
                            // it up to 0.35.
                            attackTime = 0f;
                            species.OnAttack(this);
                        }
                    }
                    break;
                }
                case BatMode.Windup:
                    // The target is no longer in the air or has taken shelter: the windup is
                    // called off, the slot is returned and the next try waits 1 to 2 s.
                    if (!sky.AirJumped || sky.Sheltered)
                    {
                        batMode = BatMode.Wheel;
                        attackTime = -1f;
                        batNextDive = Time.time + UnityEngine.Random.Range(1f, 2f);
                        BatFlock.DiveDone();
                    }
                    else
                    {
                        batTimer += dt;
                        // During the windup the bat brakes hard, at 26 per second, toward a slow
                        // upward drift of 0.6.
                        batVelocity = Vector3.MoveTowards(batVelocity, Vector3.up * 0.6f, 26f * dt);
                        // attackTime rises from 0 to 0.35 over the 0.7 s windup.
                        attackTime = 0.35f * Mathf.Clamp01(batTimer / 0.7f);
                        if (batTimer >= 0.7f)
                        {
                            // The base dive speed of 13 is scaled by this body's Speed over its
                            // definition's speed, so spawn and Empower multipliers carry into the
                            // dive. For example, Speed 6.6 with a definition speed of 6 dives at
                            // 14.3. The 0.1 floor guards against a zero definition speed.
                            float diveSpeed = 13f * Speed / Mathf.Max(0.1f, Definition.speed);
                            // Aims at BatFlock.Lead's point for a lead time equal to the
                            // straight-line travel time at dive speed.
                            Vector3 d = BatFlock.Lead(chase, (target - pos).magnitude / diveSpeed) - pos;
                            // When the aim point is closer than 0.1 there is no usable direction,
                            // so the bat dives along its facing.
                            batDiveDir = d.sqrMagnitude > 0.01f ? d.normalized : transform.forward;
                            // The dive runs 4 units past the aim point, so it carries through the
                            // target instead of stopping short of it.
                            batDiveLeft = d.magnitude + 4f;
                            batMode = BatMode.Dive;
                            batTimer = 0f;
                            if (NearPlayer(22f))
                                Sfx.Play(SfxId.Whoosh, 0.18f, UnityEngine.Random.Range(1.4f, 1.7f), 0.06f);
                        }
                    }
                    break;
                case BatMode.Dive:
                {
                    // Recomputed each frame so a slow applied mid-dive takes effect. Snare stacks
                    // don't enter the dive speed.
                    float diveSpeed = 13f * Speed / Mathf.Max(0.1f, Definition.speed) * (slowTimer > 0f ? 1f - slowAmount : 1f);
                    batVelocity = batDiveDir * diveSpeed;
                    batDiveLeft -= diveSpeed * dt;
                    batTimer += dt;
                    // attackTime moves from 0.35 to 0.65 across the dive's 1.5 s limit.
                    attackTime = 0.35f + 0.3f * Mathf.Clamp01(batTimer / 1.5f);
                    // The target landed and walked off: a dive at a grounded player ends early.
                    bool lost = !sky.Airborne && (target - pos).sqrMagnitude > 4f;
                    // The dive ends when its distance is used up, after 1.5 s, when it comes
                    // within 0.7 of the ground, or when the target is lost. Each case returns the
                    // slot and waits 2.5 to 4.5 s before the next dive.
                    if (batDiveLeft <= 0f || batTimer >= 1.5f || pos.y < groundY + 0.7f || lost)
                    {
                        batMode = BatMode.Recover;
                        batTimer = 0f;
                        attackTime = 0.65f;
                        batNextDive = Time.time + UnityEngine.Random.Range(2.5f, 4.5f);
                        BatFlock.DiveDone();
                        // After a lost target the bat keeps half its speed and turns any downward
                        // motion upward. After nearly hitting the ground it bounces up at 30% of
                        // its vertical speed.
                        if (lost)
                            batVelocity = new Vector3(batVelocity.x * 0.5f, Mathf.Abs(batVelocity.y) * 0.5f, batVelocity.z * 0.5f);
                        else if (pos.y < groundY + 0.7f)
                            batVelocity.y = Mathf.Abs(batVelocity.y) * 0.3f;
                    }
                    break;
                }
                case BatMode.Leave:
                {
                    batTimer += dt;
                    // Flies horizontally away from the target at 1.6 × move while climbing at 0.6
                    // × move. When standing right on the target it leaves along its facing.
                    Vector3 away = pos - target;
                    away.y = 0f;
                    away = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
                    batVelocity = Vector3.MoveTowards(batVelocity, away * move * 1.6f + Vector3.up * move * 0.6f, 20f * dt);
                    // After 4 s the bat is despawned into the pool. Returning true tells Update to
                    // touch this body no further this frame.
                    if (batTimer >= 4f)
                    {
                        Despawn();
                        return true;
                    }
                    break;
                }
            }

            Vector3 push = Vector3.zero;
            // Separation is skipped during a dive so the bat holds its line. Each overlapping
            // neighbour pushes with a weight of (want - d) / want: 0 at touching distance, near 1
            // when the two almost coincide. Exact overlap gets a random direction.
            if (batMode != BatMode.Dive)
            {
                EnemyRegistry.Query(pos, Radius * 2f + 0.4f, neighbours, includePuppets: false);
                foreach (var other in neighbours)
                {
                    if (other == this) continue;
                    Vector3 away = pos - other.Position;
                    float d = away.magnitude;
                    float want = Radius + other.Radius + 0.4f;
                    if (d < 0.001f) push += UnityEngine.Random.onUnitSphere;
                    else if (d < want) push += away / d * ((want - d) / want);
                }
            }

            // Separation is scaled by move so it stays in proportion to flying speed. Knockback
            // from hits is added on top.
            pos += (batVelocity + push * move + knockback) * dt;
            // The bat faces its horizontal motion, turning at up to 720 degrees per second. While
            // hovering almost still it keeps its rotation.
            Vector3 face = new Vector3(batVelocity.x, 0f, batVelocity.z);
            if (face.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), 720f * dt);
            return false;
        }

        /// <summary>
        /// Used in contact damage: a flier doesn't hurt a target whose feet are at or above its
        /// centre.
        /// </summary>
        bool FeetAbove(PlayerTarget chase) => BatFlock.Feet(chase) >= Position.y;

        /// <summary>
        /// A bat outside Dive never deals contact damage to a target that isn't airborne.
        /// </summary>
        bool BatSparesGrounded(PlayerTarget chase)
            => isBat && batMode != BatMode.Dive && !BatFlock.Sky(chase).Airborne;

        /// <summary>
        /// Both the cap and current health scale by the factor, so 50/100 with factor 2 becomes
        /// 100/200. Zero or negative factors and dead bodies are ignored.
        /// </summary>
        public void ScaleMaxHealth(float factor)
        {
            if (!IsAlive || factor <= 0f) return;
            MaxHealth *= factor;
            Health = Mathf.Min(MaxHealth, Health * factor);
        }

        /// <summary>A stun with a visible daze: stars overhead and a swaying body.</summary>
        public void Daze(float seconds)
        {
            // The daze shows only if Stun really set a timer. Stun applies the boss and elite
            // reductions.
            if (!IsAlive || Emerging) return;
            Stun(seconds);
            if (stunTimer <= 0f) return;
            // A new daze starts its phase now. A daze that is still running keeps its start, so
            // its sway doesn't jump.
            if (Time.time >= dazeEnd) dazeStart = Time.time;
            // The end only moves later, so a shorter stun never cuts a longer daze short.
            dazeEnd = Mathf.Max(dazeEnd, Time.time + stunTimer);
            if (dazeStars == null) dazeStars = DazeStars.Make(transform);
            dazeStars.Show(this, HalfHeight + 0.35f);
        }

        public float DazeEnd => dazeEnd;

        Quaternion DazeWobble()
        {
            // The sway fades in over DazeFade from the start and out over DazeFade before the end,
            // and the smaller of the two fades wins. The tilt axis turns around the vertical at
            // DazeSwaySpeed, and a yaw of up to 14 degrees rocks at half that rate. For example,
            // 0.1 s in, the fade is 0.5 and the tilt is 5.5 degrees.
            float now = Time.time;
            if (now >= dazeEnd || !IsAlive) return Quaternion.identity;
            // The stun was cleared early, so the daze ends at once and the body stops swaying.
            if (stunTimer <= 0f)
            {
                dazeEnd = now;
                return Quaternion.identity;
            }
            float fade = Mathf.Min(Mathf.Clamp01((now - dazeStart) / DazeFade), Mathf.Clamp01((dazeEnd - now) / DazeFade));
            float phase = (now - dazeStart) * DazeSwaySpeed;
            Vector3 axis = new Vector3(Mathf.Cos(phase), 0f, Mathf.Sin(phase));
            return Quaternion.AngleAxis(DazeSway * fade, axis) * Quaternion.Euler(0f, Mathf.Sin(phase * 0.5f) * 14f * fade, 0f);
        }

        /// <summary>
        /// While Dormant, Update calls UpdateDormant instead of any AI, and TakeDamage returns
        /// before doing anything. Asleep stops even the turning in UpdateDormant.
        /// </summary>
        public bool Dormant { get; set; }
        public bool Asleep { get; set; }

        public void Heal(float amount)
        {
            // Capped at MaxHealth. Dead bodies and zero or negative amounts are ignored.
            if (!IsAlive || amount <= 0f) return;
            Health = Mathf.Min(MaxHealth, Health + amount);
        }

        /// <summary>
        /// The multipliers apply to whatever the values are now, so two calls with 1.5 give 2.25
        /// times the speed.
        /// </summary>
        public void Empower(float speedMult, float damageMult)
        {
            Speed *= speedMult;
            Damage *= damageMult;
        }

        public void Warp(Vector3 ground)
        {
            // Cancels climbing, leaping and knockback so no motion carries across the teleport.
            // Fliers are placed 2.5 above the ground, as Spawn places them. Resetting lastPos
            // keeps the velocity estimate from reading the jump as speed.
            if (!IsAlive) return;
            climbing = climbMantle = false;
            leapDuration = 0f;
            knockback = Vector3.zero;
            groundY = ground.y;
            transform.position = ground + Vector3.up * (HalfHeight + (Definition.flying ? 2.5f : 0f));
            lastPos = transform.position;
        }

        // --- Crawler leap --------------------------------------------------
        // The body arcs between two ground points on one clock.
        Vector3 leapFrom;
        Vector3 leapTo;
        float leapTime;
        /// <summary>
        /// A positive leapDuration marks a leap in progress. UpdateLeap sets it back to 0 when the
        /// arc completes.
        /// </summary>
        float leapDuration;
        float leapApex;

        public bool IsLeaping => leapDuration > 0f;

        /// <summary>Scripted arc between ground points. Ignored for fliers and archers.</summary>
        public void LeapTo(Vector3 ground, float seconds, float apex)
        {
            // Proxies and puppets are moved by others, and archers and fliers have their own
            // motion, so a leap is refused for all of them, as is a non-positive duration.
            if (!IsAlive || IsNetProxy || IsPuppet || archer != null || Definition.flying || seconds <= 0f)
                return;
            climbing = climbMantle = false;
            knockback = Vector3.zero;
            // Clearing hurlTimer cancels any throw, so Update's leap branch runs instead of the
            // hurl branch.
            hurlTimer = 0f;
            // The arc starts from the current feet, not the body centre. UpdateLeap adds
            // HalfHeight back.
            leapFrom = FeetPosition;
            leapTo = ground;
            leapApex = apex;
            leapTime = 0f;
            leapDuration = seconds;
        }

        void UpdateLeap(ref Vector3 pos, float dt)
        {
            leapTime += dt;
            // u runs from 0 to 1 over the leap. Height is the straight interpolation plus 4 × apex
            // × u × (1 - u), which peaks at exactly apex when u is 0.5. With apex 2 and u 0.25 it
            // adds 1.5.
            float u = Mathf.Clamp01(leapTime / leapDuration);
            Vector3 p = Vector3.Lerp(leapFrom, leapTo, u);
            p.y += 4f * leapApex * u * (1f - u);
            knockback = Vector3.zero;
            Vector3 flat = leapTo - leapFrom;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation, Quaternion.LookRotation(flat), 360f * dt);
            if (u >= 1f)
                leapDuration = 0f;
            // groundY follows the arc so FeetPosition and later reads stay true. Update skips its
            // ground probe while leaping.
            groundY = p.y;
            pos = p + Vector3.up * HalfHeight;
        }

        /// <summary>Back in the open at the given spot; the emerge animation plays again.</summary>
        public void Resurface(Vector3 ground)
        {
            if (!IsAlive) return;
            Warp(ground);
            // Cancels any attack in progress.
            attackTime = -1f;
            spawnTime = 0f; // emerge animation plays again
        }

        public void SkipEmerge()
        {
            if (!IsAlive || !Emerging) return;
            // Setting spawnTime to SpawnDuration makes Emerging false at once. OnSpawned is called
            // here, and Update won't call it again because it only checks while Emerging.
            spawnTime = species.SpawnDuration;
            species.OnSpawned(this);
            PlaceVisual();
        }

        /// <summary>Swap the body's material.</summary>
        public void SetSkin(Material material)
        {
            if (material == null) return;
            baseMaterial = material;
            // During a hit flash the white material stays in place. The new skin appears when the
            // flash timer runs out and baseMaterial is restored.
            if (flashTimer <= 0f) rend.sharedMaterial = material;
        }

        /// <summary>Stand where the arena put it and watch.</summary>
        void UpdateDormant(Vector3 target, float dt)
        {
            // Any knockback is dropped, so a dormant body never drifts.
            knockback = Vector3.zero;
            if (Asleep) return;
            // Turn in place toward the target.
            Vector3 look = target - transform.position;
            look.y = 0f;
            // Turns toward targets within 40 units (1600 is 40 squared), at a slow 45 degrees per
            // second.
            if (look.sqrMagnitude > 0.01f && look.sqrMagnitude < 1600f)
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation, Quaternion.LookRotation(look), 45f * dt);
        }

        public BossFight Fight { get; private set; }

        public bool IsLairBoss { get; set; }

        /// <summary>Side boss = warden or lair boss.</summary>
        public bool IsSideBoss => IsWarden || IsLairBoss;

        public bool IsEmerging => Emerging;

        public void BeginFight(BossFight fight)
        {
            // Unbinds any previous fight first, so a body is bound to at most one fight.
            EndFight();
            if (fight == null || !IsAlive) return;
            // A scripted fight replaces the campaign attack, and Update then takes heading, pace
            // and pathfinding from the fight.
            if (campaignAttack != null) campaignAttack.enabled = false;
            attackTime = -1f;
            Fight = fight;
            fight.Bind(this);
        }

        void EndFight()
        {
            if (Fight == null) return;
            // Fight is cleared before Unbind, so anything Unbind calls back into sees no fight.
            var fight = Fight;
            Fight = null;
            fight.Unbind();
        }

        /// <summary>
        /// Fly state. flyHit records that the current bonk landed, flySpat that the retch has
        /// fired, and flyChained that the next attack is a quick follow-up.
        /// </summary>
        bool isFly;
        bool flyHit;
        bool flySpat;
        bool flyChained;
        FlyMode flyMode;
        /// <summary>
        /// flyTimer counts seconds in the current mode. flyNextAttack is the earliest Time.time for
        /// a new attack. flyRetarget counts down to the next wander change, and flyAngle, flyRange
        /// and flyHeight place the hover point around the target.
        /// </summary>
        float flyTimer;
        float flyNextAttack;
        float flyRetarget;
        float flyAngle;
        float flyRange;
        float flyHeight;
        float flyDashLeft;
        float flyDashTime;
        float flyRubTime;
        Vector3 flyVelocity;
        Vector3 flyDash;

        /// <summary>
        /// Buzz wanders around the target, Rub is the bonk windup, Bonk is the dash, Rebound is the
        /// recoil after it, and Retch covers both the spit windup and the recovery after it.
        /// </summary>
        enum FlyMode : byte { Buzz, Rub, Bonk, Rebound, Retch }

        public bool IsFly => isFly;

        /// <summary>Rubbing its hands or winding up the spit.</summary>
        public bool IsFlyWindingUp => isFly && (flyMode == FlyMode.Rub || (flyMode == FlyMode.Retch && !flySpat));

        /// <summary>
        /// Rub counts as well as Bonk, so anything reading this sees the bonk from the start of the
        /// windup.
        /// </summary>
        public bool IsFlyBonking => isFly && (flyMode == FlyMode.Rub || flyMode == FlyMode.Bonk);

        public bool IsFlySpitting => isFly && flyMode == FlyMode.Retch;

        public bool IsFlyDashing => isFly && flyMode == FlyMode.Bonk;

        public Vector3 FlyVelocity => flyVelocity;

        void ResetFly(EnemyDefinition def, bool puppet)
        {
            // Same gating as ResetBat, for the Housefly model. The first attack comes 1.2 to 2.6 s
            // after spawn.
            isFly = !puppet && !IsNetProxy && def.model == EnemyModel.Housefly && def.flying;
            if (!isFly) return;
            flyMode = FlyMode.Buzz;
            flyVelocity = Vector3.zero;
            flyTimer = flyRetarget = 0f;
            flyNextAttack = Time.time + UnityEngine.Random.Range(1.2f, 2.6f);
            flyRange = UnityEngine.Random.Range(FlySwarm.HoverMin, FlySwarm.HoverMax);
            flyHeight = UnityEngine.Random.Range(FlySwarm.HoverLow, FlySwarm.HoverHigh);
            flyChained = false;
            // Keep the spawn bearing, so same-frame flies fan out instead of stacking.
            Vector3 from = Player.Instance != null ? transform.position - Player.Instance.Position : Vector3.forward;
            flyAngle = Mathf.Atan2(from.z, from.x);
        }

        void UpdateFly(ref Vector3 pos, PlayerTarget chase, float dt)
        {
            Vector3 target = chase.Position;
            // Same cruise formula as the bat: 8% off per snare stack, then the slow factor.
            float move = Speed * (1f - 0.08f * SnareStacks) * (slowTimer > 0 ? 1f - slowAmount : 1f);
            var sky = BatFlock.Sky(chase);

            // A shorter 30-unit ground probe, again on one frame in four, staggered by
            // frameOffset.
            if (((Time.frameCount + frameOffset) & 3) == 0 && Physics.Raycast(pos, Vector3.down, out var gh, 30f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                groundY = gh.point.y;

            // The default facing is toward the target. The modes below override it or use it as
            // the direction to back away from.
            Vector3 steer = target - pos;
            switch (flyMode)
            {
                case FlyMode.Buzz:
                {
                    // A wander around the target: short hops with pauses between.
                    var horizontalDistance = new Vector2(target.x - pos.x, target.z - pos.z).magnitude;
                    // Every 0.22 to 0.75 s the wander point moves: the angle shifts by up to 0.8
                    // rad, or by up to 2.4 rad with a 20% chance when the target is within 12
                    // units horizontally. The range is jittered within the swarm's limits and the
                    // height is rerolled.
                    flyRetarget -= dt;
                    if (flyRetarget <= 0f)
                    {
                        flyRetarget = UnityEngine.Random.Range(0.22f, 0.75f);
                        // When the player closes in, sometimes swing wide.
                        flyAngle += UnityEngine.Random.Range(-1f, 1f) * (horizontalDistance < 12f && UnityEngine.Random.value < 0.2f ? 2.4f : 0.8f);
                        flyRange = Mathf.Clamp(flyRange + UnityEngine.Random.Range(-1.5f, 1.5f), FlySwarm.HoverMin, FlySwarm.HoverMax);
                        flyHeight = UnityEngine.Random.Range(FlySwarm.HoverLow, FlySwarm.HoverHigh);
                    }
                    // Hover height is the ground under the target, plus this fly's height, plus
                    // half of however far the target stands above that ground.
                    float flow = sky.Ground + flyHeight + Mathf.Max(0f, sky.Height) * 0.5f;
                    Vector3 aim = new Vector3(target.x + Mathf.Cos(flyAngle) * flyRange, flow,
                                              target.z + Mathf.Sin(flyAngle) * flyRange) - pos;
                    // Steering is 3 × the offset, capped at 1.2 × move, or 1.5 × move beyond 10
                    // units (squared 100).
                    Vector3 want = Vector3.ClampMagnitude(aim * 3f, move * (aim.sqrMagnitude > 100f ? 1.5f : 1.2f));
                    flyVelocity = Vector3.MoveTowards(flyVelocity, want, FlySwarm.Accel * dt);
                    // Beyond 9 units horizontally the fly faces where it is going rather than the
                    // target.
                    if (horizontalDistance > 9f) steer = flyVelocity;
                    if (!Emerging && Time.time >= flyNextAttack)
                    {
                        // Choosing an attack. Spit is wanted inside the spit band when the target
                        // is out of bonk range, or 40% of the time when it is also in bonk range.
                        // A chained fly in range always bonks. If BatFlock-style claims on
                        // FlySwarm fail for both, the fly waits 0.3 to 0.8 s. Any chain is used up
                        // by this choice.
                        float chaseDistance = (target - pos).magnitude;
                        bool closeEnough = chaseDistance < FlySwarm.BonkRange;
                        bool spitRange = chaseDistance > FlySwarm.SpitMin && chaseDistance < FlySwarm.SpitRange;
                        bool wantSpit = spitRange && (!closeEnough || UnityEngine.Random.value < 0.4f);
                        if (flyChained && closeEnough) wantSpit = false; // a chained fly goes straight for the bonk
                        if (wantSpit && FlySwarm.TryClaimSpit()) BeginFlyRetch();
                        else if (closeEnough && FlySwarm.TryClaimBonk()) BeginFlyRub(flyChained ? FlySwarm.ChainRubTime : FlySwarm.RubTime);
                        else flyNextAttack = Time.time + UnityEngine.Random.Range(0.3f, 0.8f);
                        flyChained = false;
                    }
                    break;
                }
                case FlyMode.Rub:
                {
                    // Backs off and rubs its hands; the dash comes when the rub ends.
                    flyTimer += dt;
                    // While rubbing, the fly drifts up and away from the target at 0.4, the
                    // visible tell before the dash.
                    flyVelocity = Vector3.MoveTowards(flyVelocity,
                        Vector3.up * 0.25f - steer.normalized * 0.4f, 24f * dt);
                    // attackTime rises from 0 to 0.35 over the rub.
                    attackTime = 0.35f * Mathf.Clamp01(flyTimer / flyRubTime);
                    if (flyTimer >= flyRubTime)
                    {
                        // Dash speed scales with Speed over the definition's speed, as the bat's
                        // dive does.
                        float dashSpeed = FlySwarm.DashSpeed * Speed / Mathf.Max(0.1f, Definition.speed);
                        // Leads the target by half of the straight-line travel time and aims 0.25
                        // above its position.
                        Vector3 d = BatFlock.Lead(chase, (target - pos).magnitude / dashSpeed * 0.5f)
                                  + Vector3.up * 0.25f - pos;
                        flyDash = d.sqrMagnitude > 0.01f ? d.normalized : transform.forward;
                        flyDashLeft = d.magnitude + FlySwarm.Overshoot; // overshoot so the contact sphere finds you
                        // The dash is timed from its distance and speed, never under 0.15 s. Bonk
                        // allows it 0.3 s beyond that.
                        flyDashTime = Mathf.Max(0.15f, flyDashLeft / dashSpeed);
                        flyMode = FlyMode.Bonk;
                        flyTimer = 0f;
                        flyHit = false;
                        // FlyNear gives a 0 to 1 loudness from distance to the local player. At 0
                        // no sound is played.
                        float dashNear = FlyNear(24f);
                        if (dashNear > 0f) Sfx.Play(SfxId.FlyZip, 0.45f * dashNear,
                            UnityEngine.Random.Range(1.15f, 1.3f), 0.05f);
                    }
                    break;
                }
                case FlyMode.Bonk:
                {
                    // The dash keeps one fixed direction. Only its speed is recomputed, so a new
                    // slow takes effect mid-dash.
                    float dashSpeed = FlySwarm.DashSpeed * Speed / Mathf.Max(0.1f, Definition.speed) * (slowTimer > 0 ? 1f - slowAmount : 1f);
                    flyVelocity = flyDash * dashSpeed;
                    flyDashLeft -= dashSpeed * dt;
                    flyTimer += dt;
                    steer = flyDash;
                    // attackTime runs from 0.35 to 0.65 across the planned dash time.
                    attackTime = 0.35f + 0.3f * Mathf.Clamp01(flyTimer / flyDashTime);

                    // The first valid player whose point 0.3 above their position lies within both
                    // radii plus 0.15 takes Damage. flyHit then ends the dash, so one dash hurts
                    // at most one player.
                    foreach (var candidate in PlayerTargets.All)
                    {
                        if (!candidate.Valid) continue;
                        Vector3 cp = candidate.Position + Vector3.up * 0.3f;
                        float hit = Radius + candidate.HitRadius + 0.15f;
                        if ((cp - pos).sqrMagnitude <= hit * hit)
                        {
                            candidate.Hurt(Damage, this);
                            flyHit = true;
                            FlyBonked(cp);
                            break;
                        }
                    }
                    // The dash ends on a hit, when the distance is used up, 0.3 s past the planned
                    // time, within 0.5 of the ground, or with a wall inside this frame's travel
                    // plus the body's radius.
                    if (flyHit || flyDashLeft <= 0f || flyTimer > flyDashTime + 0.3f
                        || pos.y < groundY + 0.5f || FlyWallAhead(pos, flyDash, dashSpeed * dt + Radius))
                    {
                        flyMode = FlyMode.Rebound;
                        flyTimer = 0f;
                        // A hit bounces the fly back at 7 and up at 3. A miss lets it coast on at
                        // 2.5 along the dash.
                        flyVelocity = flyHit ? -flyDash * 7f + Vector3.up * 3f : flyDash * 2.5f;
                    }
                    break;
                }
                case FlyMode.Rebound:
                    flyTimer += dt;
                    // The fly brakes to a stop at 12 per second, and after a hit it faces away
                    // along its bounce.
                    flyVelocity = Vector3.MoveTowards(flyVelocity, Vector3.zero, 12f * dt);
                    steer = flyHit ? -flyVelocity + steer * 0.1f : steer;
                    // attackTime covers the last part of the pose, 0.65 to 1, over ReboundTime.
                    attackTime = 0.65f + 0.35f * Mathf.Clamp01(flyTimer / FlySwarm.ReboundTime);
                    if (flyTimer >= FlySwarm.ReboundTime)
                    {
                        // A landed hit can chain into a quick second bonk.
                        flyChained = flyHit && UnityEngine.Random.value < FlySwarm.ChainChance;
                        flyMode = FlyMode.Buzz;
                        attackTime = -1f;
                        flyNextAttack = Time.time + (flyChained
                            ? 0.1f
                            : UnityEngine.Random.Range(2.8f, 4.5f));
                        flyRetarget = 0f;
                    }
                    break;
                case FlyMode.Retch:
                    flyTimer += dt;
                    if (!flySpat)
                    {
                        // Backs off while winding up: the same visible tell as the bonk.
                        flyVelocity = Vector3.MoveTowards(flyVelocity,
                            -steer.normalized * 0.8f + Vector3.up * 0.3f, 20f * dt);
                        // The spit windup runs attackTime up to 0.5 while the fly backs off at
                        // 0.8.
                        attackTime = 0.5f * Mathf.Clamp01(flyTimer / FlySwarm.RetchTime);
                        if (flyTimer >= FlySwarm.RetchTime)
                        {
                            flySpat = true;
                            flyTimer = 0f;
                            // The mouth sits ahead of and below the body, scaled by the body's
                            // size.
                            Vector3 mouth = pos + transform.forward * (0.55f * grow)
                                          + Vector3.down * (0.2f * grow);
                            // Flight time is the distance at 8 units per second, clamped to 0.6 to
                            // 1.4 s. For example, 12 units gives 1.5, clamped to 1.4.
                            float flight = Mathf.Clamp((target - mouth).magnitude / 8f, 0.6f, 1.4f);
                            // The landing mark leads the target by 60% of the flight time and sits
                            // on the target's ground plus 0.6.
                            Vector3 mark = BatFlock.Lead(chase, flight * 0.6f);
                            mark.y = sky.Ground + 0.6f;
                            // The spit carries SpitDamageShare of the fly's Damage.
                            FlyVomit.Spit(this, mouth, mark, flight, Damage * FlySwarm.SpitDamageShare);
                            flyVelocity -= steer.normalized * 2.2f; // recoil off the spit
                            float spatNear = FlyNear(30f);
                            if (spatNear > 0f) Sfx.Play(SfxId.FlySpew, 0.55f * spatNear,
                                UnityEngine.Random.Range(0.9f, 1.1f), 0.04f);
                        }
                    }
                    else
                    {
                        // After spitting, the fly drifts to a stop while attackTime finishes from
                        // 0.5 to 1 over SpewRecover.
                        flyVelocity = Vector3.MoveTowards(flyVelocity, Vector3.zero, 8f * dt);
                        attackTime = 0.5f + 0.5f * Mathf.Clamp01(flyTimer / FlySwarm.SpewRecover);
                        if (flyTimer >= FlySwarm.SpewRecover)
                        {
                            flyMode = FlyMode.Buzz;
                            attackTime = -1f;
                            // Longer holdoff than the bonk, and no chain.
                            flyNextAttack = Time.time + UnityEngine.Random.Range(3.5f, 6f);
                            flyRetarget = 0f;
                        }
                    }
                    break;
            }

            Vector3 push = Vector3.zero;
            // Separation is skipped only while dashing. It uses a 0.3 margin, against the bat's
            // 0.4.
            if (flyMode != FlyMode.Bonk)
            {
                EnemyRegistry.Query(pos, Radius * 2f + 0.4f, neighbours, includePuppets: false);
                foreach (var other in neighbours)
                {
                    if (other == this) continue;
                    Vector3 away = pos - other.Position;
                    float d = away.magnitude;
                    float want = Radius + other.Radius + 0.3f;
                    if (d < 0.001f) push += UnityEngine.Random.onUnitSphere;
                    else if (d < want) push += away / d * ((want - d) / want);
                }
            }

            // Bounce off walls in the way, but never off a player's body.
            if (flyMode != FlyMode.Bonk && ((Time.frameCount + frameOffset) & 1) == 0 && flyVelocity.sqrMagnitude > 0.25f)
            {
                Vector3 dir = flyVelocity.normalized;
                if (Physics.Raycast(pos, dir, out var hit, Radius + 0.5f + flyVelocity.magnitude * 0.12f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    && hit.collider.GetComponentInParent<Player>() == null)
                {
                    // Removes the part of the velocity heading into the wall and adds 1.5 outward.
                    // It also swings the hover angle by 0.4π to 0.8π either way and forces a new
                    // wander point at once.
                    flyVelocity = Vector3.ProjectOnPlane(flyVelocity, hit.normal) + hit.normal * 1.5f;
                    flyRetarget = 0f;
                    flyAngle += Mathf.PI * UnityEngine.Random.Range(0.4f, 0.8f)
                              * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                }
            }

            // Separation is scaled by move, as for the bat. The height is floored 0.55 above the
            // probed ground.
            var next = pos + (flyVelocity + push * move + knockback) * dt;
            next.y = Mathf.Max(next.y, groundY + 0.55f);
            // Out of the arena bounds the fly keeps only its vertical move, and its horizontal
            // thrust is zeroed.
            if (World.InBounds(next, 0.5f)) pos = next;
            else
            {
                pos.y = next.y;
                flyVelocity.x = flyVelocity.z = 0f; // don't keep thrusting into the edge
                flyRetarget = 0f;
            }

            // Turns at 540 degrees per second while wandering and 900 in any attack mode.
            steer.y = 0f;
            if (steer.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(steer), (flyMode == FlyMode.Buzz ? 540f : 900f) * dt);
        }

        /// <summary>
        /// Enters Rub with the rub length chosen by the caller, the shorter chained value for a
        /// follow-up.
        /// </summary>
        void BeginFlyRub(float seconds)
        {
            flyMode = FlyMode.Rub;
            flyTimer = 0f;
            flyRubTime = seconds;
            attackTime = 0f;
            float near = FlyNear(22f);
            if (near > 0f) Sfx.Play(SfxId.FlyRub, 0.4f * near, UnityEngine.Random.Range(0.92f, 1.08f), 0.04f);
        }

        /// <summary>
        /// Enters Retch with the spit not yet fired. UpdateFly fires it once flyTimer reaches
        /// RetchTime.
        /// </summary>
        void BeginFlyRetch()
        {
            flyMode = FlyMode.Retch;
            flyTimer = 0f;
            flySpat = false;
            attackTime = 0f;
            float near = FlyNear(28f);
            if (near > 0f) Sfx.Play(SfxId.FlyRetch, 0.5f * near, UnityEngine.Random.Range(0.9f, 1.1f), 0.04f);
        }

        /// <summary>Sound and sparks for a landed bonk.</summary>
        void FlyBonked(Vector3 at)
        {
            // The burst point is halfway between the fly and the spot it hit. Beyond 30 units from
            // the local player neither sound nor burst is made.
            Vector3 burst = Vector3.Lerp(Position, at, 0.5f);
            float near = FlyNear(30f);
            if (near <= 0f) return;
            Sfx.Play(SfxId.Bonk, 0.42f * near, UnityEngine.Random.Range(1.45f, 1.65f), 0.04f);
            Sfx.Play(SfxId.Squelch, 0.22f * near, UnityEngine.Random.Range(1.3f, 1.5f), 0.05f);
            Fx.Burst(FxKind.Debris, burst, species.BloodColor, 6, 3f, 0.07f, 0.5f, 0.15f);
            Fx.Burst(FxKind.Spark, burst, new Color(1f, 0.9f, 0.6f), 4, 4f, 0.08f, 0.2f, 0.1f);
        }

        /// <summary>Any world body in the way that isn't a player.</summary>
        static bool FlyWallAhead(Vector3 pos, Vector3 dir, float reach)
        {
            // A hit on a collider that belongs to a player doesn't count as a wall, so a bonk can
            // reach the player's body.
            return Physics.Raycast(pos, dir, out var hit, reach, Physics.DefaultRaycastLayers,
                       QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Player>() == null;
        }

        /// <summary>0 out of range, up to 1 right next to the player.</summary>
        float FlyNear(float range)
        {
            // Linear falloff. With range 30 and the player 15 units away it returns 0.5. Only the
            // local player is considered.
            if (Player.Instance == null) return 0f;
            return Mathf.Clamp01(1f - (Position - Player.Instance.Position).magnitude / range);
        }

        /// <summary>
        /// Raised by Die instead of Killed when the credited killer is a player other than the
        /// local one.
        /// </summary>
        public static event Action<Enemy> KilledByTeammate;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetNetStatics()
        {
            KilledByTeammate = null;
            killerOverride = -1;
        }

        /// <summary>Host-assigned id. 0 = solo.</summary>
        public int NetId { get; set; }
        /// <summary>
        /// Decided per life in BeginLifeNet from the flag PrepareProxy sets.
        /// </summary>
        public bool IsNetProxy { get; private set; }

        /// <summary>Bit 1 attacking, 2 stunned, 4 climbing, 8 hurled, 16 dormant.</summary>
        public byte NetFlags { get; private set; }

        /// <summary>
        /// One-shot: set by PrepareProxy and used up by the next Spawn.
        /// </summary>
        bool proxyPending;

        /// <summary>Who the kill is credited to while the death runs; -1 otherwise.</summary>
        public static int KillerOverride => killerOverride;

        /// <summary>
        /// Read by DiedToTeammate inside Die. DieFor sets it and restores the previous value
        /// afterward.
        /// </summary>
        static int killerOverride = -1;

        /// <summary>
        /// The cached chase target for co-op and the Time.time at which ChaseTarget picks again.
        /// </summary>
        PlayerTarget chase;
        float chaseUntil;

        /// <summary>
        /// Seconds added to a predicted arrival time, so the host's health update gets a little
        /// margin before a local hit counts as applied.
        /// </summary>
        const float OwnHitSlack = 0.06f;
        /// <summary>
        /// netSamples holds the newest host snapshots, oldest first, in rising host time. ownHits
        /// holds local hits sent to the host but not yet expected in its health.
        /// </summary>
        int netSampleCount;
        float proxyClimb;
        int ownHitCount;
        float netHealthTime;
        bool netHealSeen;
        readonly NetSample[] netSamples = new NetSample[4];
        readonly OwnHit[] ownHits = new OwnHit[8];

        /// <summary>
        /// One host snapshot. Cut marks a jump from the previous sample, which is never
        /// interpolated across.
        /// </summary>
        struct NetSample
        {
            public float Time;
            public Vector3 Position;
            public float Yaw;
            public bool Cut;
        }

        /// <summary>
        /// A locally applied hit, with the host time by which the host should have applied it.
        /// </summary>
        struct OwnHit
        {
            public float Due;
            public float Amount;
        }

        /// <summary>The next Spawn makes this body a network proxy with the given id.</summary>
        internal void PrepareProxy(int netId)
        {
            // Must come before Spawn, which reads proxyPending through BeginLifeNet.
            proxyPending = true;
            NetId = netId;
        }

        void BeginLifeNet()
        {
            IsNetProxy = proxyPending;
            proxyPending = false;
            // Only proxies keep the id. Local bodies count as solo until the host side assigns
            // one.
            if (!IsNetProxy) NetId = 0;
            NetFlags = 0;
            netSampleCount = 0;
            proxyClimb = 0f;
            ownHitCount = 0;
            // float.MinValue lets the first host health value through.
            netHealthTime = float.MinValue;
            netHealSeen = false;
            chase = null;
            chaseUntil = 0f;
        }

        internal void SnapProxy(Vector3 position, float yaw, float health, float hostTime)
        {
            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            // The inverse of Spawn's placement: it recovers the ground from the body centre,
            // including the 2.5 lift for fliers.
            groundY = position.y - HalfHeight - (Definition.flying ? 2.5f : 0f);
            lastPos = position;
            // Clamped to at least 1, so a snapshot never shows a live proxy at zero health.
            Health = Mathf.Clamp(health, 1f, MaxHealth);
            netHealthTime = hostTime;
            // Seeds the buffer with one sample, so SampleNet holds this pose until newer ones
            // arrive.
            netSamples[0] = new NetSample { Time = hostTime, Position = position, Yaw = yaw };
            netSampleCount = 1;
            PlaceVisual();
        }

        internal void PushNetSample(float hostTime, Vector3 position, float yaw,
                                    float healthFraction, byte flags)
        {
            if (!IsAlive) return;
            // Flags and health are taken from any newer health stamp, even when the position
            // sample below is dropped.
            NetFlags = flags;
            Dormant = (flags & CoopEnemies.FlagDormant) != 0;
            if (hostTime > netHealthTime)
            {
                netHealthTime = hostTime;
                // The fraction becomes health with a floor of 0.5. A proxy never dies from a
                // health update alone; ProxyKilled ends it.
                FollowHostHealth(Mathf.Max(0.5f, healthFraction * MaxHealth), hostTime);
            }
            // Samples at or before the newest buffered time are dropped, so the buffer stays in
            // time order.
            if (netSampleCount > 0 && hostTime <= netSamples[netSampleCount - 1].Time) return;
            // A big move between samples counts as a cut unless the body was thrown, because a
            // throw is real motion.
            bool cut = netSampleCount > 0 && (flags & CoopEnemies.FlagHurled) == 0
                     && CoopSnapshots.IsJump(netSamples[netSampleCount - 1].Position, position,
                                             hostTime - netSamples[netSampleCount - 1].Time);
            // When the buffer is full the oldest sample is shifted out to make room.
            if (netSampleCount == netSamples.Length)
            {
                for (int i = 1; i < netSamples.Length; i++) netSamples[i - 1] = netSamples[i];
                netSampleCount--;
            }
            netSamples[netSampleCount++] = new NetSample
                { Time = hostTime, Position = position, Yaw = yaw, Cut = cut };
        }

        void FollowHostHealth(float hostHealth, float hostTime)
        {
            // Hits still in flight are those the host shouldn't have applied yet. Their sum is
            // added back when judging a rise in health, and expired entries are compacted away.
            float inFlight = 0;
            int keep = 0;
            for (int i = 0; i < ownHitCount; i++)
                if (ownHits[i].Due > hostTime) { ownHits[keep++] = ownHits[i]; inFlight += ownHits[i].Amount; }
            ownHitCount = keep;

            // The tolerance is 1% of max health, at least 0.5.
            float hp01 = Mathf.Max(0.5f, MaxHealth * 0.01f);
            // A clear drop from the host shows the hit flash, even for damage this client didn't
            // predict.
            if (hostHealth < Health - hp01)
            {
                flashTimer = 0.08f;
                rend.sharedMaterial = Prims.Mat(Color.white);
            }
            // Lower host health is taken at once.
            if (hostHealth < Health) { Health = hostHealth; netHealSeen = false; return; }
            // Higher host health is taken only after the rise, less the in-flight hits, shows in
            // two updates in a row. For example, with max 200 the tolerance is 2; local 100 and
            // host 110 with 5 in flight gives 105. The first update only marks the rise, the
            // second sets health to 105.
            float land = hostHealth - inFlight;
            if (land > Health + hp01)
            {
                if (netHealSeen) Health = Mathf.Min(land, MaxHealth);
                netHealSeen = true;
            }
            else netHealSeen = false;
        }

        internal void NoteNetDamage(float amount)
        {
            var s = Coop.Session;
            if (s == null) return;
            // Expected arrival: the host's clock now, plus one-way latency, plus the slack.
            float due = s.HostNow + s.OneWaySeconds + OwnHitSlack;
            // A hit within 0.03 s of the previous one, or any hit once the buffer is full, merges
            // into the last entry and moves its due time later.
            if (ownHitCount > 0 && (due - ownHits[ownHitCount - 1].Due < 0.03f
                || ownHitCount == ownHits.Length))
            {
                ownHits[ownHitCount - 1].Amount += amount;
                ownHits[ownHitCount - 1].Due = due;
                return;
            }
            ownHits[ownHitCount++] = new OwnHit { Due = due, Amount = amount };
        }

        void SampleNet(float t, out Vector3 position, out float yaw)
        {
            // Before any sample has arrived, the proxy stays where it is.
            if (netSampleCount == 0)
            {
                position = transform.position;
                yaw = transform.eulerAngles.y;
                return;
            }

            var latest = netSamples[netSampleCount - 1];
            // Past the newest sample, the last segment's velocity runs on for at most 0.2 s,
            // unless the newest sample is a cut. For example, a 1-unit move over 0.1 s, sampled
            // 0.05 s late, places the body 0.5 units further on.
            if (netSampleCount == 1 || t >= latest.Time)
            {
                if (netSampleCount >= 2 && !latest.Cut)
                {
                    // Past the newest sample, keep walking along the last motion for a moment.
                    var before = netSamples[netSampleCount - 2];
                    float span = Mathf.Max(0.01f, latest.Time - before.Time);
                    float extra = Mathf.Min(t - latest.Time, 0.2f);
                    position = latest.Position + (latest.Position - before.Position) / span * extra;
                }
                else position = latest.Position;
                yaw = latest.Yaw;
                return;
            }

            // Scans back from the newest sample for the segment that contains t. A time before
            // every sample uses the first segment, where the clamp gives weight 0. For example,
            // samples at 1.0 and 1.1 s read at 1.05 s give the midpoint.
            for (int i = netSampleCount - 1; i > 0; i--)
            {
                var a = netSamples[i - 1];
                if (t >= a.Time || i == 1)
                {
                    var b = netSamples[i];
                    float weight = Mathf.Clamp01((t - a.Time) / Mathf.Max(0.001f, b.Time - a.Time));
                    // Across a cut the older pose holds until the newer sample's time, then snaps.
                    if (b.Cut) weight = 0f;
                    position = Vector3.LerpUnclamped(a.Position, b.Position, weight);
                    yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, weight);
                    return;
                }
            }
            position = netSamples[0].Position;
            yaw = netSamples[0].Yaw;
        }

        void UpdateProxy(float dt)
        {
            // Proxies count their own stun down for the local stun check. The host's stun flag is
            // read separately below.
            if (stunTimer > 0f) stunTimer -= dt;
            knockback = Vector3.zero;

            // Plays at the session's render time, which lies behind the newest samples, so
            // interpolation usually has a pair to work between.
            SampleNet(CoopSnapshots.RenderTime, out var pos, out float yaw);

            if (Emerging)
            {
                spawnTime += dt;
                if (!Emerging) species.OnSpawned(this);
            }

            bool climb = (NetFlags & CoopEnemies.FlagClimbing) != 0;
            // The host's climbing flag is smoothed at 5 per second into a blend for the animation.
            proxyClimb = Mathf.MoveTowards(proxyClimb, climb ? 1f : 0f, 5f * dt);
            // Climbers and walkers take their ground from the sample. Fliers keep the ground set
            // at snap or spawn.
            if (climb || !Definition.flying) groundY = pos.y - HalfHeight;

            // velocity is estimated from the sampled motion with a smoothing rate of 12. It feeds
            // the animation input and bleed damage.
            transform.position = pos;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // A big jump between samples is a teleport, not a speed.
            velocity = (pos - lastPos).sqrMagnitude > 6f * 6f
                ? Vector3.zero
                : Vector3.Lerp(velocity, (pos - lastPos) / dt, 1f - Mathf.Exp(-12f * dt));
            lastPos = pos;

            // The host's attacking flag starts a local attack pose when none is running. The pose
            // then runs out on the species' timing.
            if ((NetFlags & CoopEnemies.FlagAttacking) != 0 && attackTime < 0f && !Emerging)
            {
                attackTime = 0f;
                species.OnAttack(this);
            }
            if (attackTime >= 0f)
            {
                attackTime += dt / species.AttackDuration;
                if (attackTime >= 1f) attackTime = -1f;
            }

            // With no player found, the proxy looks 5 units ahead of itself.
            var nearest = PlayerTargets.Nearest(pos);
            Vector3 target = nearest != null ? nearest.Position : pos + transform.forward * 5f;
            Vector3 toTarget = target - pos;
            toTarget.y = 0f;

            float flatSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            // The climb cycle advances with ground speed over body size, plus 1 per second, while
            // the host says the body is climbing.
            climbPhase += climb ? flatSpeed * dt / Mathf.Max(0.5f, 0.9f * Mathf.Max(0.6f, grow)) + dt : 0f;
            var input = new MonsterInput
            {
                Dt = dt, Time = Time.time, Velocity = velocity, Speed = flatSpeed,
                ToTarget = toTarget, Distance = toTarget.magnitude, Target = target,
                GroundY = groundY, Attack = attackTime,
                Spawn = Mathf.Clamp01(spawnTime / species.SpawnDuration), Death = -1f,
                Hurled = (NetFlags & CoopEnemies.FlagHurled) != 0, Climb = proxyClimb, ClimbPhase = climbPhase,
            };

            PlaceVisual();
            // A proxy stunned locally or by the host flag freezes its animation.
            if (!(stunTimer > 0f || (NetFlags & CoopEnemies.FlagStunned) != 0)) AnimateBody(dt, ref input);
            if (flashTimer > 0f)
            {
                flashTimer -= dt;
                if (flashTimer <= 0f) rend.sharedMaterial = baseMaterial;
            }
        }

        /// <summary>The player this one is currently after, re-decided on a short timer.</summary>
        PlayerTarget ChaseTarget()
        {
            // Solo play always chases the local player.
            if (!Coop.Active) return PlayerTargets.Local;
            // In co-op the nearest player is picked again when the current one is invalid or dead,
            // or after 0.45 to 0.75 s, so bodies don't switch targets every frame.
            if (chase == null || !chase.Valid || !chase.Alive || Time.time >= chaseUntil)
            {
                chase = PlayerTargets.Nearest(transform.position);
                chaseUntil = Time.time + 0.45f + UnityEngine.Random.value * 0.3f;
            }
            return chase;
        }

        internal byte NetStateFlags()
        {
            // Host-side packing for NetFlags. Attacking also covers a campaign attack's
            // preparation and an archer's attack.
            byte flags = 0;
            if (attackTime >= 0f || (campaignAttack != null && campaignAttack.Preparing)
                || (archer != null && archer.Attack >= 0f)) flags |= CoopEnemies.FlagAttacking;
            if (stunTimer > 0f) flags |= CoopEnemies.FlagStunned;
            if (climbing) flags |= CoopEnemies.FlagClimbing;
            if (hurlTimer > 0f) flags |= CoopEnemies.FlagHurled;
            if (Dormant) flags |= CoopEnemies.FlagDormant;
            return flags;
        }

        /// <summary>A remote player's hit, applied by the host.</summary>
        internal void ApplyNetDamage(float amount, bool crit, Vector3 knock, int killer)
        {
            // Runs only on the authoritative body. It applies the amount as given, without the
            // scaling steps TakeDamage goes through.
            if (!IsAlive || IsNetProxy || amount <= 0f) return;
            LastHitDamage = amount;
            Health -= amount;
            Hit?.Invoke(this, amount);
            // Knockback is 5% for bosses, 40% for elites and full for others. Archers and anchored
            // bodies never move.
            if (archer == null && !Anchored) knockback += knock * (IsBoss ? 0.05f : IsElite ? 0.4f : 1f);
            flashTimer = 0.08f;
            rend.sharedMaterial = Prims.Mat(Color.white);
            Vector3 origin = knock.sqrMagnitude > 0.01f ? knock : -transform.forward;
            using (AttackFx.Pause())
            {
                DamagePopups.SpawnDamage(Position + Vector3.up * HalfHeight, amount, crit);
                // The hit reaction is 0.25 for bosses. Otherwise it is 3 × the share of max health
                // plus 0.35, or 0.6 on a crit. For example, 20 damage on 100 max, no crit, gives
                // 0.95.
                body.Hit(origin, IsBoss ? 0.25f : (amount / Mathf.Max(1f, MaxHealth) * 3f + (crit ? 0.6f : 0.35f)));
            }
            if (Health <= 0f) DieFor(killer, origin);
        }

        internal void NetKill(int killer)
        {
            if (!IsAlive || IsNetProxy) return;
            // Used when the host must kill outright, whatever the health.
            Health = 0;
            DieFor(killer, -transform.forward);
        }

        internal void ProxyKilled(int killer, Vector3 push)
        {
            // The proxy-side death, raised from host news. The flag checks keep it from running on
            // the host's own body.
            if (!IsAlive || !IsNetProxy) return;
            Health = 0;
            DieFor(killer, push);
        }

        /// <summary>The death pipeline with an explicit kill credit.</summary>
        void DieFor(int killer, Vector3 push)
        {
            // The credit lives in a static for the duration of Die. Saving and restoring it in
            // finally keeps a death nested inside another death from losing the outer credit. The
            // cleared element context keeps death effects elementless.
            var saved = killerOverride;
            killerOverride = killer;
            try { using (AttackFx.Pause()) using (ElementContext.Clear()) Die(push); }
            finally { killerOverride = saved; }
        }

        /// <summary>
        /// In co-op a kill is a teammate's when the credited id isn't the local id. Solo, any
        /// non-negative id other than 0 is.
        /// </summary>
        static bool DiedToTeammate => killerOverride >= 0 && killerOverride != (Coop.Active ? Coop.Session.LocalId : 0);

        /// <summary>Kill outright; a plummeting body falls to the ground first.</summary>
        public void Obliterate(Vector3 push)
        {
            if (!IsAlive || IsPuppet) return;
            // A falling archer's plummet is stopped before dying. Afterward the death fall drops
            // it to the ground found up to 80 units below, or 10 below the last ground when the
            // ray finds none.
            bool wasPlummeting = plummeting;
            plummeting = false;
            Health = 0;
            using (AttackFx.Pause()) Die(push);
            if (wasPlummeting)
            {
                deathFall = true;
                groundY = Physics.Raycast(transform.position, Vector3.down, out var gh,
                              80f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    ? gh.point.y : groundY - 10f;
            }
        }

        public bool HasGoal { get; private set; }
        public Vector3 Goal => goal;
        Vector3 goal;
        /// <summary>
        /// When set, navigation steers by this field toward the goal instead of the level's default
        /// direction.
        /// </summary>
        int[] goalField;

        /// <summary>Walk here and stop.</summary>
        public void SetGoal(Vector3 point, int[] field)
        {
            // While a goal is set, Update walks toward it and ignores lures, starts no attacks and
            // deals no contact damage.
            goal = point;
            goalField = field;
            HasGoal = true;
        }

        public void ClearGoal()
        {
            HasGoal = false;
            goalField = null;
        }

        public void SetHealthFraction(float fraction)
        {
            // The fraction is clamped to 0..1 before scaling by the cap.
            if (IsAlive) Health = MaxHealth * Mathf.Clamp01(fraction);
        }

        /// <summary>Set the cap and scale current health by the same factor.</summary>
        public void SetMaxHealth(float max)
        {
            if (!IsAlive || max <= 0f) return;
            // Keeps the health ratio. For example, 30/60 raised to 90 gives 45/90. With no
            // previous cap the body starts full.
            float was = MaxHealth > 0f ? Health / MaxHealth : 1f;
            MaxHealth = max;
            Health = max * was;
        }

        /// <summary>Ask the level's navigation for a direction, toward the goal field when one is set.</summary>
        Vector3 NavigateFrom(Vector3 pos, Vector3 fallback)
        {
            // Without a goal field the level's default direction is used. Both calls take fallback
            // as the direction wanted so far.
            if (!HasGoal || goalField == null)
                return CampaignNavigation.Current.Direction(pos, fallback);
            return CampaignNavigation.Current.Direction(goalField, pos, fallback);
        }

        // --- Elemental status ------------------------------------------------

        /// <summary>The live status set, one bit per status kind.</summary>
        public int StatusMask => statusMask;
        /// <summary>
        /// Bit test on statusMask, one bit per StatusKind value.
        /// </summary>
        public bool HasStatus(StatusKind s) => (statusMask & (1 << (byte)s)) != 0;
        public bool IsBurning => burnTimer > 0f;
        public bool IsCharged => chargedTimer > 0f;
        public bool IsBleeding => bleedStacks > 0;
        public bool IsBlessed => blessedTimer > 0f;
        public bool IsWet => wetTimer > 0f;
        public bool IsSlimed => slimedTimer > 0f;
        public int BleedStacks => bleedStacks;
        /// <summary>Set when the incoming hit found the body Charged.</summary>
        public bool WasCharged { get; private set; }
        public float BurnDps => burnDps;
        public float BurnLeft => burnTimer;
        public bool IsUndead => undead;
        /// <summary>
        /// Timers are in seconds. burnDps is damage per second, and bleedPerMeter is damage per
        /// unit of ground speed per stack.
        /// </summary>
        float burnTimer, burnDps, chargedTimer;
        float bleedTimer, bleedPerMeter;
        float blessedTimer;
        float wetTimer, slimedTimer;
        /// <summary>
        /// Collects frame time until a full TickInterval has passed. The remainder carries over.
        /// </summary>
        float statusTick;
        int bleedStacks;
        /// <summary>
        /// The bit for a status is set whenever its timer or stacks are live. Update skips all
        /// status work while it is 0.
        /// </summary>
        int statusMask;
        bool undead;

        float infestation;
        /// <summary>
        /// Allocated on the first SetReactionReady. Until then every reaction reads as ready at
        /// time 0.
        /// </summary>
        float[] reactionReady;  // per-reaction-type cooldown

        /// <summary>
        /// Shared limits on status visuals: emitterCount per half-second window, arcFx per frame.
        /// </summary>
        static int emitterCount;
        static int arcFx;
        static float emitterWindow;
        /// <summary>
        /// Read by NotArcSource during the search in Discharge. The cached predicates avoid making
        /// a closure on each call.
        /// </summary>
        static Enemy arcSource;
        static int arcFxFrame = -1;
        static readonly Predicate<Enemy> NotArcSource = e => e != arcSource;
        static readonly Predicate<Enemy> NotBurning = e => !e.IsBurning;

        public float InfestBlockedUntil { get; set; }

        public float Infestation
        {
            get => infestation;
            set
            {
                // Only a rise, and only on a body with some status already, triggers an
                // infestation reaction check.
                bool rising = value > infestation;
                infestation = value;
                if (rising && statusMask != 0)
                    StatusReactions.Check(this, ReactionCond.Infested, 0f);
            }
        }

        public float ReactionReadyAt(int reaction)
        {
            // 0 means the reaction has never been cooled down on this body.
            if (reactionReady == null) return 0f;
            return reactionReady[reaction];
        }

        public void SetReactionReady(int reaction, float at)
        {
            if (reactionReady == null) reactionReady = new float[StatusReactions.Count];
            reactionReady[reaction] = at;
        }

        void ResetStatuses()
        {
            ClearStatuses();
            infestation = 0f;
            InfestBlockedUntil = 0f;
            // Cooldowns are zeroed in place, so a pooled body keeps its array.
            if (reactionReady != null) System.Array.Clear(reactionReady, 0, reactionReady.Length);
            // Undead comes from the model, not from any status.
            undead = System.Array.IndexOf(StatusTuning.Undead, Definition.model) >= 0;
        }

        void ClearStatuses()
        {
            burnTimer = burnDps = chargedTimer = 0f;
            bleedTimer = bleedPerMeter = 0f;
            bleedStacks = 0;
            blessedTimer = wetTimer = slimedTimer = statusTick = 0f;
            statusMask = 0;
        }

        public void ApplyElement(Element element, float hitDamage)
        {
            if (!IsAlive) return;
            // Elements not listed apply no status.
            switch (element)
            {
                case Element.Fire:  Ignite(hitDamage); break;
                case Element.Shock: Charge(hitDamage); break;
                case Element.Holy:  Bless(hitDamage);  break;
                case Element.Steel: Cut(hitDamage);    break;
            }
        }

        public void Ignite(float hitDamage, float seconds = StatusTuning.BurnSeconds)
            => IgniteDps(hitDamage * StatusTuning.BurnDpsShare, seconds, hitDamage);

        void IgniteDps(float dps, float seconds, float power)
        {
            if (!IsAlive) return;
            // A re-ignite keeps the longer timer and the stronger burn, so a weak hit never
            // shortens or weakens a fire.
            seconds *= SigilEffects.StatusDuration;
            burnTimer = Mathf.Max(burnTimer, seconds);
            burnDps = Mathf.Max(burnDps, dps);
            AddStatus(StatusKind.Burning, power);
        }

        public void Charge(float power = 0f, float seconds = StatusTuning.ChargedSeconds)
        {
            if (!IsAlive) return;
            // Bosses keep only BossScale of the duration. The timer never shortens.
            chargedTimer = Mathf.Max(chargedTimer, seconds * (IsBoss ? StatusTuning.BossScale : 1f) * SigilEffects.StatusDuration);
            AddStatus(StatusKind.Charged, power);
        }

        public void Bless(float power = 0f, float seconds = StatusTuning.BlessedSeconds)
        {
            if (!IsAlive) return;
            blessedTimer = Mathf.Max(blessedTimer, seconds * (IsBoss ? StatusTuning.BossScale : 1f) * SigilEffects.StatusDuration);
            AddStatus(StatusKind.Blessed, power);
        }

        public void Cut(float hitDamage, int stacks = 1)
        {
            if (!IsAlive) return;
            // Stacks are capped. Each cut resets the bleed timer to a full duration, not the
            // longer of the two, and keeps the highest per-unit rate seen.
            bleedStacks = Mathf.Min(StatusTuning.MaxBleedStacks, bleedStacks + stacks);
            bleedTimer = StatusTuning.BleedSeconds * (IsBoss ? StatusTuning.BossScale : 1f) * SigilEffects.StatusDuration;
            bleedPerMeter = Mathf.Max(bleedPerMeter, hitDamage * StatusTuning.BleedPerMeterShare);
            AddStatus(StatusKind.Bleeding, hitDamage);
        }

        public void AddWet(float seconds = StatusTuning.WetSeconds)
        {
            if (!IsAlive) return;
            // Wet and Slimed carry no power of their own, so their reaction checks pass 0.
            wetTimer = Mathf.Max(wetTimer, seconds * SigilEffects.StatusDuration);
            AddStatus(StatusKind.Wet, 0f);
        }

        public void AddSlimed(float seconds = StatusTuning.SlimedSeconds)
        {
            if (!IsAlive) return;
            slimedTimer = Mathf.Max(slimedTimer, seconds * SigilEffects.StatusDuration);
            AddStatus(StatusKind.Slimed, 0f);
        }

        public void ClearStatus(StatusKind status)
        {
            switch (status)
            {
                case StatusKind.Burning: burnTimer = burnDps = 0f; break;
                case StatusKind.Charged: chargedTimer = 0f; break;
                case StatusKind.Bleeding: bleedTimer = bleedPerMeter = 0f; bleedStacks = 0; break;
                case StatusKind.Blessed: blessedTimer = 0f; break;
                case StatusKind.Wet: wetTimer = 0f; break;
                case StatusKind.Slimed: slimedTimer = 0f; break;
            }
            // The bit is always cleared, even for a status whose timer was already 0.
            statusMask &= ~(1 << (byte)status);
            // With nothing left, the tick clock resets, so the next status waits a full interval
            // before its first tick.
            if (statusMask == 0) statusTick = 0f;
        }

        void AddStatus(StatusKind status, float power)
        {
            // The bit is set even when the reaction check is suppressed.
            statusMask |= 1 << (byte)status;
            if (!ElementContext.Suppress)
                StatusReactions.Check(this, (ReactionCond)status, power);
        }

        public void ClearSlow() => slowTimer = 0f;

        public void Blind()
        {
            // Only archers have anything to blind. It interrupts their aim.
            if (archer != null) archer.Interrupt();
        }

        /// <summary>Blessed bodies take more from Fire and Shock, undead more still.</summary>
        float IncomingStatusScale(Element element, CarrierType carrier, bool quiet)
        {
            // A quiet hit, such as a tick or an arc, keeps its amount as is.
            float scale = 1f;
            if (quiet) return scale;
            // Against a blessed body, Fire and Shock hits are raised by BlessedBonus, or by
            // BlessedUndeadBonus on undead. For example, a bonus of 0.5 turns 10 into 15.
            if (blessedTimer > 0f &&
                (element == Element.Fire || element == Element.Shock))
                scale *= 1f + (undead ? StatusTuning.BlessedUndeadBonus : StatusTuning.BlessedBonus);
            return scale;
        }

        void AfterElementHit(Element element, float amount, bool killed,
                             int applications, bool crit)
        {
            // Any hit on a charged body discharges it, even a killing one.
            if (chargedTimer > 0f) Discharge(amount);
            if (killed || element == Element.None) return;
            // The cooldown bypass holds only while this hit's applications run. finally restores
            // it if one throws.
            StatusReactions.IgnoreCooldown = crit && SigilEffects.CritsIgnoreCooldown;
            // Sigils can apply the element several times. The loop stops early if an application
            // kills the body.
            try { for (int i = 0; i < applications && IsAlive; i++) ApplyElement(element, amount); }
            finally { StatusReactions.IgnoreCooldown = false; }
        }

        void Discharge(float amount)
        {
            // The charge is cleared before the arc, so the arc can't set it off again.
            ClearStatus(StatusKind.Charged);
            arcSource = this;
            // The nearest live body in range other than this one takes ChargedArcShare of the hit.
            // Under Quiet its TakeDamage skips element effects, so arcs don't chain.
            var target = AreaHits.Nearest(Position, StatusTuning.ChargedArcRange, NotArcSource);
            arcSource = null;
            if (target == null) return;
            // At most 6 arc visuals per frame across all enemies. The damage itself isn't limited.
            if (arcFxFrame != Time.frameCount) { arcFxFrame = Time.frameCount; arcFx = 0; }
            if (arcFx++ < 6)
                ZapArc.Play(Position + Vector3.up * 0.3f, target.Position + Vector3.up * 0.3f,
                            StatusTuning.ShockColor, 0.15f, 0.06f);
            using (ElementContext.Quiet())
                target.TakeDamage(amount * StatusTuning.ChargedArcShare, false, Vector3.zero);
        }

        void TickStatuses(float dt)
        {
            // Each timer counts down and clears its status when it runs out.
            if (burnTimer > 0f) { burnTimer -= dt; if (burnTimer <= 0f) ClearStatus(StatusKind.Burning); }
            if (chargedTimer > 0f) { chargedTimer -= dt; if (chargedTimer <= 0f) ClearStatus(StatusKind.Charged); }
            if (bleedTimer > 0f) { bleedTimer -= dt; if (bleedTimer <= 0f) ClearStatus(StatusKind.Bleeding); }
            if (blessedTimer > 0f) { blessedTimer -= dt; if (blessedTimer <= 0f) ClearStatus(StatusKind.Blessed); }
            if (wetTimer > 0f) { wetTimer -= dt; if (wetTimer <= 0f) ClearStatus(StatusKind.Wet); }
            if (slimedTimer > 0f) { slimedTimer -= dt; if (slimedTimer <= 0f) ClearStatus(StatusKind.Slimed); }
            if (statusMask == 0) return;

            // With a 0.5 s interval and a 0.3 s frame, the first tick falls on the second frame
            // and 0.1 s carries over.
            statusTick += dt;
            if (statusTick < StatusTuning.TickInterval) return;
            statusTick -= StatusTuning.TickInterval;

            // Tick damage carries no element of its own.
            using (ElementContext.Quiet())
            {
                if (burnTimer > 0f) BurnTick();
                if (IsAlive && bleedStacks > 0) BleedTick();
            }
            if (IsAlive) EmitStatusFx();
        }

        void BurnTick()
        {
            // Burn damage per tick is dps × interval, and BossScale applies to bosses.
            float amount = burnDps * StatusTuning.TickInterval * (IsBoss ? StatusTuning.BossScale : 1f);
            TakeDamage(amount, false, Vector3.zero);
            if (!IsAlive) return;
            // A marked body also gets a brand reaction for the burn damage.
            if (IsMarked) StatusReactions.Brand(this, amount);
            if (UnityEngine.Random.value >= StatusTuning.BurnSpreadChance) return;
            // With BurnSpreadChance, the nearest body in range that isn't burning catches the same
            // rate and remaining time, with no power, so the spread triggers no strong reaction.
            var to = AreaHits.Nearest(Position, StatusTuning.BurnSpreadRange, NotBurning);
            if (to != null) to.IgniteDps(burnDps, burnTimer, 0f);
        }

        void BleedTick()
        {
            // Bleeding hurts by movement: damage grows with horizontal speed up to MaxBleedSpeed,
            // so a still body doesn't bleed. Ticks of 0.05 or less are dropped.
            float speed = Mathf.Min(new Vector2(velocity.x, velocity.z).magnitude, StatusTuning.MaxBleedSpeed);
            float tick = bleedPerMeter * bleedStacks * speed * StatusTuning.TickInterval * (IsBoss ? StatusTuning.BossScale : 1f);
            if (tick > 0.05f) TakeDamage(tick, false, Vector3.zero);
        }

        void EmitStatusFx()
        {
            // All enemies share one budget of MaxStatusEmitters every 0.5 s, and only bodies near
            // the local player use it.
            if (Time.time - emitterWindow >= 0.5f) { emitterWindow = Time.time; emitterCount = 0; }
            if (emitterCount >= StatusTuning.MaxStatusEmitters || !NearPlayer(StatusTuning.EmitterRange)) return;
            emitterCount++;
            // One status is shown, in this order: burning, charged, bleeding, blessed, slimed,
            // then wet.
            var st = burnTimer > 0f ? StatusKind.Burning : chargedTimer > 0f ? StatusKind.Charged
                : bleedStacks > 0 ? StatusKind.Bleeding : blessedTimer > 0f ? StatusKind.Blessed
                : slimedTimer > 0f ? StatusKind.Slimed : StatusKind.Wet;
            var color = StatusTuning.ColorOf(st);
            Vector3 at = Position + Vector3.up * (HalfHeight * 0.6f);
            switch (st)
            {
                case StatusKind.Burning:
                    Fx.Burst(FxKind.Spark, at, color, 3, 1.6f, 0.14f, 0.45f, Radius * 0.6f);
                    break;
                case StatusKind.Charged:
                    Fx.Burst(FxKind.Spark, at, color, 2, 4f, 0.08f, 0.2f, Radius * 0.7f);
                    break;
                case StatusKind.Bleeding:
                    Fx.Burst(FxKind.Debris, at, color, 2, 1.2f, 0.06f, 0.5f, Radius * 0.4f);
                    break;
                case StatusKind.Blessed:
                    Fx.Burst(FxKind.Spark, at + Vector3.up * HalfHeight, color, 2, 0.6f, 0.12f, 0.6f, Radius * 0.5f);
                    break;
                default:
                    Fx.Burst(FxKind.Debris, at, color, 2, 0.8f, 0.05f, 0.4f, Radius * 0.5f);
                    break;
            }
        }

        /// <summary>
        /// Static, so listeners hear every enemy. ResetStatics clears them.
        /// </summary>
        public static event Action<Enemy> Killed;
        public static event Action<Enemy, float> Hit;
        public static event Action<Enemy, float, Element, CarrierType> DamageDealt;
        public static event Action<Enemy, Enemy> HurlImpact;

        /// <summary>
        /// Debris counted within one frame, across all enemies, for the limit in Gore.
        /// </summary>
        static int gore;
        static int goreFrame;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Killed = null;
            Hit = null;
            DamageDealt = null;
            HurlImpact = null;

            gore = 0;
            goreFrame = -1;
            camFrame = -1;
        }

        /// <summary>
        /// Elite multipliers: 1.5 × size, 6 × health, 1.5 × damage and 8 × experience.
        /// </summary>
        public const float EliteScale = 1.5f;
        public const float EliteHealth = 6f;
        public const float EliteDamage = 1.5f;
        public const float EliteXp = 8f;

        public EnemyDefinition Definition { get; private set; }
        public float Health { get; private set; }
        public float MaxHealth { get; private set; }
        public float Damage { get; private set; }
        public float Speed { get; private set; }
        public Vector3 Velocity => velocity;
        public float XpValue { get; private set; }
        public float Radius { get; private set; }
        public float HalfHeight { get; private set; }
        public bool IsElite { get; private set; }
        public bool IsBoss { get; private set; }
        public bool IsWarden { get; set; }

        /// <summary>Not pushed around by hits, pushes or throws.</summary>
        public bool Anchored { get; set; }
        public bool IsAlive { get; private set; }
        public BossAnatomy Anatomy { get; private set; }
        /// <summary>
        /// Bosses with an anatomy report its target point instead of the transform.
        /// </summary>
        public Vector3 Position => Anatomy != null ? Anatomy.Target : transform.position;
        public Vector3 FeetPosition => new Vector3(transform.position.x, groundY, transform.position.z);
        public MonsterSpecies Species => species;
        public int SnareStacks { get; private set; }
        public bool IsHurled => hurlTimer > 0f;
        public int Life { get; private set; }
        public bool IsStunned => stunTimer > 0f;
        public bool IsSlowed => slowTimer > 0f;
        public bool IsExposed => exposeTimer > 0f;
        public float BankedDamage { get; set; }

        public float LastHitDamage { get; private set; }
        public float MarkedUntil { get; set; }
        public bool IsMarked => Time.time < MarkedUntil;

        public float TrapReadyTime { get; set; }

        public SkinnedMeshRenderer Skin => IsPuppet ? null : body.Renderer;
        public bool IsPuppet { get; private set; }
        /// <summary>
        /// Clamped at 0, so 13 or more snare stacks stop the body instead of reversing it.
        /// </summary>
        public float MoveFactor => (slowTimer > 0 ? 1f - slowAmount : 1f) * Mathf.Max(0f, 1f - 0.08f * SnareStacks);

        /// <summary>
        /// -1 outside the registry.
        /// </summary>
        public int RegistryIndex { get; set; } = -1;
        public int EncounterId { get; set; } = -1;

        /// <summary>Puppet locomotion comes from the owner's replica.</summary>
        public void PuppetMove(Vector3 feet)
        {
            // A puppet's position comes entirely from this call. Update gives puppets no motion of
            // their own.
            groundY = feet.y;
            transform.position = feet + Vector3.up * HalfHeight;
        }

        /// <summary>Damage is reduced while the source lives on in the same life.</summary>
        public void SupportBy(Enemy source, float seconds)
        {
            // Storing Life lets TakeDamage tell the supporter apart from a new monster spawned
            // into the same pooled object.
            supportOwner = source;
            supportLife = source.Life;
            supportUntil = Time.time + seconds;
        }

        #region Archer

        ArcherAI archer;
        bool plummeting;
        Vector3 plummetVelocity;

        /// <summary>Called by the pit before the floor is withdrawn.</summary>
        public void BeginPlummet(Vector3 outward)
        {
            if (archer == null || plummeting || !IsAlive) return;
            // The archer is thrown outward at 9 and up at 5 as the floor goes, and its aim is
            // interrupted.
            plummeting = true;
            outward.y = 0f;
            plummetVelocity = outward.normalized * 9f + Vector3.up * 5f;
            archer.Interrupt();
            DamagePopups.Spawn(Position + Vector3.up * (HalfHeight + 1f), "WAAAAH!",
                new Color(0.6f, 0.85f, 1f), 1.6f);
            Sfx.Play(SfxId.Shriek, 0.5f, 1.8f, 0.05f);
        }

        void UpdatePlummet(ref Vector3 pos, float dt)
        {
            // Gravity is 28, horizontal speed decays at e^(-1.2t), and the body tumbles forward at
            // 380 degrees per second.
            plummetVelocity.y -= 28f * dt;
            plummetVelocity.x *= Mathf.Exp(-1.2f * dt);
            plummetVelocity.z *= Mathf.Exp(-1.2f * dt);
            pos += plummetVelocity * dt;
            transform.Rotate(380f * dt, 0f, 0f, Space.Self);

            // Only on the way down, the ray reaches this frame's fall plus half the body, so a
            // fast fall can't pass through the floor.
            if (plummetVelocity.y < 0f && Physics.Raycast(pos, Vector3.down,
                    out var hit, HalfHeight + 0.2f - plummetVelocity.y * dt, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
            {
                plummeting = false;
                groundY = hit.point.y;
                pos.y = groundY + HalfHeight;
                transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);

                DamagePopups.Spawn(pos + Vector3.up * (HalfHeight + 0.8f), "*sob*",
                    new Color(0.6f, 0.85f, 1f), 1.2f);
                // Landing deals ten times max health, so the fall kills through the normal damage
                // path.
                TakeDamage(MaxHealth * 10f, false, Vector3.zero);
                return;
            }
            // A body that falls past -30 is returned to the pool without dying, so no kill is
            // counted.
            if (pos.y < -30f) { plummeting = false; Release(); }
        }
        #endregion

        const int MaxSnareRings = 6;
        /// <summary>
        /// Time.time marks for equipment effects. Spawn resets them all.
        /// </summary>
        public float EquipmentWeakUntil;
        public float EquipmentLinkUntil;
        public float EquipmentRecycleUntil;
        public float EquipmentSlipUntil;
        public float EquipmentSmokeUntil;
        public bool EquipmentNoReward;
        public bool NoLoot;
        /// <summary>
        /// Extra vertical reach for contact damage.
        /// </summary>
        public float ReachUp;
        Enemy supportOwner;
        int supportLife;
        float supportUntil;
        CampaignAttack campaignAttack;
        MonsterSpecies species;
        MonsterBody body;
        Transform visual;
        Renderer rend;
        Material baseMaterial;
        /// <summary>
        /// Overall model scale: the definition's scale, times EliteScale for elites.
        /// </summary>
        float grow;
        /// <summary>
        /// The pool's return callback. Release invokes it last.
        /// </summary>
        Action<Enemy> release;
        Vector3 knockback;
        float flashTimer;
        float groundY;
        /// <summary>
        /// 0 to 3, rolled at spawn, to stagger every once-per-N-frames check.
        /// </summary>
        int frameOffset;
        Vector3 lastPos;
        Vector3 velocity;
        float spawnTime;
        /// <summary>
        /// -1 when no attack is running. Otherwise progress through the species' attack from 0 to
        /// 1.
        /// </summary>
        float attackTime = -1f;
        float attackCooldown;
        bool dying;
        float deathTime;
        float fallSpeed;
        /// <summary>
        /// Frame time skipped by throttled animation, handed to the next animate call.
        /// </summary>
        float animDebt;
        bool climbing;
        bool climbMantle;
        bool deathFall;
        Vector3 climbNormal;
        float climbBlend;
        float climbPhase;
        float climbMantleTime;
        float snareTime;
        Transform[] snareRings;
        float snareRingGrow;
        Vector3 hurlVelocity;
        float hurlTimer;
        float hurlDamage;
        float hurlSpin;
        PlayerStats hurlStats;
        readonly HashSet<Enemy> hurlHits = new HashSet<Enemy>();
        float stunTimer;
        float slowTimer;
        float slowAmount;
        float exposeTimer;
        float exposeAmount;

        /// <summary>
        /// Shared scratch list. Each Query overwrites it, so each loop over it finishes before the
        /// next Query.
        /// </summary>
        static readonly List<Enemy> neighbours = new List<Enemy>();
        static readonly Color RopeColor = new Color(0.82f, 0.68f, 0.42f);
        static readonly Color DirtColor = new Color(0.16f, 0.13f, 0.1f);
        static readonly ProfilerMarker GroundMarker = new ProfilerMarker("Enemy.Ground");
        static readonly ProfilerMarker SeparationMarker = new ProfilerMarker("Enemy.Separation");
        static readonly ProfilerMarker AnimateMarker = new ProfilerMarker("Enemy.Animate");

        public MonsterBody Body => body;

        public static Enemy Create(EnemyDefinition def)
        {
            // The object is built inactive under World.Root. Species, model and body are made once
            // and reused by every later Spawn.
            var go = new GameObject(def.name);
            go.transform.SetParent(World.Root, false);
            go.SetActive(false);
            var enemy = go.AddComponent<Enemy>();
            enemy.species = EnemyModels.Get(def.model);
            enemy.visual = new GameObject("Model").transform;
            enemy.visual.SetParent(go.transform, false);
            enemy.body = new MonsterBody(enemy.species, enemy.visual);
            enemy.rend = enemy.body.Renderer;
            return enemy;
        }

        public void Spawn(EnemyDefinition def, Vector3 groundPoint, float healthMult, float damageMult,
                          bool elite, bool boss, Action<Enemy> releaseAction, float speedMult = 1f, float xpMult = 1f,
                          bool puppet = false)
        {
            // Must come first: IsNetProxy decides whether the archer, campaign, bat and fly AI
            // below are set up.
            BeginLifeNet();
            EndFight();

            Definition = def;
            supportOwner = null;
            supportUntil = 0f;
            EquipmentSmokeUntil = EquipmentSlipUntil = EquipmentRecycleUntil = EquipmentLinkUntil = EquipmentWeakUntil = 0f;
            EquipmentNoReward = NoLoot = false;
            ReachUp = 0f;
            IsPuppet = puppet;
            rend.enabled = !puppet;

            // An archer swaps the chase loop for an aim-and-shoot cycle.
            if (!puppet && !IsNetProxy && def.model == EnemyModel.TowerArcher)
            {
                // The archer component is added once and reset on each spawn.
                if (archer == null) archer = gameObject.AddComponent<ArcherAI>();
                archer.ResetArcher(this);
            }
            else if (!puppet && !IsNetProxy
                && StageDirector.Current != null
                && ((def.model >= EnemyModel.GraveRat && def.model != EnemyModel.Bat
                     && def.model != EnemyModel.Housefly) || boss))
            {
                if (campaignAttack == null) campaignAttack = gameObject.AddComponent<CampaignAttack>();
                campaignAttack.enabled = true;
                campaignAttack.ResetAttack(this);
            }

            IsElite = elite;
            IsBoss = boss;
            IsWarden = false;
            IsLairBoss = false;
            Asleep = Dormant = false;
            Anchored = false;
            ClearGoal();
            release = releaseAction;

            // For example, scale 1.2 on an elite gives 1.8, and HalfHeight and Radius scale the
            // same way.
            grow = def.scale * (elite ? EliteScale : 1f);
            visual.localScale = Vector3.one * grow;
            visual.localRotation = Quaternion.identity;
            HalfHeight = species.HalfHeight * grow;
            Radius = species.Radius * grow;

            // For example, health 40 with a 1.2 multiplier on an elite gives 40 × 1.2 × 6 = 288.
            MaxHealth = def.health * healthMult * (elite ? EliteHealth : 1f);
            Health = MaxHealth;

            // Bosses and HollowSaint get a BossAnatomy in campaign play. An existing component is
            // reused.
            if ((boss || def.model == EnemyModel.HollowSaint) && StageDirector.Current != null)
            {
                if (Anatomy == null)
                    Anatomy = TryGetComponent<BossAnatomy>(out var existing)
                        ? existing : gameObject.AddComponent<BossAnatomy>();
                Anatomy.ResetParts(this);
            }
            else Anatomy = null;
            Damage = def.damage * damageMult * (elite ? EliteDamage : 1f);
            // A random ±10% makes a crowd walk at uneven speeds.
            Speed = def.speed * speedMult * UnityEngine.Random.Range(0.9f, 1.1f);
            XpValue = def.xp * xpMult * (elite ? EliteXp : 1f);

            baseMaterial = elite ? species.Rig.Elite : species.Rig.Normal;
            rend.sharedMaterial = baseMaterial;

            groundY = groundPoint.y;
            // Fliers hover 2.5 above the ground point. Warp and SnapProxy use the same offset.
            transform.position = groundPoint + Vector3.up * (HalfHeight + (def.flying ? 2.5f : 0f));
            if (Player.Instance != null)
            {
                Vector3 to = Player.Instance.Position - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(to);
            }

            // Both need groundY and the position set just above.
            ResetBat(def, puppet);
            ResetFly(def, puppet);
            lastPos = transform.position;
            velocity = Vector3.zero;
            knockback = Vector3.zero;
            jolt = joltVelocity = Vector3.zero;
            flashTimer = 0f;
            frameOffset = UnityEngine.Random.Range(0, 4);
            hurlTimer = 0f;
            leapDuration = 0f;
            exposeTimer = slowTimer = stunTimer = 0f;
            toppleEnd = -1f;
            ResetStatuses();

            MarkedUntil = 0f;
            BankedDamage = 0f;
            TrapReadyTime = 0f;
            // A new life each spawn, so references kept across lives, like the support link, can
            // tell the lives apart.
            Life++;
            spawnTime = puppet ? species.SpawnDuration : 0f;   // a puppet just stands up
            attackTime = -1f;
            // A random first cooldown staggers the first swings of a group spawned together.
            attackCooldown = UnityEngine.Random.Range(0f, species.AttackCooldown);
            dying = false;
            deathTime = 0f;
            fallSpeed = 0f;
            animDebt = 0f;
            deathFall = climbing = climbMantle = plummeting = false;
            climbBlend = climbPhase = 0f;
            // Rings built for another body size are rebuilt on demand.
            if (snareRings != null && !Mathf.Approximately(snareRingGrow, grow))
            {
                foreach (var ring in snareRings) Destroy(ring.gameObject);
                snareRings = null;
            }
            // Also expires the rings before the body is shown.
            SetSnare(0); // pooled instances must not carry a debuff

            IsAlive = true;
            body.Reset();
            PlaceVisual();
            // Forced, so the pose is set even when the body is off-screen.
            AnimateBody(0f, force: true);

            EnemyRegistry.Register(this);
            CoopEnemies.OnSpawned(this);

            // A burst of dirt for spawns within 45 units of the player: 40 particles for bosses, 7
            // for others and none for fliers.
            if (!puppet && NearPlayer(45f))
                Fx.Burst(FxKind.Debris, FeetPosition + Vector3.up * 0.2f, DirtColor, def.flying ? 0 : (boss ? 40 : 7), boss ? 9f : 3f, boss ? 0.35f : 0.12f, 0.8f, Radius);
        }

        /// <summary>
        /// The emerge animation runs until spawnTime reaches the species' SpawnDuration.
        /// </summary>
        bool Emerging => spawnTime < species.SpawnDuration;

        bool NearPlayer(float range)
        {
            var p = Player.Instance;
            // Compares squared distances, so no square root is taken.
            return p != null && (p.Position - transform.position).sqrMagnitude < range * range;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // A paused game (dt 0) leaves every body untouched.
            if (dt <= 0f) return;

            // A dying body only runs its death, whatever else is set.
            if (dying) { UpdateDeath(dt); return; }
            if (!IsAlive) return;

            var player = Player.Instance;
            if (player == null) return;

            Vector3 pos = transform.position;

            // Snares wear off as a whole 3 s after the last SetSnare call.
            if (SnareStacks > 0 && Time.time - snareTime > 3f) SetSnare(0);

            if (slowTimer > 0) slowTimer -= dt;
            if (exposeTimer > 0) exposeTimer -= dt;

            if (statusMask != 0)
            {
                // Status ticks can kill, so the body must be checked again before moving.
                TickStatuses(dt);
                if (!IsAlive) return;
            }

            if (IsNetProxy)
            {
                UpdateProxy(dt);
                return;
            }

            if (IsPuppet)
            {
                // A puppet only counts its stun down and drops knockback. Its motion comes from
                // PuppetMove.
                if (stunTimer > 0) stunTimer -= dt;
                knockback = Vector3.zero;
                return;
            }

            if (Fight != null) Fight.Tick(dt);

            Lure activeLure = null;
            // The nearest lure pulls a body only when it has no goal and no fight.
            if (!HasGoal && Fight == null && Lure.Active.Count > 0) activeLure = Lure.Nearest(pos);
            // Bosses and elites ignore chum lures.
            if ((IsBoss || IsElite) && activeLure is EquipmentChum) activeLure = null;

            PlayerTarget chase = ChaseTarget();
            // Target order: the goal first, then a lure, then the fight's heading, then the chased
            // player.
            Vector3 target = HasGoal
                ? goal
                : activeLure != null ? activeLure.Position
                : Fight != null ? Fight.Heading(chase.Position) : chase.Position;
            Vector3 toTarget = target - pos;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;

            // Built from last frame's motion. Velocity, climb and attack are refreshed after
            // moving.
            var skinIn = new MonsterInput
            {
                Dt = dt, Time = Time.time, Velocity = velocity,
                Speed = new Vector2(velocity.x, velocity.z).magnitude,
                ToTarget = toTarget, Distance = distance, Target = target, GroundY = groundY,
                Attack = attackTime,
                Spawn = Mathf.Clamp01(spawnTime / species.SpawnDuration), Death = -1f, Hurled = hurlTimer > 0f,
            };

            // Read before UpdateLeap can end the leap, so the ground probe below still skips the
            // frame the leap lands.
            bool leaping = IsLeaping;
            if (Emerging)
            {
                spawnTime += dt;
                if (!Emerging) species.OnSpawned(this);
            }
            else if (leaping) UpdateLeap(ref pos, dt);
            else if (hurlTimer > 0f)
            {
                climbing = false;
                UpdateHurl(ref pos, dt);
                if (!IsAlive) return;
            }
            else if (stunTimer > 0f)
            {
                climbing = false;
                stunTimer -= dt;
                // Stunned archers are interrupted every frame. Other stunned bodies only drift
                // with knockback.
                if (archer != null) archer.Interrupt();
                else pos += knockback * dt;
            }
            else if (Dormant) UpdateDormant(target, dt);
            else if (archer != null)
            {
                if (plummeting) UpdatePlummet(ref pos, dt);
                else archer.Tick(dt);
                knockback = Vector3.zero;
            }
            else if (isBat)
            {
                if (UpdateBat(ref pos, chase, dt)) return; // despawned
            }
            else if (isFly)
            {
                UpdateFly(ref pos, chase, dt);
            }
            else
            {
                Vector3 desired = target - pos;
                // Walkers steer on the flat. Fliers may also climb or dive toward the target.
                if (!Definition.flying) desired.y = 0f;
                Vector3 dir = desired.sqrMagnitude > 0.0001f ? desired.normalized : Vector3.zero;

                // Ground walkers ask the level's navigation for a direction, except when chasing a
                // lure or when the fight turns pathfinding off.
                if (!Definition.flying && activeLure == null && CampaignNavigation.Current != null
                    && (Fight == null || Fight.Pathfinds))
                    dir = NavigateFrom(pos, dir);

                Vector3 push = Vector3.zero;
                using (SeparationMarker.Auto())
                {
                    // Ground separation uses a horizontal push only, and includes puppets, so real
                    // bodies make way for them.
                    EnemyRegistry.Query(pos, Radius, neighbours, includePuppets: true);
                    foreach (var other in neighbours)
                    {
                        if (other == this) continue;
                        Vector3 away = pos - other.Position;
                        away.y = 0f;
                        float d = away.magnitude;
                        float want = Radius + other.Radius;
                        if (d < 0.001f) push += new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                        else if (d < want) push += away / d * ((want - d) / want);
                    }
                }

                attackCooldown -= dt;
                float attackRange = Radius + (activeLure != null ? activeLure.hitRadius : chase.HitRadius)
                                  + species.AttackRange * grow;
                // A new attack needs no fight, no goal, no attack running, the cooldown spent, and
                // the target inside reach: radius plus the target's hit radius plus the species'
                // range scaled by size.
                if (Fight == null && !HasGoal && attackTime < 0f && attackCooldown <= 0f && distance < attackRange)
                {
                    attackTime = 0f;
                    // The next cooldown is rerolled at 85% to 120% of the species' value.
                    attackCooldown = species.AttackCooldown * UnityEngine.Random.Range(0.85f, 1.2f);
                    species.OnAttack(this);
                }

                float lunge = 1f;
                if (attackTime >= 0f)
                {
                    attackTime += dt / species.AttackDuration;
                    float t = attackTime;
                    // Speed across the attack: 0.35 while winding up before 0.35, the species'
                    // Lunge from 0.35 to 0.65, then 0.6 while recovering.
                    lunge = t < 0.35f ? 0.35f : t < 0.65f ? species.Lunge : 0.6f; // wind up → strike → recover
                    if (attackTime >= 1f) attackTime = -1f;
                }

                // Speed stacks: base Speed, less 8% per snare stack, the species' gait scale, the
                // lunge, then the slow.
                float speed = Speed * (1f - 0.08f * SnareStacks) * species.SpeedScale(body, ref skinIn)
                            * lunge * (slowTimer > 0 ? 1f - slowAmount : 1f);
                // The LoudTie item speeds up bodies within 8 units of the local player by 15%.
                if (EquipmentCombat.Has(EquipmentId.LoudTie) && (pos - player.Position).sqrMagnitude < 8f * 8f)
                    speed *= 1.15f;
                if (Fight != null) speed *= Fight.Pace;
                else if (campaignAttack != null)
                {
                    // A body preparing a campaign attack stands still. Otherwise the attack may
                    // reshape direction and speed.
                    if (campaignAttack.Preparing) speed = 0f;
                    else campaignAttack.ModifyMovement(ref dir, ref speed);
                }

                // A wall between body and a higher target turns walking into climbing.
                bool climbedStep = !Definition.flying
                               && UpdateClimb(ref pos, target, dir, speed, dt);
                // Separation is scaled by 1.5 × Speed, not by the current speed, so even a halted
                // body is pushed apart.
                if (!climbedStep) pos += (dir * speed + push * Speed * 1.5f + knockback) * dt;
                // On the co-op host, non-boss bodies are kept back from something CoopRevive
                // manages, given the old position and radius.
                if (!climbedStep && !IsBoss && Coop.IsHost)
                    CoopRevive.Repel(ref pos, transform.position, Radius);

                var faceDir = climbedStep ? -climbNormal : new Vector3(dir.x, 0f, dir.z);
                if (faceDir.sqrMagnitude > 0.0001f)
                {
                    // Bosses turn at 120 degrees per second. Others turn at 540 divided by their
                    // size, so size 1.5 turns at 360.
                    float turnSpeed = IsBoss ? 120f : 540f / Mathf.Max(1f, grow);
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(faceDir), turnSpeed * dt);
                }

                if (activeLure != null)
                {
                    Vector3 bowl = activeLure.Position - pos;
                    bowl.y = 0f;
                    float r = Radius + activeLure.hitRadius;
                    // A body touching a lure damages it at twice its Damage per second.
                    if (bowl.sqrMagnitude < r * r)
                        activeLure.TakeHit(Damage * dt * 2f);
                }
            }

            // Knockback decays at e^(-8t), so half of it is gone after about 0.087 s.
            knockback *= Mathf.Exp(-8f * dt);

            if (climbing) groundY = pos.y - HalfHeight;
            else if (!Definition.flying && !plummeting && !leaping) using (GroundMarker.Auto())
            {
                bool descended = false;
                if (StageDirector.Current != null)
                {
                    // A wall between last and new position blocks the move unless it is a step up.
                    var before = transform.position;
                    // The move is traced at knee height, 0.8 above the ground. Hits with a normal
                    // under 0.5 in y count as walls.
                    before.y = groundY + 0.8f;
                    var to = pos;
                    to.y = groundY + 0.8f;
                    bool blocked = false;
                    if (Physics.Linecast(before, to, out var wall, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                        && wall.normal.y < 0.5f)
                    {
                        // A riser low enough to step onto passes the move and forces a fresh
                        // ground probe.
                        if (StepUp(wall, groundY)) descended = true;
                        else blocked = true;
                    }
                    // A blocked move, leaving the arena, or no ground at the new spot undoes the
                    // horizontal step only.
                    if (blocked || !World.InBounds(pos, 0.7f)
                        || !World.TryGround(pos, groundY, out _))
                    {
                        pos.x = transform.position.x;
                        pos.z = transform.position.z;
                    }
                }
                // The ground probe runs every fourth frame, or right after a step up.
                if (descended || ((Time.frameCount + frameOffset) & 3) == 0)
                {
                    var origin = new Vector3(pos.x, pos.y - HalfHeight + 1.5f, pos.z);
                    // A missed probe lowers the ground by 80 × dt. Probing every fourth frame,
                    // that averages about 20 units per second of fall.
                    groundY = Physics.Raycast(origin, Vector3.down, out var hit, 8f,
                                  Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                        ? hit.point.y : groundY - 20f * dt * 4f;
                }

                // The body reaches its ground at up to 15 units per second, so steps and slopes
                // don't snap.
                pos.y = Mathf.MoveTowards(pos.y, groundY + HalfHeight, 15f * dt);
                if (pos.y < -30f) { Release(); return; }
            }

            transform.position = pos;
            // The velocity estimate uses a smoothing rate of 20 and feeds animation, proxy-free
            // bleed and the next frame's input.
            velocity = Vector3.Lerp(velocity, (pos - lastPos) / dt, 1f - Mathf.Exp(-20f * dt));
            lastPos = pos;

            // Contact damage comes only from plain chasers: no fight, no campaign attack, no
            // archer and no fly. The body must not be thrown, stunned, emerging or walking to a
            // goal.
            if (Fight == null && campaignAttack == null && archer == null && !isFly && hurlTimer <= 0f && stunTimer <= 0f && !Emerging && !HasGoal)
            {
                Vector3 delta = chase.Position - pos;
                float heightReach = Mathf.Abs(delta.y);
                delta.y = 0f;
                float reach = Radius + chase.HitRadius;
                // Reach is horizontal within both radii, and vertical within half the height plus
                // 1.1 plus ReachUp.
                if (delta.sqrMagnitude < reach * reach && heightReach < HalfHeight + 1.1f + ReachUp)
                    if (!Definition.flying || !FeetAbove(chase))
                        if (!BatSparesGrounded(chase))
                            chase.Hurt(Damage, this);
            }

            climbBlend = Mathf.MoveTowards(climbBlend, climbing ? 1f : 0f, 5f * dt);
            skinIn.Climb = climbBlend;
            skinIn.ClimbPhase = climbPhase;
            skinIn.Velocity = velocity;
            skinIn.Speed = new Vector2(velocity.x, velocity.z).magnitude;
            // A fight hides the attack pose. A campaign attack in preparation holds a fixed 0.2
            // pose.
            skinIn.Attack = Fight != null ? -1f
                : campaignAttack != null && campaignAttack.Preparing ? 0.2f : attackTime;
            if (isFly) skinIn.Melee = IsFlyBonking || flyMode == FlyMode.Rebound;
            if (archer != null)
            {
                skinIn.Attack = archer.Attack;
                skinIn.Melee = archer.Melee;
                if (archer.Attack >= 0f && !archer.Melee) skinIn.Target = archer.AimPoint;
            }
            PlaceVisual();
            // A stunned body freezes in its pose, while PlaceVisual above still applies the topple
            // and daze.
            if (!(stunTimer > 0f)) AnimateBody(dt, ref skinIn);

            if (flashTimer > 0f)
            {
                flashTimer -= dt;
                // The hit flash lasts 0.08 s before the normal skin returns.
                if (flashTimer <= 0f) rend.sharedMaterial = baseMaterial;
            }
        }

        #region Climbing walls

        /// <summary>
        /// Starts or continues a climb when the target is well above the feet and a wall
        /// stands in the way; ends in a mantle over the top. True while climbing.
        /// </summary>
        bool UpdateClimb(ref Vector3 pos, Vector3 target, Vector3 dir, float speed, float dt)
        {
            // Works from the feet, the body centre minus HalfHeight.
            float feet = pos.y - HalfHeight;

            if (!climbing)
            {
                // A climb starts only when the target is at least 2.2 above the feet and the body
                // is trying to move.
                if (target.y - feet < 2.2f || speed <= 0f) return false;
                // The wall probe for starting a climb runs on every other frame.
                if (((Time.frameCount + frameOffset) & 1) != 0) return false;
                var toward = new Vector3(dir.x, 0f, dir.z);
                if (toward.sqrMagnitude < 0.01f) return false;
                toward.Normalize();

                // The probe is cast at body height, at least 0.5 above the feet, one radius plus
                // 0.4 ahead. A surface flatter than a 0.5 normal in y is floor, not wall.
                var at = new Vector3(pos.x, feet + Mathf.Max(0.5f, HalfHeight), pos.z);
                if (!Physics.Raycast(at, toward, out var wall, Radius + 0.4f,
                         Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    || wall.normal.y > 0.5f)
                    return false;
                // A player's body is not a wall to climb.
                if (wall.collider.GetComponentInParent<Player>() != null) return false;
                // A low ledge is stepped onto rather than climbed.
                if (StepUp(wall, groundY)) return false;

                climbing = true;
                climbMantle = false;
                // The wall normal is flattened. If it points straight up or down, the reverse of
                // the walking direction stands in.
                climbNormal = FlatNormal(wall.normal, -toward);
                Sfx.Play(SfxId.Growl, 0.25f, UnityEngine.Random.Range(1.2f, 1.5f), 0.1f);
            }

            // The target came down to this level: stop climbing.
            if (target.y - feet < 0.8f && !climbMantle)
            {
                climbing = false;
                return false;
            }

            // Climb speed is 65% of walking speed, never under 1.8.
            float rate = Mathf.Max(1.8f, speed * 0.65f);
            var inward = -climbNormal;

            if (!climbMantle)
            {
                // Probe at the feet: while the wall is still there, keep climbing it.
                if (Physics.Raycast(new Vector3(pos.x, feet + 0.35f, pos.z), inward, out var hit,
                        Radius + 0.7f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    && hit.normal.y < 0.5f)
                {
                    climbNormal = FlatNormal(hit.normal, climbNormal);
                    // The body settles 0.75 radius off the wall at 4 units per second.
                    var seat = hit.point + climbNormal * (Radius * 0.75f);
                    pos.x = Mathf.MoveTowards(pos.x, seat.x, 4f * dt);
                    pos.z = Mathf.MoveTowards(pos.z, seat.z, 4f * dt);

                    // Side-steer along the face toward the target's column.
                    var lateral = Vector3.Cross(Vector3.up, climbNormal);
                    var toTarget = target - pos;
                    toTarget.y = 0f;
                    // Sideways drift toward the target is clamped to ±1, so it is at most 0.35 ×
                    // the climb rate.
                    pos += lateral * (Mathf.Clamp(Vector3.Dot(toTarget, lateral), -1f, 1f) * rate * 0.35f * dt);

                    pos.y += rate * dt;
                    climbPhase += rate * dt / Mathf.Max(0.5f, 0.9f * Mathf.Max(0.6f, grow));
                }
                else
                {
                    // No wall at the feet means the top is reached: start the mantle.
                    climbMantle = true;
                    climbMantleTime = 0f;
                }
            }

            // Getting over the top: move in over the edge until there is ground underneath.
            if (climbMantle)
            {
                climbMantleTime += dt;
                // The mantle moves in over the edge at 80% of the rate and up at 25%.
                pos += inward * (rate * 0.8f * dt);
                pos.y += rate * 0.25f * dt;
                climbPhase += rate * dt / Mathf.Max(0.5f, 0.9f * Mathf.Max(0.6f, grow));

                // The climb ends on walkable ground found no lower than 0.4 below the feet at the
                // mantle's start.
                if (Physics.Raycast(new Vector3(pos.x, pos.y + 0.3f, pos.z), Vector3.down, out var top,
                        HalfHeight + 1.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    && top.normal.y > 0.5f && top.point.y > feet - 0.4f)
                {
                    groundY = top.point.y;
                    climbing = climbMantle = false;
                }
                else if (climbMantleTime > 1.5f)
                {
                    climbing = climbMantle = false;
                }
            }

            // While climbing, the body's ground is wherever its feet are.
            if (climbing) groundY = pos.y - HalfHeight;
            return climbing;
        }

        /// <summary>True when the riser is low enough to step onto and there is room above it.</summary>
        static bool StepUp(RaycastHit riser, float floorY)
        {
            // Tests 0.15 past the riser, inside the obstacle.
            var ahead = riser.point - riser.normal * 0.15f;
            // Something at 1.5 above the floor there means no room, so no step.
            if (Physics.CheckSphere(new Vector3(ahead.x, floorY + 1.5f, ahead.z), 0.1f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;
            // The top must be within 1.2 of the floor. With floor 0, a top at 1.0 is a step and
            // one at 1.3 is not.
            return Physics.Raycast(new Vector3(ahead.x, floorY + 2.2f, ahead.z), Vector3.down,
                       out var top, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && top.point.y <= floorY + 1.2f;
        }

        /// <summary>A wall's normal flattened to the ground plane; degenerate normals fall back.</summary>
        static Vector3 FlatNormal(Vector3 n, Vector3 fallback)
        {
            n.y = 0f;
            // The fallback covers a normal that points straight up or down.
            return n.sqrMagnitude > 0.0001f ? n.normalized : fallback;
        }
        #endregion

        /// <summary>Places the model under the body: emerge rise, jump offset, jolt, topple and daze.</summary>
        void PlaceVisual()
        {
            // The model hangs HalfHeight below the body centre.
            float y = -HalfHeight;
            if (Emerging)
            {
                float t = Mathf.Clamp01(spawnTime / species.SpawnDuration);
                // Walkers rise from 2.2 body heights plus 0.3 below ground. Fliers use -2.5, so
                // they drop 2.5 in from above. EaseOutBack overshoots a little before settling.
                float rise = Definition.flying ? -2.5f : HalfHeight * 2.2f + 0.3f;
                y -= rise * (1f - ProcAnim.EaseOutBack(t, 1.2f));
            }
            if (campaignAttack != null) y += campaignAttack.JumpOffset;
            visual.localPosition = new Vector3(0f, y, 0f) + JoltOffset();
            // The topple and daze rotations combine, so a dazed toppled body sways while lying
            // down.
            visual.localRotation = ToppleTilt() * DazeWobble();
        }

        void AnimateBody(float dt, bool force)
        {
            // A neutral input for a forced spawn pose: no attack, spawn or death, target far away.
            // Dt is at least 0.016.
            var input = new MonsterInput
            {
                Dt = Mathf.Max(dt, 0.016f), Time = Time.time,
                Spawn = 0f, Attack = -1f, Death = -1f,
                GroundY = groundY, Distance = 99f,
            };
            AnimateBody(dt, ref input, force);
        }

        static int camFrame;
        static Vector3 camPos;

        /// <summary>Tick the model's body. Off-screen bodies skip, far ones animate every
        /// second or fourth frame; skipped time is carried over to the next tick.</summary>
        void AnimateBody(float dt, ref MonsterInput input, bool force = false)
        {
            // Camera.main is read once per frame for all enemies.
            if (camFrame != Time.frameCount)
            {
                camFrame = Time.frameCount;
                var cam = Camera.main;
                camPos = cam != null ? cam.transform.position : Vector3.zero;
            }

            // Time is banked even when the tick is skipped, so the next tick catches up.
            animDebt += dt;
            if (!force)
            {
                // Bosses keep full-rate animation — there are only ever a few of them.
                if (!rend.isVisible && !IsBoss) return;
                float sqr = (transform.position - camPos).sqrMagnitude;
                // Beyond 38 units a body animates every second frame, and beyond 70 every fourth.
                int div = IsBoss ? 1 : sqr > 70f * 70f ? 4 : sqr > 38f * 38f ? 2 : 1;
                if (div > 1 && (Time.frameCount + frameOffset) % div != 0) return;
            }

            // The banked time is capped at 0.1 s. A body on every fourth frame at 60 fps gets
            // about 0.067 s per tick.
            input.Dt = Mathf.Min(Mathf.Max(animDebt, force ? 0.016f : 0f), 0.1f);
            animDebt = 0f;
            using (AnimateMarker.Auto()) body.Animate(ref input);
        }
        #region Damage

        /// <param name="amount">Damage after crit.</param>
        /// <param name="knock">Knockback direction and strength.</param>
        public void TakeDamage(float amount, bool crit = false, Vector3 knock = default,
                               EquipmentDamage kind = EquipmentDamage.Other,
                               EquipmentAttack stamp = default, Vector3 origin = default)
        {
            // The element context is read before anything runs, since calls made below can change
            // it.
            Element element = ElementContext.Current;
            CarrierType carrier = ElementContext.Carrier;
            bool quiet = ElementContext.Suppress;
            // Dormant bodies take no damage at all.
            if (Dormant) return;
            if (IsAlive && EquipmentCombat.Inventory != null)
                amount = EquipmentCombat.Inventory.ModifyHit(this, amount, crit, kind, stamp, origin);

            // A boss anatomy may redirect part of the amount.
            if (IsAlive && Anatomy != null) amount = Anatomy.Route(amount);
            if (!IsAlive) return;

            // A supported body takes a fifth less while its supporter lives.
            if (supportOwner != null && supportOwner.IsAlive
                && supportOwner.Life == supportLife
                && Time.time < supportUntil)
                amount *= 0.8f;

            // The multipliers apply in order: exposure, statuses, capstones, signature, then
            // attunement or fusion. The last two are mutually exclusive on whether a carrier is
            // set.
            if (exposeTimer > 0f) amount *= 1f + exposeAmount;
            amount *= IncomingStatusScale(element, carrier, quiet);
            amount *= Capstones.IncomingScale(this);

            if (!quiet && (kind == EquipmentDamage.Signature || carrier == CarrierType.Signature))
                amount *= Doctrines.SignatureDamage;

            if (carrier != CarrierType.None && !quiet)
                amount *= Attunement.DamageScale(this, element, crit);
            else if (!quiet && element != Element.None)
                amount *= FusionHost.SharedHitScale(element, this);

            // Nothing further happens when modifiers leave no damage.
            if (amount <= 0f) return;

            // Banking withholds body damage, never the element riding along.
            if (Banking.TryBank(this, amount))
            {
                // A banked hit still applies its element, with the context cleared so the
                // application doesn't count as a new elemental hit.
                if (!quiet && element != Element.None)
                {
                    using (ElementContext.Clear())
                        ApplyElement(element, amount);
                }
                return;
            }

            // Sigils may change the amount and return how many times the element applies. Quiet
            // hits skip them.
            int applications = quiet ? 0 : SigilEffects.OnHit(ref amount, crit);
            // A proxy forwards the hit to the host and also shows it locally at once.
            if (IsNetProxy) CoopEnemies.ForwardDamage(this, amount, crit, knock);

            LastHitDamage = amount;
            Health -= amount;
            Hit?.Invoke(this, amount);
            DamageDealt?.Invoke(this, amount, element, carrier);
            // Knockback is 5% for bosses, 40% for elites and full for others. Archers and anchored
            // bodies stay put.
            if (archer == null && !Anchored) knockback += knock * (IsBoss ? 0.05f : IsElite ? 0.4f : 1f);
            flashTimer = 0.08f;
            rend.sharedMaterial = Prims.Mat(Color.white);

            Vector3 hitFrom = knock.sqrMagnitude > 0.01f ? knock : -transform.forward;
            using (AttackFx.Pause())
            {
                if (!quiet) DamagePopups.SpawnDamage(Position + Vector3.up * HalfHeight, amount, crit);
                body.Hit(hitFrom, IsBoss ? 0.25f : (amount / Mathf.Max(1f, MaxHealth) * 3f + (crit ? 0.6f : 0.35f)));
                // Debris is 4 pieces on a crit, 2 otherwise, limited by Gore's per-frame budget.
                Gore(Position + Vector3.up * HalfHeight * 0.4f, crit ? 4 : 2, 3f);
            }

            bool killedByThis = Health <= 0f;
            Vector3 hitAt = Position;
            // Read before AfterElementHit, whose discharge clears the charge.
            if (!quiet) WasCharged = chargedTimer > 0f;
            // Whatever follows from this hit carries no element of its own.
            using (ElementContext.Clear())
            {
                if (!quiet) AfterElementHit(element, amount, killedByThis, applications, crit);
                if (!quiet && carrier != CarrierType.None)
                    Attunement.AfterHit(this, element, amount);

                // The IsAlive check covers a reaction that already killed the body. Die must run
                // only once.
                if (killedByThis && IsAlive)
                {
                    using (AttackFx.Pause()) Die(hitFrom);
                }

                EquipmentInventory eq = EquipmentCombat.Inventory;
                // Equipment hears every hit, including the killing one, with the position taken
                // before death.
                if (eq != null) eq.AfterHit(this, amount, kind, stamp, killedByThis, hitAt);
            }
        }

        /// <summary>A push without damage. Does not cancel the attack.</summary>
        public void Push(Vector3 knock)
        {
            // A proxy only forwards the push. The host applies it.
            if (IsNetProxy) { CoopEnemies.ForwardEffect(this, CoopEnemies.Effect.Push, 0f, 0f, knock); return; }
            if (archer == null && !Anchored) knockback += knock * (IsBoss ? 0.05f : IsElite ? 0.4f : 1f);
        }

        /// <summary>A visual jolt of the model, never a knockback.</summary>
        public void Jolt(Vector3 push, float metres)
        {
            if (!IsAlive || IsPuppet) return;
            push.y = 0f;
            if (push.sqrMagnitude < 0.0001f) return;
            // Bosses take 12% of a jolt. Others take it divided by size. At 60 per metre, a 0.1 m
            // jolt on size 2 adds 3 units/s, and the velocity is capped at 36.
            float per = IsBoss ? 0.12f : 1f / Mathf.Max(1f, grow);
            joltVelocity = Vector3.ClampMagnitude(
                joltVelocity + push.normalized * (metres * per * 60f), 36f);
        }

        /// <summary>Damped spring for the jolt; offsets are capped at MaxJolt metres.</summary>
        const float JoltFrequency = 5f;
        /// <summary>
        /// Spring settings: 5 Hz with 0.55 damping and a 0.6 offset cap. JoltKick isn't read here;
        /// Jolt uses 60 directly.
        /// </summary>
        const float JoltDamping = 0.55f;
        const float JoltKick = 60f;
        const float MaxJolt = 0.6f;
        Vector3 jolt;
        Vector3 joltVelocity;
        int joltFrame = -1;

        /// <summary>The current jolt, in the body's local space.</summary>
        Vector3 JoltOffset()
        {
            // The spring steps once per frame, even when both PlaceVisual and UpdateDeath read it.
            if (joltFrame != Time.frameCount)
            {
                joltFrame = Time.frameCount;
                // Tiny leftovers snap to exactly zero so the spring comes to rest.
                if (jolt.sqrMagnitude < 0.00000001f && joltVelocity.sqrMagnitude < 0.000001f)
                    jolt = joltVelocity = Vector3.zero;
                else
                {
                    float dt = Time.deltaTime;
                    float w = 2f * Mathf.PI * JoltFrequency;
                    float w2 = w * w;
                    float a1 = 2f * JoltDamping * w;
                    // A semi-implicit step of the damped spring. It stays stable even at large
                    // frame times.
                    joltVelocity = (joltVelocity - jolt * (w2 * dt)) / (1f + a1 * dt + w2 * dt * dt);
                    jolt = Vector3.ClampMagnitude(jolt + joltVelocity * dt, MaxJolt);
                }
            }
            if (jolt.sqrMagnitude <= 0f) return Vector3.zero;
            // The offset is world-space and the model is a child, so it is turned into local
            // space.
            return transform.InverseTransformDirection(jolt);
        }

        public void Stun(float seconds)
        {
            if (!IsAlive || Emerging) return;
            // A proxy forwards the stun and also applies it locally for immediate feedback.
            if (IsNetProxy) CoopEnemies.ForwardEffect(this, CoopEnemies.Effect.Stun, seconds, 0, default);
            // Bosses are stunned a quarter as long and elites 60%. A shorter stun never cuts a
            // longer one.
            if (IsBoss) seconds *= 0.25f;
            else if (IsElite) seconds *= 0.6f;
            stunTimer = Mathf.Max(stunTimer, seconds);
            // Any attack in progress is cancelled.
            attackTime = -1f;
        }

        float toppleEnd = -1f;

        /// <summary>
        /// The knockdown pose: a quick fall over ToppleFall seconds, held for the stun,
        /// and a rise over ToppleRise seconds at its end.
        /// </summary>
        const float ToppleFall = 0.16f;
        const float ToppleRise = 0.22f;
        const float ToppleAngle = 82f;

        float toppleStart;
        Vector3 toppleAxis;

        /// <summary>Stun and knock the body over in the given direction. Bosses keep their feet.</summary>
        public void Topple(float seconds, Vector3 fall)
        {
            // A body still lying from a previous topple can't be toppled again.
            if (!IsAlive || Emerging || IsBoss || IsPuppet || Definition.flying
                || archer != null || Time.time < toppleEnd) return;
            fall.y = 0f;
            if (fall.sqrMagnitude < 0.0001f) fall = transform.forward;
            Stun(seconds);
            toppleStart = Time.time;
            // The pose lasts as long as the stun actually applied, after boss and elite scaling.
            toppleEnd = Time.time + stunTimer;
            // The tilt axis lies across the fall direction, so the body tips toward it.
            toppleAxis = Vector3.Cross(Vector3.up, fall.normalized);
        }

        Quaternion ToppleTilt()
        {
            if (toppleEnd < 0f) return Quaternion.identity;
            // When the stun ends early, the end moves so the body starts rising now.
            if (stunTimer <= 0f && Time.time < toppleEnd - ToppleRise)
                toppleEnd = Time.time + ToppleRise; // the stun ended early: start getting up
            float now = Time.time;
            if (now >= toppleEnd)
            {
                toppleEnd = -1f;
                return Quaternion.identity;
            }
            float fall = Mathf.Clamp01((now - toppleStart) / ToppleFall);
            float rise = Mathf.Clamp01((toppleEnd - now) / ToppleRise);
            // The fall eases in as the square of progress, the rise follows SmoothStep, and the
            // lower of the two wins. For example, 0.08 s in, the body tilts 0.25 × 82 = 20.5
            // degrees.
            float up = Mathf.Min(fall * fall, Mathf.SmoothStep(0f, 1f, rise));
            return Quaternion.AngleAxis(ToppleAngle * up, transform.InverseTransformDirection(toppleAxis));
        }

        public void Slow(float amount, float seconds)
        {
            if (!IsAlive) return;
            if (IsNetProxy) CoopEnemies.ForwardEffect(this, CoopEnemies.Effect.Slow, amount, seconds, default);
            // Bosses take half the slow, and any slow is capped at 80%.
            amount = Mathf.Clamp(amount * (IsBoss ? 0.5f : 1f), 0f, 0.8f);
            // A stronger slow always replaces the current one. A weaker one applies only when no
            // slow is active. The duration never shortens.
            if (slowTimer <= 0f || amount >= slowAmount) slowAmount = amount;
            slowTimer = Mathf.Max(slowTimer, seconds);
            if (statusMask != 0) StatusReactions.Check(this, ReactionCond.Slowed, 0f);
        }

        public void Expose(float bonus, float seconds)
        {
            if (!IsAlive) return;
            // While exposed, the larger bonus wins. A fresh exposure takes the new bonus as is.
            exposeAmount = exposeTimer > 0f ? Mathf.Max(exposeAmount, bonus) : bonus;
            exposeTimer = Mathf.Max(exposeTimer, seconds);
        }

        /// <summary>Hits and deaths sling debris; bounded per frame so swarms don't flood the scene.</summary>
        void Gore(Vector3 at, int count, float speed)
        {
            // Bursts stop once more than 40 pieces have been counted this frame. The last burst
            // may go over. Bodies beyond 30 units of the player make none.
            if (goreFrame != Time.frameCount) { goreFrame = Time.frameCount; gore = 0; }
            if (gore > 40 || !NearPlayer(30f)) return;
            gore += count;
            Fx.Burst(FxKind.Debris, at, species.BloodColor, count, speed, 0.07f * grow, 0.5f, Radius * 0.5f);
        }

        /// <summary>Set the snare stack count; one visible rope ring per stack.</summary>
        public void SetSnare(int stacks)
        {
            // Every call also restarts the 3 s snare expiry.
            SnareStacks = Mathf.Max(0, stacks);
            snareTime = Time.time;
            int want = Mathf.Min(SnareStacks, MaxSnareRings);
            // Rings are built only when first needed.
            if (want > 0 && snareRings == null) BuildSnareRings();
            if (snareRings != null)
                for (int i = 0; i < snareRings.Length; i++)
                    snareRings[i].gameObject.SetActive(i < want);
            if (SnareStacks > 0 && statusMask != 0 && IsAlive)
                StatusReactions.Check(this, ReactionCond.Snared, 0f);
            // A proxy forwards the new stack count to the host.
            if (IsNetProxy && IsAlive) CoopEnemies.ForwardEffect(this, CoopEnemies.Effect.Snare, SnareStacks, 0f, default);
        }

        /// <summary>Rope rings stacked around the body, built for its current size.</summary>
        void BuildSnareRings()
        {
            snareRings = new Transform[MaxSnareRings];
            snareRingGrow = grow;
            for (int i = 0; i < MaxSnareRings; i++)
            {
                var ring = Shapes.Make(ModelKit.Torus, RopeColor, transform, "Snare", false).transform;
                // Rings are a little wider than the body, stacked 0.16 apart from -0.4 to 0.4
                // around its centre, each tilted up to 14 degrees.
                float width = Radius * 2f + 0.25f;
                ring.localScale = new Vector3(width, 0.9f, width);
                ring.localPosition = new Vector3(0f, (i - 2.5f) * 0.16f, 0f);
                ring.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-14f, 14f), 0f, UnityEngine.Random.Range(-14f, 14f));
                ring.gameObject.SetActive(false);
                snareRings[i] = ring;
            }
        }

        /// <summary>Throw the body: it slides and spins, damaging what it runs into.</summary>
        public void Hurl(Vector3 velocity, float duration, float impactDamage, PlayerStats stats, float spin = 1100f)
        {
            // Archers, puppets and anchored bodies can't be thrown. A proxy only forwards the
            // throw.
            if (archer != null || IsPuppet || Anchored) return;
            if (IsNetProxy) { CoopEnemies.ForwardEffect(this, CoopEnemies.Effect.Hurl, duration, impactDamage, velocity); return; }
            hurlVelocity = new Vector3(velocity.x, 0f, velocity.z);
            // Each FurnitureSliders stack lengthens the throw by 25%.
            hurlTimer = duration * (1f + 0.25f * EquipmentCombat.Stacks(EquipmentId.FurnitureSliders));
            hurlDamage = impactDamage;
            hurlStats = stats;
            hurlSpin = spin;
            // A throw ends any stun and clears the set of bodies already hit.
            stunTimer = 0f;
            hurlHits.Clear();
            knockback = Vector3.zero;
        }

        void UpdateHurl(ref Vector3 pos, float dt)
        {
            hurlTimer -= dt;
            Vector3 step = hurlVelocity * dt;
            // A steep wall within this frame's step plus the radius stops the throw at once. With
            // the WallInspectionHammer item it also deals 24 per stack, times the thrower's damage
            // stat.
            if (step.sqrMagnitude > 0f && Physics.Raycast(pos, step.normalized, out var wall, step.magnitude + Radius,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(wall.normal.y) < 0.5f)
            {
                // A wall stops the throw dead.
                hurlTimer = 0f;
                hurlVelocity = Vector3.zero;
                if (EquipmentCombat.Has(EquipmentId.WallInspectionHammer))
                    EquipmentCombat.Inventory.Deal(EquipmentId.WallInspectionHammer, this,
                        24 * EquipmentCombat.Stacks(EquipmentId.WallInspectionHammer)
                           * (hurlStats != null ? hurlStats.Get(StatType.Damage) : 1f),
                        Vector3.zero);
                return;
            }
            pos += step;
            transform.Rotate(0f, hurlSpin * dt, 0f, Space.World);
            if (burnTimer > 0f && NearPlayer(40f))
                Fx.Burst(FxKind.Spark, pos, StatusTuning.BurnColor, 1, 1f, 0.22f, 0.4f, Radius * 0.5f);

            EnemyRegistry.Query(pos, Radius + 0.35f, neighbours, includePuppets: true);
            foreach (var other in neighbours)
            {
                // hurlHits lets each body be struck only once per throw.
                if (other == this || !other.IsAlive || !hurlHits.Add(other)) continue;
                bool crit = false;
                float damage = hurlStats != null ? hurlStats.RollDamage(hurlDamage, out crit) : hurlDamage;
                Vector3 side = Vector3.Cross(Vector3.up, hurlVelocity.normalized) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                // The struck body is knocked along the throw at 9 and to a random side at 5.
                other.TakeDamage(damage, crit, hurlVelocity.normalized * 9f + side * 5f, EquipmentDamage.Collision);
                HurlImpact?.Invoke(this, other);
                if (statusMask != 0 && IsAlive) StatusReactions.OnHurlImpact(this, other);
                if (!IsAlive) return;
                // Each impact costs the thrown body 15% of its speed.
                hurlVelocity *= 0.85f;
                // Only the first three impacts of a throw get the text and sound.
                if (hurlHits.Count <= 3)
                {
                    DamagePopups.Spawn(other.Position + Vector3.up * (other.HalfHeight + 0.6f), "BONK!",
                        new Color(1f, 0.75f, 0.3f), 1.15f);
                    Sfx.Play(SfxId.Bonk, 0.55f, 1f, 0.06f);
                    Fx.Burst(FxKind.Spark, (pos + other.Position) * 0.5f, new Color(1f, 0.9f, 0.5f), 6, 6f, 0.2f, 0.25f, 0.1f);
                }
                // The thrown body takes half of what it deals.
                TakeDamage(damage * 0.5f, false, Vector3.zero, EquipmentDamage.Collision);
                // The half damage to the thrown body can kill it, which ends the throw here.
                if (!IsAlive) return;
            }

            // When the throw ends, 30% of its remaining speed carries on as knockback.
            if (hurlTimer <= 0f) knockback = hurlVelocity * 0.3f;
        }

        void Die(Vector3 push)
        {
            // A bat dying mid-dive returns its slot first.
            if (IsBatDiving) { BatFlock.DiveDone(); batMode = BatMode.Wheel; }
            IsAlive = false;
            // A kill credited to a teammate isn't counted locally and raises KilledByTeammate
            // instead of Killed.
            bool teammate = DiedToTeammate;
            if (!teammate && GameManager.Instance != null) GameManager.Instance.AddKill();
            if (teammate) KilledByTeammate?.Invoke(this);
            else Killed?.Invoke(this);
            CoopEnemies.OnDied(this, push);

            var pickups = PickupSpawner.Instance;
            if (pickups != null)
            {
                Vector3 feet = FeetPosition;
                // Experience is the body's value times several run-wide multipliers.
                pickups.SpawnXp(feet, XpValue * Hubris.Tithe(feet) * Coop.XpScale * HotStreak.Pay * Curses.Xp);
                if (!NoLoot)
                {
                    // A main boss always drops a god relic: its home campaign, or the current
                    // stage's when the model has none.
                    if (IsBoss && !IsWarden)
                    {
                        int stage = GameBootstrap.Instance != null ? GameBootstrap.Instance.Stage : 1;
                        GodRelicPickup.Spawn(CampaignDefinition.HomeOf(Definition.model) ?? CampaignDefinition.ForStage(stage).id,
                            feet + Vector3.right * 2.5f);
                    }
                    else if (IsBoss && UnityEngine.Random.value < GodRelicCatalog.WardenDropChance)
                    {
                        string home = CampaignDefinition.HomeOf(Definition.model);
                        if (home != null && GodRelicCatalog.IsWardenRelic(home))
                            GodRelicPickup.Spawn(home, feet + Vector3.right * 2.5f);
                    }
                    // Bosses always drop a chest. Elites drop one when the elite chest roll
                    // passes, and otherwise a bonus drop.
                    if (IsBoss || (IsElite && pickups.EliteChest(feet)))
                        RunEconomy.Instance?.DropChest(feet, true, false);
                    else
                        pickups.BonusDrop(feet, IsElite);
                }
            }

            bool wasBoss = IsBoss;
            hurlTimer = 0f;
            EnemyRegistry.Unregister(this);
            SetSnare(0);
            rend.sharedMaterial = baseMaterial;
            flashTimer = 0f;
            dying = true;
            deathTime = 0f;
            fallSpeed = 0f;
            // A body dying on a wall or mid-leap falls to the ground found below it, up to 80
            // units down.
            if (climbing || IsLeaping)
            {
                // Off the wall or out of the air: fall to the ground below.
                climbing = climbMantle = false;
                leapDuration = 0f;
                deathFall = true;
                groundY = Physics.Raycast(transform.position, Vector3.down, out var gh, 80f,
                              Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    ? gh.point.y : groundY - 10f;
            }
            push.y = 0f;
            // The death direction is stored in local space. With no horizontal push the body falls
            // back.
            body.DeathDir = push.sqrMagnitude > 0.001f ? transform.InverseTransformDirection(push.normalized) : Vector3.back;
            // The death slide is half the push, with the push capped at 8 units. Archers don't
            // slide.
            knockback = push.sqrMagnitude > 0.001f && archer == null
                ? push.normalized * Mathf.Min(push.magnitude, 8f) * 0.5f
                : Vector3.zero;
            archer?.Interrupt();
            Gore(Position + Vector3.up * HalfHeight * 0.5f, 9, 4.5f);
            species.OnDeath(this);
            ClearStatuses();
            Fight?.OwnerGone();
            // Only the main boss ends the boss encounter. Side bosses and proxies don't.
            if (wasBoss && !IsSideBoss && !IsNetProxy && GameManager.Instance != null)
                GameManager.Instance.BossDefeated();
        }

        void UpdateDeath(float dt)
        {
            deathTime += dt;
            Vector3 pos = transform.position + knockback * dt;
            // The death slide decays at e^(-6t).
            knockback *= Mathf.Exp(-6f * dt);
            // Fliers and bodies marked to fall drop under 18 units per second squared of gravity
            // until they reach their ground.
            if (Definition.flying || deathFall)
            {
                float floor = groundY + HalfHeight;
                fallSpeed += 18f * dt;
                pos.y = Mathf.Max(floor, pos.y - fallSpeed * dt);
            }
            transform.position = pos;

            float hold = species.DeathDuration;
            float y = -HalfHeight;
            // After DeathDuration the model sinks over SinkDuration by 0.8 × (2 × HalfHeight +
            // 0.4), then the body is returned to the pool.
            if (deathTime > hold)
            {
                // Sink into the ground, then go back to the pool.
                float sink = (deathTime - hold) / species.SinkDuration;
                y -= ProcAnim.Smooth01(sink) * (HalfHeight * 2f + 0.4f) * 0.8f;
                if (sink >= 1f)
                {
                    Release();
                    return;
                }
            }
            if (campaignAttack != null) y += campaignAttack.JumpOffset;
            visual.localPosition = new Vector3(0f, y, 0f) + JoltOffset();

            var input = new MonsterInput
            {
                Dt = dt, Time = Time.time, Velocity = Vector3.zero, Death = deathTime,
                Attack = -1f, Spawn = 1f, GroundY = groundY,
                Target = Player.Instance != null ? Player.Instance.Position : pos,
            };
            AnimateBody(dt, ref input);
        }

        public void Despawn()
        {
            // Only a living or dying body is released, so a second call does nothing.
            if (IsAlive || dying) Release();
        }

        void Release()
        {
            // A bat still holding a dive slot gives it back before the body leaves.
            if (IsBatDiving) { BatFlock.DiveDone(); batMode = BatMode.Wheel; }
            EndFight();
            IsAlive = false;
            dying = false;
            hurlTimer = 0f;
            EnemyRegistry.Unregister(this);
            CoopEnemies.OnReleased(this);
            // The pool callback runs last, after every flag and registry entry is cleared.
            release?.Invoke(this);
        }

        void OnDisable()
        {
            // Disabling the object ends its life without the pool callback, and removes it from
            // the registry.
            IsAlive = false;
            dying = false;
            EnemyRegistry.Unregister(this);
        }

        #endregion
    }
}
