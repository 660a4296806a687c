/*
 * Declares the game's shared enumerations, from tile blocks and build tags to co-op message codes,
 * sound ids and stat kinds. Most take implicit values counting from zero in declaration order, so
 * reordering or inserting a member shifts every later number; the co-op enums pin explicit values
 * instead. Several use byte as the underlying type, which limits them to 0–255, and several open
 * with None so that a zeroed field or a new struct reads as None.
 */
namespace BrateNo
{
    public enum ArtLook { Classic, ComicInk, RetroHorror }

    public enum AudioBus { Effects, Ambience, Music, Voice }

    public enum AuraStyle : byte { Sigil, Honeycomb, Stench, Quarantine }

    /// <summary>
    /// Eighteen skins numbered 0–17 in a byte.
    /// </summary>
    public enum BladeSkin : byte
    {
        Blade,
        Grenade,
        Chainsaw,
        Glass,
        Squeegee,
        Mandible,
        Hook,
        Scrap,
        Cleaver,
        Pin,
        Sign,
        Ghost,
        Stinger,
        Reel,
        Bone,
        PomPom,
        Claw,
        SpectralHook,
    }

    /// <summary>
    /// Air is 0, so default(Block) and a freshly allocated block array read as Air.
    /// </summary>
    public enum Block : byte
    {
        Air,
        Mud,
        DeadGrass,
        Cobble,
        Flagstone,
        CastleStone,
        DarkStone,
        MossStone,
        Rock,
        Planks,
        Beam,
        Slate,
        Thatch,
        Iron,
        Bones,
        Blood,
        Water,
        Lava,
        Obsidian,
        Embers,
        StainedGlass,
        Carpet,
        Marble,
        Hellrock,
        Gold,
        Ash,
        Rune,
        Ivy,
        Banner,
        Soil,
        Charred,
        Sandstone,
        BoneWhite,
        Flesh,
        ShallowWater,
        Needles,
        Moss,
        Rust,
        Astral,
        ToxicWater,
        Sludge,
        /// <summary>
        /// Count is not a block but a trailing marker whose value, 41, equals the number of members
        /// above it; that holds only while it stays last.
        /// </summary>
        Count,
    }

    /// <summary>
    /// None is 0, so an unset pose field reads as None.
    /// </summary>
    public enum BodyPose : byte { None, Flex, Slam, Plant, Twirl, Swing, Chug, Reel, Light }

    /// <summary>
    /// Values are plain 0, 1, 2 rather than bit flags, so Soak | Flow gives 1, which is Flow, not
    /// All; All is its own value and is matched by equality.
    /// </summary>
    public enum BotMode { Soak, Flow, All }

    public enum BottleLeg : byte { Throw, Scatter, Drop, Back, Home }

    public enum BottleLook : byte { Beer, Cooler, Champagne, Neck }

    /// <summary>
    /// Fifty tags numbered 0–49, stored as a byte. Shared names do not share values across enums:
    /// Fire is 12 here but 1 in Element, and Water is 16 here but 1 in LiquidKind.
    /// </summary>
    public enum BuildTag : byte
    {
        Projectile,
        Thrown,
        Beam,
        Cone,
        Ring,
        Orbit,
        Chain,
        Ground,
        Summon,
        Mine,
        Echo,
        Tether,
        Fire,
        Shock,
        Holy,
        Steel,
        Water,
        Slime,
        Toxin,
        Arcane,
        Spectral,
        Crit,
        Collision,
        Control,
        Heal,
        Armor,
        Heat,
        Stack,
        Delayed,
        Mobile,
        Stationary,
        Crowd,
        Burst,
        Single,
        Tech,
        Occult,
        Nature,
        Food,
        Circus,
        Traffic,
        Bounce,
        Mark,
        Lure,
        Shockwave,
        Cycle,
        Area,
        Shield,
        Form,
        Artillery,
        Luck,
    }

