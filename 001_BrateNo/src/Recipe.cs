using System;
using UnityEngine;

namespace BrateNo
{
	/// <summary>
	/// A combination recipe: the capstone that two combining templates
	/// produce, its identity and description, and the tags, weapons,
	/// perks and sigils that unlock it.
	/// </summary>
	public sealed class Recipe
	{
		/// <summary>Stable identity</summary>
		public string Id;

		/// <summary>Display name</summary>
		public string Name;

		/// <summary>The character form this capstone's effect reads as</summary>
		public string Character;

		/// <summary>The two combining templates</summary>
		public Capstone Template;
		public Capstone Template2;

		public Element Element;

		public StatusKind BloomStatus;

		/// <summary>Description of the effect</summary>
		public string Behavior;

		/// <summary>Description of the cost</summary>
		public string Cost;

		/// <summary>
		/// How many of <see cref="Weapons"/> have to match, where 0 means
		/// all of them
		/// </summary>
		public int MinWeapons;

		/// <summary>
		/// Zero or less means every weapon; a count above the list length is clamped to it, so 5 of
		/// 3 weapons needs 3.
		/// </summary>
		public int WeaponsNeeded => MinWeapons <= 0 ? Weapons.Length : Mathf.Min(MinWeapons, Weapons.Length);

		/// <summary>The full number of requirements</summary>
		public int RequirementCount => Tags.Length + WeaponsNeeded + Perks.Length + Sigils.Length;

		/// <summary>Matching inputs</summary>
		public (BuildTag tag, int minHits)[] Tags = Array.Empty<(BuildTag, int)>();
		/// <summary>
		/// Weapons are matched by their runtime type.
		/// </summary>
		public Type[] Weapons = Array.Empty<Type>();
		public (string id, int minTier)[] Perks = Array.Empty<(string, int)>();
		public (StatType sigil, int minCount)[] Sigils = Array.Empty<(StatType, int)>();

		/// <summary>Whether this capstone is one of the recipe's two templates</summary>
		public bool Has(Capstone c) => Template == c || Template2 == c;
	}
}
