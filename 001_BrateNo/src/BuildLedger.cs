using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The player's current equipment reduced to the tags recipes speak, kept up to date by events. <see cref="ActiveWith"/> answers which active recipe carries a given capstone.
    /// </summary>
    public class BuildLedger : MonoBehaviour
    {
        public static BuildLedger Instance { get; private set; }

        /// <summary>Fires after Version has been bumped.</summary>
        public event Action Changed;

        /// <summary>Fires with the recipe and whether it just came on (true) or just went off (false). Fires before <see cref="Changed"/>.</summary>
        public event Action<Recipe, bool> RecipeChanged;

        private Player player;
        private CharacterKit kit;
        /// <summary>
        /// Both arrays are indexed by the byte value of a BuildTag; scratch is used only for
        /// what-if tallies so counts keeps the real state.
        /// </summary>
        private readonly int[] counts = new int[TagTable.Count];
        private readonly int[] scratch = new int[TagTable.Count];
        private readonly List<Recipe> recipes = new List<Recipe>();
        /// <summary>
        /// Kept parallel to recipes and metNow: the same index refers to the same recipe.
        /// </summary>
        private readonly List<int[]> thresholds = new List<int[]>();
        private readonly List<int> metNow = new List<int>();
        private readonly List<Recipe> active = new List<Recipe>();
        private readonly List<string> relaxed = new List<string>();
        private int capstones;
        private List<KeptCell> cells = new List<KeptCell>();
        private BuildTag[] kitTags = Array.Empty<BuildTag>();
        private string character = "";
        private bool started;

        public IReadOnlyList<Recipe> Active => active;
        public IReadOnlyList<Recipe> Recipes => recipes;
        public IReadOnlyList<string> Relaxed => relaxed;
        public string Character => character;

        /// <summary>Bumped on every recompute and on <see cref="Touch"/>.</summary>
        public int Version { get; private set; }

        public int Count(BuildTag t) => counts[(byte)t];

        /// <summary>Met() for a recipe as of the last recompute.</summary>
        public int MetCount(int recipe) => metNow[recipe];

        /// <summary>
        /// Bit n is set for capstone value n; Forced bits count as held even with no active recipe.
        /// </summary>
        public bool Has(Capstone c) => ((capstones | Forced) & (1 << (byte)c)) != 0;

        /// <summary>Capstones asserted without the recipe being met.</summary>
        public int Forced { get; set; }

        /// <summary>The active recipe whose capstone is <paramref name="c"/>, or null.</summary>
        public Recipe ActiveWith(Capstone c)
        {
            foreach (var r in active)
                if (r.Has(c)) return r;
            return null;
        }

        private void Awake()
        {
            Instance = this;
            player = GetComponent<Player>();
            // Event subscriptions happen in Start.
        }

        private void OnDestroy()
        {
            // Shared static state is cleared only by the current instance, so a replaced ledger
            // doesn't wipe its successor's.
            if (Instance == this)
            {
                Instance = null;
                Attunement.Refresh(null);
                SharedPairs.Refresh(null);
                WeaponMods.Reset();
                WeaponMods.ResetDynamic();
            }
            if (player != null)
            {
                if (player.Weapons != null) player.Weapons.Changed -= Recompute;
                if (player.Stats != null) player.Stats.SigilTaken -= OnSigil;
            }
            if (kit != null) kit.PerkAdded -= OnPerk;
        }

        private void Start()
        {
            kit = player.Kit;
            character = kit != null && kit.Definition != null ? kit.Definition.Id : "";
            // A character with no kit entry gets no kit tags rather than a null array.
            if (!TagTable.Kit.TryGetValue(character, out kitTags)) kitTags = Array.Empty<BuildTag>();
            cells = TagTable.CellsOf(character);
            foreach (var r in BrateNo.Recipes.All)
                if (r.Character == null || r.Character == character) AddRecipe(r);
            player.Weapons.Changed += Recompute;
            player.Stats.SigilTaken += OnSigil;
            if (kit != null) kit.PerkAdded += OnPerk;
            // Recompute does nothing until this flag is set, so an early event cannot run before
            // recipes and subscriptions exist.
            started = true;
            Recompute();
        }

        private void AddRecipe(Recipe r)
        {
            int[] th = new int[r.Tags.Length];
            for (int i = 0; i < r.Tags.Length; i++)
            {
                var (tag, n) = r.Tags[i];
                int reach = Reachable(tag);
                // Thresholds are clamped to what can be reached, so a recipe whose tag can never
                // hit its stated count can still come on.
                th[i] = Math.Min(n, reach);
                if (reach < n)
                {
                    relaxed.Add($"{r.Name}: {TagTable.Name(tag)} ≥ {n} → ≥ {th[i]}");
                    // Reachable of zero means the clamp drops the threshold to zero, so that
                    // requirement counts as met from the start.
                    if (reach == 0)
                        Debug.LogWarning($"[Build] Recipe {r.Id} needs {TagTable.Name(tag)} but nothing on {character} supplies it.");
                }
            }
            recipes.Add(r);
            thresholds.Add(th);
            metNow.Add(0);
        }

        /// <summary>A threshold that nothing the character can do reaches is clamped to what does. Counted off the kit, the top weapon level and the kept cells.</summary>
        private int Reachable(BuildTag tag)
        {
            // The kit contributes at most one of each tag.
            int r = System.Array.IndexOf(kitTags, tag) >= 0 ? 1 : 0;
            if (tag == BuildTag.Fire || tag == BuildTag.Shock || tag == BuildTag.Holy || tag == BuildTag.Steel)
            {
                // Only the four element tags come from weapons: the tag count at level 8 plus one
                // per kept cell of that element.
                r += TagTable.WeaponTagCount(8);
                foreach (var c in cells) if (TagTable.Of(c.Weapon) == tag) r++;
            }
            return r;
        }

        private void OnPerk(string id) => Recompute();

        private void OnSigil(StatType _) => Recompute();

        public void Recompute()
        {
            if (!started) return;
            Attunement.Refresh(player);   // abilities first, before any Changed listener runs
            var no = default(Hypothesis);
            Tally(counts, in no);
            capstones = 0;
            for (int i = 0; i < recipes.Count; i++)
            {
                var r = recipes[i];
                int met = Met(i, counts, in no);
                metNow[i] = met;
                // The count of met parts must reach RequirementCount; recipes need not meet every
                // part.
                bool on = met >= r.RequirementCount;
                bool was = active.Contains(r);
                if (on)
                {
                    capstones |= 1 << (byte)r.Template;
                    // A zero second template means none, so capstone zero can only come from
                    // Template.
                    if (r.Template2 != 0) capstones |= 1 << (byte)r.Template2;
                }
                if (on != was)
                {
                    if (on) active.Add(r); else active.Remove(r);
                    Debug.Log($"[Build] Recipe {(on ? "ON" : "off")}: {r.Name} ({r.Id}) -> {r.Template}{(r.Template2 != 0 ? "+" + r.Template2 : "")}");
                    // Without BuildMoments the build is announced with a plain popup.
                    if (on && BuildMoments.Instance == null)
                        DamagePopups.Spawn(transform.position + Vector3.up * 2.6f, "BUILD: " + r.Name.ToUpperInvariant(),
                                           new Color(1f, 0.85f, 0.35f), 1.5f);
                    // Fires only on a change, in recipe order, before the single Changed for the
                    // whole pass.
                    RecipeChanged?.Invoke(r, on);
                }
            }
            // Before Version bumps: pairs refreshed, mods reset and re-applied.
            SharedPairs.Refresh(player);
            WeaponMods.Reset();
            SharedPairs.ApplyMods();
            Version++;
            Changed?.Invoke();
        }

        /// <summary>Bumps Version without recomputing.</summary>
        public void Touch() => Version++;

        public struct Hypothesis
        {
            /// <summary>A weapon the player does not hold but has somewhere to put.</summary>
            public Type NewWeapon;
            /// <summary>A weapon on the ladder, counted one level up.</summary>
            public Type LevelWeapon;
            /// <summary>A perk held one rank higher than it is.</summary>
            public string Perk;
            /// <summary>A speed pickup the player does not have but now could.</summary>
            public StatType Sigil;
            public bool HasSigil;
        }

        private void Tally(int[] into, in Hypothesis h)
        {
            Array.Clear(into, 0, into.Length);
            // The kit's own tags, then each elemental weapon by level.
            foreach (var c in kitTags) into[(byte)c]++;
            foreach (var w in player.Weapons.Weapons)
            {
                // Signature weapons add no tags.
                if (w.Signature) continue;
                var e = TagTable.ElementOf(w.GetType());
                if (e != 0)
                    into[(byte)TagTable.Of(e)] += TagTable.WeaponTagCount(w.Level + (h.LevelWeapon == w.GetType() && !w.IsMaxLevel ? 1 : 0));
            }
            if (h.NewWeapon != null)
            {
                var e = TagTable.ElementOf(h.NewWeapon);
                if (e != 0)
                    into[(byte)TagTable.Of(e)] += TagTable.WeaponTagCount(1);
            }
            // One per kept cell whose perk is held and whose requirement holds.
            foreach (var c in cells)
                if (Rank(c.Perk, in h) > 0 && Holds(c.Requires, in h)) into[(byte)TagTable.Of(c.Weapon)]++;
        }

        private int Met(int i, int[] tagCounts, in Hypothesis h)
        {
            var r = recipes[i];
            var th = thresholds[i];
            int n = 0;
            for (int t = 0; t < th.Length; t++) if (tagCounts[(byte)r.Tags[t].Item1] >= th[t]) n++;
            int w = 0;
            foreach (var t in r.Weapons) if (Owns(t, in h)) w++;
            // Owned recipe weapons count for at most WeaponsNeeded parts, however many more are
            // held.
            n += Mathf.Min(w, r.WeaponsNeeded);
            foreach (var (id, need) in r.Perks) if (Rank(id, in h) >= need) n++;
            foreach (var (s, need) in r.Sigils)
                if (player.Stats.SigilCount(s) + (h.HasSigil && h.Sigil == s ? 1 : 0) >= need) n++;
            return n;
        }

        private bool Owns(Type weapon, in Hypothesis h) =>
            player.Weapons.Get(weapon) != null || h.NewWeapon == weapon;

        private int Rank(string perk, in Hypothesis h) =>
            (kit != null ? kit.Rank(perk) : 0) + (h.Perk == perk ? 1 : 0);

        /// <summary>Whether the kept cell's requirement is met as things stand.</summary>
        public bool Holds(CellRequirement req) { var no = default(Hypothesis); return Holds(req, in no); }

        private bool Holds(CellRequirement req, in Hypothesis h) => req switch
        {
            CellRequirement.YankSource => kit is RopeBoyKit,
            CellRequirement.CritChance => player.Stats.Get(StatType.CritChance) > 0f,
            CellRequirement.SpinningBlades => Owns(typeof(OrbitWeapon), in h),
            CellRequirement.FoodDrops => kit is LunchLadyKit,
            CellRequirement.FireBolt => Owns(typeof(MagicBoltWeapon), in h),
            CellRequirement.Shock => Owns(typeof(LightningWeapon), in h),
            _ => true,
        };

        /// <summary>The closest unmet recipe that <paramref name="h"/> would advance, or null.</summary>
        public Recipe Advances(in Hypothesis h) => Closest(in h, out _);

        /// <summary>The recipe <paramref name="h"/> would complete, or null.</summary>
        public Recipe Completes(in Hypothesis h)
        {
            var r = Closest(in h, out int left);
            // Zero parts left means the hypothesis would switch the recipe on.
            return left == 0 ? r : null;
        }

        private Recipe Closest(in Hypothesis h, out int bestLeft)
        {
            bestLeft = int.MaxValue;
            if (!started) return null;
            Tally(scratch, in h);
            Recipe best = null;
            for (int i = 0; i < recipes.Count; i++)
            {
                var r = recipes[i];
                int was = metNow[i];
                // Recipes already on and hypotheses that don't raise the met count are skipped.
                if (was >= r.RequirementCount) continue;
                int now = Met(i, scratch, in h);
                if (now <= was) continue;
                int left = r.RequirementCount - now;
                // Strict less-than keeps the earliest recipe on ties.
                if (left < bestLeft) { best = r; bestLeft = left; }
            }
            return best;
        }

        /// <summary>True for a perk this character cannot make use of while the matching cell requirement does not hold.</summary>
        public bool IsDeadCard(string perk)
        {
            foreach (var (ch, p, req) in TagTable.DeadWithout)
                if (ch == character && p == perk && !Holds(req)) return true;
            return false;
        }
    }
}
