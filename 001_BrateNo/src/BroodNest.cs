/*
 * Builds a mound of bone, corpse and skull props around a pulsing sphere with a light, and keeps
 * an immobile enemy, the crust, standing for the nest whenever the player is on its level and
 * within sleepRange. The crust's health fraction is saved when it despawns and restored when it
 * respawns. On the host, an awake nest spawns batches of rats on a timer. Killing the crust,
 * reported through Killed, burns the nest: its visuals turn to ash, Rooms.NestBurned is told, and
 * action 0 goes out so other machines burn theirs through ApplyNet without sending it again.
 */
using System.Collections.Generic;
using UnityEngine;
using BrateNo;

namespace BrateNo
{
    /// <summary>
    /// A nest of the vermin's brood: a mound of bones and corpses, and at its heart a beating sphere
    /// (bigger and faster when it's awake). Its crust (a kind of enemy) stands immobile and takes hits;
    /// it leaves the world when you're far off and keeps its wounds until you're back.
    /// Once it's awake it drops a litter of ordinary rats every few seconds while it still stands.
    /// Burn it out and the Rat King rises weaker (CastleRooms).
    /// </summary>
    public sealed class BroodNest : RoomObjective
    {
        [Tooltip("Its health, before threat and difficulty.")]
        public float health = 1000f;
        /// <summary>
        /// The range within which the nest wakes by distance alone; a crust wounded past the
        /// half-point margin keeps it awake anywhere on its level.
        /// </summary>
        public float wakeRange = 18f;
        /// <summary>
        /// The crust exists only inside this flat distance, so at 30 units it stands and takes hits
        /// but sleeps unless wounded.
        /// </summary>
        public float sleepRange = 45f;
        [Tooltip("Seconds between broods, and rats in each (× the horde multiplier, 1–3).")]
        public float broodEvery = 2.6f;
        public int ratsPer = 2;
        [Tooltip("Rats of its own alive at once, at most.")]
        public int maxRats = 14;
        [Tooltip("The brood heart in the Deep: bigger, and burning it also drops a free chest at prizePoint and cuts the Rat King's summons (CastleRooms).")]
        public bool isHeart;
        public Vector3 prizePoint;

        private Transform heart;
        private Renderer heartRenderer;
        private Light glow;
        private Enemy stand;
        private EnemyDefinition standDefinition;
        private EnemyDefinition rat;
        /// <summary>
        /// The crust's health as a share of its maximum, from 0 to 1: saved on despawn and
        /// reapplied on respawn, so wounds outlast the player leaving.
        /// </summary>
        private float health01 = 1f;
        /// <summary>
        /// Counts up only while awake, on the host and with no director event running; it isn't
        /// reset on sleep, so partial progress carries over.
        /// </summary>
        private float broodClock;
        /// <summary>
        /// Set to 1 by a hit and drained at 4 per second, so each hit swells the heart for a
        /// quarter second.
        /// </summary>
        private float flash;
        private bool awake;
        /// <summary>
        /// Only this nest's own rats, so maxRats ignores everyone else's enemies.
        /// </summary>
        private readonly List<Enemy> rats = new List<Enemy>();

        private static readonly Color Filth = new Color(0.55f, 0.36f, 0.16f);
        private static readonly Color HeartColor = new Color(0.75f, 0.12f, 0.06f);
        private static readonly Color Ash = new Color(0.1f, 0.08f, 0.07f);
        private static readonly Color Fire = new Color(1f, 0.45f, 0.12f);
        private float HeartSize => isHeart ? 2f : 1.1f;

        public override string HintTitle => !Done ? name : null;
        public override string HintLine => isHeart
            ? $"burn it: the Rat King rises {Mathf.RoundToInt(CastleRooms.NestShare * 100f)}% weaker and calls one rat, not three"
            : $"burn it: the Rat King rises {Mathf.RoundToInt(CastleRooms.NestShare * 100f)}% weaker for every nest";
        public override Color HintColor => Filth;
        public override float HintRange => 20f;
        public override MapIcon Icon => MapIcon.Skull;
        public override Color Tint => Filth;
        public override string MapLine => !Done ? (isHeart ? "the brood heart · burn it" : "brood nest · burn it") : "burned";

