using UnityEngine;

namespace BrateNo
{
    // The title mark. The sign and the letters drop in and settle, then the
    // bat swings in and bonks the word, which shudders and flashes. After a
    // moment the letters start to drip blood.
    //
    // Clicking the logo swings the bat again.
    public partial class TitleLogo
    {
        public const float Width = 848.88f;
        public const float Height = 399.99f;

        // Where the first letter's leftmost edge falls.
        public const float CapLeft = 14.69f;

        // Where the bottom of the wordmark sits, not counting the drips.
        public const float WordBottom = 341.44f;
        private const int AtlasWidth = 2048;
        private const int AtlasHeight = 1024;
        private const float ShadowPad = 24.8f;
        private const float ShadowWidth = 899f;
        private const float ShadowHeight = 450f;

        private static Texture2D atlas;
        private static Texture2D white;
        private static Texture2D shadow;
        // Soft round spot used for the falling drips.
        private static Texture2D disc;

        private readonly Pose[] poses = new Pose[Layout.Length];
        private int bat = -1;
        private int sign = -1;

        // --- Motion schedule, in seconds since the title card came up.

        private const float SignAt = 0.1f;
        private const float SignFall = 0.35f;
        private const float LettersAt = 0.3f;
        private const float LetterStagger = 0.07f;
        private const float LetterFall = 0.3f;
        private const float SwingAt = 0.95f;
        private const float SwingTime = 0.2f;

        // A clicked replay winds the bat back up before it comes down again.
        private const float WindUp = 0.16f;
        private const float ReSwing = 0.13f;
        private const float DripsAt = 1.6f;

        /// <summary>
        /// Replays add the wind-up and the re-swing (WindUp + ReSwing, 0.29 s); the first swing
        /// lands after SwingTime.
        /// </summary>
        private float Impact { get { return swingStart + (replay ? WindUp + ReSwing : SwingTime); } }

        private float swingStart = SwingAt;
        private bool replay;
        private bool landed;
        private bool struck;
        private float signAngle;
        private float signSpeed;
        private float lastTick = -1f;
        private float lastFlash;

        public void Draw(Vector2 origin, float since, float lightning, bool interactive)
        {
            if (!Load())
            {
                UIKit.Outlined(new Rect(origin.x, origin.y + 120f, 900f, 200f), "VELRALIA", UIKit.Huge, Color.white, Color.black, 3f);
                return;
            }

            // Indices are looked up once on the first loaded Draw. If "bat" were missing from
            // Layout, bat would stay -1 and the lookups below that use it would throw.
            if (bat < 0)
                for (int i = 0; i < Layout.Length; i++)
                {
                    if (Layout[i].Id == "bat") bat = i;
                    if (Layout[i].Id == "sign") sign = i;
                }

            // --- Section 1: clicking the logo swings the bat again. Waits out
            //     the end of the current swing so clicks do not queue up on
            //     top of each other.

            Event e = Event.current;
            if (interactive && e.type == EventType.MouseDown && e.button == 0)
            {
                Rect hit = new Rect(origin, new Vector2(Width, Height));
                if (hit.Contains(e.mousePosition))
                {
                    // A new swing is accepted only 0.25 s after the last impact. Clicks inside the
                    // logo before then are still consumed.
                    if (since > Impact + 0.25f)
                    {
                        swingStart = since;
                        replay = true;
                        struck = false;
                        Sfx.Play(SfxId.Whoosh, 0.35f, 1.3f, pitchJitter: 0.06f);
                    }
                    // Consuming the click keeps widgets under the logo from also receiving it,
                    // even when the swing is refused.
                    e.Use();
                }
            }

            // Physics advances only on Repaint, so layout and input passes in the same frame do
            // not step the sign more than once.
            if (e.type == EventType.Repaint)
                Tick(since, lightning);

            // --- Section 2: the strike kicks the whole logo down while it
            //     decays.

            float ago = since - Impact;
            if (ago > 0f)
                origin.y += 5f * Mathf.Exp(-ago * 14f) * Mathf.Abs(Mathf.Cos(ago * 40f));

            for (int i = 0; i < Layout.Length; i++)
                poses[i] = PoseOf(i, since, lightning);

            float shadowAlpha = Mathf.Clamp01((since - 0.5f) / 0.7f) * 0.8f;
            Blit(shadow, new Rect(origin.x - ShadowPad, origin.y - ShadowPad, ShadowWidth, ShadowHeight), shadowAlpha);

            // The sign is skipped here and drawn last, after the drips, so it always sits on top
            // of the letters, the bat and the blood.
            for (int i = 0; i < Layout.Length; i++)
            {
                if (i == sign) continue;
                DrawPiece(origin, i);
            }
            DrawDrops(origin, since);
            DrawPiece(origin, sign);
            DrawImpact(origin, ago);
        }

