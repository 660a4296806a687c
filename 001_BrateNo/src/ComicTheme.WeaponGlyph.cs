/*
 * Draws a weapon's glyph from its element. Fire is a flame of disc and diamond layered in Ink,
 * orange and Yellow, Holy is two nested inked rings, and Shock is a three-segment bolt. Every
 * other element is passed to UpgradeCards.Skin, which is the only path that uses skin, tint and t.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class ComicTheme
    {
        public static void WeaponGlyph(Rect r, Element element, BladeSkin skin, Color tint, float t)
        {
            Vector2 c = r.center;
            float s = r.width * 0.5f;
            switch (element)
            {
                case Element.Fire:
                {
                    Color orange = Hex(0xFF8A2A);
                    // The Ink disc and diamond are drawn larger first, so the orange copies on top
                    // leave an outline, with a Yellow core near the base.
                    Disc(new Vector2(c.x, c.y + s * 0.28f), s * 0.62f, Ink);
                    CollectorCards.Diamond(new Vector2(c.x, c.y - s * 0.15f), s * 1.45f, Ink);
                    Disc(new Vector2(c.x, c.y + s * 0.28f), s * 0.45f, orange);
                    CollectorCards.Diamond(new Vector2(c.x, c.y - s * 0.12f), s * 1.05f, orange);
                    Disc(new Vector2(c.x, c.y + s * 0.35f), s * 0.24f, Yellow);
                    break;
                }
                case Element.Holy:
                    InkDisc(c, s * 0.95f, Gold, 2.5f);
                    InkDisc(c, s * 0.55f, Paper, 2.5f);
                    break;
                case Element.Shock:
                {
                    // The bolt runs from 1 unit below the top edge to 1 above the bottom,
                    // zigzagging through m and n; each segment is stroked 6-wide in Ink and then
                    // 2.5-wide in Yellow.
                    Vector2 a = new Vector2(c.x + s * 0.25f, r.y + 1f);
                    Vector2 m = new Vector2(c.x - s * 0.35f, c.y + s * 0.08f);
                    Vector2 n = new Vector2(c.x + s * 0.30f, c.y - s * 0.05f);
                    Vector2 e = new Vector2(c.x - s * 0.20f, r.yMax - 1f);
                    Line(a, m, Ink, 6f); Line(m, n, Ink, 6f); Line(n, e, Ink, 6f);
                    Line(a, m, Yellow, 2.5f); Line(m, n, Yellow, 2.5f); Line(n, e, Yellow, 2.5f);
                    break;
                }
                default:
                    // The size is 2.1 s, slightly wider than the rect, and the angle is 45.
                    UpgradeCards.Skin(c, s * 2.1f, 45f, skin, tint, 1f, 0, t);
                    break;
            }
        }
    }
}
