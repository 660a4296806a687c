using System.Collections;
using UnityEngine;

namespace BrateNo
{
    // Atmosphere props: distant signals, things watching, things that vanish when approached,
    // traps and ambient motion, plus the base for room objectives and region cleanup.

    /// <summary>Distant howls and growls on an interval, played at this spot while the
    /// player is within radius.</summary>
    public class DistantCall : MonoBehaviour
    {
        public StingerId sound = StingerId.Howl;
        public float radius = 80f;
        public Vector2 interval = new Vector2(20f, 40f);
        public float volume = 0.8f;
        public Vector2 pitch = new Vector2(0.9f, 1.05f);
        public float shake; // optional camera shake so it's felt

        float next = -1f;

        void Update()
        {
            var player = Player.Instance;
            if (player == null || Time.deltaTime <= 0f) return;
            // Outside radius the timer just waits; a call that fell due while the player was away
            // plays as soon as they return.
            if ((player.Position - transform.position).sqrMagnitude > radius * radius) return;
            // The first call comes 3 s to interval.x after the player first enters radius, sooner
            // than a full interval, and later calls are spaced interval.x to interval.y apart.
            if (next < 0f) next = Time.time + Random.Range(3f, interval.x);
            if (Time.time < next) return;
            next = Time.time + Random.Range(interval.x, interval.y);
            Stingers.PlayAt(sound, transform.position, volume, radius * 1.5f,
                            Random.Range(pitch.x, pitch.y), AudioBus.Ambience);
            if (shake > 0f) ThirdPersonCamera.Shake(shake);
        }
    }

    /// <summary>Eyes peering out of the dark, blinking now and then. When the player comes
    /// within vanishDistance they disappear and a sound plays from behind them.</summary>
    public class PeeringEyes : MonoBehaviour
    {
        public float vanishDistance = 24f;
        public StingerId sound = StingerId.Howl;
        Renderer[] parts;
        bool shown = true;
        float nextBlink;
        float blinkUntil;
        bool gone;

        void Start()
        {
            parts = GetComponentsInChildren<Renderer>();
            nextBlink = Time.time + Random.Range(2f, 6f);
        }

        void Show(bool on)
        {
            if (shown == on) return;
            shown = on;
            foreach (var part in parts) part.enabled = on;
        }

        void Update()
        {
            if (gone || Time.deltaTime <= 0f) return;
            if (Time.time >= nextBlink)
            {
                blinkUntil = Time.time + 0.16f;
                nextBlink = Time.time + Random.Range(2.5f, 7f);
            }
            // The eyes are hidden for 0.16 s after each blink starts.
            Show(Time.time >= blinkUntil);
            var player = Player.Instance;
            if (player == null) return;
            // Distance is flat, so height difference does not keep the eyes from vanishing.
            var flat = player.Position - transform.position; flat.y = 0f;
            if (flat.sqrMagnitude > vanishDistance * vanishDistance) return;
            // Gone is never cleared; once vanished the eyes stay hidden for this object's
            // lifetime.
            gone = true; Show(false);
            // The sound plays 15 m behind the eyes along their facing.
            Stingers.PlayAt(sound, transform.position - transform.forward * 15f, 1f, 90f, 0.85f,
                            AudioBus.Effects);
        }
    }

    /// <summary>A block that slams down on a timer: it rises, hangs, winds up with a shake and
    /// a warning sound, then drops, hurting the player and enemies standing under it.</summary>
    public class Crusher : MonoBehaviour
    {
        public Transform head;
        public Renderer plate;
        [Tooltip("Footprint on the floor (x by z, metres).")]
        public Vector2 size = new Vector2(4f, 4f);
        public float drop = 5f;
        public float period = 4.5f;
        public float windup = 1.2f;
        public float phase;
        public float damage = 25f;
        public Color glow = new Color(1f, 0.45f, 0.1f);

        const float Fall = 0.22f, Rise = 1.4f;
        Vector3 top;
        Material plateMat;
        int lastCycle = int.MinValue;
        bool warned;

