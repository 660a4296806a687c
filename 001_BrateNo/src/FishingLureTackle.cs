/*
 * Dresses the fishing lure in fire, zap, holy and hook upgrades and plays their effects at each
 * step of a cast. Dress runs once per cast: it stores the four levels, builds the extra objects
 * the first time any level is nonzero, and swaps the line, glow and hook materials. After that the
 * lure's Update drives everything else. Held delays flight and fires Released once, landing calls
 * Landed, and UpdateLooks runs the soak tells, the eels, gang-hook placement and the eel pulse
 * each frame. The reel loop calls ReelLooks and HitLooks. Effect bursts run inside AttackFx
 * scopes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The fishing lure's rigging looks. Fire, zap, holy and hook upgrades dress the line,
    /// the bobber and the hook, and play their effects on release, landing, soaking,
    /// reeling and hits.
    /// </summary>
    public partial class FishingLure
    {
        // ----- Tackle looks -----
        private const float BaseLineWidth = 0.025f;
        /// <summary>
        /// Added to the tip position in HoldPoint, so a held lure sits 0.15 units under the rod
        /// tip.
        /// </summary>
        private const float HoldDrop = 0.15f;        // carried reel hangs this far below the tip

        /// <summary>
        /// Raw upgrade levels from the last Dress. Zero means that rigging is absent, and the
        /// matching *Tier properties turn each level into a visual tier.
        /// </summary>
        private int fireLevel, zapLevel, holyLevel, hookLevel;
        /// <summary>
        /// Counted down in Held only while the lure is still unreleased. Cast sets it, so a value
        /// of zero skips the wait entirely.
        /// </summary>
        private float hold;                          // seconds left carried in hand out of a Pocket Cast
        /// <summary>
        /// Cleared by Cast and set by Held, so Released plays exactly once per cast even though
        /// Held runs every Flying frame.
        /// </summary>
        private bool released;
        /// <summary>
        /// Stays true once BuildLooks has run. Later casts reuse the same objects instead of
        /// building new ones.
        /// </summary>
        private bool looksBuilt;
        /// <summary>
        /// Handed to every TackleLooks.BuildHook call, so Dress can give whatever renderers it
        /// holds one steel material in a single pass. Null entries are skipped there.
        /// </summary>
        private readonly List<Renderer> metalParts = new List<Renderer>(64);

        private RopeFire fire;                       // the line and bobber burn
        /// <summary>
        /// Captured in BuildLooks before Dress ever swaps them, so the else branches can put the
        /// stock look back.
        /// </summary>
        private Material baseLine, baseGlow;         // the rod's own materials, restored on un-dress
        private Renderer glowRenderer;

        private GameObject baseHook;                 // the stock hook, hidden by the barbed one
        private Transform jHook;
        private Transform[] prongs;
        /// <summary>
        /// Parented to the lure root rather than to the hook, so PlaceGang can set their world pose
        /// along the line.
        /// </summary>
        private Transform[] gang;                    // gang hooks spread along the line
        /// <summary>
        /// Cleared by Cast. The reel adds each fish it strikes here, and Add returning false is
        /// what stops a second strike on the same fish.
        /// </summary>
        private readonly HashSet<Enemy> reeled = new HashSet<Enemy>();  // per reel, like gathered
        private TackleHalo halo;                     // holy rings on the water
        private TrailRenderer trail;                 // the holy trail behind the cast
        private LureEels eels;

        /// <summary>
        /// The puffs and motes fields add up fractional spawn counts over time. Crackle, scorch,
        /// wake, glint and ringTimer count down to the next effect. SlashReady and zapReady hold
        /// Time.time deadlines. Pulse falls from 1 to 0 over one eel bite.
        /// </summary>
        private float crackle, puffs, motes, wake, scorch, slashReady, zapReady, glint, ringTimer, pulse;

        /// <summary>Heat riding this lure: set by Stoke, cleared by BoilOff and by a fresh
        /// Dress.</summary>
        public int Heat { get; private set; }

        /// <summary>Reset by each cast. While WetSpent is set, the soaking lure only counts fish
        /// without wetting them.</summary>
        public bool Steamed, WetSpent;

        /// <summary>Chance and share of the Live Wire's backlash on its caster.</summary>
        public const float LiveWireSelfChance = .15f, LiveWireSelfShare = .015f;

        /// <summary>
        /// True if any of the four levels is above zero. Every effect method bails out when this is
        /// false.
        /// </summary>
        private bool Dressed => fireLevel > 0 || zapLevel > 0 || holyLevel > 0 || hookLevel > 0;
        private int FireTier => TackleLooks.Tier(fireLevel);
        private int ZapTier => TackleLooks.Tier(zapLevel);
        private int HolyTier => TackleLooks.Tier(holyLevel);
        private int HookTier => TackleLooks.Tier(hookLevel);

        /// <summary>A fresh cast takes the rod's current rigging. Called by the weapon's Cast
        /// before Begin, so an empty-handed or newly dressed lure is never stale.</summary>
        public void Dress(int fireLv, int zapLv, int holyLv, int hookLv)
        {
            // Heat and the eel pulse reset here, so a new cast never carries over an overheat from
            // the last one.
            fireLevel = fireLv; zapLevel = zapLv; holyLevel = holyLv; hookLevel = hookLv;
            Heat = 0; pulse = 0f;
            if (!looksBuilt)
            {
                // Nothing owned ⇒ no GameObjects at all; once built they stay, dormant
                // between casts.
                if (!Dressed) return;
                // Nothing below may run before this, because fire, jHook, prongs, gang, halo,
                // trail and eels are all null until BuildLooks. The early return above also keeps
                // an undressed lure from touching them.
                BuildLooks();
            }
            // Zap takes priority over holy for the line and glow: with z = 2 and h = 3, the line
            // uses the arc colour at width 0.03 + 0.008 = 0.038.
            int z = ZapTier, h = HolyTier, k = HookTier;
            // The rope flame goes out at every dress. Only Released re-lights it with fire.Set,
            // and only Stoke fuses it.
            fire.Level = 0; fire.Fused = false;
            if (z > 0)
            {
                line.sharedMaterial = Prims.UnlitMat(TackleLooks.Arc(z));
                line.widthMultiplier = .03f + .004f * z;
            }
            else if (h > 0)
            {
                line.sharedMaterial = Prims.UnlitMat(TackleLooks.Holy(h));
                line.widthMultiplier = .032f + .004f * h;
            }
            else
            {
                // An undressed rerun lands here and restores the material and width captured
                // before any dressing.
                line.sharedMaterial = baseLine;
                line.widthMultiplier = BaseLineWidth;
            }
            if (glowRenderer != null)
                glowRenderer.sharedMaterial = z > 0 ? Prims.GlowMat(TackleLooks.Arc(z))
                                              : h > 0 ? Prims.GlowMat(TackleLooks.Holy(h))
                                              : baseGlow;
            // The stock hook and the barbed hook swap places, so exactly one of them shows.
            // BaseHook is null when "Big Hook" was not found.
            if (baseHook != null) baseHook.SetActive(k <= 0);
            jHook.gameObject.SetActive(k > 0);
            jHook.localScale = Vector3.one * TackleLooks.HookSize(k);
            // Starts at 1, so prong 0 always follows jHook's visibility, and the extra prongs
            // appear only from hook tier 2 upward.
            for (int i = 1; i < prongs.Length; i++) prongs[i].gameObject.SetActive(k >= 2);
            var steel = TackleLooks.Metal(k);
            foreach (var r in metalParts) if (r != null) r.sharedMaterial = steel;
            // Gang hooks stay hidden until Landed reveals the right number for this cast.
            foreach (var g in gang) g.gameObject.SetActive(false);
            halo.Tier = h;
            eels.Set(z);
            // Clear wipes trail points left over from the last cast, so the new one starts without
            // a streak back to the old spot.
            trail.emitting = false; trail.Clear();
        }

        private void BuildLooks()
        {
            looksBuilt = true;
            // This has to run before Dress changes line.sharedMaterial, which is why BuildLooks
            // runs first inside Dress.
            baseLine = line.sharedMaterial;
            var glow = bobber.Find("Lure Glow");
            if (glow != null)
            {
                glowRenderer = glow.GetComponent<Renderer>();
                baseGlow = glowRenderer.sharedMaterial;
            }
            var fireGo = new GameObject("Tackle Fire").transform;
            fireGo.SetParent(transform, false);
            // One flame rig covers the line as a cord and the bobber and hook as balls, so Set and
            // Fused later drive all three at once.
            fire = RopeFire.On(fireGo).Cord(line, false, .8f, 0f).Ball(bobber, .16f, .9f).Ball(hook, .3f, .7f);

            // the stock hook (torus + barb) moves under its own root, so the barbed hook
            // can stand in for it
            var smallHook = hook.Find("Big Hook");
            if (smallHook != null)
            {
                // The torus and barb from Create move under one new parent, so a single SetActive
                // can hide both. Passing true to SetParent keeps their world placement.
                baseHook = new GameObject("Plain Hook");
                baseHook.transform.SetParent(hook, false);
                var barb = hook.Find("Barb");
                smallHook.SetParent(baseHook.transform, true);
                if (barb != null) barb.SetParent(baseHook.transform, true);
            }
            // The barbed hook shares the hook's transform, so it follows the reel pose set in
            // Update.
            jHook = ModelKit.Pivot(hook, "Barbed Hook", Vector3.zero, Vector3.zero);
            // The returned prongs are indexed so that prong 0 is the one Dress always leaves on.
            prongs = TackleLooks.BuildHook(jHook, 1f, 3, TackleLooks.Steel(0), metalParts);
            // Four slots. Landed shows the first TackleLooks.Gang(tier) of them, and PlaceGang
            // positions only the shown ones.
            gang = new Transform[4];
            for (int i = 0; i < gang.Length; i++)
            {
                gang[i] = ModelKit.Pivot(transform, "Gang Hook", Vector3.zero, Vector3.zero);
                TackleLooks.BuildHook(gang[i], .3f, 1, TackleLooks.Steel(0), metalParts);
                gang[i].gameObject.SetActive(false);
            }
            halo = TackleHalo.Over(this, bobber, .42f, .9f);
            trail = KitchenHalo.Trail(bobber);
            eels = LureEels.Make(transform);
            AttackFx.Tag(fireGo.gameObject);
            AttackFx.Tag(halo.gameObject);
            AttackFx.Tag(trail.gameObject);
            AttackFx.Tag(eels.gameObject);
        }

        /// <summary>
        /// Depends on tip, so it is only valid after Cast has set it.
        /// </summary>
        private Vector3 HoldPoint => tip.position + Vector3.down * HoldDrop;

        /// <summary>A carried cast waits at the tip until its countdown lets go. Returns true
        /// while still held.</summary>
        private bool Held(float dt)
        {
            // Once released, Flying just moves the lure along its arc, and this method costs
            // nothing more that cast.
            if (released) return false;
            if (hold > 0f)
            {
                hold -= dt;
                transform.position = HoldPoint;
                // While the countdown runs, the lure is pinned at HoldPoint each frame and Update
                // skips the arc.
                if (hold > 0f) return true;
                // The arc restarts from where the lure hung rather than the rod tip position Cast
                // stored, with t reset so the 0.45 s flight starts from zero. With no hold, from
                // stays as Cast set it.
                from = transform.position;
                t = 0f;
            }
            // Reached either on the frame the countdown runs out or straight away when hold began
            // at zero.
            released = true;
            Released();
            return false;
        }

        /// <summary>Release: flame bursts from the tip, arcs crackle off it, a holy trail
        /// follows the cast, and the hook flashes.</summary>
        private void Released()
        {
            // Released, Landed and the other effect methods only fire for a dressed lure, and
            // Dress builds the looks whenever any level is set.
            if (!Dressed) return;
            Vector3 tipP = RodTip;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                if (fireLevel > 0)
                {
                    fire.Set(fireLevel, false);
                    RopeFire.Burst(tipP, fireLevel, .9f);
                    Sfx.Play(SfxId.FireballLaunch, .1f + .03f * FireTier, 1.4f);
                }
                if (zapLevel > 0)
                {
                    Color c = TackleLooks.Arc(ZapTier);
                    // The arc count grows with tier through integer division: tier 1 gives 2 arcs,
                    // tier 3 gives 3 and tier 4 gives 4.
                    for (int i = 0; i < 2 + ZapTier / 2; i++)
                        ZapArc.Play(tipP, tipP + UnityEngine.Random.onUnitSphere * .5f, c, .1f, .03f + .01f * ZapTier);
                    Sfx.Play(SfxId.Zap, .12f + .02f * ZapTier, 1.5f);
                }
                if (holyLevel > 0)
                {
                    int h = HolyTier;
                    Color c = TackleLooks.Holy(h);
                    Fx.Burst(FxKind.Spark, tipP, Color.Lerp(c, Color.white, .3f), 6 + 2 * h, 3f, .09f + .015f * h, .3f, .06f);
                    // the trail grows with the tier and follows the cast out
                    trail.time = .18f + .05f * h;
                    trail.widthMultiplier = .12f + .03f * h;
                    Color kiss = c * (1.2f + .2f * h); kiss.a = .8f;
                    trail.startColor = kiss;
                    trail.endColor = new Color(c.r, c.g, c.b, 0f);
                    // The trail only emits from release until Landed turns it off. Clear drops any
                    // stale points first.
                    trail.Clear(); trail.emitting = true;
                    halo.Flare(.8f);
                    Sfx.Play(SfxId.Ding, .06f + .01f * h, 1.8f, .08f);
                }
                if (hookLevel > 0)
                {
                    Fx.Burst(FxKind.Spark, tipP, Color.Lerp(TackleLooks.Steel(HookTier), Color.white, .5f), 3 + HookTier, 2f, .1f, .18f, .05f);
                    Sfx.Play(SfxId.Whoosh, .2f, 1.6f);
                }
            }
        }

        /// <summary>Landing: each rigging splashes out, and the gang hooks come out along the line.</summary>
        private void Landed()
        {
            if (!Dressed) return;
            Vector3 at = transform.position;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                if (fireLevel > 0)
                {
                    int f = FireTier;
                    RopeFire.Burst(at + Vector3.up * .2f, fireLevel, .8f);
                    Fx.Burst(FxKind.Puff, at + Vector3.up * .3f, TackleLooks.Steam, 4 + f, 1.5f, .25f + .05f * f, .7f, .2f);
                    // Fire tier 2 and above adds a ring whose size grows with tier: tier 3 gives 1
                    // + 0.45 = 1.45.
                    if (f >= 2) RopeFire.Ring(at + Vector3.up * .1f, fireLevel, 1f + .15f * f);
                    Sfx.Play(SfxId.FireballBoom, .08f + .02f * f, UnityEngine.Random.Range(1.5f, 1.8f));
                }
                if (zapLevel > 0)
                {
                    int z = ZapTier; Color c = TackleLooks.Arc(z);
                    // One more arc than the tier: tier 2 throws 4 arcs, each ending 0.8 to 1.6
                    // units away in a random flat direction.
                    for (int i = 0; i < 2 + z; i++)
                    {
                        Vector2 a = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(.8f, 1.6f);
                        ZapArc.Play(at + Vector3.up * .15f, at + new Vector3(a.x, .05f, a.y), c, .14f, .035f + .01f * z);
                    }
                    Fx.Burst(FxKind.Spark, at + Vector3.up * .2f, c, 4 + 2 * z, 4f, .07f, .25f, .2f);
                    Sfx.Play(SfxId.Zap, .12f + .03f * z, UnityEngine.Random.Range(1.2f, 1.5f));
                }
                if (holyLevel > 0)
                {
                    int h = HolyTier;
                    Color c = TackleLooks.Holy(h);
                    Fx.Burst(FxKind.Debris, at + Vector3.up * .2f, NightFishermanKit.Water, 6 + 2 * h, 4f, .06f, .55f, .15f);
                    Fx.Burst(FxKind.Spark, at + Vector3.up * .3f, c, 6 + 2 * h, 3f, .1f, .4f, .2f);
                    // the ring grows with the tier; tier 4 and up adds a beam
                    Fx.Ring(at + Vector3.up * .08f, c, 1.2f + .2f * h, 16 + 2 * h, .3f);
                    if (h >= 4) KitchenBeam.Play(at, .5f + .1f * h, 4f + h, c, .45f);
                    trail.emitting = false;   // the cast is over
                    halo.Flare(1f);
                    Sfx.Play(SfxId.Ding, .08f + .01f * h, 1.5f, .08f);
                }
                if (hookLevel > 0)
                {
                    int n = TackleLooks.Gang(HookTier);
                    // The hooks shown are always the first n, so PlaceGang can treat the highest
                    // active index as the count.
                    for (int i = 0; i < gang.Length; i++) gang[i].gameObject.SetActive(i < n);
                }
            }
        }

        /// <summary>Overheat tick: the lure keeps burning. Heat 2 fuses the rope flame.</summary>
        public void Stoke(int heat)
        {
            // Heat is recorded even before the looks exist, so the soaking tells and the other
            // code that reads Heat see it.
            Heat = heat;
            if (!looksBuilt) return;
            // At least level 1, so a lure with no fire rigging still burns when stoked.
            int rope = Mathf.Max(1, fireLevel);
            int t = TackleLooks.Tier(rope);
            // Fused follows the latest heat, so a Stoke of 1 after a Stoke of 2 unfuses the flame
            // again.
            fire.Fused = heat >= 2;
            Vector3 at = transform.position;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                RopeFire.Burst(at + Vector3.up * .2f, rope, .7f + .3f * heat);
                for (int i = 0; i < 2 + heat; i++)
                    Fx.Burst(FxKind.Puff, at + Vector3.up * (.3f + .35f * i), TackleLooks.Steam, 1, 1f, .22f + .05f * heat, .6f, .1f);
                Fx.Burst(FxKind.Spark, at + Vector3.up * .2f, FireRopeLooks.For(rope).Crack, 4 + 3 * heat + t, 4f, .08f, .35f, .15f);
            }
            Sfx.Play(SfxId.FireballLaunch, .1f + .04f * heat, 1.6f - .1f * heat);
        }

        /// <summary>
        /// Clears the overheat. The null check covers a lure that has never been dressed and so has
        /// no fire rig.
        /// </summary>
        public void BoilOff()
        {
            Heat = 0;
            if (fire != null) fire.Fused = false;
        }

        /// <summary>An eel snaps at a fish that struck the lure.</summary>
        public void EelLunge(Enemy target)
        {
            // Starts the bite that Pulse runs down the line. It is set even when eels or target is
            // null, so the flash still plays.
            pulse = 1f;
            if (eels != null && target != null) eels.Lunge(target.Position);
        }

        private void UpdateLooks(float dt)
        {
            if (!Dressed || !looksBuilt) return;
            if (phase == Phase.Soaking) SoakLooks(dt);
            // Ticked in every phase but told whether the lure is soaking.
            eels.Tick(dt, transform.position, phase == Phase.Soaking);
            if (hookLevel > 0) PlaceGang();
            if (pulse > 0f) Pulse(dt);
        }

        /// <summary>A waiting lure's passive tells: steam and bubbles (more with Heat), crackle
        /// along the line, holy motes on the water, and the odd glint of steel.</summary>
        private void SoakLooks(float dt)
        {
            Vector3 at = transform.position;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                if (fireLevel > 0)
                {
                    int f = FireTier;
                    // A spawn rate per second. With no Heat it is 1.2. With Heat 2 and fire tier 2
                    // it is (4 + 10) × (0.7 + 0.3) = 14.
                    puffs += dt * (Heat > 0 ? (4f + 5f * Heat) * (.7f + .15f * f) : 1.2f);
                    // Spawns one puff per whole unit built up, so slow rates still spawn now and
                    // then and a long frame spawns several.
                    while (puffs >= 1f)
                    {
                        puffs -= 1f;
                        Vector2 a = UnityEngine.Random.insideUnitCircle * (Heat > 0 ? .6f + .3f * Heat : .3f);
                        Vector3 p = at + new Vector3(a.x, .05f, a.y);
                        // With Heat on, about 60 % of puffs are small bubbles on the water and the
                        // rest rise as steam.
                        if (Heat > 0 && UnityEngine.Random.value < .6f)
                            // with heat, bubbles beat most of the steam
                            Fx.Burst(FxKind.Puff, p, TackleLooks.Bubble, 1, .5f, .07f + .025f * Heat, .22f, .02f);
                        else Fx.Burst(FxKind.Puff, p + Vector3.up * .2f, TackleLooks.Steam, 1, .8f, .16f + .06f * Heat, .7f, .05f);
                        if (Heat >= 2 && UnityEngine.Random.value < .25f)
                            Fx.Burst(FxKind.Spark, p, FireRopeLooks.For(fireLevel).Crack, 1, 1.5f, .05f, .3f, .02f);
                    }
                    // The && short-circuits, so ringTimer only counts down while Heat ≥ 2 and fire
                    // tier ≥ 2 both hold. A ring then plays every 0.7 s.
                    if (Heat >= 2 && f >= 2 && (ringTimer -= dt) <= 0f)
                    {
                        ringTimer = .7f;
                        RopeFire.Ring(at + Vector3.up * .05f, fireLevel, .8f + .25f * Heat);
                    }
                }
                if (zapLevel > 0)
                {
                    int z = ZapTier;
                    if ((crackle -= dt) <= 0f)
                    {
                        // The crackle period falls from 0.35 s at tier 1 to 0.08 s at tier 5, then
                        // jitters by ×0.6 to ×1.4. Tier 3 gives 0.215 × jitter.
                        crackle = Mathf.Lerp(.35f, .08f, (z - 1) / 4f) * UnityEngine.Random.Range(.6f, 1.4f);
                        Color c = TackleLooks.Arc(z);
                        // The integer Range excludes its upper bound, so i runs from 0 to
                        // positionCount − 3 and i + 2 stays a valid line point. That is 0 to 5 for
                        // 8 points.
                        int i = UnityEngine.Random.Range(0, line.positionCount - 2);
                        ZapArc.Play(line.GetPosition(i), line.GetPosition(i + 2), c, .08f, .02f + .005f * z);
                        Vector2 a = UnityEngine.Random.insideUnitCircle * 3f * .8f;
                        // half the time the crackle leaps out onto the water
                        if (UnityEngine.Random.value < .5f)
                            ZapArc.Play(at + Vector3.up * .2f, at + new Vector3(a.x, .1f, a.y), c, .08f, BaseLineWidth + .006f * z);
                        Fx.Burst(FxKind.Spark, at + Vector3.up * .2f, c, 1 + z / 2, 2f, .05f, .15f, .05f);
                    }
                }
                if (holyLevel > 0)
                {
                    int h = HolyTier;
                    // Tier 2 sets motes drifting up at a rate of 6 per second, through the same
                    // carry-over loop as the puffs.
                    motes += dt * (2f + 2f * h);
                    Color c = TackleLooks.Holy(h);
                    while (motes >= 1f)
                    {
                        motes -= 1f;
                        Vector2 a = UnityEngine.Random.insideUnitCircle * 3f * .7f;
                        Vector3 p = at + new Vector3(a.x, .08f, a.y);
                        Fx.Burst(FxKind.Puff, p, c, 1, .35f, .05f + .012f * h, 1.2f, .02f);
                        if (h >= 3 && UnityEngine.Random.value < .3f)
                            Fx.Burst(FxKind.Spark, p + Vector3.up * .1f, Color.Lerp(c, Color.white, .5f), 1, .4f, .1f, .4f, 0f);
                    }
                }
                if (hookLevel > 0 && (glint -= dt) <= 0f)
                {
                    // Like the crackle, the glint period eases from 1.2 s at tier 1 down to 0.4 s
                    // at tier 5, with random jitter.
                    glint = Mathf.Lerp(1.2f, .4f, (HookTier - 1) / 4f) * UnityEngine.Random.Range(.6f, 1.4f);
                    Fx.Burst(FxKind.Spark, at + Vector3.up * .3f, Color.Lerp(TackleLooks.Steel(HookTier), Color.white, .6f), 2, .4f, .1f + .02f * HookTier, .15f, .1f);
                }
            }
        }

        /// <summary>The reel leaves a fire wake, arcs crackle off the hook, foam curls off its
        /// wake, and the hook catches light.</summary>
        private void ReelLooks(float dt, Vector3 p, Vector3 dir)
        {
            if (!Dressed || !looksBuilt) return;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                // Fire tier 2 and above leaves a puff every 0.06 s, half a unit behind the hook's
                // travel and a little below it.
                if (fireLevel > 0 && FireTier >= 2 && (scorch -= dt) <= 0f)
                {
                    FireRopeLook look = FireRopeLooks.For(fireLevel);
                    scorch = .06f;
                    Vector3 w = p - dir * .5f + Vector3.down * .2f;
                    Fx.Burst(FxKind.Puff, w, look.Outer, 1, .6f, .15f + .04f * FireTier, .35f, .05f);
                    if (FireTier >= 3 && UnityEngine.Random.value < .4f)
                        Fx.Burst(FxKind.Puff, w + Vector3.up * .3f, look.SmokeColor, 1, .4f, .2f, .7f, .05f);
                }
                if (zapLevel > 0 && (crackle -= dt) <= 0f)
                {
                    int z = ZapTier;
                    // Shares the crackle timer with SoakLooks, with a shorter period running from
                    // 0.15 s at tier 1 to 0.05 s at tier 5.
                    crackle = Mathf.Lerp(.15f, .05f, (z - 1) / 4f);
                    Vector3 to = hook.position;
                    ZapArc.Play(to, to + UnityEngine.Random.onUnitSphere * (.4f + .1f * z), TackleLooks.Arc(z), .07f, .03f + .008f * z);
                }
                if (holyLevel > 0 && (wake -= dt) <= 0f)
                {
                    int h = HolyTier;
                    wake = .05f;
                    // This is dir turned 90° in the ground plane. The loop puts foam 0.35 units to
                    // each side of the wake.
                    Vector3 back = new Vector3(-dir.z, 0f, dir.x);
                    for (int s = -1; s <= 1; s += 2)
                        Fx.Burst(FxKind.Puff, p - dir * .4f + back * (.35f * s) + Vector3.down * .15f, TackleLooks.Foam, 1, .8f, .14f + .03f * h, .45f, .05f);
                    if (h >= 3) Fx.Burst(FxKind.Spark, p, TackleLooks.Holy(h), 1, .6f, .08f, .35f, .1f);
                }
                if (hookLevel > 0 && HookTier >= 2 && (glint -= dt) <= 0f)
                {
                    glint = .04f;
                    Fx.Burst(FxKind.Spark, hook.position, Color.Lerp(TackleLooks.Steel(HookTier), Color.white, .5f), 1, .5f, .06f + .01f * HookTier, .2f, .15f);
                }
            }
        }

        private void HitLooks(Enemy e, Vector3 dir)
        {
            if (!Dressed || !looksBuilt) return;
            Vector3 to = e.Position;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                if (fireLevel > 0) RopeFire.Burst(to, fireLevel, .6f);
                if (zapLevel > 0)
                {
                    ZapArc.Play(hook.position, to, TackleLooks.Arc(ZapTier), .1f, .04f + .01f * ZapTier);
                    // Throttles the zap sound to one per 0.1 s, so many fish hooked in the same
                    // frame make one sound while each still gets its arc.
                    if (Time.time >= zapReady)
                    {
                        zapReady = Time.time + .1f;
                        Sfx.Play(SfxId.Zap, .12f, UnityEngine.Random.Range(1.3f, 1.6f));
                    }
                }
                if (holyLevel > 0) Fx.Burst(FxKind.Spark, to, TackleLooks.Holy(HolyTier), 4 + HolyTier, 3f, .08f, .35f, .15f);
                if (hookLevel > 0)
                {
                    int h = HookTier;
                    // Perpendicular to the reel in the ground plane. The slashes tilt up from it,
                    // with a second mirrored slash from hook tier 2.
                    Vector3 side = new Vector3(-dir.z, 0f, dir.x);
                    Color steel = Color.Lerp(TackleLooks.Steel(h), Color.white, .4f);
                    float reach = .4f + .05f * h;
                    KitchenLooks.Slash(to, (side + Vector3.up * .7f).normalized, reach, steel, .1f + .01f * h);
                    if (h >= 2) KitchenLooks.Slash(to, (-side + Vector3.up * .7f).normalized, reach, steel, .1f + .01f * h);
                    Fx.Burst(FxKind.Debris, to, TackleLooks.Scales, 3 + h, 3f, .05f, .4f, .1f);
                    // The slice sound is throttled the same way as the zap, with a gap of at least
                    // 0.08 s.
                    if (Time.time >= slashReady)
                    {
                        slashReady = Time.time + .08f;
                        Sfx.Play(SfxId.Slice, .18f + .03f * h, UnityEngine.Random.Range(1f, 1.3f));
                    }
                }
            }
        }

        /// <summary>The gang hooks spread along the line: spinning while reeling, swaying
        /// while the lure waits.</summary>
        private void PlaceGang()
        {
            int n = 0;
            for (int i = 0; i < gang.Length; i++)
            {
                if (!gang[i].gameObject.activeSelf) continue;
                // The count is one past the highest active index. Landed only activates a leading
                // run, so this equals the number shown.
                n = i + 1;
            }
            if (n == 0) return;
            int seg = line.positionCount - 1;
            float now = Time.time;
            bool retrieving = phase == Phase.Reeling;
            for (int i = 0; i < n; i++)
            {
                // Spreads n hooks evenly between the line ends. With n = 2 and 7 segments, u is
                // 2.33 and 4.67, giving points a third of the way along segments 2 and 4.
                float u = (i + 1f) / (n + 1f) * seg;
                // Capping k at seg − 1 keeps k + 1 a valid point even if u reaches seg.
                int k = Mathf.Min((int)u, seg - 1);
                Vector3 a = line.GetPosition(k), b = line.GetPosition(k + 1), dir = b - a;
                // LookRotation needs a nonzero up vector, so a collapsed segment falls back to
                // forward.
                if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
                // hook down along the line, point facing away from the bend
                Quaternion q = Quaternion.LookRotation(Vector3.down, dir);
                // While reeling, each hook spins at 720° per second, offset 90° from the next.
                // While soaking, each sways ±18° at its own phase.
                float spin = retrieving ? now * 720f + 90f * i : 18f * Mathf.Sin(now * 3f + i * 1.7f);
                gang[i].SetPositionAndRotation(
                    Vector3.Lerp(a, b, u - k) + Vector3.down * .08f,
                    Quaternion.AngleAxis(spin, Vector3.down) * q);
            }
        }

        /// <summary>Eel snap: a bright bite runs down the line.</summary>
        private void Pulse(float dt)
        {
            // Falls from 1 to 0 in about 0.14 s. UpdateLooks stops calling once it is no longer
            // positive.
            pulse -= dt / .14f;
            int seg = line.positionCount - 1;
            // Point 0 is the rod tip and point 7 is the bobber end, so the spark moves from tip to
            // bobber. At pulse 0.5, u = 3.5, halfway between points 3 and 4.
            float u = Mathf.Clamp01(1f - pulse) * seg;
            // When pulse drops below zero, the clamp gives u = 7 and the cap gives k = 6, so the
            // last spark lands exactly on the bobber end.
            int k = Mathf.Min((int)u, seg - 1);
            Vector3 at = Vector3.Lerp(line.GetPosition(k), line.GetPosition(k + 1), u - k);
            using (AttackFx.Scope fx = AttackFx.Begin())
                Fx.Burst(FxKind.Spark, at, Color.Lerp(TackleLooks.Arc(Mathf.Max(1, ZapTier)), Color.white, .5f), 2, 1f, .12f, .12f, .03f);
        }
    }
}
