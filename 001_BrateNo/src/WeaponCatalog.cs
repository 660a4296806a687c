/*
 * Keeps a fixed codex table that maps each listed weapon type to a display name, a one-line
 * description and whether it is a signature weapon. Callers either read All directly or look up an
 * entry by exact type through Find, which scans the table in order.
 */
using System;

namespace BrateNo
{
    // What a weapon IS — for the codex.
    public static class WeaponCatalog
    {
        /// <summary>
        /// Entry is a class, so every reader shares the same instances and a field written through
        /// one reference shows everywhere.
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// Holds the weapon's runtime type, compared by exact equality in Find.
            /// </summary>
            public Type Type;
            public string Name;
            public string Description;
            /// <summary>
            /// Defaults to false; the first four entries leave it unset, and the other sixteen set
            /// it to true.
            /// </summary>
            public bool Signature;
        }

        /// <summary>
        /// The field is readonly but its slots and the entries' fields are not, so only the array
        /// reference is fixed; the twenty entries list the four non-signature weapons first.
        /// </summary>
        public static readonly Entry[] All =
        {
            new Entry { Type = typeof(MagicBoltWeapon),  Name = "Fire Bolt",         Description = "Hurls fire bolts at the nearest enemies." },
            new Entry { Type = typeof(AuraWeapon),       Name = "Holy Aura",         Description = "Constantly damages enemies around you." },
            new Entry { Type = typeof(OrbitWeapon),      Name = "Spinning Blades",   Description = "Blades orbit you, slicing anything they touch." },
            new Entry { Type = typeof(LightningWeapon),  Name = "Lightning Staff",   Description = "Calls lightning on random nearby enemies." },
            new Entry { Type = typeof(RopeWeapon),      Name = "Hardware Store Special", Description = "A weighted rope that hits on the way out AND on the way back.", Signature = true },
            new Entry { Type = typeof(BottleWeapon),    Name = "Last Call",              Description = "Lobbed bottles shatter into damaging glass.",                    Signature = true },
            new Entry { Type = typeof(TwinRiflesWeapon),Name = "Twin Problems",          Description = "Alternating laser bursts. Fires faster as it heats up.",        Signature = true },
            new Entry { Type = typeof(JunkWeapon),      Name = "Curbside Sorcery",       Description = "Enchanted junk that bounces between enemies.",                   Signature = true },
            new Entry { Type = typeof(DailySpecialWeapon),Name = "Daily Special",         Description = "Ladled slop that cooks and slows whatever walks through it.",     Signature = true },
            new Entry { Type = typeof(MopSweepWeapon),  Name = "Graveyard Shift",        Description = "A wide mop sweep that leaves the floor wet.",                    Signature = true },
            new Entry { Type = typeof(FinalNoticeWeapon),Name = "Final Notice",          Description = "A spectral hook that tears trophies out of enemies.",             Signature = true },
            new Entry { Type = typeof(PillowFightWeapon), Name = "Pillow Fight",          Description = "A pillow smack, repeated a beat later by the nightmare behind you.", Signature = true },
            new Entry { Type = typeof(SprayWeapon), Name = "Spray and Pray",              Description = "A cone of pesticide that primes enemies to burst.",                Signature = true },
            new Entry { Type = typeof(PartyFavorsWeapon), Name = "Party Favors",          Description = "Balloons that slow enemies, then pop.",                            Signature = true },
            new Entry { Type = typeof(BaitAndSwitchWeapon), Name = "Bait and Switch",     Description = "A lure the crowd goes for, reeled back through them.",             Signature = true },
            new Entry { Type = typeof(RightOfWayWeapon), Name = "Right of Way",           Description = "STOP freezes the crowd, GO sweeps through it.",                    Signature = true },
            new Entry { Type = typeof(TheHumWeapon), Name = "The Hum",                    Description = "A swarm that stings, then flies home to rest.",                    Signature = true },
            new Entry { Type = typeof(SayCheeseWeapon), Name = "Say Cheese",              Description = "A flash that records silhouettes and sends them back out.",        Signature = true },
            new Entry { Type = typeof(SixFeetUnderWeapon), Name = "Six Feet Under",       Description = "A shovel swing that digs open graves.",                            Signature = true },
            new Entry { Type = typeof(TeamSpiritWeapon), Name = "Team Spirit",            Description = "A body-bump in costume, savage swipes out of it.",                 Signature = true },
        };

        /// <summary>
        /// Array.Find walks All from the start and returns the first entry whose Type equals t
        /// exactly, or null when none does, so a subclass of a listed type does not match. For
        /// example, Find(typeof(BottleWeapon)) yields the Last Call entry, while a weapon type
        /// absent from the table yields null.
        /// </summary>
        public static Entry Find(Type t)
            => Array.Find(All, e => e.Type == t);
    }
}