        protected override void OnAttach()
        {
            var root = new GameObject("Brood Nest").transform;
            root.SetParent(Rooms.transform, false);
            root.position = point;
            // Every prop gets a random yaw, so each nest's mound looks different.
            Transform P(PropModel kind, Vector3 at, float scale = 1f) => VoxelProps.Place(root, kind, at, Random.Range(0f, 360f), scale, name: null);
            P(VoxelProps.BonePile(0), point, 1.3f);
            P(VoxelProps.BonePile(2), point + new Vector3(1.2f, 0f, -0.8f));
            for (int i = 0; i < 3; i++)
            {
                // Spreads the three corpses about 2.1 radians apart, at angles 0.4, 2.5 and 4.6,
                // on a ring 2.3 units out.
                float a = i * 2.1f + 0.4f;
                P(VoxelProps.Corpse(i * 2), point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.3f);
            }
            for (int i = 0; i < 6; i++)
                P(VoxelProps.Skull(), point + new Vector3(Random.Range(-2.5f, 2.5f), 0f, Random.Range(-2.5f, 2.5f)));

            var go = Prims.Make(PrimitiveType.Sphere, HeartColor, root, "Brood Heart", false, true);
            go.transform.position = point + Vector3.up * (isHeart ? 1.8f : 1.1f);
            go.transform.localScale = Vector3.one * HeartSize;
            heartRenderer = go.GetComponent<Renderer>();
            heartRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            heart = go.transform;
            glow = VoxelProps.AddLight(heart, Vector3.zero, HeartColor, 8f, 1.6f, 0.2f);
            Director?.GetComponent<LevelLights>()?.Collect(new[] { root });

            // Zero speed and damage keep the crust in place and harmless; its health here comes
            // from the health field.
            standDefinition = new EnemyDefinition
            {
                name = name, model = EnemyModel.GraveRat, scale = 2.6f, health = health,
                speed = 0f, damage = 0f, xp = 30f, spawnWeight = 0f,
            };
            rat = CampaignDefinition.Enemy(EnemyModel.GraveRat, false);
        }

        public override void Tick(Player player, float dt, bool host)
        {
            // A null heart means OnAttach hasn't built the nest yet.
            if (Done || heart == null) return;
            Vector3 p = player.Position;
            float dist = Flat(p, point);
            bool here = SameLevel(point, p, 6f);
            // Both calls check the crust's state first, so making one every tick costs nothing
            // once it's settled.
            if (here && dist < sleepRange) Embody(); else Disembody();
            // a wounded crust keeps the brood hatching while you're on its level, not just while you stand close.
            bool provoked = stand != null && stand.IsAlive && stand.Health < stand.MaxHealth - 0.5f;
            bool isAwake = here && (dist < wakeRange || provoked);
            if (isAwake != awake)
            {
                awake = isAwake;
                // The screech plays only on the change to awake, not every awake tick.
                if (awake) Stingers.PlayAt(StingerId.Screech, point, 0.8f, 40f, 1.5f, AudioBus.Effects);
            }
            float rate = awake ? 5f : 1.6f;
            // Asleep the heart pulses ±6% at 1.6 rad/s, awake ±14% at 5; a fresh hit adds 35%, so
            // at a peak it reaches 1.1 × 1.49 ≈ 1.64 for a small nest.
            heart.localScale = Vector3.one * HeartSize * (1f + (awake ? 0.14f : 0.06f) * Mathf.Sin(Time.time * rate) + flash * 0.35f);
            flash = Mathf.Max(0f, flash - dt * 4f);
            if (glow != null) glow.intensity = awake ? 2.4f : 1.2f;
            // Clients only animate the nest; spawning rats is left to the host.
            if (!awake || !host) return;
            // mid-encounter the brood goes quiet.
            var ev = Director;
            if (ev != null && ev.RunningEvent != null) return;
            broodClock += dt;
            if (broodClock < broodEvery) return;
            // Set back to zero rather than reduced by broodEvery, so any time past the threshold
            // is dropped.
            broodClock = 0f;
            Brood();
        }

        private void Embody()
        {
            if (stand != null && stand.IsAlive) return;
            if (stand == null) stand = Enemy.Create(standDefinition);
            // A reused crust is despawned before it spawns again.
            stand.Despawn();    // reset before spawning it anew
            var spawner = RoomObjective.Spawner;
            float hp = Difficulty.EnemyHealth * Coop.HealthScale
                     * (spawner != null ? spawner.HealthMult * spawner.enemyHealthScale : 1f);
            stand.gameObject.SetActive(true);
            stand.Spawn(standDefinition, point, hp, 1f, false,
                        false, e => e.gameObject.SetActive(false), 1f, spawner != null ? spawner.XpMult : 1f, true);
            // Brings back the saved wounds; a first spawn gets 1, full health.
            stand.SetHealthFraction(health01);
        }

