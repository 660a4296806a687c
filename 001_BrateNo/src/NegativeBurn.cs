/*
 * Three visual-effect pieces share this namespace. NegativeBurn bakes a posed skinned enemy mesh
 * into a flattened static copy, wraps it in a RopeFire ball, and steps it through material phases
 * before crumbling and destroying itself. A static list caps live burns, with Spawn evicting the
 * oldest and OnDestroy keeping the list in sync. FlashRay is a pooled two-point LineRenderer that
 * fades over a normalized age and returns itself to the pool. RepoLooks maps levels to tiers, and
 * tiers to callout strings and colour rows, clamping out-of-range tiers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    /// A baked copy of an enemy's model, flattened like a photo negative, burning away
    /// inside a fire-rope sphere.
    public sealed class NegativeBurn : MonoBehaviour
    {
        /// <summary>
        /// Spawn evicts burns until fewer than this many remain, so at most three are alive at
        /// once.
        /// </summary>
        private const int MaxBurns = 3;
        /// <summary>
        /// Seconds of remaining life over which the sheet shrinks; the fire is put out for the
        /// final half of this window.
        /// </summary>
        private const float Crumble = 0.5f;
        /// <summary>
        /// Ordered oldest first, because Spawn appends and evicts from index 0.
        /// </summary>
        private static readonly List<NegativeBurn> Active = new List<NegativeBurn>(MaxBurns);

        private Mesh mesh;
        private MeshRenderer body;
        private RopeFire fire;
        private Transform middle;
        /// <summary>
        /// life counts down from seconds; seconds keeps the full duration for the phase fraction;
        /// extent is the sheet's half-size, used to scale the fire and particles.
        /// </summary>
        private float life, seconds, extent;
        /// <summary>
        /// Starting at -1 makes the first Update assign a material whatever the phase.
        /// </summary>
        private int level, step = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Active.Clear();

        /// Spawn a burning negative baked from the enemy's skinned model; the oldest burns go
        /// when too many are active.
        public static void Spawn(Enemy e, int level, float seconds)
        {
            if (e == null || e.Skin == null || level <= 0 || seconds <= 0f) return;
            // The duration stat scales the lifetime, floored at 0.1; a stat of 1.5 turns 2 seconds
            // into 3.
            if (Player.Instance != null) seconds *= Mathf.Max(0.1f, Player.Instance.Stats.Get(StatType.Duration));
            // Removal happens here rather than in OnDestroy because Destroy is deferred to the end
            // of the frame, and the count must drop now; an already destroyed entry compares equal
            // to null and is simply dropped.
            while (Active.Count >= MaxBurns)
            {
                NegativeBurn old = Active[0];
                Active.RemoveAt(0);
                if (old != null) Destroy(old.gameObject);
            }

            var go = new GameObject("Negative Burn");
            go.transform.SetParent(World.Root, false);
            var run = go.AddComponent<NegativeBurn>();
            run.mesh = new Mesh { name = "Negative Burn" };
            // Bakes the enemy's current pose with its scale into a mesh this component owns.
            e.Skin.BakeMesh(run.mesh, true);
            go.AddComponent<MeshFilter>().sharedMesh = run.mesh;
            run.body = go.AddComponent<MeshRenderer>();
            run.body.shadowCastingMode = ShadowCastingMode.Off;

            Transform src = e.Skin.transform;
            go.transform.SetPositionAndRotation(src.position, src.rotation);
            go.transform.localScale = new Vector3(1f, 1f, 0.3f); // flatten to the developed sheet
            Bounds b = run.mesh.bounds;
            // The pivot sits at the baked bounds centre in local space, so it follows the
            // flattened transform.
            run.middle = ModelKit.Pivot(go.transform, "Middle", b.center, default);
            // Depth is ignored because the sheet is flattened; the larger in-plane half-size, at
            // least 0.2, sizes the fire ball to 0.4 of it.
            run.extent = Mathf.Max(0.2f, Mathf.Max(b.extents.x, b.extents.y));

            var fx = new GameObject("Fire");
            fx.transform.SetParent(go.transform, false);
            run.fire = fx.AddComponent<RopeFire>().Ball(run.middle, 0.4f * run.extent, 0.7f);
            AttackFx.Tag(go);
            run.level = level;
            run.seconds = run.life = seconds;
            run.fire.Set(level, true);
            // The burn is registered only after every field is set, so any entry in the list can
            // run Update safely.
            Active.Add(run);
            using (AttackFx.Begin()) RopeFire.Burst(run.middle.position, level, 1.2f);
        }

        /// <summary>
        /// Runs for evictions and expiry alike; the Remove is harmless when Spawn already took the
        /// entry out.
        /// </summary>
        private void OnDestroy()
        {
            Active.Remove(this);
            if (mesh != null) Destroy(mesh);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero delta, as when time is paused, freezes the burn entirely.
            if (dt <= 0f) return;
            life -= dt;
            FireRopeLook look = FireRopeLooks.For(level);
            int tier = PhotoLooks.Tier(level);
            // Phase 0 covers the first 12% of the lifetime, phase 1 runs until one second remains,
            // and phase 2 covers that last second. With 3 seconds the shifts come at 2.64 and 1.0
            // seconds left. With a lifetime under about 1.14 seconds, phase 1 never appears.
            int phase = 1f - life / seconds < 0.12f ? 0 : life > 1f ? 1 : 2;
            // Materials are swapped only on a phase change, not every frame.
            if (phase != step)
            {
                step = phase;
                body.sharedMaterial = phase == 1 ? Prims.GlowMat(PhotoLooks.Negative(tier))
                    : phase == 0 ? Prims.GlowMat(look.Core)
                    : Prims.GlowMat(Color.Lerp(PhotoLooks.Negative(tier), PhotoLooks.Char, 0.7f));
            }
            if (life < Crumble)
            {
                // At 0.25 seconds left, wilt is 0.5, giving a scale of (0.85, 0.575, 0.3); the 0.3
                // depth from Spawn is kept.
                float wilt = 1f - Mathf.Clamp01(life / Crumble);
                transform.localScale = new Vector3(1f - 0.3f * wilt, 1f - 0.85f * wilt, 0.3f);
                if (life < Crumble * 0.5f) fire.Level = 0;
            }
            using (AttackFx.Begin())
            {
                // Chance per frame proportional to dt gives about 6 + 2·tier puffs per second; at
                // tier 2 that is roughly 10 a second.
                if (Random.value < dt * (6f + 2f * tier))
                    Fx.Burst(FxKind.Puff, middle.position + Random.insideUnitSphere * extent * 0.7f,
                        Random.value < 0.5f ? look.Crack : look.SmokeColor, 1, 1f, 0.06f + 0.012f * tier, 0.6f, 0.03f);
                // Returning inside the using block still closes the AttackFx scope; the final
                // debris and ash bursts fire only on the frame life reaches zero.
                if (life > 0f) return;
                Fx.Burst(FxKind.Debris, middle.position, PhotoLooks.Char, 6 + tier, 2f, 0.08f, 0.6f, extent * 0.5f);
                Fx.Burst(FxKind.Puff, middle.position, PhotoLooks.Ash, 3, 0.7f, 0.3f, 0.8f, extent * 0.4f);
            }
            Destroy(gameObject);
        }
    }

    /// What a bonk or throw earned on the sheet.
    public struct PhotoLook
    {
        public int Fire, Zap, Holy, Reel;
        /// <summary>
        /// True when any of the four counts is positive.
        /// </summary>
        public bool Any => Fire > 0 || Zap > 0 || Holy > 0 || Reel > 0;
    }

    /// One streak of light: pooled line, a short draw and a fade, gone.
    public sealed class FlashRay : MonoBehaviour
    {
        /// <summary>
        /// All four statics are built lazily on the first Play and shared by every ray.
        /// </summary>
        private static ComponentPool<FlashRay> pool;
        private static Material material;
        private static AnimationCurve fanCurve, slashCurve;

        private LineRenderer line;
        private Color color;
        private float life, age, width;
        private bool fan;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { pool = null; material = null; slashCurve = null; fanCurve = null; }

        /// General-purpose pooled beam. Flash shots use the fanning curve; slash tracers use the spike.
        public static void Play(Vector3 from, Vector3 to, float width, Color color, float seconds,
            bool slash = false)
        {
            pool ??= new ComponentPool<FlashRay>(Create);
            // The fan curve widens from 0.16 to full width along the line; the slash curve peaks
            // at 0.45 and tapers at both ends.
            fanCurve ??= AnimationCurve.Linear(0f, 0.16f, 1f, 1f);
            slashCurve ??= new AnimationCurve(new Keyframe(0f, 0.15f), new Keyframe(0.45f, 1f),
                new Keyframe(1f, 0.1f));
            FlashRay f = pool.Get();
            f.line.SetPosition(0, from);
            f.line.SetPosition(1, to);
            f.fan = !slash;
            f.line.widthCurve = slash ? slashCurve : fanCurve;
            f.width = width;
            f.color = color;
            // A floor of 0.04 seconds keeps the per-frame age step in LateUpdate bounded.
            f.life = Mathf.Max(0.04f, seconds);
            f.age = 0f;
            // Applying at once gives the first rendered frame the right colour and width.
            f.Apply();
        }

        /// <summary>
        /// Factory for the pool; the shared material is made on first use and each ray is returned
        /// inactive.
        /// </summary>
        private static FlashRay Create()
        {
            if (material == null)
            {
                Shader sprite = Shader.Find("Sprites/Default");
                // Falls back to an unlit material when the sprite shader cannot be found.
                material = sprite != null ? new Material(sprite) : new Material(Prims.UnlitMat(Color.white));
                material.name = "Flash Ray";
                material.mainTexture = BladeShapes.Beam;
                material.renderQueue = 3000; // transparent queue
            }
            var go = new GameObject("Flash Ray");
            go.transform.SetParent(World.Root, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 0;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = material;
            AttackFx.Tag(go);
            var f = go.AddComponent<FlashRay>();
            f.line = line;
            go.SetActive(false);
            return f;
        }

        private void LateUpdate()
        {
            // Age is normalized to 0–1 over the lifetime: with a life of 0.2 and dt of 0.02, it
            // grows 0.1 a frame and ends in ten frames.
            age += Time.deltaTime / life;
            if (age >= 1f)
            {
                // If the pool was reset while the ray was live, the ray is simply hidden.
                if (pool != null) pool.Release(this); else gameObject.SetActive(false);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            // At age 0.5, fade is 0.5^1.5 ≈ 0.35 of the base alpha.
            float fade = Mathf.Pow(1f - age, 1.5f);
            Color c = color;
            c.a = Mathf.Clamp01(color.a * fade);
            Color tip = c;
            if (fan) tip.a = 0f; // the point is a hairline vanishing; a slash keeps a bright tail instead
            line.startColor = c;
            line.endColor = tip;
            // At age 0.5 a fan ray is 1.2× its width and a slash ray is 0.75×.
            line.widthMultiplier = width * (fan ? 1f + 0.4f * age : 1f - 0.5f * age);
        }
    }

    /// Tier names and colour rows for the fire, shock, holy and cut axes.
    public static class RepoLooks
    {
        /// Same tiering as the fire-rope looks.
        public static int Tier(int level) => FireRopeLooks.Tier(level);

        /// <summary>
        /// Index 0 is an empty name for tier 0; tiers 1–5 index the callouts.
        /// </summary>
        private static readonly string[] FireNames = { "", "HOT NOTICE!", "BRANDED!", "FIRE SALE!", "SCORCHED CREDIT!", "HELL TO PAY!" };
        private static readonly string[] ZapNames = { "", "LIVE WIRE!", "JUMPER CABLES!", "HIGH VOLTAGE!", "SHUT-OFF NOTICE!", "LIGHTS OUT!" };
        private static readonly string[] HolyNames = { "", "SERVED!", "IN CUSTODY!", "NO BAIL!", "LIFE SENTENCE!", "JUDGEMENT DAY!" };
        private static readonly string[] CutNames = { "", "CUT OFF!", "CARDS CUT UP!", "SCRAPPED!", "STRIPPED FOR PARTS!", "CHOP SHOP!" };

        /// Six colours per axis (0 plain, 1–5 the ramp).
        private static readonly Color[] BrandRow =
        {
            RepoManKit.Spectral, // unburnt
            new Color(0.85f, 0.16f, 0.06f), // smouldering
            new Color(1f, 0.30f, 0.08f), // burning
            new Color(1f, 0.55f, 0.14f), // amber
            new Color(1f, 0.86f, 0.52f), // fierce bright
            new Color(0.72f, 0.86f, 1f), // near-white flame
        };
        /// <summary>
        /// Tiers 0 to 2 share the base shock colour, and only tiers 3 to 5 shift.
        /// </summary>
        private static readonly Color[] ArcRow =
        {
            StatusTuning.ShockColor, // unshocked sentinel
            StatusTuning.ShockColor, // live wire
            StatusTuning.ShockColor, // jumper cables
            new Color(0.65f, 0.88f, 1f), // high voltage
            new Color(0.85f, 0.95f, 1f), // shut-off notice
            new Color(0.86f, 0.76f, 1f), // lights out
        };
        /// <summary>
        /// Tiers brighten steadily toward white.
        /// </summary>
        private static readonly Color[] WarrantRow =
        {
            RepoManKit.Spectral,
            new Color(1f, 0.84f, 0.5f), // served
            new Color(1f, 0.87f, 0.58f), // in custody
            new Color(1f, 0.9f, 0.66f), // no bail
            new Color(1f, 0.94f, 0.78f), // life sentence
            new Color(1f, 0.98f, 0.9f), // judgement day — near white-out
        };
        /// <summary>
        /// Tiers cool toward white, except for a warm final tier.
        /// </summary>
        private static readonly Color[] CutRow =
        {
            RepoManKit.Spectral,
            new Color(0.84f, 0.8f, 1f), // cut off
            new Color(0.88f, 0.86f, 1f), // cards cut up
            new Color(0.93f, 0.92f, 1f), // scrapped
            new Color(0.98f, 0.97f, 1f), // stripped
            new Color(1f, 0.84f, 0.42f), // chop shop — the only warm outlier
        };

        public static string FireName(int tier) => Pick(FireNames, tier);
        public static string ZapName(int tier) => Pick(ZapNames, tier);
        public static string HolyName(int tier) => Pick(HolyNames, tier);
        public static string CutName(int tier) => Pick(CutNames, tier);

        public static Color Brand(int tier) => Pick(BrandRow, tier);
        public static Color Arc(int tier) => Pick(ArcRow, tier);
        public static Color Warrant(int tier) => Pick(WarrantRow, tier);
        public static Color Cut(int tier) => Pick(CutRow, tier);

        /// <summary>
        /// Out-of-range tiers clamp to the row ends: 9 reads index 5, and -1 reads index 0.
        /// </summary>
        private static T Pick<T>(T[] row, int tier) => row[Mathf.Clamp(tier, 0, row.Length - 1)];

        /// The first axis with a level picks the colour: fire, then shock, then holy, then cut.
        public static Color? Metal(int fire, int zap, int holy, int cut)
        {
            // Earlier axes win even when a later axis has a higher level; null comes back only
            // when all four are zero or below.
            if (fire > 0) return Brand(Tier(fire));
            if (zap > 0) return Arc(Tier(zap));
            if (holy > 0) return Warrant(Tier(holy));
            if (cut > 0) return Cut(Tier(cut));
            return null;
        }

        /// The fusion host's blades, or null without a fusion host.
        public static OrbitWeapon Blades => FusionHost.Instance != null ? FusionHost.Instance.Blades : null;

        /// Seven sparks spread along the seam, largest at the middle.
        public static void Slash(Vector3 mid, Vector3 dir, float half, Color color, float size)
        {
            const int n = 7;
            for (int i = 0; i < n; i++)
            {
                // t runs 0 to 1, so sparks go from -half to +half along dir. Spark size is 0.45 of
                // full at the ends and full at i = 3.
                float t = i / (float)(n - 1);
                Fx.Burst(FxKind.Spark, mid + dir * (half * (t * 2f - 1f)), color, 1,
                    0.5f, size * (1f - 0.55f * Mathf.Abs(t * 2f - 1f)), 0.13f, 0.02f);
            }
        }

        /// Off-white translucent haze.
        public static readonly Color Steam = new Color(0.9f, 0.88f, 0.86f, 0.55f);
    }
}
