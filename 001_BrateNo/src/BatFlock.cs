using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Bats that gather while you stay high on a second jump: they dive a few at a time, leave when you come down or shelter, can be stomped on the way down, and killing one in the air near you refunds an air jump.
    public static class BatFlock
    {
        /// <summary>
        /// Reads once per frame per target and caches; a second call in the same frame returns the
        /// stored read. A null target gets an all-false read with zero heights.
        /// </summary>
        public static BatFlock.SkyRead Sky(PlayerTarget t)
        {
            if (t == null)
                return new BatFlock.SkyRead();
            BatFlock.SkyRead skyRead;
            // The cached read is reused only when stamped with this frame's number; any older
            // entry is recomputed and overwritten.
            if (BatFlock.skies.TryGetValue(t, out skyRead) && skyRead.Frame == Time.frameCount)
                return skyRead;

            Vector3 position = t.Position;
            float feet = BatFlock.Feet(t);
            // A remote target counts as airborne only once its owner has state and its Grounded flag
            // is clear; AirJumped marks its air jump.
            bool airborne = t.IsLocal ?
                Player.Instance != null && !Player.Instance.Controller.IsGrounded :
                t.Owner.HasState && (t.Owner.State.Flags & CoopPlayerState.Grounded) == 0;
            skyRead.Airborne = airborne;
            skyRead.AirJumped = airborne && (t.IsLocal ? Player.Instance.Controller.AirJumped : (t.Owner.State.Flags & CoopPlayerState.AirJumped) != 0);
            RaycastHit hit;
            // The ray starts 0.1 above the feet so a body standing flush still hits its own floor.
            // It reaches 80 down and skips the Ignore Raycast layer and triggers; on a miss the
            // ground is taken as the feet, giving zero height.
            skyRead.Ground = Physics.Raycast(new Vector3(position.x, feet + 0.1f, position.z), Vector3.down, out hit, 80f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : feet;
            skyRead.Height = feet - skyRead.Ground;
            // Anything solid within 12 above the head counts as shelter, so a low roof ends the
            // hunt.
            skyRead.Sheltered = Physics.Raycast(position + Vector3.up * 1.2f, Vector3.up, 12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Up needs height above DiveAbove (2.6), a little below the HighAbove (2.8) that
            // raises pressure, so bats can keep diving briefly as you sink.
            skyRead.Up = airborne && skyRead.Height > BatFlock.DiveAbove && !skyRead.Sheltered;
            skyRead.Frame = Time.frameCount;
            BatFlock.skies[t] = skyRead;
            return skyRead;
        }

        private static readonly Dictionary<PlayerTarget, BatFlock.SkyRead> skies = new Dictionary<PlayerTarget, BatFlock.SkyRead>();
        private static readonly List<Enemy> underfoot = new List<Enemy>();

        public struct SkyRead
        {
            /// <summary>
            /// Hunted is true only when high, unsheltered and after an air jump.
            /// </summary>
            public bool Hunted => this.Up && this.AirJumped;
            public float Ground, Height;
            public bool Airborne, AirJumped, Up, Sheltered;
            public int Frame;
        }

        // Feet against the ground, for anyone — the local body, or a replica read the way the remote-enemy math reads it.
        public static float Feet(PlayerTarget t)
        {
            var p = Player.Instance;
            if (t.IsLocal)
                return p != null ? p.Controller.FeetY : float.MinValue;
            // Remote feet reuse the local body's centre-to-feet offset, or 0.9 with no local
            // player.
            return t.Position.y - (p != null ? p.Position.y - p.Controller.FeetY : 0.9f);
        }

        // Where its momentum takes someone in `seconds` — a diver aims the strike at this, so a target strafing turns on it instead of into it.
        public static Vector3 Lead(PlayerTarget t, float seconds)
        {
            Vector3 point = t.Position;
            Vector3 v = t.IsLocal
                ? (Player.Instance != null ? Player.Instance.Controller.Velocity : Vector3.zero)
                : (t.Owner.HasState ? t.Owner.State.Velocity : Vector3.zero);
            // Lead time is clamped to 0..1.2 s. Only 60% of the projected travel is used, so a
            // target that turns still escapes.
            float dt = Mathf.Clamp(seconds, 0f, 1.2f);
            // Example: vy 0, dt 1 gives a drop of 0.5·32·1 = 16, scaled to 9.6 by LeadShare.
            point += new Vector3(v.x * dt, v.y * dt - 0.5f * Gravity * dt * dt, v.z * dt) * BatFlock.LeadShare;
            // The aim point never sinks below 0.9 above the read ground, so dives don't bury into
            // the floor.
            point.y = Mathf.Max(point.y, BatFlock.Sky(t).Ground + 0.9f);
            return point;
        }

        const float RiseSeconds = 7f, FallSeconds = 14f;
        public const float HighAbove = 2.8f;
        public const float DiveAbove = 2.6f;
        public const float PullUpReach = 2f;
        const float MinPressure = 0.06f;
        const int FewestBats = 3, MostBatsEarly = 8, MostBats = 40;
        const float BatsPerThreatMinute = 5f;

        // The sky those moves swoop through, and how hard they come.
        public const float OrbitMin = 5f, OrbitMax = 11f, BandDepth = 3.2f;
        /// <summary>
        /// The orbit band floor drops from 4.6 at zero pressure to 3.6 at full.
        /// </summary>
        public static float BandFloor => Mathf.Lerp(4.6f, 3.6f, Pressure);
        public const float Accel = 20f, Windup = 0.7f, DiveSpeed = 13f, DiveTime = 1.5f;
        public const float Overshoot = 4f;
        public const float DiveRange = 18f;
        public const float RecoverTime = 0.6f;

        const float LeadShare = 0.6f;
        const float Gravity = 32f;
        const float StompDamage = 20f;
        const float StompShare = 0.55f;
        const float RefundReach = 8f, RefundGap = 0.3f;

        static EnemyDefinition definition;
        public static EnemyDefinition Definition => definition ?? (definition = CampaignDefinition.Enemy(EnemyModel.Bat));

        static float nextDive, nextScan, nextArrival, nextLeave, nextStomp, nextRefund, nextPopup;
        static int divers, alive;
        static float shelteredFor;
        const float ShelterSeconds = 1.5f;
        static bool suppressRefund;
        public static float Pressure { get; private set; }

        /// <summary>
        /// Runs before scene load so static state is cleared even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            definition = null;
            ResetRun();
        }

        internal static void ResetRun()
        {
            Pressure = 0f;
            nextPopup = nextRefund = nextStomp = nextLeave = nextArrival = nextScan = nextDive = 0f;
            divers = alive = 0;
            shelteredFor = 0f;
            suppressRefund = false;
            // Cached sky reads hold target keys, so a new run drops them.
            skies.Clear();
        }

        // One diver at a time when calm, up to three at full pressure.
        static int MaxDivers => 1 + Mathf.RoundToInt(2f * Pressure);

        public static bool TryClaimDive()
        {
            // The gap between dive claims shrinks from 1.4 s to the windup (0.7 s) as pressure
            // rises. Every claim must be paired with DiveDone.
            if (Time.time < nextDive || divers >= MaxDivers)
                return false;
            divers++;
            nextDive = Time.time + Mathf.Lerp(1.4f, Windup, Pressure);
            return true;
        }

        /// <summary>
        /// Never drops below zero, even if DiveDone is called twice.
        /// </summary>
        public static void DiveDone() => divers = Mathf.Max(0, divers - 1);

        // None while the pressure is low or you've sheltered past the grace; otherwise more the higher the pressure and the longer the run.
        static int Wanted(EnemySpawner spawner)
        {
            if (Pressure < MinPressure || shelteredFor > ShelterSeconds)
                return 0;

            // The cap grows by 5 bats per threat minute, kept between 8 and 40, then is scaled by
            // difficulty and co-op.
            float cap = Mathf.Clamp(MostBatsEarly + BatsPerThreatMinute * spawner.ThreatMinutes, MostBatsEarly, MostBats) * Difficulty.Horde * Coop.HordeScale;
            // Example: pressure 0.5 with cap 20 and spawner pressure 1 gives round(lerp(3,20,0.5))
            // = 12.
            return Mathf.RoundToInt(Mathf.Lerp(FewestBats, cap, Pressure) * Mathf.Clamp01(EnemySpawner.Pressure));
        }

        public static void SpawnStep(EnemySpawner spawner)
        {
            Player p = Player.Instance;
            if (p == null) return;

            float now = Time.time;
            if (now >= nextScan)
            {
                nextScan = now + 0.25f;
                // A recount every 0.25 s replaces the running counts, so leaving bats and missed
                // DiveDone calls correct themselves.
                alive = divers = 0;
                foreach (Enemy e in EnemyRegistry.All)
                {
                    if (!e.IsBat || e.IsBatLeaving) continue;
                    alive++;
                    if (e.IsBatDiving) divers++;
                }
            }

            int wanted = Wanted(spawner);
            // One bat over the wanted count is tolerated to avoid churn. Once none are wanted,
            // every bat leaves, farthest first.
            if (alive > (wanted == 0 ? 0 : wanted + 1) && now >= nextLeave)
            {
                Enemy e = null;
                float best = -1f;
                foreach (Enemy b in EnemyRegistry.All)
                {
                    if (!b.IsBat || b.IsBatLeaving) continue;
                    float d = (b.Position - p.Position).sqrMagnitude;
                    if (d > best) { best = d; e = b; }
                }
                if (e != null) { e.BatLeave(); alive--; }
                // Bats leave every 0.1 s once you have sheltered past the grace, otherwise every
                // 0.3 s.
                nextLeave = now + (shelteredFor > ShelterSeconds ? 0.1f : RefundGap);
            }
            else if (alive < wanted && now >= nextArrival && EnemyRegistry.All.Count < spawner.maxAlive)
            {
                int batch = Mathf.Min(wanted - alive, Random.Range(3, 6));
                // A batch of 3–5 arrives from one direction, within ±0.2 rad, 22–30 away. Points
                // out of bounds are skipped, so the batch can come up short.
                Vector3 center = World.Standing(Coop.Active ? PlayerTargets.SpawnAnchor() : p.Position);
                float angle = Random.value * Mathf.PI * 2f;
                for (int i = 0; i < batch; i++)
                {
                    float a = angle + Random.Range(-0.2f, 0.2f);
                    Vector3 at = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(22f, 30f);
                    if (!World.InBounds(at)) continue;
                    // Falls back to 1 below the center height where no ground is found.
                    at.y = World.TryGround(at, center.y - 1f, out float ground) ? ground : center.y - 1f;
                    spawner.Spawn(Definition, at);
                    alive++;
                }
                nextArrival = now + Mathf.Lerp(3f, 1.2f, Pressure);
            }
        }

        internal static void Tick(Player player, float dt)
        {
            PlayerController c = player.Controller;
            var me = BatFlock.Sky(PlayerTargets.Local);
            shelteredFor = me.Sheltered ? shelteredFor + dt : 0f;
            // Pressure eases toward 1 over a 7 s time constant while you are high after an air
            // jump, and decays over 14 s otherwise. The min(1, ...) keeps a long frame from
            // overshooting.
            Pressure = me.AirJumped && me.Height > HighAbove && !me.Sheltered
                ? Pressure + (1f - Pressure) * Mathf.Min(1f, dt / RiseSeconds)
                : Pressure - Pressure * Mathf.Min(1f, dt / FallSeconds);

            // A kill as you fall through their plane is a stomp, not a touch.
            if (c.IsGrounded || c.Velocity.y > -1f || Time.time < nextStomp)
                return;

            float feet = c.FeetY;
            // The distance fallen this frame widens the catch window, so a fast fall can't pass
            // through a head between frames.
            float fall = -c.Velocity.y * dt;
            Vector3 pos = player.Position;
            EnemyRegistry.Query(new Vector3(pos.x, feet, pos.z), 0.45f, underfoot, true);
            Enemy e = null;
            float top = float.MinValue;
            foreach (Enemy u in underfoot)
            {
                if (!u.IsAlive || u.IsBoss || u.IsPuppet || !u.Definition.flying) continue;
                float head = u.Position.y + u.HalfHeight;
                // A target is skipped when the feet are above its head plus this frame's fall plus
                // 0.15, or below its lower half. Among the rest, the highest head wins.
                if (feet > head + fall + 0.15f || feet < u.Position.y - u.HalfHeight * 0.5f || head <= top) continue;
                e = u;
                top = head;
            }
            if (e == null) return;

            nextStomp = Time.time + 0.12f;
            float dmg = StompDamage * player.Stats.Get(StatType.Damage);
            // A bat takes at least 55% of its max health from a stomp, so two stomps always kill.
            if (e.Definition.model == EnemyModel.Bat) dmg = Mathf.Max(dmg, e.MaxHealth * StompShare);
            // The stomp handles its own bounce and refund; the flag stops Killed from granting a
            // second refund while TakeDamage runs.
            suppressRefund = true;
            e.TakeDamage(dmg, false, Vector3.down * 6f, EquipmentDamage.Other, default(EquipmentAttack), e.Position);
            suppressRefund = false;
            bool bounce = c.StompBounce();
            Sfx.Play(SfxId.Bonk, 0.5f, Random.Range(1.25f, 1.45f), 0.05f);
            Fx.Burst(FxKind.Spark, new Vector3(pos.x, feet, pos.z),
                new Color(1f, 0.85f, 0.5f), 8, 4f, 0.1f, 0.25f, 0.2f);
            if (bounce) RefundPopup(player);
        }

        internal static void Killed(Enemy e)
        {
            // Only flying kills count, and only while airborne with feet at or above the kill,
            // within 8 horizontally.
            if (suppressRefund || e == null || !e.Definition.flying) return;
            Player p = Player.Instance;
            if (p == null || Time.time < nextRefund) return;
            PlayerController c = p.Controller;
            if (c.IsGrounded || c.FeetY < e.Position.y) return;
            Vector3 to = e.Position - p.Position;
            to.y = 0f;
            // The refund check runs last, so a refused refund starts no cooldown.
            if (to.sqrMagnitude > RefundReach * RefundReach || !c.RefundAirJump()) return;

            // A bat clipping you twice shouldn't turn into stacked refunds.
            nextRefund = Time.time + RefundGap;
            Sfx.Play(SfxId.Pop, RefundGap, 1.7f, 0.05f);
            RefundPopup(p);
        }

        static void RefundPopup(Player player)
        {
            if (Time.time < nextPopup) return;
            // The popup is limited to once per 1.2 s, shared by stomps and kills.
            nextPopup = Time.time + 1.2f;
            DamagePopups.Spawn(player.Position + Vector3.up * 2.2f, "+1 JUMP", new Color(0.45f, 0.85f, 1f), 0.8f);
        }
    }

    // Ticks the flock while a run is being played, and resets it whenever a new game manager shows up.
    public sealed class BatFlockDriver : MonoBehaviour
    {
        static BatFlockDriver instance;
        GameManager seen;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Only one driver exists; it survives scene loads.
            if (instance != null) return;
            var host = new GameObject("Bat Flock");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<BatFlockDriver>();
        }

        void OnEnable() => Enemy.Killed += BatFlock.Killed;
        void OnDisable() => Enemy.Killed -= BatFlock.Killed;

        void Update()
        {
            GameManager g = GameManager.Instance;
            // A new or cleared game manager resets the run's static state before any tick.
            if (g != seen)
            {
                seen = g;
                BatFlock.ResetRun();
            }

            Player p = Player.Instance;
            if (g == null || !g.IsPlaying || p == null || p.Health.IsDead) return;
            float dt = Time.deltaTime;
            // Paused frames (timeScale 0) don't tick the flock.
            if (dt <= 0f) return;

            BatFlock.Tick(p, dt);
        }
    }
}
