using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The holy rope's look: gold thread with a glowing sheath, halos over the balls, light rays at
    /// the higher levels, and wings and drifting feathers at the top. While a hover-ring is marked
    /// with <see cref="Within"/>, everything inside it shines brighter and everything outside dimmer.
    /// Cues: <see cref="Burst"/>, <see cref="Ring"/> and <see cref="Cinch"/>.
    /// </summary>
    public sealed class RopeHalo : RopeOverlay
    {
        /// <summary>
        /// Used both as the fade-in time for new overlays and as the duration handed to Fx.Ring.
        /// </summary>
        const float CatchTime = 0.22f;   // fade-in of a newly laid overlay
        const int MaxFeathers = 12;
        /// <summary>Render queue of the overlay material.</summary>
        internal const int Queue = 3002;

        /// <summary>
        /// Atlas and material are shared by every halo and rebuilt lazily after ResetStatics.
        /// </summary>
        static Texture2D atlas;
        static Material material;
        static UnityEngine.Vector3 ringAt;
        static float ringRadius;
        /// <summary>
        /// Starts far enough back that no ring counts as active on the first frames.
        /// </summary>
        static int ringFrame = -10;
        static float nextColumn, nextDing;

        struct Feather
        {
            public Vector3 Pos, Vel;
            public float Age, Life, Spin, Turn, Size;
        }

        readonly HaloPainter painter = new HaloPainter();
        readonly List<Feather> feathers = new List<Feather>(MaxFeathers);
        HolyRopeLook look;
        RopeFire fire;            // sibling fire overlay on the same object
        bool burning, ring;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { atlas = null; material = null; ringFrame = -10; nextColumn = nextDing = 0f; }

        /// <summary>
        /// Reuses an existing halo so repeated calls never stack components.
        /// </summary>
        public static RopeHalo On(Component c)
        {
            var halo = c.GetComponent<RopeHalo>();
            return halo != null ? halo : c.gameObject.AddComponent<RopeHalo>();
        }
        public RopeHalo Cord(LineRenderer line, bool whole = false, float scale = 1f)
        { AddCord(line, whole, scale); return this; }
        public RopeHalo Ball(Transform ball, float radius, float scale = 1f)
        { AddBall(ball, radius, scale); return this; }

        protected override void Awake()
        {
            base.Awake();
            // Fire is read once here, so a RopeFire added later is not seen.
            fire = GetComponent<RopeFire>();
        }

        /// <summary>Marks a hover-ring at <paramref name="centre"/> for this frame; it stays active
        /// for as long as it is renewed every frame.</summary>
        public static void Within(Vector3 centre, float radius)
        {
            ringAt = centre;
            ringRadius = radius;
            // Only the last caller in a frame wins; one hover-ring at a time.
            ringFrame = Time.frameCount;
        }

        protected override RopeOverlayPainter Painter => painter;
        protected override Material Mat
        {
            get
            {
                if (material) return material;
                if (!atlas) atlas = MakeAtlas("Rope Halo", HaloPainter.Paint(), HaloPainter.AtlasRows);
                return material = MakeMaterial("Rope Halo", atlas, Queue);
            }
        }

        protected override void Look()
        {
            look = HolyRopeLooks.For(Level);
            burning = fire && fire.Level > 0;
            // Counting one frame of slack keeps the ring alive regardless of whether Within runs
            // before or after this overlay's update.
            ring = Time.frameCount - ringFrame <= 1;
        }

        protected override void LayCord(Strand s, float fade, float dt)
        {
            painter.Cord(in look, s.Whole, s.Scale, fade, Smooth(0f, CatchTime, age),
                         burning, ring, ringAt, ringRadius);
            float lit = painter.Lit;

            // Nothing is shed while paused or when the cord is barely lit.
            if (dt <= 0f || lit < 0.05f) return;
            // Caps bound the backlog, so a long stall emits at most three motes at once rather
            // than a flood.
            s.Shed = Mathf.Min(s.Shed + look.Motes * lit * dt, 3f);
            s.Shed2 = Mathf.Min(s.Shed2 + look.Sparkles * lit * dt, 3f);
            s.Shed3 = Mathf.Min(s.Shed3 + look.Feathers * lit * dt, 2f);
            var shimmer = Color.Lerp(look.Thread, Color.white, 0.5f);

            while (s.Shed >= 1f) { s.Shed -= 1f;
                // When no spot is found the remaining count is kept for the next frame.
                if (!painter.Spot(Random.value, Random.value, out var p, out var n)) break;
                Fx.Burst(FxKind.Puff, p + n * 0.04f, look.Sheath, 1, 0.3f, 0.04f + 0.008f * Level, 1.1f, 0.03f);
            }
            while (s.Shed2 >= 1f) { s.Shed2 -= 1f;
                if (!painter.Spot(Random.value, Random.value, out var p, out var n)) break;
                Fx.Burst(FxKind.Spark, p, shimmer, 1, 0.5f, 0.05f + 0.008f * Level, 0.35f, 0.04f);
            }
            // Feathers carry their own flutter and path; bounded so a long level never piles them up.
            while (s.Shed3 >= 1f) { s.Shed3 -= 1f;
                if (feathers.Count >= MaxFeathers || !painter.Spot(Random.value, Random.value, out var p, out var n)) break;
                feathers.Add(new Feather {
                    Pos = p, Vel = n * 0.5f + Random.insideUnitSphere * 0.4f,
                    Life = Random.Range(0.9f, 1.4f), Spin = Random.value * Mathf.PI * 2f,
                    Turn = Random.Range(-2.5f, 2.5f), Size = Random.Range(0.16f, 0.24f),
                });
            }
        }

        protected override void LayBall(Strand s, Vector3 c, float r, float dt)
        {
            painter.Ball(in look, c, r, s.Scale, HaloPainter.Shine(c, ring, ringAt, ringRadius),
                         Smooth(0f, CatchTime, age));
            if (dt <= 0f) return;
            // Larger balls shed more: radius 0.6 at scale 1 and Motes 1 gives one puff per second.
            s.Shed = Mathf.Min(s.Shed + look.Motes * (0.4f + r) * s.Scale * dt, 2f);
            while (s.Shed >= 1f)
            {
                s.Shed -= 1f;
                Fx.Burst(FxKind.Puff, c + Random.insideUnitSphere * r, look.Sheath,
                         1, 0.3f, 0.04f + 0.008f * Level, 1f, 0.02f);
            }
        }

        protected override void Extras(float dt)
        {
            // Walked backwards so RemoveAt does not skip the next feather.
            for (int i = feathers.Count - 1; i >= 0; i--)
            {
                var f = feathers[i];
                if ((f.Age += dt) >= f.Life) { feathers.RemoveAt(i); continue; }

                // Glides, side to side, and turns — the whole point of a feather.
                f.Vel = Vector3.Lerp(f.Vel, new Vector3(Mathf.Sin(f.Age * 4f + f.Spin) * 0.6f, -0.35f, 0f),
                                     1f - Mathf.Exp(-dt * 2.5f));
                f.Pos += f.Vel * dt;
                f.Spin += f.Turn * dt;
                // Feather is a struct, so the changed copy must be written back.
                feathers[i] = f;

                float u = f.Age / f.Life;
                // Alpha rises over the first 15% of life then falls away to zero at its end.
                painter.Feather(f.Pos, f.Size, f.Spin, look.Core, Smooth(0f, 0.15f, u) * (1f - u) * 1.2f);
            }
        }

        // ── Cues, timed to their moments ───────────────────────────────────

        /// <summary>Sparks and a puff at the point, a ring from tier 2, a light column at the
        /// column levels, and a ding — column and ding each rate-limited.</summary>
        public static void Burst(Vector3 at, int level, float scale = 1f)
        {
            // Level 0 or below means no holy rope, so no cue at all.
            if (level <= 0) return;
            HolyRopeLook lk = HolyRopeLooks.For(level);
            int tier = HolyRopeLooks.Tier(level);
            float s = lk.Burst * scale;
            var gold = Color.Lerp(lk.Thread, Color.white, 0.35f);

            Fx.Burst(FxKind.Spark, at, gold, 5 + Mathf.RoundToInt(6 * s), 3f + 2f * s,
                     0.07f + 0.03f * s, 0.35f, 0.08f);
            Fx.Burst(FxKind.Puff, at, lk.Sheath, 1 + Mathf.RoundToInt(2 * s), 0.8f, 0.2f + 0.15f * s,
                     0.25f, 0.05f);
            // Ring point count borrows MaxFeathers: 12 + 2 * tier.
            if (tier >= 2) Fx.Ring(at, lk.Thread, 0.4f + 0.3f * s, MaxFeathers + 2 * tier, 0.16f);

            // Rapid bursts share one column per 0.12 seconds and one ding per 0.15 seconds across
            // all ropes.
            if (lk.Column && Time.time >= nextColumn)
            {
                nextColumn = Time.time + 0.12f;
                KitchenBeam.Play(Ground(at), 0.4f + 0.08f * tier, 4f + tier, lk.Core, 0.4f);
            }

            if (Time.time >= nextDing)
            {
                nextDing = Time.time + 0.15f;
                Sfx.Play(SfxId.Ding, 0.04f + 0.01f * tier, 1.9f, 0.1f);
            }
        }

        /// <summary>A ring in the rope's gold at the point, with sparks scattered around it.</summary>
        public static void Ring(Vector3 at, int level, float radius)
        {
            if (level <= 0) return;
            HolyRopeLook lk = HolyRopeLooks.For(level);
            Fx.Ring(at, lk.Thread, radius, 18 + 2 * level, CatchTime);
            Fx.Burst(FxKind.Spark, at, Color.Lerp(lk.Thread, Color.white, 0.4f),
                     4 + 2 * HolyRopeLooks.Tier(level), 2f, 0.08f, 0.4f, radius * 0.4f);
        }

        /// <summary>A ring, a larger burst, and at the column levels a wider light column from
        /// the ground.</summary>
        public static void Cinch(Vector3 centre, int level, float radius)
        {
            if (level <= 0) return;
            HolyRopeLook lk = HolyRopeLooks.For(level);
            int tier = HolyRopeLooks.Tier(level);
            Ring(centre, level, radius);
            // Burst applies its own column and ding limits, so Cinch's own column below still
            // plays even when Burst's is held back.
            Burst(centre, level, 1.2f);
            if (lk.Column)
                KitchenBeam.Play(Ground(centre), 0.9f + 0.1f * tier, 6f + tier, lk.Core, 0.5f);
        }

        /// <summary>
        /// Looks for ground from half a unit above the point; with none found it drops 0.9 so the
        /// column still starts below it.
        /// </summary>
        static Vector3 Ground(Vector3 p)
            => World.TryGround(p, p.y + 0.5f, out float gy) ? new Vector3(p.x, gy, p.z)
                                                            : p + Vector3.down * 0.9f;   // empty air: a shade lower
    }
}
