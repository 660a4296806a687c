/*
 * Builds a fixed, in-memory catalogue of build recipes and provides two text lookups that describe
 * them. The static constructor first captures four weapon Type objects, then fills All with 53
 * Recipe entries: five cross-character entries with no Character set, followed by three entries
 * for each of sixteen character ids. Each entry ties an id and display name to one or two Capstone
 * templates, an element, flavour text, tag minimums, weapon types and perks. CyberpunkExpression
 * and Describe are independent switches. They turn a character id or a Capstone value into display
 * text, and return an empty string for anything they do not list.
 */
using System;
using System.Collections.Generic;

namespace BrateNo
{
    /// <summary>
    /// Because the class is static and has a static constructor, its data is built once, on first
    /// access to All or to a static method, and the runtime runs that constructor only once even
    /// under concurrent first access. Reading the const TriadWeapons is compiled to the literal 2
    /// and does not trigger the constructor. If the constructor threw, every later use of the class
    /// would throw TypeInitializationException.
    /// </summary>
    public static class Recipes
    {
        /// <summary>
        /// Order matters in this body: the four weapon fields are assigned before All is built,
        /// because the Weapons arrays in the entries read them. If the array were built first,
        /// those slots would capture null, since static reference fields are null until assigned.
        /// </summary>
        static Recipes()
        {
            // typeof yields the runtime Type of each weapon class, so recipes refer to weapon
            // kinds, not weapon instances. Bolt is MagicBoltWeapon, and every per-character Pyre
            // recipe includes it in its Weapons array.
            Bolt   = typeof(BrateNo.MagicBoltWeapon);
            // Every recipe with Conduit as Template or Template2 lists Zap among its weapons,
            // including Wildfire Tempest, where Conduit is the second template.
            Zap    = typeof(BrateNo.LightningWeapon);
            // Aura is the only weapon of every per-character Sanctum recipe, and it also appears
            // in several shared and Pyre entries.
            Aura   = typeof(BrateNo.AuraWeapon);
            // Blades is the only weapon of every per-character Reaper recipe; the shared entries
            // Holy Smith, Thunder Saint and Blood Moon also list it.
            Blades = typeof(BrateNo.OrbitWeapon);
            // Entries come in a fixed order: the five shared ones, then characters in groups of
            // three. Id joins a prefix and a name with a dot. The prefix is either shared or the
            // same string as the entry's Character, and each of the 53 ids appears only once. Tags
            // are built with T, and the int in each pair ranges from 1 to 3 here. Perks are
            // (string, int) literals, each with 1. Only Holy Smith and Wildfire Tempest set
            // Template2. The four shared entries listing three weapons set MinWeapons to 2, while
            // Cyberpunk Mage lists two weapons and leaves MinWeapons unset.
            All = new[]
            {
                // ===== CROSS-CHARACTER =====
                new Recipe { Id="shared.cyberpunk", Name="Cyberpunk Mage", Template=Capstone.Conduit,
                  Element=Element.Shock,
                  Behavior="Every reaction jumps to two more targets; every 4th Charged hit calls a free strike. Fire and Shock together.",
                  Cost="Overload risk: a strike within 3 m of you stuns you",
                  Tags=new[]{T(BuildTag.Shock,2),T(BuildTag.Fire,2)},
                  Weapons=new[]{Bolt,Zap} },
                new Recipe { Id="shared.holysmith", Name="Holy Smith", Template=Capstone.Sanctum, Template2=Capstone.Reaper,
                  Element=Element.Holy,
                  Behavior="Blessed forge zone when you stand still; Bleeding enemies take more and drop spectral blades.",
                  Cost="Moving cancels the zone; bleed needs moving targets",
                  Tags=new[]{T(BuildTag.Holy,2),T(BuildTag.Steel,2),T(BuildTag.Fire,1)},
                  Weapons=new[]{Aura,Blades,Bolt}, MinWeapons=2 },
                new Recipe { Id="shared.thundersaint", Name="Thunder Saint", Template=Capstone.Conduit,
                  Element=Element.Shock,
                  Behavior="Reactions jump; free strikes call a Judgement column on Blessed targets.",
                  Cost="Overload risk; Judgement has a long cooldown per target",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Shock,2),T(BuildTag.Steel,1)},
                  Weapons=new[]{Aura,Zap,Blades}, MinWeapons=2 },
                new Recipe { Id="shared.wildfire", Name="Wildfire Tempest", Template=Capstone.Pyre, Template2=Capstone.Conduit,
                  Element=Element.Fire,
                  Behavior="Burning kills detonate; reactions jump to two more targets.",
                  Cost="Detonations near you hurt; Overload risk",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Shock,1),T(BuildTag.Holy,1)},
                  Weapons=new[]{Bolt,Zap,Aura}, MinWeapons=2 },
                new Recipe { Id="shared.bloodmoon", Name="Blood Moon", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Bleeding enemies take more and drop spectral blades; Cauterize hits much harder.",
                  Cost="Bleed requires the target to move",
                  Tags=new[]{T(BuildTag.Steel,2),T(BuildTag.Fire,1),T(BuildTag.Shock,1)},
                  Weapons=new[]{Blades,Bolt,Zap}, MinWeapons=2 },

                // ===== PER-CHARACTER SIGNATURE =====
                // Rope Boy
                new Recipe { Id="ropeboy.arcwelder", Name="Arc Welder", Character="ropeboy", Template=Capstone.Conduit,
                  Element=Element.Shock,
                  Behavior="Yanks weld enemies into a chain; Zap travels the chain",
                  Cost="Chain reaches you",
                  Tags=new[]{T(BuildTag.Shock,2),T(BuildTag.Tether,1),T(BuildTag.Collision,1)},
                  Weapons=new[]{Zap}, Perks=new[]{("physics",1),("heavy",1)} },
                new Recipe { Id="ropeboy.hellraiser", Name="Hellraiser", Character="ropeboy", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Burning yanked enemies detonate on impact",
                  Cost="Snare stacks spent",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Collision,2)},
                  Weapons=new[]{Bolt}, Perks=new[]{("heavy",1),("physics",1)} },
                new Recipe { Id="ropeboy.spidercourt", Name="Spider Court", Character="ropeboy", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Rope lattice with blades traveling along the strands",
                  Cost="Lattice decays",
                  Tags=new[]{T(BuildTag.Tether,3),T(BuildTag.Steel,1)},
                  Weapons=new[]{Blades}, Perks=new[]{("fast",1),("extra",1),("reach",1)} },
                // Drunk Unc
                new Recipe { Id="drunkunc.divebar", Name="Dive Bar Brawl", Character="drunkunc", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="A flaming smoky pit that stumbles enemies",
                  Cost="Self-risk",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Fire,1),T(BuildTag.Ground,2)},
                  Weapons=new[]{Aura,Bolt}, Perks=new[]{("splash",1),("glass",1)} },
                new Recipe { Id="drunkunc.luckyseven", Name="Lucky Seven", Character="drunkunc", Template=Capstone.Bloom,
                  BloomStatus=StatusKind.Slimed,
                  Behavior="Crit chains; liquor spills where they die",
                  Cost="Needs luck",
                  Tags=new[]{T(BuildTag.Crit,2)},
                  Perks=new[]{("crit",1),("ricochet",1)},
                  Sigils=new[]{(StatType.Luck,3)} },
                new Recipe { Id="drunkunc.lastcalllegion", Name="Last Call Legion", Character="drunkunc", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Orbiting shards throw glass",
                  Cost="Shards fragile",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Thrown,2)},
                  Weapons=new[]{Blades}, Perks=new[]{("more",1),("splash",1),("glass",1)} },
                // Major Stacker
                new Recipe { Id="major.fragmarine", Name="Frag Marine", Character="major", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Blades explode; retaliation flings blades",
                  Cost="Slot lock",
                  Tags=new[]{T(BuildTag.Heat,1),T(BuildTag.Burst,1),T(BuildTag.Steel,1)},
                  Weapons=new[]{Blades}, Perks=new[]{("explosive",1),("retaliate",1)} },
                new Recipe { Id="major.hotrodsaint", Name="Hot Rod Saint", Character="major", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Overheat triggers a holy burst; armor spikes",
                  Cost="Reduced uptime",
                  Tags=new[]{T(BuildTag.Heat,1),T(BuildTag.Holy,1),T(BuildTag.Armor,1)},
                  Weapons=new[]{Aura}, Perks=new[]{("furnace",1),("retaliate",1)} },
                new Recipe { Id="major.reactorcore", Name="Reactor Core", Character="major", Template=Capstone.Conduit,
                  Element=Element.Shock,
                  Behavior="Overheat becomes a radius-wide storm",
                  Cost="Self-risk",
                  Tags=new[]{T(BuildTag.Heat,1),T(BuildTag.Holy,1),T(BuildTag.Shock,1)},
                  Weapons=new[]{Aura,Zap}, Perks=new[]{("furnace",1),("cooling",1)} },
                // Trash Wizard
                new Recipe { Id="trashwizard.dumpstergolem", Name="Dumpster Golem", Character="trashwizard", Template=Capstone.Swarm,
                  Behavior="A golem forms from scrap",
                  Cost="Needs scrap",
                  Tags=new[]{T(BuildTag.Summon,3),T(BuildTag.Stack,1)},
                  Perks=new[]{("minions",1),("duration",1),("recycling",1)} },
                new Recipe { Id="trashwizard.pyreofpests", Name="Pyre of Pests", Character="trashwizard", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Smoke feeding a fire pit",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Holy,1)},
                  Weapons=new[]{Bolt,Aura}, Perks=new[]{("decoy",1)} },
                new Recipe { Id="trashwizard.poltergeist", Name="Poltergeist Circus", Character="trashwizard", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Orbiting flung debris",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Bounce,2)},
                  Weapons=new[]{Blades}, Perks=new[]{("bounce",1),("decoy",1)} },
                // Lunch Lady
                new Recipe { Id="lunchlady.kitchenfire", Name="Kitchen Fire", Character="lunchlady", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Flashfire storms across the map; cooked buffs",
                  Cost="Food burns",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Ground,2)},
                  Weapons=new[]{Bolt}, Perks=new[]{("hot",1),("ladle",1)} },
                new Recipe { Id="lunchlady.holycommunion", Name="Holy Communion", Character="lunchlady", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Blessed meatballs heal in the aura",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Food,1),T(BuildTag.Summon,1)},
                  Weapons=new[]{Aura}, Perks=new[]{("leftovers",1),("foodfight",1)} },
                new Recipe { Id="lunchlady.banquet", Name="Banquet of Horrors", Character="lunchlady", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Orbiting skewers feed the meatballs",
                  Cost="Consume",
                  Tags=new[]{T(BuildTag.Food,2),T(BuildTag.Summon,1),T(BuildTag.Steel,1)},
                  Weapons=new[]{Blades}, Perks=new[]{("family",1),("leftovers",1),("foodfight",1)} },
                // Feeb Janitor
                new Recipe { Id="janitor.holyjanitor", Name="Holy Janitor", Character="janitor", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Consecrated floor heals and zaps",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Ground,2)},
                  Weapons=new[]{Aura}, Perks=new[]{("shift",1),("circuit",1)} },
                new Recipe { Id="janitor.strikelane", Name="Strike Lane", Character="janitor", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Slipped and sliced pins",
                  Cost="Tax",
                  Tags=new[]{T(BuildTag.Collision,2),T(BuildTag.Steel,1)},
                  Weapons=new[]{Blades}, Perks=new[]{("bowler",1),("wax",1)} },
                new Recipe { Id="janitor.wetdream", Name="Wet Dream", Character="janitor", Template=Capstone.Conduit,
                  Element=Element.Shock,
                  Behavior="Ball lightning on every crash",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Collision,2),T(BuildTag.Shock,2)},
                  Weapons=new[]{Zap}, Perks=new[]{("bowler",1),("wax",1)} },
                // Repo Bunny Man
                new Recipe { Id="repoman.hellsbailiff", Name="Hell's Bailiff", Character="repoman", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Fire debt; burn spreads between marks",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Mark,2)},
                  Weapons=new[]{Bolt}, Perks=new[]{("fees",1),("chain",1)} },
                new Recipe { Id="repoman.holycollector", Name="Holy Collector", Character="repoman", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Blessed ghosts",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Summon,1)},
                  Weapons=new[]{Aura}, Perks=new[]{("fees",1),("repossession",1)} },
                new Recipe { Id="repoman.vulturefund", Name="Vulture Fund", Character="repoman", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Orbiting trophies",
                  Cost="Short fuse",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Stack,2)},
                  Weapons=new[]{Blades}, Perks=new[]{("truck",1),("warranty",1)} },
                // Insomniac
                new Recipe { Id="insomniac.sandman", Name="Sandman", Character="insomniac", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="A holy dreamscape zone",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Echo,2)},
                  Weapons=new[]{Aura}, Perks=new[]{("paralysis",1),("nightterror",1)} },
                new Recipe { Id="insomniac.featherinferno", Name="Feather Inferno", Character="insomniac", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Burning feather storm",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Echo,1)},
                  Weapons=new[]{Bolt}, Perks=new[]{("feathers",1),("naps",1)} },
                new Recipe { Id="insomniac.knives", Name="Procession of Knives", Character="insomniac", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Marching blade followers",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Summon,2)},
                  Weapons=new[]{Blades}, Perks=new[]{("sheep",1),("feathers",1)} },
                // Exterminator
                new Recipe { Id="exterminator.quarantine", Name="Quarantine Zone", Character="exterminator", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Walk-in sanctuary; bursts heal you",
                  Cost="You must stay still",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Toxin,3)},
                  Weapons=new[]{Aura}, Perks=new[]{("potent",1),("contagious",1)} },
                new Recipe { Id="exterminator.napalm", Name="Napalm Man", Character="exterminator", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Fire cone with chain ignition",
                  Cost="Self-burn",
                  Tags=new[]{T(BuildTag.Fire,2),T(BuildTag.Cone,2)},
                  Weapons=new[]{Bolt}, Perks=new[]{("pilot",1),("nozzle",1)} },
                new Recipe { Id="exterminator.colonycollapse", Name="Colony Collapse", Character="exterminator", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Blade-beetles and insects scrub the field",
                  Cost="Short fuse",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Summon,2)},
                  Weapons=new[]{Blades}, Perks=new[]{("inside",1),("contagious",1)} },
                // Clown Bench
                new Recipe { Id="clown.fireworks", Name="Fireworks Show", Character="clown", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Chain pops; Finale",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,2),T(BuildTag.Mine,2)},
                  Weapons=new[]{Bolt}, Perks=new[]{("helium",1),("party",1)} },
                new Recipe { Id="clown.carnival", Name="Carnival of Sinners", Character="clown", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Blessed dogs heal you",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Summon,2)},
                  Weapons=new[]{Aura}, Perks=new[]{("animal",1),("ribbon",1)} },
                new Recipe { Id="clown.popstar", Name="Pop Star", Character="clown", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Orbiting pops",
                  Cost="Tax",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Mine,2)},
                  Weapons=new[]{Blades}, Perks=new[]{("fuse",1),("party",1)} },
                // Fisherman
                new Recipe { Id="fisherman.deepone", Name="Deep One", Character="fisherman", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Holy tide pulls sharks",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Summon,2),T(BuildTag.Water,1)},
                  Weapons=new[]{Aura}, Perks=new[]{("glow",1),("frenzy",1)} },
                new Recipe { Id="fisherman.smokestack", Name="Smokestack Angler", Character="fisherman", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Steam-fed lure; geyser reels",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Lure,1)},
                  Weapons=new[]{Bolt}, Perks=new[]{("heavy",1),("glow",1)} },
                new Recipe { Id="fisherman.stormcaller", Name="Storm Caller", Character="fisherman", Template=Capstone.Conduit,
                  Element=Element.Shock,
                  Behavior="Lightning web",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Shock,2),T(BuildTag.Lure,1)},
                  Weapons=new[]{Zap}, Perks=new[]{("livewire",1),("extrarod",1)} },
                // Crossing Guard
                new Recipe { Id="crossingguard.timebomb", Name="Time Bomb", Character="crossingguard", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Banked burn detonates en masse",
                  Cost="Dependency",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Control,2)},
                  Weapons=new[]{Bolt}, Perks=new[]{("redlight",1),("fine",1)} },
                new Recipe { Id="crossingguard.rushhoursaint", Name="Rush Hour Saint", Character="crossingguard", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Blessed procession",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Traffic,2)},
                  Weapons=new[]{Aura}, Perks=new[]{("redlight",1),("rushhour",1)} },
                new Recipe { Id="crossingguard.signalhack", Name="Signal Hack", Character="crossingguard", Template=Capstone.Conduit,
                  Element=Element.Shock,
                  Behavior="Synchronous lightning",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Shock,2),T(BuildTag.Traffic,1)},
                  Weapons=new[]{Zap}, Perks=new[]{("fine",1),("rushhour",1)} },
                // Beekeeper
                new Recipe { Id="beekeeper.honeyedsaint", Name="Honeyed Saint", Character="beekeeper", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Blessed hive; heals pulse with the queen",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Heal,2),T(BuildTag.Summon,2)},
                  Weapons=new[]{Aura}, Perks=new[]{("honeycomb",1),("royal",1)} },
                new Recipe { Id="beekeeper.burninghive", Name="Burning Hive", Character="beekeeper", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Firestorm queen; phoenix colony",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Summon,3)},
                  Weapons=new[]{Bolt}, Perks=new[]{("colony",1),("royal",1)} },
                new Recipe { Id="beekeeper.razorwasps", Name="Razor Wasps", Character="beekeeper", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Blade-bees tear single targets",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Summon,3)},
                  Weapons=new[]{Blades}, Perks=new[]{("africanized",1),("colony",1)} },
                // Photographer
                new Recipe { Id="photographer.halostudio", Name="Halo Studio", Character="photographer", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Blessed gallery; 360° halos",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Echo,2)},
                  Weapons=new[]{Aura}, Perks=new[]{("wide",1),("memory",1)} },
                new Recipe { Id="photographer.negativeburn", Name="Negative Burn", Character="photographer", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Burning afterimages",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Echo,2)},
                  Weapons=new[]{Bolt}, Perks=new[]{("exposure",1),("double",1)} },
                new Recipe { Id="photographer.contactsheet", Name="Contact Sheet", Character="photographer", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Blade silhouettes",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Echo,2)},
                  Weapons=new[]{Blades}, Perks=new[]{("memory",1),("double",1)} },
                // Gravedigger
                new Recipe { Id="gravedigger.cathedral", Name="Cathedral of Bones", Character="gravedigger", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Blessed necropolis",
                  Cost="Dependency",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Ground,2)},
                  Weapons=new[]{Aura}, Perks=new[]{("plot",1),("overcrowded",1)} },
                new Recipe { Id="gravedigger.volcano", Name="Volcano Sexton", Character="gravedigger", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Lava graves",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Ground,2)},
                  Weapons=new[]{Bolt}, Perks=new[]{("deeper",1),("plot",1)} },
                new Recipe { Id="gravedigger.reapersgear", Name="Reaper's Gear", Character="gravedigger", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Bone-saw wards",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Ground,2)},
                  Weapons=new[]{Blades}, Perks=new[]{("artillery",1),("plot",1)} },
                // Mascot
                new Recipe { Id="mascot.holymascot", Name="Holy Mascot", Character="mascot", Template=Capstone.Sanctum,
                  Element=Element.Holy,
                  Behavior="Blessed form",
                  Cost="Narrow",
                  Tags=new[]{T(BuildTag.Holy,1),T(BuildTag.Form,1)},
                  Weapons=new[]{Aura}, Perks=new[]{("stuffing",1),("hungry",1)} },
                new Recipe { Id="mascot.pyromascot", Name="Pyro Mascot", Character="mascot", Template=Capstone.Pyre,
                  Element=Element.Fire,
                  Behavior="Burning rats",
                  Cost="Volatile",
                  Tags=new[]{T(BuildTag.Fire,1),T(BuildTag.Form,1)},
                  Weapons=new[]{Bolt}, Perks=new[]{("hungry",1),("rats",1)} },
                new Recipe { Id="mascot.spikedparade", Name="Spiked Parade", Character="mascot", Template=Capstone.Reaper,
                  Element=Element.Steel,
                  Behavior="Spiky float",
                  Cost="Short fuse",
                  Tags=new[]{T(BuildTag.Steel,1),T(BuildTag.Form,1)},
                  Weapons=new[]{Blades}, Perks=new[]{("bighead",1),("rats",1)} },
            };
        }

        /// <summary>
        /// Assigned only in the static constructor above. Being readonly, no other code can
        /// reassign them; being private, nothing outside this class reads them, and here they are
        /// read only while All is built.
        /// </summary>
        private static readonly Type Bolt, Zap, Aura, Blades;
        /// <summary>
        /// Builds a (BuildTag, int) pair for a recipe's Tags array, with min defaulting to 1, so
        /// T(BuildTag.Holy) and T(BuildTag.Holy,1) give the same pair. Every call in All passes the
        /// number explicitly; for example, T(BuildTag.Steel,2) yields (Steel, 2).
        /// </summary>
        private static (BuildTag,int) T(BuildTag tag, int min = 1) => (tag, min);
        /// <summary>
        /// Builds a pair with the same (string, int) shape as the entries in each Perks array, with
        /// rank defaulting to 1. For example, P("heavy") gives ("heavy", 1), which equals the
        /// literal written in the Rope Boy entries.
        /// </summary>
        private static (string,int) P(string perk, int rank = 1) => (perk, rank);
        /// <summary>
        /// Being a const, this value is copied into code in other assemblies when that code is
        /// compiled, so a change here reaches them only after they are rebuilt. It equals the
        /// MinWeapons value set on the shared recipes that list three weapons.
        /// </summary>
        public const int TriadWeapons = 2;
        /// <summary>
        /// readonly fixes only the array reference: any code that can reach All can still replace a
        /// slot, and the change is seen by every later reader. Most entries set Element and
        /// Weapons, but Lucky Seven and Dumpster Golem set neither, so those members keep whatever
        /// default Recipe gives them. Lucky Seven is also the only entry with BloomStatus and
        /// Sigils, and Dumpster Golem is the only one using the Swarm template.
        /// </summary>
        public static readonly Recipe[] All;

        // Per-character cyberpunk flavour text.
        public static string CyberpunkExpression(string character)
        {
            // A switch on a string compares ordinally and case-sensitively, so "ropeboy" matches
            // but "RopeBoy" does not. The sixteen cases are exactly the Character values used in
            // All, so every per-character recipe finds its line. Null or any other id falls to
            // default without throwing, because C# routes a null string to the default label.
            switch (character)
            {
                // Each case returns a string literal, so every call gives back the same text and
                // nothing new is allocated per call.
                case "ropeboy": return "Rope hits fire neon bolts along the line; yanks call strikes at the collision";
                case "drunkunc": return "Crits drop neon bottles that arc to a second target";
                // The 40-90% heat band exists only in the returned wording; this method reads no
                // heat value and computes nothing from it.
                case "major": return "Heat band = clock speed: at 40-90% heat, strikes tick in time with his bursts";
                case "trashwizard": return "Junk minions are bots; scrap becomes circuit boards; death releases a strike";
                case "lunchlady": return "Vats of neon broth boil and arc between puddles";
                case "janitor": return "Circuit grid on the floor; bolts light the grid; Steam blinds";
                case "repoman": return "Ghost collectors are holo-drones; each trophy powers an arc";
                // The "one beat late" repetition is description only; the method returns this text
                // and triggers no behaviour.
                case "insomniac": return "Nightmare is a glitching hologram that repeats spells one beat late";
                case "exterminator": return "Nano-swarm instead of bugs; bursts arc between primed targets";
                case "clown": return "Neon fireworks; balloons are drones";
                case "fisherman": return "Cyber-eel line; lure is a router";
                case "crossingguard": return "Smart traffic signal; ghost cars are autonomous drones";
                case "beekeeper": return "Drone swarm; hive is a server rack";
                case "photographer": return "Silhouettes are holograms; each flash is a render";
                case "gravedigger": return "Digital crypts; graves are server nodes";
                case "mascot": return "Costume is a mech suit; creature form is a rogue AI";
                // The method returns an empty string rather than null, so callers can concatenate
                // or measure the result without a null check. For example,
                // CyberpunkExpression("Major") lands here because matching is case-sensitive.
                default: return "";
            }
        }

        /// <summary>
        /// Maps each Capstone to a one-line label that starts with the template name in capitals;
        /// the +30% and 8 s figures are fixed text, not computed values. The discard arm catches
        /// any other value, including an integer cast to Capstone that names no member, and returns
        /// an empty string instead of throwing. Bank and EchoCast have labels although no entry in
        /// All uses them. Each call gives one label, so Holy Smith's two templates take two calls,
        /// returning the SANCTUM and REAPER lines.
        /// </summary>
        public static string Describe(Capstone c) => c switch
        {
            Capstone.Pyre => "PYRE: Burning kills detonate",
            Capstone.Conduit => "CONDUIT: reactions jump; every 4th Charged hit calls a strike",
            Capstone.Sanctum => "SANCTUM: stand still for a blessed healing zone",
            Capstone.Reaper => "REAPER: Bleeding enemies take +30%; kills drop spectral blades",
            Capstone.Bank => "BANK: damage to held enemies is banked and paid on release",
            Capstone.EchoCast => "ECHO-CAST: every 4th signature attack repeats from your carrier",
            Capstone.Swarm => "SWARM: +1 carrier, longer carriers, an elite carrier every 8 s",
            Capstone.Bloom => "BLOOM: kills holding the build's status leave a zone of it",
            _ => ""
        };
    }
}