    /// <summary>
    /// Building is 0, so an unset CampaignPhase reads as Building.
    /// </summary>
    public enum CampaignPhase { Building, Introduction, Combat, Boss, Cleared, Transition, Victory }

    /// <summary>
    /// As in the other byte enums that open with None, a zeroed Capstone is None.
    /// </summary>
    public enum Capstone : byte { None, Pyre, Conduit, Sanctum, Reaper, Bank, EchoCast, Swarm, Bloom }

    public enum CardCategory { Hero, Boss, Item, Place }

    public enum CardFinish { Common, Shiny, Legendary, Mythic }

    public enum CardKind { Fusion, FusionLevel, Signature, Sigil, Perk, Bonus, Boon, Other, Ability }

    public enum CardMilestone { None, EvolveII, EvolveIII, Awakens, Ascends, Transformation }

    public enum CarrierType : byte { None, Signature, Summon, Echo, Ground, Mine }

    public enum CastleKey { IronRing, Signet }

    public enum CellRequirement : byte { None, YankSource, CritChance, SpinningBlades, FoodDrops, FireBolt, Shock }

    public enum ComicBeat
    {
        Death,
        Victory,
        Fusion,
        Warden,
        Dragon,
        Boss,
        DemiBoss,
        Hunter,
        Build,
        Jackpot,
        Nuke,
        GoldRush,
        Level,
        Streak,
        Opening,
        Journey,
        Stage,
        CloseCall,
        Battle,
    }

    public enum ComicFraming { Hero, CloseUp, Crowd, Wide, Heroic, Subject }

    /// <summary>
    /// Count here is an ordinary icon with value 4, unlike the trailing Count markers in Block and
    /// MapIcon.
    /// </summary>
    public enum ComicIcon
    {
        None,
        Damage,
        Cooldown,
        Radius,
        Count,
        Speed,
        Health,
        Armor,
        Luck,
        Reroll,
        Banish,
        Cash,
        Xp,
        Jump,
        Spark,
        Dot,
    }

    public enum ContractKind
    {
        Survive,
        EarlyKills,
        Level,
        Cash,
        Chests,
        PerfectDodges,
        DemiBosses,
        Torches,
        Curses,
        Untouched,
        WardenBy,
    }

    /// <summary>
    /// Values are explicit and grouped: session codes take 1–9 and in-game traffic 20–35, so
    /// reordering members keeps every number. 0 and 10–19 name no message, yet casting any byte to
    /// CoopMsg still succeeds and gives an unnamed value.
    /// </summary>
    public enum CoopMsg : byte
    {
        Hello = 1,
        Welcome = 2,
        Reject = 3,
        Lobby = 4,
        Choice = 5,
        Start = 6,
        Ping = 7,
        Pong = 8,
        Leave = 9,
        PlayerState = 20,
        Snapshot = 21,
        EnemySpawn = 22,
        EnemyGone = 23,
        Damage = 24,
        Kill = 25,
        Effect = 26,
        PlayerHit = 27,
        World = 28,
        Request = 29,
        Tell = 30,
        Shot = 31,
        Progress = 32,
        Cue = 33,
        PauseAsk = 34,
        PauseState = 35,
    }

    /// <summary>
    /// Numbering starts at 1, so a zeroed CoopRequest names no request.
    /// </summary>
    public enum CoopRequest : byte
    {
        NextStage = 1,
        Ambush = 2,
        Region = 3,
        Room = 4,
    }

    /// <summary>
    /// Explicit values with 0, 4 and 5 left unnamed; BossDefeated is 6 and the rest follow up to
    /// Room = 13.
    /// </summary>
    public enum CoopWorldEvent : byte
    {
        SealBroken = 1,
        LinearSeal = 2,
        WardenSlain = 3,
        BossDefeated = 6,
        NextStage = 7,
        Victory = 8,
        GameOver = 9,
        Restart = 10,
        Banner = 11,
        DoorOpened = 12,
        Room = 13,
    }

