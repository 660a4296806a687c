/*
 * Wires the crossing guard's signal (Stop, Go, Amber) into nine weapon behaviours. Register
 * appends four fusions built with FusionCatalog.Make and five perk cells built with
 * FusionCatalog.Cell. Four of them derive from SignalFusion, which caches the host's
 * CrossingGuardKit, subscribes to its SignalChanged event on bind and forwards flips only while
 * Stage is above zero. The perk cells either change weapon mods in ApplyMods or subscribe to the
 * kit's or GhostCar's events and detach in OnUnbind. Per-frame work runs in OnTick, and enemy
 * lists borrowed with AreaHits.Rent are handed back with AreaHits.Return in the same call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// Crossing Guard fusions. The sign flips between Stop, Go and Amber, and each
    /// fusion reacts to the flip: Red stops and banks, Green releases what was banked.
    public static class CrossingGuardFusions
    {
        /// <summary>
        /// Catalog id shared by the four Make entries; each perk cell passes its own id instead.
        /// </summary>
        private const string Id = "crossingguard";

        /// <summary>
        /// Appends in a fixed order and never checks for entries already present, so calling this
        /// twice adds every entry again.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new PressureCooker(), Id, "Pressure Cooker", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new GreenLightHalo(), Id, "Green Light Halo", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new SignalBox(), Id, "Signal Box", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new WheelSpokes(), Id, "Wheel Spokes", typeof(OrbitWeapon), 3));
            into.Add(FusionCatalog.Cell(new FineBolt(), "fine", "Jaywalking Fine + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.FireBolt));
            into.Add(FusionCatalog.Cell(new RedLightZap(), "redlight", "Longer Red Light + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new RiotBolt(), "riot", "Riot Control + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new RushHourZap(), "rushhour", "Rush Hour + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new BigSignAura(), "bigsign", "Bigger Sign + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
        }

        private static CrossingGuardKit KitOf(FusionHost h)
        {
            // The 'as' cast yields null when the host's kit is not a CrossingGuardKit, which is
            // why every caller null-checks the result.
            return h.Kit as CrossingGuardKit;
        }

        private static RightOfWayWeapon SignOf(FusionHost h)
        {
            // Null when the signature weapon is not a RightOfWayWeapon; callers then fall back to
            // literal radii and times.
            return h.Signature as RightOfWayWeapon;
        }

        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            // Height is ignored, so only the XZ plane counts: points (0,5,0) and (3,0,4) give 9 +
            // 16 = 25.
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        private static bool Red(CrossingGuardKit kit)
        {
            // Only Stop counts as red; Go and Amber both return false, and so does a missing kit.
            return kit != null && kit.Light == CrossingGuardKit.Signal.Stop;
        }

        // --- Shared --------------------------------------------------------------

        // Every fusion that reacts to the sign subscribes to its flips the same way,
        // and only hears them while it has a stage.
        #region Shared
        private abstract class SignalFusion : Fusion
        {
            /// <summary>
            /// Set once in OnBind; every subclass reads it and null-checks it before use.
            /// </summary>
            protected CrossingGuardKit Kit;
            /// <summary>
            /// The delegate is stored so OnUnbind removes the same instance it added; removing a
            /// freshly built lambda would leave the subscription in place.
            /// </summary>
            private System.Action<CrossingGuardKit.Signal> onSignal;

            protected override void OnBind()
            {
                Kit = KitOf(Host);
                // Stage is read when the flip arrives, not at bind time, so a fusion at stage 0
                // stays subscribed but ignores flips until it gains a stage again.
                onSignal = s => { if (Stage > 0) OnSignal(s); };
                if (Kit != null) Kit.SignalChanged += onSignal;
            }

            public override void OnUnbind()
            {
                // Subclasses that override OnUnbind call this base first, so the signal handler is
                // always detached before their own cleanup.
                if (Kit != null) Kit.SignalChanged -= onSignal;
            }

            /// <summary>
            /// No-op by default; overrides receive only flips that arrive while Stage &gt; 0.
            /// </summary>
            protected virtual void OnSignal(CrossingGuardKit.Signal s) { }
        }
        #endregion

        // --- Pressure Cooker -----------------------------------------------------

        private sealed class PressureCooker : SignalFusion
        {
            /// <summary>Share of fire damage a moving enemy takes; stopped ones take it all.</summary>
            public const float Moving = 0.5f;

            /// <summary>How often burning spreads while the sign is Red, and how far.</summary>
            public const float SpreadEvery = 0.5f, SpreadRange = 2.5f;

            /// <summary>How long a released burn takes to arrive per metre of distance
            /// from the player: 30 ms per metre.</summary>
            public const float WaveSecondsPerMetre = 0.03f, SpitKick = 4f;

            /// <summary>Most pending burns held at once.</summary>
            public const int MaxWave = 40;

            /// <summary>Volleys the fuse can bank.</summary>
            public const int Bank = 3;

            /// <summary>
            /// One delayed burn: the target is held as an EnemyRef so it can be checked for
            /// validity on arrival, and At is the Time.time at which it lands.
            /// </summary>
            private struct Wave
            {
                public EnemyRef E;
                public float Power;
                public float At;
            }

            /// <summary>
            /// Pending burns, capped at MaxWave; once the list is full, new releases are dropped
            /// rather than replacing older ones.
            /// </summary>
            private readonly List<Wave> wave = new List<Wave>(MaxWave);

            /// <summary>
            /// Scratch lists reused by SortBoltTargets on every call so sorting does not allocate.
            /// </summary>
            private readonly List<Enemy> stoppedFirst = new List<Enemy>(16), moving = new List<Enemy>(16);
            /// <summary>
            /// Banks up to Bank volleys; Spit spends from it and OnStageChanged empties it.
            /// </summary>
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            /// <summary>
            /// Kept so OnUnbind can remove the same handler from Banking.Released.
            /// </summary>
            private System.Action<Enemy, float> onReleased;
            /// <summary>
            /// Counts down toward the next Red spread pass; it is only touched while the spread is
            /// running, so it keeps its value between Red phases.
            /// </summary>
            private float spreadTimer;
            /// <summary>
            /// Cached so every FusionHost.Defer call receives the same delegate instance.
            /// </summary>
            private System.Action spit;
            /// <summary>The deferred spit is single-flight: queued at most once between runs.</summary>
            private bool spitQueued;
            /// <summary>
            /// Sticky request flag: if any Queue call since the last Spit asked for all, the next
            /// Spit spends every banked volley.
            /// </summary>
            private bool spitAll;

            protected override void OnBind()
            {
                // Base runs first so Kit is cached and the signal handler attached before this
                // class adds its own subscription.
                base.OnBind();
                onReleased = (e, amount) =>
                {
                    // Burns are only queued at Stage 3 or above.
                    if (Stage < 3 || wave.Count >= MaxWave) return;
                    float metres = Mathf.Sqrt(FlatSqr(e.Position, Player.Position));
                    // Arrival delay grows with flat distance from the player: an enemy 10 m away
                    // gets At = now + 10 × 0.03 = 0.3 s.
                    wave.Add(new Wave { E = new EnemyRef(e), Power = amount, At = Time.time + metres * WaveSecondsPerMetre });
                };
                spit = Spit;
                Banking.Released += onReleased;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                // Detach first, then zero FireLevel so the kit does not keep showing this fusion's
                // fire after unbinding.
                Banking.Released -= onReleased;
                if (Kit != null) Kit.FireLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                // Only a drop to stage 0 or below resets anything; raising or lowering between
                // positive stages keeps the banked volleys.
                if (stage > 0) return;
                fuse.Clear();
                if (Kit != null) Kit.FireLevel = 0;
                Transform sign = SignFace();
                if (sign != null) FuseFlame.Out(sign);
            }

            private Transform SignFace()
            {
                // Null when there is no kit or no model rig; callers then use a point near the
                // player instead.
                return Kit != null && Kit.ModelRig != null ? Kit.ModelRig.Point("Sign") : null;
            }

            private void Queue(bool all)
            {
                // OR-ing means a later Queue(false) cannot cancel an earlier Queue(true) that is
                // still waiting.
                spitAll |= all;
                // Coalesces requests: Queue(false) then Queue(true) in the same frame produce one
                // deferred Spit that spends everything banked.
                if (spitQueued) return;
                spitQueued = true;
                FusionHost.Defer(spit);
            }

            private void Spit()
            {
                // Both flags are cleared before the early-return checks, so a request dropped here
                // does not carry over to a later run.
                spitQueued = false;
                bool all = spitAll;
                spitAll = false;
                if (Stage <= 0 || Bolt == null) return;
                Transform sign = SignFace();
                // Without a sign face, volleys come from one unit above the player; the loop then
                // fires from 0.3 below this point.
                Vector3 at = sign != null ? sign.position : Player.Position + Vector3.up;
                int released = 0;
                // Spends fuse.Banked volleys when all was requested, otherwise one, and stops
                // early when the fuse is no longer Ready or FireVolleyFrom returns false; with 3
                // banked and all set, up to three volleys go out, each spending one charge.
                for (int i = all ? fuse.Banked : 1; i > 0 && fuse.Ready; i--)
                {
                    if (!Bolt.FireVolleyFrom(at - Vector3.up * 0.3f, 1f)) break;
                    fuse.Spend();
                    released++;
                }

                // Spit effects and recoil are shown only when at least one volley actually fired.
                if (released == 0) return;
                if (Kit != null) Kit.SpitFire(at, released);
                if (Kit != null && Kit.ModelAnimator != null) Kit.ModelAnimator.Recoil(4f);
            }

            public override float SharedHitScale(Element element, Enemy e)
            {
                // Fire hits on enemies that are not stunned are scaled to 0.5; stunned enemies and
                // every other element take 1.
                return element == Element.Fire && !e.IsStunned ? Moving : 1f;
            }

            // Stopped enemies first, moving ones after, each band in its original order.
            public override void SortBoltTargets(List<Enemy> targets)
            {
                // Stable partition: stunned enemies move to the front and each band keeps its
                // original order.
                stoppedFirst.Clear();
                moving.Clear();
                foreach (Enemy e in targets) (e.IsStunned ? stoppedFirst : moving).Add(e);
                // When nothing is stunned the list is left exactly as given, avoiding the clear
                // and copy.
                if (stoppedFirst.Count == 0) return;
                targets.Clear();
                targets.AddRange(stoppedFirst);
                targets.AddRange(moving);
            }

            // --- Red ---

            protected override void OnSignal(CrossingGuardKit.Signal s)
            {
                // A Stop flip while the fuse is Ready asks for a full spend; Go and Amber never
                // reach this branch.
                if (s == CrossingGuardKit.Signal.Stop && fuse.Ready) Queue(true);

                // Only Go at Stage 3 draws the rings; an Amber flip does nothing in this method.
                if (s != CrossingGuardKit.Signal.Go || Stage < 3) return;
                Vector3 at = Player.Position + Vector3.down * 0.9f;
                RightOfWayWeapon sign = SignOf(Host);
                float r = sign != null ? sign.GoRadius : 6f;
                // Three concentric rings at thirds of the Go radius: with GoRadius 6 they have
                // radii 2, 4 and 6, and their last argument grows 0.32, 0.44, 0.56.
                for (int i = 1; i <= 3; i++)
                    Fx.Ring(at + Vector3.up * 0.2f, StatusTuning.BurnColor, r * i / 3f, 28, 0.2f + 0.12f * i);
            }

            public override void OnTick(float dt)
            {
                // Runs every tick regardless of stage or signal.
                WeaponMods.Silence(Element.Fire);

                // Mirrors the bolt's level onto the kit, or 0 when there is no bolt.
                if (Kit != null) Kit.FireLevel = Bolt != null ? Bolt.Level : 0;

                if (Bolt != null)
                {
                    // fuse.Tick advances charging at the bolt's volley interval and returns a flag
                    // that, when true, triggers a single-volley spit on the next line.
                    bool released = fuse.Tick(dt, Bolt.VolleyInterval);

                    // While Red, a Ready fuse keeps requesting single volleys, one deferred Spit
                    // per queue cycle.
                    if ((Red(Kit) && fuse.Ready) || released) Queue(false);
                    Transform face = SignFace();
                    if (face != null)
                    {
                        FuseFlame flame = FuseFlame.On(face);
                        // The flame is lit whenever a volley is available and shows as fused only
                        // when the bank is full.
                        flame.Lit = fuse.Ready;
                        flame.Fused = fuse.Banked >= fuse.Max;
                    }
                }

                // Pending burns land on whoever is still valid when they arrive.
                for (int i = wave.Count - 1; i >= 0; i--)
                {
                    // The loop walks backwards so RemoveAt does not skip the entry that slides
                    // into the freed slot.
                    Wave w = wave[i];
                    if (Time.time < w.At) continue;
                    wave.RemoveAt(i);
                    // Burns whose target is no longer valid are dropped silently; each landed burn
                    // ignites with its stored power for 3.
                    if (w.E.Valid) w.E.Enemy.Ignite(w.Power, 3f);
                }

                // The spread only runs at Stage 2 or above and only while the sign is Red.
                if (Stage < 2 || !Red(Kit)) return;
                spreadTimer -= dt;
                if (spreadTimer > 0f) return;
                spreadTimer = SpreadEvery;

                List<Enemy> hits = AreaHits.Rent();
                List<Enemy> near = AreaHits.Rent();
                RightOfWayWeapon sign = SignOf(Host);
                // Sources are searched around the player out to the Stop radius plus 2, or 9 when
                // there is no RightOfWayWeapon.
                EnemyRegistry.Query(Player.Position, sign != null ? sign.StopRadius + 2f : 9f, near);
                foreach (Enemy src in near)
                {
                    // A source must be alive, stunned and already burning.
                    if (!src.IsAlive || !src.IsStunned || !src.IsBurning) continue;
                    EnemyRegistry.Query(src.Position, SpreadRange, hits);
                    foreach (Enemy e in hits)
                    {
                        // Fire only spreads to other living, stunned enemies that are not yet
                        // burning, so a target is never re-ignited by this pass.
                        if (e == src || !e.IsAlive || !e.IsStunned || e.IsBurning) continue;
                        // Ignition power is the source's BurnDps divided by 0.2: a source at 4 DPS
                        // ignites its neighbours at 20.
                        e.Ignite(src.BurnDps / 0.2f, 3f);
                    }
                }

                // Both rented lists go back before returning; the hits list is reused for every
                // source.
                AreaHits.Return(hits);
                AreaHits.Return(near);
            }
        }

        // --- Green Light Halo ---
        //
        // While the sign is Red the halo holds and builds; the Go that follows pops it
        // for a multiple of its damage, bigger the longer the sign was red.

        private sealed class GreenLightHalo : SignalFusion
        {
            /// <summary>The Go pop's multiplier over one hit of the Halo, before
            /// the held bonus stacks on top.</summary>
            public const float PulseShare = 3f;

            /// <summary>Seconds of held Red per extra share of the Go pop.</summary>
            public const float HeldTick = 0.5f;

            /// <summary>
            /// Fraction of max health healed per second at Stage 3 while the sign is not Red: with
            /// 500 max health that is 2 per second.
            /// </summary>
            public const float HealPerSecond = 0.004f;

            /// <summary>Knockback of the Go pop.</summary>
            public const float Push = 6f;

            /// <summary>
            /// Seconds of Red counted at Stage 2 or above; it is reset only when a Go pops, so Red
            /// time across several Stop phases without a Go between adds up.
            /// </summary>
            private float held;

            public override void OnStageChanged(int stage)
            {
                // Dropping to stage 0 or below zeroes the kit's holy level; held is left as it is.
                if (stage <= 0 && Kit != null) Kit.HolyLevel = 0;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                // Clears the kit's holy level after base detaches the signal handler.
                if (Kit != null) Kit.HolyLevel = 0;
            }

            public override void OnTick(float dt)
            {
                // Mirrors the aura's level onto the kit, or 0 when there is no aura.
                if (Kit != null) Kit.HolyLevel = Aura != null ? Aura.Level : 0;
                // The halo takes the colour the sign is showing.
                if (Aura != null && Kit != null)
                    Aura.TintOverride = Kit.Light == CrossingGuardKit.Signal.Stop ? CrossingGuardKit.StopRed
                        : Kit.Light == CrossingGuardKit.Signal.Go ? CrossingGuardKit.GoGreen
                        : CrossingGuardKit.Amber;

                // Red silences Holy and returns early, so the Stage 3 heal below never runs while
                // the sign is Red.
                if (Red(Kit))
                {
                    WeaponMods.Silence(Element.Holy);

                    if (Stage >= 2) held += dt;
                    // Brightening climbs with held time and caps at 0.5 after 3 s: held 1.5 gives
                    // 0.25.
                    if (Stage >= 2 && Aura != null) Aura.Brighten(Mathf.Clamp01(held / 3f) * 0.5f);
                    return;
                }

                if (Stage >= 3 && Aura != null)
                    Player.Health.Heal(Player.Health.Max * HealPerSecond * dt, false, true);
            }

            protected override void OnSignal(CrossingGuardKit.Signal s)
            {
                // Without an aura, nothing happens and held is not reset.
                if (Aura == null) return;
                if (Stage >= 3)
                {
                    // At Stage 3 every flip draws a ring in the colour of the new signal,
                    // including Amber.
                    Vector3 ringAt = Aura.Center + Vector3.down * 0.8f;
                    Fx.Ring(ringAt, s == CrossingGuardKit.Signal.Go ? CrossingGuardKit.GoGreen
                        : s == CrossingGuardKit.Signal.Stop ? CrossingGuardKit.StopRed : CrossingGuardKit.Amber,
                        Aura.CurrentRadius, 36, 0.4f);
                }

                if (s != CrossingGuardKit.Signal.Go) return;
                // Pop multiplier is PulseShare plus one share per HeldTick of Red at Stage 2 or
                // above: held 2 s gives 3 + 4 = 7 times CurrentDamage; at Stage 1 it stays 3.
                float pop = PulseShare + (Stage >= 2 ? held / HeldTick : 0f);
                held = 0f;

                Fx.Ring(Aura.Center + Vector3.down * 0.7f, CrossingGuardKit.GoGreen, Aura.CurrentRadius, 36, 0.35f);
                Aura.Flare(1f);
                // Deals the pop as Holy damage over the aura's current radius with Push knockback.
                AreaHits.Damage(Stats, Aura.Center, Aura.CurrentRadius, Aura.CurrentDamage * pop, Push, null, false, EquipmentDamage.Other, null, Element.Holy, CarrierType.None);
            }
        }

        // --- Signal Box ---
        //
        // Red marks stopped enemies with charge; Go strikes everything marked at once
        // and releases the banked volleys.
        private sealed class SignalBox : SignalFusion
        {
            /// <summary>How often a strike prefers a stopped enemy.</summary>
            public const float Prefer = 0.8f;

            /// <summary>Damage scale of the Stage 2 Go re-strikes, and the rail and crackle cadences.</summary>
            public const float GoScale = 0.8f, RailEvery = 0.4f, CrackleEvery = 0.25f;
            /// <summary>
            /// Cap on Stage 2 re-strikes per Go flip.
            /// </summary>
            public const int MaxGoStrikes = 8;
            /// <summary>
            /// Volleys the fuse can bank while waiting for a Go.
            /// </summary>
            public const int Bank = 3;
            /// <summary>
            /// Cap on stored marks; Mark stops adding once it is reached.
            /// </summary>
            public const int MaxMarked = 24;

            /// <summary>
            /// Spent by Mark during Red and emptied by SpendAll on Go.
            /// </summary>
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            /// <summary>
            /// Marks made during Red, cleared on each Go and when the stage drops to 0; the same
            /// enemy can appear more than once.
            /// </summary>
            private readonly List<EnemyRef> marked = new List<EnemyRef>(MaxMarked);
            /// <summary>
            /// Scratch list of stunned candidates rebuilt by each Mark call.
            /// </summary>
            private readonly List<Enemy> stopped = new List<Enemy>(16);
            private float railTimer;
            private float crackleTimer;

            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                // A drop to stage 0 or below clears both the bank and the pending marks.
                fuse.Clear();
                marked.Clear();
                if (Kit != null) Kit.ZapLevel = 0;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null) Kit.ZapLevel = 0;
            }

            /// <summary>
            /// Visual tier from the lightning weapon's level, computed from 0 when there is no Zap.
            /// </summary>
            private int Tier => SignalLooks.Tier(Zap != null ? Zap.Level : 0);

            public override void ApplyMods()
            {
                // Strikes are tinted Go green.
                if (Zap != null) Zap.TintOverride = CrossingGuardKit.GoGreen;
            }

            private Vector3 SignFace()
            {
                Transform sign = Kit != null && Kit.ModelRig != null ? Kit.ModelRig.Point("Sign") : null;
                // Falls back to 1.5 units above the player when there is no sign point.
                return sign != null ? sign.position : Player.Position + Vector3.up * 1.5f;
            }

            // --- Red: mark the stopped enemies ---

            private bool Mark()
            {
                // Mark assumes Zap is set; its only caller checks that first.
                stopped.Clear();
                List<Enemy> hits = AreaHits.Rent();
                EnemyRegistry.Query(Player.Position, Zap.Range, hits);
                foreach (Enemy e in hits) if (e.IsAlive && e.IsStunned) stopped.Add(e);
                AreaHits.Return(hits);
                // Returning false when no stunned enemy is in range lets the caller keep the fuse
                // Ready instead of spending it.
                if (stopped.Count == 0) return false;

                RightOfWayWeapon sign = SignOf(Host);
                // Charge lasts the Stop time plus 1 s: 2.5 s with the 1.5 fallback.
                float hold = (sign != null ? sign.StopTime : 1.5f) + 1f;
                float power = LevelPower(25f, 10f);
                int count = Zap.StrikeCount;
                for (int i = 0; i < count && marked.Count < MaxMarked; i++)
                {
                    // Targets are drawn with replacement, so a small group can receive several of
                    // the StrikeCount marks on one enemy.
                    Enemy e = stopped[Random.Range(0, stopped.Count)];
                    marked.Add(new EnemyRef(e));
                    e.Charge(power, hold);
                    SignalLooks.MarkFlash(e, Tier);
                }

                return true;
            }

            /// <summary>
            /// Random.value is at least 0.8 about a fifth of the time, which returns null at once;
            /// otherwise the first living stunned enemy in list order is returned, or null if none.
            /// </summary>
            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                // Most strikes go to a stopped enemy when one is in range.
                if (Random.value >= Prefer) return null;
                foreach (Enemy e in inRange) if (e.IsAlive && e.IsStunned) return e;
                return null;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // Only the lightning weapon's own hits on living, stunned enemies add charge,
                // equal to the damage dealt.
                if (w != Zap || !e.IsAlive || !e.IsStunned) return;
                RightOfWayWeapon sign = SignOf(Host);
                e.Charge(damage, (sign != null ? sign.StopTime : 1.5f) + 1f);
            }

            // --- Green ---

            protected override void OnSignal(CrossingGuardKit.Signal s)
            {
                // Only Go acts; Stop and Amber are ignored here.
                if (s != CrossingGuardKit.Signal.Go || Zap == null) return;
                Vector3 from = SignFace();
                bool fired = false;
                int tier = Tier;

                // Every strike a Go sets off lands at once.
                using (Banking.SignalScope _ = Banking.Signal())
                {
                    // Every stored mark is struck once per entry, so duplicated marks strike the
                    // same enemy again; invalid refs are skipped.
                    foreach (EnemyRef r in marked)
                    {
                        if (!r.Valid) continue;
                        SignalLooks.StrikeFlash(r.Enemy, tier, true);
                        Zap.ArcStrike(from, r.Enemy, 1f);
                        fired = true;
                    }

                    // Marks are consumed whether or not their strikes landed.
                    marked.Clear();

                    // What was banked goes now, on whoever is in reach.
                    for (int i = fuse.SpendAll(); i > 0; i--)
                        for (int k = 0, n = Zap.StrikeCount; k < n; k++)
                        {
                            // SpendAll returns the number of banked volleys and each fires
                            // StrikeCount strikes at random nearby enemies; with 2 banked and
                            // StrikeCount 3 that is up to 6. When no enemy is found the inner loop
                            // breaks but the next volley still tries.
                            Enemy e = FusionUtil.RandomNear(Player.Position, Zap.Range);
                            if (e == null) break;
                            SignalLooks.StrikeFlash(e, tier, false);
                            Zap.ArcStrike(from, e, 1f);
                            fired = true;
                        }

                    // Stage 2 re-strikes stopped, charged enemies, capped per Go.
                    if (Stage >= 2)
                    {
                        // Re-strikes at GoScale damage hit living, stunned, charged enemies in
                        // query order, up to MaxGoStrikes; enemies just struck from marks can
                        // qualify again.
                        List<Enemy> near = AreaHits.Rent();
                        EnemyRegistry.Query(Player.Position, Zap.Range, near);
                        int done = 0;
                        foreach (Enemy e in near)
                        {
                            if (done >= MaxGoStrikes) break;
                            if (!e.IsAlive || !e.IsStunned || !e.IsCharged) continue;
                            done++;
                            SignalLooks.StrikeFlash(e, tier, true);
                            Zap.ArcStrike(from, e, GoScale);
                        }

                        AreaHits.Return(near);
                    }
                }

                // ReportFired is called once per Go, and only when at least one strike went out.
                if (fired) Zap.ReportFired();
            }

            public override void OnTick(float dt)
            {
                // Runs every tick regardless of stage or signal.
                WeaponMods.Silence(Element.Shock);

                if (Kit != null)
                    Kit.ZapLevel = Zap != null ? Zap.Level : 0;

                if (Zap != null)
                {
                    if (Red(Kit))
                    {
                        // During Red the fuse charges at the weapon's volley interval; a Ready
                        // fuse with no stunned enemy in range stays Ready.
                        fuse.Tick(dt, Zap.VolleyInterval);
                        // The fuse is spent only once a mark actually landed.
                        if (fuse.Ready && Mark()) fuse.Spend();

                        // Marked enemies crackle while the sign is Red.
                        crackleTimer -= dt;
                        // Crackle interval shrinks with tier: CrackleEvery × Lerp(1.2, 0.5, (tier
                        // − 1)/4) gives 0.3 s at tier 1 and 0.125 s at tier 5; Mathf.Lerp clamps
                        // t, so tiers below 1 also give 0.3 s.
                        if (crackleTimer <= 0f)
                        {
                            int tier = Tier;
                            crackleTimer = CrackleEvery * Mathf.Lerp(1.2f, 0.5f, (tier - 1) / 4f);
                            Enemy prev = null;
                            foreach (EnemyRef r in marked)
                            {
                                if (!r.Valid) continue;
                                // Each valid mark is linked to the previous valid one, drawing a
                                // chain through the marked enemies.
                                SignalLooks.MarkedCrackle(r.Enemy, prev, tier);
                                prev = r.Enemy;
                            }
                        }
                    }
                    else if (fuse.Banked < fuse.Max)
                    {
                        // Outside Red the fuse only charges while the bank is below its maximum.
                        fuse.Tick(dt, Zap.VolleyInterval);
                    }
                }

                // Stage 3: active crosswalks wet and charge the enemies standing on them.
                if (Stage < 3 || Crosswalk.Active.Count == 0) return;
                // Rail pulses run every RailEvery seconds at Stage 3 while any crosswalk is
                // active.
                railTimer -= dt;
                if (railTimer > 0f) return;
                railTimer = RailEvery;

                float power = LevelPower(10f, 3f);

                List<Enemy> hits = AreaHits.Rent();
                foreach (Crosswalk rail in Crosswalk.Active)
                {
                    Vector3 rp = rail.StartPoint, rq = rail.EndPoint;
                    // The query circle is centred on the rail's midpoint with radius half its
                    // length plus 2 (a 10 m rail gives 7); Covers then keeps only enemies actually
                    // on the rail.
                    EnemyRegistry.Query((rp + rq) * 0.5f, Vector3.Distance(rp, rq) * 0.5f + 2f, hits);
                    foreach (Enemy e in hits)
                    {
                        if (!e.IsAlive || !rail.Covers(e.Position, e.Radius)) continue;
                        e.AddWet(1f);
                        e.Charge(power, 1f);
                    }

                    // Each rail has a 50% chance per pulse to show arcs across four segments of
                    // its ground line, at 0, 0.25, 0.5, 0.75 and 1.
                    if (Random.value < 0.5f)
                        for (int k = 0; k < 4; k++)
                            ZapArc.Play(rail.GroundPoint(k / 4f, 0f) + Vector3.up * 0.1f,
                                rail.GroundPoint((k + 1) / 4f, 0f) + Vector3.up * 0.1f, SignalLooks.Arc(Tier), 0.2f, 0.05f);
                }

                // The single rented list is reused for every rail and returned once at the end.
                AreaHits.Return(hits);
            }
        }

        // --- Wheel Spokes ---
        //
        // A red sign stops the wheel where it is; a green flip lands the held contact
        // damage at every spoke, bigger the longer it was stopped.

        private sealed class WheelSpokes : SignalFusion
        {
            /// <summary>
            /// Radius of each spoke's landing hit.
            /// </summary>
            public const float HitRadius = 1.5f;
            /// <summary>
            /// Base landing multiplier over the wheel's contact damage before frozen time adds to
            /// it.
            /// </summary>
            public const float HardShare = 2f;
            public const float PerSecond = 0.5f;
            /// <summary>
            /// Width of each Stage 3 fling or line hit.
            /// </summary>
            public const float SpokeWidth = 0.7f;

            /// <summary>Share of the Wheel's contact damage the Stage 3 spoke lines deal.</summary>
            public const float SpokeShare = 1.5f;

            public const float Push = 8f;

            /// <summary>
            /// Filled by GetBladePositions on each Go.
            /// </summary>
            private readonly List<Vector3> points = new List<Vector3>(16);
            /// <summary>
            /// Seconds spent frozen during Red; reset on each Stop flip and after each Go pop.
            /// </summary>
            private float frozen;

            public override void ApplyMods()
            {
                if (Blades != null) Blades.SkinOverride = BladeSkin.Sign;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && Kit != null) Kit.WheelLevel = 0;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null) Kit.WheelLevel = 0;
            }

            public override void OnTick(float dt)
            {
                // Mirrors the blades' level onto the kit, or 0 without blades.
                if (Kit != null) Kit.WheelLevel = Blades != null ? Blades.Level : 0;
                // Anything but Red, including Amber, shows Go on the blades.
                if (Blades != null) Blades.SignShowsGo = !Red(Kit);

                if (!Red(Kit)) return;
                // Without blades Steel is silenced instead; frozen still counts up either way.
                if (Blades != null) Blades.Freeze();
                else WeaponMods.Silence(Element.Steel);
                frozen += dt;
            }

            protected override void OnSignal(CrossingGuardKit.Signal s)
            {
                // A Stop flip restarts the frozen count; Amber changes nothing, and a Go without
                // blades leaves frozen as it was.
                if (s != CrossingGuardKit.Signal.Go || Blades == null)
                {
                    if (s == CrossingGuardKit.Signal.Stop) frozen = 0f;
                    return;
                }

                float hit = Blades.CurrentDamage;
                // At Stage 2 or above each frozen second adds half a share: 2 × (1 + 0.5 × 2) = 4
                // after 2 s frozen; at Stage 1 the multiplier stays 2.
                float landing = HardShare * (Stage >= 2 ? 1f + 0.5f * frozen : 1f);
                Vector3 at = Blades.Center;

                RightOfWayWeapon sign = SignOf(Host);
                // Fling distance comes from the Go radius, or 6 without a RightOfWayWeapon.
                float reach = sign != null ? sign.GoRadius : 6f;

                // The landing damage first, while enemies are still where the spokes stopped.
                Blades.GetBladePositions(points);
                // Spoke positions are read before Pulse, so landing hits use where the blades
                // stood when the flip came.
                Blades.Pulse(1f);
                foreach (Vector3 p in points)
                {
                    Fx.Burst(FxKind.Spark, p, CrossingGuardKit.GoGreen, 6, 4f, 0.12f, 0.3f, 0.2f);
                    // Each spoke deals its landing damage as Steel in a 1.5 radius with knockback
                    // 8.
                    AreaHits.Damage(Stats, p, HitRadius, hit * landing, 8f, null, false, EquipmentDamage.Other, null, Element.Steel, CarrierType.None);
                }

                // Stage 3 flings each spoke outward; a spoke that cannot fling hits along the line instead.
                if (Stage >= 3)
                    foreach (Vector3 p in points)
                    {
                        // Direction is flattened to the ground plane, and a spoke within 0.1 m of
                        // the centre is skipped since it has no usable direction.
                        Vector3 d = p - at;
                        d.y = 0f;
                        if (d.sqrMagnitude < 0.01f) continue;
                        Vector3 off = at + d.normalized * reach;
                        // When Fling reports success the spoke needs nothing more; otherwise the
                        // same path is hit as a line at SpokeShare of the contact damage.
                        if (Blades.Fling(off, SpokeWidth, 0.75f, true, 0.6f))
                            continue;
                        FusionUtil.LineHit(Stats, p, off, SpokeWidth, hit * SpokeShare, Element.Steel, CarrierType.None);
                    }

                // Cleared only after a Go has been handled with blades present.
                frozen = 0f;
            }
        }

        // --- Jaywalking Fine ---

        private sealed class FineBolt : PerkCell
        {
            /// <summary>
            /// Bonus added per stage: Stage 2 adds 0.6 to Banking.FineBonus.
            /// </summary>
            public const float PerRank = 0.3f;

            public override void ApplyMods()
            {
                // Adds to the shared bonus rather than assigning it.
                Banking.FineBonus += PerRank * Stage;
            }
        }

        // --- Longer Red Light ---
        //
        // On Go, stopped and charged enemies in range take a shock; striking enough of
        // them at once shocks the player too.

        private sealed class RedLightZap : PerkCell
        {
            /// <summary>Most enemies shocked per Go, and how many it takes for the player to be hit back.</summary>
            public const int MaxShocked = 8, MaxCharge = 5;

            /// <summary>Share of the player's health the hit back costs.</summary>
            public const float SelfShare = 0.02f;
            /// <summary>
            /// Subscribes directly instead of through SignalFusion, so it does its own Stage check.
            /// </summary>
            private CrossingGuardKit kit;
            /// <summary>
            /// Stored so OnUnbind removes the same delegate it added.
            /// </summary>
            private System.Action<CrossingGuardKit.Signal> onSignal;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onSignal = OnSignal;
                if (kit != null) kit.SignalChanged += onSignal;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.SignalChanged -= onSignal;
            }

            private void OnSignal(CrossingGuardKit.Signal s)
            {
                if (Stage <= 0) return;
                if (s != CrossingGuardKit.Signal.Go || Zap == null) return;
                // Shock power scales linearly with stage: Stage 3 deals three times the
                // LevelPower(10, 3) value.
                float power = LevelPower(10f, 3f) * Stage;

                List<Enemy> hits = AreaHits.Rent();
                EnemyRegistry.Query(Player.Position, Zap.Range, hits);
                int struck = 0;
                // Damage dealt in this block carries the Shock element.
                using (ElementContext.Saved _ = ElementContext.Set(Element.Shock))
                {
                    foreach (Enemy e in hits)
                    {
                        // Only living, stunned, charged enemies count, taken in query order and
                        // capped at MaxShocked.
                        if (struck >= MaxShocked) break;
                        if (!e.IsAlive || !e.IsStunned || !e.IsCharged) continue;
                        struck++;
                        Fx.Burst(FxKind.Spark, e.Position, StatusTuning.ShockColor, 5, 3f, 0.1f, 0.3f, 0.2f);
                        EquipmentCombat.Deal(e, power);
                    }
                }

                AreaHits.Return(hits);

                // The player is hurt only when at least MaxCharge enemies were shocked; with the
                // caps 8 and 5, five to eight strikes trigger it.
                if (struck < MaxCharge) return;

                ZapArc.Play(Player.Position + Vector3.up * 3f, Player.Position, StatusTuning.ShockColor, 0.25f, 0.08f);
                HurtPlayer(SelfShare);
            }
        }
        // --- Riot Control ---
        //
        // A launched enemy is set alight and leaves burning patches along its path.

        private sealed class RiotBolt : PerkCell
        {
            /// <summary>Size and lifetime of each burning patch.</summary>
            public const float PatchRadius = 1f, PatchSeconds = 2.5f;

            /// <summary>Distance between patches along the launch direction.</summary>
            public const float Spacing = 2.2f;
            /// <summary>
            /// Cached once at bind; events from a different kit object are not heard.
            /// </summary>
            private CrossingGuardKit kit;
            /// <summary>
            /// Stored so OnUnbind removes the same handler.
            /// </summary>
            private System.Action<Enemy, Vector3> onLaunch;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onLaunch = (e, dir) =>
                {
                    // A zero stage skips both the ignite and the patches, though the handler stays
                    // attached.
                    if (Stage <= 0) return;
                    float burn = LevelPower(10f, 3f);
                    e.Ignite(burn, 3f);
                    Vector3 feet = e.FeetPosition;
                    // Two fire patches are placed at dir × 2.2 and dir × 4.4 from the enemy's
                    // feet, each burning for PatchSeconds.
                    for (int i = 1; i <= 2; i++)
                        StatusZone.Spawn(StatusZone.Kind.Fire, feet + dir * (Spacing * i),
                            PatchRadius, PatchSeconds, StatusKind.Burning, burn, false);
                };
                if (kit != null) kit.Launched += onLaunch;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Launched -= onLaunch;
            }
        }
        // --- Rush Hour ---
        //
        // A ghost car's hit charges its target, arcs to one neighbour, and now and then
        // shocks a player standing close.

        private sealed class RushHourZap : PerkCell
        {
            /// <summary>Arc reach and the share of the car's damage it carries.</summary>
            public const float ArcRange = 4f, Share = 0.4f;
            /// <summary>
            /// A player within SelfRange of the car loses SelfShare of health, at most once per
            /// SelfEvery seconds.
            /// </summary>
            public const float SelfRange = 6f, SelfShare = 0.015f, SelfEvery = 1f;

            /// <summary>
            /// Stored so OnUnbind removes the same handler from the static CarHit event.
            /// </summary>
            private System.Action<GhostCar, Enemy, float> onCar;
            /// <summary>
            /// Time.time before which the player cannot be shocked again.
            /// </summary>
            private float selfReady;

            protected override void OnBind()
            {
                onCar = OnCar;
                GhostCar.CarHit += onCar;
            }

            public override void OnUnbind()
            {
                GhostCar.CarHit -= onCar;
            }

            private void OnCar(GhostCar car, Enemy e, float damage)
            {
                if (Stage <= 0) return;
                // The struck enemy is charged with the car's damage for 4 s.
                if (e.IsAlive) e.Charge(damage, 4f);

                // Arc to the first other living enemy nearby.
                List<Enemy> near = AreaHits.Rent();
                // Neighbours are searched within 4 m of the struck enemy, and only the first other
                // living one in query order takes the arc.
                EnemyRegistry.Query(e.Position, 4f, near);
                foreach (Enemy n in near)
                {
                    if (n == e || !n.IsAlive) continue;

                    ZapArc.Play(e.Position, n.Position, StatusTuning.ShockColor, 0.2f, 0.06f);
                    // The arc deals Share of the car's damage as summon Shock inside a Banking
                    // signal scope.
                    using (Banking.SignalScope _ = Banking.Signal())
                    using (ElementContext.Saved __ = ElementContext.Set(Element.Shock, CarrierType.Summon))
                        EquipmentCombat.Deal(n, damage * Share, kind: EquipmentDamage.Summon);
                    break;
                }

                AreaHits.Return(near);

                // The cooldown check comes first, so a player near several hitting cars is shocked
                // once per second at most.
                if (Time.time < selfReady || !PlayerNear(car.transform.position, SelfRange)) return;
                selfReady = Time.time + SelfEvery;
                ZapArc.Play(car.transform.position + Vector3.up * 0.6f, Player.Position, StatusTuning.ShockColor, 0.22f, 0.07f);
                HurtPlayer(SelfShare);
            }
        }
        // --- Bigger Sign ---
        //
        // Widens the holy aura's radius per rank.

        private sealed class BigSignAura : PerkCell
        {
            public const float WiderPerRank = 0.2f;

            public override void ApplyMods()
            {
                // Holy radius scales by 1 + 0.2 per stage: Stage 3 gives 1.6.
                WeaponMods.MulRadius(Element.Holy, 1f + WiderPerRank * Stage);
            }
        }
    }
}
