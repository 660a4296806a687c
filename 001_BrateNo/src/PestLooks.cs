/*
 * Spawns short-lived visual and sound effects for pest kills, plus a pooled toss-die indicator.
 * TossedDie.Toss takes a die from a lazily built pool and resets its state. Update then flies the
 * die on an arc, lands it once with a puff and click, lets it linger, shrinks it, and releases it
 * back to the pool. PestLooks turns a level into a tier, and a tier into names and colours through
 * clamped table lookups. Its effect methods build each effect from Fx, RopeFire, ZapArc and Sfx
 * calls whose counts and sizes grow with the tier.
 */
using UnityEngine;

namespace BrateNo
{
    // A tossed die indicator — ivory cube with pips — that arcs in, lands,
    // then shrinks away. Pooled under the world root.
    public class TossedDie : MonoBehaviour
    {
        const float Size = 0.14f;   // die edge length, m — small and light
        const float Rest = 1.4f;    // landed dice linger briefly…
        const float Shrink = 0.3f;  // …then shrink away
        const float Hop = 0.9f;     // peak arc height, m

        static readonly Color Ivory = new Color(0.96f, 0.95f, 0.9f);
        static readonly Color Pip = new Color(0.08f, 0.08f, 0.1f);
        /// <summary>
        /// Shared by every die and built on the first Toss, with Create as the factory for new
        /// instances.
        /// </summary>
        static ComponentPool<TossedDie> pool;

        Vector3 from;
        Vector3 to;
        Vector3 axis;
        float flight;
        float t;
        bool landed;

        /// <summary>
        /// Runs when play starts, before the scene loads, so a pool left over from an earlier play
        /// session (holding destroyed objects when domain reload is skipped) is rebuilt instead of
        /// reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => pool = null;

        public static void Toss(Vector3 from, Vector3 to, float flight)
        {
            // Every per-flight field is reset below because a pooled die still carries the values
            // and scale from its previous toss.
            pool ??= new ComponentPool<TossedDie>(Create);
            var die = pool.Get();
            die.from = from;
            // The cube is centred on its transform, so lifting the target by half the 0.14 m edge
            // (0.07 m) makes it sit on the spot instead of sinking into it.
            die.to = to + Vector3.up * (Size * 0.5f); // rests half-size above the spot
            // The floor keeps Update's t / flight division away from zero; a requested flight of 0
            // becomes 0.1 s.
            die.flight = Mathf.Max(0.1f, flight);
            die.t = 0f;
            die.landed = false;
            die.axis = Random.onUnitSphere;
            die.transform.position = from;
            die.transform.rotation = Random.rotation;
            // The previous life ended with the scale shrunk toward zero, so it must be restored
            // here.
            die.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Builds an ivory cube with dark pip slabs on three faces: one pip on top (+y), two on the
        /// +z face, three along a diagonal of the +x face.
        /// </summary>
        static TossedDie Create()
        {
            var go = new GameObject("Die");
            go.transform.SetParent(World.Root, false);
            var die = go.AddComponent<TossedDie>();
            ModelKit.Part(go.transform, PrimitiveType.Cube, Ivory, Vector3.zero, Vector3.one * Size);
            // With a 0.14 m edge: d is about 0.031 m pip width, p = 0.07 m reaches a face, o =
            // 0.035 m offsets pips from the face centre, and h is a 0.01 m thickness.
            const float d = Size * 0.22f;
            const float p = Size * 0.5f;
            const float o = Size * 0.25f;
            const float h = 0.01f;
            ModelKit.Part(go.transform, PrimitiveType.Cube, Pip, new Vector3(0f, p, 0f), new Vector3(d, h, d),
                default, false, "Pip");
            ModelKit.Part(go.transform, PrimitiveType.Cube, Pip, new Vector3(-o, o, p), new Vector3(d, d, h),
                default, false, "Pip");
            ModelKit.Part(go.transform, PrimitiveType.Cube, Pip, new Vector3(o, -o, p), new Vector3(d, d, h),
                default, false, "Pip");
            for (var side = -1; side <= 1; side++)
                ModelKit.Part(go.transform, PrimitiveType.Cube, Pip, new Vector3(p, side * o, -side * o),
                    new Vector3(h, d, d), default, false, "Pip");
            // The die starts inactive; it only appears once the pool hands it out through Toss.
            go.SetActive(false);
            return die;
        }

        void Update()
        {
            var dt = Time.deltaTime;
            // deltaTime is zero while time is paused, so the die freezes instead of advancing.
            if (dt <= 0f) return; // pause
            t += dt;
            if (t < flight)
            {
                // u runs from 0 to just under 1 across the flight.
                var u = t / flight;
                // 4u(1-u) is 0 at both ends and 1 at u = 0.5, so the die leaves from `from`, peaks
                // 0.9 m above the straight line at mid-flight, and meets `to` exactly.
                transform.position = Vector3.Lerp(from, to, u) + Vector3.up * (Hop * 4f * u * (1f - u));
                // Spins at 900 degrees per second about the random axis chosen in Toss.
                transform.Rotate(axis, 900f * dt, Space.World);
                return;
            }
            if (!landed)
            {
                // One-shot landing touch: settle flat on a random face.
                landed = true;
                transform.position = to;
                // A pitch in whole multiples of 90 degrees puts a face flat on the ground, and the
                // random yaw varies its heading.
                transform.rotation = Quaternion.Euler(90f * Random.Range(0, 4), Random.Range(0f, 360f), 0f);
                Fx.Burst(FxKind.Puff, to, new Color(0.7f, 0.65f, 0.55f, 0.7f), 2, 0.8f, 0.15f,
                    Shrink, 0.02f);
                Sfx.Play(SfxId.Click, Shrink, 0.7f);
            }
            // The whole life is flight + Rest. With flight 0.5, at t = 1.75 left is 0.15, so the
            // scale is 0.5; at t = 1.9 the die is released.
            var left = flight + Rest - t;
            // Because Rest (1.4) exceeds Shrink (0.3), the die sits at full size for 1.1 s before
            // shrinking.
            if (left < Shrink)
                transform.localScale = Vector3.one * Mathf.Max(0f, left / Shrink);
            // After release the die keeps its old fields until the next Toss overwrites them.
            if (left <= 0f) pool.Release(this);
        }
    }

