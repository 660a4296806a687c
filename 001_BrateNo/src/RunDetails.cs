/*
 * Draws a view-only panel for one run record using OnGUI, with every colour scaled by the alpha a.
 * When the record has no loadout, Draw shows a single message instead; for online records it
 * re-reads the fetch state on every call. Otherwise it splits the panel into three columns from
 * left to right: the kit (build, weapons and god relics), a grid of items, and the final stats.
 * Each column stacks its rows through the Heading and Row helpers, which draw a row and return the
 * y where the next one starts. The text styles are static and shared, and EnsureStyles builds them
 * on the first Draw.
 */
using UnityEngine;

namespace BrateNo
{
    // ─────────────────────────────────────────────────────────────────────────
    //  THE LOADOUT PANEL
    //
    //  One entry's stats, beside the list: what that run was built out of, and
    //  what it finished as.
    //
    //  View-only  -  drawn with OnGUI.
    //  Read-only  -  everything comes off the record or the game.
    // ─────────────────────────────────────────────────────────────────────────
    public static class RunDetails
    {
        public const float Height = 430f;

        static readonly Color Faint = new Color(1f, 1f, 1f, 0.55f);
        static readonly Color Good = new Color(0.55f, 1f, 0.6f);
        static readonly Color Bad = new Color(1f, 0.55f, 0.48f);
        static readonly Color Cool = new Color(0.62f, 0.85f, 1f);

        /// <summary>
        /// The head style also acts as the "styles are built" flag, because EnsureStyles checks
        /// only head.
        /// </summary>
        static GUIStyle head, build, line, small, value, badge, empty;

        /// <summary>
        /// Clearing head is enough, because EnsureStyles then rebuilds all seven styles on the next
        /// Draw.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { head = null; }

        public static void Draw(Rect r, RunRecord rec, Color accent, float a)
        {
            EnsureStyles();

            Rect panel = HudKit.Panel(r, HudKit.Well, 2.5f, a);
            UIKit.Fill(new Rect(panel.x, panel.y, 5f, panel.height), HudKit.A(accent, a)); // tier edge

            // Only online records query OnlineScores; offline records count as Missing without a
            // fetch.
            var state = rec.Online ? OnlineScores.FetchLoadout(rec) : OnlineScores.LoadoutState.Missing;
            if (!rec.HasLoadout)
            {
                // The message is picked in order: an offline record first, then a fetch still
                // loading, then the general missing or unreachable case.
                string why =
                    !rec.Online ? "This run was played before loadouts were kept. Your next runs will show theirs."
                    : state == OnlineScores.LoadoutState.Loading ? "Fetching the loadout..."
                    : "No loadout for this run: it was posted before loadouts travelled, or the site can't be reached.";
                UIKit.Shadow(panel, why, empty, HudKit.A(Faint, a));
                return;
            }

            var l = rec.Loadout;
            float pad = 22f, x = panel.x + pad, w = panel.width - pad * 2f;
            float y = panel.y + 14f, bottom = panel.yMax - 12f;
            // The 60 subtracted below is the two 30 px gutters between the columns. For example, a
            // panel 1000 wide gives w = 956, kitW = 287, statsW = 344 and itemsW = 265.
            float kitW = Mathf.Round(w * 0.30f);
            float statsW = Mathf.Round(w * 0.36f);
            float itemsW = w - kitW - statsW - 60f;

            Kit(new Rect(x, y, kitW, bottom - y), l, accent, a);
            Items(new Rect(x + kitW + 30f, y, itemsW, bottom - y), l, a);
            Stats(new Rect(x + kitW + 30f + itemsW + 30f, y, statsW, bottom - y), l, a);
        }

        // ── the kit ──────────────────────────────────────────────────────────

