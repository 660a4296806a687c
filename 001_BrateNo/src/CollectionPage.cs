/*
 * Draws the collector-card album page and its small entry badge, all with Unity's immediate-mode
 * GUI, so every call both lays out and draws. Open picks a starting card; Draw is then called
 * every GUI event and rebuilds the tab-filtered list, sizes the grid, handles keys, draws the
 * cells and hands off to DrawCloseUp for the focused card. The focus state (tab, selected, finish,
 * selectedAt) is shared static state: Select, HandleKeys and the finish buttons write it, and
 * DrawCloseUp reads it to time the flip and mark finishes seen. The styles are built lazily on
 * first use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The collector-card album. Every hero, boss, relic and place has one collector card,
    /// and each card comes in four finishes: Common, Shiny, Legendary and Mythic. Cards come
    /// from level-up packs. Finishes not yet pulled stay blank.
    ///
    /// Page-registry protocol: Open() / Draw(w,h,onPage) → returns true to close, and
    /// DrawBadge(rect, appear, now) → returns true when clicked.
    /// </summary>
    public static class CollectionPage
    {
        const int SlotKey = 1129270272; // "COL\0"
        static readonly Color Gold = new Color(1f, 0.85f, 0.35f);
        static readonly Color Muted = new Color(0.8f, 0.72f, 0.6f);
        static readonly string[] Tabs = { "ALL", "HEROES", "BOSSES", "RELICS", "PLACES" };
        /// <summary>
        /// Reused buffer of the cards in the current tab, rebuilt each Draw; HandleKeys indexes
        /// into it, so it must be filled before HandleKeys runs.
        /// </summary>
        static readonly List<Collectible> shown = new List<Collectible>();

        static GUIStyle header, small, info, tag, big;

        // Focused card state.
        static int tab;
        static Collectible selected;
        /// <summary>
        /// Stored as an int and cast to CardFinish where used, so 0 to 3 follow the enum order.
        /// </summary>
        static int finish; // which of this card's four finishes is open, Common/Shiny/Legendary/Mythic
        /// <summary>
        /// Unscaled time of the last selection or finish change; DrawCloseUp measures the flip and
        /// the seen delay from it.
        /// </summary>
        static float selectedAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { header = null; selected = null; tab = 0; }

        public static void Open()
        {
            Sfx.Play(SfxId.Click, 0.6f, 1f, 0.06f);
            // Land on the first card you've never seen, else the first you own.
            selected = null;
            foreach (var c in Collectibles.All) if (Collectibles.AnyUnseen(c)) { Select(c); break; }
            if (selected == null)
                foreach (var c in Collectibles.All) if (Collectibles.BestOwned(c) >= 0) { Select(c); break; }
        }

        static void EnsureStyles()
        {
            // header doubles as the built-once flag for all five styles.
            if (header != null) return;
            header = GameFonts.Shout(new GUIStyle(UIKit.Label) { fontSize = 44, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow });
            small = new GUIStyle(UIKit.Label) { fontSize = 16, wordWrap = false, clipping = TextClipping.Clip };
            info = new GUIStyle(UIKit.Label) { fontSize = 17, wordWrap = true, alignment = TextAnchor.UpperCenter };
            tag = new GUIStyle(UIKit.Label) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            big = new GUIStyle(UIKit.Big) { wordWrap = false, clipping = TextClipping.Overflow };
        }

        /// <summary>
        /// Maps time on the page to a 0 to 1 ease-out. Example: elapsed 0.2, delay 0.05, duration
        /// 0.35 gives k = 0.43 and 1 − 0.57² ≈ 0.67; before the delay it stays 0, and after delay +
        /// duration it stays 1.
        /// </summary>
        static float Appear(float elapsed, float delay, float duration)
        {
            float k = Mathf.Clamp01((elapsed - delay) / duration);
            return 1f - (1f - k) * (1f - k); // ease-out
        }

        static Color Alpha(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }

        static void Select(Collectible c)
        {
            // Re-selecting the focused card is a no-op, so clicking it again does not restart the
            // flip.
            if (c == selected) return;
            selected = c;
            selectedAt = Time.unscaledTime;
            int best = Collectibles.BestOwned(c);
            // A negative BestOwned is treated as nothing owned, and the Common finish is opened.
            finish = best >= 0 ? best : 0;
            // Prefer handing over whichever finish is still unseen.
            for (int f = 3; f >= 0; f--) if (Collectibles.IsUnseen(c, (CardFinish)f)) { finish = f; break; }
        }

        /// <summary>
        /// Tab 0 is ALL; any other tab t matches category t − 1, so Tabs must list the categories
        /// in the enum's order.
        /// </summary>
        static bool InTab(Collectible c, int t) { return t == 0 || (int)c.Category == t - 1; }

        /// <returns>true when the player picked BACK.</returns>
        public static bool Draw(float w, float h, float onPage)
        {
            EnsureStyles();
            float now = Time.unscaledTime;

            float heroA = Appear(onPage, 0f, 0.35f);
            HudKit.Letter(new Rect(34f - (1f - heroA) * 30f, 14f, 760f, 80f), "COLLECTION", header, Alpha(Gold, heroA), 3f);
            UIKit.Shadow(new Rect(36f, 84f, w - 72f, 30f),
                $"{Collectibles.UniqueOwned} / {Collectibles.Total} cards   ·   {Collectibles.SubjectsOwned} / {Collectibles.Subjects} subjects   ·   " +
                $"{Collectibles.PacksOpened:N0} packs opened   ·   {Collectibles.Hits} collector pulls   ·   About one pack in 250 holds a collector card.",
                UIKit.Small, new Color(1f, 1f, 1f, 0.75f * heroA));

            // Two columns: the catalogue, then the focused card and its vitals.
            float pageW = Mathf.Min(w - 80f, 1800f);
            float left = (w - pageW) * 0.5f;
            float focusW = Mathf.Min(480f, pageW * 0.34f); // separate panel
            float gap = 28f;
            float gridW = pageW - focusW - gap;
            float top = 130f;
            float bottom = h - 124f;

            // Category tabs, each labelled with how many of its cards are owned.
            float appear = Appear(onPage, 0.05f, 0.35f);
            float slide = (1f - appear) * 30f;
            float tabW = Mathf.Min(200f, (gridW - 40f) / Tabs.Length);
            for (int t = 0; t < Tabs.Length; t++)
            {
                int count = 0, unique = 0;
                // unique counts every card in the tab, count only those owned in at least one
                // finish.
                foreach (var c in Collectibles.All) if (InTab(c, t)) { unique++; if (Collectibles.BestOwned(c) >= 0) count++; }
                if (UIKit.Button(new Rect(left + t * (tabW + 10f), top + slide, tabW, 46f),
                    $"{Tabs[t]}  {count}/{unique}", Gold, t == tab)) tab = t;
            }

            // Rebuilt from the current tab on every call, so a tab change from a button or from
            // Q/E shows from the next GUI event.
            shown.Clear();
            foreach (var c in Collectibles.All) if (InTab(c, tab)) shown.Add(c);

            var grid = new Rect(left, top + 62f + slide, gridW, bottom - top - 62f);
            // The catalogue sits on its own sheet under the tabs; cells shrink until they all fit.
            HudKit.Sheet(new Rect(grid.x - 8f, grid.y - 8f, grid.width + 16f, grid.height + 16f), Gold, appear);
            float cellW = 150f;
            int cols = 1;
            // Shrinks cells 2px at a time until all rows fit. Example: a 1000×600 grid with 40
            // cards at 150px gives cols = floor(1010/160) = 6, 7 rows, 7 × 220 − 10 = 1530px, too
            // tall, so the loop shrinks further. If no width fits, the loop stops at 50 and the
            // rows run past the sheet.
            for (; cellW > 50f; cellW -= 2f)
            {
                cols = Mathf.Max(1, Mathf.FloorToInt((grid.width + 10f) / (cellW + 10f)));
                if (((shown.Count + cols - 1) / cols) * (cellW * 1.4f + 10f) - 10f <= grid.height) break;
            }
            float cellH = cellW * 1.4f;
            // Centres the grid: the block is cols cells wide plus 10px gaps, minus the trailing
            // gap.
            float gx = grid.x + (grid.width - (cols * (cellW + 10f) - 10f)) * 0.5f;

            // Arrows and WASD step along the shown (filtered) order.
            HandleKeys(cols);

            for (int i = 0; i < shown.Count; i++)
            {
                var c = shown[i];
                // Cells fade in one after another, 8ms apart, on top of the sheet's own fade.
                float a = Appear(onPage, 0.08f + i * 0.008f, 0.25f) * appear;
                var cell = new Rect(gx + (i % cols) * (cellW + 10f), grid.y + (i / cols) * (cellH + 10f), cellW, cellH);
                bool hover = cell.Contains(Event.current.mousePosition);
                // The key differs per cell and per tab, so each cell eases on its own while
                // hovered or selected.
                float lift = UIKit.Ease(SlotKey + i + tab * 100, hover || c == selected, 10f);
                var thumb = new Rect(cell.x - 4f * lift, cell.y - 6f * lift, cell.width + 8f * lift, cell.height + 8f * lift);
                if (c == selected && ComicCards.On) ComicCollector.FocusRing(thumb, a);
                CollectorCards.DrawMini(thumb, c, Collectibles.BestOwned(c), now, lift, a);
                if (c == selected && !ComicCards.On) UIKit.Frame(new Rect(thumb.x - 4f, thumb.y - 4f, thumb.width + 8f, thumb.height + 8f), Alpha(Gold, a), 3f);
                // Unseen cards get a sticker in comic mode, otherwise a red pill.
                if (Collectibles.AnyUnseen(c))
                    if (ComicCards.On) ComicCollector.Sticker(new Rect(thumb.xMax - 44f, thumb.y - 10f, 50f, 22f), "NEW!", a);
                    else
                    {
                        var pill = new Rect(thumb.xMax - 40f, thumb.y - 8f, 44f, 18f);
                        UIKit.Fill(pill, Alpha(new Color(1f, 0.25f, 0.25f), a));
                        UIKit.Shadow(pill, "NEW", tag, Alpha(Color.white, a));
                    }
                // Drawn after the art, so it catches clicks over the whole cell.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) // unpadded: the cell IS the hit area
                {
                    Sfx.Play(SfxId.CardFlip, 0.5f, 1f, 0.06f);
                    Select(c);
                }
            }

            // Focus panel: the selected card and its details.
            var side = new Rect(left + gridW + gap, top + slide, focusW, bottom - top);
            HudKit.Sheet(side, Gold, appear);
            DrawCloseUp(side, now, appear);

            // The Esc label is only a hint; this method returns true only when the button itself
            // is pressed.
            bool back = UIKit.Button(new Rect(left, h - 94f, 340f, 64f), "BACK", Gold, false, "Esc");
            // Key hints.
            float x = UIKit.KeyCap(left + 380f, h - 77f, 30f, "Arrows", appear) + 9f;
            UIKit.Shadow(new Rect(x, h - 79f, 160f, 30f), "Browse", UIKit.Label, new Color(1f, 1f, 1f, 0.66f * appear));
            x = UIKit.KeyCap(UIKit.KeyCap(x + 110f, h - 77f, 30f, "Q", appear) + 4f, h - 77f, 30f, "E", appear) + 9f;
            UIKit.Shadow(new Rect(x, h - 79f, 160f, 30f), "Tabs", UIKit.Label, new Color(1f, 1f, 1f, 0.66f * appear));
            return back;
        }

        /// <summary>Arrows/WASD step through the shown cards; Q/E switch tabs.</summary>
        static void HandleKeys(int cols)
        {
            var e = Event.current;
            // Only key-down events are handled; e.Use() below consumes them so other GUI code in
            // the same pass ignores them.
            if (e.type != EventType.KeyDown) return;
            int step = 0;
            switch (e.keyCode)
            {
                case KeyCode.A: case KeyCode.LeftArrow:  step = -1; break;
                case KeyCode.D: case KeyCode.RightArrow: step = 1; break;
                case KeyCode.W: case KeyCode.UpArrow:    step = -cols; break;
                case KeyCode.S: case KeyCode.DownArrow:  step = cols; break;
            }
            if (e.keyCode == KeyCode.Q || e.keyCode == KeyCode.E)
            {
                // Adding Tabs.Length − 1 steps back without going negative: Q on tab 0 gives (0 +
                // 4) % 5 = 4.
                tab = (tab + (e.keyCode == KeyCode.E ? 1 : Tabs.Length - 1)) % Tabs.Length;
                Sfx.Play(SfxId.Click, 0.4f, 1.15f, 0.06f);
                e.Use();
                return;
            }
            if (step == 0 || shown.Count == 0) return;
            int i = selected != null ? shown.IndexOf(selected) : -1;
            // With nothing selected, or the selection outside this tab, any step jumps to the
            // first shown card. Otherwise the index is clamped: from index 3 with 6 columns, up
            // gives −3 and lands on 0.
            i = i < 0 ? 0 : Mathf.Clamp(i + step, 0, shown.Count - 1);
            Select(shown[i]);
            Sfx.Play(SfxId.Click, 0.3f, 1.25f, 0.06f);
            e.Use();
        }

        static void DrawCloseUp(Rect panel, float now, float pa)
        {
            var c = selected;
            // The card is as wide as the panel allows, minus 60px, but no taller than the panel
            // less 190px for the pills and text, at a 1.4 height ratio. Example: a 480×800 panel
            // gives min(420, 435.7) = 420 wide and 588 tall.
            float cardW = Mathf.Min(panel.width - 60f, (panel.height - 190f) / 1.4f);
            float cardH = cardW * 1.4f;
            var card = new Rect(panel.center.x - cardW * 0.5f, panel.y + 26f, cardW, cardH);

            // With nothing selected, only a card back and the how-to text are shown.
            if (c == null)
            {
                CollectorCards.DrawBack(card, now, 0f, pa);
                UIKit.Shadow(new Rect(panel.x + 20f, card.yMax + 20f, panel.width - 40f, 120f),
                    "No collector cards yet.\nEvery level-up pack has a tiny chance to hold one: a hero, a boss, a relic or a place, in a Common, Shiny, Legendary or Mythic finish.", info, Alpha(Muted, pa));
                return;
            }

            int count = Collectibles.Owned(c, (CardFinish)finish);
            bool discovered = Collectibles.BestOwned(c) >= 0;

            // The card flips to the selected finish; one not owned stays on its back with a stamp.
            const float flip = 0.22f;
            // The flip takes 0.22s; t is its progress from 0 to 1.
            float t = Mathf.Clamp01((now - selectedAt) / flip);
            // |cos(πt)| narrows the card to 0 at t = 0.5 and widens it back to 1; at t = 0.25 it
            // is about 0.71.
            float scaleX = Mathf.Abs(Mathf.Cos(t * Mathf.PI));
            var m = GUI.matrix;
            // Translate, scale and translate back, so the squeeze is about the card's centre, not
            // the screen origin.
            GUI.matrix = m * Matrix4x4.TRS(card.center, Quaternion.identity, new Vector3(scaleX, 1f, 1f)) * Matrix4x4.TRS(-card.center, Quaternion.identity, Vector3.one);
            // The back shows during the first half of the flip and for good when this finish is
            // not owned.
            if (t < 0.5f || count == 0)
            {
                CollectorCards.DrawBack(card, now, 0f, pa);
                // Silhouette and stamp appear only after the midpoint, on the re-widening back.
                if (t >= 0.5f)
                {
                    var box = CollectorCards.Inset(card, card.width * 0.2f);
                    box.height = box.width;
                    // A card never pulled in any finish shows its art as a silhouette.
                    if (!discovered) CollectorCards.DrawArt(box, c, now, pa, silhouette: true);
                    if (ComicCards.On)
                    {
                        var stamp = new Rect(card.x + card.width * 0.08f, card.yMax - 124f, card.width * 0.84f, 52f);
                        UIKit.Fill(new Rect(stamp.x + 4f, stamp.y + 5f, stamp.width, stamp.height), Alpha(ComicTheme.Ink, 0.55f * pa));
                        UIKit.Fill(stamp, Alpha(ComicTheme.Ink, pa));
                        UIKit.Fill(CollectorCards.Inset(stamp, 3f), Alpha(ComicTheme.Paper, pa));
                        // The stamp says whether the card is missing only in this finish or was
                        // never pulled at all.
                        ComicTheme.Label(stamp, discovered ? "NOT IN THIS FINISH" : "NOT YET PULLED", HudKit.Display(30, TextAnchor.MiddleCenter), Alpha(ComicTheme.Ink, pa));
                    }
                    else UIKit.Outlined(new Rect(card.x, card.yMax - 120f, card.width, 50f), discovered ? "NOT IN THIS FINISH" : "NOT YET PULLED", big, Alpha(Color.white, pa), Alpha(Color.black, pa), 2f);
                }
            }
            else
            {
                CollectorCards.Draw(card, c, (CardFinish)finish, now, pa, count);
                // Opening it is what counts as having looked; a card you skip past stays NEW.
                if (Collectibles.IsUnseen(c, (CardFinish)finish) && now - selectedAt > 0.6f)
                    Collectibles.MarkSeen(c, (CardFinish)finish);
            }
            // Restored so that nothing drawn later is squeezed by the flip.
            GUI.matrix = m;

            // Its four finishes: owned ones are enabled; click one to flip to it.
            float y = card.yMax + 18f;
            // Four pills share the width, less 20px margins each side and three 8px gaps.
            float cellW = (panel.width - 40f - 24f) / 4f;
            for (int f = 0; f < 4; f++)
            {
                int n = Collectibles.Owned(c, (CardFinish)f);
                var pill = new Rect(panel.x + 20f + f * (cellW + 8f), y, cellW, 52f);
                var col = Collectibles.FinishColor((CardFinish)f);
                string label = n > 0 ? $"{Collectibles.FinishName((CardFinish)f)}  ×{n}" : Collectibles.FinishName((CardFinish)f);
                // Finishes with no copies get disabled buttons; GUI.enabled is set back to true
                // right after, so later controls stay active.
                GUI.enabled = n > 0;
                if (UIKit.Button(pill, label, col, f == finish) && f != finish)
                {
                    finish = f;
                    // Changing finish restarts the flip from the back.
                    selectedAt = now; // also re-flips the card face
                    Sfx.Play(SfxId.CardFlip, 0.5f, 1f, 0.06f);
                }
                GUI.enabled = true;
                if (n == 0) UnlocksPage.Padlock(new Rect(pill.xMax - 22f, pill.y + 6f, 10f, 13f), Alpha(new Color(0.6f, 0.6f, 0.6f), pa));
            }
            y += 64f;

            string details = count > 0
                ? $"{Collectibles.NumberText(c)}  ·  {Collectibles.CategoryName(c.Category)}  ·  {count} cop{(count == 1 ? "y" : "ies")}" +
                  (Collectibles.FirstPulled(c, (CardFinish)finish) is System.DateTime d ? $"\nFirst pulled {d:d MMM yyyy, HH:mm}" : "")
                : Collectibles.NumberText(c) + "  ·  " + (discovered ? c.Name : "? ? ?") + "\nFinish odds once a collector card turns up: Common 62%  ·  Shiny 26%  ·  Legendary 10%  ·  Mythic 2%";
            UIKit.Shadow(new Rect(panel.x + 20f, y, panel.width - 40f, panel.yMax - y - 10f), details, info, Alpha(Muted, pa));
        }

        /// <summary>A card-back banner for the album's holding page. Returns true when clicked.</summary>
        public static bool DrawBadge(Rect r, float a, float now)
        {
            EnsureStyles();
            // A fully faded badge draws nothing and cannot be clicked.
            if (a <= 0f) return false;
            bool hover = r.Contains(Event.current.mousePosition);
            // h is the eased hover amount from 0 to 1 and drives the glow, the card spread and the
            // title colour.
            float h = UIKit.Ease(1129271271, hover, 8f);

            UIKit.Fade(r, UIKit.Side.Right, new Color(0.02f, 0.015f, 0.025f, 0.7f * a));
            UIKit.Fade(r, UIKit.Side.Right, Alpha(Gold, 0.18f * h * a));

            // Three card backs fanned beside the title; hover spreads them.
            var m = GUI.matrix;
            var pivot = new Vector2(r.x + 70f, r.center.y);
            for (int i = 0; i < 3; i++)
            {
                var card = new Rect(pivot.x - 32f, pivot.y - 45f, 64f, 90f);
                // The outer cards tilt by ±(12 + 8h) degrees and shift sideways by ±(10 + 6h) px;
                // at full hover that is ±20° and ±16px, and the middle card stays upright.
                float tilt = (i - 1) * (12f + 8f * h);
                // Each card rotates about a point 30px below its centre and is then moved
                // sideways, so the three backs fan out from a shared base.
                GUI.matrix = m * Matrix4x4.TRS(pivot + new Vector2((i - 1) * (10f + 6f * h), 30f), Quaternion.Euler(0f, 0f, tilt), Vector3.one) * Matrix4x4.TRS(-(pivot + new Vector2(0f, 30f)), Quaternion.identity, Vector3.one);
                // The time offset keeps the three backs from animating in step.
                CollectorCards.DrawBack(card, now + i * 0.7f, 0.15f * h, a);
            }
            GUI.matrix = m;

            UIKit.Shadow(new Rect(r.x + 130f, r.y + 14f, r.width - 140f, 40f), "COLLECTION", big, Alpha(Color.Lerp(new Color(0.93f, 0.9f, 0.85f), Gold, h), a));
            UIKit.Shadow(new Rect(r.x + 130f, r.y + 52f, r.width - 140f, 26f), $"{Collectibles.UniqueOwned} / {Collectibles.Total} collector cards", small, Alpha(Muted, a));
            int unseen = Collectibles.UnseenCount;
            float x = UIKit.KeyCap(r.x + 132f, r.y + 84f, 26f, "C", a) + 8f;
            if (unseen > 0 && ComicCards.On) ComicCollector.Sticker(new Rect(x + 4f, r.y + 84f, 70f, 26f), $"{unseen} NEW", a);
            else if (unseen > 0)
            {
                var pill = new Rect(x + 4f, r.y + 86f, 64f, 22f);
                // The pill's opacity pulses between 0.5 and 1.0 of a.
                UIKit.Fill(pill, Alpha(new Color(1f, 0.25f, 0.25f), a * (0.75f + 0.25f * Mathf.Sin(now * 5f))));
                UIKit.Shadow(pill, $"{unseen} NEW", tag, Alpha(Color.white, a));
            }

            // An invisible button over the whole badge, drawn last so it takes the click.
            bool click = GUI.Button(r, GUIContent.none, GUIStyle.none);
            if (click) Sfx.Play(SfxId.Click, 0.6f, 1f, 0.06f);
            return click;
        }
    }
}