    /// <summary>
    /// Static effect recipes for pest weapons; each method scales burst counts, sizes and heights
    /// by tier.
    /// </summary>
    public static class PestLooks
    {
        // Upgrade tier for a level, shared with the fire rope.
        public static int Tier(int level) => FireRopeLooks.Tier(level);

        /// <summary>
        /// Index 0 is tier 0 and holds an empty name; each row covers tiers 0 to 5.
        /// </summary>
        static readonly string[] FireNames = { "", "FIREBUGS!", "BURN 'EM OUT!", "SCORCHED EARTH!", "INCINERATOR!", "HELLBUGS!" };
        static readonly string[] ZapNames = { "", "BUG ZAPPER!", "ZZZT!", "BLACKLIGHT!", "FRY 'EM ALL!", "ULTRAVIOLET!" };
        static readonly string[] HazmatNames = { "", "QUARANTINE!", "CONTAINMENT!", "HAZMAT!", "LOCKDOWN!", "BIOHAZARD 5!" };
        static readonly string[] BeetleNames = { "", "GROUND BEETLES!", "STAG BEETLES!", "RHINO BEETLES!", "JEWEL BEETLES!", "GOLDEN STAGS!" };

        public static string FireName(int tier) => Pick(FireNames, tier);
        public static string ZapName(int tier) => Pick(ZapNames, tier);
        public static string HazmatName(int tier) => Pick(HazmatNames, tier);
        public static string BeetleName(int tier) => Pick(BeetleNames, tier);

        /// <summary>
        /// Out-of-range tiers clamp to the table ends: tier 7 gives index 5, and tier -1 gives
        /// index 0.
        /// </summary>
        static string Pick(string[] row, int tier) => row[Mathf.Clamp(tier, 0, row.Length - 1)];

        static readonly Color[] UVRow =
        {
            new(0.65f, 0.35f, 1f), new(0.6f, 0.3f, 1f), new(0.68f, 0.4f, 1f),
            new(0.76f, 0.54f, 1f), new(0.86f, 0.72f, 1f), new(0.78f, 0.9f, 1f),
        };

        // Arc/glow color for a tier (0..5) — violet at the base level to
        // near-white at the top tier.
        public static Color UV(int tier) => UVRow[Mathf.Clamp(tier, 0, UVRow.Length - 1)];

        public static readonly Color HazardYellow = new(1f, 0.84f, 0.12f);
        public static readonly Color Decon = new(0.86f, 1f, 0.86f, 0.45f);   // green-white mist
        public static readonly Color Beacon = new(1f, 0.55f, 0.1f);
        public static readonly Color Medic = new(0.35f, 1f, 0.45f);
        public static readonly Color Charred = new(0.1f, 0.08f, 0.06f);       // soot/ash chunks
        public static readonly Color Fried = new(0.08f, 0.07f, 0.09f);        // zapped husks
        public static readonly Color Shells = new(0.3f, 0.2f, 0.1f);         // smashed beetles
        static readonly Color ZapSmoke = new(0.35f, 0.33f, 0.4f, 0.45f);

