using System;
using System.Collections.Generic;
using UnityEngine;
using static BrateNo.EmblemPainter;
using v2 = UnityEngine.Vector2;

namespace BrateNo
{
    /// <summary>
    /// Cross-hatched pencil art for the shop's bonus tokens: cash (a coin sack in a
    /// scatter of coins), chest (an open treasure chest), heal (a pile of candy hearts
    /// with a syringe), reroll (two dice) and banish (a card torn in two and crossed
    /// out). Sprites are cached into textures on first use.
    /// </summary>
    public static class BonusPictures
    {
        private static EmblemSet<string> set;
        public const int Width = 600, Height = 400;  // 3:2 -- the shared card-image panel format
        private const float Ink = 0.7f;
        public static readonly string[] Keys = { "cash", "chest", "heal", "reroll", "banish" };

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => set = null;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Warm()
        {
            // Get calls this on every lookup, so the early return keeps the set from being
            // rebuilt. ResetStatics clears it at subsystem registration, so a fresh play session
            // builds it again.
            if (set != null) return;
            set = new EmblemSet<string>("Bonus", k => Paint(k, Width, Height), Width, Height);
            set.Warm(Keys);
        }

        public static Texture2D Get(string key)
        {
            // Keys not in the list return null before anything is built or cached; this mirrors
            // the default case of Paint.
            if (key == null || Array.IndexOf(Keys, key) < 0) return null;
            Warm();
            return set.Get(key);
        }

        /// <summary>Art for a bonus token key. Get caches these into a texture.</summary>
        public static Color32[] Paint(string key, int w = Width, int h = Height)
        {
            List<Art> s = new();
            switch (key)
            {
                case "cash": Cash(s); break;         // the coin sack
                case "chest": Chest(s); break;       // the treasure chest
                case "heal": Heal(s); break;         // the hearts
                case "reroll": Reroll(s); break;     // roll again -- the dice
                case "banish": Banish(s); break;     // banish a card -- the tear
                default: return null;
            }
            // Layers render in list order, so each later layer paints over earlier ones. Every
            // picture below relies on that order for depth.
            return Render(s, w, h);
        }

        private static Art Layer(List<Art> s, float ink = Ink)
        {
            Art a = new() { InkWeight = ink };
            s.Add(a);
            return a;
        }

        // --- shared draw helpers ------------------------------------------------------

        private static readonly Color Coin = new(1f, 0.79f, 0.24f);
        private static readonly Color CoinEdge = new(0.86f, 0.58f, 0.14f);
        private static readonly Color Burlap = new(0.79f, 0.59f, 0.35f);
        private static readonly Color Rope = new(0.6f, 0.42f, 0.22f);
        private static readonly Color Iron = new(0.36f, 0.36f, 0.42f);
        private static readonly Color Red = new(0.91f, 0.28f, 0.23f);
        private static readonly Color Heart = new(0.92f, 0.26f, 0.34f);

        private static float Twinkle(v2 p, float x, float y, float r)
        {
            float dx = Mathf.Abs(p.x - x), dy = Mathf.Abs(p.y - y), t = r * 0.22f;
            float den = Mathf.Sqrt(r * r + t * t);
            // Signed distance to a 4-point star at (x, y) with arm length r: the minimum of two
            // rhombi, one stretched along x and one along y, each with half-width t = 0.22r. For r
            // = 0.1, t = 0.022, so each arm ends in a point 0.022 wide at its base.
            return Mathf.Min((dx * r + dy * t - r * t) / den, (dx * t + dy * r - r * t) / den); // diamond
        }

        /// <summary>4-point twinkles sitting in the flat shading -- they read as colour,
        /// not as structure, so they can sit on top of anything.</summary>
        private static void Sparkles(List<Art> s, params Vector3[] at)
        {
            Layer(s).Flat(new Color(1f, 0.97f, 0.8f), p =>
            {
                float d = float.MaxValue;
                foreach (Vector3 q in at) d = Mathf.Min(d, Twinkle(p, q.x, q.y, q.z));
                return d;
            }, 0f);
        }

