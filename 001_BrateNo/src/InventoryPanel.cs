/*
 * Draws a read-only inventory screen with Unity's immediate-mode GUI: a dimmed backdrop, a summary
 * strip, a grid of owned items, a detail card for one item, a stat table with god relics, and a
 * footer strip. Draw lays out three columns on every GUI pass. It calls Grid before Card, and
 * Stats before the footer, because Grid records the hovered item and Stats the hovered stat in
 * static fields that the later steps read in that same pass. The card's text comes from Now and
 * Status, which work out each effect's numbers from the stack count, the player's stats and the
 * inventory's live counters. Show and Hide only set flags, and the styles are built lazily by
 * EnsureStyles.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The pause menu's Inventory tab. A grid of the player's equipment, and the
    /// picked-out item's full rules-text card with how it's doing this run.
    /// </summary>
    /// <remarks>
    /// Read-only: items are looked at here, never switched off.
    /// </remarks>
    public static class InventoryPanel
    {
        /// <summary>
        /// Shared palette for the panel. Good and Bad tint signed figures, Cool marks damage kept
        /// off, Waiting marks cooldowns, held-back damage and any Difficulty change, and Faint
        /// marks inactive or secondary text.
        /// </summary>
        static readonly Color Accent = new Color(1f, 0.85f, 0.35f);
        static readonly Color Faint = new Color(1f, 1f, 1f, 0.55f);
        static readonly Color Good = new Color(0.55f, 1f, 0.6f);
        static readonly Color Bad = new Color(1f, 0.55f, 0.48f);
        static readonly Color Cool = new Color(0.62f, 0.85f, 1f);
        static readonly Color Waiting = new Color(1f, 0.7f, 0.35f);
        static readonly Color CardFill = new Color(0.125f, 0.11f, 0.155f, 0.95f);

        // IDs that run on a cooldown, so their card says whether they're ready or
        // how long until they are.
        static readonly int[] Cooldowns = { 1, 6, 8, 10, 11, 14, 15, 19, 20, 43, 45 };

        // Items that deal hits of their own, so their tally reads as damage dealt;
        // everything else is reported as the extra damage it added.
        static readonly int[] OwnHits = { 1, 6, 8, 11, 12, 14, 15, 27, 34, 37, 50 };

        // Effects that have nothing countable to report, so their card stays honest
        // about not having numbers yet.
        static readonly int[] Untracked = { 9, 16, 28, 35, 36, 39, 41, 42, 46, 49 };

        // The stat row under the mouse this frame, so the footer can list where that
        // number comes from.
        static int hoveredStat = -1;

        /// <summary>
        /// pinned is the item id chosen by clicking a grid tile, and it stays across frames.
        /// hovered is the tile under the mouse, cleared to 0 at the start of each Draw. Id 0 means
        /// none in both.
        /// </summary>
        static int pinned;
        static int hovered;

        /// <summary>
        /// Built on first use by EnsureStyles. title doubles as the "already built" flag, so
        /// clearing title alone forces every style here to be rebuilt.
        /// </summary>
        static GUIStyle title;
        static GUIStyle keysHint;
        static GUIStyle header;
        static GUIStyle itemName;
        static GUIStyle body;
        static GUIStyle small;
        static GUIStyle smallRight;
        static GUIStyle tag;
        static GUIStyle tagRight;
        static GUIStyle rowLabel;
        static GUIStyle rowValue;
        static GUIStyle statValue;
        static GUIStyle badge;
        static GUIStyle slotTime;
        static GUIStyle hint;
        static GUIStyle empty;

        /// <summary>
        /// Set by Show and Hide only. Draw does not consult it.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>True when opened from the pause menu, so the close button says "Back".</summary>
        public static bool FromPause { get; private set; }

        // Static state survives scene restarts, so a run resets the selection.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // hovered and hoveredStat are not cleared here because Draw resets them at the start
            // of every pass anyway.
            IsOpen = false;
            FromPause = false;
            pinned = 0;
            title = null; // starts on a fresh scene's GUI skin
        }

        /// <summary>
        /// Only records the flags. Nothing is drawn until Draw is called.
        /// </summary>
        public static void Show(bool fromPause)
        {
            IsOpen = true;
            FromPause = fromPause;
        }

        public static void Hide() => IsOpen = false;

        /// <summary>Draws the panel; returns true when its Close button was clicked.</summary>
        public static bool Draw(float w, float h)
        {
            // With no player or no equipment inventory the method returns before drawing anything,
            // not even the backdrop, and reports no Close click.
            Player player = Player.Instance;
            EquipmentInventory inv = EquipmentCombat.Inventory;
            if (player == null || inv == null)
                return false;

            EnsureStyles();

            // Dims the whole screen, not just the panel, so the game behind reads as paused.
            UIKit.Fill(new Rect(0f, 0f, w, h), new Color(0.01f, 0.01f, 0.02f, 0.75f));

            // The panel is capped at 1840×1010 and keeps at least 20 px of margin on each side.
            // For example, on a 1920×1080 screen it is 1840×1010 at (40, 35).
            float pw = Mathf.Min(1840f, w - 40f);
            float ph = Mathf.Min(1010f, h - 40f);
            Rect panel = new Rect((w - pw) * 0.5f, (h - ph) * 0.5f, pw, ph);
            float m = 36f;
            float x = panel.x + m;
            float width = pw - 2f * m;

            // The HUD's sheet and lettering, so this panel matches the running HUD.
            HudKit.Sheet(panel, Accent);
            // The key hint is placed by working backwards from the panel's right edge: its x is
            // the right edge minus 10, minus the key hint's own width, minus the tip's width.
            // KeyHint returns the x just past what it drew, and the tip text starts there, so the
            // two together end flush near the right edge.
            HudKit.Letter(new Rect(x, panel.y + 14f, 600f, 70f), "INVENTORY", title, Accent, 3f);
            const string tip = "Hover an item for details, click to pin it";
            float tipW = HudKit.Width(tip, keysHint);
            float afterKeys = UIKit.KeyHint(
                panel.xMax - 10f - UIKit.KeyHintWidth(30f, "I/Esc", "Close", keysHint) - tipW,
                panel.y + 36f, 30f, "I/Esc", "Close", keysHint, Faint);
            UIKit.Shadow(new Rect(afterKeys, panel.y + 34f, tipW + 4f, 30f), tip, keysHint, Faint);

            Rect summary = new Rect(x, panel.y + 92f, width, 46f);
            Summary(summary, inv);

            // The columns span from 20 px under the summary strip down to 96 px above the panel
            // bottom, which leaves room for the footer row at yMax − 78.
            float top = summary.yMax + 20f;
            float bottom = panel.yMax - 96f;
            float gap = 28f;
            // Round at a pixel boundary or every band and hairline starts blurred.
            float gridW = Mathf.Round(width * 0.29f);
            float cardW = Mathf.Round(width * 0.27f);
            float statsW = width - gridW - cardW - 2f * gap;
            Rect gridRect = new Rect(x, top, gridW, bottom - top);
            Rect cardRect = new Rect(gridRect.xMax + gap, top, statsW, bottom - top);
            Rect statsRect = new Rect(cardRect.xMax + gap, top, cardW, bottom - top);

            // Hover is noted while the grid and stats draw, then read back this same frame.
            hovered = 0;
            hoveredStat = -1;
            Grid(gridRect, inv);

            // The card shows, in order of preference, the hovered tile, then the pinned item if it
            // is still owned, then the first owned item. When nothing is owned it gets id 0, and
            // Card shows its placeholder if the catalog lookup returns null.
            int shown = hovered > 0 ? hovered
                      : inv.Has(pinned) ? pinned
                      : inv.Owned.Count > 0 ? inv.Owned[0]
                      : 0;
            // Must run after Grid and before the footer. Card reads the hovered item that Grid
            // just recorded, and Stats sets hoveredStat, which the footer reads below.
            Card(cardRect, shown, player, inv);
            Stats(statsRect, player);

            // A strip of its own beside CLOSE rather than hint text fighting the
            // footer -- long hints with several sources ran straight under the button.
            float footerLeft = panel.xMax - 36f - 280f;
            Rect stripRect = new Rect(x, panel.yMax - 78f, footerLeft - x - 30f, 56f);
            HudKit.Strip(stripRect, Accent);
            // A hovered stat replaces the generic hint with that stat's breakdown from Sources.
            // The hint is drawn in white then, and in Faint otherwise.
            string footer = hoveredStat >= 0 ? Sources((StatType)hoveredStat, player) : "Numbers use your stack count and current stats. Damage tallies leave out overkill. Hover a stat to see where it comes from.";
            UIKit.Shadow(new Rect(stripRect.x + 18f, stripRect.y, stripRect.width - 30f, stripRect.height), footer, hint, hoveredStat >= 0 ? Color.white : Faint);

            // The button's label depends on how the panel was opened. Its click is the method's
            // return value, so the caller decides what closing means.
            return UIKit.Button(new Rect(panel.xMax - 36f - 280f, panel.yMax - 78f, 280f, 56f),
                                FromPause ? "BACK" : "CLOSE", Accent, false, "Esc");
        }

        /// <summary>
        /// Draws one line of run totals: item count, summed damage added, summed damage kept off,
        /// and cash when a RunEconomy instance exists.
        /// </summary>
        static void Summary(Rect r, EquipmentInventory inv)
        {
            HudKit.Strip(r, Accent);
            RunEconomy economy = RunEconomy.Instance;
            // The wallet suffix is an empty string when there is no economy, so both branches
            // below can append it unconditionally.
            string wallet = economy != null
                ? string.Format("   ·   <color=#{0}>${1:N0}</color>", UIKit.Hex(Accent), economy.Wallet.Cash)
                : "";

            string text;
            if (inv.Owned.Count == 0)
            {
                // The chest price is only quoted when an economy exists.
                text = "No items yet. Open chests"
                     + (economy != null ? $" (next one ${economy.ChestPrice:N0})" : "")
                     + " and buy from the vendor wizards: copies of an item stack." + wallet;
            }
            else
            {
                // dealt can come out negative when drawback items cost more damage than others
                // added. That flips the colour to Bad, and Signed prints a minus.
                float dealt = 0f, saved = 0f;
                foreach (int id in inv.Owned)
                {
                    dealt += inv.Dealt(id);
                    // Item 23 only spreads damage out over time, so it isn't counted
                    // as damage kept off.
                    if (id != 23)
                        saved += inv.Soaked(id);
                }

                // The copy count is only mentioned when some item has more than one copy. For
                // example, 5 distinct items with 8 copies in total gives "(8 counting copies)".
                string stacked = inv.TotalItems > inv.Owned.Count
                    ? $" ({inv.TotalItems} counting copies)" : "";
                text = $"<b>{inv.Owned.Count}</b> items{stacked}   ·   added "
                     + $"<b><color=#{UIKit.Hex(dealt < 0f ? Bad : Good)}>{Signed(dealt)}</color></b> damage{Share(dealt, inv)}"
                     + $"   ·   kept <b><color=#{UIKit.Hex(Cool)}>{Num(saved)}</color></b> damage off you" + wallet;
            }

            UIKit.Shadow(new Rect(r.x + 18f, r.y, r.width - 30f, r.height), text, rowLabel, Color.white);
        }

        // ---------- grid ----------

        static void Grid(Rect r, EquipmentInventory inv)
        {
            // The grid starts 42 px below the column top, under its header, and only the remaining
            // height is available for tiles.
            HudKit.Letter(new Rect(r.x, r.y, r.width, 32f), "ITEMS", header, HudKit.Gold, 2f);
            float topY = r.y + 42f;
            float height = r.height - (topY - r.y);

            int count = inv.Owned.Count;
            if (count == 0)
            {
                GUI.Label(new Rect(r.x, topY, r.width, 120f),
                    "Items you find or buy land here. Each one works on its own; hover it to see what it's doing.", empty);
                return;
            }

            // Every item on one screen: shrink the tile, which adds columns.
            float tile = 104f;
            int cols;
            while (true)
            {
                cols = Mathf.Max(1, Mathf.FloorToInt((r.width + 10f) / (tile + 10f)));
                int rows = Mathf.CeilToInt(count / (float)cols);
                if (rows * (tile + 10f) - 10f <= height || tile <= 44f)
                    break;
                tile -= 4f;
            }
            // The stack badge font scales with the tile, at 20% of it clamped to 13–20. For
            // example, a 92 px tile gives 18.
            badge.fontSize = Mathf.RoundToInt(Mathf.Clamp(tile * 0.20f, 13f, 20f));

            for (int i = 0; i < count; i++)
            {
                int id = inv.Owned[i];
                EquipmentDefinition d = EquipmentCatalog.Get(id);
                // Tiles fill left to right in row-major order with a 10 px gutter. Index i sits in
                // column i % cols and row i / cols.
                Rect cell = new Rect(
                    r.x + (i % cols) * (tile + 10f),
                    topY + (i / cols) * (tile + 10f),
                    tile, tile);

                // An invisible button over the whole tile turns a click into pinning the item. The
                // art is drawn afterwards on top of it.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none))
                {
                    pinned = id;
                    Sfx.Play(SfxId.Click, 0.5f, 1f, 0.06f);
                }
                // The mouse test is separate from the button, so hovering alone updates the card.
                bool hot = cell.Contains(Event.current.mousePosition);
                if (hot) hovered = id;
                // The easing key is computed from the item id, so each tile has its own value. t
                // scales the glow and the bottom fade, and the glow is skipped below 0.01.
                float t = UIKit.Ease(id * 7919 + 4111, hot, 10f);

                Color tier = d.TierColor;
                // A pinned tile gets an ink frame and then a gold frame at insets of −8 and −5
                // around the cell, so the gold sits over the dark one.
                if (id == pinned)
                {
                    UIKit.Frame(HudKit.Inset(cell, -8f), HudKit.Ink, 3f);
                    UIKit.Frame(HudKit.Inset(cell, -5f), HudKit.Gold, 3f);
                }
                if (t > 0.01f)
                    UIKit.Glow(HudKit.Inset(cell, -18f), HudKit.A(tier, 0.35f * t));

                Rect slab = HudKit.Panel(cell, HudKit.Slab, 2.5f);
                UIKit.Fade(slab, UIKit.Side.Bottom, HudKit.A(tier, 0.4f + 0.2f * t));
                UIKit.Frame(slab, HudKit.A(tier, 0.85f), 2f);
                EquipmentHUD.Icon(new Rect(cell.x + 6f, cell.y + 6f, tile - 12f, tile - 12f), id);

                float cd = inv.Cooldown(id);
                // An item on cooldown is darkened and shows whole seconds rounded up, so 2.3 s
                // left reads "3s" and the count never hits 0 before the item is ready.
                if (cd > 0f)
                {
                    UIKit.Fill(slab, new Color(0f, 0f, 0f, 0.55f));
                    HudKit.Letter(cell, Mathf.CeilToInt(cd) + "s", slotTime, HudKit.Paper, 2f);
                }

                int stacks = inv.Stacks(id);
                // A single copy shows no badge. The chip is right-aligned to the tile, overhangs
                // its right edge by 4 px, and is one font size plus 6 px tall.
                if (stacks > 1)
                {
                    string label = "×" + stacks;
                    float bw = HudKit.Width(label, badge) + 10f;
                    Rect chip = new Rect(cell.xMax - bw + 4f, cell.yMax - badge.fontSize - 6f, bw, badge.fontSize + 6f);
                    UIKit.Fill(chip, HudKit.Ink);
                    ComicTheme.Label(new Rect(chip.x, chip.y - 1f, chip.width, chip.height), label, badge, HudKit.Gold);
                }
            }
        }

        // ---------- card ----------

        static void Card(Rect r, int id, Player player, EquipmentInventory inv)
        {
            // Draws the detail card top to bottom. y advances after each block, so the blocks must
            // stay in this order for nothing to overlap.
            HudKit.Panel(r, CardFill, 3f);

            EquipmentDefinition d = EquipmentCatalog.Get(id);
            if (d == null)
            {
                GUI.Label(new Rect(r.x + 30f, r.y + r.height * 0.4f, r.width - 60f, 100f),
                          "Nothing to show yet.", empty);
                return;
            }
            int stacks = inv.Stacks(id);

            float x = r.x + 26f;
            float width = r.width - 52f;
            float y = r.y + 20f;
            Color tier = d.TierColor;

            // Icon, in a well glowing with its tier colour.
            float iconSize = Mathf.Min(230f, r.height * 0.28f);
            Rect iconRect = new Rect(x, y, width, iconSize);
            Rect iconWell = HudKit.Panel(iconRect, HudKit.Well, 2.5f);
            UIKit.Glow(iconWell, HudKit.A(tier, 0.3f));
            EquipmentHUD.Icon(HudKit.Inset(iconWell, 8f), id);
            UIKit.Frame(iconWell, HudKit.A(tier, 0.85f), 2f);
            y += iconSize + 12f;

            // Tier and stack count on one line.
            HudKit.Letter(new Rect(x, y, width, 24f),
                (EquipmentCatalog.TierName(d.Tier) + (d.Bargain ? "  ·  BARGAIN" : "")).ToUpperInvariant(), tag, tier, 1.5f);
            // Both labels share one rectangle. The tier is left-aligned and the copy count
            // right-aligned through tagRight.
            HudKit.Letter(new Rect(x, y, width, 24f),
                stacks > 1 ? $"×{stacks} STACKED" : "1 COPY", tagRight, stacks > 1 ? HudKit.Gold : Faint, 1.5f);
            y += 26f;

            // Name.
            HudKit.Letter(new Rect(x, y, width, 44f), d.Name, itemName, HudKit.Paper, 2f);
            y += 48f;

            // The effect itself, then what each extra copy adds.
            y = Section(x, y, width, "WHAT IT DOES NOW");
            // The Paragraph calls return the height they used, which pushes y down past wrapped
            // text of any length.
            y += UIKit.Paragraph(x, y, width, Now(d, stacks, player, inv), body, Color.white) + 8f;
            y += UIKit.Paragraph(x, y, width,
                $"<color=#ffd75a>Each extra copy: {d.Stacking}</color>" + (d.Bargain ? "   <color=#ff9a8a>Has a drawback.</color>" : ""),
                small, Color.white) + 10f;

            // Status returns null text for items with no live state, and then no line and no
            // coloured marker are drawn.
            var status = Status(d, stacks, player, inv);
            if (status.text != null)
            {
                UIKit.Fill(new Rect(x, y + 11f, 10f, 10f), status.colour);
                y += UIKit.Paragraph(x + 20f, y, width - 20f, status.text, body, status.colour) + 12f;
            }

            y = Section(x, y + 4f, width, "THIS RUN");
            int fired = inv.Procs(id);
            float dealt = inv.Dealt(id);
            float soaked = inv.Soaked(id);
            bool any = false;

            if (fired > 0)
            {
                y = Metric(x, y, width, ProcLabel(id), $"{fired:N0}", Color.white);
                any = true;
            }
            // The 0.5 threshold lets negative totals through as well. Items in OwnHits are always
            // labelled "Damage dealt" even when negative, and other items with a negative total
            // get the drawback label.
            if (Mathf.Abs(dealt) >= 0.5f)
            {
                string label = System.Array.IndexOf(OwnHits, id) >= 0 ? "Damage dealt"
                             : dealt < 0f ? "Damage lost to the drawback"
                             : "Extra damage added";
                y = Metric(x, y, width, label,
                           $"{Signed(dealt)}<size=17><color=#{UIKit.Hex(Faint)}>{Share(dealt, inv)}</color></size>",
                           dealt < 0f ? Bad : Good);
                any = true;
            }
            // Only item 23 gets the "spread out" label, matching its exclusion from the kept-off
            // total in Summary.
            if (soaked >= 0.5f)
            {
                y = Metric(x, y, width, id == 23 ? "Damage spread out" : "Damage blocked",
                           Num(soaked), Cool);
                any = true;
            }
            // When no metric was shown, the fallback depends only on the Untracked list: listed
            // items say there is nothing to count, and every other item says it hasn't triggered
            // yet.
            if (!any)
                UIKit.Paragraph(x, y + 2f, width,
                    System.Array.IndexOf(Untracked, id) >= 0
                        ? "Works quietly in the background: there's nothing to count."
                        : "Hasn't gone off yet this run.",
                    small, Faint);
        }

        /// <summary>
        /// Draws a faint header with a 2 px rule 26 px below it, and returns the y 32 px down where
        /// the section's content starts.
        /// </summary>
        static float Section(float x, float y, float width, string text)
        {
            HudKit.Letter(new Rect(x, y, width, 24f), text, tag, Faint, 1.5f);
            UIKit.Fill(new Rect(x, y + 26f, width, 2f), new Color(1f, 1f, 1f, 0.1f));
            return y + 32f;
        }

        /// <summary>
        /// One label/value row 30 px tall that returns the y of the next row. The label box covers
        /// 55% of the width and the value box starts at 40%, so a long right-aligned value can run
        /// into the label's end.
        /// </summary>
        static float Metric(float x, float y, float width, string label, string value, Color tint)
        {
            GUI.Label(new Rect(x, y, width * 0.55f, 30f), label, rowLabel);
            UIKit.Shadow(new Rect(x + width * 0.4f, y, width * 0.6f, 30f), value, rowValue, tint);
            return y + 32f;
        }

        // ---------- stats ----------

        static void Stats(Rect r, Player player)
        {
            HudKit.Letter(new Rect(r.x, r.y, r.width, 32f), "STATS", header, HudKit.Gold, 2f);

            // The value column starts halfway across and is 24% wide. The "vs base" column takes
            // the rest, less a 10 px right margin.
            float valueX = r.x + r.width * 0.5f;
            float valueW = r.width * 0.24f;
            GUI.Label(new Rect(valueX, r.y + 4f, valueW, 28f), "now", smallRight);
            GUI.Label(new Rect(valueX + valueW, r.y + 4f, r.xMax - valueX - valueW - 10f, 28f), "vs base", smallRight);

            // Rows fill the column so nothing is lost below the fold.
            GodRelics godRelics = GodRelics.Instance;
            int singleRelics = 0;
            if (godRelics != null)
                foreach (var relic in godRelics.Owned)
                    singleRelics++;

            StatType[] stats = (StatType[])System.Enum.GetValues(typeof(StatType));
            // The reserve is 44 px for the relic header plus 46 px per relic, with at least one
            // line's worth when there are none. The row height splits what is left among the
            // stats, clamped to 22–30 px. For example, 532 px left over 20 stats gives 26.6 px
            // rows. At the 22 px floor, the rows can run into the reserved space.
            float reservedRelics = 44f + Mathf.Max(1, singleRelics) * 46f;
            float rowH = Mathf.Clamp((r.height - 42f - reservedRelics) / stats.Length, 22f, 30f);
            float rowY = r.y + 42f;

            PlayerStats stat = player.Stats;
            for (int i = 0; i < stats.Length; i++)
            {
                StatType s = stats[i];
                Rect rowRect = new Rect(r.x, rowY, r.width, rowH);
                bool hot = rowRect.Contains(Event.current.mousePosition);
                // Recording the hovered stat here is what lets the footer in Draw show its sources
                // in the same frame. Non-hovered rows get a faint stripe on every even row.
                if (hot)
                {
                    hoveredStat = (int)s;
                    UIKit.Fill(rowRect, new Color(1f, 1f, 1f, 0.07f));
                }
                else if (i % 2 == 0)
                    UIKit.Fill(rowRect, new Color(1f, 1f, 1f, 0.025f));

                float value = stat.Get(s);
                float delta = value - stat.Base(s);
                // A change only counts above a noise threshold: 0.005 for stats shown as percents
                // (half a percent on screen) and 0.05 for the rest. Smaller deltas show "—" in
                // Faint.
                bool changed = Mathf.Abs(delta) >= (PlayerStats.ShowAsPercent(s) ? 0.005f : 0.05f);

                GUI.Label(new Rect(r.x + 10f, rowY, valueX - r.x - 10f, rowH), PlayerStats.DisplayName(s), rowLabel);
                GUI.Label(new Rect(valueX, rowY, valueW, rowH), Value(s, value), statValue);
                // Difficulty is always tinted Waiting whatever the sign of its change. For every
                // other stat, a rise is Good and a drop is Bad.
                Color tint = !changed ? Faint
                           : s == StatType.Difficulty ? Waiting
                           : delta > 0f ? Good : Bad;
                UIKit.Shadow(new Rect(valueX + valueW, rowY, r.xMax - valueX - valueW - 10f, rowH),
                             changed ? Change(s, delta) : "—", statValue, tint);
                rowY += rowH;
            }

            // God relics below the stat grid, in the relic's own tint.
            float relicTop = Section(r.x, rowY + 14f, r.width, "GOD RELICS");
            // This early return also covers a missing GodRelics instance. In that case the count
            // stayed 0, so godRelics is never read below.
            if (singleRelics == 0)
            {
                GUI.Label(new Rect(r.x, relicTop, r.width, 40f), "Beat a region's boss to claim its relic.", small);
                return;
            }
            foreach (var entry in godRelics.Owned)
            {
                GodRelicDefinition d = GodRelicCatalog.ForRegion(entry.Key);
                if (d == null) continue;
                // Relics that would start within 30 px of the column bottom are not drawn. Entries
                // whose region has no definition are skipped without using space.
                if (relicTop > r.yMax - 30f) return;
                UIKit.Shadow(new Rect(r.x, relicTop, r.width, 24f),
                             $"<b>{d.Name}</b>" + (entry.Value > 1 ? $"  ×{entry.Value}" : ""),
                             rowLabel, d.Color);
                GUI.Label(new Rect(r.x, relicTop + 22f, r.width, 22f),
                          d.Description + (entry.Value > 1 ? $" (×{entry.Value})" : ""), small);
                relicTop += 46f;
            }
        }

        /// <summary>The footer line for a hovered stat: its base value and what adds to it.</summary>
        static string Sources(StatType s, Player player)
        {
            // Builds the breakdown one "·"-separated segment at a time: the base value first, then
            // each matching god relic bonus, then two item effects, and finally a closing note.
            PlayerStats stats = player.Stats;
            string text = $"<b>{PlayerStats.DisplayName(s)}</b>   base {Value(s, stats.Base(s))}";

            GodRelics godRelics = GodRelics.Instance;
            if (godRelics != null)
                foreach (var entry in godRelics.Owned)
                {
                    GodRelicDefinition d = GodRelicCatalog.ForRegion(entry.Key);
                    if (d == null) continue;
                    // Each bonus is read as (stat, amount per copy, shown-as-percent). The amount
                    // is multiplied by how many copies of that relic are owned. For example, 0.1
                    // with 2 copies reads "+20%", and 1.5 with 2 copies reads "+3".
                    foreach (var bonus in d.Bonuses)
                    {
                        if (bonus.Item1 != s) continue;
                        float amount = bonus.Item2 * entry.Value;
                        text += $"   ·   <color=#{UIKit.Hex(d.Color)}>{d.Name}</color> "
                              + (bonus.Item3 ? $"+{amount * 100f:0}%" : $"+{amount:0.##}");
                    }
                }

            // Item 30's max HP factor is 0.8 raised to its stack count, so 2 stacks show "×0.64".
            if (s == StatType.MaxHealth && EquipmentCombat.Has(30))
                text += $"   ·   Glass Lunch Tray ×{Mathf.Pow(0.8f, EquipmentCombat.Stacks(30)):0.##}";
            if (s == StatType.HealthRegen && EquipmentCombat.Has(34))
                text += "   ·   Rusty Spikes turns it off";

            return text + "   ·   the rest comes from level-ups, charge torches and your kit";
        }

        /// <summary>The item's effect with its numbers worked out for the current stack count and stats.</summary>
        static string Now(EquipmentDefinition d, int n, Player player, EquipmentInventory inv)
        {
            // Hit scales a base damage by the current Damage stat and prints it rounded to a whole
            // number. For example, case 1 with 2 stacks and a 1.5 damage stat shows 24·2·1.5 = 72.
            float damageMult = player.Stats.Get(StatType.Damage);
            string Hit(float baseDamage) => $"<b>{baseDamage * damageMult:0}</b>";
            float maxHp = player.Health.Max;

            switch (d.Id)
            {
                case 1:  return $"Landing after a 3 m fall deals {Hit(24 * n)} damage around you. 6s cooldown.";
                case 2:  return $"Sliding shoves enemies within <b>{1.2f + 0.4f * n:0.#} m</b> sideways (push {6 + 6 * n}), once per enemy per slide.";
                case 3:  return $"Your movement ability leaves a <b>{2.5f + 0.75f * (n - 1):0.##} m</b> patch that slows enemies 30% for <b>{2 + n}s</b>.";
                case 4:  return $"Signature attacks launched in the air deal <b>+{20 * n}%</b> damage.";
                case 5:  return $"After your movement ability, take 20% less damage for <b>{1 + n}s</b>.";
                case 6:  return $"Falling onto an enemy bounces you up and deals {Hit(18 * n)} damage. 2s cooldown.";
                case 7:  return $"Enemies knocked into each other take <b>+{30 * n}%</b> collision damage.";
                case 8:  return $"Collision kills explode for {Hit(20 * n)} damage. 2s cooldown.";
                case 9:  return $"Enemies you hurl fly <b>{25 * n}%</b> farther.";
                // Intervals divide by the stack count. For example, 5 s with 2 stacks reads
                // "2.5s", and cases 15, 19 and 20 follow the same rule.
                case 10: return $"A direct signature hit slows its target 25% for 2s, every <b>{5f / n:0.#}s</b>.";
                case 11: return $"Direct signature hits on slowed enemies burst for <b>{40 * n}%</b> of the hit. 3s cooldown.";
                case 12: return $"Hurled enemies that slam into scenery take {Hit(24 * n)} bonus damage.";
                case 13: return $"Your next signature attack within 5s of an ability deals <b>+{25 * n}%</b> damage.";
                case 14: return $"Direct signature kills explode for {Hit(18 * n)} damage. 4s cooldown.";
                case 15: return $"Every <b>{8f / n:0.#}s</b>, a signature attack fires a second time at 40% damage.";
                case 16: return $"Rifle shots pierce <b>{Projectile.StaplePierce(n)}</b> more {(n > 1 ? "enemies" : "enemy")}; damage after the first hit falls 25%.";
                case 17: return $"Each hit in a row on the same enemy adds <b>+{5 * n}%</b> damage, up to <b>+{25 * n}%</b>. Switching targets resets it.";
                case 18: return $"Every 4s it switches between <b>+{25 * n}%</b> attack speed and <b>+{25 * n}%</b> signature damage.";
                case 19: return $"Halves one incoming hit, then recharges for <b>{12f / n:0.#}s</b>.";
                case 20: return $"A hit that leaves you under 30% health shoves nearby enemies away, every <b>{15f / n:0.#}s</b>.";
                case 21: return $"Survive <b>{n}</b> lethal {(n > 1 ? "hits" : "hit")} per region at 1 HP, with 1s of protection.";
                // The shield cap uses max HP × 0.2 × (this item's stacks + item 43's stacks), with
                // a floor of one stack.
                case 22: return $"Healing past full HP becomes a shield of up to <b>{maxHp * 0.2f * Mathf.Max(1, n + inv.Stacks(43)):0}</b> HP (regen doesn't count). A full one fades over 8s.";
                // The threshold is 15% of max HP, and the held-back share is 1 − 0.6^n. For
                // example, 2 stacks hold back 64%, and 3 stacks about 78%.
                case 23: return $"Of any hit over <b>{maxHp * 0.15f:0}</b> damage, <b>{(1f - Mathf.Pow(0.6f, n)) * 100f:0}%</b> is held back and paid off over 4s.";
                case 24: return $"Summons within 8 m of you deal <b>+{20 * n}%</b> damage.";
                case 25: return $"Summons go for your last signature target and deal <b>+{10 * n}%</b> damage to it.";
                case 26: return $"Summon hits make enemies take <b>+{20 * n}%</b> signature damage from you for 2s.";
                case 27: return $"The first enemy into each new damaging ground patch takes <b>{15 * n}</b> bonus damage.";
                // The figure is the area growth from scaling the radius by (1 + 0.2n). For
                // example, 1 stack gives 1.2² − 1 = 44%.
                case 28: return $"Damaging ground patches cover <b>{(Mathf.Pow(1f + 0.2f * n, 2f) - 1f) * 100f:0}%</b> more area but deal 20% less per tick.";
                case 29: return $"Balloon mines go off <b>{1 + n}</b> times; the extra blasts deal half damage.";
                case 30: return $"Signature damage <b>+{30 * n}%</b>. Max HP <b>−{(1f - Mathf.Pow(0.8f, n)) * 100f:0}%</b>.";
                case 31: return $"Enemies within 8 m chase 15% faster but take <b>+{20 * n}%</b> signature damage.";
                case 32: return $"Direct critical hits deal <b>+{35 * n}%</b> damage; other direct hits deal 10% less.";
                case 33: return $"Signature damage <b>+{20 * n}%</b> with 5+ enemies within 8 m, 10% less with only one.";
                case 34: return $"Whatever hits you takes {Hit(20 * n)} damage back. Your HP regeneration is off.";
                case 35: return $"Grappling through a snared enemy adds <b>{1 + n}</b> snare stacks instead of 1.";
                case 36: return $"Dodge-empowered bottles cut enemy damage by 20% for <b>{3 * n}s</b>.";
                case 37: return $"Overheating releases a heat pulse that deals {Hit(30 * n)} damage around you.";
                case 38: return $"Your first bounced junk hit marks its target: <b>+{25 * n}%</b> minion damage for 3s.";
                case 39: return $"Shoving an enemy standing in slop spills a puddle <b>{25 + 25 * n}%</b> of full size where it lands.";
                case 40: return $"Slipping enemies take <b>+{25 * n}%</b> mop damage for 3s.";
                case 41: return $"Replacing a trophy keeps its bonus for <b>{3 * n}s</b>.";
                case 42: return $"Nightmare lunges leave slowing patches <b>{1f + 0.5f * n:0.#} m</b> wide that last <b>{2 + n}s</b>.";
                case 43: return $"A chain of 5 infestation bursts grants a shield of <b>{maxHp * 0.15f * n:0}</b> HP. 8s cooldown.";
                case 44: return $"Floating near your mines carries up to <b>{3 * n}</b> of them to where you land.";
                case 45: return $"Returning-lure kills leave bait that draws regular enemies for <b>{3f + 1f * (n - 1):0}s</b>. 2s cooldown.";
                case 46: return $"GO pulls in XP within <b>{50 + 50 * n}%</b> of its shockwave radius.";
                case 47: return $"Bees go for enemies slowed by Smoker and deal <b>+{15 * n}%</b> damage to them.";
                case 48: return $"Strobe Dash keeps <b>{n}</b> {(n > 1 ? "silhouettes" : "silhouette")} for an extra release at half damage.";
                case 49: return $"Coming up beside graves you've dug adds <b>{2 * n}</b> charge, once per tunnel.";
                case 50: return $"When the costume tears it bursts for {Hit(30 * n)} damage.";
                // Ids without a case fall back to the catalog's static description, with no stack
                // or stat numbers worked in.
                default: return d.Description;
            }
        }

        /// <summary>A live line about the item's current state, or no text when it has none.</summary>
        static (string text, Color colour) Status(EquipmentDefinition d, int n, Player player, EquipmentInventory inv)
        {
            // Returns a text and colour pair. Text is null when the item has nothing live to
            // report, and Card then skips the line.
            int crowd = inv.Crowd;
            switch (d.Id)
            {
                case 4:
                    return player.Controller.IsGrounded
                        ? ("On the ground: attack mid-jump to use it.", Faint)
                        : ("In the air: the bonus is on.", Good);
                case 5:
                    return inv.ProtectedLeft > 0f
                        ? ($"Bracing: 20% less damage for {inv.ProtectedLeft:0.0}s.", Good)
                        : ("Use your movement ability to brace.", Faint);
                case 13:
                    return inv.WarrantyLeft > 0f
                        ? ($"Armed: your next signature attack gets +{25 * n}% ({inv.WarrantyLeft:0.0}s left).", Good)
                        : ("Use your movement ability to arm it.", Faint);
                case 17:
                    return inv.GrudgeStacks > 0
                        ? ($"Grudge: {inv.GrudgeStacks} of 5 hits on one enemy, +{5 * n * inv.GrudgeStacks}% right now.", Good)
                        : ("No grudge yet: keep hitting the same enemy.", Faint);
                case 18:
                    return inv.FastPhase
                        ? ($"Speed phase: +{25 * n}% attack speed, switching in {inv.PhaseLeft:0.0}s.", Good)
                        : ($"Power phase: +{25 * n}% signature damage, switching in {inv.PhaseLeft:0.0}s.", Good);
                case 21:
                    return ($"{inv.SparesLeft} of {n} {(n > 1 ? "saves" : "save")} left this region.",
                            inv.SparesLeft > 0 ? Good : Bad);
                case 22:
                    return inv.Shield > 0f
                        ? ($"Shield up: {inv.Shield:0} HP.", Cool)
                        : ("No shield right now: heal past full to make one.", Faint);
                case 23:
                    return inv.PendingDamage > 0f
                        ? ($"Paying off {inv.PendingDamage:0} held-back damage.", Waiting)
                        : ("Nothing held back right now.", Faint);
                case 30:
                    // The pre-penalty max HP is recovered by dividing out 0.8^n. For example, 64
                    // HP with 2 stacks reads "instead of 100".
                    return ($"Max HP {player.Health.Max:0} instead of {player.Health.Max / Mathf.Pow(0.8f, n):0}.", Bad);
                case 31:
                    return ($"{crowd} {(crowd == 1 ? "enemy" : "enemies")} within 8 m right now.", Faint);
                case 33:
                    // The 5-or-more check comes first, then exactly one enemy. Counts of 0 and 2–4
                    // fall through to the neutral line.
                    if (crowd >= 5)
                        return ($"{crowd} enemies within 8 m: +{20 * n}% is on.", Good);
                    if (crowd == 1)
                        return ("Only one enemy within 8 m: 10% less damage.", Bad);
                    return ($"{crowd} {(crowd == 1 ? "enemy" : "enemies")} within 8 m: no bonus until there are 5.", Faint);
                case 34:
                    return ("Your HP regeneration is off.", Bad);
                // Beyond the cases above, only ids listed in Cooldowns get a line, reading
                // "Ready." or the seconds left to one decimal. Every other id gets null text.
                default:
                    if (System.Array.IndexOf(Cooldowns, d.Id) < 0)
                        return (null, Faint);
                    float cd = inv.Cooldown(d.Id);
                    return cd > 0f
                        ? ($"Recharging: {cd:0.0}s.", Waiting)
                        : ("Ready.", Good);
            }
        }

        /// <summary>
        /// Names the proc counter shown under THIS RUN. Every id without a specific label gets the
        /// generic one.
        /// </summary>
        static string ProcLabel(int id)
        {
            switch (id)
            {
                case 2:  return "Enemies shoved";
                case 3:  return "Patches laid";
                case 5:  return "Times braced";
                case 13: return "Attacks boosted";
                case 15: return "Attacks repeated";
                case 19: return "Hits halved";
                case 20: return "Panic pushes";
                case 21: return "Lives saved";
                case 23: return "Hits softened";
                case 26: return "Enemies marked";
                default: return "Times it went off";
            }
        }

        /// <summary>
        /// Percent stats are multiplied by 100 with no decimals, so 0.25 reads "25%". Integer stats
        /// have no decimals, and all others get at most one.
        /// </summary>
        internal static string Value(StatType s, float v)
        {
            if (PlayerStats.ShowAsPercent(s)) return $"{v * 100f:0}%";
            return PlayerStats.IsInteger(s) ? $"{v:0}" : $"{v:0.#}";
        }

        /// <summary>
        /// The two-section formats print an explicit "+" for positive deltas and "-" for negative
        /// ones, in the same units as Value.
        /// </summary>
        static string Change(StatType s, float d)
        {
            if (PlayerStats.ShowAsPercent(s)) return $"{d * 100f:+0;-0}%";
            return PlayerStats.IsInteger(s) ? $"{d:+0;-0}" : $"{d:+0.#;-0.#}";
        }

        /// <summary>Compact damage figures: thousands from 100,000 up, millions from 1,000,000 up.</summary>
        static string Num(float v)
        {
            // Up to 99,999 the value is printed in full with group separators. From 100,000 it is
            // whole thousands, so 250,000 reads "250k". From 1,000,000 it is millions to one
            // decimal, so 1,500,000 reads "1.5M".
            float a = Mathf.Abs(v);
            if (a >= 1000000f) return $"{v / 1000000f:0.#}M";
            if (a >= 100000f) return $"{v / 1000f:0}k";
            return $"{v:N0}";
        }

        /// <summary>
        /// The sign is prefixed separately (a typographic minus for negatives) and Num gets the
        /// absolute value.
        /// </summary>
        static string Signed(float v) => (v < 0f ? "−" : "+") + Num(Mathf.Abs(v));

        /// <summary>What this item's damage was out of everything the player has done, when there was anything to be out of.</summary>
        static string Share(float dealt, EquipmentInventory inv)
        {
            // The share is hidden when the all-sources total is at most 1 or the item's own figure
            // is under 0.5. The percentage uses the absolute value, so a drawback's loss is shown
            // as a positive share. For example, 250 out of 1000 reads "(25% of all yours)".
            if (inv.AllDealt <= 1f || Mathf.Abs(dealt) < 0.5f) return "";
            return $"  ({Mathf.Abs(dealt) / inv.AllDealt * 100f:0.#}% of all yours)";
        }

        static void EnsureStyles()
        {
            // The styles depend on the GUI skin, so they are built on the first Draw rather than
            // in a static initialiser. title is assigned first, so it is the check that later
            // passes see.
            if (title != null) return;
            title = HudKit.Display(60, TextAnchor.MiddleLeft);
            keysHint = new GUIStyle(UIKit.Label) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            header = HudKit.Display(28, TextAnchor.MiddleLeft);
            itemName = HudKit.Display(36, TextAnchor.MiddleLeft);
            body = new GUIStyle(UIKit.Wrap) { fontSize = 21 };
            small = new GUIStyle(UIKit.Wrap) { fontSize = 17 };
            small.normal.textColor = new Color(1f, 1f, 1f, 0.7f);
            // This is built from small after its colour is set, so the right-aligned variant keeps
            // the 70% white text.
            smallRight = new GUIStyle(small) { alignment = TextAnchor.MiddleRight, wordWrap = false };
            tag = HudKit.Display(19, TextAnchor.MiddleLeft);
            tagRight = HudKit.Display(19, TextAnchor.MiddleRight);
            rowLabel = new GUIStyle(UIKit.Label) { fontSize = 19, alignment = TextAnchor.MiddleLeft };
            rowValue = new GUIStyle(UIKit.Label)
            { fontSize = 21, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Overflow };
            // Copies rowValue (bold, right-aligned, overflowing) at a smaller size for the stat
            // table.
            statValue = new GUIStyle(rowValue) { fontSize = 19 };
            // The font size given here is only a starting point: Grid overwrites badge.fontSize
            // every frame to suit the tile size.
            badge = new GUIStyle(HudKit.Display(16, TextAnchor.MiddleCenter));
            slotTime = HudKit.Display(26, TextAnchor.MiddleCenter);   // slot cooldown timer
            hint = new GUIStyle(UIKit.Label) { fontSize = 18, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            empty = new GUIStyle(UIKit.Wrap) { fontSize = 19, alignment = TextAnchor.UpperLeft };
            empty.normal.textColor = new Color(1f, 1f, 1f, 0.6f);
        }
    }
}
