/*
 * Draws and runs pooled soap puddles. Create builds a disc and a glint strip once and leaves the
 * object inactive. Init re-arms the puddle with a position, radius, lifetime, solvent flag and
 * release callback, and Dry hands it back through that callback. While enabled, a puddle is in the
 * static Active list, which At and Neighbour scan. Update counts life down, shrinks the puddle
 * over its last 0.6 s, refreshes its looks from the kit's tiers and bends it onto the surveyed
 * ground. Every 0.15 s it soaks enemies in range and hurls those near the middle; solvent puddles
 * also deal corrode damage every 0.5 s.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A soap puddle laid by <see cref="NightJanitorKit"/>. Enemies standing in it are soaked. Those near its middle are
    /// sent sliding with the kit's slip speed, time and damage, each on its own short cooldown. A solvent puddle also
    /// corrodes whatever stands in it. The disc, reflections and ground effects follow the kit's steam, zap, holy and
    /// squeegee tiers.
    /// </summary>
    public class WetPatch : MonoBehaviour
    {
        /// <summary>
        /// -1 means no rainbow colour is applied; Shine compares against this to avoid swapping the
        /// material every frame.
        /// </summary>
        private int glintHue = -1;

        /// <summary>The live puddle count at which effect cadences start to stretch in proportion to how full the arena is.</summary>
        private const float CrowdFrom = 14f;

        /// <summary>
        /// Shared by all puddles: the first one to update in a frame computes crowd, and the rest
        /// reuse it.
        /// </summary>
        private static int crowdFrame = -1;
        private static float crowd = 1f;

        public static readonly List<WetPatch> Active = new List<WetPatch>();

        /// <summary>
        /// Held in a static field so the same delegate is passed on every check.
        /// </summary>
        private static readonly Action<Enemy> Soak = enemy => enemy.AddWet(4f);

        /// <summary>
        /// One bend per mesh; each is released in OnDestroy.
        /// </summary>
        private readonly GroundBend reflectionBend = new GroundBend();
        private readonly GroundBend reflection2Bend = new GroundBend();
        private readonly GroundRing floor = new GroundRing();
        private readonly GroundBend bend = new GroundBend();

        /// <summary>
        /// True only during the frame in which Init ran, since ResetLooks stamps laidFrame.
        /// </summary>
        public bool JustLaid { get { return laidFrame == Time.frameCount; } }

        private Transform reflection;
        private Transform reflection2;
        private Renderer reflectionRenderer;
        private Renderer reflection2Renderer;
        private MeshFilter reflectionFilter;
        private MeshFilter reflection2Filter;
        private Mesh haloFlat;

        private int laidFrame;
        /// <summary>
        /// Key of the disc look now shown; 0 means the base material set by Init.
        /// </summary>
        private int shownDisc;
        private Renderer shineRenderer;
        private Material shineMat;

        private Transform disc;
        private Renderer discRenderer;
        private MeshFilter discFilter;
        private Transform shine;

        // Every timer is seeded with a random share of its interval so puddles laid together don't fire in unison.
        private float bubbleTimer = 0f;
        private float wispTimer = 0f;
        private float humTimer = 0f;
        private float seed = 0f;
        private float moteTimer = 0f;

        /// <summary>
        /// True while shineRest and shineMat hold the strip's original position and material,
        /// waiting to be restored.
        /// </summary>
        private bool shineMoved = false;
        private Vector3 shineRest;
        /// <summary>
        /// Limits the inventory burst to once per laying.
        /// </summary>
        private bool welcomeUsed;

        private const float Check = 0.15f;
        private const float CorrodeTick = 0.5f;
        /// <summary>How far the glint strip sits above the floor under it, read where the strip is, not where the disc centre is.</summary>
        private const float ShineLift = 0.015f;

        /// <summary>
        /// Set by Init after a fresh survey and cleared after the first lay, so the bends see a new
        /// survey only once.
        /// </summary>
        private bool surveyed;

        private NightJanitorKit kit;
        private float radius = 0f;
        private float life = 0f;
        private float maxLife = 0f;
        private float checkTimer = 0f;
        private float corrodeTimer = 0f;
        private bool solvent = false;

        private Action<WetPatch> release;

        /// <summary>
        /// Hidden reflections are skipped; both rings bend the shared unbent haloFlat mesh.
        /// </summary>
        private void LayReflections(float placed, bool surveyed)
        {
            if (reflection != null && reflection.gameObject.activeSelf)
            {
                reflectionBend.Lay(reflectionFilter, haloFlat, floor, placed, surveyed);
            }

            if (reflection2 != null && reflection2.gameObject.activeSelf)
            {
                reflection2Bend.Lay(reflection2Filter, haloFlat, floor, placed, surveyed);
            }
        }

        private void ReleaseBends()
        {
            bend.Release();
            reflectionBend.Release();
            reflection2Bend.Release();
        }

        /// <summary>
        /// Hides the reflections and restores the glint so a reused puddle doesn't carry over an
        /// earlier holy or squeegee look.
        /// </summary>
        private void ResetLooks()
        {
            laidFrame = Time.frameCount;
            shownDisc = 0;
            seed = UnityEngine.Random.value * 10f;
            bubbleTimer = UnityEngine.Random.value * 0.3f;
            wispTimer = UnityEngine.Random.value * 0.6f;
            humTimer = UnityEngine.Random.value * 0.6f;
            moteTimer = UnityEngine.Random.value * 0.4f;

            if (reflection != null)
            {
                reflection.gameObject.SetActive(false);
            }

            if (reflection2 != null)
            {
                reflection2.gameObject.SetActive(false);
            }

            RestoreShine();
        }

        /// <summary>Turns the puddle to face <paramref name="along"/> and stretches the disc along it.</summary>
        public void Streak(Vector3 along)
        {
            // Flattened so the puddle only turns about the vertical axis.
            along.y = 0f;

            if (along.sqrMagnitude < 0.0001f)
            {
                return;
            }

            transform.rotation = Quaternion.LookRotation(along.normalized);
            // Replaces Init's random shape: radius 1 gives a disc 1.2 wide and 3.2 long instead of
            // about 2 across.
            disc.localScale = new Vector3(radius * 2f * 0.6f, 1f, radius * 2f * 1.6f);
        }

        private void UpdateLooks(float dt, float fade)
        {
            if (kit == null)
            {
                return;
            }

            if (crowdFrame != Time.frameCount)
            {
                crowdFrame = Time.frameCount;
                // With 28 live puddles crowd is 2, doubling every effect interval; at 14 or fewer
                // it stays 1.
                crowd = Mathf.Max(1f, Active.Count / CrowdFrom);
            }

            int steam = kit.SteamTier;
            int zap = kit.ZapTier;
            int holy = kit.HolyTier;
            int squeegee = kit.SqueegeeTier;

            AuraWeapon walker = holy > 0 ? JanitorLooks.Aura : null;
            // The holy looks change depending on whether the aura covers the puddle's centre.
            bool covered = walker != null && walker.Covers(transform.position);

            Floor(steam, zap, holy, covered);
            Reflect(holy, covered, fade);
            Shine(squeegee);

            // Particles stop in the last 0.18 s, when fade drops under 0.3, and when no tier is
            // up.
            if (fade < 0.3f || (steam | zap | holy) == 0)
            {
                return;
            }

            Vector3 c = transform.position;
            // Spawn spread shrinks with fade so effects stay over the shrinking disc.
            float r = radius * fade;

            using (AttackFx.Scope steamScope = AttackFx.Begin())
            {
                if (steam > 0)
                {
                    Boil(dt, c, r, steam);
                }

                if (zap > 0)
                {
                    Hum(dt, c, r, zap);
                }

                if (holy > 0 && covered)
                {
                    Motes(dt, c, r, holy);
                }
            }
        }

        /// <summary>Dresses the disc in the leading look's material, only when that look changes.</summary>
        private void Floor(int steam, int zap, int holy, bool covered)
        {
            // Key 0 stands for the base look, and solvent puddles always stay at 0, so they keep
            // the glow material Init gave them.
            int key = 0;
            Material look = null;

            if (!solvent)
            {
                JanitorLooks.Look lead = JanitorLooks.Lead(steam, zap, holy, 0, out int tier);

                switch (lead)
                {
                    case JanitorLooks.Look.Steam: key = 10 + tier; break;
                    case JanitorLooks.Look.Zap: key = 20 + tier; break;
                    // Covered and uncovered holy use separate keys, so the disc's material changes
                    // when the aura's coverage changes.
                    case JanitorLooks.Look.Holy: key = (covered ? 30 : 40) + tier; break;
                }

                if (key == shownDisc)
                {
                    return;
                }

                look = lead switch
                {
                    JanitorLooks.Look.Steam => JanitorLooks.BoilDisc(tier),
                    JanitorLooks.Look.Zap => JanitorLooks.LiveDisc(tier),
                    JanitorLooks.Look.Holy => JanitorLooks.FontDisc(tier, covered),
                    _ => Prims.Mat(NightJanitorKit.Water)
                };
            }

            // For solvent puddles this returns while shownDisc is still 0, so the material Init
            // set is left alone.
            if (key == shownDisc)
            {
                return;
            }

            shownDisc = key;

            if (look != null)
            {
                discRenderer.sharedMaterial = look;
            }
        }

        private void Boil(float dt, Vector3 c, float r, int tier)
        {
            if ((bubbleTimer -= dt) <= 0f)
            {
                // Tier 1 on a puddle of radius 1 bubbles every 0.35 s and tier 5 every 0.08 s;
                // radius is clamped to 0.8–2.5, so larger puddles bubble up to 2.5 times as often.
                bubbleTimer = Mathf.Lerp(0.35f, 0.08f, (tier - 1) / 4f) / Mathf.Clamp(radius, 0.8f, 2.5f) * crowd;
                Vector2 o = UnityEngine.Random.insideUnitCircle * r * 0.8f;
                // Integer division gives one spark for tiers 1–2 and two for tiers 3–5.
                Fx.Burst(FxKind.Spark, c + new Vector3(o.x, 0.05f, o.y), Color.white, 1 + tier / 3, 0.4f, 0.05f + 0.012f * tier, 0.22f, 0.03f);

                if (tier >= 4 && UnityEngine.Random.value < 0.3f)
                {
                    Fx.Burst(FxKind.Debris, c + new Vector3(o.x, 0.08f, o.y), JanitorLooks.Scald(tier), 1, 1.6f, 0.04f, 0.35f, 0.02f);
                }
            }

            if ((wispTimer -= dt) <= 0f)
            {
                wispTimer = Mathf.Lerp(0.7f, 0.18f, (tier - 1) / 4f) / Mathf.Clamp(radius, 0.8f, 2.5f) * crowd;
                Vector2 o = UnityEngine.Random.insideUnitCircle * r * 0.7f;
                Fx.Burst(FxKind.Puff, c + new Vector3(o.x, Check, o.y), JanitorLooks.Steam(tier), 1, 0.4f, 0.25f + 0.08f * tier, 1f, 0.05f);
            }
        }

        private void Hum(float dt, Vector3 c, float r, int tier)
        {
            if ((humTimer -= dt) > 0f)
            {
                return;
            }

            // Unlike bubbles and motes, arcs don't speed up with radius; a random 0.6–1.4 factor
            // keeps them irregular.
            humTimer = Mathf.Lerp(0.7f, 0.18f, (tier - 1) / 4f) * UnityEngine.Random.Range(0.6f, 1.4f) * crowd;
            Color arc = JanitorLooks.Arc(tier);
            Vector2 a = UnityEngine.Random.insideUnitCircle * r * 0.8f;
            Vector2 b = UnityEngine.Random.insideUnitCircle * r * 0.8f;
            ZapArc.Play(c + new Vector3(a.x, 0.06f, a.y), c + new Vector3(b.x, 0.06f, b.y), arc, 0.1f, 0.03f + 0.008f * tier);

            // From tier 3, about 35% of arcs also jump to the nearest puddle.
            if (tier < 3 || UnityEngine.Random.value > 0.35f)
            {
                return;
            }

            WetPatch nb = Neighbour();

            if (nb != null)
            {
                ZapArc.Play(c + Vector3.up * 0.08f, nb.transform.position + Vector3.up * 0.08f, arc, 0.14f, 0.035f + 0.01f * tier);
            }
        }

        /// <summary>
        /// Nearest other live puddle by horizontal distance whose gap is under both radii plus 2.5
        /// (4.5 for two puddles of radius 1), or null.
        /// </summary>
        private WetPatch Neighbour()
        {
            WetPatch best = null;
            float bestDist = float.MaxValue;
            Vector3 c = transform.position;

            foreach (WetPatch o in Active)
            {
                if (o == this)
                {
                    continue;
                }

                Vector3 d = o.transform.position - c;
                float reach = radius + o.radius + 2.5f;

                if (d.x * d.x + d.z * d.z < reach * reach && d.x * d.x + d.z * d.z < bestDist)
                {
                    best = o;
                    bestDist = d.x * d.x + d.z * d.z;
                }
            }

            return best;
        }

        private void Motes(float dt, Vector3 c, float r, int tier)
        {
            if ((moteTimer -= dt) > 0f)
            {
                return;
            }

            // Same shape as the bubble interval: 0.4 s at tier 1 down to 0.12 s at tier 5, faster
            // on larger puddles.
            moteTimer = Mathf.Lerp(0.4f, 0.12f, (tier - 1) / 4f) / Mathf.Clamp(radius, 0.8f, 2.5f) * crowd;
            Vector2 o = UnityEngine.Random.insideUnitCircle * r * 0.85f;
            Vector3 at = c + new Vector3(o.x, 0.08f, o.y);
            Color holy = JanitorLooks.Holy(tier);
            Fx.Burst(FxKind.Puff, at, holy, 1, 0.35f, 0.05f + 0.012f * tier, 1.2f, 0.02f);

            if (tier >= 3 && UnityEngine.Random.value < 0.3f)
            {
                Fx.Burst(FxKind.Spark, at + Vector3.up * 0.1f, Color.Lerp(holy, Color.white, 0.5f), 1, 0.4f, 0.1f, 0.4f, 0f);
            }
        }

        /// <summary>Spinning halo rings over the puddle while a holy tier of three or more is covered by the aura.</summary>
        private void Reflect(int tier, bool covered, float fade)
        {
            // Any reason to stop hides both rings.
            if (tier < 3 || !covered || fade <= 0.05f)
            {
                if (reflection != null && reflection.gameObject.activeSelf)
                {
                    reflection.gameObject.SetActive(false);
                }

                if (reflection2 != null && reflection2.gameObject.activeSelf)
                {
                    reflection2.gameObject.SetActive(false);
                }

                return;
            }

            // Rings are made the first time they are needed and then kept; the first ring's mesh
            // becomes haloFlat, the unbent source both bends lay onto the floor.
            if (reflection == null)
            {
                reflection = KitchenHalo.Ring(transform, "Halo Reflection", out reflectionRenderer);
                KitchenHalo.SetLayer(reflection, 31);
                reflectionFilter = reflection.GetComponent<MeshFilter>();

                if (haloFlat == null)
                {
                    haloFlat = reflectionFilter.sharedMesh;
                }
            }

            if (!reflection.gameObject.activeSelf)
            {
                reflection.gameObject.SetActive(true);
            }

            float t = Time.time;
            Color c = JanitorLooks.Holy(tier);

            reflection.localPosition = Vector3.up * 0.02f;
            reflection.localRotation = Quaternion.Euler(0f, t * 25f + seed * 36f, 0f);
            // A puddle of radius 2 gets a ring 1.24 across.
            reflection.localScale = Vector3.one * (radius * 0.62f);
            KitchenHalo.Tint(reflectionRenderer, c * (1.2f + 0.3f * tier), 0.5f + 0.1f * Mathf.Sin(t * 3f + seed));

            // The second, counter-spinning ring only appears at tier 5.
            if (tier < 5)
            {
                if (reflection2 != null && reflection2.gameObject.activeSelf)
                {
                    reflection2.gameObject.SetActive(false);
                }

                return;
            }

            if (reflection2 == null)
            {
                reflection2 = KitchenHalo.Ring(transform, "Halo Reflection 2", out reflection2Renderer);
                KitchenHalo.SetLayer(reflection2, 31);
                reflection2Filter = reflection2.GetComponent<MeshFilter>();

                if (haloFlat == null)
                {
                    haloFlat = reflection2Filter.sharedMesh;
                }
            }

            if (!reflection2.gameObject.activeSelf)
            {
                reflection2.gameObject.SetActive(true);
            }

            reflection2.localPosition = Vector3.up * 0.025f;
            reflection2.localRotation = Quaternion.Euler(0f, -t * 40f, 0f);
            reflection2.localScale = Vector3.one * (radius * 0.36f);
            KitchenHalo.Tint(reflection2Renderer, StatusTuning.HolyColor * 1.8f, 0.6f);
        }

        /// <summary>Swings the glint strip across the puddle with the squeegee tier; at tier five it cycles rainbow colours.</summary>
        private void Shine(int tier)
        {
            if (tier <= 0)
            {
                RestoreShine();
                return;
            }

            // On the first frame with a tier, snapshots the strip's rest position and material so
            // RestoreShine can put them back.
            if (!shineMoved)
            {
                shineMoved = true;
                shineRest = shine.localPosition;

                if (shineRenderer == null)
                {
                    shineRenderer = shine.GetComponent<Renderer>();
                }

                if (shineRenderer != null)
                {
                    shineMat = shineRenderer.sharedMaterial;
                }
            }

            float swing = Mathf.Sin(Time.time * (1.2f + 0.2f * tier) + seed);
            // Swings the strip up to 0.45 radius either side along local x; the swing speeds up
            // with tier.
            shine.localPosition = new Vector3(swing * radius * 0.45f, shineRest.y, shineRest.z);

            if (tier < 5 || shineRenderer == null)
            {
                return;
            }

            // The index steps three times per second, and the material is only swapped when it
            // changes.
            int hue = Mathf.FloorToInt(Time.time * 3f + seed) % JanitorLooks.Rainbow.Length;

            if (hue == glintHue)
            {
                return;
            }

            glintHue = hue;
            Color c = JanitorLooks.Rainbow[hue];
            c.a = 1f;
            shineRenderer.sharedMaterial = Prims.GlowMat(c);
        }

        private void RestoreShine()
        {
            if (!shineMoved)
            {
                return;
            }

            shineMoved = false;
            shine.localPosition = shineRest;

            if (shineRenderer != null && shineMat != null)
            {
                shineRenderer.sharedMaterial = shineMat;
            }

            glintHue = -1;
        }

        /// <summary>Active instances are static; a stale list would carry puddles into a fresh session.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Active.Clear();
        }

        public float Radius { get { return radius; } }

        /// <summary>
        /// Uses the radius set in Init; the fade scale and the stretch from Streak don't change
        /// this footprint.
        /// </summary>
        public bool Covers(Vector3 point)
        {
            Vector3 d = point - transform.position;

            return Mathf.Abs(d.y) < 1.5f && d.x * d.x + d.z * d.z < radius * radius;
        }

        /// <summary>The first live puddle under <paramref name="point"/>, or null.</summary>
        public static WetPatch At(Vector3 point)
        {
            foreach (WetPatch w in Active)
            {
                if (w.Covers(point))
                {
                    return w;
                }
            }

            return null;
        }

        #region Pooled puddles

        /// <summary>Builds the puddle's parts once for reuse. Starts inactive.</summary>
        public static WetPatch Create()
        {
            GameObject go = new GameObject("Wet Floor");
            go.transform.SetParent(World.Root, false);
            WetPatch w = go.AddComponent<WetPatch>();
            w.disc = ModelKit.MeshPart(go.transform, GroundBend.Disc, NightJanitorKit.Water, Vector3.zero, Vector3.one, default, false, "Water");
            w.discFilter = w.disc.GetComponent<MeshFilter>();
            w.discRenderer = w.disc.GetComponent<Renderer>();
            w.shine = ModelKit.Part(go.transform, PrimitiveType.Cube, Color.white, new Vector3(0.2f, ShineLift, 0.1f), new Vector3(0.5f, 0.01f, 0.06f), new Vector3(0f, 30f, 0f), true, "Glint");
            go.SetActive(false);
            return w;
        }

        /// <summary>Re-arms a pooled puddle at <paramref name="position"/>.</summary>
        public void Init(NightJanitorKit kit, Vector3 position, float radius, float duration, bool solvent,
            Action<WetPatch> release)
        {
            this.kit = kit;
            // Each EquipmentCombat.Stacks(28) adds 20%: two stacks make the radius 1.4 times as
            // large.
            radius *= 1f + 0.2f * EquipmentCombat.Stacks(28);
            welcomeUsed = false;
            this.radius = radius;
            this.solvent = solvent;
            this.release = release;
            life = maxLife = duration;
            checkTimer = 0f;
            // checkTimer at 0 soaks on the first update; corrode waits a full 0.5 s.
            corrodeTimer = CorrodeTick;
            transform.position = position + Vector3.up * 0.03f;
            transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            disc.localScale = new Vector3(radius * 2f, 1f, radius * 2f * UnityEngine.Random.Range(0.7f, 1f));
            discRenderer.sharedMaterial = solvent ? Prims.GlowMat(NightJanitorKit.Solvent * 0.7f) : Prims.Mat(NightJanitorKit.Water);
            shine.localScale = new Vector3(radius * 0.5f, 0.01f, 0.06f);
            floor.Survey(position, radius * 1.6f, 0, 3f);
            surveyed = true;
            // Removing first keeps a single entry even if OnEnable already added this puddle, and
            // moves it to the end of the list.
            Active.Remove(this);
            Active.Add(this);
            ResetLooks();
        }

        private void OnEnable()
        {
            // Guards against a second entry when Init has already added this puddle.
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void OnDestroy()
        {
            ReleaseBends();
        }

        /// <summary>Hands the puddle back through its release callback.</summary>
        public void Dry()
        {
            // Without a callback nothing happens here.
            release?.Invoke(this);
        }

        /// <summary>Bends the disc and reflections onto the ground and keeps the glint strip just above the floor under it.</summary>
        private void LayOnFloor()
        {
            // floor.Ground is the reference height for the bends; the strip is then offset by the
            // floor's height under the strip itself.
            float placed = floor.Ground;
            bend.Lay(discFilter, GroundBend.Disc, floor, placed, surveyed);
            LayReflections(placed, surveyed);
            surveyed = false;
            Vector3 at = shine.position;
            Vector3 local = shine.localPosition;
            // If the floor under the strip is 0.05 above placed, the strip sits at local height
            // 0.065.
            shine.localPosition = new Vector3(local.x, ShineLift + floor.At(at.x, at.z) - placed, local.z);
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            // A zero step, as when time is paused, leaves the puddle untouched.
            if (dt <= 0f)
            {
                return;
            }

            // A puddle whose kit is gone is handed back at once.
            if (kit == null)
            {
                Dry();
                return;
            }

            life -= dt;

            if (life <= 0f)
            {
                Dry();
                return;
            }

            // Full size until the last 0.6 s; with 0.3 s left it is at half width.
            float fade = Mathf.Clamp01(life / 0.6f);
            transform.localScale = new Vector3(fade, 1f, fade);
            UpdateLooks(dt, fade);
            LayOnFloor();

            checkTimer -= dt;

            if (checkTimer <= 0f)
            {
                checkTimer = Check;
                float now = Time.time;
                AreaHits.ForEach(transform.position, radius, Soak, false);
                // Only enemies within 85% of the radius can slip; all in the full radius are
                // soaked.
                AreaHits.ForEach(transform.position, radius * 0.85f, (Enemy enemy) =>
                {
                    // Skips hurled, boss and stunned enemies. The cooldown is stored on the enemy,
                    // so it holds across puddles: an enemy slips at most once every 1.8 s.
                    if (enemy.IsHurled || enemy.IsBoss || enemy.IsStunned || now < enemy.TrapReadyTime)
                    {
                        return;
                    }

                    enemy.TrapReadyTime = now + 1.8f;

                    if (EquipmentCombat.Has(40))
                    {
                        enemy.EquipmentSlipUntil = Time.time + 3f;
                    }

                    // Sends the enemy forward within ±25° of its facing, flattened before
                    // normalising.
                    Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-25f, 25f), 0f) * enemy.transform.forward;
                    dir.y = 0f;
                    // Elites slide at 60% speed for 60% of the time; damage is unchanged.
                    float scale = enemy.IsElite ? 0.6f : 1f;
                    enemy.Hurl(dir.normalized * kit.SlipSpeed * scale, kit.SlipTime * scale, kit.SlipDamage, kit.PlayerStats, 420f);
                    kit.RaiseSlipped(enemy);
                    Fx.Burst(FxKind.Debris, enemy.FeetPosition + Vector3.up * 0.2f, NightJanitorKit.Water, 4, 3f, 0.06f, 0.4f, 0.1f);
                    Sfx.Play(SfxId.Squeak, 0.3f, UnityEngine.Random.Range(0.8f, 1.3f), 0.06f);
                }, true);
            }

            if (!solvent)
            {
                return;
            }

            corrodeTimer -= dt;

            if (corrodeTimer > 0f)
            {
                return;
            }

            corrodeTimer = CorrodeTick;
            // Corrode damage drops 20% when EquipmentCombat.Has(28).
            float damage = kit.CorrodeDamage * (EquipmentCombat.Has(28) ? 0.8f : 1f);

            // Fires the inventory burst once per laying, the first corrode tick that finds an
            // enemy within the radius.
            if (EquipmentCombat.Has(27) && !welcomeUsed && AreaHits.Nearest(transform.position, radius, null) != null)
            {
                welcomeUsed = true;
                EquipmentCombat.Inventory.Burst(transform.position, radius, 15f, NightJanitorKit.Water, 27);
            }

            int hits;

            // The damage call runs inside a ground attunement scope that ends when the scope is
            // disposed.
            using (ElementContext.Saved saved = Attunement.Begin(CarrierType.Ground))
            {
                hits = AreaHits.Damage(kit.PlayerStats, transform.position, radius, damage, 0f, null, true, EquipmentDamage.Ground, this, Element.None, CarrierType.None);
            }

            // A hit shows a green puff about 30% of the time.
            if (hits > 0 && UnityEngine.Random.value < 0.3f)
            {
                Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.2f, new Color(0.6f, 1f, 0.4f, 0.6f), 2, 0.8f, 0.3f, 0.6f, radius * 0.5f);
            }
        }

        #endregion
    }
}