        private static void CoinAt(Art a, float x, float y, float r, float squash = 1f, float deg = 0f)
        {
            // The rim is the same ellipse shifted 0.012 right and 0.02 down, so only a crescent
            // shows below and to the right of the face drawn next.
            a.Solid(CoinEdge, p => Ellipse(p, x + 0.012f, y - 0.02f, r, r * squash, deg)); // dark rim, toppled down-right
            a.Solid(Coin, p => Ellipse(p, x, y, r, r * squash, deg));
            // Absolute distance minus 0.008 turns the inner ellipse (72% of the radius) into a
            // ring 0.016 wide instead of a filled disc.
            a.Flat(new Color(1f, 0.93f, 0.6f), p => Mathf.Abs(Ellipse(p, x, y, r * 0.72f, r * 0.72f * squash, deg)) - 0.008f, 0f);
        }

        /// <summary>Strokes for the '$' (top hook, bottom hook, bar): centre (x, y),
        /// height h.</summary>
        private static float Dollar(v2 p, float x, float y, float h)
        {
            // Strokes are designed in a unit box and scaled by h, and the result is multiplied
            // back by h at the end. This keeps the distance in world units, so edge softness
            // matches the rest of the art.
            v2 q = (p - V(x, y)) / h;
            v2[] top = Cubic(V(0.22f, 0.3f), V(-0.4f, 0.48f), V(-0.42f, 0.02f), V(0f, 0f));
            v2[] bot = Cubic(V(0f, 0f), V(0.42f, -0.02f), V(0.4f, -0.48f), V(-0.22f, -0.3f));
            return Mathf.Min(Mathf.Min(Stroke(q, top, Taper(top.Length, k => 0.07f)),
                   Stroke(q, bot, Taper(bot.Length, k => 0.07f))),
                   Seg(q, V(0f, -0.5f), V(0f, 0.5f), 0.055f, 0.055f)) * h;
        }

        /// <summary>Signed distance to the triangle a-b-c (negative inside).</summary>
        private static float Tri(v2 p, v2 a, v2 b, v2 c)
        {
            v2 e0 = b - a, e1 = c - b, e2 = a - c;
            v2 p0 = p - a, p1 = p - b, p2 = p - c;
            // Each q is the vector from p to the nearest point on that edge. The projection is
            // clamped to [0, 1] so it stays between the edge's ends; a zero-length edge (two equal
            // corners) divides by zero here.
            v2 q0 = p0 - e0 * Mathf.Clamp01(v2.Dot(p0, e0) / v2.Dot(e0, e0));
            v2 q1 = p1 - e1 * Mathf.Clamp01(v2.Dot(p1, e1) / v2.Dot(e1, e1));
            v2 q2 = p2 - e2 * Mathf.Clamp01(v2.Dot(p2, e2) / v2.Dot(e2, e2));
            // Winding makes the inside test hold for corners given in either order, clockwise or
            // counter-clockwise.
            float winding = Mathf.Sign(e0.x * e2.y - e0.y * e2.x);
            float dist = Mathf.Min(q0.sqrMagnitude, Mathf.Min(q1.sqrMagnitude, q2.sqrMagnitude));
            // side is positive only when p is on the inner side of all three edges, so the sign
            // flips the distance negative inside the triangle.
            float side = Mathf.Min(winding * (p0.x * e0.y - p0.y * e0.x),
                         Mathf.Min(winding * (p1.x * e1.y - p1.y * e1.x), winding * (p2.x * e2.y - p2.y * e2.x)));
            return -Mathf.Sqrt(dist) * Mathf.Sign(side);
        }

        // --- cash --- a tied burlap sack with a '$' plate, coins piled around it.
        private static float Sack(v2 p) =>
            Smooth(Circle(p, 0f, -0.28f, 0.56f), Box(p, 0f, 0.28f, 0.16f, 0.14f, 0f, 0f), 0.22f);

