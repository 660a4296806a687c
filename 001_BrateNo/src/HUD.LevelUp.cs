/*
 * Draws the immediate-mode GUI overlays around a level-up: a dragon breath warning, the stage
 * banner, the dealt upgrade cards, the charge bar under them, and the flip-over reveal of the
 * picked card. DrawLevelUp is the hub. It measures every choice to one shared card size and
 * centres the row. It then hands off to DrawReveal while a reveal index is set, or to DrawPack
 * while a pack is opening; otherwise it draws the cards itself, with focus keys and the draft bar.
 * Sounds fire only on Repaint and are counted per hand or per reveal through the dealtFor/dealt
 * and revealSoundsFor/revealSounds fields, so each plays once rather than once per GUI event.
 * ScaleAround and PlaceCard overwrite GUI.matrix, so their callers put the saved base matrix back
 * before returning or calling ExitGUI.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public partial class HUD : MonoBehaviour
    {
        /// <summary>
        /// Warns while any dragon target is live, unless a current event says the player is out of
        /// reach. With no event at all, the warning still shows. Every target is folded into two
        /// facts: whether any is Locked, and the nearest proximity band (2 within 6 units, 1 within
        /// 14, else 0). Those two facts pick the text, colour and blink period. For example,
        /// targets 10 and 4 units away give band 2, and if any target is locked the screen shows
        /// "MOVE!".
        /// </summary>
        private static void DrawDragonWarning(Player player, float w, float h)
        {
            List<DragonTarget> dragons = DragonTarget.Live;
            if (dragons.Count == 0) return;
            DragonEvent dragEvent = DragonEvent.Current;
            if (dragEvent != null && !dragEvent.CanReach(player.Position)) return;

            bool marked = false;
            int closest = 0;
            for (int i = 0; i < dragons.Count; i++)
            {
                DragonTarget dragon = dragons[i];
                if (dragon == null) continue;
                marked = marked || dragon.Locked;
                Vector3 o = player.Position - dragon.transform.position;
                // Distance is measured on the ground plane, so a dragon high overhead still counts
                // as close.
                o.y = 0f;
                float od = o.magnitude;
                // Max keeps the nearest band over all non-null targets, whether or not they are
                // locked.
                closest = Mathf.Max(closest, od <= 6f ? 2 : od <= 14f ? 1 : 0);
            }

            string line;
            string sub;
            Color tone;
            float strobe;
            // While no target is locked, proximity is ignored and the aiming message is shown.
            if (!marked)
            {
                line = "THE DRAGON IS DRAWING BREATH";
                sub = "it is aiming at you  ·  watch the ring on the ground";
                tone = new Color(1f, 0.62f, 0.15f);
                strobe = 0.9f;
            }
            else if (closest == 2)
            {
                line = "MOVE!";
                sub = "get out of the burning ring";
                tone = new Color(1f, 0.18f, 0.1f);
                strobe = 0.3f;
            }
            else if (closest == 1)
            {
                line = "KEEP MOVING";
                sub = "still in the heat of the blast";
                tone = new Color(1f, 0.45f, 0.1f);
                strobe = 0.45f;
            }
            else
            {
                line = "FIRE INCOMING";
                sub = "you are clear of the blast";
                tone = new Color(1f, 0.75f, 0.35f);
                strobe = 0f;
            }

            float breath = Time.unscaledTime;
            // Pulse peak is 0.5, 0.35 or 0.12 for bands 2, 1 and 0 when locked, and 0.22 while
            // aiming. It is scaled by a sine factor between 0.3 and 1.0 that runs at 14 rad/s once
            // locked and 6 rad/s while aiming. For example, band 2 swings between 0.15 and 0.5.
            float pulse = (marked ? (closest == 2 ? 0.5f : closest == 1 ? 0.35f : 0.12f) : 0.22f) * (0.65f + 0.35f * Mathf.Sin(breath * (marked ? 14f : 6f)));
            Color wash = new Color(tone.r, tone.g * 0.6f, tone.b * 0.5f, pulse);
            // The wash frames the screen and leaves the centre clear. It uses 30-px bars at the
            // top (from y 16) and bottom, and side bars spanning from y 46 down to h - 30.
            UIKit.Fill(new Rect(0, 16, w, 30), wash);
            UIKit.Fill(new Rect(0, h - 30, w, 30), wash);
            UIKit.Fill(new Rect(0, 46, 30, h - 16 - 60), wash);
            UIKit.Fill(new Rect(w - 30, 46, 30, h - 16 - 60), wash);

            // Strobe is a blink period: the title is fully opaque for the first 60% of each period
            // and 0.55 after that. A period of 0 gives a steady 0.85. For example, 0.3 means 0.18
            // s bright, then 0.12 s dim.
            float alpha = strobe <= 0f ? 0.85f : (Mathf.Repeat(breath, strobe) < strobe * 0.6f ? 1f : 0.55f);
            float cy = h * 0.30f;
            HudKit.Letter(new Rect(0, cy, w, 90), line, UIKit.Huge, new Color(tone.r, tone.g, tone.b, alpha), 3f);
            UIKit.Shadow(new Rect(0, cy + 82, w, 40), sub, UIKit.Big, new Color(1f, 0.92f, 0.85f, 0.9f));
        }

        /// <summary>
        /// Shows the director's banner for 4.5 s after BannerStart. It is timed on scaled
        /// Time.time, unlike the level-up screen.
        /// </summary>
        private void DrawStage(float w)
        {
            StageDirector director = StageDirector.Current;
            if (director == null) return;

            Color tone = new Color(0.85f, 0.15f, 0.12f);
            float age = Time.time - director.BannerStart;
            if (age < 4.5f && !string.IsNullOrEmpty(director.Banner))
            {
                // Fades in over the first 0.5 s and out over the last 1 s. For example, age 0.25
                // gives alpha 0.5, any age from 0.5 to 3.5 gives 1, and age 4.0 gives 0.5.
                float alpha = Mathf.Clamp01(age / 0.5f) * Mathf.Clamp01((4.5f - age) / 1f);
                UIKit.Glow(new Rect(w * 0.5f - 560f, 187.6f, 1120f, 240f), new Color(0f, 0f, 0f, 0.45f * alpha));
                HudKit.Letter(new Rect(0, 237.6f, w, 90), director.Banner, UIKit.HugeHorror, new Color(tone.r, tone.g, tone.b, alpha), 3f);
                if (!string.IsNullOrEmpty(director.BannerSub))
                    UIKit.Shadow(new Rect(0, 322.6f, w, 40), director.BannerSub, UIKit.Big, new Color(0.9f, 0.85f, 0.8f, alpha));
            }
        }

        // When card `i` of a level-up lands.
        private static float CardStart(int i)
        {
            // Seconds after ChoiceShownAt. The deal sound uses this time plus 0.12 s, and the
            // card's 0.3 s grow-in starts here.
            return DealStart + i * DealStagger;
        }

        // Arrow keys move the focus between the cards; Return takes (or banishes) the focused one.
        private void CardFocusKeys(GameManager gm, int n)
        {
            Event e = Event.current;
            // Clamping runs before the event filter, so focus stays inside the hand on every event
            // even if the hand shrinks.
            if (cardFocus >= n) cardFocus = n - 1;
            if (e.type != EventType.KeyDown || n <= 0 || !gm.ChoiceReady) return;
            if (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow)
            {
                int step = e.keyCode == KeyCode.LeftArrow ? -1 : 1;
                // With no focus yet, Right lands on the first card and Left on the last. Otherwise
                // focus wraps: with n = 3, focus 0 and Left gives (0 - 1 + 3) % 3 = 2.
                cardFocus = cardFocus < 0 ? (step > 0 ? 0 : n - 1) : (cardFocus + step + n) % n;
                Sfx.Play(SfxId.Click, 0.4f, 1f, 0.06f);
                e.Use();
                return;
            }
            if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && cardFocus >= 0)
            {
                e.Use();
                int pick = cardFocus;
                // Focus is cleared before the pick, so the next hand opens unfocused.
                cardFocus = -1;
                if (gm.Draft.BanishArmed) gm.Draft.Banish(gm, pick);
                else { Sfx.Play(SfxId.Confirm, 0.6f, 1f, 0.06f); gm.Choose(pick); }
                // Ends this GUI pass, so the caller does not go on drawing from a hand that has
                // just changed.
                GUIUtility.ExitGUI();
            }
        }

        private static int Flair(UpgradeOption o)
        {
            return CardPack.Flair(o);
        }

        private static float EaseOutBack(float k)
        {
            // Back ease-out with overshoot 1.70158. It gives 0 at k = 0 and 1 at k = 1, and rises
            // past 1 in between. For example, k = 0.8 gives about 1.046, so scaled items overshoot
            // and then settle.
            float a = k - 1f;
            return 1f + 2.70158f * a * a * a + 1.70158f * a * a;
        }

        private static void ScaleAround(Matrix4x4 baseMatrix, Vector2 pivot, float s, float drop = 0f)
        {
            // Shifts the pivot to the origin, scales by s, then shifts it back, adding a downward
            // drop. Content therefore grows about the pivot instead of the screen corner. The
            // result replaces GUI.matrix, so the caller must restore it.
            GUI.matrix = baseMatrix * Matrix4x4.TRS(pivot + new Vector2(0f, drop), Quaternion.identity, new Vector3(s, s, 1f)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }

        private static void DealSound(UpgradeOption o, int i)
        {
            // Each later card in the deal is pitched 5% higher.
            Sfx.Play(SfxId.CardDeal, 0.45f, 1f + 0.05f * i, 0.03f);
            int f = Flair(o);
            // A rare sting plays for flair 2 or more, and for flair 1 only on non-character
            // options. Higher flair is louder and pitched higher.
            if (f >= 2 || f == 1 && !o.Character)
                Sfx.Play(SfxId.CardRare, f >= 3 ? 0.8f : f == 2 ? 0.6f : 0.45f, f >= 3 ? 1.5f : f == 2 ? 1.19f : 1f, 0f);
        }

        private void DrawLevelUp(GameManager gm, float w, float h)
        {
            // Timing is on unscaled time, so the screen animates regardless of Time.timeScale.
            float t = Time.unscaledTime - gm.ChoiceShownAt;
            Matrix4x4 baseMatrix = GUI.matrix;

            UIKit.Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.55f));
            float uiT = Mathf.Clamp01(t / 0.22f);
            bool reduced = GameSettings.ReducedMotion;

            UIKit.Glow(new Rect(w * 0.5f - 380f, h * 0.2f - 40f, 760f, 160f), new Color(1f, 0.8f, 0.3f, 0.2f * uiT * (reduced ? 0.9f : 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 4f))));
            // The title starts at 1.5× and eases to 1×. Because the ease overshoots, it dips just
            // under normal size before settling. Under reduced motion it stays at 1×.
            ScaleAround(baseMatrix, new Vector2(w * 0.5f, h * 0.2f + 40f), reduced ? 1f : Mathf.LerpUnclamped(1.5f, 1f, EaseOutBack(uiT)));
            HudKit.Letter(new Rect(0, h * 0.2f, w, 80), gm.ChoiceTitle, HudKit.Display(66, TextAnchor.MiddleCenter), HudKit.A(HudKit.Gold, uiT), 3f);
            GUI.matrix = baseMatrix;

            int n = gm.Choices.Count;
            // A hand from a pack carries the same timestamp as the choice. Such cards appear at
            // once, with no deal animation or deal sounds.
            bool inHand = gm.Pack.HandAt == gm.ChoiceShownAt;
            if (Event.current.type == EventType.Repaint)
            {
                // A new ChoiceShownAt means a new hand. The deal counter restarts at 0, or at n
                // for a pack hand so no deal sounds play, and focus is dropped.
                if (dealtFor != gm.ChoiceShownAt)
                {
                    dealtFor = gm.ChoiceShownAt;
                    dealt = inHand ? n : 0;
                    cardFocus = -1;
                }
                // Plays each due deal sound once, in order. The loop catches up if several cards
                // came due since the last repaint.
                while (dealt < n && t >= CardStart(dealt) + 0.12f) { DealSound(gm.Choices[dealt], dealt); dealt++; }
            }

            float cw = 400f;
            float gap = 30f;
            float titleH = UpgradeCards.MinTitle;
            float descH = UpgradeCards.MinBody;
            // All cards are measured before any is drawn. Starting from the minimums, they end up
            // sharing the largest title and body heights.
            foreach (UpgradeOption c in gm.Choices)
            {
                UpgradeCards.Measure(c, cw, ref titleH, ref descH);
            }
            float ch2 = UpgradeCards.Height(titleH, descH);
            // Centres n cards of 400 px with 30-px gaps. For example, w = 1920 and n = 3 give a
            // 1260-px row and x0 = 330.
            float x0 = (w - (n * cw + (n - 1) * gap)) * 0.5f;
            // Cards sit at 36% of the height, moved up if needed to keep 140 px free below them.
            // They are never placed less than 90 px under the title line.
            float y0 = Mathf.Max(h * 0.2f + 90f, Mathf.Min(h * 0.36f, h - 140f - ch2));

            // Reveal and pack opening take over the card area and return early, so focus keys and
            // the draft bar are not handled then.
            if (gm.RevealIndex >= 0 && gm.RevealIndex < n) { DrawReveal(gm, w, h, x0, y0, cw, ch2, gap, titleH, descH); return; }
            if (inHand && gm.Pack.Opening) { DrawPack(gm, w, h, x0, y0, cw, ch2, gap, titleH, descH); return; }
            if (inHand) PackAfterglow(gm, w, h, x0, y0, cw, ch2, gap);
            NoteHand(gm, x0, y0, cw, ch2, gap);
            CardFocusKeys(gm, n);
            for (int i = 0; i < n; i++)
            {
                // Each card grows in over 0.3 s from its CardStart. Cards not yet due are skipped
                // entirely, button included.
                float cardAt = inHand ? 1f : Mathf.Clamp01((t - CardStart(i)) / 0.3f);
                if (cardAt <= 0f) continue;
                UpgradeOption opt = gm.Choices[i];
                Rect r = new Rect(x0 + i * (cw + gap), y0, cw, ch2);
                Color g = CardGlow(opt);
                int f = Flair(opt);
                float settle = reduced ? 1f : EaseOutBack(cardAt);
                float wob = reduced ? 0.85f : 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 3f + i * 1.7f);
                // The card scales up from 0.6× and rises from 70 px below as settle goes from 0 to
                // 1.
                ScaleAround(baseMatrix, r.center, Mathf.LerpUnclamped(0.6f, 1f, settle), (1f - settle) * 70f);

                if (f >= 1)
                {
                    Rect fieldR = new Rect(r.x - 60, r.y - 60, r.width + 120, r.height + 120);
                    // Glow strength is 0.42, 0.3 or 0.18 by flair. It breathes with wob and fades
                    // in with cardAt.
                    Color fieldC = new Color(g.r, g.g, g.b, (f >= 3 ? 0.42f : f == 2 ? 0.3f : 0.18f) * wob * cardAt);
                    UIKit.Glow(fieldR, fieldC);
                }
                // The ease key is a fixed number plus the index, so each card keeps its own hover
                // state.
                float hover = UIKit.Ease(1212239360 + i, gm.ChoiceReady && r.Contains(Event.current.mousePosition), 10f);
                // An invisible button covers the card. Clicks before ChoiceReady have no effect.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    if (gm.ChoiceReady)
                    {
                        // The matrix is restored here because ExitGUI leaves the loop before the
                        // restore at its end.
                        GUI.matrix = baseMatrix;
                        if (gm.Draft.BanishArmed) gm.Draft.Banish(gm, i);
                        else { Sfx.Play(SfxId.Confirm, 0.6f, 1f, 0.06f); gm.Choose(i); }
                        GUIUtility.ExitGUI();
                    }
                }
                if (i == gm.AutoPick)
                {
                    Rect ring = HudKit.Inset(r, -7f);
                    UIKit.Frame(ring, HudKit.Ink, 3f);
                    UIKit.Frame(HudKit.Inset(ring, 3f), HudKit.Gold, 4f);
                    // The gauge drains over the last 0.75 s before AutoPickAt.
                    float left = Mathf.Clamp01((gm.AutoPickAt - Time.unscaledTime) / 0.75f);
                    HudKit.Gauge(new Rect(ring.x, ring.y - 16f, ring.width, 14f), left, HudKit.Gold, 3f, 0f, 1f);
                }
                // When the card renderer draws its own key, it gets the index. Otherwise it gets
                // -1, and the number key is drawn below the card instead.
                UpgradeCards.Draw(r, opt, UpgradeCards.DrawsKey ? i : -1, titleH, descH, Time.unscaledTime, hover, i == cardFocus);
                if (!UpgradeCards.DrawsKey)
                {
                    string ch = LevelDigits(i + 1);
                    float kw = HudKit.KeyWidth(ch, 30f);
                    HudKit.Key(r.center.x - kw * 0.5f, r.yMax - 44f, 30f, ch, i == cardFocus, 1f, default(Color));
                    if (i == gm.AutoPick)
                        HudKit.Letter(new Rect(r.center.x + kw * 0.5f + 10f, r.yMax - 46f, 200f, 30f), "AUTO-PICK", HudKit.Display(20, TextAnchor.MiddleLeft), HudKit.Gold, 2f);
                }
                else if (i == gm.AutoPick)
                {
                    ComicCards.KeyNote(r, "AUTO-PICK", false);
                }
                if (f >= 2)
                {
                    UIKit.Frame(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), new Color(g.r, g.g, g.b, (0.45f + 0.45f * wob) * cardAt), 3f);
                }
                if (f >= 3 && !reduced)
                {
                    // Shine sweep: every 1.8 s, counted from the card's start, two light bars
                    // cross the card during the first 0.6 s of the cycle.
                    float u = Mathf.Repeat(t - CardStart(i), 1.8f) / 0.6f;
                    if (u < 1f)
                    {
                        // The group clips the bars to the card and makes their x relative to it.
                        GUI.BeginGroup(r);
                        float sx = Mathf.Lerp(-90, r.width + QuietGap, u);
                        UIKit.Fill(new Rect(sx, 0, 34, r.height), new Color(1f, 1f, 1f, 0.1f));
                        UIKit.Fill(new Rect(sx + 42f, 0, 12, r.height), new Color(1f, 1f, 1f, 0.07f));
                        GUI.EndGroup();
                    }
                }

                if (opt.Completes != null && !ComicCards.On)
                {
                    Rect pip = new Rect(r.x + 30f, r.y - 17f, r.width - 60f, 30f);
                    UIKit.Glow(new Rect(pip.x - 50f, pip.y - 24f, pip.width + 100f, pip.height + 48f), new Color(1f, 0.8f, 0.3f, 0.4f * wob * cardAt));
                    HudKit.Drop(pip, 1f);
                    ComicTheme.Plate(pip, ComicTheme.Yellow, 2.5f);
                    ComicTheme.Label(new Rect(pip.x, pip.y - 1f, pip.width, pip.height), "COMPLETES A NAMED BUILD", HudKit.Display(19, TextAnchor.MiddleCenter), HudKit.Ink);
                }
                if (cardAt < 1f)
                {
                    // Flash over a card still growing in: white fading quadratically, or a fading
                    // dark cover under reduced motion.
                    UIKit.Fill(r, reduced ? new Color(0f, 0f, 0f, 0.8f * (1f - cardAt)) : new Color(1f, 1f, 1f, 0.45f * (1f - cardAt) * (1f - cardAt)));
                }

                // Only options with a Key get the banish overlay while banish is armed.
                if (gm.Draft.BanishArmed && opt.Key != null)
                {
                    Color tone = DraftCharges.Colors[1];
                    UIKit.Fill(r, new Color(0.35f, 0.02f, 0.02f, 0.35f));
                    UIKit.Frame(new Rect(r.x - 5, r.y - 5, r.width + 10, r.height + 10), new Color(tone.r, tone.g, tone.b, 0.6f + 0.4f * wob), 4f);
                    HudKit.Letter(new Rect(r.x, r.yMax - 84f, r.width, 40f), "BANISH", HudKit.Display(36, TextAnchor.MiddleCenter), tone, 2.5f);
                }
                GUI.matrix = baseMatrix;
            }
            if (gm.AutoPick >= 0)
                UIKit.Shadow(new Rect(0, y0 + ch2 + 16, w, 30), "Auto-picking the rarest card  ·  click or press a number to choose yourself", HudKit.Body(19, TextAnchor.MiddleCenter, false), new Color(1f, 0.96f, 0.88f, 0.85f));

            // The draft bar sits 52 px below the cards, leaving room for the auto-pick line.
            DrawDraftBar(gm, w, y0 + ch2 + 52f);
            if (inHand) PackParticles(w, h);
        }

        // Reroll, banish and skip charges, under the level-up cards.
        private void DrawDraftBar(GameManager gm, float w, float y)
        {
            // The three charge kinds are cast from the loop index. The same index reads the Names,
            // Colors and Keys tables.
            DraftCharges draft = gm.Draft;
            float bw = 300f, gap = 16f;
            // Centres three 300-px buttons with 16-px gaps. The row is 932 px wide, so w = 1920
            // gives x0 = 494.
            float x0 = (w - 3f * bw - 2f * gap) * 0.5f;
            for (int i = 0; i < 3; i++)
            {
                DraftCharge kind = (DraftCharge)i;
                bool can = kind == DraftCharge.Reroll ? draft.CanReroll(gm) : kind == DraftCharge.Banish ? draft.CanBanish(gm) : draft.CanSkip(gm);
                string label = $"{DraftCharges.Names[i]} ×{draft.Count(kind)}" + (kind == DraftCharge.Skip ? $"  +${DraftCharges.SkipCash:N0}" : "");
                // GUI.enabled is set per button and reset straight after, so later controls are
                // not greyed out.
                GUI.enabled = can;
                // The Banish button shows as toggled on while banish is armed.
                bool hit = UIKit.Button(new Rect(x0 + i * (bw + gap), y, bw, 46), label, DraftCharges.Colors[i], kind == DraftCharge.Banish && draft.BanishArmed, DraftCharges.Keys[i]);
                GUI.enabled = true;
                // Presses before ChoiceReady are ignored. A handled press ends the GUI pass, since
                // the hand or the charges may have changed.
                if (hit && gm.ChoiceReady)
                {
                    if (kind == DraftCharge.Reroll) draft.Reroll(gm);
                    else if (kind == DraftCharge.Banish) draft.ArmBanish(gm);
                    else draft.Skip(gm);
                    GUIUtility.ExitGUI();
                }
            }
            // Note priority: the armed-banish prompt first, then the skip-only note when the
            // choice was not rolled, then the general hint. The hint gains a banished count once
            // any card has been banished.
            string note = draft.BanishArmed ? "<b>Banish which card?</b>  Press its number or click it: it's gone for the run  ·  B or Esc to call it off"
                : !gm.ChoiceRolled ? "A torch's boons can only be skipped"
                : "Earn more by lighting torches (reroll), slaying demi-bosses (banish) and at vendors"
                  + (draft.BanishedCount > 0 ? $"  ·  {draft.BanishedCount} banished this run" : "");
            UIKit.Shadow(new Rect(0, y + 54, w, 28), note, HudKit.Body(18, TextAnchor.MiddleCenter, false), new Color(1f, 0.96f, 0.88f, 0.75f));
        }

        // Scales and turns a card about `pivot`, then moves it by `offset`, relative to `baseMatrix`.
        private static void PlaceCard(Matrix4x4 baseMatrix, Vector2 pivot, float sx, float sy, float angle, Vector2 offset)
        {
            // Angle is in degrees about the screen axis. Passing sx alone narrows the card
            // horizontally, which is how the flip is drawn.
            GUI.matrix = baseMatrix * Matrix4x4.TRS(pivot + offset, Quaternion.Euler(0f, 0f, angle), new Vector3(sx, sy, 1f)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }

        private static string CapstoneName(Capstone c)
        {
            // Prints the upper-case enum name, except EchoCast, which is spelled with a hyphen.
            if (c != Capstone.EchoCast) return c.ToString().ToUpperInvariant();
            return "ECHO-CAST";
        }

        private static void DrawCardFace(UpgradeOption opt, Rect r, float titleH, float descH)
        {
            // Draws a card with no key, no hover and no focus, for cards in the reveal.
            UpgradeCards.Draw(r, opt, -1, titleH, descH, Time.unscaledTime, 0f, false);
        }

        // The chosen card flies to the middle and turns over; the others fall away.
        private void DrawReveal(GameManager gm, float w, float h, float x0, float y0, float cw, float ch, float gap, float titleH, float descH)
        {
            float t = Time.unscaledTime - gm.RevealAt;
            int n = gm.Choices.Count;
            int pick = gm.RevealIndex;
            UpgradeOption chosen = gm.Choices[pick];
            Recipe name = chosen.Completes;
            // The accent comes from the completed recipe when there is one, passing the player's
            // kit or null with no player. Otherwise it is the option's label colour, or gold if
            // that is null.
            Color accent = name != null ? BuildMoments.Accent(name, Player.Instance != null ? Player.Instance.Kit : null) : chosen.LabelColor ?? new Color(1f, 0.85f, 0.35f);
            Matrix4x4 baseMatrix = GUI.matrix;

            // The card waits 0.192 s, then turns over RevealFlip seconds. The back shows from the
            // half-way point, when the card is edge-on.
            const float holdFor = 0.192f;
            float spinT = Mathf.Clamp01((t - holdFor) / RevealFlip);
            bool backShown = spinT >= 0.5f;
            if (Event.current.type == EventType.Repaint)
            {
                // Sounds are counted per RevealAt: the whoosh plays on the first repaint, and the
                // stings play once the back shows, each only once.
                if (revealSoundsFor != gm.RevealAt) { revealSoundsFor = gm.RevealAt; revealSounds = 0; }
                if (revealSounds == 0) { Sfx.Play(SfxId.Whoosh, 0.6f, 1.15f, 0.06f); revealSounds = 1; }
                if (revealSounds == 1 && backShown) { Sfx.Play(SfxId.BuildSting, 0.9f, 1.0f, 0f); Sfx.Play(SfxId.CardRare, 0.6f, 1.5f, 0f); revealSounds = 2; }
            }
            else if (Event.current.type == EventType.MouseDown && gm.RevealSkippable)
            {
                // A click during a skippable reveal ends it. Nothing more is drawn this pass.
                Event.current.Use(); gm.EndReveal(); return;
            }

            // Over 0.4 s, the cards not picked tilt up to 20°, left of the pick one way and right
            // the other, and fall 760 px with quadratic acceleration. After that they are no
            // longer drawn.
            float settle = Mathf.Clamp01(t / 0.4f);
            if (settle < 1f)
            {
                for (int i = 0; i < n; i++)
                {
                    if (i == pick) continue;
                    Rect r = new Rect(x0 + i * (cw + gap), y0, cw, ch);
                    PlaceCard(baseMatrix, r.center, 1f, 1f, (i < pick ? -1f : 1f) * 20f * settle, new Vector2(0, 760f * settle * settle));
                    DrawCardFace(gm.Choices[i], r, titleH, descH);
                }
                GUI.matrix = baseMatrix;
            }

            Rect from = new Rect(x0 + pick * (cw + gap), y0, cw, ch);
            Vector2 to = new Vector2(w * 0.5f, h * 0.55f);
            float flyT = Mathf.Clamp01(t / RevealFly);
            // Cubic ease-out over RevealFly. For example, half the time gives 1 - 0.125 = 0.875 of
            // the way.
            flyT = 1f - (1f - flyT) * (1f - flyT) * (1f - flyT);
            Vector2 pos = Vector2.Lerp(from.center, to, flyT);
            // |cos(π·spinT)| goes from 1 to 0 at spinT 0.5 and back to 1. Used as horizontal
            // scale, it makes the card appear to turn over.
            float edgeOn = Mathf.Abs(Mathf.Cos(spinT * Mathf.PI));
            // Before the midpoint, only the front face is drawn, flying and growing to 1.1×.
            if (!backShown)
            {
                float scale = Mathf.Lerp(1f, 1.1f, flyT);
                PlaceCard(baseMatrix, from.center, edgeOn * scale, scale, 0f, pos - from.center);
                DrawCardFace(chosen, from, titleH, descH);
                GUI.matrix = baseMatrix;
                return;
            }

            // Once the flip completes, the back flashes white and fades over 0.3 s.
            float glowT = Mathf.Clamp01((t - holdFor - RevealFlip) / 0.3f);
            float wobble = 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 3f);
            if (ComicCards.On)
            {
                float cardH = ComicReveal.Height(chosen, accent, RevealBackWidth);
                // The comic back is sized from its measured height and centred vertically on the
                // flight target.
                Rect back = new Rect(pos.x - 300f, pos.y - cardH * 0.5f, RevealBackWidth, cardH);
                RevealRays(baseMatrix, pos, accent, t, glowT);
                UIKit.Glow(new Rect(back.x - 160f, back.y - 140f, back.width + 320f, back.height + 280f), new Color(accent.r, accent.g, accent.b, 0.4f * wobble));
                ComicPack.Slap(back, ComicPack.FlairColor(chosen), 3, t - holdFor - 0.12f);
                PlaceCard(baseMatrix, pos, edgeOn, 1f, 0f, Vector2.zero);
                // The last argument ramps from 0 to 1 between 0.8 and 1.0 s into a skippable
                // reveal, and stays 0 otherwise.
                ComicReveal.Draw(back, chosen, accent, Time.unscaledTime, glowT, gm.RevealSkippable ? Mathf.Clamp01((t - 0.8f) / 0.2f) : 0f);
                GUI.matrix = baseMatrix;
                return;
            }
            string tag = name != null ? "NAMED BUILD COMPLETE" : "SIGNATURE BUILD";
            string title = (name != null ? name.Name : chosen.Title).ToUpperInvariant();
            // The build line names the recipe's template capstone, plus the second one when it is
            // not the enum's default value.
            string build = name != null ? CapstoneName(name.Template) + (name.Template2 != default(Capstone) ? "  +  " + CapstoneName(name.Template2) : "") : null;
            string body = name != null ? name.Behavior : chosen.Description;
            string cost = name != null && !string.IsNullOrEmpty(name.Cost) ? "<color=#ff9a8a>Cost: " + name.Cost + "</color>" : null;

            float boxW = RevealBackWidth;
            float inner = boxW - 60f;
            float titleH2 = TextHeight(title, UIKit.Huge, inner);
            float bodyH = TextHeight(body, UIKit.Center, inner);
            float costH = cost != null ? TextHeight(cost, UIKit.Center, inner) : 0f;
            // Adds the text blocks to fixed spacing: 62 above the title (24 + 38 for the tag), 34
            // for the build line, 14 before the body, 6 before the cost, and 56 below.
            float boxH = 62f + titleH2 + (build != null ? 34f : 0f) + 14f + bodyH + (cost != null ? costH + 6f : 0f) + 56f;
            Rect box = new Rect(pos.x - boxW * 0.5f, pos.y - boxH * 0.5f, boxW, boxH);

            RevealRays(baseMatrix, pos, accent, t, glowT);
            UIKit.Glow(new Rect(box.x - 160, box.y - 140, box.width + 320, box.height + 280), new Color(accent.r, accent.g, accent.b, 0.45f * wobble));
            // Rays and glow are drawn at full width before this. Only the box and its text are
            // narrowed by edgeOn.
            PlaceCard(baseMatrix, pos, edgeOn, 1f, 0f, Vector2.zero);

            UIKit.Fill(box, new Color(0.06f, 0.06f, 0.09f, 0.97f));
            UIKit.Fill(new Rect(box.x, box.y, box.width, 8), accent);
            UIKit.Frame(box, new Color(accent.r, accent.g, accent.b, 0.6f + 0.4f * wobble), 4f);

            float ty = box.y + 24;
            UIKit.Shadow(new Rect(box.x, ty, box.width, 30), tag, UIKit.Center, accent);
            ty += 38;
            UIKit.Outlined(new Rect(box.x + 30, ty, inner, titleH2), title, UIKit.Huge, accent, Color.black, 2f, default(Color));
            ty += titleH2;
            if (build != null)
            {
                UIKit.Shadow(new Rect(box.x, ty, box.width, 30), build, UIKit.Center, new Color(1f, 0.85f, 0.35f));
                ty += 34;
            }
            ty += 14;
            GUI.Label(new Rect(box.x + 30, ty, inner, bodyH), body, UIKit.Center);
            ty += bodyH;
            if (cost != null)
            {
                GUI.Label(new Rect(box.x + 30, ty + 6, inner, costH), cost, UIKit.Center);
            }
            if (gm.RevealSkippable)
            {
                UIKit.Shadow(new Rect(box.x, box.yMax - 40f, box.width, 30), "click to continue", UIKit.Center, new Color(1f, 1f, 1f, 0.55f));
            }
            if (glowT < 1f)
            {
                // Quadratic white flash: 0.6 at glowT 0, and 0.15 at glowT 0.5.
                UIKit.Fill(box, new Color(1f, 1f, 1f, 0.6f * (1f - glowT) * (1f - glowT)));
            }
            GUI.matrix = baseMatrix;
        }

        // Radial sunburst behind the revealed card.
        private static void RevealRays(Matrix4x4 baseMatrix, Vector2 at, Color accent, float rt, float settle)
        {
            bool reduced = GameSettings.ReducedMotion;
            // Draws fourteen 44-px beams, 760 px long, each pointing up from the centre and
            // rotated about it by an even share of 360°. Unless motion is reduced, they also spin
            // at 14° per second of reveal time. All of them fade in over the first half of settle.
            const int count = 14;
            for (int r = 0; r < count; r++)
            {
                float a = r * 360f / count + (reduced ? 0f : rt * 14f);
                float alpha = 0.07f * Mathf.Clamp01(settle * 2f);
                PlaceCard(baseMatrix, at, 1f, 1f, a, Vector2.zero);
                UIKit.Fill(new Rect(at.x - 22, at.y - 760, 44, 760), new Color(accent.r, accent.g, accent.b, alpha));
            }
            GUI.matrix = baseMatrix;
        }

        // How tall `text` is in `style` at `width`, for laying out the card-back text.
        private static float TextHeight(string text, GUIStyle style, float width)
        {
            // Empty or null text takes no height. Otherwise the shared measure object is reused
            // and 6 px of slack is added.
            if (string.IsNullOrEmpty(text)) return 0f;
            measure.text = text;
            return style.CalcHeight(measure, width) + 6f;
        }
    }
}
