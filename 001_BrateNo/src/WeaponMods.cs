using UnityEngine;

namespace BrateNo
{
    // Per-element modifier tables. The config values and a dynamic sheet
    // combine into the effective value for each element. Every value defaults
    // to 1/neutral, so nothing changes until a value is tweaked.
    public static class WeaponMods
    {
        private const int N = 5;
        private static readonly float[] damage, cooldown, radius, speed, hitInterval;
        private static readonly int[] count, pierce;
        // Dynamic mods: a second sheet that multiplies the config value (count
        // and pierce are added instead). ResetDynamic clears it without touching
        // the config values.
        private static readonly float[] dynDamage, dynCooldown, dynRadius, dynSpeed, dynHitInterval;
        private static readonly int[] dynCount, dynPierce;
        private static readonly bool[] silenced;
        // per-element homing flag
        private static readonly bool[] homing;
        // Unity RETAINS static field values across PLAY sessions, so every
        // table and flag is reset at each session start.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Reset restores the config sheet and ResetDynamic the dynamic sheet and flags, so a
            // new session starts with every effective value at 1 or 0.
            Reset();
            ResetDynamic();
        }

        /// <summary>
        /// Allocation must come before the first Reset, because the reset loops write into these
        /// arrays.
        /// </summary>
        static WeaponMods()
        {
            damage = new float[N]; cooldown = new float[N]; radius = new float[N];
            speed = new float[N]; hitInterval = new float[N];
            count = new int[N]; pierce = new int[N];
            dynDamage = new float[N]; dynCooldown = new float[N]; dynRadius = new float[N];
            dynSpeed = new float[N]; dynHitInterval = new float[N];
            dynCount = new int[N]; dynPierce = new int[N];
            silenced = new bool[N];
            homing = new bool[N];
            Reset();
            ResetDynamic();
        }

        /// <summary>
        /// The effective value is config times dynamic: a config of 1.2 and a dynamic of 0.5 give
        /// 0.6. Casting the element indexes the arrays, so any Element value of 5 or more, or below
        /// 0, throws.
        /// </summary>
        public static float Damage(Element e) { return damage[(int)e] * dynDamage[(int)e]; }
        public static float Cooldown(Element e) { return cooldown[(int)e] * dynCooldown[(int)e]; }
        public static float Radius(Element e) { return radius[(int)e] * dynRadius[(int)e]; }
        public static float Speed(Element e) { return speed[(int)e] * dynSpeed[(int)e]; }
        public static float HitInterval(Element e) { return hitInterval[(int)e] * dynHitInterval[(int)e]; }
        // count ADDS (config + dynamic); pierce too.
        public static int Count(Element e) { return count[(int)e] + dynCount[(int)e]; }
        public static int Pierce(Element e) { return pierce[(int)e] + dynPierce[(int)e]; }
        public static bool IsSilenced(Element e) { return silenced[(int)e]; }

        /// <summary>True while the element is set to homing.</summary>
        public static bool IsHoming(Element e) { return homing[(int)e]; }

        public static void Reset()
        {
            for (int i = 0; i < N; i++)
            {
                // One is the neutral value for a multiplier, so untouched elements scale by
                // exactly 1.
                damage[i] = cooldown[i] = radius[i] = speed[i] = hitInterval[i] = 1f;
                // Zero is the neutral value for an addend; count and pierce are plain sums, so
                // negatives can push them below zero.
                count[i] = pierce[i] = 0;
            }
        }

        // Clears the dynamic sheet along with the silenced and homing flags.
        public static void ResetDynamic()
        {
            for (int i = 0; i < N; i++)
            {
                dynDamage[i] = dynCooldown[i] = dynRadius[i] = dynSpeed[i] = dynHitInterval[i] = 1f;
                dynCount[i] = dynPierce[i] = 0;
                silenced[i] = homing[i] = false;
            }
        }

        // Multipliers STACK: each call multiplies what's there.
        public static void MulDamage(Element e, float k) { damage[(int)e] *= k; }
        /// <summary>
        /// Calls compound: multiplying by 0.9 twice leaves 0.81, not 0.8. A factor of 0 pins the
        /// value at 0 until the next Reset.
        /// </summary>
        public static void MulCooldown(Element e, float k) { cooldown[(int)e] *= k; }
        public static void MulRadius(Element e, float k) { radius[(int)e] *= k; }
        public static void MulSpeed(Element e, float k) { speed[(int)e] *= k; }
        public static void MulHitInterval(Element e, float k) { hitInterval[(int)e] *= k; }
        public static void AddCount(Element e, int n) { count[(int)e] += n; }
        public static void AddPierce(Element e, int n) { pierce[(int)e] += n; }
        /// <summary>
        /// These write only the dynamic sheet, so ResetDynamic undoes them while the config tweaks
        /// stay.
        /// </summary>
        public static void MulDynamicDamage(Element e, float k) { dynDamage[(int)e] *= k; }
        public static void MulDynamicCooldown(Element e, float k) { dynCooldown[(int)e] *= k; }
        public static void MulDynamicRadius(Element e, float k) { dynRadius[(int)e] *= k; }
        public static void MulDynamicSpeed(Element e, float k) { dynSpeed[(int)e] *= k; }
        public static void MulDynamicHitInterval(Element e, float k) { dynHitInterval[(int)e] *= k; }
        public static void AddDynamicCount(Element e, int n) { dynCount[(int)e] += n; }
        public static void AddDynamicPierce(Element e, int n) { dynPierce[(int)e] += n; }
        // The silenced flag stays set until ResetDynamic.
        public static void Silence(Element e) { silenced[(int)e] = true; }
        /// <summary>
        /// Like Silence, homing is set here and cleared only by ResetDynamic.
        /// </summary>
        public static void Home(Element e) { homing[(int)e] = true; }
    }
}
