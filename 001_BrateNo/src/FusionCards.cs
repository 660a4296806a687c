/*
 * Holds the authored text for each hero-and-weapon fusion card, keyed by "hero.type" ids, and
 * answers the UI's questions about a fused weapon. Static initialisation builds the card table,
 * then the static constructor copies each cost line onto its card, so every lookup sees costs
 * already attached. Get fetches a card, Stage turns two talent levels into a rung from 0 to 3, and
 * StageText and Roman turn that rung into the card's line and numeral. Default supplies a tint by
 * element. For finds the Fusion for a hero and weapon type, reading the live host's list when its
 * kit belongs to that hero and a cached catalog otherwise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The fused character cards: what two talents in one weapon's slot do together, at the
    /// blurb's stage and at stages Two and Three, plus what fusing costs.</summary>
    public static class FusionCards
    {
        /// <summary>
        /// Builds a card with its three stage texts and tint but no Cost; Cost stays null until the
        /// static constructor copies it in from costs. Passing null for three, as several blades
        /// cards do, leaves that card with no stage-3 line, so StageText returns null for it at
        /// rung 3.
        /// </summary>
        private static Entry E(string blurb, string two, string three, Color tint)
        {
            return new Entry { Blurb = blurb, Two = two, Three = three, Tint = tint };
        }

        /// <summary>
        /// Shorthand for an opaque colour: Unity's three-component Color constructor sets alpha to
        /// 1, so every tint built here is fully opaque. For example, C(1.00f, 0.72f, 0.20f) gives
        /// an orange with alpha 1.
        /// </summary>
        private static Color C(float r, float g, float b)
        {
            return new Color(r, g, b);
        }

        /// <summary>One fusion's card: its text per stage, its cost and its chip's colour.</summary>
        public sealed class Entry
        {
            /// <summary>
            /// Blurb is the rung-1 text, and it is also what StageText returns for rung 0 or any
            /// rung other than 2 and 3. Two and Three are the rung-2 and rung-3 lines, and Three
            /// can be null.
            /// </summary>
            public string Blurb, Two, Three;
            /// <summary>
            /// Not set through E: it is filled only by the static constructor from costs, and it
            /// stays null for any card whose id has no cost line.
            /// </summary>
            public string Cost;
            /// <summary>
            /// Chip colour: either one of the shared named tints below or a colour built inline
            /// with C.
            /// </summary>
            public Color Tint;
        }



        /// <summary>
        /// These named tints must stay declared above table. Static field initialisers run in
        /// textual order, so the table's initialiser reads Ember and Bolt only after they are
        /// assigned. Moving them below would leave those cards with the default Color, which is
        /// transparent black.
        /// </summary>
        private static readonly Color Ember = C(1.00f, 0.55f, 0.18f);
        /// <summary>
        /// No card in table uses Gold; it is read only by Default, as the tint for Holy weapons.
        /// </summary>
        private static readonly Color Gold = C(1.00f, 0.86f, 0.40f);
        private static readonly Color Bolt = C(0.45f, 0.75f, 1.00f);
        /// <summary>
        /// Default's tint for every element other than Fire, Holy and Shock; like Gold, no card in
        /// table uses it.
        /// </summary>
        private static readonly Color Steel = C(0.82f, 0.85f, 0.90f);

        /// <summary>
        /// Id of the hero whose roster catalog holds; For compares it with the requested hero to
        /// decide whether to rebuild. Only one hero is cached at a time, so asking for two heroes
        /// in turn without a matching live kit rebuilds on each switch.
        /// </summary>
        private static string catalogFor;
        /// <summary>
        /// Roster from FusionCatalog.Create for catalogFor. For reuses it whenever there is no host
        /// or the host's kit belongs to a different hero.
        /// </summary>
        private static List<Interaction> catalog;

        /// <summary>id "hero.type" → the entry.</summary>
        private static readonly Dictionary<string, Entry> table = new Dictionary<string, Entry>
        {
            // ---------------- Beekeeper ----------------
            ["beekeeper.bolt"] = E(
                "Bees fly out carrying embers: the first sting bursts the whole Fire Bolt volley out of its victim.",
                "Bees that die burning explode; Smoker becomes a flame dash.",
                "Phoenix Colony: burnt-out bees come back from the hive.", Ember),
            ["beekeeper.aura"] = E(
                "The aura is honey territory: bees rest 30% faster inside it.",
                "Homecomings inside it heal 50% more.",
                "Bees that stray past the rim are called straight home.", C(1.00f, 0.72f, 0.20f)),
            ["beekeeper.zap"] = E(
                "Thunder bees: resting bees crackle with charge, and a charged bee's sting calls the strike.",
                "Every stored spark adds 8% to the strikes.",
                "Smoker lets the whole hive's charge go as a storm.", Bolt),
            ["beekeeper.blades"] = E(
                "Wasps: every blade is a striped stinger with a bee riding the front.",
                "Riding bees sting anything near their blade.",
                null, C(1.00f, 0.75f, 0.15f)),

            // ---------------- Clown ----------------
            ["clown.bolt"] = E(
                "Hydrogen balloons with lit wicks: when one pops, the Fire Bolt volley goes up as fireworks.",
                "Mines chain-explode through the whole cluster.",
                "Finale: one pop sets off every mine within 8 m.", C(1.00f, 0.40f, 0.55f)),
            ["clown.aura"] = E(
                "A pink party ring: balloon mines circle inside it and heal you when they pop.",
                "Mines inside it last twice as long.",
                "The aura inflates them: pops 40% bigger.", C(1.00f, 0.35f, 0.75f)),
            ["clown.zap"] = E(
                "Neon balloons: strikes arc out of your balloons, and a charged pop zaps two more.",
                "Charged mines link up with lightning every volley.",
                "Balloon fields become lightning fences.", C(1.00f, 0.40f, 0.95f)),
            ["clown.blades"] = E(
                "Giant sewing pins orbit you and pop tied balloons on contact.",
                "Every pop spins the pins 20% faster.",
                "Each pop sprays four strips of balloon rubber.", C(0.95f, 0.85f, 0.95f)),

            // ---------------- Crossing Guard ----------------
            ["crossingguard.bolt"] = E(
                "Pressure Cooker: Fire Bolt banks in the sign during STOP, then every volley fires at once on GO.",
                "Banked burn spreads between Stopped enemies.",
                "Rolling Blackout: GO ignites every banked enemy in a wave.", C(1.00f, 0.35f, 0.15f)),
            ["crossingguard.aura"] = E(
                "A traffic light: the aura holds its breath through STOP and pulses 3x on GO.",
                "Every tick held during STOP adds to the GO pulse.",
                "Green phases heal you.", C(0.35f, 1f, 0.45f)),
            ["crossingguard.zap"] = E(
                "Strikes charge Stopped enemies, and every banked strike arcs out of the sign on GO.",
                "GO strikes every charged Stopped enemy at once.",
                "Crosswalks become live rails.", C(0.40f, 1f, 0.55f)),
            ["crossingguard.blades"] = E(
                "Little stop signs: they freeze during STOP and slam down on GO.",
                "Frozen signs bank +50% per second of STOP.",
                "GO flings them out along the spokes.", C(0.95f, 0.20f, 0.20f)),

            // ---------------- Drunk Uncle ----------------
            ["drunkunc.bolt"] = E(
                "Fire Bolt goes into the bottles: every bottle is a lit Molotov that shatters into burning glass.",
                "Booze puddles flash into fire.",
                "A critical bottle launches a rocket.", C(1.00f, 0.50f, 0.15f)),
            ["drunkunc.aura"] = E(
                "Happy Hour: a boozy mist that leaves enemies Tipsy, stumbling into each other.",
                "You get Buzzed off everything inside it.",
                "Full Buzz lights the mist into a burning halo.", C(0.95f, 0.75f, 0.30f)),
            ["drunkunc.zap"] = E(
                "Neon Sign: critical bottle hits call the lightning down instead of the staff.",
                "Strikes jump into glass puddles.",
                "Critical strikes chain to two more.", C(0.30f, 0.95f, 1f)),
            ["drunkunc.blades"] = E(
                "Broken bottles orbit you and leave glass wherever they cut.",
                "Every bottle drops glass as it spins.",
                "Crits throw a bottle outward; a new one grows back.", C(0.55f, 0.90f, 0.55f)),

            // ---------------- Exterminator ----------------
            ["exterminator.bolt"] = E(
                "Firebugs: the Fire Bolt volley crawls out of a bursting nest as burning beetles.",
                "Bursts leave crawling ember bugs behind.",
                "Backdraft: fire chains through every gas cloud.", C(1.00f, 0.50f, 0.12f)),
            ["exterminator.aura"] = E(
                "A fumigation ring: infested enemies inside slow down and prime 50% faster.",
                "Bursts inside the ring heal you.",
                "Every 8 s it detonates everything 70% primed.", C(0.75f, 1f, 0.20f)),
            ["exterminator.zap"] = E(
                "UV bug zapper: violet arcs leave the nozzle for the most infested target in reach.",
                "A struck burst arcs to two primed neighbours.",
                "Cascade: the chain runs while targets stay primed.", C(0.70f, 0.40f, 1f)),
            ["exterminator.blades"] = E(
                "Snapping beetle mandibles orbit you; every cut primes infestation.",
                "Bleeding + infested = Carrion swarms.",
                "Bursts fling the jaws out and they scuttle back.", C(0.60f, 0.38f, 0.20f)),

            // ---------------- Fisherman ----------------
            ["fisherman.bolt"] = E(
                "Boil the Pot: the bobber glows red and the crowd round the lure boils over into steam.",
                "Steam lasts twice as long; the lure pulls further.",
                "Geyser: the reel boils over and launches them.", C(1.00f, 0.35f, 0.25f)),
            ["fisherman.aura"] = E(
                "Tide Pool: the aura sits round the bait, soaking and slowing the crowd.",
                "It swells with every enemy on the lure.",
                "Tidal Wave: the reel sends a wave out.", C(0.30f, 0.95f, 0.75f)),
            ["fisherman.zap"] = E(
                "Eel Strike: lightning runs down the fishing line into whatever crowds the lure.",
                "Electrocutes zap down the whole line.",
                "The lure becomes a lightning rod.", C(0.35f, 0.80f, 1f)),
            ["fisherman.blades"] = E(
                "Barbed fish hooks orbit on fine lines, snagging and dragging enemies.",
                "Hooked enemies are dragged to the lure.",
                null, C(0.85f, 0.88f, 0.95f)),

            // ---------------- Gravedigger ----------------
            ["gravedigger.bolt"] = E(
                "Hellmouth: Fire Bolt comes out of the ground as charged graves belch the volley.",
                "Full graves erupt in a pillar of fire.",
                "Volcano: three graves merge into a lava field.", C(1.00f, 0.32f, 0.10f)),
            ["gravedigger.aura"] = E(
                "Hallowed Ground: the aura lies on your graves and heals you for every soul they take.",
                "Charged graves smite undead and elites.",
                "Cathedral: one grave's aura spreads to every grave nearby.", C(0.80f, 1f, 0.85f)),
            ["gravedigger.zap"] = E(
                "Tombstone rods: strikes arc up out of your graves, charging them.",
                "Charged graves electrocute everything around them.",
                "Thunder Crypt: graves call their own lightning.", C(0.55f, 0.85f, 1f)),
            ["gravedigger.blades"] = E(
                "Bone saws orbit you and spray shards whenever they pass a grave.",
                "Stand still and they guard the nearest grave.",
                null, C(0.92f, 0.88f, 0.78f)),

            // ---------------- Insomniac ----------------
            ["insomniac.bolt"] = E(
                "Burning feathers: a charged smack bursts the pillow, and the nightmare throws it again a beat later.",
                "The echo flanks: an extra bolt at whatever's nearest you.",
                "At full Dread: a barrage in every direction.", C(0.80f, 0.45f, 1f)),
            ["insomniac.aura"] = E(
                "Twin dream sigils: the nightmare carries a second aura ring.",
                "Both rings feed Dread.",
                "At the lunge the rings merge and slam down.", C(0.45f, 0.40f, 1f)),
            ["insomniac.zap"] = E(
                "Premonition: the nightmare calls a weak strike, then the real bolt drops on the same spot.",
                "The second strike is Judgement on the Blessed.",
                "Lightning follows the nightmare.", C(0.70f, 0.50f, 1f)),
            ["insomniac.blades"] = E(
                "Ghost blades: violet wisps orbit you and the nightmare too.",
                "Every pillow smack swings the blades.",
                null, C(0.75f, 0.60f, 1f)),

            // ---------------- Janitor ----------------
            ["janitor.bolt"] = E(
                "Scalding Mop: a loaded mop steams, and the sweep ends in jets of boiling water.",
                "Steam clouds linger over your wet trail.",
                "Deep Clean blasts a steam geyser along the sweep.", C(1.00f, 0.60f, 0.35f)),
            ["janitor.aura"] = E(
                "Holy Water: your puddles glow, and they heal you while you stand in them.",
                "Blessed puddles smite undead.",
                "Deep Clean sends out a wave of blessing.", C(0.75f, 0.92f, 1f)),
            ["janitor.zap"] = E(
                "Live Floor: strikes come up out of your puddles into whoever's standing in them.",
                "The charge jumps from puddle to puddle.",
                "Lightning follows your footsteps.", C(0.40f, 0.75f, 1f)),
            ["janitor.blades"] = E(
                "Squeegees orbit you, flat to the floor, mopping wet streaks as they go.",
                "Wet, bleeding enemies Rust: −30% armor.",
                "Deep Clean throws a ring of puddles.", C(1.00f, 0.85f, 0.20f)),

            // ---------------- Lunch Lady ----------------
            ["lunchlady.bolt"] = E(
                "Flambé: a ladle goes up in a whoosh and the burning slop lets the whole volley loose.",
                "Food caught in the fire comes out cooked.",
                "Kitchen Fire: puddles burn on, cooked food buffs you.", C(1.00f, 0.55f, 0.25f)),
            ["lunchlady.aura"] = E(
                "Warm cafeteria light: slop inside the ring is Blessed and heals you.",
                "Hold 7 helpings instead of 5.",
                "Kills in the ring return as food twice as often.", C(1.00f, 0.90f, 0.60f)),
            ["lunchlady.zap"] = E(
                "Fork in the microwave: the ladle sparks, and strikes boil the slop from inside.",
                "Boiling slop steams, cooking food and slowing enemies.",
                "Struck twice, it erupts as a geyser.", C(1.00f, 0.95f, 0.45f)),
            ["lunchlady.blades"] = E(
                "Cleavers and carving forks orbit you, scooping slop and flinging free globs.",
                "Carved food splits in two.",
                null, C(0.85f, 0.85f, 0.90f)),

            // ---------------- Major ----------------
            ["major.bolt"] = E(
                "Plasma Slugs: Fire Bolt loads the plasma pod and bursts end in a plasma volley.",
                "Bolts pierce at high heat.",
                "Above 80% heat they become homing Redline Missiles.", C(0.40f, 0.95f, 1f)),
            ["major.aura"] = E(
                "Reactor Ring: the aura swells and burns white with your heat.",
                "It ticks faster when hot.",
                "Overheat blasts it out as a holy shockwave.", C(0.60f, 0.85f, 1f)),
            ["major.zap"] = E(
                "Tesla rounds: the staff charges your rifle coils and the burst's last shot arcs out.",
                "Strikes go for Charged targets.",
                "Overheat strikes every Charged enemy at once.", C(0.45f, 0.90f, 1f)),
            ["major.blades"] = E(
                "Frag Blades: live grenades orbit you and blow up on contact.",
                "Blasts chain to nearby grenades.",
                "Overheat lobs them out as rolling grenades.", C(0.55f, 0.75f, 0.30f)),

            // ---------------- Mascot ----------------
            ["mascot.bolt"] = E(
                "Pep Rally Pyro: the costume holds three volleys for the tear's firework ring, and every bump shoots a sparkler volley off its head.",
                "The creature breathes fire with every swipe.",
                "Fire Breathing: double-rate bolts while it's out.", C(1.00f, 0.45f, 0.20f)),
            ["mascot.aura"] = E(
                "School Spirit: team colours in costume, and the costume mends 50% faster inside.",
                "Creature form: a blood-red aura that hits twice as hard.",
                "The tear sends a cheer wave and the costume comes back full.", C(0.35f, 0.55f, 1f)),
            ["mascot.zap"] = E(
                "Jumbotron: hits the costume soaks up are stored, and the tear lets them out as a storm.",
                "The tear releases a strike per 10 damage stored.",
                "Every creature swipe discharges a strike.", C(1.00f, 0.85f, 0.30f)),
            ["mascot.blades"] = E(
                "Fluffy pom-poms guard you tight in costume, hitting twice as often.",
                "The creature turns them into wide-swinging claws.",
                "It throws the claws as a spinning pair.", C(1.00f, 0.82f, 0.30f)),

            // ---------------- Photographer ----------------
            ["photographer.bolt"] = E(
                "Muzzle Flash: every silhouette fires a Fire Bolt from its lens as it's released.",
                "Developed shots lead their targets.",
                "Negative Burn: a burning afterimage at the target.", C(1.00f, 0.60f, 0.95f)),
            ["photographer.aura"] = E(
                "Exposure: every camera flash loads the aura and triples its next tick.",
                "Silhouettes taken in the aura are Blessed.",
                "Every 10 s: one huge 360° photograph.", C(0.85f, 1f, 1f)),
            ["photographer.zap"] = E(
                "Flashbulb: released silhouettes call lightning where they hit.",
                "Charged captures strike twice.",
                "Strobe Chain: strikes jump between silhouettes.", C(0.90f, 0.95f, 1f)),
            ["photographer.blades"] = E(
                "Film reels orbit you trailing film, and every silhouette carries a cut.",
                "Silhouettes pierce one more enemy.",
                null, C(0.60f, 0.60f, 0.70f)),

            // ---------------- Repo Man ----------------
            ["repoman.bolt"] = E(
                "Branding hook: a red-hot bite brands its debtor and bursts burning rivets into the crowd, the Marked first and 30% harder.",
                "Brand: every Marked enemy burns.",
                "Teeth trophies add pierce and fire to every bolt.", C(1.00f, 0.35f, 0.20f)),
            ["repoman.aura"] = E(
                "Debtor's Prison: a spectral cell. Whoever it holds for three ticks is slowed and takes 25% more holy damage.",
                "It heals you for every debtor it holds.",
                "It drags the Marked toward you.", C(0.30f, 1f, 0.85f)),
            ["repoman.zap"] = E(
                "Live chain: the hook crackles, and its bite arcs the strikes through the debtor into the crowd round it.",
                "Recently hooked enemies get a strike too.",
                "A Marked kill calls Judgement.", C(0.45f, 0.80f, 1f)),
            ["repoman.blades"] = E(
                "Spectral hooks orbit you and ride the chain out to cut along it.",
                "Blade kills drop two trophies.",
                null, C(0.35f, 1f, 0.85f)),

            // ---------------- Rope Boy ----------------
            ["ropeboy.bolt"] = E(
                "Harpoon Flares: Fire Bolt lights the rope, and the burning throw bursts into tethered flares.",
                "Fire spreads along the tethers.",
                "A flare on a nearly snared enemy reels it in.", C(1.00f, 0.50f, 0.15f)),
            ["ropeboy.aura"] = E(
                "Slack Ring: the aura is a hemp rope loop, and every tick adds a snare stack.",
                "Fully snared enemies are yanked to your feet.",
                "Their landing sets off a holy pulse.", C(0.90f, 0.75f, 0.45f)),
            ["ropeboy.zap"] = E(
                "Live rope: the staff goes quiet and the next throw crackles, lightning running down the line.",
                "Charge runs along every tether.",
                "Yanked enemies crash into Ball Lightning.", Bolt),
            ["ropeboy.blades"] = E(
                "Chainsaws whirl round you on a chain, chewing through whatever they swing into.",
                "They drag snared enemies round the orbit.",
                null, C(1.00f, 0.47f, 0.08f)),

            // ---------------- Trash Wizard ----------------
            ["trashwizard.bolt"] = E(
                "Dumpster Fire: every piece of junk flies burning, and lit tyres shed Fire Bolts as they bounce.",
                "Scrap piles flash into fire and build burning minions.",
                "Pyre Golems: burning minions explode when they fall.", C(1.00f, 0.50f, 0.15f)),
            ["trashwizard.aura"] = E(
                "Stench Cloud: a sickly green stink with flies, and kills inside drop 50% more scrap.",
                "Minions in the stench last twice as long.",
                "Every 10 s it rots a scrap pile into a minion.", C(0.60f, 0.90f, 0.25f)),
            ["trashwizard.zap"] = E(
                "Hexed junk: a crackling green piece calls a strike on everything it bonks.",
                "Charged minions arc to each other.",
                "Storm Heap: a pile struck 3 times becomes an elite.", C(0.40f, 1f, 0.45f)),
            ["trashwizard.blades"] = E(
                "Scrap Flock: cans, hubcaps and boots orbit you, one more for every scrap you carry.",
                "Shards spend scrap for double hits.",
                "Blade kills drop scrap piles.", C(0.75f, 0.70f, 0.60f)),
        };



        /// <summary>
        /// Cost lines, keyed by the same "hero.type" ids as table. They are read only during type
        /// initialisation: the static constructor copies each one onto its card's Cost, and a key
        /// with no matching card is dropped without any error.
        /// </summary>
        private static readonly Dictionary<string, string> costs = new Dictionary<string, string>
        {
            ["beekeeper.bolt"] = "An ember bee brings no honey home.",
            ["beekeeper.aura"] = "Bees that stray 3 m past the ring are called straight home.",
            ["beekeeper.zap"] = "Bees rest 15% longer, and a resting bee can't sting.",
            ["beekeeper.blades"] = "Bees riding the blades leave the sorties; stings deal 15% less.",
            ["clown.bolt"] = "Hydrogen mines go off when you walk within 1.5 m, and burn you (2.5% max HP).",
            ["clown.aura"] = "Aura damage -25%.",
            ["clown.zap"] = "Pop arcs and links only fire on the staff's beat.",
            ["clown.blades"] = "Pins pop tied balloons early, at plain strength (no Long Fuse bonus).",
            ["crossingguard.bolt"] = "Fire Bolt deals half damage to anything that isn't Stopped.",
            ["crossingguard.aura"] = "The aura deals no damage during STOP.",
            ["crossingguard.zap"] = "The staff only strikes on GO.",
            ["crossingguard.blades"] = "The signs stop cutting during STOP.",
            ["drunkunc.bolt"] = "Burning glass burns you too, and Buzz throws the eruptions off aim.",
            ["drunkunc.aura"] = "Buzz fills 30% faster, and your aim is 30% worse.",
            ["drunkunc.zap"] = "The staff only strikes on critical bottle hits.",
            ["drunkunc.blades"] = "-1 blade; glass fades 30% sooner.",
            ["exterminator.bolt"] = "A burning burst spreads no bugs, and its victim can't be primed again for 4 s.",
            ["exterminator.aura"] = "The aura deals only 30% damage to enemies with no infestation.",
            ["exterminator.zap"] = "Strikes deal no damage to enemies with no infestation.",
            ["exterminator.blades"] = "-1 blade, and each blade hits an enemy half as often.",
            ["fisherman.bolt"] = "Boiling a lure uses up its soak for that cast.",
            ["fisherman.aura"] = "The aura leaves you for the bait, and is 20% smaller with no lure out.",
            ["fisherman.zap"] = "Zaps down the line can reach you (2% max HP).",
            ["fisherman.blades"] = "The hooks drop back to your hand for 1.5 s after every reel.",
            ["gravedigger.bolt"] = "Fire from the graves burns hearts and food lying in it.",
            ["gravedigger.aura"] = "The aura is silent unless you're within 4 m of a grave.",
            ["gravedigger.zap"] = "Strikes deal half damage more than 6 m from a grave.",
            ["gravedigger.blades"] = "Stand still and the saws leave you to guard a grave.",
            ["insomniac.bolt"] = "Fire Bolt's own damage -15% (the echo carries the rest).",
            ["insomniac.aura"] = "Both rings are 20% smaller.",
            ["insomniac.zap"] = "The first strike on each spot deals 25% less.",
            ["insomniac.blades"] = "-1 blade on you (the nightmare carries its own).",
            ["janitor.bolt"] = "Steam boils away the puddle it rises from.",
            ["janitor.aura"] = "Puddles deal 20% less damage.",
            ["janitor.zap"] = "Your live puddles zap you if you stand in them (2% max HP).",
            ["janitor.blades"] = "-1 blade; puddles 20% smaller.",
            ["lunchlady.bolt"] = "Raw food spoils after 8 s, and burning puddles burn you.",
            ["lunchlady.aura"] = "Aura damage -25%.",
            ["lunchlady.zap"] = "Within 2 m of a boiling puddle, Fire Bolt and the Lightning Staff go quiet.",
            ["lunchlady.blades"] = "Every scoop shrinks a puddle by 15%.",
            ["major.bolt"] = "Plasma volleys add heat, and nothing loads while Overheated.",
            ["major.aura"] = "Cold rifles shrink the ring 30% and slow its ticks 30%.",
            ["major.zap"] = "The staff goes dark for 1 s after an Overheat.",
            ["major.blades"] = "Grenades don't cut, and blasts within 1.5 m hurt you (2% max HP) below 6 Armor.",
            ["mascot.bolt"] = "In costume, past the three volleys held for the tear, Fire Bolt only goes out as 60% sparklers.",
            ["mascot.aura"] = "The aura is 20% smaller in costume.",
            ["mascot.zap"] = "More than 40 stored shocks you at the tear (3% max HP).",
            ["mascot.blades"] = "In costume the orbit is half as wide.",
            ["photographer.bolt"] = "Silhouettes no longer charge out; they only shoot.",
            ["photographer.aura"] = "The camera's cone is 30% narrower.",
            ["photographer.zap"] = "The staff only strikes when silhouettes are released.",
            ["photographer.blades"] = "The orbit drops for 0.3 s after every flash.",
            ["repoman.bolt"] = "Fire Bolt only leaves a hooked debtor, and the Marked take the first bolts.",
            ["repoman.aura"] = "The cell is 15% smaller.",
            ["repoman.zap"] = "The staff only strikes when a hook bites, and the hooked and the Marked take up to half the strikes.",
            ["repoman.blades"] = "The orbit drops for 0.8 s whenever a hook reels in.",
            ["ropeboy.bolt"] = "-1 bolt per volley, and flares spend snare stacks.",
            ["ropeboy.aura"] = "Aura damage -40%.",
            ["ropeboy.zap"] = "Strikes go for snared enemies first; the rest are struck much less.",
            ["ropeboy.blades"] = "The orbit is 15% tighter and drops for 1 s whenever you yank.",
            ["trashwizard.bolt"] = "Burning minions live 30% shorter.",
            ["trashwizard.aura"] = "The aura is 20% smaller, and kills outside it drop 30% less scrap.",
            ["trashwizard.zap"] = "One strike per volley goes into raising a minion, not into an enemy.",
            ["trashwizard.blades"] = "Shards and minions share the same scrap.",
        };

        /// <summary>
        /// Runs once, after all the static field initialisers above, so table and costs are both
        /// filled by the time the loop reads them.
        /// </summary>
        static FusionCards()
        {
            // Iterates costs, not table, so a card with no cost line is never visited and keeps
            // Cost null.
            foreach (var cost in costs)
            {
                Entry e;
                // Entry is a class, so the instance TryGetValue hands back is the one stored in
                // table. Setting its Cost changes the card that Get later returns, with no need to
                // write it back.
                if (table.TryGetValue(cost.Key, out e))
                    e.Cost = cost.Value;
            }
        }

        /// <summary>The authored card for a fusion; null for an id without one.</summary>
        public static Entry Get(string id)
        {
            Entry e;
            // id is checked for null first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. An unknown id returns null, and so does a
            // differently cased one, since the default string comparer is case-sensitive. The
            // result is the shared table instance, so a change a caller makes to it shows up on
            // later lookups.
            return id != null && table.TryGetValue(id, out e) ? e : null;
        }

        /// <summary>The neutral fallback tint, by the weapon's element.</summary>
        public static Color Default(Element e)
        {
            // Picks by exact element: Fire gives Ember, Holy gives Gold and Shock gives Bolt. Any
            // other value falls through to Steel.
            return e == Element.Fire ? Ember
                : e == Element.Holy ? Gold
                : e == Element.Shock ? Bolt
                : Steel;
        }

        /// <summary>A fused character's own weapon at its rung (0-3, capped at
        /// <paramref name="maxStage"/>).</summary>
        public static int Stage(int sharedLevel, int signatureLevel, int maxStage)
        {
            // A shared level of 0 or below means the fusion is not in play, so the rung is 0
            // whatever the signature level is.
            if (sharedLevel <= 0) return 0;
            // Any positive shared level reaches rung 1; for example, shared 3 with signature 2
            // stays at 1.
            int stage = 1;
            // Rung 2 needs only one of the two levels to reach 4, so shared 5 with signature 1 and
            // shared 3 with signature 5 both give 2.
            if (sharedLevel >= 4 || signatureLevel >= 4) stage = 2;
            // Rung 3 needs both: shared at least 8 and signature at least 4. Shared 9 with
            // signature 3 stays at 2 because the signature check fails, while shared 8 with
            // signature 4 gives 3.
            if (sharedLevel >= 8 && signatureLevel >= 4) stage = 3;
            // The cap applies last, after both thresholds: shared 8 with signature 4 and maxStage
            // 2 returns 2, and with maxStage 1 it returns 1.
            return Mathf.Min(stage, maxStage);
        }

        /// <summary>The roman numeral of a fusion's stage; empty for any other stage.</summary>
        public static string Roman(int stage)
        {
            // Only rungs 1 to 3 have a numeral. Rung 0, which Stage returns for an inactive
            // fusion, and any out-of-range value give the empty string rather than null.
            return stage == 1 ? "I" : stage == 2 ? "II" : stage == 3 ? "III" : "";
        }



        /// <summary>What a fusion's card says at rung <paramref name="stage"/>: Three at 3, Two at 2,
        /// the blurb otherwise. Null for no card.</summary>
        public static string StageText(Entry e, int stage)
        {
            // A null card, as Get returns for an unknown id, gives null rather than throwing, so
            // Get's result can be passed straight in.
            if (e == null) return null;
            // Rungs 0 and 1, and any other value, fall to Blurb. At rung 3 the value comes
            // straight from Three, which is null for cards authored without one, such as
            // beekeeper.blades; there is no fallback to Two.
            return stage == 3 ? e.Three : stage == 2 ? e.Two : e.Blurb;
        }


        /// <summary>The fusion built on this weapon type for a hero; null if there is none.</summary>
        public static Fusion For(string hero, Type weapon)
        {
            // A null or empty hero, or a null weapon type, returns null before any host or catalog
            // work, so neither cache field changes for such a call.
            if (string.IsNullOrEmpty(hero) || weapon == null) return null;
            var host = FusionHost.Instance;
            // The host's list is used only when the host, its Kit and the Kit's Definition are all
            // non-null and the Definition's Id equals the requested hero exactly. Otherwise all
            // stays null and the cached catalog is used instead.
            IReadOnlyList<Interaction> all = host != null && host.Kit != null && host.Kit.Definition != null
                                          && host.Kit.Definition.Id == hero
                ? host.All
                : null;
            if (all == null)
            {
                // No live kit for this hero: build the roster once per hero and keep it.
                if (catalogFor != hero)
                {
                    // catalogFor is updated together with catalog so that later calls for the same
                    // hero skip Create. Calls answered from a matching live kit never touch these
                    // fields, so the cached list survives them.
                    catalogFor = hero;
                    catalog = FusionCatalog.Create(hero);
                }
                // Both branches leave all pointing at a list of Interaction, and from here the
                // search works the same whether it came from the host or the cache.
                all = catalog;
            }
            // Scans in list order and returns the first match. If two fusions in one roster share
            // a weapon type, the earlier one is always the one returned.
            foreach (Interaction i in all)
            {
                // The as cast yields null for entries that are not a Fusion, so other kinds of
                // Interaction are passed over rather than causing an exception.
                Fusion f = i as Fusion;
                // The Type comparison is exact, so a weapon type that derives from SharedWeapon
                // does not match it.
                if (f != null && f.SharedWeapon == weapon) return f;
            }
            // Reached when the roster holds no Fusion built on this weapon type, which includes an
            // empty roster.
            return null;
        }
    }
}
