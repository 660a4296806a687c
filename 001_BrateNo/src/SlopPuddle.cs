/*
 * Runs one floor puddle of slop from Init until it is released. Each frame, Update counts down its
 * life, scales it open and shut, lays the disc mesh on the surveyed ground, and animates the
 * bubbles and eye. It also runs the blessing, simmer and hum visuals, then every Tick seconds
 * soaks each enemy in range through the cached TickHit delegate. Active tracks enabled puddles so
 * that the static Covers and NearestHumming can query all of them. Create builds the parts and
 * leaves them inactive, and Init must run before the first Update because it sets life, radius,
 * materials and the ground survey. Ignite and Shrink can end the puddle early through the same
 * release callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// A pool of slop on the floor: every beat it slimes, damages and slows the enemies standing in it,
    /// and now and then makes one slip and topple. It can be blessed, set simmering or humming, boiled
    /// and ignited.
    public class SlopPuddle : MonoBehaviour
    {
        public const float SoakSeconds = 1.5f;
        public const float MinRadius = 0.5f;

        /// <summary>
        /// Static and shared by every puddle: when set, Ignite keeps the fire going for the
        /// puddle's remaining life, never less than 3 seconds.
        /// </summary>
        public static bool KeepBurning;
        /// <summary>
        /// Public counter that Init resets to 0 for each new application.
        /// </summary>
        public int Struck;

        private int holyLook;        // 0 = unblessed soup
        private bool shining;
        private float shine;          // eased 0..1: recovering can't snap back to the plain disc
        private float moteTimer;
        private const float ArcGap = 2.5f;
        private const float SlipChance = 0.12f;
        private int fireLook;          // 0 = plain soup, not simmering
        private int zapLook;           // 0 = plain soup, not humming
        private float simmerTimer;
        private float humTimer;
        private const float Tick = 0.4f;         // slop's slow every beat
        private const float SlipSeconds = 0.8f;
        private const float SlipEvery = 3f;        // how long before the same slop catches the same enemy
        private const int Bubbles = 4;

        private Transform disc, eye;
        private MeshFilter discFilter;  // live: boil-off recalls the mesh
        private Renderer discRenderer;  // live: fire and zap don't drift to the plain soup material
        private readonly Transform[] bubblesOut = new Transform[Bubbles];
        /// <summary>
        /// Per-bubble cycle position, randomized 0..1 in Init so the bubbles pop out of step.
        /// </summary>
        private readonly float[] bubblePhase = new float[Bubbles];
        private readonly GroundRing floor = new GroundRing();
        private readonly GroundBend bend = new GroundBend();
        private bool surveyed;
        private float radius, life, maxLife, tickTimer, damage, boilUntil;
        private bool welcomeUsed;
        private PlayerStats stats;
        private Action<SlopPuddle> release;
        private Action<Enemy> tickHit;

        /// <summary>
        /// Filled by OnEnable and emptied by OnDisable, so it holds only enabled puddles; Covers
        /// and NearestHumming scan it.
        /// </summary>
        public static readonly List<SlopPuddle> Active = new List<SlopPuddle>();
        private static readonly Color Chunk = new Color(0.5f, 0.32f, 0.22f);

        public void Bless(int level) => holyLook = level;

        private void ResetBlessing()
        {
            holyLook = 0;
            shining = false;
            shine = moteTimer = 0;
        }

        private void UpdateBlessing(float dt, float fade)
        {
            if (holyLook <= 0) return;

            // The blessing only shines while the aura covers the puddle.
            var aura = KitchenLooks.Aura;
            bool covered = aura != null && aura.Covers(transform.position);
            shine = Mathf.MoveTowards(shine, covered ? 1f : 0f, dt * 3f);   // recovering: half a second
            // The material is swapped only when coverage flips, not every frame; leaving the aura
            // restores the hot or plain soup material.
            if (covered != shining)
            {
                shining = covered;
                if (fireLook <= 0 && zapLook <= 0)                            // a fire/zap material beats gravy
                    discRenderer.sharedMaterial = covered ? Prims.GlowMat(KitchenLooks.Gravy(holyLook))
                                                          : (Hot ? Prims.GlowMat(LunchLadyKit.SlopHot) : Prims.Mat(LunchLadyKit.Slop));
            }

            // Short-circuit: moteTimer counts down only while shine is at least 0.5, so a dim
            // blessing pauses the mote clock rather than banking time.
            if (shine < 0.5f || (moteTimer -= dt) > 0f) return;
            int tier = KitchenLooks.Tier(holyLook);
            // Gap between motes: a lerp from 0.4 at tier 1 to 0.12 at tier 5, divided by the
            // radius clamped to 0.8..2.5, so bigger puddles spawn motes more often; tier 1 with
            // radius 1 gives 0.4 s, and tier 5 with radius 2.5 gives about 0.048 s.
            moteTimer = Mathf.Lerp(Tick, SlipChance, (tier - 1) / 4f) / Mathf.Clamp(radius, SlipSeconds, ArcGap);
            // fade scales the spawn area so motes stay inside a puddle that is opening or closing.
            Vector2 o = UnityEngine.Random.insideUnitCircle * radius * fade * 0.85f;
            Vector3 at = transform.position + new Vector3(o.x, 0.08f, o.y);
            Color gravy = KitchenLooks.Halo(tier);
            using (AttackFx.Begin())
            {
                Fx.Burst(FxKind.Puff, at, gravy, 1, 0.35f, 0.05f + 0.012f * tier, 1.2f, 0.02f);   // a mote, not a pop
                if (tier >= 3 && UnityEngine.Random.value < 0.3f)
                    Fx.Burst(FxKind.Spark, at + Vector3.up * 0.1f, Color.Lerp(gravy, Color.white, 0.5f), 1, 0.4f, 0.1f, 0.4f, 0f);
            }
        }

        /// <summary>
        /// Simmer always takes the disc material, but Hum does so only when not simmering, so the
        /// fire look wins over the zap look whichever is applied first.
        /// </summary>
        public void Simmer(int level) { fireLook = level; discRenderer.sharedMaterial = Prims.GlowMat(KitchenLooks.Grease(level)); }
        public void Hum(int level) { zapLook = level; if (fireLook <= 0) discRenderer.sharedMaterial = Prims.GlowMat(KitchenLooks.Broth(level)); }

        private void ResetLooks()
        {
            // Called from Init so a reused puddle starts with no fire, zap or blessing state left
            // over from its last application.
            fireLook = zapLook = 0;
            simmerTimer = humTimer = 0;
            ResetBlessing();
        }

        private void UpdateLooks(float dt, float fade)
        {
            UpdateBlessing(dt, fade);
            if (fireLook <= 0 && zapLook <= 0) return;
            var point = transform.position;
            float use = radius * fade;   // a shrinking puddle keeps its effects inside its edge

            if (fireLook > 0)
            {
                simmerTimer -= dt;
                if (simmerTimer <= 0f)
                {
                    int tier = KitchenLooks.Tier(fireLook);
                    var rope = FireRopeLooks.For(fireLook);
                    // The interval runs from 0.18 s at tier 1 down to 0.06 s at the top level,
                    // divided by the radius clamped to 0.8..2.5, so hotter and bigger puddles puff
                    // more often.
                    simmerTimer = Mathf.Lerp(0.18f, 0.06f, (tier - 1) / (KitchenLooks.MaxLevel - 1f))
                        / Mathf.Clamp(radius, SlipSeconds, ArcGap);
                    var o = UnityEngine.Random.insideUnitCircle * use * 0.85f;
                    var at = point + new Vector3(o.x, 0.06f, o.y);
                    using (AttackFx.Begin())
                    {
                        Fx.Burst(FxKind.Puff, at, UnityEngine.Random.value < 0.5f ? rope.Crack : rope.Outer,
                                 1, 1.3f, 0.05f + 0.01f * fireLook, 0.55f, 0.04f);
                        if (tier >= 2 && UnityEngine.Random.value < 0.25f + 0.1f * tier)
                            Fx.Burst(FxKind.Puff, at, rope.Outer, 1, 0.8f, 0.14f + 0.06f * tier, 0.28f, 0.03f);
                        if (UnityEngine.Random.value < 0.12f)   // a smoking patch of slop waiting to flare up
                            Fx.Burst(FxKind.Puff, at + Vector3.up * 0.4f, rope.SmokeColor, 1, 0.4f, 0.22f, 0.8f, 0.06f);
                    }
                }
            }
            if (zapLook > 0)
            {
                humTimer -= dt;
                if (humTimer <= 0f)
                {
                    int tier = KitchenLooks.Tier(zapLook);
                    // The arc interval runs from 0.6 s at tier 1 down to 0.15 s at the top level,
                    // jittered by 0.6..1.4; tier 1 arcs therefore land 0.36 to 0.84 s apart.
                    humTimer = Mathf.Lerp(0.6f, 0.15f, (tier - 1) / (KitchenLooks.MaxLevel - 1f)) * UnityEngine.Random.Range(0.6f, 1.4f);
                    var color = KitchenLooks.Arc(tier);
                    // Both ends of the arc are random points within 80% of the faded radius.
                    var p1 = UnityEngine.Random.insideUnitCircle * use * 0.8f;
                    var p2 = UnityEngine.Random.insideUnitCircle * use * 0.8f;
                    using (AttackFx.Begin())
                    {
                        ZapArc.Play(point + new Vector3(p1.x, 0.08f, p1.y), point + new Vector3(p2.x, 0.08f, p2.y),
                                    color, 0.1f, 0.03f + 0.008f * tier);
                        if (tier >= 3 && UnityEngine.Random.value < 0.35f)   // reach across to a neighbor humming soup
                        {
                            var other = NearestHumming();
                            if (other != null)
                                ZapArc.Play(point + Vector3.up * 0.1f, other.transform.position + Vector3.up * 0.1f,
                                            color, 0.14f, 0.04f + 0.01f * tier);
                        }
                    }
                }
            }
        }

        // A humming soup's search for someone to arc to: the nearest other humming puddle within
        // both radii plus ArcGap.
        private SlopPuddle NearestHumming()
        {
            SlopPuddle nearest = null;
            float best = float.MaxValue;
            var point = transform.position;
            for (int i = 0; i < Active.Count; i++)
            {
                var other = Active[i];
                if (other == this || other.zapLook <= 0) continue;
                var delta = other.transform.position - point;
                float gate = radius + other.radius + ArcGap;
                // Distances are measured on the ground plane only, and squared values avoid a
                // square root; for example, radii 1 and 1.5 give a gate of 5, compared as 25.
                float d = delta.x * delta.x + delta.z * delta.z;
                if (d < gate * gate && d < best) { nearest = other; best = d; }
            }
            return nearest;
        }

        // Static carryover: clear the list at SubsystemRegistration so a new run never sees
        // destroyed puddles.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Active.Clear();

        public float Radius => radius;
        public float Remaining => life;
        public bool Hot { get; private set; }

        /// <summary>
        /// True until the latest Boil deadline; Boil keeps the later of the current and new
        /// deadlines, so a short boil never cuts a longer one short.
        /// </summary>
        public bool Boiling => Time.time < boilUntil;

        public void Boil(float seconds) => boilUntil = Mathf.Max(boilUntil, Time.time + seconds);

        public bool Contains(Vector3 point)
        {
            var d = point - transform.position;
            // A vertical cylinder test: within SoakSeconds (1.5) up or down, and strictly inside
            // the radius on the ground plane.
            return Mathf.Abs(d.y) < SoakSeconds && d.x * d.x + d.z * d.z < radius * radius;
        }

        // Draws the edge in; a puddle shrunk below MinRadius releases itself.
        public void Shrink(float k)
        {
            radius *= k;
            // Release happens before the disc is rescaled; for example, radius 0.6 with k 0.8
            // becomes 0.48 and releases. Otherwise the disc shrinks by k on x and z and keeps its
            // random aspect.
            if (radius < MinRadius) { release?.Invoke(this); return; }
            disc.localScale = new Vector3(disc.localScale.x * k, disc.localScale.y, disc.localScale.z * k);
        }

        public static bool Covers(Vector3 point)
        {
            // Uses the same cylinder test as Contains and is true if any enabled puddle holds the
            // point; it returns false when none are active.
            foreach (var p in Active)
            {
                var d = point - p.transform.position;
                if (Mathf.Abs(d.y) < SoakSeconds && d.x * d.x + d.z * d.z < p.radius * p.radius)
                    return true;
            }
            return false;
        }

        public static SlopPuddle Create()
        {
            var root = new GameObject("Slop Puddle");
            root.transform.SetParent(World.Root, false);
            var p = root.AddComponent<SlopPuddle>();
            p.disc = ModelKit.MeshPart(root.transform, GroundBend.Disc, LunchLadyKit.Slop, Vector3.zero, Vector3.one, default, false, "Slop");
            p.discFilter = p.disc.GetComponent<MeshFilter>();
            p.discRenderer = p.disc.GetComponent<Renderer>();
            for (int i = 0; i < Bubbles; i++)
                p.bubblesOut[i] = ModelKit.Part(root.transform, PrimitiveType.Sphere,
                    i % 2 == 0 ? ModelKit.Dim(LunchLadyKit.Slop, 1.15f) : Chunk,
                    Vector3.zero, Vector3.one * 0.15f, default, false, "Bubble");
            p.eye = ModelKit.Part(root.transform, PrimitiveType.Sphere, Color.white, Vector3.zero, Vector3.one * 0.16f, default, false, "Eyeball");
            ModelKit.Part(p.eye, PrimitiveType.Sphere, Color.black, new Vector3(0, 0.25f, 0.35f), Vector3.one * 0.45f, default, false, "Pupil");
            // The delegate is built once here so that each tick's AreaHits.ForEach reuses it
            // instead of converting the method group again.
            p.tickHit = p.TickHit;
            // Left inactive, so the puddle joins Active only once something enables it.
            root.SetActive(false);
            return p;
        }

        public void Init(Vector3 position, float radius, float duration, float damage, bool hot, PlayerStats stats, Action<SlopPuddle> release)
        {
            transform.position = position + Vector3.up * 0.04f;
            // Item 28 widens the radius by 20% per stack and, if held at all, cuts damage by 20%;
            // for example, radius 2 with two stacks becomes 2.8.
            radius *= 1f + 0.2f * EquipmentCombat.Stacks(28);
            damage *= EquipmentCombat.Has(28) ? 0.8f : 1f;
            welcomeUsed = false;
            this.radius = radius; life = maxLife = duration; this.damage = damage; this.stats = stats; this.release = release;
            // The first soak comes 0.2 s after Init rather than a full Tick.
            Hot = hot; boilUntil = 0f; Struck = 0; tickTimer = 0.2f;
            // The disc spans the diameter, with z randomly squashed to 85..100% for an irregular
            // outline.
            disc.localScale = new Vector3(radius * 2f, 1f, radius * 2f * UnityEngine.Random.Range(0.85f, 1f));
            disc.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            discRenderer.sharedMaterial = hot ? Prims.GlowMat(LunchLadyKit.SlopHot) : Prims.Mat(LunchLadyKit.Slop);
            floor.Survey(position, radius, 0, 3f);
            // Tells the first Lay in Update that the floor was freshly surveyed; Update clears the
            // flag after that one use.
            surveyed = true;
            ResetLooks();

            for (int i = 0; i < Bubbles; i++)
            {
                var o = UnityEngine.Random.insideUnitCircle * radius * 0.7f;
                // Rise lifts each bubble to the surveyed ground height beneath it.
                bubblesOut[i].localPosition = new Vector3(o.x, Rise(o), o.y);
                bubblePhase[i] = UnityEngine.Random.value;
            }
            // Roughly a 35% chance that the puddle shows an eyeball.
            eye.gameObject.SetActive(UnityEngine.Random.value < 0.35f);
            var eOff = UnityEngine.Random.insideUnitCircle * radius * 0.5f;
            eye.localPosition = new Vector3(eOff.x, 0.03f + Rise(eOff), eOff.y);
            eye.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        }

        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);
        private void OnDestroy() => bend.Release();   // hot-reload/exit: see GroundBend.Release

        /// <summary>
        /// Height of the surveyed floor at an offset from the center, relative to floor.Ground.
        /// </summary>
        private float Rise(Vector2 o) => floor.At(transform.position.x + o.x, transform.position.z + o.y) - floor.Ground;

        public void Ignite() => Ignite(0f, transform.position);

        // Releases this puddle now and lights a grease fire where it stood.
        public void Ignite(float delay, Vector3 catchFrom)
        {
            var point = transform.position;
            float rim = radius;
            // KeepBurning lets the fire outlast the puddle's remaining life, never under 3 s;
            // otherwise it burns for 3 s.
            float left = KeepBurning ? Mathf.Max(3f, life) : 3f;
            int level = fireLook > 0 ? fireLook : KitchenLooks.BlazeLevel();   // the Spatula's own latch, or a companion's
            // Position, radius, duration and level are read before release runs, so the fire uses
            // this puddle's values.
            release?.Invoke(this);
            StatusSources.SlimeFire(point, rim, left);
            GreaseBlaze.Light(point, rim, left, level, delay, catchFrom);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero delta, such as a paused game, skips everything, including the life countdown
            // and ticks.
            if (dt <= 0f) return;

            life -= dt;
            if (life <= 0f) { release?.Invoke(this); return; }

            // Open quickly at the start and fold shut over the last beat.
            float fade = Mathf.Clamp01(life / 0.4f) * Mathf.Clamp01((maxLife - life) / 0.12f);
            // fade ramps from 0 to 1 over the first 0.12 s and back to 0 over the last 0.4 s; with
            // maxLife 5 at 0.06 s elapsed it is 1 × 0.5 = 0.5. Scaling the root on x and z shrinks
            // the disc, bubbles and eye together.
            transform.localScale = new Vector3(fade, 1f, fade);
            bend.Lay(discFilter, GroundBend.Disc, floor, floor.Ground, surveyed);
            surveyed = false;

            for (int i = 0; i < Bubbles; i++)
            {
                // Each bubble cycles at its own rate, 0.8 per second plus 0.3 per index, growing
                // from 0.06 to 0.24 and vanishing for the last 8% of each cycle like a pop.
                bubblePhase[i] += dt * (0.8f + i * 0.3f);
                float f = ProcAnim.Frac(bubblePhase[i]);
                bubblesOut[i].localScale = Vector3.one * (0.06f + 0.18f * f) * (f > 0.92f ? 0f : 1f);
            }

            if (eye.gameObject.activeSelf)
                eye.Rotate(0f, Mathf.Sin(Time.time * 2f + maxLife) * 120f * dt, 0f, Space.Self);

            // A chance of dt × 5 per frame gives about five steam puffs a second while boiling.
            if (Boiling && UnityEngine.Random.value < dt * 5f)
                Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.3f, new Color(0.9f, 0.92f, 0.95f, 0.6f),
                         1, 0.8f, 0.4f, 0.7f, radius * 0.6f);

            UpdateLooks(dt, fade);

            tickTimer -= dt;
            if (tickTimer > 0f) return;
            // The timer is reset to Tick rather than added to, so a long frame drops any overshoot
            // instead of catching up with extra ticks.
            tickTimer = Tick;

            AreaHits.ForEach(transform.position, radius, tickHit, true);
        }

        /// One beat's soak on one enemy: slime, then the damage, then the slow, and by chance a slip.
        private void TickHit(Enemy e)
        {
            // Slime goes on first, and the method stops if the enemy is no longer alive after it.
            e.AddSlimed(SoakSeconds);
            if (!e.IsAlive) return;
            bool crit = false;
            float amount = stats != null ? stats.RollDamage(damage, out crit) : damage;
            if (!welcomeUsed && EquipmentCombat.Has(27))   // 15 flat, once per application
            {
                // welcomeUsed is reset only in Init, so the bonus lands on the first enemy soaked
                // by this application; two stacks add 30.
                welcomeUsed = true;
                amount += 15f * EquipmentCombat.Stacks(27);
                EquipmentCombat.Inventory.Pulse(27);
            }
            // Damage is dealt inside a ground attunement scope that closes when Deal returns.
            using (Attunement.Begin(CarrierType.Ground))
                EquipmentCombat.Deal(e, amount, crit, Vector3.zero, EquipmentDamage.Ground, this);
            e.Slow(0.45f, 0.6f);

            // Slips skip dead enemies, bosses and enemies still on cooldown, and succeed on 12% of
            // the remaining rolls.
            if (!e.IsAlive || e.IsBoss || Time.time < e.TrapReadyTime || UnityEngine.Random.value > 0.12f) return;
            // The cooldown lives on the enemy, so every puddle respects it: the same enemy can
            // slip at most once every 3 s.
            e.TrapReadyTime = Time.time + SlipEvery;
            e.Topple(SlipSeconds, e.Velocity);
            Fx.Burst(FxKind.Debris, e.FeetPosition + Vector3.up * 0.15f, Hot ? LunchLadyKit.SlopHot : LunchLadyKit.Slop, 6, 3f, 0.1f, 0.4f, 0.1f);
            Sfx.Play(SfxId.Squelch, 0.3f, UnityEngine.Random.Range(0.9f, 1.15f), 0.06f);
        }
    }

}
