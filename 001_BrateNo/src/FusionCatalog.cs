/*
 * Builds the list of fusions and perk cells for one character by handing a fresh list to that
 * character's Register method, then stamps the character id on every entry. Make and Cell fill in
 * a fusion or cell and derive its Id from the element of the weapon it shares, using Short to turn
 * that element into a word.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The fixed roster of combinations. Every entry names its two sources; a build never
    /// changes the list, it only decides which entries are <see cref="Interaction.Awake"/>.
    /// </summary>
    public static class FusionCatalog
    {
        public static List<Interaction> Create(string character)
        {
            var all = new List<Interaction>();
            // An id that matches no case leaves the list empty, so the host runs with no
            // interactions at all.
            switch (character)
            {
                case "janitor": JanitorFusions.Register(all); break;
                case "exterminator": ExterminatorFusions.Register(all); break;
                case "major": MajorFusions.Register(all); break;
                case "fisherman": FishermanFusions.Register(all); break;
                case "ropeboy": RopeBoyFusions.Register(all); break;
                case "repoman": RepoManFusions.Register(all); break;
                case "trashwizard": TrashWizardFusions.Register(all); break;
                case "drunkunc": DrunkUncFusions.Register(all); break;
                case "lunchlady": LunchLadyFusions.Register(all); break;
                case "clown": ClownFusions.Register(all); break;
                case "crossingguard": CrossingGuardFusions.Register(all); break;
                case "insomniac": InsomniacFusions.Register(all); break;
                case "beekeeper": BeekeeperFusions.Register(all); break;
                case "photographer": PhotographerFusions.Register(all); break;
                case "gravedigger": GraveDiggerFusions.Register(all); break;
                case "mascot": MascotFusions.Register(all); break;
            }
            // The id is stamped here, after registration, so no Register method has to set it
            // itself.
            foreach (Interaction i in all)
                i.CharacterId = character;
            return all;
        }

        /// <summary>
        /// Fire maps to "bolt", Shock to "zap" and Holy to "aura". Every other element maps to
        /// "blades", and these words become the suffix of each Id.
        /// </summary>
        public static string Short(Element e) => e == Element.Fire ? "bolt" : e == Element.Shock ? "zap" : e == Element.Holy ? "aura" : "blades";

        public static T Make<T>(T f, string character, string name, System.Type weapon, int maxStage = 3) where T : Fusion
        {
            // For example, character "janitor" with a weapon whose element is Shock gets the Id
            // "janitor.zap".
            f.Id = character + "." + Short(TagTable.ElementOf(weapon));
            f.Name = name;
            f.SharedWeapon = weapon;
            f.MaxStage = maxStage;
            return f;
        }

        public static T Cell<T>(T c, string perk, string name, System.Type weapon, CellRequirement requires = CellRequirement.None) where T : PerkCell
        {
            c.Perk = perk;
            c.Name = name;
            c.SharedWeapon = weapon;
            c.Requires = requires;
            // A perk "x" on a Fire weapon gets the Id "x:bolt". The colon separates cell ids from
            // fusion ids, which use a dot.
            c.Id = perk + ":" + Short(TagTable.ElementOf(weapon));
            return c;
        }
    }
}
