/*
 * Holds one card face as mutable public fields with no logic of its own, so whatever fills it in
 * and whatever draws it share one instance. Benefits keeps the per-line rows, and each row has its
 * own internal height slot next to the face-level ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// What one card says: the content a card layout draws, plus the
    /// measured heights of its title, body and footer.
    /// </summary>
    public sealed class CardFace
    {
        public CardLook Look;

        public CardKind Kind;
        public Rarity Rarity;
        public CardMilestone Milestone;
        public string Ribbon = null;
        public string Chip;
        public string Title;
        public string Badge;
        public Color Category;
        public string WeaponName;
        public string SignatureName = null;
        public string SpecialLabel;
        public string Special = null;
        public string Catch = null;
        /// <summary>
        /// Readonly fixes the list instance, not its contents: rows can be added or cleared, but
        /// the list itself is never replaced.
        /// </summary>
        public readonly List<Row> Benefits = new List<Row>();
        public int Have;
        public int Need = 0;
        public string Progress;
        public string Recipe;
        public bool Completes = false;
        public string Footer;
        public string ArtKey;

        /// <summary>
        /// Internal size slots that only code in this assembly can write; measuredFor starts at -1
        /// while the three heights start at 0.
        /// </summary>
        internal float titleH, bodyH, footH, measuredFor = -1f;

        public sealed class Row
        {
            public ComicIcon Icon;
            public string Text;
            public bool Big;
            internal float H;
        }
    }
}