    public enum CurseKind { BloodMoon, Swarm, IronHides, Quick, GlassBones, Famine }

    public enum DemiTrait
    {
        Hulking,
        Swift,
        Brutal,
        Ironhide,
        Vampiric,
        Regenerating,
        Warcaller,
        Phasing,
        Infernal,
        Frostbound,
        Enraged,
        Brood,
        Volley,
        Quaking,
    }

    /// <summary>
    /// Easy is 0, so default(DifficultyLevel) is Easy, not Normal.
    /// </summary>
    public enum DifficultyLevel { Easy, Normal, Hard }

    public enum DraftCharge { Reroll, Banish, Skip }

    /// <summary>
    /// None is 0 and the four elements take 1–4 in declaration order.
    /// </summary>
    public enum Element : byte { None, Fire, Shock, Holy, Steel }

    public enum EncounterObjective { Seal, Hunt, Anchors, Ritual, Boss }

    public enum EquipmentDamage { Other, Signature, Summon, Ground, Collision, Equipment, Enemy }

    public enum FormStat : byte { None, SigDamage, SigCooldown, SigArea, AbilityCooldown }

    public enum FxKind { Debris, Puff, Spark }

    /// <summary>
    /// Playing is 0, so an unset GameState reads as Playing.
    /// </summary>
    public enum GameState { Playing, LevelUp, Paused, GameOver, Victory, Transition, Shopping, Jackpot }

    public enum LiquidKind : byte { None, Water, Toxic }

    public enum MapIcon
    {
        Arrow,
        Dot,
        Chest,
        FreeChest,
        Hat,
        Flame,
        FlameCore,
        Torch,
        Skull,
        Horned,
        Seal,
        SealBroken,
        GateShut,
        GateOpen,
        Door,
        Portal,
        Heart,
        Magnet,
        Coin,
        Bomb,
        Alert,
        Pin,
        /// <summary>
        /// Trailing marker: its value, 22, equals the number of icons declared before it, and stays
        /// so only while it is last.
        /// </summary>
        Count,
    }

    public enum PackEventKind { Land, Rip, Reveal, ChaseReveal, ChaseCollect }

    public enum PackSpeed { Full, Quick, Off }

    public enum PairId : byte { ArcFlare, ConsecratedFlame, Forge, Judgement, StormCutters, SanctifiedSteel }

    public enum PickupKind { Health, Magnet, Gold, Nuke, Xp }

    public enum Rarity { Common, Rare, Epic, Legendary }

    /// <summary>
    /// The first six members match StatusKind name for name and value for value, 0–5; Infested
    /// through Marked extend the list to 11.
    /// </summary>
    public enum ReactionCond : byte
    {
        Burning,
        Charged,
        Bleeding,
        Blessed,
        Wet,
        Slimed,
        Infested,
        Snared,
        Slowed,
        Stopped,
        Hurled,
        Marked,
    }

    /// <summary>
    /// Seventeen reactions, 0–16, stored as a byte.
    /// </summary>
    public enum ReactionId : byte
    {
        Electrocute,
        Steam,
        Flashfire,
        Firebugs,
        Conduct,
        Cauterize,
        Carrion,
        Purge,
        Judgement,
        Baptism,
        Overload,
        Pressure,
        Comet,
        BallLightning,
        LightningRod,
        Brand,
        Rust,
    }

    public enum RifleMode : byte { Standard, Rotary, Grenade, Marksman }

    public enum RopeMode : byte { Standard, Wrecking, Web, Lasso }

    public enum RunEnding { Quit, Died, Won }

    public enum ScoreBoard { Time, Kills, Gold, Level }

