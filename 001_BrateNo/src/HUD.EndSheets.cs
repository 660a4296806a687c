using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public partial class HUD : MonoBehaviour
    {
        #region End sheets

        /// <summary>
        /// The four stat tiles. Each counts up to the run's value and gets a NEW BEST! badge when
        /// it sets a record.
        /// </summary>
        void DrawEndTiles(EndSheet s, Matrix4x4 baseMatrix, Rect r, float t, bool calm, bool paint)
        {
            float gap = 14f, w = (r.width - gap) * 0.5f, h = (r.height - gap) * 0.5f;
            // Progress of the count-up, 0 before TallyStart and 1 once TallyTime has passed; every
            // tile eases the same eased value so all four land together.
            float count = Mathf.Clamp01((t - TallyStart) / TallyTime);
            float e = EaseOutCubic(count);
            float now = Time.unscaledTime;

            // Ticks only while counting and only on the repaint pass, throttled to one every 0.065
            // s of unscaled time so a paused game still sounds, and layout passes never double the
            // sound.
            if (paint && count > 0f && count < 1f && now >= s.NextTick)
            {
                Sfx.Play(SfxId.XpTick, 0.2f, 0.85f + 0.7f * e, 0f);  // climbing as the numbers climb
                s.NextTick = now + 0.065f;
            }
            // Bit 1 of Played marks the landing sound as played, so it sounds once per sheet
            // however many frames draw at count 1.
            if (paint && count >= 1f && (s.Played & 1) == 0)
            {
                s.Played |= 1;
                Sfx.Play(SfxId.ReelStop, 0.5f, 1f, 0f);              // the whole reel has landed
            }

            int bestsFlipped = 0;
            for (int i = 0; i < 4; i++)
            {
                Rect tile = new Rect(r.x + (i % 2) * (w + gap), r.y + (i / 2) * (h + gap), w, h);
                float k = Pop(baseMatrix, tile, t, 0.55f + i * 0.07f, 0.30f, calm);
                if (k <= 0f) continue;

                // Each record badge waits for the count to end plus 0.12 s, and each earlier
                // record on this sheet pushes it 0.14 s further, so badges flip one after another;
                // for example the second record starts 0.26 s after the count ends and is full
                // 0.22 s later.
                float won = s.Best[i] ? Mathf.Clamp01((t - TallyStart - TallyTime - 0.12f - 0.14f * bestsFlipped) / 0.22f) : 0f;
                if (won > 0f) UIKit.Glow(HudKit.Inset(tile, -24f), HudKit.A(HudKit.Gold, (0.24f + 0.08f * Mathf.Sin(now * 3f)) * won));
                Rect panel = HudKit.Panel(tile, new Color(0.05f, 0.045f, 0.065f, 0.96f), 3f, 1f);
                if (won > 0f) UIKit.Frame(panel, HudKit.A(HudKit.Gold, won), 2f);

                Rect chip = new Rect(panel.x + 14f, panel.center.y - 22f, 44f, 44f);
                switch (i)
                {
                    case 0: ComicTheme.Icon(chip, ComicIcon.Cooldown); break;
                    case 1: HudKit.Icon(MapIcon.Skull, chip, new Color(1f, 0.94f, 0.85f)); break;
                    case 2: ComicTheme.Icon(HudKit.Inset(chip, 4f), ComicIcon.Xp); break;
                    default: HudKit.Icon(MapIcon.Coin, chip, Color.white); break;
                }

                // Every label shares the chip's edge and the value's rule, so the tile reads as
                // one block.
                float textX = chip.xMax + 14f;
                float textW = panel.xMax - EndCardGap - textX;
                HudKit.Letter(new Rect(textX, panel.y + 5f, textW, 22f), EndLabels[i], HudKit.Display(18, TextAnchor.MiddleLeft), HudKit.Dim, 1.5f);
                if (s.Standing[i] != null)
                    UIKit.Shadow(new Rect(textX, panel.y + 5f, textW, 22f), s.Standing[i], HudKit.Body(15, TextAnchor.MiddleRight, false), new Color(1f, 0.94f, 0.82f, 0.5f));

                // Once the count is done the preformatted final is shown, so the last frame never
                // shows a rounding of value times ease.
                string shown = count >= 1f ? s.Finals[i] : EndValue(i, s.Values[i] * e);
                // The font size is fitted to the final string, not the counting one, so the text
                // does not change size while it climbs.
                HudKit.Letter(new Rect(textX, panel.y + 24f, textW, panel.height - 28f), shown, HudKit.Display(EndFit(s.Finals[i], 40, 22, textW), TextAnchor.MiddleLeft), won > 0f ? Color.Lerp(Color.white, HudKit.Gold, won) : Color.white, 2.5f);

                Landed(tile, k, calm);
                GUI.matrix = baseMatrix;

                // The badge lands once the counting is over. It names the score, not the run, so
                // someone can see which tile the trophy belongs to.
                if (!s.Best[i]) continue;
                // Counted before the won check, so a record still waiting its turn keeps delaying
                // the records after it.
                bestsFlipped++;
                if (won <= 0f) continue;

                // Bits 2 to 16 (2 shifted by the tile index) mark each tile's record sound; bit 1
                // is the landing sound and bit 32 is the unlock fanfare, so these must not
                // overlap.
                if (paint && (s.Played & (2 << i)) == 0)
                {
                    s.Played |= 2 << i;
                    Sfx.Play(SfxId.CardRare, 0.55f, 1.2f + 0.08f * bestsFlipped, 0f);
                }
                Rect badge = new Rect(tile.xMax - 132f, tile.y - 13f, 124f, 30f);
                // The badge slams in from 2.2 times size down to 1, overshooting through
                // EaseOutBack, and stays still when calm.
                float settle = calm ? 1f : Mathf.LerpUnclamped(2.2f, 1f, EaseOutBack(won));
                PlaceCard(baseMatrix, badge.center, settle, settle, -6f, Vector2.zero);
                // Outside calm the badge is fully opaque by a third of its beat, while the scale
                // is still settling.
                float reveal = calm ? won : Mathf.Clamp01(won * 3f);
                UIKit.Fill(new Rect(badge.x + 3f, badge.y + 4f, badge.width, badge.height), new Color(0f, 0f, 0f, 0.45f * reveal));
                UIKit.Fill(badge, HudKit.A(HudKit.Ink, reveal));
                UIKit.Fill(HudKit.Inset(badge, 2.5f), HudKit.A(ComicTheme.Yellow, reveal));
                ComicTheme.Label(new Rect(badge.x, badge.y - 1f, badge.width, badge.height), "NEW BEST!", HudKit.Display(20, TextAnchor.MiddleCenter), HudKit.A(HudKit.Ink, reveal));
                GUI.matrix = baseMatrix;
            }
        }

        /// <summary>
        /// Everything the run turned up, under a header with the gold spent and the chests opened.
        /// It shows two rows at most, and the last cell counts what did not fit.
        /// </summary>
        void DrawEndItems(EndSheet s, Matrix4x4 baseMatrix, Rect r, int perRow, float t, bool calm, Vector2 mouse)
        {
            float head = EndIn(t, TallyStart, 0.30f);
            HudKit.Letter(new Rect(r.x, r.y - 4f, 200f, 32f), "ITEMS", HudKit.Display(26, TextAnchor.MiddleLeft), HudKit.A(HudKit.Gold, head), 2f);

            // The tally sits straight after the word; the gold and the chests line up against the
            // right edge.
            float wordW = HudKit.Width("ITEMS", HudKit.Display(26, TextAnchor.MiddleLeft));
            if (s.CountText != null)
                UIKit.Shadow(new Rect(r.x + wordW + EndCardGap, r.y - 2f, 300f, 30f), s.CountText, HudKit.Body(18, TextAnchor.MiddleLeft, false), new Color(1f, 0.94f, 0.82f, 0.6f * head));
            var spent = HudKit.Body(18, TextAnchor.MiddleLeft, false);
            float rail = r.xMax;
            // The gold and chest texts are laid out right to left from the rail: gold text, coin
            // icon, a gap of EndPad, then chest text and its icon.
            float spentW = HudKit.Width(s.SpentText, spent), opened = HudKit.Width(s.ChestsText, spent);
            var dim = new Color(1f, 0.96f, 0.88f, 0.85f * head);
            UIKit.Shadow(new Rect(rail - spentW, r.y - 2f, spentW + 4f, 30f), s.SpentText, spent, dim);
            HudKit.Icon(MapIcon.Coin, new Rect(rail - spentW - 32f, r.y, 26f, 26f), new Color(1f, 1f, 1f, head));
            float chestsX = rail - spentW - 32f - EndPad - opened;
            UIKit.Shadow(new Rect(chestsX, r.y - 2f, opened + 4f, 30f), s.ChestsText, spent, dim);
            HudKit.Icon(MapIcon.Chest, new Rect(chestsX - 34f, r.y - 1f, 28f, 28f), new Color(1f, 1f, 1f, head));

            float top = r.y + 40f;
            if (s.Items.Count == 0)
            {
                UIKit.Shadow(new Rect(r.x, top, r.width, 28f), "No items this run", HudKit.Body(18, TextAnchor.MiddleLeft, false), new Color(1f, 0.94f, 0.82f, 0.5f * head));
                return;
            }

            // With more items than cells, the last cell holds the overflow count.
            int capacity = perRow * 2;
            // Two rows at most; for example 7 per row with 20 items shows 13 items, and the 14th
            // cell reads "+7".
            int shown = Mathf.Min(s.Items.Count, capacity);
            bool overflow = s.Items.Count > shown;
            var stack = HudKit.Display(15, TextAnchor.MiddleCenter);
            for (int n = 0; n < shown; n++)
            {
                Rect tile = new Rect(r.x + (n % perRow) * 62f, top + (n / perRow) * 62f, EndCell, EndCell);
                float k = Pop(baseMatrix, tile, t, 0.85f + n * 0.015f, 0.22f, calm);
                if (k <= 0f) continue;

                // The overflow count is items minus n, so it includes the item this cell would
                // have held.
                if (overflow && n == capacity - 1)
                {
                    ComicTheme.Label(HudKit.Panel(tile, HudKit.Well, 2.5f, 1f), "+" + (s.Items.Count - n), HudKit.Display(22, TextAnchor.MiddleCenter), HudKit.Paper);
                }
                else
                {
                    int item = s.Items[n];
                    int stacked = s.Stacks[n];
                    var d = EquipmentCatalog.Get(item);
                    Color hue = d.TierColor;
                    // Hover only counts once the tile has fully landed, so no glow or note appears
                    // on a tile still popping in.
                    bool h = tile.Contains(mouse) && k >= 1f;

                    if (h) UIKit.Glow(HudKit.Inset(tile, -14f), HudKit.A(hue, 0.45f));
                    Rect slab = HudKit.Panel(tile, HudKit.Slab, 2.5f, 1f);
                    UIKit.Fade(slab, UIKit.Side.Bottom, HudKit.A(hue, 0.4f));
                    UIKit.Frame(slab, HudKit.A(h ? Color.Lerp(hue, Color.white, 0.5f) : hue, 0.85f), 2f);
                    EquipmentHUD.Icon(HudKit.Inset(slab, 3f), item);
                    if (stacked > 1)
                    {
                        string label = "×" + stacked;
                        float badgeW = HudKit.Width(label, stack) + 10f;
                        Rect badge = new Rect(tile.xMax - badgeW + 4f, tile.yMax - 16f, badgeW, 20f);
                        UIKit.Fill(badge, HudKit.Ink);
                        ComicTheme.Label(new Rect(badge.x, badge.y - 1f, badge.width, badge.height), label, stack, HudKit.Gold);
                    }
                    if (h) Tip(stacked > 1 ? string.Format("{0}  ×{1}", d.Name, stacked) : d.Name, d.Description, hue);
                }

                Landed(tile, k, calm);
                GUI.matrix = baseMatrix;
            }
        }

        /// <summary>Heroes and items that are yours now, with what they are for.</summary>
        void DrawEndUnlocks(EndSheet s, Matrix4x4 baseMatrix, Vector2 at, float t, bool calm, Vector2 mouse)
        {
            float head = EndIn(t, 1f, 0.3f);
            // Bit 32 of Played keeps the fanfare to once per sheet, and it plays only on repaint
            // so layout passes do not trigger it.
            if (t >= 1.05f && (s.Played & 32) == 0 && Event.current.type == EventType.Repaint)
            {
                s.Played |= 32;
                Sfx.Play(SfxId.WinFanfare, 0.5f, TallyTime, 0f);  // a thing is yours for good
            }
            HudKit.Letter(new Rect(at.x, at.y - 4f, 400f, 32f), "UNLOCKED FOR GOOD", HudKit.Display(26, TextAnchor.MiddleLeft), HudKit.A(HudKit.Header, head), 2f);
            var gem = HudKit.Display(20, TextAnchor.MiddleLeft);
            float rowTop = at.y + 40f;

            // Runs one step past the laid-out chips; the extra pass draws the "+N MORE" chip when
            // LayoutChips cut some unlocks.
            for (int n = 0; n <= endChips.Count; n++)
            {
                bool short_ = n == endChips.Count;
                if (short_ && endChips.Count >= s.Unlocks.Count) break;   // nothing was cut
                Rect local;
                if (short_)
                {
                    // With no chips laid out, a width of -8 makes last.xMax + 8 come to 0, so the
                    // more-chip starts at the row's left edge.
                    var last = endChips.Count > 0 ? endChips[endChips.Count - 1] : new Rect(0f, 0f, -8f, 38f);
                    local = new Rect(last.xMax + 8f, last.y, MoreWidth(s.Unlocks.Count - endChips.Count), 38f);
                }
                else
                {
                    local = endChips[n];
                }
                local.x += at.x;
                local.y += rowTop;
                float k = Pop(baseMatrix, local, t, 1.05f + n * 0.05f, 0.25f, calm);
                if (k <= 0f) continue;

                if (short_)
                {
                    var panel = HudKit.Panel(local, HudKit.Well, 2.5f, 1f);
                    ComicTheme.Label(new Rect(panel.x, panel.y - 1f, panel.width, panel.height), string.Format("+{0} MORE", s.Unlocks.Count - endChips.Count), HudKit.Display(18, TextAnchor.MiddleCenter), HudKit.Dim);
                }
                else
                {
                    var u = s.Unlocks[n];
                    bool h = local.Contains(mouse) && k >= 1f;
                    if (h) UIKit.Glow(HudKit.Inset(local, -12f), HudKit.A(u.Color, 0.35f));
                    Rect panel = HudKit.Panel(local, HudKit.Slab, 2.5f, 1f);
                    UIKit.Fill(new Rect(panel.x, panel.y, 4f, panel.height), u.Color);

                    var face = new Rect(panel.x + 10f, panel.y + (panel.height - EndPad) * 0.5f, EndPad, EndPad);
                    // A hero wins over an item; an unlock that is neither is treated as a god
                    // relic or a plain chip and gets the gem drawing.
                    if (u.Hero != null) EndFace(face, u.Hero);
                    else if (u.Item > 0) EquipmentHUD.Icon(face, u.Item);
                    else
                    {
                        // God relics carry the binder's gem, so they read as what they are.
                        CollectorCards.Diamond(face.center, 26f, HudKit.Ink);
                        CollectorCards.Diamond(face.center, 19f, u.Color);
                        CollectorCards.Diamond(new Vector2(face.center.x - 2f, face.center.y - 3f), 6f, new Color(1f, 1f, 1f, 0.7f));
                    }

                    HudKit.Letter(new Rect(face.xMax + 8f, panel.y, local.xMax - face.xMax - 8f, panel.height), u.Name, gem, Color.Lerp(u.Color, Color.white, 0.35f), 2f);
                    if (h) Tip(u.Name, u.Note, u.Color);
                }

                Landed(local, k, calm);
                GUI.matrix = baseMatrix;
            }
        }

        /// <summary>
        /// The run's cards, collector-sleeved in one row, with a count of the ones that did not fit
        /// at its end.
        /// </summary>
        void DrawEndCards(EndSheet s, Matrix4x4 baseMatrix, Rect r, int cards, float t, bool calm, Vector2 mouse)
        {
            float head = EndIn(t, TallyTime, 0.3f);
            // The header is singular only for exactly one pull.
            string word = s.Pulls.Count > 1 ? "COLLECTOR CARDS" : "COLLECTOR CARD";
            HudKit.Letter(new Rect(r.x, r.y - 4f, r.width, 32f), word, HudKit.Display(26, TextAnchor.MiddleLeft), HudKit.A(ComicTheme.Rarity[2], head), 2f);

            float now = Time.unscaledTime;
            for (int i = 0; i < cards; i++)
            {
                // Assumes cards is at most Pulls.Count; the caller's count decides how many fit in
                // the row.
                Collectibles.Pull p = s.Pulls[i];
                Rect card = new Rect(r.x + i * 84f, r.y + 40f, EndCardW, EndCardH);
                float k = Pop(baseMatrix, card, t, 1.20f + i * 0.10f, 0.30f, calm);
                if (k <= 0f) continue;

                bool h = card.Contains(mouse) && k >= 1f;
                CollectorCards.DrawMini(card, p.Card, (int)p.Finish, now, UIKit.Ease(EndCardKey + i, h, 10f), 1f);
                // Uses the comic sticker when comic cards are on, otherwise a plain red "NEW" tag.
                if (p.IsNew && ComicCards.On)
                {
                    ComicCollector.Sticker(new Rect(card.xMax - 40f, card.y - 10f, 46f, 20f), "NEW!", 1f);
                }
                else if (p.IsNew)
                {
                    var sticker = new Rect(card.xMax - 34f, card.y - 8f, 40f, 18f);
                    UIKit.Fill(sticker, new Color(1f, 0.25f, 0.25f));
                    UIKit.Shadow(sticker, "NEW", HudKit.Display(15, TextAnchor.MiddleCenter), Color.white);
                }

                Landed(card, k, calm);
                GUI.matrix = baseMatrix;
                // The note is set after the matrix is reset, and Tip only records it; DrawEndTip
                // draws it later, above everything.
                if (h) Tip(p.Card.Name, string.Format("#{0:00}  ·  {1}{2}", p.Card.Number, Collectibles.FinishName(p.Finish), p.IsNew ? "  ·  new to your binder" : ""), Collectibles.FinishColor(p.Finish));
            }
            if (s.Pulls.Count > cards)
            {
                HudKit.Letter(new Rect(r.x + cards * 84f, r.y + 40f, 60f, EndCardH), "+" + (s.Pulls.Count - cards), HudKit.Display(26, TextAnchor.MiddleCenter), HudKit.A(HudKit.Dim, head), 2f);
            }
        }

        /// <summary>Names the note under the pointer, wherever that is.</summary>
        void Tip(string title, string body, Color color)
        {
            endTip = title;
            endTipBody = body;
            endTipColor = color;
        }

        /// <summary>
        /// Draws the hover note last, so it reads above every card. It shows a title in the hovered
        /// thing's colour and an optional wrapped body, and flips to the other side of the pointer
        /// to stay on screen.
        /// </summary>
        void DrawEndTip(float w, float h, Vector2 mouse)
        {
            var title = HudKit.Display(22, TextAnchor.MiddleLeft);
            var wrap = HudKit.Body(16, TextAnchor.UpperLeft, true);
            bool body = !string.IsNullOrEmpty(endTipBody);
            // With a body the note is at least 360 wide so the wrapped text has room; the 30
            // covers the side padding.
            float tw = Mathf.Max(HudKit.Width(endTip, title) + 30f, body ? 360f : 0f);
            float th = body ? HudKit.Height(endTipBody, wrap, tw - 30f) + 4f : 0f;

            var panel = new Rect(mouse.x + 20f, mouse.y + 20f, tw, 46f + th + (body ? 10f : 0f));
            // Flips to the left or above the pointer when the panel would come within 10 of the
            // screen edge.
            if (panel.xMax > w - 10f) panel.x = mouse.x - 20f - panel.width;
            if (panel.yMax > h - 10f) panel.y = mouse.y - 20f - panel.height;
            Rect r = HudKit.Panel(panel, new Color(0.06f, 0.055f, 0.08f, 0.97f), 2.5f, 1f);

            UIKit.Fill(new Rect(r.x, r.y, r.width, 3f), endTipColor);
            HudKit.Letter(new Rect(r.x + 12f, r.y + 6f, r.width - 24f, 32f), endTip, title, Color.Lerp(endTipColor, Color.white, 0.3f), 2f);
            if (body) UIKit.Shadow(new Rect(r.x + 12f, r.y + 40f, r.width - 24f, th), endTipBody, wrap, new Color(1f, 0.96f, 0.88f, 0.9f));
        }

        /// <summary>
        /// The end screen's text and values, built once per (run, outcome), so nothing is formatted
        /// every frame. Items, unlocks, collector cards and new bests are rebuilt whenever their
        /// counts change.
        /// </summary>
        EndSheet Sheet(GameManager gm, Player player, bool died)
        {
            // A run that ends twice, once dying and once winning, gets separate sheets because the
            // outcome is part of the key.
            string key = gm.RunId + (died ? "/died" : "/won");
            var s = endSheet;
            if (s == null || s.Key != key)
            {
                s = endSheet = new EndSheet { Key = key, At = Time.unscaledTime };

                var hero = player.Kit != null ? player.Kit.Definition : null;
                s.Hero = hero;
                s.HeroName = hero != null ? hero.Name.ToUpperInvariant() : "";

                if (BuildMoments.TryHeadline(out string build, out Color buildColor))
                {
                    s.Build = build.ToUpperInvariant();
                    s.BuildColor = buildColor;
                }

                var diff = Difficulty.Current;
                s.Difficulty = diff.Name.ToUpperInvariant();
                s.DifficultyColor = diff.Color;

                var zones = StageDirector.Current;
                // Without a bootstrap the stage is taken as 1, so the stage suffix is left off.
                int stage = GameBootstrap.Instance != null ? GameBootstrap.Instance.Stage : 1;
                s.Subtitle = died
                    ? (zones != null ? "FELL IN " + zones.PlayerZone.name.ToUpperInvariant() + (stage > 1 ? "  ·  STAGE " + stage : "") : "THE HORDE GOT YOU")
                    : (zones != null ? zones.RegionName.ToUpperInvariant() + " HAS FALLEN" : "THE HORDE IS BROKEN");

                var economy = RunEconomy.Instance;
                long earned = economy != null ? economy.Wallet.Earned : 0L;
                s.Values[0] = gm.RunTime;
                s.Values[1] = gm.Kills;
                s.Values[2] = player.Experience.Level;
                s.Values[3] = earned;
                for (int i = 0; i < 4; i++) s.Finals[i] = EndValue(i, s.Values[i]);

                s.SpentText = "$" + (economy != null ? economy.Wallet.Spent : 0L).ToString("N0") + " spent";
                int opened = economy != null ? economy.ChestsOpened : 0;
                s.ChestsText = opened == 1 ? "1 chest opened" : opened.ToString("N0") + " chests opened";

                // Badges and close calls are computed once per sheet.
                try
                {
                    // A throwing hook is logged and the sheet still builds; anything added before
                    // the throw is kept.
                    s.Badges.AddRange(RunHooks.EndBadges(gm, died));
                    s.Close.AddRange(RunHooks.CloseCalls(gm, player));
                }
                catch (Exception ex) { Debug.LogException(ex); }
            }

            // Items, unlocks, collector cards and bests can still arrive after the screen is up,
            // so each list is rebuilt when its count changes.
            var inv = EquipmentCombat.Inventory;
            int items = inv != null ? inv.Owned.Count : 0;
            // Only the item count is compared, so a change in stacks at the same count does not
            // rebuild the list.
            if (items != s.ItemsSeen)
            {
                s.ItemsSeen = items;
                s.Items.Clear();
                if (inv != null) s.Items.AddRange(inv.Owned);
                // Rarity first, then stack size, then name: a steady order for the same kit, so
                // the note reads the same from one run to the next.
                s.Items.Sort((a, b) =>
                {
                    var da = EquipmentCatalog.Get(a);
                    var db = EquipmentCatalog.Get(b);
                    // Tiers compare descending, so higher tiers come first.
                    int o = ((int)db.Tier).CompareTo((int)da.Tier);

                    // Within a tier, bigger stacks come first.
                    if (o == 0) o = inv.Stacks(b).CompareTo(inv.Stacks(a));

                    // Ordinal name compare keeps the order the same regardless of culture.
                    return o == 0 ? string.CompareOrdinal(da.Name, db.Name) : o;
                });
                s.Stacks.Clear();
                int total = 0;
                foreach (int id in s.Items)
                {
                    int n = inv.Stacks(id);
                    s.Stacks.Add(n);
                    total += n;
                }
                // Shows "kinds · in all" only when some items stack past 1; no text at all for an
                // empty inventory.
                s.CountText = items == 0 ? null : total > items ? string.Format("{0} kinds  ·  {1} in all", items, total) : items.ToString();
            }

            // Unlocks, pulls and bests from another run count as none, so a previous run's lists
            // never show here.
            int unlocks = Progression.RunId == gm.RunId ? Progression.RunUnlocks.Count : 0;
            if (unlocks != s.UnlocksSeen)
            {
                s.UnlocksSeen = unlocks;
                s.Unlocks.Clear();
                for (int i = 0; i < unlocks; i++) s.Unlocks.Add(Classify(Progression.RunUnlocks[i]));
            }

            int pulls = Collectibles.RunId == gm.RunId ? Collectibles.RunPulls.Count : 0;
            if (pulls != s.PullsSeen)
            {
                s.PullsSeen = pulls;
                s.Pulls.Clear();
                for (int i = 0; i < pulls; i++) s.Pulls.Add(Collectibles.RunPulls[i]);
            }

            // -1 marks "no high-score data for this run", different from 0 new bests, so the
            // standing lines are still filled when data arrives with none.
            int bests = HighScores.LastId == gm.RunId ? HighScores.NewBests.Count : -1;
            if (bests != s.BestsSeen)
            {
                s.BestsSeen = bests;
                for (int i = 0; i < 4; i++)
                {
                    ScoreBoard b = EndBoards[i];
                    s.Best[i] = bests > 0 && HighScores.NewBests.Contains(b);
                    // A tile with a new record shows no standing line; otherwise it shows the
                    // stored best unless that best is this run itself.
                    RunRecord prev = s.Best[i] ? null : HighScores.Best(b, Coop.Active);
                    s.Standing[i] = prev != null && prev.Id != gm.RunId ? "BEST  " + EndValue(i, prev.Value(b)) : null;
                }
            }

            return s;
        }

        /// <summary>One tile's value, dressed the way that tile reads a run.</summary>
        static string EndValue(int tile, double v)
        {
            switch (tile)
            {
                case 0: return HighScores.Clock(v);
                // Kills and gold get thousands separators; the level is shown bare.
                case 1: return ((long)v).ToString("N0");
                case 2: return ((long)v).ToString();
                default: return "$" + ((long)v).ToString("N0");
            }
        }

        /// <summary>
        /// Matches what you got to the catalogs by name, so content added later classifies itself:
        /// a hero, an item or a god relic. Anything else keeps the plain gold chip.
        /// </summary>
        static EndUnlock Classify(string name)
        {
            // Matching is by the exact, case-sensitive name; the upper-cased copy is only for
            // display.
            var u = new EndUnlock { Name = name.ToUpperInvariant(), Color = HudKit.Gold, Note = "Yours for good" };

            foreach (var key in Progression.Heroes)
            {
                var def = Progression.Hero(key.Hero);
                if (def != null && def.Name == name)
                {
                    u.Hero = def;
                    u.Color = def.Accent;
                    u.Note = "New hero: pick them in character select";
                    return u;
                }
            }

            foreach (var def in EquipmentCatalog.All)
            {
                if (def.Name != name) continue;
                u.Item = def.Id;
                u.Color = def.TierColor;
                u.Note = "Out of the vault: it can turn up in chests and vendor stock from now on";
                return u;
            }

            foreach (string relic in GodRelicCatalog.WardenRelics)
            {
                var r = GodRelicCatalog.ForRegion(relic);
                if (r != null && r.Name == name)
                {
                    u.Color = r.Color;
                    u.Note = "God relic: vendors and chests may offer it from now on";

                    return u;
                }
            }

            return u;
        }

        /// <summary>
        /// Wraps the chips into at most three rows. It drops chips from the end until a "+N MORE"
        /// chip fits, so a run that opened a lot of things never spills past the page or hides
        /// what it cut. <paramref name="width"/> is what the chips share: the page, or the left
        /// half of a two-column page.
        /// </summary>
        float LayoutChips(EndSheet s, float width)
        {
            endChips.Clear();
            float x = 0f, y = 0f;
            int rows = 0;
            var chipFont = HudKit.Display(20, TextAnchor.MiddleLeft);
            foreach (var u in s.Unlocks)
            {
                // A chip is never wider than the whole width, so one long name still takes a row
                // to itself instead of looping.
                float w = Mathf.Min(width, 50f + HudKit.Width(u.Name, chipFont) + 18f);
                // Only wraps when something is already on the row, so the first chip of a row
                // always goes in.
                if (x > 0f && x + w > width)
                {
                    x = 0f;
                    y += 46f;
                    rows++;
                }
                // Stops at the fourth row, so at most three rows of chips.
                if (rows >= 3) break;
                endChips.Add(new Rect(x, y, w, EndChipH));
                x += w + 8f;
            }
            // Drops chips from the end until the "+N MORE" chip for the cut count fits after the
            // last one; N is figured with the chip about to be removed, so the label matches after
            // removal.
            while (endChips.Count > 0 && endChips.Count < s.Unlocks.Count && endChips[endChips.Count - 1].xMax + 8f + MoreWidth(s.Unlocks.Count - endChips.Count + 1) > width)
                endChips.RemoveAt(endChips.Count - 1);
            // The height is the bottom of the last chip, or one chip height when none fit.
            return endChips.Count > 0 ? endChips[endChips.Count - 1].yMax : EndChipH;
        }

        static float MoreWidth(int n) => HudKit.Width(string.Format("+{0} MORE", n), HudKit.Display(18, TextAnchor.MiddleCenter)) + EndPad;

        /// <summary>How wide the stats column gets: at most 614, otherwise what is left beside
        /// the portrait and the page's clearances.</summary>
        static float EndStatsWidth(float inner) => Mathf.Min(614f, inner - EndPortrait - PageFoot - 300f);

        /// <summary>A hero's face: their portrait over the dim side of their accent, cropped to
        /// the top of the texture and centred.</summary>
        static void EndFace(Rect r, CharacterDefinition def)
        {
            UIKit.Fill(r, HudKit.Ink);
            Rect face = HudKit.Inset(r, 2f);
            UIKit.Fill(face, Color.Lerp(def.Accent, HudKit.Ink, 0.55f));
            var portrait = UpgradeCards.Portrait(def);
            if (portrait == null) return;
            // Crops to a region as wide as 0.56 of the texture's height allows, capped at its
            // width, taken from near the top (0.97 in texture space, where v runs upward).
            float fit = Mathf.Min(portrait.width, portrait.height * 0.56f);
            float cw = fit / portrait.width, ch = fit / portrait.height;
            GUI.DrawTextureWithTexCoords(face, portrait, new Rect(0.5f - cw * 0.5f, 0.97f - ch, cw, ch), true);
        }

        /// <summary>
        /// 0 to 1 ease for one beat of the reel: nothing before its start, settled once its
        /// duration has passed.
        /// </summary>
        static float EndIn(float t, float delay, float duration)
        {
            float x = Mathf.Clamp01((t - delay) / duration);
            // Smoothstep: 3x² − 2x³, flat at both ends.
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Scales a rect in from 0.6 with an overshoot while its beat runs, and returns the beat's
        /// progress.
        /// </summary>
        static float Pop(Matrix4x4 baseMatrix, Rect r, float t, float delay, float duration, bool calm)
        {
            float k = Mathf.Clamp01((t - delay) / duration);
            // Scales only mid-beat; at 0 the caller skips drawing and at 1 nothing is transformed,
            // so the caller must still reset GUI.matrix afterwards.
            if (k > 0f && k < 1f && !calm) ScaleAround(baseMatrix, r.center, Mathf.LerpUnclamped(0.6f, 1f, EaseOutBack(k)), 0f);
            return k;
        }

        /// <summary>A fading flash over something that is landing: white, or a dark fade when calm.</summary>
        static void Landed(Rect r, float k, bool calm)
        {
            // The white flash fades with the square of what remains, so it drops fast; the calm
            // fade is linear.
            if (k < 1f) UIKit.Fill(r, calm ? new Color(0f, 0f, 0f, 0.8f * (1f - k)) : new Color(1f, 1f, 1f, 0.45f * (1f - k) * (1f - k)));
        }

        /// <summary>The largest size that fits a counted value into its tile: a billion kills would
        /// run out of the panel at the size time gets to.</summary>
        static int EndFit(string text, int size, int min, float room)
        {
            while (size > min && HudKit.Width(text, HudKit.Display(size, TextAnchor.MiddleLeft)) > room) size -= 2;
            return size;
        }

        #endregion

        #region First-time notes

        /// <summary>Clears the cached first-time state at the start of each play session.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetFirstTimeStatics()
        {
            // Statics survive a play session when domain reload is off, so they are cleared at
            // subsystem registration.
            tipSeenLoaded = false;
            heroTipFor = null;
        }

        /// <summary>The accent of the note being shown: gold when there is none, the vendor's tint
        /// for the town note.</summary>
        Color TipTint => tipShowing < 0 ? HudKit.Gold : tipShowing == 4 ? vendorTint : tips[tipShowing].Tint;

        /// <summary>
        /// The first key bound to an action, so the note matches whatever the player remapped to: a
        /// move or a swing bound to a key that is no longer there reads as a lie.
        /// </summary>
        static string TipKey(string action, string fallback)
        {
            foreach (var group in ControlBindings.Groups)
                foreach (var b in group.Bindings)
                    if (b.Action == action && b.Keys.Length > 0) return string.Join(" ", b.Keys[0]);
            return fallback;
        }

        #endregion
    }
}
