/*
 * Holds a fixed table of equipment items and answers lookups against it. Each item has an id, a
 * rarity tier, display text, per-copy stacking text and an optional character restriction. Get
 * maps an id straight to an array slot, so the table's order is what makes lookups work. Each
 * definition decides whether a player's current kit may receive it. It also derives two display
 * colors: one spread by id, and one taken from the shared rarity color table.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Immutable description of one equipment item. All fields are readonly and set once by the
    /// constructor, so one instance can be handed out from the static table.
    /// </summary>
    public sealed class EquipmentDefinition
    {
        /// <summary>
        /// Must equal the item's position in EquipmentCatalog.All plus one, because
        /// EquipmentCatalog.Get indexes by id - 1 without searching.
        /// </summary>
        public readonly int Id;
        public readonly Rarity Tier;
        public readonly string Name;
        public readonly string Description;
        /// <summary>
        /// Player-facing text for what each additional copy adds; it is display text and is not
        /// parsed by this code.
        /// </summary>
        public readonly string Stacking;
        /// <summary>
        /// Comma-separated character ids with no spaces, matched exactly by Eligible. An empty
        /// string means any character may take the item.
        /// </summary>
        public readonly string Characters;
        /// <summary>
        /// In the table this is set to true only for entries 28 and 30 to 34.
        /// </summary>
        public readonly bool Bargain;
        /// <summary>
        /// Defaults to true and no table entry overrides it. A definition with Ready false is never
        /// eligible.
        /// </summary>
        public readonly bool Ready;
        /// <summary>
        /// The last three parameters are optional, so most table rows pass only the first five
        /// values and use named arguments for characters or bargain.
        /// </summary>
        public EquipmentDefinition(int id, Rarity tier, string name, string description, string stacking,
                                   string characters = "", bool bargain = false, bool ready = true)
        { Id = id; Tier = tier; Name = name; Description = description; Stacking = stacking; Characters = characters; Bargain = bargain; Ready = ready; }
        /// <summary>
        /// Returns false when the item is not ready, or when the player, kit or kit definition is
        /// missing, before the restriction is read. Otherwise an empty Characters lets everyone
        /// through. A restricted item re-splits the list on commas on every call and needs an exact
        /// element match with the kit definition id, so a list written as "ropeboy, janitor" would
        /// not match "janitor".
        /// </summary>
        public bool Eligible(Player p)
        { return Ready && p != null && p.Kit != null && p.Kit.Definition != null && (Characters.Length == 0 || Array.IndexOf(Characters.Split(','), p.Kit.Definition.Id) >= 0); }
        /// <summary>
        /// Hue steps by 0.137 per id and wraps at 1, so neighbouring ids land on clearly different
        /// hues: id 3 gives 0.411, and id 8 gives 1.096, which wraps to 0.096. Saturation and
        /// brightness stay fixed at 0.45 and 0.9.
        /// </summary>
        public Color Color { get { return Color.HSVToRGB(Id * 0.137f % 1f, 0.45f, 0.9f); } }
        /// <summary>
        /// Varies only with rarity, unlike Color, and uses the same lookup as
        /// EquipmentCatalog.TierColor.
        /// </summary>
        public Color TierColor { get { return EquipmentCatalog.TierColor(Tier); } }
    }
    /// <summary>
    /// Static registry of every equipment definition, with lookup by id and rarity display helpers.
    /// </summary>
    public static class EquipmentCatalog
    {
        private const Rarity C = Rarity.Common, R = Rarity.Rare, L = Rarity.Legendary;
        /// <summary>
        /// Ordered by id from 1 to 50 with no gaps. A new item must be appended with the next id,
        /// since Get relies on All[id - 1] holding that id. Only the Common, Rare and Legendary
        /// tiers appear in this table.
        /// </summary>
        public static readonly EquipmentDefinition[] All = {
            new EquipmentDefinition(1,Rarity.Common,"Steel-Toed Slippers","Landing after a 3m fall deals 24 area damage. 6s cooldown.","+24 damage"),
            new EquipmentDefinition(2,Rarity.Common,"Roller-Skate Wheels","Sliding pushes nearby enemies sideways. Once per enemy per slide.","+50% push, wider reach"),
            new EquipmentDefinition(3,Rarity.Common,"Loose Floor Sign","Your movement ability leaves a 3s slowing patch at its starting point.","+0.75m radius, +1s"),
            new EquipmentDefinition(4,Rarity.Common,"Bungee Belt","Signature attacks launched airborne deal +20% damage.","+20% damage"),
            new EquipmentDefinition(5,Rarity.Common,"Emergency Harness","After your movement ability, take 20% less damage for 2s.","+1s"),
            new EquipmentDefinition(6,Rarity.Common,"Pogo Heel","Fall onto an enemy to bounce and deal 18 damage. 2s cooldown.","+18 damage"),
            new EquipmentDefinition(7,Rarity.Common,"Steel-Toed Boots","Enemy-to-enemy collision damage +30%.","+30% collision damage",characters:"ropeboy,janitor,crossingguard"),
            new EquipmentDefinition(8,Rarity.Rare,"Domino Insurance","Collision kills explode for 20 damage. 2s cooldown.","+20 damage",characters:"ropeboy,janitor,crossingguard"),
            new EquipmentDefinition(9,Rarity.Common,"Furniture Sliders","Your hurled enemies travel 25% farther.","+25% farther",characters:"ropeboy,janitor,crossingguard"),
            new EquipmentDefinition(10,Rarity.Common,"Pocket Freezer","A direct signature hit slows one target by 25% for 2s. 5s cooldown.","Cooldown 5s ÷ copies"),
            new EquipmentDefinition(11,Rarity.Legendary,"Faulty Battery","Direct signature hits on slowed targets burst for 40% hit damage. 3s cooldown.","+40% of the hit"),
            new EquipmentDefinition(12,Rarity.Common,"Wall Inspection Hammer","Hurled enemies hitting solid scenery take 24 bonus damage.","+24 damage",characters:"ropeboy,janitor,crossingguard"),
            new EquipmentDefinition(13,Rarity.Common,"Expired Warranty","Your next signature attack within 5s of an ability deals +25% damage.","+25% damage"),
            new EquipmentDefinition(14,Rarity.Rare,"Unstable Lunchbox","Direct signature kills explode for 18 damage. 4s cooldown.","+18 damage"),
            new EquipmentDefinition(15,Rarity.Legendary,"Carbon Paper","Every 8s, repeat a signature attack at 40% damage.","Repeats every 8s ÷ copies",characters:"ropeboy,drunkunc,major,janitor,exterminator,mascot"),
            new EquipmentDefinition(16,Rarity.Rare,"Staple Gun Attachment","Rifle projectiles pierce one extra enemy; damage after the first hit falls by 25%. Past three copies, +1 pierce per two.","+1 pierce",characters:"major"),
            new EquipmentDefinition(17,Rarity.Common,"Personal Grudge Notebook","Consecutive direct hits on one target add 5% damage, up to 25%. Switching resets it.","+5% per hit, cap +25%"),
            new EquipmentDefinition(18,Rarity.Legendary,"Broken Metronome","Alternates every 4s: +25% attack speed, then +25% signature damage.","+25% to both phases"),
            new EquipmentDefinition(19,Rarity.Common,"Hard Hat","Halve one incoming hit. Recharges in 12s.","Recharge 12s ÷ copies"),
            new EquipmentDefinition(20,Rarity.Rare,"Panic Whistle","A hit leaving you below 30% health pushes nearby enemies away. 15s cooldown.","Cooldown 15s ÷ copies"),
            new EquipmentDefinition(21,Rarity.Legendary,"Spare Button","Survive one lethal hit per region at 1 HP, with 1s protection.","+1 save per region"),
            new EquipmentDefinition(22,Rarity.Common,"Medical Tape","Excess healing (not regen) becomes a shield, capped at 20% max HP. A full one fades over 8s.","+20% max HP shield cap"),
            new EquipmentDefinition(23,Rarity.Legendary,"Safety Blanket","Defer 40% of a hit above 15% max HP, paid off over 4s.","Defers more (40%, then 64%, then 78%)"),
            new EquipmentDefinition(24,Rarity.Rare,"Overtime Badge","Combat summons within 8m of you deal +20% damage.","+20% damage",characters:"trashwizard,beekeeper,clown,repoman,exterminator,mascot"),
            new EquipmentDefinition(25,Rarity.Common,"Name Tags","Combat summons prioritize your last direct signature target and deal +10% damage to it.","+10% damage to that target",characters:"trashwizard,beekeeper,clown,repoman,exterminator,mascot"),
            new EquipmentDefinition(26,Rarity.Rare,"Chain-Link Keyring","Summon hits make enemies take +20% direct damage from you for 2s.","+20% damage",characters:"trashwizard,beekeeper,clown,repoman,exterminator,mascot"),
            new EquipmentDefinition(27,Rarity.Common,"Welcome Mat","The first enemy entering each new damaging ground patch takes 15 bonus damage.","+15 damage",characters:"drunkunc,lunchlady,janitor"),
            new EquipmentDefinition(28,Rarity.Rare,"Garden Hose","Damaging ground patches cover 44% more area but deal 20% less tick damage.","+20% radius, no extra penalty",characters:"drunkunc,lunchlady,janitor",bargain:true),
            new EquipmentDefinition(29,Rarity.Legendary,"Double-Sided Tape","Balloon mines trigger twice; their second blast deals half damage.","+1 trigger",characters:"clown"),
            new EquipmentDefinition(30,Rarity.Rare,"Glass Lunch Tray","Signature damage +30%; max HP -20%.","+30% damage, -20% max HP again",bargain:true),
            new EquipmentDefinition(31,Rarity.Rare,"Loud Tie","Enemies within 8m chase 15% faster but take +20% signature damage.","+20% damage, no extra speed",bargain:true),
            new EquipmentDefinition(32,Rarity.Rare,"Loaded Dice Cufflinks","Direct critical hits deal +35% damage; other direct hits deal 10% less.","+35% crit damage, no extra penalty",bargain:true),
            new EquipmentDefinition(33,Rarity.Rare,"Crowd Pleaser Pin","Signature damage +20% with 5+ enemies within 8m; -10% with only one.","+20% in crowds, no extra penalty",bargain:true),
            new EquipmentDefinition(34,Rarity.Rare,"Rusty Spikes","Retaliate against your attacker for 20 damage. Passive HP regeneration stops.","+20 retaliation damage",bargain:true),
            new EquipmentDefinition(35,Rarity.Rare,"Bent Carabiner","Grappling through a snared enemy adds an extra snare stack.","+1 snare stack",characters:"ropeboy"),
            new EquipmentDefinition(36,Rarity.Rare,"Lime Wedge","Dodge-empowered bottles weaken enemy damage by 20% for 3s.","+3s",characters:"drunkunc"),
            new EquipmentDefinition(37,Rarity.Legendary,"Salvaged Heat Sink","Overheating releases a 30-damage heat pulse around you.","+30 damage",characters:"major"),
            new EquipmentDefinition(38,Rarity.Rare,"Recycling Label","First bounced junk hit marks its target for +25% minion damage for 3s.","+25% damage",characters:"trashwizard"),
            new EquipmentDefinition(39,Rarity.Rare,"Seconds Tray","Shove an enemy standing in slop to spill a small puddle at its destination.","+50% puddle size",characters:"lunchlady"),
            new EquipmentDefinition(40,Rarity.Rare,"Caution Tape Roll","Slipping enemies take +25% mop damage for 3s.","+25% damage",characters:"janitor"),
            new EquipmentDefinition(41,Rarity.Rare,"Repossession Receipt","Replacing a trophy retains its outgoing bonus for 3s.","+3s",characters:"repoman"),
            new EquipmentDefinition(42,Rarity.Rare,"Cold Pillow","Nightmare catch-up lunges leave a short slowing trail.","Wider, longer trail",characters:"insomniac"),
            new EquipmentDefinition(43,Rarity.Legendary,"Bug Collection Jar","A chain of 5 infestation bursts grants a 15% max-HP shield. 8s cooldown.","+15% max HP shield",characters:"exterminator"),
            new EquipmentDefinition(44,Rarity.Rare,"Balloon Ribbon","Floating near mines carries up to 3 to your landing location.","+3 mines",characters:"clown"),
            new EquipmentDefinition(45,Rarity.Rare,"Chum Tin","Returning-lure kills leave a 3s attraction point for regular enemies. 2s cooldown.","+1s",characters:"fisherman"),
            new EquipmentDefinition(46,Rarity.Rare,"Whistle Lanyard","GO magnetizes existing XP within its shockwave radius.","+50% pull radius",characters:"crossingguard"),
            new EquipmentDefinition(47,Rarity.Rare,"Smoked Glass Jar","Bees prioritize enemies recently slowed by Smoker and deal +15% damage to them.","+15% damage to smoked enemies",characters:"beekeeper"),
            new EquipmentDefinition(48,Rarity.Rare,"Spare Film Canister","Strobe Dash preserves one silhouette for an extra release at half damage.","+1 silhouette",characters:"photographer"),
            new EquipmentDefinition(49,Rarity.Rare,"Worksite Lantern","Emerging beside existing graves adds 2 charge, once per tunnel.","+2 charge",characters:"gravedigger"),
            new EquipmentDefinition(50,Rarity.Legendary,"Confetti Lining","The costume tearing releases a 30-damage confetti burst.","+30 damage",characters:"mascot"),
        };
        /// <summary>
        /// Direct index lookup: ids 1 to All.Length map to All[id - 1]. Zero, negative or too-large
        /// ids return null instead of throwing, so callers must check for null. For example, Get(1)
        /// is Steel-Toed Slippers and Get(51) is null.
        /// </summary>
        public static EquipmentDefinition Get(int id) { return id > 0 && id <= All.Length ? All[id - 1] : null; }
        /// <summary>
        /// Indexes UpgradeSystem.RarityColors by the enum's integer value, so that array needs an
        /// entry for every Rarity value passed in, or this throws.
        /// </summary>
        public static Color TierColor(Rarity tier) { return UpgradeSystem.RarityColors[(int)tier]; }
        /// <summary>
        /// Any tier that is not Legendary, Rare or Epic, including Common, falls through to
        /// "COMMON".
        /// </summary>
        public static string TierName(Rarity tier) { return tier == Rarity.Legendary ? "LEGENDARY" : tier == Rarity.Rare ? "RARE" : tier == Rarity.Epic ? "EPIC" : "COMMON"; }
    }
}
