/*
 * Gives each of fifty equipment items a fixed integer id, so code that checks for an item or
 * counts its stacks can name it instead of writing a bare number. Each value must equal the Id of
 * the catalog entry with that item's name; if one side is renumbered without the other, lookups by
 * that constant reach a different item or none.
 */
namespace BrateNo
{
    /// <summary>
    /// The equipment ids by item name, as EquipmentCombat.Has and Stacks take them: each is the Id
    /// of the EquipmentCatalog entry of that name (EquipmentCatalog.Get(id)).
    /// </summary>
    public static class EquipmentId
    {
        /// <summary>
        /// The ids run from 1 to 50 in order, with no gaps and no repeats. No name here uses 0.
        /// </summary>
        public const int SteelToedSlippers = 1;
        public const int RollerSkateWheels = 2;
        public const int LooseFloorSign = 3;
        public const int BungeeBelt = 4;
        public const int EmergencyHarness = 5;
        public const int PogoHeel = 6;
        public const int SteelToedBoots = 7;
        public const int DominoInsurance = 8;
        public const int FurnitureSliders = 9;
        public const int PocketFreezer = 10;
        public const int FaultyBattery = 11;
        public const int WallInspectionHammer = 12;
        public const int ExpiredWarranty = 13;
        public const int UnstableLunchbox = 14;
        public const int CarbonPaper = 15;
        public const int StapleGunAttachment = 16;
        public const int PersonalGrudgeNotebook = 17;
        public const int BrokenMetronome = 18;
        public const int HardHat = 19;
        public const int PanicWhistle = 20;
        public const int SpareButton = 21;
        public const int MedicalTape = 22;
        public const int SafetyBlanket = 23;
        public const int OvertimeBadge = 24;
        public const int NameTags = 25;
        public const int ChainLinkKeyring = 26;
        public const int WelcomeMat = 27;
        public const int GardenHose = 28;
        public const int DoubleSidedTape = 29;
        public const int GlassLunchTray = 30;
        public const int LoudTie = 31;
        public const int LoadedDiceCufflinks = 32;
        public const int CrowdPleaserPin = 33;
        public const int RustySpikes = 34;
        public const int BentCarabiner = 35;
        public const int LimeWedge = 36;
        public const int SalvagedHeatSink = 37;
        public const int RecyclingLabel = 38;
        public const int SecondsTray = 39;
        public const int CautionTapeRoll = 40;
        public const int RepossessionReceipt = 41;
        public const int ColdPillow = 42;
        public const int BugCollectionJar = 43;
        public const int BalloonRibbon = 44;
        public const int ChumTin = 45;
        public const int WhistleLanyard = 46;
        public const int SmokedGlassJar = 47;
        public const int SpareFilmCanister = 48;
        public const int WorksiteLantern = 49;
        public const int ConfettiLining = 50;
    }
}