        static void Kit(Rect r, RunLoadout l, Color accent, float a)
        {
            float y = r.y;

            if (!string.IsNullOrEmpty(l.Build))
            {
                HudKit.Letter(new Rect(r.x, y, r.width, 26f), "BUILD", head, HudKit.A(Faint, a), 1.5f);
                HudKit.Letter(new Rect(r.x, y + 24f, r.width, 36f), l.Build.ToUpperInvariant(), build, HudKit.A(HudKit.Gold, a), 2f);
                // The build block takes 66 px, and the weapons heading starts below it.
                y += 66f;
            }

            y = Heading(r.x, y, r.width, "WEAPONS", a);

            // The ability counts as maxed at level 5 or above, a fixed cap, while weapons compare
            // against their own MaxLevel.
            if (!string.IsNullOrEmpty(l.Ability))
                y = Row(r.x, y, r.width, l.Ability + "  <size=15>(ability)</size>", l.AbilityLevel >= 5 ? "MAX" : $"Lv {l.AbilityLevel}", Color.white, Cool, a);

            foreach (var g in l.Weapons)
            {
                // Stops when less than one 26 px row fits, so the rest of the weapons are not
                // drawn.
                if (y > r.yMax - 26f) break;
                y = Row(r.x, y, r.width, g.Name, g.Level >= g.MaxLevel ? "MAX" : $"Lv {g.Level}",
                    g.Signature ? accent : Color.white, g.Level >= g.MaxLevel ? HudKit.Gold : Color.white, a);
            }

            // God relics are drawn only if there are some and at least 60 px remain, which is room
            // for the heading plus a row.
            if (l.Relics.Count == 0 || y > r.yMax - 60f) return;
            y = Heading(r.x, y + 8f, r.width, "GOD RELICS", a);
            foreach (var rel in l.Relics)
            {
                var def = GodRelicCatalog.ForRegion(rel.Region);
                // A relic whose region has no catalog entry is skipped and takes no space.
                if (def == null) continue;
                if (y > r.yMax - 26f) return;
                // Rank 1 shows no suffix, and Row then skips the right-hand text entirely.
                y = Row(r.x, y, r.width, def.Name, rel.Rank > 1 ? "×" + rel.Rank : "", def.Color, Color.white, a);
            }
        }

        // ── the items the run hauled out ─────────────────────────────────────

        static void Items(Rect r, RunLoadout l, float a)
        {
            int total = 0;
            // The heading shows both counts only when some item stacks. For example, stacks 1, 2
            // and 4 give "3 KINDS, 7 IN ALL".
            foreach (var it in l.Items) total += it.Stacks;
            string heading = l.Items.Count == 0
                ? "ITEMS"
                : total > l.Items.Count ? $"ITEMS  ·  {l.Items.Count} KINDS, {total} IN ALL" : $"ITEMS  ·  {l.Items.Count}";
            float y = Heading(r.x, r.y, r.width, heading, a);

            if (l.Items.Count == 0)
            {
                UIKit.Shadow(new Rect(r.x, y, r.width, 30f), "No items this run.", small, HudKit.A(Faint, a));
                return;
            }

            // The space left after the heading and the reading line. The grid
            // takes what it needs within that; an item never overlaps either.
            float rowsTop = y, rowsBottom = r.yMax - y - 34f;

            // Shrink the tile, then allow one more column, until they all fit.
            float size = 76f;
            int cols;
            while (true)
            {
                // The +8 on the width allows for no gap after the last column. For example, a
                // width of 265 at size 76 gives (273)/(84) = 3 columns. With 10 items that is 4
                // rows needing 4·84−8 = 328 px; if that is over the space, the tile shrinks 4 px
                // and the test runs again, stopping at 36.
                cols = Mathf.Max(1, Mathf.FloorToInt((r.width + 8f) / (size + 8f)));
                if ((Mathf.CeilToInt(l.Items.Count / (float)cols) * (size + 8f) - 8f) <= rowsBottom || size <= 36f) break;
                size -= 4f;
            }
            // The badge font is 22% of the tile, clamped to 12–17, so a 76 tile gives 17.
            badge.fontSize = Mathf.RoundToInt(Mathf.Clamp(size * 0.22f, 12f, 17f));

            RunLoadout.Item hovered = null;
            Vector2 mouse = Event.current.mousePosition;

            for (int i = 0; i < l.Items.Count; i++)
            {
                var it = l.Items[i];
                var def = EquipmentCatalog.Get(it.Id);
                if (def == null) continue; // removed by a later version

                var cell = new Rect(r.x + (i % cols) * (size + 8f), rowsTop + (i / cols) * (size + 8f), size, size);
                if (cell.yMax > r.yMax - 30f) break; // never run under the reading line

                bool over = cell.Contains(mouse);
                // Cells never overlap, so at most one item is hovered. That item is the one named
                // in the reading line.
                if (over) hovered = it;

                if (over) UIKit.Glow(HudKit.Inset(cell, -12f), HudKit.A(def.TierColor, 0.35f * a));

                var tile = HudKit.Panel(cell, HudKit.Slab, 2f, a);
                UIKit.Fade(tile, UIKit.Side.Bottom, HudKit.A(def.TierColor, (over ? 0.6f : 0.4f) * a));
                UIKit.Frame(tile, HudKit.A(def.TierColor, 0.85f * a), 2f);
                // Icons are skipped while the panel is faded below half alpha.
                if (a > 0.5f) EquipmentHUD.Icon(new Rect(cell.x + 5f, cell.y + 5f, size - 10f, size - 10f), it.Id);

                if (it.Stacks > 1)
                {
                    string n = "×" + it.Stacks;
                    float bw = HudKit.Width(n, badge) + 8f;
                    // The stack badge sits in the cell's bottom-right corner and overhangs it by 3
                    // px.
                    var tag = new Rect(cell.xMax - bw + 3f, cell.yMax - badge.fontSize - 5f, bw, badge.fontSize + 5f);
                    UIKit.Fill(tag, HudKit.A(HudKit.Ink, a));
                    ComicTheme.Label(new Rect(tag.x, tag.y - 1f, tag.width, tag.height), n, badge,
                        HudKit.A(HudKit.Gold, a));
                }
            }

            var detail = new Rect(r.x, r.yMax - 28f, r.width, 28f);
            if (hovered == null)
            {
                UIKit.Shadow(detail, "Hover an item for its name.", small, HudKit.A(Faint, a));
                return;
            }

            // The hovered item was set only after its catalog entry was found, so shown is that
            // same non-null definition.
            var shown = EquipmentCatalog.Get(hovered.Id);
            // Damage appears only when it rounds to at least 1. The sign picks green or red and a
            // minus or plus mark, and Num formats the absolute value.
            string per = Mathf.Abs(hovered.Dealt) >= 0.5f
                ? $"   ·   <color=#{UIKit.Hex(hovered.Dealt < 0 ? Bad : Good)}>{(hovered.Dealt < 0 ? "−" : "+")}{Num(Mathf.Abs(hovered.Dealt))} damage</color>"
                : "";
            UIKit.Shadow(detail,
                $"<b><color=#{UIKit.Hex(shown.TierColor)}>{shown.Name}</color></b>{(hovered.Stacks > 1 ? " ×" + hovered.Stacks : "")}{per}",
                line, HudKit.A(Color.white, a));
        }

