/*
 * Puts electric effects on a rope. Each instance asks its own ShockPainter to draw lightning along
 * every registered cord and around every ball. It sheds spark particles and short, mostly downward
 * leaping bolts, and ages those leaps in Extras. The static Burst, Ring and Cinch calls turn a
 * point into particle bursts, a ring effect, a throttled zap sound and short bolts. Those bolts go
 * to RopeShockFlash, which ages them in per-host lists and draws them each LateUpdate as one
 * dynamic mesh. That mesh uses the material RopeShock builds lazily from the painter's atlas. Ring
 * surveys the ground before OnRing reads heights from that survey, so Cinch calls Ring before
 * anything that uses OnRing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Shock Interrupt: electricity on the rope.
    ///
    /// Lightning along the rope's cords and around its balls, with sparks and
    /// short leaping bolts shed while it is lit. The static Burst, Ring and Cinch
    /// calls fire one-off effects at a point; what each level looks like is in
    /// ShockRopeLooks.
    /// </summary>
    public sealed class RopeShock : RopeOverlay
    {
        /// <summary>
        /// Seconds over which Smooth(0, CatchTime, age) ramps the painter's front from 0 to 1,
        /// which drives the cord's travelling pinch and the ball fade-in.
        /// </summary>
        private const float CatchTime = 0.14f;
        /// <summary>
        /// Cap on live leaps per instance; once reached, LayCord stops adding, and the unit already
        /// taken from Shed2 on that pass is dropped.
        /// </summary>
        private const int MaxLeaps = 8;
        /// <summary>
        /// Render queue handed to MakeMaterial for the shared material.
        /// </summary>
        internal const int Queue = 3003;

        private readonly ShockPainter painter = new ShockPainter();
        private readonly List<Leap> leaps = new List<Leap>(MaxLeaps);
        /// <summary>
        /// Shared scratch for Ring: Survey fills it and OnRing reads it, so OnRing results only fit
        /// the centre and radius of the last Survey.
        /// </summary>
        private static readonly GroundRing ringGround = new GroundRing();

        private struct Leap
        {
            public Vector3 From, To;
            public float Age, Life;
            public int Key;
        }

        private static Texture2D atlas;
        private static Material material;
        private ShockRopeLook look;

        // Clears the cached atlas, material and crackle timer when play starts
        // without a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            atlas = null;
            material = null;
            nextCrackle = 0f;
        }

        // ---- factory -------------------------------------------------------

        public static RopeShock On(Component c)
        {
            // Reuses an existing component, so repeated On calls on one object keep a single
            // RopeShock.
            RopeShock auto = c.GetComponent<RopeShock>();
            return auto != null ? auto : c.gameObject.AddComponent<RopeShock>();
        }

        /// <summary>
        /// Returns this so Cord and Ball registrations can be chained after On.
        /// </summary>
        public RopeShock Cord(LineRenderer line, bool whole = false, float scale = 1f)
        {
            AddCord(line, whole, scale);
            return this;
        }

        public RopeShock Ball(Transform ball, float radius, float scale = 1f)
        {
            AddBall(ball, radius, scale);
            return this;
        }

        /// <summary>
        /// Builds the atlas, then the material, once per play session; if only the material is
        /// missing, the cached atlas is reused.
        /// </summary>
        internal static Material SharedMaterial
        {
            get
            {
                if (material != null) return material;
                if (atlas == null) atlas = MakeAtlas("Rope Shock", ShockPainter.Paint(), ShockPainter.AtlasRows);
                return material = MakeMaterial("Rope Shock", atlas, Queue);
            }
        }

        protected override RopeOverlayPainter Painter { get { return painter; } }
        protected override Material Mat { get { return SharedMaterial; } }
        /// <summary>
        /// Caches the look for the current Level; LayCord, LayBall and Extras all read this cache.
        /// </summary>
        protected override void Look() { look = ShockRopeLooks.For(Level); }

        protected override void LayCord(Strand s, float fade, float dt)
        {
            // The cord is drawn first, because the painter's Lit value from this draw decides
            // whether anything is shed.
            painter.Cord(look, s.Whole, s.Scale, fade, Smooth(0f, CatchTime, age), Fused);
            float lit = painter.Lit;
            // Nothing is shed while time is stopped or when the cord is under 5% lit.
            if (dt <= 0f || lit < 0.05f) return;
            // Fractional spark accumulator, capped at 4 so a long frame cannot release a flood.
            // Example: Sparks 20, lit 1, dt 0.016 adds 0.32, about one spark every third frame
            // (half again when Fused).
            s.Shed = Mathf.Min(s.Shed + look.Sparks * lit * (Fused ? 1.5f : 1f) * dt, 4f);
            s.Shed2 = Mathf.Min(s.Shed2 + look.Leaps * lit * dt, 2f);

            while (s.Shed >= 1f)
            {
                s.Shed--;
                // Spot maps two random numbers to a point on the cord; if it fails, the loop stops
                // and the leftover count waits for the next frame.
                if (!painter.Spot(Random.value, Random.value, out Vector3 at, out Vector3 away)) break;
                Fx.Burst(FxKind.Spark, at + away * (look.Stray * Random.value),
                         Random.value < 0.5f ? look.ArcHot : look.Arc, 1, 2.6f,
                         0.045f + 0.006f * Level, 0.18f, 0.02f);
            }
            while (s.Shed2 >= 1f)
            {
                s.Shed2--;
                if (leaps.Count >= MaxLeaps) break;
                if (!painter.Spot(Random.value, Random.value, out Vector3 from, out _)) break;
                // Mostly downward direction with up to 0.7 of random spread, normalised so reach
                // depends only on LeapReach.
                Vector3 dir = (Vector3.down + Random.insideUnitSphere * 0.7f).normalized;
                leaps.Add(new Leap
                {
                    From = from, To = from + dir * (look.LeapReach * s.Scale * Random.Range(0.6f, 1f)),
                    Life = Random.Range(0.07f, 0.13f), Key = Random.Range(0, 1 << 20),
                });
            }
        }

        /// <summary>
        /// Ball sparks scale with radius through (0.5 + r) and cap at 3 pending, appearing just
        /// outside the surface at half the corona reach.
        /// </summary>
        protected override void LayBall(Strand s, Vector3 c, float r, float dt)
        {
            painter.Ball(look, c, r, s.Vel, s.Scale, Fused, Smooth(0f, CatchTime, age));
            if (dt <= 0f) return;
            s.Shed = Mathf.Min(s.Shed + look.Sparks * (0.5f + r) * s.Scale * (Fused ? 1.5f : 1f) * dt, 3f);
            while (s.Shed >= 1f)
            {
                s.Shed--;
                Vector3 dir = Random.onUnitSphere;
                Fx.Burst(FxKind.Spark, c + dir * (r + look.CoronaReach * 0.5f * s.Scale),
                         look.ArcHot, 1, 3f, 0.05f + 0.006f * Level, 0.16f, 0.02f);
            }
        }

        protected override void Extras(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next leap.
            for (int i = leaps.Count - 1; i >= 0; i--)
            {
                Leap leap = leaps[i];
                leap.Age += dt;
                if (leap.Age >= leap.Life)
                {
                    leaps.RemoveAt(i);
                    continue;
                }
                // Leap is a struct, so the aged copy must be written back or Age would never grow.
                leaps[i] = leap;
                // Adding floor(Age·Jolt) to the key reshapes the bolt Jolt times per second; show
                // fades linearly from 1 to 0 over Life.
                painter.Bolt(leap.From, leap.To, leap.Key + Mathf.FloorToInt(leap.Age * look.Jolt),
                             6, look.ArcWidth * 0.9f, look.Arc, look.ArcHot, 1f - leap.Age / leap.Life, 0.22f);
            }
        }

        // ---- catch payoffs -------------------------------------------------

        private static float nextCrackle;

        public static void Burst(Vector3 at, int level, float scale = 1f)
        {
            if (level <= 0) return;
            ShockRopeLook l = ShockRopeLooks.For(level);
            // size drives every count below. Example: size 1 gives 11 hot sparks, 6 arc sparks and
            // 2 + RoundToInt(2.5) = 4 arcs, since Unity rounds halves to even.
            float size = l.Burst * scale;
            Fx.Burst(FxKind.Spark, at, l.ArcHot, 4 + Mathf.RoundToInt(7f * size), 5f + 3f * size,
                     0.05f + 0.03f * size, 0.2f, 0.06f);
            Fx.Burst(FxKind.Spark, at, l.Arc, 2 + Mathf.RoundToInt(4f * size), 3f + 2f * size,
                     0.08f + 0.05f * size, 0.3f, 0.1f);
            int arcs = 2 + Mathf.RoundToInt(2.5f * size);
            for (int i = 0; i < arcs; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                // Flattens the height and tilts it downward before normalising, so arcs spread
                // sideways and toward the ground.
                dir.y = dir.y * 0.6f - 0.2f;
                RopeShockFlash.Add(at, at + dir.normalized * ((0.45f + 0.5f * size) * Random.Range(0.6f, 1f)),
                                   level, 0.08f + 0.03f * size);
            }
            // The zap is throttled to once per 0.09 s across all callers; the visuals above still
            // fire every call.
            if (Time.time < nextCrackle) return;
            nextCrackle = Time.time + 0.09f;
            Sfx.Play(SfxId.Zap, 0.07f + 0.03f * Mathf.Min(size, 2f), 1.5f, 0.15f);
        }

        public static void Ring(Vector3 at, int level, float radius)
        {
            if (level <= 0) return;
            ShockRopeLook l = ShockRopeLooks.For(level);
            int tier = ShockRopeLooks.Tier(level);
            // Segment count grows with tier; for example, tier 2 gives 10 segments.
            int n = 6 + 2 * tier;
            float ang0 = Random.value * Mathf.PI * 2f, da = Mathf.PI * 2f / n;
            ringGround.Survey(at, radius, n, 2f);
            for (int i = 0; i < n; i++)
            {
                // Below tier 4, odd segments are skipped, leaving gaps: tier 2 draws 5 of its 10.
                if ((i & 1) == 1 && tier < 4) continue;
                float a = ang0 + i * da, b = a + da;
                RopeShockFlash.Add(OnRing(at, a, radius), OnRing(at, b, radius), level, 0.12f + 0.01f * tier);
            }
            Fx.Ring(at, l.Arc, radius, 16 + 2 * level, 0.18f);
        }

        private static Vector3 OnRing(Vector3 at, float a, float radius)
        {
            float x = at.x + Mathf.Cos(a) * radius, z = at.z + Mathf.Sin(a) * radius;
            // Raises or lowers the point by how far the surveyed ground at (x, z) differs from the
            // survey's reference height.
            return new Vector3(x, at.y + ringGround.At(x, z) - ringGround.Ground, z);
        }

        // ---- cinch payoff --------------------------------------------------

        public static void Cinch(Vector3 centre, int level, float radius)
        {
            if (level <= 0) return;
            int tier = ShockRopeLooks.Tier(level);
            // Ring runs first, so the ground survey the strikes below read through OnRing covers
            // this centre and radius.
            Ring(centre, level, radius);
            Burst(centre, level, 1.2f);
            // Adds tier − 2 strikes from above, so none at tier 2 or lower.
            for (int i = 0; i < tier - 2; i++)
            {
                Vector2 p = Random.insideUnitCircle * radius * 0.5f;
                // Turns the random offset into an angle and distance so OnRing can place the
                // strike's end on the surveyed ground.
                Vector3 g = OnRing(centre, Mathf.Atan2(p.y, p.x), p.magnitude);
                RopeShockFlash.Add(g + Vector3.up * (2f + 0.4f * tier) + Random.insideUnitSphere * 0.5f, g,
                                   level, 0.16f);
            }
        }
    }

    /// <summary>
    /// Draws the short-lived one-off bolts of Burst, Ring and Cinch for the whole
    /// scene in one mesh per host, with one host per layer.
    /// </summary>
    public sealed class RopeShockFlash : MonoBehaviour
    {
        /// <summary>
        /// Per-host cap; Add drops the oldest flash to make room.
        /// </summary>
        private const int Max = 48;

        private struct Flash
        {
            public Vector3 From, To;
            public float Age, Life;
            public float Width, Jolt;
            public int Key;
            public Color Arc, Hot;
        }

        private readonly List<Flash> flashes = new List<Flash>(16);
        private readonly ShockPainter painter = new ShockPainter();
        private Mesh mesh;

        // One host for the world, one for the attack effects.
        private static readonly RopeShockFlash[] hosts = new RopeShockFlash[2];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            hosts[0] = hosts[1] = null;
        }

        public static void Add(Vector3 from, Vector3 to, int level, float life)
        {
            if (level <= 0) return;
            ShockRopeLook l = ShockRopeLooks.For(level);
            // The host is chosen by whether AttackFx is active at call time; host 1 is tagged for
            // attack effects when created.
            int h = AttackFx.Active ? 1 : 0;
            RopeShockFlash host = hosts[h];
            if (host == null)
            {
                GameObject go = new GameObject(h == 1 ? "Rope Shock Flashes (attack)" : "Rope Shock Flashes");
                if (World.Root != null) go.transform.SetParent(World.Root, false);
                if (h == 1) AttackFx.Tag(go);
                host = hosts[h] = go.AddComponent<RopeShockFlash>();
            }
            // Flashes are appended, so index 0 is always the oldest.
            if (host.flashes.Count >= Max) host.flashes.RemoveAt(0);
            host.flashes.Add(new Flash
            {
                From = from, To = to, Life = Mathf.Max(0.03f, life),
                Width = l.ArcWidth, Jolt = l.Jolt, Key = Random.Range(0, 1 << 20),
                Arc = l.Arc, Hot = l.ArcHot,
            });
        }

        private void OnDestroy()
        {
            // The mesh is created by this component, so it is destroyed with it.
            if (mesh != null) Destroy(mesh);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            Camera main = Camera.main;
            // Geometry is rebuilt from scratch each frame; Frame sets the camera basis Bolt uses
            // to face ribbons.
            painter.Clear();
            if (main != null)
            {
                Transform tr = main.transform;
                painter.Frame(tr.position, tr.right, tr.up, tr.forward, Time.time, 0.5f);
            }
            for (int i = flashes.Count - 1; i >= 0; i--)
            {
                Flash f = flashes[i];
                f.Age += dt;
                if (f.Age >= f.Life)
                {
                    flashes.RemoveAt(i);
                    continue;
                }
                flashes[i] = f;
                // Without a main camera, flashes still age and expire but none are drawn.
                if (main == null) continue;
                float kill = f.Age / f.Life;
                // Width narrows to 60% and show falls as 1 − kill², staying bright early and
                // dropping fast near the end.
                painter.Bolt(f.From, f.To, f.Key + Mathf.FloorToInt(f.Age * f.Jolt), 6,
                             f.Width * (1f - 0.4f * kill), f.Arc, f.Hot, 1f - kill * kill, 0.2f);
            }
            // With nothing drawn, the upload and draw are skipped.
            if (painter.Verts.Count == 0) return;
            if (mesh == null) { mesh = new Mesh { name = "Rope Shock Flashes" }; mesh.MarkDynamic(); }
            mesh.Clear();
            mesh.SetVertices(painter.Verts);
            mesh.SetColors(painter.Colors);
            mesh.SetUVs(0, painter.Uvs);
            mesh.SetTriangles(painter.Tris, 0, true);
            // DrawMesh renders for one frame only, so it runs every LateUpdate; the vertices are
            // already in world space, hence the identity matrix, with no shadows cast or received.
            Graphics.DrawMesh(mesh, Matrix4x4.identity, RopeShock.SharedMaterial, gameObject.layer,
                              null, 0, null, false, false);
        }
    }
}
