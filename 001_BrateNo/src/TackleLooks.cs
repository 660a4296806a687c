using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Bloom II's changing look: the rod's own kit, tier by tier.</summary>
    public static class TackleLooks
    {
         // The name a rod wears at each tier, one row per altar branch, tier 0 empty.
        private static readonly string[] FireNames = { "", "HOT BAIT!", "FISH FRY!", "BOILING POINT!", "DEEP FRIED!", "HELL'S KETTLE!" };
        private static readonly string[] ZapNames = { "", "LIVE BAIT!", "ELECTRIC EELS!", "SHOCKING CATCH!", "STORM FISHING!", "THUNDER EEL!" };
        private static readonly string[] HolyNames = { "", "HOLY WATER!", "BLESSED BAIT!", "LOAVES AND FISHES!", "WALKING ON WATER!", "PARTING THE SEA!" };
        private static readonly string[] HookNames = { "", "BARBED!", "TREBLE HOOK!", "GANG HOOKS!", "LONGLINER!", "THE GOLDEN GAFF!" };

        private static readonly Color[] ArcRow =
        {
            StatusTuning.ShockColor, StatusTuning.ShockColor, StatusTuning.ShockColor,
            new Color(0.65f, 0.88f, 1f), new Color(0.85f, 0.95f, 1f), new Color(0.6f, 1f, 0.92f),
        };
        private static readonly Color[] HolyRow =
        {
            new Color(0.3f, 0.9f, 0.75f), new Color(0.55f, 1f, 0.85f), new Color(0.72f, 1f, 0.82f),
            new Color(0.9f, 1f, 0.78f), new Color(1f, 0.96f, 0.72f), new Color(1f, 0.98f, 0.88f),
        };
        private static readonly Color[] SteelRow =
        {
            new Color(0.8f, 0.82f, 0.86f), new Color(0.84f, 0.86f, 0.9f), new Color(0.88f, 0.9f, 0.95f),
            new Color(0.92f, 0.94f, 1f), new Color(0.95f, 0.97f, 1f), new Color(1f, 0.78f, 0.28f),
        };
        /// <summary>
        /// Tiers below 3 carry no extra gang hooks; from tier 3 it climbs to MaxGang.
        /// </summary>
        private static readonly int[] GangRow = { 0, 0, 0, 2, 3, 4 };

        public static readonly Color Steam = new Color(0.95f, 0.95f, 1f, 0.6f);
        public static readonly Color Bubble = new Color(0.85f, 0.95f, 1f, 0.75f);
        public static readonly Color Foam = new Color(0.9f, 1f, 0.97f, 0.7f);
        public static readonly Color Scales = new Color(0.78f, 0.9f, 0.92f);
        public const int MaxGang = 4;

        public static int Tier(int level) => FireRopeLooks.Tier(level);
        public static string FireName(int tier) => Pick(FireNames, tier);
        public static string ZapName(int tier) => Pick(ZapNames, tier);
        public static string HolyName(int tier) => Pick(HolyNames, tier);
        public static string HookName(int tier) => Pick(HookNames, tier);

        /// <summary>
        /// Tiers are clamped into the row, so negative tiers read as tier 0 and tiers past the end
        /// repeat the last entry.
        /// </summary>
        private static string Pick(string[] row, int tier) =>
            row[Mathf.Clamp(tier, 0, row.Length - 1)];
        public static Color Arc(int tier) => ArcRow[Mathf.Clamp(tier, 0, ArcRow.Length - 1)];
        public static Color Holy(int tier) => HolyRow[Mathf.Clamp(tier, 0, HolyRow.Length - 1)];
        public static Color Steel(int tier) => SteelRow[Mathf.Clamp(tier, 0, SteelRow.Length - 1)];
        public static int Gang(int tier) => GangRow[Mathf.Clamp(tier, 0, GangRow.Length - 1)];
        /// <summary>The barbed familiar, getting a touch bigger with each rank up.</summary>
        public static float HookSize(int tier) => 0.55f + 0.07f * tier;

        /// <summary>The Boil Over payoff: steam, embers, scalding water, and the yard cooking off.</summary>
        public static void BoilOver(Vector3 at, int level, int heat)
        {
            // A zero level means the look is not worn and zero heat means nothing boiled, so
            // either skips every effect.
            if (level <= 0 || heat <= 0) return;
            int tier = Tier(level);
            var look = FireRopeLooks.For(level);
            // Scale starts at 1.0 for one heat and adds 0.4 per extra heat.
            float scale = 0.6f + 0.4f * heat;
            // A column of steam, base to tip, narrower near the top.
            for (int i = 0; i < 2 + tier + heat; i++)
            {
                var bubble = at + Vector3.up * (0.3f + 0.45f * i);
                // Every third puff uses the core colour to band the column.
                Fx.Burst(FxKind.Puff, bubble, i % 3 == 2 ? look.Core : look.Outer,
                    2, 1.4f, Mathf.Max(0.2f, (0.45f + 0.1f * tier - 0.04f * i) * scale), 0.45f, 0.2f);
                Fx.Burst(FxKind.Puff, bubble + Random.insideUnitSphere * 0.3f, Steam,
                    1, 1.2f, 0.4f * scale, 0.8f, 0.2f);
            }
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.3f, NightFishermanKit.Water,
                8 + 4 * heat, 6f, 0.07f, 0.6f, 0.3f);
            Fx.Burst(FxKind.Spark, at + Vector3.up * 0.4f, look.Crack,
                10 + 3 * tier + 4 * heat, 6f, 0.1f, 0.45f, 0.3f);
            Fx.Burst(FxKind.Puff, at + Vector3.up * (1.4f + 0.4f * tier), look.SmokeColor, 2 + heat, 1f, 0.6f, 1f, 0.4f);
            RopeFire.Burst(at + Vector3.up * 0.3f, level, 1f + 0.3f * heat);
            RopeFire.Ring(at + Vector3.up * 0.1f, level, 1.2f + 0.4f * heat);
            Fx.Ring(at + Vector3.up * 0.15f, Steam, 1.6f + 0.4f * heat, 24, 0.5f);
            Sfx.Play(SfxId.Splash, 0.45f, 0.6f, 0.06f);
            Sfx.Play(SfxId.FireballBoom, 0.2f + 0.05f * heat, 1.2f, 0.06f);
            ThirdPersonCamera.Shake(0.03f + 0.01f * tier + 0.01f * heat);
        }

        /// <summary>A water gush at the feet: tide out, foam in, holy light rising, if Bloom II is worn.</summary>
        public static void TidalCrest(Vector3 at, int level, float radius)
        {
            if (level <= 0) return;
            int tier = Tier(level);
            Color holy = Holy(tier);
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.3f, NightFishermanKit.Water,
                18 + 4 * tier, 6f + tier, 0.08f, 0.7f, radius * 0.3f);
            Fx.Ring(at + Vector3.up * 0.15f, Foam, radius * 0.8f, 30, 0.45f);
            Fx.Ring(at + Vector3.up * 0.1f, holy, radius, 36, 0.35f);
            Fx.Burst(FxKind.Spark, at + Vector3.up * 0.5f, holy, 10 + 3 * tier, 5f, 0.1f, 0.5f, 0.4f);
            // The rising beam is only added from tier 4, so the top tiers read as distinct.
            if (tier >= 4) KitchenBeam.Play(at, 0.8f + 0.12f * tier, 5f + tier, holy, 0.5f);
            ThirdPersonCamera.Shake(0.03f + 0.01f * tier);
        }

        /// <summary>Builds the whole hook as children of the pivot, scaled by size, and returns one
        /// root per prong so it can be bent open from outside. Each prong's root sits at the same forward point, so
        /// rotating one about forward swings the whole prong sideways without it losing its place.</summary>
        public static Transform[] BuildHook(Transform pivot, float size, int prongs, Color metal, List<Renderer> parts)
        {
            float w = 0.07f * size;
            Bar(pivot, new Vector3(0f, 0f, -0.42f) * size, new Vector3(0f, 0f, 0.3f) * size, w, metal, parts, "Shank");
            var eye = ModelKit.MeshPart(pivot, ModelKit.Torus, metal, new Vector3(0f, 0f, -0.5f) * size,
                new Vector3(0.18f, 0.6f, 0.18f) * size, new Vector3(0f, 0f, 90f), name: "Eye").GetComponent<Renderer>();
            // Shadows are turned off on the eye as on every bar, so the small hook casts no
            // shadow.
            eye.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            parts?.Add(eye);
            var roots = new Transform[prongs];
            for (int i = 0; i < prongs; i++)
            {
                var spin = ModelKit.Pivot(pivot, "Prong", Vector3.zero, new Vector3(0f, 0f, 120f * i));
                // Each prong root is turned 120 degrees further round the shaft, so three prongs
                // spread evenly; a fourth would overlap the first.
                roots[i] = spin;                                    // bends swing this round the shaft
                // Every prong starts at the shank's tip, 0.3 forward, so rotating a root swings
                // the prong about that shared point.
                var prev = new Vector3(0f, 0f, 0.3f);               // every prong meets the shaft at the same spot
                const int turns = 3;
                for (int t = 1; t <= turns; t++)
                {
                    // u runs from a third of pi to pi over the three steps, tracing a half circle
                    // of radius 0.16 that ends 0.32 up and back at 0.3 forward.
                    float u = t / (float)turns * Mathf.PI;
                    var next = new Vector3(0f, 0.16f * (1f - Mathf.Cos(u)), 0.3f + 0.16f * Mathf.Sin(u));
                    Bar(spin, prev * size, next * size, w * 0.95f, metal, parts, "Bend");
                    prev = next;
                }
                var tip = new Vector3(0f, 0.32f, 0.06f);
                Bar(spin, prev * size, tip * size, w * 0.85f, metal, parts, "Point");
                Bar(spin, tip * size, new Vector3(0f, 0.25f, 0.15f) * size, w * 0.7f, metal, parts, "Barb");
            }
            return roots;
        }

        private static void Bar(Transform parent, Vector3 a, Vector3 b, float width, Color color,
            List<Renderer> parts, string name)
        {
            var bar = ModelKit.Part(parent, PrimitiveType.Cube, color, (a + b) * 0.5f,
                new Vector3(width, width, Vector3.Distance(a, b) + width * 0.5f), name: name);
            // A unit cube's length lies along forward, so turning forward onto b minus a lines the
            // bar up from a to b.
            bar.localRotation = Quaternion.FromToRotation(Vector3.forward, b - a);
            var renderer = bar.GetComponent<Renderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            parts?.Add(renderer);
        }

        /// <summary>Plain and flat until the gold tier, which glows bright so the rarest look reads.</summary>
        public static Material Metal(int tier) => tier >= 5
            ? Prims.GlowMat(Steel(tier)) : Prims.Mat(Steel(tier));
    }
}
