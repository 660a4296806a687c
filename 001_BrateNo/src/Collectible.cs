using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// One card in the collection — a character, one of their abilities, an item, or a deck card.
    /// </summary>
    public sealed class Collectible
	{
        public int Number;
        public string Key;
        public CardCategory Category;
        public string Name;
        public string Subtitle;
        public string Stats;
        public string Flavor;
        public Color Accent;
        public CharacterDefinition Hero;
        public EnemyModel Monster;
        /// <summary>
        /// Read alongside Monster, which being a field cannot say by itself whether it was set.
        /// </summary>
        public bool HasMonster;
        public int ItemId;
        public string ArtId;
        public string Initials;
	}
}
