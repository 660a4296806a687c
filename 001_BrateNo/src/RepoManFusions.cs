using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The Repo Man's fusions. Penalty Rounds brands hooked foes and fires
    // banked volleys at them, Debtor's Prison slows and chains debtors inside
    // the aura, the Lightning Rod arcs through marked and hooked foes, and the
    // Chain Collection drives the blades off the chain. Each weapon grows with
    // the trophies.
    public static class RepoManFusions
    {
        /// <summary>
        /// Shared id for the four main fusions. The perk cells register under their own ids.
        /// </summary>
        const string Id = "repoman";

        public const float TeethDamage = 0.1f;
        public const float HideDamage = 0.1f;
        public const float WingsSpeed = 0.12f;
        public const float LegsSpeed = 0.08f;
        public const float CrownBonus = 1.25f;

        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new PenaltyRounds(), Id, "Penalty Rounds", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new DebtorsPrison(), Id, "Debtor's Prison", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new LightningRod(), Id, "Lightning Rod", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new ChainCollection(), Id, "Chain Collection", typeof(OrbitWeapon), 2));

            into.Add(FusionCatalog.Cell(new ChainZap(), "chain", "Heavy Chain + Lightning", typeof(LightningWeapon), CellRequirement.Shock));
            into.Add(FusionCatalog.Cell(new WarrantyAura(), "warranty", "Extended Warranty + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new TruckBlades(), "truck", "Bigger Tow Truck + Spinning Blades", typeof(OrbitWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new RepossessionZap(), "repossession", "Full Repossession + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new FeesBolt(), "fees", "Late Fees + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
        }

        static RepoManKit KitOf(FusionHost h) { return h.Kit as RepoManKit; }

        // While the Debt Crown is active, the element deals more damage.
        static void Crown(RepoManKit kit, Element e)
        {
            // The Crown applies only before CrownUntil and multiplies this tick's damage by 1.25.
            if (kit != null && Time.time < kit.CrownUntil) WeaponMods.MulDynamicDamage(e, CrownBonus);
        }

        // Shared base: listens for the kit's hook events and dresses the
        // signature weapon to the fused weapon's level.
        abstract class HookFusion : Fusion
        {
            protected RepoManKit Kit;
            System.Action<Enemy> onHook;
            protected abstract void SetLook(FinalNoticeWeapon w, int level);

            protected override void OnBind()
            {
                Kit = RepoManFusions.KitOf(Host);
                // Hook events are ignored while the fusion is at stage 0.
                onHook = e => { if (Stage > 0) OnHooked(e); };
                if (Kit != null) Kit.Hooked += onHook;
            }

            public override void OnUnbind()
            {
                if (Kit != null) Kit.Hooked -= onHook;
                // Unbinding resets the signature's look for this weapon to level 0.
                Dress(0);
            }
            public override void OnStageChanged(int stage) { if (stage <= 0) Dress(0); }

            // Subclasses take the catch.
            protected virtual void OnHooked(Enemy e) { }

            // Shows the fused weapon's level on the signature weapon.
            protected void Dress(int level)
            {
                if (Host.Signature is FinalNoticeWeapon w) SetLook(w, level);
            }
        }

        // A branded foe is marked and a bolt volley is fired from it; bolts
        // bank charges on their volley interval, and a full bank fires from
        // the hand. Marked foes take more fire damage and are shot first.
        sealed class PenaltyRounds : HookFusion
        {
            public const float TeethPierceDamage = 0.1f;
            public const float PastDue = 1.3f;
            public const float BrandSeconds = 6f;
            public const int Bank = 2;
            static readonly Color BrandingRed = new Color(1f, 0.3f, 0.15f);

            readonly List<Enemy> marked = new List<Enemy>();
            readonly List<Enemy> rest = new List<Enemy>();

            FinalNoticeWeapon chain;
            readonly FusionFuse fuse = new FusionFuse(Bank);
            System.Func<bool> lightFuse;
            System.Action<Enemy> onBranded;
            System.Action fallback;
            bool fallbackQueued;

            protected override void OnBind()
            {
                base.OnBind();
                // The signature calls this to spend one banked charge. It refuses at stage 0,
                // without a bolt, or when the bank gives nothing.
                lightFuse = () => Stage > 0 && Bolt != null && fuse.Spend();
                onBranded = OnBranded;
                fallback = Fallback;
                chain = Host.Signature as FinalNoticeWeapon;
                if (chain != null) { chain.LightFuse = lightFuse; chain.Branded += onBranded; }
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (chain == null) return;
                // Clear the hook only if it is still ours, so a fuse set later by another fusion
                // stays in place.
                if (chain.LightFuse == lightFuse) chain.LightFuse = null;
                chain.Branded -= onBranded;
            }

            public override void OnStageChanged(int stage)
            {
                base.OnStageChanged(stage);
                if (stage <= 0) fuse.Clear();
            }

            protected override void SetLook(FinalNoticeWeapon w, int level) { w.FireLevel = level; }

            public override void ApplyMods()
            {
                if (Bolt != null) Bolt.TintOverride = BrandingRed;
            }

            // The mark is struck: brand it and fire a volley from it.
            void OnBranded(Enemy e)
            {
                if (Stage <= 0 || Bolt == null || e == null) return;
                // Max keeps any longer mark already on the foe. A foe hit at 10s with BrandSeconds
                // 6 stays marked until at least 16s.
                if (e.IsAlive) e.MarkedUntil = Mathf.Max(e.MarkedUntil, Time.time + BrandSeconds);
                Vector3 p = e.Position;
                // The spark and the popup appear only when a volley really left the foe.
                if (!Bolt.FireVolleyFrom(p, 1f)) return;
                Fx.Burst(FxKind.Spark, p, BrandingRed, 14, 5f, 0.12f, 0.35f, 0.2f);
                DamagePopups.Spawn(p + Vector3.up * (e.HalfHeight + 1f), "PAST DUE!", BrandingRed);
            }

            // A bank over its cap fires a volley from the hand.
            void Fallback()
            {
                fallbackQueued = false;
                // The deferred call checks the state again, because the stage, the bolt or the
                // bank may have changed since it was queued. Only a bank above its cap fires.
                if (Stage <= 0 || Bolt == null || fuse.Banked <= fuse.Max) return;
                var rig = Kit != null ? Kit.ModelRig : null;
                Vector3 p = rig != null && rig.HandR != null ? rig.HandR.position : Player.Position;
                // A charge is spent only when the volley actually fires. Otherwise the bank stays
                // over its cap for the next tick.
                if (Bolt.FireVolleyFrom(p - Vector3.up * 0.3f, 1f))
                    fuse.Spend();
            }

            // Marked foes move to the front of the bolt's target queue.
            public override void SortBoltTargets(List<Enemy> targets)
            {
                marked.Clear();
                rest.Clear();
                // This split keeps the original order inside both groups.
                foreach (var e in targets) (e.IsMarked ? marked : rest).Add(e);
                // When every foe is marked, or none is, the list is already in the right order and
                // is left untouched.
                if (marked.Count == 0 || rest.Count == 0) return;
                targets.Clear();
                targets.AddRange(marked);
                targets.AddRange(rest);
            }

            // Past due: marked foes take more fire damage.
            public override float SharedHitScale(Element element, Enemy e)
            {
                // Only fire damage on marked foes is scaled, by 1.3.
                if (element != Element.Fire || !e.IsMarked) return 1f;
                return PastDue;
            }

            public override void OnTick(float dt)
            {
                // The bolt's own firing is silenced each tick. Its volleys come from brands and
                // from the overflow fallback.
                WeaponMods.Silence(Element.Fire);
                Dress(Bolt != null ? Bolt.Level : 0);
                // Fallback is queued at most once until it runs, and it checks again when it does.
                if (Bolt != null && fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    // Fire on the next frame, not from inside the tick.
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
                if (Kit == null) return;
                float teeth = Kit.PowerOf(RepoManKit.TrophyKind.Teeth);
                // With 2 teeth trophies this gives ×1.2. At stage 3 the line below applies it
                // again, giving 1.2 × 1.2 = 1.44 in total.
                WeaponMods.MulDynamicDamage(Element.Fire, 1f + TeethDamage * teeth);
                if (Stage >= 3)
                {
                    // Pierce is the teeth power rounded to the nearest whole number, so 2.5 rounds
                    // to 2 and 3.5 rounds to 4.
                    WeaponMods.AddDynamicPierce(Element.Fire, Mathf.RoundToInt(teeth));
                    WeaponMods.MulDynamicDamage(Element.Fire, 1f + TeethDamage * teeth);
                }
                RepoManFusions.Crown(Kit, Element.Fire);
            }
        }

        // Foes that are marked, or held in the aura for several ticks in a
        // row, are debtors: they are slowed, chained to the aura's rim and
        // take more holy damage. Stage 2 heals the player per debtor hit,
        // Stage 3 pulls marked debtors toward the player.
        sealed class DebtorsPrison : HookFusion
        {
            public const float Slow = 0.4f;
            public const float SlowSeconds = 0.6f;
            public const float HealPerMark = 0.003f;
            public const float Pull = 6f;
            public const float Walls = 0.85f;
            public const float HeldDamage = 1.25f;
            public const float LetGo = 1f;
            public const int MaxHealMarks = 3;
            public const int MaxChains = 6;
            public const int HoldTicks = 3;
            public const int MaxHolds = 256;
            static readonly Color ChainGrey = new Color(0.62f, 0.6f, 0.75f);

            struct Hold
            {
                public int Life;
                public int Ticks;
                public float Last;
            }

            readonly Dictionary<Enemy, Hold> holds = new Dictionary<Enemy, Hold>();
            readonly List<Enemy> stale = new List<Enemy>();
            int tickFrame = -1;
            int marksThisTick;
            int chains;

            // Held: hit by the aura on enough consecutive ticks in this life.
            bool Held(Enemy e)
            {
                // Matching Life makes a foe that came back with a new life start its count again.
                // A gap of LetGo seconds or more also breaks the hold.
                return holds.TryGetValue(e, out Hold h) && h.Life == e.Life && h.Ticks >= HoldTicks && Time.time - h.Last < LetGo;
            }

            bool Debtor(Enemy e) { return e.IsMarked || Held(e); }

            public override float SharedHitScale(Element element, Enemy e)
            {
                // Only holy damage on a marked or held foe is scaled.
                if (element != Element.Holy || !Debtor(e)) return 1f;
                return HeldDamage;
            }

            public override void ApplyMods()
            {
                if (Aura != null) Aura.TintOverride = RepoManKit.Spectral;
                // The holy radius is multiplied by 0.85.
                WeaponMods.MulRadius(Element.Holy, Walls);
            }

            public override void OnStageChanged(int stage)
            {
                base.OnStageChanged(stage);
                if (stage <= 0) holds.Clear();
            }

            protected override void SetLook(FinalNoticeWeapon w, int level) { w.HolyLevel = level; }

            // Counts consecutive aura ticks; prunes stale entries once the
            // table grows past its cap.
            void Count(Enemy e)
            {
                bool held = holds.TryGetValue(e, out Hold h) && h.Life == e.Life && Time.time - h.Last < LetGo;
                // Ticks goes 1, 2, 3 over consecutive hits less than 1s apart, and the foe is held
                // from the third. A gap of 1s or more restarts the count at 1.
                holds[e] = new Hold { Life = e.Life, Ticks = held ? h.Ticks + 1 : 1, Last = Time.time };
                // Pruning runs only past 256 entries. It removes dead or stale entries only, so
                // the table can stay above the cap while every entry is fresh.
                if (holds.Count <= MaxHolds) return;
                stale.Clear();
                foreach (var pair in holds)
                {
                    if (pair.Key == null || !pair.Key.IsAlive || pair.Key.Life != pair.Value.Life || Time.time - pair.Value.Last >= LetGo)
                        stale.Add(pair.Key);
                }
                foreach (var s in stale) holds.Remove(s);
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Aura || !e.IsAlive) return;
                Count(e);
                if (!Debtor(e)) return;

                e.Slow(Slow, SlowSeconds);
                // The per-frame counters reset on the first debtor hit of a new frame. Chains and
                // heals are therefore capped per frame, not per foe.
                if (tickFrame != Time.frameCount)
                {
                    tickFrame = Time.frameCount;
                    marksThisTick = 0;
                    chains = 0;
                }
                // The counter keeps rising past the cap, but only the first six debtors in a frame
                // get a chain.
                if (chains++ < MaxChains)
                {
                    Vector3 center = Aura.Center;
                    Vector3 dir = e.Position - center;
                    dir.y = 0f;
                    // When the foe is within 0.1 units of the centre, the direction falls back to
                    // forward so the rim point is still defined.
                    Vector3 rim = center + (dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward) * Aura.CurrentRadius + Vector3.down * 0.6f;
                    ZapArc.Play(rim, e.Position, ChainGrey, Stage >= 3 ? 0.3f : 0.2f, Stage >= 3 ? 0.07f : 0.045f);
                }
                // At most three heals per frame. With 0.3% of max health each, that is up to 0.9%
                // per frame.
                if (Stage >= 2 && marksThisTick++ < MaxHealMarks)
                    Player.Health.Heal(Player.Health.Max * HealPerMark, false, true);
                if (Stage >= 3 && e.IsMarked)
                {
                    Vector3 toPlayer = Player.Position - e.Position;
                    toPlayer.y = 0f;
                    // A foe standing right on the player gives a zero vector, so the push is zero.
                    e.Push(toPlayer.normalized * Pull);
                }
            }

            public override void OnTick(float dt)
            {
                Dress(Aura != null ? Aura.Level : 0);
                if (Kit == null) return;
                WeaponMods.MulDynamicDamage(Element.Holy, 1f + HideDamage * Kit.PowerOf(RepoManKit.TrophyKind.Hide));
                RepoManFusions.Crown(Kit, Element.Holy);
            }
        }

        // The Lightning Rod: marked foes draw the strike, the signature's
        // electrified foes and banked charges run a forked arc that favours
        // hooked (Stage 2) and marked foes, and at Stage 3 marked foes burst
        // into a holy column when they die.
        sealed class LightningRod : HookFusion
        {
            public const float Prefer = 0.85f;
            public const float HookMemory = 2f;
            public const float ColumnRadius = 3f;
            public const float ColumnShare = 1.6f;
            public const float ColumnPush = 12f;
            public const float HookDrop = 1.2f;
            public const int MaxHooked = 3;
            public const int Bank = 2;

            // Recently hooked foes, remembered for HookMemory seconds.
            readonly List<(EnemyRef enemy, float until)> hooked = new List<(EnemyRef, float)>();
            /// <summary>
            /// Shared by every instance. It is set just before each sort, and the comparer reads
            /// it.
            /// </summary>
            static Vector3 sortFrom;
            static readonly System.Comparison<Enemy> ByDistance = (a, b) =>
                (a.Position - sortFrom).sqrMagnitude.CompareTo((b.Position - sortFrom).sqrMagnitude);

            FinalNoticeWeapon chain;
            readonly FusionFuse fuse = new FusionFuse(Bank);
            readonly List<Enemy> picks = new List<Enemy>(16);
            readonly List<Enemy> ledger = new List<Enemy>(16);
            System.Func<bool> liveFuse;
            System.Action<Enemy> onElectrified;
            System.Action fallback;
            bool fallbackQueued;

            protected override void OnBind()
            {
                base.OnBind();
                liveFuse = () => Stage > 0 && Zap != null && fuse.Spend();
                onElectrified = OnElectrified;
                fallback = Fallback;
                chain = Host.Signature as FinalNoticeWeapon;
                if (chain != null) { chain.LiveFuse = liveFuse; chain.Electrified += onElectrified; }
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (chain == null) return;
                if (chain.LiveFuse == liveFuse) chain.LiveFuse = null;
                chain.Electrified -= onElectrified;
            }

            public override void OnStageChanged(int stage)
            {
                base.OnStageChanged(stage);
                if (stage <= 0) fuse.Clear();
            }

            protected override void SetLook(FinalNoticeWeapon w, int level) { w.ZapLevel = level; }

            // Prefer: marked pawns draw the arc.
            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                // Marked foes are preferred only on 85% of picks. On the rest this returns null.
                if (Random.value >= Prefer) return null;
                foreach (var e in inRange)
                {
                    if (e.IsAlive && e.IsMarked) return e;
                }
                return null;
            }

            // Remembers the latest hooked foes, up to MaxHooked.
            protected override void OnHooked(Enemy e)
            {
                // Keeps the three newest hooks and drops the oldest first.
                if (hooked.Count >= MaxHooked) hooked.RemoveAt(0);
                hooked.Add((new EnemyRef(e), Time.time + HookMemory));
            }

            // An electrified foe starts an arc from just above it.
            void OnElectrified(Enemy e)
            {
                if (Stage <= 0 || Zap == null || e == null || !e.IsAlive) return;
                Run(e.Position + Vector3.up * HookDrop, e);
            }

            // A bank over its cap arcs from the hand to the nearest foe.
            void Fallback()
            {
                fallbackQueued = false;
                if (Stage <= 0 || Zap == null || fuse.Banked <= fuse.Max) return;
                var first = AreaHits.Nearest(Player.Position, Zap.Range);
                if (first == null) return;
                var rig = Kit != null ? Kit.ModelRig : null;
                Run(rig != null && rig.HandR != null ? rig.HandR.position : Player.Position + Vector3.up, first);
                // Spend only after the run: a run with no eligible first
                // target leaves the bank intact for the next arc.
                fuse.Spend();
            }

            // The forked arc: up to half the strikes go to hooked and marked
            // foes, the rest to the nearest others, then back to the ledger.
            void Run(Vector3 from, Enemy first)
            {
                int total = Zap.StrikeCount;
                // A strike count of 5 gives half 2, and a count of 1 still gives half 1. The first
                // target counts toward the half.
                int half = Mathf.Max(1, total / 2);
                picks.Clear();
                picks.Add(first);
                ledger.Clear();

                if (Stage >= 2)
                {
                    for (int i = hooked.Count - 1; i >= 0; i--)
                    {
                        var (enemy, until) = hooked[i];
                        // Expired entries and entries whose foe is gone are removed while walking
                        // backward, so the indices stay valid.
                        if (Time.time > until || !enemy.Valid) hooked.RemoveAt(i);
                        else if (enemy.Enemy != first && !ledger.Contains(enemy.Enemy)) ledger.Add(enemy.Enemy);
                    }
                }
                var nearby = AreaHits.Rent();
                EnemyRegistry.Query(first.Position, Zap.Range, nearby);
                // Set the static origin before sorting, because ByDistance measures from it.
                sortFrom = first.Position;
                nearby.Sort(ByDistance);
                foreach (var e in nearby)
                {
                    if (e.IsAlive && e.IsMarked && e != first && !ledger.Contains(e)) ledger.Add(e);
                }

                foreach (var e in ledger)
                {
                    if (picks.Count >= half) break;
                    picks.Add(e);
                }
                foreach (var e in nearby)
                {
                    if (picks.Count >= total) break;
                    // Ledger foes are held back here so that any strikes left over can reach them
                    // after the nearest others.
                    if (e.IsAlive && !picks.Contains(e) && !ledger.Contains(e)) picks.Add(e);
                }
                foreach (var e in ledger)
                {
                    if (picks.Count >= total) break;
                    if (!picks.Contains(e)) picks.Add(e);
                }
                AreaHits.Return(nearby);

                Zap.ArcStrike(from, first, 1f);
                Vector3 pit = first.Position + Vector3.up * 0.5f;
                // Every later strike starts at the first target. With 4 strikes and 2 picks,
                // strikes 1 to 3 go to picks[1], picks[0] and picks[1].
                for (int i = 1; i < total; i++) Zap.ArcStrike(pit, picks[i % picks.Count], 1f);
                Zap.ReportFired();
            }

            // Stage 3: when a marked pawn dies, five staggered pillars of
            // holy spark and a holy blast around it.
            public override void OnKill(Enemy e)
            {
                // Only a foe still marked when it dies raises the column.
                if (Stage < 3 || !e.IsMarked) return;
                Vector3 pos = e.FeetPosition;
                for (int i = 0; i < 5; i++)
                {
                    Fx.Burst(FxKind.Spark, pos + Vector3.up * (i * 1.4f), StatusTuning.HolyColor, 4, 1.0f, 0.3f, 0.45f, 0.2f);
                }
                Fx.Ring(pos + Vector3.up * 0.1f, StatusTuning.HolyColor, 3f, 28, 0.4f);
                // Damage is the level power times 1.6 over a 3-unit radius, with a push of 12.
                AreaHits.Damage(Stats, pos, ColumnRadius, LevelPower(25f, 10f) * ColumnShare, ColumnPush, null, false, EquipmentDamage.Other, null, Element.Holy);
            }

            public override void OnTick(float dt)
            {
                // Lightning's own strikes are silenced. Its arcs come from electrified foes and
                // the overflow fallback.
                WeaponMods.Silence(Element.Shock);
                Dress(Zap != null ? Zap.Level : 0);
                if (Kit != null)
                {
                    // Cooldown is divided by 1 + 0.12 per wings trophy. Two wings give 1/1.24,
                    // about 0.81 of the base.
                    WeaponMods.MulDynamicCooldown(Element.Shock, 1f / (1f + WingsSpeed * Kit.PowerOf(RepoManKit.TrophyKind.Wings)));
                    RepoManFusions.Crown(Kit, Element.Shock);
                }
                if (Zap != null && fuse.Tick(dt, Zap.VolleyInterval) && !fallbackQueued)
                {
                    // Fire on the next frame, not from inside the tick.
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
            }
        }

        // The blades follow the chain: a hooked foe is flung by the blades or
        // cut along a line to it, a broken chain silences the blades briefly,
        // and at Stage 2 a blade kill repossesses twice (once per second).
        sealed class ChainCollection : HookFusion
        {
            public const float LineWidth = 1f;
            public const float Collapse = 0.8f;
            public const float KillEvery = 1.0f;

            float collapsedUntil;
            float killReady;
            System.Action onBreak;

            protected override void OnBind()
            {
                base.OnBind();
                // A break at stage 0 does nothing. Otherwise the blades go silent for Collapse
                // seconds from the break.
                onBreak = () => { if (Stage > 0) collapsedUntil = Time.time + Collapse; };
                if (Kit != null) Kit.ChainBroke += onBreak;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null) Kit.ChainBroke -= onBreak;
            }

            protected override void OnHooked(Enemy e)
            {
                if (Blades == null) return;
                // Fling the hooked foe with the blades; failing that, cut a
                // line from the player to it.
                if (Blades.Fling(e.Position, 0.5f, 0.5f, true, 0.6f)) return;
                FusionUtil.LineHit(Stats, Player.Position, e.Position, LineWidth, Blades.CurrentDamage, Element.Steel);
                ZapArc.Play(Player.Position, e.Position, RepoManKit.Spectral, 0.2f, 0.05f);
            }

            public override void ApplyMods()
            {
                if (Blades != null) Blades.SkinOverride = BladeSkin.SpectralHook;
            }

            protected override void SetLook(FinalNoticeWeapon w, int level) { w.BladeLevel = level; }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // Only a killing blade hit counts, which is why the foe must be dead. KillEvery
                // limits these to one per second.
                if (Stage < 2 || w != Blades || e.IsAlive || Kit == null || Time.time < killReady) return;
                killReady = Time.time + KillEvery;
                // Two repossessions per blade kill.
                Kit.Repossess(e);
                Kit.Repossess(e);
            }

            public override void OnTick(float dt)
            {
                // While the chain is collapsed, the blades are silenced each tick.
                if (Time.time < collapsedUntil) WeaponMods.Silence(Element.Steel);
                Dress(Blades != null ? Blades.Level : 0);
                if (Kit == null) return;
                // Each legs trophy adds 8% blade speed, so 3 legs give ×1.24.
                WeaponMods.MulDynamicSpeed(Element.Steel, 1f + LegsSpeed * Kit.PowerOf(RepoManKit.TrophyKind.Legs));
                RepoManFusions.Crown(Kit, Element.Steel);
            }
        }

        // Heavy Chain + Lightning: a hook charges the hooked foe and arcs to
        // up to three nearby marked foes for a share of it; a burning hooked
        // foe leaves a fire zone when the signature drags.
        sealed class ChainZap : PerkCell
        {
            public const float Range = 8f;
            public const float Share = 0.4f;
            public const float FireRadius = 1.2f;
            public const float FireSeconds = 1f;
            public const int Arcs = 3;
            RepoManKit kit;
            System.Action<Enemy> onHook;

            protected override void OnBind()
            {
                kit = RepoManFusions.KitOf(Host);
                onHook = OnHook;
                if (kit != null) kit.Hooked += onHook;
            }

            public override void OnUnbind() { if (kit != null) kit.Hooked -= onHook; }

            void OnHook(Enemy e)
            {
                // Dead foes and stage 0 get nothing.
                if (Stage <= 0 || !e.IsAlive) return;
                float damage = LevelPower(16f, 4.5f);
                // The charge uses the full level power. Each marked neighbour then takes 40% of
                // it.
                e.Charge(damage, 4f);

                var found = AreaHits.Rent();
                EnemyRegistry.Query(e.Position, Range, found);
                int arced = 0;
                // The arc damage is dealt inside a quiet element context.
                using (ElementContext.Quiet())
                    foreach (var other in found)
                    {
                        if (arced >= Arcs) break;
                        // Only living marked foes other than the hooked one take an arc. At most
                        // three do, in query order.
                        if (other == e || !other.IsAlive || !other.IsMarked) continue;
                        arced++;
                        ZapArc.Play(e.Position, other.Position, StatusTuning.ShockColor, 0.25f, 0.07f);
                        other.TakeDamage(damage * Share, false, Vector3.zero);
                    }
                AreaHits.Return(found);

                // The zone needs a burning hooked foe and a signature that is dragging.
                if (e.IsBurning && Signature is FinalNoticeWeapon ws && ws.Drags)
                    StatusZone.Spawn(StatusZone.Kind.Fire, Player.Position + Vector3.down,
                        FireRadius, 1f, StatusKind.Burning, e.BurnDps / 0.2f);
            }
        }

        // Warranty: the claim window runs longer — the stump lives 1.5x.
        sealed class WarrantyAura : PerkCell
        {
            public const float Longer = 1.5f;

            public override void ApplyMods()
            {
                RepoManKit kit = RepoManFusions.KitOf(Host);
                // The factor multiplies whatever scale is already there, so each call scales the
                // trophy life by another 1.5.
                if (kit != null) kit.TrophyLifeScale *= Longer;
            }
        }

        // Bigger Tow Truck: one extra blade per trophy beyond the third.
        sealed class TruckBlades : PerkCell
        {
            public override void OnTick(float dt)
            {
                RepoManKit kit = RepoManFusions.KitOf(Host);
                if (kit != null)
                    WeaponMods.AddDynamicCount(Element.Steel, Mathf.Max(0, kit.TrophyCount - 3));
            }
        }

        // Full Repossession + Lightning: a ghost near the struck foe arcs to
        // two other foes for a share of the hit; a player standing by that
        // ghost takes a small hurt.
        sealed class RepossessionZap : PerkCell
        {
            public const float Near = 3f;
            public const float Share = 0.4f;
            public const float SelfRange = 2.0f;
            public const float SelfShare = 0.02f;
            public const int Arcs = 2;

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Zap) return;
                RepoManKit kit = RepoManFusions.KitOf(Host);
                if (kit == null) return;
                // Only the first ghost within reach arcs.
                foreach (var g in kit.Ghosts)
                {
                    // Squared distances are compared, so the ghost must be within 3 units, since 3
                    // × 3 = 9.
                    if (g == null || (g.transform.position - e.Position).sqrMagnitude > Near * Near)
                        continue;
                    var found = AreaHits.Rent();
                    EnemyRegistry.Query(g.transform.position, 6f, found);
                    int arced = 0;
                    using (ElementContext.Set(Element.Shock, CarrierType.Summon))
                        foreach (var other in found)
                        {
                            if (arced >= Arcs) break;
                            // The struck foe and dead foes are skipped. At most two others within
                            // 6 units take 40% of the hit.
                            if (other == e || !other.IsAlive) continue;
                            arced++;
                            ZapArc.Play(g.transform.position + Vector3.up, other.Position, RepoManKit.Spectral, 0.2f, 0.06f);
                            EquipmentCombat.Deal(other, damage * Share, false, Vector3.zero, EquipmentDamage.Summon);
                        }
                    AreaHits.Return(found);
                    // The player is checked once per triggering ghost, even when no arc found a
                    // target. They take a 2% share when within 2 units.
                    if (PlayerNear(g.transform.position, SelfRange)) HurtPlayer(SelfShare);
                    break;
                }
            }
        }

        // Late Fees: +25% damage on exposed targets only.
        sealed class FeesBolt : PerkCell
        {
            public const float Bonus = 1.25f;

            public override float SharedHitScale(Element element, Enemy e)
            {
                // Only fire damage on exposed foes is raised.
                if (element != Element.Fire || !e.IsExposed) return 1f;
                return Bonus;
            }
        }
    }
}
