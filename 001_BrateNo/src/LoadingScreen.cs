using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The full-screen card shown while a level loads: a turning burst of comic rays
    /// behind the logo, a tip card that is stamped on and wobbles before it settles,
    /// the hero's name and quote, and a row of skulls that a bat knocks down one per
    /// loading step.
    ///
    /// Every load is held at least three seconds, and fresh tips are preferred to ones
    /// seen recently. The no-repeat window is twenty tips deep.
    /// </summary>
    public sealed class LoadingScreen : MonoBehaviour
    {
        public static LoadingScreen Current { get; private set; }

        public static bool Up => Current != null;

        // Timings.
        const float IntroTime = 0.45f;
        const float MinShown = 3f;
        const float ReadyBeat = 0.55f;   // held once "READY TO BONK!" is up
        const float LiftTime  = 0.4f;
        const float TipEvery  = 7f;
        const float GagEvery  = 1.3f;

        // The bat's pace.
        const float Cadence = 0.16f;   // between bonks
        const float Impact  = 0.07f;   // how long a swing takes, so the hit actually lands

        // Layout, in design pixels.
        const float PanelTop = 262f;   // tip panel top edge
        const float HeroY    = 656f;   // hero name + quote block
        const float SkullGap = 104f;   // horizontal step between skulls and their size
        const float SkullSize = 62f;   // skull diameter
        const float SkullY   = 985f;

        // One skull per loading step; Step.Ready is eight.
        const int Skulls = 8;

        readonly TitleLogo logo = new TitleLogo();
        readonly List<Tip> tips = new List<Tip>();
        readonly List<string> gags = new List<string>();

        CharacterDefinition hero;
        string place;
        Step step;
        int tip;
        int gag;
        int heroFrom;
        int lastPress = -1;
        float lastW = 1920f;

        readonly float[] bonkedAt = new float[Skulls];   // Time.unscaledTime, or -1
        int repaints;
        int bonked;             // skulls
        int swinging;           // which skull is under the bat, or -1
        float shownAt;
        float readyAt;
        float liftAt;
        float tipAt;
        float gagAt;
        float flashAt;
        float nextFlash;
        float swingAt;
        float batX;             // display x, eased toward the next skull
        bool skip;              // a press once ready skips the rest of the hold

        // What the game is busy doing right now; the value is how many skulls may be bonked by then.
        public enum Step { Level = 1, Navigation = 4, Loot = 5, Settling = 7, Ready = 8 }

        GUIStyle tipText, head, badge, status, gagLine, small, heroName;

        // Bat colours.
        static readonly Color Wood  = new Color(0.72f, 0.50f, 0.30f);
        static readonly Color Grip  = new Color(0.26f, 0.20f, 0.22f);
        static readonly Color Steel = new Color(0.78f, 0.80f, 0.84f);

        static readonly string[] Bonks = { "BONK!", "THWACK!", "CRACK!", "BONK!", "POW!", "CRUNCH!", "BONK!", "BONK!!" };

        // Statics survive between play sessions without a domain reload, so clear them.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Current = null; recent.Clear(); }

        static float Now => Time.unscaledTime;   // close to the end of a run, timeScale can be ~0
        float Since => Now - shownAt;

        // ------------------------------------------------------------------ lifecycle

        public static LoadingScreen Show(CharacterDefinition hero, string placeName)
        {
            if (Current == null)
                Current = new GameObject("Loading Screen (runtime)").AddComponent<LoadingScreen>();
            Current.Begin(hero, placeName);
            return Current;
        }

        public static void Hide()
        {
            if (Current != null) Destroy(Current.gameObject);
            Current = null;
        }

        void OnDestroy() { if (Current == this) Current = null; }

        void Begin(CharacterDefinition who, string placeName)
        {
            hero = who;
            // Without a place name it says THE LEVEL.
            place = string.IsNullOrEmpty(placeName) ? "THE LEVEL" : placeName.ToUpperInvariant();
            shownAt = Now;
            step = Step.Level;
            repaints = 0;
            readyAt = liftAt = flashAt = -10f;
            nextFlash = Now + UnityEngine.Random.Range(2.5f, 5f);   // keep the popping up until it lifts
            skip = false;
            bonked = 0;
            swinging = -1;
            swingAt = Now - 1f;
            for (int i = 0; i < Skulls; i++) bonkedAt[i] = -1f;
            batX = SkullX(0);

            BuildTips();
            BuildGags();
            tip = FirstTip();
            Remember(tip);
            tipAt = gagAt = Now;
            gag = UnityEngine.Random.Range(0, gags.Count);
        }

        // ------------------------------------------------------------------ state
        /// <summary>
        /// Sits in front of the current scene until it has been painted at least
        /// twice and held on screen at least IntroTime. Batch mode short-cuts
        /// the paint count, because no frame is ever rendered there.
        /// </summary>
        public IEnumerator Cover()
        {
            // Holds while either condition is unmet: fewer than two repaints (outside batch mode)
            // or less than IntroTime on screen. Destroying the card ends the wait, because the
            // Unity null check on this turns true.
            while (this != null && ((repaints < 2 && !Application.isBatchMode) || Since < IntroTime))
                yield return null;
        }

        /// <summary>
        /// Steps only ever move forward, so a late or repeated call with an earlier step cannot
        /// take back skulls the bat is already allowed to hit.
        /// </summary>
        public void Advance(Step next) { if ((int)next > (int)step) step = next; }

        /// <summary>
        /// Waits out the first frames of the new level (loot is still being
        /// scattered) and then until frame times have steadied. Both waits have
        /// a deadline, and finally it holds until the screen may lift.
        /// </summary>
        public IEnumerator Settle(Func<bool> still)
        {
            Advance(Step.Navigation);
            yield return null;
            Advance(Step.Loot);
            float deadline = Time.realtimeSinceStartup + 6f;
            // The six-second deadline stops a scatter that never finishes from holding the load
            // forever. A missing RunEconomy skips this wait entirely.
            while (Live(still) && RunEconomy.Instance != null
                   && RunEconomy.Instance.Scattering && Time.realtimeSinceStartup < deadline)
                yield return null;
            Advance(Step.Settling);

            int smooth = 0;
            deadline = Time.realtimeSinceStartup + 2.5f;
            while (Live(still) && smooth < 2 && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                // Two frames in a row under 0.1 s count as steady. Any slow frame resets the count
                // to zero, so one good frame between hitches is not enough.
                smooth = Time.unscaledDeltaTime < 0.1f ? smooth + 1 : 0;
            }
            Advance(Step.Ready);
            // readyAt is only set when the bat strikes the eighth skull, so this loop also waits
            // out the bonk animation after Step.Ready.
            while (Live(still) && !CanLift)
                yield return null;
        }

        /// <summary>
        /// Every wait in Settle ends once the card is destroyed, has begun lifting, or the caller's
        /// still callback returns false. A null callback counts as always still.
        /// </summary>
        bool Live(Func<bool> still) => this != null && liftAt < 0f && (still == null || still());

        bool CanLift
        {
            get
            {
                // Lifting can't begin before the last skull is hit, however long the load has been
                // up.
                if (readyAt < 0f) return false;
                // A skip press, co-op or bot input cuts the ready hold to 0.15 s and drops the
                // three-second minimum. Otherwise both ReadyBeat and MinShown must pass.
                bool brisk = skip || Coop.Active || BotInput.Active;
                return (Now - readyAt) >= (brisk ? 0.15f : ReadyBeat)
                    && (brisk || Since >= MinShown);
            }
        }

        public void Close()
        {
            // A second Close keeps the original lift time and does not replay the whoosh.
            if (liftAt >= 0f) return;
            liftAt = Now;
            Sfx.Play(SfxId.Whoosh, 0.45f, 0.75f, 0.06f);
        }


        // ------------------------------------------------------------------ input

        void Update()
        {
            float now = Now;

            if (liftAt >= 0f)
            {
                // Once lifting, only the slide-out clock runs here. Input, the bat and the tip
                // timers all stop.
                if (now - liftAt >= LiftTime) Destroy(gameObject);
                return;
            }

            // A press before the logo has finished dropping in just risks clicking
            // something behind it. Once it is up, it is ours.
            if (Since > IntroTime && (GameInput.ConfirmPressed || GameInput.JumpPressed)) Press();

            UpdateBat(now);

            // Tips stop rotating once ready, so a tip the player is reading isn't swapped away
            // during the final hold.
            if (step != Step.Ready && now - tipAt >= TipEvery) NextTip(false);
            if (now - gagAt >= GagEvery && gags.Count > 1)
            {
                // The offset ranges over 1..Count-1, so the next gag always differs from the
                // current one. For example, with 27 gags and gag 5, the next one is any index
                // except 5.
                gag = (gag + UnityEngine.Random.Range(1, gags.Count)) % gags.Count;
                gagAt = now;
            }
            if (now >= nextFlash)
            {
                flashAt = now;
                nextFlash = now + UnityEngine.Random.Range(4f, 8f);
            }
        }

        // While loading, a press shows the next tip. Once ready, a press skips the rest of the hold.
        void Press()
        {
            // Both Update and OnGUI can report the same press. The frame check makes it count once
            // per frame.
            if (lastPress == Time.frameCount || liftAt >= 0f) return;
            lastPress = Time.frameCount;
            // After ready, a press only shortens the hold. It never flips the tip.
            if (step == Step.Ready) { skip = true; return; }
            NextTip(true);
        }

        // ------------------------------------------------------------------ the bat

        void UpdateBat(float now)
        {
            // The hit lands Impact seconds after the swing begins, so the skull is marked, and the
            // sound plays, when the bat visibly connects.
            if (swinging >= 0 && now - swingAt >= Impact)
            {
                bonkedAt[swinging] = now;
                // bonked means skulls hit so far, so striking index 7 gives 8, which equals Skulls
                // and sets readyAt.
                bonked = swinging + 1;
                swinging = -1;
                // Pitch climbs with each skull: 0.88 + 0.07 × bonked, so the first hit plays at
                // 0.95 and the eighth at 1.44.
                Sfx.Play(SfxId.Bonk, 0.5f, 0.88f + Impact * bonked, 0.06f);
                if (bonked >= Skulls) { readyAt = now; Sfx.Play(SfxId.Confirm, 0.7f, 1f, 0.06f); }
            }

            // Once every skull is down, the target is clamped to the last skull, so the index
            // stays in range.
            float target = SkullX(Mathf.Min(bonked, Skulls - 1));
            // The travel rate is 1800 design px/s. The frame delta is capped at 0.05 s so a long
            // hitch can't teleport the bat past its target.
            batX = Mathf.MoveTowards(batX, target, 1800f * Mathf.Min(Time.unscaledDeltaTime, 0.05f));

            // No further than the current loading step allows, and no closer together than Cadence.
            if (swinging < 0 && bonked < (int)step && now - swingAt >= Cadence
                && Mathf.Abs(batX - target) < 1f && Since >= 0.18f)
            {
                // Only starts a swing when the bat has arrived (within 1 px), the previous swing
                // is at least Cadence old, and the card has been up 0.18 s.
                swinging = bonked;
                swingAt = now;
                Sfx.Play(SfxId.Whoosh, 0.2f, 1.5f, 0.06f);
            }
        }

        /// <summary>
        /// This centres the row on the last OnGUI width. For 1920 wide the skulls sit at 960 + (i −
        /// 3.5) × 104, so skull 0 is at 596 and skull 7 at 1324.
        /// </summary>
        float SkullX(int i) => lastW * 0.5f + (i - (Skulls - 1) * 0.5f) * SkullGap;

        float Flash(float now)
        {
            float t = now - flashAt;
            if (t < 0f || t > 0.7f) return 0f;
            // This gives a double flicker: a sharp decay from t = 0, then a second smaller pulse
            // from 0.13 s. Outside 0..0.7 s it is zero.
            return Mathf.Clamp01(Mathf.Exp(-t * 8f) + (t > 0.13f ? 0.7f * Mathf.Exp(-(t - 0.13f) * 9f) : 0f));
        }

        // ------------------------------------------------------------------ tips

        // Both bindings of the ability action, or whichever one exists.
        static string[] AbilityCaps()
        {
            string a = KeyBindings.Name(GameAction.Ability, 0);
            string b = KeyBindings.Name(GameAction.Ability, 1);
            // Falls back to "?" when neither binding has a name, so the key row is never empty.
            return a != null && b != null ? new[] { a, b }
                 : a != null ? new[] { a }
                 : new[] { b ?? "?" };
        }

        void BuildTips()
        {
            tips.Clear();
            string[] pro = { "PRO TIP", "HOT TIP", "DID YOU KNOW?", "LISTEN UP" };
            string[] fun = { "FUN FACT", "TRUE STORY", "RUMOUR HAS IT", "PSA" };
            int p = 0, f = 0;
            // Headers cycle through the four labels in order, so consecutive tips of one kind get
            // different headers.
            void Pro(string text, params string[] keys) => tips.Add(new Tip(pro[p++ % pro.Length], text, keys));
            void Fun(string text)                      => tips.Add(new Tip(fun[f++ % fun.Length], text));

            // Mechanics. The ones with a key on them are the point of the screen.
            Pro("Stand inside a charge torch's ring of stones for 7.5 seconds and it lights for good, offering you three upgrades. Step out early and it burns back down.");
            Pro("Torches burn in their rarity's colour: orange, blue, purple, then yellow for legendary. Yellow is worth the detour. Yellow is always worth the detour.");
            Pro("Every chest you buy doubles the price of the next one. The first costs $25. Do the maths before you get attached.");
            // These are read on every Begin, so rebinding keys between loads shows the current
            // keys.
            string kRestart = KeyBindings.Prompt(GameAction.Restart, "?");
            string kBanish  = KeyBindings.Prompt(GameAction.Banish, "?");
            string kSkip    = KeyBindings.Prompt(GameAction.Skip, "?");
            string kMap     = KeyBindings.Prompt(GameAction.Map, "?");
            string kStats   = KeyBindings.Prompt(GameAction.Stats, "?");
            string kInv     = KeyBindings.Prompt(GameAction.Inventory, "?");
            string kSlide   = KeyBindings.Prompt(GameAction.Slide, "?");
            string kJump    = KeyBindings.Prompt(GameAction.Jump, "?");
            Pro($"Don't like what the chest paid out? Press {kRestart} on the payout to trash it and pull the lever again. Sometimes you win. Sometimes the machine explodes.", kRestart);
            Pro("Wizard vendors sell you exactly one thing, then vanish in a puff of smoke. Choose like you mean it.");
            Pro("The castle walls are shut. Slay the Gaoler to drop the drawbridge, or the Gatehound to open the graveyard's lychgate.");
            Pro("Break all three Blood Seals, in any order, and the Demon Gate deep in the crypts opens. Something has been waiting down there.");
            Pro("Demi-bosses sit by their campfires until you get close. Slay one for a free chest, a cash bounty and a pile of XP.");
            Pro("When you hear wingbeats, find a roof. The dragon can't be hurt, and its fire burns the horde just as happily as it burns you.");
            Pro("A Shock hit on anything standing in water runs through the whole pool. Electricity doesn't pick sides: stand in it yourself and it finds you too.");
            Pro("The hangman's vats leak into the bog below his hut. Fire landing in it lights the swamp gas. Everyone in the water burns. Yes, everyone. Yes, you.");
            Pro("On fire? Jump in a lake. Water puts fire out. This is also good life advice.");
            Pro("Wading slows you down, but it slows the horde down more. A shallow pool is a fine place to pick a fight.");
            Pro("The skeleton archers on the towers shoot dead straight. Keep moving sideways and their arrows sail right past.");
            Pro("The longer you survive, the meaner the horde gets. Dawdle at your own risk.");
            Pro($"Bad hand of cards? {kRestart} rerolls it, {kBanish} banishes a card for the rest of the run, and {kSkip} skips it for cash, if you've got the charges.", kRestart, kBanish, kSkip);
            Pro($"Tap {kMap} to open the world map. Hold {kMap} to peek at it without stopping.", kMap);
            Pro($"Hold {kStats} to see your stats and what your build is turning into.", kStats);
            Pro($"Press {kInv} to see what every item is actually doing for you: procs, damage dealt and hits blocked, this run.", kInv);
            Pro($"Slide downhill to build speed, then jump: the momentum comes with you. Jump again the moment you land to keep it.", kSlide, kJump);
            Pro("Gold Rush coins are rare. Grab one and every kill pays triple for 30 seconds. Go and find a crowd.");
            Pro("A nuke wipes out every regular enemy within 40 metres. Bosses only lose a tenth of their health, and they're furious about it.");
            Pro("Your weapons fire on their own. Your job is to keep moving, line things up and make questionable decisions.");
            Pro("When the lightning flashes, look around. If something is watching you from the storm, you can hit it. You should hit it.");
            Pro("Wind on the high walls pushes you, the horde and any lingering clouds downwind. Gas loves a tailwind.");
            Pro("The map only marks a demi-boss camp once you've seen it. Explore. Squint. Regret.", "M");
            Pro("Collector cards turn up in about one pack in 250. Your binder is on the title screen.", "C");

            // Lore.
            Fun("The dragon is not a boss. The dragon is weather.");
            Fun("The Rat King is the Lord of the Forsaken Keep. He would like you to know he is very important.");
            Fun("Chest prices double every time. Chest number 27 costs a cool billion dollars. We checked.");
            Fun("No skeletons were harmed in the making of this game. They were bonked. Totally different.");
            Fun("Doctors recommend at least eight hours of bonking a day.");
            Fun("The Gaoler has the keys to the drawbridge. The Gaoler will not be giving you the keys.");
            Fun("Studies show loading screens make you 4% better at video games. The study was this loading screen.");
            Fun("Enemies can't hurt you if you aren't there. Be not there.");
            Fun("Ashwick burned down before you got here. Probably. Nobody can prove anything.");
            Fun("Stay hydrated. Drunk Unc does. In his own way.");
            Fun("The vendor wizards don't do refunds. They barely do sales.");
            Fun("You wake up at a different camp in the forest every run. The forest is not your friend, but it is fair.");
            Fun("Bonk responsibly.");

            // Tips about the chosen hero.
            heroFrom = tips.Count;
            if (hero != null)
            {
                string who = hero.Name.ToUpperInvariant();
                if (!string.IsNullOrEmpty(hero.AbilityName) && !string.IsNullOrEmpty(hero.AbilityText))
                    tips.Add(new Tip($"{who} TIP", $"{hero.AbilityName}: {hero.AbilityText}", AbilityCaps()));
                if (!string.IsNullOrEmpty(hero.MechanicName) && !string.IsNullOrEmpty(hero.MechanicText))
                    tips.Add(new Tip($"{who} TIP", $"{hero.MechanicName}: {hero.MechanicText}"));
                if (!string.IsNullOrEmpty(hero.Weakness))
                    tips.Add(new Tip("KNOW YOUR WEAKNESS", hero.Weakness));
                if (!string.IsNullOrEmpty(hero.LateRunGoal))
                    tips.Add(new Tip("THE DREAM", hero.LateRunGoal));
                if (!string.IsNullOrEmpty(hero.WeaponName))
                    tips.Add(new Tip(fun[f++ % fun.Length],
                        $"Sixteen torches, forty-odd chests, up to seven wizards and a dragon. And you brought {hero.WeaponName}."));
            }
        }

        void BuildGags()
        {
            gags.Clear();
            gags.AddRange(new[]
            {
                "Polishing the Gaoler's keys",
                "Digging graves. Filling graves. Digging them again",
                "Convincing the dragon this is a good idea",
                "Hiring wizards of questionable ethics",
                "Lighting sixteen torches, then blowing them out",
                "Reticulating spleens",
                "Bribing the random number generator",
                "Counting bones. Lost count. Counting again",
                "Waking the dead (they're not morning people)",
                "Telling the Rat King he's very important",
                "Stacking the deck against you",
                "Spawning a regrettable number of rats",
                "Making the bog extra toxic",
                "Rolling up some demi-boss names",
                "Painting the map by candlelight",
                "Teaching skeletons to aim (badly)",
                "Hanging the GONE sign back on its nail",
                "Watering the dead trees",
                "Hammering more nails into the bat",
                "Setting Ashwick on fire. Again",
                "Checking under the bed for the Watcher",
                "Looking for the bottom of the moat",
                "Filling chests with things you'll reroll anyway",
                "Inflating the horde's self-esteem",
            });
            if (hero != null)
            {
                gags.Add(hero.Name + " is stretching. Badly");
                gags.Add("Telling " + hero.Name + " it's going to be fine");
                if (!string.IsNullOrEmpty(hero.WeaponName)) gags.Add("Packing the " + hero.WeaponName);
            }
        }

        // About a third of the time a fresh run leads with a tip about its hero.
        int FirstTip()
        {
            // Only leads with a hero tip when there is at least one. The 0.35 roll gives roughly a
            // one-in-three chance.
            if (heroFrom < tips.Count && UnityEngine.Random.value < 0.35f)
                return UnityEngine.Random.Range(heroFrom, tips.Count);
            return Fresh(-1);
        }

        // A tip other than the current one, preferably one not shown recently.
        int Fresh(int exclude)
        {
            // Up to 24 random draws look for a tip that is not excluded and not among the recent
            // twenty. The window is keyed on text, so identical texts count as one.
            for (int tries = 0; tries < 24; tries++)
            {
                int i = UnityEngine.Random.Range(0, tips.Count);
                if (i != exclude && !recent.Contains(tips[i].Text)) return i;
            }
            // Fallback: adding 1 + Range(0, Count−1) to exclude skips it. With exclude −1 this is
            // any index. With a single tip, Range(0, 0) returns 0 and the result is index 0 again.
            return (exclude + 1 + UnityEngine.Random.Range(0, tips.Count - 1)) % tips.Count;
        }

        // The last twenty tips shown. Static, so it holds from one load to the next.
        static readonly Queue<string> recent = new Queue<string>();

        static void Remember(string text)
        {
            recent.Enqueue(text);
            while (recent.Count > 20) recent.Dequeue();
        }

        void Remember(int i) => Remember(tips[i].Text);

        void NextTip(bool byHand)
        {
            tip = Fresh(tip);
            Remember(tip);
            tipAt = Now;
            Sfx.Play(SfxId.CardFlip, byHand ? 0.55f : 0.3f, 1f, 0.06f);
        }


        // ------------------------------------------------------------------ rendering

        void EnsureStyles()
        {
            // Styles are built once, on the first OnGUI, since GUI skins aren't available before
            // then.
            if (tipText != null) return;
            ComicTheme.EnsureStyles();
            tipText  = new GUIStyle(ComicTheme.Text) { fontSize = 31, fontStyle = FontStyle.Bold, richText = false };
            head     = new GUIStyle(ComicTheme.Ribbon) { fontSize = 30, alignment = TextAnchor.MiddleCenter };
            badge    = new GUIStyle(ComicTheme.Badge) { fontSize = 26 };
            status   = new GUIStyle(ComicTheme.Badge) { fontSize = 36 };
            heroName = new GUIStyle(ComicTheme.Badge) { fontSize = 66 };
            small    = new GUIStyle(ComicTheme.BadgeSmall) { fontSize = 17 };
            gagLine  = new GUIStyle(ComicTheme.Catch) { fontSize = 23, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow };
        }

        void OnGUI()
        {
            // The lower depth draws this on top of other OnGUI callers.
            GUI.depth = -200;
            float w = UIKit.Begin();                              // the design width at any window size
            const float h = 1080f;                                // the design height
            EnsureStyles();
            lastW = w;

            Event e = Event.current;

            // Any key or mouse button counts as a press, and is swallowed
            // so it can't also fire whatever was underneath.
            if (e.type == EventType.MouseDown || (e.type == EventType.KeyDown && e.keyCode != KeyCode.None))
            {
                if (Since > IntroTime) Press();
                // Used even before IntroTime, so an early click still can't reach anything
                // underneath.
                e.Use();
            }
            // Only Repaint events count, because OnGUI also runs for layout and input. Cover waits
            // on this count.
            if (e.type == EventType.Repaint) repaints++;

            float now = Now;

            Matrix4x4 saved = GUI.matrix;
            if (liftAt >= 0f)
            {
                // Lifts off the top, on a clock, rather than easing forever.
                float t = Mathf.Clamp01((now - liftAt) / LiftTime);
                // Quadratic ease-in: at t = 0.5 the card has moved a quarter of 1160 px, and at t
                // = 1 it is fully off the top.
                GUI.matrix = saved * Matrix4x4.Translate(new Vector3(0, -t * t * (h + 80f), 0));
            }

            DrawBackdrop(w, h, now);
            DrawLogo(w, now);
            DrawTip(w, now);
            DrawHero(w, HeroY);
            DrawProgress(w, now);
            GUI.matrix = saved;
        }

        /// <summary>
        /// A comic background of its own: a slowly turning starburst of rays, halftone
        /// on the lower half, a red glow, grain, a vignette, the occasional lightning
        /// flash and a torn edge along the bottom.
        /// </summary>
        void DrawBackdrop(float w, float h, float now)
        {
            Rect full = new Rect(0, 0, w, h);
            UIKit.Fill(full, ComicTheme.Backdrop);

            Vector2 star = new Vector2(w * 0.5f, h * 0.44f);
            float size = Mathf.Max(w, h) * 1.7f;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = saved * CollectorCards.Turn(now * 3f, star);
            ComicTheme.Tex(new Rect(star.x - size * 0.5f, star.y - size * 0.5f, size, size),
                ComicTheme.Burst, ComicTheme.A(ComicTheme.CatchRed, 0.17f));
            GUI.matrix = saved;

            ComicTheme.Tex(new Rect(0f, h * 0.5f, w, h * 0.5f), ComicTheme.Halftone,
                ComicTheme.A(ComicTheme.CatchRed, 0.20f));

            // A red glow behind the centre.
            UIKit.Glow(new Rect(star.x - 900f, star.y - 420f, 1800f, 840f), new Color(0.6f, 0.05f, 0.04f, 0.24f));

            ComicTheme.GrainIn(full, ComicTheme.A(ComicTheme.Paper, 0.035f));
            UIKit.Vignette(full, new Color(0f, 0f, 0f, 0.80f));

            float flash = Flash(now);
            if (flash > 0f) UIKit.Fill(full, new Color(0.85f, 0.9f, 1f, 0.1f * flash));

            // A torn edge along the bottom.
            CollectorCards.Tex(new Rect(0f, h - 6f, w, 20f), ComicTheme.Torn,
                new Rect(0f, 1f, w / 128f, -1f), Color.Lerp(ComicTheme.Backdrop, Color.black, 0.6f));
        }


        void DrawLogo(float w, float now)
        {
            const float lw = 424.44f;
            const float lh = 199.995f;
            float x = (w - lw) * 0.5f;
            const float y = 22f;
            UIKit.Glow(new Rect(x - 120f, y - 60f, lw + 240f, lh + 120f), new Color(0.6f, 0.04f, 0.03f, 0.3f + 0.3f * Flash(now)));
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = saved * Matrix4x4.TRS(new Vector3(x, y, 0), Quaternion.identity, new Vector3(0.5f, 0.5f, 1));
            logo.Draw(Vector2.zero, 4f + Since, Flash(now), false);
            GUI.matrix = saved;
        }

        // The tip card: a paper plate with a drop shadow, a tilted yellow headline,
        // a numbered starburst badge, the text and any keys it mentions.
        void DrawTip(float w, float now)
        {
            Tip card = tips[tip];
            bool keys = card.Keys != null && card.Keys.Length > 0;

            float pw = Mathf.Min(1180f, w - 120f);
            const float pad = 46f;
            float inner = pw - pad * 2;
            float bodyH = ComicTheme.Height(card.Text, tipText, inner);
            // Panel height is an 80 px header, the wrapped text, then a 76 px key row or a 14 px
            // gap, plus 40 px for the hint line.
            float ph = 80f + bodyH + (keys ? 72f + 4f : 14f) + 40f;
            Rect panel = new Rect((w - pw) * 0.5f, PanelTop, pw, ph);

            // The whole card enters large and askance, then lands and settles,
            // so a fresh card never looks like a stale one.
            float enter = Mathf.Clamp01((now - tipAt) / 0.28f);
            float decay = 1f - enter;
            // Starts 14% oversize, and the extra falls off with the square of the remaining entry
            // time. After 0.28 s the scale is 1 and the tilt rests at −1.2°.
            float bounce = 1f + 0.14f * decay * decay;
            float wobble = -1.2f + (decay * decay) * 4f * Mathf.Sin(enter * 9f);

            Vector2 pivot = panel.center;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = saved
                * Matrix4x4.TRS(pivot, Quaternion.Euler(0, 0, wobble), new Vector3(bounce, bounce, 1))
                * Matrix4x4.Translate(-pivot);

            // Ink shadow, paper card, grain and halftone.
            UIKit.Fill(new Rect(panel.x + 12f, panel.y + 14f, panel.width, panel.height), ComicTheme.A(ComicTheme.Ink, 0.85f));
            ComicTheme.Plate(panel, ComicTheme.Paper, 4f);
            Rect card_ = CollectorCards.Inset(panel, 4f);
            ComicTheme.GrainIn(card_, ComicTheme.A(ComicTheme.PaperShadow, 0.6f));
            ComicTheme.Tex(new Rect(card_.xMax - 320f, card_.yMax - 150f, 320f, 150f),
                ComicTheme.Halftone, ComicTheme.A(ComicTheme.PaperShadow, 0.9f));

            // The headline is a yellow pill, tilted just so like any other caption.
            float titleW = ComicTheme.Width(card.Head, head) + 46f;
            Rect titlePill = new Rect(panel.x - 16f, panel.y - 24f, titleW, 52f);
            Matrix4x4 pillSaved = GUI.matrix;
            GUI.matrix = pillSaved * CollectorCards.Turn(-3f, titlePill.center);
            UIKit.Fill(new Rect(titlePill.x + 5f, titlePill.y + 6f, titlePill.width, titlePill.height), ComicTheme.Ink);
            ComicTheme.Plate(titlePill, ComicTheme.Yellow, 3.5f);
            ComicTheme.Label(new Rect(titlePill.x, titlePill.y - 1f, titlePill.width, titlePill.height), card.Head, head, ComicTheme.Ink);
            GUI.matrix = pillSaved;

            // The number is a red starburst badge in the corner.
            Rect badgeRect = new Rect(panel.xMax - 70f, panel.y - 42f, SkullGap, SkullGap);
            ComicTheme.Starburst(badgeRect, ComicTheme.CatchRed, 3f);
            Rect bp = new Rect(badgeRect.x, badgeRect.y - 2f, badgeRect.width, badgeRect.height);
            UIKit.Outlined(bp, "#" + (tip + 1), badge, Color.white, ComicTheme.Ink, 2f);

            // The tip itself.
            float ty = panel.y + 74f;
            ComicTheme.Label(new Rect(panel.x + pad, ty, inner, bodyH + 8), card.Text, tipText, ComicTheme.Ink);
            ty += bodyH + 18f;

            if (keys)
            {
                float kx = panel.x + pad;
                foreach (string k in card.Keys)
                {
                    float kw = Mathf.Max(58f, ComicTheme.Width(k, ComicTheme.Key) + 30f);
                    ComicTheme.KeyCap(new Rect(kx, ty, kw, 52f), k, false);
                    kx += kw + 14f;
                }
            }

            string hint = step == Step.Ready ? "ANY KEY TO START NOW" : "CLICK OR PRESS A KEY FOR ANOTHER TIP";
            // small is shared with DrawHero, so each user sets the alignment before drawing.
            small.alignment = TextAnchor.MiddleRight;
            ComicTheme.Label(new Rect(panel.x, panel.yMax - 38f, panel.width - 26f, 26f), hint, small, ComicTheme.Muted);

            GUI.matrix = saved;
        }

        void DrawHero(float w, float y)
        {
            if (hero == null) return;
            small.alignment = TextAnchor.MiddleCenter;
            UIKit.Shadow(new Rect(0f, y, w, 26f), "NOW BONKING AS", small, ComicTheme.A(ComicTheme.Paper, 0.7f));
            // The name in the hero's accent colour, with an ink outline and a faint white glow.
            UIKit.Outlined(new Rect(0f, y + 22f, w, heroName.fontSize + 14), hero.Name.ToUpperInvariant(), heroName,
                hero.Accent, ComicTheme.Ink, 4f, new Color(1f, 1f, 1f, 0.35f));

            // Title first, then the quote, set off with a middle dot.
            string line = string.IsNullOrEmpty(hero.Quote)
                ? hero.Title
                : hero.Title + "  ·  " + hero.Quote;
            // Shrinks the shared gagLine style (from 23 down to no less than 15) to fit the width.
            // It is reset below, because the gag line in DrawProgress uses the same style.
            ComicTheme.Fit(gagLine, line, w - 120, 23, 15);
            UIKit.Shadow(new Rect(0f, y + SkullGap, w, 30f), line, gagLine, ComicTheme.A(ComicTheme.Paper, 0.8f));
            gagLine.fontSize = 23;
        }

        void DrawProgress(float w, float now)
        {
            bool ready = readyAt >= 0f;
            // The dots cycle one, two, three at about three steps a second.
            string label = ready ? "READY TO BONK!" : StatusText() + new string('.', 1 + (int)(now * 3f) % 3);

            // "READY TO BONK!" pops in and then pulses gently.
            Matrix4x4 saved = GUI.matrix;
            if (ready)
            {
                float pop = now - readyAt;
                // Starts about 25% larger and decays quickly, with a steady ±3% pulse on top.
                float s = 1f + 0.25f * Mathf.Exp(-pop * 9f) + 0.03f * Mathf.Sin(now * 8f);
                Vector2 mid = new Vector2(w * 0.5f, 632f + 204f);
                GUI.matrix = saved * Matrix4x4.TRS(mid, Quaternion.identity, new Vector3(s, s, 1))
                           * Matrix4x4.Translate(-mid);
            }

            // Width is measured with three dots so the left-aligned text doesn't shift as the dot
            // count changes.
            float tw = ComicTheme.Width(ready ? label : StatusText() + "...", status);
            Rect strip = new Rect((w - tw) * 0.5f, 810f, tw + 40f, 52f);
            status.alignment = ready ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            if (ready) strip = new Rect(0f, 810f, w, 52f);
            UIKit.Outlined(strip, label, status, ready ? ComicTheme.Yellow : ComicTheme.Paper, ComicTheme.Ink, 3f);
            GUI.matrix = saved;

            // A rotating joke line under the status while it loads.
            if (!ready && gags.Count > 0)
            {
                // Each new gag fades in over 0.15 s.
                float a = Mathf.Clamp01((now - gagAt) / 0.15f);
                UIKit.Shadow(new Rect(0f, 862f, w, 30f), gags[gag] + "...", gagLine, ComicTheme.A(ComicTheme.Paper, 0.55f * a));
            }

            for (int i = 0; i < Skulls; i++) DrawSkull(new Vector2(SkullX(i), SkullY), i, now);

            // While loading the bat follows the skulls; once ready it rests past the last one, rocking.
            if (!ready) DrawBat(new Vector2(batX + 78f, 1007f), BatAngle(now));
            else        DrawBat(new Vector2(SkullX(Skulls - 1) + 92f, 1011f), 24f + 4f * Mathf.Sin(now * 3f));
        }

        string StatusText() => step switch
        {
            Step.Level      => "BUILDING " + place,
            Step.Navigation => "TEACHING THE HORDE WHERE YOU LIVE",
            Step.Loot       => "HIDING CHESTS IN INCONVENIENT PLACES",
            _               => "SHARPENING THE NAILS",
        };

        // A skull drawn out of shapes: a dome, a jaw with its teeth, two sunken eyes
        // with a hot dot in each, and on a hit a crack down it and a word stamped over the top.
        void DrawSkull(Vector2 c, int i, float now)
        {
            float at = bonkedAt[i];
            bool hit = at >= 0f;
            float age = hit ? now - at : 0f;

            // A turning burst behind a freshly hit skull.
            if (hit && age < ReadyBeat)
            {
                // The burst and the stamped word both run for ReadyBeat after a hit, which is the
                // same span the ready hold waits.
                float t = age / ReadyBeat;
                float ease = 1f - t * t;
                float size = SkullSize * (1.5f + 1.3f * Mathf.Sqrt(t));
                Matrix4x4 saved = GUI.matrix;
                GUI.matrix = saved * CollectorCards.Turn(age * 120f + i * 23f, c);
                Rect starRect = new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size);
                ComicTheme.Tex(CollectorCards.Inset(starRect, -3f), ComicTheme.StarburstTex, ComicTheme.A(ComicTheme.Ink, ease));
                ComicTheme.Tex(starRect, ComicTheme.StarburstTex, ComicTheme.A(ComicTheme.Yellow, ease));
                GUI.matrix = saved;
            }

            // Squashes on a hit and recovers; otherwise it bobs.
            float sy = hit ? 1f - 0.4f * Mathf.Exp(-age * 14f) : 1f;
            // After a hit the bob is replaced by a settle down to a 6 px offset over about 1/6 s.
            float shake = hit ? 6f * Mathf.Clamp01(age * 6f) : Mathf.Sin(now * 4f + i * 0.9f) * 2.5f;
            Vector3 pivotPos = new Vector3(c.x, c.y + SkullSize * 0.45f, 0);
            Matrix4x4 saved2 = GUI.matrix;
            GUI.matrix = saved2
                * Matrix4x4.Translate(new Vector3(0, shake, 0))
                * Matrix4x4.TRS(pivotPos, Quaternion.identity,
                    new Vector3(1f + (1f - sy) * 0.6f, sy, 1f))
                * Matrix4x4.Translate(-pivotPos);

            Color face = hit ? ComicTheme.PaperShadow : ComicTheme.Paper;

            // The jaw: a card hinged just under the dome.
            ComicTheme.Plate(new Rect(c.x - SkullSize * 0.25f, c.y + SkullSize * 0.1f, SkullSize * 0.5f, SkullSize * 0.32f), face, 3f);
            for (int t = 1; t < 4; t++)   // three lines between four teeth
                UIKit.Fill(new Rect(c.x - SkullSize * 0.25f + t * SkullSize * 0.125f - 1.25f,
                             c.y + SkullSize * 0.26f, 2.5f, SkullSize * 0.16f), ComicTheme.Ink);

            // The cranium.
            ComicTheme.InkDisc(new Vector2(c.x, c.y - SkullSize * 0.06f), SkullSize * 0.42f, face, 3f);

            // Eyes: a cross once it's been bonked, otherwise sockets with a hot dot in them.
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                Vector2 e = new Vector2(c.x + sgn * SkullSize * 0.15f, c.y - SkullSize * 0.02f);
                if (hit)
                {
                    float rr = SkullSize * 0.08f;
                    ComicTheme.Line(e + new Vector2(-rr, -rr), e + new Vector2(rr, rr), ComicTheme.Ink, 3.5f);
                    ComicTheme.Line(e + new Vector2(-rr, rr), e + new Vector2(rr, -rr), ComicTheme.Ink, 3.5f);
                }
                else
                {
                    ComicTheme.Disc(e, SkullSize * 0.11f, ComicTheme.Ink);
                    ComicTheme.Disc(e, SkullSize * 0.045f, new Color(1f, 0.25f, 0.15f, 0.75f + 0.25f * Mathf.Sin(now * 6f + i)));
                }
            }

            // A nose hole.
            ComicTheme.Disc(new Vector2(c.x, c.y + SkullSize * 0.11f), SkullSize * 0.045f, ComicTheme.Ink);

            // The crack the bat puts in it.
            if (hit)
            {
                Vector2 p1 = new Vector2(c.x + SkullSize * 0.06f, c.y - SkullSize * 0.46f);
                Vector2 p2 = new Vector2(c.x - SkullSize * 0.05f, c.y - SkullSize * 0.3f);
                ComicTheme.Line(p1, p2, ComicTheme.Ink, 3f);
                ComicTheme.Line(p2, new Vector2(c.x + SkullSize * 0.07f, c.y - SkullSize * 0.18f), ComicTheme.Ink, 3f);
            }

            GUI.matrix = saved2;

            // The bonk word, stamped in red, rising as it fades.
            if (hit && age < ReadyBeat)
            {
                float t = age / ReadyBeat;
                // Odd skulls stamp their word 10 px higher, so words on neighbouring skulls don't
                // overlap.
                UIKit.Outlined(new Rect(c.x - 80f, c.y - SkullSize * 1.05f - 34f * t - (i % 2) * 10f, 160f, 40f),
                    Bonks[i % Bonks.Length], badge,
                    ComicTheme.A(ComicTheme.CatchRed, 1 - t * t), ComicTheme.A(ComicTheme.Ink, 1 - t * t), 2.5f);
            }
        }

        // The bat's angle: back for the wind-up, forward through the hit, eased into the follow-through.
        float BatAngle(float now)
        {
            float a = now - swingAt;
            if (a < Impact)
            {
                float t = a / Impact;
                // The wind-up spans Impact seconds, from +30° to −58° with a t² ease, so the bat
                // is fastest when UpdateBat registers the hit.
                return Mathf.Lerp(30f, -58f, t * t);
            }
            if (a < Impact + 0.05f) return -58f;
            if (a < Impact + 0.05f + 0.25f)
            {
                // The bat stays where it lands for a beat, then eases back toward rest
                // rather than snapping there.
                float t = (a - Impact - 0.05f) / 0.25f;
                return Mathf.Lerp(-58f, 30f, 1f - (1f - t) * (1f - t));
            }
            // At rest the bat rocks ±5° about 30°. This is also where it sits between swings.
            return 30f + Mathf.Sin(now * 3.2f) * 5f;
        }

        // The bat, with its end at pivot: two wooden boards, six nails, a red rivet
        // and a dark grip with pale wrap lines.
        static void DrawBat(Vector2 pivot, float angle)
        {
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = saved * CollectorCards.Turn(angle, pivot);
            float ox = pivot.x, oy = pivot.y;

            // The head: two boards, a rivet where they meet.
            ComicTheme.Plate(new Rect(ox - 12f, oy - 122f, 24f, 46f), Wood, 2.5f);
            ComicTheme.Plate(new Rect(ox - 9f, oy - 82f, 18f, 36f), Wood, 2.5f);
            ComicTheme.Disc(new Vector2(ox + 3f, oy - SkullGap), 4.5f, ComicTheme.CatchRed);

            for (int i = 0; i < 3; i++)
            {
                float ny = oy - 114f + i * 15;
                Nail(new Vector2(ox - 11f, ny), new Vector2(ox - 22f, ny - 5f));
                Nail(new Vector2(ox + 11f, ny + 7f), new Vector2(ox + 22f, ny + 2f));
            }

            // The handle and its knob.
            ComicTheme.Plate(new Rect(ox - 6f, oy - 50f, 12f, 48f), Grip, 2.5f);
            for (int i = 0; i < 3; i++)   // wrap lines
                UIKit.Fill(new Rect(ox - 4f, oy - 42f + i * 13, 8f, 2f), new Color(1, 1, 1, 0.18f));
            ComicTheme.Plate(new Rect(ox - 9f, oy - 5f, 18f, 9f), Grip, 2.5f);

            GUI.matrix = saved;
        }

        static void Nail(Vector2 a, Vector2 b) { ComicTheme.Line(a, b, ComicTheme.Ink, 5f); ComicTheme.Line(a, b, Steel, 2.2f); }

        readonly struct Tip
        {
            public readonly string Head;
            public readonly string Text;
            public readonly string[] Keys;

            public Tip(string head, string text, params string[] keys)
            {
                Head = head;
                Text = text;
                Keys = keys;
            }
        }
    }
}
