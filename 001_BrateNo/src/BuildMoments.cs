using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A named build COMPLETES -- the heavier promise beside the engine's momentary
    /// wow. <see cref="BuildCelebrations"/> gives the completion the ceremony it is owed: the card,
    /// the freeze FRAME and its ease back, the cast, and then its OWN payoff -- choreographed
    /// words, figures, vehicles and colour stamping the moment while time holds near a dead stop.
    ///
    /// Completions still queued when a moment begins join it as named risers.
    /// </summary>
    public class BuildMoments : MonoBehaviour
    {
        // -- moment ----------------------------------------------------------
        // Timed as a SECOND, not a flicker: 4.6s in which the payoff may run all the way out.
        const float Length = 4.60f;   // total, excluding queued risers
        const float Climax = 2.50f;   // the act lands -- the freeze FRAME opens
        const float Freeze = 0.03f;   // 3% time at the frame: a paused world in motion, not stopped
        const float FreezeIn = 0.30f; // quick ease INTO the frame
        const float HoldAfter = 0.80f;// then the frame HOLDS past the numbers before easing back
        const float WipeRadius = 12f; // smalls inside die
        const float BlastRadius = 20f;// big enough to BE a wave now -- it has travelled off camera by the time it lands
        const float SmallShare = 0.90f, EliteShare = 0.40f, BossShare = 0.10f;

        /// <summary>While true the run holds: time scale drops to a near-stop AND gameplay's own pause
        /// check reads this, so anything keyed off <c>Time.deltaTime</c> stops too.</summary>
        static bool holding;
        public static bool Holding => holding;

        /// <summary>True only once the cast has landed: the balance stage is CLEAR and the cast may
        /// show through. Reset BEFORE <see cref="holding"/>, which stays true until the moment ends.</summary>
        static bool cinematic;
        /// <summary>
        /// Cinematic also needs a live, playing GameManager, so it reads false on menus or after
        /// the run ends even if the flag was left set.
        /// </summary>
        public static bool Cinematic => cinematic && GameManager.Instance != null && GameManager.Instance.IsPlaying;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            holding = cinematic = false;
        }

        /// <summary>The accent for a build riser -- the element it chose, else the character's own.</summary>
        public static Color Accent(Recipe r, CharacterKit kit)
        {
            switch (r.Element)
            {
                case Element.Fire:   return StatusTuning.BurnColor;
                case Element.Shock:  return StatusTuning.ShockColor;
                case Element.Holy:   return StatusTuning.HolyColor;
                case Element.Steel:  return new Color(1f, 0.42f, 0.40f);
                default: return kit != null && kit.Definition != null ? kit.Definition.Accent : new Color(1f, 0.85f, 0.35f);
            }
        }

        public static BuildMoments Instance { get; private set; }
        public bool Playing => playing;

        const float AfterShield = 2f; // the micro-reward for fixing the move

        /// <summary>The run's newest completion, for a peripheral trace that stays after the moment
        /// ends. Returns false until one has been seen this run.</summary>
        public static bool TryHeadline(out string name, out Color color)
        {
            name = null; color = default;
            var inst = Instance;
            if (inst == null) return false;
            inst.CheckHead();
            if (inst.headName == null) return false;
            name = inst.headName;
            color = inst.headColor;
            return true;
        }

        struct Moment
        {
            public string Id;
            public string Title;
            public string Kind;
            public string Line;
            public string[] Capstones;
            public Color Color;
            public Element Element;
        }

        readonly Queue<Moment> queue = new Queue<Moment>();
        readonly HashSet<string> celebrated = new HashSet<string>();
        bool playing, seeded;
        float age, beatIn, flash;
        Color flashColor = Color.white;
        Moment current;
        BuildBanner.Card card;
        BuildCelebrations.Show show;          // the WHOLE staging, factored out
        readonly List<BuildBanner.Word> words = new List<BuildBanner.Word>();
        Player player;
        BuildLedger ledger;
        CharacterKit kit;

        /// <summary>The run's NEWEST completion -- "your latest build" on the peripheral trace.</summary>
        string headId, headName;
        Color headColor;

        /// <summary>If the latest completion is gone, the newest one still held IS the latest. Walked
        /// lazily in <see cref="TryHeadline"/> rather than threaded through the ledger, which is shared
        /// with the character's own completions and must not grow a per-purpose hook.</summary>
        void CheckHead()
        {
            // Perk heads are never cleared here because the ledger only lists recipes. A perk id
            // would never be found and would be wiped at once.
            if (headId == null || ledger == null || headId.StartsWith("perk:")) return;
            var active = ledger.Active;
            for (int i = 0; i < active.Count; i++) if (active[i].Id == headId) return;
            headId = headName = null;
            if (active.Count > 0)
            {
                // The last entry in Active is taken as the newest still held.
                var r = active[active.Count - 1];
                SetHead(r.Id, r.Name, Accent(r, kit));
            }
        }
        void SetHead(string id, string name, Color color) { headId = id; headName = name; headColor = color; }

        void Awake()
        {
            Instance = this;
            player = GetComponent<Player>();
        }

        void Start()
        {
            ledger = GetComponent<BuildLedger>();
            kit = player != null ? player.Kit : null;
            if (ledger != null)
                ledger.RecipeChanged += OnRecipe;
            if (kit != null) kit.PerkAdded += OnPerk;
        }

        void OnDestroy()
        {
            // Time is global. If the run restarts mid-moment, leak the freeze and every later
            // run starts paused. Restore it.
            if (playing) Finish();
            if (Instance == this) Instance = null;
            if (ledger != null) ledger.RecipeChanged -= OnRecipe;
            if (kit != null) kit.PerkAdded -= OnPerk;
        }

        /// <summary>Recipes active at game start -- the one seeded at the kit screen. They pay their
        /// name-row once, up front, without a duplicate moment: this is the character you EARNED that
        /// way, and you already saw it announced when you chose it.</summary>
        void Seed()
        {
            seeded = true;
            if (ledger == null) return;
            foreach (var r in ledger.Active)
            {
                celebrated.Add(r.Id);
                SetHead(r.Id, r.Name, Accent(r, kit));
            }
        }

        void OnRecipe(Recipe r, bool on)
        {
            // Add fails on a repeat id, so each recipe is celebrated at most once per run. Turning
            // a recipe off and back on raises no second moment.
            if (!on || !seeded || !celebrated.Add(r.Id)) return;
            var c = Accent(r, kit);
            // The headline trace updates whether or not the moment plays -- the motionless run
            // carries the completion too, on something that stays.
            SetHead(r.Id, r.Name, c);
            if (BotInput.Active && !BotInput.ShowMoments) return; // no time to gawk mid-run
            if (RunFastForward.Busy) return;
            queue.Enqueue(new Moment
            {
                Id = r.Id, Title = r.Name, Kind = "NAMED BUILD COMPLETE!",
                Line = r.Behavior, Color = c, Element = r.Element,
                Capstones = Capstones(r)
            });
        }

        void OnPerk(string id)
        {
            if (!seeded || kit == null || kit.Definition == null) return;
            PerkDefinition perk = null;
            foreach (var p in kit.Definition.Perks) if (p.Id == id) perk = p;
            // Almost every perk is +20% of something; only an EFFECT SWAP earns a moment --
            // the same bar §4.18 uses for KEYS ("makes a move happen").
            if (perk == null || !perk.Transformation || !celebrated.Add("perk:" + id)) return;
            var c = kit.Definition.Accent;
            SetHead("perk:" + id, perk.Name, c);
            if (BotInput.Active && !BotInput.ShowMoments) return;
            if (RunFastForward.Busy) return;
            queue.Enqueue(new Moment
            {
                Id = "perk:" + id, Title = perk.Name, Kind = "SIGNATURE BUILD!",
                Line = perk.Description, Color = c, Element = Element.None
            });
        }

        /// <summary>The banner's capstone names, as separate strings; the banner joins them
        /// into one line at display.</summary>
        static string[] Capstones(Recipe r)
        {
            var list = new List<string>(2);
            if (r.Template != Capstone.None) list.Add(CapstoneName(r.Template));
            if (r.Template2 != Capstone.None) list.Add(CapstoneName(r.Template2));
            return list.ToArray();
        }
        /// <summary>
        /// EchoCast gets an explicit hyphenated name; other capstones use their enum name
        /// upper-cased.
        /// </summary>
        static string CapstoneName(Capstone c) => c == Capstone.EchoCast ? "ECHO-CAST" : c.ToString().ToUpperInvariant();

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || player == null) return;
            // Seeding waits 0.5s of run time so recipes already active from the kit screen go into
            // celebrated without queuing a moment. Completions that arrive before then are dropped
            // by OnRecipe.
            if (!seeded && gm.RunTime >= 0.5f) Seed();
            if (!gm.IsPlaying) return;
            if (!playing)
            {
                AfterBeat();
                if (queue.Count == 0) return;
                Begin();
            }

            // Age runs on unscaled time because the moment itself drives timeScale down to 3%. The
            // 0.05s cap keeps a hitch frame from skipping several beats at once.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            age += dt;
            // In co-op, time scale is left alone and only the staging plays, because other players
            // share the clock.
            if (!Coop.Active) Time.timeScale = TimeScaleAt(age);
            player.Health.Shield(AfterShield); // keeps the player safe while the moment plays

            // The show reports its own climax; without a show the climax fires when the
            // moment's age crosses it.
            bool climax = false;
            if (show != null)
            {
                // A throwing show is logged, ended and dropped so the moment still runs to Finish.
                // Without that, time would stay frozen and the run would be held.
                try { climax = show.Tick(age, dt); }
                catch (System.Exception e) { Debug.LogException(e); show.End(); show = null; }
            }
            // Fallback climax for when there is no show or the show threw: fires on the single
            // frame where age crosses Climax, so it lands exactly once even with uneven frame
            // steps.
            if (show == null && !climax && age >= Climax && age - dt < Climax) climax = true;
            if (climax) ClimaxHit();

            // The show flashes through the stage while live; peel the request off it so it
            // composites EXACTLY once (the stage keeps it as its display readout).
            if (show != null && show.Stage.Flash > 0f)
            {
                // The colour follows whichever request is brightest, so a weaker flash cannot
                // recolour one that is still fading.
                if (show.Stage.Flash >= flash) flashColor = show.Stage.FlashColor;
                flash = Mathf.Max(flash, show.Stage.Flash);
                // Zeroing the stage's request here means one flash is folded in once; the local
                // flash then decays at 4 per second, so a full flash of 1 fades out in 0.25s.
                show.Stage.Flash = 0f;
            }
            flash = Mathf.Max(0f, flash - dt * 4f);
            Shot();
            // Holding ends at 4.35s, ahead of Length (4.6s), so gameplay resumes while the ease
            // back is finishing. Cinematic closes even earlier, at 4.30s, matching the order
            // stated on its field.
            holding = age < 4.35f;
            cinematic = age > 0.10f && age < 4.30f; // CLEAR AUDIENCE spans the whole stage: cast, words, burst, heart
            if (age >= Length) Finish();
        }

        /// <summary>AFTER-BEAT: while a shield stands outside a moment, a ring pulse at the
        /// player's feet marks it.</summary>
        void AfterBeat()
        {
            float left = player.Health.ShieldLeft;
            if (left <= 0f) return;
            beatIn -= Time.deltaTime;
            if (beatIn > 0f) return;
            // While more than 0.6s of shield is left, the ring pulses every 0.3s; after that it
            // pulses every 0.12s.
            beatIn = left > 0.6f ? FreezeIn : 0.12f; // a whisper reads as a stutter -- don't bother
            // This uses the colour of the last moment played, since AfterBeat only runs between
            // moments.
            Fx.Ring(player.Position + Vector3.down * 0.85f, current.Color, 0.7f, 18, 0.22f);
        }

        static float S(float a, float b, float x) => BuildCelebrations.CelebrationStage.S(a, b, x);
        /// <summary>Time at a moment's age. A real FREEZE held long enough to READ the cast -- the
        /// card, the build, the boom each get a beat of still air before the world comes back.</summary>
        static float TimeScaleAt(float t)
        {
            // ease INTO the FRAME (fast, just long enough not to pop), then HOLD past the numbers
            if (t < FreezeIn) { float u = t / FreezeIn; return Mathf.Lerp(1f, Freeze, 1f - (1f - u) * (1f - u)); }
            // HoldAfter + 2.5 = 3.3s. The world stays at 3% speed from 0.3s to 3.3s.
            if (t < HoldAfter + 2.5f) return Freeze; // 3.3s -- the numbers and the flourish all land in here
            // From 3.3s to 4.5s the scale returns to 1 along the squared smooth step. Past 4.5s it
            // is full speed, before Finish at 4.6s.
            return Mathf.Lerp(Freeze, 1f, S(HoldAfter + 2.5f, 4.5f, t) * S(HoldAfter + 2.5f, 4.5f, t)); // ease back OUT
        }

        void Begin()
        {
            current = queue.Dequeue();
            var risers = new List<string>();
            while (queue.Count > 0) risers.Add(queue.Dequeue().Title.ToUpperInvariant());
            if (risers.Count > 0) current.Kind += "  ·  ALSO " + string.Join(", ", risers);
            playing = true; age = 0f; beatIn = 0f; flash = 0f; words.Clear();
            holding = true;
            // A 2s shield is reapplied every frame from Update, so it outlasts the moment by 2s;
            // AfterBeat then pulses while it remains.
            player.Health.Shield(AfterShield); // the beats are safe beats

            var def = kit != null ? kit.Definition : null;
            card = new BuildBanner.Card
            {
                Title = current.Title.ToUpperInvariant(), Kind = current.Kind, Line = current.Line,
                Capstones = current.Capstones, // the banner builds these into ONE line at display
                Hero = def != null && !string.IsNullOrEmpty(def.Name) ? def.Name.ToUpperInvariant() : null,
                Color = current.Color, Element = current.Element,
                Skin = UpgradeCards.SkinOf(def != null ? def.Id : null)
            };
            // A failed show build leaves show null, and the moment falls back to the timed climax
            // and the default camera.
            try { show = new BuildCelebrations.Show(BuildCelebrations.For(current.Id, current.Element), player, current.Color, Say); }
            catch (System.Exception e) { Debug.LogException(e); show = null; }
            ThirdPersonCamera.Shake(0.20f);

            // The STING -- a two-note swell under the card that names what just took.
            Sfx.Play(SfxId.Whoosh, 0.55f, 0.70f, 0f);
            switch (current.Element)
            {
                case Element.Fire:  Sfx.Play(SfxId.StingFire, 0.9f); break;
                case Element.Shock: Sfx.Play(SfxId.StingShock, 0.8f); break;
                case Element.Holy:  Sfx.Play(SfxId.StingHoly, 0.9f); break;
                case Element.Steel: Sfx.Play(SfxId.StingSteel, 0.85f); break;
                default: Sfx.Play(SfxId.BuildSting, 0.7f, 0.75f); break;
            }
        }

        void Say(string text, Vector3 at, bool big)
        {
            words.Add(new BuildBanner.Word { Text = text, At = at, Born = age, Big = big, Tilt = Random.Range(-9f, 9f) });
        }


        /// <summary>The payoff proper: smalls die, elites and bosses take a share of their health.
        /// Its own hit stack -- it is the project's biggest/loudest beat, independent of whatever
        /// combat just happened.</summary>
        void ClimaxHit()
        {
            Explode();
            ThirdPersonCamera.Shake(0.65f);
            Sfx.Play(SfxId.FireballBoom, 1.00f, 0.62f); // the heavy boom, LOW
            Sfx.Play(SfxId.Thud, 0.9f, 0.55f);
            // The heavier element universals add their OWN weight on top of the explosion.
            foreach (var w in show != null && show.Spec.Boom != null ? show.Spec.Boom : BuildCelebrations.BoomFor(current.Element)) Sfx.Play(w, 0.85f, 1.0f, 0.04f);
            Sfx.Play(SfxId.CardLegendary, 0.6f, 1.0f);
        }

        void Shot()
        {
            bool reduced = GameSettings.ReducedMotion;
            var sp = show != null ? show.Spec : null;
            // "the world swings INTO the payoff/OUT of it": the first half arcs from the
            // show's opening angle to its close, then the camera eases back.
            float weight = S(0f, 0.55f, age) * (1f - S(3.85f, 4.50f, age));
            // The shot drifts from the show's own opening angle to its end angle as the cast plays.
            float camFrom = sp != null ? sp.CamFrom : -30f, camTo = sp != null ? sp.CamTo : 30f;
            // Under reduced motion the camera holds at the midpoint angle instead of sweeping;
            // with the default angles that is 0°.
            float ang = reduced ? 0.5f * (camFrom + camTo) : Mathf.Lerp(camFrom, camTo, S(0.20f, 4.10f, age));
            float rise = show != null ? show.Lift : 0f;
            // PUSH IN as a power aura grows. The target rides UP into the power itself once it
            // rises past the player, so the framed PERSON stays in view while the aura gets its
            // full reveal.
            float up = Mathf.Clamp01(rise / 3.5f);
            float height = Mathf.Lerp(9f, -3f, up);
            float dist = Mathf.Lerp(6.6f, 5.3f, S(0.30f, Climax, age)) + 0.7f * S(2.7f, 4.0f, age);
            // A brief push in around the climax, skipped under reduced motion.
            if (!reduced)
            {
                // A 0.18s parabolic push of up to 0.9 units, centred on 2.55s, just after the 2.5s
                // climax.
                float glance = Mathf.Abs(age - 2.55f) / 0.18f;
                if (glance < 1f) dist -= 0.9f * (1f - glance * glance);
            }
            ThirdPersonCamera.Cinematic(weight, ang, height, dist, rise * 0.85f);
        }

        void Finish()
        {
            playing = false; holding = false; cinematic = false;
            if (!Coop.Active) Time.timeScale = 1f;
            if (show != null) { try { show.End(); } catch (System.Exception e) { Debug.LogException(e); } show = null; }
            words.Clear();
        }

        void Explode()
        {
            var c = player.Position;
            var list = AreaHits.Rent();
            EnemyRegistry.Query(c, BlastRadius, list, true);
            int pops = 0;
            using (ElementContext.Clear()) // no proc re-entrancy inside an effect
            {
                foreach (var e in list)
                {
                    // Dormant, puppet and zero-speed enemies are left out of the blast entirely.
                    if (e == null || !e.IsAlive || e.Dormant || e.IsPuppet || e.Definition.speed <= 0f) continue;
                    Vector3 to = e.Position - c; to.y = 0f;
                    float dist = to.magnitude;
                    Vector3 outward = dist > 0.01f ? to / dist : Vector3.forward;
                    // Bosses, elites and marked enemies never die outright here. Anything outside
                    // WipeRadius takes the scaled-damage branch.
                    bool special = e.IsBoss || e.IsElite || e.IsMarked; // ONLY true smalls die -- the "Power" of the run doesn't evaporate
                    if (!special && dist <= WipeRadius)
                    {
                        // Popups are capped at 24 per blast so a large wipe does not flood the
                        // screen.
                        if (pops++ < 24) DamagePopups.SpawnDamage(e.Position + Vector3.up * e.HalfHeight, e.Health, true);
                        e.Obliterate(outward * 14f);
                    }
                    else
                    {
                        // It is a WAVE, not a wall: damage falls with distance, a bloom plays, and
                        // only the smalls die to it. Elites and bosses take the force and a wound.
                        float f = Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(WipeRadius, BlastRadius, dist));
                        float share = e.IsBoss ? BossShare : special ? EliteShare : SmallShare;
                        e.TakeDamage(e.MaxHealth * share * f, true, outward * (e.IsBoss ? 6f : 14f), EquipmentDamage.Other);
                        // The push is only applied to enemies that survive. Bosses are pushed by
                        // WipeRadius (12) rather than 24.
                        if (e.IsAlive) e.Push(outward * (e.IsBoss ? WipeRadius : 24f));
                    }
                }
            }
            AreaHits.Return(list);
        }


        void OnGUI()
        {
            var gm = GameManager.Instance;
            if (!playing || gm == null || !gm.IsPlaying) return;
            GUI.depth = -5;
            float s = UIKit.Begin();
            const float W = 1080f;
            Camera cam = Camera.main;
            Vector2? chest = null;
            if (cam != null && show != null)
            {
                var p = cam.WorldToScreenPoint(show.Stage.Chest);
                // Points behind the camera (z ≤ 0) leave chest null. The y value is flipped into
                // GUI space and divided by UIKit.Scale.
                if (p.z > 0f) chest = new Vector2(p.x / UIKit.Scale, (Screen.height - p.y) / UIKit.Scale);
            }
            BuildBanner.Draw(card, age, Climax, Length, s, W, chest, flash, flashColor, words, cam);
        }
    }

    /// <summary>
    /// The permanent vocabulary: the ACHIEVED layer (elements, pairs, fusion, doctrine,
    /// named builds), plus the builds that are close.
    /// </summary>
    public static class BuildSummary
    {
        /// <summary>The peripheral trace's full text: achieved names only.</summary>
        public static string ActiveLine(BuildLedger ledger)
        {
            if (ledger == null || ledger.Active.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var r in ledger.Active)
            {
                if (sb.Length > 0) sb.Append("  ·  ");
                sb.Append(r.Name.ToUpperInvariant());
            }
            return sb.ToString();
        }

        /// <summary>The lattice detail (Grimoire/paused, or the paragon menu's abbreviated call).</summary>
        public static string Full(BuildLedger ledger, bool showClose = true)
        {
            var sb = new System.Text.StringBuilder();
            // The null check comes after the builder is allocated; a null ledger returns an empty
            // string.
            if (ledger == null) return "";
            // Achieved elements on every surface: paused, the scene's trace, the paragon menu.
            sb.Append("<b>ELEMENTS</b>  ");
            foreach (var t in Elements) sb.Append("<color=#").Append(UnityEngine.ColorUtility.ToHtmlStringRGB(TagColor(t))).Append('>').Append(TagTable.Name(t)).Append(' ').Append(ledger.Count(t)).Append("</color>   ");
            sb.Append('\n');
            sb.Append("<size=16>").Append(Attunement.Describe()).Append("</size>\n");
            // Shared pairings -- the achieved layer of the cross-table rules (§4.24).
            string shared = SharedPairs.Describe();
            if (shared.Length > 0) sb.Append("<size=16>").Append(shared).Append("</size>\n");
            // Fusion + Doctrine -- the achieved layer of the dormant archive (§5 / §6.3).
            var fusion = FusionHost.Instance;
            if (fusion != null) { string fa = fusion.Describe(); if (fa.Length > 0) sb.Append("<size=16>").Append(fa).Append("</size>\n"); }
            var doctrine = DoctrineHost.Instance;
            if (doctrine != null && doctrine.Form != null) sb.Append("<size=16>Doctrine: <b>").Append(doctrine.Form.Name).Append("</b> <color=#aaaaaa>(").Append(doctrine.Form.Flag).Append(")</color></size>\n");
            if (ledger.Active.Count == 0) sb.Append("<color=#aaaaaa>No named build yet.</color>\n");
            foreach (var r in ledger.Active)
            {
                sb.Append("<color=#ffd75a><b>").Append(r.Name.ToUpperInvariant()).Append("</b></color>\n");
                sb.Append("<size=16>").Append(Recipes.Describe(r.Template));
                if (r.Template2 != Capstone.None) sb.Append(" + ").Append(Recipes.Describe(r.Template2));
                sb.Append("\n<color=#ff9a8a>Cost: ").Append(r.Cost).Append("</color>");
                // §4.24: Cyberpunk Chrome -- the chosen character's reading of its own element.
                if (r.Id == "shared.cyberpunk")
                {
                    string cy = Recipes.CyberpunkExpression(ledger.Character);
                    if (cy.Length > 0) sb.Append("\n<color=#9fd8ff>").Append(cy).Append("</color>");
                }
                sb.Append("</size>\n");
            }
            if (!showClose) return sb.ToString();
            bool any = false;
            for (int i = 0; i < ledger.Recipes.Count; i++)
            {
                Recipe r = ledger.Recipes[i];
                // "Close" means one or two requirements short. Recipes that are already met or are
                // further off are not listed.
                int missing = r.RequirementCount - ledger.MetCount(i);
                if (missing > 0 && missing <= 2)
                {
                    if (!any) { sb.Append("<size=16><color=#aaaaaa>Close: "); any = true; } else sb.Append(", ");
                    sb.Append(r.Name).Append(" (").Append(ledger.MetCount(i)).Append('/').Append(r.RequirementCount).Append(')');
                }
            }
            if (any) sb.Append("</color></size>\n");
            return sb.ToString();
        }

        static readonly BuildTag[] Elements = { BuildTag.Fire, BuildTag.Shock, BuildTag.Holy, BuildTag.Steel };
        static UnityEngine.Color TagColor(BuildTag t) => t switch
        {
            BuildTag.Fire => StatusTuning.BurnColor, BuildTag.Shock => StatusTuning.ShockColor,
            BuildTag.Holy => StatusTuning.HolyColor, _ => new UnityEngine.Color(0.85f, 0.88f, 0.95f)
        };
    }

    /// <summary>
    /// One cell CLAIMED by a completion: who is weaponized while it's claimed (the pointed
    /// 1-2-3 of §4.21, the form lent of §4.14, or none), and what THEY need to have
    /// already completed to be eligible (§4.22, §4.24).
    /// </summary>
    public readonly struct KeptCell
    {
        public readonly string Character;
        public readonly string Perk;
        public readonly Element Weapon;
        public readonly CellRequirement Requires;
        public KeptCell(string character, string perk, Element weapon, CellRequirement requires = CellRequirement.None)
        { Character = character; Perk = perk; Weapon = weapon; Requires = requires; }
    }
}
