/*
 * registers eight interactions for the insomniac kit: four fusions built with FusionCatalog.Make,
 * each tied to one weapon, and four cells built with FusionCatalog.Cell. the fusions share
 * EchoFusion, which on bind takes the host's kit as InsomniacKit and hears its WokeUp event,
 * passing wakes on only while Stage is above zero. each tick a fusion writes its weapon level into
 * the kit and echoes its weapon from the nightmare's position. when the stage drops to zero, or on
 * unbind, each fusion except waking nightmare clears its banked charges and any pending pose, and
 * all four clear their own dream slot through ClearDream. delayed reaction and premonition bank
 * volleys in a FusionFuse and fire them through FusionHost.Defer after an arm pose, with queued
 * flags so each deferred call is pending at most once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // where dreams meet. four fusions with the insomniac's nightmare, one per
    // weapon, and four cells that pair his items with the same weapons.
    public static class InsomniacFusions
    {
        /// <summary>
        /// the four fusions share this id. each cell passes its own id instead.
        /// </summary>
        private const string Id = "insomniac";

        // the clock's bonus bolts, from the opposite gear. narrow on purpose.
        public const float EchoPower = 0.5f;

        /// <summary>
        /// appends in a fixed order, so the list grows by exactly eight entries per call. all four
        /// cells pass CellRequirement.None.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new DelayedReaction(), Id, "Delayed Reaction", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new WakingNightmare(), Id, "Waking Nightmare", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new Premonition(), Id, "Premonition", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new GhostBlades(), Id, "Ghost Blades", typeof(OrbitWeapon), 2));
            into.Add(FusionCatalog.Cell(new ParalysisZap(), "paralysis", "Sleep Paralysis + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new NightTerrorAura(), "nightterror", "Night Terror + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new FeathersBolt(), "feathers", "Feather Storm + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new SheepBlades(), "sheep", "Counting Sheep + Spinning Blades", typeof(OrbitWeapon), CellRequirement.None));
        }

        /// <summary>
        /// the `as` cast gives null when the host's kit is some other kit type, so every caller
        /// checks for null before using it.
        /// </summary>
        private static InsomniacKit KitOf(FusionHost h) => h.Kit as InsomniacKit;

        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        // a fusion that hears the kit wake the nightmare.
        private abstract class EchoFusion : Fusion
        {
            /// <summary>
            /// can stay null for the whole binding when the host has no InsomniacKit. every
            /// subclass guards its use.
            /// </summary>
            protected InsomniacKit Kit;
            /// <summary>
            /// held in a field so OnUnbind can remove the same delegate instance it added. removing
            /// a fresh lambda would match nothing and leave the handler attached.
            /// </summary>
            private System.Action<Vector3, Vector3> onWoke;

            protected override void OnBind()
            {
                Kit = KitOf(Host);
                // the stage is read when the event fires, not at bind time. a fusion at stage 0
                // stays subscribed but ignores wakes.
                onWoke = (from, to) => { if (Stage > 0) OnWoke(from, to); };
                if (Kit != null)
                {
                    Kit.WokeUp += onWoke;
                }
            }

            public override void OnUnbind()
            {
                if (Kit != null)
                {
                    Kit.WokeUp -= onWoke;
                }
            }

            protected virtual void OnWoke(Vector3 from, Vector3 to)
            {
            }

            /// <summary>
            /// null when there is no kit or no nightmare body. callers pattern-match on it so one
            /// check covers both cases.
            /// </summary>
            protected Vector3? NightmareAt =>
                Kit != null && Kit.Nightmare != null ? Kit.Nightmare.transform.position : (Vector3?)null;
        }

        // bolts own damage, the nightmare echoes them a moment later. tier2
        // the echo also throws at the nearest enemy, tier3 waking barks a barrage.
        private sealed class DelayedReaction : EchoFusion
        {
            /// <summary>
            /// scales fire damage to 85% in ApplyMods. it is also reused as the downward offset for
            /// the echo and floor rings.
            /// </summary>
            public const float OwnDamage = 0.85f;
            public const float BarrageScale = 0.6f;
            public const int Barrage = 8;
            /// <summary>
            /// caps pending echoes. extra bolt fires past 12 add no echo. the list is preallocated
            /// to this size.
            /// </summary>
            public const int MaxQueued = 12;
            /// <summary>
            /// the fuse holds up to two banked volleys.
            /// </summary>
            public const int Bank = 2;
            private static readonly Color DreamFire = new Color(0.7f, 0.35f, 1f);

            // the dream fire volley waits at the nightmare.
            private struct Echo { public float Due; public bool Hurled; }
            private readonly List<Echo> due = new List<Echo>(MaxQueued);
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            /// <summary>
            /// -1 means no pillow pose is pending. otherwise it holds the time the burst should be
            /// deferred.
            /// </summary>
            private float burstAt = -1f;
            private System.Action burst, fallback;
            /// <summary>
            /// each flag stops the matching action from being deferred twice before it runs. the
            /// action clears its own flag first thing.
            /// </summary>
            private bool burstQueued, fallbackQueued;

            protected override void OnBind()
            {
                base.OnBind();
                // the delegates are built once, so each Defer call reuses the same instance
                // instead of allocating a new one.
                burst = Burst;
                fallback = Fallback;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null)
                {
                    // clears only the pillow slot. the other fusions own the holy, zap and ghost
                    // slots.
                    Kit.ClearDream(pillow: true, holy: false, zap: false, ghost: false);
                }
            }

            /// <summary>
            /// only a drop to zero does anything. banked charges and a pending pose are dropped so
            /// nothing fires later. a burst that is already queued still runs, but it returns at
            /// once on Stage &lt;= 0.
            /// </summary>
            public override void OnStageChanged(int stage)
            {
                if (stage > 0)
                {
                    return;
                }
                fuse.Clear();
                burstAt = -1f;
                if (Kit != null)
                {
                    Kit.ClearDream(pillow: true, holy: false, zap: false, ghost: false);
                }
            }

            /// <summary>
            /// runs whenever mods are rebuilt. it cuts fire damage and tints the bolt purple.
            /// </summary>
            public override void ApplyMods()
            {
                // one release point. damage lives in the echoes.
                WeaponMods.MulDamage(Element.Fire, OwnDamage);
                if (Bolt != null)
                {
                    Bolt.TintOverride = DreamFire;
                }
            }

            // the dream fire volley. the seam, in front of him, chest high.
            private Vector3 Seam() => Kit != null ? Kit.PillowHeart : Player.Position;

            /// <summary>
            /// two paths. the signature weapon starts the pillow pose that leads to a burst, and
            /// the bolt queues an echo at the nightmare.
            /// </summary>
            public override void OnWeaponFire(Weapon w)
            {
                if (w == Signature)
                {
                    // the two hander wakes the volley.
                    if (!fuse.Ready || burstAt >= 0f || burstQueued)
                    {
                        // without a banked charge, or while a burst is waiting or queued, the
                        // signature fire is ignored.
                        return;
                    }
                    // len stays 0 when there is no animator, so the burst is deferred on the very
                    // next tick.
                    float len = 0f;
                    WalkAnimator a = Kit != null ? Kit.ModelAnimator : null;
                    if (a != null)
                    {
                        Enemy near = AreaHits.Nearest(Player.Position, 8f);
                        // the pose faces the nearest enemy within 8 units, else the kit's forward.
                        // its returned length sets the delay.
                        len = a.PlayAttack(ArmMoves.PillowBurst, true, near != null ? near.Position - Player.Position : Kit.transform.forward, w.VolleyInterval);
                    }
                    // fire when the attack pose has played out.
                    burstAt = Time.time + len;
                    // the signature weapon never queues an echo, even when it is also the bolt.
                    return;
                }
                // echoes need a kit for EchoDelay and a nightmare to throw from. they are also
                // dropped once 12 are pending.
                if (w != Bolt || Kit == null || due.Count >= MaxQueued || NightmareAt == null)
                {
                    return;
                }
                // example: with EchoDelay 1 at time 10, the nightmare winds up at 10.8 and the
                // bolt leaves his claw at 11.
                due.Add(new Echo { Due = Time.time + Kit.EchoDelay });
                // the ring lasts the whole echo delay, so it shows the wait at the nightmare.
                Fx.Ring(NightmareAt.Value + Vector3.down * OwnDamage, InsomniacKit.Shadow, 1.2f, 18, Kit.EchoDelay);
            }

            /// <summary>
            /// it runs later than it was queued, so it checks stage, weapon and charge again at
            /// that point.
            /// </summary>
            private void Burst()
            {
                burstQueued = false;
                if (Stage <= 0
                    || Bolt == null
                    || !fuse.Ready)
                {
                    return;
                }
                Vector3 seam = Seam();
                // a refused volley spends nothing. the charge stays banked for the next signature
                // fire.
                if (!Bolt.FireVolleyFrom(seam - Vector3.up * 0.3f, 1f))
                {
                    return;
                }
                fuse.Spend();
                int level = Bolt.Level;
                // tier scales the visuals. example: t=2 gives 16 feathers, a 1.5 burst and a 2.2
                // floor ring.
                int t = DreamLooks.Tier(level);
                // the feathers swirl into a burst.
                DreamLooks.BurningFeathers(seam, level, 10 + 3 * t, 4f);
                DreamLooks.FireBurst(seam, level, 1.2f + 0.15f * t);
                // under him too.
                DreamLooks.FireRing(Player.Position + Vector3.down * OwnDamage, level, 1.6f + 0.3f * t);
                Sfx.Play(SfxId.Rip, 0.3f, 1.2f, 0.06f);
                Sfx.Play(SfxId.FireballLaunch, 0.25f, 1.3f, 0.06f);
                if (t >= 3)
                {
                    // shakes only from tier 3. at t=3 the shake is 0.04+0.06=0.10.
                    ThirdPersonCamera.Shake(0.04f + 0.02f * t);
                }
            }

            // the make-up volley when the bank overflows.
            private void Fallback()
            {
                // fires only while the bank holds more than its max, spending one charge to bring
                // it back down.
                fallbackQueued = false;
                if (Stage <= 0 || Bolt == null || fuse.Banked <= fuse.Max)
                {
                    return;
                }
                Vector3 seam = Seam();
                // the make-up never drops a volley on the floor either.
                if (!Bolt.FireVolleyFrom(seam - Vector3.up * 0.3f, 1f))
                {
                    return;
                }
                // spends one charge per fallback, so each overflow costs exactly one volley.
                fuse.Spend();
                DreamLooks.FireBurst(seam, Bolt.Level, 0.8f);
            }

            public override void OnTick(float dt)
            {
                // runs every tick before any early return, so fire stays silenced even while the
                // bolt is missing.
                WeaponMods.Silence(Element.Fire);
                if (Bolt == null)
                {
                    return;
                }
                if (Kit != null)
                {
                    // the kit reads these each tick for its own dream visuals.
                    Kit.DreamFireLevel = Bolt.Level;
                    Kit.PillowCharges = fuse.Banked;
                }
                // when Tick returns true, a fallback is deferred unless one is already queued or a
                // pillow pose is waiting to spend the charge.
                if (fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued && burstAt < 0f)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
                // a small burst at the seam marks the moment a charge is banked.
                if (fuse.JustBanked)
                {
                    DreamLooks.FireBurst(Seam(), Bolt.Level, 0.4f);
                }
                // after the pose time passes, the burst is handed to Defer once. burstAt resets so
                // this cannot repeat.
                if (burstAt >= 0f && Time.time >= burstAt && !burstQueued)
                {
                    // the pose does the casting. the burst lands on reading it.
                    burstAt = -1f;
                    burstQueued = true;
                    FusionHost.Defer(burst);
                }
                // read once here. the loop below treats a missing body as "consume the echo
                // without firing".
                NightmareFollower fol = Kit != null ? Kit.Nightmare : null;
                // walks backwards so RemoveAt does not skip the next entry.
                for (int i = due.Count - 1; i >= 0; i--)
                {
                    Echo s = due[i];
                    // he winds up a beat early.
                    if (!s.Hurled && Time.time >= s.Due - 0.2f)
                    {
                        // Hurled makes the throw animation play once per echo, 0.2 s before it is
                        // due.
                        s.Hurled = true;
                        // Echo is a struct, so the changed copy has to be written back into the
                        // list.
                        due[i] = s;
                        if (fol != null)
                        {
                            fol.Hurl();
                        }
                    }
                    if (Time.time < s.Due)
                    {
                        continue;
                    }
                    // a due echo is removed even when there is no nightmare, so the queue cannot
                    // jam.
                    due.RemoveAt(i);
                    if (fol == null)
                    {
                        continue;
                    }
                    Vector3 f = fol.transform.position;
                    // the claw position is read at release, so the bolt follows the nightmare
                    // wherever it has moved.
                    Vector3 m = fol.Claw(false);
                    // thrown from his claw.
                    Bolt.FireFrom(m - Vector3.up * 0.3f, EchoPower);
                    DreamLooks.FireBurst(m, Bolt.Level, 0.7f);
                    // from stage 2 a second echo bolt flies flat toward the nearest enemy within
                    // bolt range of the player.
                    if (Stage >= 2)
                    {
                        Enemy near = AreaHits.Nearest(Player.Position, Bolt.range);
                        if (near != null)
                        {
                            // the direction is taken from the nightmare's base, with height
                            // removed so the bolt flies level.
                            Vector3 flat = near.Position - f;
                            flat.y = 0f;
                            // an enemy almost directly under him gives a near-zero vector whose
                            // normalized direction is not usable, so no throw.
                            if (flat.sqrMagnitude > 0.01f)
                            {
                                // it leaves from the claw's x and z but 0.3 above the nightmare's
                                // base, so the level shot clears the ground.
                                Bolt.FireBolt(new Vector3(m.x, f.y + 0.3f, m.z), flat.normalized, EchoPower);
                            }
                        }
                    }
                }
            }

            // tier3: waking is the main event. a ring of bolts from where he woke.
            protected override void OnWoke(Vector3 from, Vector3 to)
            {
                // only tier 3 reacts to waking.
                if (Stage < 3 || Bolt == null)
                {
                    return;
                }
                // a random start angle, then eight bolts 45 degrees apart. example: off=10 gives
                // 10, 55, 100 ... 325.
                float off = Random.value * 360f;
                for (int i = 0; i < Barrage; i++)
                {
                    Bolt.FireBolt(from + Vector3.up * 0.3f, Quaternion.Euler(0f, off + i * 360f / Barrage, 0f) * Vector3.forward, BarrageScale);
                }
                int level = Bolt.Level;
                DreamLooks.FireRing(from + Vector3.up * 0.1f, level, 2.4f);
                DreamLooks.FireBurst(from + Vector3.up * 1.2f, level, 1.6f);
                DreamLooks.BurningFeathers(from + Vector3.up * 1.2f, level, 14, 5f);
                if (Kit != null && Kit.ModelAnimator != null)
                {
                    // the startle faces the direction he moved, from the old spot to the new.
                    Kit.ModelAnimator.Play(ArmMoves.Startle, true, to - from, 1f);
                }
            }
        }

        // the aura forms on the nightmare and follows him.
        private sealed class WakingNightmare : EchoFusion
        {
            /// <summary>
            /// shrinks holy radius to 80%. the same factor scales the inner ring and the mote
            /// spread.
            /// </summary>
            public const float Narrow = 0.8f;
            public const float DreadPerEnemy = 0.004f;
            public const int MaxCounted = 6;
            public const float MergeRadius = 1.6f;
            public const float MergeShare = 4f;
            public const float Push = 8f;
            /// <summary>
            /// counts aura fires. its low bits space out the ring and mote effects.
            /// </summary>
            private int ringFx;

            /// <summary>
            /// tier 0 when there is no aura, so the tint and motes still get a value.
            /// </summary>
            private int Tier => Aura != null ? DreamLooks.Tier(Aura.Level) : 0;

            public override void ApplyMods()
            {
                WeaponMods.MulRadius(Element.Holy, Narrow);
                if (Aura != null)
                {
                    Aura.TintOverride = DreamLooks.Holy(Tier);
                }
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && Kit != null)
                {
                    Kit.ClearDream(pillow: false, holy: true, zap: false, ghost: false);
                }
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null)
                {
                    Kit.ClearDream(pillow: false, holy: true, zap: false, ghost: false);
                }
            }

            /// <summary>
            /// the tint is set again every tick because the aura level, and so the tier, can change
            /// between mod rebuilds.
            /// </summary>
            public override void OnTick(float dt)
            {
                if (Aura == null)
                {
                    return;
                }
                Aura.TintOverride = DreamLooks.Holy(Tier);
                if (Kit != null)
                {
                    Kit.DreamHolyLevel = Aura.Level;
                }
                // with no nightmare, the level is still pushed but no echo is drawn.
                if (!(NightmareAt is Vector3 at))
                {
                    return;
                }
                // echoes the aura at the nightmare's position at half scale, so it moves with him
                // every tick.
                Aura.Echo(at, 0.5f);
                Kit.Nightmare.Reach();
            }

            public override void OnWeaponFire(Weapon w)
            {
                if (w != Aura || !(NightmareAt is Vector3 at))
                {
                    return;
                }
                // second aura at his feet.
                Aura.FireFrom(at, 0.5f);
                Aura.EchoPulse();
                Kit.Nightmare.Press();
                int t = Tier;
                // the test runs before the increment, so the ring shows on fires 1, 5, 9 and so
                // on.
                if ((ringFx++ & 3) == 0)
                {
                    Fx.Ring(at + Vector3.down * 0.85f, DreamLooks.Holy(t), Aura.CurrentRadius, 28, 0.45f);
                }
                // the test runs after the increment, so motes show on every second fire: 2, 4, 6.
                if ((ringFx & 1) == 0)
                {
                    DreamLooks.Motes(at + Vector3.up * 0.1f, Aura.CurrentRadius * Narrow, t, t >= 3 ? 2 : 1);
                }
                if (Stage < 2 || Kit == null)
                {
                    return;
                }
                // only a bit of dread per enemy in play. cap so a horde stops counting.
                var list = AreaHits.Rent();
                float r = Aura.CurrentRadius;
                // n adds the counts from the player's aura and the nightmare's aura.
                EnemyRegistry.Query(Aura.Center, r, list, true);
                int n = list.Count;
                EnemyRegistry.Query(at, r, list, true);
                n += list.Count;
                AreaHits.Return(list);
                if (n > 0)
                {
                    // example: 10 enemies counted gives min(10,6)=6, so 0.024 dread per aura fire.
                    Kit.AddDread(DreadPerEnemy * Mathf.Min(n, MaxCounted));
                }
            }

            // tier3 the two rings meet where he woke and the wave rolls out.
            protected override void OnWoke(Vector3 from, Vector3 to)
            {
                // tier 3 only. example: a radius of 3 gives a 4.8 blast and a 3.84 inner ring.
                if (Stage < 3 || Aura == null)
                {
                    return;
                }
                float r = Aura.CurrentRadius * MergeRadius;
                Fx.Ring(to + Vector3.down * 0.85f, StatusTuning.HolyColor, r, 40, 0.5f);
                Fx.Ring(to + Vector3.down * Narrow, DreamLooks.Holy(Tier), r * Narrow, 32, 0.4f);
                Aura.Flare(1f);
                Aura.EchoPulse();
                // the blast deals four times the current aura damage at the landing spot, with
                // push 8.
                AreaHits.Damage(Stats, to, r, Aura.CurrentDamage * MergeShare, Push, null, false, EquipmentDamage.Other, null, Element.Holy, CarrierType.None);
                DreamLooks.Motes(to + Vector3.down * 0.85f, r * Narrow, Tier, 10 + 2 * Tier);
                if (Kit != null && Kit.ModelAnimator != null)
                {
                    Kit.ModelAnimator.Play(ArmMoves.Startle, true, to - from, 1f);
                }
                Sfx.Play(SfxId.StingHoly, 0.3f, 1.2f, 0.06f);
            }
        }

        // the lightning volley is cast from the nightmare's claws and its
        // targets are struck again by an echo a moment later. the first
        // strike is weaker, the power comes from the echoes.
        private sealed class Premonition : EchoFusion
        {
            /// <summary>
            /// first strikes deal 75% shock damage. echo strikes run with echoing set and keep full
            /// scale.
            /// </summary>
            public const float FirstWeaker = 0.75f;
            /// <summary>
            /// a marked spot is echoed onto whichever enemy is nearest it within 2 units.
            /// </summary>
            public const float SpotRange = 2f;
            /// <summary>
            /// the tier 3 extra strike looks only this far from the nightmare.
            /// </summary>
            public const float NightmareRange = 6f;
            public const float Raised = 1.5f;
            /// <summary>
            /// the cast is ready this long after Call starts. CallHold is passed to Conjure with
            /// it.
            /// </summary>
            public const float CallTime = 0.22f;
            public const float CallHold = 0.3f;
            /// <summary>
            /// Call sets the next allowed call to this long after itself, so calls are at least 0.3
            /// s apart.
            /// </summary>
            public const float Retry = 0.3f;
            public const int Bank = 2;
            /// <summary>
            /// limits pending echo spots. targets past 12 are not marked.
            /// </summary>
            public const int MaxSpots = 12;
            private readonly List<Spot> spots = new List<Spot>(MaxSpots);
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            /// <summary>
            /// true only inside echo strikes. try/finally resets it even if the strike throws.
            /// </summary>
            private bool echoing;
            /// <summary>
            /// -1 means no cast is pending. otherwise it holds when the volley gets deferred.
            /// </summary>
            private float callAt = -1f;
            private bool volleyQueued;
            private float nextCall;
            private System.Action volley;
            /// <summary>
            /// the cached delegate lets ArcStorm ask for a claw per target without allocating each
            /// volley.
            /// </summary>
            private System.Func<Vector3, Vector3> fromClaw;

            private struct Spot { public Vector3 At; public float Due; }

            private int Tier => Zap != null ? DreamLooks.Tier(Zap.Level) : 0;

            protected override void OnBind()
            {
                base.OnBind();
                volley = Volley;
                fromClaw = FromClaw;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null)
                {
                    Kit.ClearDream(pillow: false, holy: false, zap: true, ghost: false);
                }
            }

            public override void OnStageChanged(int stage)
            {
                if (stage > 0)
                {
                    return;
                }
                fuse.Clear();
                callAt = -1f;
                if (Kit != null)
                {
                    Kit.ClearDream(pillow: false, holy: false, zap: true, ghost: false);
                }
            }

            public override void ApplyMods()
            {
                if (Zap != null)
                {
                    Zap.TintOverride = DreamLooks.Static(Tier);
                }
            }

            // the first strike is weaker. echoes are exempt.
            public override float SharedHitScale(Element element, Enemy e) =>
                element == Element.Shock && !echoing ? FirstWeaker : 1f;

            /// <summary>
            /// null when there is no kit or no nightmare. every use checks for that.
            /// </summary>
            private NightmareFollower Caller => Kit != null ? Kit.Nightmare : null;

            // the strike springs from the claw nearest the target.
            private Vector3 FromClaw(Vector3 ground)
            {
                NightmareFollower f = Caller;
                // with no body, strikes start 1.5 above the player.
                return f == null ? Player.Position + Vector3.up * Raised : f.NearClaw(ground);
            }

            // the cast is visible. he spreads his arms and charges for CallTime.
            private void Call()
            {
                NightmareFollower f = Caller;
                // set before the no-body exit, so calls stay spaced either way.
                nextCall = Time.time + Retry;
                if (f == null)
                {
                    // no body, no cast. the old straight shot.
                    callAt = Time.time;
                    return;
                }
                // with a body, the volley waits for the conjure pose to play out.
                callAt = Time.time + CallTime;
                f.Conjure(CallTime, CallHold);
                f.Flash();
                // his arms read it. the cast does not fight an open volley.
                WalkAnimator anim = Kit.ModelAnimator;
                // the foresee pose is skipped while a pillow burst or whirl is playing, so it does
                // not cut them off.
                if (anim != null && !anim.Playing(ArmMoves.PillowBurst) && !anim.Playing(ArmMoves.PillowWhirl))
                {
                    Enemy near = AreaHits.Nearest(Player.Position, Zap.Range);
                    anim.PlayAttack(ArmMoves.Foresee, true, near != null ? near.Position - Player.Position : Kit.transform.forward, Zap.VolleyInterval);
                }
                Sfx.Play(SfxId.Charge, 0.2f, Raised, 0.06f);
            }

            private void Volley()
            {
                // a stale deferral clears its flag, then quits if stage, weapon or charge no
                // longer hold.
                volleyQueued = false;
                if (Stage <= 0 || Zap == null || !fuse.Ready)
                {
                    return;
                }
                // its claws, not its base. a cast after he moved still springs
                // where it is.
                if (!Zap.ArcStorm(fromClaw, Player.Position, 1f))
                {
                    // no charge is spent when ArcStorm reports failure.
                    return;
                }
                fuse.Spend();
                Color c = DreamLooks.Static(Tier);
                NightmareFollower fol = Caller;
                if (fol != null)
                {
                    Fx.Burst(FxKind.Spark, fol.Claw(true), c, 6, 3f, 0.08f, 0.3f, 0.1f);
                    Fx.Burst(FxKind.Spark, fol.Claw(false), c, 6, 3f, 0.08f, 0.3f, 0.1f);
                    fol.Flash();
                }
                else
                {
                    Fx.Burst(FxKind.Spark, Player.Position + Vector3.up * Raised, c, 10, 3f, 0.09f, 0.35f, 0.2f);
                }
                // reported only after a volley actually went out.
                Zap.ReportFired();
            }

            public override void OnWeaponFire(Weapon w)
            {
                if (w != Zap || Kit == null)
                {
                    return;
                }
                // mark every target of the volley for the echo.
                float delay = Kit.EchoDelay * 0.5f;
                float due = Time.time + delay;
                Color c = DreamLooks.Static(Tier);
                foreach (Enemy e in Zap.RecentTargets)
                {
                    // continue rather than break, so null entries and extra targets are both
                    // skipped without ending the loop.
                    if (spots.Count >= MaxSpots || e == null)
                    {
                        continue;
                    }
                    // it stores the spot, not the enemy. the echo later strikes whoever is nearest
                    // that spot.
                    spots.Add(new Spot { At = e.Position, Due = due });
                    // the omen mark sits at the target's feet and lasts exactly as long as the
                    // wait.
                    OmenMark.Show(e.transform.position - Vector3.up * e.HalfHeight, delay, c, 1.4f);
                }
                // tier3 he strikes the enemy nearest him himself.
                if (Stage < 3 || !(NightmareAt is Vector3 at))
                {
                    return;
                }
                Enemy near = AreaHits.Nearest(at, NightmareRange);
                if (near == null)
                {
                    return;
                }
                // this strike counts as an echo, so SharedHitScale returns 1 and the 0.5 EchoPower
                // applies unreduced.
                echoing = true;
                try { Zap.ArcStrike(FromClaw(near.Position), near, EchoPower); }
                finally { echoing = false; }
            }

            /// <summary>
            /// every delayed strike goes through here, so it always runs with the first-strike
            /// penalty lifted.
            /// </summary>
            private void Echo(Enemy e)
            {
                echoing = true;
                try { Zap.StrikeAt(e, EchoPower); }
                finally { echoing = false; }
            }

            public override void OnTick(float dt)
            {
                // runs every tick before any early return, so shock stays silenced while the zap
                // is missing.
                WeaponMods.Silence(Element.Shock);
                if (Zap == null)
                {
                    return;
                }
                Zap.TintOverride = DreamLooks.Static(Tier);
                if (Kit != null)
                {
                    Kit.DreamZapLevel = Zap.Level;
                }
                // unlike delayed reaction, Tick's result is ignored here, so overflow never
                // triggers a make-up volley.
                fuse.Tick(dt, Zap.VolleyInterval);
                // a cast starts only with a banked charge, nothing pending or queued, the retry
                // gap passed and an enemy in range.
                if (fuse.Ready && callAt < 0f && !volleyQueued && Time.time >= nextCall
                    && AreaHits.Nearest(Player.Position, Zap.Range) != null)
                {
                    Call();
                }
                // the cast time has passed, so the volley is handed to Defer once.
                if (callAt >= 0f && Time.time >= callAt)
                {
                    callAt = -1f;
                    volleyQueued = true;
                    FusionHost.Defer(volley);
                }
                // backwards again so removing due spots does not skip entries.
                for (int i = spots.Count - 1; i >= 0; i--)
                {
                    Spot s = spots[i];
                    if (Time.time < s.Due)
                    {
                        continue;
                    }
                    spots.RemoveAt(i);
                    // a spot whose enemy left or died within 2 units is dropped with no strike.
                    Enemy e = AreaHits.Nearest(s.At, SpotRange);
                    if (e == null)
                    {
                        continue;
                    }
                    bool mark = e.IsBlessed;                  // read before the strike stings it
                    Echo(e);
                    if (Tier >= 3)
                    {
                        DreamMotes.Spawn(s.At + Vector3.up * 0.6f, Vector3.up * 1.2f, DreamLooks.Static(Tier), 0.35f, 0.5f, false);
                    }
                    // tier2 a blessed enemy takes judgement on the echo.
                    if (Stage >= 2 && mark && e.IsAlive)
                    {
                        // the quiet scope is disposed when the block ends, so it covers only the
                        // judgement call.
                        using var _ = ElementContext.Quiet();
                        StatusReactions.Judgement(e, LevelPower(25f, 10f));
                    }
                }
            }
        }

        // second swarm of the same weapon at his feet.
        private sealed class GhostBlades : EchoFusion
        {
            /// <summary>
            /// seconds between echo swarms at the nightmare.
            /// </summary>
            public const float Every = 0.5f;
            /// <summary>
            /// scale of the player-side sweep on the signature weapon from stage 2.
            /// </summary>
            public const float SmackScale = 0.6f;
            private float timer;
            /// <summary>
            /// flips on each echo, so rakes alternate sides, starting with true.
            /// </summary>
            private bool rakeRight;
            /// <summary>
            /// -1 means no whirl pose is pending.
            /// </summary>
            private float whirlAt = -1f;

            private int Tier => Blades != null ? DreamLooks.Tier(Blades.Level) : 0;

            public override void ApplyMods()
            {
                // the fusion takes one from the steel weapon's count.
                WeaponMods.AddCount(Element.Steel, -1);
                if (Blades == null)
                {
                    return;
                }
                Blades.SkinOverride = BladeSkin.Ghost;
                Blades.SkinTier = Tier;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Kit != null)
                {
                    Kit.ClearDream(pillow: false, holy: false, zap: false, ghost: true);
                }
            }

            public override void OnStageChanged(int stage)
            {
                if (stage > 0)
                {
                    return;
                }
                whirlAt = -1f;
                if (Kit != null)
                {
                    Kit.ClearDream(pillow: false, holy: false, zap: false, ghost: true);
                }
            }

            /// <summary>
            /// a pending sweep is resolved before the nightmare check, so it still lands when he is
            /// gone.
            /// </summary>
            public override void OnTick(float dt)
            {
                if (Blades == null)
                {
                    return;
                }
                Blades.SkinTier = Tier;
                if (Kit != null)
                {
                    Kit.GhostLevel = Blades.Level;
                }
                if (whirlAt >= 0f && Time.time >= whirlAt)
                {
                    // he reads his whirl pose first. the first blade laps at then.
                    whirlAt = -1f;
                    Sweep();
                }
                // with no nightmare, the echo timer below does not count down.
                if (!(NightmareAt is Vector3 n))
                {
                    return;
                }
                Blades.Echo(n);
                // his arms spread while the blades circle him.
                Kit.Nightmare.Spread();
                // the timer starts at 0, so the first echo swarm fires on the first tick with a
                // nightmare, then every 0.5 s.
                timer -= dt;
                if (timer > 0f)
                {
                    return;
                }
                timer = Every;
                // half-scale swarm from the nightmare's feet, with a rake and a spark ring each
                // time.
                Blades.FireFrom(n, 0.5f);
                Kit.Nightmare.Rake(rakeRight = !rakeRight);
                SparkRing(n, Blades.CurrentRadius);
            }

            public override void OnWeaponFire(Weapon w)
            {
                // the whirl sweep only exists from stage 2, on the signature weapon.
                if (Stage < 2 || w != Signature || Blades == null)
                {
                    return;
                }
                float len = 0f;
                WalkAnimator a = Kit != null ? Kit.ModelAnimator : null;
                // the pillow's burst outranks the whirl.
                if (a != null && !a.Playing(ArmMoves.PillowBurst))
                {
                    // the whirl faces the nearest enemy within 8 units, else the kit's forward.
                    Enemy near = AreaHits.Nearest(Player.Position, 8f);
                    len = a.PlayAttack(ArmMoves.PillowWhirl, true, near != null ? near.Position - Player.Position : Kit.transform.forward, Signature.VolleyInterval);
                }
                // with no animator, a playing pillow burst or a near-zero pose, the sweep lands at
                // once.
                if (len <= 0.01f)
                {
                    Sweep();
                    return;
                }
                // the sweep lands when the whirl pose has played out.
                whirlAt = Time.time + len;
            }

            /// <summary>
            /// checked again because a delayed sweep can land after the stage or weapon has
            /// changed.
            /// </summary>
            private void Sweep()
            {
                if (Stage < 2 || Blades == null)
                {
                    return;
                }
                Blades.FireFrom(Player.Position, SmackScale);
                Blades.Pulse(0.8f);
                SparkRing(Player.Position, Blades.CurrentRadius);
                if (Tier >= 3)
                {
                    // tier3 the lap scatters feathers around you.
                    Fx.Burst(FxKind.Debris, Player.Position, InsomniacKit.Feather, 4 + 2 * Tier, 4f, 0.06f, 0.8f, Blades.CurrentRadius * SmackScale);
                }
                Sfx.Play(SfxId.Whoosh, 0.3f, 0.75f, 0.06f);
            }

            /// <summary>
            /// six sparks 60 degrees apart on a circle of radius r, from a random start angle.
            /// </summary>
            private static void SparkRing(Vector3 c, float r)
            {
                float off = Random.value * 360f;
                for (int i = 0; i < 6; i++)
                {
                    Fx.Burst(FxKind.Spark, c + Quaternion.Euler(0f, off + i * 60f, 0f) * Vector3.forward * r, new Color(0.8f, 0.82f, 1f), 2, 2f, 0.1f, 0.25f, 0.1f);
                }
            }
        }

        // lightning stuns slowed enemies that are not already stunned.
        private sealed class ParalysisZap : PerkCell
        {
            public const float StunSeconds = 0.6f;
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // only a slowed, living, unstunned enemy hit by the zap is stunned, so a stun
                // already running is never refreshed.
                if (w != Zap || !e.IsAlive || !e.IsSlowed || e.IsStunned)
                {
                    return;
                }
                e.Stun(StunSeconds);
                Fx.Burst(FxKind.Spark, e.Position, StatusTuning.ShockColor, 6, 3f, 0.1f, 0.3f, 0.2f);
            }
        }

        /// <summary>
        /// each tick, while the nightmare stands inside the aura, the kit's gulp speed is set to 2.
        /// nothing here sets it back when he leaves.
        /// </summary>
        private sealed class NightTerrorAura : PerkCell
        {
            public const float Faster = 2f;
            public override void OnTick(float dt)
            {
                // the pattern needs an InsomniacKit with a non-null Nightmare, and binds both.
                if (Aura == null || !(InsomniacFusions.KitOf(Host) is { Nightmare: { } night } kit))
                {
                    return;
                }
                if (Aura.Covers(night.transform.position))
                {
                    kit.SetGulpSpeed(Faster);
                }
            }
        }

        private sealed class FeathersBolt : PerkCell
        {
            public const float SharePerRank = 0.4f;
            public const float SelfChance = 0.1f;
            public const float SelfShare = 0.01f;
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // ignite grows with stage. example: a 50 damage hit at stage 2 ignites for
                // 50*0.4*2=40. at stage 0 it ignites for nothing.
                if (w == Signature && e.IsAlive)
                {
                    e.Ignite(damage * SharePerRank * Stage, 3f);
                }
            }

            public override void OnWeaponFire(Weapon w)
            {
                // each signature fire has a 10% chance to hurt the player by the 0.01 share.
                if (w == Signature && Random.value < SelfChance)
                {
                    HurtPlayer(SelfShare);
                }
            }
        }

        private sealed class SheepBlades : PerkCell
        {
            public const float Every = 0.5f;
            public const float Scale = 0.3f;
            private float timer;
            public override void OnTick(float dt)
            {
                timer -= dt;
                // the timer counts down even without blades or a kit, so a pulse can fire on the
                // first tick they exist.
                if (timer > 0f || Blades == null || !(InsomniacFusions.KitOf(Host) is { } kit))
                {
                    return;
                }
                timer = Every;
                var fol = kit.Followers;
                // starts at 1, so the first follower in the list never fires. null entries are
                // skipped.
                for (int i = 1; i < fol.Count; i++)
                {
                    if (fol[i] == null)
                    {
                        continue;
                    }
                    Vector3 p = fol[i].transform.position;
                    // tiny fixed echo from wherever each follower is.
                    Blades.FireFrom(p, Scale);
                    Fx.Burst(FxKind.Spark, p, new Color(0.8f, 0.82f, 1f), 3, 2f, 0.08f, 0.25f, 0.6f);
                }
            }
        }
    }
}