        // ── the stats it finished with ───────────────────────────────────────

        static void Stats(Rect r, RunLoadout l, float a)
        {
            float y = Heading(r.x, r.y, r.width, "FINAL STATS", a);

            int shown = l.Stats.Count;
            // Stats fill two columns column-first: rows = ceil(n/2), so stat i goes to column
            // i/rows and row i%rows. For example, with 7 stats rows is 4, and i = 5 lands in
            // column 1, row 1.
            int rows = Mathf.CeilToInt(shown / 2f);
            float gap = 18f, colW = (r.width - gap) * 0.5f;
            // Row height is capped at 24 and shrinks so that every row fits above the 58 px
            // summary band.
            float rowH = Mathf.Min(24f, ((r.yMax - 58f) - y) / Mathf.Max(1, rows));

            for (int i = 0; i < shown; i++)
            {
                var s = l.Stats[i];
                var type = (StatType)s.Type;

                float cx = r.x + (i / rows) * (colW + gap);
                float cy = y + (i % rows) * rowH;

                float delta = s.Value - s.Base;
                // A change counts only past a threshold, which is smaller for stats shown as
                // percentages.
                bool moved = Mathf.Abs(delta) >= (PlayerStats.ShowAsPercent(type) ? 0.005f : 0.05f);
                // Difficulty is tinted orange whenever it moved, whatever the sign. Other stats
                // are green when they rose and red when they fell.
                bool bad = type == StatType.Difficulty;
                Color tint = moved ? (bad ? new Color(1f, 0.7f, 0.35f) : delta > 0 ? Good : Bad) : Faint;

                // Every other row of each column gets a faint stripe.
                if (i % rows % 2 == 0)
                    UIKit.Fill(new Rect(cx - 4f, cy, colW + 8f, rowH), HudKit.A(new Color(1f, 1f, 1f, 0.03f), a));

                // Faded sets the colour on the shared small style itself rather than on a copy.
                GUI.Label(new Rect(cx, cy, colW * 0.6f, rowH), PlayerStats.DisplayName(type), Faded(small, a));
                // Max health prefers the stored final value when it is positive; otherwise it
                // falls back to the stat's formatted value.
                string text = type == StatType.MaxHealth && l.MaxHealth > 0
                    ? $"{l.MaxHealth:0}"
                    : InventoryPanel.Value(type, s.Value);
                UIKit.Shadow(new Rect(cx, cy, colW, rowH), text, value, HudKit.A(moved ? tint : Color.white, a));
            }

            float summaryY = r.yMax - 58f + 6f;
            UIKit.Fill(new Rect(r.x, summaryY - 4f, r.width, 1f), HudKit.A(new Color(1f, 1f, 1f, 0.12f), a));

            // The damage segment is left out entirely when both dealt and taken are zero.
            string fight = l.DamageDealt > 0 || l.DamageTaken > 0
                ? $"<color=#{UIKit.Hex(Good)}>{Num(l.DamageDealt)}</color> dealt   ·   <color=#{UIKit.Hex(Bad)}>{Num(l.DamageTaken)}</color> taken   ·   "
                : "";
            // The first $ is a literal currency sign, and N0 adds group separators.
            UIKit.Shadow(new Rect(r.x, summaryY, r.width, 24f),
                $"{fight}${l.Spent:N0} spent   ·   {l.Chests} chest{(l.Chests == 1 ? "" : "s")}",
                small, HudKit.A(Color.white, a));

            // The second summary line appears only when the record names a killer.
            if (!string.IsNullOrEmpty(l.KilledBy))
                UIKit.Shadow(new Rect(r.x, summaryY + 24f, r.width, 24f),
                    $"Killed by <b><color=#{UIKit.Hex(Bad)}>{Killer(l.KilledBy)}</color></b>",
                    small, HudKit.A(Color.white, a));
        }

