using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Read-outs for the grave set - the names and tints per tier, and how its
    /// smites, fire, lightning and saws look.
    /// </summary>
    public static class GraveLooks
    {
        /// <summary>
        /// Index 0 is tier 0. Pick clamps, so tiers above 5 reuse the last entry and negative tiers
        /// use index 0.
        /// </summary>
        static readonly string[] HolyNames = { "", "REST IN PEACE!", "CONSECRATED!",
            "SACRED GROUND!", "CHURCHYARD CHOIR!", "ETERNAL REST!" };

        // Pale, cool moonlight tints by tier.
        public static readonly Color Moonlight = new Color(0.78f, 1f, 0.88f);
        /// <summary>
        /// Entry 0 is Moonlight itself, for tier 0. Tiers 1 to 5 brighten toward white.
        /// </summary>
        static readonly Color[] HolyRow =
        {
            Moonlight,
            new Color(0.74f, 0.96f, 0.84f), new Color(0.80f, 1f, 0.88f),
            new Color(0.86f, 1f, 0.92f), new Color(0.92f, 1f, 0.96f),
            new Color(0.98f, 1f, 0.94f),
        };

        // Marble tints by tier.
        static readonly Color[] MarbleRow =
        {
            new Color(0.50f, 0.50f, 0.52f), new Color(0.34f, 0.38f, 0.36f),
            new Color(0.38f, 0.43f, 0.40f), new Color(0.42f, 0.48f, 0.45f),
            new Color(0.46f, 0.53f, 0.49f), new Color(0.50f, 0.58f, 0.54f),
        };

        public static string HolyName(int tier) { return Pick(HolyNames, tier); }
        /// <summary>
        /// The tier is clamped to the row, so out-of-range tiers take the nearest end colour.
        /// </summary>
        public static Color Holy(int tier) { return HolyRow[Mathf.Clamp(tier, 0, HolyRow.Length - 1)]; }
        public static Color Marble(int tier) { return MarbleRow[Mathf.Clamp(tier, 0, MarbleRow.Length - 1)]; }

        /// <summary>Lit candles at the graves, capped at four.</summary>
        public static int Candles(int tier) { return Mathf.Clamp(tier, 0, 4); }

        /// <summary>A smite landing at a foe's feet - a beam of holy light and a few sparks.</summary>
        public static void Smite(Vector3 feet, int tier)
        {
            // Beam width and height grow with tier. At tier 2 it is 0.5 wide and 3.8 high.
            KitchenBeam.Play(feet, 0.4f + 0.05f * tier, 3f + 0.4f * tier, Holy(tier), 0.35f);
            Fx.Burst(FxKind.Spark, feet + Vector3.up * 0.3f, Holy(tier), 4 + tier, 2.5f, 0.08f, 0.4f, 0.2f);
        }

        /// <summary>
        /// The tier comes from the fire rope look table, so the grave set and that table always
        /// agree on levels.
        /// </summary>
        public static int Tier(int level) { return FireRopeLooks.Tier(level); }

        static readonly string[] FireNames = { "", "FIRE PITS!", "CREMATION!",
            "BRIMSTONE!", "INFERNAL PLOTS!", "GATES OF HELL!" };
        static readonly string[] ZapNames = { "", "STATIC!", "GROUNDED!", "LIVE PLOTS!",
            "ELECTRIC CHAIR!", "IT'S ALIVE!" };

        public static string FireName(int tier) { return Pick(FireNames, tier); }
        public static string ZapName(int tier) { return Pick(ZapNames, tier); }

        static string Pick(string[] row, int tier) { return row[Mathf.Clamp(tier, 0, row.Length - 1)]; }

        // Lightning tints by tier.
        static readonly Color[] ArcRow =
        {
            new Color(0.60f, 1f, 0.85f),
            new Color(0.60f, 1f, 0.85f),
            new Color(0.60f, 1f, 0.85f),
            new Color(0.72f, 1f, 0.90f), new Color(0.86f, 1f, 0.96f),
            new Color(0.60f, 1f, 0.45f),
        };

        // A pit's colour per tier, from cold to hot.
        const int PitSteps = 4;
        /// <summary>
        /// Row index is the tier. Tier 5 swaps the embers for a cool blue palette. Row 0 stays
        /// black.
        /// </summary>
        static readonly Color[] PitCold = {
            Color.black,
            new Color(0.16f, 0.03f, 0.01f), new Color(0.20f, 0.04f, 0.01f),
            new Color(0.24f, 0.05f, 0.015f), new Color(0.28f, 0.06f, 0.02f),
            new Color(0.08f, 0.07f, 0.22f),
        };
        static readonly Color[] PitHot = {
            Color.black,
            new Color(0.90f, 0.32f, 0.05f), new Color(1.00f, 0.42f, 0.07f),
            new Color(1.00f, 0.60f, 0.16f), new Color(1.00f, 0.76f, 0.38f),
            new Color(0.70f, 0.85f, 1.00f),
        };

        public static readonly Color Fulgurite = new Color(0.55f, 0.8f, 0.95f);

        public static Color Arc(int tier)
        {
            return ArcRow[Mathf.Clamp(tier, 0, ArcRow.Length - 1)];
        }

        /// <summary>
        /// One pit's colour, cool to hot with how long it has burned.
        /// </summary>
        public static Color Pit(int tier, int step)
        {
            tier = Mathf.Clamp(tier, 0, PitHot.Length - 1);
            // Step is clamped to 0 to 4, so step 2 lies halfway between cold and hot, and steps
            // past 4 stay fully hot.
            return Color.Lerp(PitCold[tier], PitHot[tier], Mathf.Clamp(step, 0, PitSteps) / (float)PitSteps);
        }

        /// <summary>
        /// A fire gout at a mouth: a burst, rising puffs, sparks and smoke;
        /// tier 3 and up adds a ring of fire below it.
        /// </summary>
        public static void Gout(Vector3 mouth, int level)
        {
            // Level 0 or below means no fire upgrade, so nothing is shown.
            if (level <= 0) return;
            int t = Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);
            RopeFire.Burst(mouth, level, 1.1f + 0.2f * t);
            // A column of 2+t puffs, alternating outer and core colour, rising 0.38 units apart.
            // Size shrinks up the column but never below 0.14.
            for (int i = 0; i < 2 + t; i++)
                Fx.Burst(FxKind.Puff, mouth + Vector3.up * (0.25f + 0.38f * i),
                    i % 2 == 0 ? look.Outer : look.Core, 2,
                    1.3f + 0.2f * i, Mathf.Max(0.14f, 0.32f + 0.07f * t - 0.04f * i), 0.36f, 0.12f);
            Fx.Burst(FxKind.Spark, mouth, look.Crack, 8 + 3 * t, 5f, 0.1f, 0.4f, 0.25f);
            Fx.Burst(FxKind.Puff, mouth + Vector3.up * (0.9f + 0.35f * t),
                look.SmokeColor, 2 + t / 2, 0.7f, 0.4f, 0.9f, 0.25f);
            if (t >= 3) RopeFire.Ring(mouth + Vector3.down * 0.5f, level, 1.1f + 0.2f * t);
        }

        /// <summary>
        /// A pillar of fire - a column of puffs, sparks, a smoke crown and a ring,
        /// growing with the tier.
        /// </summary>
        public static void Pillar(Vector3 c, float radius, int level)
        {
            if (level <= 0) return;
            int t = Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);
            RopeFire.Burst(c + Vector3.up * 0.3f, level, 1.8f);
            for (int i = 0; i < 6 + t; i++)
                Fx.Burst(FxKind.Puff, c + Vector3.up * (0.3f + 0.6f * i),
                    i % 2 == 0 ? look.Outer : look.Core, 3,
                    1.4f, Mathf.Max(0.25f, 0.6f + 0.1f * t - 0.04f * i), 0.5f, 0.3f);
            Fx.Burst(FxKind.Spark, c + Vector3.up * 1.5f, look.Crack, 16 + 4 * t,
                7f, 0.12f, 0.6f, 0.6f);
            Fx.Burst(FxKind.Puff, c + Vector3.up * (4f + 0.5f * t),
                look.SmokeColor, 5, 1.2f, 0.8f, 1.2f, 0.6f);
            RopeFire.Ring(c + Vector3.up * 0.1f, level, radius);
            Fx.Ring(c + Vector3.up * 0.1f, look.Core, radius * 0.7f, 20, 0.35f);
            Sfx.Play(SfxId.FireballBoom, 0.35f, 1f, 0.06f);
            ThirdPersonCamera.Shake(0.08f + 0.02f * t);
        }

        /// <summary>
        /// An eruption at c: a trail of fire from each source grave to the centre,
        /// a tall column of puffs, debris and smoke, and a blaze lit on the ground.
        /// </summary>
        public static void Volcano(Vector3 c, float radius, float seconds, int level, List<OpenGrave> from)
        {
            if (level <= 0) return;
            int t = Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);

            // A trail of fire from each source grave to the centre.
            Vector3 closest = c;
            for (int i = 0; i < from.Count; i++)
            {
                if (from[i] == null) continue;
                Vector3 fn = from[i].Position + Vector3.up * 0.15f;
                // The first non-null grave becomes the blaze's reference point. If none is valid
                // it stays at the centre.
                if (closest == c) closest = fn;
                RopeFire.Burst(fn, level, 1f);
                // About one puff per 0.45 units, held to 1 to 18 segments. A 3 unit trail gives 7
                // segments and 8 puffs, both ends included.
                int seg = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(fn, c) / 0.45f), 1, 18);
                for (int s = 0; s <= seg; s++)
                    Fx.Burst(FxKind.Puff, Vector3.Lerp(fn, c, s / (float)seg),
                        s % 2 == 0 ? look.Outer : look.Core, 1,
                        1f, 0.24f + 0.03f * t, 0.4f, 0.08f);
            }

            for (int i = 0; i < 7 + t; i++)
                Fx.Burst(FxKind.Puff, c + Vector3.up * (0.4f + 0.7f * i),
                    i % 2 == 0 ? look.Outer : look.Core, 3,
                    1.6f, Mathf.Max(0.3f, 0.75f + 0.1f * t - 0.05f * i), 0.55f, 0.4f);
            Fx.Burst(FxKind.Debris, c + Vector3.up * 0.4f, look.Crack, 20 + 4 * t,
                8f, 0.14f, 0.9f, 0.6f);
            Fx.Burst(FxKind.Puff, c + Vector3.up * (5f + 0.5f * t),
                look.SmokeColor, 7, 1.4f, 1f, 1.4f, 0.9f);
            GreaseBlaze.Light(c, radius, seconds, level, 0.12f, closest);
            Sfx.Play(SfxId.FireballBoom, 0.45f, 0.8f, 0.06f);
            Sfx.Play(SfxId.Thud, 0.5f, 0.6f, 0.06f);
            ThirdPersonCamera.Shake(0.14f + 0.02f * t);
        }

        /// <summary>
        /// A chop's fire hit - a burst and debris, a burning crack for slams and
        /// tier 2 and up, and for a slam more smoke, a boom and a shake.
        /// </summary>
        public static void ChopFire(Vector3 at, Vector3 dir, int level, bool slam)
        {
            // Unlike Gout and Pillar, this has no level check, so level 0 still plays the burst
            // and debris.
            int t = Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);
            RopeFire.Burst(at + Vector3.up * 0.15f, level, slam ? 1.5f : 0.8f);
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.2f, look.Crack,
                4 + 2 * t, 4f, 0.09f, 0.6f, 0.2f);
            // The crack is longer for a slam: at tier 2, 1.7 versus 0.84.
            if (slam || t >= 2) GraveCrack.Fire(at, dir, level,
                slam ? 1.3f + 0.2f * t : 0.6f + 0.12f * t,
                slam ? 1.5f : 0.8f);
            Sfx.Play(SfxId.FireballLaunch, slam ? 0.3f : 0.12f, Random.Range(1.35f, 1.65f), 0.06f);
            // The rest is for slams only. A plain chop ends with the burst, debris, optional crack
            // and launch sound.
            if (!slam) return;
            for (int i = 0; i < 3 + t; i++)
                Fx.Burst(FxKind.Puff, at + Vector3.up * (0.3f + 0.42f * i),
                    i % 2 == 0 ? look.Outer : look.Core, 2,
                    1.4f, Mathf.Max(0.18f, 0.45f + 0.08f * t - 0.05f * i), 0.4f, 0.2f);
            Fx.Burst(FxKind.Puff, at + Vector3.up * (1.2f + 0.35f * t),
                look.SmokeColor, 3, 0.8f, 0.5f, 1f, 0.3f);
            Sfx.Play(SfxId.FireballBoom, 0.25f, 1.2f, 0.06f);
            ThirdPersonCamera.Shake(0.05f + 0.015f * t);
        }

        /// <summary>
        /// A heave's fire hit - falling sparks, a few puffs and a wisp of smoke at the blade.
        /// </summary>
        public static void HeaveFire(Vector3 blade, int level)
        {
            int t = Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);
            Fx.Burst(FxKind.Debris, blade, look.Crack, 3 + 2 * t, 3.5f, 0.08f, 0.8f, 0.15f);
            // The integer divide makes the puff count rise by one every two tiers.
            Fx.Burst(FxKind.Puff, blade, look.Outer, 2 + t / 2,
                1f, 0.16f + 0.03f * t, 0.3f, 0.1f);
            Fx.Burst(FxKind.Puff, blade + Vector3.up * 0.3f,
                look.SmokeColor, 1, 0.5f, 0.25f, 0.8f, 0.05f);
        }

        /// <summary>
        /// A chop's lightning hit - a fan of arcs off the struck spot and a burst of
        /// sparks; grounding hits and tier 3 and up also leave a fulgurite crack.
        /// </summary>
        public static void ChopZap(Vector3 at, Vector3 dir, int tier, bool grounding)
        {
            // Grounding hits throw three extra arcs.
            Color color = Arc(tier);
            // At tier 2 that is 4 arcs, or 7 for a grounding hit.
            int n = 2 + tier + (grounding ? 3 : 0);
            for (int i = 0; i < n; i++)
            {
                // Each arc ends at a random flat direction. Its reach is 0.6 up to 1.1 plus 0.2
                // per tier.
                Vector2 dir2 = Random.insideUnitCircle.normalized * Random.Range(0.6f, 1.1f + 0.2f * tier);
                ZapArc.Play(at + Vector3.up * 0.12f,
                    at + new Vector3(dir2.x, 0.04f, dir2.y), color,
                    0.14f, 0.04f + 0.01f * tier);
            }
            Fx.Burst(FxKind.Spark, at + Vector3.up * 0.15f, color, 6 + 2 * tier, 4f, 0.07f, 0.3f, 0.15f);
            if (grounding || tier >= 3)
                GraveCrack.Fulgurite(at, dir, tier, grounding ? 1.1f + 0.15f * tier : 0.5f + 0.1f * tier, grounding ? 1.2f : 0.7f);
            Sfx.Play(SfxId.Zap, grounding ? 0.35f : 0.14f + 0.03f * tier, Random.Range(1.1f, 1.4f), 0.06f);
        }

        /// <summary>
        /// A heave's lightning hit - a burst of sparks and one short arc off the blade.
        /// </summary>
        public static void HeaveZap(Vector3 blade, int tier)
        {
            Color color = Arc(tier);
            Fx.Burst(FxKind.Spark, blade, color, 4 + 2 * tier, 3f, 0.06f, 0.3f, 0.2f);
            ZapArc.Play(blade, blade + Random.onUnitSphere * 0.6f, color, 0.1f, 0.03f + 0.008f * tier);
        }

        /// <summary>
        /// A jagged arc crawling along the ground between two points, kicking up
        /// dirt on every other segment and sparking where it ends.
        /// </summary>
        public static void Crawl(Vector3 from, Vector3 to, int tier)
        {
            Color color = Arc(tier);
            float dist = Vector3.Distance(from, to);
            // Roughly one segment per 0.9 units, held to 1 to 14, so a 5 unit crawl uses 6
            // segments.
            int segs = Mathf.Clamp(Mathf.CeilToInt(dist / 0.9f), 1, 14);
            Vector3 prev = from + Vector3.up * 0.06f;
            for (int i = 1; i <= segs; i++)
            {
                Vector3 cur = Vector3.Lerp(from, to, i / (float)segs) + Vector3.up * 0.06f;
                // Only the inner points get a random sideways offset of up to 0.25, so the arc
                // always starts and ends exactly at its two points. The division is guarded for
                // points that coincide.
                if (i < segs) cur += Vector3.Cross(Vector3.up, (to - from) / Mathf.Max(0.01f, dist))
                    * Random.Range(-0.25f, 0.25f);
                ZapArc.Play(prev, cur, color, 0.12f + 0.02f * i / segs, 0.04f + 0.01f * tier);
                // Dirt is thrown only at even segments.
                if ((i & 1) == 0) Fx.Burst(FxKind.Debris, cur, GraveDiggerKit.Dirt, 2, 2f, 0.06f, 0.35f, 0.05f);
                prev = cur;
            }
            Fx.Burst(FxKind.Spark, to + Vector3.up * 0.1f, color, 4 + tier, 3f, 0.06f, 0.25f, 0.1f);
        }

        /// <summary>
        /// An open grave discharging - an arc from its rod tip to the plot, then one
        /// arc to each living charged foe, at most six, and a ring.
        /// </summary>
        public static void Conduct(OpenGrave g, List<Enemy> charged, int tier)
        {
            Color color = Arc(tier);
            Vector3 from = g.Position + Vector3.up * 0.05f;
            ZapArc.Play(g.RodTip, from, color, 0.18f,  0.06f + 0.01f * tier);
            int n = 0;
            foreach (Enemy e in charged)
            {
                // Dead and null entries do not count toward the six-arc cap.
                if (e == null || !e.IsAlive) continue;
                ZapArc.Play(from, e.FeetPosition + Vector3.up * 0.1f, color, 0.16f,  0.04f + 0.01f * tier);
                if (++n >= 6)
                    break;
            }
            Fx.Ring(from, color, 1.5f + 0.3f * tier, 16, 0.25f);
        }

        static readonly string[] SawNames = { "", "SAWBONES!", "SKULL SAWS!", "SOUL SAWS!",
            "RIB SPREADER!", "DANSE MACABRE!" };

        public static string SawName(int tier) { return Pick(SawNames, tier); }

        /// <summary>Bone below tier 3, soul from tier 3 on.</summary>
        public static Color SawGlow(int tier)
        {
            if (tier < 3) return GraveVoxels.Bone;
            return GraveVoxels.Soul;
        }

        /// <summary>
        /// Bone shards thrown out along three arms 120 degrees apart, more per arm
        /// at higher tiers, with soul sparks from tier 3 on.
        /// </summary>
        public static void BoneSpray(Vector3 c, float a0, float length, int tier)
        {
            // One shard per arm below tier 3, two at tiers 3 and 4, and three from tier 5.
            int perArm = tier >= 5 ? 3 : tier >= 3 ? 2 : 1;
            for (int arm = 0; arm < 3; arm++)
            {
                Vector3 dir = Quaternion.Euler(0f, a0 + arm * 120f, 0f) * Vector3.forward;
                for (int i = 0; i < perArm; i++)
                    BoneShard.Throw(c, c + dir * (length * Random.Range(0.55f, 1f)) + Vector3.down * 0.25f, tier);
                Fx.Burst(FxKind.Debris, c + dir * 0.6f, GraveVoxels.BoneShade, 2 + tier, 3f, 0.05f, 0.4f, 0.1f);
            }
            if (tier >= 3)
                Fx.Burst(FxKind.Spark, c + Vector3.up * 0.2f, GraveVoxels.Soul, 4 + 2 * tier, 3f, 0.07f, 0.4f, 0.2f);
            Sfx.Play(SfxId.Slice, 0.16f, Random.Range(0.75f, 0.9f), 0.06f);
            Sfx.Play(SfxId.Clang, 0.08f, Random.Range(1.5f, 1.7f), 0.06f);
        }

        /// <summary>A streak of saw-glow sparks from one point to another.</summary>
        public static void WardStreak(Vector3 from, Vector3 to, int tier)
        {
            Color glow = SawGlow(tier);
            // About one spark per 0.5 units, held to 2 to 14 steps. The loop includes both ends,
            // so there are always at least 3 sparks.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / 0.5f), 2, 14);
            for (int i = 0; i <= steps; i++)
                Fx.Burst(FxKind.Spark, Vector3.Lerp(from, to, i / (float)steps) + Vector3.up * 0.8f,
                    glow, 1, 0.4f, 0.08f, 0.3f + 0.02f * i, 0.05f);
        }
    }
}
