using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Screen-space fullscreen UI: the level picker, the inventory grid, the boss bar, the narration
    /// speech bubble below it, short hint slides above the beam, and the screen shake/flash/banner.
    /// </summary>
    public partial class HUD : MonoBehaviour
    {
        // One card per kind; index 0 stays free for the hero tip, which is built per character.
        private static FirstTip[] BuildTips()
        {
            string chest = TipKey("Open a chest / shop", "F"), map = TipKey("World map", "M");
            FirstTip[] all = new FirstTip[8];
            all[(int)FirstTime.Chest] = new FirstTip { Pref = "bonk.firstTime.chest", Title = "GOLDEN CHEST", Icon = MapIcon.Chest, Tint = HudKit.Gold,
                Seconds = 8f, Line = "Chests hold items. Walk up and pay with the cash kills drop; every chest you buy makes the next cost more.",
                Caps = new[] { chest, TipKey("Chest: reroll the prize", "R") }, Words = new[] { "Open", "Reroll the prize, if you dare" } };
            all[(int)FirstTime.Vendor] = new FirstTip { Pref = "bonk.firstTime.vendor", Title = "VENDOR WIZARD", Icon = MapIcon.Hat, Tint = HudKit.Gold,
                Seconds = 8f, Line = "Wizards sell items at a set price, plus rerolls, banishes and skips. Each sells you one item, then vanishes. Its hat's colour is its tier.",
                Caps = new[] { chest }, Words = new[] { "Shop" } };
            all[(int)FirstTime.LevelUp] = new FirstTip { Pref = "bonk.firstTime.draft", Title = "LEVEL-UP HAND", Icon = MapIcon.Count, Tint = ComicTheme.Yellow,
                Seconds = 10f, Line = "Don't like the cards? You hold a few charges to change the hand. Torches, demi-bosses and vendors give more.",
                Caps = new[] { TipKey("Cards: reroll the hand", "R"), TipKey("Cards: banish a card for the run", "B"), TipKey("Cards: skip the hand for cash", "X") },
                Words = new[] { "Reroll", "Banish for the run", "Skip for cash" } };
            all[(int)FirstTime.Seal] = new FirstTip { Pref = "bonk.firstTime.seal", Title = "BLOOD SEAL", Icon = MapIcon.Seal, Tint = new Color(0.88f, 0.16f, 0.1f),
                Seconds = 8f, Line = "Break every Blood Seal to open the final gate. Each one is a fight in its own area; seals you find stay marked on the map.",
                Caps = new[] { map }, Words = new[] { "Map" } };
            all[(int)FirstTime.Warden] = new FirstTip { Pref = "bonk.firstTime.warden", Title = "GATE WARDEN", Icon = MapIcon.Horned, Tint = new Color(0.78f, 0.22f, 0.92f),
                Seconds = 8f, Line = "Wardens guard the ways into the walled keep: slay either one and its gate opens for good. Run off and it walks back to its post, healed." };
            all[(int)FirstTime.Torch] = new FirstTip { Pref = "bonk.firstTime.torch", Title = "CHARGE TORCH", Icon = MapIcon.Torch, Tint = ChargeTorch.FireColor(Rarity.Common),
                Seconds = 8f, Line = "Stand inside the ring of stones round its foot and hold it while the horde comes. Once it catches, pick one of three stat boons, and take a reroll." };
            all[(int)FirstTime.Map] = new FirstTip { Pref = "bonk.firstTime.map", Title = "WORLD MAP", Icon = MapIcon.Pin, Tint = HudKit.Gold,
                Seconds = 8f, Line = "Every chest and vendor is on the map; seals, torches and camps join it once you find them.",
                Caps = new[] { map }, Words = new[] { "Tap to open (pauses)  ·  hold to peek" } };
            return all;
        }

        // The hero tip, rebuilt per character: the live key, this character's title and blurb.
        private static FirstTip HeroTip(CharacterDefinition def)
        {
            string ability = TipKey("Movement ability", "E");
            return new FirstTip
            {
                Pref = "bonk.firstTime.hero." + def.Id,
                Title = def.Name.ToUpperInvariant(),
                Badge = ability,                             // a disc with the ability's key
                Icon = MapIcon.Count,
                Tint = def.Accent,
                Seconds = 11f,
                Line = HowToPlay(def),
                Caps = new[] { ability },
                Words = new[] { def.AbilityName }
            };
        }

        // What is worth knowing when fighting as them: their mechanic, and how to use it well.
        // Authored per character; the design line is only the fallback.
        private static string HowToPlay(CharacterDefinition def)
        {
            switch (def.Id)
            {
                case "ropeboy":
                    return "Paper-thin, so keep moving. Every rope hit snares, and four snares yank an enemy into its friends. Grapple out of trouble.";
                case "drunkunc":
                    return "Fighting builds Buzz: more crits and bottles, worse aim. Roll through attacks; a near miss powers up your next bottle.";
                case "major":
                    return "Your rifles aim themselves. Firing builds heat and speed; before it maxes out and shuts them off, charge to vent it.";
                case "trashwizard":
                    return "Fragile: keep your distance. Scrap builds junk minions, and when you're cornered, teleport and leave a decoy to take the beating.";
                case "lunchlady":
                    return "Your slop leaves puddles that cook and slow. Circle back so the crowd walks through them, and grab the food for bigger servings.";
                case "janitor":
                    return "Keep moving: the mop leaves a wet trail. Lead the crowd over it in loops so they slip and crash into each other.";
                case "repoman":
                    return "Your hook picks the toughest enemy and rips off a trophy for a bonus. Crowds outpace you, so tow straight through them.";
                case "insomniac":
                    return "Your real damage lands where you WERE: the thing behind you repeats every smack a moment later. Keep moving.";
                case "exterminator":
                    return "Get close and spray: full enemies burst and infest their neighbours. Prime a whole group, step back, and watch it pop.";
                case "clown":
                    return "Nothing dies right away: balloons slow, then pop, and kills leave floating mines. Lead the crowd back through your minefield.";
                case "fisherman":
                    return "The lure draws the crowd off you while it soaks, then the reel rips through the pile and drags it your way. Keep your distance.";
                case "crossingguard":
                    return "STOP gathers, GO breaks. The light changes on its own: let them bunch up on STOP, and GO hits the frozen ones 50% harder.";
                case "beekeeper":
                    return "Stay near what you want stung. Bees bring home honey that heals you; while they rest you're just a suit, so smoke sends them out.";
                case "photographer":
                    return "The flash aims itself at the nearest enemy. Each shot records ghosts that charge out on the next, so keep a crowd in frame.";
                case "gravedigger":
                    return "Dig in and let them come: every second swing opens a grave they stumble into. If the fight drifts away, tunnel after it.";
                case "mascot":
                    return "The costume blocks hits, less as it rips, so wade in and bump while it's whole. When it tears, the thing inside gets out for a few nasty seconds.";
                default:
                    return def.Playstyle;
            }
        }

        // Adopt the chosen character's tip: build it and read whether it was seen when they change.
        private static void PrepareHeroTip(CharacterDefinition def)
        {
            if (def == null || def.Id == heroTipFor) { return; }
            TipSeen(FirstTime.Hero);                                 // loads the seen flags first
            heroTipFor = def.Id;
            FirstTip hero = tips[0] = HeroTip(def);
            tipSeen[0] = PlayerPrefs.GetInt(hero.Pref, 0) != 0;
        }

        // One card per kind, shown once, then never again.
        private static bool TipSeen(FirstTime k)
        {
            if (!tipSeenLoaded)
            {
                tipSeenLoaded = true;
                if (tips == null) { tips = BuildTips(); }
                for (int i = 0; i < tips.Length; i++)
                {
                    tipSeen[i] = tips[i] != null && PlayerPrefs.GetInt(tips[i].Pref, 0) != 0;
                }
            }
            return tipSeen[(int)k];
        }

        private static void MarkTipSeen(FirstTime k)
        {
            if (TipSeen(k)) { return; }
            tipSeen[(int)k] = true;
            PlayerPrefs.SetInt(tips[(int)k].Pref, 1);
            PlayerPrefs.Save();
        }

        // Called by the boss bar while it lays itself out: where the first-time card sits.
        private void AnchorFirstTime(float x, float bottom, float width)
        {
            tipX = x;
            tipTop = bottom;
            tipWidth = width;
        }

        // One card at a time, only while playing (or on the level-up hand), each after a short gap,
        // and hidden while the map, the inventory or the stats tray is up. The hand's eligibility
        // is sampled with each scan so a briefly shown level-up can't be missed.
        private void DrawFirstTime(GameManager gm, Player player)
        {
            // IMGUI calls OnGUI several times per frame (layout, input, repaint); ticking only on
            // Repaint keeps the tip clock advancing exactly once per frame.
            if (Event.current.type != EventType.Repaint) { return; }      // one tick per frame

            float now = Time.unscaledTime;
            // The delta is capped at 0.1 s so a hitch or a long stall between repaints can't age a
            // card past its whole lifetime in one step.
            float dt = Mathf.Clamp(now - tipTick, 0f, 0.1f);              // the time delta, taken every frame
            tipTick = now;

            if (!GameSettings.TutorialHints || !Progression.Tracking || gm.State == GameState.GameOver
                || gm.State == GameState.Victory)
            {
                tipShowing = tipHeld = -1;               // hints off or the run over: gone at once
                return;
            }

            // The run clock only goes backwards when a new run starts, so a drop below the last
            // reading resets the per-run waiting flags, the held card and the map-used flag.
            if (gm.RunTime < tipRunTime)                 // a later run: nothing seen yet this time
            {
                System.Array.Clear(tipWaiting, 0, tipWaiting.Length);
                tipShowing = tipHeld = -1;
                mapUsed = false;
            }
            tipRunTime = gm.RunTime;

            // Cards bake the key labels in at build time, so a change in the bindings' version
            // forces a rebuild; the hero card is carried across and heroTipFor cleared so it is
            // rebuilt with the new key on the next scan.
            if (tips == null || tipsKeys != KeyBindings.Version)   // rebuild when the key bindings change
            {
                FirstTip heroTip = tips != null ? tips[0] : null;
                tips = BuildTips();
                tips[0] = heroTip;
                heroTipFor = null;
                tipsKeys = KeyBindings.Version;
            }
            if (MapHUD.Showing) { mapUsed = true; }          // used it already: never shown

            // The hand counts only once the choices are rolled, no card is being revealed and no
            // pack is opening, so the level-up card never covers a pack presentation.
            bool hand = gm.State == GameState.LevelUp && gm.ChoiceRolled && gm.RevealIndex < 0 && !gm.Pack.Opening;
            // Scans are throttled to four a second; the hand is allowed through even outside play
            // so a level-up that closes quickly is still caught.
            if (now >= tipScanAt && (gm.IsPlaying | hand))   // a scan first, so everything below reads what's up
            {
                tipScanAt = now + 0.25f;
                SpotFirstTimes(gm, player, hand);
            }

            // The level-up card pushes aside whatever is showing, because the hand is answered
            // while it is up and the card would be useless afterwards.
            if (hand && tipWaiting[(int)FirstTime.LevelUp] && tipShowing != (int)FirstTime.LevelUp)
            {
                // The displaced card keeps its age, so when it returns it resumes where it left
                // off instead of restarting its full time.
                if (tipShowing >= 0)                     // one already on: it goes back when theirs closes
                {
                    tipHeld = tipShowing;
                    tipHeldAge = tipAge;
                }
                ShowTip(FirstTime.LevelUp);
            }

            // The hand, then a held card, then anything waiting, in order.
            bool hero = tipHeld >= 0 ? tipHeld == 0 : tipWaiting[(int)FirstTime.Hero];
            if (tipShowing < 0 && now >= tipGapUntil && gm.IsPlaying)
            {
                // The hero card may appear 5 s into the run, every other card only after 14 s, so
                // the player gets a moment to settle first.
                bool early = gm.RunTime >= (hero ? HeroTipFrom : TipsFrom);

                if (early)
                {
                    if (tipHeld >= 0)                    // back to the one the hand moved off
                    {
                        tipShowing = tipHeld;
                        tipAge = tipHeldAge;
                        tipVisible = 0f;
                        tipHeld = -1;
                    }
                    else
                    {
                        // Scanning in enum order means a lower FirstTime value wins when several
                        // cards wait at once; the hero card at index 0 always goes first.
                        for (int i = 0; i < tipWaiting.Length; i++)
                        {
                            if (!tipWaiting[i]) { continue; }
                            ShowTip((FirstTime)i);
                            break;
                        }
                    }
                }
            }
            if (tipShowing < 0) { return; }

            // The run clock stops for menus, but the hand card is answered with a key, not by walking
            // off, so it may read on through the level-up moment.
            bool paused = (gm.IsPlaying || (gm.State == GameState.LevelUp && tipShowing == (int)FirstTime.LevelUp))
                && !MapHUD.Showing && !InventoryPanel.IsOpen && !GameInput.StatsHeld;
            // Fades in over 0.2 s of lit time and cuts out at once when covered; tipAge only grows
            // while lit, so a covered card never loses reading time.
            tipVisible = paused ? Mathf.MoveTowards(tipVisible, 1f, dt / 0.2f) : 0f;
            if (paused) { tipAge += dt; }                                 // only lit time counts

            FirstTip tip = tips[tipShowing];
            // On expiry a TipGap pause starts before the next card can appear, so cards never
            // follow each other back to back.
            if (tipAge >= tip.Seconds)
            {
                tipShowing = -1;
                tipGapUntil = now + TipGap;
                return;
            }
            if (tipVisible <= 0f) { return; }
            // The alpha is the fade-in times a fade-out over the last 0.6 s; e.g. with Seconds 8
            // and age 7.7 the second factor is 0.5. The third argument is the share of time left,
            // for the draining bar.
            PaintTip(tip, tipVisible * Mathf.Clamp01((tip.Seconds - tipAge) / 0.6f),
                Mathf.Clamp01(1f - tipAge / tip.Seconds));
        }

        private void ShowTip(FirstTime k)
        {
            // The card is marked seen the moment it starts, so quitting mid-card still counts it
            // as shown.
            tipWaiting[(int)k] = false;
            tipShowing = (int)k;
            tipAge = 0f;
            tipVisible = 0f;
            MarkTipSeen(k);
        }

        // An on-screen check for each thing's tip; run a few times a second.
        private void SpotFirstTimes(GameManager gm, Player player, bool hand)
        {
            // This runs before the player null check, so the level-up card can still queue when
            // there is no player.
            if (hand && !TipSeen(FirstTime.LevelUp)) { tipWaiting[(int)FirstTime.LevelUp] = true; }
            if (player == null) { return; }
            Vector3 me = player.Position;
            Camera cam = Camera.main;

            // The hero tip waits as soon as the character is known.
            PrepareHeroTip(player.Kit != null ? player.Kit.Definition : null);
            if (heroTipFor != null && !TipSeen(FirstTime.Hero) && tipShowing != (int)FirstTime.Hero)
            {
                tipWaiting[(int)FirstTime.Hero] = true;
            }

            // Shops and chests up ahead
            RunEconomy economy = RunEconomy.Instance;
            if (economy != null && (!TipSeen(FirstTime.Chest) || !TipSeen(FirstTime.Vendor)))
            {
                foreach (EquipmentStation station in economy.Stations)
                {
                    if (station == null || station.Exhausted) { continue; }
                    bool isChest = station.Kind == StationKind.Chest;
                    FirstTime k = isChest ? FirstTime.Chest : FirstTime.Vendor;
                    // Each kind is skipped once seen, already waiting or on screen, so a scan
                    // never queues it twice.
                    if (TipSeen(k) || tipWaiting[(int)k] || tipShowing == (int)k) { continue; }
                    // Chest and vendor are checked at different heights and ranges (0.7 m within
                    // 16 m, 2 m within 40 m), the taller vendor being visible from further away.
                    Vector3 at = station.transform.position + Vector3.up * (isChest ? 0.7f : 2f);
                    if (TipInSight(cam, me, at, isChest ? ChestSight : VendorSight))
                    {
                        tipWaiting[(int)k] = true;
                        // The vendor card takes the colour of the tier of the wizard that was
                        // actually spotted.
                        if (!isChest) { vendorTint = VendorWizard.TierColor(station.Tier); }
                    }
                }
            }

            if (!TipSeen(FirstTime.Torch) && !tipWaiting[(int)FirstTime.Torch])
            {
                foreach (ChargeTorch t in ChargeTorch.All)
                {
                    // Only discovered torches that are still unlit count; a lit one has nothing
                    // left to teach.
                    if (t == null || !t.Discovered || t.Lit) { continue; }
                    if (!TipInSight(cam, me, t.transform.position + Vector3.up * 4f, TorchSight)) { continue; }
                    tipWaiting[(int)FirstTime.Torch] = true;
                    break;
                }
            }

            // Seals once found and still whole, wardens once met, awake and nearby.
            OpenStageDirector open = StageDirector.Current as OpenStageDirector;
            if (open != null)
            {
                if (!TipSeen(FirstTime.Seal))
                {
                    foreach (OpenStageDirector.Seal seal in open.seals)
                    {
                        if (seal.found && !seal.broken) { tipWaiting[(int)FirstTime.Seal] = true; break; }
                    }
                }
                if (!TipSeen(FirstTime.Warden))
                {
                    foreach (OpenStageDirector.Warden w in open.wardens)
                    {
                        if (!w.met || !w.Awake) { continue; }
                        // Wardens count only within WardenSight; squared distances avoid a square root.
                        if ((w.enemy.Position - me).sqrMagnitude >= WardenSight * WardenSight) { continue; }
                        tipWaiting[(int)FirstTime.Warden] = true;
                        break;
                    }
                }
            }

            // A map found on their own cancels the tip rather than teaching the obvious.
            if (!TipSeen(FirstTime.Map))
            {
                // Opening the map unprompted marks its card seen without ever showing it, unless
                // it is the card currently on screen.
                if (mapUsed && tipShowing != (int)FirstTime.Map)
                {
                    tipWaiting[(int)FirstTime.Map] = false;
                    MarkTipSeen(FirstTime.Map);            // found it on their own: silently done
                }
                else if (gm.RunTime >= MapAfter)
                {
                    tipWaiting[(int)FirstTime.Map] = true;
                }
            }
        }

        // Close enough and inside the view, clear of its edges, so the tip reads as "there it is".
        private static bool TipInSight(Camera cam, Vector3 me, Vector3 at, float range)
        {
            if ((at - me).sqrMagnitude > range * range) { return false; }
            // Without a camera only the distance check applies, so the tip can still fire.
            if (cam == null) { return true; }                  // no camera yet: the range alone is the say-so
            Vector3 v = cam.WorldToViewportPoint(at);
            // z > 0 rejects points behind the camera; the 5% margins keep things at the very edge
            // from counting as seen.
            return v.z > 0f && v.x > 0.05f && v.x < 0.95f && v.y > 0.05f && v.y < 0.95f;
        }

        // The card, in a slab: a thin coloured edge, the thing's badge, its name and a "FIRST TIME"
        // tag above the line, and the key caps last. All extents measured per frame.
        private void PaintTip(FirstTip tip, float a, float left)
        {
            float w = tipWidth + 20f;
            GUIStyle line = HudKit.Body(17, TextAnchor.UpperLeft, true);
            GUIStyle word = HudKit.Body(16, TextAnchor.MiddleLeft, false);
            const float icon = 66f;                       // the badge and its margin
            float textW = w - icon - EndCardGap;

            float lineH = HudKit.Height(tip.Line, line, textW);
            bool hasCaps = tip.Caps != null && tip.Caps.Length > 0;
            float h = 40f + lineH + (hasCaps ? 36f : 0f) + EndCardGap + 3f;

            Color tint = TipTint;
            // The card slides 40 px in from the left as it fades in; under Reduced Motion it only
            // fades.
            float slide = GameSettings.ReducedMotion ? 0f : (1f - a) * -40f;            // in from the left edge
            Rect r = new Rect(Mathf.Round(tipX - 6f + slide), Mathf.Round(tipTop + 8f), w, h);

            // A short bloom behind it while the card is new.
            float born = Mathf.Clamp01(1f - tipAge / TipGap);
            if (born > 0f) { UIKit.Glow(new Rect(r.x - 40f, r.y - 30f, r.width + 80f, r.height + 60f), HudKit.A(tint, 0.25f * born * a)); }

            Rect slab = HudKit.Panel(r, HudKit.Slab, 3f, a);
            UIKit.Fill(new Rect(slab.x, slab.y, 4f, slab.height), HudKit.A(tint, 0.85f * a));

            Rect badge = new Rect(slab.x + EndCardGap, slab.y + EndCardGap, 44f, 44f);
            // The badge picks the key disc for the hero card, the map icon for most cards, and the
            // level-up starburst when Icon is MapIcon.Count.
            if (tip.Badge != null)
            {
                // A disc in their colour with the key on it
                ComicTheme.Disc(badge.center, badge.width * 0.5f, HudKit.A(HudKit.Ink, a));
                ComicTheme.Disc(badge.center, badge.width * 0.5f - 2.5f, HudKit.A(tint, a));
                ComicTheme.Label(badge, tip.Badge, HudKit.Display(tip.Badge.Length > 1 ? 16 : 26, TextAnchor.MiddleCenter),
                    HudKit.A(HudKit.Ink, a));
            }
            else if (tip.Icon != MapIcon.Count)
            {
                // The thing's own map icon, tinted where the map tints it
                HudKit.Icon(tip.Icon, badge, MapIcons.Tinted(tip.Icon) ? HudKit.A(tint, a) : new Color(1f, 1f, 1f, a));
            }
            else
            {
                // The level-up glyph: the map's fat starburst, in a yellow burst
                ComicTheme.Tex(HudKit.Inset(badge, -2.5f), ComicTheme.StarburstTex, HudKit.A(HudKit.Ink, a));
                ComicTheme.Tex(badge, ComicTheme.StarburstTex, HudKit.A(ComicTheme.Yellow, a));
                ComicTheme.Label(new Rect(badge.x, badge.y, badge.width, badge.height), "LV",
                    HudKit.Display(15, TextAnchor.MiddleCenter), HudKit.A(HudKit.Ink, a));
            }

            // Their title and the FIRST TIME tag beside it
            float x0 = slab.x + icon;
            float ty = slab.y + EndCardGap - 2f;
            GUIStyle field = HudKit.Display(22, TextAnchor.MiddleLeft);
            HudKit.Letter(new Rect(x0, ty, textW, EndPad), tip.Title, field, HudKit.A(HudKit.Gold, a), 2f);
            HudKit.Letter(new Rect(x0, ty + 2f, textW, PageMargin), "FIRST TIME", HudKit.Display(14, TextAnchor.MiddleRight),
                HudKit.A(HudKit.Dim, a), 1.5f);
            ty += 30f;

            UIKit.Shadow(new Rect(x0, ty, textW, lineH + 4f), tip.Line, line, new Color(1f, 0.96f, 0.88f, a));
            ty += lineH + 8f;

            if (hasCaps)
            {
                for (int i = 0; i < tip.Caps.Length; i++)
                {
                    x0 = HudKit.Key(x0, ty, EndPad, tip.Caps[i], false, a) + 7f;
                    // A cap without a matching word gets an empty label, so Words may be shorter
                    // than Caps.
                    string wrd = i < tip.Words.Length ? tip.Words[i] : "";
                    float ww = HudKit.Width(wrd, word);
                    UIKit.Shadow(new Rect(x0, ty - 2f, ww + 6f, EndPad), wrd, word, new Color(1f, 0.96f, 0.88f, a));
                    x0 += ww + 18f;
                }
            }

            // A draining bar at the foot, the whole of how long it stays
            UIKit.Fill(new Rect(slab.x + 4f, slab.yMax - 3f, (slab.width - 4f) * left, 3f),
                HudKit.A(tint, 0.7f * a));
        }

        private static float EaseOutCubic(float k)   // a kick in and a settling to rest
        {
            k = Mathf.Clamp01(k);
            float e = 1f - k;
            // Cubic ease-out: e.g. k = 0.5 gives 0.875, fast at first then settling.
            return 1f - e * e * e;
        }

        private static float Smooth(float k)         // ease both ends
        {
            k = Mathf.Clamp01(k);
            // Smoothstep: zero slope at both ends; k = 0.5 gives 0.5.
            return k * k * (3f - 2f * k);
        }

        private static Color Alpha(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }

        // A matrix that rotates and scales about a point, then moves by offset.
        private static Matrix4x4 Around(Vector2 pivot, float angle, float sx, float sy, Vector2 offset)
        {
            // Read right to left: move the pivot to the origin, rotate and scale there, then move
            // back plus offset, so the pivot ends up at pivot + offset.
            return Matrix4x4.TRS(pivot + offset, Quaternion.Euler(0f, 0f, angle), new Vector3(sx, sy, 1f))
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }

        private void EnsurePackStyles()
        {
            // Styles are built once, on the first draw, because GUIStyle copies of the skin styles
            // can only be made inside OnGUI.
            if (bannerStyle != null) { return; }
            bannerStyle = new GUIStyle(UIKit.Huge) { fontSize = 76, wordWrap = false, clipping = TextClipping.Overflow };
            packSmall = new GUIStyle(UIKit.Center) { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            packBig = new GUIStyle(UIKit.Huge) { fontSize = 46, wordWrap = false, clipping = TextClipping.Overflow };
            packHint = new GUIStyle(UIKit.Center) { fontSize = 18, wordWrap = false };
            stampStyle = new GUIStyle(UIKit.Big) { fontSize = 34, wordWrap = false, clipping = TextClipping.Overflow };
        }

        // The pack art's rect, centred over the card row and running tall.
        private static Rect PackRect(float w, float y0, float ch)
        {
            return new Rect(w * 0.5f - 150f, y0 + ch * 0.5f - 205f, 300f, 420f);
        }

        private void DrawPack(GameManager gm, float w, float h,
            float x0, float y0, float cw, float ch, float gap, float titleH, float descH)
        {
            EnsurePackStyles();
            PackClip.Whole();

            CardPack pack = gm.Pack;
            float now = pack.Now;
            int n = Mathf.Min(pack.Count, gm.Choices.Count);

            Matrix4x4 save = GUI.matrix;
            Rect packR = PackRect(w, y0, ch);
            Vector2 top = new Vector2(packR.center.x, packR.y + 70f);

            // The drag target: the top of the band around the art. A press there grabs the pack;
            // anywhere else hurries it along.
            Event e = Event.current;
            Rect pinch = new Rect(packR.x - 80f, packR.y - 110f, packR.width + 160f, packR.height * 0.55f + 110f);

            if (e.type == EventType.MouseDown)
            {
                // Only a left press inside the pinch band before the rip time grabs the pack; any
                // other press, or any press after the rip, hurries it along.
                if (e.button == 0 && now < pack.RipAt && pinch.Contains(e.mousePosition))
                { pack.Grab(); grabX = grabFrom = e.mousePosition.x; }
                else { pack.Hurry(); }
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && pack.Held)
            {
                float dx = e.mousePosition.x - grabX;
                // Leftward drag still tears, but at half strength; the pull is a fraction of the
                // art's width, so dragging 300 px right on a 300 px pack pulls 1.0.
                pack.Pull((dx > 0f ? dx : -0.5f * dx) / packR.width);      // rightward counts full
                // The anchor moves with each drag event, so every pull adds only the new movement.
                grabX = e.mousePosition.x;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && pack.Held)
            {
                pack.LetGo();
                e.Use();
            }

            // Pack events are consumed only on Repaint so each one fires once per frame, not once
            // per IMGUI pass.
            if (e.type == EventType.Repaint)
            {
                ConsumePackEvents(gm, w, h, x0, y0, cw, ch, gap);
            }

            // Several packs queued: say how many more.
            if (pack.Queued > 0)
            {
                string msg = pack.Queued == 1 ? "+1 more pack" : string.Format("+{0} more packs", pack.Queued);
                UIKit.Shadow(new Rect(0f, h * 0.2f + 74f, w, 28f),
                    msg, packHint, Alpha(PackGold, 0.8f));
            }

            // The shake moves the whole presentation as one, cards, rays and banners together
            Matrix4x4 shaken = save * Matrix4x4.Translate(ShakeOffset(Time.unscaledTime));
            GUI.matrix = shaken;

            // A chase pack cycles its hue; otherwise the best card's colour.
            Color chase = pack.HasChase
                ? Color.HSVToRGB(Mathf.Repeat(now * 0.6f, 1f), 0.7f, 1f)
                : pack.BestColor;

            // Rays behind shown cards of high flair, comic slaps on the shown ones
            for (int i = 0; i < n; i++)
            {
                Rect r = new Rect(x0 + i * (cw + gap), y0, cw, ch);
                if (now >= pack.ShownAt(i) && pack.Flair(i) >= 2)   // epic threshold: a ray card
                    Rays(r.center, CardGlow(gm.Choices[i]), now - pack.ShownAt(i), pack.Flair(i), shaken, 1f);
                if (ComicCards.On && now >= pack.ShownAt(i))
                    ComicPack.Slap(r, CardGlow(gm.Choices[i]), pack.Flair(i), now - pack.ShownAt(i));
            }
            DrawBoosterPack(gm, pack, packR, n, x0, y0, cw, ch, gap, now, chase, shaken);
            // The comic bits are drawn unshaken, between the booster pack and the cards.
            GUI.matrix = save;
            DrawComicBits();
            GUI.matrix = shaken;

            for (int i = 0; i < n; i++)
            {
                Rect r = new Rect(x0 + i * (cw + gap), y0, cw, ch);
                DrawPackCard(gm, pack, i, n, r, packR, now, titleH, descH, shaken);
            }

            // The chase card, once it starts to rise.
            if (pack.HasChase && now >= pack.ChaseRise - 0.05f)
            {
                DrawChase(pack, w, h, top, now, shaken);
            }
            GUI.matrix = save;

            PackParticles(w, h);

            // The foot line, always ending somewhere a tap does something
            string hint;
            if (pack.Skipping)
            {
                hint = GameInput.SkipHeld ? "skipping  ›››"
                    : "skipping  ›››  (Skip Packs is on)";
            }
            else if (now < pack.RipAt)
            {
                hint = pack.Held
                    ? null                               // the aim ring under the pack is the instruction
                    : "drag along the top to tear it open  ·  click to rip it  ·  hold " + KeyBindings.Prompt(GameAction.Jump, "?") + " to skip";
            }
            else if (pack.HasChase && now < pack.ChaseGone)
            {
                // The prompt waits 0.9 s after the chase card is shown, so an early click can't
                // add it before it is seen.
                hint = now >= pack.ChaseShown + 0.90f ? "click to add it to your collection" : null;
            }
            else
            {
                hint = "click to turn them all over  ·  hold " + KeyBindings.Prompt(GameAction.Jump, "?") + " to skip";
            }
            // Just under the pack art, where the prompt is read - but kept above the cards while those
            // are still on the screen (ordinary flips), and above the chase's own line.
            float hintY = pack.HasChase && now >= pack.ChaseRise && now < pack.ChaseGone
                ? h - 56f
                : Mathf.Min(h - 50f, Mathf.Max(packR.yMax + 16f, y0 + ch + 40f));
            if (hint != null)
            {
                // A steady alpha under Reduced Motion, a slow pulse otherwise.
                UIKit.Shadow(new Rect(0f, hintY, w, 30f), hint,
                    packHint, new Color(1f, 1f, 1f, GameSettings.ReducedMotion ? 0.55f : 0.45f + 0.15f * Mathf.Sin(now * 4f)));
            }
        }

        private static Color CardGlow(UpgradeOption o)
        {
            return ComicCards.On ? ComicPack.FlairColor(o) : CardPack.FlairColor(o);
        }

        // The HUD's one shake: off under Reduced Motion and scaled by the camera-shake setting.
        private Vector2 ShakeOffset(float now)
        {
            if (GameSettings.ReducedMotion) { return Vector2.zero; }
            // Amplitude falls off at e^(-8t), roughly to 45% after 0.1 s; the shake stops below
            // 0.2 so the decaying tail doesn't jitter forever.
            float a = shakeAmp * Mathf.Exp(-(now - shakeAt) * 8f) * GameSettings.CameraShake;
            if (a < 0.2f) { return Vector2.zero; }
            // Summing sines with unrelated frequencies keeps the shake from looking like a regular
            // back-and-forth.
            return new Vector2(Mathf.Sin(now * 71f) + 0.5f * Mathf.Sin(now * 43f + 1f),
                               Mathf.Cos(now * 63f) + 0.5f * Mathf.Sin(now * 37f + 2f)) * (a * 0.67f);
        }

        private void Kick(float shake, float flash, Color flashCol, float fade = 6f)
        {
            if (GameSettings.ReducedMotion) { return; }
            float now = Time.unscaledTime;
            // A new kick never shrinks a shake in progress; it only raises the current decayed
            // amplitude and restarts the decay.
            float cur = shakeAmp * Mathf.Exp(-(now - shakeAt) * 8f);
            shakeAmp = Mathf.Max(cur, shake);
            shakeAt = now;
            float f = flashA * Mathf.Exp(-(now - flashAt) * flashFade);
            // A new flash replaces the current one only if it is brighter than what remains of it,
            // taking over its colour and fade rate.
            if (flash > f) { flashA = flash; flashAt = now; flashColor = flashCol; flashFade = fade; }
        }

        private void Banner(string text, Color c, Vector2 at, float scale)
        {
            banner = text; bannerColor = c; bannerPos = at; bannerAt = Time.unscaledTime; bannerScale = scale;
        }
    }
}