        // --- Per-frame physics for the sign's rocking.

        private void Tick(float since, float lightning)
        {
            // The first tick has a zero step, and later steps are capped at 0.05 s, so a stall
            // cannot fling the sign. For example, a 0.3 s hitch is stepped as 0.05 s.
            float dt = lastTick < 0f ? 0f : Mathf.Clamp(since - lastTick, 0f, 0.05f);
            lastTick = since;

            if (!landed && since >= SignAt + SignFall)
            {
                landed = true;
                signSpeed += 55f;
            }
            if (!struck && since >= Impact)
            {
                struck = true;
                signSpeed += replay ? 70f : 110f;
                Sfx.Play(SfxId.Bonk, 0.75f, replay ? 1.1f : 1f, pitchJitter: 0.06f);
            }
            // Ring-out: a sharp rise in the lightning kicks the sign.
            if (lightning - lastFlash > 0.25f)
                signSpeed += 70f * (lightning - lastFlash);
            lastFlash = lightning;
            // This is a damped spring: stiffness 26 pulls the angle back to zero, and damping 1.7
            // bleeds off the speed. Speed is updated before angle, which keeps the integration
            // stable.
            signSpeed += (-26f * signAngle - 1.7f * signSpeed) * dt;
            signAngle += signSpeed * dt;
        }

        private Pose PoseOf(int i, float since, float lightning)
        {
            var p = new Pose { Scale = Vector2.one, Alpha = 1f };
            var piece = Layout[i];
            float ago = since - Impact;

            if (i == sign)
            {
                // Drops in, then rocks with a slow sway on top.
                float v = Mathf.Clamp01((since - SignAt) / SignFall);
                // The fall eases in quadratically from 120 units above. The piece is fully opaque
                // by a third of the way down.
                p.Offset.y = -(1f - v * v) * 120f;
                p.Alpha = Mathf.Clamp01(v * 3f);
                p.Turn = signAngle + Mathf.Sin(since * 1.2f) * 1.4f;
            }
            else if (i == bat)
            {
                p.Turn = BatAngle(since - swingStart);
                p.Alpha = replay ? 1f : Mathf.Clamp01((since - swingStart) / 0.06f);
                if (ago > 0f) p.Flash = 0.9f * Mathf.Exp(-ago * 10f);
            }
            else
            {
                // Letter i starts falling at 0.3 + 0.07·i s. The bat and sign indices come after
                // the letters in Layout, so they never take this branch.
                float v = LettersAt + i * LetterStagger;
                float a = Mathf.Clamp01((since - v) / LetterFall);
                p.Offset.y = -(1f - a * a) * 90f;
                p.Alpha = Mathf.Clamp01(a * 3f);

                // Settling shudder as each letter lands.
                float land = since - v - LetterFall;
                if (land > 0f && land < LetterFall)
                {
                    // This is one half-sine pulse that fades linearly over LetterFall. It squashes
                    // each letter by up to 15% in height while widening it 10%.
                    float k = Mathf.Sin(land / LetterFall * Mathf.PI) * (1f - land / LetterFall);
                    p.Scale = new Vector2(1f + 0.1f * k, 1f - 0.15f * k);
                }
                p.Offset.y += Mathf.Sin(since * 1.6f + i * 0.9f) * 1.5f * a;
                p.Turn = Mathf.Sin(since * 1.1f + i * 1.7f) * 0.6f * a;

                // Bat strike: a shock spreads out from the bat, arriving later
                // and weaker the further a letter is from it.
                if (ago > 0f)
                {
                    float dx = piece.Pivot.x - Layout[bat].Pivot.x;
                    float dist = Mathf.Abs(dx);
                    // The shock travels at 1400 units per second. A letter 700 units from the bat
                    // starts moving 0.5 s after impact, with force 24·exp(-700/260) ≈ 1.6.
                    float t = ago - dist / 1400f;
                    if (t > 0f)
                    {
                        float force = 24f * Mathf.Exp(-dist / 260f);
                        float decay = Mathf.Exp(-t * 5f);
                        p.Offset.y -= force * decay * Mathf.Abs(Mathf.Sin(t * 14f));
                        // Letters on either side of the bat tip away from it, because the sign of
                        // dx sets the direction of the turn.
                        p.Turn += Mathf.Sign(dx) * force * 0.3f * decay * Mathf.Sin(t * 16f);
                        p.Flash = 0.7f * Mathf.Exp(-dist / 150f) * Mathf.Exp(-t * 10f);
                    }
                }
            }

            if (lightning > 0.01f)
            {
                float ph = since * 13f;
                // Each piece reads its own Perlin row through i, so the jitter is uncorrelated
                // between letters. The jitter scales with the lightning intensity, up to ±7 units.
                p.Offset += new Vector2(Mathf.PerlinNoise(ph, i * 3.1f) - 0.5f, Mathf.PerlinNoise(i * 2.7f, ph) - 0.5f) * lightning * 14f;
                p.Turn += (Mathf.PerlinNoise(ph, 40f + i) - 0.5f) * lightning * 7f;
                // The Max keeps a brighter strike flash from being dimmed by weak lightning.
                p.Flash = Mathf.Max(p.Flash, lightning * 0.55f);
            }

            return p;
        }

