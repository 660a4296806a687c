using UnityEngine;

namespace BrateNo
{
    public static class DrunkUncFusions
    {
        private const string Id = "drunkunc";

        public static void Register(System.Collections.Generic.List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new MolotovCocktails(), Id, "Molotov Cocktails", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new HappyHour(), Id, "Happy Hour", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new NeonSign(), Id, "Neon Sign", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new BrokenGlassRing(), Id, "Broken Glass Ring", typeof(OrbitWeapon), 3));
            into.Add(FusionCatalog.Cell(new GlassBolt(), "glass", "Nobody Sweeps Up + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new GlassZap(), "glass", "Nobody Sweeps Up + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new GlassAura(), "glass", "Nobody Sweeps Up + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new CritZap(), "crit", "Liquid Courage + Lightning", typeof(LightningWeapon), CellRequirement.CritChance));
            into.Add(FusionCatalog.Cell(new RicochetZap(), "ricochet", "Lucky Ricochet + Lightning", typeof(LightningWeapon), CellRequirement.None));
        }

        // The drunk uncle's pieces, shared by every fusion in this file.
        private static DrunkUncKit KitOf(FusionHost h) => h.Kit as DrunkUncKit;
        private static BottleWeapon BottlesOf(FusionHost h) => h.Signature as BottleWeapon;
        private static DrunkUncGear GearOf(FusionHost h) => KitOf(h)?.Gear;
        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        // Light a glass patch once: it spawns a fire zone over the patch.
        private static void LightPatch(GlassPatch g, float seconds, float power)
        {
            if (g.Lit) return;
            g.Lit = true;
            StatusZone.Spawn(StatusZone.Kind.Fire, g.transform.position, g.Radius, seconds,
                             StatusKind.Burning, power, false);
            Fx.Burst(FxKind.Spark, g.transform.position, StatusTuning.BurnColor, 10, 4f, 0.15f, .45f, 0.2f);
        }

        // Fusions that listen to the bottle's shatter; the handler is dropped on unbind.
        private abstract class BottleFusion : Fusion
        {
            protected BottleWeapon Bottles;
            private System.Action<Vector3, float, float, bool> onShatter;

            protected override void OnBind()
            {
                Bottles = BottlesOf(Host);
                onShatter = (p, r, d, c) => { if (Stage > 0) OnShatter(p, r, d, c); };
                // The wrapper is kept in a field so OnUnbind removes the same delegate; it also
                // mutes shatters while Stage is 0 without unsubscribing.
                if (Bottles != null) Bottles.Shattered += onShatter;
            }

            public override void OnUnbind()
            {
                // Bottles is the one captured at bind, so the handler is removed from the weapon
                // it was added to even if the host's signature has since changed.
                if (Bottles != null) Bottles.Shattered -= onShatter;
            }

            protected virtual void OnShatter(Vector3 p, float radius, float damage, bool crit) { }
        }

        // Molotov cocktails: the bottle meets the fire bolt.
        //
        //   a shatter ignites every enemy in its radius and lights the last glass patch
        //   from stage 2 a bolt hit lights the unlit patches under the enemy's feet
        //   from stage 3 a critical shatter sends a rocket at the nearest enemy
        //   the fuse winds up with the bolt's volley rhythm and lets the bottles erupt
        //     into extra bolts
        private sealed class MolotovCocktails : BottleFusion
        {
            public const float FlashSeconds = 1.5f;

            public const float RocketRange = 10.0f;     // how far the rocket looks for a target
            public const float RocketRadius = 2.5f;
            public const float RocketShare = 1.5f;      // of the shatter's damage on landing
            public const float RocketPush = 8.0f;
            public const float RocketEvery = 0.5f;      // seconds the next rocket must wait

            public const float MaxFuse = 2f;            // up to this many eruptions wind up at once
            public const float EruptRing = 1.8f;

            private float rocketReady;
            private float fuse;                          // eruptions built up, each one-spendable

            private System.Func<bool> lightFuse;
            private System.Action<Vector3> onErupt;

            private static readonly Color EruptSmoke = new Color(0.28f, 0.24f, 0.22f, 0.7f);

            protected override void OnBind()
            {
                base.OnBind();
                lightFuse = LightFuse;
                onErupt = Erupt;

                if (Bottles != null)
                {
                    Bottles.LightFuse = lightFuse;
                    Bottles.Erupted += onErupt;
                }
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Bottles == null) return;

                // Only clears the hook if it is still ours, so a fuse set by another binding is
                // not wiped.
                if (Bottles.LightFuse == lightFuse) Bottles.LightFuse = null;
                Bottles.Erupted -= onErupt;
            }

            // Silences the fire element and winds the fuse at the bolt's volley rate.
            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Fire);

