/*
 * Declares the game's fixed roster of sixteen playable characters as static CharacterDefinition
 * objects. Each is filled in by an object initializer with display text, a Unity Color accent, the
 * Type of its weapon and kit, base stat pairs, rating numbers, a model-building method, animation
 * angles and a perk list. Nothing here is computed: every value is a literal, a typeof expression
 * or a method-group reference, so each definition is built once during static initialization and
 * read afterwards through its field or through All. All gathers the same sixteen references and
 * must stay below them, because C# runs static field initializers from top to bottom.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Holds no methods and no per-run state, only readonly references set at type initialization.
    /// The sixteen character Ids are all different, and several differ from the display Name
    /// ("major" for Major Overkill, "janitor", "clown", "fisherman"), so anything matched by Id has
    /// to use these exact strings. Perk Ids are unique inside each character's list but repeat
    /// between characters: "heavy" appears for Rope Boy and Night Fisherman, and "wide" for Night
    /// Janitor and Photographer. The percentages written inside Description, MechanicText and Catch
    /// strings are plain text, and this file computes nothing from them.
    /// </summary>
    public static class CharacterRoster
    {
        /// <summary>
        /// Has the lowest MaxHealth in the roster (75) and the highest MoveSpeed (8.8). It also has
        /// the largest BossDamage (3.5), CrowdDamage (4.8) and ArmSwing (34) of all sixteen
        /// entries. HitRadius, ArmRestL, ArmRestR and Sway are not set, so they keep whatever
        /// defaults CharacterDefinition declares. The backslash-quote escapes in Quote store the
        /// quotation marks as part of the string. Of the five perks only "extra" sets MaxRank (2).
        /// Three perks fall under "Cat's Cradle" and two under "Wrecking Ball", and "heavy", "fast"
        /// and "extra" each carry a Catch string.
        /// </summary>
        public static readonly CharacterDefinition RopeBoy = new CharacterDefinition
        {
            Id = "ropeboy",
            Name = "Rope Boy",
            Title = "The budget superhero",
            Quote = "\"Bitten by a radioactive hardware-store receipt.\"",
            Description =
                "A homemade hero in a crooked mask, gardening gloves and a climbing harness loaded with rope. " +
                "He takes himself far more seriously than anyone else does.",
            Accent = new Color(0.95f, 0.30f, 0.30f),
            WeaponType = typeof(RopeWeapon),
            WeaponName = "Hardware Store Special",
            WeaponText = "Throws a weighted rope that damages enemies on the way out and harder on the way back.",
            KitType = typeof(RopeBoyKit),
            MechanicName = "Tangled Up",
            MechanicText =
                "Hits build snare stacks. Fully snared enemies get yanked into their friends for collision damage. " +
                "Bosses won't budge, so they take bonus damage instead.",
            AbilityName = "Questionable Grappling Hook",
            AbilityText = "Fling the rope at the scenery and reel yourself in, clotheslining everything on the way.",
            Weakness = "Paper-thin. You need to line up the return throw to do real damage.",
            Playstyle = "Mobile crowd control with deeply satisfying enemy collisions.",
            LateRunGoal = "Ropes ricochet between enemies and pull whole groups into a spinning knot of destruction.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 75f), (StatType.MoveSpeed, 8.8f) },
            BossDamage = 3.5f,
            CrowdDamage = 4.8f,
            Chaos = 3,
            Complexity = 3,
            BuildModel = CharacterModels.BuildRopeBoy,
            ArmSwing = 34f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "heavy",   Name = "Heavier Weights", Path = "Wrecking Ball",
                    Description = "+35% rope damage and +1 snare stack per hit. The weight gets visibly heavier.", Catch = "-12% throw speed" },
                new PerkDefinition { Id = "physics", Name = "Physics Degree (Online)", Path = "Wrecking Ball",
                    Description = "+50% collision damage. Yanked enemies fly further and faster." },
                new PerkDefinition { Id = "fast",    Name = "Faster Throws", Path = "Cat's Cradle",
                    Description = "+22% throw rate.", Catch = "-10% rope damage" },
                new PerkDefinition { Id = "reach",   Name = "Longer Reach", Path = "Cat's Cradle",
                    Description = "+25% rope length and a longer grapple." },
                new PerkDefinition { Id = "extra",   Name = "Extra Rope", Path = "Cat's Cradle", MaxRank = 2,
                    Description = "+1 rope per throw, aimed at a different enemy.", Catch = "-12% rope damage" },
            },
        };

        /// <summary>
        /// Is one of only two characters with four stat pairs, and the only one given both
        /// CritChance (0.08) and Luck (0.10) on top of MaxHealth 110 and MoveSpeed 7.6. Sway is 4,
        /// the largest value set anywhere in the roster. Chaos 5 ties with Birthday Clown for the
        /// highest, while Complexity is at the minimum used here (1). The three-argument Color
        /// constructor leaves alpha at 1, as in every Accent in this file. None of the five perks
        /// sets MaxRank. Three sit under "Open Bar" and two under "High Roller", and only "more"
        /// and "crit" carry a Catch string.
        /// </summary>
        public static readonly CharacterDefinition DrunkUnc = new CharacterDefinition
        {
            Id = "drunkunc",
            Name = "Drunk Unc",
            Title = "Failing upward",
            Quote = "\"He has no idea what's happening. Somehow, it's working.\"",
            Description =
                "An overconfident uncle in a stained tank top, cargo shorts and sandals, hauling a cooler. " +
                "He's treating the apocalypse like a cookout that got out of hand.",
            Accent = new Color(1f, 0.72f, 0.20f),
            WeaponType = typeof(BottleWeapon),
            WeaponName = "Last Call",
            WeaponText = "Hurls beer bottles at the monsters. They smash over whoever they hit, splash the ones beside them and leave sharp patches of broken glass.",
            KitType = typeof(DrunkUncKit),
            MechanicName = "Liquid Luck",
            MechanicText = "The Buzz meter rises as you fight. More buzz = more crits and more bonus bottles, but much worse aim.",
            AbilityName = "Accidental Dodge",
            AbilityText = "Trip forward into a roll that dodges everything. Narrowly dodging an attack empowers your next bottle.",
            Weakness = "Unreliable at long range, and the more buzzed he gets the more bottles go wide.",
            Playstyle = "Luck-driven area damage that snowballs into explosive chain reactions.",
            LateRunGoal = "Crits chain into bouncing bottles that end with the occasional exploding cooler.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 110f), (StatType.MoveSpeed, 7.6f), (StatType.CritChance, 0.08f), (StatType.Luck, 0.10f) },
            BossDamage = 1.0f,
            CrowdDamage = 1.7f,
            Chaos = 5,
            Complexity = 1,
            BuildModel = CharacterModels.BuildDrunkUnc,
            ArmSwing = 22f,
            Sway = 4f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "more",    Name = "Another Round", Path = "Open Bar",
                    Description = "+1 bottle per throw.", Catch = "-10% bottle damage" },
                new PerkDefinition { Id = "splash",  Name = "Bigger Shatter", Path = "Open Bar",
                    Description = "+30% shatter radius." },
                new PerkDefinition { Id = "glass",   Name = "Nobody Sweeps Up", Path = "Open Bar",
                    Description = "Glass patches last 60% longer and cut 40% deeper." },
                new PerkDefinition { Id = "crit",    Name = "Liquid Courage", Path = "High Roller",
                    Description = "+0.5x crit damage. Crit bottles glow gold.", Catch = "Buzz fades 25% faster" },
                new PerkDefinition { Id = "ricochet", Name = "Lucky Ricochet", Path = "High Roller",
                    Description = "Crits have a 35% chance to bounce a free bottle at another enemy. Those can crit too." },
            },
        };

        /// <summary>
        /// Is the only definition that sets FirstRunPick, and it sets it to true. Its Stats list
        /// Armor (4, the highest) before MoveSpeed (6.5, the lowest), so the order of pairs is not
        /// the same across characters. MaxHealth 170 and HitRadius 0.9 are both the largest in the
        /// roster. ArmSwing 6 is the smallest swing, with both arms resting at -75. Seven perks are
        /// listed. The two "Signature Build" perks, "sustain" and "furnace", each have MaxRank 1
        /// and Transformation true, and each names the other in HiddenBy, so the pairing runs both
        /// ways.
        /// </summary>
        public static readonly CharacterDefinition MajorOverkill = new CharacterDefinition
        {
            Id = "major",
            Name = "Major Overkill",
            Title = "Excessive force, insufficient funding",
            Quote = "\"Stealth is what happens when there are no witnesses left.\"",
            Description =
                "A hulking marine in a battered exosuit with mismatched panels, warning stickers and a tiny " +
                "cooling fan working overtime. Carries two absurdly oversized laser rifles.",
            Accent = new Color(0.35f, 0.85f, 1f),
            WeaponType = typeof(TwinRiflesWeapon),
            WeaponName = "Twin Problems",
            WeaponText = "Dual rifles fire alternating bursts at nearby enemies. Extra projectiles add shots to each burst.",
            KitType = typeof(MajorOverkillKit),
            MechanicName = "Redline",
            MechanicText =
                "Sustained fire builds heat and speeds up your shooting. Max heat overheats the rifles and they shut off for a moment.",
            AbilityName = "Breach Protocol",
            AbilityText = "A short armoured charge that bowls enemies aside and vents heat. You can't be hurt mid-charge.",
            Weakness = "Slow, with a huge hitbox. Bad heat management leaves you defenceless.",
            Playstyle = "Durable sustained damage with a deliberate overheat rhythm.",
            LateRunGoal = "At high heat the rifles spin up into rotary cannons, and cooling down releases a damaging shockwave.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 170f), (StatType.Armor, 4f), (StatType.MoveSpeed, 6.5f) },
            HitRadius = 0.9f,
            BossDamage = 2.6f,
            CrowdDamage = 0.5f,
            Chaos = 2,
            Complexity = 1,
            FirstRunPick = true,
            BuildModel = CharacterModels.BuildMajor,
            ArmSwing = 6f,
            ArmRestL = -75f,
            ArmRestR = -75f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "cooling",  Name = "Improved Cooling", Path = "Bullet Hose",
                    Description = "Each shot adds 20% less heat, and overheats end sooner. The tiny fan gets less tiny.",
                    Catch = "Running hot speeds up your shooting 15% less" },
                new PerkDefinition { Id = "burst",    Name = "Longer Bursts", Path = "Bullet Hose",
                    Description = "+2 shots per burst.", Catch = "+10% heat per shot" },
                new PerkDefinition { Id = "pierce",   Name = "Piercing Rounds", Path = "Bullet Hose",
                    Description = "Shots pierce +1 enemy and fly longer." },
                new PerkDefinition { Id = "explosive", Name = "Explosive Ammunition", Path = "Demolition",
                    Description = "Shots explode on impact for 45% splash damage.", Catch = "-12% fire rate" },
                new PerkDefinition { Id = "retaliate", Name = "Armor-Powered Retaliation", Path = "Demolition",
                    Description = "+2 Armor. Taking a hit fires a shockwave that scales with your Armor (up to 30)." },
                new PerkDefinition { Id = "sustain", Name = "Thermal Discipline", Path = "Signature Build", MaxRank = 1,
                    HiddenBy = new[] { "furnace" }, Transformation = true,
                    Description = "Sustained gunner: the rifles can no longer overheat. Heat settles around 65% while firing, and +25% damage while heat is between 40% and 90%. Stay in the band.",
                    Catch = "-15% fire rate and heat speeds fire a quarter as much; Breach Protocol no longer vents heat" },
                new PerkDefinition { Id = "furnace", Name = "Furnace Protocol", Path = "Signature Build", MaxRank = 1,
                    HiddenBy = new[] { "sustain" }, Transformation = true,
                    Description = "Furnace bruiser: heat builds 40% faster. Overheating blasts a big crowd-clearing pulse, grants +4 Armor while cooling, and ends 40% sooner.",
                    Catch = "-20% rifle damage until you overheat" },
            },
        };

        /// <summary>
        /// Is the only character whose Stats include PickupRange (5.5), next to MaxHealth 80 and
        /// MoveSpeed 8.2. BossDamage (2.1) is more than four times CrowdDamage (0.5). Only the
        /// right arm gets a rest angle (-20). The left one keeps the CharacterDefinition default,
        /// as do HitRadius and Sway. Three perks fall under "Landfill Legion" and two under
        /// "Garbage Physics". None of them sets MaxRank, and only "recycling" and "decoy" carry a
        /// Catch string.
        /// </summary>
        public static readonly CharacterDefinition TrashWizard = new CharacterDefinition
        {
            Id = "trashwizard",
            Name = "Trash Wizard",
            Title = "Master of forbidden garbage",
            Quote = "\"Your trash pickup has been delayed by dark forces.\"",
            Description =
                "A self-proclaimed wizard in a bathrobe and traffic-cone hat, wielding a broomstick wrapped in Christmas lights. " +
                "His magic works, which raises more questions than it answers.",
            Accent = new Color(0.55f, 1f, 0.40f),
            WeaponType = typeof(JunkWeapon),
            WeaponName = "Curbside Sorcery",
            WeaponText = "Launches enchanted junk that bounces between nearby enemies.",
            KitType = typeof(TrashWizardKit),
            MechanicName = "One Man's Treasure",
            MechanicText = "Defeated enemies sometimes drop scrap. Collect enough and it assembles itself into a temporary junk minion.",
            AbilityName = "Emergency Disposal",
            AbilityText = "Teleport a short distance, leaving a trash-bag decoy that enemies attack. It bursts when they destroy it.",
            Weakness = "Fragile, and the junk bounces from one enemy to the next: strong on a big lone target, thin against a whole horde.",
            Playstyle = "Summons, bouncing projectiles and escalating battlefield chaos.",
            LateRunGoal = "Small minions combine into a towering dumpster golem that stomps through crowds.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 80f), (StatType.MoveSpeed, 8.2f), (StatType.PickupRange, 5.5f) },
            BossDamage = 2.1f,
            CrowdDamage = 0.5f,
            Chaos = 4,
            Complexity = 2,
            BuildModel = CharacterModels.BuildTrashWizard,
            ArmSwing = 26f,
            ArmRestR = -20f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "minions", Name = "Stronger Minions", Path = "Landfill Legion",
                    Description = "+40% minion damage, and they're bigger." },
                new PerkDefinition { Id = "duration", Name = "Longer Summons", Path = "Landfill Legion",
                    Description = "+50% minion lifetime. +1 max minion." },
                new PerkDefinition { Id = "recycling", Name = "Recycling Program", Path = "Landfill Legion",
                    Description = "+12% scrap drop chance and scrap flies to you from further away.", Catch = "-8% junk damage" },
                new PerkDefinition { Id = "bounce",  Name = "More Bounces", Path = "Garbage Physics",
                    Description = "+1 bounce per piece of junk." },
                new PerkDefinition { Id = "decoy",   Name = "Exploding Decoys", Path = "Garbage Physics",
                    Description = "Decoy bursts deal +80% damage in a bigger radius.", Catch = "Decoys burst sooner" },
            },
        };

        /// <summary>
        /// Sets both arm rest angles to different values (-48 left, -20 right), along with Sway 2
        /// and a HitRadius of 0.65. The Stats give MaxHealth 125, MoveSpeed 7.2 and Armor 1.
        /// "family" allows two ranks. "foodfight" is capped at one and is called a signature recipe
        /// in its text, yet unlike Major Overkill's signature perks it sets neither Transformation
        /// nor HiddenBy. "Sentient Meatballs" holds three of the five perks and "Hot Plate" the
        /// other two. Only "hot" and "family" carry a Catch string.
        /// </summary>
        public static readonly CharacterDefinition LunchLady = new CharacterDefinition
        {
            Id = "lunchlady",
            Name = "Lunch Lady",
            Title = "Serving something still moving",
            Quote = "\"You'll eat it and you'll like it.\"",
            Description =
                "A cafeteria veteran in a pink uniform, hairnet and rubber gloves, a ladle in one hand and a tray in the other. " +
                "Today's special is looking back at you.",
            Accent = new Color(1f, 0.60f, 0.65f),
            WeaponType = typeof(DailySpecialWeapon),
            WeaponName = "Daily Special",
            WeaponText = "Swings ladles of slop that spray across the floor. The puddles cook and slow anything wading through, and send some sprawling flat on their faces.",
            KitType = typeof(LunchLadyKit),
            MechanicName = "Seconds, Anyone?",
            MechanicText = "Enemies that die standing in slop sometimes come back as food. Pick it up and your next serving is bigger, with extra globs (up to 5 helpings).",
            AbilityName = "Hot Tray Coming Through",
            AbilityText = "Shove forward behind the steam tray, bowling the line over and slopping puddles all the way.",
            Weakness = "Slow, and all her damage is on the floor: flyers and fast runners skip the buffet.",
            Playstyle = "Build feeding grounds, circle back through them and collect the leftovers.",
            LateRunGoal = "A walking pressure cooker serving family-sized portions to a banquet of sentient meatballs.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 125f), (StatType.MoveSpeed, 7.2f), (StatType.Armor, 1f) },
            HitRadius = 0.65f,
            BossDamage = 0.8f,
            CrowdDamage = 1.4f,
            Chaos = 3,
            Complexity = 1,
            BuildModel = CharacterModels.BuildLunchLady,
            ArmSwing = 16f,
            ArmRestL = -48f,
            ArmRestR = -20f,
            Sway = 2f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "hot", Name = "Extra Hot", Path = "Hot Plate",
                    Description = "+40% slop damage. Puddles bubble orange.", Catch = "Puddles cool 20% sooner" },
                new PerkDefinition { Id = "ladle", Name = "Bigger Ladle", Path = "Hot Plate",
                    Description = "+25% puddle and splash size." },
                new PerkDefinition { Id = "family", Name = "Family Size", Path = "Sentient Meatballs", MaxRank = 2,
                    Description = "+1 glob per serving.", Catch = "-10% slop damage" },
                new PerkDefinition { Id = "leftovers", Name = "Leftovers", Path = "Sentient Meatballs",
                    Description = "+12% food drop chance, and food flies to you from further away." },
                new PerkDefinition { Id = "foodfight", Name = "Food Fight", Path = "Sentient Meatballs", MaxRank = 1,
                    Description = "Signature recipe: food left on the floor wakes up and hurls itself at the nearest enemy every few seconds." },
            },
        };

        /// <summary>
        /// ArmRestR is 8, the only positive rest angle in the roster. Every other rest angle set
        /// here is negative. MechanicText joins two literals, and the joined text contains a degree
        /// sign, which like every non-ASCII character here depends on the source file keeping its
        /// encoding. Seven perks are listed. The HiddenBy lists are not symmetric: "wetfloor" names
        /// "bowler" and "circuit", and "bowler" names "circuit" and "wetfloor", but "circuit" names
        /// only "bowler". "bowler" and "circuit" carry Transformation under "Signature Build",
        /// while "wetfloor" stays on the "Electric Floor Buffer" path without that flag.
        /// </summary>
        public static readonly CharacterDefinition NightJanitor = new CharacterDefinition
        {
            Id = "janitor",
            Name = "Night Janitor",
            Title = "Still finishing his shift",
            Quote = "\"I just mopped there.\"",
            Description =
                "A night janitor in faded coveralls and headphones the size of soup bowls, dragging a mop and a WET FLOOR sign " +
                "through the apocalypse. Nobody told him to go home, so he didn't.",
            Accent = new Color(0.98f, 0.90f, 0.25f),
            WeaponType = typeof(MopSweepWeapon),
            WeaponName = "Graveyard Shift",
            WeaponText = "Sweeps the mop through nearby enemies in a wide arc, shoving them sideways and leaving a wet streak.",
            KitType = typeof(NightJanitorKit),
            MechanicName = "Slippery When Wet",
            MechanicText =
                "The mop drags behind you, leaving a wet trail. Enemies that step on it slip, spin and crash into each other. " +
                "Crashes build a Clean Streak; a full one turns your next sweep into a 360° Deep Clean.",
            AbilityName = "Slip 'n' Slide",
            AbilityText = "Belly-slide across your own suds, bowling enemies off their feet and soaking the floor on the way.",
            Weakness = "Weak direct damage. Stand still and the trail dries up; run in a straight line and it's all behind you.",
            Playstyle = "Lead the crowd in loops and let them wipe themselves out on your floors.",
            LateRunGoal = "An electric floor buffer dragging a crackling, electrified lake behind it.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 100f), (StatType.MoveSpeed, 8.6f) },
            BossDamage = 0.5f,
            CrowdDamage = 1.9f,
            Chaos = 4,
            Complexity = 2,
            BuildModel = CharacterModels.BuildNightJanitor,
            ArmSwing = 14f,
            ArmRestR = 8f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "solvent", Name = "Industrial Solvent", Path = "Chemical Menace",
                    Description = "Wet floor eats at anything standing in it. Puddles turn toxic green." },
                new PerkDefinition { Id = "wax",     Name = "Extra Wax", Path = "Chemical Menace",
                    Description = "Enemies slide 40% further and faster, and hit 40% harder when they crash.", Catch = "Sweeps 10% slower" },
                new PerkDefinition { Id = "wide",    Name = "Wider Mop", Path = "Electric Floor Buffer",
                    Description = "+30% sweep reach and a wider arc." },
                new PerkDefinition { Id = "shift",   Name = "Double Shift", Path = "Electric Floor Buffer",
                    Description = "Wet floor lasts 50% longer and the trail is laid thicker." },
                new PerkDefinition { Id = "wetfloor", Name = "Wet Floor", Path = "Electric Floor Buffer", MaxRank = 1,
                    HiddenBy = new[] { "bowler", "circuit" },
                    Description = "Signature recipe: electrified trails. Puddles near each other link into one circuit that zaps everything standing on it." },
                new PerkDefinition { Id = "bowler", Name = "Collision Bowler", Path = "Signature Build", MaxRank = 1,
                    HiddenBy = new[] { "circuit", "wetfloor" }, Transformation = true,
                    Description = "Enemies slip 35% faster and 30% farther, crashes hit 30% harder, and each crash builds Clean Streak almost twice as fast and drops a fresh puddle where it lands.",
                    Catch = "Puddles dry 30% sooner; no electrified circuits" },
                new PerkDefinition { Id = "circuit", Name = "Circuit Keeper", Path = "Signature Build", MaxRank = 1,
                    HiddenBy = new[] { "bowler" }, Transformation = true,
                    Description = "Puddles last twice as long and always form a circuit. Each linked neighbour adds +20% zap damage (up to +100%), so dense, maintained floors hit hardest.",
                    Catch = "Slips are 35% weaker and 25% shorter" },
            },
        };

        /// <summary>
        /// Has the smallest CrowdDamage in the roster (0.1, shared with Beekeeper), against a
        /// BossDamage of 0.6. The Stats give MaxHealth 110, MoveSpeed 8.0 and Armor 1, with
        /// HitRadius 0.6. Only the left arm gets a rest angle (-30). Two perks sit under "Walking
        /// Armory", and "truck" there allows two ranks. Three sit under "Soul Repossessor", where
        /// only "repossession" is capped at one rank. "warranty" is the only perk with a Catch
        /// string.
        /// </summary>
        public static readonly CharacterDefinition RepoMan = new CharacterDefinition
        {
            Id = "repoman",
            Name = "Repo Man",
            Title = "Collecting on overdue monsters",
            Quote = "\"Nothing personal. It's in the contract.\"",
            Description =
                "A slab of a man in a leather jacket and aviators, with a clipboard of overdue accounts and a tow hook that glows a colour " +
                "hooks shouldn't. He collects from the living and the dead alike.",
            Accent = new Color(0.75f, 0.45f, 1f),
            WeaponType = typeof(FinalNoticeWeapon),
            WeaponName = "Final Notice",
            WeaponText = "A spectral hook on a chain grabs the toughest enemy nearby, hurts it and tears a trophy out of it.",
            KitType = typeof(RepoManKit),
            MechanicName = "Collateral",
            MechanicText =
                "Trophies give a bonus by monster type: teeth = damage, legs = speed, hide = armour, wings = attack speed " +
                "(bosses: all four). You hold 3 at once; they're temporary, and the oldest goes back when a new one comes in.",
            AbilityName = "Phantom Tow",
            AbilityText = "A ghostly tow chain drags you straight through the crowd, roughing up everyone on the way. You can't be hurt mid-tow.",
            Weakness = "One hook, one target: big crowds outpace you, and stop collecting and the bonuses run out.",
            Playstyle = "Pick your targets to pick your powers.",
            LateRunGoal = "A walking armory of repossessed limbs, trailed by the ghosts of everything that missed a payment.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 110f), (StatType.MoveSpeed, 8.0f), (StatType.Armor, 1f) },
            HitRadius = 0.6f,
            BossDamage = 0.6f,
            CrowdDamage = 0.1f,
            Chaos = 3,
            Complexity = 2,
            BuildModel = CharacterModels.BuildRepoMan,
            ArmSwing = 24f,
            ArmRestL = -30f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "truck",  Name = "Bigger Tow Truck", Path = "Walking Armory", MaxRank = 2,
                    Description = "+1 trophy slot." },
                new PerkDefinition { Id = "warranty", Name = "Extended Warranty", Path = "Walking Armory",
                    Description = "Trophies last 60% longer and their bonuses are 25% stronger.", Catch = "Hook throws 10% slower" },
                new PerkDefinition { Id = "chain",  Name = "Heavy Chain", Path = "Soul Repossessor",
                    Description = "+40% hook damage, and the hook drags its victim toward you." },
                new PerkDefinition { Id = "fees",   Name = "Late Fees", Path = "Soul Repossessor",
                    Description = "Hooked and towed enemies take +25% damage from everything for 4s." },
                new PerkDefinition { Id = "repossession", Name = "Full Repossession", Path = "Soul Repossessor", MaxRank = 1,
                    Description = "Signature recipe: hooked enemies are marked. Kill a marked enemy and its ghost works for you for 8s (up to 3)." },
            },
        };

        /// <summary>
        /// AbilityName holds accented letters, so this entry also depends on the source file's
        /// encoding being preserved. MaxHealth is 90 and MoveSpeed is 8.6, equal to Night Janitor's
        /// and second only to Rope Boy's. Complexity 3 is shared only with Rope Boy and Birthday
        /// Clown. The left arm rests at -40, and Sway is 3. "sheep" allows two ranks and is the
        /// only perk with a Catch string. "paralysis" and "nightterror" are each capped at one rank
        /// and make up the whole "One Enormous Nightmare" path.
        /// </summary>
        public static readonly CharacterDefinition Insomniac = new CharacterDefinition
        {
            Id = "insomniac",
            Name = "Insomniac",
            Title = "Hasn't slept since it started",
            Quote = "\"It's always right behind me. Always.\"",
            Description =
                "A pajama-clad wreck with a pillow, a mug of coffee and eyes like saucers. Something tall and grinning follows a step behind, " +
                "doing whatever they just did.",
            Accent = new Color(0.55f, 0.60f, 1f),
            WeaponType = typeof(PillowFightWeapon),
            WeaponName = "Pillow Fight",
            WeaponText = "Smacks everything around you with a pillow. Feathers everywhere.",
            KitType = typeof(InsomniacKit),
            MechanicName = "The Thing That Follows",
            MechanicText =
                "A nightmare trails you by a second and repeats every smack where you were standing. Its hits build Dread; " +
                "at full Dread it lunges to catch up, mauling everything in between.",
            AbilityName = "Déjà Vu",
            AbilityText = "Wake up back where you were a moment ago. The nightmare takes your place and lashes out.",
            Weakness = "Your real damage lands where you were, not where you are. Stand still and you're just someone with a pillow.",
            Playstyle = "Every step places two attacks: yours, and the one behind you.",
            LateRunGoal = "A procession of sleepwalkers led by one enormous, ever-hungrier nightmare.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 90f), (StatType.MoveSpeed, 8.6f) },
            BossDamage = 1.6f,
            CrowdDamage = 1.4f,
            Chaos = 4,
            Complexity = 3,
            BuildModel = CharacterModels.BuildInsomniac,
            ArmSwing = 20f,
            ArmRestL = -40f,
            Sway = 3f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "sheep",  Name = "Counting Sheep", Path = "Procession of Sleepwalkers", MaxRank = 2,
                    Description = "+1 follower, a beat further behind.", Catch = "-15% echo damage" },
                new PerkDefinition { Id = "naps",   Name = "Power Naps", Path = "Procession of Sleepwalkers",
                    Description = "The nightmare stays 30% closer and its echoes hit 15% harder." },
                new PerkDefinition { Id = "feathers", Name = "Feather Storm", Path = "Procession of Sleepwalkers",
                    Description = "+35% pillow damage and a bigger smack." },
                new PerkDefinition { Id = "paralysis", Name = "Sleep Paralysis", Path = "One Enormous Nightmare", MaxRank = 1,
                    Description = "Echoes slow what they hit by 40%." },
                new PerkDefinition { Id = "nightterror", Name = "Night Terror", Path = "One Enormous Nightmare", MaxRank = 1,
                    Description = "Signature recipe: the nightmare grows with every level, and every few seconds swallows the crowd around it." },
            },
        };

        /// <summary>
        /// CrowdDamage (2.7) is the third highest in the roster and well above this character's own
        /// BossDamage (1.7). The Stats give MaxHealth 115, MoveSpeed 7.8 and Armor 2. The right arm
        /// rests at -65, one of the steepest rest angles, and the left keeps its default. Two perks
        /// sit under "Flamethrower Operator" and three under "Plague Carrier". Only "inside" sets
        /// MaxRank (1). "pilot" and "contagious" carry Catch strings.
        /// </summary>
        public static readonly CharacterDefinition Exterminator = new CharacterDefinition
        {
            Id = "exterminator",
            Name = "Exterminator",
            Title = "Wildly underqualified",
            Quote = "\"This is definitely above my pay grade.\"",
            Description =
                "A pest-control guy in a gas mask and a company cap with joke antennae, a pesticide tank on his back. The infestation is " +
                "several hundred times bigger than the brochure covered.",
            Accent = new Color(0.75f, 0.95f, 0.20f),
            WeaponType = typeof(SprayWeapon),
            WeaponName = "Spray and Pray",
            WeaponText = "A short-range cone of pesticide. Little damage, a lot of infestation.",
            KitType = typeof(ExterminatorKit),
            MechanicName = "Infestation",
            MechanicText = "Sprayed enemies fill up with bugs. A full one bursts, hurting and infesting everything around it, so a primed crowd pops one after another.",
            AbilityName = "Fumigation Leap",
            AbilityText = "A big hop that leaves a bug bomb behind, fogging the spot with infestation.",
            Weakness = "Short range: you have to get uncomfortably close. Bosses take forever to prime.",
            Playstyle = "Prime a group, step back, and watch it pop in sequence.",
            LateRunGoal = "A walking hive: the bugs live in the suit now, and they're on your side.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 115f), (StatType.MoveSpeed, 7.8f), (StatType.Armor, 2f) },
            BossDamage = 1.7f,
            CrowdDamage = 2.7f,
            Chaos = 4,
            Complexity = 2,
            BuildModel = CharacterModels.BuildExterminator,
            ArmSwing = 18f,
            ArmRestR = -65f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "pilot", Name = "Pilot Light", Path = "Flamethrower Operator",
                    Description = "+40% spray damage. It's on fire now.", Catch = "-15% spray range" },
                new PerkDefinition { Id = "nozzle", Name = "Wider Nozzle", Path = "Flamethrower Operator",
                    Description = "+30% spray cone and range." },
                new PerkDefinition { Id = "potent", Name = "Potent Formula", Path = "Plague Carrier",
                    Description = "+35% infestation build-up." },
                new PerkDefinition { Id = "contagious", Name = "Contagious", Path = "Plague Carrier",
                    Description = "Bursts spread 50% more infestation over a 30% bigger area.", Catch = "-15% burst damage" },
                new PerkDefinition { Id = "inside", Name = "They're Inside Me", Path = "Plague Carrier", MaxRank = 1,
                    Description = "Signature recipe: every burst releases two insects that orbit you, dive at enemies and come back for more." },
            },
        };

        /// <summary>
        /// Both Title and Description are single literals, while most other Descriptions join two.
        /// Luck 0.10 appears only here and on Drunk Unc, alongside MaxHealth 95 and MoveSpeed 8.2.
        /// Chaos 5 and Complexity 3 together are the highest pair of ratings in the roster.
        /// CrowdDamage (3.0) is second only to Rope Boy's. The left arm rests at -20. "party"
        /// allows two ranks and "animal" one. The perks split two under "Floating Minefield" and
        /// three under "Balloon-Animal Army".
        /// </summary>
        public static readonly CharacterDefinition BirthdayClown = new CharacterDefinition
        {
            Id = "clown",
            Name = "Birthday Clown",
            Title = "The party ended. The balloons didn't.",
            Quote = "\"Who wants a balloon?\"",
            Description =
                "A birthday clown with a rainbow wig, smeared greasepaint and a bunch of balloons that never runs out. Still booked. Still showing up.",
            Accent = new Color(1f, 0.35f, 0.80f),
            WeaponType = typeof(PartyFavorsWeapon),
            WeaponName = "Party Favors",
            WeaponText = "Ties balloons to nearby enemies. They slow them down, then pop.",
            KitType = typeof(BirthdayClownKit),
            MechanicName = "The Party Never Ends",
            MechanicText = "Kill an enemy with a balloon on it and the balloon stays, floating where it was, as a mine that pops when anything comes close.",
            AbilityName = "Up, Up and Away",
            AbilityText = "A balloon swells up and drifts you off over their heads, dropping balloon mines on the way. Jump to let go.",
            Weakness = "All delayed damage: nothing drops right away, and a cleared minefield leaves you with nothing.",
            Playstyle = "Seed the battlefield with delayed explosions, then lead the crowd through them.",
            LateRunGoal = "A haunted circus parade of balloon-animal monsters.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 95f), (StatType.MoveSpeed, 8.2f), (StatType.Luck, 0.10f) },
            BossDamage = 1.3f,
            CrowdDamage = 3.0f,
            Chaos = 5,
            Complexity = 3,
            BuildModel = CharacterModels.BuildBirthdayClown,
            ArmSwing = 26f,
            ArmRestL = -20f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "helium", Name = "Helium Overload", Path = "Floating Minefield",
                    Description = "+25% pop damage and +10% pop size." },
                new PerkDefinition { Id = "party", Name = "Party Supply Store", Path = "Floating Minefield", MaxRank = 2,
                    Description = "+1 balloon per toss and room for 10 more floating balloons.", Catch = "-10% pop damage" },
                new PerkDefinition { Id = "fuse", Name = "Long Fuse", Path = "Balloon-Animal Army",
                    Description = "Tied balloons hold on 50% longer, slow more and pop 60% harder." },
                new PerkDefinition { Id = "ribbon", Name = "Twisted Ribbon", Path = "Balloon-Animal Army",
                    Description = "Enemies with a balloon tied on take +20% damage from everything." },
                new PerkDefinition { Id = "animal", Name = "Party Animal", Path = "Balloon-Animal Army", MaxRank = 1,
                    Description = "Signature recipe: popped balloons sometimes unfold into balloon dogs that bound after enemies and bite." },
            },
        };

        /// <summary>
        /// Reuses the perk Id "heavy" that Rope Boy also uses. The two are told apart only by which
        /// character's Perks array holds them. BossDamage 0.4 is the lowest in the roster, shared
        /// with Crossing Guard. The apostrophes in Title and Description need no escaping inside C#
        /// double-quoted strings. The Stats give MaxHealth 115, MoveSpeed 7.6 and Armor 1, with
        /// HitRadius 0.6 and a right-arm rest of -35. "extrarod" allows two ranks. "livewire" and
        /// "frenzy" each allow one, and only "extrarod" carries a Catch string.
        /// </summary>
        public static readonly CharacterDefinition NightFisherman = new CharacterDefinition
        {
            Id = "fisherman",
            Name = "Night Fisherman",
            Title = "Caught something that should've stayed down",
            Quote = "\"You should've seen the one that got away. It's behind you.\"",
            Description =
                "An old sea dog in a yellow slicker and sou'wester, with a lantern, a pipe and a long rod. Whatever is in his creel is glowing and looking around.",
            Accent = new Color(0.20f, 0.85f, 0.70f),
            WeaponType = typeof(BaitAndSwitchWeapon),
            WeaponName = "Bait and Switch",
            WeaponText = "Casts a lure into the thickest crowd. Enemies near it go for the bait instead of you; then you reel it back through all of them.",
            KitType = typeof(NightFishermanKit),
            MechanicName = "Something's Biting",
            MechanicText = "The more enemies crowd the lure, the harder the reel hits (+5% for each one).",
            AbilityName = "Belly Flop",
            AbilityText = "Leap forward and land in a damaging, crowd-scattering splash.",
            Weakness = "Slow rhythm: between casts you're exposed, and the reel can drag the crowd back across your path.",
            Playstyle = "Decide where the enemies gather, then rip through the pile.",
            LateRunGoal = "A deep-sea summoner whose line always crackles and whose lure is always circled by fins.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 115f), (StatType.MoveSpeed, 7.6f), (StatType.Armor, 1f) },
            HitRadius = 0.6f,
            BossDamage = 0.4f,
            CrowdDamage = 0.5f,
            Chaos = 3,
            Complexity = 2,
            BuildModel = CharacterModels.BuildNightFisherman,
            ArmSwing = 16f,
            ArmRestR = -35f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "heavy", Name = "Heavy Tackle", Path = "Electric Eel Wrangler",
                    Description = "+35% reel damage and a bigger hook." },
                new PerkDefinition { Id = "livewire", Name = "Live Wire", Path = "Electric Eel Wrangler", MaxRank = 1,
                    Description = "While the lure soaks, the line crackles and zaps everything touching it." },
                new PerkDefinition { Id = "extrarod", Name = "Extra Rod", Path = "Electric Eel Wrangler", MaxRank = 2,
                    Description = "+1 lure, cast into a different crowd.", Catch = "-12% reel damage" },
                new PerkDefinition { Id = "glow", Name = "Glow-in-the-Dark Lure", Path = "Shark-Haunted",
                    Description = "+40% attraction radius, and the lure soaks a little longer." },
                new PerkDefinition { Id = "frenzy", Name = "Feeding Frenzy", Path = "Shark-Haunted", MaxRank = 1,
                    Description = "Signature recipe: when 5+ enemies crowd a lure, spectral sharks breach out of the ground and bite them." },
            },
        };

        /// <summary>
        /// Three of the five perks ("fine", "riot" and "rushhour") are capped at one rank, the most
        /// single-rank perks of any five-perk list here. Only "redlight" carries a Catch string.
        /// Chaos 2 and Complexity 1 match the lowest pair, shared with Major Overkill and Grave
        /// Digger. The Stats give MaxHealth 120, MoveSpeed 7.9 and Armor 2. CrowdDamage (2.1) is
        /// over five times BossDamage (0.4). Only the right arm gets a rest angle (-15).
        /// </summary>
        public static readonly CharacterDefinition CrossingGuard = new CharacterDefinition
        {
            Id = "crossingguard",
            Name = "Crossing Guard",
            Title = "Even the dead obey traffic rules",
            Quote = "\"Wait. For. The. Signal.\"",
            Description =
                "A retiree in a hi-vis vest with forty years on the job and a STOP paddle that has never once been ignored. The apocalypse " +
                "is no reason to start.",
            Accent = new Color(1f, 0.5f, 0.10f),
            WeaponType = typeof(RightOfWayWeapon),
            WeaponName = "Right of Way",
            WeaponText = "Alternates on its own: STOP freezes every enemy nearby, then GO sweeps a shockwave through them, hitting stopped enemies 50% harder.",
            KitType = typeof(CrossingGuardKit),
            MechanicName = "Traffic Control",
            MechanicText = "The signal sets the rhythm: gather a crowd on red, break through it on green.",
            AbilityName = "Crosswalk",
            AbilityText = "Paint a crosswalk and stride across it. Anything standing on the stripes has to wait.",
            Weakness = "Bosses: they shake off STOP in a quarter of the time, so GO's bonus almost never lands on them. And the light keeps its own time.",
            Playstyle = "Collect a crowd, freeze it, break through it.",
            LateRunGoal = "The summoner of phantom traffic: every green light is rush hour.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 120f), (StatType.MoveSpeed, 7.9f), (StatType.Armor, 2f) },
            BossDamage = 0.4f,
            CrowdDamage = 2.1f,
            Chaos = 2,
            Complexity = 1,
            BuildModel = CharacterModels.BuildCrossingGuard,
            ArmSwing = 18f,
            ArmRestR = -15f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "redlight", Name = "Longer Red Light", Path = "Time Manipulator",
                    Description = "STOP lasts 40% longer and reaches 20% further.", Catch = "15% longer wait between lights" },
                new PerkDefinition { Id = "fine", Name = "Jaywalking Fine", Path = "Time Manipulator", MaxRank = 1,
                    Description = "Stopped enemies take +30% damage from everything." },
                new PerkDefinition { Id = "bigsign", Name = "Bigger Sign", Path = "Phantom Traffic",
                    Description = "+35% GO damage and reach." },
                new PerkDefinition { Id = "riot", Name = "Riot Control", Path = "Phantom Traffic", MaxRank = 1,
                    Description = "GO launches enemies into the ones behind them." },
                new PerkDefinition { Id = "rushhour", Name = "Rush Hour", Path = "Phantom Traffic", MaxRank = 1,
                    Description = "Signature recipe: every GO sends ghost cars tearing through the stopped enemies." },
            },
        };

        /// <summary>
        /// Lists just MaxHealth 110 and MoveSpeed 7.8, with no Armor, CritChance, Luck or
        /// PickupRange pair. BossDamage 2.0 against CrowdDamage 0.1 is the widest ratio in the
        /// roster, twenty to one. HitRadius is 0.6, and the left arm rests at -30. "colony" allows
        /// two ranks. "sticky" and "royal" are capped at one. "africanized" is the only perk with a
        /// Catch string. Two perks sit under "Honey-Armored Tank" and three under "Hornet Storm".
        /// </summary>
        public static readonly CharacterDefinition Beekeeper = new CharacterDefinition
        {
            Id = "beekeeper",
            Name = "Beekeeper",
            Title = "Nobody left inside the suit",
            Quote = "\"Bzzzz.\"",
            Description =
                "A puffy white bee suit with a hive on its back and a smoker in its glove. The veil's still on. Nobody's under it. Just bees.",
            Accent = new Color(1f, 0.80f, 0.20f),
            WeaponType = typeof(TheHumWeapon),
            WeaponName = "The Hum",
            WeaponText = "A swarm that flies out to sting nearby enemies, then comes home to the hive on your back to rest.",
            KitType = typeof(BeekeeperKit),
            MechanicName = "Honey",
            MechanicText = "Every bee that comes home brings honey and heals you a little. A full comb glazes you: a big heal and extra armour for 6s.",
            AbilityName = "Smoker",
            AbilityText = "Dash in a cloud of smoke that slows everything it touches and sends every resting bee out at once.",
            Weakness = "Damage comes in waves: while the swarm rests, you're just a suit.",
            Playstyle = "Your damage spreads out and pulls back in. Stay close to what you want stung.",
            LateRunGoal = "A walking colony of spectral insects, ruled by a queen the size of a dog.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 110f), (StatType.MoveSpeed, 7.8f) },
            HitRadius = 0.6f,
            BossDamage = 2.0f,
            CrowdDamage = 0.1f,
            Chaos = 3,
            Complexity = 2,
            BuildModel = CharacterModels.BuildBeekeeper,
            ArmSwing = 20f,
            ArmRestL = -30f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "honeycomb", Name = "Honeycomb Armor", Path = "Honey-Armored Tank",
                    Description = "Honey glaze gives +2 more armour, and homecomings heal more." },
                new PerkDefinition { Id = "sticky", Name = "Sticky Honey", Path = "Honey-Armored Tank", MaxRank = 1,
                    Description = "Stung enemies are slowed 25%." },
                new PerkDefinition { Id = "africanized", Name = "Africanized", Path = "Hornet Storm",
                    Description = "+40% sting damage.", Catch = "Bees rest 25% longer" },
                new PerkDefinition { Id = "colony", Name = "Bigger Colony", Path = "Hornet Storm", MaxRank = 2,
                    Description = "+2 bees." },
                new PerkDefinition { Id = "royal", Name = "Royal Jelly", Path = "Hornet Storm", MaxRank = 1,
                    Description = "Signature recipe: homecomings feed a queen. Every 30, she releases a massive swarm of 20 bees." },
            },
        };

        /// <summary>
        /// Is the only entry whose BossDamage and CrowdDamage are equal (1.0 each). It is also,
        /// with Major Overkill, the only one to hold both arms at the same rest angle (-70) with a
        /// small swing (8). CritChance 0.1 is the highest crit value given in Stats, next to
        /// MaxHealth 90 and MoveSpeed 8.4. The perk Id "wide" is also used by Night Janitor.
        /// "memory" allows two ranks and "double" one. "shutter" is the only perk with a Catch
        /// string.
        /// </summary>
        public static readonly CharacterDefinition Photographer = new CharacterDefinition
        {
            Id = "photographer",
            Name = "Photographer",
            Title = "Captures people who aren't there",
            Quote = "\"Hold still. ...Not you.\"",
            Description =
                "An old-school press photographer with a trench coat, a fedora and a flash camera the size of a toaster. Every photo has " +
                "someone in it who wasn't there. Now they're on his side.",
            Accent = new Color(0.88f, 0.90f, 1f),
            WeaponType = typeof(SayCheeseWeapon),
            WeaponName = "Say Cheese",
            WeaponText = "Every couple of seconds, a flash aimed at the nearest enemy hurts everything in a cone that way.",
            KitType = typeof(PhotographerKit),
            MechanicName = "Overexposed",
            MechanicText = "Each flash records glowing silhouettes of up to 3 of the enemies it hit, in the exact pose it caught them in. The next flash sends them charging out as attacks.",
            AbilityName = "Strobe Dash",
            AbilityText = "A quick dash that strobes the flash three times, dazzling (slowing) everything nearby.",
            Weakness = "One direction at a time, and every first flash is weak until the film develops.",
            Playstyle = "Each shot borrows from the last crowd: keep the camera fed.",
            LateRunGoal = "A ghost portrait gallery that follows you everywhere and never stops posing.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 90f), (StatType.MoveSpeed, 8.4f), (StatType.CritChance, 0.1f) },
            BossDamage = 1.0f,
            CrowdDamage = 1.0f,
            Chaos = 3,
            Complexity = 2,
            BuildModel = CharacterModels.BuildPhotographer,
            ArmSwing = 8f,
            ArmRestL = -70f,
            ArmRestR = -70f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "shutter", Name = "Faster Shutter", Path = "Paparazzi Flash Storm",
                    Description = "+25% flash rate.", Catch = "-10% flash damage" },
                new PerkDefinition { Id = "wide", Name = "Wide-Angle Lens", Path = "Paparazzi Flash Storm",
                    Description = "+35% flash cone and range." },
                new PerkDefinition { Id = "memory", Name = "Bigger Memory Card", Path = "Ghost Portrait Gallery", MaxRank = 2,
                    Description = "+2 silhouettes per flash." },
                new PerkDefinition { Id = "exposure", Name = "Long Exposure", Path = "Ghost Portrait Gallery",
                    Description = "Silhouettes hit 50% harder and pierce one more enemy." },
                new PerkDefinition { Id = "double", Name = "Double Exposure", Path = "Ghost Portrait Gallery", MaxRank = 1,
                    Description = "Signature recipe: every silhouette goes off with its own flash where it hits, and that flash takes pictures too." },
            },
        };

        /// <summary>
        /// MaxHealth 135 is second only to Major Overkill's 170, paired with MoveSpeed 7.4, Armor 2
        /// and HitRadius 0.6. Chaos 2 and Complexity 1 put it with the lowest-rated characters. The
        /// right arm rests at -15. "artillery" and "overcrowded" are capped at one rank and, with
        /// "plot", make up "Cemetery Commander". Two perks sit under "Sinkhole Giant", where only
        /// "shovel" carries a Catch string.
        /// </summary>
        public static readonly CharacterDefinition GraveDigger = new CharacterDefinition
        {
            Id = "gravedigger",
            Name = "Grave Digger",
            Title = "Making room for the next wave",
            Quote = "\"Plenty of room. For now.\"",
            Description =
                "Tall, gaunt and bent from forty years of the same job, with a long coat, a lantern and a shovel. Business has never been better.",
            Accent = new Color(0.85f, 0.80f, 0.62f),
            WeaponType = typeof(SixFeetUnderWeapon),
            WeaponName = "Six Feet Under",
            WeaponText = "A heavy shovel swing at the closest enemies. Every second swing digs an open grave where the blade lands.",
            KitType = typeof(GraveDiggerKit),
            MechanicName = "Making Room",
            MechanicText = "Enemies that cross a grave stumble in and get hurt. Kills near a grave charge it, and a charged grave hurts more.",
            AbilityName = "Tunnel",
            AbilityText = "Burrow under the crowd and burst out ahead, flinging enemies and digging a grave where you surface.",
            Weakness = "Slow swings and fixed traps: if the fight moves away from your graves, so does your damage.",
            Playstyle = "Dig in, hold your ground, and let the fight come to the cemetery.",
            LateRunGoal = "A sinkhole giant whose graveyard follows him from zone to zone.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 135f), (StatType.MoveSpeed, 7.4f), (StatType.Armor, 2f) },
            HitRadius = 0.6f,
            BossDamage = 1.1f,
            CrowdDamage = 0.5f,
            Chaos = 2,
            Complexity = 1,
            BuildModel = CharacterModels.BuildGraveDigger,
            ArmSwing = 20f,
            ArmRestR = -15f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "shovel", Name = "Heavier Shovel", Path = "Sinkhole Giant",
                    Description = "+35% shovel damage and a wider swing.", Catch = "Swings 10% slower" },
                new PerkDefinition { Id = "deeper", Name = "Deeper Holes", Path = "Sinkhole Giant",
                    Description = "Enemies stumble 50% longer and take +60% grave damage." },
                new PerkDefinition { Id = "plot", Name = "Plot Expansion", Path = "Cemetery Commander",
                    Description = "+2 open graves, and they last 50% longer." },
                new PerkDefinition { Id = "artillery", Name = "Bone Artillery", Path = "Cemetery Commander", MaxRank = 1,
                    Description = "Charged graves lob bones at enemies nearby." },
                new PerkDefinition { Id = "overcrowded", Name = "Overcrowded Cemetery", Path = "Cemetery Commander", MaxRank = 1,
                    Description = "Signature recipe: a fully charged grave erupts with skeletal arms that grab and crush everything around it." },
            },
        };

        /// <summary>
        /// Is the only definition that sets Soak (20), next to MaxHealth 95, Armor 1 and HitRadius
        /// 0.7. Quote holds two separately quoted phrases, and each one needs its own escaped
        /// quotation marks. ArmSwing 32 is second only to Rope Boy's 34. No arm rest angles are
        /// set, and Sway is 2. "rats" and "seams" are capped at one rank, and no perk here carries
        /// a Catch string. Two perks sit under "Giant Parade Monster" and three under "Costume Full
        /// of Rats".
        /// </summary>
        public static readonly CharacterDefinition Mascot = new CharacterDefinition
        {
            Id = "mascot",
            Name = "Mascot",
            Title = "Cheerful costume, several occupants",
            Quote = "\"GO TEAM!\" (from inside, quieter: \"...team.\")",
            Description =
                "A big blue team mascot with a frozen grin, a jersey and floppy feet. Red eyes look out through the mouth hole, " +
                "and the zip at the back is never quite closed.",
            Accent = new Color(0.50f, 0.82f, 1f),
            WeaponType = typeof(TeamSpiritWeapon),
            WeaponName = "Team Spirit",
            WeaponText = "In costume: a big bouncy body-bump around you. While the creature's out: fast, vicious swipes.",
            KitType = typeof(MascotKit),
            MechanicName = "Costume Layer",
            MechanicText =
                "A costume shields your health: whole, it blocks a hit outright; ripped, less and less. It sews itself back up. " +
                "When it tears, the thing inside comes out for a few seconds (faster, nastier).",
            AbilityName = "Cartwheel",
            AbilityText = "Cartwheel through the crowd, bonking everything on the way. It hurts a lot more when the creature's out.",
            Weakness = "Short reach in costume, and when it tears you're exposed until it zips back up.",
            Playstyle = "Soak up a beating in costume, then let it out.",
            LateRunGoal = "A giant parade monster made of several smaller, angrier mascots.",
            Stats = new (StatType, float)[] { (StatType.MaxHealth, 95f), (StatType.MoveSpeed, 7.9f), (StatType.Armor, 1f) },
            HitRadius = 0.7f,
            Soak = 20f,
            BossDamage = 0.9f,
            CrowdDamage = 0.4f,
            Chaos = 4,
            Complexity = 2,
            BuildModel = CharacterModels.BuildMascot,
            ArmSwing = 32f,
            Sway = 2f,
            Perks = new PerkDefinition[]
            {
                new PerkDefinition { Id = "stuffing", Name = "Extra Stuffing", Path = "Giant Parade Monster",
                    Description = "+40% costume layer, and it regenerates faster." },
                new PerkDefinition { Id = "bighead", Name = "Big Head Mode", Path = "Giant Parade Monster",
                    Description = "+30% body-bump size and damage. The head gets bigger." },
                new PerkDefinition { Id = "hungry", Name = "Something Hungry", Path = "Costume Full of Rats",
                    Description = "The creature stays out 2s longer and its swipes hit 40% harder." },
                new PerkDefinition { Id = "rats", Name = "Rat Pack", Path = "Costume Full of Rats", MaxRank = 1,
                    Description = "When the costume tears, six rats pour out and nibble whatever's nearest." },
                new PerkDefinition { Id = "seams", Name = "Coming Apart at the Seams", Path = "Costume Full of Rats", MaxRank = 1,
                    Description = "Signature recipe: the shed head, arm and belly become decoys that enemies attack while the creature works." },
            },
        };

        /// <summary>
        /// Lists all sixteen characters in the same order they are declared above. new[] infers
        /// CharacterDefinition[] from the elements. This field has to stay below every field it
        /// names: static initializers run in textual order, so moving it higher would store null
        /// for any definition not yet built. A new character needs both its own field and an entry
        /// here, since nothing in this class fills the array from the fields on its own.
        /// </summary>
        public static readonly CharacterDefinition[] All = new[]
        {
            RopeBoy, DrunkUnc, MajorOverkill, TrashWizard, LunchLady, NightJanitor, RepoMan, Insomniac,
            Exterminator, BirthdayClown, NightFisherman, CrossingGuard, Beekeeper, Photographer,
            GraveDigger, Mascot,
        };
    }
}
