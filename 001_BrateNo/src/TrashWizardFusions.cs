/*
 * Registers four staged fusions and six perk cells for a Trash Wizard kit into a caller-supplied
 * list, each cell tied to one weapon type. Fusions and cells subscribe to static events on junk
 * bolts, junk minions and trash-bag decoys in OnBind and remove the same delegate instances in
 * OnUnbind. DumpsterFire and HexStatic also hand the signature junk weapon a fuse delegate, which
 * the weapon calls to ask whether a banked fuse may be spent. Shared state lives on the kit (scrap
 * count, minion list, scaling fields) and on the junk weapon (fire, zap, stink and flock levels).
 * Fusions copy these levels from their weapon each tick and zero them when their stage drops to
 * zero or they unbind.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class TrashWizardFusions
    {
        /// <summary>
        /// Only the four fusions are stamped with this id; the perk cells below are keyed by their
        /// own perk strings instead.
        /// </summary>
        private const string Id = "trashwizard";

        /// <summary>Fusions stamped with the Trash Wizard's id, plus the six perk cells.</summary>
        public static void Register(List<Interaction> into)
        {
            into.Add(FusionCatalog.Make(new DumpsterFire(), Id, "Dumpster Fire", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new StenchCloud(), Id, "Stench Cloud", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new HexStatic(), Id, "Hex Static", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new ScrapFlock(), Id, "Scrap Flock", typeof(OrbitWeapon), 3));

            // Both recycling cells share the "recycling" key and differ only in the weapon type
            // they pair with.
            into.Add(FusionCatalog.Cell<RecyclingBolt>(new RecyclingBolt(), "recycling", "Recycling Program + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<RecyclingZap>(new RecyclingZap(), "recycling", "Recycling Program + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<DurationZap>(new DurationZap(), "duration", "Longer Summons + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<MinionsAura>(new MinionsAura(), "minions", "Stronger Minions + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<DecoyBolt>(new DecoyBolt(), "decoy", "Exploding Decoys + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell<BounceZap>(new BounceZap(), "bounce", "More Bounces + Lightning", typeof(LightningWeapon), CellRequirement.None));
        }

        /// <summary>
        /// Returns null when the host has no kit or a kit of another type; every caller checks for
        /// null before using the result.
        /// </summary>
        private static TrashWizardKit KitOf(FusionHost h) => h.Kit as TrashWizardKit;

        /// <summary>Flat-plane distance squared.</summary>
        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>Nearest piece of scrap lying on the ground, or null.</summary>
        private static ScrapPickup PileNear(Vector3 p, float range)
        {
            ScrapPickup best = null;
            // Starting the bound at range squared admits only scrap strictly inside the range, and
            // each closer pile shrinks it: with range 4 the bound starts at 16, and a pile at
            // distance 3 lowers it to 9 for the rest of the scan.
            float bestSqr = range * range;
            List<ScrapPickup> ps = ScrapPickup.Active;
            for (int i = 0; i < ps.Count; i++)
            {
                ScrapPickup s = ps[i];
                // Destroyed entries and scrap that is not lying on the ground are skipped.
                if (s == null || !s.OnGround) continue;
                float d = FlatSqr(s.transform.position, p);
                if (d >= bestSqr) continue;
                best = s;
                bestSqr = d;
            }
            return best;
        }

        private sealed class DumpsterFire : Fusion
        {
            /// <summary>
            /// LightRange, FlashRadius and FlashSeconds shape the stage 2 scrap flash; BurningLife
            /// scales burning minion life; the Golem values size the stage 3 blast; MaxPieces caps
            /// how many live bolts are tracked at once.
            /// </summary>
            public const float LightRange = 2.5f;
            public const float FlashRadius = 1.6f;
            public const float FlashSeconds = 1.5f;
            public const float BurningLife = 0.7f;
            public const float GolemRadius = 3f;
            public const float GolemShare = 2.5f;
            public const float GolemPush = 10f;
            public const int Bank = 2;
            public const int MaxPieces = 4;

            /// <summary>
            /// Left counts the shots still owed by one finished bolt. Because Payload is a struct,
            /// any edit must be written back into the list.
            /// </summary>
            private struct Payload { public JunkBolt Piece; public int Left; }
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            // One record per live finished bolt carrying the fire piece.
            private readonly List<Payload> pieces = new List<Payload>(MaxPieces);
            /// <summary>
            /// The handlers are stored in fields so that OnUnbind removes exactly the delegate
            /// instances that OnBind added; a fresh lambda or method group would not match and
            /// would stay subscribed.
            /// </summary>
            private System.Action<Enemy, int, float> onBonk;
            private System.Action<JunkMinion> onRetire;
            private System.Action<JunkBolt, Enemy> onFusedBonk;
            private System.Action<JunkBolt> onFusedSpent;
            private System.Func<bool> lightFuse;
            private System.Action fallback;
            private bool fallbackQueued;
            private JunkWeapon junk;

            protected override void OnBind()
            {
                // While the fusion has a stage, every living enemy a junk bolt bounces off is
                // ignited using that bounce's damage.
                onBonk = (e, bounce, damage) => { if (Stage > 0 && e.IsAlive) e.Ignite(damage, 3f); };
                onRetire = OnRetire;
                onFusedBonk = OnFusedBonk;
                onFusedSpent = OnFusedSpent;
                lightFuse = LightFuse;
                fallback = Fallback;
                JunkBolt.Bonked += onBonk;
                JunkMinion.Retired += onRetire;
                JunkBolt.FusedBonked += onFusedBonk;
                JunkBolt.FusedSpent += onFusedSpent;
                // When the signature weapon is not a JunkWeapon, junk stays null, no fuse delegate
                // is installed and all junk-weapon levels are left alone.
                junk = Host.Signature as JunkWeapon;
                if (junk != null) junk.LightFuse = lightFuse;
            }

            public override void OnUnbind()
            {
                JunkBolt.Bonked -= onBonk;
                JunkMinion.Retired -= onRetire;
                JunkBolt.FusedBonked -= onFusedBonk;
                JunkBolt.FusedSpent -= onFusedSpent;
                // The fuse hook is cleared only if it is still this fusion's own delegate, so a
                // hook installed later by another owner survives.
                if (junk != null && junk.LightFuse == lightFuse) junk.LightFuse = null;
                if (junk != null) junk.FireLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                if (junk != null) junk.BurningJunk = stage > 0;
                // Dropping to stage zero empties the fuse bank and the bolt records, so a later
                // re-enable starts with no stale charge.
                if (stage <= 0)
                {
                    fuse.Clear();
                    pieces.Clear();
                    if (junk != null) junk.FireLevel = 0;
                }
            }

            /// <summary>
            /// Bolt level used as the visual tier for every fire effect; 0 when no bolt weapon is
            /// present.
            /// </summary>
            private int FireLevel => Bolt != null ? Bolt.Level : 0;

            public override void ApplyMods()
            {
                TrashWizardKit kit = KitOf(Host);
                // Burning minions live 70 percent as long while this fusion applies its mods.
                if (kit != null) kit.BurningMinionLife *= BurningLife;
            }

            /// <summary>Spends a banked fuse and drops records of bolts that are no longer active.</summary>
            private bool LightFuse()
            {
                // Returning false tells the junk weapon it may not fire the fire piece.
                if (Stage <= 0 || Bolt == null) return false;
                if (!fuse.Spend()) return false;
                // Only after a fuse is actually spent are records of bolts that were destroyed or
                // disabled pruned, freeing slots under MaxPieces.
                for (int i = pieces.Count - 1; i >= 0; i--)
                    if (pieces[i].Piece == null || !pieces[i].Piece.isActiveAndEnabled) pieces.RemoveAt(i);
                return true;
            }

            /// <summary>The finished bolt's record, opened the first time it carries the fire piece.</summary>
            private int Find(JunkBolt piece)
            {
                // Returns the existing record for a bolt it already tracks. Otherwise it opens a
                // record owing Bolt.VolleyCount shots and reports a shot fired for the bolt
                // weapon. When MaxPieces records are live or there is no bolt weapon it returns -1
                // and callers do nothing. The index is valid only until the next RemoveAt.
                for (int i = 0; i < pieces.Count; i++)
                    if (pieces[i].Piece == piece) return i;
                if (pieces.Count >= MaxPieces || Bolt == null) return -1;
                pieces.Add(new Payload { Piece = piece, Left = Bolt.VolleyCount });
                Bolt.ReportFired();
                return pieces.Count - 1;
            }

            /// <summary>One per bounce: spend one of this bolt's fire pieces on a bolt of its own at the next standing target.</summary>
            private void OnFusedBonk(JunkBolt piece, Enemy e)
            {
                // With VolleyCount 3, three bounces that each find a target take Left from 3 to 2
                // to 1 to 0, and the record is removed at 0.
                if (Stage <= 0 || Bolt == null) return;
                int i = Find(piece);
                if (i < 0) return;
                Payload p = pieces[i];
                // A shot with no target keeps its piece.
                if (Shed(piece.transform.position, e)) p.Left--;
                // A record is dropped when it reaches zero; otherwise the changed copy is written
                // back over the old entry.
                if (p.Left <= 0) { pieces.RemoveAt(i); return; }
                pieces[i] = p;
            }

            /// <summary>The volley is over: every piece left fires at once.</summary>
            private void OnFusedSpent(JunkBolt piece)
            {
                if (Stage <= 0 || Bolt == null) return;
                // A bolt that ends without any earlier bounce still gets its record opened here,
                // so it sheds its whole volley count at once.
                int i = Find(piece);
                if (i < 0) return;
                int left = pieces[i].Left;
                // Passing no struck enemy lets every leftover shot aim at the nearest enemy in
                // bolt range. Shots that find no target are lost, because the record is removed
                // right after.
                for (int n = 0; n < left; n++) Shed(piece.transform.position, null);
                pieces.RemoveAt(i);
                JunkLooks.Erupt(piece.transform.position, FireLevel);
            }

            /// <summary>Fires a bolt at the nearest enemy other than the one struck.</summary>
            private bool Shed(Vector3 at, Enemy bonked)
            {
                // The struck enemy is excluded, so a shed shot jumps to a different target. The
                // search is limited to the bolt weapon's range.
                Enemy target = FusionUtil.NearestExcept(at, Bolt.range, bonked);
                if (target == null) return false;
                // The aim is the raw offset from the shed point to the target.
                Bolt.FireBolt(at, target.Position - at, 1f);
                JunkLooks.Shed(at, FireLevel);
                return true;
            }

            /// <summary>Fires a volley from the staff when the fuse bank overflows.</summary>
            private void Fallback()
            {
                // The queued flag is cleared first, so a later overflow can queue the fallback
                // again even when this call returns early.
                fallbackQueued = false;
                // The fallback runs only while more fuses are banked than the fuse's Max, meaning
                // no junk bolt has claimed them.
                if (Stage <= 0 || Bolt == null || fuse.Banked <= fuse.Max) return;
                CharacterRig model = Host.Kit != null ? Host.Kit.ModelRig : null;
                // Fires from the model's staff tip when one exists, otherwise from the player's
                // position, in both cases lowered by 0.3.
                Vector3 o = model != null && model.StaffTip != null ? model.StaffTip.position : Player.Position;
                // A fuse is spent and the shed effect shown only when FireVolleyFrom reports that
                // a volley went out.
                if (Bolt.FireVolleyFrom(o - Vector3.up * 0.3f, 1f))
                {
                    fuse.Spend();
                    JunkLooks.Shed(o, FireLevel);
                }
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Fire);
                // The junk weapon's fire level is refreshed every tick and forced to 0 while the
                // fusion has no stage.
                if (junk != null) junk.FireLevel = Stage > 0 ? FireLevel : 0;
                if (Bolt == null) return;
                // When the fuse tick reports true, the fallback is deferred through
                // FusionHost.Defer. The flag keeps it from being queued twice before it runs.
                if (fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // Only hits from the bolt weapon at stage 2 or higher light scrap.
                if (Stage < 2 || w != Bolt) return;
                const float side = LightRange * LightRange;
                List<ScrapPickup> ps = ScrapPickup.Active;
                for (int i = ps.Count - 1; i >= 0; i--)
                {
                    ScrapPickup s = ps[i];
                    // The Lit flag makes each pile flash once. Scrap that is not on the ground is
                    // ignored.
                    if (s == null || s.Lit || !s.OnGround) continue;
                    // Uses an inclusive bound: a pile exactly 2.5 from the struck enemy still
                    // lights.
                    if (FlatSqr(s.transform.position, e.Position) > side) continue;
                    s.Lit = true;
                    // The fire zone deals the triggering hit's damage, inside a radius of 1.6 for
                    // 1.5 seconds.
                    StatusZone.Spawn(StatusZone.Kind.Fire, s.transform.position, FlashRadius, FlashSeconds, StatusKind.Burning, damage);
                    Fx.Burst(FxKind.Spark, s.transform.position, StatusTuning.BurnColor, 8, 4f, 0.15f, 0.4f, 0.2f);
                    JunkLooks.FlashFire(s.transform.position, FireLevel, FlashRadius);
                }
            }

            private void OnRetire(JunkMinion m)
            {
                // Only burning minions that retire at stage 3 explode.
                if (Stage < 3 || !m.Burning) return;
                Vector3 at = m.Position;
                Fx.Burst(FxKind.Spark, at, StatusTuning.BurnColor, 18, 7f, 0.18f, 0.5f, 0.2f);
                Fx.Ring(at, StatusTuning.BurnColor, GolemRadius, 28, 0.35f);
                JunkLooks.PyreBlast(at, FireLevel, GolemRadius);
                DamagePopups.Spawn(at + Vector3.up, "PYRE GOLEM!", StatusTuning.BurnColor, 1.1f);
                // The blast deals the minion's damage times GolemShare inside GolemRadius: a
                // minion dealing 10 hits everything within 3 for 25.
                AreaHits.Damage(Stats, at, GolemRadius, m.Damage * GolemShare, GolemPush, null, false, EquipmentDamage.Other, null, Element.Fire, CarrierType.Summon);
            }
        }

        private sealed class StenchCloud : Fusion
        {
            /// <summary>
            /// MoreScrap and LessOutside scale the kit's scrap gain inside and outside the aura;
            /// Narrow shrinks the holy radius and is also reused as the green channel of the rot
            /// puff colour.
            /// </summary>
            public const float MoreScrap = 1.5f;
            public const float Narrow = 0.8f;
            public const float LessOutside = 0.7f;
            public const float AgingInside = 0.5f;
            public const float RotEvery = 10f;
            private static readonly Color Stink = new Color(0.55f, 0.78f, 0.22f);
            /// <summary>
            /// Seconds gathered toward the next stage 3 rot; reset only when a pile is actually
            /// consumed.
            /// </summary>
            private float rot;

            public override void ApplyMods()
            {
                WeaponMods.MulRadius(Element.Holy, Narrow);
                TrashWizardKit kit = KitOf(Host);
                if (kit != null) { kit.ScrapInsideAura *= MoreScrap; kit.ScrapOutsideAura *= LessOutside; }
                // The tint and style overrides restyle the aura weapon only when one is present.
                if (Aura != null) { Aura.TintOverride = Stink; Aura.StyleOverride = AuraStyle.Stench; }
            }

            public override void OnStageChanged(int stage) { if (stage <= 0) SetLevel(0); }

            public override void OnUnbind() { SetLevel(0); }

            /// <summary>
            /// Resets the junk weapon's stink level through the kit, doing nothing without a kit or
            /// junk weapon.
            /// </summary>
            private void SetLevel(int level)
            {
                TrashWizardKit kit = KitOf(Host);
                if (kit != null && kit.Junk != null) kit.Junk.StinkLevel = level;
            }

            public override void OnWeaponFire(Weapon w)
            {
                // Each aura pulse at stage 1 or higher seeps a stench effect over the aura's
                // current center and radius.
                if (w == Aura && Stage > 0) JunkLooks.Seep(Aura.Center, Aura.CurrentRadius, JunkLooks.Tier(Aura.Level));
            }

            public override void OnTick(float dt)
            {
                TrashWizardKit kit = KitOf(Host);
                if (kit == null || Aura == null) return;
                // The stink level follows the aura level each tick and drops to 0 while the fusion
                // has no stage.
                if (kit.Junk != null) kit.Junk.StinkLevel = Stage > 0 ? Aura.Level : 0;
                if (Stage >= 2)
                {
                    List<JunkMinion> ms = kit.Minions;
                    for (int i = 0; i < ms.Count; i++)
                        if (ms[i] != null && Aura.Covers(ms[i].Position)) ms[i].SetAging(AgingInside);
                }
                if (Stage < 3) return;
                rot += dt;
                // Once at least RotEvery seconds have gathered, the first covered on-ground pile
                // is turned into a summon. If no pile is covered, rot keeps growing, so the next
                // covered pile converts at once.
                if (rot < RotEvery) return;
                List<ScrapPickup> ps = ScrapPickup.Active;
                for (int i = 0; i < ps.Count; i++)
                {
                    ScrapPickup s = ps[i];
                    if (s == null || !s.OnGround) continue;
                    if (!Aura.Covers(s.transform.position)) continue;
                    rot = 0f;
                    Vector3 at = s.transform.position;
                    s.Consume();
                    Fx.Burst(FxKind.Puff, at, new Color(0.6f, Narrow, 0.3f), 10, 2f, 0.5f, 0.6f, 0.1f);
                    JunkLooks.Rot(at + Vector3.down * 0.4f, JunkLooks.Tier(Aura.Level));
                    // Only one pile is converted per tick because the method returns right after
                    // the first summon.
                    kit.Summon(at + Vector3.down * 0.4f, 1f, 1f, 1f);
                    return;
                }
            }
        }

        private sealed class HexStatic : Fusion
        {
            private struct Payload { public JunkBolt Piece; public int Left; }
            /// <summary>
            /// Bank and MaxPieces here refer to this class's own constants, declared further down.
            /// </summary>
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            // One record per live finished bolt carrying the shock piece.
            private readonly List<Payload> pieces = new List<Payload>(MaxPieces);
            /// <summary>
            /// Counts down to the next minion arc at stage 2; starting at zero, the first arc fires
            /// on the first eligible tick.
            /// </summary>
            private float arcTimer;
            /// <summary>
            /// Counts heaps raised at stage 3; every third one is a storm heap.
            /// </summary>
            private int animated;
            /// <summary>
            /// Reused buffer for Strikes, holding at most the number of strikes requested.
            /// </summary>
            private readonly List<Enemy> near = new List<Enemy>(16);
            private JunkWeapon junk;
            private System.Func<bool> hexFuse;
            private System.Action<JunkBolt, Enemy> onHexBonk;
            private System.Action<JunkBolt> onHexSpent;
            private System.Action fallback;
            private bool fallbackQueued;

            public const float HalfLife = 0.5f;
            public const float ChargeNear = 3f;
            public const float ChargedFor = 4f;
            public const float HexDrop = 1.5f;
            public const float LeftoverRange = 8f;
            public const float ArcEvery = 0.5f;
            public const float ArcRange = 8f;
            public const float ArcWidth = 0.8f;
            public const float EliteSize = 1.5f;
            public const float EliteDamage = 2f;
            public const int ElitePiles = 3;
            public const int Bank = 2;

            private static readonly Color HexGreen = new Color(0.45f, 1f, 0.45f);
            public const int MaxPieces = 4;

            protected override void OnBind()
            {
                hexFuse = HexFuse;
                onHexBonk = OnHexBonk;
                onHexSpent = OnHexSpent;
                fallback = Fallback;
                JunkBolt.HexBonked += onHexBonk;
                JunkBolt.HexSpent += onHexSpent;
                junk = Host.Signature as JunkWeapon;
                if (junk != null) junk.HexFuse = hexFuse;
            }

            public override void OnUnbind()
            {
                JunkBolt.HexBonked -= onHexBonk;
                JunkBolt.HexSpent -= onHexSpent;
                // As with the fire fusion, the hook is cleared only if it still holds this
                // fusion's delegate.
                if (junk != null && junk.HexFuse == hexFuse) junk.HexFuse = null;
                if (junk != null) junk.ZapLevel = 0;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0)
                {
                    fuse.Clear();
                    pieces.Clear();
                    if (junk != null) junk.ZapLevel = 0;
                }
            }

            /// <summary>
            /// Visual tier from the lightning level, falling back to level 1 without a lightning
            /// weapon.
            /// </summary>
            private int HexTier => JunkLooks.Tier(Zap != null ? Zap.Level : 1);

            public override void ApplyMods()
            {
                if (Zap != null) Zap.TintOverride = HexGreen;
            }

            /// <summary>Spends a banked fuse and drops records of bolts that are no longer active.</summary>
            private bool HexFuse()
            {
                // Same contract as the fire fuse: false refuses the shock piece, and dead bolt
                // records are pruned only after a successful spend.
                if (Stage <= 0 || Zap == null) return false;
                if (!fuse.Spend()) return false;
                for (int i = pieces.Count - 1; i >= 0; i--)
                    if (pieces[i].Piece == null || !pieces[i].Piece.isActiveAndEnabled) pieces.RemoveAt(i);
                return true;
            }

            /// <summary>The finished bolt's record, opened the first time it carries the shock piece.</summary>
            private int Find(JunkBolt piece)
            {
                for (int i = 0; i < pieces.Count; i++)
                    if (pieces[i].Piece == piece) return i;
                if (pieces.Count >= MaxPieces || Zap == null) return -1;
                // A new record owes Zap.StrikeCount strikes, and a lightning firing is reported
                // when it opens.
                pieces.Add(new Payload { Piece = piece, Left = Zap.StrikeCount });
                Zap.ReportFired();
                return pieces.Count - 1;
            }

            /// <summary>One per bounce: spend one of this bolt's shock pieces on a strike at the struck enemy.</summary>
            private void OnHexBonk(JunkBolt piece, Enemy e)
            {
                if (Stage <= 0 || Zap == null || !e.IsAlive) return;
                int i = Find(piece);
                if (i < 0) return;
                Payload p = pieces[i];
                // The last strike is held back for OnHexSpent to raise a heap. With StrikeCount 3,
                // two bounces strike (3 to 2, then 2 to 1), a third bounce does nothing, and the
                // end of the volley spends the last strike on a heap.
                if (p.Left <= 1) return;
                p.Left--;
                pieces[i] = p;
                Zap.ArcStrike(piece.transform.position + Vector3.up * 1.5f, e, 1f);
            }

            /// <summary>The volley is over: a heap is raised where the bolt fell and the remaining strikes fire.</summary>
            private void OnHexSpent(JunkBolt piece)
            {
                if (Stage <= 0 || Zap == null) return;
                int i = Find(piece);
                if (i < 0) return;
                int left = pieces[i].Left;
                pieces.RemoveAt(i);
                Vector3 at = piece.transform.position;
                Vector3 ground;
                // Probes for ground starting one unit above the bolt; without a hit, the heap goes
                // one unit below the bolt.
                if (World.TryGround(at, at.y + 1f, out float gy)) ground = new Vector3(at.x, gy, at.z);
                else ground = at + Vector3.down;
                // A heap takes one of the remaining strikes, and only when a kit exists to summon
                // from.
                if (left > 0 && KitOf(Host) != null)
                {
                    left--;
                    ZapArc.Play(at + Vector3.up * 1.5f, ground + Vector3.up * 0.2f, HexGreen, 0.25f, 0.08f);
                    Fx.Burst(FxKind.Debris, ground + Vector3.up * 0.2f, TrashWizardKit.ScrapColor, 8, 3f, 0.08f, 0.5f, 0.2f);
                    JunkLooks.Frankenstein(ground, HexTier);
                    // Because of short-circuit evaluation, the heap counter only advances at stage
                    // 3, so storm heaps are every third heap raised at that stage.
                    bool storm = Stage >= 3 && ++animated % 3 == 0;
                    JunkMinion m = storm ? KitOf(Host).Summon(ground, 1f, 1.5f, 2f) : KitOf(Host).Summon(ground, 0.5f, 1f, 1f);
                    // Every new heap starts charged for ChargedFor seconds, letting it join the
                    // minion arcs at once.
                    if (m != null) m.ChargedUntil = Time.time + ChargedFor;
                    if (storm) DamagePopups.Spawn(ground + Vector3.up * 1.5f, "STORM HEAP!", HexGreen, 1.3f);
                }
                // Strikes left after the heap are fired from 1.5 above the ground point.
                if (left > 0) Strikes(ground + Vector3.up * 1.5f, left);
            }

            private void Strikes(Vector3 from, int count)
            {
                // Gathers up to count living enemies within LeftoverRange, in query order rather
                // than by distance. The rented buffer goes back to the pool before any strike is
                // made.
                near.Clear();
                List<Enemy> buf = AreaHits.Rent();
                EnemyRegistry.Query(from, LeftoverRange, buf, true);
                foreach (Enemy e in buf)
                    if (e.IsAlive && near.Count < count) near.Add(e);
                AreaHits.Return(buf);
                if (near.Count == 0) return;
                // Spreads strikes round-robin: five strikes over two enemies land 3 on the first
                // and 2 on the second. Nothing fires when no enemy was found.
                for (int k = 0; k < count; k++) Zap.ArcStrike(from, near[k % near.Count], 1f);
            }

            /// <summary>Strikes from the staff when the fuse bank overflows and an enemy is in range.</summary>
            private void Fallback()
            {
                fallbackQueued = false;
                if (Stage <= 0 || Zap == null || fuse.Banked <= fuse.Max) return;
                CharacterRig model = Host.Kit != null ? Host.Kit.ModelRig : null;
                Vector3 o = model != null && model.StaffTip != null ? model.StaffTip.position : Player.Position + Vector3.up;
                // Without an enemy in range nothing is spent, so the bank stays over Max and the
                // fallback can be queued again.
                if (AreaHits.Nearest(o, LeftoverRange, null) == null) return;
                // Fires a full StrikeCount from the staff tip, or from one unit above the player,
                // and then spends one fuse.
                Strikes(o, Zap.StrikeCount);
                Zap.ReportFired();
                fuse.Spend();
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                // At stage 2 and up, lightning hits charge every minion strictly within 3 of the
                // struck enemy for 4 seconds.
                if (Stage < 2 || w != Zap) return;
                if (KitOf(Host) == null) return;
                List<JunkMinion> ms = KitOf(Host).Minions;
                for (int i = 0; i < ms.Count; i++)
                    if (ms[i] != null && FlatSqr(ms[i].Position, e.Position) < ChargeNear * ChargeNear)
                        ms[i].ChargedUntil = Time.time + ChargedFor;
            }

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Shock);
                if (junk != null) junk.ZapLevel = Stage > 0 && Zap != null ? Zap.Level : 0;
                // Overwrites each tick the tint set in ApplyMods with the tier-based hex colour.
                if (Zap != null) Zap.TintOverride = JunkLooks.Hex(HexTier, 1f);
                if (Zap != null && fuse.Tick(dt, Zap.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }
                if (Stage < 2) return;
                arcTimer -= dt;
                // The timer resets before the kit check, so a missing kit delays the next attempt
                // by a full ArcEvery.
                if (arcTimer > 0f) return;
                arcTimer = ArcEvery;
                if (KitOf(Host) == null) return;
                List<JunkMinion> ms = KitOf(Host).Minions;
                JunkMinion mprev = null;
                // The damage of each link comes from LevelPower(8, 2.5).
                float scrapArc = LevelPower(8f, 2.5f);
                for (int i = 0; i < ms.Count; i++)
                {
                    JunkMinion m = ms[i];
                    if (m == null || Time.time > m.ChargedUntil) continue;
                    // Walks the minion list in order, linking each charged minion to the previous
                    // charged one when they are within ArcRange. The previous minion moves on even
                    // when too far away, so the chain breaks and restarts there.
                    if (mprev != null && FlatSqr(mprev.Position, m.Position) < ArcRange * ArcRange)
                    {
                        ZapArc.Play(mprev.Position + Vector3.up * 0.3f, m.Position + Vector3.up * 0.3f, JunkLooks.Hex(HexTier, Random.value), 0.25f, 0.07f + 0.01f * HexTier);
                        FusionUtil.LineHit(Stats, mprev.Position, m.Position, ArcWidth, scrapArc, Element.Shock, CarrierType.Summon);
                    }
                    mprev = m;
                }
            }
        }

        /// <summary>Scrap shrapnel. Limited to 8 at once.</summary>
        private sealed class ScrapFlock : Fusion
        {
            /// <summary>
            /// MaxShards caps the extra blades from scrap, FeedSeconds is the length of a doubled
            /// window, and DropEvery limits stage 3 scrap drops to one per second.
            /// </summary>
            public const int MaxShards = 8;
            public const float FeedSeconds = 3f;
            public const float Doubled = 2f;
            public const float DropEvery = 1f;

            /// <summary>
            /// Game time until which steel hits are doubled.
            /// </summary>
            private float doubledUntil;
            private float dropReady;

            public override void OnTick(float dt)
            {
                TrashWizardKit kit = KitOf(Host);
                if (kit == null) return;
                // Adds one steel blade per banked scrap, capped at 8: 3 scrap adds 3 blades, 11
                // scrap adds 8.
                WeaponMods.AddDynamicCount(Element.Steel, Mathf.Min(kit.Scrap, MaxShards));
                // Flock level and blade skin tier follow the blade level, falling to Tier(0) while
                // the fusion has no stage or there are no blades.
                int level = Stage > 0 && Blades != null ? Blades.Level : 0;
                if (kit.Junk != null) kit.Junk.FlockLevel = level;
                if (Blades != null) Blades.SkinTier = JunkLooks.Tier(level);
            }

            public override void OnStageChanged(int stage) { if (stage <= 0) SetLevel(0); }

            public override void OnUnbind() { SetLevel(0); }

            private void SetLevel(int level)
            {
                TrashWizardKit kit = KitOf(Host);
                if (kit != null && kit.Junk != null) kit.Junk.FlockLevel = level;
            }

            public override void ApplyMods()
            {
                if (Blades != null) Blades.SkinOverride = BladeSkin.Scrap;
            }

            public override float SharedHitScale(Element element, Enemy e)
            {
                // Every steel hit is scaled by 2 while a doubled window is open, and by 1
                // otherwise.
                return element == Element.Steel && Time.time < doubledUntil ? Doubled : 1f;
            }

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                TrashWizardKit kit;
                // The kit is assigned inside the condition, and any hit not made by the blades
                // ends here.
                if (w != Blades || (kit = KitOf(Host)) == null) return;
                // A new window opens only after the previous one has ended and a scrap was spent,
                // so stage 2 spends at most one scrap per 3 seconds.
                if (Stage >= 2 && Time.time >= doubledUntil && kit.SpendScrap())
                {
                    doubledUntil = Time.time + FeedSeconds;
                    Blades.Crumple(TrashWizardKit.ScrapColor);
                    Blades.Pulse(0.5f);
                }
                // At stage 3, a blade hit that leaves the enemy dead drops a scrap at its feet.
                if (Stage >= 3 && !e.IsAlive && Time.time >= dropReady)
                {
                    dropReady = Time.time + DropEvery;
                    kit.DropScrap(e.FeetPosition);
                }
            }
        }

        /// <summary>Each banked scrap raises fire damage.</summary>
        private sealed class RecyclingBolt : PerkCell
        {
            public const float PerScrap = 0.06f;
            public const float BurnChance = 0.25f;

            public override void OnTick(float dt)
            {
                TrashWizardKit kit = KitOf(Host);
                // Fire damage multiplier is 1 + 0.06 × Stage × Scrap: at stage 2 with 5 scrap, 1 +
                // 0.06 × 2 × 5 = 1.6.
                if (kit != null) WeaponMods.MulDynamicDamage(Element.Fire, 1f + PerScrap * Stage * kit.Scrap);
            }

            /// <summary>One shot in four spends a scrap, with a spark when it does.</summary>
            public override void OnWeaponFire(Weapon w)
            {
                // Random.value below 0.25 gives each bolt shot a one-in-four chance to try
                // spending a scrap; other weapons are ignored.
                if (w != Bolt || Random.value >= BurnChance) return;
                TrashWizardKit kit = KitOf(Host);
                // The spark shows only when the kit actually had a scrap to spend.
                if (kit != null && kit.SpendScrap())
                    Fx.Burst(FxKind.Spark, Player.Position + Vector3.up, StatusTuning.BurnColor, 5, 3f, 0.12f, 0.35f, 0.2f);
            }
        }

        /// <summary>Lightning hits arc from nearby scrap to other enemies, and to the player when close.</summary>
        private sealed class RecyclingZap : PerkCell
        {
            public const float Near = 4f;
            public const float Share = 0.4f;
            public const float SelfRange = 2.5f;
            public const float SelfShare = 0.02f;
            public const float SelfEvery = 1f;
            public const int Arcs = 2;
            private float selfReady;

            public override void OnWeaponHit(Weapon w, Enemy e, float damage, bool crit)
            {
                if (w != Zap) return;
                // Works only when a ground scrap pile lies strictly within 4 of the struck enemy.
                ScrapPickup p = PileNear(e.Position, Near);
                if (p == null) return;
                Vector3 at = p.transform.position;
                List<Enemy> buf = AreaHits.Rent();
                EnemyRegistry.Query(at, Near, buf, true);
                int arced = 0;
                // The Shock element context holds for the arc hits and is restored when the using
                // block ends.
                using (ElementContext.Saved ctx = ElementContext.Set(Element.Shock))
                    foreach (Enemy o in buf)
                    {
                        // Up to 2 other living enemies near the pile are hit, in query order, each
                        // for 40 percent of the triggering damage: a 50-damage hit arcs for 20
                        // each.
                        if (arced >= Arcs) break;
                        if (o == e || !o.IsAlive) continue;
                        arced++;
                        ZapArc.Play(at, o.Position, StatusTuning.ShockColor, 0.22f, 0.07f);
                        EquipmentCombat.Deal(o, damage * Share, false, Vector3.zero);
                    }
                AreaHits.Return(buf);
                // A player within 2.5 of the pile takes a self arc, at most once per second.
                if (Time.time >= selfReady && PlayerNear(at, SelfRange))
                {
                    selfReady = Time.time + SelfEvery;
                    ZapArc.Play(at, Player.Position, StatusTuning.ShockColor, 0.22f, 0.07f);
                    HurtPlayer(SelfShare);
                }
            }
        }

        /// <summary>Retiring summons burst with shock damage that grows with their age.</summary>
        private sealed class DurationZap : PerkCell
        {
            /// <summary>
            /// MaxSeconds caps the age that counts toward damage; ShortLife cuts minion lifetime to
            /// 85 percent.
            /// </summary>
            public const float MaxSeconds = 10f;
            public const float Radius = 3f;
            public const float Push = 6f;
            public const float ShortLife = 0.85f;
            private System.Action<JunkMinion> onRetire;

            protected override void OnBind()
            {
                onRetire = OnRetire;
                JunkMinion.Retired += onRetire;
            }

            public override void OnUnbind() { JunkMinion.Retired -= onRetire; }

            public override void ApplyMods()
            {
                TrashWizardKit kit = KitOf(Host);
                if (kit != null) kit.MinionLifeScale *= ShortLife;
            }

            private void OnRetire(JunkMinion m)
            {
                if (Stage <= 0) return;
                // Damage is LevelPower(4, 1.2) × Stage × age in seconds, with age capped at 10: a
                // minion retiring at age 15 at stage 2 deals 20 times that LevelPower value.
                float dam = LevelPower(4f, 1.2f) * Stage * Mathf.Min(m.Age, MaxSeconds);
                Vector3 at = m.Position;
                Fx.Burst(FxKind.Spark, at, StatusTuning.ShockColor, 14, 6f, 0.14f, 0.4f, 0.2f);
                Fx.Ring(at, StatusTuning.ShockColor, Radius, 24, 0.3f);
                AreaHits.Damage(Stats, at, Radius, dam, Push, null, false, EquipmentDamage.Other, null, Element.Shock, CarrierType.Summon);
            }
        }

        /// <summary>Summons caught in the aura get a boost of 15 percent per rank.</summary>
        private sealed class MinionsAura : PerkCell
        {
            public const float GrowPerRank = 0.15f;

            public override void OnTick(float dt)
            {
                // At stage 3, each covered minion's SetBoost gets 1.45.
                if (Aura == null || KitOf(Host) == null) return;
                List<JunkMinion> ms = KitOf(Host).Minions;
                for (int i = 0; i < ms.Count; i++)
                    if (ms[i] != null && Aura.Covers(ms[i].Position)) ms[i].SetBoost(1f + GrowPerRank * Stage);
            }
        }

        /// <summary>A popped decoy blows again after a warning and leaves a fire patch.</summary>
        private sealed class DecoyBolt : PerkCell
        {
            /// <summary>
            /// Warning is both the delay before the second blast and how long the warning ring
            /// lasts.
            /// </summary>
            public const float Warning = 0.6f;
            public const float Share = 0.6f;
            public const float FirePatch = 0.6f;
            public const float FireSeconds = 2f;
            public const float Push = 8f;
            /// <summary>
            /// At most 8 second blasts wait at once; pops beyond that are ignored.
            /// </summary>
            private const int MaxPending = 8;
            private readonly List<Pending> pending = new List<Pending>(MaxPending);
            private System.Action<Vector3, float, float> onPop;

            private struct Pending { public Vector3 At; public float Radius; public float Damage; public float When; }

            protected override void OnBind()
            {
                onPop = (c, radius, damage) =>
                {
                    // Pops at stage zero or with a full queue are dropped.
                    if (Stage <= 0 || pending.Count >= MaxPending) return;
                    Fx.Ring(c, StatusTuning.BurnColor, radius, 28, Warning);
                    // The stored damage is already the 60 percent share, so both the blast and the
                    // fire patch use the reduced value.
                    pending.Add(new Pending { At = c, Radius = radius, Damage = damage * Share, When = Time.time + Warning });
                };
                TrashBagDecoy.Popped += onPop;
            }

            public override void OnUnbind() { TrashBagDecoy.Popped -= onPop; }

            public override void OnTick(float dt)
            {
                // Walking backward lets due entries be removed without skipping the next one.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    Pending p = pending[i];
                    if (Time.time < p.When) continue;
                    pending.RemoveAt(i);
                    Fx.Burst(FxKind.Spark, p.At, StatusTuning.BurnColor, 20, 7f, 0.2f, 0.5f, 0.2f);
                    AreaHits.Damage(Stats, p.At, p.Radius, p.Damage, Push, null, false, EquipmentDamage.Other, null, Element.Fire, CarrierType.Mine);
                    // With a pop of radius 5 and 100 damage, the blast deals 60 within 5, then a
                    // fire patch of radius 3 burns for 2 seconds.
                    StatusZone.Spawn(StatusZone.Kind.Fire, p.At, p.Radius * FirePatch, FireSeconds, StatusKind.Burning, p.Damage);
                }
            }
        }

        /// <summary>A junk bolt hitting a charged enemy arcs to the nearest other enemy, stronger per rank.</summary>
        private sealed class BounceZap : PerkCell
        {
            public const float Range = 5f;
            public const float SharePerRank = 0.3f;
            private System.Action<Enemy, int, float> onBonk;

            protected override void OnBind()
            {
                onBonk = OnBonk;
                JunkBolt.Bonked += onBonk;
            }

            public override void OnUnbind() { JunkBolt.Bonked -= onBonk; }

            private void OnBonk(Enemy e, int bounce, float damage)
            {
                // Only bounces off charged enemies arc, and only at stage 1 or higher.
                if (Stage <= 0 || !e.IsCharged) return;
                List<Enemy> buf = AreaHits.Rent();
                EnemyRegistry.Query(e.Position, Range, buf, true);
                Enemy best = null;
                float bestD = float.MaxValue;
                // Picks the closest other living enemy by flat distance among those the query
                // returns within 5.
                foreach (Enemy o in buf)
                {
                    if (o == e || !o.IsAlive) continue;
                    float d = FlatSqr(o.Position, e.Position);
                    if (d >= bestD) continue;
                    best = o;
                    bestD = d;
                }
                AreaHits.Return(buf);
                if (best == null) return;
                ZapArc.Play(e.Position, best.Position, StatusTuning.ShockColor, 0.2f, 0.06f);
                using (ElementContext.Saved ctx = ElementContext.Set(Element.Shock))
                    EquipmentCombat.Deal(best, damage * SharePerRank * Stage, false, Vector3.zero);
            }
        }
    }
}