        // The swing down, then a damped wobble after it lands.
        private float BatAngle(float t)
        {
            // Before a first swing the bat waits raised at 100 degrees, while alpha keeps it
            // hidden. A replay starts from rest at 0.
            if (t < 0f) return replay ? 0f : 100f;
            // A click winds the bat back up before it comes down again.
            if (!replay)
            {
                if (t < SwingTime)
                {
                    float a = t / SwingTime;
                    return Mathf.Lerp(100f, 0f, a * a);
                }
                t -= SwingTime;
            }
            else
            {
                if (t < WindUp)
                {
                    float a = t / WindUp;
                    // The wind-up eases out to 70 degrees. The drop back down then eases in,
                    // matching the first swing's quadratic.
                    return Mathf.Lerp(0f, 70f, 1f - (1f - a) * (1f - a));
                }
                if (t < WindUp + ReSwing)
                {
                    float a = (t - WindUp) / ReSwing;
                    return Mathf.Lerp(70f, 0f, a * a);
                }
                t -= WindUp + ReSwing;
            }
            // After the swing, every path shares the same wobble, which starts at zero angle so
            // there is no jump at impact.
            return -14f * Mathf.Exp(-t * 7f) * Mathf.Sin(t * 22f);
        }

        // --- The drips: a globule swells at a tip, holds on for a moment,
        //     then falls.

        private void DrawDrops(Vector2 origin, float since)
        {
            if (since < DripsAt) return;
            for (int i = 0; i < Drips.Length; i++)
            {
                var d = Drips[i];
                var p = poses[d.Piece];
                // Drips are hidden until their piece is fully faded in, so no drop floats over a
                // letter that is still falling.
                if (p.Alpha < 1f) continue;
                Vector2 tip = origin + d.Tip + p.Offset;
                float period = 3.4f + i * 1.3f;
                // Each drip has its own period (3.4, 4.7 and 6.0 s) and a phase offset of 0.37·i,
                // so the drips never fall in step.
                float ph = Mathf.Repeat((since - DripsAt) / period + i * 0.37f, 1f);
                // For 78% of the cycle the globule swells at the tip, and the remaining 22% is the
                // fall.
                if (ph < 0.78f)
                {
                    float r = 4.6f * Mathf.SmoothStep(0.2f, 1f, ph / 0.78f);
                    Drop(new Vector2(tip.x, tip.y - 2f + r * 0.9f), r, r * (1f + 0.15f * ph), 1f);
                }
                else
                {
                    float t = (ph - 0.78f) * period;
                    float fall = 750f * t * t;
                    // A falling drop is fully opaque for 25 units, then fades out over the next
                    // 35. At a fall acceleration of 750, it is gone after about 0.28 s.
                    float alpha = 1f - Mathf.Clamp01((fall - 25f) / 35f);
                    // The falling size matches the fully swollen globule: 4.6 × 0.8 wide and 4.6 ×
                    // 1.15 tall.
                    if (alpha > 0f) Drop(new Vector2(tip.x, tip.y + 4.6f + fall), 3.68f, 5.29f, alpha);
                }
            }
        }

