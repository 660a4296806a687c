/*
 * A plain data record for one card, holding its kind, text lines, tint and the element, skin,
 * hero, stat, bonus key, evolution count and level it carries.
 */
using UnityEngine;

namespace BrateNo
{
    public sealed class CardLook
    {
        public CardKind Kind;
        public string Chip, Title, Sub, Body;
        public Color Tint;
        public Element Element;
        public BladeSkin Skin;
        public CharacterDefinition Hero;
        public StatType Stat;
        public string BonusKey;       // an OutcomeBonuses key
        public int Evolve;            // evolutions done on it
        public int Level;
        public bool Strong;
    }
}