        private void Disembody()
        {
            if (stand == null || !stand.IsAlive) return;
            // Dividing by at least 1 avoids a zero maximum.
            health01 = Mathf.Clamp01(stand.Health / Mathf.Max(1f, stand.MaxHealth));
            stand.Despawn();
        }

        private void Brood()
        {
            var spawner = RoomObjective.Spawner;
            if (spawner == null) return;
            rats.RemoveAll(r => r == null || !r.IsAlive);
            // For example, 2 rats × horde 1.4 = 2.8, which rounds to 3; a horde of 5 is capped at
            // 3, giving 6, and the result always stays within 1 to 6.
            int count = Mathf.Clamp(Mathf.RoundToInt(ratsPer * Mathf.Clamp(spawner.HordeMult, 1f, 3f)), 1, 6);
            // Stops at the batch size, at this nest's cap, or at the spawner's global cap; a
            // rejected spot still uses up an attempt, so a batch can come out smaller.
            for (int i = 0; i < count && rats.Count < maxRats && EnemyRegistry.All.Count < spawner.maxAlive; i++)
            {
                // A random direction on a ring between 2.5 and 5 units from the nest.
                Vector2 o = Random.insideUnitCircle.normalized * Random.Range(2.5f, 5f);
                Vector3 q = point + new Vector3(o.x, 0f, o.y);
                if (CampaignNavigation.Current != null && !CampaignNavigation.Current.Reachable(q + Vector3.up)) continue;
                if (!World.TryGround(q, point.y, out float gy)) continue;
                rats.Add(spawner.Spawn(rat, new Vector3(q.x, gy, q.z), false));
            }
            // The debris and screech play even if every spot was rejected.
            Fx.Burst(FxKind.Debris, point + Vector3.up * 0.6f, Filth, 10, 4f, 0.15f, 0.7f, 1f);
            Stingers.PlayAt(StingerId.Screech, point, 0.4f, 30f, Random.Range(1.6f, 1.9f), AudioBus.Effects);
        }

        /// <summary>Routed from CastleRooms.</summary>
        public void Hit(Enemy e)
        {
            // Only hits on this nest's own crust make it flash.
            if (e == stand) flash = 1f;
        }

        /// <summary>Routed from CastleRooms.</summary>
        public void Killed(Enemy e)
        {
            // Ignores other enemies and any kill after the nest has burned.
            if (Done || e != stand) return;
            Burn(tell: true);
        }

        private void Burn(bool tell)
        {
            // The Done check means a local kill and an incoming network burn can't both reach
            // Rooms.NestBurned.
            if (Done) return;
            Done = true;
            awake = false;
            if (stand != null && stand.IsAlive) stand.Despawn();
            if (heartRenderer != null) heartRenderer.sharedMaterial = Prims.GlowMat(Ash);
            if (heart != null) heart.localScale = Vector3.one * HeartSize * 0.72f;
            if (glow != null) glow.enabled = false;
            Fx.Burst(FxKind.Spark, point + Vector3.up, Fire, 40, 9f, 0.25f, 1.2f, 1.2f);
            Fx.Burst(FxKind.Puff, point + Vector3.up * 1.5f, new Color(0.15f, 0.12f, 0.1f), 24, 2.5f, 1.4f, 2.2f, 1.2f);
            Stingers.PlayAt(StingerId.Burst, point, 1f, 50f, 0.8f, AudioBus.Effects);
            Stingers.PlayAt(StingerId.Shriek, point, 0.8f, 50f, 1.4f, AudioBus.Effects);
            Rooms.NestBurned(this);
            // Remote burns pass tell false, so a burn received over the network isn't sent back
            // out.
            if (tell) CastleRooms.Net(this, 0);
        }

        public override void ApplyNet(int action)
        {
            if (action == 0) Burn(tell: false);
        }

        /// <summary>Burn it (the host's verdict).</summary>
        public override void HostRequest(int action)
        {
            // The host's own burn is broadcast to the others as action 0.
            if (action == 0) Burn(tell: true);
        }

        public override void CheatComplete() => Burn(tell: true);
    }
}