        private static void Drop(Vector2 c, float rx, float ry, float a)
        {
            Disc(new Rect(c.x - rx - 1.5f, c.y - ry - 1.5f, 2f * rx + 3f, 2f * ry + 3f), new Color(BloodEdge.r, BloodEdge.g, BloodEdge.b, a));
            Disc(new Rect(c.x - rx, c.y - ry, 2f * rx, 2f * ry), new Color(BloodRed.r, BloodRed.g, BloodRed.b, a));
            // The highlight is left off small drops, where it would cover most of the red.
            if (rx > 2.5f)
                Disc(new Rect(c.x - rx * 0.55f, c.y - ry * 0.5f, rx * 0.5f, ry * 0.5f), new Color(1f, 0.6f, 0.5f, 0.6f * a));
        }

        // --- The burst at the bat's head the instant it connects: a short
        //     glow and a ring of streaks flying outward.

        private void DrawImpact(Vector2 origin, float t)
        {
            // SignFall (0.35 s) is reused here as the length of the burst.
            if (t < 0f || t > SignFall) return;
            Vector2 h = origin + BatHead;
            float u = t / SignFall;
            float k = 1f - u;
            float glowR = 40f + 50f * u;
            UIKit.Glow(new Rect(h.x - glowR * 1.6f, h.y - glowR, glowR * 3.2f, glowR * 2f), new Color(1f, 0.95f, 0.8f, 0.7f * k * k));

            var old = GUI.matrix;
            for (int i = 0; i < 9; i++)
            {
                // Nine streaks spaced 40 degrees apart cover a full 360, and the 13-degree offset
                // keeps any streak from lying horizontal.
                float a = i * 40f + 13f;
                float d = 34f + 40f * u;
                float len = 26f * (1f - u) + 6f;
                // The matrix is reset before each rotation because RotateAroundPivot multiplies
                // onto the current matrix. The pivot goes through the saved matrix, so any outer
                // transform still applies.
                GUI.matrix = old;
                GUIUtility.RotateAroundPivot(a, old.MultiplyPoint3x4(h));
                UIKit.Fill(new Rect(h.x + d - 1f, h.y - 3f, len + 2f, 6f), new Color(0.1f, 0.02f, 0.02f, 0.8f * k));
                UIKit.Fill(new Rect(h.x + d, h.y - 2f, len, 4f), new Color(1f, 0.97f, 0.88f, k));
            }
            GUI.matrix = old;
        }

        // --- Atlas handling.

        // One piece in its pose: its atlas cell, moved by the offset, scaled and turned about its
        // pivot, with the white flash copy laid over it.
        private void DrawPiece(Vector2 origin, int i)
        {
            var piece = Layout[i];
            var p = poses[i];
            if (p.Alpha <= 0f) return;
            Vector2 pivot = origin + piece.Pivot + p.Offset;
            // The scale is taken about the pivot by scaling the rectangle's distance from it; the
            // turn then goes round the same point, through the saved matrix as in DrawImpact.
            Vector2 min = origin + piece.Dst.position + p.Offset;
            Rect dst = new Rect(pivot.x + (min.x - pivot.x) * p.Scale.x, pivot.y + (min.y - pivot.y) * p.Scale.y,
                                piece.Dst.width * p.Scale.x, piece.Dst.height * p.Scale.y);
            // Atlas cells are counted from the image's top-left; texture coordinates run from the
            // bottom.
            Rect uv = new Rect(piece.Cell.x / (float)AtlasWidth, 1f - (piece.Cell.y + piece.Cell.height) / (float)AtlasHeight,
                               piece.Cell.width / (float)AtlasWidth, piece.Cell.height / (float)AtlasHeight);
            var old = GUI.matrix;
            if (p.Turn != 0f) GUIUtility.RotateAroundPivot(p.Turn, old.MultiplyPoint3x4(pivot));
            Blit(atlas, dst, p.Alpha, uv);
            if (p.Flash > 0.01f) Blit(white, dst, p.Alpha * Mathf.Clamp01(p.Flash), uv);
            GUI.matrix = old;
        }

