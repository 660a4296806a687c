using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Paints the holy rope: the cord's sheath, gilt, thread and core bands, and for each ball a
    /// glow, wheeling rays, a halo ring and wings, plus loose feathers. While a hover-ring is active
    /// everything is scaled between <see cref="OutShine"/> outside it and <see cref="InShine"/> inside.
    /// Atlas rows: gild, thread, core, glow, dot, ray, feather, wing, ring.
    /// </summary>
    public sealed class HaloPainter : RopeOverlayPainter
    {
        /// <summary>
        /// Row numbers index the atlas built by Paint, which writes row k at pixel rows k * 32 up
        /// to k * 32 + 31; keep the two in step when adding or moving a row.
        /// </summary>
        public const int GildRow = 0, ThreadRow = 1, CoreRow = 2, GlowRow = 3, DotRow = 4, RayRow = 5,
                         FeatherRow = 6, WingRow = 7;
        public const int RingRow = 8, AtlasRows = 9;

        /// <summary>Shine outside an active hover-ring and inside it.</summary>
        public const float OutShine = 0.55f, InShine = 1.15f;

        /// <summary>
        /// The base class splits the atlas into this many equal rows when mapping v coordinates.
        /// </summary>
        protected override int Rows => AtlasRows;

        /// <summary><see cref="InShine"/> inside the ring, <see cref="OutShine"/> beyond it, blended
        /// across 0.6 either side of its edge; with no ring, plain 1.</summary>
        public static float Shine(Vector3 p, bool ring, Vector3 at, float radius)
        {
            // With no ring nothing is dimmed, so ordinary play draws at full strength.
            if (!ring) return 1f;
            var dx = p.x - at.x; var dz = p.z - at.z;
            // Distance is taken on the ground plane only, so height never changes shine. With
            // radius 3, a point 2.4 away gets InShine, 3.6 away gets OutShine, and one on the edge
            // gets their midpoint, 0.85.
            return Mathf.Lerp(OutShine, InShine, Smooth(radius + 0.6f, radius - 0.6f, Mathf.Sqrt(dx * dx + dz * dz)));
        }

        /// <summary>
        /// Per-point scratch sized for up to 41 cord points; n must not go past that.
        /// </summary>
        readonly float[] shine = new float[41], surge = new float[41], flash = new float[41];

        public void Cord(in HolyRopeLook look, bool whole, float scale, float fade, float front,
                         bool burning, bool ring, Vector3 ringAt, float ringRadius)
        {
            // Light must run first: it fills live, pts, along and n, which every loop below reads.
            Light(front, whole, fade);
            // salt varies per overlay (key 200 gives 6 * 0.37 = 2.22), so neighbouring ropes
            // shimmer out of step.
            float t = time, win = front * length, salt = (key % 97) * 0.37f;
            for (int i = 0; i < n; i++)
            {
                shine[i] = Shine(pts[i], ring, ringAt, ringRadius);
                surge[i] = Surges(along[i], look.PulseSpeed, look.PulseGap, 4f);
                // While the overlay is still being laid, a Gaussian flash about 0.5 wide rides the
                // advancing tip at win; once front reaches 1 it is gone.
                flash[i] = front < 1f
                    ? Mathf.Exp(-Sq((along[i] - win) / 0.5f)) * fade
                    : 0f;
            }

            // Levels with no sheath skip the pass entirely, not just draw it at zero alpha.
            if (look.SheathShow > 0f)
            {
                for (int i = 0; i < n; i++) alpha[i] =
                    look.SheathShow * live[i] * shine[i] * (0.8f + 0.2f * Mathf.Sin(t * 2.2f + along[i] * 0.6f))
                    + HandClear * flash[i];
                Band(look.SheathWidth * scale, 3, 0f, 0.5f, look.Sheath, alpha);
            }

            // While the rope also burns, the gilt shows at half.
            float tex = 1f / Mathf.Max(0.01f, half * 10f);
            // Gild is laid before thread and core, so the brighter bands draw over it.
            for (int i = 0; i < n; i++) alpha[i] = look.GildShow * (burning ? 0.5f : 1f) * live[i] * shine[i];
            Band(2f * half * 1.08f, GildRow, tex, 0f, look.Gild, alpha);
            for (int i = 0; i < n; i++) alpha[i] = live[i] * shine[i]
                * (look.ThreadShow * (0.6f + 0.4f * Mathf.Sin(along[i] * 2.3f - t * 3.1f + salt))
                   + 0.7f * look.Pulse * surge[i]) + flash[i];
            Band(2f * half * 1.08f, ThreadRow, tex, 0f, look.Thread, alpha);
            for (int i = 0; i < n; i++) alpha[i] = live[i] * shine[i]
                * (look.CoreShow + look.Pulse * surge[i]) + flash[i];
            // The core band widens with CoreWidth: at 0.45 it is 1.65 times the cord's diameter,
            // at 0.85 it is 2.05 times.
            Band(2f * half * (1.2f + look.CoreWidth), CoreRow, 0f, 0.5f, look.Core, alpha);
        }

        /// <summary>The ball's own glow, wheeling rays, a halo and wings — camera-facing, all of it
        /// painted, fading in as the front reaches the ball.</summary>
        public void Ball(in HolyRopeLook look, Vector3 c, float r, float scale, float shine, float front = 1f)
        {
            // The ball stays hidden until the laying front passes 0.8, then fades in fully by 1.
            shine *= Smooth(0.8f, 1f, front);
            // Below this the whole ball is skipped, halo and wings included.
            if (shine <= 0.01f) return;
            float t = time, salt = (key % 89) * 0.41f;
            float breath = 0.85f + 0.15f * Mathf.Sin(t * 5f + salt);

            Sprite(c, r * 3f * breath, r * 3f * breath, 0f, DotRow,
                   Col(look.Core, look.BallGlow * shine), false);

            if (look.Rays > 0f) for (int i = 0; i < 6; i++)
            {
                // Six rays 60 degrees apart wheel slowly together; even ones are full length, odd
                // ones 0.6 of it.
                float a = t * 0.5f + i * (Mathf.PI / 3f);
                var dir = camRight * Mathf.Cos(a) + camUp * Mathf.Sin(a);
                float len = (r * 0.8f + look.Rays * (i % 2 == 0 ? 1f : 0.6f)) * scale
                          * (0.85f + 0.15f * Mathf.Sin(t * 3f + i));
                Beam(c + dir * (r * 0.4f), dir, len, (0.05f + r * 0.5f) * scale, RayRow,
                     Col(look.Sheath, OutShine * shine));
            }

            if (look.Halo <= 0f) return;
            // The halo never shrinks below 0.14, so tiny balls still get a readable ring.
            float d = Mathf.Max(0.14f, r * 1.1f * look.Halo);
            var at = c + Vector3.up * (r * 1.1f + 0.08f + d * 0.25f + 0.03f * Mathf.Sin(t * 2.6f + salt));
            // Alpha is capped at 1 because shine can reach InShine, which is above 1.
            Ring(at, d, look.Thread, Mathf.Min(1f, 0.95f * shine));

            if (!look.Wings) return;
            float flap = 0.25f + 0.22f * Mathf.Sin(t * 7f + salt);
            float w = d * 2.4f, h = d * 1.2f;
            // side runs -1 then 1; the left wing is mirrored so both tips point outward.
            for (int side = -1; side <= 1; side += 2)
                Sprite(at + camRight * (side * (d * 0.8f + w * 0.5f)) + camUp * (d * 0.1f),
                       w, h, side * flap, WingRow, Col(look.Core, shine), side < 0);
        }

        /// <summary>The halo: a ring of 24 segments set upright toward the camera, tipped back when
        /// the camera looks level, with a slow wobble.</summary>
        void Ring(Vector3 at, float radius, Color color, float a)
        {
            var flat = new Vector3(camForward.x, 0f, camForward.z);
            // When looking straight down the flat forward vanishes; forward is used then to avoid
            // normalizing zero.
            flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.forward;
            // Tilt is 0.5 radians at level view and shrinks to none once the camera pitches past
            // about 30 degrees.
            float tilt = Mathf.Max(0f, 0.5f - Mathf.Asin(Mathf.Clamp01(Mathf.Abs(camForward.y))));
            var outward = Vector3.Cross(Vector3.up, flat) + Vector3.up * (0.12f * Mathf.Sin(time * 1.7f));
            var faceward = flat * Mathf.Cos(tilt) + Vector3.up * (Mathf.Sin(tilt) + 0.1f * Mathf.Cos(time * 1.3f));
            var c32 = Col(color, a);
            int v = Verts.Count;
            const int seg = 24;
            // seg + 1 pairs so the last repeats the first at u 2π, closing the strip with its own
            // texture coordinate.
            for (int i = 0; i <= seg; i++)
            {
                float u = i * Mathf.PI * 2f / seg;
                var dir = outward * Mathf.Cos(u) + faceward * Mathf.Sin(u);
                Pair(at + dir * (radius * 0.6f), at + dir * (radius * 1.1f), i / (float)seg, RingRow,
                     c32, c32);
            }
            Stitch(v, seg + 1);
        }

        public void Feather(Vector3 at, float size, float angle, Color color, float a)
            => Sprite(at, size * 2f, size, angle, FeatherRow, Col(color, a), false);

        /// <summary>
        /// Output is one 64 by 32 block per row, stacked in AtlasRows order; HaloPainter's row
        /// constants must match.
        /// </summary>
        public static Color32[] Paint()
        {
            const int w = 64, h = 32;
            var px = new Color32[w * h * AtlasRows];
            for (int y = 0; y < h; y++)
            {
                float v = y / (float)(h - 1), across = (y + 0.5f) / h, wide = Mathf.Sin(Mathf.PI * across);
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    // Three diagonal strands per tile, slanted by across, make the twisted-cord
                    // look of the gild row.
                    float cm = Mathf.Repeat(u * 3f + across * 0.9f, 1f), gold = Mathf.Sin(Mathf.PI * cm);
                    float reed = Mathf.Lerp(0.7f, 1f, Mathf.Pow(gold, 0.6f)) * Mathf.Lerp(0.78f, 1f, wide);
                    px[y * w + x] = Grey(reed, Mathf.Clamp01((wide - 0.08f) * 6f));
                    px[(h + y) * w + x] = White(Smooth(0.62f, 0.92f, 1f - gold) * Smooth(0.08f, 0.35f, wide));
                    px[(2 * h + y) * w + x] = White(Line(v, 0.1f, HandClear, 0.45f));
                    px[(3 * h + y) * w + x] = White(Sq(Mathf.Sin(Mathf.PI * v)) * 0.85f);
                    px[(4 * h + y) * w + x] = White(Dot(u, across));
                    px[(5 * h + y) * w + x] = White(Mathf.Pow(1f - u, 1.4f) * Smooth(0f, 0.12f, u)
                        * Mathf.Exp(-Sq((across - .5f) / 0.22f)));
                    px[(6 * h + y) * w + x] = White(FeatherShape(u, across));
                    px[(7 * h + y) * w + x] = White(WingShape(u, across));
                    px[(8 * h + y) * w + x] = White(Line(v, 0.2f, 0.38f, 0.35f));
                }
            }
            return px;
        }

        /// <summary>A feather: a vane pinched to nothing at both ends and narrower on one side,
        /// shaded in barbs, with a quill down the middle.</summary>
        static float FeatherShape(float u, float v)
        {
            float s = (v - .5f) * 2f;
            float pinch = 0.85f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01((u - .06f) / .9f), .8f)), .7f)
                        * (s > 0f ? .95f : .62f);
            float vane = Smooth(pinch + .06f, pinch - .08f, Mathf.Abs(s)) * Smooth(.04f, .1f, u);
            float shade = .7f + HandClear * Smooth(.1f, .45f, Mathf.Repeat(u * 9f - Mathf.Abs(s) * 2.2f, 1f));
            float quill = Smooth(.12f, .03f, Mathf.Abs(s)) * Smooth(.98f, .9f, u);
            return Mathf.Max(vane * shade, quill);
        }

        /// <summary>An angel wing: a top edge that rises and then falls to a fine tip, a scalloped
        /// lower edge, and plume shading over the lower part of the wing.</summary>
        static float WingShape(float u, float v)
        {
            float x = u * 2f, y = v;                                   // 2 wide, 1 tall
            // OutShine here is only the starting height 0.55 of the wing's top edge, rising to
            // 0.95 at x 0.7.
            float top = x < 0.7f ? OutShine + 0.4f * Mathf.Sin(x / 0.7f * Mathf.PI * .5f)
                                 : .95f - .6f * Mathf.Pow((x - .7f) / 1.3f, 1.3f);
            float bot = .28f - .18f * Mathf.Sin(Mathf.PI * x * .5f) - .07f * Sq(.5f + .5f * Mathf.Cos(2f * Mathf.PI * x * 3.2f));
            float body = Smooth(bot - .02f, bot + .02f, y) * Smooth(top + .02f, top - .02f, y)
                       * Smooth(0f, .08f, x) * Smooth(2f, 1.93f, x);
            bool bright = y > Mathf.Lerp(bot, top, .58f);
            float plume = .84f + .16f * Smooth(.15f, .5f, Mathf.Repeat(x * 3.2f + (y - bot) * 1.4f, 1f));
            return body * (bright ? 1f : plume);
        }
    }
}
