/*
 * Holds fixed lookup data for builds and the queries over it: cached upper-case tag names, the
 * mappings between elements, element tags and weapon types, weapon tag counts by level, each
 * character's kit tags, and the kept (character, perk, element) cells. The static constructor
 * fills the name cache once, and Name then reads from it. WeaponOf and ElementOf translate in
 * opposite directions for the four weapon elements. Anything else falls back to null or
 * Element.None. IsKept and CellsOf scan the Cells array linearly on every call, so the data
 * behaves like a small in-memory table. WeaponTagCount steps at levels 4 and 8; for example, level
 * 5 gives 2 tags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateNo;

/// <summary>
/// Pure data: the tags each character's kit carries, the element tags and weapons,
/// and the kept (character × perk × element) cells.
/// </summary>
public static class TagTable
{
    /// <summary>
    /// Holds the number of named BuildTag values and sizes the name cache. Name indexes that cache
    /// by the tag's integer value, so it needs BuildTag values to run from 0 to Count-1 with no
    /// gaps.
    /// </summary>
    public static readonly int Count = Enum.GetValues(typeof(BuildTag)).Length;

    /// <summary>
    /// Caches the upper-case tag names by the tag's integer value, so Name returns a stored string
    /// instead of allocating one on each call.
    /// </summary>
    static readonly string[] names;

    /// <summary>
    /// Runs once, before the first access to any TagTable member. Static field initializers,
    /// including Count, Kit and Cells, run before this body, so Count already holds its value here.
    /// </summary>
    static TagTable()
    {
        // The array length equals Count, so index i lines up with tag (BuildTag)i.
        names = new string[Count];
        // ToUpperInvariant keeps the names the same under any current culture. For example,
        // BuildTag.Stack is stored as "STACK" and BuildTag.Collision as "COLLISION".
        for (int i = 0; i < Count; i++) names[i] = ((BuildTag)i).ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Plain array lookup with no range check of its own. A tag value outside 0 to Count-1 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static string Name(BuildTag t) => names[(int)t];

    /// <summary>An element's element tag.</summary>
    public static BuildTag Of(Element e) => e switch
    {
        Element.Fire => BuildTag.Fire,
        Element.Shock => BuildTag.Shock,
        Element.Holy => BuildTag.Holy,
        _ => BuildTag.Steel,
    };

    /// <summary>
    /// The weapon that binds an element.
    /// null = no weapon.
    /// </summary>
    public static Type WeaponOf(Element e) => e switch
    {
        Element.Fire => typeof(MagicBoltWeapon),
        Element.Shock => typeof(LightningWeapon),
        Element.Holy => typeof(AuraWeapon),
        Element.Steel => typeof(OrbitWeapon),
        _ => null,
    };

    /// <summary>
    /// Reverses WeaponOf for the four weapon types. It uses exact Type equality, so a subclass of
    /// one of these weapons does not match and falls through to Element.None.
    /// </summary>
    public static Element ElementOf(Type weapon)
    {
        // Each check compares Type objects with ==, which tests for the same exact runtime type.
        // Order does not matter because the four types are distinct.
        if (weapon == typeof(MagicBoltWeapon)) return Element.Fire;
        if (weapon == typeof(LightningWeapon)) return Element.Shock;
        if (weapon == typeof(AuraWeapon)) return Element.Holy;
        if (weapon == typeof(OrbitWeapon)) return Element.Steel;
        // Returned for any other type and for a null argument, since a null Type never equals any
        // typeof result.
        return Element.None;
    }

    /// <summary>Weapon tags at a weapon level: 1, then 2 from level 4, then 3 from level 8.</summary>
    public static int WeaponTagCount(int level) => level >= 8 ? 3 : level >= 4 ? 2 : 1;

    /// <summary>Whether (character × perk × weapon element) is a kept cell.</summary>
    public static bool IsKept(string character, string perk, Element weapon)
    {
        // Linear scan of every kept cell. A cell matches only when all three fields agree. String
        // == is ordinal and case-sensitive, so "Ropeboy" or "ropeboy " finds nothing. For example,
        // ("drunkunc", "glass", Element.Holy) matches the eighth row and returns true at once.
        foreach (KeptCell c in Cells)
            if (c.Weapon == weapon && c.Perk == perk && c.Character == character)
                return true;
        // Reached when no row matches, which includes a null or unknown character or perk. The
        // cell's requirement is not checked here, so a cell that is present counts as kept even if
        // it has a requirement.
        return false;
    }

    /// <summary>Every cell through one character's kit, for the overlay's progress rows.</summary>
    public static List<KeptCell> CellsOf(string character)
    {
        // Builds a new list on each call, so the caller can sort or edit it without touching the
        // shared Cells array.
        var o = new List<KeptCell>();
        // Keeps the declaration order of Cells, so progress rows come out in table order. For
        // example, "ropeboy" gives five cells: heavy Holy, physics Fire, physics Shock, reach Holy
        // and extra Shock.
        foreach (KeptCell c in Cells)
            if (c.Character == character) o.Add(c);
        // An unknown or null character gives an empty list, not null, so callers can iterate the
        // result without a null check.
        return o;
    }

    /// <summary>
    /// The tags each character's kit carries.
    /// </summary>
    public static readonly Dictionary<string, BuildTag[]> Kit = new()
    {
        { "ropeboy", new[] { BuildTag.Tether, BuildTag.Control, BuildTag.Stack, BuildTag.Collision, BuildTag.Mobile, BuildTag.Single, BuildTag.Crowd } },
        { "drunkunc", new[] { BuildTag.Thrown, BuildTag.Ground, BuildTag.Crit, BuildTag.Stack, BuildTag.Delayed, BuildTag.Slime, BuildTag.Burst } },
        { "major", new[] { BuildTag.Projectile, BuildTag.Beam, BuildTag.Heat, BuildTag.Armor, BuildTag.Burst, BuildTag.Tech, BuildTag.Mobile } },
        { "trashwizard", new[] { BuildTag.Thrown, BuildTag.Summon, BuildTag.Bounce, BuildTag.Stack, BuildTag.Slime, BuildTag.Occult } },
        { "lunchlady", new[] { BuildTag.Ground, BuildTag.Slime, BuildTag.Food, BuildTag.Control, BuildTag.Stack, BuildTag.Summon, BuildTag.Stationary } },
        { "janitor", new[] { BuildTag.Ground, BuildTag.Water, BuildTag.Collision, BuildTag.Stack, BuildTag.Mobile, BuildTag.Control } },
        { "repoman", new[] { BuildTag.Single, BuildTag.Tether, BuildTag.Stack, BuildTag.Mark, BuildTag.Spectral, BuildTag.Mobile, BuildTag.Summon } },
        { "insomniac", new[] { BuildTag.Echo, BuildTag.Summon, BuildTag.Delayed, BuildTag.Spectral, BuildTag.Stack, BuildTag.Control, BuildTag.Mobile } },
        { "exterminator", new[] { BuildTag.Cone, BuildTag.Toxin, BuildTag.Stack, BuildTag.Burst, BuildTag.Crowd, BuildTag.Summon, BuildTag.Nature } },
        { "clown", new[] { BuildTag.Mine, BuildTag.Delayed, BuildTag.Control, BuildTag.Mark, BuildTag.Circus, BuildTag.Summon, BuildTag.Area } },
        { "fisherman", new[] { BuildTag.Lure, BuildTag.Tether, BuildTag.Water, BuildTag.Crowd, BuildTag.Summon } },
        { "crossingguard", new[] { BuildTag.Control, BuildTag.Ring, BuildTag.Delayed, BuildTag.Stack, BuildTag.Traffic, BuildTag.Summon, BuildTag.Shockwave } },
        { "beekeeper", new[] { BuildTag.Summon, BuildTag.Nature, BuildTag.Heal, BuildTag.Stack, BuildTag.Control, BuildTag.Cycle } },
        { "photographer", new[] { BuildTag.Cone, BuildTag.Echo, BuildTag.Summon, BuildTag.Crit, BuildTag.Spectral, BuildTag.Control, BuildTag.Stack } },
        { "gravedigger", new[] { BuildTag.Ground, BuildTag.Stationary, BuildTag.Delayed, BuildTag.Stack, BuildTag.Occult, BuildTag.Summon, BuildTag.Artillery } },
        { "mascot", new[] { BuildTag.Armor, BuildTag.Shield, BuildTag.Form, BuildTag.Summon, BuildTag.Stack, BuildTag.Occult, BuildTag.Circus } },
    };

    /// <summary>
    /// The kept cells: one per (character, perk, element), with the requirement it waits on.
    /// </summary>
    public static readonly KeptCell[] Cells = new[]
    {
        new KeptCell("ropeboy", "heavy", Element.Holy, CellRequirement.None),
        new KeptCell("ropeboy", "physics", Element.Fire, CellRequirement.YankSource),
        new KeptCell("ropeboy", "physics", Element.Shock, CellRequirement.YankSource),
        new KeptCell("ropeboy", "reach", Element.Holy, CellRequirement.None),
        new KeptCell("ropeboy", "extra", Element.Shock, CellRequirement.None),
        new KeptCell("drunkunc", "glass", Element.Fire, CellRequirement.None),
        new KeptCell("drunkunc", "glass", Element.Shock, CellRequirement.None),
        new KeptCell("drunkunc", "glass", Element.Holy, CellRequirement.None),
        new KeptCell("drunkunc", "crit", Element.Shock, CellRequirement.CritChance),
        new KeptCell("drunkunc", "ricochet", Element.Shock, CellRequirement.None),
        new KeptCell("major", "cooling", Element.Fire, CellRequirement.None),
        new KeptCell("major", "explosive", Element.Steel, CellRequirement.SpinningBlades),
        new KeptCell("major", "retaliate", Element.Shock, CellRequirement.None),
        new KeptCell("major", "furnace", Element.Holy, CellRequirement.None),
        new KeptCell("major", "furnace", Element.Shock, CellRequirement.None),
        new KeptCell("major", "sustain", Element.Holy, CellRequirement.None),
        new KeptCell("major", "burst", Element.Steel, CellRequirement.None),
        new KeptCell("trashwizard", "recycling", Element.Fire, CellRequirement.None),
        new KeptCell("trashwizard", "recycling", Element.Shock, CellRequirement.None),
        new KeptCell("trashwizard", "duration", Element.Shock, CellRequirement.None),
        new KeptCell("trashwizard", "minions", Element.Holy, CellRequirement.None),
        new KeptCell("trashwizard", "decoy", Element.Fire, CellRequirement.None),
        new KeptCell("trashwizard", "bounce", Element.Shock, CellRequirement.None),
        new KeptCell("lunchlady", "hot", Element.Fire, CellRequirement.None),
        new KeptCell("lunchlady", "hot", Element.Shock, CellRequirement.None),
        new KeptCell("lunchlady", "leftovers", Element.Fire, CellRequirement.FoodDrops),
        new KeptCell("lunchlady", "leftovers", Element.Holy, CellRequirement.FoodDrops),
        new KeptCell("lunchlady", "foodfight", Element.Holy, CellRequirement.None),
        new KeptCell("janitor", "wax", Element.Fire, CellRequirement.None),
        new KeptCell("janitor", "wax", Element.Shock, CellRequirement.None),
        new KeptCell("janitor", "shift", Element.Shock, CellRequirement.None),
        new KeptCell("janitor", "solvent", Element.Shock, CellRequirement.None),
        new KeptCell("janitor", "wetfloor", Element.Fire, CellRequirement.FireBolt),
        new KeptCell("janitor", "bowler", Element.Shock, CellRequirement.None),
        new KeptCell("janitor", "circuit", Element.Steel, CellRequirement.None),
        new KeptCell("repoman", "chain", Element.Shock, CellRequirement.Shock),
        new KeptCell("repoman", "warranty", Element.Holy, CellRequirement.None),
        new KeptCell("repoman", "truck", Element.Steel, CellRequirement.None),
        new KeptCell("repoman", "repossession", Element.Shock, CellRequirement.None),
        new KeptCell("repoman", "fees", Element.Fire, CellRequirement.None),
        new KeptCell("insomniac", "paralysis", Element.Shock, CellRequirement.None),
        new KeptCell("insomniac", "nightterror", Element.Holy, CellRequirement.None),
        new KeptCell("insomniac", "feathers", Element.Fire, CellRequirement.None),
        new KeptCell("insomniac", "sheep", Element.Steel, CellRequirement.None),
        new KeptCell("exterminator", "pilot", Element.Shock, CellRequirement.None),
        new KeptCell("exterminator", "contagious", Element.Fire, CellRequirement.None),
        new KeptCell("exterminator", "potent", Element.Holy, CellRequirement.None),
        new KeptCell("exterminator", "inside", Element.Shock, CellRequirement.None),
        new KeptCell("clown", "helium", Element.Fire, CellRequirement.None),
        new KeptCell("clown", "party", Element.Fire, CellRequirement.None),
        new KeptCell("clown", "fuse", Element.Holy, CellRequirement.None),
        new KeptCell("clown", "ribbon", Element.Shock, CellRequirement.None),
        new KeptCell("clown", "animal", Element.Shock, CellRequirement.None),
        new KeptCell("fisherman", "livewire", Element.Shock, CellRequirement.None),
        new KeptCell("fisherman", "heavy", Element.Holy, CellRequirement.None),
        new KeptCell("fisherman", "extrarod", Element.Shock, CellRequirement.None),
        new KeptCell("fisherman", "glow", Element.Shock, CellRequirement.None),
        new KeptCell("fisherman", "frenzy", Element.Holy, CellRequirement.None),
        new KeptCell("crossingguard", "fine", Element.Fire, CellRequirement.FireBolt),
        new KeptCell("crossingguard", "redlight", Element.Shock, CellRequirement.None),
        new KeptCell("crossingguard", "riot", Element.Fire, CellRequirement.None),
        new KeptCell("crossingguard", "rushhour", Element.Shock, CellRequirement.None),
        new KeptCell("crossingguard", "bigsign", Element.Holy, CellRequirement.None),
        new KeptCell("beekeeper", "honeycomb", Element.Fire, CellRequirement.None),
        new KeptCell("beekeeper", "sticky", Element.Shock, CellRequirement.None),
        new KeptCell("beekeeper", "colony", Element.Steel, CellRequirement.None),
        new KeptCell("beekeeper", "royal", Element.Shock, CellRequirement.None),
        new KeptCell("beekeeper", "africanized", Element.Fire, CellRequirement.None),
        new KeptCell("photographer", "double", Element.Shock, CellRequirement.None),
        new KeptCell("photographer", "memory", Element.Fire, CellRequirement.None),
        new KeptCell("photographer", "exposure", Element.Shock, CellRequirement.None),
        new KeptCell("photographer", "wide", Element.Holy, CellRequirement.None),
        new KeptCell("gravedigger", "deeper", Element.Fire, CellRequirement.None),
        new KeptCell("gravedigger", "plot", Element.Holy, CellRequirement.None),
        new KeptCell("gravedigger", "artillery", Element.Shock, CellRequirement.None),
        new KeptCell("gravedigger", "overcrowded", Element.Holy, CellRequirement.None),
        new KeptCell("gravedigger", "shovel", Element.Shock, CellRequirement.None),
        new KeptCell("mascot", "stuffing", Element.Shock, CellRequirement.None),
        new KeptCell("mascot", "hungry", Element.Fire, CellRequirement.None),
        new KeptCell("mascot", "rats", Element.Holy, CellRequirement.None),
        new KeptCell("mascot", "bighead", Element.Holy, CellRequirement.None),
        new KeptCell("mascot", "seams", Element.Shock, CellRequirement.None),
    };

    /// <summary>The cells that stay dead without their requirement, by name — the overlay's seam markers.</summary>
    public static readonly (string, string, CellRequirement)[] DeadWithout =
    {
        ("ropeboy", "physics", CellRequirement.YankSource),
        ("drunkunc", "crit", CellRequirement.CritChance),
    };
}
