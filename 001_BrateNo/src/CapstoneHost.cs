/*
 * Turns the capstones held in the player's BuildLedger into a bitmask and runs each capstone's
 * effect from game-wide events and per-frame ticks. Start subscribes to Enemy.Killed,
 * Enemy.DamageDealt, StatusReactions.Fired, ledger.Changed and one kit-specific release event.
 * OnDestroy removes those subscriptions and resets the static Capstones flags and
 * Banking.CapstoneActive. Refresh rebuilds the mask, copies it into those static flags, and
 * rehooks the lightning weapon's Hit and the signature weapon's Fired events. While the game is
 * playing, Update ticks Sanctum, Reaper, Bank and Swarm; kills drive Pyre, Reaper blades and
 * Bloom, while reactions and damage drive Conduit and EchoCast.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Runs the capstone recipes the player actually holds.
    ///
    /// Triggers come from events all weapons fire (Enemy.Killed, Enemy.DamageDealt,
    /// StatusReactions.Fired) so they work for every weapon with no per-weapon patching.
    /// </summary>
    public class CapstoneHost : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this host, so a
        /// newer host is not wiped out.
        /// </summary>
        public static CapstoneHost Instance { get; private set; }

        private Player player;
        private BuildLedger ledger;
        private CharacterKit kit;
        /// <summary>
        /// Bitmask of held capstones: bit n is set when the Capstone with value n is held. Refresh
        /// only sets bits 1 to 8, so bit 0 stays clear; Capstone value 3, for example, maps to 1
        /// &lt;&lt; 3 = 8.
        /// </summary>
        private int on;

        // Shared subscriptions
        private System.Action<Enemy> onKill;
        /// <summary>
        /// Handlers are stored once so that += and -= pass the same delegate. This matters most for
        /// the release lambdas, because writing the lambda again in OnDestroy would build a
        /// delegate that -= does not match.
        /// </summary>
        private System.Action<Enemy, float, Element, CarrierType> onDamage;
        private System.Action<Weapon> onSignatureFired;
        private System.Action<Weapon, Enemy, float, bool> onZapHit;
        /// <summary>
        /// Both release handlers ignore their event arguments and just call Banking.ReleaseAll.
        /// </summary>
        private System.Action<Enemy> onRelease1;
        private System.Action<Enemy, Vector3, float, bool> onRelease4;
        /// <summary>
        /// The LightningWeapon whose Hit event is currently subscribed; change it only through
        /// HookZap so the subscription stays paired.
        /// </summary>
        private LightningWeapon zap;
        private void Awake()
        {
            Instance = this;
            player = GetComponent<Player>();
            onKill = OnKill;
            onDamage = OnDamage;
            onReaction = OnReaction;
            onSignatureFired = OnSignatureFired;
            onZapHit = OnZapHit;
            onRelease1 = _ => Banking.ReleaseAll();
            onRelease4 = (e, at, r, f) => Banking.ReleaseAll();
            // Timestamps start at -10 so the one-second rate limits in Pyre and Bloom pass at
            // once. A zero entry would block every trigger during the first second of Time.time.
            for (int i = 0; i < pyreTimes.Length; i++)
            {
                pyreTimes[i] = -10f;
            }
            for (int i = 0; i < bloomTimes.Length; i++)
            {
                bloomTimes[i] = -10f;
            }
        }

        private void Start()
        {
            // The ledger may be absent; Refresh then leaves the mask at 0 and no capstone runs.
            ledger = GetComponent<BuildLedger>();
            // The kit is cached here, and OnDestroy casts this same cached kit, so its unsubscribe
            // matches the branch chosen below.
            kit = player.Kit;
            if (ledger != null)
            {
                ledger.Changed += Refresh;
            }
            Enemy.Killed += onKill;
            Enemy.DamageDealt += onDamage;
            StatusReactions.Fired += onReaction;
            // At most one kit event is subscribed, checked in this order. TickBank skips its timer
            // for these same kits, plus CrossingGuardKit.
            RepoManKit repoMan = kit as RepoManKit;
            if (repoMan != null)
            {
                repoMan.Hooked += onRelease1;
            }
            else
            {
                RopeBoyKit ropeBoy = kit as RopeBoyKit;
                if (ropeBoy != null)
                {
                    ropeBoy.Yanked += onRelease1;
                }
                else
                {
                    ExterminatorKit exterminator = kit as ExterminatorKit;
                    if (exterminator != null)
                    {
                        exterminator.Bursting += onRelease4;
                    }
                }
            }
            // Seeding lastPos keeps TickSanctum's first speed sample from being measured against
            // the origin, which would read as a huge jump and reset stillness.
            lastPos = player.Position;
            // Picks up capstones already held when the host starts.
            Refresh();
        }

        private void OnDestroy()
        {
            if (ledger != null)
            {
                ledger.Changed -= Refresh;
            }
            Enemy.Killed -= onKill;
            Enemy.DamageDealt -= onDamage;
            StatusReactions.Fired -= onReaction;
            RepoManKit repoMan = kit as RepoManKit;
            if (repoMan != null)
            {
                repoMan.Hooked -= onRelease1;
            }
            else
            {
                RopeBoyKit ropeBoy = kit as RopeBoyKit;
                if (ropeBoy != null)
                {
                    ropeBoy.Yanked -= onRelease1;
                }
                else
                {
                    ExterminatorKit exterminator = kit as ExterminatorKit;
                    if (exterminator != null)
                    {
                        exterminator.Bursting -= onRelease4;
                    }
                }
            }
            // Refresh may have attached to a signature weapon, so that hook is removed here as
            // well.
            if (signature != null)
            {
                signature.Fired -= onSignatureFired;
            }
            // Passing null detaches from the current lightning weapon's Hit event.
            HookZap(null);
            // The flags are static, so without this reset they would stay set after the host is
            // gone.
            Capstones.sanctumUp = Capstones.bloodMoon = Capstones.swarm = Capstones.reaper = Capstones.sanctum = false;
            Banking.CapstoneActive = false;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ================================================================

        public bool IsOn(Capstone c)
        {
            // Tests bit (byte)c of the mask; Capstone value 5 checks 1 << 5 = 32.
            return (on & (1 << (byte)c)) != 0;
        }

        // Diagnostics.
        public bool SanctumUp { get { return Capstones.sanctumUp; } }
        /// <summary>
        /// Reports the number of live orbiting blades.
        /// </summary>
        public int ReaperBlades { get { return blades.Count; } }

        /// <summary>
        /// Returns early when the weapon is unchanged, so repeated Refresh calls never subscribe
        /// twice.
        /// </summary>
        private void HookZap(LightningWeapon z)
        {
            if (zap == z)
            {
                return;
            }
            if (zap != null)
            {
                zap.Hit -= onZapHit;
            }
            zap = z;
            if (zap != null)
            {
                zap.Hit += onZapHit;
            }
        }

        /// <summary>
        /// Runs from Start and on every ledger.Changed. It rebuilds the whole state from scratch
        /// instead of applying a difference.
        /// </summary>
        public void Refresh()
        {
            int previous = on;
            on = 0;
            if (ledger != null)
            {
                // Only capstone values 1 to 8 are checked.
                for (int c = 1; c <= 8; c++)
                {
                    if (ledger.Has((Capstone)c))
                    {
                        on |= 1 << c;
                    }
                }
            }
            Capstones.sanctum = IsOn(Capstone.Sanctum);
            Capstones.reaper = IsOn(Capstone.Reaper);
            Capstones.swarm = IsOn(Capstone.Swarm);
            // Blood Moon comes from a recipe id, not from a capstone bit.
            Capstones.bloodMoon = ledger != null && HasRecipe("shared.bloodmoon");
            Banking.CapstoneActive = IsOn(Capstone.Bank);
            // Losing a capstone drops its live state: the halo flag and any orbiting blades.
            if (!Capstones.sanctum) Capstones.sanctumUp = false;
            if (!Capstones.reaper) blades.Clear();
            WeaponInventory weapons = player.Weapons;
            // Any weapon that is not a LightningWeapon becomes null through the cast, which
            // detaches the previous hook.
            HookZap(weapons.Get(typeof(LightningWeapon)) as LightningWeapon);
            Weapon newSignature = null;
            // Only the first weapon flagged as Signature is used; later ones are ignored.
            foreach (Weapon entry in weapons.Weapons)
            {
                if (entry.Signature)
                {
                    newSignature = entry;
                    break;
                }
            }
            if (newSignature != signature)
            {
                if (signature != null)
                {
                    signature.Fired -= onSignatureFired;
                }
                signature = newSignature;
                if (signature != null)
                {
                    signature.Fired += onSignatureFired;
                }
            }
            // Announce newly acquired state.
            for (int i = 1; i <= 8; i++)
            {
                // Compares each bit with its value before this refresh. Both changes are logged,
                // but only a gain shows a popup; going from 0b10 to 0b110, for example, announces
                // only capstone 2.
                int bit = 1 << i;
                bool was = (previous & bit) != 0;
                bool now = (on & bit) != 0;
                if (now != was)
                {
                    Debug.Log(string.Format("[Build] Capstone {0}: {1}", (Capstone)i, now ? "ON" : "off"));
                    if (now)
                    {
                        DamagePopups.Spawn(player.Position + Vector3.up * 3f, ((Capstone)i).ToString().ToUpperInvariant() + "!", new Color(1f, 0.85f, 0.35f), 1.3f);
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan for an exact id match among the ledger's active recipes. The caller must
        /// make sure the ledger is not null.
        /// </summary>
        private bool HasRecipe(string id)
        {
            System.Collections.Generic.IReadOnlyList<Recipe> active = ledger.Active;
            for (int i = 0; i < active.Count; i++)
            {
                if (active[i].Id == id) return true;
            }
            return false;
        }

        /// <summary>The recipe that owns a capstone.</summary>
        private Recipe Owner(Capstone c)
        {
            // Returns null when there is no ledger or no owning recipe.
            return ledger != null ? ledger.ActiveWith(c) : null;
        }

        /// <summary>Power scaled by player level and the damage stat.</summary>
        private float Power(float baseDamage, float perLevel)
        {
            // At level 1 the per-level term is zero. For example, Power(10, 3) at level 5 with a
            // damage stat of 1.2 gives (10 + 3 * 4) * 1.2 = 26.4.
            return (baseDamage + perLevel * (player.Experience.Level - 1)) * player.Stats.Get(StatType.Damage);
        }

        // ================================================================

        private void Update()
        {
            // Nothing ticks while the game is not playing.
            if (GameManager.Instance == null || !GameManager.Instance.IsPlaying) return;
            float dt = Time.deltaTime;
            // A zero dt would divide by zero in TickSanctum's speed calculation.
            if (dt <= 0f) return;
            if (IsOn(Capstone.Sanctum)) TickSanctum(dt);
            if (IsOn(Capstone.Reaper)) TickReaper(dt);
            if (IsOn(Capstone.Bank)) TickBank(dt);
            if (IsOn(Capstone.Swarm)) TickSwarm(dt);
            // Updated after the ticks, so TickSanctum compares against the previous frame's
            // position.
            lastPos = player.Position;
        }

        // ---------------- Pyre / Bloom — on kill ----------------

        private readonly float[] pyreTimes = new float[6];
        /// <summary>
        /// Ring of six trigger times. The head slot always holds the oldest time, so Pyre fires at
        /// most six times in any one-second window.
        /// </summary>
        private int pyreHead;

        private void OnKill(Enemy e)
        {
            // Fast exit when no capstone is held.
            if (on == 0) return;
            if (IsOn(Capstone.Pyre) && e.IsBurning) Pyre(e);
            // Each kill adds one blade at a random angle, up to six at a time.
            if (IsOn(Capstone.Reaper) && blades.Count < 6)
            {
                blades.Add(new Blade { Angle = Random.value * 360f, Until = Time.time + Capstones.ReaperBladeSeconds });
            }
            if (IsOn(Capstone.Bloom)) Bloom(e);
        }

        private void Pyre(Enemy e)
        {
            // Gives up when the oldest of the last six triggers is less than one second old.
            if (Time.time - pyreTimes[pyreHead] < 1f) return;
            pyreTimes[pyreHead] = Time.time;
            pyreHead = (pyreHead + 1) % pyreTimes.Length;
            Vector3 p = e.Position;
            // Uses the larger of the last hit and 10% of max health. For example, a 40-damage hit
            // on a 200-health enemy gives max(40, 20) = 40, times PyreShare.
            float power = Mathf.Max(e.LastHitDamage, e.MaxHealth * 0.1f) * Capstones.PyreShare;
            Fx.Burst(FxKind.Spark, p, StatusTuning.BurnColor, 12, 6f, 0.16f, 0.40f, 0.30f);
            Fx.Ring(e.FeetPosition + Vector3.up * 0.1f, StatusTuning.BurnColor, 2.5f, 22, 0.3f);
            AreaHits.Damage(null, p, Capstones.PyreRadius, power, Capstones.PyrePush, null, false, EquipmentDamage.Other, null, Element.Fire, CarrierType.None);
            StatusSources.IgniteSlimeGround(e.FeetPosition, Capstones.PyreRadius);
        }

        // Bloom plants a status zone beneath a killed enemy that carries the owning status.
        private readonly float[] bloomTimes = new float[4];
        /// <summary>
        /// Same rate limit as Pyre, but with four slots: at most four Blooms per rolling second.
        /// </summary>
        private int bloomHead;

        private void Bloom(Enemy e)
        {
            Recipe r = Owner(Capstone.Bloom);
            // The status is chosen in this order: the owning recipe's element, mapped to a status;
            // then the recipe's BloomStatus; then, with no owning recipe, the enemy's dominant
            // status.
            StatusKind status = r != null && r.Element != Element.None
                ? ElementContext.StatusOf(r.Element)
                : (r != null ? r.BloomStatus : DominantStatus(e));
            // Checked before the rate limit, so a kill that does not qualify uses no slot.
            if (!e.HasStatus(status)) return;
            if (Time.time - bloomTimes[bloomHead] < 1f) return;
            bloomTimes[bloomHead] = Time.time;
            bloomHead = (bloomHead + 1) % bloomTimes.Length;
            StatusZone.Spawn(StatusZone.Kind.Bloom, e.FeetPosition, Capstones.BloomRadius, Capstones.BloomSeconds, status, Power(10f, 3f), false);
        }

        /// <summary>
        /// Checks in priority order: Burning, Charged, Bleeding, Blessed. It falls back to Burning
        /// when none apply.
        /// </summary>
        private static StatusKind DominantStatus(Enemy e)
        {
            if (e.IsBurning) return StatusKind.Burning;
            if (e.IsCharged) return StatusKind.Charged;
            if (e.IsBleeding) return StatusKind.Bleeding;
            if (e.IsBlessed) return StatusKind.Blessed;
            return StatusKind.Burning;
        }

        // ---------------- Conduit ----------------

        private static bool jumping;
        /// <summary>
        /// A static buffer shared by every host. It is cleared before filling and again in the
        /// finally block.
        /// </summary>
        private static readonly List<Enemy> jumpBuffer = new List<Enemy>(16);

        /// <summary>
        /// Every reaction jumps to up to two nearby enemies. The recurrence guard keeps a jump
        /// from jumping again.
        /// </summary>
        private System.Action<Enemy, ReactionId, float> onReaction;
        /// <summary>
        /// If RunJump raises StatusReactions.Fired again, the static jumping flag makes that nested
        /// call return at once, so jumps never chain.
        /// </summary>
        private void OnReaction(Enemy e, ReactionId id, float power)
        {
            if (jumping || !IsOn(Capstone.Conduit) || e == null) return;
            jumpBuffer.Clear();
            // The rented list is returned before any jump runs; the chosen targets are copied into
            // jumpBuffer first.
            List<Enemy> near = AreaHits.Rent();
            EnemyRegistry.Query(e.Position, Capstones.ConduitRange, near, true);
            foreach (Enemy n in near)
            {
                // Takes the first ConduitJumps living enemies in query order, skipping the source
                // enemy.
                if (jumpBuffer.Count >= Capstones.ConduitJumps) break;
                if (n != e && n.IsAlive) jumpBuffer.Add(n);
            }
            AreaHits.Return(near);
            // The finally block clears the guard even if a jump throws, so Conduit cannot stay
            // locked.
            jumping = true;
            try
            {
                foreach (Enemy n in jumpBuffer)
                {
                    ZapArc.Play(e.Position, n.Position, StatusTuning.ShockColor, 0.2f, 0.06f);
                    StatusReactions.RunJump(n, id, power);
                }
            }
            finally
            {
                jumping = false;
                jumpBuffer.Clear();
            }
        }
        /// <summary>
        /// One counter shared across all charged enemies, not kept per enemy.
        /// </summary>
        private int chargedHits;
        /// <summary>
        /// If FreeStrike's own damage raises DamageDealt, it is not counted toward another strike.
        /// </summary>
        private bool striking;
        private float overloadReady;

        private void OnDamage(Enemy e, float amount, Element element, CarrierType carrier)
        {
            if (ElementContext.Suppress) return;
            // Short-circuiting means the counter only advances on charged hits while Conduit is
            // on. The fourth counted hit strikes and resets the count to 0.
            if (IsOn(Capstone.Conduit) && !striking && e.IsCharged && ++chargedHits >= 4)
            {
                chargedHits = 0;
                FreeStrike(e);
            }
            if (IsOn(Capstone.EchoCast) && carrier == CarrierType.Signature)
            {
                // Moving average of signature-carrier damage, seeded by the first sample. For
                // example, an average of 100 followed by a 50 hit gives 90.
                sigAverage = sigAverage <= 0f ? amount : Mathf.Lerp(sigAverage, amount, 0.2f);
            }
        }


        /// <summary>
        /// The striking guard is set for the whole strike and cleared in finally.
        /// </summary>
        private void FreeStrike(Enemy e)
        {
            if (!e.IsAlive) return;
            striking = true;
            try
            {
            // Read before the strike, so the Thundersaint check uses the state the target had when
            // struck.
            bool blessed = e.IsBlessed;
            // Uses the lightning weapon's own strike when one is held. Otherwise it draws an arc
            // and deals scaled Shock damage directly.
            if (zap != null)
            {
                zap.StrikeAt(e, Capstones.FreeStrikeScale);
            }
            else
            {
                ZapArc.Play(e.Position + Vector3.up * 8f, e.Position, StatusTuning.ShockColor, 0.25f, 0.12f);
                // The using block limits the Shock tag to this one TakeDamage call.
                using (ElementContext.Set(Element.Shock))
                {
                    e.TakeDamage(Power(15f, 5f) * Capstones.FreeStrikeScale, false, Vector3.zero);
                }
            }
            // Thundersaint: a blessed target also takes a Judgement, without chaining further.
            if (e.IsAlive && blessed && HasRecipe("shared.thundersaint"))
            {
                using (ElementContext.Quiet()) StatusReactions.Judgement(e, Power(25f, 10f));
            }
            // Cyberpunk. No ProcChance: the free strike is itself the 4 hit proc.
            if (e.IsAlive && HasRecipe("shared.cyberpunk")) e.Ignite(Power(10f, 3f), 3f);
            Overload(e.Position);
            }
            finally
            {
                striking = false;
            }
        }

        /// <summary>
        /// Every lightning hit tries Overload while Conduit is on; Overload's cooldown limits how
        /// often it fires.
        /// </summary>
        private void OnZapHit(Weapon w, Enemy e, float damage, bool crit)
        {
            if (IsOn(Capstone.Conduit)) Overload(e.Position);
        }

        private void Overload(Vector3 at)
        {
            // overloadReady is only advanced when the range check passes, so strikes that are too
            // far away do not start the cooldown.
            if (Time.time < overloadReady) return;
            Vector3 away = player.Position - at;
            // Only within OverloadRange on the ground plane; height is ignored.
            if (away.x * away.x + away.z * away.z > Capstones.OverloadRange * Capstones.OverloadRange) return;
            overloadReady = Time.time + Capstones.OverloadEvery;
            // Dash is called with a zero direction.
            player.Controller.Dash(Vector3.zero, 0.30f, 0f, false);
            Fx.Burst(FxKind.Spark, player.Position, StatusTuning.ShockColor, 10, 3f, 0.12f, 0.30f, 0.30f);
            DamagePopups.Spawn(player.Position + Vector3.up * 2.2f, "OVERLOAD", StatusTuning.ShockColor, 0.9f);
        }

        // ---------------- Sanctum — gathering halo ----------------

        private Vector3 lastPos;
        /// <summary>
        /// Seconds spent below StillSpeed; any faster frame resets it to 0.
        /// </summary>
        private float stillFor;
        private float sanctumTick;

        private void TickSanctum(float dt)
        {
            Vector3 pos = player.Position;
            // Speed in units per second from the frame's position change.
            float speed = (pos - lastPos).magnitude / dt;
            if (speed > Capstones.StillSpeed)
            {
                stillFor = 0f;
                if (Capstones.sanctumUp)
                {
                    Capstones.sanctumUp = false;
                    Fx.Burst(FxKind.Puff, Capstones.sanctumAt + Vector3.up * 0.5f, StatusTuning.HolyColor, 8, 2f, 0.4f, 0.5f, 1f);
                }
                return;
            }
            stillFor += dt;
            if (!Capstones.sanctumUp)
            {
                if (stillFor < Capstones.SanctumStill) return;
                Capstones.sanctumUp = true;
                // The halo is anchored just below the player and stays fixed until movement drops
                // it.
                Capstones.sanctumAt = pos + Vector3.down * 0.9f;
                // A zero tick makes the first pulse fire in the same frame the halo rises.
                sanctumTick = 0f;
                DamagePopups.Spawn(pos + Vector3.up * 2.4f, "SANCTUM", StatusTuning.HolyColor, 1.1f);
            }
            sanctumTick -= dt;
            // Pulses every SanctumTick seconds: bless nearby enemies and heal the player.
            if (sanctumTick > 0f) return;
            sanctumTick = Capstones.SanctumTick;
            Fx.Ring(Capstones.sanctumAt + Vector3.up * 0.1f, StatusTuning.HolyColor, 5f, 36, 0.5f);
            float power = Power(6f, 2f);
            List<Enemy> buf = AreaHits.Rent();
            EnemyRegistry.Query(Capstones.sanctumAt, Capstones.SanctumRadius, buf, true);
            foreach (Enemy e in buf)
            {
                if (e.IsAlive) e.Bless(power, 4f);
            }
            AreaHits.Return(buf);
            // Slow regen while holding position. Per half-second at 1% max health.
            player.Health.Heal(player.Health.Max * Capstones.SanctumHealPerSecond * Capstones.SanctumTick, false, true);
        }

        // ---------------- Reaper ----------------

        private readonly List<Blade> blades = new List<Blade>(6);
        private float reaperTick;
        /// <summary>
        /// The first weapon flagged as Signature, hooked to OnSignatureFired by Refresh.
        /// </summary>
        private Weapon signature;
        private float eliteTimer;
        private float bankTimer;
        /// <summary>
        /// Counts signature fires; every fourth one releases an echo.
        /// </summary>
        private int signatureAttacks;
        private float sigAverage;

        /// <summary>
        /// Blade is a struct, so List reads return copies and any change must be written back.
        /// </summary>
        private struct Blade
        {
            public float Angle;
            public float Until;
        }

        private void TickReaper(float dt)
        {
            if (blades.Count == 0) return;
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = blades.Count - 1; i >= 0; i--)
            {
                if (Time.time >= blades[i].Until) blades.RemoveAt(i);
            }
            Vector3 c = player.Position;
            float spin = Capstones.ReaperSpin * dt;
            for (int i = 0; i < blades.Count; i++)
            {
                Blade b = blades[i];
                b.Angle += spin;
                // Writing back is required; otherwise the angle change is lost on the copy.
                blades[i] = b;
            }
            // Blades spin every frame but deal damage only once per ReaperTick.
            bool damage = (reaperTick -= dt) <= 0f;
            if (damage) reaperTick = Capstones.ReaperTick;
            float power = Power(8f, 2.5f);
            for (int i = 0; i < blades.Count; i++)
            {
                // Rotates forward by the blade's angle around the vertical axis, then pushes it
                // out to the orbit radius around the player.
                Vector3 p = c + Quaternion.Euler(0f, blades[i].Angle, 0f) * Vector3.forward * Capstones.ReaperOrbit;
                // Each blade sparks on alternate frames, offset by its index.
                if ((Time.frameCount + i) % 2 == 0)
                {
                    Fx.Burst(FxKind.Spark, p, new Color(0.7f, 0.75f, 1f), 1, 0.5f, 0.12f, 0.20f, 0.10f);
                }
                if (damage) AreaHits.Damage(player.Stats, p, Capstones.ReaperHitRange, power, 2f, null, false, EquipmentDamage.Other, null, Element.Steel, CarrierType.None);
            }
        }

        /// <summary>
        /// Kits that release the bank on their own events skip the timer; every other kit
        /// releases it every three seconds.
        /// </summary>
        private void TickBank(float dt)
        {
            // These kits release the bank through their own events.
            if (kit is CrossingGuardKit || kit is RepoManKit || kit is RopeBoyKit || kit is ExterminatorKit) return;
            bankTimer -= dt;
            if (bankTimer > 0f) return;
            // bankTimer starts at 0, so the first release happens on the first tick.
            bankTimer = Capstones.BankFallbackEvery;
            Banking.ReleaseAll();
        }

        /// <summary>
        /// Fires an area echo on every fourth signature attack while EchoCast is on, then resets
        /// the count.
        /// </summary>
        private void OnSignatureFired(Weapon w)
        {
            if (!IsOn(Capstone.EchoCast)) return;
            if (++signatureAttacks < 4) return;
            signatureAttacks = 0;
            Vector3 at = EchoOrigin();
            Element element = Attunement.ElementFor(CarrierType.Echo);
            // Falls back to the weapon's own element when attunement gives none.
            if (element == Element.None) element = w.Element;
            // Scales the recent average signature damage by EchoShare, or Power(14, 4) before any
            // signature damage has been seen.
            float power = (sigAverage > 0f ? sigAverage : Power(14f, 4f)) * Capstones.EchoShare;
            Fx.Ring(at + Vector3.down * 0.85f, new Color(0.75f, 0.6f, 1f), 2.5f, 24, 0.35f);
            Fx.Burst(FxKind.Puff, at, new Color(0.6f, 0.5f, 0.9f, 0.7f), 6, 2f, 0.4f, 0.5f, 0.5f);
            AreaHits.Damage(null, at, Capstones.EchoRadius, power, 4f, null, false, EquipmentDamage.Other, null, element, CarrierType.Echo);
            // The echo delays the weapon by a share of its last cooldown.
            w.Delay(w.LastCooldown * Capstones.EchoCooldownShare);
        }

        /// <summary>Where the next echo belongs for the character that fires them.</summary>
        private Vector3 EchoOrigin()
        {
            // Order: the Insomniac's Nightmare, then the Photographer's first film, then 1.5 units
            // behind the player.
            InsomniacKit insomniac = kit as InsomniacKit;
            if (insomniac != null && insomniac.Nightmare != null) return insomniac.Nightmare.transform.position;
            PhotographerKit photographer = kit as PhotographerKit;
            if (photographer != null && photographer.Film.Count > 0 && photographer.Film[0] != null)
            {
                return photographer.Film[0].transform.position;
            }
            return player.Position - player.transform.forward * 1.5f;
        }

        /// <summary>
        /// eliteTimer starts at 0, so the first promotion attempt comes at once. The popup shows
        /// only when PromoteCarrier reports success.
        /// </summary>
        private void TickSwarm(float dt)
        {
            eliteTimer -= dt;
            if (eliteTimer > 0f) return;
            eliteTimer = Capstones.SwarmEliteEvery;
            if (kit != null && kit.PromoteCarrier())
            {
                DamagePopups.Spawn(player.Position + Vector3.up * 2.4f, "ELITE!", new Color(1f, 0.75f, 0.3f), 1f);
            }
        }
    }
}
