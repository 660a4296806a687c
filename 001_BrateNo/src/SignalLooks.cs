using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The palette, tier names and shared shapes for the Angel and the Saw.
    /// </summary>
    public static class SignalLooks
    {
        /// <summary>Distance of the sign's corners from its centre.</summary>
        public const float CornerRadius = 0.336f;

        /// <summary>How far one mark reaches to another.</summary>
        public const float LinkRange = 4f;

        /// <summary>The held aura weapon, or null when there is no fusion host.</summary>
        public static AuraWeapon Aura =>
            FusionHost.Instance != null ? FusionHost.Instance.Aura : null;

        /// <summary>
        /// Index 0 is empty so each tier 1..5 maps straight to its shout; tier 0 gets no text.
        /// </summary>
        static readonly string[] HolyNames =
            { "", "BLESS THIS CROSSING!", "HOLY GREEN LIGHT!", "DIVINE RIGHT OF WAY!",
              "HEAVEN CAN WAIT!", "PEARLY GATES!" };

        /// <summary>What fires when the Angel fuses: a holy stretch of the street.</summary>
        public static string HolyName(int tier) =>
            HolyNames[Mathf.Clamp(tier, 0, HolyNames.Length - 1)];

        /// <summary>
        /// The Angel's bulb: the signal's light drawn nearer gold with each tier.
        /// </summary>
        public static Color HolyLight(CrossingGuardKit.Signal s, int tier) =>
            Color.Lerp(Light(s), HolyGold, 0.12f + 0.07f * tier);

        /// <summary>The tier for a level, as <see cref="FireRopeLooks"/> reckons it.</summary>
        public static int Tier(int level) => FireRopeLooks.Tier(level);

        /// <summary>
        /// A HolyLight blend of 0.12 + 0.07 × tier reaches 0.47 at tier 5; tiers above 5 are not
        /// clamped, so the blend keeps climbing toward gold, and Color.Lerp clamps it at 1.
        /// </summary>
        public static readonly Color HolyGold = new Color(1f, 0.95f, 0.75f);

        /// <summary>A thin, pale grey haze.</summary>
        public static readonly Color Steam = new Color(0.92f, 0.92f, 0.9f, 0.55f);

        static readonly string[] FireNames =
            { "", "SIMMER DOWN!", "FEELING THE HEAT!", "BOILING POINT!",
              "BLOW THE LID!", "HELL'S CROSSING!" };

        static readonly string[] ZapNames =
            { "", "LIVE WIRE!", "SIGNAL SURGE!", "POWER LINES DOWN!",
              "GRID OVERLOAD!", "THIRD RAIL!" };

        /// <summary>Arc strip, one per tier: Go green at tier 0 to near white at the top.</summary>
        static readonly Color[] ArcRow =
        {
            CrossingGuardKit.GoGreen,
            new Color(0.35f, 1f, 0.45f),
            new Color(0.5f, 1f, 0.55f),
            new Color(0.68f, 1f, 0.72f),
            new Color(0.85f, 1f, 0.88f),
            new Color(0.95f, 1f, 0.95f),
        };

        /// <summary>
        /// Read only by Arc from tier 5 up; the order matches no index and only sets which colours
        /// can be drawn.
        /// </summary>
        static readonly Color[] Lights = { CrossingGuardKit.StopRed, CrossingGuardKit.Amber, CrossingGuardKit.GoGreen };

        public static string FireName(int tier) =>
            FireNames[Mathf.Clamp(tier, 0, FireNames.Length - 1)];

        public static string ZapName(int tier) =>
            ZapNames[Mathf.Clamp(tier, 0, ZapNames.Length - 1)];

        /// <summary>The arc for a tier: solid below the Third Rail, from there a random signal light.</summary>
        public static Color Arc(int tier) => tier >= 5 ? Lights[Random.Range(0, Lights.Length)] : ArcSolid(tier);

        /// <summary>
        /// The tier is clamped into the strip, so tiers past 5 reuse the palest arc.
        /// </summary>
        public static Color ArcSolid(int tier) => ArcRow[Mathf.Clamp(tier, 0, ArcRow.Length - 1)];

        /// <summary>Flame strip, one per tier: Stop red to a paler orange.</summary>
        static readonly Color[] HotRow =
        {
            CrossingGuardKit.StopRed,
            new Color(1f, 0.22f, 0.08f),
            new Color(1f, 0.3f, 0.08f),
            new Color(1f, 0.38f, 0.1f),
            new Color(1f, 0.46f, 0.14f),
            new Color(1f, 0.55f, 0.22f),
        };

        /// <summary>
        /// Out-of-range tiers clamp to the ends, so a negative tier gives Stop red and anything
        /// above 5 the palest orange.
        /// </summary>
        public static Color Hot(int tier) => HotRow[Mathf.Clamp(tier, 0, HotRow.Length - 1)];

        /// <summary>One per type: Stop red, Caution amber, Go green.</summary>
        public static Color Light(CrossingGuardKit.Signal s)
        {
            // Any signal other than Go or Stop falls to Amber, including values added to the enum
            // later.
            switch (s)
            {
                case CrossingGuardKit.Signal.Go: return CrossingGuardKit.GoGreen;
                case CrossingGuardKit.Signal.Stop: return CrossingGuardKit.StopRed;
                default: return CrossingGuardKit.Amber;
            }
        }

        /// <summary>
        /// Corner <paramref name="i"/> of the sign's diamond in world space, pushed out by
        /// <paramref name="grow"/>.
        /// </summary>
        public static Vector3 Corner(Transform sign, int i, float grow = 1f)
        {
            // Corners sit at 22.5° plus 45° per index, so i = 0..7 traces eight points around the
            // sign; any other i wraps around the same circle.
            float a = (22.5f + 45f * i) * Mathf.Deg2Rad;
            return sign.TransformPoint(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * (CornerRadius * grow));
        }

        public static OrbitWeapon Blades =>
            FusionHost.Instance != null ? FusionHost.Instance.Blades : null;

        /// <summary>The mark's light changing hands: a spark burst and an arc down to the enemy.</summary>
        public static void MarkFlash(Enemy e, int tier)
        {
            // 0.3 above the enemy's top places the burst just over its head; the arc then starts
            // 0.35 higher and drops to the enemy's position.
            Vector3 c = e.Position + Vector3.up * (e.HalfHeight + 0.3f);
            using (AttackFx.Begin())
            {
                // The spark count grows by one per tier: 4 at tier 0, 9 at tier 5.
                Fx.Burst(FxKind.Spark, c, ArcSolid(tier), 4 + tier, 2.2f, 0.06f, 0.25f, 0.1f);
                ZapArc.Play(c + Vector3.up * 0.35f, e.Position, Arc(tier), 0.12f, 0.03f + 0.008f * tier);
            }
        }

        /// <summary>The mark's own crackle, with arcs from tier 2 and a link to the previous mark from tier 3.</summary>
        public static void MarkedCrackle(Enemy e, Enemy prev, int tier)
        {
            Vector3 c = e.Position + Vector3.up * (e.HalfHeight + 0.3f);
            // Picked once so the burst and every arc in this call share one colour, even when tier
            // 5 draws it at random.
            Color col = Arc(tier);
            using (AttackFx.Begin())
            {
                Fx.Burst(FxKind.Spark, c, col, 1, 1.5f, 0.05f, 0.2f, 0.1f);
                // Half of tier 2+ crackles add a short stray arc, its reach growing from 0.4 at
                // tier 2 to 0.55 at tier 5.
                if (tier >= 2 && Random.value < 0.5f)
                    ZapArc.Play(c, c + Random.onUnitSphere * (0.3f + 0.05f * tier), col, 0.07f, 0.02f + 0.006f * tier);
                // 16 is LinkRange squared (4 × 4), so the link arc only fires when the previous
                // mark is within LinkRange; change both together.
                if (tier >= 3 && prev != null && prev.IsAlive && (prev.Position - e.Position).sqrMagnitude <= 16f
                    && Random.value < 0.35f + 0.1f * tier)
                    ZapArc.Play(c, prev.Position + Vector3.up * (prev.HalfHeight + 0.3f), col, 0.1f,
                        0.025f + 0.006f * tier);
            }
        }

        /// <summary>Every killing bulb, full shock or a lesser pop.</summary>
        public static void StrikeFlash(Enemy e, int tier, bool full)
        {
            Vector3 c = e.Position;
            Color col = ArcSolid(tier);
            using (AttackFx.Begin())
            {
                // The spark count is 5 + 2 × tier, so 15 at tier 5; the spread follows the enemy's
                // radius.
                Fx.Burst(FxKind.Spark, c, col, 5 + 2 * tier, 4f, 0.08f, 0.25f, e.Radius * 0.5f);
                // The ring sits just above the feet; its radius grows 0.1 per tier from 0.8 at
                // tier 2.
                if (tier >= 2)
                    Fx.Ring(e.FeetPosition + Vector3.up * 0.1f, col, 0.6f + 0.1f * tier, 12 + 2 * tier, 0.2f);
                // Arc is used here rather than ArcSolid, so at tier 5 and above the falling bolt
                // takes a random signal light while the sparks and ring stay solid.
                if (tier >= 4 && full) ZapArc.Play(c + Vector3.up * 2.2f, c, Arc(tier), 0.12f, 0.06f);
            }
        }

        /// <summary>
        /// Rubber on the road: near-black skid marks.
        /// </summary>
        public static readonly Color Rubber = new Color(0.07f, 0.07f, 0.08f);

        /// <summary>Tyre smoke: a translucent grey.</summary>
        public static readonly Color TyreSmoke = new Color(0.55f, 0.55f, 0.58f, 0.55f);

        /// <summary>Tyre sparks when it grips: a pale gold.</summary>
        public static readonly Color SkidSpark = new Color(1f, 0.8f, 0.35f);

        static readonly string[] WheelNames =
            { "", "SKID MARKS!", "BURNOUT!", "DOUGHNUTS!", "DRAG RACE!", "CHROME SPINNERS!" };

        /// <summary>The Saw's wheel colours.</summary>
        public static readonly Color Chrome = new Color(0.85f, 0.92f, 1f);
        /// <summary>
        /// Used for the spokes only from tier 5; Chrome only at tier 4.
        /// </summary>
        public static readonly Color Gold = new Color(1f, 0.82f, 0.35f);

        /// <summary>Brake rotor strip, one per tier: dull heat to white-hot.</summary>
        static readonly Color[] BrakeRow =
        {
            new Color(0.45f, 0.08f, 0.04f),
            new Color(0.45f, 0.08f, 0.04f),
            new Color(1f, 0.28f, 0.06f),
            new Color(1f, 0.42f, 0.1f),
            new Color(1f, 0.6f, 0.2f),
            new Color(1f, 0.85f, 0.55f),
        };

        /// <summary>
        /// Clamped like the other name tables; tier 0 and below give the empty name.
        /// </summary>
        public static string WheelName(int tier) =>
            WheelNames[Mathf.Clamp(tier, 0, WheelNames.Length - 1)];

        /// <summary>The rotor's glow for a tier, from dull heat at k = 0 to the tier's colour at k = 1.</summary>
        public static Color BrakeGlow(int tier, float k) =>
            Color.Lerp(BrakeRow[0], BrakeRow[Mathf.Clamp(tier, 0, BrakeRow.Length - 1)], k);

        /// <summary>The spokes: warm white below tier 4, chrome at tier 4, gold from tier 5.</summary>
        public static Color SpokeColor(int tier) =>
            tier >= 5 ? Gold : (tier >= 4 ? Chrome : new Color(1f, 0.95f, 0.8f));
    }
}