        // Fireball impact. light = distant/quiet instance: rope fire only,
        // no sound or extra puffs.
        public static void Fireball(Vector3 c, float r, int level, Vector3 feet, bool light)
        {
            // The rope fire burst and ring are always drawn; everything after the light check is
            // skipped for quiet instances.
            var look = FireRopeLooks.For(level);
            var tier = Tier(level);
            // Burst scale grows with radius: r = 2 gives 1.5. The ring sits at the feet at 85% of
            // the radius.
            RopeFire.Burst(c, level, 1f + r * 0.25f);
            RopeFire.Ring(feet, level, r * 0.85f);
            if (light) return;
            Sfx.Play(SfxId.FireballBoom, 0.1f + 0.03f * tier, Random.Range(1.15f, 1.45f));
            Fx.Burst(FxKind.Puff, c, look.Outer, 4 + 2 * tier, 2f + 0.5f * r, 0.35f + 0.08f * tier, 0.4f, r * 0.25f);
            Fx.Burst(FxKind.Puff, c + Vector3.up * 0.2f, look.Core, 2 + tier, 1.2f, 0.3f + 0.06f * tier, 0.3f, r * 0.15f);
            // Stacks 1 + tier puffs 0.45 m apart, alternating outer and core colours, each 0.05
            // smaller than the last but never below 0.2. At tier 2, puffs sit at 0.4, 0.85 and 1.3
            // m, and the smoke cap at 1.9 m sits just above the top one.
            for (var i = 0; i < 1 + tier; i++)
                Fx.Burst(FxKind.Puff, c + Vector3.up * (0.4f + 0.45f * i), i % 2 == 0 ? look.Outer : look.Core,
                    2, 1f, Mathf.Max(0.2f, 0.45f + 0.08f * tier - 0.05f * i), 0.45f, 0.2f);
            Fx.Burst(FxKind.Puff, c + Vector3.up * (1f + 0.45f * tier), look.SmokeColor, 2 + tier, 0.8f,
                0.5f + 0.1f * tier, 0.9f, 0.3f);
            Fx.Burst(FxKind.Debris, c, Charred, 6, 4f, 0.07f, 0.6f, 0.2f);
        }

        // Nest burst: fire column, ring, sparks and shell debris.
        public static void Nest(Vector3 nest, int level)
        {
            // Unlike Fireball there is no quiet mode, so both sounds always play.
            var look = FireRopeLooks.For(level);
            var tier = Tier(level);
            // A column of 3 + tier puffs starting 0.3 m up, spaced 0.42 m apart; the smoke at 1.4
            // + 0.4·tier m sits above its top.
            for (var i = 0; i < 3 + tier; i++)
                Fx.Burst(FxKind.Puff, nest + Vector3.up * (0.3f + 0.42f * i), i % 2 == 0 ? look.Outer : look.Core,
                    3, 1.4f, Mathf.Max(0.2f, 0.5f + 0.1f * tier - 0.05f * i), 0.45f, 0.22f);
            RopeFire.Burst(nest + Vector3.up * 0.3f, level, 1.4f);
            // The ring is dropped 0.6 m below the nest and widens 0.25 m per tier.
            RopeFire.Ring(nest + Vector3.down * 0.6f, level, 1.2f + 0.25f * tier);
            Fx.Burst(FxKind.Spark, nest + Vector3.up * 0.3f, look.Crack, 10 + 3 * tier, 5f, 0.1f, 0.4f, 0.3f);
            Fx.Burst(FxKind.Debris, nest + Vector3.up * 0.2f, Shells, 6 + tier, 3.5f, 0.07f, 0.5f, 0.2f);
            Fx.Burst(FxKind.Puff, nest + Vector3.up * (1.4f + 0.4f * tier), look.SmokeColor, 3, 0.8f, 0.6f,
                1f, 0.3f);
            Sfx.Play(SfxId.FireballBoom, 0.28f, 1.25f);
            Sfx.Play(SfxId.Skitter, 0.35f, 0.8f);
        }