        private static void Blit(Texture2D tex, Rect r, float alpha, Rect uv = default(Rect))
        {
            var col = GUI.color;
            GUI.color = new Color(col.r, col.g, col.b, col.a * alpha);
            if (uv.width > 0f)
                GUI.DrawTextureWithTexCoords(r, tex, uv);
            else
                GUI.DrawTexture(r, tex);
            GUI.color = col;
        }

        private static void Disc(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, disc);
            GUI.color = old;
        }

        private static bool Load()
        {
            // The loaded atlas doubles as the "already loaded" flag. If any of the three textures
            // is missing, atlas is cleared so the next call tries again.
            if (atlas != null) return true;
            atlas = Resources.Load<Texture2D>("Logo/TitleLogo");
            white = Resources.Load<Texture2D>("Logo/TitleLogoFlash");
            shadow = Resources.Load<Texture2D>("Logo/TitleLogoShadow");
            // The disc is made procedurally once and kept across reloads, since it does not depend
            // on resources.
            if (disc == null) disc = MakeDisc(32);
            if (atlas != null && white != null && shadow != null) return true;
            atlas = null;
            return false;
        }

        private static Texture2D MakeDisc(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[size * size];
            float c = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                    // Alpha falls from 1 to 0 over the one pixel just inside the radius, which
                    // gives an antialiased edge.
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(c - d) * 255f));
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        // --- Layout: the atlas cell, placement and pivot of each piece, in
        //     logo units.

        private readonly struct Piece
        {
            public readonly string Id;
            public readonly RectInt Cell;
            public readonly Rect Dst;
            public readonly Vector2 Pivot;
            public Piece(string id, RectInt cell, Rect dst, Vector2 pivot)
            {
                Id = id; Cell = cell; Dst = dst; Pivot = pivot;
            }
        }

        // A point a drop of blood hangs from, and the piece it moves with.
        private readonly struct Drip
        {
            public readonly int Piece;
            public readonly Vector2 Tip;
            public Drip(int piece, Vector2 tip) { Piece = piece; Tip = tip; }
        }

        private struct Pose
        {
            public Vector2 Offset;
            public Vector2 Scale;
            public float Turn;
            public float Alpha;
            public float Flash;
        }

        private static readonly Piece[] Layout =
        {
            new Piece("B",   new RectInt(861, 0,  293, 471), new Rect(0f,      156.75f, 146.50f, 235.50f), new Vector2( 75.93f, 316.96f)),
            new Piece("O",   new RectInt(1156,0,  295, 382), new Rect(124.59f, 145.30f, 147.50f, 191.00f), new Vector2(194.77f, 308.66f)),
            new Piece("N1",  new RectInt(1747,0,  292, 374), new Rect(252.03f, 149.58f, 146.00f, 187.00f), new Vector2(323.02f, 309.78f)),
            new Piece("K",   new RectInt(274, 0,  292, 514), new Rect(374.44f, 143.39f, 146.00f, 257.00f), new Vector2(445.28f, 305.48f)),
            new Piece("N2",  new RectInt(568, 0,  291, 483), new Rect(578.43f, 152.27f, 145.50f, 241.50f), new Vector2(651.14f, 313.11f)),
            new Piece("G",   new RectInt(1453,0,  292, 379), new Rect(703.00f, 152.28f, 146.00f, 189.50f), new Vector2(770.01f, 314.28f)),
            new Piece("bat", new RectInt(0,  0,   272, 579), new Rect(505.62f, 59.28f,  136.00f, 289.50f), new Vector2(548.85f, 314.85f)),
            new Piece("sign",new RectInt(0,  581, 539, 343), new Rect(8.84f,   0f,      269.50f, 171.50f), new Vector2(138.38f, 18.60f)),
        };

        private static readonly Drip[] Drips =
        {
            new Drip(0, new Vector2( 37.95f, 366.06f)),
            new Drip(3, new Vector2(402.29f, 373.99f)),
            new Drip(4, new Vector2(691.96f, 367.82f)),
        };

        // Where the bat's head sits, in logo units.
        private static readonly Vector2 BatHead = new Vector2(572.55f, 123.57f);

        private static readonly Color BloodRed = new Color(0.64f, 0.06f, 0.04f);
        private static readonly Color BloodEdge = new Color(0.20f, 0.01f, 0.01f);
    }
}
