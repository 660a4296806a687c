/*
 * Tracks breakable weak points on a boss in one of two modes. By default ResetParts parents three
 * marker transforms to rig bones and gives each 8% of max health. Route drains the current marker,
 * and breaking it stuns the boss, exposes the core for 3 s at 1.5× damage, refills that marker and
 * moves on to the next in turn. After UseScripted the bone markers are hidden and a fight supplies
 * its own parts through AddPart. Route then drains the picked part, re-aims at the nearest
 * standing part when it breaks, and scales damage by the multiplier set through Expose.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Breakable parts on a boss: three points rest on bones of the body, each with its own health, and breaking one stuns the boss and exposes the core for bonus damage. Scripted fights add their own named parts instead.
    public sealed class BossAnatomy : MonoBehaviour
    {
        public sealed class Part
        {
            public string name;
            public Vector3 point;
            public float health, maxHealth;
            public bool broken;
            /// <summary>
            /// Set once TakeBroken has handed this part out, so each break is reported a single
            /// time.
            /// </summary>
            internal bool reported;
        }

        /// <summary>
        /// Aim point when a scripted boss is exposed or has no part picked; UseScripted starts it
        /// at the boss's own position.
        /// </summary>
        public Vector3 Core { get; set; }

        public bool Scripted => scripted;

        // Where strikes aim: the picked part unless exposed, else the core; unscripted, the current anatomy point (or the body).
        public Vector3 Target => scripted
            ? (!Exposed && pick >= 0 ? custom[pick].point : Core)
            : (parts[selected] != null ? parts[selected].position : transform.position);
        /// <summary>
        /// Holds in both modes, whether the exposure came from a bone-mode break or from Expose.
        /// </summary>
        public bool Exposed => Time.time < exposedUntil;

        // Shown on the floating bars.
        public string State => scripted
            ? Status
            : (Time.time < exposedUntil ? "CORE EXPOSED — bonus damage" : "BREAK " + PartName.ToUpperInvariant());

        // The part's name in this body's vocabulary.
        string PartName => owner.Definition.model switch
        {
            EnemyModel.HollowSaint => "floating organ",
            EnemyModel.Mother => "root node",
            EnemyModel.Gatehound => "head",
            EnemyModel.Procession => "planted limb",
            EnemyModel.UnbornSky => "tendril",
            EnemyModel.Gaoler => "cage",
            _ => "tangled body",
        };

        /// <summary>
        /// Only the scripted parts; the three bone markers are not listed.
        /// </summary>
        public IReadOnlyList<Part> Parts => custom;
        public string Status { get; set; } = "";

        /// <summary>
        /// Bone-mode markers and their health, indexed together; selected says which one takes
        /// damage.
        /// </summary>
        readonly Transform[] parts = new Transform[3];
        readonly float[] health = new float[3];
        readonly List<Part> custom = new List<Part>();
        Enemy owner;
        /// <summary>
        /// pick indexes custom, and -1 means no part is targeted.
        /// </summary>
        int selected, pick = -1;
        float exposedUntil;
        /// <summary>
        /// Read only in scripted mode; bone-mode breaks always multiply by 1.5.
        /// </summary>
        float exposedMult = 1.5f;
        bool scripted;

        // The bone-name prefix parts prefer on each model, or none.
        static string PartBone(EnemyModel m) => m == EnemyModel.UnbornSky ? "Tentacle"
            : m == EnemyModel.Procession ? "Hand"
            : m == EnemyModel.HollowSaint ? "Organ"
            : null;

        // The solid bone closest to want on the rest pose, preferring bones named for the key and ones not yet taken.
        static int NearestBone(VoxelRig rig, string key, bool[] used, Vector3 want)
        {
            int best = 0;
            float bestScore = float.MaxValue;
            for (int i = 0; i < rig.Names.Length; i++)
            {
                if (!rig.Solid[i]) continue;
                float d = (rig.BindPoint(i, rig.Centres[i]) - want).sqrMagnitude;
                // The penalties set the order of choice: a used bone carries a penalty a hundred
                // times the name penalty, so fresh bones win by far. Among fresh bones a name
                // match wins unless squared distances differ by more than 1e6. Non-solid bones are
                // never picked; if none is solid the result is bone 0.
                if (key != null && !rig.Names[i].StartsWith(key, System.StringComparison.Ordinal)) d += 1e6f;
                if (used[i]) d += 1e8f;
                if (d < bestScore) { bestScore = d; best = i; }
            }
            return best;
        }

        // A revive or a fresh enemy starts closed on all three.
        public void ResetParts(Enemy enemy)
        {
            owner = enemy;
            selected = 0;
            exposedUntil = 0f;
            scripted = false;
            custom.Clear();
            pick = -1;
            Status = "";
            MonsterBody body = owner.Body;
            MonsterSpecies sp = body.Species;
            VoxelRig rig = sp.Rig;
            string key = PartBone(owner.Definition.model);
            var used = new bool[rig.Names.Length];
            // Wanted points sit in front of the body at 60% of its half height, spread sideways to
            // −0.8, 0 and +0.8 radius for i = 0, 1, 2. Each marks its bone used, so the three land
            // on different bones when the rig has at least three solid ones.
            for (int i = 0; i < parts.Length; i++)
            {
                // Markers are created once and reused across resets.
                if (parts[i] == null) parts[i] = new GameObject("Damageable anatomy").transform;
                int bone = NearestBone(rig, key, used, new Vector3((i - 1) * sp.Radius * 0.8f, sp.HalfHeight * 0.6f, sp.Radius * 0.6f));
                used[bone] = true;
                // Parented without keeping world position, then placed at the bone's centre, so
                // the marker follows the animated bone.
                parts[i].SetParent(body[bone], false);
                parts[i].localPosition = rig.Centres[bone];
                // Example: a 1000-health boss gets 80 per part.
                health[i] = owner.MaxHealth * 0.08f;
                parts[i].gameObject.SetActive(true);
            }
        }

        // Picks the standing part closest to from, or none once all are broken.
        public void AimFrom(Vector3 from)
        {
            float best = float.MaxValue;
            for (int i = 0; i < custom.Count; i++)
            {
                if (custom[i].broken) continue;
                float d = (custom[i].point - from).sqrMagnitude;
                if (d < best) { best = d; pick = i; }
            }
            // A best still at float.MaxValue means every part is broken.
            if (best == float.MaxValue) pick = -1;
        }

        /// <summary>
        /// Returns the damage to pass on, scaled while exposed. In bone mode the part's health
        /// drops alongside it, while the full amount is still returned.
        /// </summary>
        public float Route(float amount)
        {
            if (scripted) return RouteScripted(amount);
            if (Time.time < exposedUntil) return amount * 1.5f;

            health[selected] -= amount;
            // Overflow is not carried: a 100-point hit on an 80-point part breaks it, refills it
            // to 80 and moves selected to the next part, which takes nothing from this hit.
            if (health[selected] <= 0f)
            {
                owner.Stun(1.5f);
                exposedUntil = Time.time + 3f;
                health[selected] = owner.MaxHealth * 0.08f;
                // Cycles 0, 1, 2, 0, so broken parts come back in turn.
                selected = (selected + 1) % parts.Length;
            }
            return amount;
        }

        public void UseScripted()
        {
            scripted = true;
            custom.Clear();
            pick = -1;
            exposedUntil = 0f;
            Status = "";
            Core = transform.position;
            // Bone markers are hidden, not destroyed, so a later ResetParts can reuse and
            // reactivate them.
            foreach (Transform t in parts) if (t != null) t.gameObject.SetActive(false);
        }

        public Part AddPart(string name, Vector3 point, float hitPoints)
        {
            var part = new Part { name = name, point = point, health = hitPoints, maxHealth = hitPoints };
            custom.Add(part);
            // The first part added becomes the target until a break re-aims.
            if (pick < 0) pick = custom.Count - 1;
            return part;
        }

        public void ClearParts()
        {
            custom.Clear();
            pick = -1;
        }

        public int Standing
        {
            get
            {
                int n = 0;
                foreach (Part p in custom) if (!p.broken) n++;
                return n;
            }
        }

        public void Expose(float seconds, float mult)
        {
            exposedUntil = Time.time + seconds;
            exposedMult = mult;
        }

        /// <summary>
        /// Returns broken parts one at a time in list order, each only once, and null when none is
        /// waiting.
        /// </summary>
        public Part TakeBroken()
        {
            foreach (Part p in custom)
                if (p.broken && !p.reported) { p.reported = true; return p; }
            return null;
        }

        float RouteScripted(float amount)
        {
            if (Exposed) return amount * exposedMult;
            // With no part picked, damage passes through unchanged.
            if (pick < 0) return amount;
            Part p = custom[pick];
            p.health -= amount;
            if (p.health <= 0f)
            {
                p.broken = true;
                // Re-aims from the player's position, or from the broken part itself if there is
                // no player.
                AimFrom(Player.Instance != null ? Player.Instance.Position : p.point);
            }
            return amount;
        }
    }
}
