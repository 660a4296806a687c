/*
 * Registers Rope Boy's nine paired upgrades into a caller-supplied list and defines the behaviour
 * behind each one. Four are built with FusionCatalog.Make under the shared owner key, and five are
 * built with FusionCatalog.Cell under their own keys and a CellRequirement. Most entries hook into
 * the rope kit when bound: the kit's Yanked event, the rope weapon's fuse callbacks and hit
 * events, the static Enemy.HurlImpact event, or StatusReactions.Fired. Each of these is unhooked
 * on unbind. Handler delegates are stored in fields so that unbinding removes the same instance
 * that binding added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Rope Boy's paired upgrades: each one combines his rope kit with another weapon.
    /// </summary>
    public static class RopeBoyFusions
    {
        /// <summary>
        /// Owner key passed to the four Make entries; the Cell entries pass their own keys instead.
        /// </summary>
        private const string Id = "ropeboy";

        /// <summary>
        /// Appends in a fixed order and never clears `into`, so calling this twice adds duplicate
        /// entries. Make takes the shared key, a label, the partner weapon type and a trailing
        /// number. Cell takes a key, a label, the partner type and a requirement, and only the two
        /// "physics" cells ask for CellRequirement.YankSource.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            // Set 1 — HARPOON FLARES
            into.Add(FusionCatalog.Make<HarpoonFlares>(new HarpoonFlares(), Id, "Harpoon Flares", typeof(MagicBoltWeapon), 3));

            // Set 2 — SLACK RING
            into.Add(FusionCatalog.Make<SlackRing>(new SlackRing(), Id, "Slack Ring", typeof(AuraWeapon), 3));

            // Set 3 — CONDUCTIVE LINE
            into.Add(FusionCatalog.Make<ConductiveLine>(new ConductiveLine(), Id, "Conductive Line", typeof(LightningWeapon), 3));

            // Set 4 — CHAIN-SAW WEIGHTS
            into.Add(FusionCatalog.Make<ChainSawWeights>(new ChainSawWeights(), Id, "Chain-Saw Weights", typeof(OrbitWeapon), 2));

            // Set 5 — HEAVIER WEIGHTS + HOLY AURA
            into.Add(FusionCatalog.Cell<HeavyAura>(new HeavyAura(), "heavy", "Heavier Weights + Holy Aura", typeof(AuraWeapon), CellRequirement.None));

            // Set 6 — PHYSICS DEGREE + FIRE BOLT
            into.Add(FusionCatalog.Cell<PhysicsBolt>(new PhysicsBolt(), "physics", "Physics Degree + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.YankSource));

            // Set 7 — PHYSICS DEGREE + LIGHTNING
            into.Add(FusionCatalog.Cell<PhysicsZap>(new PhysicsZap(), "physics", "Physics Degree + Lightning", typeof(LightningWeapon), CellRequirement.YankSource));

            // Set 8 — LONGER REACH + HOLY AURA
            into.Add(FusionCatalog.Cell<ReachAura>(new ReachAura(), "reach", "Longer Reach + Holy Aura", typeof(AuraWeapon), CellRequirement.None));

            // Set 9 — EXTRA ROPE + LIGHTNING
            into.Add(FusionCatalog.Cell<ExtraZap>(new ExtraZap(), "extra", "Extra Rope + Lightning", typeof(LightningWeapon), CellRequirement.None));
        }

        /// <summary>
        /// The `as` cast gives null when the host's kit is not a RopeBoyKit, so every caller checks
        /// the result before using it.
        /// </summary>
        private static RopeBoyKit KitOf(FusionHost h) => h.Kit as RopeBoyKit;

        /// <summary>Paired upgrades that react to Rope Boy's yank.</summary>
        private abstract class YankInteraction : Fusion
        {
            protected RopeBoyKit Kit;
            private System.Action<Enemy> onYank;

            /// <summary>
            /// Kit is captured once here and kept until unbind, even if Host.Kit changes later. The
            /// lambda reads Stage when the yank fires, so yanks at stage 0 or below are ignored.
            /// Keeping it in a field is required: a fresh lambda would not compare equal and could
            /// not be removed. With no kit, nothing subscribes.
            /// </summary>
            protected override void OnBind()
            {
                Kit = KitOf(Host);
                onYank = e => { if (Stage > 0) OnYank(e); };
                if (Kit != null) Kit.Yanked += onYank;
            }

            public override void OnUnbind()
            {
                // Mirrors OnBind's null check, using the Kit captured at bind time.
                if (Kit != null) Kit.Yanked -= onYank;
            }

            /// <summary>
            /// Left empty so that fusions which don't react to yanks need not override it.
            /// </summary>
            protected virtual void OnYank(Enemy e) { }
        }

        /// <summary>Single-perk cells that react to Rope Boy's yank.</summary>
        private abstract class YankCell : PerkCell
        {
            protected RopeBoyKit Kit;
            private System.Action<Enemy> onYank;

            protected abstract void OnYank(Enemy e);

            /// <summary>
            /// Same stage-gated Yanked subscription as YankInteraction, but here subclasses must
            /// implement OnYank.
            /// </summary>
            protected override void OnBind()
            {
                Kit = KitOf(Host);
                onYank = e => { if (Stage > 0) OnYank(e); };
                if (Kit != null) Kit.Yanked += onYank;
            }

            public override void OnUnbind()
            {
                if (Kit != null) Kit.Yanked -= onYank;
            }
        }

        /// <summary>
        /// Fire Bolt pairing: the rope spends banked fuse charges to launch flares, and rope
        /// strikes fire volleys. Bolt hits draw lines and add snare, or at stage 3 reel near-full
        /// targets in. From stage 2, burning snared enemies spread fire to nearby snared ones.
        /// </summary>
        private sealed class HarpoonFlares : YankInteraction
        {
            public const float SpreadEvery = 0.5f;
            public const float SpreadRange = 6f;
            public const float SpreadRate = 0.5f;
            public const float Pull = 14f;
            public const float LineMemory = 1.2f;
            public const int MaxLines = 4;
            public const int Bank = 2;

            private float spread;
            private int lines;
            /// <summary>
            /// Starts at -1 so that the first hit on any frame resets the per-frame line counter.
            /// </summary>
            private int linesFrame = -1;
            /// <summary>
            /// Holds up to Bank charges. It is refilled in OnTick on the bolt's volley interval and
            /// spent by LightFuse and Fallback.
            /// </summary>
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            private RopeWeapon rope;
            private System.Func<bool> lightFuse;
            private System.Action<Enemy, Vector3> onStruck;
            private System.Action fallback;
            /// <summary>
            /// Stops a second deferred Fallback from being queued before the first one has run.
            /// </summary>
            private bool fallbackQueued;
            private Vector3 burstAt;
            /// <summary>
            /// Starts in the past so that lines come from the launcher until the first burst.
            /// </summary>
            private float burstUntil = -1f;

            /// <summary>
            /// base.OnBind must run first because LightFuse and Fallback read Kit. Taking over
            /// rope.LightFuse replaces whatever callback was there before.
            /// </summary>
            protected override void OnBind()
            {
                base.OnBind();
                lightFuse = LightFuse;
                onStruck = OnStruck;
                fallback = Fallback;
                rope = Host.Signature as RopeWeapon;
                if (rope != null)
                {
                    rope.LightFuse = lightFuse;
                    rope.Struck += onStruck;
                }
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (rope == null) return;
                // Clears the rope's slot only if it still holds this instance's delegate, leaving
                // any other binder's callback untouched.
                if (rope.LightFuse == lightFuse) rope.LightFuse = null;
                rope.Struck -= onStruck;
                rope.FireLevel = 0;
            }

            /// <summary>
            /// Dropping to stage 0 or below empties the fuse and zeroes the rope's fire level;
            /// positive stages change nothing here.
            /// </summary>
            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                fuse.Clear();
                if (rope != null) rope.FireLevel = 0;
            }

            public override void ApplyMods()
            {
                WeaponMods.AddCount(Element.Fire, -1);
            }

            private bool LightFuse()
            {
                // Returns false, so the rope gets no flare, when the fusion is inactive, the bolt
                // is absent or the fuse has no charge to spend. Otherwise the charge is consumed
                // and the flare visual plays.
                if (Stage <= 0 || Bolt == null || !fuse.Spend()) return false;
                if (Kit != null && Kit.Gear != null) Kit.Gear.FireFlare();
                return true;
            }

            /// <summary>
            /// Records where the rope struck for LineMemory seconds, so bolt hits in that window
            /// draw their lines from this point. Also fires one volley from there.
            /// </summary>
            private void OnStruck(Enemy e, Vector3 at)
            {
                if (Stage <= 0 || Bolt == null) return;
                burstAt = at;
                burstUntil = Time.time + LineMemory;
                Bolt.FireVolleyFrom(at, 1f);
                Fx.Burst(FxKind.Spark, at + Vector3.up * 0.3f, StatusTuning.BurnColor, 16, 5.5f, 0.13f, 0.4f, 0.2f);
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.6f, new Color(0.3f, 0.27f, 0.25f, 0.6f), 3, 1f, 0.4f, 0.6f, 0.2f);
            }

            private Vector3 Launcher()
            {
                // Falls back to the player's position when there is no gear or it reports no
                // muzzle.
                if (Kit != null && Kit.Gear != null && Kit.Gear.FlareMuzzle(out Vector3 muzzle)) return muzzle;
                return Player.Position;
            }

            /// <summary>
            /// Runs one frame-deferred step after OnTick queued it. It fires only when Banked
            /// exceeds Max. A charge is spent only if the volley actually fired, so a failed volley
            /// keeps the bank intact.
            /// </summary>
            private void Fallback()
            {
                fallbackQueued = false;
                if (Stage <= 0 || Bolt == null || fuse.Banked <= fuse.Max) return;
                Vector3 from = Launcher();
                if (!Bolt.FireVolleyFrom(from - Vector3.up * 0.3f, 1f)) return;
                fuse.Spend();
                burstAt = from;
                burstUntil = Time.time + LineMemory;
                if (Kit != null && Kit.Gear != null) Kit.Gear.FireFlare();
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Bolt || Kit == null || !e.IsAlive) return;
                if (linesFrame != Time.frameCount)
                {
                    linesFrame = Time.frameCount;
                    lines = 0;
                }
                // Within 1.2 s of a strike or fallback burst, lines start at the burst point;
                // after that they start at the launcher.
                Vector3 from = Time.time < burstUntil ? burstAt : Launcher();
                if (lines++ < MaxLines) ZapArc.Play(from, e.Position, RopeBoyKit.RopeColor, 0.2f, 0.04f);

                Vector3 away = e.Position - Player.Position;
                away.y = 0f;
                // At stage 3, an enemy one stack short of the kit's maximum or above it (for
                // example at 4 or more stacks when MaxSnare is 5) has its snare cleared. It is
                // pushed toward the player with force 14, and the snare is not added.
                if (Stage >= 3 && e.SnareStacks >= Kit.MaxSnare - 1)
                {
                    e.SetSnare(0);
                    e.Push(-away.normalized * Pull);
                    DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 0.8f), "REELED!", RopeBoyKit.RopeColor, 1f);
                    return;
                }
                // Otherwise one snare stack is added with a horizontal direction pointing away
                // from the player.
                Kit.ApplySnare(e, 1, away.normalized);
            }

            public override void OnTick(float dt)
            {
                // Called every tick before any stage check, and the rope's fire level follows the
                // bolt's level (0 with no bolt).
                WeaponMods.Silence(Element.Fire);
                if (rope != null) rope.FireLevel = Bolt != null ? Bolt.Level : 0;
                // When the fuse tick returns true, Fallback is deferred through FusionHost rather
                // than run inside the tick.
                if (Bolt != null && fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
                // Fire spreading below needs stage 2, and it runs only when the countdown hits
                // zero, about every 0.5 s.
                if (Stage < 2) return;

                spread -= dt;
                if (spread > 0f) return;
                spread = SpreadEvery;

                // Every burning, snared, living enemy is treated as a source. The rented list is
                // refilled by each Query and is handed back only once, after the loop.
                List<Enemy> all = EnemyRegistry.All;
                List<Enemy> near = AreaHits.Rent();
                for (int i = 0; i < all.Count; i++)
                {
                    Enemy source = all[i];
                    if (!source.IsAlive || !source.IsBurning || source.SnareStacks <= 0) continue;
                    EnemyRegistry.Query(source.Position, SpreadRange, near, true);
                    using (ElementContext.Quiet())
                    {
                        foreach (Enemy other in near)
                        {
                            // Only other living, snared, unburning enemies catch fire, at
                            // source.BurnDps / 0.2 * 0.5. For example, BurnDps 4 gives 4 / 0.2 *
                            // 0.5 = 10, passed with 3 to Ignite.
                            if (other != source && other.IsAlive && other.SnareStacks > 0 && !other.IsBurning)
                                other.Ignite(source.BurnDps / 0.2f * SpreadRate, 3f);
                        }
                    }
                }
                AreaHits.Return(near);
            }
        }

        /// <summary>
        /// Holy Aura pairing: aura hits snare, holy damage is scaled by 0.6, and the rope carries
        /// the aura's level. From stage 2 the aura becomes the kit's yank aura. At stage 3, enemies
        /// yanked inside the aura burst when they land or hit something.
        /// </summary>
        private sealed class SlackRing : YankInteraction
        {
            public const float AuraCost = 0.6f;
            public const float PulseRadius = 2.5f;
            public const float PulseShare = 3f;

            private System.Action<Enemy, Enemy> onImpact;
            /// <summary>
            /// Enemies yanked inside the aura at stage 3, capped at 16. Each entry pulses once,
            /// either on impact or once it is no longer hurled, and is then removed.
            /// </summary>
            private readonly List<EnemyRef> flying = new List<EnemyRef>();

            protected override void OnBind()
            {
                base.OnBind();
                onImpact = OnImpact;
                Enemy.HurlImpact += onImpact;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                Enemy.HurlImpact -= onImpact;
                Bless(0);
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0) Bless(0);
            }

            /// <summary>
            /// Mirrors a level onto the rope's HolyLevel. OnTick sets it to the aura's level, and
            /// unbind or stage 0 reset it to 0.
            /// </summary>
            private void Bless(int level)
            {
                if (Kit != null && Kit.Rope != null) Kit.Rope.HolyLevel = level;
            }

            public override void ApplyMods()
            {
                WeaponMods.MulDamage(Element.Holy, AuraCost);
                // YankAura is assigned only from stage 2 and is not cleared here at lower stages.
                if (Stage >= 2 && Kit != null) Kit.YankAura = Aura;
                if (Aura != null) Aura.TintOverride = RopeBoyKit.RopeColor;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Aura || Kit == null || !e.IsAlive) return;
                Vector3 away = e.Position - Player.Position;
                away.y = 0f;
                Kit.ApplySnare(e, 1, away.normalized);
            }

            protected override void OnYank(Enemy e)
            {
                // The yanked enemy must be within the aura's coverage when the yank happens; yanks
                // outside it, or past 16 entries, are not tracked.
                if (Stage >= 3 && Aura != null && Aura.Covers(e.Position) && flying.Count < 16)
                    flying.Add(new EnemyRef(e));
            }

            private void OnImpact(Enemy f, Enemy hit)
            {
                // Walks backwards so that RemoveAt does not skip entries, and pulses once for each
                // entry matching the enemy that impacted.
                for (int i = flying.Count - 1; i >= 0; i--)
                {
                    if (flying[i].Enemy == f)
                    {
                        Pulse(f.Position);
                        flying.RemoveAt(i);
                    }
                }
            }

            public override void OnTick(float dt)
            {
                Bless(Aura != null ? Aura.Level : 0);
                // Entries whose reference is no longer valid are dropped silently. Entries whose
                // enemy stopped being hurled without an impact pulse at the landing position.
                for (int i = flying.Count - 1; i >= 0; i--)
                {
                    EnemyRef r = flying[i];
                    if (!r.Valid) flying.RemoveAt(i);
                    else if (!r.Enemy.IsHurled)
                    {
                        Pulse(r.Enemy.Position);
                        flying.RemoveAt(i);
                    }
                }
            }

            private void Pulse(Vector3 at)
            {
                if (Aura == null) return;
                // Deals holy damage of three times the aura's current damage within 2.5 units; for
                // example, CurrentDamage 10 gives 30.
                AreaHits.Damage(Stats, at, PulseRadius, Aura.CurrentDamage * PulseShare, 6f, null, false, EquipmentDamage.Other, null, Element.Holy, CarrierType.None);
                Fx.Ring(at, RopeBoyKit.RopeColor, PulseRadius, 20, 0.35f);
                if (Kit != null && Kit.Gear != null) Kit.Gear.PulseLoop();
            }
        }

        /// <summary>
        /// Lightning pairing: the rope spends fuse charges to stay live, and rope shocks or
        /// fallback start chains that prefer snared enemies. Strike targeting favours snared
        /// enemies 80% of the time. Stage 2 adds rate-limited Conduct reactions, and stage 3
        /// charges yanked enemies.
        /// </summary>
        private sealed class ConductiveLine : YankInteraction
        {
            public const float Prefer = 0.8f;
            public const float ConductEvery = 1f;
            public const float ChainRange = 6f;
            public const int Bank = 2;

            private RopeWeapon rope;
            private System.Func<bool> liveFuse;
            private System.Action<Enemy, Vector3> onShocked;
            private System.Action fallback;
            private bool fallbackQueued;
            /// <summary>
            /// Per-enemy time before which Conduct may not run again on that enemy.
            /// </summary>
            private readonly Dictionary<Enemy, float> ready = new Dictionary<Enemy, float>();
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            private readonly List<Enemy> picks = new List<Enemy>(16);

            protected override void OnBind()
            {
                base.OnBind();
                // Same spend rule as HarpoonFlares: the rope gets true only while active, with a
                // zap weapon and a spendable charge.
                liveFuse = () => Stage > 0 && Zap != null && fuse.Spend();
                onShocked = OnShocked;
                fallback = Fallback;
                rope = Host.Signature as RopeWeapon;
                if (rope != null)
                {
                    rope.LiveFuse = liveFuse;
                    rope.Shocked += onShocked;
                }
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (rope == null) return;
                if (rope.LiveFuse == liveFuse) rope.LiveFuse = null;
                rope.Shocked -= onShocked;
                rope.ZapLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                fuse.Clear();
                if (rope != null) rope.ZapLevel = 0;
            }

            private Vector3 Hand()
            {
                CharacterRig rig = Kit != null ? Kit.ModelRig : null;
                if (rig != null && rig.HandR != null) return rig.HandR.position;
                // Uses the rig's right hand if there is one, otherwise half a unit above the
                // player.
                return Player.Position + Vector3.up * 0.5f;
            }

            private void OnShocked(Enemy e, Vector3 at)
            {
                if (Stage <= 0 || Zap == null) return;
                // Chains from the shocked enemy if it is alive, otherwise from the nearest enemy
                // within 6 units of the shock point. With no enemy there, nothing happens.
                Enemy first = e != null && e.IsAlive ? e : AreaHits.Nearest(at, ChainRange, null);
                if (first != null) Run(first);
            }

            private void Fallback()
            {
                fallbackQueued = false;
                // Fires only when Banked exceeds Max, aiming at the nearest enemy within the zap's
                // range. Because Run always returns true, a charge is spent whenever a target is
                // found.
                if (Stage <= 0 || Zap == null || fuse.Banked <= fuse.Max) return;
                Enemy first = AreaHits.Nearest(Player.Position, Zap.Range, null);
                if (first != null && Run(first)) fuse.Spend();
            }

            /// <summary>
            /// Builds up to StrikeCount targets. first comes first, then living snared neighbours
            /// nearest-first within 6 units, then any other living neighbours. picks always holds
            /// at least first, so the modulo below cannot divide by zero.
            /// </summary>
            private bool Run(Enemy first)
            {
                int count = Zap.StrikeCount;
                picks.Clear();
                picks.Add(first);
                List<Enemy> near = AreaHits.Rent();
                EnemyRegistry.Query(first.Position, ChainRange, near, true);
                // Sorting by squared distance from first gives the same order as true distance
                // without square roots.
                near.Sort((a, b) => (a.Position - first.Position).sqrMagnitude.CompareTo((b.Position - first.Position).sqrMagnitude));
                foreach (Enemy other in near)
                {
                    if (picks.Count < count && other != first && other.IsAlive && other.SnareStacks > 0)
                        picks.Add(other);
                }
                foreach (Enemy other in near)
                {
                    if (picks.Count < count && other.IsAlive && !picks.Contains(other))
                        picks.Add(other);
                }
                AreaHits.Return(near);

                if (Kit != null && Kit.Gear != null) Kit.Gear.ClampArc(first.Position);
                Vector3 from = Hand();
                // With fewer picks than strikes, targets repeat cyclically: count 5 with picks [A,
                // B] strikes A, B, A, B, A. Each arc starts from the previous target, and a dead
                // target is skipped without moving the start point.
                for (int i = 0; i < count; i++)
                {
                    Enemy target = picks[i % picks.Count];
                    if (!target.IsAlive) continue;
                    Zap.ArcStrike(from, target, 1f);
                    from = target.Position;
                }
                Zap.ReportFired();
                return true;
            }

            public override void OnTick(float dt)
            {
                // Same per-tick pattern as HarpoonFlares, applied to the shock element and the
                // rope's ZapLevel.
                WeaponMods.Silence(Element.Shock);
                if (rope != null) rope.ZapLevel = Zap != null ? Zap.Level : 0;
                if (Zap != null && fuse.Tick(dt, Zap.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
            }

            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                // Random.value lies in [0, 1], so 80% of calls return the first living snared
                // enemy in list order. The other 20%, or a list with none, return null.
                if (Random.value >= Prefer) return null;
                foreach (Enemy e in inRange)
                {
                    if (e.IsAlive && e.SnareStacks > 0) return e;
                }
                return null;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // From stage 2, zap hits on living, snared enemies run Conduct at most once per
                // second per enemy.
                if (Stage < 2 || w != Zap || !e.IsAlive || e.SnareStacks <= 0) return;
                if (ready.TryGetValue(e, out float until) && Time.time < until) return;
                ready[e] = Time.time + ConductEvery;
                // Past 256 entries the whole table is emptied, which resets every enemy's cooldown
                // at once.
                if (ready.Count > 256) ready.Clear();
                if (Kit != null && Kit.Gear != null) Kit.Gear.ClampArc(e.Position);
                StatusReactions.RunJump(e, ReactionId.Conduct, damage);
            }

            protected override void OnYank(Enemy e)
            {
                if (Stage >= 3 && Zap != null) e.Charge(LevelPower(25f, 10f), 4f);
            }
        }

        /// <summary>
        /// Orbit-blade pairing: blades get a tighter radius and a chainsaw skin, and a chain line
        /// is drawn to a random blade every 0.2 s. Yanking collapses the blades for 1 s, and from
        /// stage 2 they drag snared enemies sideways.
        /// </summary>
        private sealed class ChainSawWeights : YankInteraction
        {
            public const float Tighter = 0.85f;
            public const float ChainEvery = 0.2f;
            public const float Drag = 7f;
            public const float Collapse = 1f;

            private float chain;
            private float collapsedUntil;
            private readonly List<Vector3> points = new List<Vector3>();

            public override void ApplyMods()
            {
                WeaponMods.MulRadius(Element.Steel, Tighter);
                if (Blades != null) Blades.SkinOverride = BladeSkin.Chainsaw;
            }

            protected override void OnYank(Enemy e)
            {
                // Each yank restarts the 1 s window rather than adding to it.
                collapsedUntil = Time.time + Collapse;
            }

            public override void OnTick(float dt)
            {
                // During the collapse window the steel element is silenced and neither the chain
                // line nor its timer advances.
                if (Time.time < collapsedUntil)
                {
                    WeaponMods.Silence(Element.Steel);
                    return;
                }
                if (Blades == null) return;
                chain -= dt;
                if (chain > 0f) return;
                chain = ChainEvery;
                Blades.GetBladePositions(points);
                // The line starts at the gear's chain hook when one is reported, otherwise at the
                // player. Random.Range with ints excludes the upper bound, so any blade point can
                // be chosen.
                Vector3 from = Kit != null && Kit.Gear != null && Kit.Gear.ChainHook(out Vector3 hook) ? hook : Player.Position;
                if (points.Count > 0)
                    ZapArc.Play(from, points[Random.Range(0, points.Count)], RopeBoyKit.RopeColor, ChainEvery, 0.035f);
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (Stage < 2 || w != Blades || !e.IsAlive || e.SnareStacks <= 0) return;
                Vector3 away = e.Position - Player.Position;
                away.y = 0f;
                // Crossing up with the horizontal away direction gives a sideways push. With away
                // (1, 0, 0) the result is (0, 0, -1) times 7.
                e.Push(Vector3.Cross(Vector3.up, away.normalized) * Drag);
            }
        }

        /// <summary>
        /// Holy Aura cell: the aura radius is scaled by 0.85, and each aura hit pulls the enemy
        /// toward the player with force 4 and adds one snare stack.
        /// </summary>
        private sealed class HeavyAura : PerkCell
        {
            public const float Push = 4f;
            public const float Smaller = 0.85f;

            public override void ApplyMods()
            {
                WeaponMods.MulRadius(Element.Holy, Smaller);
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Aura || !e.IsAlive) return;
                RopeBoyKit kit = KitOf(Host);
                // The object cast compares the reference itself, skipping any overloaded == on the
                // kit's type.
                if ((object)kit == null) return;
                Vector3 toward = Player.Position - e.Position;
                toward.y = 0f;
                e.Push(toward.normalized * Push);
                kit.ApplySnare(e, 1, -toward.normalized);
            }
        }

        /// <summary>
        /// Fire Bolt cell: up to 12 yanked enemies are tracked, and every 0.15 s each one still in
        /// flight and burning leaves a fire zone at its feet.
        /// </summary>
        private sealed class PhysicsBolt : YankCell
        {
            public const float Every = 0.15f;
            public const float TrailRadius = 0.9f;
            public const float TrailSeconds = 1f;
            public const int MaxFlying = 12;

            private float timer;
            private readonly List<EnemyRef> flying = new List<EnemyRef>();

            protected override void OnYank(Enemy e)
            {
                if (flying.Count < MaxFlying) flying.Add(new EnemyRef(e));
            }

            public override void OnTick(float dt)
            {
                timer -= dt;
                if (timer > 0f) return;
                timer = Every;
                for (int i = flying.Count - 1; i >= 0; i--)
                {
                    EnemyRef r = flying[i];
                    // Entries are dropped once their reference is invalid or the enemy has landed,
                    // so the trail only exists during flight.
                    if (!r.Valid || !r.Enemy.IsHurled) flying.RemoveAt(i);
                    else if (r.Enemy.IsBurning)
                    {
                        Vector3 feet = r.Enemy.FeetPosition;
                        // The zone is 0.9 units wide, lasts 1 s and is given BurnDps / 0.2; for
                        // example, BurnDps 3 gives 15. The same ground is also passed to
                        // IgniteSlimeGround.
                        StatusZone.Spawn(StatusZone.Kind.Fire, feet, TrailRadius, TrailSeconds, StatusKind.Burning, r.Enemy.BurnDps / 0.2f, false);
                        StatusSources.IgniteSlimeGround(feet, TrailRadius);
                    }
                }
            }
        }

        /// <summary>
        /// Lightning cell: an enemy yanked within the last 1.5 s that hits something triggers Ball
        /// Lightning, with a shared cooldown of 0.3 s.
        /// </summary>
        private sealed class PhysicsZap : YankCell
        {
            public const float Memory = 1.5f;
            public const float Every = 0.3f;

            private System.Action<Enemy, Enemy> onImpact;
            private float ready;
            private readonly List<(EnemyRef, float)> yanked = new List<(EnemyRef, float)>();

            protected override void OnBind()
            {
                base.OnBind();
                onImpact = OnImpact;
                Enemy.HurlImpact += onImpact;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                Enemy.HurlImpact -= onImpact;
            }

            protected override void OnYank(Enemy e)
            {
                // Drops the oldest entry once more than 24 are held, so the list peaks at 25.
                if (yanked.Count > 24) yanked.RemoveAt(0);
                yanked.Add((new EnemyRef(e), Time.time + Memory));
            }

            /// <summary>
            /// Scans newest-first and removes expired entries on the way. It stops at the first
            /// valid match, leaving that entry and any older ones in place, so the same enemy can
            /// trigger again after the cooldown while its 1.5 s window lasts.
            /// </summary>
            private void OnImpact(Enemy f, Enemy hit)
            {
                if (Stage <= 0 || Time.time < ready) return;
                for (int i = yanked.Count - 1; i >= 0; i--)
                {
                    if (Time.time > yanked[i].Item2) yanked.RemoveAt(i);
                    else if (yanked[i].Item1.Enemy == f && yanked[i].Item1.Valid)
                    {
                        ready = Time.time + Every;
                        StatusReactions.RunJump(f, ReactionId.BallLightning, LevelPower(25f, 10f) * 0.5f);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Holy Aura cell: the radius grows by a quarter per stage and the damage is scaled by
        /// 0.85.
        /// </summary>
        private sealed class ReachAura : PerkCell
        {
            public const float PerRank = 0.25f;
            public const float Tax = 0.85f;

            public override void ApplyMods()
            {
                // For example, stage 3 gives 1 + 0.25 * 3 = 1.75 times the radius.
                WeaponMods.MulRadius(Element.Holy, 1f + PerRank * Stage);
                WeaponMods.MulDamage(Element.Holy, Tax);
            }
        }

        /// <summary>
        /// Lightning cell: doubles the Conduct reach. Any Conduct reaction while the kit is
        /// grappling hurts the player by 0.03 if they are within 4 units of that enemy.
        /// </summary>
        private sealed class ExtraZap : PerkCell
        {
            public const float Reach = 2f;
            public const float SelfRange = 4f;
            public const float SelfShare = 0.03f;

            private System.Action<Enemy, ReactionId, float> onReaction;

            protected override void OnBind()
            {
                onReaction = OnReaction;
                StatusReactions.Fired += onReaction;
            }

            public override void OnUnbind()
            {
                StatusReactions.Fired -= onReaction;
            }

            public override void ApplyMods()
            {
                // Multiplies the shared static scale rather than setting it, so each ApplyMods
                // call doubles it again.
                StatusReactions.ConductRangeScale *= Reach;
            }

            private void OnReaction(Enemy e, ReactionId id, float power)
            {
                // Reacts only to Conduct, and only while this cell's stage is positive.
                if (Stage <= 0 || id != ReactionId.Conduct) return;
                RopeBoyKit kit = KitOf(Host);
                if ((object)kit == null || !kit.Grappling) return;
                if (PlayerNear(e.Position, SelfRange)) HurtPlayer(SelfShare);
            }
        }
    }
}