        void Start()
        {
            top = head.position;
            // Clamp so one cycle always fits the rise, the wind-up, the fall and at least 0.4 s
            // held high. With the defaults 1.4 + 1.2 + 0.22 + 0.4 = 3.22, so 4.5 stands; a period
            // of 2 would become 3.22.
            period = Mathf.Max(period, Rise + windup + Fall + 0.4f);
            if (plate == null) return;
            // Each crusher gets its own material copy so its glow does not change the shared one;
            // OnDestroy frees that copy.
            plateMat = new Material(Prims.GlowMat(glow));
            plate.sharedMaterial = plateMat;
        }

        void OnDestroy()
        {
            if (plateMat != null) Destroy(plateMat);
        }

        void Update()
        {
            if (Time.deltaTime <= 0f || head == null) return;
            float u = Time.time + phase;
            // Phase shifts where in the cycle this crusher sits, so several can share a period
            // without landing together. Example: period 4.5, u 10 gives cycle 2 and t 1.0, still
            // rising.
            int cycle = Mathf.FloorToInt(u / period);
            float t = u - cycle * period;
            if (cycle != lastCycle)
            {
                // The slam lands at the end of a cycle, so impact fires when the cycle number
                // changes. The first frame only records the cycle, so a crusher never hits on
                // load.
                if (lastCycle != int.MinValue) Impact();
                lastCycle = cycle;
                warned = false;
            }

            float h; // lift fraction: 0 on the floor, 1 at the top
            float wobble = 0f;
            // Start of the wind-up. With the defaults, 4.5 - 1.2 - 0.22 = 3.08, so the head holds
            // high from 1.4 to 3.08 s, winds up until 4.28 and falls over the last 0.22 s.
            float flat = period - windup - Fall;
            Vector3 shake;
            if (t < Rise) { h = Mathf.SmoothStep(0f, 1f, t / Rise); } // lift back up
            else if (t < flat) { h = 1f; }                             // held high
            else if (t < period - Fall)                                // the wind-up: shake + warning
            {
                wobble = (t - flat) / windup;
                // During the wind-up the head creeps up to 5% above the top before the drop.
                h = 1f + 0.05f * wobble;
                // Warning sound once per cycle; warned resets only when the cycle changes.
                if (!warned) { warned = true; Stingers.PlayAt(StingerId.Grind, top, 0.55f, 25f, Rise, AudioBus.Effects); }
            }
            else { float a = (t - (period - Fall)) / Fall; h = 1f - a * a; wobble = 1f; } // SLAM

            // Shake only inside the wind-up. Wobble is held at 1 during the fall, so the falling
            // head does not jitter but the plate glows at full.
            shake = wobble > 0f && wobble < 1f ? Random.insideUnitSphere * 0.06f * wobble : Vector3.zero;
            head.position = top + Vector3.down * (drop * (1f - h)) + shake;
            if (plateMat != null && plateMat.HasProperty("_EmissionColor"))
                plateMat.SetColor("_EmissionColor", glow * Mathf.Lerp(0.2f, 3.5f, wobble * wobble));
        }

