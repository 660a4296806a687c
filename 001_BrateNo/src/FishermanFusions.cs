/*
 * Registers the Fisherman's fusions and perk cells through FusionCatalog and implements each one
 * as a nested Interaction that works through the host's signature weapon, cast to
 * BaitAndSwitchWeapon, plus one shared weapon. Fusions that react to reeling derive from
 * ReelFusion, which subscribes to the rod's ReelStarted event while the stage is above zero and
 * forwards each reel to OnReel. Each tick, several of them copy a shared weapon's level onto a rod
 * field (FireLevel, HolyLevel, ZapLevel, HookLevel), and their unbind or stage-zero paths put that
 * field back to 0. BoilThePot and EelStrike meter their shots with a FusionFuse bank and queue the
 * shot through FusionHost.Defer to run after the tick, with a flag that allows only one pending
 * shot at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class FishermanFusions
    {
        /// <summary>
        /// Character id shared by the four fusions below; the cells pass their own ids instead.
        /// </summary>
        private const string Id = "fisherman";

        public static void Register(List<Interaction> into)
        {
            // The trailing number is 3 for three of the fusions and 2 for Hooks.
            into.Add(FusionCatalog.Make(new BoilThePot(), Id, "Boil the Pot", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new TidePool(), Id, "Tide Pool", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new EelStrike(), Id, "Eel Strike", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new Hooks(), Id, "Hooks", typeof(OrbitWeapon), 2));

            // Cells take a per-cell id and CellRequirement.None in place of the character id.
            into.Add(FusionCatalog.Cell(new LiveWireZap(), "livewire", "Live Wire + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new HeavyAura(), "heavy", "Heavy Tackle + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new ExtraRodZap(), "extrarod", "Extra Rod + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new GlowZap(), "glow", "Glow-in-the-Dark Lure + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new FrenzyAura(), "frenzy", "Feeding Frenzy + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
        }

        /// <summary>
        /// The `as` cast yields null whenever the signature weapon is not a BaitAndSwitchWeapon, so
        /// every caller checks for null.
        /// </summary>
        static BaitAndSwitchWeapon RodOf(FusionHost h) { return h.Signature as BaitAndSwitchWeapon; }

        /// <summary>
        /// Returns the first living enemy, in list order, that is within 3 units of a soaking lure.
        /// It returns null when there is no rod or no match, which is the same result as the base
        /// PickStrikeTarget.
        /// </summary>
        static Enemy AtLure(FusionHost h, List<Enemy> inRange)
        {
            var rod = RodOf(h);
            if (rod == null) return null;
            foreach (var e in inRange)
                if (e.IsAlive && rod.SoakingLureNear(e.Position, 3f) != null) return e;
            return null;
        }

        /// <summary>Anything that needs to know when a soaking lure comes in.</summary>
        abstract class ReelFusion : Fusion
        {
            protected BaitAndSwitchWeapon Rod;
            Action<FishingLure> onReel;

            /// <summary>
            /// The handler is built once and kept so the same delegate instance can later be
            /// removed with -=. It checks Stage again, so a reel that arrives at stage 0 is
            /// ignored.
            /// </summary>
            protected override void OnBind() { onReel = l => { if (Stage > 0) OnReel(l); }; }

            public override void OnStageChanged(int stage)
            {
                // Unsubscribing before resubscribing keeps repeated stage changes from stacking
                // handlers. At stage 0, Rod becomes null and nothing is subscribed.
                if (Rod != null) Rod.ReelStarted -= onReel;
                Rod = stage > 0 ? RodOf(Host) : null;
                if (Rod != null) Rod.ReelStarted += onReel;
            }

            public override void OnUnbind() { if (Rod != null) Rod.ReelStarted -= onReel; }
            protected abstract void OnReel(FishingLure lure);
        }

        // ---------------------------------------------------------------------------------------------------

        sealed class BoilThePot : ReelFusion
        {
            public const float SteamRadius = 3f, LongSteam = 2f;          // seconds of steam left behind
            public const float Retain = 1.3f;                             // stage 2: the lure's radius grows by this much
            public const float GeyserRadius = 3.5f, GeyserLift = 10f, GeyserStun = .6f;   // stage 3: only a steamed lure blows

            /// <summary>
            /// Serves both as the fuse's capacity and as the most heat a single pot can hold.
            /// </summary>
            public const int Bank = 3;

            readonly FusionFuse fuse = new FusionFuse(Bank);

            /// <summary>
            /// Pot is a struct, so the list holds copies; OnTick reads one out, changes it and
            /// writes it back.
            /// </summary>
            struct Pot { public FishingLure Lure; public int Heat; }            // 0..3
            /// <summary>
            /// Holds at most 8 pots, a limit enforced in OnTick.
            /// </summary>
            readonly List<Pot> pots = new List<Pot>(4);

            Action fallback;
            /// <summary>
            /// Stays true from the moment Defer is queued until Fallback runs, so only one fallback
            /// shot is ever pending.
            /// </summary>
            bool fallbackQueued;

            protected override void OnBind() { base.OnBind(); fallback = Fallback; }
            /// <summary>
            /// base runs first so Rod is already updated; stage 0 also empties the bank and boils
            /// off every pot.
            /// </summary>
            public override void OnStageChanged(int stage) { base.OnStageChanged(stage); if (stage <= 0) { fuse.Clear(); PutOut(); } }
            public override void OnUnbind() { base.OnUnbind(); PutOut(); }

            /// <summary>Lets go of every pot, and the flame along with it.</summary>
            void PutOut()
            {
                foreach (var p in pots) if (p.Lure != null) p.Lure.BoilOff();
                pots.Clear();
                // FireLevel is reset here because OnTick keeps writing the bolt's level into it.
                var rod = RodOf(Host); if (rod != null) rod.FireLevel = 0;
            }

            int PotOf(FishingLure lure)
            {
                for (int i = 0; i < pots.Count; i++) if (pots[i].Lure == lure) return i;
                return -1;
            }

            /// <summary>A lake under a lure you are holding. One steam a lure.</summary>
            void Steam(FishingLure lure)
            {
                // Steamed makes this run once per lure. From stage 2 the zone lasts 4s instead of
                // 2s, and the lure's radius is multiplied by 1.3 a single time.
                if (lure.Steamed) return;
                lure.Steamed = true;
                lure.WetSpent = true;
                StatusZone.Spawn(default(StatusZone.Kind), lure.Position, SteamRadius, LongSteam * (Stage >= 2 ? 2f : 1f), StatusKind.Burning, 0f, false);
                if (Stage >= 2) lure.radius *= Retain;
            }

            public override void OnTick(float dt)
            {
                // the fire must be off BEFORE the weapon ticks
                WeaponMods.Silence(Element.Fire);

                if (Bolt == null) return;
                // Rod can be null while the bolt is present; the rod field is then simply left
                // alone.
                if (Rod != null) Rod.FireLevel = Bolt.Level;

                // Holds the fuse's verdict for this tick. It is cleared whenever a pot is heated,
                // so the rod-tip fallback is queued only when no lure used the bank this tick.
                bool wanted = fuse.Tick(dt, Bolt.VolleyInterval);
                // Walks backwards so RemoveAt does not skip entries. Pots whose lure is gone or no
                // longer Busy are boiled off and dropped.
                for (int i = pots.Count - 1; i >= 0; i--)
                    if (pots[i].Lure == null || !pots[i].Lure.Busy) { if (pots[i].Lure != null) pots[i].Lure.BoilOff(); pots.RemoveAt(i); }

                // Each soaking lure is heated up a step at a time, each step spending one from the bank.
                if (Rod != null && fuse.Ready) foreach (var lure in Rod.Lures)
                {
                    // fuse.Ready is checked again for each lure, because Spend can drain the bank
                    // partway through the loop.
                    if (lure == null || !lure.IsSoaking || !fuse.Ready) continue;
                    int i = PotOf(lure);
                    // A newly soaking lure gets a pot with Heat 0, unless 8 pots already exist.
                    if (i < 0) { if (pots.Count >= 8) continue; pots.Add(new Pot { Lure = lure }); i = pots.Count - 1; }

                    var p = pots[i];
                    // With Bank 3, a lure soaking through three ready ticks climbs to heat 1, 2
                    // and 3 and is skipped after that. If Spend fails, the pot stays where it is.
                    // Steam only acts on the first heat because of the Steamed guard.
                    if (p.Heat >= Bank || !fuse.Spend()) continue;
                    p.Heat++; pots[i] = p;
                    Steam(lure);
                    lure.Stoke(p.Heat);                                     // the water steams HARDER - this is the tell
                    wanted = false;
                }

                if (wanted && !fallbackQueued) { fallbackQueued = true; FusionHost.Defer(fallback); }
            }

            /// <summary>
            /// No pot to draw on: a shot from the rod tip, and only while the bank says so. It is deferred to
            /// run after this tick.
            /// </summary>
            void Fallback()
            {
                // The flag is cleared first so a later tick can queue again, even when this call
                // returns early.
                fallbackQueued = false;
                // Fires only while the stage is above zero, a bolt exists and Banked is above Max.
                if (Stage <= 0 || Bolt == null || fuse.Banked <= fuse.Max) return;
                var tip = Host.Kit != null && Host.Kit.ModelRig != null ? Host.Kit.ModelRig.Point("RodTip") : null;
                // Without a rig or a RodTip point, the shot comes from the player's position.
                var muzzle = tip != null ? tip.position : Player.Position;
                // The bank is only spent when FireVolleyFrom reports that a volley actually went
                // out.
                if (Bolt.FireVolleyFrom(muzzle - Vector3.up * .3f, 1f)) fuse.Spend();
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // Only bolt hits count. A hit within SteamRadius of an unsteamed soaking lure
                // steams it with the same effects as Steam.
                if (w != Bolt || Rod == null) return;
                var lure = Rod.SoakingLureNear(e.Position, SteamRadius);
                if (lure == null || lure.Steamed) return;
                lure.Steamed = true;
                lure.WetSpent = true;
                StatusZone.Spawn(default(StatusZone.Kind), lure.Position, SteamRadius, LongSteam * (Stage >= 2 ? 2f : 1f), StatusKind.Burning, 0f, false);
                if (Stage >= 2) lure.radius *= Retain;
            }

            protected override void OnReel(FishingLure lure)
            {
                // A pot's stored heat is fired from the lure as a volley, with heat passed where
                // the fallback passes 1. BoilOver plays only if that volley fired.
                int i = PotOf(lure);
                if (i >= 0)
                {
                    int heat = pots[i].Heat;
                    pots.RemoveAt(i);
                    lure.BoilOff();
                    // the heat was paid for at cast time and is spent here
                    if (heat > 0 && Bolt != null && Bolt.FireVolleyFrom(lure.Position, heat)) TackleLooks.BoilOver(lure.Position, Bolt.Level, heat);
                }
                // The geyser is decided separately from the pot and needs both stage 3 and a lure
                // that was steamed.
                if (Stage < 3 || !lure.Steamed) return;                 // un-steamed water is just a lake

                var center = lure.Position;
                // Rod is set here because OnReel is only reached through the ReelStarted
                // subscription, which exists only while Rod is set. Each enemy hit is pushed up 10
                // and stunned for 0.6s.
                AreaHits.Damage(Stats, center, GeyserRadius, Rod.ReelDamage, 0f, e => { e.Push(Vector3.up * GeyserLift); e.Stun(GeyserStun); },
                    false, EquipmentDamage.Other, null, Element.Fire, CarrierType.None);
                StatusZone.Spawn(StatusZone.Kind.Steam, center, GeyserRadius, LongSteam, StatusKind.Burning, 0f, false);
                Fx.Burst(FxKind.Puff, center + Vector3.up, new Color(.95f, .95f, 1f, .8f), 18, 6f, .8f, .8f, GeyserStun);
                Sfx.Play(SfxId.Splash, .6f, .6f, .06f);
            }
        }

        // ---------------------------------------------------------------------------------------------------

        sealed class TidePool : ReelFusion
        {
            public const float Slow = 0.15f, SlowSeconds = 0.6f, Tick = .5f, PerEnemy = .03f, NoLure = .8f;
            public const float WaveRadius = 5f, WaveShare = 4f, WavePush = 10f;
            public const int MaxCounted = 10;

            static readonly Color SeaGreen = new Color(.3f, .9f, .75f);

            // 0.15 speed for 0.6s on every enemy within 3 of a soaking lure, renewed every 0.5s.
            // No lure out shrinks the aura.
            float timer;

            public override void OnStageChanged(int stage) { base.OnStageChanged(stage); if (stage <= 0) Unbless(); }
            public override void OnUnbind() { base.OnUnbind(); Unbless(); }
            /// <summary>
            /// Resets the HolyLevel that OnTick keeps copying from the aura.
            /// </summary>
            void Unbless() { var rod = RodOf(Host); if (rod != null) rod.HolyLevel = 0; }

            public override void OnTick(float dt)
            {
                var rod = RodOf(Host);
                if (rod == null) return;

                rod.HolyLevel = Aura != null ? Aura.Level : 0;

                // any is true when some lure is Busy; gathered adds up Gathered across the busy
                // lures only.
                bool any = false;
                int gathered = 0;
                foreach (var lure in rod.Lures)
                {
                    if (lure == null || !lure.Busy) continue;
                    any = true;
                    gathered += lure.Gathered;
                }

                // With no busy lure the holy radius is scaled by 0.8; gathered is then 0, so the
                // stage-2 factor below is 1.
                if (!any) WeaponMods.MulDynamicRadius(Element.Holy, NoLure);

                // stage 2: the aura widens with what the lures have gathered
                if (Stage >= 2) WeaponMods.MulDynamicRadius(Element.Holy, 1f + PerEnemy * Mathf.Min(gathered, MaxCounted));

                // his sea IS the aura now
                if (Aura != null)
                {
                    Aura.TintOverride = SeaGreen;

                    // centre on a lure he is doing something with right now, the one that gathered most
                    FishingLure best = null;
                    // The aura's centre is chosen only among lures that are soaking or reeling; on
                    // a tie in Gathered, the earlier lure is kept.
                    foreach (var lure in rod.Lures)
                    {
                        if (lure == null || (!lure.IsSoaking && !lure.IsReeling)) continue;
                        if (best == null || lure.Gathered > best.Gathered) best = lure;
                    }

                    if (best != null)
                    {
                        Aura.SetCenter(best.Position + Vector3.up * .9f);

                        // an occasional puff on the aura's rim around the lure
                        if (UnityEngine.Random.value < dt * 6f)
                            Fx.Burst(FxKind.Puff, best.Position + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * (Aura.CurrentRadius),
                                new Color(.9f, 1f, .97f, SlowSeconds), 1, .4f, .3f, SlowSeconds, .1f);
                    }
                }

                // The timer starts at 0, so the first tick pulses straight away and later ones
                // come every 0.5s. The 0.6s slow therefore overlaps from one pulse to the next.
                timer -= dt;
                if (timer > 0f) return;
                timer = Tick;

                var hits = AreaHits.Rent();
                foreach (var lure in rod.Lures)
                {
                    if (lure == null || !lure.IsSoaking) continue;
                    // The query radius here is the literal 3, not one of the named constants.
                    EnemyRegistry.Query(lure.Position, 3f, hits, true);
                    foreach (var e in hits) if (e.IsAlive) e.Slow(Slow, SlowSeconds);
                }
                AreaHits.Return(hits);
            }

            protected override void OnReel(FishingLure lure)
            {
                // A stage-3 wave of radius 5 deals 4 times the aura's current damage and pushes
                // 10.
                if (Stage < 3 || Aura == null) return;
                var center = lure.Position;
                AreaHits.Damage(Stats, center, WaveRadius, Aura.CurrentDamage * WaveShare, WavePush, null,
                    false, EquipmentDamage.Other, null, Element.Holy, CarrierType.None);
                Fx.Ring(center, NightFishermanKit.Water, WaveRadius, 36, .5f);
                // the kit's own tell for this seam, scaled to the wave's footprint
                TackleLooks.TidalCrest(center, Aura.Level, WaveRadius);
                Aura.Flare(1f);
                Sfx.Play(SfxId.Splash, .7f, .8f, .06f);
            }
        }

        // ---------------------------------------------------------------------------------------------------

        sealed class EelStrike : Fusion
        {
            /// <summary>
            /// EelStrike derives from Fusion directly, so it has no reel hook and listens to
            /// StatusReactions instead.
            /// </summary>
            public const float Prefer = .7f;            // base tier: chance a strike chases his line
            public const float LineWidth = 1.2f, LineShare = 2f;
            public const float LineCooldown = 1f;       // per lure
            public const float SelfChance = .25f, SelfShare = .02f;
            public const float Near = 4f;
            public const float LureReach = 3.5f, RodReach = 8f, RodJerk = 2f;

            /// <summary>His charge, as a bank: a volley spends one.</summary>
            public const int Bank = 2;
            readonly FusionFuse fuse = new FusionFuse(Bank);

            /// <summary>Line cooldowns per lure.</summary>
            readonly Dictionary<FishingLure, float> ready = new Dictionary<FishingLure, float>();

            Action<Enemy, ReactionId, float> onReaction;
            Action volley;
            bool volleyQueued;

            /// <summary>
            /// Keeps counting across volleys, so the rotation over lures carries on from one volley
            /// to the next.
            /// </summary>
            int lureTurn;
            readonly List<FishingLure> soaking = new List<FishingLure>(4);

            /// <summary>
            /// Subscribes at bind whatever the stage; OnReaction checks Stage itself.
            /// </summary>
            protected override void OnBind() { onReaction = OnReaction; volley = Volley; StatusReactions.Fired += onReaction; }
            public override void OnUnbind() { StatusReactions.Fired -= onReaction; Unwire(); }
            /// <summary>
            /// Stage 0 empties the bank and resets ZapLevel.
            /// </summary>
            public override void OnStageChanged(int stage) { if (stage <= 0) { fuse.Clear(); Unwire(); } }

            void Unwire() { var rod = RodOf(Host); if (rod != null) rod.ZapLevel = 0; }

            public override void OnTick(float dt)
            {
                // Silence, not Override: the volleys are his own
                WeaponMods.Silence(Element.Shock);
                if (Zap == null) return;

                var rod = RodOf(Host);
                if (rod != null) rod.ZapLevel = Zap.Level;

                // The return value is not used; readiness is read from fuse.Ready on the next
                // line.
                fuse.Tick(dt, Zap.VolleyInterval);

                if (fuse.Ready && !volleyQueued) { volleyQueued = true; FusionHost.Defer(volley); }
            }

            void Volley()
            {
                volleyQueued = false;
                // Checked again because the stage, the weapon or the bank may have changed between
                // queueing and running.
                if (Stage <= 0 || Zap == null || !fuse.Ready) return;

                // When this is true, rod-tip strikes search the weapon's full Range instead of
                // RodReach (8).
                bool natural = fuse.Banked > fuse.Max;      // the bank is over its cap
                var rod = RodOf(Host);

                soaking.Clear();
                if (rod != null) foreach (var lure in rod.Lures) if (lure != null && lure.IsSoaking) soaking.Add(lure);

                // the rod tip only exists in his model; without it the strikes come from his centre
                var rig = Host.Kit != null ? Host.Kit.ModelRig : null;
                var tip = rig != null ? rig.Point("RodTip") : null;
                var muzzle = tip != null ? tip.position : Player.Position + Vector3.up;

                int landed = 0, count = Zap.StrikeCount;
                Vector3 jerkDir = Vector3.zero;

                for (int i = 0; i < count; i++)
                {
                    // while lures are soaking the volts take turns between them, striking a foe near each
                    if (soaking.Count > 0)
                    {
                        // Round robin over lures: with two soaking lures, a StrikeCount of 3 and
                        // lureTurn at 0, strikes go to A, B, A, and the next volley starts at B.
                        // Each lure searches 3.5 units first and then 8.
                        var lure = soaking[lureTurn++ % soaking.Count];
                        var foe = FusionUtil.RandomNear(lure.Position, LureReach) ?? FusionUtil.RandomNear(lure.Position, RodReach);
                        if (foe != null)
                        {
                            var mouth = lure.Position + Vector3.up * .3f;
                            ZapArc.Play(lure.RodTip, mouth, StatusTuning.ShockColor, .2f, .07f);
                            Zap.ArcStrike(mouth, foe, 1f);
                            lure.EelLunge(foe);
                            // The direction of the rod jerk comes from the first strike that
                            // lands.
                            if (landed++ == 0) jerkDir = lure.Position - Player.Position;
                            // A lure strike skips the rod-tip strike; a lure with no foe nearby
                            // falls through to the rod tip.
                            continue;
                        }
                    }

                    // nothing soaking, or nothing near the lure: the volt comes off the rod tip
                    var e = FusionUtil.RandomNear(muzzle, natural ? Zap.Range : RodReach);
                    if (e == null) continue;
                    Zap.ArcStrike(muzzle, e, 1f);
                    if (landed++ == 0) jerkDir = e.Position - Player.Position;
                }

                if (landed == 0) return;            // nothing in range: the window holds open until there IS

                // The bank is spent only when something landed, so a volley that found nothing
                // leaves the fuse Ready and OnTick queues again.
                fuse.Spend();
                Zap.ReportFired();

                // the rod jerks toward his volley
                var gun = Host.Kit != null ? Host.Kit.ModelAnimator : null;
                if (gun == null) return;
                // If the animator is already playing, it gets a recoil of 2; otherwise RodJolt
                // plays toward jerkDir.
                if (gun.Playing()) gun.Recoil(RodJerk);
                else gun.Play(ArmMoves.RodJolt, true, jerkDir);
            }

            /// <summary>His bolts go where his line is. No lure soaking, no special targeting.</summary>
            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                // Below stage 3 there is a 70% chance to steer toward a lure; at stage 3 it always
                // tries.
                if (Stage < 3 && !(UnityEngine.Random.value < Prefer)) return null;         // not every bolt chases his line
                return AtLure(Host, inRange);
            }

            void OnReaction(Enemy e, ReactionId id, float power)
            {
                // Stage 2 and up: a shock near a soaking lure runs down his line
                if (Stage < 2 || id != ReactionId.Electrocute) return;
                var rod = RodOf(Host);
                var lure = rod != null ? rod.SoakingLureNear(e.Position, Near) : null;
                // one line per lure per LineCooldown
                if (lure == null || (ready.TryGetValue(lure, out var next) && Time.time < next)) return;
                ready[lure] = Time.time + LineCooldown;

                var from = lure.RodTip;
                var mid = lure.Position;
                ZapArc.Play(from, mid + Vector3.up * .3f, StatusTuning.ShockColor, .3f, .08f);
                // rod is non-null here because lure came from it. The line runs from the rod tip
                // to the lure, 1.2 wide, dealing twice the rod's ZapDamage.
                FusionUtil.LineHit(Stats, from, mid, LineWidth, rod.ZapDamage * LineShare, Element.Shock);

                // A 25% chance to cost the player 2% of max health.
                if (UnityEngine.Random.value < SelfChance) HurtPlayer(SelfShare);
            }
        }

        // ---------------------------------------------------------------------------------------------------

        sealed class Hooks : ReelFusion
        {
            public const float Pull = 4f, DragRange = 12f, Collapse = 1.5f;
            // From stage 2 the blades tug toward the nearest soaking lure instead of toward the player.
            const float LineEvery = 0.12f, TautEvery = 0.15f;

            /// <summary>
            /// collapsedUntil and tautReady are Time.time deadlines; lineTimer counts down by dt.
            /// </summary>
            float collapsedUntil, tautReady, lineTimer;

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Blades || !e.IsAlive) return;

                var to = Player.Position;
                // A `var` pattern matches null too, hence the explicit null check.
                if (Stage >= 2 && Rod != null && Rod.SoakingLureNear(e.Position, DragRange) is var lure && lure != null) to = lure.Position;

                // Flattening y keeps the tug horizontal. Pushes are skipped within 0.1 units of
                // the target (0.01 squared).
                var d = to - e.Position; d.y = 0f;
                if (d.sqrMagnitude > .01f) e.Push(d.normalized * Pull);

                // the line under the tug
                if (Time.time >= tautReady)
                {
                    tautReady = Time.time + TautEvery;
                    ZapArc.Play(e.Position + Vector3.up * .4f, to + Vector3.up * .6f, Line, LineEvery, .035f);
                }
            }

            /// <summary>
            /// Each reel silences the blades for 1.5s; during that window OnTick returns before
            /// drawing any lines.
            /// </summary>
            protected override void OnReel(FishingLure lure) { collapsedUntil = Time.time + Collapse; }
            public override void ApplyMods() { if (Blades != null) Blades.SkinOverride = BladeSkin.Hook; }

            public override void OnStageChanged(int stage) { base.OnStageChanged(stage); if (stage <= 0) Unhook(); }
            public override void OnUnbind() { base.OnUnbind(); Unhook(); }
            void Unhook() { var rod = RodOf(Host); if (rod != null) rod.HookLevel = 0; }

            /// <summary>Blade positions, filled and read within one tick.</summary>
            readonly List<Vector3> points = new List<Vector3>();

            static readonly Color Line = new Color(.85f, .9f, .95f);

            public override void OnTick(float dt)
            {
                // the rod's hook level rides the blades' level
                if (Rod != null) Rod.HookLevel = Blades != null ? Blades.Level : 0;

                if (Time.time < collapsedUntil) { WeaponMods.Silence(Element.Steel); return; }
                if (Blades == null) return;

                lineTimer -= dt;
                if (lineTimer > 0f) return;
                lineTimer = LineEvery;

                // lines from his hand to random blades
                Blades.GetBladePositions(points);
                if (points.Count == 0) return;

                var rig = Host.Kit != null ? Host.Kit.ModelRig : null;
                var from = rig != null && rig.HandR != null ? rig.HandR.position : Player.Position;

                // more lines at higher tiers; the top tier takes the steel colour
                int tier = TackleLooks.Tier(Blades.Level);
                Color tone = tier >= 5 ? TackleLooks.Steel(tier) : Line;
                // Integer division: tiers 0–1 draw 1 line, tier 5 draws 3, and from tier 5 on the
                // lines take the steel colour.
                for (int i = 0; i < 1 + tier / 2; i++)
                    ZapArc.Play(from, points[UnityEngine.Random.Range(0, points.Count)], tone,
                        .192f, .02f);
            }
        }

        // ---------------------------------------------------------------------------------------------------
        // The generic cells: the same perks as the plain fusions, re-worded for the Fisherman.

        sealed class LiveWireZap : PerkCell
        {
            public override void ApplyMods()
            {
                var rod = RodOf(Host);
                // `is null` is a plain reference check that bypasses any == overload.
                if (!(rod is null)) rod.LiveWireCharges = true;
            }
        }

        sealed class HeavyAura : PerkCell
        {
            public const float TideWider = 1.25f;
            /// <summary>While a lure is soaking the aura centres on it; with Tide Pool active it widens instead.</summary>
            public override void OnTick(float dt)
            {
                var rod = RodOf(Host);
                if (rod == null || Aura == null) return;
                // A search radius of 100 effectively finds a soaking lure anywhere near the
                // player.
                var lure = rod.SoakingLureNear(Player.Position, 100f);
                if (lure == null) return;                           // no lure: nothing to do

                // While "fisherman.aura" is above stage 0, the lure only widens the aura by 1.25;
                // otherwise the aura is centred on the lure at ground level, without TidePool's
                // 0.9 lift.
                if (FusionHost.StageOf("fisherman.aura") > 0) WeaponMods.MulDynamicRadius(Element.Holy, TideWider);
                else Aura.SetCenter(lure.Position);
            }
        }

        sealed class ExtraRodZap : PerkCell
        {
            public const float Every = 1f, Width = 1f, Share = 1.5f;
            public const float SelfChance = .2f, SelfShare = .02f;
            float timer;

            public override void OnTick(float dt)
            {
                // The timer resets before the rod check, so the whole test runs once per second.
                timer -= dt; if (timer > 0f) return; timer = Every;
                var rod = RodOf(Host); if (rod == null) return;

                FishingLure a = null, b = null;
                foreach (var l in rod.Lures)
                {
                    if (l == null || !l.IsSoaking) continue;
                    // Takes the first two soaking lures in list order; any others are ignored.
                    if (a == null) a = l; else { b = l; break; }
                }
                if (a == null || b == null) return;                 // needs two soaking
                ZapArc.Play(a.Position + Vector3.up * .3f, b.Position + Vector3.up * .3f, StatusTuning.ShockColor, .35f, .08f);
                // The line is 1 wide and deals 1.5 × ZapDamage. It is followed by a 20% chance of
                // taking 2% of max health.
                FusionUtil.LineHit(Stats, a.Position, b.Position, Width, rod.ZapDamage * Share, Element.Shock);
                if (UnityEngine.Random.value < SelfChance) HurtPlayer(SelfShare);
            }
        }

        sealed class GlowZap : PerkCell
        {
            /// <summary>
            /// Always prefers a lure-side target, without the 70% roll EelStrike uses below stage
            /// 3.
            /// </summary>
            public override Enemy PickStrikeTarget(List<Enemy> inRange) { return AtLure(Host, inRange); }
        }

        sealed class FrenzyAura : PerkCell
        {
            public const float HealShare = .05f, Softer = .85f;

            Action<Enemy, float> onBite;
            protected override void OnBind() { onBite = OnBite; SpectralShark.Bit += onBite; }
            public override void OnUnbind() { SpectralShark.Bit -= onBite; }
            /// <summary>
            /// Each call multiplies SharkScale by 0.85.
            /// </summary>
            public override void ApplyMods() { var rod = RodOf(Host); if (!(rod is null)) rod.SharkScale *= Softer; }
            /// <summary>
            /// Stage is checked per bite because the subscription lasts from bind to unbind. A
            /// 40-damage bite heals 2.
            /// </summary>
            void OnBite(Enemy e, float damage) { if (Stage > 0) Player.Health.Heal(damage * HealShare, false, true); }
        }
    }
}
