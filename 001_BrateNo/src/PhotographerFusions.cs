/*
 * Builds the Photographer's fusion and perk-cell entries and the behaviour behind each. Register
 * hands four CameraFusion subclasses and four PerkCell subclasses to FusionCatalog, which wraps
 * each into an Interaction added to the caller's list. On bind, each fusion subscribes to the
 * camera's Flashed and Released events, the Kit's Captured event and the static
 * Silhouette.GhostHit event, and acts on them only while its stage is above zero. The cells
 * subscribe to those same events directly. MuzzleFlash sets the Kit's shoot-only flag, which
 * Flashbulb and FilmReel read to choose their release branch. Each handler added on bind is
 * removed again in OnUnbind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // the Photographer's fusions with the other weapons, plus the perk cells

    public static class PhotographerFusions
    {
        /// <summary>
        /// Catalog id given to the four fusions; the cells are registered under their own short
        /// keys instead.
        /// </summary>
        private const string Id = "photographer";

        /// <summary>
        /// Appends eight entries in a fixed order: the four fusions, each paired with the weapon
        /// type it fuses with, then the four cells. The list is not cleared first, so a second call
        /// on the same list appends a second set.
        /// </summary>
        public static void Register(List<Interaction> into)
        {
            // The trailing number is passed to FusionCatalog.Make unchanged; Film Reel is the only
            // fusion given 2.
            into.Add(FusionCatalog.Make(new MuzzleFlash(), Id, "Muzzle Flash", typeof(MagicBoltWeapon), 3));
            into.Add(FusionCatalog.Make(new HaloExposure(), Id, "Halo Exposure", typeof(AuraWeapon), 3));
            into.Add(FusionCatalog.Make(new Flashbulb(), Id, "Flashbulb", typeof(LightningWeapon), 3));
            into.Add(FusionCatalog.Make(new FilmReel(), Id, "Film Reel", typeof(OrbitWeapon), 2));

            // Cells take a short key and a display name naming the perk and the weapon it pairs
            // with, all with CellRequirement.None.
            into.Add(FusionCatalog.Cell(new DoubleZap(), "double", "Double Exposure + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new MemoryBolt(), "memory", "Bigger Memory Card + Fire Bolt", typeof(MagicBoltWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new ExposureZap(), "exposure", "Long Exposure + Lightning", typeof(LightningWeapon), CellRequirement.None));
            into.Add(FusionCatalog.Cell(new WideAura(), "wide", "Wide-Angle Lens + Holy Aura", typeof(AuraWeapon), CellRequirement.None));
        }

        /// <summary>
        /// Both lookups use an as-cast, so a host whose Kit or Signature is of another type yields
        /// null; every user below null-checks the result before touching it.
        /// </summary>
        private static PhotographerKit KitOf(FusionHost h) => h.Kit as PhotographerKit;
        private static SayCheeseWeapon CameraOf(FusionHost h) => h.Signature as SayCheeseWeapon;

        // distance on the ground, ignoring height
        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            // Squared distance on the XZ plane, so callers compare it with a squared range and
            // need no square root; e.g. (0,5,0) to (3,0,4) gives 9 + 16 = 25, a flat distance of 5
            // despite the height gap.
            float x = a.x - b.x, z = a.z - b.z;
            return x * x + z * z;
        }

        // the enemy nearest a point a few units ahead along the aim
        private static Enemy AheadOf(Vector3 from, Vector3 dir)
            => AreaHits.Nearest(from + dir * 4f, 4f, null);

        // ===================================================== camera rewiring

        // what the four signature fusions share: the camera's flashes and
        // releases, the Kit's captures and ghost hits, forwarded while the
        // fusion has a stage
        private abstract class CameraFusion : Fusion
        {
            /// <summary>
            /// Kit and Camera are cached once in OnBind; either can be null, and subclasses check
            /// them before use.
            /// </summary>
            protected PhotographerKit Kit;
            protected SayCheeseWeapon Camera;
            /// <summary>
            /// The four handlers are built once and kept in fields so that OnUnbind removes the
            /// very delegate instances that were added; a fresh lambda there would not match, and
            /// the subscription would stay.
            /// </summary>
            private Action<Vector3, Vector3, float, float, bool> onFlash;
            private Action<Silhouette, Vector3, Vector3> onRelease;
            private Action<Silhouette, Enemy, float, bool, int> onGhostHit;
            private Action<Silhouette, Enemy> onCapture;

            protected override void OnBind()
            {
                Kit = KitOf(Host);
                Camera = CameraOf(Host);
                // Each wrapper drops the event while Stage is zero or below, so a fusion stays
                // subscribed across stage changes and goes quiet instead of resubscribing.
                onFlash = (f, d, r, c, cam) => { if (Stage > 0) OnFlash(f, d, r, c, cam); };
                onRelease = (s, f, d) => { if (Stage > 0) OnRelease(s, f, d); };
                onGhostHit = (s, e, dmg, crit, n) => { if (Stage > 0) OnGhostHit(s, e, dmg, crit, n); };
                onCapture = (s, e) => { if (Stage > 0) OnCapture(s, e); };
                if (Camera != null) { Camera.Flashed += onFlash; Camera.Released += onRelease; }
                if (Kit != null) Kit.Captured += onCapture;
                // GhostHit is static and is subscribed even without a camera or Kit, so this one
                // subscription is held by every fusion.
                Silhouette.GhostHit += onGhostHit;
            }

            /// <summary>
            /// Subclasses that override this call base.OnUnbind before resetting their own camera
            /// readouts.
            /// </summary>
            public override void OnUnbind()
            {
                if (Camera != null) { Camera.Flashed -= onFlash; Camera.Released -= onRelease; }
                if (Kit != null) Kit.Captured -= onCapture;
                Silhouette.GhostHit -= onGhostHit;
            }

            /// <summary>
            /// Hooks for subclasses, reached only through the stage-gated wrappers; the defaults do
            /// nothing, so each subclass overrides just the events it uses.
            /// </summary>
            protected virtual void OnFlash(Vector3 from, Vector3 dir, float range, float halfCone, bool camera) { }
            protected virtual void OnRelease(Silhouette s, Vector3 from, Vector3 dir) { }
            protected virtual void OnGhostHit(Silhouette s, Enemy e, float damage, bool crit, int before) { }
            protected virtual void OnCapture(Silhouette s, Enemy e) { }
        }

        // ====================================================== Muzzle Flash

        // ghosts only shoot; each camera flash spends the banked bolts across
        // this frame's releases. From stage 2 every release also sends a
        // delayed bolt, and from stage 3 the flash leaves a burning zone
        private sealed class MuzzleFlash : CameraFusion
        {
            /// <summary>
            /// MinShare is both the smallest scale a bolt may carry when the bank is split and, in
            /// OnFlash, the fraction of the flash range searched for a burn target.
            /// </summary>
            public const float MinShare = 0.6f;
            public const float DevelopSeconds = 0.5f;
            public const float DevelopedScale = 0.9f;
            public const float AimReach = 8f;           // lock-on radius for the held shot
            public const float AfterimageRadius = 1.5f;
            public const float AfterimageSeconds = 3f;
            public const int MaxPending = 16;
            /// <summary>
            /// Bank is the size given to the fuse below.
            /// </summary>
            public const int Bank = 3;

            private struct Shot { public Vector3 From, Aim; public float At; }
            private readonly List<Shot> pending = new List<Shot>(MaxPending);

            // the releases of the current frame; the next camera flash spends
            // the bank across them
            private readonly List<Shot> queued = new List<Shot>(MaxPending);
            private readonly FusionFuse fuse = new FusionFuse(Bank);
            /// <summary>
            /// Frame whose releases queued holds; a mismatch with Time.frameCount marks the queue
            /// as left over from an earlier frame.
            /// </summary>
            private int queuedFrame = -1;

            // a full fuse fires its volley from a deferred call
            private Action fallback;
            /// <summary>
            /// Set while a deferred Fallback is outstanding, so OnTick never queues a second one
            /// before the first runs.
            /// </summary>
            private bool fallbackQueued;

            protected override void OnBind()
            {
                base.OnBind();
                // Cached once so the same delegate is handed to FusionHost.Defer each time.
                fallback = Fallback;
            }

            private static readonly Color Overexposed = new Color(1f, 0.6f, 0.95f);

            public override void ApplyMods()
            {
                // SilhouettesShootOnly is what Flashbulb and FilmReel test to switch their release
                // handling to the enemy ahead.
                if (Kit != null) Kit.SilhouettesShootOnly = true;
                if (Bolt != null) Bolt.TintOverride = Overexposed;
            }

            public override void OnStageChanged(int stage)
            {
                // Dropping to stage 0 discards any banked bolts and zeroes the camera's fire
                // readouts, which OnTick otherwise rewrites on every tick.
                if (stage <= 0) { fuse.Clear(); PutOut(); }
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                PutOut();
            }

            private void PutOut()
            {
                if (Camera == null) return;
                Camera.FireLevel = 0;
                Camera.Loaded = 0;
            }

            protected override void OnRelease(Silhouette s, Vector3 from, Vector3 dir)
            {
                // The first release in a new frame empties the queue from an earlier frame, so a
                // flash splits the bank only across releases from its own frame.
                if (queuedFrame != Time.frameCount)
                {
                    queuedFrame = Time.frameCount;
                    queued.Clear();
                }
                // Each shot aims at a point AimReach along dir and comes due DevelopSeconds later;
                // e.g. a release at t = 2.0 is due at 2.5.
                var shot = new Shot { From = from, Aim = from + dir * AimReach, At = Time.time + DevelopSeconds };
                // Past MaxPending, a release gets no share of the bank; from stage 2 the same shot
                // is also held for the delayed bolt.
                if (queued.Count < MaxPending) queued.Add(shot);
                if (Stage >= 2 && pending.Count < MaxPending) pending.Add(shot);
            }

            protected override void OnFlash(Vector3 from, Vector3 dir, float range, float halfCone, bool camera)
            {
                // Flashes that are not the camera's are ignored; only camera flashes spend the
                // bank.
                if (!camera) return;
                Shoot(dir);

                if (Stage < 3 || Camera == null) return;
                // The burn target is the enemy nearest a point 40% of the range along dir,
                // searched within 60% of the range; e.g. range 10 searches a radius of 6 around a
                // point 4 units along.
                Enemy e = AreaHits.Nearest(from + dir * (range * 0.4f), range * MinShare, null);
                if (e == null) return;
                StatusZone.Spawn(StatusZone.Kind.Fire, e.FeetPosition, AfterimageRadius,
                    AfterimageSeconds, StatusKind.Burning, Camera.FlashDamage, false);
                // With no bolt weapon, the burn uses level 8.
                NegativeBurn.Spawn(e, Bolt != null ? Bolt.Level : 8, AfterimageSeconds);
            }

            private void Shoot(Vector3 dir)
            {
                // Releases count as live only if they were queued in this same frame.
                bool live = queuedFrame == Time.frameCount;
                // Without the bolt weapon the queue is dropped, and SpendAll is never reached, so
                // the bank is kept.
                if (Bolt == null) { queued.Clear(); return; }
                // The bank is emptied here whether or not anything ends up firing.
                int bank = fuse.SpendAll();
                bool fired = false;

                if (live && queued.Count > 0)
                {
                    // n is how many releases can each take at least MinShare of the bank; the
                    // 0.001 keeps an exact quotient such as 3 / 0.6 = 5 from flooring to 4 through
                    // float error. A bank of 3 with 2 releases gives n = 2 at 1.5 each; a bank of
                    // 1 with 3 releases gives n = 1, so the first carries 1.0 and the other two
                    // take the fixed MinShare bolt.
                    int n = Mathf.Min(queued.Count, Mathf.FloorToInt(bank / MinShare + 0.001f));
                    float each = n > 0 ? (float)bank / n : 0f;
                    for (int i = 0; i < queued.Count; i++)
                    {
                        Shot q = queued[i];
                        // Only the bank-funded bolts count toward fired. Every release past n
                        // still sends a MinShare bolt, raised 0.3 units, so even an empty bank
                        // gives each queued release a weak bolt.
                        if (i < n) fired |= Bolt.FireToward(q.From, q.Aim, each);
                        else Bolt.FireBolt(q.From + Vector3.up * 0.3f, q.Aim - q.From, MinShare);
                    }
                }
                else if (bank > 0)
                {
                    // no releases this frame: the whole bank leaves from the lens
                    Vector3 from = Lens();
                    // The lens point comes from the Kit's model rig when there is one, else the
                    // player's position; the bolt aims AimReach along the flash direction.
                    fired = Bolt.FireToward(from, from + dir * AimReach, bank);
                }
                // The queue is cleared in every case, so the same releases cannot be spent by a
                // second flash in the frame.
                queued.Clear();
                // ReportFired runs at most once per flash, and only when a bank-funded FireToward
                // succeeded.
                if (fired) Bolt.ReportFired();
            }

            // where the bolts leave from: the model's lens point, else the player
            private Vector3 Lens()
                => Kit != null && Kit.ModelRig != null ? Kit.ModelRig.PointPosition("Lens") : Player.Position;

            private void Fallback()
            {
                // The flag is cleared first, so a later tick can queue again even when this call
                // returns early.
                fallbackQueued = false;
                if (Stage <= 0 || Bolt == null) return;
                // It fires only while the fuse holds more than its maximum, and calls Spend only
                // if the volley actually went off.
                if (fuse.Banked > fuse.Max && Bolt.FireVolleyFrom(Lens(), 1f)) fuse.Spend();
            }

            public override void OnTick(float dt)
            {
                // Silence is called on every tick rather than once at bind.
                WeaponMods.Silence(Element.Fire);
                if (Camera != null)
                {
                    // The camera's fire level and loaded count mirror the bolt weapon's level and
                    // the bank on each tick; PutOut zeroes them when the fusion stops.
                    Camera.FireLevel = Bolt != null ? Bolt.Level : 0;
                    Camera.Loaded = fuse.Banked;
                }
                if (Bolt == null) return;
                // Tick advances the fuse against the bolt weapon's volley interval; when it
                // reports true, the volley is handed to a deferred call instead of firing here.
                if (fuse.Tick(dt, Bolt.VolleyInterval) && !fallbackQueued)
                {
                    fallbackQueued = true;
                    FusionHost.Defer(fallback);
                }

                // the held shots come due and home onto whoever is nearest the
                // aim point now -- they are only queued from stage 2
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    Shot s = pending[i];
                    if (Time.time < s.At) continue;
                    // Walking backwards lets RemoveAt drop a due shot without skipping the next
                    // one. A due shot is removed even when no enemy is near its aim point, so it
                    // fizzles rather than waiting.
                    pending.RemoveAt(i);

                    Enemy e = AreaHits.Nearest(s.Aim, AimReach, null);
                    if (e == null) continue;
                    // The direction is flattened onto the ground. An enemy within 0.1 units of the
                    // shot's origin (squared, 0.01) is skipped, since no direction can be
                    // normalised from so short a vector.
                    Vector3 d = e.Position - s.From;
                    d.y = 0f;
                    if (d.sqrMagnitude <= 0.01f) continue;
                    Bolt.FireBolt(s.From + Vector3.up * 0.3f, d.normalized, DevelopedScale);
                }
            }
        }

        // ====================================================== Halo Exposure

        // a camera flash from inside the aura triples the next Holy hits; from
        // stage 2 captures inside the aura mark the ghost, and from stage 3 a
        // periodic full-circle flash goes off
        private sealed class HaloExposure : CameraFusion
        {
            /// <summary>
            /// Triple is the Holy hit multiplier while boosted; Narrower scales the Kit's cone,
            /// e.g. 1.0 becomes 0.7.
            /// </summary>
            public const float Triple = 3f;
            public const float Narrower = 0.7f;
            /// <summary>
            /// Every is the seconds between big flashes. BigRadius scales the aura radius used for
            /// the big flash and is also passed to the Kit's pop; BigDamage multiplies the camera's
            /// flash damage.
            /// </summary>
            public const float Every = 10f;
            public const float BigRadius = 1.5f;
            public const float BigDamage = 1.5f;

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0) Lift();
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                Lift();
            }

            /// <summary>
            /// Clearing raised lets the next cycle raise the camera again; the Holy readout is
            /// zeroed alongside it.
            /// </summary>
            private void Lift()
            {
                raised = false;
                if (Camera != null) Camera.HolyLevel = 0;
            }

            private static readonly Color Exposure = new Color(0.82f, 0.95f, 1f);

            /// <summary>
            /// Set by a qualifying camera flash and cleared by the aura's next fire; while it is
            /// set, every Holy hit is tripled through SharedHitScale.
            /// </summary>
            private bool boosted;

            /// <summary>
            /// Counts down only at stage 3 and starts full, so the first big flash comes Every
            /// seconds after stage-3 ticking begins.
            /// </summary>
            private float bigTimer = Every;

            // the camera is raised ahead of the big flash
            private bool raised;

            public override void ApplyMods()
            {
                if (Kit != null) Kit.ConeScale *= Narrower;
                if (Aura != null) Aura.TintOverride = Exposure;
            }

            protected override void OnFlash(Vector3 from, Vector3 dir, float range, float halfCone, bool camera)
            {
                // The boost needs the flash to start inside the aura, tested at the flash's origin
                // rather than at its targets.
                if (camera && Aura != null && Aura.Covers(from)) boosted = true;
            }

            public override float SharedHitScale(Element element, Enemy e)
                => (boosted && element == Element.Holy) ? Triple : 1f;

            public override void OnWeaponFire(Weapon w)
            {
                // Any aura fire ends the boost; a boosted fire also flares the aura once.
                if (w != Aura) return;
                if (boosted) Aura.Flare(1f);
                boosted = false;
            }

            // a capture inside the aura marks the ghost
            protected override void OnCapture(Silhouette s, Enemy e)
            {
                if (Stage < 2 || Aura == null || !Aura.Covers(e.Position)) return;
                // OR-ing in bit 0x8 keeps whatever other bits the mask already holds.
                s.CapturedMask |= 0x8;
            }

            public override void OnTick(float dt)
            {
                // The Holy readout is refreshed before the stage check, so it tracks the aura's
                // level below stage 3 as well.
                if (Camera != null) Camera.HolyLevel = Aura != null ? Aura.Level : 0;
                // the aura stays bright while the boost is held
                if (boosted && Aura != null) Aura.Brighten(1f);

                if (Stage < 3 || Aura == null || Camera == null) return;
                bigTimer -= dt;

                // raise it early so it is up when the flash goes off
                if (!raised && bigTimer <= ArmMoves.HaloRaise.Release)
                {
                    // raised makes Camera.Raise run once per cycle, on the first tick where the
                    // time left drops to the raise move's release time.
                    raised = true;
                    Camera.Raise();
                }

                if (bigTimer > 0f) return;
                raised = false;
                // The timer is reset to Every rather than having Every added to it, so any
                // overshoot past zero in this tick is dropped.
                bigTimer = Every;

                // e.g. an aura radius of 4 gives a big-flash radius of 6.
                float radius = Aura.CurrentRadius * BigRadius;
                Fx.Ring(Player.Position + Vector3.down * 0.8f, PhotographerKit.Flash, radius, 40, 0.4f);
                DamagePopups.Spawn(Player.Position + Vector3.up * 2.6f, "SAY CHEESE!", PhotographerKit.Flash, 1.2f);
                if (Kit != null)
                {
                    Kit.Pop(BigRadius);
                    Kit.HaloRing(radius, Aura.Level);
                }
                // A half-cone of 180 degrees covers every direction around the player, at 1.5
                // times the normal flash damage.
                Camera.Flash(Player.Position, Player.transform.forward, radius, 180f,
                    Camera.FlashDamage * BigDamage, true, false);
            }
        }

        // ========================================================== Flashbulb

        // a ghost's first hit calls an arc strike on its target; from stage 3
        // the strike chains to the other ghosts still in flight nearby
        private sealed class Flashbulb : CameraFusion
        {
            public const float StrikeScale = 0.7f;
            public const float ChainRange = 8f;
            public const float ChainWidth = 0.7f;
            public const float ChainShare = 0.5f;

            /// <summary>
            /// recent is per instance and holds at most 8 released ghosts. flying is a static
            /// scratch list shared by every chain and cleared before and after each use.
            /// </summary>
            private readonly List<Silhouette> recent = new List<Silhouette>(8);
            private static readonly List<Silhouette> flying = new List<Silhouette>(8);
            /// <summary>
            /// Prunes destroyed ghosts and ghosts that are no longer flying.
            /// </summary>
            private static readonly Predicate<Silhouette> IsGone = r => r == null || !r.Flying;

            public override void OnTick(float dt)
            {
                WeaponMods.Silence(Element.Shock);
                // The Shock silence and the camera's Zap readout are refreshed on every tick.
                if (Camera != null) Camera.ZapLevel = Zap != null ? Zap.Level : 0;
            }

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && Camera != null) Camera.ZapLevel = 0;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Camera != null) Camera.ZapLevel = 0;
            }

            protected override void OnGhostHit(Silhouette s, Enemy e, float damage, bool crit, int before)
            {
                // only the ghost's first hit strikes
                if (before > 0 || Zap == null) return;
                Vector3 from = s.StrikeFrom;
                // The strike runs from the ghost's strike point to the hit enemy; from stage 2, a
                // ghost whose capture mask has bit 0x2 strikes twice.
                Zap.ArcStrike(from, e, StrikeScale);
                if (Stage >= 2 && (s.CapturedMask & 0x2) != 0) Zap.ArcStrike(from, e, StrikeScale);

                if (Stage < 3) return;

                // The arc's look, and its width of 0.06 plus 0.01 per tier, follow the tier of the
                // lightning weapon's level.
                int tier = PhotoLooks.Tier(Zap.Level);
                FindFlying(s);
                foreach (Silhouette f in flying)
                {
                    // Ghosts farther than ChainRange on the ground are skipped, by comparing
                    // FlatSqr against 64.
                    if (FlatSqr(f.Position, s.Position) > ChainRange * ChainRange) continue;
                    ZapArc.Play(s.Position, f.Position, PhotoLooks.Arc(tier), 0.25f, 0.06f + 0.01f * tier);
                    // Each chained ghost gets a line of Shock damage at half the triggering hit;
                    // e.g. a hit of 20 sends 10 along each link.
                    FusionUtil.LineHit(Stats, s.Position, f.Position, ChainWidth, damage * ChainShare, Element.Shock, CarrierType.Echo);
                }
                flying.Clear();
            }

            // the other recently released ghosts that are still in flight
            private void FindFlying(Silhouette except)
            {
                // The hitting ghost is excluded, so a ghost never chains to itself.
                flying.Clear();
                foreach (var w in recent)
                    if (w != null && w != except && w.Flying) flying.Add(w);
            }

            protected override void OnRelease(Silhouette s, Vector3 from, Vector3 dir)
            {
                // remember the released ghost for later chains
                recent.RemoveAll(IsGone);
                // Gone entries are pruned first; once 8 are still flying, further ghosts are not
                // remembered and cannot be chained to.
                if (recent.Count < 8) recent.Add(s);

                // The release strike happens only in shoot-only mode, which MuzzleFlash turns on.
                // The target is the nearest enemy within 4 units of a point 4 units along the
                // release direction.
                if (Kit == null || !Kit.SilhouettesShootOnly || Zap == null) return;

                // shoot-only: the strike goes to whoever is ahead
                Enemy e = AheadOf(from, dir);
                if (e == null) return;
                Zap.ArcStrike(from, e, StrikeScale);
                if (Stage >= 2 && (s.CapturedMask & 0x2) != 0) Zap.ArcStrike(from, e, StrikeScale);
            }
        }

        // =========================================================== Film Reel

        // ghost hits, and shoot-only releases, land a cut from the blades;
        // other releases hang a spinning reel on the ghost
        private sealed class FilmReel : CameraFusion
        {
            /// <summary>
            /// CutShare is the part of the blades' damage each cut deals; Inactive is how long the
            /// blades stay silenced after a camera flash.
            /// </summary>
            public const float CutShare = 0.6f;
            public const float Inactive = 0.3f;
            private float downUntil;
            private const string ReelName = "Ghost Reel";

            public override void OnStageChanged(int stage)
            {
                if (stage <= 0 && Camera != null) Camera.ReelLevel = 0;
            }

            public override void OnUnbind()
            {
                base.OnUnbind();
                if (Camera != null) Camera.ReelLevel = 0;
            }

            public override void ApplyMods()
            {
                // From stage 2 the Kit's ghost pierce bonus goes up by one.
                if (Kit != null && Stage >= 2) Kit.GhostPierceBonus += 1;
                if (Blades != null) Blades.SkinOverride = BladeSkin.Reel;
            }

            protected override void OnFlash(Vector3 from, Vector3 dir, float range, float halfCone, bool camera)
            {
                // Each camera flash moves the silence window to end 0.3 seconds from now, so
                // flashes inside the window extend it rather than stack.
                if (camera) downUntil = Time.time + Inactive;
            }

            public override void OnTick(float dt)
            {
                if (Camera != null) Camera.ReelLevel = Blades != null ? Blades.Level : 0;
                // e.g. a flash at t = 5.0 keeps Steel silenced until 5.3.
                if (Time.time < downUntil) WeaponMods.Silence(Element.Steel);
            }

            // the cut lands along the ghost's facing
            protected override void OnGhostHit(Silhouette s, Enemy e, float damage, bool crit, int before)
                => Cut(e, s.transform.forward);

            protected override void OnRelease(Silhouette s, Vector3 from, Vector3 dir)
            {
                // shoot-only: the target ahead gets the cut
                if (Kit != null && Kit.SilhouettesShootOnly)
                {
                    Enemy e = AheadOf(from, dir);
                    // Cut itself returns early if the enemy is dead or the blades are absent.
                    if (!ReferenceEquals(e, null)) Cut(e, dir);
                    return;
                }
                // The reel is found by name on the ghost, so a ghost carries at most one reel
                // however often it is released.
                if (s == null || s.transform.Find(ReelName) != null) return;
                Transform m = ModelKit.Pivot(s.transform, ReelName, new Vector3(0.7f, 0.6f, 0f), default(Vector3));
                // The reel sits at 0.45 scale and spins at 720 degrees per second, two turns a
                // second.
                m.localScale = Vector3.one * 0.45f;
                OrbitWeapon.BuildSkinModel(m, BladeSkin.Reel, 0, 3);
                m.gameObject.AddComponent<SkinSpinner>().DegreesPerSecond = 720f;
            }

            // a share of the blades' damage, dealt as Steel
            private void Cut(Enemy e, Vector3 along)
            {
                // Every ghost hit reaches here, not only the first; a dead enemy or missing blades
                // cancel the cut.
                if (Blades == null || !e.IsAlive) return;
                // The position is read before the hit so the effects play where the enemy stood.
                Vector3 at = e.Position;
                // e.g. blades dealing 25 give a raw cut of 15 before the crit roll.
                float raw = Blades.CurrentDamage * CutShare;
                float dealt = Stats.RollDamage(raw, out bool crit);
                // The using block sets the Steel and Echo context for the Deal call only, and
                // restores the earlier context when the block ends.
                using (ElementContext.Saved _ = ElementContext.Set(Element.Steel, CarrierType.Echo))
                    EquipmentCombat.Deal(e, dealt, crit, Vector3.zero, EquipmentDamage.Other, null);
                Fx.Burst(FxKind.Spark, at, new Color(0.9f, 0.92f, 1f), 3, 3f, 0.08f, 0.25f, 0.2f);
                PhotoLooks.FilmCut(at, along, Blades.Level);
            }
        }

        // ============================================================== cells

        // --- Lightning ------------------------------------------------------

        // a flash that is not the camera's calls a lightning strike on the
        // nearest enemy in range, at most once per quarter second
        private sealed class DoubleZap : PerkCell
        {
            /// <summary>
            /// Scale is the strike's damage scale; Every is the cooldown in seconds.
            /// </summary>
            public const float Scale = 0.6f;
            public const float Every = 0.25f;

            private SayCheeseWeapon camera;
            private Action<Vector3, Vector3, float, float, bool> onFlash;
            private float ready;

            protected override void OnBind()
            {
                camera = CameraOf(Host);
                onFlash = (from, dir, range, cone, cam) =>
                {
                    // Camera flashes are ignored here; only other flashes can trigger a strike,
                    // and only once the cooldown has passed.
                    if (Stage <= 0 || cam || Zap == null || Time.time < ready) return;
                    // The search is centred on the flash's origin and reaches one unit past the
                    // flash range.
                    Enemy e = AreaHits.Nearest(from, range + 1f, null);
                    if (e == null) return;
                    // The cooldown starts only when a target is found, so a flash with nobody in
                    // range leaves it unused; e.g. a strike at t = 1.0 blocks another until 1.25.
                    ready = Time.time + Every;
                    Zap.StrikeAt(e, Scale);
                };
                if (camera != null) camera.Flashed += onFlash;
            }

            public override void OnUnbind()
            {
                if (camera != null) camera.Flashed -= onFlash;
            }
        }

        // --- Fire Bolt ------------------------------------------------------

        // the first release of a frame fans out extra bolts: more per rank,
        // each one weaker
        private sealed class MemoryBolt : PerkCell
        {
            public const int BoltsPerRank = 2;
            public const float BaseScale = 0.5f;
            public const float TaxPerRank = 0.15f;
            public const float Spread = 12f;

            private SayCheeseWeapon camera;
            private Action<Silhouette, Vector3, Vector3> onRelease;
            private int volleyFrame = -1;

            protected override void OnBind()
            {
                camera = CameraOf(Host);
                onRelease = (s, from, dir) =>
                {
                    // volleyFrame limits the fan to the first release of each frame; later
                    // releases in that frame add none.
                    if (Stage <= 0 || Bolt == null || volleyFrame == Time.frameCount) return;
                    volleyFrame = Time.frameCount;
                    // e.g. stage 2 gives 4 bolts at scale 0.5 × 0.7 = 0.35; the 0.2 floor takes
                    // over from stage 6.
                    float scale = BaseScale * Mathf.Max(0.2f, 1f - TaxPerRank * Stage);
                    int count = BoltsPerRank * Stage;
                    for (int i = 0; i < count; i++)
                    {
                        // Offsets are centred on the aim and turned about the vertical axis: with
                        // 4 bolts they are -18, -6, 6 and 18 degrees.
                        float off = (i - (count - 1) * 0.5f) * Spread;
                        Bolt.FireBolt(from, Quaternion.Euler(0f, off, 0f) * dir, scale);
                    }
                };
                if (camera != null) camera.Released += onRelease;
            }

            public override void OnUnbind()
            {
                if (camera != null) camera.Released -= onRelease;
            }
        }

        // --- Lightning ------------------------------------------------------

        // a ghost's later hits on a living enemy charge it
        private sealed class ExposureZap : PerkCell
        {
            private Action<Silhouette, Enemy, float, bool, int> onHit;

            protected override void OnBind()
            {
                onHit = (s, e, dmg, crit, before) =>
                {
                    // This cell needs no camera, since it listens to the static GhostHit directly;
                    // only hits after a ghost's first, on a living enemy, charge it with the hit's
                    // damage and the value 4.
                    if (Stage > 0 && before > 0 && e.IsAlive) e.Charge(dmg, 4f);
                };
                Silhouette.GhostHit += onHit;
            }

            public override void OnUnbind()
            {
                Silhouette.GhostHit -= onHit;
            }
        }

        // --- Auras ----------------------------------------------------------

        // a camera flash adds a full-circle flash at the aura's radius, at
        // half damage unless the aura fusion is at stage 3
        private sealed class WideAura : PerkCell
        {
            public const float Share = 0.5f;

            private SayCheeseWeapon camera;
            private Action<Vector3, Vector3, float, float, bool> onFlash;
            private bool inside;

            protected override void OnBind()
            {
                camera = CameraOf(Host);
                onFlash = (from, dir, range, cone, cam) =>
                {
                    // Only camera flashes trigger it; inside stops the nested Flash below from
                    // running this handler again should that flash raise Flashed.
                    if (Stage <= 0 || !cam || inside) return;
                    if (Aura == null) return;
                    // Full damage needs the stage registered as photographer.aura to be 3 or more;
                    // e.g. flash damage 40 gives 40 then, and 20 otherwise.
                    bool full = FusionHost.StageOf("photographer.aura") >= 3;
                    inside = true;
                    // The finally clears inside even if Flash throws, so one failed flash cannot
                    // leave the cell stuck.
                    try
                    {
                        // The extra flash uses the aura's current radius and a 180-degree
                        // half-cone, so it covers the whole aura; camera is non-null here because
                        // the handler is subscribed only when it is.
                        camera.Flash(from, dir, Aura.CurrentRadius, 180f,
                            camera.FlashDamage * (full ? 1f : Share), full, false);
                    }
                    finally
                    {
                        inside = false;
                    }
                };
                if (camera != null) camera.Flashed += onFlash;
            }

            public override void OnUnbind()
            {
                if (camera != null) camera.Flashed -= onFlash;
            }
        }
    }
}
