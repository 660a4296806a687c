using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The same look as the title screen: ink-outlined slabs, one big display face in two
    /// voices (white with a dark outline for captions, solid colours for figures), warm
    /// colour instead of a grey bar, and every edge squared off.
    /// </summary>
    public partial class HUD : MonoBehaviour
    {
        public static bool SettingsOpen { get; private set; }
        public static void CloseSettings()
        {
            SettingsOpen = false;
            GameSettings.Save();
        }

        void DrawHealth(PlayerHealth hp, PlayerHurtFeedback hurt, EquipmentInventory inv, Rect box, float jolt)
        {
            // The floor of 1 keeps the division defined when Max is zero or negative.
            float max = Mathf.Max(1f, hp.Max);
            float f = Mathf.Clamp01(hp.Current / max);

            // A slab with a recess rather than a gauge: ink frame, dark well, flat heart behind
            // (so hit pips can fall away instead of leaving a pit).
            HudKit.Drop(box, 1f);
            UIKit.Fill(box, HudKit.Ink);
            Rect r = HudKit.Inset(box, 3f);
            UIKit.Fill(r, HudKit.Well);

            // Trail: where we were before the hit, cream and fading.
            if (hurt != null && hurt.TrailFraction > f)
                HudKit.Lit(r, f, hurt.TrailFraction, new Color(1f, 0.86f, 0.72f, 0.9f), 1f, false);
            Color fill = HudKit.Health;
            if (hurt != null && hurt.Danger > 0f)
                fill = Color.Lerp(fill, new Color(1f, 0.5f, 0.45f), hurt.Pulse * 0.8f);
            fill = Color.Lerp(fill, Color.white, jolt * 0.6f);
            HudKit.Lit(r, 0f, f, fill, 1f, true);

            // What a crit would remove: hatched over the top with a bright cut edge.
            float pending = inv != null ? inv.PendingDamage : 0f;
            // Under half a point there is nothing worth drawing, and an empty bar has no slice to
            // cut.
            if (pending > 0.5f && f > 0f)
            {
                // This is where the pending damage would bring the bar, floored at empty. With max
                // 200, current 150 and 60 pending, f is 0.75 and the hatch runs from 0.45 to 0.75.
                float from = Mathf.Max(0f, f - pending / max);
                Rect slice = new Rect(r.x + r.width * from, r.y, r.width * (f - from), r.height);
                UIKit.Fill(slice, new Color(0.3f, 0.02f, 0.06f, 0.6f));
                HudKit.Hatch(slice, new Color(0f, 0f, 0f, 0.55f), Time.time * 0.8f);
                UIKit.Fill(new Rect(slice.x - 1f, r.y, 2f, r.height), new Color(1f, 0.85f, 0.8f, 0.85f));
            }

            // Marks every 25 (or 100) so a big health pool still reads as a sum.
            HudKit.Notches(r, (max <= 250f ? 25f : max <= PageH ? 100f : 250f) / max, 0.9f);

            // A shield is a second outline in gold with a slow shine.
            if (hp.Shielded)
            {
                float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 6f);
                UIKit.Frame(HudKit.Inset(box, -3f), new Color(1f, 0.82f, 0.3f, pulse), 3f);
                // Repeat wraps the shine's position across 0–1, so it sweeps the plate every 1.25
                // s.
                float shine = Mathf.Repeat(Time.unscaledTime * 0.8f, 1f);
                UIKit.Glow(new Rect(r.x + r.width * shine - 30f, r.y - 6f, 60f, r.height + 12f), new Color(1f, 0.95f, 0.7f, 0.5f));
            }

            float beat = hurt != null && hurt.Danger > 0f && !GameSettings.ReducedMotion ? 1f + 0.2f * hurt.Pulse : 1f;
            float size = 42f * beat;
            // Straddling the plate, not plugged into its end: bigger, with the frame cutting through
            // its middle, which is the break from a gauge into something with character.
            HudKit.Icon(MapIcon.Heart, new Rect(box.x - size * 0.5f, box.center.y - size * 0.5f, size, size), Color.white);

            // The text is the fiddly part, so it is made exactly once per change.
            int now = Mathf.CeilToInt(hp.Current), cap = Mathf.CeilToInt(max);
            int sh = inv != null ? Mathf.CeilToInt(inv.Shield) : 0;
            // Strings are rebuilt only when the rounded figures change, which avoids allocating a
            // new string on every GUI pass.
            if (now != hpShown || cap != hpMaxShown)
            {
                hpShown = now; hpMaxShown = cap;
                hpText = now + " / " + cap;
            }
            if (sh != shieldShown)
            {
                shieldShown = sh;
                shieldText = sh > 0 ? "+" + sh : "";
            }
            // One group, centred on the plate, so a lone shield figure sits under the middle instead
            // of hanging off to one side.
            GUIStyle fig = HudKit.Display(24, TextAnchor.MiddleLeft);
            float hpW = HudKit.Width(hpText, fig), shW = sh > 0 ? HudKit.Width(shieldText, fig) + 8f : 0f;
            // Health and shield are centred as one group, offset by QuietGap, and rounded to whole
            // pixels so the text stays crisp.
            float x0 = Mathf.Round(box.center.x + QuietGap - (hpW + shW) * 0.5f);
            HudKit.Letter(new Rect(x0, box.y, hpW + 6f, box.height), hpText, fig, Color.white, 2f);
            if (sh > 0)
                HudKit.Letter(new Rect(x0 + hpW + 8f, box.y, shW + 6f, box.height), shieldText, fig, HudKit.Shield, 2f);
        }

        void DrawWeaponChips(Player player, CharacterDefinition def, Color accent, Vector2 at)
        {
            var weapons = player.Weapons.Weapons;
            BladeSkin skin = UpgradeCards.SkinOf(def != null ? def.Id : "");
            for (int i = 0; i < weapons.Count; i++)
            {
                Weapon w = weapons[i];
                if (w == null) continue;
                Rect r = new Rect(at.x + i * 44f, at.y, 36f, 36f);
                Rect slab = HudKit.Panel(r, HudKit.Slab, 2.5f);
                if (w.Signature) UIKit.Frame(slab, HudKit.A(accent, 0.9f), 2f);
                // Signature weapons show the hero's accent glyph with no element, and every other
                // weapon shows its element.
                ComicTheme.WeaponGlyph(HudKit.Inset(r, 7f), w.Signature ? Element.None : w.Element, skin, w.Signature ? accent : HudKit.Paper, Time.unscaledTime);
                // Level as a medallion on the corner rather than lost at the end of the line.
                Vector2 c = new Vector2(r.xMax - 2f, r.yMax - 2f);
                bool max = w.IsMaxLevel;
                ComicTheme.InkDisc(c, 10f, max ? HudKit.Gold : new Color(0.2f, 0.19f, 0.25f), 2f);
                ComicTheme.Label(new Rect(c.x - 10f, c.y - 10.5f, 20f, 20f), LevelDigits(w.Level), HudKit.Display(14, TextAnchor.MiddleCenter), max ? HudKit.Ink : HudKit.Paper);
            }
        }
        static string LevelDigits(int n)
        {
            // Out-of-range levels fall through to a fresh string; in-range ones are built once and
            // cached in the digits array.
            if (n < 0 || n >= digits.Length) return n.ToString();
            return digits[n] ?? (digits[n] = n.ToString());
        }

        /// <summary>
        /// The player's identity: a hero's badge with the head and the ability charging round it.
        /// Ready adds to her kit, so it brightens and names the key rather than just showing a gap
        /// filling; a meter her ability spends sits beside it.
        /// </summary>
        void DrawSpecial(Player player, float w, float h)
        {
            CharacterKit kit = player.Kit;
            if (kit == null || kit.Definition == null) return;
            bool meter = kit.MeterLabel != null;

            float r = 44f;
            // The width includes the meter column only when the kit has a meter label, so the
            // block is centred either way.
            float blockW = r * 2f + (meter ? 72f + 250f : 0f);
            float x = Mathf.Round((w - blockW) * 0.5f);
            // The medallion sits 34 px above the bottom edge of the reference height.
            float y = h - 34f - r * 2f;
            var c = new Vector2(x + r, y + r);

            DrawMedallion(kit, kit.Definition, c, r);
            if (meter) DrawMeter(kit, new Rect(x + r * 2f + 22f, c.y - 10f, 300f, 24f));
        }

        void DrawMedallion(CharacterKit kit, CharacterDefinition def, Vector2 c, float R)
        {
            float t = kit.AbilityReady;
            float now = Time.unscaledTime;
            bool ready = t >= 1f;
            // abilityReadyAt is stamped only on the frame the ability turns ready, which drives
            // the 0.6 s ring and the 0.25 s flash below.
            if (ready && !abilityWasReady) abilityReadyAt = now;
            abilityWasReady = ready;
            float since = now - abilityReadyAt;

            Color aura = def.Accent;

            // The moment it lands: one ring expands and fades from the medallion.
            if (since < 0.6f)
            {
                float k = since / 0.6f;
                float rr = R * (1.1f + 0.9f * k);
                UIKit.Glow(new Rect(c.x - rr, c.y - rr, rr * 2f, rr * 2f), HudKit.A(aura, 0.75f * (1f - k)));
            }
            else if (ready)
            {
                UIKit.Glow(new Rect(c.x - R * 1.6f, c.y - R * 1.6f, R * 3.2f, R * 3.2f), HudKit.A(aura, 0.16f + 0.06f * Mathf.Sin(now * 3f)));
            }

            // An ink-edged roundel on a dropped shadow disc, with the charge ring on top.
            ComicTheme.Disc(c + new Vector2(3f, 4f), R, new Color(0f, 0f, 0f, 0.42f));
            ComicTheme.InkDisc(c, R, new Color(0.11f, 0.1f, 0.14f), 3f);
            HudKit.Ring(RingTrack, c, R - 6f, 9f, 1f, new Color(0.23f, 0.21f, 0.28f));
            // With more than one charge, the ring shows progress to the next charge instead of
            // overall readiness.
            HudKit.Ring(RingFill, c, R - 6f, 9f, kit.MaxCharges > 1 ? kit.AbilityRecharge : t,
                        ready ? aura : Color.Lerp(aura, new Color(0.5f, 0.5f, 0.55f), 0.35f));

            for (int i = 0; i < kit.MaxCharges && kit.MaxCharges > 1; i++)
            {
                // The pips are centred on the top of the medallion 20 px apart. With three charges
                // they sit at −20, 0 and +20.
                ComicTheme.InkDisc(new Vector2(c.x + (i - (kit.MaxCharges - 1) * 0.5f) * 20f, c.y - R + 1f), 7f,
                    i < kit.Charges ? aura : new Color(0.16f, 0.15f, 0.2f), 2f);
            }

            float inner = R - 17f;
            if (ready)
            {
                // Ready: the hero's colour fills the badge and the key goes in it big,
                // then a white flash as it comes up.
                ComicTheme.InkDisc(c, inner, aura, 2.5f);
                ComicTheme.Disc(new Vector2(c.x - inner * 0.25f, c.y - inner * 0.3f), inner * 0.5f, new Color(1f, 1f, 1f, 0.2f));
                // Mouse prompts are shortened to fit the badge; "MOUSE 4" becomes "M4".
                string cap = KeyBindings.Prompt(GameAction.Ability, "?").ToUpperInvariant().Replace("MOUSE ", "M");
                // A "… CLICK" prompt keeps its first letter plus MB, so "LEFT CLICK" becomes
                // "LMB".
                if (cap.EndsWith(" CLICK")) cap = cap[0] + "MB";
                ComicTheme.Label(new Rect(c.x - inner, c.y - inner - 1f, inner * 2f, inner * 2f), cap,
                    HudKit.Display(cap.Length <= 2 ? 32 : cap.Length <= 4 ? 20 : 14, TextAnchor.MiddleCenter), HudKit.Ink);
                if (since < 0.25f) ComicTheme.Disc(c, inner, new Color(1f, 1f, 1f, 0.8f * (1f - since / 0.25f)));
            }
            else
            {
                ComicTheme.InkDisc(c, inner, new Color(0.16f, 0.15f, 0.2f), 2.5f);
                // This counts in tenths of a second. At 3.21 s left, secs is 33 and the badge
                // shows "3.3". At 12.34 s, secs is 124 and it shows whole seconds, "13".
                int secs = Mathf.CeilToInt(kit.CooldownLeft * 10f);
                // The text is rebuilt only when the tenth changes.
                if (secs != coolShown)
                {
                    coolShown = secs;
                    coolText = secs >= 100 ? Mathf.CeilToInt(secs / 10f).ToString() : (secs / 10f).ToString("0.0");
                }
                HudKit.Letter(new Rect(c.x - inner, c.y - inner, inner * 2f, inner * 2f), coolText,
                    HudKit.Display(coolText.Length > 3 ? 20 : 24, TextAnchor.MiddleCenter), HudKit.Paper);
            }

            if (kit.AbilityLevel > 1)
                HudKit.Letter(new Rect(c.x + R - 14f, c.y - 14f, 34f, 28f),
                    AbilityLevels.Roman(kit.AbilityLevel), HudKit.Display(20, TextAnchor.MiddleCenter), kit.AbilityMastered ? AbilityLevels.Gold : Color.Lerp(aura, Color.white, 0.4f));

            // The ability's name under the medallion.
            if (abilityName.Length == 0) return;
            GUIStyle nameStyle = HudKit.Display(16, TextAnchor.MiddleCenter);
            float nameW = HudKit.Width(abilityName, nameStyle) + 20f;
            Rect plate = new Rect(Mathf.Round(c.x - nameW * 0.5f), c.y + R - 8f, nameW, 24f);
            HudKit.Panel(plate, HudKit.Slab, 2.5f);
            ComicTheme.Label(new Rect(plate.x, plate.y, plate.width, plate.height - 1f), abilityName, nameStyle,
                ready ? Color.Lerp(aura, Color.white, 0.4f) : HudKit.Dim);
        }

        void DrawMeter(CharacterKit kit, Rect bar)
        {
            Color col = kit.MeterColor;
            bool alert = kit.MeterAlert;   // a finite resource waiting to be spent: can't be missed
            float now = Time.unscaledTime;
            float v = Mathf.Clamp01(kit.MeterValue);
            // The 9 rad/s sine swings the pulse from 0 to 1 only while the meter is in alert;
            // otherwise it stays at 0.
            float pulse = alert ? 0.5f + 0.5f * Mathf.Sin(now * 9f) : 0f;

            if (alert) UIKit.Glow(new Rect(bar.x - 50f, bar.y - 34f, bar.width + 100f, bar.height + 68f), HudKit.A(col, 0.12f + 0.3f * pulse));

            Rect track = HudKit.Gauge(bar, v, Color.Lerp(col, Color.white, 0.3f * pulse), 3f, 0.1f);
            // The hatch covers only the filled part of the track.
            if (alert) HudKit.Hatch(new Rect(track.x, track.y, track.width * v, track.height), new Color(1f, 1f, 1f, 0.2f), now * 1.5f);

            HudKit.Letter(new Rect(bar.x + 1f, bar.y - 31f, bar.width, 28f), kit.MeterLabel, HudKit.Display(22, TextAnchor.MiddleLeft), col);
            string t = kit.MeterText;
            if (!string.IsNullOrEmpty(t))
                UIKit.Shadow(new Rect(bar.x + 2f, bar.yMax + 3f, bar.width, 24f), t, HudKit.Body(16, TextAnchor.MiddleLeft), alert ? Color.Lerp(HudKit.Paper, col, pulse) : new Color(1f, 0.96f, 0.88f, 0.85f));
        }

        /// <summary>
        /// The keycaps for the controls a new player has to find out. They follow the
        /// remapped keys, so a rebound key is shown rather than a stale one.
        /// </summary>
        static string[] ControlKeys()
        {
            // The keycaps are cached until KeyBindings.Version changes, so a rebind refreshes them
            // and ordinary frames reuse the array.
            if (controlKeys != null && controlKeysFor == KeyBindings.Version) return controlKeys;
            controlKeysFor = KeyBindings.Version;
            string Up(GameAction a) => KeyBindings.Prompt(a, "?").ToUpperInvariant();
            string wasd = Up(GameAction.MoveUp) + " " + Up(GameAction.MoveLeft) + " " + Up(GameAction.MoveDown) + " " + Up(GameAction.MoveRight);
            // The order must match ControlWords entry by entry. Index 4 is the ability key, which
            // DrawControls highlights.
            return controlKeys = new[] { wasd, "MOUSE", Up(GameAction.Jump), Up(GameAction.Slide), Up(GameAction.Ability), Up(GameAction.Map), "ESC" };
        }

        /// <summary>
        /// Shown for the first fourteen seconds of a run while tutorial hints are on,
        /// fading in and out at either end.
        /// </summary>
        void DrawControls(GameManager gm, float w, float h)
        {
            if (!GameSettings.TutorialHints) return;
            if (!gm.IsPlaying || gm.RunTime >= 14f) return;
            // The hints fade in over the first 0.4 s and out over the last 1.5 s. At 13 s the
            // alpha is (14 − 13) / 1.5 ≈ 0.67.
            float album = Mathf.Clamp01((14f - gm.RunTime) / 1.5f) * Mathf.Clamp01(gm.RunTime / 0.4f);

            string[] keys = ControlKeys();
            GUIStyle dim = HudKit.Body(18, TextAnchor.MiddleLeft);
            float total = 0f;
            // The full width is measured first so the strip can be centred before anything is
            // drawn.
            for (int i = 0; i < keys.Length; i++) total += HudKit.KeyWidth(keys[i], 30f) + 8f + HudKit.Width(ControlWords[i], dim) + 24f;
            total += HudKit.Width(AutoFire, dim);
            Rect bg = new Rect(Mathf.Round((w - total) * 0.5f - 18f), h - 182f, total + 36f, 46f);
            HudKit.Panel(bg, HudKit.Slab, 3f, album);
            float x = bg.x + 18f;
            for (int i = 0; i < keys.Length; i++)
            {
                x = HudKit.Key(x, bg.y + 8f, 30f, keys[i], i == 4, album) + 8f;
                float wd = HudKit.Width(ControlWords[i], dim);
                UIKit.Shadow(new Rect(x, bg.y, wd + 6f, bg.height), ControlWords[i], dim, new Color(1f, 0.96f, 0.88f, album));
                x += wd + 24f;
            }
            UIKit.Shadow(new Rect(x, bg.y, 400f, bg.height), AutoFire, dim, HudKit.A(HudKit.Gold, album));
        }

        /// <summary>
        /// Both the running sidebar and the paused aside draw this; the only difference is
        /// where they sit.
        /// </summary>
        void DrawStatsPanel(Player player, float w, bool paused)
        {
            // This draws only on a repaint; layout and input events would otherwise draw it twice.
            if (Event.current.type != EventType.Repaint) return;
            if (statOrder == null) statOrder = (StatType[])System.Enum.GetValues(typeof(StatType));
            // Stats fill two columns top to bottom. With 13 stats, rows is 7: the left column
            // holds 0–6 and the right holds 7–12.
            int rows = (statOrder.Length + 1) / 2;
            var weapons = player.Weapons.Weapons;
            const float col = 274f, rowH = 27f;
            float h0 = 44f + rows * rowH + 14f + 30f
                     + weapons.Count * PageMargin + 14f + 30f;
            Rect box = new Rect(paused ? w - Edge - StatsWidth : Edge,
                                 paused ? 140f : 196f, StatsWidth, h0);
            // The paused layout publishes its bottom edge for whatever is placed beneath it.
            if (paused) PauseStatsBottom = box.yMax;
            Rect r = HudKit.Panel(box, HudKit.Slab, 3f);
            HudKit.Letter(new Rect(r.x + 16f, r.y + 4f, 300f, 34f), "STATS", HudKit.Display(26, TextAnchor.MiddleLeft), HudKit.Gold);

            GUIStyle name = HudKit.Body(17, TextAnchor.MiddleLeft);
            GUIStyle val = HudKit.Display(20, TextAnchor.MiddleRight);

            for (int i = 0; i < statOrder.Length; i++)
            {
                StatType type = statOrder[i];
                float rx = r.x + 16f + i / rows * col, ry = r.y + 44f + i % rows * rowH;
                // Alternate rows get a faint band, counted within each column.
                if (i % rows % 2 == 0)
                    UIKit.Fill(new Rect(rx - 6f, ry, 268f, rowH), new Color(1f, 1f, 1f, 0.035f));
                ComicTheme.Icon(new Rect(rx, ry + 4f, 19f, 19f), ComicTheme.IconFor(type));
                UnityEngine.GUI.Label(new Rect(rx + 28f, ry, 162f, rowH), PlayerStats.DisplayName(type), name);

                float v = player.Stats.Get(type);
                string text = PlayerStats.ShowAsPercent(type) ? (v * 100f).ToString("0") + "%"
                       : PlayerStats.IsInteger(type) ? v.ToString("0") : v.ToString("0.#");
                HudKit.Letter(new Rect(rx, ry, 254f, rowH), text, val, HudKit.Paper, 1.5f);
            }

            float wy = r.y + 44f + rows * rowH + 14f;
            UIKit.Fill(new Rect(r.x + 16f, wy - 8f, r.width - 32f, 2f), new Color(1f, 1f, 1f, 0.1f));
            HudKit.Letter(new Rect(r.x + 16f, wy, 300f, 28f), "WEAPONS", HudKit.Display(20, TextAnchor.MiddleLeft), HudKit.Gold);
            wy += 30f;
            for (int i = 0; i < weapons.Count; i++)
            {
                var w0 = weapons[i];
                if (w0 == null) continue;
                UnityEngine.GUI.Label(new Rect(r.x + 16f + 6f, wy, r.width - 140f, PageMargin), UpgradeCards.WeaponName(player, w0), name);
                HudKit.Letter(new Rect(r.x, wy, r.width - 16f, PageMargin), w0.IsMaxLevel ? "MAX" : "LV " + w0.Level,
                    val, w0.IsMaxLevel ? HudKit.Gold : HudKit.Paper, 1.5f);
                wy += PageMargin;
            }

            Difficulty.Profile d = Difficulty.Current;
            UIKit.Shadow(new Rect(r.x + 16f, r.yMax - 36f, r.width - 32f, 28f), d.Name + " difficulty", HudKit.Body(17, TextAnchor.MiddleLeft), d.Color);
        }

        /// <summary>
        /// Ages the cards and keeps at most four showing: the oldest beyond that skip ahead to
        /// their fade-out. Each card plays its sound as it comes up.
        /// </summary>
        static void TickQuietPicks(GameManager gm)
        {
            List<QuietPick> live = gm.QuietPicks;
            if (live.Count == 0 || !gm.IsPlaying) return;
            int waiting = 0;
            foreach (QuietPick q in live) if (q.Age >= 0f) waiting++;
            // Only cards whose age has reached zero count toward the four; a negative age means
            // the card is still queued and not yet up.
            waiting -= 4;
            // This walks backwards so RemoveAt does not shift the cards still to be visited.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                QuietPick p = live[i];
                p.Age += Time.unscaledDeltaTime;
                // Indices below the excess are the oldest cards, so once more than four are up,
                // those jump to their last 0.3 s and fade out instead of vanishing. With six cards
                // showing, waiting is 2, and cards 0 and 1 are pushed to fade.
                if (i < waiting) p.Age = Mathf.Max(p.Age, p.Life - 0.3f);   // jump the queue, then fade out
                // Sounded makes the sound fire once, on the frame a queued card's age first
                // crosses zero.
                if (!p.Sounded && p.Age >= 0f)
                {
                    p.Sounded = true;
                    QuietSound(p);
                }
                if (p.Age >= p.Life) live.RemoveAt(i);
            }
        }

        static void QuietSound(QuietPick p)
        {
            Sfx.Play(SfxId.CardFlip, 0.5f, 1f, 0.06f);
            if (p.Flair >= 4)        // a friend collected
            {
                Sfx.Play(SfxId.ChaseHit, 0.8f, 1f, 0f);
                Sfx.Play(SfxId.CardCollect, 0.7f, 1f, 0f);
            }
            else if (p.Flair == 3)   // a legendary in the deck
                Sfx.Play(SfxId.CardLegendary, 0.65f, 1f, 0f);
            else if (p.Flair == 2)   // epic
                Sfx.Play(SfxId.CardEpic, 0.5f, 1f, 0f);
            else if (p.Flair == 1 && !p.Option.Character)   // rare: a chime
                Sfx.Play(SfxId.CardRare, 0.35f, 1f, 0f);
        }

        void DrawQuietPicks(GameManager gm)
        {
            List<QuietPick> live = gm.QuietPicks;
            if (live.Count == 0 || !gm.IsPlaying) return;
            // Hidden while Tab holds the stats sheet.
            if (GameInput.StatsHeld) return;
            bool still = GameSettings.ReducedMotion;
            float top = QuietTop;                         // next free y, walking down the column
            float now = Time.unscaledTime;

            // In a co-op run the column starts below the other players' rows.
            float cap = 886f;
            var remote = CoopSession.Instance;
            if (remote != null && remote.InRun)
            {
                int others = 0;
                foreach (CoopPlayer cp in remote.Players) if (!cp.Local) others++;
                // Each other player's row takes 58 px below a 330 px block. Two partners push the
                // column start to at least 446 + Edge.
                if (others > 0) top = Mathf.Max(top, 330f + others * 58f + Edge);
            }

            foreach (QuietPick p in live)
            {
                if (p.Age < 0f) continue;                 // still queued behind another card
                // Cards that would run past the cap line are not drawn this frame. They keep
                // ageing in Update, so they may expire without ever appearing.
                if (top + QuietH > cap) break;
                float on = Mathf.Clamp01(p.Age / QuietIn);
                float off = Mathf.Clamp01((p.Age - (p.Life - 0.3f)) / 0.3f);
                // Cubic ease-out on entry plus a quadratic slide-off on exit. With reduced motion
                // the card stays in place and only its alpha changes.
                float slideIn = still ? 0f : (1f - on) * (1f - on) * (1f - on) + off * off;
                float a = still ? on * (1f - off) : 1f - off;        // what this card draws at
                var r = new Rect(Edge - slideIn * 504f, top, QuietW, QuietH);
                // With reduced motion, the art is drawn only once the card is fully opaque.
                DrawQuietPick(p, r, a, now, !still || a >= 0.99f);
                // The slot eases shut as the card fades out.
                float u = 1f - off;
                // Smoothstep of the remaining life, so the cards below slide up gently rather than
                // snapping. At u = 0.5 the slot is 114 × 0.25 × 2 = 57 px tall.
                top += 114f * u * u * (3f - 2f * u);
            }
        }

        void DrawQuietPick(QuietPick p, Rect r, float a, float t, bool art)
        {
            Color c = p.Color;
            if (p.Flair >= 2) UIKit.Glow(HudKit.Inset(r, -30f), HudKit.A(c, (p.Flair >= 3 ? 0.35f : 0.22f) * a));
            Rect slab = HudKit.Panel(r, HudKit.Slab, 3f, a);
            // A fading light in the card's colour from its left edge.
            UIKit.Fade(slab, UIKit.Side.Left, HudKit.A(c, 0.2f * a));
            // A coloured cap on the card's own bevel: reads as a rarity strip, not an outline tile.
            UIKit.Fill(new Rect(slab.x, slab.y, slab.width, 5f), HudKit.A(c, a));
            Rect well = HudKit.Panel(new Rect(slab.x + QuietGap, slab.y + EndCardGap, PageBanner, 80f), HudKit.Well, 2.5f, a);
            // A deep well with a rarity-tinted halo behind the art lifts the crop off the slab edge.
            UIKit.Glow(well, HudKit.A(c, 0.3f * a));
            if (p.Collector != null) QuietCollector(p, well, a);
            else if (art) QuietArt(p, well, t);
            UIKit.Frame(well, HudKit.A(c, 0.9f * a), 2f);

            float tx = well.xMax + 16f, tw = slab.xMax - tx - QuietGap;
            // These styles are copied once and kept, because Fit changes their font size for each
            // card.
            quietKind ??= new GUIStyle(HudKit.Display(17, TextAnchor.MiddleLeft));
            ComicTheme.Fit(quietKind, p.Kind, tw, 17, 12);
            // Outlined rather than flat.
            HudKit.Letter(new Rect(tx, slab.y + 9f, tw, 22f), p.Kind, quietKind, HudKit.A(c, a), 1.5f);
            quietTitle ??= new GUIStyle(HudKit.Display(26, TextAnchor.MiddleLeft));
            ComicTheme.Fit(quietTitle, p.Title, tw, 26, 15);
            HudKit.Letter(new Rect(tx, slab.y + 31f, tw, 30f), p.Title, quietTitle, HudKit.A(HudKit.Paper, a), 2f);
            if (!string.IsNullOrEmpty(p.Line))
                UIKit.Shadow(new Rect(tx, slab.y + 63f, tw, 34f), p.Line, HudKit.Body(15, TextAnchor.UpperLeft, true), new Color(1f, 0.96f, 0.88f, 0.9f * a));
        }

        /// <summary>
        /// The same little comic the fanfare shows, in the well here, drawn at half scale
        /// inside a group sized to the well.
        /// </summary>
        static void QuietArt(QuietPick p, Rect well, float t)
        {
            Matrix4x4 saved = UnityEngine.GUI.matrix;
            // The group is drawn at half scale from the well's corner. The local rect is doubled
            // so the comic, laid out at full size, exactly fills the well.
            UnityEngine.GUI.matrix = saved * Matrix4x4.TRS(new Vector3(well.x, well.y, 0f),
                Quaternion.identity, new Vector3(0.5f, 0.5f, 1f));
            var local = new Rect(0f, 0f, well.width / 0.5f, well.height / 0.5f);
            UnityEngine.GUI.BeginGroup(local);
            UpgradeCards.ArtContent(local, p.Look, p.Option, t, false);
            UnityEngine.GUI.EndGroup();
            // Restoring the matrix keeps the scale from leaking into later GUI calls.
            UnityEngine.GUI.matrix = saved;
        }

        /// <summary>
        /// What a network friend picked, in place of a card of our own. Their character's
        /// portrait where one ships, otherwise its initials on the hero's own colour.
        /// </summary>
        static void QuietCollector(QuietPick p, Rect well, float a)
        {
            Texture tex = CardArt.Get(p.Collector);
            if (tex != null)
            {
                // The texture is tinted with the card's alpha, and the previous GUI colour is put
                // back for the calls that follow.
                Color was = UnityEngine.GUI.color;
                UnityEngine.GUI.color = new Color(1f, 1f, 1f, a);
                UnityEngine.GUI.DrawTexture(HudKit.Inset(well, 3f), tex, ScaleMode.ScaleAndCrop);
                UnityEngine.GUI.color = was;
                return;
            }
            // With no portrait, the collector's initials are drawn in the card's colour.
            HudKit.Letter(well, p.Collector.Initials, HudKit.Display(34, TextAnchor.MiddleCenter), HudKit.A(p.Color, a), 2f);
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            // Settings and the inventory are forced shut whenever the game is not paused, so
            // neither can outlive the pause.
            if (gm == null || gm.State != GameState.Paused)
            { SettingsOpen = false; InventoryPanel.Hide(); }
            // Out here rather than in the GUI pass: expiry draws nothing, and keeping state
            // mutation out of OnGUI means the pass that reads it never decides it.
            if (gm != null) TickQuietPicks(gm);
            HeroChatter.Tick(gm);
        }

        /// <summary>
        /// SettingsOpen is static, so it is cleared here to keep it from carrying over after the
        /// HUD is gone.
        /// </summary>
        void OnDestroy() => SettingsOpen = false;

        void OnGUI()
        {
            GameManager gm = GameManager.Instance;
            Player player = Player.Instance;
            // Nothing is drawn during a transition, or before the game manager and player exist.
            if (gm == null || player == null || gm.State == GameState.Transition) return;

            float w = UIKit.Begin(), h = RefHeight;
            bool ended = gm.State == GameState.GameOver || gm.State == GameState.Victory;

            // What the hero says stands in world space over herself. Skipped once the run has ended.
            if (!ended) HeroChatter.Draw(Camera.main, gm, player);

            if (!ended) DrawHurt(player, w, h);
            // Popups are drawn on every screen, so the end-of-run screens still get their
            // floating numbers.
            UIKit.DrawPopups(Camera.main);
            if (gm.IsPlaying) DrawDragonWarning(player, w, h);

            // Numbers with no background: show them while the world is on screen, leave them
            // off the end-of-run screens. Only on a repaint.
            if (Event.current.type == EventType.Repaint && !ended && !BuildMoments.Cinematic)
            { DrawPlayHud(gm, player, w, h); DrawQuietPicks(gm); }

            if (!ended)
            {
                // Tab shows the stats while you play; paused, they sit on the right.
                if ((GameInput.StatsHeld || (gm.State == GameState.Paused && !SettingsOpen))
                    && !InventoryPanel.IsOpen && !MapHUD.Showing)
                    DrawStatsPanel(player, w, gm.State == GameState.Paused);
            }

            DrawPickStamp(gm);

            // The modal screens draw after the HUD so they sit on top of it.
            switch (gm.State)
            {
                case GameState.LevelUp:   DrawLevelUp(gm, w, h); break;
                case GameState.Paused:    DrawPause(gm, w, h); break;
                case GameState.GameOver:  DrawEnd(gm, player, w, h, true); break;
                case GameState.Victory:   DrawEnd(gm, player, w, h, false); break;
            }

            DrawFirstTime(gm, player);
        }

        static void DrawHurt(Player player, float w, float h)
        {
            PlayerHurtFeedback hurt = player.Hurt;
            if (hurt == null) return;

            // One vignette that is always there when you are hurt: there is no red bar any more,
            // so this is the only thing that says staying put is losing you health.
            float amount = Mathf.Max(hurt.Flash * 0.85f, hurt.Danger * (0.2f + 0.35f * hurt.Pulse));
            if (amount <= 0.01f) return;

            var r = new Rect(0f, 0f, w, h);
            UIKit.Vignette(r, new Color(0.8f, 0.02f, 0.03f, amount));
            // A strong flash also tints the whole screen, by up to 0.12 alpha at full flash.
            if (hurt.Flash > 0.6f)
                UIKit.Fill(r, new Color(0.7f, 0f, 0f, (hurt.Flash - 0.6f) * 0.3f));
        }
    }
}