        private static void Cash(List<Art> s)
        {
            // The back coins come before the sack layer so the sack covers them. The front coins
            // come after it so they overlap its base.
            Art back = Layer(s);
            CoinAt(back, -0.95f, -0.55f, 0.2f, 0.42f);
            CoinAt(back, 1f, -0.5f, 0.2f, 0.42f);
            CoinAt(back, 0.86f, -0.4f, 0.18f, 0.42f);

            Art sack = Layer(s);
            sack.Solid(Burlap, Sack);
            sack.Solid(Burlap, p => Mathf.Min(Tri(p, V(-0.36f, 0.56f), V(-0.06f, 0.36f), V(-0.12f, 0.6f)),
                Mathf.Min(Tri(p, V(0.06f, 0.36f), V(0.36f, 0.58f), V(0.1f, 0.62f)),
                          Tri(p, V(-0.12f, 0.38f), V(0.12f, 0.38f), V(0f, 0.66f))))); // the gathered neck
            // The Max with the sack's distance plus 0.03 keeps the fold lines only where they lie
            // at least 0.03 inside the sack outline.
            sack.Ink(p => Mathf.Max(Mathf.Min(Seg(p, V(-0.3f, -0.62f), V(-0.4f, -0.1f), 0.008f, 0.008f),
                Seg(p, V(0.34f, -0.6f), V(0.42f, -0.12f), 0.008f, 0.008f)), Sack(p) + 0.03f), 0.45f); // folds
            sack.Solid(Rope, p => Box(p, 0f, 0.33f, 0.2f, 0.045f, 0.02f, -4f));
            sack.Solid(Rope, p => Mathf.Min(Seg(p, V(0.16f, 0.32f), V(0.3f, 0.2f), 0.025f, 0.02f),
                Seg(p, V(0.18f, 0.32f), V(0.36f, 0.3f), 0.025f, 0.02f))); // knot ends
            sack.Solid(Coin, p => Circle(p, 0f, -0.3f, 0.26f));
            sack.Ink(p => Dollar(p, 0f, -0.3f, 0.32f), 1f);

            Art front = Layer(s);
            CoinAt(front, -0.5f, -0.72f, 0.2f, 0.42f);
            CoinAt(front, -0.3f, -0.8f, 0.19f, 0.42f);
            CoinAt(front, -0.48f, -0.62f, 0.19f, 0.42f);
            CoinAt(front, 0.48f, -0.76f, 0.2f, 0.42f);
            CoinAt(front, 0.62f, -0.68f, 0.18f, 0.42f);
            CoinAt(front, -0.82f, 0.32f, 0.16f, 1f, 20f);    // flying coins, tilted
            CoinAt(front, 0.78f, 0.42f, 0.15f, 0.55f, -30f);
            CoinAt(front, 1.06f, 0.08f, 0.13f, 0.3f, 50f);
            // Each Vector3 packs a twinkle as (x, y, radius). Sparkles adds its own layer after
            // the front coins, so the twinkles sit on top.
            Sparkles(s, new Vector3(-1.15f, 0.55f, 0.1f), new Vector3(0.55f, 0.72f, 0.08f),
                new Vector3(1.2f, -0.2f, 0.07f), new Vector3(-0.62f, -0.1f, 0.06f));
        }

        // --- chest --- an open chest, light rays fanning out, a heap of coins and a gem.
        private static float Lid(v2 p) =>
            Mathf.Min(Box(p, 0f, 0.34f, 0.66f, 0.2f, 0.03f, 0f), Ellipse(p, 0f, 0.52f, 0.66f, 0.16f, 0f));