        /// <summary>
        /// The source "BOSS" is reworded; any other source is shown as it is.
        /// </summary>
        static string Killer(string source) => source == "BOSS" ? "a boss" : source;

        // ── helpers ──────────────────────────────────────────────────────────

        static float Heading(float x, float y, float width, string text, float a)
        {
            HudKit.Letter(new Rect(x, y, width, 26f), text, head, HudKit.A(HudKit.Gold, a), 1.5f);
            UIKit.Fill(new Rect(x, y + 28f, width, 2f), HudKit.A(new Color(1f, 1f, 1f, 0.10f), a));
            // A heading takes 36 px: 26 of text, then a 2 px rule at +28, then a gap.
            return y + 36f;
        }

        static float Row(float x, float y, float width, string label, string right, Color labelTint, Color rightTint, float a)
        {
            // The label is clipped 70 px short, leaving room for the right-aligned value. Rows
            // advance 27 px.
            UIKit.Shadow(new Rect(x, y, width - 70f, 26f), label, line, HudKit.A(labelTint, a));
            if (right.Length > 0) UIKit.Shadow(new Rect(x, y, width, 26f), right, value, HudKit.A(rightTint, a));
            return y + 27f;
        }

        static GUIStyle Faded(GUIStyle style, float a)
        {
            style.normal.textColor = HudKit.A(new Color(1f, 1f, 1f, 0.7f), a);
            return style;
        }

        static string Num(float v)
        {
            float abs = Mathf.Abs(v);
            // Examples: 2,400,000 gives "2.4M", 123,456 gives "123k", and 99,999 stays "99,999".
            if (abs >= 1e6f) return $"{v / 1e6f:0.#}M";
            if (abs >= 1e5f) return $"{v / 1000f:0}k";
            return $"{v:N0}";
        }

        static void EnsureStyles()
        {
            // Runs once, until ResetStatics clears head.
            if (head != null) return;

            head = HudKit.Display(20, TextAnchor.MiddleLeft);
            build = HudKit.Display(30, TextAnchor.MiddleLeft);
            line = new GUIStyle(UIKit.Label) { fontSize = 19, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            small = new GUIStyle(UIKit.Label) { fontSize = 16, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            value = new GUIStyle(UIKit.Label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, wordWrap = false };
            // The badge gets its own style object because Items rewrites its fontSize on every
            // draw.
            badge = new GUIStyle(HudKit.Display(15, TextAnchor.MiddleCenter));
            empty = new GUIStyle(UIKit.Label) { fontSize = 19, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        }
    }
}