                // The fuse fills one unit per volley interval, floored at 0.2s so a very fast bolt
                // cannot wind it faster than 5 per second; for an interval of 0.8s a 0.2s tick
                // adds 0.25. It caps at MaxFuse, so at most two eruptions are banked.
                if (Bolt != null) fuse = Mathf.Min(MaxFuse, fuse + dt / Mathf.Max(0.2f, Bolt.VolleyInterval));
            }

            private bool LightFuse()
            {
                // Spends exactly one whole unit per eruption; partial fuse stays banked for the
                // next call.
                if (Stage <= 0 || Bolt == null || fuse < 1f) return false;
                fuse -= 1f;
                return true;
            }

            // An eruption fires one extra bolt from where it happens.
            private void Erupt(Vector3 at)
            {
                if (Stage <= 0 || Bolt == null) return;

                Vector3 src = at + Vector3.up * 0.3f;
                Fx.Burst(FxKind.Spark, src, StatusTuning.BurnColor, 22, 6.5f, 0.2f, .45f, 0.35f);
                Fx.Burst(FxKind.Puff, src + Vector3.up * 0.4f, EruptSmoke, 6, 1.4f, .55f, .8f, 0.35f);
                Fx.Ring(at, StatusTuning.BurnColor, EruptRing, 26, 0.4f);
                Sfx.Play(SfxId.FireballBoom, 0.35f, 1.3f, 0.06f);
                Bolt.FireFrom(src, 1f);
            }

            // Burning glass: every enemy in the shatter takes the burn, the patch the
            // bottle just left is lit for its remaining life, and a critical shatter
            // at stage 3 launches a rocket.
            protected override void OnShatter(Vector3 p, float radius, float damage, bool crit)
            {
                // The rented list must go back via Return once the loop ends; no other path leaves
                // this block early.
                var near = AreaHits.Rent();
                EnemyRegistry.Query(p, radius, near);
                foreach (var e in near) if (e.IsAlive) e.Ignite(damage);
                AreaHits.Return(near);

                Fx.Burst(FxKind.Spark, p + Vector3.up * 0.3f, StatusTuning.BurnColor, 8, 3.5f, 0.14f, .35f, radius * 0.3f);

                var g = Bottles != null ? Bottles.LastPatch : null;
                // The patch burns for its own remaining life, so lighting it never extends the
                // glass; LightPatch ignores it if already lit.
                if (g != null && g.isActiveAndEnabled) LightPatch(g, g.Remaining, damage);

                // rocketReady is only set once a target is found, so a crit with no enemy in range
                // does not start the cooldown.
                if (Stage >= 3 && crit && Time.time >= rocketReady) Rocket(p, damage);
            }

            // From stage 2, a bolt hit lights every unlit patch under the enemy's feet.
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (Stage < 2 || w != Bolt) return;

                var list = GlassPatch.Active;
                // Walked backwards so a patch that leaves GlassPatch.Active while being lit does
                // not make the loop skip one.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    // The lit fire lasts a flat 1.5s here regardless of the patch's remaining
                    // life.
                    if (!list[i].Lit && list[i].Covers(e.FeetPosition)) LightPatch(list[i], 1.5f, damage);
                }
            }

            private void Rocket(Vector3 near, float damage)
            {
                var target = AreaHits.Nearest(near, RocketRange);
                if (target == null) return;
                rocketReady = Time.time + RocketEvery;

                var gear = GearOf(Host);
                Vector3 rise, leg;
                // With a rag tip the trail starts a unit below it, then the loop lifts it back by
                // Vector3.up; without gear it starts at the shatter point.
                rise = gear != null && gear.RagTip(out leg) ? leg - Vector3.up : near;
                Vector3 aimed = target.Position;
                // A trail of sparks from the rag tip to the target, then the blast.
                for (int i = 1; i <= 6; i++)
                    Fx.Burst(FxKind.Spark, Vector3.Lerp(rise + Vector3.up, aimed, i / 6f), StatusTuning.BurnColor, 2, 1.5f, .15f, .25f, 0.2f);
                Fx.Burst(FxKind.Spark, aimed, StatusTuning.BurnColor, 16, 6f, 0.2f, .45f, 0.2f);
                Fx.Ring(aimed, StatusTuning.BurnColor, RocketRadius, 24, 0.3f);
                Sfx.Play(SfxId.Bonk, 0.5f, 0.7f, 0.06f);

                AreaHits.Damage(Stats, aimed, RocketRadius,
                                damage * RocketShare, RocketPush, null,
                                false, EquipmentDamage.Other, null, Element.Fire, CarrierType.None);
            }
        }

        // Happy hour: the holy aura turns the colour of booze. Aura hits slow, sometimes
        // shove the enemy toward a neighbour, and from stage 2 top up the buzz; at stage 3
        // a full buzz is spent on a ring of fire.
        private sealed class HappyHour : Fusion
        {
            public const float Slow = 0.25f;
            public const float SlowSeconds = 0.6f;

            public const float TipsyChance = 0.3f;       // to shove the hit enemy toward a neighbour
            public const float TipsyRange = 4.0f;
            public const float TipsyShove = 5.0f;

            /// <summary>
            /// At 0.006 per hit and three hits a frame, buzz rises by at most 0.018 a frame from
            /// this fusion.
            /// </summary>
            public const float BuzzPerEnemy = 0.006f;    // buzz gained per aura hit
            public const float BuzzFull     = 0.98f;
            public const float HaloEvery   = 6.0f;       // seconds between rings
            public const float HaloSpend   = 0.25f;
            public const float HaloShare   = 3.0f;       // of the aura's damage, on the ring
            public const float HaloPush    = 10.0f;

            public const float BuzzFaster    = 1.3f;      // buzz gain scale
            public const float AimWorse      = 1.3f;      // aim error scale
            public const float CheersSeconds = 0.5f;

            public const int MaxBuzzHits = 3;            // buzz top-ups per frame

            private int buzzHits;                         // this frame's count

            private float haloReady;

            private static readonly Color Booze = new Color(1f, 0.74f, 0.3f);

            // He gains buzz faster and aims worse, and the aura takes the booze tint.
            public override void ApplyMods()
            {
                var kit = KitOf(Host);
                if (kit != null)
                {
                    // Scales multiply, so this assumes ApplyMods runs on freshly reset kit values;
                    // a second call without a reset would compound to 1.69.
                    kit.BuzzGainScale *= BuzzFaster;
                    kit.AimErrorScale *= AimWorse;
                }

                if (Aura != null) Aura.TintOverride = Booze;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Aura || !e.IsAlive) return;
                e.Slow(Slow, SlowSeconds);
                if (UnityEngine.Random.value < TipsyChance) Shove(e);

                GearOf(Host)?.Petals();

                // From stage 2 each hit tops up the buzz, a few hits per frame at most.
                if (Stage >= 2)
                {
                    var kit = KitOf(Host);
                    if (kit != null)
                    {
                        // The counter resets on the first hit of each new frame, so MaxBuzzHits
                        // limits top-ups per frame rather than per enemy.
                        if (tickFrame != Time.frameCount) { tickFrame = Time.frameCount; buzzHits = 0; }
                        // Post-increment: hits 0, 1 and 2 add buzz, the fourth and later in the
                        // same frame do not.
                        if (buzzHits++ < MaxBuzzHits) kit.AddBuzz(BuzzPerEnemy);
                    }
                }
            }

            private static void Shove(Enemy e)
            {
                var near = AreaHits.Rent();
                EnemyRegistry.Query(e.Position, TipsyRange, near);
                Enemy pick = null;
                // Distances are compared flat on x and z, so a neighbour above or below is picked
                // by ground distance only.
                float pickSq = float.MaxValue;
                foreach (var o in near)
                {
                    if (o == e || !o.IsAlive) continue;
                    float s = FlatSqr(o.Position, e.Position);
                    if (s < pickSq) { pick = o; pickSq = s; }
                }
                AreaHits.Return(near);
                if (pick == null) return;

                var dir = pick.Position - e.Position;
                dir.y = 0;
                // Height is zeroed before normalising so the shove stays horizontal.
                e.Push(dir.normalized * TipsyShove);
            }

            private int tickFrame = -1;

            // Stage 3: at a full buzz he spends a quarter of it on a ring of fire around
            // the aura, on its own clock.
            public override void OnTick(float dt)
            {
                if (Stage < 3 || Aura == null || Time.time < haloReady) return;
                var kit = KitOf(Host);
                // Requires buzz of at least 0.98 yet spends only 0.25, so a ring leaves buzz near
                // 0.73 and the next one waits for both the 6s clock and a refill.
                if (kit == null || kit.Buzz < BuzzFull) return;

                // The clock starts when the ring fires, not on a fixed schedule, so missed windows
                // do not stack.
                haloReady = Time.time + HaloEvery;
                kit.AddBuzz(-HaloSpend);

                Vector3 c = Aura.Center;
                float rr = Aura.CurrentRadius;
                Fx.Ring(c, StatusTuning.BurnColor, rr, 36, 0.45f);
                Fx.Burst(FxKind.Spark, c, StatusTuning.BurnColor, 24, 8f, 0.2f, .5f, 0.2f);
                DamagePopups.Spawn(c + Vector3.up * 2.5f, "LAST ORDERS!", StatusTuning.BurnColor, 1.3f);
                AreaHits.Damage(Stats, c, rr,
                                Aura.CurrentDamage * HaloShare, HaloPush, null,
                                false, EquipmentDamage.Other, null, Element.Fire, CarrierType.None);
                kit.Chug(0.5f);
            }
        }

        // Neon sign: the bottle meets the lightning.
        //
        //   a crit bottle hit marks its target; the next shatter strikes the marks
        //   from stage 2 a strike conducts through the nearest glass patch into the
        //     enemies standing on it
        //   from stage 3 a crit strike chains to up to two more enemies in range
        private sealed class NeonSign : BottleFusion
        {
            public const float StrikeEvery = 0.2f;       // seconds between strikes on marked enemies
            public const float PatchRange  = 6.0f;       // how far a strike reaches to find a patch
            public const float PatchShare  = 0.4f;       // of the strike's damage, to everyone on the patch
            public const float ChainRange  = 6.0f;       // how far a crit strike jumps from its target
            public const float ChainShare  = 0.5f;       // of the strike's damage, per jump
            /// <summary>
            /// Chains also caps how many crit marks one bottle cycle can hold, not just chain
            /// jumps.
            /// </summary>
            public const int   Chains      = 2;          // at most this many jumps to new enemies

            public const int MaxPerBottle  = 2;

            private float strikeReady;

            private readonly System.Collections.Generic.List<EnemyRef> crits
                = new System.Collections.Generic.List<EnemyRef>(2);

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Shock);
            }

            // A shatter spends the marks left by crit bottle hits.
            protected override void OnShatter(Vector3 p, float radius, float damage, bool crit)
            {
                bool ready = Time.time >= strikeReady;
                if (Zap != null)
                    foreach (var r in crits)
                        if (r.Valid && ready)
                        {
                            strikeReady = Time.time + StrikeEvery;
                            GearOf(Host)?.NeonArc(r.Enemy.Position);
                            Zap.StrikeAt(r.Enemy, 1f);
                        }

                // Marks are cleared on every shatter, including while Zap is null, so they never
                // carry into the next bottle.
                crits.Clear();
            }

            // Crit bottle hits mark; strikes conduct through glass and crit strikes chain.
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (Zap == null) return;

                if (w == Signature)
                {
                    // Marks stop at Chains entries, so a list of two; duplicates of the same enemy
                    // can still be added.
                    if (crit && e.IsAlive && crits.Count < Chains) crits.Add(new EnemyRef(e));
                    return;
                }

                if (w != Zap) return;
                if (Stage >= 2) Conduct(e.Position, damage);
                if (Stage >= 3 && crit) Chain(e, damage);
            }

            private void Conduct(Vector3 at, float damage)
            {
                var list = GlassPatch.Active;
                for (int i = 0; i < list.Count; i++)
                {
                    var g = list[i];
                    // Only the first patch within 6 units in list order conducts, even if others
                    // are closer.
                    if (FlatSqr(g.transform.position, at) > PatchRange * PatchRange) continue;

                    var near = AreaHits.Rent();
                    EnemyRegistry.Query(g.transform.position, g.Radius, near);
                    ZapArc.Play(at + Vector3.up * 0.5f, g.transform.position, StatusTuning.ShockColor, .25f, 0.08f);

                    using (ElementContext.Set(Element.Shock))
                        foreach (var e in near) if (e.IsAlive) EquipmentCombat.Deal(e, damage * PatchShare);
                    AreaHits.Return(near);
                    // Returning here limits conduction to one patch per strike.
                    return;
                }
            }

            private void Chain(Enemy from, float damage)
            {
                var near = AreaHits.Rent();
                EnemyRegistry.Query(from.Position, ChainRange, near);
                int done = 0;

                using (ElementContext.Set(Element.Shock))
                    foreach (var e in near)
                    {
                        // Jumps go to the first live enemies the query returns, not the nearest
                        // ones.
                        if (done >= Chains) break;
                        if (e == from || !e.IsAlive) continue;
                        done++;
                        ZapArc.Play(from.Position, e.Position, StatusTuning.ShockColor, .22f, 0.07f);
                        EquipmentCombat.Deal(e, damage * ChainShare);
                    }

                AreaHits.Return(near);
            }
        }

        // Broken Glass Ring: the orbiting blades turn to glass.
        //
        //   one steel count fewer, and glass patches last shorter
        //   blade hits drop glass under the enemy, at most once per ShedEvery
        //   from stage 2 the ring scatters glass under every blade on its own clock
        //   from stage 3 a crit flings the nearest blade out past the orbit
        private sealed class BrokenGlassRing : Fusion
        {
            public const float ShedEvery   = 0.75f;      // seconds between drop sheds while swinging
            public const float ShedRadius  = 1.0f;

            public const float RingEvery  = 2.5f;        // seconds between floor scatters
            public const float RingRadius = 0.9f;

            public const float ShortGlass = 0.7f;        // glass life scale

            public const float FlyDistance = 6f;         // how far past the orbit a flung blade flies
            public const float FlyWidth    = 0.7f;
            public const float FlyRegrow   = 1.5f;

            private float shedReady;
            private float ringTimer;

            private readonly System.Collections.Generic.List<Vector3> blades
                = new System.Collections.Generic.List<Vector3>(16);

            public override void ApplyMods()
            {
                // One fewer steel count while this fusion is applied, paid for the glass effects.
                WeaponMods.AddCount(Element.Steel, -1);
                var kit = KitOf(Host);
                if (kit != null) kit.GlassLifeScale *= ShortGlass;
                if (Blades != null) Blades.SkinOverride = BladeSkin.Glass;
            }

            // A blade hit drops glass under the enemy; from stage 3 a crit flings the
            // blade nearest the enemy outward, away from the orbit's centre.
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Blades) return;
                var bottles = BottlesOf(Host);
                if (bottles == null) return;

                // The cooldown is shared across all blade hits, so many hits in 0.75s drop just
                // one patch.
                if (Time.time >= shedReady)
                {
                    shedReady = Time.time + ShedEvery;
                    bottles.DropGlass(e.FeetPosition, ShedRadius, 1f);
                }

                if (Stage >= 3 && crit)
                {
                    int blade = Blades.IndexNear(e.Position, FlyRegrow);
                    Vector3 hub = Blades.Center;
                    Vector3 away = e.Position - hub;
                    away.y = 0;
                    // Falls back to world forward when the enemy is within 0.1 units of the hub,
                    // where normalising would be unstable.
                    Vector3 dir = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                    Vector3 toward = hub + dir * (Blades.CurrentRadius + FlyDistance);

                    // The glint and debris only play if the fling actually happened.
                    if (Blades.Fling(toward, FlyWidth, 1f, false, FlyRegrow, null, blade))
                    {
                        Fx.Burst(FxKind.Debris, e.Position, new Color(0.5f, 0.85f, 0.45f), 4, 2f, 0.08f, .3f, 0.1f);
                        GearOf(Host)?.GlassGlint();
                    }
                }
            }

            // From stage 2: every RingEvery seconds glass is dropped under each blade.
            public override void OnTick(float dt)
            {
                if (Stage < 2 || Blades == null) return;
                var bottles = BottlesOf(Host);
                if (bottles == null) return;

                // Starts at zero, so the first scatter happens on the first stage-2 tick.
                ringTimer -= dt;
                if (ringTimer > 0f) return;
                ringTimer = RingEvery;

                Blades.GetBladePositions(blades);
                // Glass is dropped one RingRadius below each blade so it lands on the floor under
                // the orbit.
                Vector3 floor = Vector3.down * RingRadius;
                foreach (var b in blades)
                    bottles.DropGlass(b + floor, RingRadius, 1f);
            }
        }

        // Glass bolt: a bolt hit lights the unlit glass patches under the enemy,
        // burning a little longer per stage.
        private sealed class GlassBolt : PerkCell
        {
            public const float ExtraPerRank = 2f;        // seconds the light adds per stage

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Bolt) return;
                var list = GlassPatch.Active;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].Lit || !list[i].Covers(e.FeetPosition)) continue;
                    // Each stage adds 2s on top of the patch's remaining life; at stage 3 a patch
                    // with 4s left burns for 10s.
                    DrunkUncFusions.LightPatch(list[i], list[i].Remaining + ExtraPerRank * Stage, damage);
                }
            }
        }

        // Glass zap: a lightning strike on an enemy standing in glass charges that patch.
        // Charged patches shock the ground enemies on them every beat, and the player
        // pays a small tax for standing on one.
        private sealed class GlassZap : PerkCell
        {
            public const float Tick     = 0.5f;   // seconds between beats
            public const float SelfShare = 0.01f; // the player's tax for standing on a charged patch

            public const int MaxLive    = 6;      // at most this many charged patches at once

            private float timer;
            private readonly System.Collections.Generic.List<GlassPatch> live
                = new System.Collections.Generic.List<GlassPatch>(MaxLive);

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // At six charged patches new strikes charge nothing until a stale one is purged in
                // OnTick.
                if (w != Zap || live.Count >= MaxLive) return;

                // One patch is charged per strike; a patch already charged is left alone.
                var list = GlassPatch.Active;
                for (int i = 0; i < list.Count; i++)
                {
                    var g = list[i];
                    if (g.Live || !g.Covers(e.FeetPosition)) continue;

                    g.Live = true;
                    live.Add(g);
                    Fx.Burst(FxKind.Spark, g.transform.position, StatusTuning.ShockColor, 10, 4f, .12f, .4f, 0.2f);
                    return;
                }
            }

            public override void OnTick(float dt)
            {
                timer -= dt;
                if (timer > 0f) return;
                timer = Tick;

                // Damage per beat scales linearly with stage on top of LevelPower.
                float power = LevelPower(3f, 1f) * Stage;

                bool selfHit = false;

                // Backwards, so a dead one can be dropped without shifting the rest.
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    var g = live[i];
                    // Patches that were destroyed, disabled or lost their charge are dropped here,
                    // freeing room under MaxLive.
                    if (g == null || !g.isActiveAndEnabled || !g.Live) { live.RemoveAt(i); continue; }

                    var near = AreaHits.Rent();
                    EnemyRegistry.Query(g.transform.position, g.Radius, near);
                    using (ElementContext.Set(Element.Shock))
                    {
                        foreach (var e in near)
                        {
                            // Flying enemies are skipped because the shock is ground damage.
                            if (!e.IsAlive || e.Definition.flying) continue;
                            EquipmentCombat.Deal(e, power, false, Vector3.zero, EquipmentDamage.Ground);
                        }
                    }
                    AreaHits.Return(near);

                    Fx.Burst(FxKind.Spark, g.transform.position, StatusTuning.ShockColor, 3, 2f, .1f, .25f, 0.2f);
                    // The player's feet are taken one unit below Player.Position, as in GlassAura.
                    if (!selfHit && g.Covers(Player.Position + Vector3.down)) selfHit = true;
                }

                // One tax for the cell, not one per patch.
                if (selfHit) HurtPlayer(SelfShare);
            }
        }

        // Glass aura: standing on a glass patch mends you, for as long as it stands.
        private sealed class GlassAura : PerkCell
        {
            /// <summary>
            /// Per stage and per second of standing: at stage 2 with 1000 max health a 0.5s heal
            /// gives 1000 × 0.0025 × 2 × 0.5 = 2.5.
            /// </summary>
            public const float HealPerSecond = 0.0025f;  // of the player's max health, per stage

            public const float Every = 0.5f;              // seconds between heals

            private float timer;

            public override void OnTick(float dt)
            {
                timer -= dt;
                if (timer > 0f) return;
                timer = Every;

                Vector3 feet = Player.Position + Vector3.down;

                var list = GlassPatch.Active;
                for (int i = 0; i < list.Count; i++)
                {
                    if (!list[i].Covers(feet)) continue;
                    Player.Health.Heal(Player.Health.Max * HealPerSecond * Stage * Every);
                    // Only one heal per beat even when several patches overlap the feet.
                    return;
                }
            }
        }

        // Crit zap: a critical lightning strike hits its target a second time.
        private sealed class CritZap : PerkCell
        {
            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Zap || !crit || !e.IsAlive) return;
                using (ElementContext.Set(Element.Shock))
                    EquipmentCombat.Deal(e, damage, true);
            }
        }

        // Ricochet zap: a bottle ricochet calls a lightning strike on the enemy it hit.
        private sealed class RicochetZap : PerkCell
        {
            private BottleWeapon bottles;
            private System.Action<Enemy> onRicochet;

            protected override void OnBind()
            {
                bottles = BottlesOf(Host);
                // The check sits inside the handler so it stays bound at Stage 0 and starts
                // working when the stage rises.
                onRicochet = e => { if (Stage > 0 && Zap != null && e.IsAlive) Zap.StrikeAt(e); };
                if (bottles != null) bottles.Ricocheted += onRicochet;
            }

            public override void OnUnbind()
            {
                if (bottles != null) bottles.Ricocheted -= onRicochet;
            }
        }
    }
}
