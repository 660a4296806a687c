/*
 * Draws keycaps and small stat icons in a comic style. Each icon layers a larger Ink silhouette
 * under a smaller coloured fill, so every shape gets a dark outline. It uses the mask helpers from
 * the textures part, and CollectorCards and UIKit, for the actual drawing. IconFor(string) picks
 * an icon by testing the lower-cased text against substrings in a fixed order, while
 * IconFor(StatType) maps stat values directly. KeyCap and the Cash icon call EnsureStyles first,
 * because the GUIStyles they use stay null until it has run.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class ComicTheme
    {
        // ---- keycaps ----
        public static void KeyCap(Rect r, string cap, bool focused)
        {
            // Key is one of the lazily built styles, so it must exist before the label below is
            // drawn.
            EnsureStyles();
            // Drop shadow offset 3 right and 4 down at 60% Ink alpha; it is drawn first so the
            // plate covers all but the offset edge.
            UIKit.Fill(new Rect(r.x + 3f, r.y + 4f, r.width, r.height), A(Ink, 0.6f));
            // Plate draws an Ink rectangle and insets the fill by 2.5; a focused cap is filled
            // Yellow instead of Paper.
            Plate(r, focused ? Yellow : Paper, 2.5f);
            // Darker strip 3.5 tall, 6 units above the bottom and inset to clear the border,
            // giving the cap a lower lip.
            UIKit.Fill(new Rect(r.x + 2.5f, r.yMax - 6f, r.width - 5f, 3.5f), A(PaperShadow, 0.9f));
            // The label is raised by 1 so the glyph sits above the lip strip.
            Label(new Rect(r.x, r.y - 1f, r.width, r.height), cap, Key, Ink);
        }

        // ---- icons ----
        public static ComicIcon IconFor(string text)
        {
            // Null or empty text gets None, not the Spark fallback at the end.
            if (string.IsNullOrEmpty(text)) return ComicIcon.None;
            // Lower-casing makes every test case-insensitive; the tests run in order and the first
            // match wins. For example, "Pickup range" hits "pickup" on the Xp line before reaching
            // the Radius line, and "Projectile speed" returns Speed before the Count line.
            string t = text.ToLowerInvariant();
            if (t.Contains("reroll")) return ComicIcon.Reroll;
            if (t.Contains("banish")) return ComicIcon.Banish;
            if (t.Contains("$") || t.Contains("cash")) return ComicIcon.Cash;
            if (t.Contains("heal") || t.Contains("max hp") || t.Contains("health") || t.Contains("regen")) return ComicIcon.Health;
            if (t.Contains("armor")) return ComicIcon.Armor;
            if (t.Contains("luck")) return ComicIcon.Luck;
            if (t.Contains("jump")) return ComicIcon.Jump;
            if (t.Contains("xp") || t.Contains("pickup")) return ComicIcon.Xp;
            if (t.Contains("move speed") || t.Contains("movement") || t.Contains("projectile speed")) return ComicIcon.Speed;
            if (t.Contains("damage") || t.Contains("crit")) return ComicIcon.Damage;
            // The prefixes need a trailing space, so "+1 projectile" reaches Count here, while
            // "+10 ..." only matches if the text has "projectile".
            if (t.StartsWith("+1 ") || t.StartsWith("+2 ") || t.Contains("projectile")) return ComicIcon.Count;
            if (t.Contains("cooldown") || t.Contains("faster") || t.Contains("shorter wait") || t.Contains("attack speed")) return ComicIcon.Cooldown;
            if (t.Contains("radius") || t.Contains("bigger") || t.Contains("wider") || t.Contains("area") || t.Contains("reach") || t.Contains("range") || t.Contains("longer")) return ComicIcon.Radius;
            // Any non-empty text that matched nothing above gets Spark.
            return ComicIcon.Spark;
        }

        public static ComicIcon IconFor(StatType s)
        {
            // Stat values with no case here fall to Spark.
            switch (s)
            {
                case StatType.Damage: case StatType.CritChance: return ComicIcon.Damage;
                case StatType.AttackSpeed: return ComicIcon.Cooldown;
                case StatType.MaxHealth: case StatType.HealthRegen: return ComicIcon.Health;
                case StatType.Armor: return ComicIcon.Armor;
                case StatType.MoveSpeed: case StatType.ProjectileSpeed: return ComicIcon.Speed;
                case StatType.ExtraJumps: return ComicIcon.Jump;
                case StatType.Luck: return ComicIcon.Luck;
                case StatType.PickupRange: case StatType.XpGain: return ComicIcon.Xp;
                case StatType.Area: return ComicIcon.Radius;
                case StatType.ProjectileCount: return ComicIcon.Count;
                default: return ComicIcon.Spark;
            }
        }

        public static void Icon(Rect r, ComicIcon icon)
        {
            // s is half the width only, so shapes assume a roughly square rect; ComicIcon values
            // with no case here, such as None, draw nothing.
            Vector2 c = r.center;
            float s = r.width * 0.5f;
            switch (icon)
            {
                case ComicIcon.Damage:
                    Starburst(CollectorCards.Inset(r, 1f), Red, 2.5f);
                    break;
                case ComicIcon.Cooldown:
                    // Clock face: a vertical hand from the centre upward, a horizontal hand to the
                    // right, and four 2×2 ticks at 0.72 s from the centre.
                    InkDisc(c, s, Paper, 2.5f);
                    UIKit.Fill(new Rect(c.x - 1.25f, c.y - s * 0.62f, 2.5f, s * 0.66f), Ink);
                    UIKit.Fill(new Rect(c.x - 1.25f, c.y - 1.25f, s * 0.5f, 2.5f), Ink);
                    Vector2[] ticks = { Vector2.up, Vector2.right, Vector2.down, Vector2.left };
                    foreach (Vector2 d in ticks)
                    {
                        Vector2 t = c + d * s * 0.72f;
                        UIKit.Fill(new Rect(t.x - 1f, t.y - 1f, 2f, 2f), Ink);
                    }
                    break;
                case ComicIcon.Radius:
                    // Target: a blue ring, a paper disc at 0.6 s inside it, and an ink centre dot
                    // at 0.2 s.
                    InkDisc(c, s, Blue, 2.5f);
                    InkDisc(c, s * 0.6f, Paper, 2.5f);
                    Disc(c, s * 0.2f, Ink);
                    break;
                case ComicIcon.Count:
                    // Plus sign: two Ink bars each s long and 3.5 thick, crossing at the centre.
                    InkDisc(c, s, Yellow, 2.5f);
                    UIKit.Fill(new Rect(c.x - 1.75f, c.y - s * 0.5f, 3.5f, s), Ink);
                    UIKit.Fill(new Rect(c.x - s * 0.5f, c.y - 1.75f, s, 3.5f), Ink);
                    break;
                case ComicIcon.Speed:
                    // Two chevrons 0.7 s apart, each stroked in 5-wide Ink and then 2-wide Blue on
                    // top. For a 40-wide rect, s is 20, the chevrons start at r.x + 7 and r.x +
                    // 21, and each tip lies 11 to the right of its start.
                    for (int i = 0; i < 2; i++)
                    {
                        float x0 = r.x + s * 0.35f + i * s * 0.7f;
                        Line(new Vector2(x0, c.y - s * 0.6f), new Vector2(x0 + s * 0.55f, c.y), Ink, 5f);
                        Line(new Vector2(x0 + s * 0.55f, c.y), new Vector2(x0, c.y + s * 0.6f), Ink, 5f);
                        Line(new Vector2(x0, c.y - s * 0.6f), new Vector2(x0 + s * 0.55f, c.y), Blue, 2f);
                        Line(new Vector2(x0 + s * 0.55f, c.y), new Vector2(x0, c.y + s * 0.6f), Blue, 2f);
                    }
                    break;
                case ComicIcon.Health:
                {
                    // The first heart is grown by 2.5 in Ink, and the second is drawn at true size
                    // in Heart over it, leaving an ink rim.
                    HeartShape(c, s, Ink, 2.5f);
                    HeartShape(c, s, Heart, 0f);
                    break;
                }
                case ComicIcon.Armor:
                    // Shield: a rectangle top plus a diamond point, first in Ink and then smaller
                    // in Steel, with a half-alpha Ink seam down the middle.
                    UIKit.Fill(new Rect(c.x - s * 0.72f, c.y - s * 0.8f, s * 1.44f, s * 0.9f), Ink);
                    CollectorCards.Diamond(new Vector2(c.x, c.y + s * 0.08f), s * 1.95f, Ink);
                    UIKit.Fill(new Rect(c.x - s * 0.55f, c.y - s * 0.63f, s * 1.1f, s * 0.75f), Steel);
                    CollectorCards.Diamond(new Vector2(c.x, c.y + s * 0.08f), s * 1.5f, Steel);
                    UIKit.Fill(new Rect(c.x - 1.25f, c.y - s * 0.55f, 2.5f, s * 1.05f), A(Ink, 0.5f));
                    break;
                case ComicIcon.Luck:
                    // Inset by -2 expands the star by 2 on every side for the ink rim; the gold
                    // star is inset by 1.
                    Tex(CollectorCards.Inset(r, -2f), Star, Ink);
                    Tex(CollectorCards.Inset(r, 1f), Star, Gold);
                    break;
                case ComicIcon.Reroll:
                {
                    // Die face: a paper plate with three pips on the diagonal at ±0.38 s and the
                    // centre.
                    Plate(CollectorCards.Inset(r, 2f), Paper, 2.5f);
                    Vector2[] pips = { new Vector2(-0.38f, -0.38f), Vector2.zero, new Vector2(0.38f, 0.38f) };
                    foreach (Vector2 p in pips) Disc(c + p * s, s * 0.15f, Ink);
                    break;
                }
                case ComicIcon.Banish:
                    // An X between the corners inset by 4, drawn in 7-wide Ink with 3-wide Red on
                    // top.
                    Line(new Vector2(r.x + 4f, r.y + 4f), new Vector2(r.xMax - 4f, r.yMax - 4f), Ink, 7f);
                    Line(new Vector2(r.xMax - 4f, r.y + 4f), new Vector2(r.x + 4f, r.yMax - 4f), Ink, 7f);
                    Line(new Vector2(r.x + 4f, r.y + 4f), new Vector2(r.xMax - 4f, r.yMax - 4f), Red, 3f);
                    Line(new Vector2(r.xMax - 4f, r.y + 4f), new Vector2(r.x + 4f, r.yMax - 4f), Red, 3f);
                    break;
                case ComicIcon.Cash:
                    InkDisc(c, s, Gold, 2.5f);
                    EnsureStyles();
                    // This writes the shared Badge style's fontSize, so the size stays set for
                    // later Badge users that don't set their own; s = 20 gives 24.
                    Badge.fontSize = Mathf.RoundToInt(s * 1.2f);
                    Label(new Rect(r.x, r.y - 1f, r.width, r.height), "$", Badge, Ink);
                    break;
                case ComicIcon.Xp:
                    // Gem: an Ink diamond, a smaller Teal one, and a small white highlight moved
                    // up and left by 0.18 s.
                    CollectorCards.Diamond(c, s * 2.2f, Ink);
                    CollectorCards.Diamond(c, s * 1.55f, Teal);
                    CollectorCards.Diamond(new Vector2(c.x - s * 0.18f, c.y - s * 0.18f), s * 0.45f, A(Color.white, 0.8f));
                    break;
                case ComicIcon.Jump:
                    // Arrow: a diamond head above a rectangular shaft, in Ink first and then in
                    // narrower Teal.
                    CollectorCards.Diamond(new Vector2(c.x, c.y - s * 0.25f), s * 1.6f, Ink);
                    UIKit.Fill(new Rect(c.x - s * 0.32f, c.y - s * 0.30f, s * 0.64f, s * 1.15f), Ink);
                    CollectorCards.Diamond(new Vector2(c.x, c.y - s * 0.25f), s * 1.05f, Teal);
                    UIKit.Fill(new Rect(c.x - s * 0.16f, c.y - s * 0.25f, s * 0.32f, s * 0.95f), Teal);
                    break;
                case ComicIcon.Spark:
                    Starburst(CollectorCards.Inset(r, 2f), Yellow, 2.5f);
                    break;
                case ComicIcon.Dot:
                    Disc(c, s * 0.3f, Ink);
                    break;
            }
        }

        // Two circles over a diamond.
        static void HeartShape(Vector2 c, float s, Color col, float grow)
        {
            // grow widens each lobe by grow and the diamond by 2.4 × grow, so the grown and
            // ungrown calls in Icon differ only by an even rim; the lobes sit 0.4 s to each side
            // and 0.2 s above the centre.
            Disc(new Vector2(c.x - s * 0.4f, c.y - s * 0.20f), s * 0.48f + grow, col);
            Disc(new Vector2(c.x + s * 0.4f, c.y - s * 0.20f), s * 0.48f + grow, col);
            CollectorCards.Diamond(new Vector2(c.x, c.y + s * 0.12f), s * 1.6f + grow * 2.4f, col);
        }
    }
}
