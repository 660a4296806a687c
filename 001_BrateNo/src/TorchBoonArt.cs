/*
 * Draws the animated picture for each upgrade stat into a rect with Unity's immediate-mode GUI, so
 * Draw belongs inside an OnGUI pass. Draw first stores the rect's centre, a pixel scale, the
 * outline width and the half-width in static fields, then calls one scene method for the stat.
 * Every scene works in art units, 200 tall and centred on the rect, and the primitives turn those
 * into GUI pixels through P. Each scene derives its pose from repeating phases of t, so the same t
 * always gives the same frame and the loops keep no state of their own. Most shapes are drawn
 * twice, first in ink grown by the outline width and then in colour, and rotations go through
 * GUI.matrix, which Draw and the scenes save and put back.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Animated upgrade-card art: one looped cartoon per stat, drawn with IMGUI in
    /// art coordinates centred on the card. Uses <see cref="CollectorCards"/>' turn,
    /// diamond and inset helpers so the card families look alike.
    /// </summary>
    public static class TorchBoonArt
    {
        /// <summary>
        /// Fixed palette shared by the scenes; Hex builds each colour from a 0xRRGGBB integer with
        /// full alpha, and A scales that alpha per frame.
        /// </summary>
        private static readonly Color Red = Hex(0xE8483B);
        private static readonly Color Gold = Hex(0xFFC93D);
        private static readonly Color GoldDark = Hex(0xE09A1E);
        private static readonly Color Teal = Hex(0x4FD1A5);
        private static readonly Color White = Color.white;
        private static readonly Color Steel = Hex(0xBAC4D0);
        private static readonly Color SteelDark = Hex(0x76808E);
        private static readonly Color Wood = Hex(0xD08F4E);
        private static readonly Color WoodDark = Hex(0x7A4A24);
        private static readonly Color Grip = Hex(0x3A3036);
        private static readonly Color Bone = Hex(0xEEE5CC);
        private static readonly Color Sand = Hex(0xF0C060);
        private static readonly Color Leaf = Hex(0x4DB848);
        private static readonly Color LeafDark = Hex(0x2E7D32);
        private static readonly Color LeafLight = Hex(0x9BE38A);
        private static readonly Color Burlap = Hex(0xC9965A);
        private static readonly Color Glass = Hex(0xD6ECF7);
        private static readonly Color Fire = Hex(0xFF5A2A);

        /// <summary>
        /// Read from ComicTheme on every access, so these scenes share its ink, paper and yellow.
        /// </summary>
        private static Color Ink => ComicTheme.Ink;
        private static Color Paper => ComicTheme.Paper;
        private static Color Yellow => ComicTheme.Yellow;

        /// <summary>Each stat's identity colour.</summary>
        public static Color Tint(StatType s)
        {
            // MaxHealth and HealthRegen fall through to one colour; any stat not listed gets the
            // default colour, as it gets the Twinkles fallback in Draw.
            switch (s)
            {
                case StatType.Damage: return Hex(0xF2564A);
                case StatType.ProjectileCount: return Hex(0xFF9A3C);
                case StatType.ProjectileSpeed: return Hex(0x4CC8F0);
                case StatType.Greed: return Hex(0xF5C343);
                case StatType.MoveSpeed: return Hex(0x5AA8FF);
                case StatType.PickupRange: return Hex(0xE0577F);
                case StatType.ExtraJumps: return Hex(0x52D69A);
                case StatType.CritChance: return Hex(0xFF7A45);
                case StatType.CritDamage: return Hex(0xD9343F);
                case StatType.Evasion: return Hex(0xA88BFF);
                case StatType.AttackSpeed: return Hex(0xFFD24A);
                case StatType.Area: return Hex(0xB86BFF);
                case StatType.Luck: return Hex(0x5BCB4E);
                case StatType.XpGain: return Hex(0x3DD6C0);
                case StatType.Armor: return Hex(0x8FA7C8);
                case StatType.Duration: return Hex(0xE8A95C);
                case StatType.Difficulty: return Hex(0xB0243F);
                case StatType.MaxHealth:
                case StatType.HealthRegen: return Hex(0xF0566E);
                default: return Hex(0xC08CFF);
            }
        }

        /// <summary>Draws the stat's looped action into `r` at time `t` seconds.</summary>
        public static void Draw(Rect r, StatType stat, float t)
        {
            // Sets the frame every primitive reads: o is the rect centre in GUI pixels, k maps art
            // units to pixels so the art is always 200 units tall, rim is the ink-outline width in
            // pixels, and half is the half-width in art units. Example: a 240 × 300 rect gives k =
            // 1.5, rim = max(2, 4.8) = 4.8 and half = 120 / 1.5 = 80.
            o = new Vector2(r.center.x, r.y + r.height * 0.5f);
            // The 0.1 floor keeps k positive for tiny or zero-height rects, so P never collapses
            // every point onto the centre.
            k = Mathf.Max(0.1f, r.height / 200f);
            rim = Mathf.Max(2f, 3.2f * k);
            half = r.width * 0.5f / k;

            var tint = Tint(stat);
            // Scenes rotate and scale through GUI.matrix; the finally block puts it back even if a
            // scene throws, so later GUI drawing is not left turned.
            var m0 = GUI.matrix;
            try
            {
                switch (stat)
                {
                    case StatType.Damage: Damage(t, tint); break;
                    case StatType.ProjectileCount: ProjectileCount(t, tint); break;
                    case StatType.ProjectileSpeed: ProjectileSpeed(t, tint); break;
                    case StatType.Greed: Greed(t); break;
                    case StatType.MoveSpeed: MoveSpeed(t); break;
                    case StatType.PickupRange: PickupRange(t); break;
                    case StatType.ExtraJumps: ExtraJumps(t, tint); break;
                    case StatType.CritChance: CritChance(t); break;
                    case StatType.CritDamage: CritDamage(t, tint); break;
                    case StatType.Evasion: Evasion(t, tint); break;
                    case StatType.AttackSpeed: AttackSpeed(t); break;
                    case StatType.Area: Area(t, tint); break;
                    case StatType.Luck: Luck(t); break;
                    case StatType.XpGain: XpGain(t); break;
                    case StatType.Armor: Armor(t, tint); break;
                    case StatType.Duration: Duration(t, tint); break;
                    case StatType.Difficulty: Difficulty(t); break;
                    case StatType.MaxHealth: Health(t, false); break;
                    case StatType.HealthRegen: Health(t, true); break;
                    // Unlisted stats get six generic sparkles.
                    default: Twinkles(t, 6); break;
                }
            }
            finally { GUI.matrix = m0; }
        }

        /// <summary>
        /// Frame state written by Draw and read by P and the primitives; it is static and replaced
        /// on every call, so the primitives only place shapes correctly once Draw has set it for
        /// the current rect.
        /// </summary>
        private static Vector2 o;
        private static float k, rim, half;

        // ---------------------------------------------------------------- drawing

        // A banded club swings down and bonks, with a burst and a BONK! word.
        private static void Damage(float t, Color tint)
        {
            // c cycles 0 to 1 every 1.25 s. ra is the club angle about the pivot: it eases from
            // -22° to -100° over c 0 to 0.7, then returns on a squared curve so it speeds up into
            // the hit, arriving as c wraps to 0. Example: c = 0.85 gives Sq(0.5) = 0.25, so ra =
            // -100 + 78 × 0.25 = -80.5°.
            float c = Mathf.Repeat(t * 0.8f, 1f);
            float ra = c < 0.7f ? Mathf.Lerp(-22f, -100f, Ease(0f, 0.7f, c)) : Mathf.Lerp(-100f, -22f, Sq(Mathf.InverseLerp(0.7f, 1f, c)));
            // a2 is the impact fade: 1 right after the wrap and 0 by c = 0.3; it drives the burst,
            // the word's size and the trail's fade.
            float a2 = 1f - Ease(0f, 0.3f, c);
            // The trail ramps up during the downstroke and then keeps fading with a2 after the hit
            // rather than vanishing at once.
            float swing = c >= 0.7f ? Mathf.InverseLerp(0.7f, 1f, c) : a2;
            // px, py is where the head lands in art units; the halo, burst and word centre on it.
            const float px = 35.341995f, py = 7.25f;
            const float jx = -100f, jy = 62f;                     // the pivot

            Halo(px, py, 130f, 100f, A(tint, 0.3f));
            // The burst grows from 70 to 130 units while it fades out with a2.
            if (a2 > 0.01f) Burst(px + 8f, py - 4f, 70f + 60f * (1f - a2), Yellow, a2);
            // The swing goes under the club so the club lands on top of it.
            if (swing > 0.01f)
            {
                // Both trails end 6° short of ra, so they sit just behind the club along the
                // swing.
                Arc(jx, jy, 130f, ra - 48f, ra - 6f, 7f, A(White, 0.55f * swing));
                Arc(jx, jy, 98f, ra - 36f, ra - 6f, 5f, A(White, 0.35f * swing));
            }

            // Until the matrix is reset below, everything is drawn in the club's unturned pose and
            // rotated by ra about the pivot.
            var m0 = GUI.matrix;
            Turn(m0, jx, jy, ra);
            // Pass 0 draws every piece in ink grown by rim and pass 1 draws the fills; outlining
            // all pieces before filling any merges their outlines into one silhouette instead of
            // ink lines crossing the club.
            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                for (int p = 0; p < 3; p++)
                {
                    // Three steel bands 16 units apart, each an upright bar with a crossbar above
                    // and another below the head.
                    float tx = -14f + p * 16f;
                    Bar(tx, 52f, tx + 3f, 37f, 3.5f, Steel, ink);
                    Bar(tx - 2f, 37f, tx + 8f, 37f, 3f, Steel, ink);
                    Bar(tx, 72f, tx + 3f, 87f, 3.5f, Steel, ink);
                    Bar(tx - 2f, 87f, tx + 8f, 87f, 3f, Steel, ink);
                }
                // The handle runs from the pivot to x = -54 with a knob just beyond the pivot; the
                // wood then widens from 18 to 26 units and ends in a round cap at x = 28.
                Bar(jx, jy, -54f, jy, 11f, Grip, ink);
                Dot(-102f, jy, 8f, Grip, ink);
                Bar(-58f, jy, -20f, jy, 18f, Wood, ink);
                Bar(-26f, jy, 28f, jy, 26f, Wood, ink);
                Dot(28f, jy, 13f, Wood, ink);
            }
            // Fill-only details drawn after both passes, so they lie on the club without outlines.
            for (int p = 0; p < 3; p++) // grip wraps
                Bar(-92f + p * 12f, 56.5f, -96f + p * 12f, 67.5f, 3f, Hex(0x6A5A62), false);
            Bar(-50f, 58f, 24f, 55f, 3f, A(White, 0.4f), false);
            // Reset before the word so it is not rotated with the club.
            GUI.matrix = m0;

            // The word shows only for c below 0.3: it starts at 34 × 1.35 ≈ 45.9 at the hit,
            // shrinks with a2 and fades out over c 0.15 to 0.3.
            if (c < 0.3f)
                Word(px + 22f, py - 54f, "BONK!", 34f * (1f + 0.35f * Sq(a2)), Yellow, 1f - Ease(0.15f, 0.3f, c), 10f);
        }

        // Two volleys of three shots fan out from a muzzle; a plus badge throbs in the corner.
        private static void ProjectileCount(float t, Color tint)
        {
            // c cycles about every 1.43 s. r2 eases out from 30 to 162 units; at c = 0.5 it is 30
            // + 132 × 0.75 = 129.
            float c = Mathf.Repeat(t * 0.7f, 1f);
            float r2 = 30f + 132f * (1f - Sq(1f - c));            // they ease off rather than popping into position
            // Fades in over the first seventh and out over the last fifth, so shots do not pop at
            // the wrap.
            float alpha = Mathf.Clamp01(c * 7f) * Mathf.Clamp01((1f - c) * 5f);
            // flash is 1 as each volley leaves and 0 by c = 0.2; it drives the muzzle glow and the
            // badge throb.
            float flash = 1f - Ease(0f, 0.2f, c);
            var shot = Color.Lerp(tint, White, 0.4f);

            Halo(0f, 14f, 150f, 100f, A(tint, 0.25f));
            for (int line = 0; line < 2; line++)
                for (int i = 0; i < 3; i++)
                {
                    // Shots leave at -38°, 0° and 38° from straight up (dir is (sin, -cos) and GUI
                    // y grows downward), starting at the muzzle (0, 64); the third is yellow.
                    float ang = (i - 1) * 38f * Mathf.Deg2Rad;
                    var dir = new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang));
                    Comet(dir.x * r2, 64f + dir.y * r2, dir, 12f, 58f, i == 2 ? Yellow : shot, alpha, line == 0);
                }

            Halo(0f, 64f, 40f + 30f * flash, 30f + 20f * flash, A(White, 0.4f + 0.5f * flash));
            // Muzzle ball: ink, fill, then an offset highlight.
            Dot(0f, 64f, 15f, shot, true);
            Dot(0f, 64f, 15f, shot, false);
            Dot(-4f, 60f, 6f, White, false);

            // The plus badge, throbbing with each volley.
            float throb = 1f + 0.3f * Sq(flash);
            // throb peaks at 1.3 with each volley; the plus arms and their thickness scale with
            // it, so the badge keeps its proportions.
            Dot(112f, 34f, 21f * throb, Yellow, true);
            Dot(112f, 34f, 21f * throb, Yellow, false);
            Bar(112f, 34f - 11f * throb, 112f, 34f + 11f * throb, 6f * throb, Ink);
            Bar(112f - 11f * throb, 34f, 112f + 11f * throb, 34f, 6f * throb, Ink);
        }

        // Speed lines stream past a comet that holds its place and wobbles.
        private static void ProjectileSpeed(float t, Color tint)
        {
            // Speed lines are clipped to ±edge, the half-width less a 6-unit margin.
            const float amp = 6f;
            float edge = half - amp;

            // Speed lines.
            const int N = 10;
            for (int i = 0; i < N; i++)
            {
                // Multiples of 0.618034 and 0.381966 wrapped into 0..1 spread the ten lines' speed
                // factor f and height without a visible pattern; y lands in -78..78.
                float f = Mathf.Repeat(i * 0.618034f, 1f);
                float y = -78f + 156f * Mathf.Repeat(i * 0.381966f + 0.05f, 1f);
                // Faster lines are also longer: f = 0 moves 480 units/s with a 40-unit cell, f
                // near 1 about 740 units/s with 120.
                float steps = 480f + 260f * f, cell = 40f + 80f * f;
                // x2 is the line's left end, scrolling left and wrapping over a track of 2·edge +
                // cell so a line fully leaves before it reappears on the right. Example: edge 74
                // and cell 40 give a 188-unit track.
                float x2 = edge - Mathf.Repeat(t * steps + f * 400f, 2f * edge + cell);
                // The segment [x2, x2 + cell] is clipped to ±edge, and slivers of 2 units or less
                // are skipped.
                float x1 = Mathf.Max(-edge, x2);
                float x0 = Mathf.Min(edge, x2 + cell);
                if (x0 - x1 > 2f)
                    Bar(x1, y, x0, y, 3f + 2f * f, A(White, 0.35f + 0.35f * f), false);
            }

            // The head's x flickers between 30 and 38 and its y wobbles ±3; the comet itself stays
            // in place while the lines move.
            float flame = 34f + 4f * Mathf.Sin(t * 11f);
            float yy = 3f * Mathf.Sin(t * 15f);

            Halo(flame - 30f, yy, 130f, 60f, A(tint, 0.45f));
            // Two 8-segment arcs spanning ±55° ahead of the head form a bow wave.
            for (int seg = 0; seg < 2; seg++)
                Arc(flame - 4f, yy, 34f + seg * 14f, -55f, 55f, 3.5f - seg, A(White, 0.65f - 0.25f * seg), false, 8);

            var core = Color.Lerp(tint, White, 0.3f);
            // Pointing right, so the 160-unit tail trails left; ink then fill.
            Comet(flame, yy, Vector2.right, 20f, 160f, core, 1f, true);
            Comet(flame, yy, Vector2.right, 20f, 160f, core, 1f, false);
        }

        // Coins fly in arcs over a tied money sack.
        private static void Greed(float t)
        {
            // flat squashes these resting coins to 0.42 of their width in height.
            Halo(0f, 10f, 140f, 100f, A(Gold, 0.3f));
            Coin(-74f, 78f, 16f, 1f, 1f, true);
            Coin(66f, 80f, 16f, 1f, 1f, true);
            Coin(86f, 70f, 14f, 1f, 1f, true);

            var knot = WoodDark;
            // The sack's pieces share one ink pass and one fill pass, so one outline wraps the
            // whole sack.
            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                Oval(-15f, -46f, 15f, 11f, Burlap, ink);          // gathered top
                Oval(15f, -46f, 15f, 11f, Burlap, ink);
                Oval(0f, -52f, 13f, 12f, Burlap, ink);
                Box(0f, -34f, 34f, 16f, Burlap, ink);             // neck
                Oval(0f, 22f, 60f, 54f, Burlap, ink);             // the swollen body
                Box(0f, -27f, 48f, 9f, knot, ink);                // bound at the mouth
            }
            Oval(-24f, 4f, 14f, 22f, A(White, 0.22f), false);     // highlight
            Oval(16f, 54f, 36f, 14f, A(Hex(0x8A5A2B), 0.35f), false);
            Word(0f, 26f, "$", 56f, Gold, 1f, -6f);

            // Coins tossed out in arcs, alternating sides.
            for (int i = 0; i < 4; i++)
            {
                // Four coins share one toss path, each a quarter cycle apart (about 1.54 s per
                // toss). x reaches that coin's landing offset at ph = 1; y is a parabola from the
                // mouth at -50, highest at ph = 0.4 (y = -74), ending at -20.
                float ph = Mathf.Repeat(t * 0.65f + i * 0.25f, 1f);
                float x = (i == 2 ? -40f : i == 1 ? 70f : i == 0 ? -88f : 104f) * ph;
                float y = -50f - 120f * ph + 150f * ph * ph;
                // |cos| of a per-coin phase makes each coin spin; alpha fades in over the first
                // tenth of the toss and out over the last fifth.
                Coin(x, y, 13f, Mathf.Abs(Mathf.Cos(t * 7f + i * 1.7f)), Mathf.Clamp01(ph * 10f) * Mathf.Clamp01((1f - ph) * 5f));
            }

            // Different Blink indices give each twinkle its own rate and phase.
            Twinkle(-96f, -46f, 12f, Blink(t, 0), Gold);
            Twinkle(96f, -70f, 10f, Blink(t, 1), Gold);
            Twinkle(112f, 14f, 9f, Blink(t, 2), Gold);
        }

        // Face on, it turns like a real coin instead of flat-stamping one.
        private static void Coin(float x, float y, float r, float face, float alpha, bool flat = false)
        {
            // rx narrows with face to show the coin turning edge-on, floored at 0.15 r so it never
            // vanishes; flat coins keep full width but 0.42 of the height.
            float rx = r * Mathf.Max(0.15f, face), ry = flat ? r * 0.42f : r;
            // Ink outline, then the gold face, a darker inner disc and a highlight, all scaled by
            // alpha; the ink takes gold's alpha through Pick.
            Oval(x, y, rx, ry, A(Gold, alpha), true);
            Oval(x, y, rx, ry, A(Gold, alpha), false);
            Oval(x, y, rx * 0.66f, ry * 0.66f, A(GoldDark, alpha), false);
            Oval(x - rx * 0.3f, y - ry * 0.3f, rx * 0.25f, ry * 0.25f, A(White, 0.8f * alpha), false);
        }

        // A winged shoe bounding along, with speed lines and dust puffs behind it.
        private static void MoveSpeed(float t)
        {
            // Dipped at the spring of each stride, up at the apex, over and over.
            float lift = -9f * Mathf.Abs(Mathf.Sin(t * 7f));
            // px is the shoe's x; py bobs between 8 and -1, up being negative y, about every 0.45
            // s.
            const float px = 18f;
            float py = 8f + lift;

            for (int i = 0; i < 5; i++)
            {
                // Each of five lines slides left at 360 units/s, its offset cycling 0..110 and
                // fading as it grows; its left end is held 6 units inside the card edge, and lines
                // of 2 units or less are skipped.
                float len = Mathf.Repeat(t * 360f + i * 47f, 110f);
                float ly = py - 44f + i * 20f;
                float lw = 40f + 28f * Mathf.Repeat(i * 0.618f, 1f);
                float x1 = px - 52f - len;
                float x0 = Mathf.Max(-half + 6f, x1 - lw);
                if (x1 - x0 > 2f)
                    Bar(x0, ly, x1, ly, 4f, A(White, 0.65f * (1f - len / 110f)));
            }
            for (int i = 0; i < 3; i++)
            {
                // Three dust puffs, a third of a cycle apart, drift back and up, growing from
                // radius 9 to 19 while fading.
                float a = Mathf.Repeat(t * 1.5f + i / 3f, 1f);
                Dot(px - 40f - 80f * a, py + 34f - 12f * a, 9f + 10f * a, A(Paper, 0.75f * (1f - a)), false);
            }

            // The flap swings the feathers by up to ±12° around their base angles.
            float bob = 12f * Mathf.Sin(t * 14f);                 // the wing flaps
            float cx = px - 36f, cy = py - 22f;                   // wing root
            var m0 = GUI.matrix;
            // Outer loop is ink then fill. Each Turn starts from m0, so the feather rotations
            // replace one another instead of stacking; feathers fan at 6°, 30° and 54°, and later
            // feathers swing further with the flap (0.6, 0.8 and 1.0 of bob).
            for (int pass = 0; pass < 2; pass++)
                for (int j = 0; j < 3; j++)
                {
                    Turn(m0, cx, cy, 6f + j * 24f + bob * (0.6f + 0.2f * j));
                    Oval(cx - 30f + j * 3f, cy, 32f - j * 5f, 9f, j == 1 ? Paper : White, pass == 0);
                }
            GUI.matrix = m0;

            // The shoe: upper, toe, collar and sole.
            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                // Upper, toe box, toe tip, heel, collar and sole share the two passes, so one
                // outline wraps the shoe.
                Box(px - 18f, py - 26f, 40f, 50f, Red, ink);
                Box(px + 8f, py + 8f, 76f, 30f, Red, ink);
                Dot(px + 44f, py + 10f, 16f, Red, ink);
                Dot(px - 26f, py + 12f, 12f, Red, ink);
                Box(px - 18f, py - 52f, 46f, 10f, Paper, ink);
                Bar(px - 36f, py + 27f, px + 56f, py + 27f, 11f, Paper, ink);
            }
            // Fill-only stripe, three lace bars and a shine, drawn over the finished shoe.
            Bar(px - 10f, py - 4f, px + 30f, py + 14f, 7f, Paper, false);
            for (int i = 0; i < 3; i++)
                Bar(px + 2f + i * 4f, py - 22f + i * 10f, px + 16f + i * 4f, py - 22f + i * 10f, 4f, Paper, false);
            Bar(px + 30f, py - 2f, px + 52f, py - 2f, 3f, A(White, 0.45f), false);
        }

        // Gems fly into a magnet through pulsing field rings.
        private static void PickupRange(float t)
        {
            for (int i = 0; i < 3; i++)
            {
                // Three field rings, a third of a cycle apart, shrink from radius 120 to 24 about
                // (10, 0) as c rises, brightest midway through sin(c·π).
                float c = Mathf.Repeat(t * 0.7f + i / 3f, 1f);
                Arc(10f, 0f, 120f - 96f * c, -58f, 58f, 3f, A(White, 0.55f * Mathf.Sin(c * Mathf.PI)), false, 8);
            }
            // Gems accelerate toward the poles.
            for (int i = 0; i < 5; i++)
            {
                // Five gems start near the right edge, spread over y -72..72, and head for points
                // between the poles; squaring ph makes them speed up as they close in.
                float ph = Mathf.Repeat(t * 0.55f + i * 0.2f, 1f);
                var s = new Vector2(half - 16f, -72f + i * 36f);
                var e = new Vector2(4f, 0f + (i - 2) * 4f);
                var p = Vector2.Lerp(s, e, ph * ph);
                float a = Mathf.Clamp01(ph * 6f) * Mathf.Clamp01((1f - ph) * 8f);
                // The trail points back toward the start and lengthens up to 36 units as the gem
                // nears the end.
                var dir = (s - e).normalized;
                Bar(p.x, p.y, p.x + dir.x * 36f * ph, p.y + dir.y * 36f * ph, 4f, A(White, 0.35f * a));
                // Shrinks on the way in.
                float gr = 22f - 6f * ph;
                Gem(p.x, p.y, gr, A(Teal, a), true);
                Gem(p.x, p.y, gr, A(Teal, a), false);
                Gem(p.x - gr * 0.12f, p.y - gr * 0.12f, gr * 0.3f, A(White, 0.8f * a), false);
            }

            const float bx = -70f;
            var m0 = GUI.matrix;
            // Rocks ±4° about the band's centre; the whole magnet is drawn in this turned frame
            // until m0 is restored.
            Turn(m0, bx, 0f, 4f * Mathf.Sin(t * 3f));             // held, not balanced
            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                // The band is the left half-circle, 90° to 270° at radius 36, its two ends carried
                // right to x = -14, where steel poles continue to x = 10 at y = ±36.
                Arc(bx, 0f, 36f, 90f, 270f, 26f, Red, ink, 12);   // the band, pole to pole
                Bar(bx, -36f, -14f, -36f, 26f, Red, ink);
                Bar(bx, 36f, -14f, 36f, 26f, Red, ink);
                Bar(-14f, -36f, 10f, -36f, 26f, Steel, ink);      // the steel poles
                Bar(-14f, 36f, 10f, 36f, 26f, Steel, ink);
            }
            Arc(bx, 0f, 42f, 200f, 255f, 3f, A(White, 0.5f), false, 5);
            Bar(-66f, -43f, -20f, -43f, 3f, A(White, 0.5f), false);
            GUI.matrix = m0;
        }

        // A spring launches a board, with chevrons rising off it.
        private static void ExtraJumps(float t, Color tint)
        {
            // slot is 0 with the spring compressed and 1 at full stretch, so the board's y runs
            // from 36 down to -8, up being negative y.
            float slot = Mathf.Abs(Mathf.Sin(t * 3f));
            float deck = 66f - (30f + 44f * slot);                // height of the board

            var drop = Color.Lerp(tint, White, 0.35f);
            // Outer loop is the ink/fill pass; three chevrons a third of a cycle apart rise 50
            // units from just above the board, faded in and out by sin(ph·π).
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < 3; i++)
                {
                    float ph = Mathf.Repeat(t * 0.9f + i / 3f, 1f);
                    float y = deck - 26f - 50f * ph;
                    var c = A(drop, Mathf.Sin(ph * Mathf.PI));
                    Bar(-24f, y + 12f, 0f, y - 10f, 9f, c, pass == 0);
                    Bar(0f, y - 10f, 24f, y + 12f, 9f, c, pass == 0);
                    Dot(0f, y - 10f, 4.5f, c, pass == 0);
                }

            // Puffs at the base while the spring is compressed.
            float full = 1f - slot;
            // full is 1 while compressed, so the base puffs are largest and most opaque then.
            Dot(-62f, 68f, 6f + 10f * full, A(Paper, 0.7f * full), false);
            Dot(62f, 68f, 6f + 10f * full, A(Paper, 0.7f * full), false);

            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                // Six zigzag segments from the plate at y 68 to just below the board: x goes 0,
                // -30, 30, -30, 30, -30, 0, so both ends meet the centre, with a dot rounding each
                // joint.
                for (int i = 0; i < 6; i++)
                {
                    float y0 = Mathf.Lerp(68f, deck + 6f, i / 6f), y1 = Mathf.Lerp(68f, deck + 6f, (i + 1) / 6f);
                    float x0 = i == 0 ? 0f : (i % 2 == 1 ? -30f : 30f), x1 = i + 1 == 6 ? 0f : ((i + 1) % 2 == 1 ? -30f : 30f);
                    Bar(x0, y0, x1, y1, 8f, Steel, ink);
                    Dot(x1, y1, 4f, Steel, ink);
                }
                // Plate and board sit in the same passes as the spring, so one outline wraps all
                // three.
                Box(0f, 74f, 96f, 12f, SteelDark, ink);           // plate
                Box(0f, deck - 2f, 84f, 12f, Red, ink);           // the board
            }
            Bar(-38f, deck - 5f, 30f, deck - 5f, 2.5f, A(White, 0.5f), false);
        }

        // A dart flies into a target; the hit shakes the target and bursts.
        private static void CritChance(float t)
        {
            // c cycles about every 1.67 s, and the dart lands at c = 0.22.
            float c = Mathf.Repeat(t * 0.6f, 1f);
            bool landed = c >= 0.22f;
            // The impact shake starts at 1 and decays: at c = 0.32 it is e^-1.4 ≈ 0.25.
            float klang = landed ? Mathf.Exp(-(c - 0.22f) * 14f) : 0f;          // 1 at impact
            const float restX = 30f, restY = -4f;
            // Only the target shakes, ±4 units in x at high frequency; its y stays at rest.
            float hitX = restX + 4f * klang * Mathf.Sin(t * 60f);
            const float hitY = restY;

            // The target on its easel.
            for (int pass = 0; pass < 2; pass++)
            {
                // Easel legs run from behind the target out to both feet, ink then fill.
                Bar(30f, 26f, -6f, 92f, 9f, Wood, pass == 0);
                Bar(30f, 26f, 66f, 92f, 9f, Wood, pass == 0);
            }
            // The red disc drawn as ink gives the outer outline; each ring then lays an ink disc
            // and a coloured disc 1.8 units smaller, leaving thin ink rings.
            Dot(hitX, hitY, 70f, Red, true);
            // Radii 70, 56, 42, 28 and 14 come out red, paper, red, paper and yellow.
            for (int r = 0; r < 5; r++)
            {
                float rr = 70f - r * 14f;
                Dot(hitX, hitY, rr, Ink, false);
                Dot(hitX, hitY, rr - 1.8f, r == 4 ? Yellow : r % 2 == 0 ? Red : Paper, false);
            }
            if (landed)
            {
                // The hit burst lasts from c 0.22 to 0.42, growing from 50 to 110 units as it
                // fades.
                float delay = 1f - Ease(0.22f, 0.42f, c);
                if (delay > 0.01f) Burst(hitX, hitY, 50f + 60f * (1f - delay), Yellow, delay);
            }

            // The tip eases from (-70, -38) to the shaking hit point over the flight; the
            // direction uses the rest point, so the dart does not swivel with the shake.
            var tip = new Vector2(-70f, -38f);
            var land = Vector2.Lerp(tip, new Vector2(hitX, hitY), Ease(0f, 0.22f, c));
            var along = (new Vector2(restX, restY) - tip).normalized;
            // Fades in over c 0 to 0.06 and out over 0.86 to 0.97, so the dart stays stuck in the
            // target for most of the cycle.
            float vanish = Mathf.Clamp01(c / 0.06f) * (1f - Ease(0.86f, 0.97f, c));

            // Motion dashes behind it in flight.
            if (!landed)
                for (int i = 1; i <= 3; i++)
                    Bar(land.x - along.x * (70f + i * 8f), land.y - along.y * (70f + i * 8f) + (i - 2) * 7f,
                        land.x - along.x * (110f + i * 10f), land.y - along.y * (110f + i * 10f) + (i - 2) * 7f,
                        3f, A(White, 0.45f * vanish), false);
            Dart(land, along, vanish, true);
            Dart(land, along, vanish, false);
        }

        /// <summary>A dart with its tip at `tip`, flying along `dir`.</summary>
        private static void Dart(Vector2 tip, Vector2 dir, float alpha, bool ink)
        {
            // Back from the tip, along the axis.
            Vector2 At(float d) => tip - dir * d;
            // Distances run back from the tip: steel point 0 to 14, brass band 14 to 38, thin
            // shaft 38 to 58, and a red flight narrow at 48 and wide at 72.
            var wing = At(14f);
            var shaft = At(38f);
            var stave = At(58f);
            var grip = At(48f);
            var cap = At(72f);
            Tri(tip.x, tip.y, wing.x, wing.y, 4.5f, A(Steel, alpha), ink);
            Bar(wing.x, wing.y, shaft.x, shaft.y, 9f, A(Gold, alpha), ink);     // brass band
            Bar(shaft.x, shaft.y, stave.x, stave.y, 3.5f, A(Grip, alpha), ink);
            Tri(grip.x, grip.y, cap.x, cap.y, 13f, A(Red, alpha), ink);
        }

        // A slash crosses the card, then rays, bursts and CRIT! pop and shake.
        private static void CritDamage(float t, Color tint)
        {
            // c cycles about every 1.67 s. roll draws the slash out over c 0 to 0.12, and uw fades
            // it over 0.18 to 0.45.
            float c = Mathf.Repeat(t * 0.6f, 1f);
            float roll = Ease(0f, 0.12f, c);
            float uw = 1f - Ease(0.18f, 0.45f, c);
            float j = c - 0.1f;
            // From c = 0.1, pop starts at 1.35 and settles toward 1, while the shake amplitude u
            // starts at 3 and decays faster.
            float pop = j < 0f ? 0f : 1f + 0.35f * Mathf.Exp(-j * 10f);
            float u = j < 0f ? 0f : 3f * Mathf.Exp(-j * 8f);
            // Unlike frequencies on x and y make the shake jitter rather than trace a line.
            float shock = u * Mathf.Sin(t * 70f), shockY = u * Mathf.Cos(t * 53f);

            Halo(0f, 0f, 150f, 110f, A(tint, 0.35f));

            if (pop > 0f)
            {
                // Rays flying out from the hit.
                float seq = Mathf.InverseLerp(0.1f, 0.6f, c);
                // seq spans c 0.1 to 0.6; seven rays 51.4° apart (360 / 7), on an ellipse
                // flattened to 0.75 in y, ease out from radius 60 to 140 while fading.
                for (int pass = 0; pass < 2; pass++)
                    for (int p = 0; p < 7; p++)
                    {
                        float ang = (p * 51.4f + 20f) * Mathf.Deg2Rad;
                        var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) * 0.75f);
                        float r = 60f + 80f * (1f - Sq(1f - seq));
                        // Each ray's tip sits 16 units outside its base, so it points away from
                        // the hit.
                        Tri(dir.x * (r + 16f), dir.y * (r + 16f), dir.x * r, dir.y * r, 6f, A(Yellow, 1f - seq), pass == 0);
                    }
                // A fire burst behind a smaller yellow one, both scaled by pop; the word rides the
                // same shake.
                Burst(shock, shockY, 170f * pop, Fire, 1f);
                Burst(shock, shockY, 120f * pop, Yellow, 1f);
                Word(shock, shockY + 2f, "CRIT!", 44f * pop, Red, 1f, -8f);
            }

            // The slash streak, fading after the pop.
            if (uw > 0.01f)
            {
                var aS = new Vector2(-140f, -78f);
                // The slash grows from (-140, -78) toward (140, 78); two triangles with tips at
                // the ends and bases at the midpoint form a lens, widest in the middle.
                var b = Vector2.Lerp(aS, new Vector2(140f, 78f), roll);
                var sd = Vector2.Lerp(aS, b, 0.5f);
                Halo(sd.x, sd.y, 110f * roll + 10f, 40f, A(White, 0.35f * uw));
                Tri(aS.x, aS.y, sd.x, sd.y, 7f, A(White, uw), false);
                Tri(b.x, b.y, sd.x, sd.y, 7f, A(White, uw), false);
            }
        }

        // An arrow flies past a ducking rogue, leaving an afterimage and a MISS! word.
        private static void Evasion(float t, Color tint)
        {
            // gx is the rogue's x and feet its ground line; c cycles every 2 s.
            const float gx = -8f, feet = 70f;
            float c = Mathf.Repeat(t * 0.5f, 1f);

            // The rogue ducks just as the arrow passes.
            float had = Ease(0.22f, 0.32f, c) * (1f - Ease(0.62f, 0.78f, c));
            // An upright afterimage appears as the duck starts (c 0.24 to 0.3) and fades out by
            // 0.7, tinted and fill-only.
            float ghost = 0.55f * Ease(0.24f, 0.3f, c) * (1f - Ease(0.42f, 0.7f, c));
            if (ghost > 0.01f) Rogue(gx, feet, 1f, 1f, A(Color.Lerp(tint, White, 0.6f), ghost), true);
            // At full duck the rogue is 1.16 wide and 0.58 tall about its feet and shifted 12
            // left. The hood centre, 112 above the feet, drops from y -42 to 70 - 112 × 0.58 ≈ 5,
            // well below the arrow's path at -38.
            Rogue(gx - 12f * had, feet, 1f + 0.16f * had, 1f - 0.42f * had, Hex(0x5B4A8C), false);

            // The arrow crosses over c 0.3 to 0.52 from half - 100 to the left edge, and is
            // skipped at either end of that span.
            float a = Mathf.InverseLerp(0.3f, 0.52f, c);
            if (a > 0f && a < 1f)
            {
                float ax = Mathf.Lerp(half - 100f, -half + 4f, a);
                float al = Mathf.Clamp01(a * 6f) * Mathf.Clamp01((1f - a) * 6f);
                // With angle 180 the shaft extends right of the tip, so these streaks at ax +
                // 100..150 trail just behind it.
                for (int i = 0; i < 2; i++)
                    Bar(ax + 100f, -44f + i * 12f, ax + 150f, -44f + i * 12f, 3f, A(White, 0.4f * al));
                Arrow(ax, -38f, 180f, 96f, al, true);
                Arrow(ax, -38f, 180f, 96f, al, false);
            }

            // MISS! appears over c 0.36 to 0.4 and fades over 0.75 to 0.85; its size starts at 1.3
            // times and settles by 0.48.
            float mg = Ease(0.36f, 0.4f, c) * (1f - Ease(0.75f, 0.85f, c));
            if (mg > 0.01f) Word(56f, -56f, "MISS!", 32f * (1f + 0.3f * (1f - Ease(0.36f, 0.48f, c))), Yellow, mg, 8f);
        }

        /// <summary>A ducking rogue, scaled about its own feet so it reads as squashed down, not shrunk.</summary>
        private static void Rogue(float x, float feet, float sx, float sy, Color cloak, bool ghost)
        {
            var m0 = GUI.matrix;
            var pivot = P(x, feet);
            // Scales about the feet: the matrix moves the pivot to the origin, scales, then moves
            // it back, so the feet stay on the ground. Unit scale skips this.
            if (sx != 1f || sy != 1f)
                GUI.matrix = m0 * Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(sx, sy, 1f))
                              * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            // A ghost starts at pass 1, so it draws fills only.
            for (int pass = ghost ? 1 : 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                Tri(x, feet - 112f, x, feet, 40f, cloak, ink);    // cloak
                Dot(x, feet - 112f, 24f, cloak, ink);             // hood
            }
            // Shading, belt, face and eyes are drawn only on the solid rogue.
            if (!ghost)
            {
                Bar(x - 4f, feet - 84f, x - 14f, feet - 4f, 3f, A(Ink, 0.35f), false);
                Bar(x - 25f, feet - 40f, x + 25f, feet - 46f, 6f, Hex(0x8A6A3A), false);    // belt
                Dot(x + 3f, feet - 108f, 14f, Hex(0x1E1A2A), false);
                Box(x - 3f, feet - 110f, 5f, 3f, Yellow, false);  // eyes
                Box(x + 9f, feet - 110f, 5f, 3f, Yellow, false);
            }
            GUI.matrix = m0;
        }

        /// <summary>An arrow with its tip at (x, y), pointing along `angle` degrees, `len` long.</summary>
        private static void Arrow(float x, float y, float angle, float len, float alpha, bool ink)
        {
            // angle 0 points along +x and 180 along -x, so at 180 the shaft lies right of the tip.
            // Distances run back from the tip: steel head over the first 16 units, wooden shaft to
            // len, and red fletching from len - 22 to len + 2 with its narrow end forward.
            float rad = angle * Mathf.Deg2Rad;
            var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            // Back from the tip, along the shaft.
            Vector2 At(float s) => new Vector2(x - dir.x * s, y - dir.y * s);
            var head = At(16f);
            var tail = At(len);
            var fletch = At(len - 22f);
            var end = At(len + 2f);
            Bar(head.x, head.y, tail.x, tail.y, 4f, A(Wood, alpha), ink);
            Tri(x, y, head.x, head.y, 7f, A(Steel, alpha), ink);
            Tri(fletch.x, fletch.y, end.x, end.y, 9f, A(Red, alpha), ink);
        }

        // A sword swinging fast, with afterimages and swipe crescents.
        private static void AttackSpeed(float t)
        {
            const float px = 0f, py = 58f;                        // the pivot, at the hilt

            for (int i = 0; i < 3; i++)
            {
                // Three crescents at 2.6 cycles/s, a third apart; each shows only in the first 45%
                // of its cycle, fading to 0 while its radius grows from 118 to about 122.5. They
                // centre on -136°, -90° (straight up) and -44°.
                float ph = Mathf.Repeat(t * 2.6f + i / 3f, 1f);
                if (ph > 0.45f) continue;
                float a = -90f + (i - 1) * 46f;
                Crescent(px, py, 118f + 10f * ph, a - 34f, a + 34f, 9f, A(White, 1f - ph / 0.45f));
            }

            var m0 = GUI.matrix;
            // The loop variable k hides the scale field only inside this method; the primitives
            // still read the field. The two faint fill-only afterimages lag the sword by 0.7 and
            // 0.35 radians of phase.
            for (int k = 2; k >= 1; k--)                          // afterimages, most lagged first
            {
                Turn(m0, px, py, 30f * Mathf.Sin(t * 10f - k * 0.35f));
                Bar(px, py - 4f, px, py - 108f, 20f, A(White, 0.2f), false);
                Tri(px, py - 134f, px, py - 108f, 10f, A(White, 0.2f), false);
            }
            // The sword swings ±30° about the hilt at 10 rad/s.
            Turn(m0, px, py, 30f * Mathf.Sin(t * 10f));
            // Grip, pommel, blade and crossguard share the two passes, so one outline wraps the
            // sword.
            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                Bar(px, py + 4f, px, py + 30f, 10f, Grip, ink);   // grip
                Dot(px, py + 34f, 8f, Gold, ink);                 // pommel
                Tri(px, py - 134f, px, py - 108f, 10f, Steel, ink); // blade tip
                Bar(px, py - 4f, px, py - 108f, 20f, Steel, ink);
                Bar(px - 28f, py, px + 28f, py, 10f, Gold, ink);  // crossguard
            }
            Bar(px, py - 12f, px, py - 102f, 4f, SteelDark, false);
            Bar(px - 6f, py - 18f, px - 6f, py - 98f, 2.5f, A(White, 0.7f), false);
            GUI.matrix = m0;
        }

        // An orb swells and shrinks while arrows push outward around it.
        private static void Area(float t, Color tint)
        {
            // e runs 0 to 1 and back about every 2.86 s, so the orb radius br ranges from 26 to
            // 54.
            float e = 0.5f - 0.5f * Mathf.Cos(t * 2.2f);          // swells and shrinks
            float br = 26f + 28f * e;

            // An outer ring of 18 dashes and an inner ring of 10 turn in opposite directions at
            // 12°/s.
            Dashes(0f, 0f, 60f, 18, t * 12f, A(Ink, 0.55f));
            Dashes(0f, 0f, 26f, 10, -t * 12f, A(Ink, 0.3f));

            for (int pass = 0; pass < 2; pass++)                  // pushing out, at the orb's face
                for (int i = 0; i < 4; i++)
                {
                    float a = (45f + 90f * i) * Mathf.Deg2Rad;
                    // Arrows sit on the diagonals and ride out 10 units with the swell; each
                    // head's base at r + 20 overlaps the bar's end at r + 22 so no gap shows.
                    float cx = Mathf.Cos(a), cy = Mathf.Sin(a), r = 58f + 10f * e;
                    Bar(cx * r, cy * r, cx * (r + 22f), cy * (r + 22f), 9f, Yellow, pass == 0);
                    Tri(cx * (r + 42f), cy * (r + 42f), cx * (r + 20f), cy * (r + 20f), 14f, Yellow, pass == 0);
                }

            var core = Color.Lerp(tint, White, 0.25f);
            // Glow, ink and fill for the orb, then a shaded inner disc and a highlight, all scaled
            // by br.
            Halo(0f, 0f, br * 2.2f, br * 2.2f, A(tint, 0.5f));
            Dot(0f, 0f, br, core, true);
            Dot(0f, 0f, br, core, false);
            Dot(br * 0.12f, br * 0.15f, br * 0.8f, Color.Lerp(core, tint, 0.6f), false);
            Dot(-br * 0.35f, -br * 0.35f, br * 0.28f, A(White, 0.85f), false);
        }

        // A swaying four-leaf clover.
        private static void Luck(float t)
        {
            Halo(0f, -10f, 120f, 100f, A(Gold, 0.35f));

            var m0 = GUI.matrix;
            // Sways ±7° about (24, 80), the stem's foot.
            Turn(m0, 24f, 80f, 7f * Mathf.Sin(t * 1.5f));         // sways from where it's set down
            // pivot is the swayed frame; each leaf composes its own turn on top of it, and the
            // matrix is set back to pivot before the stem, so turns never stack.
            var pivot = GUI.matrix;
            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                GUI.matrix = pivot;
                Bar(0f, -10f, 8f, 32f, 8f, LeafDark, ink);        // stem
                Dot(8f, 32f, 4f, LeafDark, ink);
                Bar(8f, 32f, 24f, 80f, 8f, LeafDark, ink);
                for (int i = 0; i < 4; i++)
                {
                    // Each leaf is two dots and a diamond turned 45 + 90i degrees about the centre
                    // (0, -10), giving four heart-shaped leaves on the diagonals.
                    GUI.matrix = pivot * CollectorCards.Turn(45f + 90f * i, P(0f, -10f));
                    Dot(34f, -24f, 19f, Leaf, ink);
                    Dot(34f, 4f, 19f, Leaf, ink);
                    Gem(17f, -10f, 40f, Leaf, ink);
                }
            }
            // Fill-only veins along each leaf's axis, and seams turned 45° further so they fall
            // between leaves.
            for (int i = 0; i < 4; i++)
            {
                GUI.matrix = pivot * CollectorCards.Turn(45f + 90f * i, P(0f, -10f));
                Bar(4f, -10f, 44f, -10f, 2.5f, A(LeafDark, 0.7f), false);
                Dot(40f, -27f, 6f, A(LeafLight, 0.85f), false);
                GUI.matrix = pivot * CollectorCards.Turn(90f + 90f * i, P(0f, -10f));   // seams between the leaves
                Bar(6f, -10f, 30f, -10f, 2.5f, A(LeafDark, 0.8f), false);
            }
            GUI.matrix = pivot;
            Dot(0f, -10f, 6f, LeafDark, false);
            // Restored before the twinkles so they do not sway.
            GUI.matrix = m0;

            Twinkle(-92f, -60f, 13f, Blink(t, 0), Gold);
            Twinkle(88f, -42f, 11f, Blink(t, 1), Gold);
            Twinkle(-70f, 54f, 10f, Blink(t, 2), Gold);
            Twinkle(104f, 40f, 9f, Blink(t, 3), Gold);
        }
        // XP gems rise past a bobbing crystal marked XP.
        private static void XpGain(float t)
        {
            for (int i = 0; i < 6; i++)                           // rising gems
            {
                // Six gems with golden-ratio offsets, 0.35 to 0.5 cycles/s, on alternating sides
                // at |x| 70 to 130; each rises from y 84 to -84, faded by sin(ph·π).
                float off = Mathf.Repeat(i * 0.618034f, 1f);
                float ph = Mathf.Repeat(t * (0.35f + 0.15f * off) + off, 1f);   // staggered
                float x = (i % 2 == 0 ? -1f : 1f) * (70f + 60f * Mathf.Repeat(i * 0.381966f, 1f));
                float y = 84f - 168f * ph;
                float a = Mathf.Sin(ph * Mathf.PI);
                Gem(x, y, 18f, A(Teal, a), true);
                Gem(x, y, 18f, A(Teal, a), false);
                Gem(x - 2f, y - 2f, 6f, A(White, 0.8f * a), false);               // glint
            }

            // The crystal bobs ±5; its two triangles share a base at ly - 30 with half-width 50,
            // one pointing up to ly - 72 and one down to ly + 74.
            float ly = -6f + 5f * Mathf.Sin(t * 2f);               // the crystal bobs
            Halo(0f, ly, 110f, 110f, A(Teal, 0.45f));
            for (int pass = 0; pass < 2; pass++)                  // top and bottom halves
            {
                Tri(0f, ly - 72f, 0f, ly - 30f, 50f, Teal, pass == 0);
                Tri(0f, ly + 74f, 0f, ly - 30f, 50f, Teal, pass == 0);
            }
            // Fill-only facet lines from the girdle's ends and centre to both points.
            var wind = A(Hex(0x1F8F7A), 0.6f);                     // facet lines
            Bar(-25f, ly - 30f, 0f, ly + 74f, 2.5f, wind, false);
            Bar(25f, ly - 30f, 0f, ly + 74f, 2.5f, wind, false);
            Bar(0f, ly - 30f, 0f, ly + 74f, 2.5f, wind, false);
            Bar(-25f, ly - 30f, 0f, ly - 72f, 2.5f, wind, false);
            Bar(25f, ly - 30f, 0f, ly - 72f, 2.5f, wind, false);
            // The girdle across the widest point.
            Bar(-50f, ly - 30f, 50f, ly - 30f, 3f, Hex(0x9AF0D8), false);
            Tri(-26f, ly - 58f, -26f, ly - 36f, 7f, A(White, 0.75f), false);    // catches the light
            Twinkle(-34f, ly - 52f, 16f, 0.5f + 0.5f * Mathf.Sin(t * 3f), White);

            // Paper-coloured, untilted label centred on the lower half.
            Word(0f, ly + 12f, "XP", 34f, Paper, 1f, 0f);
        }

        // Arrows glance off a shield, which is knocked back a little on each hit.
        private static void Armor(float t, Color tint)
        {
            // stop is the knock-back from the latest hit: the two arrows run half a cycle apart,
            // each hits at p = 0.3, and its share then decays as e^(-12(p - 0.3)). This loop
            // variable is the arrow index, not an ink pass.
            float stop = 0f;
            for (int pass = 0; pass < 2; pass++)
            {
                float p = Mathf.Repeat(t * 0.7f + pass * 0.5f, 1f);
                if (p >= 0.3f) stop = Mathf.Max(stop, Mathf.Exp(-(p - 0.3f) * 12f));
            }
            const float baseX = -12f, baseY = -4f;
            // The shield jumps up to 6 units left on a hit and eases back.
            float offX = -6f * stop;
            float ax = baseX + offX, ay = baseY;

            // The face colour is the tint pulled 30% toward ink, drawn fill-only inside the steel
            // rim.
            var g = Color.Lerp(tint, Ink, 0.3f);
            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                Box(ax, ay - 34f, 104f, 64f, Steel, ink);         // shield top
                Tri(ax, ay + 76f, ax, ay - 2f, 52f, Steel, ink);  // shield point
            }
            Box(ax, ay - 32f, 84f, 50f, g);
            Tri(ax, ay + 58f, ax, ay - 7f, 42f, g);
            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                Bar(ax, ay - 52f, ax, ay + 40f, 12f, Gold, ink);  // the cross
                Bar(ax - 34f, ay - 26f, ax + 34f, ay - 26f, 12f, Gold, ink);
            }
            for (int s = -1; s <= 1; s += 2)                      // rivets
            {
                Dot(ax + s * 46f, ay - 61f, 3.5f, SteelDark, false);
                Dot(ax + s * 46f, ay - 10f, 3.5f, SteelDark, false);
            }
            Bar(ax - 36f, ay - 40f, ax - 22f, ay - 54f, 5f, A(White, 0.5f), false);

            for (int i = 0; i < 2; i++)
            {
                float p = Mathf.Repeat(t * 0.7f + i * 0.5f, 1f);
                float lane = i == 0 ? -34f : 18f;
                // Before p = 0.3 the arrow flies in from half - 96 to x = 44, just past the
                // shield's right edge at rest (-12 + 104 / 2 = 40).
                if (p < 0.3f)
                {
                    float a = p / 0.3f;                         // flying in
                    float x0 = Mathf.Lerp(half - 96f, 44f, a);
                    float al = Mathf.Clamp01(a * 5f);
                    Arrow(x0, lane, 180f, 90f, al, true);
                    Arrow(x0, lane, 180f, 90f, al, false);
                    continue;
                }
                // s spans the rest of the cycle: the arrow drifts right from 50 to 80, rises then
                // falls on a parabola (highest at s ≈ 0.58, ending 10 above its lane), turns from
                // 180° to 250°, and fades over s 0.2 to 0.75.
                float s = (p - 0.3f) / 0.7f;
                // Glancing off and tumbling away.
                float at = 50f + 30f * s;
                float ay2 = lane - 70f * s + 60f * s * s;
                float af = 1f - Ease(0.2f, 0.75f, s);
                Arrow(at, ay2, 180f + 70f * s, 90f, af, true);
                Arrow(at, ay2, 180f + 70f * s, 90f, af, false);
                // For the first quarter of s a burst and four sparks at -60°, -20°, 20° and 60°
                // spread from the impact point while fading.
                float flash = 1f - Ease(0f, 0.25f, s);
                if (flash > 0.01f)
                {
                    Burst(46f, lane, 24f + 34f * (1f - flash), Yellow, flash);
                    for (int d = 0; d < 4; d++)
                    {
                        float ang = (-60f + d * 40f) * Mathf.Deg2Rad, fr = 18f + 30f * (1f - flash);
                        Bar(44f + Mathf.Cos(ang) * fr, lane + Mathf.Sin(ang) * fr,
                            44f + Mathf.Cos(ang) * (fr + 14f), lane + Mathf.Sin(ang) * (fr + 14f),
                            3f, A(White, flash), false);
                    }
                }
            }
        }

        // An hourglass drains and flips over.
        private static void Duration(float t, Color tint)
        {
            // A 5 s cycle: the sand drains over 0 to 4.3 s, then the glass turns 180° over the
            // last 0.7 s.
            float ph = Mathf.Repeat(t, 5f);
            float up = Mathf.Clamp01(ph / 4.3f);
            bool flip = ph > 4.3f;
            Halo(0f, 0f, 110f, 110f, A(tint, 0.4f));

            var m0 = GUI.matrix;
            if (flip) Turn(m0, 0f, 0f, 180f * Ease(4.3f, 5f, ph));// turns over at the end

            // The glass bulbs, drawn under the frame.
            float above = 64f * Mathf.Sqrt(1f - up), pile = 46f * Mathf.Sqrt(up);
            // Outlines for both bulbs and the neck come first, then their fills.
            Tri(0f, -3f, 0f, -70f, 38f, Glass, true);             // top
            Tri(0f, 3f, 0f, 70f, 38f, Glass, true);               // bottom
            Box(0f, 0f, 8f, 10f, Glass, true);
            Tri(0f, -3f, 0f, -70f, 38f, Glass, false);
            Tri(0f, 3f, 0f, 70f, 38f, Glass, false);
            Box(0f, 0f, 8f, 10f, Glass, false);
            // Sand heights use square roots because a triangle's area grows with the square of its
            // height, so the sand moves at an even rate. Example: up = 0.25 gives above = 64 ×
            // √0.75 ≈ 55.4 and pile = 46 × 0.5 = 23.
            if (above > 1f) Tri(0f, -3f, 0f, -3f - above, 0.55f * above, Sand, false);
            if (pile > 1f) Tri(0f, 70f - pile, 0f, 70f, 0.8f * pile, Sand, false);
            // The falling stream shows only while draining, from the neck to the top of the pile.
            if (!flip && up < 1f) Bar(0f, -3f, 0f, 70f - pile, 3f, Sand, false);

            Bar(-26f, -62f, -8f, -24f, 3f, A(White, 0.8f), false);   // glints on the glass
            Bar(-8f, 24f, -26f, 62f, 3f, A(White, 0.8f), false);

            // Frame posts and caps share the two passes and are drawn last, over the glass.
            for (int pass = 0; pass < 2; pass++)                  // the frame
            {
                bool ink = pass == 0;
                Bar(-48f, -70f, -48f, 70f, 8f, WoodDark, ink);
                Bar(48f, -70f, 48f, 70f, 8f, WoodDark, ink);
                Box(0f, -76f, 112f, 14f, Wood, ink);              // caps
                Box(0f, 76f, 112f, 14f, Wood, ink);
            }
            Bar(-50f, -80f, 50f, -80f, 2.5f, A(White, 0.45f), false);
            Bar(-50f, 72f, 50f, 72f, 2.5f, A(White, 0.45f), false);
            GUI.matrix = m0;
        }

        // A horned skull over flames, with red eyes blinking in the dark around it.
        private static void Difficulty(float t)
        {
            // Pairs of red eyes blinking in the dark down the sides.
            for (int i = 0; i < 8; i++)
            {
                // Eight eye pairs with golden-ratio spread on alternating sides near the card
                // edges, |x| from half - 62 to half - 22 and y from -70 to 60.
                float off = Mathf.Repeat(i * 0.618034f, 1f), sign = i % 2 == 0 ? -1f : 1f;
                float x = sign * (half - 22f - 40f * Mathf.Repeat(i * 0.381966f, 1f));
                float y = -70f + 130f * off, ph = Mathf.Repeat(t * (0.4f + 0.3f * off) + off, 1f);
                // A pair shuts briefly while ph < 0.08 and also whenever the slow sine drops to
                // -0.5 or below, so pairs come and go.
                float a = ph < 0.08f ? 0f : Mathf.Clamp01(Mathf.Sin(t * 0.9f + i * 1.3f) * 2f + 1f);
                if (a <= 0.01f) continue;
                // pass picks the left (-1) or right (+1) eye, 7 units from the pair's centre.
                for (int pass = -1; pass <= 1; pass += 2)
                {
                    Halo(x + pass * 7f, y, 10f, 7f, A(Red, 0.6f * a));
                    Box(x + pass * 7f, y, 7f, 3f, A(Hex(0xFF5A4E), a), false);
                }
            }

            var flame = Fire;                                     // the edge of the fire
            var flameIn = Hex(0xFFC23D);                          // its bright core
            Halo(0f, 0f, 130f, 100f, A(flame, 0.35f));

            for (int layer = 0; layer < 3; layer++)               // ink, fill, then the cores
                for (int i = 0; i < 5; i++)
                {
                    float fw = -64f + 32f * i;
                    // Five flames 32 apart; each height is 80 ± 22 at its own flicker rate, less 8
                    // per step from the middle. Cores are 60% as tall and narrower.
                    float fh = 80f + 22f * Mathf.Sin(t * (8f + i) + i * 1.3f) - Mathf.Abs(i - 2) * 8f;
                    if (layer < 2)
                        Tri(fw, 40f - fh, fw, 40f, 22f, flame, layer == 0);
                    else
                        Tri(fw, 40f - fh * 0.6f, fw, 40f, 12f, flameIn, false);
                }

            // Dark colour used for the horns.
            var chest = Hex(0x4A1418);

            for (int pass = 0; pass < 2; pass++)
            {
                bool ink = pass == 0;
                Tri(-66f, -80f, -34f, -38f, 13f, chest, ink); // horns
                Tri(66f, -80f, 34f, -38f, 13f, chest, ink);
                Dot(0f, -14f, 46f, Bone, ink);                // cranium
                Dot(-26f, 12f, 18f, Bone, ink);               // cheeks
                Dot(26f, 12f, 18f, Bone, ink);
                Box(0f, 30f, 56f, 30f, Bone, ink);            // jaw
            }
            // Glowing eye sockets.
            float eye = 0.75f + 0.25f * Mathf.Sin(t * 5f);
            // Each socket: an ink disc, a red glow pulsing between 0.5 and 1 of 0.8 alpha, a small
            // red eye and a glint.
            for (int i = -1; i <= 1; i += 2)
            {
                Dot(i * 19f, -6f, 14f, Ink);
                Halo(i * 19f, -6f, 20f, 16f, A(Red, 0.8f * eye));
                Dot(i * 19f, -6f, 5f, Hex(0xFF4A3A), false);
                Dot(i * 19f - 1.5f, -7.5f, 1.8f, White, false);
            }
            Tri(0f, 8f, 0f, 20f, 7f, Ink);                        // nose
            Bar(-26f, 32f, 26f, 32f, 2.5f, Ink, false);           // teeth
            // Four vertical lines across the jaw's bar split it into teeth.
            for (int i = 0; i < 4; i++)
                Bar(-18f + i * 12f, 20f, -18f + i * 12f, 44f, 2.5f, Ink, false);
            Bar(16f, -56f, 8f, -40f, 2.5f, Ink, false);           // the crack
            Bar(8f, -40f, 14f, -30f, 2.5f, Ink, false);
            Oval(-18f, -38f, 12f, 8f, A(White, 0.45f), false);
        }

        // A beating heart; with regen, green plus signs rise beside it.
        private static void Health(float t, bool regen)
        {
            // lub spikes to 1.12 about once every 1.05 s: the sine is clipped at 0 and raised to
            // the 6th power, so each beat is brief and the heart rests at 1 most of the time. d
            // scales every part of the heart.
            float lub = 1f + 0.12f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 6f)), 6f);
            float d = 56f * lub;

            Halo(0f, 0f, 130f, 100f, A(Red, 0.4f));

            if (regen)                                            // pulses climbing away
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five plus signs a fifth of a cycle apart on alternating sides, |x| from 80
                    // to 168, rising from y 70 to -80 and faded by sin(ph·π); ink then fill.
                    float ph = Mathf.Repeat(t * 0.5f + i * 0.2f, 1f);
                    float px = (i % 2 == 0 ? -1f : 1f) * (80f + 22f * i);
                    float py = 70f - 150f * ph;
                    float a = Mathf.Sin(ph * Mathf.PI);
                    for (int pass = 0; pass < 2; pass++)
                    {
                        Bar(px, py - 10f, px, py + 10f, 7f, A(Hex(0x6BE07A), a), pass == 0);
                        Bar(px - 10f, py, px + 10f, py, 7f, A(Hex(0x6BE07A), a), pass == 0);
                    }
                }
            }

            for (int pass = 0; pass < 2; pass++)                  // the heart: two lobes and a point
            {
                bool ink = pass == 0;
                // Two lobes and a diamond for the point share the two passes, so one outline wraps
                // the heart.
                Dot(-d * 0.4f, -d * 0.2f, d * 0.48f, Red, ink);
                Dot(d * 0.4f, -d * 0.2f, d * 0.48f, Red, ink);
                Gem(0f, d * 0.12f, d * 1.6f, Red, ink);
            }
            Dot(-d * 0.5f, -d * 0.34f, d * 0.14f, A(White, 0.7f), false);
            // A white cross on the heart.
            Bar(0f, -d * 0.32f, 0f, d * 0.28f, d * 0.16f, White, false);
            Bar(-d * 0.3f, -d * 0.02f, d * 0.3f, -d * 0.02f, d * 0.16f, White, false);
        }

        /// <summary>
        /// Places n sparkles by golden-ratio steps over x -120..120 and y -70..70, each blinking on
        /// its own phase.
        /// </summary>
        private static void Twinkles(float t, int n)
        {
            for (int i = 0; i < n; i++)
                Twinkle(-120f + 240f * Mathf.Repeat(i * 0.618034f, 1f), -70f + 140f * Mathf.Repeat(i * 0.381966f, 1f),
                    14f, Blink(t, i), Gold);
        }

        // ---------------------------------------------------------------- primitives

        private static Vector2 P(float x, float y) => new Vector2(o.x + x * k, o.y + y * k);

        /// <summary>
        /// Ink keeps the colour's alpha, so outlines fade along with the shape they frame.
        /// </summary>
        private static Color Pick(Color c, bool ink) => ink ? new Color(Ink.r, Ink.g, Ink.b, c.a) : c;

        // Rotates about a point given in art coordinates.
        private static void Turn(Matrix4x4 m0, float x, float y, float degrees)
            => GUI.matrix = m0 * CollectorCards.Turn(degrees, P(x, y));

        /// <summary>
        /// (x, y) is the centre and w, h the full size in art units; the ink pass adds rim pixels
        /// on each side after scaling.
        /// </summary>
        private static void Box(float x, float y, float w, float h, Color c, bool ink = false)
        {
            float rimGui = ink ? rim : 0f;
            var center = P(x, y);
            UIKit.Fill(new Rect(center.x - w * k * 0.5f - rimGui, center.y - h * k * 0.5f - rimGui,
                w * k + 2f * rimGui, h * k + 2f * rimGui), Pick(c, ink));
        }

        /// <summary>
        /// r is a radius in art units; ink adds rim pixels to it.
        /// </summary>
        private static void Dot(float x, float y, float r, Color c, bool ink = false)
            => ComicTheme.Disc(P(x, y), r * k + (ink ? rim : 0f), Pick(c, ink));

        /// <summary>
        /// rx and ry are radii; the disc texture is stretched over the bounding rect, and ink grows
        /// each radius by rim pixels.
        /// </summary>
        private static void Oval(float x, float y, float rx, float ry, Color c, bool ink = false)
        {
            float rimGui = ink ? rim : 0f;
            var center = P(x, y);
            ComicTheme.Tex(new Rect(center.x - rx * k - rimGui, center.y - ry * k - rimGui,
                2f * (rx * k + rimGui), 2f * (ry * k + rimGui)), ComicTheme.DiscTex, Pick(c, ink));
        }

        /// <summary>
        /// Ink adds 2.8 × rim pixels to the diamond's size rather than rim.
        /// </summary>
        private static void Gem(float x, float y, float size, Color c, bool ink = false)
            => CollectorCards.Diamond(P(x, y), size * k + (ink ? rim * 2.8f : 0f), Pick(c, ink));

        // A thick line between two points; the ink pass is grown by the rim on every side.
        private static void Bar(float x0, float y0, float x1, float y1, float thick, Color c, bool ink = false)
        {
            // Works in GUI pixels: the bar is a rect starting at the first point, len long,
            // rotated about that point by the segment's angle.
            var aS = P(x0, y0);
            var d = P(x1, y1) - aS;
            float len = d.magnitude;
            // Segments under 0.01 px draw nothing.
            if (len < 0.01f) return;
            float rimGui = ink ? rim : 0f;
            float t = thick * k + 2f * rimGui;
            var m0 = GUI.matrix;
            GUI.matrix = m0 * CollectorCards.Turn(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, aS);
            // Ink extends rim pixels past both ends and adds rim on each side of the thickness.
            UIKit.Fill(new Rect(aS.x - rimGui, aS.y - t * 0.5f, len + 2f * rimGui, t), Pick(c, ink));
            GUI.matrix = m0;
        }

        // A triangle with its tip at (ax, ay) and its base centred on (bx, by); the ink pass
        // is grown so its rim stays even along the slanted edges.
        private static void Tri(float ax, float ay, float bx, float by, float halfBase, Color c, bool ink = false)
        {
            // The tip is (ax, ay) and the base is centred on (bx, by) with half-width halfBase,
            // all in art units.
            var aS = P(ax, ay);
            var baseP = P(bx, by);
            var along = aS - baseP;
            float len = along.magnitude;
            float w = halfBase * k;
            if (len < 0.5f || w < 0.25f) return;                  // too small to draw

            var u = along / len;
            // Ink moves the base back by rim and the tip forward by rim / cos, where cos = w /
            // hypot(w, len); that forward push is capped at 2.5 × rim for sharp tips, and w grows
            // in step so the shape keeps its proportions. Example: w = len gives cos ≈ 0.707, a
            // tip push of 1.41 × rim and 2.41 × rim more length.
            if (ink)
            {
                float cos = w / Mathf.Sqrt(w * w + len * len);
                float longN = len + rim + Mathf.Min(rim / cos, rim * 2.5f);
                w *= longN / len;
                baseP -= u * rim;
                len = longN;
            }
            var m0 = GUI.matrix;
            // Atan2(u.x, -u.y) is the angle that turns screen-up (0, -1) onto u, so the texture's
            // point at its top edge lands on the tip while the rect rises len from the base.
            GUI.matrix = m0 * CollectorCards.Turn(Mathf.Atan2(u.x, -u.y) * Mathf.Rad2Deg, baseP);
            ComicTheme.Tex(new Rect(baseP.x - w, baseP.y - len, 2f * w, len), TriTex, Pick(c, ink));
            GUI.matrix = m0;
        }

        // An arc made of bars; thick arcs get round caps at the joints.
        private static void Arc(float cx, float cy, float r, float from, float to, float thick, Color c, bool ink = false, int segs = 10)
        {
            // Angles are degrees measured with cos and sin in art space, where y points down, so
            // 90° is below the centre. Each segment is a bar; arcs thicker than 6 get a dot of
            // half the thickness at each inner joint, none after the last.
            float step = (to - from) / segs;
            for (int i = 0; i < segs; i++)
            {
                float a0 = (from + step * i) * Mathf.Deg2Rad, a1 = (from + step * (i + 1)) * Mathf.Deg2Rad;
                float x1 = cx + Mathf.Cos(a1) * r, y1 = cy + Mathf.Sin(a1) * r;
                Bar(cx + Mathf.Cos(a0) * r, cy + Mathf.Sin(a0) * r, x1, y1, thick, c, ink);
                if (thick > 6f && i + 1 < segs)
                    Dot(x1, y1, thick * 0.5f, c, ink);
            }
        }

        // Same arc with 9 segments and heights running 0 > thick > 0, so the taper is even on both sides.
        private static void Crescent(float cx, float cy, float r, float from, float to, float thick, Color c)
        {
            const int S = 9;
            float step = (to - from) / S;
            for (int i = 0; i < S; i++)
            {
                // Thickness is sampled at each segment's middle: about sin(π/18) ≈ 0.17 of thick
                // at the ends, full at the centre segment (i = 4). Fill only.
                float h = thick * Mathf.Sin((i + 0.5f) / S * Mathf.PI);
                float ma = (from + step * i) * Mathf.Deg2Rad, mb = (from + step * (i + 1)) * Mathf.Deg2Rad;
                Bar(cx + Mathf.Cos(ma) * r, cy + Mathf.Sin(ma) * r, cx + Mathf.Cos(mb) * r, cy + Mathf.Sin(mb) * r, h, c);
            }
        }

        private static void Dashes(float cx, float cy, float r, int n, float turn, Color c)
        {
            float glyph = 360f / n;                               // lit half, dark half: reasonable dashes, not spokes
            // Example: n = 18 gives 20° spacing with 10° dashes; turn shifts them all so the ring
            // spins.
            for (int i = 0; i < n; i++)
                Arc(cx, cy, r, turn + i * glyph, turn + i * glyph + glyph * 0.5f, 3.5f, c, false, 2);
        }

        private static void Comet(float x, float y, Vector2 dir, float r, float tail, Color c, float alpha, bool ink)
        {
            var a = A(c, alpha);
            // The tail triangle's tip lies tail units back along dir, its base on the head with
            // half-width 0.9 r; the head dot covers that base.
            Tri(x - dir.x * tail, y - dir.y * tail, x, y, r * 0.9f, a, ink);
            Dot(x, y, r, a, ink);
            // The ink pass stops here; the fill pass adds a thinner white streak and a highlight
            // nudged toward the tail.
            if (ink) return;
            Tri(x - dir.x * tail * 0.7f, y - dir.y * tail * 0.7f, x, y, r * 0.45f, A(White, 0.8f * alpha), false);
            Dot(x - dir.x * r * 0.15f, y - dir.y * r * 0.15f, r * 0.5f, A(White, alpha), false);
        }

        private static void Burst(float x, float y, float size, Color c, float alpha)
        {
            var center = P(x, y);
            float px = size * k;
            var rect = new Rect(center.x - px * 0.5f, center.y - px * 0.5f, px, px);
            // An ink starburst on the rect inset by -rim goes down first, then the coloured one on
            // the plain rect; both share alpha.
            ComicTheme.Tex(CollectorCards.Inset(rect, -rim), ComicTheme.StarburstTex, A(Ink, alpha));
            ComicTheme.Tex(rect, ComicTheme.StarburstTex, A(c, alpha));
        }

        private static void Halo(float x, float y, float rx, float ry, Color c)
        {
            var center = P(x, y);
            // rx and ry are radii in art units around (x, y).
            UIKit.Glow(new Rect(center.x - rx * k, center.y - ry * k, 2f * rx * k, 2f * ry * k), c);
        }

        // Twinkle: two bars and a glow, faded by alpha.
        private static void Twinkle(float x, float y, float size, float alpha, Color tint)
        {
            // Faint twinkles are skipped; the cross bars are at least 1.5 px thick.
            if (alpha <= 0.01f) return;
            var center = P(x, y);
            float r = size * k;
            float bar = Mathf.Max(1.5f, 2f * k);
            UIKit.Glow(new Rect(center.x - r, center.y - r, 2f * r, 2f * r), A(tint, 0.6f * alpha));
            UIKit.Fill(new Rect(center.x - r, center.y - bar * 0.5f, 2f * r, bar), A(White, alpha));
            UIKit.Fill(new Rect(center.x - bar * 0.5f, center.y - r, bar, 2f * r), A(White, alpha));
        }

        /// <summary>
        /// A clipped sine, dark for half of each period; index i sets its rate (2 + 0.4i rad/s) and
        /// phase so twinkles do not pulse together.
        /// </summary>
        private static float Blink(float t, int i)
            => Mathf.Max(0f, Mathf.Sin(t * (2f + 0.4f * i) + i * 1.9f));

        // An ink-outlined comic word centred at (x, y), tilted by `angle` degrees.
        private static void Word(float x, float y, string s, float size, Color fill, float alpha, float angle)
        {
            if (alpha <= 0.01f) return;
            // The Badge style is read after EnsureStyles; its font size becomes size × k, rounded
            // and never under 8.
            ComicTheme.EnsureStyles();
            var style = ComicTheme.Badge;
            style.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * k));
            var center = P(x, y);
            // Box width grows with the character count; e.g. BONK! at size 34 and k = 1 is 34 × (5
            // × 0.8 + 1) = 170 px wide.
            float w = size * k * (s.Length * 0.8f + 1f);          // generous, so "BONK!" doesn't clip
            float h = size * k * 1.6f;
            var rect = new Rect(center.x - w * 0.5f, center.y - h * 0.5f, w, h);
            // Outline offset in pixels, at least 2.
            float ringII = Mathf.Max(2f, rim * 0.9f);
            var m0 = GUI.matrix;
            var colorII = GUI.color;
            if (angle != 0f) GUI.matrix = m0 * CollectorCards.Turn(angle, center);
            GUI.color = A(Ink, alpha);
            // An ink copy offset down and right acts as a drop shadow, eight more ink copies at
            // 45° steps around a ring of radius ringII form the outline, and the fill goes on top.
            GUI.Label(new Rect(rect.x + ringII * 0.6f, rect.y + ringII * 1.6f, w, h), s, style);
            for (int ri = 0; ri < 8; ri++)
                GUI.Label(new Rect(rect.x + Mathf.Cos(ri * Mathf.PI * 0.25f) * ringII,
                    rect.y + Mathf.Sin(ri * Mathf.PI * 0.25f) * ringII, w, h), s, style);
            GUI.color = A(fill, alpha);
            GUI.Label(rect, s, style);
            // GUI colour and matrix go back to their values on entry.
            GUI.color = colorII;
            GUI.matrix = m0;
        }

        // Soft-edged white triangle texture, built once.
        private static Texture2D tri;
        private static Texture2D TriTex
        {
            get
            {
                // Built on first use and cached in tri; HideAndDontSave keeps it out of saved
                // scenes and unloads.
                if (tri != null) return tri;
                const int S = 128;
                tri = new Texture2D(S, S, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                tri.wrapMode = TextureWrapMode.Clamp;
                tri.filterMode = FilterMode.Bilinear;
                var pixels = new Color32[S * S];
                for (int yy = 0; yy < S; yy++)
                    for (int xx = 0; xx < S; xx++)
                    {
                        // Alpha is the horizontal pixel distance inside the slanted edges plus
                        // 0.5, clamped, giving a one-pixel soft edge. The half-width at row yy is
                        // (S - yy - 0.5) / 2, so row 0 is widest and the point is at the top row.
                        float bandCoord = (1f - (yy + 0.5f) / S) * S * 0.5f - Mathf.Abs(xx + 0.5f - S * 0.5f) + 0.5f;
                        float a = Mathf.Clamp01(bandCoord);
                        pixels[yy * S + xx] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                    }
                tri.SetPixels32(pixels);
                tri.Apply();
                return tri;
            }
        }

        /// <summary>
        /// 0 before from, 1 after to, smooth in between; every timing window in the scenes goes
        /// through this.
        /// </summary>
        private static float Ease(float from, float to, float x) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, x));
        private static float Sq(float x) => x * x;
        /// <summary>
        /// Multiplies the existing alpha, so palette colours fade without changing hue.
        /// </summary>
        private static Color A(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);

        /// <summary>
        /// Takes 0xRRGGBB; alpha is always 1.
        /// </summary>
        private static Color Hex(int rgb)
            => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
    }
}