        void Impact()
        {
            var pos = transform.position;
            var player = Player.Instance;
            float d = player != null ? Vector3.Distance(player.Position, pos) : 999f;
            if (d < 40f)
            {
                Stingers.PlayAt(StingerId.Slam, pos, 0.9f, 40f, 0.7f, AudioBus.Effects);
                Stingers.PlayAt(StingerId.Clank, pos, 0.45f, 30f, 0.8f, AudioBus.Effects);
                // Shake fades with distance: full 0.45 at the crusher, nothing at 40 m.
                ThirdPersonCamera.Shake(Mathf.Lerp(0.45f, 0f, d / 40f));
                Fx.Burst(FxKind.Debris, pos + Vector3.up * 0.3f, new Color(0.25f, 0.22f, 0.2f), 14,
                         5f, 0.18f, 0.8f, size.x * 0.4f);
                Fx.Ring(pos + Vector3.up * 0.1f, new Color(0.3f, 0.27f, 0.25f),
                        Mathf.Max(size.x, size.y) * 0.6f, 18, 0.5f);
            }
            // The local player is checked on every machine; the 2.5 extra height covers the
            // player's body above the footprint.
            if (player != null && Inside(player.Position, 2.5f))
                player.Health.TakeDamage(damage * Difficulty.HazardDamage);
            if (Coop.IsClient) return; // the host hurts the enemies
            // The query uses the larger side as radius, which can pick up enemies outside the
            // square; Inside then trims them to the footprint.
            EnemyRegistry.Query(pos, Mathf.Max(size.x, size.y), hits, true);
            foreach (var enemy in hits)
                if (enemy != null && enemy.IsAlive && !enemy.IsBoss && Inside(enemy.Position, enemy.HalfHeight + 1.5f))
                    enemy.TakeDamage(damage * 4f);
            // Hits is a static list shared by every crusher, so it must be emptied before the next
            // impact.
            hits.Clear();
        }

        bool Inside(Vector3 p, float height)
        {
            // The footprint test is done in the crusher's local space, so it follows the crusher's
            // rotation. Y must lie between 1 below the base and height + 1 above it.
            var local = transform.InverseTransformPoint(p);
            return Mathf.Abs(local.x) < size.x * 0.5f && Mathf.Abs(local.z) < size.y * 0.5f
                && local.y > -1f && local.y < height + 1f;
        }

        static readonly System.Collections.Generic.List<Enemy> hits = new System.Collections.Generic.List<Enemy>();
    }

    /// <summary>A thing on the horizon: a dark form pacing slowly back and forth far away,
    /// its footfalls felt and heard when the player is near enough. It goes away once the
    /// boss has spawned.</summary>
    public class DistantWalker : MonoBehaviour
    {
        public Vector3 from;
        public Vector3 to;
        public float speed = 2.5f;
        [Tooltip("Seconds between footfalls.")]
        public float stride = 3.6f;
        [Tooltip("Bobs and rolls with each step.")]
        public Transform body;

        static readonly Color Dust = new Color(0.42f, 0.36f, 0.28f);

        float t;
        float dir = 1f;
        float nextStep;

        void Start()
        {
            transform.position = from;
            nextStep = Time.time + stride;
        }

        void Update()
        {
            if (Time.deltaTime <= 0f) return;
            var game = GameManager.Instance;
            if (game != null && game.BossSpawned) { gameObject.SetActive(false); return; }
            // Span is at least 1 so t steps stay finite when from and to coincide.
            float span = Mathf.Max(1f, Vector3.Distance(from, to));
            t += dir * speed * Time.deltaTime / span;
            if (t > 1f) { t = 1f; dir = -1f; }
            else if (t < 0f) { t = 0f; dir = 1f; }
            transform.position = Vector3.Lerp(from, to, t);
            // Facing flips with dir, so the walker turns back at each end. Equal from and to would
            // give a zero facing.
            var facing = (to - from).normalized * dir;
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(facing), Time.deltaTime * 0.4f);
            // Phase runs 0 to 1 over each stride, timed from the next step, so the bob peaks
            // mid-stride and returns to 0 on the footfall.
            float phase = Mathf.Repeat((Time.time - nextStep) / stride, 1f);
            if (body != null)
            {
                body.localPosition = Vector3.up * Mathf.Sin(phase * Mathf.PI) * 1.5f;
                body.localRotation = Quaternion.Euler(Mathf.Sin(phase * Mathf.PI) * 1.5f, 0f,
                    Mathf.Sin(phase * Mathf.PI * 2f) * 2.5f);
            }
            if (Time.time >= nextStep)
            {
                nextStep = Time.time + stride;
                Footfall();
            }
        }