        private static void Chest(List<Art> s)
        {
            Color wood = Wood;
            // The rays are the first layer, so everything else covers their bases. The alpha of
            // 0.55 keeps them semi-transparent.
            Layer(s).Flat(new Color(1f, 0.9f, 0.45f, 0.55f), p => Mathf.Min(Tri(p, V(-0.5f, 0f), V(-0.2f, 0f), V(-1.1f, 0.95f)),
                Mathf.Min(Tri(p, V(-0.15f, 0f), V(0.15f, 0f), V(0f, 1.05f)),
                          Tri(p, V(0.2f, 0f), V(0.5f, 0f), V(1.1f, 0.95f)))), 0.04f); // light rays

            Art lid = Layer(s);
            // Rotating about (0, 0.08) by -8 degrees tips the lid open around its hinge line. The
            // bands below must use the same transform, or they slide off the lid.
            lid.Solid(Color.Lerp(wood, InkColor, 0.25f), p => Lid(Rot(p - V(0f, 0.08f), -8f) + V(0f, 0.08f)));
            lid.Solid(Iron, p =>
            {
                v2 q = Rot(p - V(0f, 0.08f), -8f) + V(0f, 0.08f);
                // The Max with Lid(q) intersects the bands with the lid shape so they stop at its
                // curved top.
                return Mathf.Max(Mathf.Min(Box(q, -0.44f, 0.4f, 0.06f, 0.3f, 0f, 0f), Box(q, 0.44f, 0.4f, 0.06f, 0.3f, 0f, 0f)), Lid(q));
            }); // iron bands, clipped to the lid

            Art loot = Layer(s);
            // The Max with -p.y - 0.06 cuts away the ellipse below y = -0.06, leaving a mound of
            // coins. The box layer drawn later covers its lower edge.
            loot.Solid(Coin, p => Mathf.Max(Ellipse(p, 0f, 0.02f, 0.62f, 0.2f, 0f), -p.y - 0.06f));
            CoinAt(loot, -0.3f, 0.12f, 0.12f, 0.45f);
            CoinAt(loot, 0.18f, 0.16f, 0.12f, 0.45f);
            CoinAt(loot, -0.02f, 0.2f, 0.12f, 0.45f);
            loot.Solid(Red, p => Mathf.Min(Tri(p, V(0.32f, 0.2f), V(0.5f, 0.2f), V(0.41f, 0.06f)),
                Tri(p, V(0.32f, 0.2f), V(0.5f, 0.2f), V(0.41f, 0.3f)))); // gem

            // The box is painted after the loot so its front wall hides the bottom of the coin
            // heap.
            Art box = Layer(s);
            box.Solid(wood, p => Box(p, 0f, -0.36f, 0.66f, 0.36f, 0.04f, 0f));
            box.Ink(p => Mathf.Max(Mathf.Min(Seg(p, V(-0.66f, -0.24f), V(0.66f, -0.24f), 0.008f, 0.008f),
                Seg(p, V(-0.66f, -0.5f), V(0.66f, -0.5f), 0.008f, 0.008f)), Box(p, 0f, -0.36f, 0.62f, 0.32f, 0f, 0f)), 0.5f); // plank seams
            box.Solid(Iron, p => Mathf.Min(Box(p, -0.44f, -0.36f, 0.06f, 0.37f, 0f, 0f), Box(p, 0.44f, -0.36f, 0.06f, 0.37f, 0f, 0f)));
            box.Solid(Gold, p => Mathf.Min(Box(p, 0f, -0.14f, 0.12f, 0.14f, 0.03f, 0f), Circle(p, 0f, -0.02f, 0.08f))); // lock
            box.Flat(InkColor, p => Mathf.Min(Circle(p, 0f, -0.1f, 0.03f),
                Tri(p, V(-0.025f, -0.1f), V(0.025f, -0.1f), V(0f, -0.2f))), 0f); // keyhole
            Sparkles(s, new Vector3(-0.8f, 0.4f, 0.1f), new Vector3(0.82f, 0.62f, 0.09f), new Vector3(0.35f, 0.82f, 0.07f),
                new Vector3(-1.1f, -0.3f, 0.07f), new Vector3(1.15f, -0.15f, 0.06f));
        }

        // --- heal --- one big candy heart with small ones scattered around it, and a
        // syringe across the front.
        /// <summary>Heart SDF: lobes, a pointed bottom and a centre knot, merged smoothly.</summary>
        private static float HeartShape(v2 p, float x, float y, float k)
        {
            // Designed in unit space and scaled by k. M mirrors q, so one lobe circle gives both
            // lobes.
            v2 q = (p - V(x, y)) / k;
            float lobe = Circle(M(q), 0.24f, 0.18f, 0.27f),
                  down = Tri(q, V(-0.48f, 0.1f), V(0.48f, 0.1f), V(0f, -0.56f)),
                  join = Smooth(Smooth(lobe, down, 0.05f), Circle(q, 0f, 0.05f, 0.2f), 0.05f);
            return join * k; // SDF back in world units
        }

        private static void Heal(List<Art> s)
        {
            Art small = Layer(s, 0.55f);
            // Each tuple is (x, y, scale). Tuple fields are deconstructed fresh on each pass, so
            // each lambda captures its own heart.
            foreach ((float x, float y, float k) in new[] { (-0.95f, 0.45f, 0.36f), (0.98f, 0.62f, 0.3f),
                (1.12f, -0.2f, 0.24f), (-1.12f, -0.35f, 0.22f) })
                small.Solid(Color.Lerp(Heart, Color.white, 0.25f), p => HeartShape(p, x, y, k));
            Art hearts = Layer(s);
            hearts.Solid(Heart, p => HeartShape(p, 0f, -0.05f, 1.55f));
            hearts.Flat(new Color(1f, 1f, 1f, 0.75f), p => Ellipse(p, -0.4f, 0.36f, 0.14f, 0.07f, 35f), 0f); // sugar highlight

            // --- the syringe, drawn after the hearts so it reads in front of them.
            Art sy = Layer(s, 0.55f);
            Color plastic = new(0.98f, 0.85f, 0.66f);
            sy.Solid(plastic, p => Box(p, 0.05f, -0.02f, 0.62f, 0.15f, 0.08f, -28f));
            sy.Solid(new Color(1f, 0.95f, 0.86f), p => Box(p, 0.05f, -0.02f, 0.2f, 0.12f, 0.03f, -28f)); // barrel wall
            sy.Flat(new Color(0.85f, 0.66f, 0.45f), p => // piston rings
            {
                // Rotating by +28 degrees undoes the body's -28-degree tilt, so the rings can be
                // placed along the barrel's own axis: two pairs near each end.
                v2 q = Rot(p - V(0.05f, -0.02f), 28f);
                float d = float.MaxValue;
                foreach (float t in new[] { -0.48f, -0.36f, 0.36f, 0.48f })
                    foreach (float r in new[] { -0.05f, 0.05f })
                        d = Mathf.Min(d, Circle(q, t, r, 0.014f));
                return d;
            }, 0f);

            Sparkles(s, new Vector3(-0.62f, 0.72f, 0.08f), new Vector3(0.66f, 0.18f, 0.07f), new Vector3(0.30f, 0.82f, 0.06f));
        }

