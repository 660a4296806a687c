/*
 * Tracks one player's fusions and cells from the catalog, stages them from weapon levels and perk
 * ranks, and forwards weapon, kill and per-frame events to the ones in play. Start loads the
 * catalog, reads the weapons, binds each entry, subscribes to the ledger and kill events, and then
 * runs Refresh. Refresh runs again on every ledger change; it recomputes each stage, rebuilds the
 * active list, and rebuilds modifiers from a reset state. A depth counter stops fire and hit
 * events raised during a dispatch from being dispatched again. The static queries fold their
 * answer over the active list through Instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Fusions and perk-weapon cells for the character in play, on one player. It re-reads the
    /// build whenever the build ledger reports a change, so a card that grants a weapon or a
    /// fusion part is picked up immediately.
    ///
    /// The weapons are read straight from <see cref="WeaponInventory"/>; the host adds
    /// nothing, so with no fusion held the game is exactly what it was.
    /// </summary>
    public class FusionHost : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here. With no instance,
        /// the static queries return neutral results.
        /// </summary>
        public static FusionHost Instance { get; private set; }
        public Player Player { get; private set; }
        public CharacterKit Kit { get; private set; }
        public MagicBoltWeapon Bolt { get; private set; }
        public LightningWeapon Zap { get; private set; }
        public AuraWeapon Aura { get; private set; }
        public OrbitWeapon Blades { get; private set; }
        public Weapon Signature { get; private set; }
        public IReadOnlyList<Interaction> All => all;

        /// <summary>
        /// Work that shared weapon code schedules to run after the current step of the game,
        /// so an explosion or a bounce can call back into a fusion's bookkeeping without
        /// re-entering its own update. Discarded if no <see cref="FusionHost"/> exists.
        /// </summary>
        public static void Defer(System.Action act)
        {
            // Queued actions run in the next LateUpdate.
            var h = Instance;
            if (h != null && act != null)
                h.deferred.Add(act);
        }

        /// <summary>
        /// Holds every catalog entry, including those at stage 0. Active is rebuilt by each Refresh
        /// and keeps only entries whose stage is above 0, in catalog order.
        /// </summary>
        readonly List<Interaction> all = new List<Interaction>();
        readonly List<Interaction> active = new List<Interaction>();
        /// <summary>
        /// Weapons whose Fired and Hit are already subscribed. Because Add returns false for a
        /// repeat, repeated ReadWeapons calls never subscribe the same weapon twice.
        /// </summary>
        readonly HashSet<Weapon> hooked = new HashSet<Weapon>();
        BuildLedger ledger;
        System.Action<Weapon> onFired;
        System.Action<Weapon, Enemy, float, bool> onHit;
        System.Action<Enemy> onKill;
        /// <summary>
        /// Nesting counter for dispatch. While it is above 0, OnFired and OnHit drop incoming
        /// events.
        /// </summary>
        int depth;
        readonly List<System.Action> deferred = new List<System.Action>();
        /// <summary>
        /// Snapshot of the deferred actions. Anything deferred while these run goes into deferred
        /// and waits for the next frame, instead of changing the list being walked.
        /// </summary>
        readonly List<System.Action> running = new List<System.Action>();

        void Awake()
        {
            Instance = this;
            Player = GetComponent<Player>();
            // The same delegate instances are used for += here and for -= in OnDestroy.
            onFired = OnFired;
            onHit = OnHit;
            onKill = OnKill;
        }

        void Start()
        {
            Kit = Player.Kit;
            ledger = GetComponent<BuildLedger>();
            // With no kit or no definition, the id matches no catalog case.
            string ch = Kit != null && Kit.Definition != null ? Kit.Definition.Id : "";
            all.AddRange(FusionCatalog.Create(ch));
            ReadWeapons();
            // Bind runs after ReadWeapons, so the weapon properties are already filled when each
            // entry is bound.
            foreach (var f in all) f.Bind(this);
            if (ledger != null) ledger.Changed += Refresh;
            Enemy.Killed += onKill;
            // The first Refresh stages everything from the starting build.
            Refresh();
        }

        void OnDestroy()
        {
            Enemy.Killed -= onKill;
            if (ledger != null) ledger.Changed -= Refresh;
            foreach (var w in hooked)
                if (w != null) { w.Fired -= onFired; w.Hit -= onHit; }
            foreach (var f in all)
                f.OnUnbind();
            if (Instance == this) Instance = null;
            WeaponMods.ResetDynamic();
        }

        // ---- weapons -----------------------------------------------------------------

        void ReadWeapons()
        {
            var inv = Player.Weapons;
            Bolt = inv.Get(typeof(MagicBoltWeapon)) as MagicBoltWeapon;
            Zap = inv.Get(typeof(LightningWeapon)) as LightningWeapon;
            Aura = inv.Get(typeof(AuraWeapon)) as AuraWeapon;
            Blades = inv.Get(typeof(OrbitWeapon)) as OrbitWeapon;
            // Cleared so that a signature weapon which is no longer held is dropped. The first
            // weapon flagged Signature wins.
            Signature = null;
            foreach (var w in inv.Weapons)
            {
                if (w.Signature && Signature == null) Signature = w;
                if (hooked.Add(w))
                {
                    w.Fired += onFired;
                    w.Hit += onHit;
                }
            }
        }

        // ---- the build ---------------------------------------------------------------

        void Refresh()
        {
            ReadWeapons();
            var inv = Player.Weapons;
            // Signature level, or 0 with no signature weapon.
            int sig = Signature != null ? Signature.Level : 0;
            active.Clear();
            foreach (var i in all)
            {
                int s = 0;
                var w = inv.Get(i.SharedWeapon);
                if (i is Fusion f)
                {
                    if (w != null)
                    {
                        s = 1;
                        // Examples: weapon level 5 with signature 3 gives stage 2, level 8 with
                        // signature 4 gives 3, and level 8 with signature 2 gives 2. No shared
                        // weapon means stage 0, and MaxStage caps the result.
                        if (w.Level >= 4 || sig >= 4) s = 2;
                        if (w.Level >= 8 && sig >= 4) s = 3;
                    }
                    s = Mathf.Min(s, f.MaxStage);
                }
                else if (i is PerkCell c && Kit != null)
                {
                    // A cell's stage equals its perk rank, but only when the shared weapon is held
                    // and the ledger holds the requirement. With no ledger, the requirement is
                    // skipped.
                    int rank = Kit.Rank(c.Perk);
                    if (rank > 0 && w != null)
                    {
                        if (ledger == null || ledger.Holds(c.Requires))
                            s = rank;
                    }
                }
                // Only an actual change logs and calls OnStageChanged.
                if (s != i.Stage)
                {
                    int was = i.Stage;
                    i.Stage = s;
                    Debug.Log($"[Build] {(i is Fusion ? "Fusion" : "Cell")} {i.Name} ({i.Id}): stage {was} -> {s}");
                    // The popup and comic moment appear only when a fusion rises, never for cells
                    // or drops.
                    if (s > was && i is Fusion f2)
                    {
                        var at = Player.Position + Vector3.up * 3.2f;
                        DamagePopups.Spawn(at, i.Name.ToUpperInvariant() + " " + Roman(s), new Color(1f, 0.7f, 0.95f), 1.3f);
                        ComicMoments.Fusion(i.Name, s, f2.MaxStage);
                    }
                    i.OnStageChanged(s);
                }
                if (i.Stage > 0) active.Add(i);
            }
            // Every shared modifier is reset before the active entries reapply theirs, so each
            // Refresh builds them from scratch instead of stacking onto the last one.
            if (Kit != null) Kit.ResetFusionMods();
            ResetSharedLooks();
            StatusReactions.ResetMods();
            foreach (var i in active) i.ApplyMods();
        }

        void ResetSharedLooks()
        {
            if (Bolt != null) { Bolt.TintOverride = null; Bolt.WingsOverride = false; }
            if (Zap != null) Zap.TintOverride = null;
            if (Aura != null) { Aura.TintOverride = null; Aura.StyleOverride = AuraStyle.Sigil; }
            if (Blades != null) { Blades.SkinOverride = BladeSkin.Blade; Blades.SkinTier = 0; }
        }

        /// <summary>
        /// Any stage other than 1 or 2 shows as "III".
        /// </summary>
        static string Roman(int s) => s == 1 ? "I" : s == 2 ? "II" : "III";

        // ---- per-frame + events ------------------------------------------------------

        void Update()
        {
            var gm = GameManager.Instance;
            // Nothing ticks outside play or while the frame delta is 0.
            if (gm == null || !gm.IsPlaying) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            // Dynamic modifiers are cleared before the ticks, so each frame starts without last
            // frame's values.
            WeaponMods.ResetDynamic();
            // Raised during the ticks, so any fire or hit a tick causes is ignored by OnFired and
            // OnHit.
            ++depth;
            using (AttackFx.Begin())
            {
                try
                {
                    for (int i = 0; i < active.Count; i++)
                        active[i].OnTick(dt);
                }
                finally { --depth; }
            }
        }

        void LateUpdate()
        {
            if (deferred.Count == 0) return;
            running.AddRange(deferred);
            deferred.Clear();
            using (AttackFx.Begin())
            {
                foreach (var a in running)
                {
                    // Each action is isolated: an exception is logged and the remaining actions
                    // still run.
                    try { a(); }
                    catch (System.Exception e) { Debug.LogException(e); }
                }
            }
            running.Clear();
        }

        void OnFired(Weapon w)
        {
            // Drops a fire event raised from inside another dispatch.
            if (depth > 0) return;
            ++depth;
            using (AttackFx.Begin())
            {
                try
                {
                    for (int i = 0; i < active.Count; i++)
                        active[i].OnWeaponFire(w);
                }
                finally { --depth; }
            }
        }

        void OnHit(Weapon w, Enemy e, float damage, bool crit)
        {
            if (depth > 0) return;        // no chaining off a chain or an explosion
            ++depth;
            using (AttackFx.Begin())
            {
                try
                {
                    for (int i = 0; i < active.Count; i++)
                        active[i].OnWeaponHit(w, e, damage, crit);
                }
                finally { --depth; }
            }
        }

        void OnKill(Enemy e)
        {
            // No depth check here, so kills are dispatched even during another dispatch. Raising
            // depth still blocks the fire and hit events that kill handlers cause.
            ++depth;
            using (AttackFx.Begin())
            {
                try
                {
                    for (int i = 0; i < active.Count; i++)
                        active[i].OnKill(e);
                }
                finally { --depth; }
            }
        }

        // ---- shared interactions -----------------------------------------------------

        /// <summary>Damage multiplier from whichever fusions are active.</summary>
        public static float SharedHitScale(Element element, Enemy e)
        {
            var h = Instance;
            if (h == null || h.active.Count == 0) return 1f;
            // The scales multiply: for example, 1.5 and 1.2 give 1.8. No active entries gives 1.
            float s = 1f;
            for (int i = 0; i < h.active.Count; i++)
                s *= h.active[i].SharedHitScale(element, e);
            return s;
        }

        public static Enemy StrikeTarget(List<Enemy> inRange)
        {
            var h = Instance;
            if (h == null) return null;
            // The first active entry, in list order, that returns a live target decides.
            for (int i = 0; i < h.active.Count; i++)
            {
                var t = h.active[i].PickStrikeTarget(inRange);
                if (t != null && t.IsAlive) return t;
            }
            return null;
        }

        public static bool DivertStrike(Vector3 center, float range, out Vector3 at)
        {
            // The first active entry that diverts sets at and ends the search; otherwise at keeps
            // its default.
            at = default;
            var h = Instance;
            if (h == null) return false;
            for (int i = 0; i < h.active.Count; i++)
                if (h.active[i].DivertStrike(center, range, out at))
                    return true;
            return false;
        }

        public static void SortBoltTargets(List<Enemy> targets)
        {
            var h = Instance;
            if (h == null) return;
            // Every active entry sorts in turn, and each one works on the previous entry's order.
            for (int i = 0; i < h.active.Count; i++)
                h.active[i].SortBoltTargets(targets);
        }

        /// <summary>Current stage of a fusion or cell, 0 if not held.</summary>
        public static int StageOf(string id)
        {
            var h = Instance;
            if (h == null) return 0;
            // A linear scan over all entries, active or not, that returns the first Id that
            // matches.
            foreach (var i in h.all)
                if (i.Id == id) return i.Stage;
            return 0;
        }

        public string Describe()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var i in all)
                if (i.Stage > 0)
                    sb.Append(sb.Length > 0 ? ", " : "").Append(i.Name).Append(i is Fusion ? " " + Roman(i.Stage) : "");
            // For example, "Fusions: Name II, Cell". Cells get no numeral, and with nothing held
            // the result is "".
            return sb.Length > 0 ? "Fusions: " + sb : "";
        }
    }
}
