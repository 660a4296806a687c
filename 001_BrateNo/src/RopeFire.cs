using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // === RopeFire ===
    // The living burning-rope look.
    //
    // Every frame it builds one dynamic mesh from a procedurally painted atlas:
    // a charred band along the rope, flickering cracks of the hot colour over it, and
    // two faces of flame tongues (a redder outer one and a core on top), while embers
    // and smoke are shed through Fx. Rate and character come from the level's look.
    //
    // Two ways to use it:
    //  · CORD - `RopeFire.On(c).Cord(line)` - for ropes drawn with a LineRenderer.
    //    The flame ribbon is built in world space from the renderer's points.
    //  · BALL - `.Ball(t, radius)` - for a body that only has a position: a fan of
    //    flame around it, trailing away from its smoothed on-screen velocity, with an
    //    optional glowing dot at its centre.
    // On layer 31 the mesh is built inside an `AttackFx.Begin()` scope.
    public sealed class RopeFire : MonoBehaviour
    {
        public int Level;
        public bool Fused;
        // Optional look per level; when absent the shared looks are used.
        public Func<int, FireRopeLook> Palette;

        internal const int Frames = 12;     // animation frames per flame face
        internal const int Row = 32;        // atlas rows per state
        internal const int Wide = 64;       // atlas columns per state, tiled along the rope
        internal const int Rows = 27;       // 12 outer + 12 core frames, then char, crack and dot
        internal const int Spokes = 18;     // fan columns around a ball, 20° each
        internal const int MaxPoints = 40;
        internal const int CharRow = 24;
        internal const int CrackRow = 25;
        internal const int DotRow = 26;

        const float AtlasHeight = 32 * Rows;
        const float CatchTime = 0.22f;      // seconds for the flame to spread after ignition
        const float HandClear = 0.5f;

        static Texture2D atlas;
        static Material material;

        Mesh mesh;
        float seed, age = 99f;
        readonly List<Burner> burners = new List<Burner>(3);
        // One list for everything the burners want on this frame, cleared between:
        // no per-frame allocation once it has been sized by one typical burn.
        readonly List<Vector3> verts = new List<Vector3>(512);
        readonly List<Color32> colors = new List<Color32>(512);
        readonly List<Vector2> uvs = new List<Vector2>(512);
        readonly List<int> tris = new List<int>(1024);
        static readonly Color Charcoal = new Color(0.10f, 0.07f, 0.06f);

        // ---- public ----

        // Fresh-scene reset: statics never live across runs.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            atlas = null;
            material = null;
        }

        public static RopeFire On(Component c)
        {
            RopeFire r = c.GetComponent<RopeFire>();
            return r != null ? r : c.gameObject.AddComponent<RopeFire>();
        }

        // A lit rope of line points. `whole` = the whole rope burns instead of only
        // the part behind the spreading front; `taper` fades the flame in over both ends.
        public RopeFire Cord(LineRenderer line, bool whole = false, float scale = 1, float taper = 0)
        {
            if (line != null) burners.Add(new Burner { Line = line, Whole = whole, Scale = scale, Taper = taper });
            return this;
        }

        // The same flame for a body that places itself: a fan of flame around its centre.
        public RopeFire Ball(Transform ball, float radius, float scale = 1)
        {
            if (ball != null) burners.Add(new Burner { Ball = ball, Radius = radius, Scale = scale });
            return this;
        }

        public void Set(int level, bool fused = false)
        {
            Level = level;
            Fused = fused;
            if (level > 0) Ignite();
        }

        // Restarts the spread and forgets the tracked widths and positions.
        public void Ignite()
        {
            age = 0;
            foreach (Burner b in burners) { b.HasLast = false; b.BaseWidth = 0; }
        }

        // A burst of sparks and puffs at a point; `scale` is how much of the hit
        // this point carries.
        public static void Burst(Vector3 at, int level, float scale = 1)
        {
            if (level <= 0) return;
            FireRopeLook look = FireRopeLooks.For(level);
            float scaled = look.Burst * scale;
            Fx.Burst(FxKind.Spark, at, look.Crack, 4 + Mathf.RoundToInt(6 * scaled), 3 + 3 * scaled, 0.07f + 0.04f * scaled, 0.35f, 0.08f);
            Fx.Burst(FxKind.Puff, at + Vector3.up * 0.2f, look.Outer, 2 + Mathf.RoundToInt(3 * scaled), 1.2f + scaled, 0.22f * (1 + scaled), 0.32f, 0.12f * scaled);
            if (level >= 5) Fx.Burst(FxKind.Puff, at + Vector3.up * 0.1f, look.Core, 1 + Mathf.RoundToInt(2 * scaled), 0.8f, 0.18f + 0.15f * scaled, 0.22f, 0.05f);
        }

        // One ring for the whole hit, plus a smaller core ring from level 7.
        public static void Ring(Vector3 at, int level, float radius)
        {
            if (level <= 0) return;
            FireRopeLook look = FireRopeLooks.For(level);
            Fx.Ring(at, look.Outer, radius, 20 + 2 * level, 0.3f + 0.03f * level);
            if (level >= 7) Fx.Ring(at + Vector3.up * 0.15f, look.Core, radius * 0.7f, 16, 0.25f);
        }

        void Awake()
        {
            seed = UnityEngine.Random.value;
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
        }

        void LateUpdate()
        {
            if (Level <= 0 || burners.Count == 0) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            age += Time.deltaTime;

            if (gameObject.layer == 31)
                using (AttackFx.Scope _ = AttackFx.Begin()) Build(cam);
            else
                Build(cam);
        }

        // ---- frame ----

        void Build(Camera cam)
        {
            FireRopeLook look = Palette != null ? Palette(Level) : FireRopeLooks.For(Level);
            float dt = Time.deltaTime;
            float catchK = Smooth(0, CatchTime, age);
            // A flash right after ignition, stronger when fused.
            float flare = (1 + 0.6f * Mathf.Exp(-age * 7)) * (Fused ? 1.3f : 1);

            verts.Clear(); colors.Clear(); uvs.Clear(); tris.Clear();
            foreach (Burner b in burners)
            {
                if (b.Line != null && b.Line.enabled && b.Line.gameObject.activeInHierarchy)
                    BuildCord(b, look, cam, catchK, flare, dt);
                if (b.Ball != null)
                    BuildBall(b, look, cam, flare, dt);
            }
            if (verts.Count == 0) return;

            if (mesh == null) { mesh = new Mesh { name = "Rope Fire" }; mesh.MarkDynamic(); }
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0, true);
            Graphics.DrawMesh(mesh, Matrix4x4.identity, Mat, gameObject.layer, null, 0, null, false, false);
        }

        // ---- cord ----

        // Geometry scratch for the cord: at most 41 points - 40 plus the loop's duplicate.
        static readonly Vector3[] pts = new Vector3[MaxPoints + 1];
        static readonly Vector3[] norm = new Vector3[MaxPoints + 1];
        static readonly Vector3[] upTop = new Vector3[MaxPoints + 1];
        static readonly Vector3[] downTop = new Vector3[MaxPoints + 1];
        static readonly float[] along = new float[MaxPoints + 1];
        static readonly float[] heat = new float[MaxPoints + 1];

        // Geometry scratch for the ball's fan.
        static readonly Vector3[] ringBase = new Vector3[Spokes + 1];
        static readonly Vector3[] ringTop = new Vector3[Spokes + 1];
        static readonly float[] ringU = new float[Spokes + 1];

        void BuildCord(Burner b, in FireRopeLook look, Camera cam, float catchK, float flare, float dt)
        {
            LineRenderer line = b.Line;
            int n = Mathf.Min(line.positionCount, MaxPoints);
            if (n < 2) return;
            // GetPositions fills only up to the array's length, so a rope with more than 40 points
            // is cut to its first 40; the spare slot is kept for the loop's closing point.
            line.GetPositions(pts);
            // Repeating the first point closes the loop, so n can reach 41 here; that is why every
            // scratch array holds MaxPoints + 1.
            if (line.loop) pts[n++] = pts[0];

            // The renderer's widthMultiplier against the width at ignition is how much
            // of the rope is left; the flame dies with it.
            float width = line.widthMultiplier;
            // The first width seen after Ignite becomes the reference; the 0.001 floor keeps the
            // life division finite for a rope ignited at zero width.
            if (b.BaseWidth <= 0) b.BaseWidth = Mathf.Max(0.001f, width);
            float life = Mathf.Clamp01(width / b.BaseWidth);
            if (life < 0.02f) return;
            float half = width * 0.5f;

            along[0] = 0;
            for (int i = 1; i < n; i++) along[i] = along[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
            float length = along[n - 1];
            if (length < 0.05f) return;

            // The ribbon stands across the rope, facing the camera and turned so that
            // its upper side points up on screen.
            Transform cam_ = cam.transform;
            Vector3 camPos = cam_.position, camUp = cam_.up;
            float time = Time.time;
            float reach = (b.Whole ? 1 : look.Reach) * catchK;
            // The front sits at 1 - reach along the rope, so the burn runs from the far end back
            // towards the start. For example reach 0.6 puts the front at 0.4 of the length, give
            // or take the small wobble.
            float rise = 1 - reach + 0.035f * Mathf.Sin(time * 9 + seed * 7);
            float tongue = look.Height * b.Scale * flare * life;
            float heatSum = 0;
            for (int i = 0; i < n; i++)
            {
                // On a loop the first and last points are the same place, so both take the tangent
                // across the seam (pts[1] - pts[n-2]) and the ribbon joins without a kink.
                Vector3 tangent = line.loop && (i == 0 || i == n - 1) ? pts[1] - pts[n - 2] : pts[Mathf.Min(i + 1, n - 1)] - pts[Mathf.Max(i - 1, 0)];
                Vector3 toward = Vector3.Cross(tangent, camPos - pts[i]);
                // When the tangent points at the camera the cross product vanishes; camera-up is
                // then used as the side so the normal stays unit length.
                toward = toward.sqrMagnitude > 1e-8f ? toward.normalized : camUp;
                float upward = Vector3.Dot(toward, camUp);
                // Flipping keeps the upper flame on the screen-up side of the rope; upward then
                // runs from 0 (rope vertical on screen) to 1 (horizontal).
                if (upward < 0) { toward = -toward; upward = -upward; }
                norm[i] = toward;

                // Burning behind the spreading front; a partial rope also stays bare
                // near its start, a whole one may fade in over its ends.
                float burning = reach >= 0.999f ? 1 : Smooth(rise - 0.07f, rise + 0.07f, along[i] / length);
                if (!b.Whole)
                    burning *= Smooth(0.12f, 0.5f, along[i]);
                else if (b.Taper > 0)
                    burning *= Smooth(0, b.Taper, along[i]) * Smooth(0, b.Taper, length - along[i]);
                heat[i] = burning;

                float wig = tongue * burning * (0.6f + 0.8f * Mathf.PerlinNoise(along[i] * 0.9f + seed * 17, time * 2.7f));
                // Over a horizontal rope the upper tongue reaches its full height, over a vertical
                // one 55% of it; the lower tongue only grows as the rope turns vertical, and then
                // to at most 0.6 of the wig.
                upTop[i] = pts[i] + toward * (half + wig * Mathf.Lerp(0.55f, 1, upward));
                downTop[i] = pts[i] - toward * (half + wig * (1 - upward) * 0.6f);

                // This is the trapezoid rule over heat by length, so ember and smoke rates grow
                // with how many units of rope burn, not with how many points it has.
                if (i > 0) heatSum += (along[i] - along[i - 1]) * (burning + heat[i - 1]) * 0.5f;
            }

            // The charred band, then the cracks over it.
            float tile = 1 / Mathf.Max(0.01f, width * 5);
            int batch = verts.Count;
            for (int i = 0; i < n; i++)
            {
                // The bands are drawn 8% wider than the rope so they cover its edges.
                Vector3 out_ = norm[i] * half * 1.08f;
                Color32 c = Col(Charcoal, look.Char * heat[i] * life);
                Pair(pts[i] - out_, pts[i] + out_, along[i] * tile, CharRow, c, c);
            }
            Stitch(batch, n);

            batch = verts.Count;
            for (int i = 0; i < n; i++)
            {
                Vector3 out_ = norm[i] * half * 1.08f;
                float flick = 0.55f + 0.45f * Mathf.Sin(along[i] * 3.1f - time * 9 + seed * 5);
                // A gleam at the spreading front while it is still moving.
                float gleam = reach < 0.999f ? Mathf.Exp(-Sq((along[i] / length - rise) / 0.05f)) : 0;
                Color32 c = Col(look.Crack, (look.Cracks * heat[i] * flick + gleam) * life);
                Pair(pts[i] - out_, pts[i] + out_, along[i] * tile, CrackRow, c, c);
            }
            Stitch(batch, n);

            // The flame: an outer face and a core face on each side of the rope.
            float rate = 0.3f + look.Height * 1.2f;
            // Wrapping at 16 tiles keeps the scroll offset small as time grows; the wrap falls on
            // a whole number of tiles, so the jump does not show.
            float slide = Mathf.Repeat(time * 0.6f, rate * 16);
            int row = Frame(look.Flicker, seed * 12);
            // The lower side plays the frame half a cycle plus one ahead (6 + 1 of 12), so the two
            // sides never flicker in step.
            int offRow = Mod(row + Frames / 2 + 1, Frames);

            Sheet(n, upTop, -1, half, row, rate, slide, look.Outer, look.OuterTip, life);
            Sheet(n, downTop, +1, half, offRow, rate, slide + 0.37f * rate, look.Outer, look.OuterTip, life);
            // Core frames sit in rows 12..23, right after the 12 outer rows, so they are offset by
            // Frames.
            Sheet(n, upTop, -1, half, Frames + row, rate, slide, look.Core, look.CoreTip, look.CoreShow * life);
            Sheet(n, downTop, +1, half, Frames + offRow, rate, slide + 0.37f * rate, look.Core, look.CoreTip, look.CoreShow * life);

            Shed(b, look, n, heatSum * life, dt);
        }

        // A sheet of flame standing on one side of the rope, from just past its
        // middle out to the given tops, faded by each point's heat.
        void Sheet(int n, Vector3[] tops, float baseSide, float half, int row, float tile, float slide, Color from, Color to, float alpha)
        {
            int batch = verts.Count;
            for (int i = 0; i < n; i++)
            {
                float a = alpha * heat[i];
                // The base starts 0.3 of a half-width past the rope's centre on the side opposite
                // the tops, so the root of the flame is hidden under the band.
                Pair(pts[i] + norm[i] * (baseSide * half * 0.3f), tops[i],
                    (along[i] - slide) / tile, row,
                    Col(from, from.a * a), Col(to, to.a * a));
            }
            Stitch(batch, n);
        }

        // ---- embers and smoke ----

        void Shed(Burner b, in FireRopeLook look, int n, float burning, float dt)
        {
            if (dt <= 0 || burning <= 0.05f) return;
            // The caps on the accumulators stop a long frame or a hitch from releasing a flood of
            // particles afterwards.
            b.Embers = Mathf.Min(b.Embers + look.Embers * burning * (Fused ? 1.6f : 1) * dt, 4);
            b.Smoke = Mathf.Min(b.Smoke + look.Smoke * burning * dt, 3);
            while (b.Embers >= 1)
            {
                b.Embers--;
                // When no segment is hot enough after four tries the loop stops, and the
                // fractional remainder is carried to the next frame.
                if (!Spot(n, out Vector3 at, out Vector3 side, out float lift)) break;
                at += side * lift * UnityEngine.Random.value * 0.7f;
                if (UnityEngine.Random.value < 0.6f)
                    Fx.Burst(FxKind.Puff, at, UnityEngine.Random.value < 0.5f ? look.Crack : look.Outer, 1, 1.1f, 0.05f + 0.012f * Level, 0.55f, 0.03f);
                else
                    Fx.Burst(FxKind.Spark, at, look.Crack, 1, 2.2f, 0.05f, 0.3f, 0.02f);
                // From level 5 the flame also spits.
                if (Level >= 5 && UnityEngine.Random.value < 0.25f)
                    Fx.Burst(FxKind.Puff, at + side * lift * 0.5f, look.Outer, 1, 0.6f, 0.12f + 0.3f * look.Height, 0.3f, 0.02f);
            }
            while (b.Smoke >= 1)
            {
                b.Smoke--;
                if (!Spot(n, out Vector3 at, out Vector3 side, out float lift)) break;
                Fx.Burst(FxKind.Puff, at + side * lift, look.SmokeColor, 1, 0.45f, 0.16f + 0.3f * look.Height, 0.75f, 0.05f);
            }
        }

        // A random point on a hot enough segment, with the side the upper flame
        // stands on and how tall it is there.
        static bool Spot(int n, out Vector3 at, out Vector3 side, out float lift)
        {
            for (int tries = 0; tries < 4; tries++)
            {
                // The upper bound is exclusive, so i stays at most n - 2 and i + 1 is always a
                // valid point for the Lerp.
                int i = UnityEngine.Random.Range(0, n - 1);
                if (heat[i] < 0.3f) continue;
                at = Vector3.Lerp(pts[i], pts[i + 1], UnityEngine.Random.value);
                side = norm[i];
                lift = (upTop[i] - pts[i]).magnitude;
                return true;
            }
            at = side = default; lift = 0; return false;
        }

        // ---- ball ----

        void BuildBall(Burner b, in FireRopeLook look, Camera cam, float flare, float dt)
        {
            Transform ball = b.Ball;
            float size = b.Radius * Mathf.Abs(ball.lossyScale.x);
            // Dropping HasLast makes the velocity start over when the ball comes back, so a
            // teleport cannot show up as one huge speed.
            if (!ball.gameObject.activeInHierarchy || size < 0.02f) { b.HasLast = false; return; }

            // A smoothed velocity from the ball's own movement; the flame trails
            // behind it.
            Vector3 here = ball.position;
            if (!b.HasLast) b.Vel = Vector3.zero;
            else if (dt > 0) b.Vel = Vector3.Lerp(b.Vel, Vector3.ClampMagnitude((here - b.Last) / dt, 40), 1 - Mathf.Exp(-dt * 14));
            b.Last = here; b.HasLast = true;

            Transform ct = cam.transform;
            Vector3 right = ct.right, up = ct.up;
            // Only motion across the screen counts; moving straight towards or away from the
            // camera does not stretch the flame.
            Vector3 alongSight = Vector3.ProjectOnPlane(b.Vel, ct.forward);
            float speed = alongSight.magnitude;
            Vector3 back = speed > 0.01f ? -alongSight / speed : Vector3.zero;
            // The trail fades in between speeds of 1 and 16 units per second.
            float trail = look.Trail * Smooth(1, 16, speed);
            float tongue = (look.Ball + size * 0.5f) * b.Scale * flare * (Fused ? 1.2f : 1);

            // The fan: spokes around the ball in the camera plane, the base just
            // inside the ball, taller upwards and stretched to the back.
            float time = Time.time;
            // Two texture tiles per ring, sliding slowly.
            float slide2 = Mathf.Repeat(time * 0.8f, 2);
            for (int i = 0; i <= Spokes; i++)
            {
                // This angle uses 18 directly, matching Spokes. Spoke 18 lands back on angle 0,
                // which closes the fan, and with 1/9 per spoke its U runs through two full tiles.
                float angle = i * (2 * Mathf.PI / 18);
                float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
                Vector3 spoke = right * c + up * s;
                // Only spokes that point behind the ball count, and squaring twice, to the fourth
                // power, keeps the stretch to a narrow tail.
                float aft = Mathf.Max(0, Vector3.Dot(spoke, back)); aft *= aft;
                float wave = tongue * (0.5f + 0.5f * Mathf.Max(0, s)) * (1 + trail * aft * aft) * (0.75f + 0.5f * Mathf.PerlinNoise(c * 1.4f + seed * 9, s * 1.4f + time * 3.1f));
                ringBase[i] = here + spoke * size * 0.45f;
                ringTop[i] = here + spoke * (size + wave);
                ringU[i] = i * (1f / 9) - slide2;
            }

            int row = Frame(look.Flicker, seed * 12 + 5);
            Fan(row, look.Outer, look.OuterTip, 1);
            Fan(Frames + row, look.Core, look.CoreTip, look.CoreShow);

            // A pulsing glow at the centre.
            if (look.Glow > 0)
                Dot(here, right, up, size * (2.3f + 0.25f * Mathf.Sin(time * 19 + seed * 3)), Col(look.GlowColor, look.Glow * (Fused ? 1.2f : 1)));

            // A paused frame (dt 0) still draws but sheds nothing.
            if (dt <= 0) return;
            b.Embers = Mathf.Min(b.Embers + look.Embers * (0.4f + size) * (1 + trail) * b.Scale * dt, 3);
            b.Smoke = Mathf.Min(b.Smoke + look.Smoke * (0.3f + size) * b.Scale * dt, 2);
            while (b.Embers >= 1)
            {
                b.Embers--;
                Vector3 ember = here + UnityEngine.Random.insideUnitSphere * size + back * (tongue * trail * UnityEngine.Random.value * 0.6f);
                Fx.Burst(FxKind.Puff, ember, UnityEngine.Random.value < 0.5f ? look.Crack : look.Outer, 1, 1.1f, 0.05f + 0.012f * Level, 0.5f, 0.03f);
            }
            while (b.Smoke >= 1)
            {
                b.Smoke--;
                Fx.Burst(FxKind.Puff, here + up * (size + tongue * 0.8f), look.SmokeColor, 1, 0.45f, 0.14f + size, 0.7f, 0.05f);
            }
        }

        void Fan(int row, Color from, Color to, float alpha)
        {
            int batch = verts.Count;
            Color32 ca = Col(from, from.a * alpha), cb = Col(to, to.a * alpha);
            for (int i = 0; i <= Spokes; i++) Pair(ringBase[i], ringTop[i], ringU[i], row, ca, cb);
            Stitch(batch, Spokes + 1);
        }

        void Dot(Vector3 c, Vector3 right, Vector3 up, float size, Color32 color)
        {
            Vector3 r = right * size * 0.5f, u = up * size * 0.5f;
            int batch = verts.Count;
            verts.Add(c - r - u); verts.Add(c - r + u); verts.Add(c + r - u); verts.Add(c + r + u);
            // Inset so the edge texels of the dot row are not sampled.
            const float inset = 0.02f;
            uvs.Add(new Vector2(inset, V(DotRow, 0)));
            uvs.Add(new Vector2(inset, V(DotRow, 1)));
            uvs.Add(new Vector2(1 - inset, V(DotRow, 0)));
            uvs.Add(new Vector2(1 - inset, V(DotRow, 1)));
            for (int i = 0; i < 4; i++) colors.Add(color);
            Stitch(batch, 2);
        }

        // One pair of vertices across the strip, bottom and top of the row.
        void Pair(Vector3 a, Vector3 b, float u, int row, Color32 ca, Color32 cb)
        {
            verts.Add(a); verts.Add(b);
            uvs.Add(new Vector2(u, V(row, 0)));
            uvs.Add(new Vector2(u, V(row, 1)));
            colors.Add(ca); colors.Add(cb);
        }

        // Joins the pairs added since `start` into a strip.
        void Stitch(int start, int count)
        {
            // Each neighbouring pair makes two triangles; a strip of count pairs gives count - 1
            // quads. Dot relies on this with its two pairs.
            for (int j = 0; j < count - 1; j++)
            {
                int base_ = start + j * 2;
                tris.Add(base_); tris.Add(base_ + 1); tris.Add(base_ + 2);
                tris.Add(base_ + 1); tris.Add(base_ + 3); tris.Add(base_ + 2);
            }
        }

        // V of a row at 0 = its first texel centre, 1 = its last.
        internal static float V(int row, float v) => (row * Row + 0.5f + v * (Row - 1)) / AtlasHeight;

        /// <summary>
        /// Mod keeps the frame in 0..11 even when the offset or time would make the floor negative.
        /// </summary>
        static int Frame(float rate, float offset) => Mod(Mathf.FloorToInt(Time.time * rate + offset), Frames);

        static Color32 Col(Color c, float a) => (Color32)new Color(c.r, c.g, c.b, Mathf.Clamp01(a));

        static float Smooth(float a, float b, float x)
        {
            // a must differ from b; the call sites only pass distinct constants, or a Taper that
            // is checked to be positive.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }

        static float Sq(float x) => x * x;

        /// <summary>
        /// The % operator in C# keeps the sign of a, so this folds negatives into 0..m-1, e.g.
        /// Mod(-1, 12) = 11.
        /// </summary>
        static int Mod(int a, int m)
        {
            int r = a % m;
            return r < 0 ? r + m : r;
        }

        static Material Mat
        {
            get
            {
                if (material != null) return material;
                Shader shader = Shader.Find("Sprites/Default");
                // When the sprite shader is not in the build, a plain unlit material is used in
                // its place.
                material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
                material.name = "Rope Fire";
                material.mainTexture = Atlas;
                // 3001 draws the fire just after the standard transparent queue (3000).
                material.renderQueue = 3001;
                return material;
            }
        }

        static Texture2D Atlas
        {
            get
            {
                if (atlas != null) return atlas;
                // U repeats so the rope bands and the flame frames tile along their length, while
                // V is clamped so the top and bottom rows never wrap into each other.
                atlas = new Texture2D(Wide, (int)AtlasHeight, TextureFormat.RGBA32, false) { name = "Rope Fire", filterMode = FilterMode.Bilinear, wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp };
                atlas.SetPixels32(Paint());
                // Passing true as the second argument frees the CPU copy of the pixels, so the
                // atlas cannot be read or painted again afterwards.
                atlas.Apply(false, true);
                return atlas;
            }
        }

        // The white alpha atlas: 12 outer flame frames, 12 core frames, then the
        // char band, the crack band and the round dot.
        internal static Color32[] Paint()
        {
            Color32[] pix = new Color32[Row * Wide * Rows];
            for (int f = 0; f < Frames; f++)
            for (int y = 0; y < Row; y++)
            {
                float v = y / (float)(Row - 1);
                // Every flame fades in over the bottom 14% of its row, so the sheet has a soft
                // root.
                float ramp = Smooth(0, 0.14f, v);
                for (int x = 0; x < Wide; x++)
                {
                    float u = x / (float)Wide;
                    // Over the 12 frames the noise moves up by 4 lattice units, a whole period of
                    // the Fbm's vertical tiling, so the animation loops without a jump.
                    float fine = Fbm(u * 4, v * 1.6f - f * (4f / Frames), 4, 4);
                    float bend = (fine - 0.5f) * 1.2f * v;
                    float tongues = Mathf.Pow(0.5f + 0.5f * Mathf.Cos((u * 3 + bend) * Mathf.PI * 2), 1.3f);
                    float wave = 0.55f + 0.9f * Noise(u * 3 + 0.5f, f * (2f / Frames), 3, 2);
                    float level = 0.36f + 0.5f * tongues * wave + (fine - 0.5f) * 0.5f;
                    pix[(f * Row + y) * Wide + x] = White(Smooth(-0.04f, 0.04f, level - v) * ramp);
                    // The core uses a lower and shorter threshold (62% of the outer level minus
                    // 0.06), so it sits inside the outer flame.
                    pix[((Frames + f) * Row + y) * Wide + x] = White(Smooth(-0.04f, 0.04f, level * 0.62f - 0.06f - v) * ramp);
                }
            }
            for (int y = 0; y < Row; y++)
                for (int x = 0; x < Wide; x++)
                {
                    float band = y / (float)(Row - 1);
                    float mid = Mathf.Sin(Mathf.PI * band);
                    float drift = 0.8f + 0.2f * Noise(x / (float)Wide * 16, band * 4, 16, 4);
                    pix[(CharRow * Row + y) * Wide + x] = White(Smooth(0.08f, 0.35f, mid) * drift);

                    float along = Mathf.Repeat(x / (float)Wide * 3 + band * 0.9f, 1);
                    float stroke = Smooth(0.6f, 0.9f, 1 - Mathf.Sin(Mathf.PI * along));
                    float cracked = Smooth(0.45f, 0.7f, Fbm(x / (float)Wide * 4, band * 2, 4, 2));
                    pix[(CrackRow * Row + y) * Wide + x] = White(Mathf.Clamp01(stroke * (0.35f + 0.65f * cracked) + cracked * 0.45f) * Smooth(0.05f, 0.3f, mid));

                    float d = Mathf.Min(1, new Vector2(x / (float)Wide - 0.5f, band - 0.5f).magnitude * 2);
                    pix[(DotRow * Row + y) * Wide + x] = White(Mathf.Pow(1 - d, 1.8f));
                }
            return pix;
        }

        static Color32 White(float a) => new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255));

        // Tileable value noise over an integer lattice.
        static float Noise(float x, float y, int px, int py)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float tx = x - x0, ty = y - y0;
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            // Wrapping the lattice by px and py makes the noise tile seamlessly; the periods must
            // match the scaled range of x and y at each call.
            int ax = Mod(x0, px), bx = Mod(x0 + 1, px), ay = Mod(y0, py), by = Mod(y0 + 1, py);
            return Mathf.Lerp(Mathf.Lerp(Hash(ax, ay), Hash(bx, ay), tx), Mathf.Lerp(Hash(ax, by), Hash(bx, by), tx), ty);
        }

        /// <summary>
        /// Each octave doubles both the frequency and the period, so all three octaves tile at the
        /// same points.
        /// </summary>
        static float Fbm(float x, float y, int px, int py) =>
            Noise(x, y, px, py) * 0.6f + Noise(x * 2, y * 2, px * 2, py * 2) * 0.28f + Noise(x * 4, y * 4, px * 4, py * 4) * 0.12f;

        static float Hash(int x, int y)
        {
            unchecked
            {
                // The unchecked block lets the multiplications overflow; that wraparound is part
                // of the hash. The result is divided down into 0..1.
                uint h = (uint)(x * 374761393 + y * 668265263);
                h = (h ^ (h >> 13)) * 1274126177;
                return (h ^ (h >> 16)) / (float)uint.MaxValue;
            }
        }

        /// <summary>
        /// A burner drives either a rope or a ball; it also holds that source's ignition width, its
        /// fractional particle counters and its last position.
        /// </summary>
        sealed class Burner
        {
            public LineRenderer Line;
            public bool Whole;
            public Transform Ball;
            public float Radius;
            public float Taper;
            public float BaseWidth;
            public float Embers;
            public float Smoke;
            public Vector3 Last;
            public Vector3 Vel;
            public bool HasLast;
            public float Scale = 1f;
        }
    }
}