        /// <summary>Two dice with their shadows, dotted motion lines running in from
        /// both sides.</summary>
        private static void Reroll(List<Art> s)
        {
            // Drawn first so both dice cover their shadows. The alpha of 0.3 keeps them light.
            Layer(s).Flat(new Color(InkColor.r, InkColor.g, InkColor.b, 0.3f), p => Mathf.Min(Ellipse(p, -0.4f, -0.82f, 0.36f, 0.07f),
                Ellipse(p, 0.52f, -0.84f, 0.3f, 0.06f)), 0.05f);
            Art loopsArt = Layer(s);
            // from[i] pairs with to[i]. Both arrays must stay the same length, because the loop
            // runs over from.Length.
            v2[] from = { V(-1.22f, 0.62f), V(-1.3f, 0.36f), V(-1.12f, 0.86f), V(1.36f, 0.42f), V(1.4f, 0.16f), V(1.22f, 0.64f) };
            v2[] to = { V(-0.86f, 0.42f), V(-0.92f, 0.2f), V(-0.8f, 0.64f), V(0.98f, 0.22f), V(1.02f, 0.02f), V(0.9f, 0.4f) };
            loopsArt.Ink(p =>
            {
                float d = float.MaxValue;
                for (int i = 0; i < from.Length; i++)
                    d = Mathf.Min(d, Seg(p, from[i], to[i], 0.006f, 0.02f));
                return d;
            }, 0.6f);
            Die(Layer(s), -0.4f, 0f, 0.36f, 18f, 5);   // die 1: five pips
            Die(Layer(s), 0.5f, -0.22f, 0.3f, -24f, 3);  // die 2: three pips
            Sparkles(s, new Vector3(-0.9f, 0.6f, 0.08f), new Vector3(0.95f, 0.45f, 0.07f));
        }

        private static void Die(Art a, float x, float y, float h, float deg, int pips)
        {
            v2 P(v2 p) => Rot(p - V(x, y), -deg);
            // c0–c3 and c4, c1, c2, c5 form the right and top side faces. Ink is used here as the
            // 0.7 scale for c3.y, so changing the ink constant also reshapes the die.
            v2 c0 = V(h, -h), c1 = V(h, h), c2 = V(h * 1.35f, h * 1.3f), c3 = V(h * 1.35f, -h * Ink), c4 = V(-h, h), c5 = V(-h * 0.65f, h * 1.3f);
            a.Solid(new Color(0.8f, 0.8f, 0.86f), p => Mathf.Min(Mathf.Min(Tri(P(p), c0, c1, c2), Tri(P(p), c0, c2, c3)),
                                                       Mathf.Min(Tri(P(p), c4, c1, c2), Tri(P(p), c4, c2, c5))));
            a.Solid(new Color(0.98f, 0.97f, 0.94f), p => Box(P(p), 0f, 0f, h, h, h * 0.18f, 0f));
            // Pips turn with the die: rotate back into the die's frame before locating them.
            float e = h * 0.5f, k = h * 0.17f;
            var dots = new List<v2>();
            // The pip layout follows the usual die faces. An odd count adds the centre pip, so 5
            // gives centre plus four corners. Counts above 6 draw no extra pips, and 0 draws none.
            if (pips % 2 == 1) dots.Add(V(0f, 0f));
            if (pips >= 2) { dots.Add(V(-e, -e)); dots.Add(V(e, e)); }
            if (pips >= 4) { dots.Add(V(e, -e)); dots.Add(V(-e, e)); }
            if (pips == 6) { dots.Add(V(-e, 0f)); dots.Add(V(e, 0f)); }
            v2[] arr = dots.ToArray();
            a.Flat(InkColor, p => { v2 q = P(p); float d = float.MaxValue; foreach (v2 c in arr) d = Mathf.Min(d, Circle(q, c.x, c.y, k)); return d; }, 0f);
        }