        // UV pop where one burst struck `c` (blast radius r): a shower of arcs
        // toward the radius; the one that hits also carries the crackle, shards
        // and fried husks that mark the pest. Miss-only pops stay quiet.
        public static void ZapPop(Vector3 c, float r, int tier, bool struck)
        {
            var uv = UV(tier);
            // Integer division halves misses: tier 5 gives 8 arcs on a strike but only 3 on a
            // miss.
            var arcs = (struck ? 3 + tier : 1 + tier / 2);
            for (var i = 0; i < arcs; i++)
            {
                // The normalized circle point is a horizontal direction, scaled to 45–100% of the
                // radius.
                var dir = Random.insideUnitCircle.normalized * r * Random.Range(0.45f, 1f);
                // A vertical offset between -0.6 and 0.2 makes most arcs slant downward from the
                // centre.
                ZapArc.Play(c, c + new Vector3(dir.x, Random.Range(-0.6f, 0.2f), dir.y), uv, 0.1f + 0.02f * tier,
                    0.03f + 0.01f * tier);
            }
            Fx.Burst(FxKind.Spark, c, uv, (struck ? 8 : 3) + 2 * tier, 5f, 0.07f, 0.25f, 0.2f);
            // Misses stop after the sparks, with no sound, debris or smoke.
            if (!struck) return;
            Sfx.Play(SfxId.Zap, 0.28f, Random.Range(1.2f, 1.6f));
            Fx.Burst(FxKind.Spark, c, Color.white, 4, 3f, 0.14f, 0.12f, 0.1f);
            Fx.Burst(FxKind.Debris, c, Fried, 6, 3.5f, 0.06f, 0.5f, 0.2f);
            Fx.Burst(FxKind.Puff, c + Vector3.up * 0.3f, ZapSmoke, 2, 0.6f, 0.4f, 0.7f, 0.2f);
        }

        // Ground-zone containment: ring at `feet`, toxic mist rising with the tier.
        public static void Contained(Vector3 c, float r, int tier, Vector3 feet)
        {
            var toxic = ExterminatorKit.Toxic;
            // Keeps the toxic hue but forces 60% alpha for the mist puffs.
            var mist = new Color(toxic.r, toxic.g, toxic.b, 0.6f);
            var puffs = 2 + tier;
            // Puffs rise 0.35 m apart, alternating toxic mist and Decon.
            for (var i = 0; i < puffs; i++)
                Fx.Burst(FxKind.Puff, c + Vector3.up * (0.2f + 0.35f * i), i % 2 == 0 ? mist : Decon,
                    2, 0.5f, 0.35f + 0.05f * tier, 0.7f, 0.15f);
            Fx.Ring(feet, HazardYellow, r * 0.45f, 16 + 2 * tier, 0.25f);
            Fx.Burst(FxKind.Debris, c, new Color(0.1f, 0.1f, 0.08f), 6, 2.5f, 0.06f, 0.5f, 0.1f);
            // From tier 3 up, sparks appear at 0.5 + 0.35·puffs m, which is 0.65 m above the top
            // puff at 0.2 + 0.35·(puffs - 1).
            if (tier >= 3)
                Fx.Burst(FxKind.Spark, c + Vector3.up * (0.5f + 0.35f * puffs), HazardYellow,
                    4 + tier, 2f, 0.08f, 0.3f, 0.1f);
        }

        // Gas Fire fallout: rope fire burst and ring, then fire and smoke puffs.
        public static void GasFire(Vector3 c, float radius, int level, bool light)
        {
            // Follows the same shape as Fireball: rope fire always, extra puffs only when light is
            // false.
            var look = FireRopeLooks.For(level);
            var tier = Tier(level);
            RopeFire.Burst(c, level, 1f + 0.4f * radius);
            // The ring is set 0.5 m below the centre, at the full cloud radius.
            RopeFire.Ring(c + Vector3.down * 0.5f, level, radius);
            if (light) return;
            Fx.Burst(FxKind.Puff, c, look.Outer, 5 + 2 * tier, 1.5f + radius, 0.4f + 0.1f * tier, 0.45f, radius * 0.5f);
            Fx.Burst(FxKind.Puff, c + Vector3.up * 0.3f, look.Core, 2 + tier, 1f, 0.35f + 0.06f * tier, 0.3f, radius * 0.3f);
            Fx.Burst(FxKind.Puff, c + Vector3.up * (0.8f + 0.3f * tier), look.SmokeColor, 3 + tier, 0.7f,
                0.6f + 0.1f * tier, 1f, radius * 0.4f);
        }

        // A zap aftershock inside a Gas Fire cloud.
        public static void GasZap(Vector3 c, float radius, int tier)
        {
            var uv = UV(tier);
            // Draws 3 + tier arcs, each starting within 60% of the radius and ending anywhere
            // inside the full radius, so arcs cross the cloud in random directions.
            for (var i = 0; i < 3 + tier; i++)
            {
                var p = c + Random.insideUnitSphere * radius * 0.6f;
                var to = c + Random.insideUnitSphere * radius;
                ZapArc.Play(p, to, uv, 0.14f + 0.02f * tier, 0.04f + 0.01f * tier);
            }
            Fx.Burst(FxKind.Spark, c, uv, 8 + 2 * tier, 5f, 0.08f, 0.3f, radius * 0.5f);
        }
    }
}
