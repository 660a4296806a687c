/*
 * Produces the particle, ring, beam, arc and sound effects and the tier banner names for four
 * weapon upgrades, as static helpers that callers invoke at hit or detonation points. Each effect
 * turns an upgrade level into a tier through FireRopeLooks.Tier, and scales counts, sizes and
 * extra layers by that tier. The name lookups clamp the tier into their six-entry tables. The
 * public Heat field is shared state that the reactor and plasma effects read to pick colours,
 * blending between cold, warm and white keyframes. Static next-allowed timestamps throttle the
 * sounds and reactor columns, ImpactAllowed gives callers a per-frame budget, and
 * SubsystemRegistration hooks clear Heat, the budget and the column and zap timestamps when play
 * starts.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrateNo
{
    /// <summary>
    /// Looks for the major upgrades: Shrapnel (fragmentation grenade),
    /// Solar Reactor (nuclear power), Stormbringer (supercharged conductivity)
    /// and plasma rounds.
    /// </summary>
    public static class MajorLooks
    {
        // ------------------------------------------------------------------
        //  Shared
        // ------------------------------------------------------------------

        static readonly string[] FragNames =
        { "", "FRAG OUT!", "SHRAPNEL!", "COOKING OFF!", "DANGER CLOSE!", "OVERKILL!" };

        /// <summary>
        /// Shared palette: Steel and SteelDark tint debris, HotSpark the sparks and rings, and the
        /// smoke, fire, flash and dust colours layer the frag blast; FragOrange is the only public
        /// one.
        /// </summary>
        static readonly Color Steel = new Color(0.58f, 0.60f, 0.64f);
        static readonly Color SteelDark = new Color(0.3f, 0.31f, 0.33f);
        static readonly Color HotSpark = new Color(1f, 0.72f, 0.35f);
        static readonly Color BlastSmoke = new Color(0.22f, 0.2f, 0.19f, 0.85f);
        static readonly Color FireOuter = new Color(1f, 0.5f, 0.12f, 0.95f);
        static readonly Color FireCore = new Color(1f, 0.85f, 0.45f);
        public static readonly Color FragOrange = new Color(1f, 0.6f, 0.2f);
        static readonly Color BlastFlash = new Color(1f, 0.97f, 0.85f);
        static readonly Color BlastDust = new Color(0.55f, 0.48f, 0.4f, 0.75f);

        /// <summary>
        /// Frame number that the impacts count belongs to; -1 makes the first ImpactAllowed call
        /// start a fresh count.
        /// </summary>
        static int impactFrame = -1;
        const int MaxImpactsPerFrame = 5;
        static int impacts;

        /// <summary>
        /// Thresholds on the Heat scale for FlameAt and Plasma: below ColdHeat the look is fully
        /// cold, by WarmHeat it is fully warm, and from HotHeat to WhiteHeat it blends to white.
        /// Several calls also pass these values as plain numeric arguments.
        /// </summary>
        const float ColdHeat = 0.2f;
        const float WarmHeat = 0.4f;
        const float HotHeat = 0.75f;
        const float WhiteHeat = 0.92f;

        /// <summary>
        /// Earliest Time.time at which FragBlast may play its boom again; each blast that plays
        /// pushes it 0.07 s ahead, so overlapping blasts share one sound.
        /// </summary>
        static float boomReady;
        /// <summary>
        /// Shared heat read by the reactor and plasma effects to pick colours, reset to 0 at play
        /// start; values outside 0..1 are clamped or ramped wherever they are read.
        /// </summary>
        public static float Heat;

        // ------------------------------------------------------------------
        //  Shrapnel
        // ------------------------------------------------------------------

        public static string FragName(int tier) => Pick(FragNames, tier);

        public static void Shrapnel(Vector3 at, Vector3 along, int level, float scale)
        {
            // Chip count grows 1.5 per tier, is multiplied by scale and never drops below one:
            // tier 2 at scale 1 gives 6 chips, and at scale 0.1 it floors to 1.
            int tier = Tier(level);
            int chips = Mathf.Max(1, Mathf.RoundToInt((3 + 1.5f * tier) * scale));
            // One coin flip picks the debris colour for the whole burst, so a single call gives
            // all light or all dark steel.
            Fx.Burst(FxKind.Debris, at, Random.value < 0.5f ? Steel : SteelDark, chips,
                3.5f + 0.5f * tier, 0.04f + 0.008f * tier, 0.45f, 0.06f);
            // Sparks start 0.15 along the given direction from the hit point, and their count
            // ignores the chip count.
            Fx.Burst(FxKind.Spark, at + along * 0.15f, HotSpark,
                Mathf.Max(1, Mathf.RoundToInt((2 + tier) * scale)), 5f + tier, 0.05f, 0.14f, 0.04f);
            Fx.Burst(FxKind.Puff, at, BlastSmoke, 1, 0.6f, 0.14f + 0.04f * tier * scale, WarmHeat, 0.03f);
            // The extra ring needs both tier 3 or more and full scale, so reduced-scale calls skip
            // it at any tier.
            if (tier >= 3 && scale >= 1f)
                Fx.Ring(at, HotSpark, WarmHeat + 0.08f * tier, 10, 0.1f);
            // Only hits at scale 1.5 or more can thwack, and then only half the time.
            if (scale >= 1.5f && Random.value < 0.5f)
                Sfx.Play(SfxId.Thwack, 0.1f, Random.Range(1.5f, 1.8f), 0.06f);
        }

        /// Fire blast with steel debris and smoke; callers may pass a smaller scale.
        public static void FragBlast(Vector3 at, int level, float radius, float scale = 1f)
        {
            // Scales a particle count by scale with a floor of one, so small blasts still emit
            // every layer.
            int S(float count) => Mathf.Max(1, Mathf.RoundToInt(count * scale));
            int tier = Tier(level);
            // Tier 0 or below draws nothing, not even the sound.
            if (tier <= 0) return;
            Vector3 c = at + Vector3.up * 0.25f;
            // Size works from a radius of at least 0.8 before scaling: radius 0.5 at scale 0.5
            // gives 0.8 * 0.5 = 0.4.
            float size = Mathf.Max(0.8f, radius) * scale;
            // Flash and fireball sizes grow 12% per tier above 1; tier 3 gives 1.24.
            float grow = 1f + 0.12f * (tier - 1);
            Fx.Burst(FxKind.Spark, c, BlastFlash, 1, 0, size * 0.75f * grow, 0.09f, 0f);
            Fx.Burst(FxKind.Spark, c, FireOuter, 2, 0.5f, size * 0.55f * grow, 0.16f, 0.05f);
            Fx.Burst(FxKind.Puff, c, FireCore, S(4 + tier), 2.2f + 0.3f * tier,
                (0.32f + 0.05f * tier) * size * 0.5f, 0.3f, size * 0.15f);
            Fx.Burst(FxKind.Puff, c + Vector3.up * 0.2f, FireOuter, S(5 + 2 * tier),
                2.8f + 0.4f * tier, (0.38f + 0.06f * tier) * size * 0.5f, 0.42f, size * 0.2f);
            Fx.Burst(FxKind.Debris, c, Steel, S(8 + 4 * tier), 3f * size, 0.06f + 0.012f * tier, 0.6f, 0.1f);
            Fx.Burst(FxKind.Debris, c, SteelDark, S(4 + 2 * tier), 2.5f * size, 0.05f + 0.01f * tier, 0.55f, 0.1f);
            Fx.Burst(FxKind.Spark, c, HotSpark, S(14 + 5 * tier), 3.5f * size, 0.07f + 0.01f * tier, 0.28f, 0.1f);
            Fx.Ring(at + Vector3.up * 0.05f, BlastDust, size * 0.9f, 16 + 2 * tier, 0.32f + 0.04f * tier);
            Fx.Burst(FxKind.Puff, c + Vector3.up * 0.35f, BlastSmoke, S(3 + tier),
                0.9f, (0.45f + 0.07f * tier) * size * 0.5f, 1.1f + 0.1f * tier, size * 0.3f);
            // Throttled through boomReady across all blasts. Volume rises 0.04 per tier up to 0.45
            // and is multiplied by scale capped at 1.3, so tier 3 at scale 1 plays at 0.34. Pitch
            // drops 0.05 per tier.
            if (Time.time >= boomReady)
            {
                boomReady = Time.time + 0.07f;
                Sfx.Play(SfxId.FireballBoom, Mathf.Min(0.45f, 0.22f + 0.04f * tier) * Mathf.Min(1.3f, scale),
                    Random.Range(1.05f, 1.25f) - 0.05f * tier, 0.06f);
            }
            // Tier 4 adds a wider pale steel ring at 1.2 times the blast size.
            if (tier >= 4)
                Fx.Ring(at + Vector3.up * 0.1f, Color.Lerp(Steel, Color.white, 0.6f), size * 1.2f, 22 + 2 * tier, 0.3f);
            if (tier >= 5)
                for (int i = 0; i < 3; i++)
                {
                    // Slots start 120 degrees apart with up to 30 degrees of jitter each, so the
                    // three bursts stay at least 60 degrees apart.
                    float ang = (i * 120f + Random.Range(-30f, 30f)) * Mathf.Deg2Rad;
                    // Offsets use the raw radius rather than the scaled size, and the 0.15 height
                    // is multiplied too, so these bursts land at 0.6 to 0.9 of radius whatever the
                    // scale.
                    Vector3 off = at + new Vector3(Mathf.Cos(ang), 0.15f, Mathf.Sin(ang)) * radius * Random.Range(0.6f, 0.9f);
                    Fx.Burst(FxKind.Spark, off, HotSpark, 6, 4f, 0.07f, 0.18f, 0.05f);
                    Fx.Burst(FxKind.Puff, off, FireOuter, 2, 1f, 0.22f, 0.25f, 0.05f);
                    Fx.Burst(FxKind.Debris, off, SteelDark, 3, 3f, 0.05f, WarmHeat, 0.05f);
                }
        }

        // ------------------------------------------------------------------
        //  Solar Reactor
        // ------------------------------------------------------------------

        static readonly string[] ReactorNames =
        { "", "REACTOR ONLINE!", "FULL POWER!", "CRITICAL MASS!", "CHAIN REACTION!", "SUNFORGED!" };
        /// <summary>
        /// Keyframes for Reactor: blue, orange and near-white by heat, with SunGold tinting tier 5
        /// and above.
        /// </summary>
        static readonly Color ReactorCold = new Color(0.35f, 0.65f, 1f);
        static readonly Color ReactorHot = new Color(1f, 0.5f, 0.15f);
        static readonly Color ReactorWhite = new Color(1f, 0.92f, 0.75f);
        static readonly Color SunGold = new Color(1f, 0.95f, 0.7f);

        /// <summary>
        /// Earliest Time.time for the next throttled reactor column.
        /// </summary>
        static float nextColumn;

        public static string ReactorName(int tier) => Pick(ReactorNames, tier);

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the column throttle starts
        /// clear each play session even when statics persist between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetReactorStatics()
        {
            nextColumn = 0f;
        }

        /// Reactor colour follows heat: deep blue -> orange -> white.
        public static Color Reactor(float heat, int tier = 0)
        {
            // Heat below 0.7 blends blue to orange over that range, and the rest blends orange to
            // white: heat 0.35 is halfway to orange, and heat 0.85 is halfway from orange to
            // white.
            heat = Mathf.Clamp01(heat);
            Color c = heat < 0.7f
                ? Color.Lerp(ReactorCold, ReactorHot, heat / 0.7f)
                : Color.Lerp(ReactorHot, ReactorWhite, (heat - 0.7f) / 0.3f);
            // Tier 5 and up pulls a further 30% toward gold on top of the heat colour.
            return tier >= 5 ? Color.Lerp(c, SunGold, 0.3f) : c;
        }

        public static void ReactorFlash(Vector3 at, int level, float scale)
        {
            int tier = Tier(level);
            // Colour comes from the shared Heat rather than a parameter, so the flash tracks the
            // current heat.
            Color c = Reactor(Heat, tier);
            // Spark count and size grow with tier but ignore scale; only the ring radius is
            // scaled.
            Fx.Burst(FxKind.Spark, at, Color.Lerp(c, Color.white, WarmHeat), 3 + tier, 2.5f + 0.4f * tier,
                0.08f + 0.015f * tier, 0.25f, 0.05f);
            Fx.Ring(at, c, (0.3f + 0.08f * tier) * scale, 10 + 2 * tier, 0.12f + 0.02f * tier);
        }

        /// <summary>Tier 4+ bullets raise a column of energy at the foot
        /// position. Throttled unless always is set.</summary>
        public static void ReactorColumn(Vector3 foot, int level, float scale, bool always)
        {
            int tier = Tier(level);
            if (tier < 4) return;
            // Calls with always set skip the throttle but still push nextColumn forward, so they
            // also delay the next throttled column by 0.15 s.
            if (!always && Time.time < nextColumn) return;
            nextColumn = Time.time + 0.15f;
            // Beam values grow with tier and scale; tier 4 at scale 1 passes 0.59 and 7.
            KitchenBeam.Play(foot, (0.35f + 0.06f * tier) * scale, (3f + tier) * scale, Reactor(Heat, tier), 0.3f);
        }

        public static void ReactorDetonation(Vector3 p, int level, float radius)
        {
            int tier = Tier(level);
            Color c = Reactor(Heat, tier);
            // Reuses ReactorFlash at scale 2, raised 0.3 above the point.
            ReactorFlash(p + Vector3.up * 0.3f, level, 2f);
            Fx.Ring(p + Vector3.up * 0.15f, Color.Lerp(c, Color.white, 0.3f), radius, 20 + 2 * tier, 0.25f);
            // From tier 2 the detonation plays its own beam directly, outside the nextColumn
            // throttle and without touching it.
            if (tier >= 2)
                KitchenBeam.Play(p, 0.5f + 0.08f * tier, 4f + tier, c, 0.35f);
        }

        // ------------------------------------------------------------------
        //  Stormbringer
        // ------------------------------------------------------------------

        static readonly string[] TeslaNames =
        { "", "LIVE ROUNDS!", "TESLA ARMED!", "ARC GUNNER!", "THUNDER RIFLES!", "STORMBRINGER!" };

        /// Arc brightness by tier.
        static readonly Color[] ArcRow =
        {
            StatusTuning.ShockColor, StatusTuning.ShockColor,
            new Color(0.55f, 0.85f, 1f), new Color(0.7f, 0.9f, 1f),
            new Color(0.88f, 0.96f, 1f), new Color(0.8f, 0.7f, 1f),
        };

        /// <summary>
        /// Earliest Time.time for the next zap sound from ZapSound.
        /// </summary>
        static float zapSoundAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetTeslaStatics()
        {
            zapSoundAt = 0f;
        }

        public static string TeslaName(int tier) => Pick(TeslaNames, tier);

        /// <summary>
        /// Tier indexes the arc palette clamped to 0..5; tiers 0 and 1 both get the shock colour.
        /// </summary>
        public static Color Arc(int tier) => ArcRow[Mathf.Clamp(tier, 0, ArcRow.Length - 1)];

        /// <summary>
        /// Width grows 0.007 per tier: tier 2 gives 0.036.
        /// </summary>
        static float ArcWidth(int tier) => 0.022f + 0.007f * tier;

        static void ZapSound(int tier)
        {
            // Hits within 0.09 s of the last zap stay silent, so a rapid run of hits makes one
            // sound.
            if (Time.time < zapSoundAt) return;
            zapSoundAt = Time.time + 0.09f;
            Sfx.Play(SfxId.Zap, 0.07f + 0.015f * tier, Random.Range(1.4f, 1.8f), 0.06f);
        }

        /// Bullet arcs off the hit point, plus arcs to the enemy's feet from tier 3
        /// and to the nearest other enemy from tier 4.
        public static void TeslaHit(Vector3 at, Enemy e, int level, float scale)
        {
            int tier = Tier(level);
            Color c = Arc(tier);
            float w = ArcWidth(tier);
            Fx.Burst(FxKind.Spark, at, c, 3 + tier, 3.5f, 0.07f, ColdHeat, 0.05f);
            // Integer division gives one arc at tiers 0 and 1, two at 2 and 3, and three at 4 and
            // 5; arc reach grows with tier and scale.
            for (int i = 0; i < 1 + tier / 2; i++)
                ZapArc.Play(at, at + Random.onUnitSphere * (0.35f + 0.08f * tier) * scale, c, 0.08f, w);
            if (tier >= 3 && e != null)
            {
                // The feet arc lands on a random point within 0.6 of the enemy's feet, on the
                // ground plane.
                Vector2 j = Random.insideUnitCircle * 0.6f;
                ZapArc.Play(at, e.FeetPosition + new Vector3(j.x, 0.05f, j.y), c, 0.1f, w);
            }
            if (tier >= 4)
            {
                // Search radius is 2.5 plus 0.5 per tier, so 4.5 at tier 4, and the struck enemy
                // is passed as the one to skip. A null result draws no arc.
                Enemy far = FusionUtil.NearestExcept(at, 2.5f + 0.5f * tier, e);
                if (far != null) ZapArc.Play(at, far.Position, c, 0.12f, w * 1.3f);
            }
            ZapSound(tier);
        }

        /// Unload zaps: forks around the blast and arcs to up to tier living enemies in range.
        public static void TeslaDetonation(Vector3 p, int level, float radius)
        {
            int tier = Tier(level);
            Color c = Arc(tier);
            float w = ArcWidth(tier) * 1.4f;
            Vector3 chest = p + Vector3.up * 0.4f;
            // Fork count is 3 + tier.
            int forks = 3 + tier;
            for (int i = 0; i < forks; i++)
            {
                // Forks split the circle into equal slots, and each starts up to 60% into its
                // slot: tier 2 gives five 72-degree slots.
                float ang = (i + Random.value * 0.6f) * Mathf.PI * 2f / forks;
                ZapArc.Play(chest, p + new Vector3(Mathf.Cos(ang), 0.05f, Mathf.Sin(ang)) * radius * Random.Range(0.6f, 1f), c, 0.14f, w);
            }
            // The rented list goes back through AreaHits.Return right after the loop, and nothing
            // later reads it.
            var hits = AreaHits.Rent();
            EnemyRegistry.Query(p, radius, hits, true);
            // Stops after tier living enemies or at the end of the list, so tier 0 arcs to no one
            // and dead entries don't count toward the limit.
            for (int i = 0, n = 0; i < hits.Count && n < tier; i++)
                if (hits[i].IsAlive) { ZapArc.Play(chest, hits[i].Position, Color.Lerp(c, Color.white, 0.4f), 0.14f, w); n++; }
            AreaHits.Return(hits);
            Fx.Burst(FxKind.Spark, chest, c, 10 + 3 * tier, 6f, 0.08f, 0.3f, ColdHeat);
            Fx.Ring(p + Vector3.up * 0.1f, c, radius, 16 + 2 * tier, 0.18f);
            // Plays straight through Sfx, skipping ZapSound's throttle and leaving zapSoundAt
            // unchanged.
            Sfx.Play(SfxId.Zap, ColdHeat + 0.03f * tier, 1.1f, 0.06f);
        }

        // ------------------------------------------------------------------

        public static Color Snap(Color c)
        {
            // Each channel snaps to the nearest sixteenth and alpha is forced to 1: r = 0.58 gives
            // round(9.28) = 9, so 0.5625.
            const float steps = 16f;
            return new Color(Mathf.Round(c.r * steps) / steps, Mathf.Round(c.g * steps) / steps,
                Mathf.Round(c.b * steps) / steps, 1f);
        }

        /// <summary>
        /// Every effect here converts level through this call, so the tier scale stays shared with
        /// the fire-rope looks.
        /// </summary>
        public static int Tier(int level) => FireRopeLooks.Tier(level);
        /// <summary>
        /// Clamps the tier into the table, so negative tiers get the first entry and tiers past the
        /// end reuse the last.
        /// </summary>
        static string Pick(string[] row, int tier) => row[Mathf.Clamp(tier, 0, row.Length - 1)];

        // Heat and the impact budget reset when play starts.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Heat = 0f;
            impactFrame = -1;
            impacts = 0;
        }

        /// <summary>
        /// Per-frame budget for impact effects: true for the first
        /// MaxImpactsPerFrame calls in a frame, false after that.
        /// </summary>
        public static bool ImpactAllowed()
        {
            // A new frame number resets the count. The post-increment makes calls one to five in a
            // frame return true and the sixth onward false, and refused calls keep raising the
            // count.
            if (Time.frameCount != impactFrame) { impactFrame = Time.frameCount; impacts = 0; }
            return impacts++ < MaxImpactsPerFrame;
        }

        // ------------------------------------------------------------------
        //  Plasma: colours follow Heat
        // ------------------------------------------------------------------

        static readonly string[] PlasmaNames =
        { "", "PLASMA ROUNDS!", "SUPERHEATED!", "WHITE-HOT!", "STAR CORE!", "SUPERNOVA!" };

        /// <summary>
        /// Keyframes for Plasma: cyan, orange and near-white.
        /// </summary>
        static readonly Color PlasmaCold = new Color(0.35f, 0.85f, 1f);
        static readonly Color PlasmaWarm = new Color(1f, 0.5f, 0.15f);
        static readonly Color PlasmaWhite = new Color(1f, 0.93f, 0.78f);

        public static string PlasmaName(int tier) => Pick(PlasmaNames, tier);

        /// <summary>
        /// One full set of flame colours; the keyframes and every FlameAt or Mix result fill all
        /// seven fields.
        /// </summary>
        struct Flame
        {
            public Color Outer, OuterTip, Core, CoreTip, Crack, Glow, Smoke;
        }

        // Keyframes cross-faded by Heat: Cold into Warm, then Warm into White
        // past HotHeat.
        static readonly Flame Cold = new Flame
        {
            Outer = new Color(0.3f, 0.62f, 1f, 0.9f),
            OuterTip = new Color(0.18f, 0.3f, 0.95f, 0.35f),
            Core = new Color(0.85f, 0.97f, 1f, 1f),
            CoreTip = new Color(0.5f, 0.85f, 1f, 0.3f),
            Crack = new Color(0.55f, 0.9f, 1f),
            Glow = new Color(0.7f, 0.95f, 1f),
            Smoke = new Color(0.32f, 0.36f, 0.45f, 0.35f),
        };

        /// <summary>
        /// Warm holds from WarmHeat to HotHeat and is where the blend to White starts.
        /// </summary>
        static readonly Flame Warm = new Flame
        {
            Outer = new Color(1f, 0.46f, 0.08f, 0.92f),
            OuterTip = new Color(0.78f, 0.12f, 0.04f, 0.4f),
            Core = new Color(1f, 0.82f, 0.35f, 1f),
            CoreTip = new Color(1f, 0.5f, 0.1f, 0.25f),
            Crack = new Color(1f, 0.55f, 0.12f),
            Glow = new Color(1f, 0.6f, 0.2f),
            Smoke = new Color(0.3f, 0.27f, 0.25f, 0.45f),
        };

        // White heat: the flame whites out and the smoke darkens.
        static readonly Flame White = new Flame
        {
            Outer = new Color(1f, 0.78f, 0.45f, 1f),
            OuterTip = new Color(1f, 0.35f, 0.1f, 0.4f),
            Core = new Color(1f, 1f, 0.92f, 1f),
            CoreTip = new Color(1f, 0.85f, 0.5f, 0.3f),
            Crack = new Color(1f, 0.95f, 0.75f),
            Glow = new Color(1f, 0.97f, 0.85f),
            Smoke = new Color(0.13f, 0.11f, 0.11f, 0.5f),
        };

        /// <summary>
        /// Replace the core, core tip and glow colours in PlasmaLook from level 8.
        /// </summary>
        static readonly Color StarCore = new Color(0.55f, 0.75f, 1f, 1f);
        static readonly Color StarTip = new Color(0.92f, 0.96f, 1f, 0.3f);
        static readonly Color StarGlow = new Color(0.8f, 0.92f, 1f);

        // ------------------------------------------------------------------

        static float Ramp(float a, float b, float x)
        {
            // Smoothstep: x maps to 0..1 between a and b, is clamped, then eased. The midpoint
            // gives 0.5, and a quarter of the way gives 0.15625.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        static Flame FlameAt(float heat)
        {
            // At HotHeat and above the whole flame blends Warm into White: heat 0.835, halfway to
            // WhiteHeat, gives an even mix.
            if (heat >= HotHeat)
                return Mix(in Warm, in White, Ramp(HotHeat, WhiteHeat, heat));
            // Below HotHeat, t runs from 0 at heat 0.2 to 1 at heat 0.4 and stays 1 up to 0.75, so
            // heat under 0.2 is pure Cold and 0.4 to 0.75 is pure Warm.
            float t = Mathf.Clamp01((heat - ColdHeat) / ColdHeat);
            // Each channel eases over its own window of t, where ColdHeat and WarmHeat act as
            // window edges rather than heats. At t = 0.5 the outer tip is about 98% warm, the
            // outer about 14%, and the core not yet started.
            return new Flame
            {
                OuterTip = Color.Lerp(Cold.OuterTip, Warm.OuterTip, Ramp(0f, 0.55f, t)),
                Outer = Color.Lerp(Cold.Outer, Warm.Outer, Ramp(0.35f, 1f, t)),
                Core = Color.Lerp(Cold.Core, Warm.Core, Ramp(0.5f, 1f, t)),
                CoreTip = Color.Lerp(Cold.CoreTip, Warm.CoreTip, Ramp(0.25f, 0.85f, t)),
                Crack = Color.Lerp(Cold.Crack, Warm.Crack, Ramp(ColdHeat, 0.8f, t)),
                Glow = Color.Lerp(Cold.Glow, Warm.Glow, Ramp(WarmHeat, 1f, t)),
                Smoke = Color.Lerp(Cold.Smoke, Warm.Smoke, Ramp(0.3f, 1f, t)),
            };
        }

        /// <summary>
        /// Blends every channel with the same factor; Color.Lerp clamps k to 0..1.
        /// </summary>
        static Flame Mix(in Flame a, in Flame b, float k)
        {
            return new Flame
            {
                Outer = Color.Lerp(a.Outer, b.Outer, k), OuterTip = Color.Lerp(a.OuterTip, b.OuterTip, k),
                Core = Color.Lerp(a.Core, b.Core, k), CoreTip = Color.Lerp(a.CoreTip, b.CoreTip, k),
                Crack = Color.Lerp(a.Crack, b.Crack, k), Glow = Color.Lerp(a.Glow, b.Glow, k),
                Smoke = Color.Lerp(a.Smoke, b.Smoke, k),
            };
        }

        /// The loaded-round colour: cyan plasma that turns orange and then
        /// white-hot as Heat rises.
        public static Color Plasma(float heat)
        {
            // Below HotHeat the round eases cyan to orange between heat 0.2 and 0.4, with 0.3
            // giving an even mix, and holds orange up to 0.75. Above that it eases to white by
            // 0.92.
            if (heat < HotHeat)
            {
                return Color.Lerp(PlasmaCold, PlasmaWarm, Ramp(ColdHeat, WarmHeat, heat));
            }
            return Color.Lerp(PlasmaWarm, PlasmaWhite, Ramp(HotHeat, WhiteHeat, heat));
        }

        public static Color SlagGlow(float heat)
        {
            // Color.Lerp clamps heat, so values outside 0..1 give the end colours; this takes heat
            // as an argument instead of reading Heat.
            return Color.Lerp(new Color(1f, 0.42f, 0.1f), new Color(1f, 0.9f, 0.6f), heat);
        }

        public static FireRopeLook PlasmaLook(int level, float heat)
        {
            // Starts from the level's fire-rope look, keeping its sizes, then overwrites the
            // colours with the heat-driven flame.
            FireRopeLook look = FireRopeLooks.For(level);
            var f = FlameAt(heat);
            look.Outer = f.Outer; look.OuterTip = f.OuterTip; look.Crack = f.Crack; look.SmokeColor = f.Smoke;
            if (level >= 8)  // fuse: the level-8 star colours stay on the core
            {
                look.Core = StarCore; look.CoreTip = StarTip; look.GlowColor = StarGlow;
            }
            else
            {
                look.Core = f.Core; look.CoreTip = f.CoreTip; look.GlowColor = f.Glow;
            }
            // Glow strength is raised to at least 0.3.
            look.Glow = Mathf.Max(look.Glow, 0.3f);
            return look;
        }

        /// Round size: bullets carry a plasma ball, standard's is tuned small.
        public static FireRopeLook RoundLook(int level, float size)
        {
            // Reads the shared Heat, then shrinks ball, trail and embers by fixed factors times
            // size: size 1 keeps 65%, 80% and 60%.
            FireRopeLook look = PlasmaLook(level, Heat);
            look.Ball *= 0.65f * size;
            look.Trail *= 0.8f * size;
            look.Embers *= 0.6f * size;
            look.Smoke *= WarmHeat;       // a glowing round barely trails soot
            return look;
        }

        public static void PlasmaBurst(Vector3 at, int level, float scale)
        {
            // Level 0 or below draws nothing.
            if (level <= 0) return;
            FireRopeLook look = PlasmaLook(level, Heat);
            // Counts and sizes come from the look's Burst times scale: size 1 gives 8 sparks, 5
            // outer puffs and 3 core puffs.
            float size = look.Burst * scale;
            Fx.Burst(FxKind.Spark, at, look.Crack, 3 + Mathf.RoundToInt(5f * size), 3f + 3f * size, 0.06f + 0.04f * size, 0.3f, 0.06f);
            Fx.Burst(FxKind.Puff, at, look.Outer, 2 + Mathf.RoundToInt(3f * size), 1.2f + size, 0.18f + 0.2f * size, 0.28f, 0.1f * size);
            Fx.Burst(FxKind.Puff, at, look.Core, 1 + Mathf.RoundToInt(2f * size), 0.8f, 0.12f + 0.14f * size, 0.2f, 0.04f);
        }

        public static void PlasmaRing(Vector3 at, int level, float radius)
        {
            if (level <= 0) return;
            FireRopeLook look = PlasmaLook(level, Heat);
            // Ring values grow with level itself rather than tier. Level 5 and up adds a second
            // ring at 70% of the radius in the core colour.
            Fx.Ring(at, look.Outer, radius, 18 + 2 * level, 0.28f + 0.03f * level);
            if (level >= 5) Fx.Ring(at + Vector3.up * 0.12f, look.Core, radius * 0.7f, 14, 0.22f);
        }

        public static void PlasmaDetonation(Vector3 p, int level, float radius)
        {
            int tier = Tier(level);
            FireRopeLook look = PlasmaLook(level, Heat);
            // Burst scale grows 0.2 per tier from 1.3, and the ring uses 90% of the radius.
            PlasmaBurst(p + Vector3.up * 0.3f, level, 1.3f + 0.2f * tier);
            PlasmaRing(p + Vector3.up * 0.1f, level, radius * 0.9f);
            // Stacks 2 + tier puffs 0.35 apart, alternating outer and core colours and shrinking
            // 0.05 per step down to 0.18: tier 2 places four at heights 0.3, 0.65, 1.0 and 1.35.
            for (int i = 0; i < 2 + tier; i++)
                Fx.Burst(FxKind.Puff, p + Vector3.up * (0.3f + 0.35f * i),
                    i % 2 == 0 ? look.Outer : look.Core, 2, 1.2f,
                    Mathf.Max(0.18f, 0.42f + 0.08f * tier - 0.05f * i), 0.35f, 0.2f);
            // The smoke sits above the stack, 0.3 higher per tier.
            Fx.Burst(FxKind.Puff, p + Vector3.up * (1f + 0.3f * tier), look.SmokeColor, 2 + tier, 0.8f, 0.45f, 0.9f, 0.3f);
            // Slag drops at any level; at level 0, PlasmaBurst and PlasmaRing return early, so
            // only the puffs, smoke and slag appear.
            PlasmaSlag.Drop(p, radius * (0.3f + 0.03f * tier), level);
        }
    }
}