        /// <summary>
        /// Each half is rotated ±9 degrees about the card's bottom centre and spread 0.07 outward,
        /// so the halves meet at the bottom and gap apart at the top.
        /// </summary>
        private static v2 LeftHalf(v2 p) => Rot(p - V(-0.07f, -0.62f), -9f) + V(0f, -0.62f);

        private static v2 RightHalf(v2 p) => Rot(p - V(0.07f, -0.62f), 9f) + V(0f, -0.62f);

        /// <summary>A card torn down the middle along a jagged line, both halves tipped
        /// apart from the bottom, scraps at the ends of the tear, and a red "X" over it.</summary>
        private static void Banish(List<Art> s)
        {
            Color paper = new(1f, 0.94f, 0.8f);
            // Both halves share this jagged line. The right outline walks it backwards, so each
            // polygon keeps a consistent winding.
            v2[] core = { V(0.02f, 0.62f), V(-0.06f, 0.4f), V(0.05f, 0.2f), V(-0.05f, 0f), V(0.06f, -0.2f), V(-0.04f, -0.42f), V(0.03f, -0.62f) };
            var lp = new List<v2> { V(-0.42f, 0.62f) };
            lp.AddRange(core);
            lp.Add(V(-0.42f, -0.62f));
            var rp = new List<v2> { V(0.42f, -0.62f) };
            for (int i = core.Length - 1; i >= 0; i--) rp.Add(core[i]);
            rp.Add(V(0.42f, 0.62f));
            v2[] lpa = lp.ToArray(), rpa = rp.ToArray();
            Art a = Layer(s);
            a.Solid(paper, p => Poly(LeftHalf(p), lpa));
            a.Solid(paper, p => Poly(RightHalf(p), rpa));
            // The red header band and gold seal are intersected (Max) with each half's polygon, so
            // they tear along the same edge as the card.
            a.Solid(new Color(0.8f, 0.17f, 0.2f), p => Mathf.Max(Box(LeftHalf(p), 0f, 0.5f, 0.42f, 0.12f, 0f, 0f), Poly(LeftHalf(p), lpa)));
            a.Solid(new Color(0.8f, 0.17f, 0.2f), p => Mathf.Max(Box(RightHalf(p), 0f, 0.5f, 0.42f, 0.12f, 0f, 0f), Poly(RightHalf(p), rpa)));
            a.Solid(new Color(1f, 0.84f, 0.24f), p => Mathf.Min(Mathf.Max(Circle(LeftHalf(p), 0f, -0.05f, 0.2f), Poly(LeftHalf(p), lpa)),
                Mathf.Max(Circle(RightHalf(p), 0f, -0.05f, 0.2f), Poly(RightHalf(p), rpa))));
            // The scraps use untransformed p, so they stay at the tear's ends while the halves tip
            // apart.
            Layer(s, 0.5f).Solid(new Color(0.93f, 0.9f, 0.86f), p => Mathf.Min(Circle(p, 0.04f, 0.72f, 0.1f),
                Mathf.Min(Circle(p, -0.08f, -0.76f, 0.09f), Circle(p, 0.14f, -0.7f, 0.07f))));
            // --- the "X" through the tear, in its own layer on top.
            v2 ta = V(-0.78f, 0.72f), tb = V(0.82f, -0.7f);
            v2 tc0 = V(0.8f, 0.74f), td = V(-0.8f, -0.68f);
            Art x = Layer(s);
            x.Solid(Red, p => Mathf.Min(Seg(p, ta, tb, 0.1f, 0.08f), Seg(p, tc0, td, 0.1f, 0.08f)));
            // Thin white sheen along the upper strokes.
            x.Flat(new Color(1f, 1f, 1f, 0.45f), p => Mathf.Min(Seg(p, V(-0.66f, 0.66f), V(-0.3f, 0.34f), 0.02f, 0.02f), Seg(p, V(0.68f, 0.68f), V(0.36f, 0.4f), 0.02f, 0.02f)), 0f);
        }
    }
}
