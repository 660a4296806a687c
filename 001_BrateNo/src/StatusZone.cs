/*
 * Pooled ground zones that apply a timed area effect to enemies and sometimes to the player, with
 * a static Active list holding every live zone. Spawn snaps the point to the ground and scales the
 * duration by the player's Duration stat. When CloudsMerge is on, it can grow a matching nearby
 * zone instead of creating one; otherwise it evicts the oldest zone at the cap and initializes a
 * pooled instance. Update counts life down, grows the radius and animates either a ground-bent
 * glow disc or, for Steam and Baptism, crowding and ripple state. Every Tick seconds it applies
 * the effect to enemies inside and heals or burns the player, while SubmitLooks(t) draws the
 * procedural steam or pool visuals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class StatusZone : MonoBehaviour
    {
        /// <summary>
        /// Steam and Baptism use the procedural looks and hide the disc, Bloom applies the zone's
        /// StatusKind, and Baptism has no effect on enemies.
        /// </summary>
        public enum Kind : byte { Steam, Baptism, Bloom, Consecrated, Fire }

        /// <summary>
        /// Order is by last Init, because Init removes and re-appends the zone, so index 0 is the
        /// oldest initialized zone and OnDisable takes zones out.
        /// </summary>
        public static readonly List<StatusZone> Active = new List<StatusZone>();
        /// <summary>
        /// Once Active reaches this count, Spawn ends Active[0] before it takes a new zone from the
        /// pool.
        /// </summary>
        public const int MaxZones = 24;

        /// <summary>
        /// A merge adds 0.35 of the incoming radius to baseRadius, capped at twice the larger of
        /// the two radii; existing 2 plus incoming 2 gives 2.7, under the cap of 4.
        /// </summary>
        public const float MergeGrowth  = 0.35f, MaxMergeScale = 2f;
        /// <summary>
        /// SelfBurnShare is the fraction of the player's max health taken on each effect tick while
        /// standing in a hurtsPlayer zone.
        /// </summary>
        public const float SteamSlowSeconds = 0.5f, SelfBurnShare = 0.02f;

        /// <summary>
        /// Tick is the effect interval, SteamEnd and PoolEnd are the fade-out windows of the two
        /// looks, and DiscLift raises the transform above ground height; surveys and bends subtract
        /// it back.
        /// </summary>
        const float Tick = 0.25f, SteamEnd = 0.7f, PoolEnd = 0.6f, DiscLift = .05f;
        /// <summary>
        /// Size of the ripple buffer; TickLooks overwrites the slot with the smallest start age.
        /// </summary>
        const int MaxRipples = 6;

        /// <summary>
        /// Created lazily on the first Spawn and nulled by ResetStatics.
        /// </summary>
        static ComponentPool<StatusZone> pool;
        /// <summary>
        /// Scratch list shared by all zones, filled by EnemyRegistry.Query and cleared after each
        /// tick.
        /// </summary>
        static readonly List<Enemy> inside = new List<Enemy>();

        Transform disc;
        MeshFilter discFilter;
        Renderer discRenderer;
        Kind kind;
        StatusKind status;
        /// <summary>
        /// radius is the current effective radius and baseRadius the value before spreading; life
        /// is seconds remaining and age seconds elapsed.
        /// </summary>
        float radius, baseRadius, life, age, tickTimer, power;
        float seed, rippleTimer;
        /// <summary>
        /// surveyed marks a fresh ground survey since the last bend.Lay; Update passes it to Lay
        /// and then clears it.
        /// </summary>
        bool hurtsPlayer, surveyed;

        public Kind ZoneKind { get { return kind; } }
        public float Radius { get { return radius; } }
        public bool HurtsPlayer { get { return hurtsPlayer; } }
        /// <summary>
        /// Cylinder test: horizontal distance under radius and vertical offset under 2.5 units.
        /// </summary>
        public bool Contains(Vector3 p) { Vector3 d = p - transform.position; return Mathf.Abs(d.y) < 2.5f && d.x * d.x + d.z * d.z < radius * radius; }

        // ——— spawn ———
        public static StatusZone Spawn(Kind kind, Vector3 at, float radius, float seconds,
            StatusKind status = StatusKind.Burning, float power = 0f, bool hurtsPlayer = false)
        {
            if (pool == null) pool = new ComponentPool<StatusZone>(Create);
            float gy;
            // Probes from one unit above the point and keeps the original height if no ground is
            // found.
            if (World.TryGround(at, at.y + 1f, out gy)) at.y = gy;
            // The stat is floored at 0.1, so a zero or negative Duration still leaves 10% of the
            // time.
            if (Player.Instance != null) seconds *= Mathf.Max(0.1f, Player.Instance.Stats.Get(StatType.Duration));
            // Merges only with the same kind and status when the centres lie within half the sum
            // of the radii; two radius-2 zones merge inside 2 units. The kept zone keeps its
            // position and hurtsPlayer setting.
            if (SigilEffects.CloudsMerge) foreach (StatusZone z in Active)
                if (z.kind == kind && z.status == status
                    && (z.transform.position - at).sqrMagnitude < (z.radius + radius) * (z.radius + radius) * .25f) {
                    z.baseRadius = Mathf.Min(z.baseRadius + radius * MergeGrowth,
                        Mathf.Max(z.baseRadius, radius) * MaxMergeScale);
                    // Life and power only rise; radius follows the new baseRadius on the zone's
                    // next Update.
                    z.life = Mathf.Max(z.life, seconds);
                    z.power = Mathf.Max(z.power, power);
                    return z;
                }
            // End returns the oldest initialized zone to the pool to make room.
            if (Active.Count >= MaxZones) Active[0].End();
            StatusZone s = pool.Get();
            s.Init(kind, at, radius, seconds, status, power, hurtsPlayer);
            return s;
        }

        /// <summary>
        /// Pool factory: a zone object under World.Root with a child Disc holding the shared
        /// GroundBend.Disc mesh and a shadowless renderer, left inactive.
        /// </summary>
        static StatusZone Create()
        {
            GameObject go = new GameObject("Status Zone");
            go.transform.SetParent(World.Root, false);
            StatusZone s = go.AddComponent<StatusZone>();
            GameObject dg = new GameObject("Disc");
            dg.transform.SetParent(go.transform, false);
            s.disc = dg.transform;
            s.discFilter = dg.AddComponent<MeshFilter>();
            s.discFilter.sharedMesh = GroundBend.Disc;
            s.discRenderer = dg.AddComponent<MeshRenderer>();
            s.discRenderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            go.SetActive(false);
            return s;
        }

        void OnDestroy()
        {
            // Releases what the GroundBend holds when the object is destroyed.
            bend.Release();
        }

        /// <summary>
        /// Resets all state for a pooled reuse, so every field read in Update has to be set here or
        /// in InitLooks.
        /// </summary>
        void Init(Kind kind, Vector3 at, float radius, float seconds, StatusKind status, float power, bool hurtsPlayer)
        {
            this.kind = kind; this.status = status; this.radius = baseRadius = radius; this.power = power; this.hurtsPlayer = hurtsPlayer;
            this.life = seconds; this.age = 0f; this.tickTimer = 0f;
            transform.position = at + Vector3.up * DiscLift;
            // The disc keeps this initial diameter; later growth goes into the parent's scale,
            // which Update derives from it.
            disc.localScale = new Vector3(radius * 2f, 1f, radius * 2f);
            // Surveys ground around the unlifted point before any bend.Lay uses it.
            ground.Survey(at, radius, 0, 3f);
            surveyed = true;
            // The glow colour is dimmed to 60% by PoolEnd.
            discRenderer.sharedMaterial = Prims.GlowMat(ColorOf() * PoolEnd);
            // Removing first keeps a reused instance from being listed twice and puts it at the
            // newest end.
            Active.Remove(this); Active.Add(this);
            InitLooks(at);
        }

        Color ColorOf()
        {
            switch (kind)
            {
                case Kind.Steam:    return new Color(.85f, .88f, .95f);
                case Kind.Baptism:  return new Color(.75f, .85f, 1f);
                case Kind.Consecrated: return StatusTuning.HolyColor;
                case Kind.Fire:     return StatusTuning.BurnColor;
                // Bloom and any other kind take the colour of the zone's status.
                default:            return StatusTuning.ColorOf(status);
            }
        }

        void OnDisable() { Active.Remove(this); }

        /// <summary>
        /// Does nothing if no zone has been spawned since the statics were reset.
        /// </summary>
        public void End() { if (pool != null) pool.Release(this); }

        void Update()
        {
            float dt = Time.deltaTime;
            // A paused frame changes neither life, age nor ticking.
            if (dt <= 0f) return;
            life -= dt;
            if (life <= 0f) { End(); return; }
            age += dt;
            // With CloudsSpread, radius grows by up to 30% with the fraction of lifetime used,
            // age/(age+life); age 3 and life 1 give 0.75, so 1.225 times baseRadius.
            radius = baseRadius * (SigilEffects.CloudsSpread ? 1f + .3f * Mathf.Clamp01(age / (age + life)) : 1f);

            if (HasLooks) TickLooks(dt);
            else
            {
                // The disc scales in over the first 0.15 s and out over the last 0.4 s. Its scale
                // also carries any spread or merge growth relative to the disc's initial radius.
                float shown = Mathf.Clamp01(life / .4f) * Mathf.Clamp01(age / .15f);
                float discRadius = disc.localScale.x * .5f;
                transform.localScale = new Vector3(shown * radius / discRadius, 1f, shown * radius / discRadius);
                // World radius of the shown disc; past the surveyed reach it re-surveys with a 25%
                // margin and sets surveyed so Lay refits the mesh.
                float rw = disc.localScale.x * .5f * transform.localScale.x;
                if (rw > ground.Reach + DiscLift)
                { ground.Survey(transform.position - Vector3.up * DiscLift, rw * 1.25f, 0, 3f); surveyed = true; }
                bend.Lay(discFilter, GroundBend.Disc, ground, transform.position.y - DiscLift, surveyed);
                surveyed = false;
            }

            // tickTimer starts at 0, so the first Update after Init already applies effects.
            tickTimer -= dt;
            if (tickTimer > 0f) return;
            tickTimer = Tick;

            Vector3 c = transform.position;
            Color col = ColorOf();
            // Only disc zones emit two sparks each tick; looks zones rely on SubmitLooks.
            if (!HasLooks) Fx.Burst(FxKind.Spark, c + Vector3.up * .3f,
                new Color(col.r, col.g, col.b, .6f), 2, 1f, .15f, .8f, radius * .7f);

            EnemyRegistry.Query(c, radius, inside, true);
            // Effects are applied inside the ElementContext.Quiet scope, which is disposed after
            // the loop.
            using (ElementContext.Saved prev = ElementContext.Quiet())
            for (int i = 0; i < inside.Count; ++i)
            {
                Enemy e = inside[i];
                // Dead enemies returned by the query are skipped.
                if (!e.IsAlive) continue;
                switch (kind)
                {
                    case Kind.Steam: e.Slow(.4f, SteamSlowSeconds); e.Blind(); break;
                    case Kind.Bloom: Apply(e, status); break;
                    case Kind.Consecrated: e.Bless(0f, 4f); break;
                    case Kind.Fire: e.Ignite(power, 1f); break;
                }
            }
            inside.Clear();

            Player p = Player.Instance;
            // Tests the point one unit below the player against the zone cylinder.
            if (p != null && Contains(p.Position + Vector3.down))
            {
                if (kind == Kind.Baptism)
                {
                    // Motes show only when the player is hurt; healing is 1% of max health per
                    // second, so a max of 200 heals 0.5 per tick.
                    if (p.Health.Current < p.Health.Max) Blessing(p.Position);
                    p.Health.Heal(p.Health.Max * .01f * Tick, false, true);
                }
                else if (hurtsPlayer) p.Health.TakeDamage(p.Health.Max * SelfBurnShare, null);
            }
        }

        /// <summary>
        /// Maps a Bloom zone's status to the matching enemy call; any status not listed does
        /// nothing.
        /// </summary>
        void Apply(Enemy e, StatusKind s)
        {
            switch (s)
            {
                case StatusKind.Burning: e.Ignite(power, 1f); break;
                case StatusKind.Charged: e.Charge(power, 1f); break;
                case StatusKind.Bleeding: e.Cut(power, 1); break;
                case StatusKind.Blessed: e.Bless(power, 1f); break;
                case StatusKind.Wet:     e.AddWet(1f); break;
                case StatusKind.Slimed:  e.AddSlimed(1f); break;
            }
        }

        /// <summary>
        /// Number of same-kind zones overlapping this one, itself included; the looks use it to
        /// thin out their visuals.
        /// </summary>
        int crowd = 1;
        /// <summary>
        /// Each ripple stores world x and z, start age and size; a size of zero or less marks the
        /// slot free.
        /// </summary>
        readonly Vector4[] ripples = new Vector4[MaxRipples];
        /// <summary>
        /// ground holds surveyed heights that the looks and the bend use; bend lays the disc mesh
        /// onto them.
        /// </summary>
        readonly GroundRing ground = new GroundRing();
        readonly GroundBend bend = new GroundBend();

        /// <summary>
        /// Runs at subsystem registration so a new play session starts with no zones and no pool.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Active.Clear(); pool = null; }

        bool HasLooks { get { return kind == Kind.Steam || kind == Kind.Baptism; } }

        /// <summary>
        /// Resets the parent scale that the disc path changes each frame and enables the disc only
        /// for non-looks kinds, then seeds the looks and plays the opening steam or splash effects.
        /// </summary>
        void InitLooks(Vector3 at)
        {
            bool looks = HasLooks;
            discRenderer.enabled = !looks;
            transform.localScale = Vector3.one;
            if (!looks) return;
            seed = Random.value * 100f; rippleTimer = 0f; crowd = 1;
            for (int i = 0; i < MaxRipples; ++i) ripples[i] = Vector4.zero;
            ZoneLooks.Ready();
            using (AttackFx.Scope tag = AttackFx.Begin())
            {
                if (kind == Kind.Steam)
                {
                    Fx.Ring(at, ZoneLooks.SteamPuff, radius * .9f, 22, .6f);
                    Fx.Burst(FxKind.Puff, at + Vector3.up * .3f, ZoneLooks.SteamPuff, 5, 1.8f,
                        Mathf.Clamp(radius * .4f, .5f, 1.2f), SteamEnd, radius * .25f);
                }
                else
                {
                    Fx.Burst(FxKind.Debris, at + Vector3.up * .15f, ZoneLooks.Splash, 10, 3.2f, .07f, .5f, .3f);
                    Fx.Ring(at, ZoneLooks.Splash, radius * SteamEnd, 18, .3f);
                }
            }
        }

        /// <summary>
        /// Re-surveys when the radius outgrows the surveyed reach, counts crowding and spawns
        /// Baptism ripples.
        /// </summary>
        void TickLooks(float dt)
        {
            if (radius > ground.Reach + DiscLift)
                ground.Survey(transform.position - Vector3.up * DiscLift, radius * 1.25f, 0, 3f);

            crowd = 0;
            Vector3 p = transform.position; foreach (StatusZone z in Active)
            {
                if (z.kind != kind) continue;
                Vector3 d = z.transform.position - p; float rng = (z.radius + radius) * PoolEnd;
                // Counts zones whose horizontal distance is under 60% of the summed radii; the
                // zone matches itself at distance zero.
                if (d.x * d.x + d.z * d.z < rng * rng && Mathf.Abs(d.y) < 2.5f) ++crowd;
            }
            crowd = Mathf.Max(1, crowd);

            // Ripples are for Baptism only and stop in the last 0.6 s.
            if (kind != Kind.Baptism || life < .6f) return;
            if ((rippleTimer -= dt) > 0f) return;
            // The interval grows with the square root of crowd, so four overlapping pools ripple
            // half as often.
            rippleTimer = Random.Range(.15f, .35f) * Mathf.Sqrt(crowd);
            // Picks the slot with the smallest start age, which is the oldest ripple.
            int slot = 0; for (int i = 1; i < MaxRipples; ++i) if (ripples[i].z < ripples[slot].z) slot = i;
            Vector2 o = Random.insideUnitCircle * radius * .8f;
            ripples[slot] = new Vector4(p.x + o.x, p.z + o.y, age, Random.Range(.6f, 1.1f));
        }

        /// <summary>
        /// Two small motes near the player's feet.
        /// </summary>
        static void Blessing(Vector3 at)
        {
            Vector2 o = Random.insideUnitCircle * .4f;
            Fx.Burst(FxKind.Puff, at + new Vector3(o.x, -.8f, o.y),
                ZoneLooks.Mote, 2, SteamEnd, .09f, .9f, .2f);
        }

        internal void SubmitLooks(float t)
        {
            if (!HasLooks) return;
            if (kind == Kind.Steam) SubmitSteam(t);
            else SubmitPool(t);
        }

        /// <summary>
        /// Quadratic ease-out clamped to 0..1; Out(0.5) is 0.75.
        /// </summary>
        static float Out(float x) { x = Mathf.Clamp01(x); return 1f - (1f - x) * (1f - x); }

        /// <summary>
        /// fade drops over the last 0.7 s while rise lifts the puffs as they fade, and half eases
        /// in over the first 0.35 s. share thins every layer by one over the square root of crowd.
        /// </summary>
        void SubmitSteam(float t)
        {
            Vector3 p = transform.position;
            float fade = Mathf.Clamp01(life / SteamEnd), rise = 1f - fade;
            float half = Out(age / MergeGrowth);
            float share = 1f / Mathf.Sqrt(crowd);
            float R = radius;
            ZoneLooks.Disc(ground, p, R * (.75f + .25f * half), .03f,
                ZoneLooks.HazeAt, ZoneLooks.HazeCols, fade * Mathf.Pow(share, 1.2f), seed + t * .1f, .1f, 7, 0f, 1f);
            float size = Mathf.Clamp(R * .62f, .75f, 1.9f);
            float rate = Mathf.Clamp(.5f + .35f * R, .8f, 1.7f);
            // Seed picks the spin direction.
            float spin = t * .22f * (seed > 50f ? 1f : -1f);
            // With radius 2 and crowd 1 this gives round(4.4) = 4 puffs, 10 bursts below and 3
            // wisps.
            int puffs = Mathf.Max(2, Mathf.RoundToInt((2f + 1.2f * R) * share));
            for (int i = 0; i < puffs; ++i)
            {
                float h = seed + 31f + i * 2.31f;
                float ang = i * Mathf.PI * 2f / puffs + spin + StinkFx.Hash(h) * .8f;
                float d = R * (.3f + .3f * StinkFx.Hash(h + 1f));
                float x = p.x + Mathf.Cos(ang) * d, z = p.z + Mathf.Sin(ang) * d;
                float s = size * 1.3f * (.8f + .3f * StinkFx.Hash(h + 2f)) * (1f + .08f * Mathf.Sin(t * 1.3f + h))
                    * (.3f + .7f * half) * (1f + .3f * rise);
                Vector3 at = new Vector3(x, ground.At(x, z) + s * .3f + rise * .9f, z);
                float alpha = .34f * fade * fade * ZoneLooks.ClearView(at, s);
                ZoneLooks.Sprite(at, s,
                    ZoneLooks.SteamPuff, alpha, h + t * .1f, (i & 1) != 0 ? 1 : 0);
            }
            int bursts = Mathf.Max(3, Mathf.RoundToInt(Mathf.Clamp(4f + 3f * R, 6f, 18f) * share));
            for (int i = 0; i < bursts; ++i)
            {
                // Each burst repeats with its own period life2; p01 is its position in the cycle,
                // and key changes each cycle so every cycle gets a new place.
                float h = seed + i * 1.618f;
                float life2 = 1.4f + .9f * StinkFx.Hash(h);
                float phase = age / life2 + StinkFx.Hash(h + .31f);
                float p01 = phase - Mathf.Floor(phase);
                float key = h + Mathf.Floor(phase) * 3.17f;
                float ang = StinkFx.Hash(key + .5f) * Mathf.PI * 2f + spin;
                float d = R * .8f * Mathf.Sqrt(StinkFx.Hash(key + .9f)) * (1f + .2f * p01);
                float x = p.x + Mathf.Cos(ang) * d, z = p.z + Mathf.Sin(ang) * d;
                float s = size * (.7f + .5f * StinkFx.Hash(key + 1.3f)) * (.45f + .7f * Out(p01))
                    * (.4f + .6f * half) * (1f + .3f * rise);
                Vector3 at = new Vector3(x,
                    ground.At(x, z) + s * .3f + (.15f + p01) * rate + rise * .9f, z);
                // Alpha swells and dies in a sine bell over each cycle.
                float alpha = .46f * Mathf.Pow(Mathf.Sin(Mathf.PI * p01), .8f) * fade
                    * ZoneLooks.ClearView(at, s);
                ZoneLooks.Sprite(at, s,
                    ZoneLooks.SteamPuff, alpha,
                    h + t * (.4f * StinkFx.Hash(h + 3f) - .2f), (i & 1) == 0 ? 1 : 0);
            }
            int wisps = Mathf.Max(1, Mathf.RoundToInt((1.5f + .9f * R) * share));
            for (int i = 0; i < wisps; ++i)
            {
                float h = seed + 71f + i * 2.7f;
                float life2 = 1.1f + .6f * StinkFx.Hash(h);
                float phase = age / life2 + StinkFx.Hash(h + .4f);
                float p01 = phase - Mathf.Floor(phase);
                float key = h + Mathf.Floor(phase) * 5.1f;
                float ang = StinkFx.Hash(key) * Mathf.PI * 2f;
                float d = R * .75f * Mathf.Sqrt(StinkFx.Hash(key + .7f));
                float x = p.x + Mathf.Cos(ang) * d, z = p.z + Mathf.Sin(ang) * d;
                Vector3 at = new Vector3(x,
                    ground.At(x, z) + DiscLift + p01 * .6f + rise * .6f, z);
                float alpha = .4f * Mathf.Sin(Mathf.PI * p01) * fade;
                ZoneLooks.Wisp(at, .8f + .6f * StinkFx.Hash(key + 1f), .07f, .18f,
                    h, ZoneLooks.SteamWisp, alpha);
            }
        }

        /// <summary>
        /// alive fades over the last 0.6 s and bloom eases in over 0.3 s; the drawn radius grows
        /// from 35% to full and shrinks 20% while fading.
        /// </summary>
        void SubmitPool(float t)
        {
            Vector3 p = transform.position;
            float alive = Mathf.Clamp01(life / PoolEnd), bloom = Out(age / .3f);
            float r = radius * (.35f + .65f * bloom) * (.8f + .2f * alive);
            // crowd 1 gives full share and crowd 4 gives 0.65, times alive.
            float share = alive * Mathf.Min(1f, 1.3f / Mathf.Sqrt(crowd));
            float seed2 = seed + t * .35f;
            ZoneLooks.Disc(ground, p, r, .035f,
                ZoneLooks.PoolAt, ZoneLooks.PoolCols, share, seed2, .07f, 7, 0f, 1f);
            // Two glint layers turn in opposite directions over the base pool disc.
            ZoneLooks.Disc(ground, p, r, .04f,
                ZoneLooks.GlintAt, ZoneLooks.GlintBlue, share, seed2, .07f, 5, seed + t * .22f, 1.05f);
            ZoneLooks.Disc(ground, p, r, .045f,
                ZoneLooks.GlintAt, ZoneLooks.GlintGold, share, seed2, .07f, 5, -seed - t * .15f, 1.45f);
            // An expanding splash band fades out quadratically over the first 0.5 s.
            float burst = age / .5f;
            if (burst < 1f) ZoneLooks.Band(ground, p, r * Out(burst),
                .3f, DiscLift, ZoneLooks.Splash, (1f - burst) * (1f - burst));
            for (int i = 0; i < MaxRipples; ++i)
            {
                Vector4 w = ripples[i];
                if (w.w <= 0f) continue;
                // Each ripple lives 0.9 s from its start age; expired ones free their slot.
                float e = (age - w.z) / .9f;
                if (e >= 1f || e < 0f) { ripples[i].w = 0f; continue; }
                ZoneLooks.Flat(ground, w.x, w.y, w.w * (.15f + .85f * Out(e)),
                    DiscLift, ZoneLooks.Ripple, .6f * Mathf.Pow(1f - e, 1.4f) * alive, 4);
            }
            // Three shafts at crowd 1 and one from crowd 9 up; motes go from 10 to 5 at crowd 4.
            int shafts = Mathf.Max(1, Mathf.RoundToInt(3f / Mathf.Sqrt(crowd)));
            for (int i = 0; i < shafts; ++i)
            {
                float h = seed + 11f + i * 3.3f;
                float ang = StinkFx.Hash(h) * Mathf.PI * 2f + t * .15f;
                float d = r * .45f * StinkFx.Hash(h + 1f);
                float x = p.x + Mathf.Cos(ang) * d, z = p.z + Mathf.Sin(ang) * d;
                float flick = .75f + .25f * Mathf.Sin(t * 1.7f + h * 4f);
                ZoneLooks.Shaft(new Vector3(x, ground.At(x, z), z),
                    (2.2f + StinkFx.Hash(h + 2f)) * bloom,
                    (.35f + .4f * StinkFx.Hash(h + 3f)) * Mathf.Clamp(radius / 2.5f, .6f, 1.6f),
                    ZoneLooks.Light, .2f * flick * share);
            }
            int motes = Mathf.Max(3, Mathf.RoundToInt(10f / Mathf.Sqrt(crowd)));
            for (int i = 0; i < motes; ++i)
            {
                // Motes cycle the same way as the steam bursts, rising 1.5 units per cycle with a
                // twinkling alpha.
                float h = seed + 41f + i * 1.37f;
                float life2 = 1.6f + .8f * StinkFx.Hash(h);
                float phase = age / life2 + StinkFx.Hash(h + .2f);
                float p01 = phase - Mathf.Floor(phase);
                float key = h + Mathf.Floor(phase) * 2.9f;
                float ang = StinkFx.Hash(key) * Mathf.PI * 2f;
                float d = r * .85f * Mathf.Sqrt(StinkFx.Hash(key + .6f));
                float x = p.x + Mathf.Cos(ang) * d + .1f * Mathf.Sin(t * 2f + h);
                float z = p.z + Mathf.Sin(ang) * d;
                Vector3 at = new Vector3(x, ground.At(x, z) + .1f + 1.5f * p01, z);
                float alpha = .6f + .4f * Mathf.Sin(t * 9f + h * 7f);
                ZoneLooks.Sprite(at, .1f + .12f * StinkFx.Hash(key + 1f),
                    ZoneLooks.Mote, Mathf.Sin(Mathf.PI * p01) * alpha * share, t * .8f + h, 3);
            }
        }
    }
}
