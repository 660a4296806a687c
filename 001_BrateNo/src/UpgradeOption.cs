using UnityEngine;

namespace BrateNo
{
    /// <summary>One pickable card on the level-up screen: the talent's label, a description, a rarity
    /// and the closure that applies it.</summary>
    public class UpgradeOption
    {
        public string Title;
        public string Description;
        public Rarity Rarity;
        /// <summary>
        /// Apply is invoked when the card is picked. It may be null for cards that do nothing on
        /// pick.
        /// </summary>
        public System.Action Apply;

        /// <summary>Talent kind tag shown on the chip.</summary>
        public string Label;

        /// <summary>Optional accent for the chip's kind badge.</summary>
        public Color? LabelColor;

        /// <summary>True for the opening character-choice cards.</summary>
        public bool Character;

        /// <summary>True for the transformation cards.</summary>
        public bool Transformation;

        /// <summary>What this adds to the build, when it is known.</summary>
        public BuildLedger.Hypothesis Adds;

        /// <summary>
        /// Advances and Completes stay null unless the card advances or completes a recipe.
        /// </summary>
        public Recipe Advances;

        public Recipe Completes;

        /// <summary>What picking the card does, in build-space.</summary>
        public string Key;

        /// <summary>The numeric boon this card renders, when it is one.</summary>
        public StatType? Boon;

        /// <summary>
        /// Breakpoint stays 0 unless a caller sets it.
        /// </summary>
        public int Breakpoint;

        public bool Bonus;
    }
}
