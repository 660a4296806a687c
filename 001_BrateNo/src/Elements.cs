/*
 * Applies ground and weather effects around the player every frame. Liquid and hot ground under
 * the player set a wading slowdown, wet, burn and poison timers, and periodic damage. The same
 * ground rules reach enemies in range on a quarter-second tick. A static subscription to
 * Enemy.DamageDealt turns shock hits in liquid into conducted area damage. It turns fire hits on
 * toxic pools into gas blasts, and fire hits on hot ground into an extra hit. GustZone pillars
 * supply wind through WindAt: TickEnemies fills a shared windy list that Blow pushes every frame,
 * and wind also drifts zones and clouds and spreads fire downwind.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

/// What the element does to the land it meets: water, toxic pools, hot stone and wind acting on the
/// player and on nearby enemies, with the charge ring, the element colour, a named popup, a shake and
/// a sound.
public sealed class ElementalGround : MonoBehaviour
{
    /// <summary>
    /// The player's speed factor is 1 minus a lerp from 0.12 to 0.32 by depth over DeepWater: depth
    /// 0.425 gives t 0.5, slow 0.22, speed 0.78.
    /// </summary>
    public const float WadeSlowShallow = 0.12f;
    public const float WadeSlowDeep = 0.32f;
    /// <summary>
    /// Depth at which wading slowdown reaches its maximum; anything deeper clamps to the deep
    /// values for both player and enemies.
    /// </summary>
    public const float DeepWater = 0.85f;
    public const float EnemyWadeShallow = 0.2f;
    public const float EnemyWadeDeep = 0.4f;
    /// <summary>
    /// Seconds the player stays wet after leaving liquid; LevelPower also reuses it as its
    /// per-level growth.
    /// </summary>
    public const float DripSeconds = 2.5f;
    public const float EnemyTick = 0.25f;
    /// <summary>
    /// Compared against the squared 3D offset from the player, so enemies farther than 70 units get
    /// no ground effects.
    /// </summary>
    public const float ActiveRange = 70f;
    public const float WetHold = 1.5f;
    /// <summary>
    /// Conduction settings: base radius and damage share, the struck enemy's own bonus, a cap of 12
    /// targets with arcs drawn for the first 6, and a 0.1 s global throttle.
    /// </summary>
    public const float ConductRadius = 7f;
    public const float ConductShare = 0.4f;
    public const float StruckBonus = 0.5f;
    public const int ConductMaxTargets = 12;
    public const int ConductArcFx = 6;
    public const float ConductGap = 0.1f;
    public const float GroundedReach = 1.5f;
    public const float GroundedPower = 1.5f;
    public const float GasRadius = 3.5f;
    public const float GasSeconds = 3f;
    public const float GasShare = 0.8f;
    public const float GasCooldown = 4f;
    public const float GasCell = 6f;
    public const float StokeBonus = 0.3f;
    public const float HotIgniteShare = 0.5f;
    /// <summary>
    /// Fraction of max health per DotTick: 200 max health at hazard scale 1 burns 4 every 0.5 s,
    /// with a floor of 1.
    /// </summary>
    public const float BurnShare = 0.02f;
    public const float PoisonShare = 0.012f;
    public const float DotTick = 0.5f;
    public const float BurnLinger = 1.5f;
    public const float PoisonLinger = 2f;
    /// <summary>
    /// Used at a quarter per enemy tick, so with four ticks a second a normal enemy loses about
    /// 2.5% of max health per second in a toxic pool.
    /// </summary>
    public const float ToxicEnemyShare = 0.025f;
    public const float EnemyWindShare = 0.8f;
    public const float CloudDrift = 0.6f;
    /// <summary>
    /// Per-tick chance that a burning enemy in wind spreads fire to a downwind neighbour.
    /// </summary>
    public const float FanChance = 0.25f;
    public const float FanRange = 4.5f;

    static readonly Color WaterSpray = new(0.62f, 0.75f, 0.85f, 0.85f);
    static readonly Color ToxicSpray = new(0.55f, 0.75f, 0.2f, 0.85f);
    static readonly Color ToxicGas = new(0.45f, 0.6f, 0.15f, 0.6f);
    static readonly Color SteamPuff = new(0.9f, 0.92f, 0.95f, 0.6f);

    /// <summary>
    /// Maps a packed grid-cell key to the earliest time another swamp-gas blast may fire in that
    /// cell.
    /// </summary>
    static readonly Dictionary<long, float> gasReady = new();
    /// <summary>
    /// Filled on each enemy tick and read by Blow every frame until the next tick, so wind keeps
    /// pushing between ticks.
    /// </summary>
    static readonly List<(Enemy, Vector3)> windy = new();

    static ElementalGround instance;
    /// <summary>
    /// Status timers hold absolute Time.time values; a status is active while the current time is
    /// below its value, and 0 clears it.
    /// </summary>
    static float wetUntil;
    static float burnUntil;
    static float poisonUntil;
    /// <summary>
    /// Throttle times for conduction, its popup and the steam sizzle, shared by all enemies and the
    /// player.
    /// </summary>
    static float conductReady;
    static float popupReady;
    static float sizzleReady;

    /// <summary>
    /// Per-instance countdowns, each decremented by frame time and reloaded when it reaches zero.
    /// </summary>
    float enemyTimer;
    float dotTimer;
    float stepTimer;
    float ambientTimer;
    float lookTimer;
    /// <summary>
    /// Guards against subscribing OnHit twice if the component is enabled again.
    /// </summary>
    bool listening;

    public static GroundSample PlayerGround { get; private set; }
    public static bool PlayerWet => Time.time < wetUntil;
    public static bool PlayerBurning => Time.time < burnUntil;
    public static bool PlayerPoisoned => Time.time < poisonUntil;

    /// <summary>
    /// Clears static state when subsystems register, so a play session started without a domain
    /// reload does not inherit old timers or instance.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        instance = null;
        ResetRun();
    }

    static void ResetRun()
    {
        PlayerGround = default;
        wetUntil = burnUntil = poisonUntil = 0f;
        conductReady = popupReady = sizzleReady = 0f;
        gasReady.Clear();
        windy.Clear();
    }

    /// One live instance per run, spawned under the World root.
    public static void Ensure()
    {
        // The existing instance is kept only if it sits under the current World.Root, or no root
        // exists. Clearing instance before AddComponent lets the new OnEnable claim it instead of
        // destroying itself, and ResetRun then starts the run's timers fresh.
        if (instance != null && (World.Root == null || instance.transform.parent == World.Root)) return;
        instance = null;
        var go = new GameObject("Elemental Ground");
        if (World.Root != null) go.transform.SetParent(World.Root, false);
        instance = go.AddComponent<ElementalGround>();
        ResetRun();
    }

    void OnEnable()
    {
        // A second copy destroys itself so only one handler subscribes and one Update drives the
        // effects.
        if (instance != null && instance != this) { Destroy(gameObject); return; }
        instance = this;
        if (!listening) { Enemy.DamageDealt += OnHit; listening = true; }
    }

    void OnDisable()
    {
        if (listening) { Enemy.DamageDealt -= OnHit; listening = false; }
        var p = Player.Instance;
        // Restores normal speed and removes wind drift so the player is not left slowed or pushed
        // once the field stops updating.
        if (p != null && p.Controller != null) { p.Controller.TerrainSpeedScale = 1f; p.Controller.ExternalDrift = Vector3.zero; }
    }

    void OnDestroy() { if (instance == this) instance = null; }
    void Update()
    {
        float dt = Time.deltaTime;
        // While paused nothing advances, so no timers tick down and no damage lands.
        if (dt <= 0f) return;

        Liquids.Animate();
        var player = Player.Instance;
        if (player != null) UpdatePlayer(player, dt);

        enemyTimer -= dt;
        if (enemyTimer <= 0f)
        {
            enemyTimer = EnemyTick;
            // Enemy ground effects run only where Coop.IsClient is false; player effects and
            // visuals still run locally.
            if (!Coop.IsClient) TickEnemies(player);
        }
        // Runs every frame on the list from the last enemy tick, so pushes stay smooth between
        // quarter-second ticks.
        Blow(dt);
        if (player != null) Ambient(player, dt);
    }

    /// Shared power base for a field: level and damage stat and nothing more.
    static float LevelPower()
    {
        var player = Player.Instance;
        // Equals 12 plus 2.5 per level above 1, times the damage stat: level 5 with damage 1.2
        // gives (12 + 10) × 1.2 = 26.4; it is 12 with no player.
        return player == null ? 12f : (12f + DripSeconds * (player.Experience.Level - 1)) * player.Stats.Get(StatType.Damage);
    }

    public static float BurnTick(float maxHealth) => Mathf.Max(1f, maxHealth * BurnShare * Difficulty.HazardDamage);
    public static float PoisonTick(float maxHealth) => Mathf.Max(1f, maxHealth * PoisonShare * Difficulty.HazardDamage);

    void UpdatePlayer(Player p, float dt)
    {
        var ctrl = p.Controller;
        // A dead player gets controller defaults and no status updates, though the timers keep
        // running out on their own.
        if (p.Health.IsDead) { ctrl.TerrainSpeedScale = 1f; ctrl.ExternalDrift = Vector3.zero; return; }

        float now = Time.time;
        var at = p.Position + Vector3.down;
        var ground = Liquids.Sample(at);
        // Taken before PlayerGround is overwritten so the first frame in liquid can be told apart
        // and splash once.
        bool wasIn = PlayerGround.InLiquid;
        PlayerGround = ground;

        float speed = 1f;
        if (ground.InLiquid)
        {
            float depth = Mathf.Clamp01(ground.depth / DeepWater);
            speed = 1f - Mathf.Lerp(WadeSlowShallow, WadeSlowDeep, depth);
            wetUntil = now + DripSeconds;
            // Clearing the timer ends burning at once rather than letting it linger.
            if (burnUntil > now) // stepping into the ford is the player's own way of putting out
            {
                burnUntil = 0f;
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.8f, SteamPuff, 8, 1.5f, 0.6f, 0.9f, 0.4f);
                Sfx.Play(SfxId.Splash, 0.25f, 1.6f, 0.06f);
                DamagePopups.Spawn(p.Position + Vector3.up * 1.6f, "PUT OUT", WaterSpray, 0.9f);
            }
            if (ground.liquid == LiquidKind.Toxic)
            {
                // The popup shows only when poisoning starts; continued wading just pushes the
                // expiry forward.
                if (poisonUntil <= now) DamagePopups.Spawn(p.Position + Vector3.up * 1.6f, "POISONED", StatusTuning.SlimeColor, 1f);
                poisonUntil = now + PoisonLinger;
            }
            // Splash size grows with falling speed: dropping at 7 units/s gives 0.5 + 0.35 = 0.85,
            // capped at 1.35.
            if (!wasIn)
                Splash(new Vector3(at.x, ground.surface, at.z), ground.liquid, Mathf.Clamp01(-ctrl.Velocity.y / 14f) + 0.35f);
            else if ((stepTimer -= dt) <= 0f && ctrl.Speed > 1.5f)
            {
                // Wading steps repeat every 0.3 s, only while moving faster than 1.5.
                stepTimer = 0.3f;
                Wade(new Vector3(at.x, ground.surface, at.z), ground.liquid, sound: true);
            }
        }

        // Hot stone steams off a wet player and sets a dry one burning.
        if (ground.hot)
        {
            // A wet player is never set burning on hot stone, and the wetness is not used up by
            // it.
            if (PlayerWet)
            {
                if (now >= sizzleReady)
                {
                    sizzleReady = now + 0.4f;
                    Fx.Burst(FxKind.Puff, at + Vector3.up * 0.3f, SteamPuff, 4, 1.2f, 0.5f, 0.7f, 0.4f);
                }
            }
            else
            {
                if (burnUntil <= now) DamagePopups.Spawn(p.Position + Vector3.up * 1.6f, "BURNING!", StatusTuning.BurnColor, 1f);
                burnUntil = now + BurnLinger;
            }
        }

        // Written every frame, so the scale returns to 1 as soon as the player leaves liquid.
        ctrl.TerrainSpeedScale = speed;
        ctrl.ExternalDrift = GustZone.WindAt(p.Position);

        // Damage lands every 0.5 s and never while the local player is downed; poison is skipped
        // if burn damage just killed the player.
        if ((dotTimer -= dt) <= 0f)
        {
            dotTimer = DotTick;
            if (!Coop.LocalDowned)
            {
                if (PlayerBurning) p.Health.TakeFlatDamage(BurnTick(p.Health.Max));
                if (PlayerPoisoned && !p.Health.IsDead) p.Health.TakeFlatDamage(PoisonTick(p.Health.Max));
            }
        }

        // Your own tells: a lick of fire and a thin gas veil while you are on it.
        if ((lookTimer -= dt) <= 0f)
        {
            // Visual tells refresh about seven times a second.
            lookTimer = 0.15f;
            var head = p.Position;
            if (PlayerBurning) Fx.Burst(FxKind.Spark, head, StatusTuning.BurnColor, 3, 1.8f, 0.16f, 0.5f, 0.35f);
            if (PlayerPoisoned) Fx.Burst(FxKind.Puff, head + Vector3.up * 0.3f, ToxicGas, 1, 0.5f, 0.3f, 0.8f, 0.3f);
            if (PlayerWet && !ground.InLiquid)
                Fx.Burst(FxKind.Debris, head + Vector3.down * 0.2f, WaterSpray, 1, 0.3f, 0.05f, 0.4f, 0.35f); // drips off your boots
        }
    }

    static void Splash(Vector3 at, LiquidKind kind, float size)
    {
        // Particle count is 6 plus 14 per unit of size: size 0.85 gives 17.9, rounded to 18.
        var color = kind == LiquidKind.Toxic ? ToxicSpray : WaterSpray;
        Fx.Burst(FxKind.Debris, at + Vector3.up * 0.05f, color, Mathf.RoundToInt(6 + 14 * size), 3f + 4f * size,
            size: 0.07f, spread: 0.6f, lifetime: 0.4f);
        Sfx.Play(SfxId.Splash, 0.15f + 0.3f * size, kind == LiquidKind.Toxic ? 0.75f : 1.1f, 0.06f);
    }

    static void Wade(Vector3 at, LiquidKind kind, bool sound)
    {
        var color = kind == LiquidKind.Toxic ? ToxicSpray : WaterSpray;
        Fx.Burst(FxKind.Debris, at + Vector3.up * 0.05f, color, 3, 2.2f, size: 0.06f, spread: 0.45f, lifetime: 0.3f);
        if (sound) Sfx.Play(SfxId.Splash, 0.08f, kind == LiquidKind.Toxic ? 0.8f : 1.35f, 0.15f);
    }

    static void TickEnemies(Player p)
    {
        // Cleared before the player check so Blow stops pushing enemies when there is no player.
        windy.Clear();
        if (p == null) return;
        var center = p.Position;
        float power = LevelPower();
        var all = EnemyRegistry.All;
        using var _ = ElementContext.Quiet(); // nothing the field does per tick may proc conditions of its own
        // Walks backward, and the guard below skips indices that fall past the end if the registry
        // shrinks during the loop.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            if (i >= all.Count) continue;
            var e = all[i];
            if (e == null || !e.IsAlive || e.IsPuppet || e.Definition.flying) continue; // the air is bare ground
            var off = e.Position - center;
            if (off.sqrMagnitude > ActiveRange * ActiveRange) continue;

            var ground = Liquids.Sample(e.FeetPosition);
            if (ground.InLiquid)
            {
                e.AddWet(WetHold);
                // Slow amount runs from 0.2 in shallow liquid to 0.4 at DeepWater depth or deeper.
                e.Slow(Mathf.Lerp(EnemyWadeShallow, EnemyWadeDeep, Mathf.Clamp01(ground.depth / DeepWater)), 0.45f);
                if (e.IsBurning)
                {
                    e.ClearStatus(StatusKind.Burning);
                    Fx.Burst(FxKind.Puff, e.Position, SteamPuff, 3, 1.2f, 0.5f, 0.7f, e.Radius * 0.5f);
                }
                if (ground.liquid == LiquidKind.Toxic)
                {
                    e.AddSlimed(WetHold);
                    // Per tick a normal enemy loses 0.625% of max health, an elite half that, a
                    // boss 15% of it: 1000 max health gives 6.25, 3.125 or about 0.94.
                    float share = ToxicEnemyShare * 0.25f * (e.IsBoss ? 0.15f : e.IsElite ? 0.5f : 1f);
                    e.TakeDamage(e.MaxHealth * share, false, Vector3.zero);
                    // An enemy killed by the pool skips hot ground and wind.
                    if (!e.IsAlive) continue;
                }
            }

            // Hot ground ignites at half the level-based power each tick.
            if (ground.hot) e.Ignite(power * 0.5f, 1f);

            var wind = GustZone.WindAt(e.Position);
            if (wind.sqrMagnitude > 0.01f)
            {
                windy.Add((e, wind));
                // Wind below a squared strength of 0.01 counts as still and neither pushes nor
                // fans.
                if (e.IsBurning && Random.value < FanChance) Fan(e, wind);
            }
        }
    }

    static void Blow(float dt)
    {
        // Fed by TickEnemies; no second registry walk.
        for (int i = 0; i < windy.Count; i++)
        {
            var (e, wind) = windy[i];
            // Push per frame is wind × 8 × dt × 0.8: a wind of 4 yields 25.6 per second of frame
            // time.
            if (e != null && e.IsAlive) e.Push(wind * (8f * dt * EnemyWindShare));
        }
        // Without any gust zone there is nothing to drift, so the zone loops are skipped.
        if (GustZone.Active.Count == 0) return;

        // Clouds drift with the wind.
        foreach (var zone in StatusZone.Active)
        {
            // Status zones sample wind one unit above their origin, while gas clouds sample at
            // their origin.
            var wind = GustZone.WindAt(zone.transform.position + Vector3.up);
            if (wind.sqrMagnitude > 0.01f) zone.transform.position += wind * (CloudDrift * dt);
        }
        foreach (var cloud in GasCloud.Active)
        {
            var wind = GustZone.WindAt(cloud.transform.position);
            if (wind.sqrMagnitude > 0.01f) cloud.transform.position += wind * (CloudDrift * dt);
        }
    }

    static void Fan(Enemy e, Vector3 wind)
    {
        // One downwind neighbour in the wind's own cone catches.
        var dir = new Vector3(wind.x, 0f, wind.z).normalized;
        // Hits comes from a pool and must go back through AreaHits.Return; break only leaves the
        // loop, so the return still runs.
        float reach = FanRange;
        var hits = AreaHits.Rent();
        EnemyRegistry.Query(e.Position, reach, hits, true);
        foreach (var n in hits)
        {
            if (n == e || !n.IsAlive || n.IsBurning) continue;
            var to = n.Position - e.Position; to.y = 0f;
            if (to.sqrMagnitude < 0.01f) continue;
            // A dot product of 0.4 or more keeps neighbours within about 66 degrees of the wind
            // direction.
            if (Vector3.Dot(to.normalized, dir) < 0.4f) continue; // roughly downwind only
            // The neighbour receives five times the burner's BurnDps and the burner's remaining
            // burn, at least 1; Quiet keeps this from proccing further conditions.
            using (ElementContext.Quiet()) n.Ignite(e.BurnDps / 0.2f, Mathf.Max(1f, e.BurnLeft));
            Fx.Burst(FxKind.Spark, Vector3.Lerp(e.Position, n.Position, 0.5f), StatusTuning.BurnColor, 4, 3f, 0.14f, 0.35f, 0.4f);
            // Only the first qualifying neighbour in query order catches per call.
            break;
        }
        AreaHits.Return(hits);
    }

    static void OnHit(Enemy e, float amount, Element element, CarrierType carrier)
    {
        // Only shock and fire hits interact with the ground.
        if (element != Element.Shock && element != Element.Fire) return;
        // Flying enemies are unaffected, and clients leave area damage to the host.
        if (e == null || e.Definition.flying || Coop.IsClient) return;
        var g = Liquids.Sample(e.FeetPosition);
        if (element == Element.Shock)
        {
            // Shock returns here whether or not it conducted, so a shock hit never fans fire.
            if (g.InLiquid) Conduct(e, amount, g);
            return;
        }
        else if (g.liquid == LiquidKind.Toxic)
        {
            // Toxic ground takes precedence, so a hot toxic spot triggers gas rather than the
            // hot-stone bonus.
            SwampGas(e, amount, g);
        }
        else if (g.hot && e.IsAlive)
        {
            // Fire on hot stone stokes the hit.
            using var _ = ElementContext.Quiet();
            // Adds 30% of the fire hit as flat extra damage.
            e.TakeDamage(amount * 0.3f, false, Vector3.zero);
        }
        // A fire hit on a surviving enemy in wind always tries to spread, unlike the 25% chance on
        // ticks.
        if (!e.IsAlive) return;
        var wind = GustZone.WindAt(e.Position);
        if (wind.sqrMagnitude > 0.01f) Fan(e, wind);
    }

    static void Conduct(Enemy struck, float amount, GroundSample g)
    {
        float now = Time.time;
        // The throttle is global: only one conduction per 0.1 s, whichever enemy is struck.
        if (now < conductReady) return;
        conductReady = now + ConductGap;

        var me = Player.Instance;
        // Raised when the player also stands in liquid whose surface is within 0.6 of the struck
        // pool. This multiplies radius to 10.5, share to 0.6 and the struck bonus to 0.75.
        bool raised = me != null && PlayerGround.InLiquid && Mathf.Abs(PlayerGround.surface - g.surface) < CloudDrift;
        float range = ConductRadius * (raised ? 1.5f : 1f);
        float share = ConductShare * (raised ? 1.5f : 1f);

        // The centre sits just above the liquid surface so arcs and rings draw on the water.
        var center = struck.FeetPosition; center.y = g.surface + 0.05f;
        var hits = AreaHits.Rent();
        EnemyRegistry.Query(center, range, hits, true);
        int arced = 0;
        using (ElementContext.Quiet()) // the splash must not re-trigger itself on the way through
        {
            if (struck.IsAlive) struck.TakeDamage(amount * StruckBonus * (raised ? 1.5f : 1f), false, Vector3.zero);
            foreach (var n in hits)
            {
                // Stops after 12 damaged neighbours.
                if (arced >= ConductMaxTargets) break;
                if (n == struck || !n.IsAlive || n.Definition.flying) continue;
                var ng = Liquids.Sample(n.FeetPosition);
                // Surface heights within 0.6 of each other count as the same body of liquid.
                if (!ng.InLiquid || Mathf.Abs(ng.surface - g.surface) > CloudDrift) continue;
                var np = n.FeetPosition; np.y = ng.surface + 0.05f;
                float dist = new Vector2(np.x - center.x, np.z - center.z).magnitude;
                // The counter increments for every damaged neighbour, but only the first 6 draw an
                // arc.
                if (arced++ < ConductArcFx) ZapArc.Play(center, np + Vector3.up * 0.3f, StatusTuning.ShockColor, 0.22f, 0.07f);
                // Damage falls off linearly to half at the edge: amount 100, not raised, 3.5 of 7
                // units away gives 100 × 0.4 × 0.75 = 30.
                n.TakeDamage(amount * share * (1f - 0.5f * Mathf.Clamp01(dist / range)), false, Vector3.zero);
            }
        }
        AreaHits.Return(hits);

        Fx.Ring(center, StatusTuning.ShockColor, range * 0.35f, 28, 0.22f);
        Fx.Burst(FxKind.Spark, center, StatusTuning.ShockColor, 10, 7f, 0.1f, 0.25f, 0.5f);
        Sfx.Play(SfxId.Zap, 0.3f, 0.9f, 0.06f);

        // The popup shows only within 35 units of the player, at most every 0.6 s.
        if (me == null || now < popupReady || (me.Position - center).sqrMagnitude >= 35f * 35f) return;
        popupReady = now + 0.6f;
        DamagePopups.Spawn(center + Vector3.up * 1.6f, raised ? "CONDUCTED!!" : "CONDUCTED!", StatusTuning.ShockColor, raised ? 1.15f : 1f);
    }

    static void SwampGas(Enemy e, float amount, GroundSample g)
    {
        var p = e.FeetPosition; p.y = g.surface;
        const float cell = 6f; // one cloud per cell: a pool hit repeatedly would tile overlapping clouds
        // Packs the x cell into the high 32 bits and the z cell, cast to uint, into the low bits.
        // At (13, -2) the cells are 2 and -1, giving (2 << 32) ^ 0xFFFFFFFF.
        var key = ((long)Mathf.FloorToInt(p.x / cell) << 32) ^ (uint)Mathf.FloorToInt(p.z / cell);
        float now = Time.time;
        // A cell fired less than 4 seconds ago ignores further fire hits.
        if (gasReady.TryGetValue(key, out var next) && now < next) return;
        gasReady[key] = now + GasCooldown;

        // The blast is never weaker than the level-based power, however small the triggering hit.
        float power = Mathf.Max(amount, LevelPower());
        // The lingering fire zone also damages the player.
        StatusZone.Spawn(StatusZone.Kind.Fire, p + Vector3.up * 0.2f, GasRadius, GasSeconds, StatusKind.Burning, power, hurtsPlayer: true);
        var hits = AreaHits.Rent();
        EnemyRegistry.Query(p, GasRadius, hits, true);
        using (ElementContext.Quiet())
            foreach (var n in hits) if (n.IsAlive)
            {
                n.Ignite(power, GasSeconds);
                // Each enemy is knocked outward from the blast centre with a magnitude of 4.
                n.TakeDamage(power * 0.8f, false, (n.Position - p).normalized * 4f);
            }
        AreaHits.Return(hits);
        Fx.Burst(FxKind.Spark, p + Vector3.up * 0.6f, StatusTuning.BurnColor, 30, 8f, 0.25f, 0.7f, GasRadius * 0.6f);
        Fx.Burst(FxKind.Puff, p + Vector3.up * 1.2f, ToxicGas, 10, 2f, 1f, 1.4f, 1.75f);
        Fx.Ring(p + Vector3.up * 0.1f, StatusTuning.BurnColor, GasRadius, 30, 0.5f);
        Sfx.PlayAt(SfxId.FireballBoom, p, 0.5f, 60f, 1.3f, 6f);
        var me = Player.Instance;
        // Popup and camera shake only within 35 units of the player.
        if (me != null && (me.Position - p).sqrMagnitude <= 35f * 35f)
        {
            DamagePopups.Spawn(p + Vector3.up * 2f, "SWAMP GAS!", StatusTuning.BurnColor, 1.2f);
            ThirdPersonCamera.Shake(0.12f);
        }
    }

    void Ambient(Player p, float dt)
    {
        // Ambient effects run about every 0.12 s, only when SurfaceMap has active entries.
        if ((ambientTimer -= dt) > 0f || SurfaceMap.Active.Count == 0) return;
        ambientTimer = 0.12f;

        // A toxic pool near the player gives off the odd wisp.
        var center = p.Position;
        // Tries up to three random points within 22 units and emits a wisp at the first toxic one.
        for (int i = 0; i < 3; i++)
        {
            var at = UnityEngine.Random.insideUnitCircle * 22f;
            if (Liquids.SurfaceAt(center.x + at.x, center.z + at.y, center.y, out float y, out var kind, 6f)
                && kind == LiquidKind.Toxic)
            {
                Fx.Burst(FxKind.Puff, new Vector3(center.x + at.x, y + 0.15f, center.z + at.y), ToxicGas, 1, 0.35f, 0.5f, 1.6f, 0.3f);
                break;
            }
        }

        // One enemy wader per tick at most, if one is near.
        var all = EnemyRegistry.All;
        if (all.Count == 0) return;
        // One random enemy is checked per pass and gets a silent wade effect if it is in liquid
        // within 25 units.
        var candidate = all[UnityEngine.Random.Range(0, all.Count)];
        if (candidate == null || !candidate.IsAlive || candidate.Definition.flying || (candidate.Position - center).sqrMagnitude > 25f * 25f) return;
        var gs = Liquids.Sample(candidate.FeetPosition);
        if (gs.InLiquid) Wade(new Vector3(candidate.Position.x, gs.surface, candidate.Position.z), gs.liquid, sound: false);
    }
}

/// A pillar of gusting wind that pushes whatever stands in it along its direction, with streaks and
/// a whoosh as each gust rises.
public sealed class GustZone : MonoBehaviour
{
    /// Every live zone, for the field's own queries.
    public static readonly List<GustZone> Active = new();

    /// <summary>
    /// Gusts cycle Calm, Rise, Hold, Fall, then back to Calm, each phase timed by timer.
    /// </summary>
    enum Phase { Calm, Rise, Hold, Fall }
    const float Lull = 0.15f; // never all the way still: the air always has some say

    /// <summary>
    /// Clears the zone list when subsystems register, so zones from an earlier session are not
    /// queried.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => Active.Clear();

    /// Current gust level, 0.15 (a lull) to about 1.
    public float Gust => gust;

    /// <summary>
    /// Radius and height bound the pillar; strength scales the wind vector at full gust.
    /// </summary>
    public float radius = 16f;
    public float height = 14f;
    public Vector3 direction = Vector3.forward;
    public float strength = 4f;

    Phase phase;
    float gust = Lull;
    float timer;
    ParticleSystem streaks;

    /// The sum of every zone the point is inside, on the ground plane (the zone is a pillar).
    public static Vector3 WindAt(Vector3 p)
    {
        var total = Vector3.zero;
        for (int i = 0; i < Active.Count; i++)
        {
            var z = Active[i];
            var c = z.transform.position;
            // The vertical band runs from 2 units below the zone origin to height above it.
            if (p.y < c.y - 2f || p.y > c.y + z.height) continue;
            float dist = new Vector2(p.x - c.x, p.z - c.z).magnitude;
            if (dist >= z.radius) continue;
            // Wind fades over the outer 20% of the radius: radius 16 at distance 14 gives 2 / 3.2
            // = 0.625, and anything within 12.8 gets full strength.
            float edge = Mathf.Clamp01((z.radius - dist) / (z.radius * 0.2f));
            // At full gust in the core a strength of 4 gives a wind of about 4; during a lull it
            // drops to 0.6.
            total += z.Flat * (z.strength * z.gust * edge);
        }
        return total;
    }

    Vector3 Flat
    {
        get
        {
            var f = new Vector3(direction.x, 0f, direction.z);
            // A vertical or zero direction falls back to world forward.
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }
    }

    void OnEnable()
    {
        // Contains prevents duplicate entries; Ensure makes sure the ground controller exists to
        // apply the wind.
        if (!Active.Contains(this)) Active.Add(this);
        ElementalGround.Ensure();
        phase = Phase.Calm;
        // The first gust starts 1 to 4 seconds after enabling.
        timer = Random.Range(1f, 4f);
    }
    /// <summary>
    /// Streaks are sized once from radius and height, so later changes to them do not resize the
    /// emitter.
    /// </summary>
    void Start() => streaks = Particles.Streaks(transform, new Vector3(0f, height * 0.4f, 0f), new Vector3(radius * 1.6f, height * 0.8f, radius * 1.6f), Flat);
    void OnDisable() => Active.Remove(this);
    void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        timer -= dt;
        switch (phase)
        {
            case Phase.Calm:
                // Calm eases gust toward the lull at 1 per second.
                gust = Mathf.MoveTowards(gust, Lull, dt * 1f);
                if (timer <= 0f) { phase = Phase.Rise; timer = 0.8f; Howl(); }
                break;
            case Phase.Rise:
                // Climbing from 0.15 at dt/0.8 reaches 1 after about 0.68 s, inside the 0.8 s
                // rise.
                gust = Mathf.MoveTowards(gust, 1f, dt / 0.8f);
                if (timer <= 0f) { phase = Phase.Hold; timer = Random.Range(1.5f, 3f); }
                break;
            case Phase.Hold:
                // Holding oscillates between 0.88 and 1.12, which is why Gust can slightly exceed
                // 1.
                gust = 1f + 0.12f * Mathf.Sin(Time.time * 7f);
                if (timer <= 0f) { phase = Phase.Fall; timer = 1.2f; }
                break;
            default: // Fall
                // Falling from up to 1.12 at 1/1.2 per second takes about 1.16 s, inside the 1.2 s
                // timer.
                gust = Mathf.MoveTowards(gust, Lull, dt / 1.2f);
                if (timer <= 0f) { phase = Phase.Calm; timer = Random.Range(3f, 6f); }
                break;
        }
        if (streaks != null)
        {
            var em = streaks.emission;
            // Emission scales from 3 to 70 per second with gust, clamped so hold peaks do not
            // exceed 70, then scales with radius / 16.
            em.rateOverTime = Mathf.Lerp(3f, 70f, Mathf.Clamp01(gust)) * radius / 16f;
        }
    }

    /// A whoosh as a gust rises, if the player is near enough to hear it.
    void Howl()
    {
        var me = Player.Instance;
        // The whoosh plays only if the player is within radius + 20 of the zone.
        if (me == null || (me.Position - transform.position).sqrMagnitude > (radius + 20f) * (radius + 20f)) return;
        Sfx.PlayAt(SfxId.Whoosh, transform.position + Vector3.up * 3f, 0.55f, radius + 40f, 0.55f, radius);
    }
}