        // A heavy step far off: dust and a low boom, scaled by how close the player is.
        void Footfall()
        {
            var player = Player.Instance;
            if (player == null) return;
            // Nearness falls linearly to 0 at 260 m; beyond that a step makes no shake or sound.
            // At 130 m near is 0.5, so the shake is 0.12 + 0.4 × 0.25 = 0.22.
            float near = Mathf.Clamp01(1f - Vector3.Distance(player.Position, transform.position) / 260f);
            if (near <= 0f) return;
            ThirdPersonCamera.Shake(0.12f + 0.4f * near * near);
            Stingers.Play(StingerId.Boom, 0.2f + 0.5f * near, 0.55f, AudioBus.Effects);
            for (int i = 0; i < 3; i++)
            {
                // The dust falls around the player, 6 to 10 m overhead, not at the walker.
                var s = player.Position + new Vector3(Random.Range(-12f, 12f),
                    Random.Range(6f, 10f), Random.Range(-12f, 12f));
                Fx.Burst(FxKind.Debris, s, Dust, 8, 1.5f, 0.16f, 1.8f, 0.8f);
                Fx.Burst(FxKind.Puff, s, Dust * 0.9f, 3, 0.6f, 1.2f, 2f, 0.6f);
            }
        }
    }

    /// <summary>A slow throb on anything: a smooth breathing scale, or with heartbeat a
    /// double beat plus a quiet sound heard when near.</summary>
    public class Throb : MonoBehaviour
    {
        [Tooltip("Beats per second.")]
        public float rate = 0.9f;
        public float amount = 0.08f;
        [Tooltip("A double thump you can hear when you are near.")]
        public bool heartbeat;
        public float hearRadius = 35f;

        Vector3 baseScale;
        float phase;
        int lastBeat;

        void Start()
        {
            baseScale = transform.localScale;
            // A heartbeat starts at phase 0; plain throbs get a random phase so neighbours do not
            // pulse together.
            phase = heartbeat ? 0f : Random.value * 10f; // staggered independent lamps
        }

        void Update()
        {
            float u = Time.time * rate + phase;
            float p = Mathf.Repeat(u, 1f);
            // Plain throbs breathe smoothly; a heartbeat double-beats.
            float beat = heartbeat
                ? Mathf.Exp(-p * 9f) + (p > 0.26f ? 0.6f * Mathf.Exp(-(p - 0.26f) * 9f) : 0f)
                : 0.5f + 0.5f * Mathf.Sin(u * Mathf.PI * 2f);
            transform.localScale = baseScale * (1f + amount * beat);
            if (!heartbeat || Time.deltaTime <= 0f) return;
            // One sound per whole beat: the sound plays when the integer part of u changes.
            int beatIndex = Mathf.FloorToInt(u);
            if (beatIndex == lastBeat) return;
            lastBeat = beatIndex;
            var player = Player.Instance;
            if (player != null &&
                (player.Position - transform.position).sqrMagnitude < hearRadius * hearRadius)
                Stingers.PlayAt(StingerId.Heartbeat, transform.position, 0.8f, hearRadius, 0.75f,
                                AudioBus.Ambience);
        }
    }

    /// <summary>A body that follows a fraction of the camera's forward (z) movement each
    /// frame, for parallax on distant scenery. Motion only.</summary>
    public class SkyFollow : MonoBehaviour
    {
        [Range(0f, 1f)] public float follow = 0.85f; // fraction of camera movement applied
        Vector3 start;

        void Start() { start = transform.position; }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Only z follows the camera; x and y stay at the start position. With follow 0.85, a
            // camera at z 100 puts the body 85 past its start.
            transform.position = start + Vector3.forward * cam.transform.position.z * follow;
        }
    }

    /// <summary>A scripted scare: when tripped, a sound plays and the listed sways ramp up
    /// to the given amplitude over a second and a half.</summary>
    public class StirScare : ScareTrigger
    {
        public System.Collections.Generic.List<Sway> targets = new System.Collections.Generic.List<Sway>();
        public float amplitude = 22f;
        public StingerId sound = StingerId.Creak;

        protected override void Fire()
        {
            StartCoroutine(Stir());
        }

        IEnumerator Stir()
        {
            // Null sways are dropped first so amp lines up with targets by index.
            targets.RemoveAll(s => s == null);
            Stingers.PlayAt(sound, transform.position, 0.9f, 30f, 0.9f, AudioBus.Effects);
            const float rise = 1.5f;
            var amp = new float[targets.Count];
            for (int i = 0; i < targets.Count; i++) amp[i] = targets[i].amplitude;
            // The loop stops just short of t = rise, so the final amplitude may land slightly
            // under the target.
            for (float t = 0f; t < rise; t += Time.deltaTime)
            {
                for (int i = 0; i < targets.Count; i++)
                    if (targets[i] != null) targets[i].amplitude = Mathf.Lerp(amp[i], amplitude, t / rise);
                yield return null;
            }
        }
    }

    /// <summary>A drifting mote that wanders around its home on noise and shies away when
    /// the player comes close, returning when they leave.</summary>
    public class Wisp : MonoBehaviour
    {
        public float wander = 5f;
        public float speed = 0.12f;

        Vector3 home;
        float seed;
        float shy;

        void Start()
        {
            home = transform.position;
            seed = Random.value * 100f;
        }

        void Update()
        {
            float t = Time.time * speed + seed;
            var target = home + new Vector3(
                (Mathf.PerlinNoise(t, seed) - 0.5f) * 2f * wander,
                Mathf.Sin(t * 3.1f) * 0.4f,
                (Mathf.PerlinNoise(seed, t) - 0.5f) * 2f * wander);
            var player = Player.Instance;
            if (player != null)
            {
                var outward = transform.position - player.Position; outward.y = 0f;
                float d = outward.magnitude;
                // Shyness eases in and out at 0.8 per second, taking 1.25 s from none to full, and
                // pushes the target up to 4 m away from a player within 5 m.
                shy = Mathf.MoveTowards(shy, d < 5f ? 1f : 0f, Time.deltaTime * 0.8f);
                // Skipped when the player is almost on top of the mote, so the push never divides
                // by a near-zero distance.
                if (d > 0.01f) target += outward / d * shy * 4f; // shy away from the player
            }
            // Frame-rate-independent easing toward the target; about 78% of the gap closes per
            // second.
            transform.position = Vector3.Lerp(transform.position, target,
                1f - Mathf.Exp(-1.5f * Time.deltaTime));
        }
    }

    /// <summary>Base for an objective held by a room: where it is, whether it was found or
    /// done, how it shows on the map and hints, and how players interact with it.</summary>
    public abstract class RoomObjective
    {
        [Tooltip("What the map and the prompts call it (\"THE BARRACKS\").")]
        public string name = "A ROOM";
        [Tooltip("Found (and put on the map) within this flat distance, on its own level.")]
        public float findRange = 20f;
        [Tooltip("Where it is (floor).")]
        public Vector3 point;
        public bool Found { get; internal set; }
        public bool Done { get; protected set; }
        /// <summary>Rooms index of the owning room.</summary>
        internal int Index { get; private set; }

        protected CastleRooms Rooms { get; private set; }
        protected OpenStageDirector Director => Rooms == null ? null : Rooms.Director;

        static protected EnemySpawner Spawner => EnemySpawner.Instance;

        internal void Attach(CastleRooms rooms, int index)
        {
            Rooms = rooms;
            Index = index;
            OnAttach();
        }

        protected virtual void OnAttach() { }

        public abstract MapIcon Icon { get; }
        public abstract Color Tint { get; }
        public abstract string MapLine { get; }
        public virtual void Tick(Player player, float dt, bool host) { }
        public virtual float Reach => 0f;
        public virtual Vector3 InteractPoint => point;
        /// <summary>The interact prompt (null = none).</summary>
        public virtual string Prompt(Player player) => null;
        protected static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>On the same level as a floor point (a small vertical tolerance).</summary>
        protected static bool SameLevel(Vector3 floor, Vector3 playerPos, float tolerance = 6f) =>
            Mathf.Abs(playerPos.y - 1f - floor.y) < tolerance;

        /// <summary>Snap an intended floor point onto the walkable ground.</summary>
        protected static Vector3 Floor(Vector3 near)
        {
            // When no ground is found the intended point is kept unchanged.
            return World.TryGround(near, near.y, out float ground) ? new Vector3(near.x, ground, near.z) : near;
        }

        /// <summary>A floating callout over the local player.</summary>
        protected static void Callout(string text, Color color, float size = 2f)
        {
            var player = Player.Instance;
            if (player != null) DamagePopups.Spawn(player.Position + Vector3.up * 3.4f, text, color, size);
        }

        /// <summary>The strongest enemy among the stage roster's currently spawnable tiers.</summary>
        protected EnemyDefinition TopSpecies()
        {
            var roster = CampaignDefinition.ForStage(Director.stage).roster;
            // Spawnable tiers are the first 2 + SpawnTier entries plus one, capped at the roster's
            // end. For SpawnTier 1 that is indices 0 to 3.
            int top = Mathf.Min(roster.Length - 1, 2 + Director.SpawnTier);
            EnemyDefinition best = null;
            for (int i = 0; i <= top; i++)
            {
                var def = CampaignDefinition.Enemy(roster[i]);
                // On equal health the later roster entry wins, because of the >= comparison.
                if (best == null || def.health >= best.health) best = def;
            }
            return best;
        }

        public virtual void ApplyNet(int action) { }

        public virtual void HostRequest(int action) { }

        public virtual void CheatComplete() { }

        /// <summary>The point a player approaches: above the interact point.</summary>
        public virtual Vector3 Approach => InteractPoint + Vector3.up * 1.5f;

        public virtual bool Ready(Player player) => true;
        public virtual void Interact(Player player) { }

        /// <summary>The contextual hint card (null = nothing worth saying right now).</summary>
        public virtual string HintTitle => null;
        public virtual string HintLine => null;
        public virtual Color HintColor => Color.white;
        public virtual float HintRange => 14f;

        public virtual WorldMap.Group MapGroup => WorldMap.Group.Camps;
    }

    /// <summary>Tears down what a region left behind (field effects, chums, projectiles,
    /// pickups) and moves companions, when the player crosses a region boundary.</summary>
    public static class RegionLifetime
    {
        /// <summary>Move every follower and minion to a point in one pass.</summary>
        public static void RepositionCompanions(Vector3 point)
        {
            // Inactive objects are excluded, so disabled companions are not moved.
            foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude))
                if (behaviour is JunkMinion or HiveBee or NightmareFollower or BalloonAnimal)
                    behaviour.transform.position = point;
        }

        public static void Clear()
        {
            foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude))
            {
                if (behaviour is EquipmentField || behaviour is EquipmentChum)
                {
                    Object.Destroy(behaviour.gameObject);
                }
                else if (behaviour is FishingLure lure) lure.CancelForRegion();
                else if (behaviour is TrashBagDecoy) Object.Destroy(behaviour.gameObject);
                else if (behaviour is HostileProjectile or Projectile or BottleShot or GlassPatch
                         or SlopGlob or SlopPuddle or FoodPickup or WetPatch or OpenGrave or BoneLob
                         or ClownBalloon or Crosswalk or GhostCar or BugBomb
                         or InsectBug or Silhouette or RopeThrow or JunkBolt or ScrapPickup
                         or RepoHook or RepoGhost or SpectralShark)
                {
                    // Pooled things go back to their pool; the rest are destroyed.
                    if (behaviour.TryGetComponent<PoolLease>(out var lease)) lease.Return?.Invoke();
                    else Object.Destroy(behaviour.gameObject);
                }
            }
        }
    }
}
