using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // === Night Janitor fusions (Janitor pack) ===
    // Four open fusions tie a weapon to the Janitor Kit's wet floor and Deep Clean:
    //   • Boiler Room      Magic Bolt
    //   • Holy Water       Aura
    //   • Short Circuit    Lightning
    //   • Squeegee Blades  Spinning Blades
    // Seven item cells add smaller perks on top of a weapon.
    public static class JanitorFusions
    {
        const string Id = "janitor";

        public static void Register(List<Interaction> into)
        {
            // === 4 OPEN FUSIONS ===
            into.Add(FusionCatalog.Make<BoilerRoom>(new BoilerRoom(), Id, "Boiler Room", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make<HolyWater>(new HolyWater(), Id, "Holy Water", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make<ShortCircuit>(new ShortCircuit(), Id, "Short Circuit", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make<SqueegeeBlades>(new SqueegeeBlades(), Id, "Squeegee Blades", typeof(OrbitWeapon), 3));

            // === ITEM CELLS ===
            into.Add(FusionCatalog.Cell<WaxBolt>(new WaxBolt(), "wax", "Extra Wax + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<WaxZap>(new WaxZap(), "wax", "Extra Wax + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<ShiftZap>(new ShiftZap(), "shift", "Double Shift + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<SolventZap>(new SolventZap(), "solvent", "Industrial Solvent + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<WetFloorBolt>(new WetFloorBolt(), "wetfloor", "Wet Floor + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.FireBolt));
            into.Add(FusionCatalog.Cell<BowlerZap>(new BowlerZap(), "bowler", "Collision Bowler + Lightning", typeof(LightningWeapon), CellRequirement.None));

            // The Circuit Keeper echoes a blade: a plate standing on the wire is a touch narrower.
            into.Add(FusionCatalog.Cell<CircuitBlades>(new CircuitBlades(), "circuit", "Circuit Keeper + Spinning Blades", typeof(OrbitWeapon), CellRequirement.None));
        }

        // The kit driving this fusion, or null.
        static NightJanitorKit KitOf(FusionHost h)
        {
            // The "as" cast yields null both when there is no kit and when the host runs some
            // other kit, so every caller must treat null as "not a janitor".
            return h.Kit as NightJanitorKit;
        }

        // === OPEN FUSION — Boiler Room : Magic Bolt × Janitor Kit ===
        // Fire doesn't burn wet floor — it BOILS it. A steam reaction on a puddle dries it, and from
        // stage 2 leaves a burning steam zone behind. The bolt fires from the mop head: Wring the Mop
        // sprays a banked volley, and a full gauge vents on its own. From stage 3 the Deep Clean cuts a
        // fan of steam geysers in front of the player.
        private sealed class BoilerRoom : Fusion
        {
            static readonly Color Scald = new Color(1f, 0.78f, 0.55f);
            static readonly Color Steam = new Color(0.92f, 0.94f, 0.98f, 0.7f);
            const float LingerSeconds = 4f;
            const float GeyserRadius = 1.8f;
            const float GeyserShare = 1.2f;
            const float WringTwist = 25f;
            const float WringSeconds = 0.2f;
            const float WringKick = 3f;
            const int GeyserPoints = 5;
            const int Bank = 2;

            /// <summary>
            /// Holds up to Bank (2) volleys; Wring, the fallback and the Deep Clean all draw from
            /// this one bank.
            /// </summary>
            readonly FusionFuse fuse = new FusionFuse(Bank);
            readonly List<WetPatch> boiled = new List<WetPatch>();
            NightJanitorKit kit;
            System.Action<Enemy, ReactionId, float> onReaction;
            System.Action<Vector3, Vector3, float> onDeep;
            System.Action<Vector3> onWrung;
            System.Action fallback;
            bool fallbackQueued;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                // The delegates are cached once so the same instance is added here and removed in
                // OnUnbind; a fresh method-group conversion at unbind would not match and the
                // handler would stay subscribed.
                onReaction = OnReaction;
                onDeep = OnDeep;
                onWrung = OnWrung;
                fallback = Fallback;
                StatusReactions.Fired += onReaction;
                if (kit != null)
                {
                    kit.DeepCleaned += onDeep;
                    kit.Wrung += onWrung;
                }
            }

            public override void ApplyMods()
            {
                if (Bolt != null) Bolt.TintOverride = Scald;
            }

            // === WELD — re-weld mid-run ===
            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                // Only an unweld (stage 0 or below) empties the bank; a stage going up keeps
                // banked volleys.
                fuse.Clear();
                GoCold();
            }

            // Nothing boils on a dead weapon; the gauge empties, the steam stops.
            void GoCold()
            {
                if (kit == null) return;
                kit.SteamLevel = 0;
                kit.Boiling = kit.BoilFull = false;
            }

            // The nozzle: the mop head's point, or nowhere.
            Transform MopHead()
            {
                // A rig without a "Mop" point counts the same as no rig.
                return kit != null && kit.ModelRig != null ? kit.ModelRig.Point("Mop") : null;
            }

            Vector3 MopTip()
            {
                Transform head = MopHead();
                // With no mop head the volley leaves from the player instead.
                return head != null ? head.position : Player.Position;
            }

            // Wring the Mop: the bolt rides the head. No fusion = no bolt.
            void OnWrung(Vector3 tip)
            {
                // A volley is only taken from the bank when one is ready.
                if (Stage <= 0 || Bolt == null || !fuse.Ready) return;
                // If the bolt refuses to fire, nothing is spent and no effects play.
                if (!Bolt.FireVolleyFrom(tip)) return;
                fuse.Spend();
                Fx.Burst(FxKind.Puff, tip + Vector3.up * 0.3f, Steam, 6, 2f, 0.4f, 0.6f, WringSeconds);
                // The head rings: a twist and a kick so the spray reads as its mouth. The dunk owns
                // the arm and plays its own motion — a bolt while it washes doesn't stack onto that.
                if (kit != null && kit.ModelAnimator != null && !kit.ModelAnimator.Playing(ArmMoves.MopSlosh))
                {
                    kit.ModelAnimator.Twist(WringTwist, WringSeconds);
                    kit.ModelAnimator.Recoil(WringKick);
                }
            }

            // A full gauge boils itself: no Wring needed, nozzle at the mop head.
            void Fallback()
            {
                // The flag is cleared first, so every return below still lets OnTick queue the
                // next fallback.
                fallbackQueued = false;
                if (Stage <= 0 || Bolt == null || fuse.Banked <= fuse.Max) return;
                Vector3 mouth = MopTip();
                if (!Bolt.FireVolleyFrom(mouth)) return;
                fuse.Spend();
                // Vent plays only after a volley has actually left.
                if (kit != null) kit.Vent(mouth);
            }

            public override void OnUnbind()
            {
                StatusReactions.Fired -= onReaction;
                if (kit != null)
                {
                    kit.DeepCleaned -= onDeep;
                    kit.Wrung -= onWrung;
                }
                // Unbinding also zeroes the gauge, so a removed fusion leaves no steam showing on
                // the kit.
                GoCold();
            }

            void OnReaction(Enemy e, ReactionId id, float power)
            {
                // Only steam reactions at stage 1 or above mark a puddle; other reactions leave
                // the floor alone.
                if (Stage <= 0 || id != ReactionId.Steam) return;
                // Steam on a wet floor: the puddle heats past boiling. Touch only wet floor.
                WetPatch patch = WetPatch.At(e.FeetPosition);
                // A puddle is listed once however many steam reactions land on it in the same
                // tick.
                if (patch == null || boiled.Contains(patch)) return;
                boiled.Add(patch);
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Fire);
                // The gauge, and the fallback behind it: ask the real bolt for its firing interval.
                if (Bolt != null && fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    // The weld can rebuild the weapon this very tick — boil on a fresh frame.
                    FusionHost.Defer(fallback);
                }
                if (kit != null)
                {
                    // Only an armed mop runs hot: a dead bolt is a cold valve.
                    kit.SteamLevel = Bolt != null ? Bolt.Level : 0;
                    kit.Boiling = fuse.Ready;
                    // BoilFull turns on when the bank holds Max volleys, e.g. 2 of 2.
                    kit.BoilFull = fuse.Banked >= fuse.Max;
                }
                // The floors that boiled this tick dry up.
                for (int i = 0; i < boiled.Count; i++)
                {
                    WetPatch patch = boiled[i];
                    // A patch that was dried or disabled elsewhere since the reaction is skipped.
                    if (patch == null || !patch.isActiveAndEnabled) continue;
                    // Position and radius are read before Dry, which may deactivate the patch.
                    Vector3 at = patch.transform.position;
                    float radius = patch.Radius;
                    patch.Dry();
                    // A floor that's been boiled leaves a burning steam zone behind.
                    if (Stage >= 2)
                        StatusZone.Spawn(StatusZone.Kind.Steam, at, Mathf.Max(radius, 2.5f), LingerSeconds, StatusKind.Burning, 0f);
                }
                // Cleared every tick, so each marked puddle boils exactly once.
                boiled.Clear();
            }

            void OnDeep(Vector3 center, Vector3 dir, float reach)
            {
                if (Stage < 3 || Bolt == null) return;
                // The geysers do their area damage even with an empty bank; only the bolt shots
                // from them need a banked volley.
                bool spent = fuse.Spend();
                float power = LevelPower(12f, 5f) * GeyserShare;
                for (int i = 0; i < GeyserPoints; i++)
                {
                    // With 5 points the fan runs -90, -45, 0, 45 and 90 degrees around dir, a half
                    // circle in front.
                    float angle = Mathf.Lerp(-90f, 90f, i / (float)(GeyserPoints - 1));
                    // Each geyser sits 0.9 below center and at 80% of reach, e.g. 4 units out for
                    // a reach of 5.
                    Vector3 at = center + Vector3.down * 0.9f
                        + Quaternion.Euler(0f, angle, 0f) * dir * (reach * 0.8f);
                    StatusZone.Spawn(StatusZone.Kind.Steam, at, GeyserRadius, 2f, StatusKind.Burning, 0f);
                    AreaHits.Damage(Stats, at, GeyserRadius, power, 3f, null, false, EquipmentDamage.Other, null, Element.Fire, CarrierType.None);
                    if (spent) Bolt.FireFrom(at, 0.2f);
                }
                // The banked volley the geysers fired sets the bolt's cooldown.
                if (spent) Bolt.ReportFired();
                Sfx.Play(SfxId.Splash, 0.5f, 0.7f, 0.06f);
            }
        }

        // === OPEN FUSION — Holy Water : Aura × Janitor Kit ===
        // The aura blesses the water: standing in a puddle heals the player, and from stage 2 the
        // puddles smite blessed undead standing in them. From stage 3 the Deep Clean sends out a holy
        // wave.
        private sealed class HolyWater : Fusion
        {
            /// <summary>
            /// Healing and smiting run every 0.5 s rather than every frame.
            /// </summary>
            const float Tick = 0.5f;
            /// <summary>
            /// 0.4% of max health per tick, so 0.8% per second: 8 HP a second at 1000 max health.
            /// </summary>
            const float HealShare = 0.004f;
            const float SmiteShare = 1f;
            const float WaveShare = 3f;
            const float WaveScale = 1.5f;
            /// <summary>
            /// The same 0.8 scales the puddles and the ripple rings, so the rings match the
            /// shrunken water.
            /// </summary>
            const float PuddleCost = 0.8f; // shallower: the puddles are smaller under this fusion
            const int MaxRipples = 6;
            static readonly Color HolyBlue = new Color(0.62f, 0.86f, 1f);

            NightJanitorKit kit;
            float timer;
            System.Action<Vector3, Vector3, float> onDeep;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onDeep = OnDeep;
                if (kit != null) kit.DeepCleaned += onDeep;
            }

            public override void OnUnbind()
            {
                if (kit != null)
                {
                    kit.DeepCleaned -= onDeep;
                    // HolyLevel is zeroed on unbind so the kit stops showing the blessing.
                    kit.HolyLevel = 0;
                }
            }

            // === WELD ===
            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && kit != null) kit.HolyLevel = 0;
            }

            public override void ApplyMods()
            {
                // Multiplicative, so it stacks with other scales on PuddleScale, e.g. 1.0 becomes
                // 0.8.
                if (kit != null) kit.PuddleScale *= PuddleCost;
                if (Aura != null) Aura.TintOverride = HolyBlue;
            }

            // A pulse over a puddle ripples it. Capped so a crowded field doesn't flood the screen.
            public override void OnWeaponFire(Weapon w)
            {
                // Pulses from any other weapon are ignored.
                if (w != Aura) return;
                int ripples = 0;
                foreach (WetPatch patch in WetPatch.Active)
                {
                    if (patch == null || !Aura.Covers(patch.transform.position)) continue;
                    Fx.Ring(patch.transform.position + Vector3.up * 0.08f, HolyBlue, patch.Radius * PuddleCost, 10, 0.22f);
                    // At most 6 rings per pulse; the rest of the covered puddles stay silent.
                    if (++ripples >= MaxRipples) break;
                }
                if (kit != null) kit.HolyTicked();
            }

            public override void OnTick(float dt)
            {
                if (kit != null) kit.HolyLevel = Aura != null ? Aura.Level : 0;

                // The water heals the player standing in it, and smites what's undead there.
                timer -= dt;
                if (timer > 0f) return;
                // The timer resets after the early return, so ticks stay 0.5 s apart however long
                // the frame.
                timer = Tick;

                // The probe sits 0.95 below the player's position, at the feet, where puddles lie.
                if (WetPatch.At(Player.Position + Vector3.down * 0.95f) != null)
                {
                    Player.Health.Heal(Player.Health.Max * HealShare, false, true);
                    Fx.Burst(FxKind.Spark, Player.Position + Vector3.down * 0.7f, HolyBlue, 3, 1f, 0.1f, 0.5f, 0.3f);
                }
                // Healing works from stage 1 on; smiting needs stage 2 and a live aura.
                if (Stage < 2 || Aura == null) return;
                float smite = Aura.CurrentDamage * SmiteShare;
                var found = AreaHits.Rent();
                foreach (WetPatch patch in WetPatch.Active)
                {
                    EnemyRegistry.Query(patch.transform.position, patch.Radius, found, true);
                    using (ElementContext.Quiet())
                    foreach (Enemy e in found)
                    {
                        // A target must be alive, blessed and undead all at once.
                        if (!e.IsAlive || !e.IsBlessed || !e.IsUndead) continue;
                        e.TakeDamage(smite, false, Vector3.up, EquipmentDamage.Other);
                        Fx.Burst(FxKind.Spark, e.Position, StatusTuning.HolyColor, 4, 2f, 0.15f, 0.3f, 0.1f);
                        Fx.Ring(e.FeetPosition + Vector3.up * 0.1f, HolyBlue, 1.2f, 12, 0.3f);
                    }
                }
                // The rented list goes back once, after every puddle has used it.
                AreaHits.Return(found);
            }

            // The Deep Clean as a wave: a big holy ring around the player.
            void OnDeep(Vector3 center, Vector3 dir, float reach)
            {
                if (Stage < 3 || Aura == null) return;
                // The wave reaches 1.5 times the Deep Clean reach, e.g. 6 for a reach of 4.
                float radius = reach * WaveScale;
                AreaHits.Damage(Stats, center, radius, Aura.CurrentDamage * WaveShare, 6f, null, false, EquipmentDamage.Other, null, Element.Holy, CarrierType.None);
                Fx.Ring(center + Vector3.down * PuddleCost, HolyBlue, radius, 36, 0.5f);
                Aura.Flare();
                if (kit != null) kit.HolyWave(center, radius);
                if (kit != null && kit.ModelAnimator != null) kit.ModelAnimator.Pose(BodyPose.Plant, 0.4f);
            }
        }

        // === OPEN FUSION — Short Circuit : Lightning × Janitor Kit ===
        // The bolt prefers monsters standing in water and arcs through the puddle it lands in; from
        // stage 2 it chains to nearby puddles. A banked volley waits for the kit's plunge, then storms
        // toward the nearest water. The player standing in a charged puddle gets a small jolt.
        private sealed class ShortCircuit : Fusion
        {
            const float Link = 3.4f;
            const float FieldRange = 7f;
            const float SelfShare = 0.02f;
            const float PuddleCooldown = 0.5f;
            const float PuddleReach = 3f;
            /// <summary>
            /// After 0.6 s spent waiting for a floor, the plunge is asked to go ahead anyway.
            /// </summary>
            const float MaxWait = 0.6f; // how long a volley holds out for a floor before firing anyway
            const float PlungeEvery = 0.8f; // the most often it interrupts its own swing to chase water
            const int SpreadPuddles = 4;
            const int Bank = 2;

            readonly List<Enemy> wet = new List<Enemy>(16);

            readonly FusionFuse fuse = new FusionFuse(Bank);
                    /// <summary>
                    /// Cached once so ArcStorm receives the same delegate on every volley.
                    /// </summary>
                    System.Func<Vector3, Vector3> waterFor;
            System.Action volley;
            NightJanitorKit kit;
            readonly Dictionary<WetPatch, float> ready = new Dictionary<WetPatch, float>();
            readonly List<WetPatch> chain = new List<WetPatch>();
            bool volleyQueued;
            float fireAt;
            float waited;
            float nextPlunge;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                waterFor = WaterFor;
                // ONE handler, not a lambda per call.
                volley = Volley;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.ZapLevel = 0;
            }

            // Weld mid-run: an unwelded face must not run the fusion.
            public override void OnStageChanged(int stage)
            {
                if (stage > 0) return;
                fuse.Clear();
                // Resetting fireAt drops any plunge that was winding up when the weld broke.
                fireAt = waited = 0f;
                if (kit != null) kit.ZapLevel = 0;
            }

            // A bolt picks a monster standing in a puddle; from stage 3 it prefers ones near the player.
            public override Enemy PickStrikeTarget(List<Enemy> inRange)
            {
                wet.Clear();
                // From stage 3, wet monsters within FieldRange (7) of the player are tried first.
                if (Stage >= 3)
                    foreach (Enemy e in inRange)
                        if (e.IsAlive && PlayerNear(e.Position, FieldRange)
                            && WetPatch.At(e.FeetPosition) != null) wet.Add(e);
                // If no near wet monster turns up, any wet monster in range will do.
                if (wet.Count == 0)
                    foreach (Enemy e in inRange)
                        if (e.IsAlive && WetPatch.At(e.FeetPosition) != null) wet.Add(e);
                // A random pick spreads strikes across the wet crowd; null means no monster here
                // stands in water.
                return wet.Count > 0 ? wet[Random.Range(0, wet.Count)] : null;
            }

            // The bolt chooses its earth: a puddle under the aimed point, else the nearest one within
            // three metres, else the mop head.
            Vector3 WaterFor(Vector3 at)
            {
                // Probe from a metre above the point so the ground under it answers.
                Vector3 ground;
                // With no ground found, one unit below the point stands in for it.
                ground = World.TryGround(at, at.y + 1f, out float y)
                    ? new Vector3(at.x, y, at.z) : at + Vector3.down;
                // The lookup is nudged 0.05 above the ground so a puddle lying flat on it is
                // found.
                WetPatch under = WetPatch.At(ground + Vector3.up * 0.05f);
                // 9 is 3 squared, so only puddles within three metres count as nearest.
                float bestSq = 9f;
                if (under == null)
                    foreach (WetPatch patch in WetPatch.Active)
                    {
                        float sq = (patch.transform.position - ground).sqrMagnitude;
                        if (sq < bestSq) { under = patch; bestSq = sq; }
                    }
                if (under != null)
                {
                    Vector3 water = under.transform.position + Vector3.up * 0.1f;
                    Fx.Burst(FxKind.Spark, water, NightJanitorKit.Spark, 6, 2.5f, 0.08f, 0.25f, under.Radius * 0.4f);
                    // The kit is fed only when a puddle serves as the earth, not when the bolt
                    // falls back to the mop head.
                    if (kit != null) kit.Feed(water);
                    return water;
                }
                Transform head = kit != null && kit.ModelRig != null ? kit.ModelRig.Point("Mop") : null;
                return head != null ? head.position : Player.Position;
            }

            // Runs deferred, off the kit's frame: a kill inside it may rebuild this fusion.
            void Volley()
            {
                volleyQueued = false;
                // The stage and bank are checked again because the weld may have changed during
                // the deferral.
                if (Stage <= 0 || Zap == null || !fuse.Ready) return;
                if (!Zap.ArcStorm(waterFor, Player.Position)) return;
                fuse.Spend();
                Zap.ReportFired();
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Zap) return;
                WetPatch patch = WetPatch.At(e.FeetPosition);
                if (patch == null) return; // dry ground: nothing to arc through
                // Each puddle can arc at most once per 0.5 s, so a volley that hits several
                // monsters in one puddle charges it only once.
                if (ready.TryGetValue(patch, out float t) && Time.time < t) return; // still warm: no double tap

                chain.Clear();
                chain.Add(patch);
                if (Stage >= 2)
                    foreach (WetPatch other in WetPatch.Active)
                    {
                        // The check comes before the add, so the chain holds at most five puddles:
                        // the one struck plus four.
                        if (chain.Count > SpreadPuddles) break;
                        // Distances are compared squared, so Link * Link is 11.56, a 3.4 radius.
                        if (other != patch && (other.transform.position - patch.transform.position).sqrMagnitude
                            < Link * Link) chain.Add(other);
                    }
                for (int i = 0; i < chain.Count; i++)
                {
                    WetPatch arcing = chain[i];
                    // Every puddle in the chain goes on cooldown, not only the one struck.
                    ready[arcing] = Time.time + PuddleCooldown;
                    // Arcs are drawn from the struck puddle to each neighbour, never neighbour to
                    // neighbour.
                    if (i > 0) ZapArc.Play(patch.transform.position + Vector3.up * 0.1f,
                        arcing.transform.position + Vector3.up * 0.1f, NightJanitorKit.Spark, 0.2f, 0.06f);
                    Electrify(arcing, damage);
                }
                // The cooldown map is wiped once it holds more than 128 puddles, which also ends
                // every pending cooldown.
                if (ready.Count > 128) ready.Clear();
            }

            // A struck puddle is a charged one: monsters on it take a charge, and the player standing
            // in it takes a small jolt.
            void Electrify(WetPatch p, float damage)
            {
                var found = AreaHits.Rent();
                EnemyRegistry.Query(p.transform.position, p.Radius, found, true);
                foreach (Enemy e in found)
                    if (e.IsAlive) e.Charge(damage, 4f);
                AreaHits.Return(found);

                // The player's jolt is 2% of health, checked at the feet like the puddle lookups.
                if (p.Covers(Player.Position + Vector3.down * 0.95f)) HurtPlayer(SelfShare);
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Shock);
                if (kit != null) kit.ZapLevel = Zap != null ? Zap.Level : 0;
                if (Zap == null) return;
                // The bank fills at the lightning's own volley interval.
                fuse.Tick(dt, Zap.VolleyInterval);
                // A ready volley with a monster in range asks the kit to plunge the mop.
                if (fuse.Ready && fireAt <= 0f && !volleyQueued && Time.time >= nextPlunge
                    && AreaHits.Nearest(Player.Position, Zap.Range, null) != null)
                {
                    // With no kit the wind-up is 0 and the volley fires next tick; a negative
                    // reply means no floor was near.
                    float windUp = kit != null ? kit.Plunge(Zap.VolleyInterval, waited >= MaxWait) : 0f;
                    if (windUp < 0f)
                    {
                        // No floor near: hold the volley for one, but after MaxWait it fires anyway.
                        waited += dt;
                    }
                    else
                    {
                        waited = 0f;
                        fireAt = Time.time + windUp;
                        // Plunges are spaced by the shorter of 0.8 s and 90% of the interval: 0.45
                        // s for a 0.5 s interval.
                        nextPlunge = Time.time + Mathf.Min(PlungeEvery, Zap.VolleyInterval * 0.9f);
                    }
                }
                // Off the kit's frame: a kill inside this defer budget may rebuild us.
                if (fireAt > 0f && Time.time >= fireAt && !volleyQueued)
                {
                    fireAt = 0f;
                    volleyQueued = true;
                    // Queued means no second plunge or deferral starts until Volley has run.
                    FusionHost.Defer(volley);
                }
            }
        }

        // === OPEN FUSION — Squeegee Blades : Orbit × Janitor Kit ===
        // The plates are squeegees: one fewer blade, smaller puddles, and every lap a plate paints a
        // wet streak. From stage 3 the Deep Clean flings every plate outward, each leaving a puddle
        // where it lands; with no plates to fling, a ring of puddles spawns instead.
        private sealed class SqueegeeBlades : Fusion
        {
            const float PaintEvery = 0.6f;
            const float PaintScale = 0.6f;
            const float ThrowScale = 1.2f;
            const float ThinPuddles = 0.8f;
            const int ThrowCount = 8;

            NightJanitorKit kit;
            readonly List<UnityEngine.Vector3> points = new List<UnityEngine.Vector3>();
            readonly List<Transform> roots = new List<Transform>();
            float paint;
                        System.Action<Vector3, Vector3, float> onDeep;
            const float FlingWidth = 0.6f;
            const float FlingShare = 0.5f;
            System.Action<UnityEngine.Vector3> landed;
            int next;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onDeep = OnDeep;
                landed = p =>
                {
                    // A landed plate leaves a 0.9 puddle 0.4 below where it came down.
                    kit.SpawnPatch(p + Vector3.down * 0.4f, 0.9f);
                    kit.SqueegeeSplash(p + Vector3.down * 0.4f);
                };
                if (kit != null) kit.DeepCleaned += onDeep;
            }

            public override void OnUnbind()
            {
                if (kit != null)
                {
                    kit.DeepCleaned -= onDeep;
                    kit.SqueegeeLevel = 0;
                }
            }

            // === WELD ===
            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && kit != null) kit.SqueegeeLevel = 0;
            }

            public override void ApplyMods()
            {
                // One fewer blade for the steel element.
                WeaponMods.AddCount(Element.Steel, -1);
                // Multiplicative: patches come out 80% size, stacking with other scales.
                if (kit != null) kit.PatchSizeScale *= ThinPuddles;
                // The squeegee skin is set before the blades spawn.
                if (Blades != null) Blades.SkinOverride = BladeSkin.Squeegee;
            }

            public override void OnTick(float dt)
            {
                if (kit == null) return;
                kit.SqueegeeLevel = Blades != null ? Blades.Level : 0;
                if (Blades == null) return;

                paint -= dt;
                if (paint > 0f) return;
                // One streak every 0.6 s, from one blade at a time.
                paint = PaintEvery;

                Blades.GetBladeRoots(roots);
                if (roots.Count == 0) return;
                // Round-robin over the blades; the modulo keeps the index valid when the blade
                // count changes.
                next = (next + 1) % roots.Count;
                kit.SpawnStreak(roots[next].position + Vector3.down * 0.5f, roots[next].right, PaintScale);
            }

            void OnDeep(Vector3 center, Vector3 dir, float reach)
            {
                if (Stage < 3 || kit == null) return;
                bool puddled = false;
                if (Blades != null)
                {
                    Blades.GetBladePositions(points);
                    for (int i = 0; i < points.Count; i++)
                    {
                        Vector3 rad = points[i] - Blades.Center;
                        rad.y = 0f;
                        // A blade sitting on the center has no outward direction, and normalizing
                        // a near-zero vector would fling it nowhere useful.
                        if (rad.sqrMagnitude < 0.01f) continue;
                        // Plates land at 1.2 times reach straight out from the center, e.g. 6 for
                        // a reach of 5.
                        Vector3 to = Blades.Center + rad.normalized * (reach * ThrowScale);
                        // puddled turns true if any one fling reports success.
                        puddled |= Blades.Fling(to, FlingWidth, FlingShare, true, 0.6f, landed, i, 0f);
                    }
                }
                // No plate flung: lay a ring of puddles instead.
                if (puddled) return;
                // Eight puddles 45 degrees apart, on the same 1.2 times reach circle the plates
                // would have landed on.
                for (int i = 0; i < ThrowCount; i++)
                    kit.SpawnPatch(center + Vector3.down * 0.9f
                        + Quaternion.Euler(0f, i * 360f / ThrowCount, 0f) * Vector3.forward * (reach * ThrowScale), 0.9f);
            }
        }

        // === CELL — Wax ===
        // Magic Bolt: an enemy that slips on the wet floor is set on fire.
        private sealed class WaxBolt : PerkCell
        {
            NightJanitorKit kit;
                        System.Action<Enemy> onSlip;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onSlip = OnSlip;
                if (kit != null) kit.Slipped += onSlip;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Slipped -= onSlip;
            }

            void OnSlip(Enemy e)
            {
                // Ignites only when the slip happens while the fusion is welded and a bolt exists.
                if (Stage > 0 && Bolt != null && e.IsAlive)
                    e.Ignite(LevelPower(12f, 5f), 3f);
            }
        }

        // === CELL — Wax ===
        // Lightning generates zaps: a hurled enemy striking another calls lightning onto the one it hit.
        private sealed class WaxZap : PerkCell
        {
            const float Every = 1f;
            const float Scale = 0.5f;
                        System.Action<Enemy, Enemy> onImpact;
            float ready;

            protected override void OnBind()
            {
                onImpact = OnImpact;
                Enemy.HurlImpact += onImpact;
            }

            public override void OnUnbind()
            {
                Enemy.HurlImpact -= onImpact;
            }

            void OnImpact(Enemy flying, Enemy hit)
            {
                // One shared 1 s throttle: at most one strike per second from all hurl impacts
                // together.
                if (Stage <= 0 || Zap == null || hit == null || !hit.IsAlive || Time.time < ready) return;
                ready = Time.time + Every;
                Zap.StrikeAt(hit, Scale);
            }
        }

        // === CELL — Shift ===
        // Puddles last longer, and the charged floor also hurts the player.
                private sealed class ShiftZap : PerkCell
        {
            /// <summary>
            /// This is 4/3, so a 6 s puddle lasts 8 s; being multiplicative, it stacks with other
            /// life scales.
            /// </summary>
            const float Longer = 1.3333334f;

            public override void ApplyMods()
            {
                if (!(Host.Kit is NightJanitorKit kit)) return;
                kit.PatchLifeScale *= Longer;
                kit.CircuitHurtsPlayer = true;
            }
        }

        // === CELL — Solvent ===
        // Electrocution reaches further.
        private sealed class SolventZap : PerkCell
        {
            const float Reach = 1.5f;

            public override void ApplyMods()
            {
                // Multiplies a shared static scale, so each application compounds: 1.5, then 2.25.
                StatusReactions.ElectrocuteRangeScale *= Reach;
            }
        }

        // === CELL — Wet Floor ===
        // Magic Bolt: on a throttle, a burning enemy standing in a puddle boils it dry.
        private sealed class WetFloorBolt : PerkCell
        {
            const float Every = 0.3f;
            float timer;

            public override void OnTick(float dt)
            {
                timer -= dt;
                if (timer > 0f) return;
                timer = Every;
                var found = AreaHits.Rent();
                // Walked backwards because Dry may drop the patch from Active during the loop.
                for (int i = WetPatch.Active.Count - 1; i >= 0; i--)
                {
                    // Drying may remove more than one entry, so the index is checked again before
                    // reading.
                    if (i >= WetPatch.Active.Count) continue; // a dried patch shifted the list under the index
                    WetPatch patch = WetPatch.Active[i];
                    EnemyRegistry.Query(patch.transform.position, patch.Radius, found, true);
                    foreach (Enemy e in found)
                        if (e.IsAlive && e.IsBurning)
                        {
                            Fx.Burst(FxKind.Puff, patch.transform.position + Vector3.up * 0.3f,
                                new Color(0.9f, 0.93f, 1f, 0.6f), 4, 1f, 0.6f, 0.6f, patch.Radius * 0.5f);
                            patch.Dry();
                            // One burning enemy is enough; the patch dries once and the search
                            // moves on.
                            break;
                        }
                }
                AreaHits.Return(found);
            }
        }

        // === CELL — Bowler ===
        // Lightning: an enemy that slips on the wet floor is charged.
        private sealed class BowlerZap : PerkCell
        {
            NightJanitorKit kit;
                        System.Action<Enemy> onSlip;

            protected override void OnBind()
            {
                kit = KitOf(Host);
                onSlip = OnSlip;
                if (kit != null) kit.Slipped += onSlip;
            }

            public override void OnUnbind()
            {
                if (kit != null) kit.Slipped -= onSlip;
            }

            void OnSlip(Enemy e)
            {
                // The charge is strength scaled by LevelPower, lasting 4.
                if (Stage > 0 && Zap != null && e.IsAlive)
                    e.Charge(LevelPower(25f, 10f), 4f);
            }
        }

        // === CELL — Circuit ===
        // The blades are a touch narrower, and their positions become the kit's circuit nodes.
        private sealed class CircuitBlades : PerkCell
        {
            const float Tighter = 0.85f;
            readonly List<Vector3> points = new List<Vector3>();
            NightJanitorKit kit;

            protected override void OnBind()
            {
                kit = KitOf(Host);
            }

            public override void ApplyMods()
            {
                // The steel radius is cut to 85%, e.g. 2 becomes 1.7.
                WeaponMods.MulRadius(Element.Steel, Tighter);
            }

            // Unwelding clears the nodes.
            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && kit != null) kit.CircuitNodes.Clear();
            }

            public override void OnTick(float dt)
            {
                if (kit == null || Blades == null) return;
                Blades.GetBladePositions(points);
                // Cleared and refilled every tick, so the nodes always match the blades' current
                // positions.
                kit.CircuitNodes.Clear();
                kit.CircuitNodes.AddRange(points);
            }
        }
    }
}