    /// <summary>
    /// Values are implicit, so inserting an id anywhere shifts every id after it.
    /// </summary>
    public enum SfxId
    {
        Click,
        Confirm,
        Whoosh,
        Thwack,
        Bonk,
        Shatter,
        Pew,
        Overheat,
        Clang,
        Poof,
        Burp,
        Charge,
        Assemble,
        Shriek,
        Growl,
        Roar,
        Skitter,
        Thud,
        Squelch,
        Splat,
        Ding,
        Squeak,
        Zap,
        Chain,
        Snore,
        Spray,
        Pop,
        Honk,
        Reel,
        Splash,
        Whistle,
        Buzz,
        Shutter,
        Dig,
        Rip,
        Gulp,
        Jackpot,
        ChestCreak,
        DragonRoar,
        DragonWing,
        DragonRumble,
        DragonCharge,
        FireballLaunch,
        FireballBoom,
        DragonLock,
        Hurt,
        Heartbeat,
        ReelTick,
        ReelStop,
        CoinShower,
        WinFanfare,
        AlarmBell,
        XpTick,
        LevelUp,
        CardDeal,
        CardRare,
        DragonBreath,
        DragonWind,
        DragonPass,
        DragonSnort,
        BuildSting,
        StingFire,
        StingShock,
        StingHoly,
        StingSteel,
        Slice,
        PackLand,
        PackRustle,
        PackRip,
        CardFlip,
        CardCharge,
        CardEpic,
        CardLegendary,
        ChaseHit,
        CardCollect,
        FlyBuzz,
        FlyZip,
        FlyRub,
        FlyRetch,
        FlySpew,
        FlyDie,
        BalloonFill,
        BalloonZip,
        PackTearA,
        PackTearB,
        PackTearC,
        CardSlide,
        HeartPing,
        MagnetPing,
        CoinPing,
        NukePing,
        SlideWind,
        SlideScrape,
    }

    /// <summary>
    /// Nineteen stats numbered 0–18 in declaration order, from MaxHealth = 0 to Difficulty = 18.
    /// </summary>
    public enum StatType
    {
        MaxHealth,
        HealthRegen,
        Armor,
        MoveSpeed,
        Damage,
        AttackSpeed,
        Area,
        ProjectileCount,
        ProjectileSpeed,
        CritChance,
        PickupRange,
        XpGain,
        Luck,
        ExtraJumps,
        CritDamage,
        Evasion,
        Greed,
        Duration,
        Difficulty,
    }

    public enum StationKind { Chest, Vendor }

    /// <summary>
    /// Same six names and values as the start of ReactionCond, so a StatusKind value cast to
    /// ReactionCond keeps its name.
    /// </summary>
    public enum StatusKind : byte { Burning, Charged, Bleeding, Blessed, Wet, Slimed }

    public enum StingerId
    {
        Screech,
        Shriek,
        Scream,
        Boom,
        Slam,
        Bell,
        Whisper,
        Heartbeat,
        Creak,
        Snuff,
        Moan,
        Rumble,
        Burst,
        Grind,
        Howl,
        Lullaby,
        Clank,
        Choir,
        Hum,
    }

    public enum UncMode : byte { Standard, Cooler, WildCard, BarTab }

    /// <summary>
    /// Starter is 0, the value of an unset UnlockGoal.
    /// </summary>
    public enum UnlockGoal
    {
        Starter,
        RunSeconds,
        RunKills,
        RunLevel,
        RunGold,
        RunChests,
        Slay,
        DemiBosses,
        Discoveries,
        Deaths,
        Heroes,
    }

    /// <summary>
    /// None is 0, the default for an unset source.
    /// </summary>
    public enum VaultSource { None, Boss, Hunt }

    /// <summary>
    /// Flagstone, Cobble and Planks are also Block names but carry other values here (2, 3, 4
    /// against 4, 3, 9), so only Cobble lines up numerically.
    /// </summary>
    public enum VoxelPattern : byte
    {
        Noise,
        Blocks,
        Flagstone,
        Cobble,
        Planks,
        Shingles,
        Bones,
        Cracked,
        Patches,
    }

    /// <summary>
    /// None is 0, so a zeroed solidity reads as None.
    /// </summary>
    public enum VoxelSolidity : byte { None, Ground, Wall }
}
