using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A bell swinging in a church tower: tolls when the player first comes close,
    /// then every half minute or so while they stay near. Each toll swings the
    /// bell, and the swing dies away between tolls.
    /// </summary>
    public class BellToll : MonoBehaviour
    {
        public float radius = 50f;

        [Tooltip("Toll at once when the player first comes this close (0 = never).")]
        public float tollOnArrival;
        public Vector2 interval = new(25f, 50f); // seconds between tolls

        float next = -1f, swing;
        bool arrived;
        Quaternion rest;

        void Start() => rest = transform.localRotation;

        void Update()
        {
            // The swing fades at 4 degrees a second, so a 22 degree toll dies out in about 5.5
            // seconds.
            swing = Mathf.MoveTowards(swing, 0f, Time.deltaTime * 4f);
            transform.localRotation = rest * Quaternion.Euler(Mathf.Sin(Time.time * 2.4f) * swing, 0f, 0f);
            var p = Player.Instance;
            // Out of range the bell keeps swinging down but never tolls; a zero deltaTime (paused)
            // also stops tolls.
            if (p == null || Time.deltaTime <= 0f || Vector3.Distance(p.Position, transform.position) > radius)
                return;
            // The first toll comes 4 to 10 seconds after the player first enters the radius, not a
            // full interval later.
            if (next < 0f)
                next = Time.time + Random.Range(4f, 10f);
            // The arrival toll fires once per bell, and only if tollOnArrival is set below the
            // outer radius it is checked inside.
            if (!arrived && tollOnArrival > 0f && Vector3.Distance(p.Position, transform.position) < tollOnArrival)
            {
                arrived = true;
                Toll(1f);
                ThirdPersonCamera.Shake(0.4f); // the room answering it
                return;
            }
            if (Time.time >= next)
                Toll(0.9f);
        }

        void Toll(float volume)
        {
            // Every toll, arrival included, schedules the next one from now.
            next = Time.time + Random.Range(interval.x, interval.y);
            swing = 22f;
            // Heard out to one and a half times the radius, so the toll carries past the zone
            // where it is triggered.
            Stingers.PlayAt(StingerId.Bell, transform.position, volume, radius * 1.5f,
                            Random.Range(0.92f, 1.02f), AudioBus.Ambience);
        }
    }

    /// <summary>
    /// A looping sound source placed like any prop, fading out with distance;
    /// its volume follows the ambience setting.
    /// </summary>
    public class WhisperZone : MonoBehaviour
    {
        public float maxDistance = 12f;
        public float volume = 0.55f;
        public StingerId sound = StingerId.Whisper;

        AudioSource src;

        /// <summary>
        /// The loop is built once; changing maxDistance or sound later has no effect, only volume
        /// is applied each frame.
        /// </summary>
        void Start() => src = Stingers.Loop(sound, transform, volume, maxDistance);

        void Update()
        {
            if (src != null)
                src.volume = volume * GameSettings.AmbienceGain; // settings move it live
        }
    }

    /// <summary>Throw a door shut behind the player, then let it come open.</summary>
    public class DoorSlam : ScareTrigger
    {
        [Tooltip("How long the door stays shut before it creaks open again.")]
        public float holdShut = 2.5f;

        [Tooltip("Hinge to the door's far edge, plus the player's radius: how close is too close to swing it open into.")]
        public float swingReach = 3.6f;

        public Transform door;
        public float closedYaw; // yaw of the door when shut

        protected override void Fire() => StartCoroutine(Slam());

        System.Collections.IEnumerator Slam()
        {
            Quaternion from = door.rotation;
            Quaternion to = Quaternion.Euler(0f, closedYaw, 0f);
            // Dividing by 0.2 makes the loop last about 0.2 seconds whatever the frame rate; t * t
            // gives 25% of the swing at the halfway point.
            for (float t = 0f; t < 1f; t += Time.deltaTime / 0.2f)
            {
                door.rotation = Quaternion.Slerp(from, to, t * t); // accelerating - like being pushed
                yield return null;
            }
            door.rotation = to;
            Stingers.PlayAt(StingerId.Slam, door.position, 1f, 40f, 1f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.5f);
            for (float t = 0f; t < 0.4f; t += Time.deltaTime) // jolt then settle
            {
                // The wobble is 3 degrees at first and fades linearly to zero over the 0.4
                // seconds, so the door ends exactly on its closed yaw.
                door.rotation = to * Quaternion.Euler(0f, Mathf.Sin(t * 50f) * 3f * (1f - t / 0.4f), 0f);
                yield return null;
            }
            door.rotation = to;
            yield return new WaitForSeconds(holdShut);
            // Reopen the other way if the player stands close on the side it would swing into.
            Quaternion open = from;
            var p = Player.Instance;
            if (p != null)
            {
                // Flattened to the ground plane so standing on a step or slope does not change
                // which side the player is on.
                Vector3 tos = Vector3.ProjectOnPlane(p.Position - door.position, Vector3.up);
                Vector3 hinge = to * Vector3.right;
                // The product of the two dots is positive only when the player and the door's open
                // edge lie on the same side of the hinge axis, i.e. the player stands where the
                // door would swing back into.
                bool behind = Vector3.Dot(tos, hinge) * Vector3.Dot(from * Vector3.forward, hinge) > 0f;
                if (behind && tos.sqrMagnitude < swingReach * swingReach)
                    open = to * Quaternion.Inverse(Quaternion.Inverse(to) * from);
            }
            Stingers.PlayAt(StingerId.Creak, door.position, 0.9f, 30f, 0.6f, AudioBus.Effects);
            for (float t = 0f; t < 1f; t += Time.deltaTime / 1.6f)
            {
                // Ease-out: 1 - (1 - t)^2 starts fast and slows, so at t = 0.5 the door is already
                // 75% open.
                door.rotation = Quaternion.Slerp(to, open, 1f - (1f - t) * (1f - t));
                yield return null;
            }
            door.rotation = open;
        }
    }

    /// <summary>
    /// A hanging body that thrashes toward the player with a moan and a creak,
    /// then hangs still again, crooked.
    /// </summary>
    public class Lunger : ScareTrigger
    {
        public Transform body;

        protected override void Fire() => StartCoroutine(Thrash());

        System.Collections.IEnumerator Thrash()
        {
            if (body == null)
                yield break;
            Vector3 pos = body.position;
            Quaternion rot = body.rotation;
            Stingers.PlayAt(StingerId.Moan, pos, 1f, 25f, 1.1f, AudioBus.Effects);
            Stingers.PlayAt(StingerId.Creak, pos, 0.8f, 20f, 1.8f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.3f);
            var p = Player.Instance;
            // With no player it lunges along its own back, so it still moves somewhere.
            Vector3 toward = p != null
                ? Vector3.ProjectOnPlane(p.Position - pos, Vector3.up).normalized
                : -body.forward;
            for (float t = 0f; t < 1.8f; t += Time.deltaTime)
            {
                float left = 1f - t / 1.8f;
                float shake = Mathf.PerlinNoise(t * 14f, 0f) - 0.5f;
                // Only the positive half of the sine is kept, so the body jerks toward the player
                // and back rather than away; the reach shrinks to zero as time runs out.
                body.position = pos + toward * Mathf.Max(0f, Mathf.Sin(t * 22f)) * 0.3f * left;
                body.rotation = rot * Quaternion.Euler(shake * 30f * left,
                    (Mathf.PerlinNoise(0f, t * 12f) - 0.5f) * 40f * left,
                    (Mathf.PerlinNoise(t * 9f, 3f) - 0.5f) * 30f * left);
                yield return null;
            }
            body.position = pos;
            // The crooked tilt builds on the starting rotation, so every further trigger tilts it
            // another 12 degrees.
            body.rotation = rot * Quaternion.Euler(0f, 0f, 12f); // it hangs there crooked
        }
    }

    /// <summary>
    /// A figure that appears ahead of the player on a lightning flash, a little
    /// closer each time. While shown it stands as a real enemy that can be hit.
    /// By chance, or when watched too long from the later steps, it charges.
    /// Killed, it is banished for a longer while.
    /// </summary>
    public class Apparition : MonoBehaviour
    {
        public System.Func<int, bool> activeIn;

        public float[] distances = { 42f, 31f, 22f, 14f }; // each ahead, one per visit
        public float chance = 0.55f;
        public float berserkChance = 0.01f; // chance to charge at the earlier steps
        public float berserkChanceClose = 0.08f; // chance to charge at the closest step
        public int gazeFromStep = 3;
        public float gazeTime = 0.75f;
        public float gazeCos = 0.97f;
        public float chaseSpeedMultiplier = 1.3f;
        public float chaseDamageFraction = 0.2f;
        public float chaseCooldown = 90f;
        public float health = 300f;
        public float xp = 40f;
        public float staggerEvery = 0.25f;
        public float hurtStagger = 0.9f;
        public float banishTime = 150f;

        Transform figure;              // the shape a watcher sees
        MeshRenderer figureRenderer;
        Material[] figureMaterials;
        Material[] flashMaterials;
        EnemyDefinition definition;    // what it stands up as
        Enemy stand;                   // the embodied standee, while there is one
        int step;
        float cooldownUntil, hurt, flashUntil, reelUntil;
        bool busy, flashing;

        void Start()
        {
            figure = VoxelProps.Place(transform, VoxelProps.Watcher(), Vector3.zero, 0f, 1f, false, default, "The Watcher");
            figure.gameObject.SetActive(false);
            figureRenderer = figure.GetComponent<MeshRenderer>();
            figureMaterials = figureRenderer.sharedMaterials;
            flashMaterials = new Material[figureMaterials.Length];
            for (int i = 0; i < flashMaterials.Length; i++)
                flashMaterials[i] = Prims.Mat(Color.white);
            definition = new EnemyDefinition
            {
                name = "The Watcher", model = EnemyModel.Stalker,
                scale = 1.2f, health = health, speed = 0f, damage = 0f, xp = xp,
            };
            // One standee is made up front and reused by every appearance; Embody only makes a new
            // one if it was destroyed.
            stand = Enemy.Create(definition);
            Enemy.Hit += OnHit;
            if (Storm.Instance != null)
                Storm.Instance.Flashed += OnFlash;
            // The figure cannot appear in the first 20 seconds after the level starts.
            cooldownUntil = Time.time + 20f; // not straight away
        }

        void OnDestroy()
        {
            if (Storm.Instance != null)
                Storm.Instance.Flashed -= OnFlash;
            Enemy.Hit -= OnHit;
            // The standee is not under this transform: it must go with the figure.
            if (stand != null)
                Destroy(stand.gameObject);
        }

        void OnHit(Enemy e, float amount)
        {
            if (e != stand)
                return;
            hurt += amount;
            flashUntil = Time.time + 0.08f;
        }

        void Update()
        {
            // The renderer is swapped only when the flash state changes, not every frame.
            bool now = Time.time < flashUntil;
            if (now == flashing || figureRenderer == null)
                return;
            flashing = now;
            figureRenderer.sharedMaterials = now ? flashMaterials : figureMaterials;
        }

        /// <summary>
        /// Stands a real enemy on the figure's spot, with its health scaled like
        /// every other spawn; when killed it is only hidden.
        /// </summary>
        void Embody()
        {
            if (stand == null)
                stand = Enemy.Create(definition);   // destroyed before - make another
            // Despawning first clears a standee left over from an earlier appearance before it is
            // spawned again.
            stand.Despawn();                 // clear any earlier spawn
            EnemySpawner spawner = EnemySpawner.Instance;
            float health = Difficulty.EnemyHealth
                * (spawner != null ? spawner.HealthMult * spawner.enemyHealthScale : 1f);
            stand.gameObject.SetActive(true);
            // On death the standee is only deactivated, not destroyed, so StandGone sees it dead
            // and Gone can tell a kill from a vanishing.
            stand.Spawn(definition, figure.position, health, 1f, false, false,
                        e => e.gameObject.SetActive(false), 1f,
                        spawner != null ? spawner.XpMult : 1f, true);
            hurt = 0f;
        }

        /// <summary>Whether the embodied figure is missing or dead.</summary>
        bool StandGone => stand == null || !stand.IsAlive;

        void OnFlash(float visibility)
        {
            // The busy flag keeps a second flash from starting another appearance while one is
            // still running.
            if (busy || visibility < 0.5f || Time.time < cooldownUntil || Random.value > chance)
                return;
            var p = Player.Instance;
            var cam = Camera.main;
            if (p == null || cam == null)
                return;
            var sd = StageDirector.Current;
            if (sd == null)
                return;
            if (sd.HoldEvents)        // staged runs are scripted - no random figures in them
                return;
            if (activeIn != null && !activeIn(sd.ZoneIndexAt(p.Position)))
                return;

            Vector3 fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // Up to four random sideways offsets within 9 units are tried; if none lands in
            // bounds, on ground and in plain view, this flash shows nothing.
            for (int t = 0; t < 4; t++)          // try lateral offsets till one lands on ground and is unblocked
            {
                // step indexes distances, so it must stay below distances.Length; Show wraps it to
                // 0 after the last entry.
                Vector3 target = p.Position + fwd * distances[step] + side * Random.Range(-9f, 9f);
                if (!World.InBounds(target, 4f) || !World.TryGround(target, p.Position.y, out float gy))
                    continue;
                target.y = gy;
                var eye = cam.transform.position;
                // The line is checked to 2.8 units above the ground, roughly head height, so a
                // figure half hidden behind a low wall still counts as visible.
                if (Physics.Linecast(eye, target + Vector3.up * 2.8f,
                                     Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    continue;
                StartCoroutine(Appearance(target, p.Position));
                return;
            }
        }

        System.Collections.IEnumerator Appearance(Vector3 p, Vector3 playerPos)
        {
            busy = true;
            yield return Show(p, playerPos);
            if (stand != null)
                stand.Despawn();
            busy = false;
        }

        System.Collections.IEnumerator Show(Vector3 p, Vector3 playerPos)
        {
            Vector3 facing = (playerPos - p);
            facing.y = 0f;
            figure.position = p;
            // The figure faces away from the player, along -facing.
            figure.rotation = Quaternion.LookRotation(-facing.normalized);
            figure.gameObject.SetActive(true);
            Embody();
            bool last = step == distances.Length - 1;
            // The last step uses the higher charge chance; a charge resets the steps so the next
            // run starts far away again.
            bool berserk = Random.value < (last ? berserkChanceClose : berserkChance);
            if (last || berserk)
            {
                Stingers.Play(StingerId.Shriek, 1f, 1f, AudioBus.Effects);
                ThirdPersonCamera.Shake(0.5f);
            }
            if (berserk)
            {
                step = 0;
                yield return Chase();
                yield break;
            }
            // From gazeFromStep on, it stays longer and reacts to being looked at.
            float shown = last ? 0.5f : 0.3f;
            // With the default of 3 and four distances, only the closest step can be caught
            // watching.
            bool gazeArmed = step >= gazeFromStep;
            if (gazeArmed)
                shown = 1.2f;
            float gaze = 0f;
            for (float t = 0f; t < shown; t += Time.deltaTime)
            {
                if (StandGone)
                { yield return Gone(); yield break; }
                var cam = Camera.main;
                if (gazeArmed && cam != null)
                {
                    Vector3 seen = figure.position + Vector3.up * 2.8f;
                    Vector3 line = seen - cam.transform.position;
                    bool sees = Vector3.Dot(cam.transform.forward, line.normalized) > gazeCos
                                && !Physics.Linecast(cam.transform.position, seen,
                                                     Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    // The gaze must be held without a break; looking away or losing sight for a
                    // single frame resets it.
                    gaze = sees ? gaze + Time.deltaTime : 0f;
                    if (gaze >= gazeTime)
                    {
                        Stingers.Play(StingerId.Shriek, 1f, 1f, AudioBus.Effects);
                        ThirdPersonCamera.Shake(0.7f);
                        step = 0;
                        yield return Chase(); // caught watching it: up, and full pursuit from here
                        yield break;
                    }
                }
                yield return null;
            }
            figure.gameObject.SetActive(false);
            // The closest step, shown without a charge, also sends the next appearance back to the
            // first distance and waits a minute.
            step = last ? 0 : step + 1;                    // the last one ends the run
            cooldownUntil = Time.time + (last ? 60f : 6f); // meets again after a while
        }

        /// <summary>The figure is up and coming at the player: damage whenever it is close enough.</summary>
        System.Collections.IEnumerator Chase()
        {
            float staggerUntil = 0f;
            // Bursts last 2.2 seconds and rests 1.6 seconds; the figure moves at 0.35 times the
            // player's speed while resting.
            float burstEnds = Time.time + 2.2f; // it sprints in bursts, goes slow in between
            float lostFor = 0f; // seconds it has had the player out of its sight line
            bool resting = false;
            // Hits taken before the chase do not count towards the first stagger.
            hurt = 0f; // count hits from the chase on
            Stingers.PlayAt(StingerId.Moan, figure.position, 1f, 40f, 0.6f, AudioBus.Effects);
            // The chase ends after 12 seconds at most, or sooner if the player dies, gets over 70
            // units away, or stays out of sight for more than 3 seconds.
            for (float t = 0f; t < 12f; t += Time.deltaTime)
            {
                if (StandGone)
                { yield return Gone(); yield break; }
                var p = Player.Instance;
                if (p == null || p.Health == null || p.Health.IsDead)
                    break;
                Vector3 to = p.Position - figure.position;
                to.y = 0f;
                float dist = to.magnitude;
                if (dist > 70f)
                    break;                                  // the player ran it off for good
                // Hiding does not shake it - losing its line of sight too long does.
                bool seen = !Physics.Linecast(p.Position + Vector3.up, figure.position + Vector3.up * 2.5f,
                                              Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                lostFor = seen ? 0f : lostFor + Time.deltaTime;
                if (lostFor > 3f)
                    break;                                  // out of sight for three seconds: it has lost them
                if (Time.time >= burstEnds)
                {
                    resting = !resting;
                    burstEnds = Time.time + (resting ? 1.6f : 2.2f);
                    if (!resting)
                        Stingers.PlayAt(StingerId.Moan, figure.position, 0.8f, 30f, 0.7f, AudioBus.Effects);
                }
                // With staggerEvery 0.25 the figure reels once per quarter of its maximum health
                // taken in hits.
                if (hurt >= stand.MaxHealth * staggerEvery)
                {
                    hurt = 0f;
                    reelUntil = Time.time + hurtStagger;
                    staggerUntil = Mathf.Max(staggerUntil, reelUntil);
                    Stingers.PlayAt(StingerId.Screech, figure.position, 0.8f, 40f, Random.Range(1.2f, 1.4f), AudioBus.Effects);
                }
                bool staggered = Time.time < staggerUntil || stand.IsStunned;
                float speed = staggered
                    ? 0f
                    : (resting ? 0.35f : chaseSpeedMultiplier) * stand.MoveFactor;
                // Its speed follows the player's own move speed, so it stays proportionally faster
                // as the player gets quicker.
                float dt = p.Stats.Get(StatType.MoveSpeed) * speed * Time.deltaTime;
                // The step is capped at the remaining distance so the figure never overshoots the
                // player.
                Vector3 next = figure.position + to.normalized * Mathf.Min(dt, dist);
                if (World.TryGround(next, figure.position.y + 1f, out float gy))
                    next.y = gy;
                figure.position = next;
                stand.PuppetMove(next);
                if (dist > 0.1f)
                    figure.rotation = Quaternion.LookRotation(-to.normalized);
                if (Time.time < reelUntil)             // the hit it just took
                    figure.rotation *= Quaternion.Euler(14f + Random.Range(-6f, 6f), 0f, Random.Range(-9f, 9f));
                // Close enough: a bite, then a pause.
                if (dist < 1.6f && !staggered)
                {
                    // A bite sets a 2.5 second pause, during which it neither moves nor bites
                    // again.
                    staggerUntil = Time.time + 2.5f; // brief pause between bites
                    // Damage is a fraction of the player's maximum health, not a fixed amount,
                    // scaled by the difficulty's hazard factor.
                    p.Health.TakeDamage(p.Health.Max * chaseDamageFraction * Difficulty.HazardDamage);
                    ThirdPersonCamera.Shake(0.6f);
                }
                yield return null;
            }
            Stingers.PlayAt(StingerId.Moan, figure.position, 0.6f, 25f, 0.4f, AudioBus.Effects);
            figure.gameObject.SetActive(false);
            cooldownUntil = Time.time + chaseCooldown;
        }

        /// <summary>
        /// The standee is gone: killed, the figure is banished and sinks into the
        /// ground; otherwise it simply vanishes.
        /// </summary>
        System.Collections.IEnumerator Gone()
        {
            step = 0;
            // A standee that is missing or still has health was not killed, so the figure just
            // vanishes with the shorter cooldown.
            if (stand == null || stand.Health > 0f)
            {
                figure.gameObject.SetActive(false);
                cooldownUntil = Time.time + chaseCooldown;
                yield break;
            }
            // Killed: it stays away longer before it may come again.
            cooldownUntil = Time.time + banishTime;
            var at = figure.position;
            var rot = figure.rotation;
            Stingers.Play(StingerId.Shriek, 1f, 0.8f, AudioBus.Effects);
            Stingers.PlayAt(StingerId.Moan, at, 1f, 40f, 0.35f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.6f);
            DamagePopups.Spawn(at + Vector3.up * 3.8f, "BANISHED", new Color(0.85f, 0.8f, 0.7f), 1.6f);
            Fx.Burst(FxKind.Puff, at + Vector3.up * 1.6f, new Color(0.05f, 0.04f, 0.04f),
                     18, 3f, 1.1f, 1.4f, 0.8f);
            for (float t = 0f; t < 0.9f; t += Time.deltaTime)   // reel over, then melt into the ground
            {
                float k = t / 0.9f;
                // k squared makes the sink start slow and speed up, reaching 3.4 units down at the
                // end.
                figure.position = at + Vector3.down * (k * k * 3.4f);
                figure.rotation = rot * Quaternion.Euler(
                    Random.Range(-10f, 10f) * (1f - k), 0f, Random.Range(-10f, 10f) * (1f - k));
                yield return null;
            }
            figure.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Switches a level's point lights off while the player is far from them or
    /// on another level or storey, so lights never shine through floors. A light
    /// snuffed on purpose stays off until it is lit again.
    /// </summary>
    public class LevelLights : MonoBehaviour
    {
        [Tooltip("Places with storeys over each other (the keep's aisles and the upper wings over them): which storey a point is on, or -1 for anywhere else. A light on a storey only burns while the player is on that storey or off the storeys altogether, so a floor never lights the one under it. Null = none.")]
        public System.Func<Vector3, int> storeyOf;

        [Tooltip("Levels with crypts under the ground: lights below this height only burn while the player is down there too, and the ones above only while they are not, so no light shines through the floor between. NaN = one level.")]
        public float undergroundBelow = float.NaN;

        [Tooltip("A second line further down (the Deep under the crypts): lights below it only burn while the player is below it too, and the crypts' only while they are above it. NaN = none.")]
        public float deepBelow = float.NaN;
        public float range = 48f;
        readonly System.Collections.Generic.List<Light> lights = new System.Collections.Generic.List<Light>();
        readonly System.Collections.Generic.HashSet<Light> snuffed = new System.Collections.Generic.HashSet<Light>();
        readonly System.Collections.Generic.HashSet<Light> forGood = new System.Collections.Generic.HashSet<Light>();
        readonly System.Collections.Generic.Dictionary<Light,
            (MeshFilter f, Mesh mesh, Material[] mats)> lit =
                new System.Collections.Generic.Dictionary<Light,
                    (MeshFilter, Mesh, Material[])>();
        float timer;

        /// <summary>Put a light out so that it can never be lit again.</summary>
        public void SnuffForGood(Light l)
        {
            if (l == null)
                return;
            Snuff(l, true);
            forGood.Add(l);
        }

        /// <summary>
        /// Take every point light under the given roots, skipping ones already
        /// collected.
        /// </summary>
        public void Collect(params Transform[] roots)
        {
            // The set starts with the lights already held, so calling Collect again on the same
            // roots adds no duplicates.
            var seen = new System.Collections.Generic.HashSet<Light>(lights);
            foreach (var root in roots)
                foreach (var l in root.GetComponentsInChildren<Light>(true))
                    if (l.type == LightType.Point && seen.Add(l))
                        lights.Add(l);
        }

        /// <summary>Put a light out, or let it burn again - and swap the torch it hangs under with it.</summary>
        public void Snuff(Light l, bool off)
        {
            // A light snuffed for good ignores any later request to light it; snuffing it again is
            // still allowed.
            if (l == null || (!off && forGood.Contains(l)))
                return;
            if (off)
                snuffed.Add(l);
            else
                snuffed.Remove(l);
            // A light that is lit again only comes on if it is also in range and on the player's
            // level, just as Update would decide.
            l.enabled = !off && InRange(l);
            // the torch whose child it is carries the flame: put that out too, and light it again
            if (l.transform.parent == null
                || !l.transform.parent.TryGetComponent(out MeshFilter f)
                || !l.transform.parent.TryGetComponent(out MeshRenderer renderer))
                return;
            if (off)
            {
                // Only the first snuff records the torch's lit mesh and materials, so snuffing
                // twice never stores the dead torch as the lit one.
                if (!lit.ContainsKey(l))
                    lit[l] = (f, f.sharedMesh, renderer.sharedMaterials);
                var dead = VoxelProps.TorchOut();
                f.sharedMesh = dead.Mesh;
                renderer.sharedMaterials = dead.Materials;
            }
            else if (lit.TryGetValue(l, out var a))
            {
                a.f.sharedMesh = a.mesh;
                renderer.sharedMaterials = a.mats;
                lit.Remove(l);
            }
        }

        /// <summary>Whether a light is close enough to the player, and on their level, to be worth shining.</summary>
        bool InRange(Light l)
        {
            var p = Player.Instance;
            if (p == null)
                return true;
            // With no player every light counts as in range.
            return ((l.transform.position - p.Position).sqrMagnitude < range * range
                    && SameLevel(l, p.Position));
        }

        /// <summary>Whether the light is on the same level and storey as the player.</summary>
        bool SameLevel(Light l, Vector3 player)
        {
            Vector3 at = l.transform.position;
            if (!float.IsNaN(undergroundBelow)
                && (at.y < undergroundBelow) != (player.y < undergroundBelow + 1f))
                return false;
            if (!float.IsNaN(deepBelow)
                && (at.y < deepBelow) != (player.y < deepBelow + 1f))
                return false;
            if (storeyOf == null)
                return true;
            int mine = storeyOf(at);
            int delta = storeyOf(player);
            // A negative storey means "not on the storeys", and such a light or player counts as
            // everywhere, so only two different non-negative storeys hide a light.
            return mine < 0 || delta < 0 || mine == delta;
        }

        void Update()
        {
            // Unscaled time keeps the quarter-second check running when timeScale is zero, so
            // lights follow the player even while the game is paused.
            timer -= Time.unscaledDeltaTime; // a frozen world's lanterns must not sleep mid-pause
            if (timer > 0f)
                return;
            timer = 0.25f;
            var p = Player.Instance;
            if (p == null)
                return;
            float r2 = range * range;
            // Walking backwards lets destroyed lights be removed in place without skipping the
            // next entry.
            for (int i = lights.Count - 1; i >= 0; i--)
            {
                var l = lights[i];
                if (l == null)
                { lights.RemoveAt(i); continue; }
                // A snuffed light stays off even when in range; this is the only place that
                // relights lights after Snuff turned them off, apart from Snuff itself.
                bool want = !snuffed.Contains(l) && (l.transform.position - p.Position).sqrMagnitude < r2
                    && SameLevel(l, p.Position);
                if (l.enabled != want) l.enabled = want;
            }
        }
    }

    /// <summary>Slow vertical bob for pickups so they read against the ground.</summary>
    public class Bob : MonoBehaviour
    {
        public float amplitude = 0.8f;
        public float speed = 0.35f;
        public float spin = 3f;

        Vector3 basePos;
        float phase;

        void Start()
        {
            basePos = transform.position;
            // A random phase stops pickups placed at the same time from bobbing in step.
            phase = Random.value * 10f;
            // Half the pickups spin the other way.
            spin *= Random.value < 0.5f ? -1f : 1f;
        }

        void Update()
        {
            // The bob is set from the start position each frame, so moving the object elsewhere at
            // run time is undone.
            transform.position = basePos + Vector3.up * (Mathf.Sin(Time.time * speed + phase) * amplitude);
            transform.Rotate(0f, spin * Time.deltaTime, 0f, Space.World);
        }
    }

    /// <summary>A glow that throbs by scaling: a faint pulse across, a stronger swell along its length.</summary>
    public class VeilPulse : MonoBehaviour
    {
        Vector3 baseScale;

        void Start() => baseScale = transform.localScale;

        void Update() =>
            transform.localScale = new Vector3(
                baseScale.x * (1f + Mathf.Sin(Time.time * 1.3f) * 0.015f), // the steady throb - across only
                baseScale.y,
                baseScale.z * (1f + Mathf.Sin(Time.time * 2.1f) * 0.4f)); // the stronger swell along its length
    }
}
