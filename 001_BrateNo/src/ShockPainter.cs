/*
 * Builds lightning geometry each frame on top of RopeOverlayPainter's per-frame state: cord
 * points, along distances, across vectors, live weights, camera basis, time and key. Cord lays a
 * flickering glow band, a core band with pulses and a pinch at the front, then several zig-zag
 * arcs that flip sides and sometimes fork into Bolt calls. Ball adds glowing sprites, corona rays
 * stretched opposite the ball's on-screen motion, and optional orbit loops. Bolt draws one jagged
 * two-layer ribbon and is also called by RopeShock and RopeShockFlash. Paint builds the five-row
 * texture that these calls address through the row constants.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Paints lightning for rope cords and balls into a shared shading atlas, one
    /// frame at a time: a core line and a soft glow along the cord, jagged arcs
    /// hopping from side to side with occasional forks, and corona bolts around
    /// balls. A pinch of light travels with the front while the cord reaches out.
    ///
    /// Paint() writes the plate once for the whole pool of cords; all the rest is
    /// per-frame bookkeeping in RopeOverlayPainter.
    /// </summary>
    public sealed class ShockPainter : RopeOverlayPainter
    {
        /// <summary>
        /// Row indices must match Paint's layout, where row r occupies texel rows 32·r to 32·r +
        /// 31.
        /// </summary>
        public const int CoreRow = 0, GlowRow = 1, BoltRow = 2, DotRow = 3, StarRow = 4;
        public const int AtlasRows = 5;

        protected override int Rows { get { return AtlasRows; } }

        // Arcs are sampled at Sub points per cord segment.
        private const int Sub = 2, MaxFine = 81, MaxBolt = 12;

        /// <summary>
        /// Arc buffers hold (n − 1)·Sub + 1 samples, so up to 41 cord points fit.
        /// </summary>
        private readonly Vector3[] fine = new Vector3[MaxFine], fineOut = new Vector3[MaxFine];
        private readonly float[] fineA = new float[MaxFine];
        /// <summary>
        /// Shared by Bolt and the orbit loops; the loops use 9 of the 12 slots.
        /// </summary>
        private readonly Vector3[] bolt = new Vector3[MaxBolt];
        private readonly float[] boltA = new float[MaxBolt];

        public void Cord(in ShockRopeLook look, bool whole, float scale, float fade, float front, bool fused)
        {
            Light(front, whole, fade);
            float now = time, boost = fused ? 1.3f : 1f;
            int arcs, points, h;
            float total, width;
            int step;

            if (look.GlowShow > 0f)
            {
                // Glow alpha runs between 0.6 and 1.0 of GlowShow·boost·live, varied by Noise
                // along the cord with a time-stepped seed.
                int seed = Step(now, 9f) + key;
                for (int i = 0; i < n; i++)
                    alpha[i] = look.GlowShow * boost * live[i]
                             * (0.6f + 0.4f * Noise(along[i] * 1.2f, seed));
                Band(look.GlowWidth * scale * (fused ? 1.2f : 1f), GlowRow, 0f, 0.5f,
                     look.Glow, alpha);
            }

            // The core line; while the cord is still reaching out, a bright pinch
            // travels with its front.
            float focus = front * length;
            step = Step(now, 30f) + key * 3;
            for (int i = 0; i < n; i++)
            {
                // Gaussian bump centred on the reach front (front·length) and about 0.4 units
                // wide, only while front < 1. Example: 0.4 units from the front gives 1.6·e⁻¹ ≈
                // 0.59·fade.
                float pinch = front < 1f
                    ? 1.6f * Mathf.Exp(-Sq((along[i] - focus) / 0.4f)) * fade
                    : 0f;
                alpha[i] = live[i] * boost * (look.CoreShow
                           * (0.7f + HandClear * Hash(i, step, 5))
                           + look.Pulse * Surges(along[i], look.PulseSpeed, look.PulseGap, 10f)) + pinch;
            }
            Band(2f * half * (1.2f + look.CoreWidth), CoreRow, 0f, 0.5f, look.Core, alpha);

            arcs = look.Arcs + (fused ? 1 : 0);
            total = look.Stray * scale * (fused ? 1.25f : 1f);
            width = look.ArcWidth * scale;
            h = Step(now, look.Jolt);
            int faceStep = Step(now, look.Jolt * HandClear);
            // Example: 5 cord points give 9 samples, one between each pair.
            points = (n - 1) * Sub + 1;
            for (int a = 0; a < arcs; a++)
            {
                // seed reshapes arc positions every Jolt step; visual changes duty noise on a
                // separate step.
                int seed = key + a * 131 + h * 7919;
                int visual = key + a * 37 + faceStep * 613;
                // Alternating arcs start on opposite sides of the cord.
                float side = (a & 1) == 0 ? 1f : -1f;
                for (int s = 0; s < points; s++)
                {
                    // The clamp keeps the last sample on the final segment with t = 1 instead of
                    // reading past pts.
                    int i = Mathf.Min(s / Sub, n - 2);
                    float t = (s - i * Sub) / (float)Sub;
                    Vector3 a0 = pts[i], a1 = pts[i + 1];
                    Vector3 face = Vector3.Lerp(across[i], across[i + 1], t);
                    float d = Mathf.Lerp(along[i], along[i + 1], t);
                    float span = along[i + 1] - along[i];
                    // Each sample flips sides with about 68% chance, which gives the zig-zag.
                    if (Hash(s, seed, 13) < 0.68f) side = -side;
                    // Unless whole, arcs grow from no sideways offset at d = 0 to full offset over
                    // the first 0.8 units.
                    float body = whole ? 1f : Smooth(0f, 0.8f, d);
                    // Unit direction along the segment, guarded so a zero-length segment adds no
                    // jitter.
                    Vector3 axis = span > 1e-4f ? (a1 - a0) / span : Vector3.zero;
                    fine[s] = Vector3.LerpUnclamped(a0, a1, t)
                            + face * (side * (half * 0.5f + total * Mathf.Pow(Hash(s, seed, 3), 0.8f)) * body)
                            + axis * ((Hash(s, seed, 4) - 0.5f) * span * 0.5f * 0.9f);
                    fineOut[s] = face * side;
                    // The edges are reversed, so higher noise lowers duty; Duty moves the cut-off,
                    // giving gaps in the arcs.
                    float duty = Smooth(look.Duty + 0.1f, look.Duty - 0.1f,
                                        Noise(d * 0.8f + a * 5.3f, visual));
                    fineA[s] = Mathf.Min(1f, Mathf.Lerp(live[i], live[i + 1], t) * duty * boost);
                }
                // A wide soft pass at 3.2× width under a thin hot pass, the same layering Bolt
                // uses.
                Ribbon(fine, fineA, points, width * 3.2f, BoltRow, look.Arc);
                Ribbon(fine, fineA, points, width, BoltRow, look.ArcHot);
                if (look.Forks <= 0f) continue;
                // Forks start only at odd interior samples that are at least half visible, each
                // with chance Forks.
                for (int s = 1; s < points - 1; s += 2)
                    if (fineA[s] >= 0.5f && Hash(s, seed, 9) < look.Forks)
                    {
                        Vector3 end = fine[s] + fineOut[s] * (total * (1f + Hash(s, seed, 10)))
                                  + camUp * ((Hash(s, seed, 12) - 0.5f) * total);
                        Bolt(fine[s], end, seed + s, 4, width * 0.7f, look.Arc, look.ArcHot,
                             fineA[s], 0.35f);
                    }
            }
        }

        public void Ball(in ShockRopeLook look, Vector3 c, float r, Vector3 vel, float scale, bool fused,
                         float front = 1f)
        {
            // A ball appears only over the last 20% of the cord's reach.
            float fade = Smooth(0.8f, 1f, front);
            if (fade <= 0.01f) return;
            float now = time, boost = (fused ? 1.25f : 1f) * fade;
            int step = Step(now, look.Jolt);
            int seed = key * 7 + step * 104729;
            // Per-step size wobble between 0.75 and 1.
            float breathe = 0.75f + 0.25f * Hash(step, key, 1);
            float orb = look.BallGlow * boost;
            Sprite(c, r * 2.8f * breathe, r * 2.8f * breathe, 0f, DotRow, Col(look.Core, orb));
            if (orb > 0.4f)
                Sprite(c, r * (2.4f + 3f * orb) * breathe, r * (2.4f + 3f * orb) * breathe,
                       now * 1.7f + step * 0.35f, StarRow, Col(look.ArcHot, (orb - HandClear) * breathe));

            // Corona: jagged lightning rays from a ring on the globe, reaching
            // further on the side trailing the ball's motion.
            Vector3 across = vel - camForward * Vector3.Dot(vel, camForward);
            float speed = across.magnitude;
            Vector3 against = speed > 0.01f ? -across / speed : Vector3.zero;
            // 0 below speed 1, rising to 2.5 at speed 16.
            float comet = 2.5f * Smooth(1f, 16f, speed);
            int corona = look.Corona + (fused ? 2 : 0);
            for (int i = 0; i < corona; i++)
            {
                // Rays are evenly spaced around the ball, each jittered by up to 0.8 of the
                // spacing.
                float a = (i + 0.8f * Hash(i, seed, 5)) * (Mathf.PI * 2f / corona);
                Vector3 ray = camRight * Mathf.Cos(a) + camUp * Mathf.Sin(a);
                float facing = Mathf.Max(0f, Vector3.Dot(ray, against));
                float reach = look.CoronaReach * scale * boost
                            * (0.45f + 0.55f * Hash(i, seed, 6))
                            * (1f + comet * facing * facing);
                Bolt(c + ray * (r * 0.7f), c + ray * (r + reach), seed + i * 17, 4,
                     look.ArcWidth * 0.8f * scale, look.Arc, look.ArcHot, fade, HandClear);
            }

            if (!look.Orbit) return;

            // Two loops circling the ball; their radius borrows CoronaReach.
            float loop = r + look.CoronaReach * 0.55f * scale;
            for (int ln = 0; ln < 2; ln++)
            {
                // The two loops are tilted by 0.5 and 2.4 radians on screen.
                float tilt = 0.5f + ln * 1.9f;
                float ct = Mathf.Cos(tilt), st = Mathf.Sin(tilt);
                Vector3 u = camRight * ct + camUp * st, w = camUp * ct - camRight * st;
                float spin = now * (6f + ln) + ln * Mathf.PI;
                for (int s = 0; s < 9; s++)
                {
                    float ang = spin + s * HandClear;
                    float rr = loop * (1f + (Hash(s, seed + ln, 8) - 0.5f) * HandClear);
                    // An ellipse squashed to 0.42 on w, so it reads as a ring seen at an angle.
                    bolt[s] = c + u * (Mathf.Cos(ang) * rr) + w * (Mathf.Sin(ang) * rr * 0.42f);
                    // The sine fades the loop to nothing at both ends, brightest in the middle.
                    boltA[s] = Mathf.Sin(Mathf.PI * s / 8f) * boost;
                }
                Ribbon(bolt, boltA, 9, look.ArcWidth * 2.6f * scale, BoltRow, look.Arc);
                Ribbon(bolt, boltA, 9, look.ArcWidth * 0.8f * scale, BoltRow, look.ArcHot);
            }
        }

        // ---- one-off bolts (hits, leaps, the detonation) -------------------

        public void Bolt(Vector3 a, Vector3 b, int k, int points, float width,
                         Color glow, Color hot, float show, float jag)
        {
            points = Mathf.Clamp(points, 2, MaxBolt);
            Vector3 axis = b - a; float len = axis.magnitude;
            // Skips near-zero-length or invisible bolts, which also avoids normalising a tiny
            // axis.
            if (len < 1e-3f || show <= 0.01f) return;
            // Perpendicular to both the bolt and the view line, so jags show sideways on screen;
            // camUp is the fallback when viewing straight along the bolt.
            Vector3 face = Vector3.Cross(axis, eye - a);
            face = face.sqrMagnitude > 1e-12f ? face.normalized : camUp;
            for (int s = 0; s < points; s++)
            {
                float t = s / (float)(points - 1);
                // Endpoints stay pinned; interior points move up to ±jag·len.
                float off = s == 0 || s == points - 1 ? 0f : (Hash(s, k, 7) * 2f - 1f) * jag * len;
                bolt[s] = Vector3.Lerp(a, b, t) + face * off;
                // Alpha tapers to 60% at the far end.
                boltA[s] = show * (1f - 0.4f * t);
            }
            Ribbon(bolt, boltA, points, width * 3.2f, BoltRow, glow);
            Ribbon(bolt, boltA, points, width, BoltRow, hot);
        }

        // ---- atlas ---------------------------------------------------------

        /// <summary>
        /// The plate once, for the whole pool of cords.
        ///
        /// core / glow: the constant line and its soft copy.
        /// bolt: the line the arcs and bolts are drawn with.
        /// dot: a round blob.
        /// star: the radial flash.
        /// </summary>
        public static Color32[] Paint()
        {
            // Each row is 64×32 texels, stacked in row-index order.
            var paint = new Color32[64 * 32 * AtlasRows];
            for (int y = 0; y < 32; y++)
            {
                // across spans 0 to 1 inclusive for line profiles, while t is texel-centred for
                // the 2D shapes.
                float across = y / 31f, t = (y + 0.5f) / 32f;
                for (int x = 0; x < 64; x++)
                {
                    float f = (x + 0.5f) / 64f;
                    paint[y * 64 + x] = White(Line(across, 0.09f, HandClear, 0.4f));
                    // Glow profile is sin² across the strip, peaking at 0.9 in the middle.
                    paint[(32 + y) * 64 + x] = White(Sq(Mathf.Sin(Mathf.PI * across)) * 0.9f);
                    paint[(64 + y) * 64 + x] = White(Line(across, 0.28f, 0.42f, HandClear));
                    paint[(96 + y) * 64 + x] = White(Dot(f, t));
                    float ax = Mathf.Abs(f - 0.5f) * 2f, ay = Mathf.Abs(t - 0.5f) * 2f;
                    // Two thin cross streaks fading toward the edges, plus a cubic radial falloff
                    // from the centre.
                    float star = Mathf.Exp(-ax / 0.07f) * Sq(1f - ay) + Mathf.Exp(-ay / 0.07f) * Sq(1f - ax)
                               + 0.6f * Mathf.Pow(1f - Mathf.Min(1f, Mathf.Sqrt(ax * ax + ay * ay)), 3f);
                    paint[(128 + y) * 64 + x] = White(star);
                }
            }
            return paint;
        }
    }
}
