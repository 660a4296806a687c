/*
 * Tracks the player's level and XP. Add scales incoming XP by the XpGain stat, adds it to Current,
 * and spends it level by level against RequiredAt. Each level gained raises LevelledUp and queues
 * an upgrade. RequiredAt builds the cost from a power curve, an early discount, a late steepening
 * and a flat opening extra, rounded to a whole number of at least 1. SetLevel jumps straight to a
 * level and clears progress.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    [RequireComponent(typeof(PlayerStats))]
    public class PlayerExperience : MonoBehaviour
    {
        [Tooltip("XP needed for level 2.")]
        public float baseRequirement = 6f;
        [Tooltip("Requirement grows by this * (level-1)^exponent.")]
        public float growth = 7.5f;
        public float exponent = 1.5f;

        [Tooltip("Level 2 costs this fraction of the curve, rising evenly to the full curve at fullCostLevel. 1 = no discount (before 2026-10-20).")]
        [Range(0.1f, 1f)] public float earlyDiscount = 0.45f;
        public int fullCostLevel = 30;

        [Tooltip("Past fullCostLevel the requirement is ×((level-1)/(fullCostLevel-1))^lateSteepen: 0.3 takes the exponent from 1.5 to 1.8 there. 0 = off (before 2026-10-20).")]
        public float lateSteepen = 0.3f;

        [Tooltip("Flat XP added to the level 2 cost, shrinking evenly to nothing by openingLevels. 0 = off (before 2026-10-20).")]
        public float openingExtra = 4f;
        public int openingLevels = 4;

        public int Level { get; private set; } = 1;
        public float Current { get; private set; }
        public float Required => RequiredAt(Level);
        public float Progress => Current / Required;
        /// <summary>XP gained in the latest burst: gains less than 1.2 s apart add up.</summary>
        public float RecentGain { get; private set; }
        /// <summary>When the last XP was added.</summary>
        public float LastGainTime { get; private set; } = -100f;

        /// <summary>XP needed to level up from the given level.</summary>
        public float RequiredAt(int level)
        {
            // lv counts levels past 1, so level 1 gives lv 0; span guards against fullCostLevel of
            // 1 or less. Worked for level 1: discount 0.45, extra 4, curve 6, so 6 × 0.45 + 4 =
            // 6.7, rounded to 7.
            float lv = Mathf.Max(0, level - 1);
            float span = Mathf.Max(1f, fullCostLevel - 1);
            float discount = Mathf.Lerp(earlyDiscount, 1f, lv / span);
            // Mathf.Lerp clamps, so past span the discount stays at 1 and only this power raises
            // it.
            if (lv > span) discount *= Mathf.Pow(lv / span, lateSteepen);
            float extra = openingExtra * Mathf.Max(0f, 1f - lv / Mathf.Max(1, openingLevels));
            return Mathf.Max(1f, Mathf.Round((baseRequirement + growth * Mathf.Pow(lv, exponent)) * discount + extra));
        }

        public event Action<int> LevelledUp;

        PlayerStats stats;

        void Awake() => stats = GetComponent<PlayerStats>();

        public void Add(float amount)
        {
            float gained = amount * stats.Get(StatType.XpGain);
            // gains less than 1.2 s apart count as one burst
            RecentGain = Time.time - LastGainTime < 1.2f ? RecentGain + gained : gained;
            LastGainTime = Time.time;
            Current += gained;
            int startLevel = Level;
            // Required is read again on each pass with the new Level, so one large gain can cross
            // several levels. The floor of 1 in RequiredAt keeps the loop finite.
            while (Current >= Required)
            {
                Current -= Required;
                Level++;
                LevelledUp?.Invoke(Level);
                if (GameManager.Instance != null)
                    GameManager.Instance.QueueUpgrade(0f, "LEVEL UP!", true);
            }
            // The pulse plays once per Add, however many levels were gained.
            if (Level > startLevel) LevelUpPulse.Play(Player.Instance);
        }

        /// <summary>Sets the level directly; progress toward the next level resets.</summary>
        public void SetLevel(int level) { Level = Mathf.Max(1, level); Current = 0f; RecentGain = 0f; LastGainTime = -100f; }
    }
}
