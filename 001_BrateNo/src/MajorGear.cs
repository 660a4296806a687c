/*
 * Builds, shows and animates the Major's optional voxel gear, keeping each piece in step with the
 * kit's state. Refresh reads the kit's rifle mode, fusion stages, upgrade ranks and recipes and
 * asks the base class for each piece by Id. Build routes an Id to its builder, which sculpts
 * voxels onto rig bones and stores the pivots, lamps and renderers that later steps drive. Several
 * combat hooks only record a target, timer or flag, and Animate and LateAnimate turn that into
 * motion, effects and poses each frame. While shown, the flame cannons install CannonShot as the
 * fire bolt's launch point, pick and aim a shoulder cannon for each shot, and follow the bolt's
 * level across five drawn tiers.
 */
using System;
using UnityEngine;
using static BrateNo.VoxelDraw;
using Random = UnityEngine.Random;

namespace BrateNo
{
    /// <summary>
    /// Voxel gear worn by the Major: the rifle mode kits, fusion pieces,
    /// upgrade pieces and the twin flame cannons that take over the fire
    /// bolt's shot.
    /// </summary>
    public class MajorGear : KitGear
    {
        /// <summary>
        /// Byte-sized piece ids that are cast to and from int and byte for the base class. The
        /// order matters because Count, PieceName and Build's switch all work from these values,
        /// and any value past HotRodSaint builds the Reactor Core.
        /// </summary>
        public enum Id : byte
        {
            Rotary, Launcher, Marksman, Cryo, Furnace,
            PlasmaPod, ReactorRing, Tesla, FragBelt, FlameCannons,
            Radiator, Radiator2, AmmoDrums, Penetrator, Bandolier, ReactivePlates,
            FragMarine, HotRodSaint, ReactorCore,
        }

        /// <summary>
        /// Fixed palette shared by every voxel builder and cell drawer below.
        /// </summary>
        static readonly Color Armor = Hex(0x5E6B48);
        static readonly Color ArmorDark = Shade(Hex(0x5E6B48), -3);
        static readonly Color Dark = Hex(0x2C2E33);
        static readonly Color Darker = Hex(0x1C1D21);
        static readonly Color Orange = Hex(0xF07F1E);
        static readonly Color Steel = Hex(0x9AA0A8);
        static readonly Color Sticker = Hex(0xFFD81A);
        static readonly Color Rust = Hex(0x7A4A2A);
        static readonly Color Bone = Hex(0xEDEDE6);
        static readonly Color Brass = Hex(0xC9A13B);
        static readonly Color BrassDark = Hex(0x8E6E22);
        static readonly Color Copper = Hex(0xB8642E);
        static readonly Color CopperDark = Hex(0x7E3F1A);
        static readonly Color AmmoGreen = Hex(0x4C5A34);
        static readonly Color Olive = Hex(0x56603A);
        static readonly Color OliveDark = Hex(0x3A4226);
        static readonly Color Iron = Hex(0x3A3633);
        static readonly Color IronDark = Hex(0x24211F);
        static readonly Color Frost = Hex(0xDDF3FA);
        static readonly Color FrostDark = Hex(0x9CC6D6);
        static readonly Color Blood = Hex(0xA8241C);
        static readonly Color Soot = Hex(0x141210);
        static readonly Color Flame1 = Hex(0xFF4A12);
        static readonly Color Flame2 = Hex(0xFF9A1A);
        static readonly Color Flame3 = Hex(0xFFE04A);
        static readonly Color PlateBlue = Hex(0x56708A);
        static readonly Color PlateBlueDark = Hex(0x3A4E62);
        static readonly Color IceGlow = Hex(0x6FE3FF);
        static readonly Color HolyGlow = Hex(0xFFD25A);
        static readonly Color VioletGlow = Hex(0xB070FF);
        static readonly Color RedGlow = Hex(0xFF2A1A);
        static readonly Color LensGlow = Hex(0x9FF6FF);
        static readonly Color TipGlow = Hex(0x7FFFE8);
        /// <summary>
        /// Colours built with an explicit alpha feed translucent effects: smoke and mist puffs, and
        /// LaserRed, whose alpha SightTint copies onto any tint.
        /// </summary>
        static readonly Color SmokeGrey = new Color(0.32f, 0.3f, 0.29f, 0.85f);
        static readonly Color Mist = new Color(0.85f, 0.95f, 1f, 0.7f);
        static readonly Color BandIn = new Color(0.35f, 1f, 0.5f);
        static readonly Color BandCold = new Color(0.35f, 0.75f, 1f);
        static readonly Color BandHot = new Color(1f, 0.55f, 0.15f);
        static readonly Color LaserRed = new Color(1f, 0.15f, 0.1f, 0.85f);

        /// <summary>
        /// Flame cannon palette; DrawFlameCannon marks five of these colours as glow in each cell's
        /// palette before drawing.
        /// </summary>
        static readonly Color FuelRed = Hex(0xB3261E);
        static readonly Color FuelRedDark = Hex(0x7E1A14);
        static readonly Color ThroatGlow = Hex(0xFF7A1A);
        static readonly Color VentGlow = Hex(0xFF8A2A);
        static readonly Color HeatGlow = Hex(0xFFC46A);
        static readonly Color CoilBlue = Hex(0x59C8FF);
        static readonly Color EmberGold = Hex(0xFFC23A);
        static readonly Color EyeGlow = Hex(0xFF3A12);

        /// <summary>Muzzle depth along the cannon per tier.</summary>
        public static float MouthOf(int tier) => tier <= 1 ? 0.500f : tier switch { 2 => 0.580f, 3 => 0.660f, 4 => 0.740f, _ => 0.800f };

        /// <summary>Throat glow depth along the cannon per tier.</summary>
        public static float ThroatOf(int tier) => tier <= 1 ? 0.425f : tier switch { 2 => 0.505f, 3 => 0.585f, 4 => 0.625f, _ => 0.705f };

        /// <summary>The fire weapon feeding the cannons, resolved lazily
        /// off the player.</summary>
        MagicBoltWeapon cannonBolt;
        /// <summary>
        /// Created once by CannonsShown and then reused, so the reference comparisons there and in
        /// OnDestroy recognise the hook this gear installed.
        /// </summary>
        MagicBoltWeapon.LaunchPoint launchPoint;

        /// <summary>Side, tier -> that tier's cell renderer (tier 0 unused).</summary>
        readonly Renderer[,] cannonLooks = new Renderer[2, 6];

        /// <summary>
        /// Per-cannon state, index 0 for the left shoulder and 1 for the right. Mounts yaw, guns
        /// pitch and recoil under them, and muzzles move with the tier.
        /// </summary>
        readonly Transform[] cannonMounts = new Transform[2];
        readonly Transform[] cannonGuns = new Transform[2];
        readonly Transform[] cannonMuzzles = new Transform[2];
        readonly Transform[] flashOuter = new Transform[2];
        readonly Transform[] flashCore = new Transform[2];
        readonly Renderer[] cannonThroats = new Renderer[2];
        readonly RopeFire[] cannonPilots = new RopeFire[2];
        /// <summary>
        /// The last shot's target, yaw and pitch for each cannon; PoseCannons keeps aiming at that
        /// target for CannonTrack seconds after cannonFired.
        /// </summary>
        readonly Vector3[] cannonTarget = new Vector3[2];
        readonly float[] cannonYaw = new float[2];
        readonly float[] cannonPitch = new float[2];
        /// <summary>
        /// cannonFlare jumps to 1 on a shot or tier-up and decays at 3 per second; PilotFlame uses
        /// it to swell the pilot flame.
        /// </summary>
        readonly float[] cannonFlare = new float[2];
        /// <summary>
        /// Starting at -10 seconds keeps PoseCannons from tracking before the first shot. A
        /// flashAge of -1 marks that cannon's flash as idle.
        /// </summary>
        readonly float[] cannonFired = { -10f, -10f };
        readonly float[] flashAge = { -1f, -1f };
        readonly Spring[] cannonKick = new Spring[2];
        /// <summary>
        /// Cannon used next when a target lies in the shared front or rear arc; starting at 1 makes
        /// the first such shot come from the right.
        /// </summary>
        int nextCannon = 1;
        /// <summary>
        /// cannonTier is the tier shown, from 1 to CannonTiers. tierFlicker counts down the install
        /// blink, and throatLevel is the bolt level the throat material was last painted for.
        /// </summary>
        int cannonTier;
        float tierFlicker;
        int throatLevel;
        /// <summary>
        /// These equal the offsets BuildFlameCannons places each mount at, with x mirrored per
        /// side.
        /// </summary>
        public const float CannonX = 0.76f;
        public const float CannonY = 1.30f;
        public const float CannonZ = -0.04f;
        public const int CannonTiers = 5;
        /// <summary>
        /// Angle limits in degrees, as each cannon sees them after Side mirroring. BackYaw caps how
        /// far round a cannon turns, SharedArc is the half-width of the front arc where shots
        /// alternate, and pitch is clamped between -UpPitch and DownPitch.
        /// </summary>
        const float InwardYaw = 45f;
        const float BackYaw = 200f;
        const float SharedArc = 25f;
        const float UpPitch = 20f;
        const float DownPitch = 40f;
        /// <summary>
        /// CannonTrack is the tracking window in seconds after a shot. CannonKick and CannonClimb
        /// scale the recoil and the pitch it adds, and FlashTime and FlashGrow are the flash's
        /// total life and its rise time.
        /// </summary>
        const float CannonTrack = 1.2f;
        const float CannonKick = 4f;
        const float CannonClimb = 150f;
        const float FlashTime = 0.13f;
        const float FlashGrow = 0.03f;
        const float HaloOverCannons = 0.3f;

        /// <summary>Muzzle flash cone materials, shared by both cannons.</summary>
        static Material flashOuterMat;
        /// <summary>
        /// These are static, so every MajorGear instance shares the two materials, and a tint set
        /// by Flash shows on all cones.
        /// </summary>
        static Material flashCoreMat;
        /// <summary>
        /// Flash size and noise seed are single values shared by both cannons and overwritten on
        /// each shot.
        /// </summary>
        float flashLength;
        float flashWidth;
        float flashSeed;

        // --- weapon gear ---
        Renderer[] rifleBarrels = Array.Empty<Renderer>();
        /// <summary>
        /// Weapon piece handles, one per side, filled in by the builders and driven in Animate; an
        /// entry stays null when that side's gun is missing.
        /// </summary>
        readonly Transform[] rotors = new Transform[2];
        readonly Transform[] drums = new Transform[2];
        readonly Transform[] drumPivots = new Transform[2];
        readonly Transform[] rails = new Transform[2];
        // Mist vents on the cryo tanks.
        readonly Transform[] hoseEnds = new Transform[2];
        readonly Transform[] lasers = new Transform[2];
        readonly LineRenderer[] laserLines = new LineRenderer[2];
        /// <summary>
        /// Launcher drum angles: OnShot adds 60 degrees to the target, and Animate turns the drum
        /// toward it.
        /// </summary>
        readonly float[] drumAngle = new float[2];
        readonly float[] drumTarget = new float[2];
        /// <summary>
        /// Laser sets a 0.08 second timer and an endpoint; Animate drains the timer, and
        /// LateAnimate draws the line while the timer is positive.
        /// </summary>
        readonly float[] laserTimer = new float[2];
        readonly Vector3[] laserTo = new Vector3[2];
        // --- tactical ---
        readonly Transform[] teslaBalls = new Transform[2];
        readonly Transform[] stackTops = new Transform[2];
        Transform rod;
        /// <summary>
        /// Lamps that the Reactor Core animation pulses in scale.
        /// </summary>
        Transform coreLamp, fanLamp;
        /// <summary>
        /// ringRelease is -1 while idle and runs from 0 to 1 during a bloom. ringRegrow then runs
        /// from 0 to 1, where 1 means full size.
        /// </summary>
        float ringRelease = -1f;
        float ringRegrow = 1f;
        // --- shields ---
        Transform pod;
        /// <summary>
        /// Rest positions are captured at build time, and the pod's recoil and the halo's lift are
        /// added to them fresh each time rather than accumulated.
        /// </summary>
        Vector3 podRest;
        Transform podMuzzle;
        Transform ring;
        Transform halo;
        Vector3 haloRest;
        Renderer bandLight;
        Spring podKick;
        /// <summary>
        /// Accumulated spin angles and countdown timers for the animations; plateFlash is the
        /// seconds left of the plate flash.
        /// </summary>
        float rotorAngle, ringAngle, podYaw, plateFlash;
        float smokeTimer, mistTimer, arcTimer, coreArcTimer;
        /// <summary>
        /// Baked materials of the Reactive Plates renderers, in bake order, used to undo
        /// FlashPlates.
        /// </summary>
        Material[] plateMats;

        /// <summary>
        /// Null when the kit is not a MajorOverkillKit; Refresh, Animate and LateAnimate then do
        /// nothing.
        /// </summary>
        MajorOverkillKit kit;
        Vector3 muzzleRestL, muzzleRestR;

        /// <summary>
        /// Must equal the number of Id values, because PieceCount tells the base class how many
        /// pieces exist.
        /// </summary>
        const int Count = 19;

        protected override int PieceCount => Count;
        protected override string PieceName(int id) => ((Id)id).ToString();
        protected override string BakePrefix => "Major Gear";
        protected override Color ArriveDebris => Steel;

        protected override void OnInit()
        {
            kit = Kit as MajorOverkillKit;
            // Remember the stock muzzle rest poses for SetMuzzles.
            if (rig.MuzzleL != null) muzzleRestL = rig.MuzzleL.localPosition;
            if (rig.MuzzleR != null) muzzleRestR = rig.MuzzleR.localPosition;
            // ToArray takes a copy, so Rotary hides only the barrels listed at this moment, not
            // lamps added to rig.Barrels afterwards.
            rifleBarrels = rig.Barrels.ToArray();
        }

        // ---------- mounting ----------

        /// <summary>Parent of the stock barrel on this side (0 left, 1 right).</summary>
        Transform Gun(int side)
        {
            // A negative side means left and anything else means right. A missing muzzle, or one
            // without a parent, gives null, and the builders skip that side.
            var barrel = side < 0 ? rig.MuzzleL : rig.MuzzleR;
            return barrel != null ? barrel.parent : null;
        }

        /// <summary>
        /// Maps a builder's side sign to an array index: -1 gives 0, and 1 (or 0) gives 1.
        /// </summary>
        static int Slot(int side) => side < 0 ? 0 : 1;

        /// <summary>
        /// Typed wrappers over the base class's byte-keyed Want and On.
        /// </summary>
        void Want(Id id, bool on) => Want((byte)id, on);
        bool On(Id id) => On((byte)id);

        protected override void Refresh()
        {
            // Without the Major's kit nothing is wanted or hidden here, so pieces keep whatever
            // state they had.
            if (kit == null) return;
            var mode = kit.Mode;
            Want(Id.Rotary, mode == RifleMode.Rotary);
            Want(Id.Launcher, mode == RifleMode.Grenade);
            Want(Id.Marksman, mode == RifleMode.Marksman);
            Want(Id.Cryo, kit.Sustained);
            Want(Id.Furnace, kit.Furnace);
            // Each fusion piece follows the stage of its fusion key, and any stage above zero
            // shows it.
            Want(Id.PlasmaPod, FusionHost.StageOf("major.bolt") > 0);
            // Cannons stand in for the pod: one or the other, never both.
            Want(Id.FlameCannons, FireBolt() != null && FusionHost.StageOf("major.bolt") <= 0);
            Want(Id.ReactorRing, FusionHost.StageOf("major.aura") > 0);
            Want(Id.Tesla, FusionHost.StageOf("major.zap") > 0);
            Want(Id.FragBelt, FusionHost.StageOf("major.blades") > 0);
            // Radiator shows from cooling rank 1 and Radiator2 from rank 2. The burst and pierce
            // ranks also size their pieces in the loop below.
            int cooling = kit.Rank("cooling");
            int drums = kit.Rank("burst");
            int pierce = kit.Rank("pierce");
            Want(Id.Radiator, cooling >= 1);
            Want(Id.Radiator2, cooling >= 2);
            Want(Id.AmmoDrums, drums >= 1);
            Want(Id.Penetrator, pierce >= 1);
            Want(Id.Bandolier, kit.Rank("explosive") >= 1);
            Want(Id.ReactivePlates, kit.Rank("retaliate") >= 1);
            // Recipe pieces show whenever RecipeOn reports their recipe.
            Want(Id.FragMarine, RecipeOn("major.fragmarine"));
            Want(Id.HotRodSaint, RecipeOn("major.hotrodsaint"));
            Want(Id.ReactorCore, RecipeOn("major.reactorcore"));

            for (int s = 0; s < 2; s++)
            {
                // Each burst rank above 1 stretches the drum by 18 percent in y and z, so rank 3
                // gives 1 + 0.18 × 2 = 1.36. The scale is set fresh on every Refresh, so it
                // follows the current rank instead of compounding.
                if (drumPivots[s] != null) drumPivots[s].localScale = new Vector3(1f, 1f + 0.18f * (drums - 1), 1f + 0.18f * (drums - 1));
                // Each pierce rank above 1 lengthens the rails by 30 percent along y: rank 2 gives
                // 1.3.
                if (rails[s] != null) rails[s].localScale = new Vector3(1f, 1f + 0.3f * (pierce - 1), 1f);
            }

            // Runs after the Want calls, so the muzzles match the mode even when no piece changed.
            SetMuzzles(mode);
        }

        /// <summary>
        /// Lower each stock muzzle to sit at its mode's hardware; modes
        /// without any put the muzzles back at their rest pose.
        /// </summary>
        void SetMuzzles(RifleMode mode)
        {
            // Drop below each muzzle's rest pose. Rotary's 0.30 is the largest, and any other mode
            // gives 0, which returns the rest pose. Offsetting from the stored rest each time
            // keeps repeated calls from drifting.
            float down = mode switch { RifleMode.Marksman => 0.16f, RifleMode.Grenade => 0.12f, RifleMode.Rotary => 0.30f, _ => 0f };
            if (rig.MuzzleL != null) rig.MuzzleL.localPosition = muzzleRestL + Vector3.down * down;
            if (rig.MuzzleR != null) rig.MuzzleR.localPosition = muzzleRestR + Vector3.down * down;
        }

        /// <summary>Bench preview: switch mode + toggle pieces, no kit needed.</summary>
        public void Preview(RifleMode mode, params Id[] ids)
        {
            // Converts the ids to the int form PreviewPieces takes, then poses the muzzles for the
            // mode; the kit is never consulted.
            var raw = new int[ids.Length];
            for (int i = 0; i < ids.Length; i++) raw[i] = (byte)ids[i];
            PreviewPieces(raw);
            SetMuzzles(mode);
        }

        protected override void OnShown(int id, bool on)
        {
            // Rotary hides the whole base barrel so only the guns show.
            if ((byte)id == (byte)Id.Rotary)
                foreach (var r in rifleBarrels)
                    if (r != null)
                        r.enabled = !on;

            // Flame cannons hook the fire bolt's shot while shown.
            if ((byte)id == (byte)Id.FlameCannons) CannonsShown(on);
            // Recomputed on every piece toggle, so the halo rises by HaloOverCannons when the
            // cannons appear and drops back when they go, even while the halo animation isn't
            // running.
            if (halo != null) halo.localPosition = haloRest + Vector3.up * HaloLift;
        }

        // ---------- voxel builders ----------

        protected override Piece Build(int id) => (Id)id switch
        {
            Id.Rotary => BuildRotary(),
            Id.Launcher => BuildLauncher(),
            Id.Marksman => BuildMarksman(),
            Id.Cryo => BuildCryo(),
            Id.Furnace => BuildFurnace(),
            Id.PlasmaPod => BuildPlasmaPod(),
            Id.ReactorRing => BuildReactorRing(),
            Id.Tesla => BuildTesla(),
            Id.FragBelt => BuildFragBelt(),
            Id.FlameCannons => BuildFlameCannons(),
            Id.Radiator => BuildRadiator(false),
            Id.Radiator2 => BuildRadiator(true),
            Id.AmmoDrums => BuildAmmoDrums(),
            Id.Penetrator => BuildPenetrator(),
            Id.Bandolier => BuildBandolier(),
            Id.ReactivePlates => BuildReactivePlates(),
            Id.FragMarine => BuildFragMarine(),
            Id.HotRodSaint => BuildHotRodSaint(),
            _ => BuildReactorCore(),
        };

        /// <summary>
        /// Each builder follows the same pattern: a Builder collects voxel models and pivots on rig
        /// bones, and Bake turns them into the piece, given a spot transform.
        /// </summary>
        Piece BuildRotary()
        {
            var b = new Builder(this);

            // Hopper pack on the pelvis, calibre stenciled on the ammo box.
            var h = b.Model(rig.Pelvis, "Ammo Hopper");
            h.Prism(-8, -14, -15, 8, -7, -8, AmmoGreen);
            h.Box(-8, -11, -16, 8, -11, -16, Darker);
            h.Box(-3, -10, -16, 3, -8, -16, Sticker);      // label
            h.Box(-2, -9, -16, 2, -9, -16, Darker);        // stencil line
            h.Box(-8, -7, -15, 8, -7, -8, Shade(AmmoGreen, -2));
            // s runs -1 then 1, so this loop and the other side loops below draw mirrored pairs.
            for (int s = -1; s <= 1; s += 2)               // carry strap stubs
                h.Box(s * 9, -12, -13, s * 9, -8, -10, Darker);
            var spot = b.Pivot(rig.Pelvis, "Hopper Spot",
                new Vector3(0f, -0.42f, -0.48f), Vector3.zero);

            for (int s = -1; s <= 1; s += 2)
            {
                var gun = Gun(s);
                if (gun == null) continue;

                // Mount collar bolted where the barrel leaves the shoulder.
                var m = b.Local(gun, "Rotary Collar");
                // A collar of radius 3.8 with a slightly wider steel ring on its middle layer.
                m.CylY(0f, 0f, 3.8f, -31, -28, Darker);
                m.CylY(0f, 0f, 4.2f, -29, -29, Steel);
                m.Box(-1, -31, 4, 1, -26, 5, Dark);        // locking block
                m.Box(-1, -30, 6, 1, -28, 6, Darker);      //   slot in it
                m.Box(s * 4, -24, -2, s * 5, -20, 1, Brass); // belt gland
                m.Box(s * 4, -23, -1, s * 5, -21, 0, BrassDark);

                // Rotor spins about the barrel's own back-end, turret style.
                var rotor = b.LocalPivot(gun, "Rotor", new Vector3(0f, -1.24f, 0f), Vector3.zero);
                var rv = b.Local(rotor, "Rotary Barrels");
                rv.CylY(0f, 0f, 3.4f, -2, -1, Dark, flatTop: 2.6f);
                rv.CylY(0f, 0f, 3.2f, -7, -7, Darker, flatTop: 2.6f);
                rv.CylY(0f, 0f, 3.2f, -12, -12, Darker, flatTop: 2.6f);
                // Spindle lamp joins the barrels, so it cools with them.
                rig.Barrels.Add(b.Lamp(rotor, PrimitiveType.Cube, new Color(0.3f, 0.9f, 1f),
                    new Vector3(0f, -0.28f, 0f), new Vector3(0.07f, 0.48f, 0.07f), "Spindle"));
                // Six barrels at 60 degree steps on a 2.4 radius, rounded to cells: k = 0 lands at
                // (2, 0) and k = 1 at (1, 2). The first barrel is orange so the spin is visible.
                for (int k = 0; k < 6; k++) // Gatling circle
                {
                    float a = k * 60f * Mathf.Deg2Rad;
                    int x = Mathf.RoundToInt(Mathf.Cos(a) * 2.40f);
                    int z = Mathf.RoundToInt(Mathf.Sin(a) * 2.40f);
                    rv.Box(x, -13, z, x, -1, z, k == 0 ? Orange : Steel); // barrel...
                    rv.Set(x, -14, z, Darker);                            //   ...muzzle
                }
                // Animate spins this pivot while Rotary is on, in opposite directions per side.
                rotors[Slot(s)] = rotor;

                // Ammo belt from the hopper up to the gun.
                var pivot = b.LocalPivot(gun, "Belt Feed",
                    new Vector3(s * 0.19f, -0.88f, 0f), Vector3.zero);
                var guide = b.Pivot(rig.Pelvis, "Belt Exit",
                    new Vector3(s * 0.36f, -0.40f, -0.46f), Vector3.zero);
                // The belt connects the pelvis guide to the feed pivot on the gun.
                Cable.Make(guide, guide, pivot, Brass, 0.09f, 0.12f);
            }

            // The hopper spot serves as the piece's spot even when both guns are missing.
            return b.Bake("Rotary", spot);
        }

        Piece BuildLauncher()
        {
            var b = new Builder(this);
            // Stays null if neither gun exists; otherwise it holds the first drum built, which is
            // the left one when present.
            Transform spot = null;

            for (int s = -1; s <= 1; s += 2)
            {
                var gun = Gun(s);
                if (gun == null) continue;

                // Tube over the barrel: olive body, dark muzzle, rings and cap.
                var tv = b.Local(gun, "Launcher Tube");
                tv.CylY(0f, 0f, 3.9f, -38, -28, Olive, flatTop: 2.3f);
                tv.CylY(0f, 0f, 4.3f, -39, -38, Darker, flatTop: 2.5f);
                tv.CylY(0f, 0f, 4.1f, -32, -31, Orange, flatTop: 2.3f);       // ring
                tv.CylY(0f, 0f, 4.1f, -35, -34, Darker, flatTop: 2.3f);       //   ...and a dark band
                tv.CylY(0f, 0f, 4.1f, -29, -28, OliveDark, flatTop: 2.3f);
                tv.Box(-1, -37, 4, 1, -28, 4, OliveDark);      // top rail...
                tv.Set(0, -37, 5, Sticker);                    //   its sight
                tv.Box(-1, -22, 4, 1, -21, 6, Darker);         // latch strip...
                tv.Box(-1, -21, 7, 1, -21, 7, Sticker);        //   with a lock button

                // Drum cradle hanging under the tube; it turns about its shaft.
                var dm = b.LocalPivot(gun, "Drum Mount", new Vector3(0f, -0.60f, -0.28f), Vector3.zero);
                var drum = b.LocalPivot(dm, "Drum", Vector3.zero, Vector3.zero);
                var dv = b.Local(drum, "Drum");
                dv.CylY(0f, 0f, 4.6f, -4, 4, Dark);
                dv.CylY(0f, 0f, 4.8f, 5, 5, Darker);           // bevel lip
                dv.CylY(0f, 0f, 4.8f, -5, -5, Darker);         //   ...mirrored
                for (int k = 0; k < 6; k++) // six chambered rounds
                {
                    // a places each round at a 60 degree step on a 2.9 radius, and m is offset by
                    // 30 degrees so the dark ribs at radius 4.6 fall between the rounds. Round 0
                    // gets an orange primer as a rotation marker.
                    float a = k * 60f * Mathf.Deg2Rad, m = (k * 60f + 30f) * Mathf.Deg2Rad;
                    float cx = Mathf.Cos(a) * 2.9f, cz = Mathf.Sin(a) * 2.9f;
                    dv.CylY(cx, cz, 1.1f, 6, 6, Brass);        // case body
                    dv.Set(Mathf.RoundToInt(cx), 6, Mathf.RoundToInt(cz), k == 0 ? Orange : BrassDark); // primer
                    int x = Mathf.RoundToInt(Mathf.Cos(m) * 4.6f), z = Mathf.RoundToInt(Mathf.Sin(m) * 4.6f);
                    dv.Box(x, -3, z, x, 3, z, Darker);
                }
                dv.Box(-1, -6, -1, 1, -6, 1, Steel);           // shaft end cap
                // OnShot and Animate turn this pivot one chamber, 60 degrees, per shot.
                drums[Slot(s)] = drum;
                spot ??= drum;
            }

            return b.Bake("Launcher", spot);
        }

        Piece BuildMarksman()
        {
            var b = new Builder(this);
            var red = b.Glow(RedGlow);
            var lens = b.Glow(LensGlow);

            for (int s = -1; s <= 1; s += 2)
            {
                var gun = Gun(s);
                if (gun == null) continue;
                var sv = b.Local(gun, "Scope");
                sv.Box(-1, -12, 6, 1, -11, 6, Darker);                    // mount
                sv.Box(-1, -18, 4, 1, -17, 6, Darker);                    // ...and its forward foot
                sv.CylY(0f, 8.5f, 2.4f, -21, -5, Dark);                   // body
                sv.CylY(0f, 8.5f, 2.8f, -22, -21, Darker);                // front bell
                sv.CylY(0f, 8.5f, 2.8f, -5, -4, Darker);                  // rear bell
                sv.CylY(0f, 8.5f, 1.6f, -23, -23, red);                   // reticle lamp on the tip
                sv.CylY(0f, 8.5f, 1.2f, -3, -3, lens);                    // lit eyepiece lens
                sv.Box(s * 3, -14, 8, s * 3, -12, 9, Steel);              // knob on the turret
                sv.Box(-1, -13, 11, 1, -12, 11, Steel);                   // cap on top
                sv.Box(-2, -40, -2, 2, -36, 2, Dark);                     // muzzle block...
                // Erasing a slab one cell thick, two high and three deep on each side of the
                // muzzle block leaves the vents.
                sv.EraseBox(-2, -39, -1, -2, -38, 1);                     //   ...vented each side
                sv.EraseBox(2, -39, -1, 2, -38, 1);
                sv.Box(-1, -41, -1, 1, -41, 1, Darker);                   //   base plug
                sv.Box(-1, -26, -5, 1, -22, -4, Darker);                  // laser housing...
                sv.Box(-1, -27, -5, 1, -27, -4, red);                     //   ...red emitter

                var laser = b.LocalPivot(gun, "Laser", new Vector3(0f, -1.10f, -0.18f), Vector3.zero);
                lasers[Slot(s)] = laser;
                // The line uses world space because LateAnimate sets both ends from world
                // positions, and it starts disabled until Laser arms its timer.
                var lr = laser.gameObject.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.widthMultiplier = 0.025f;
                lr.numCapVertices = 1;
                lr.sharedMaterial = Prims.UnlitMat(LaserRed);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.enabled = false;
                laserLines[Slot(s)] = lr;
            }

            // Monocle over the helmet's right eye.
            var ms = b.Model(rig.Neck, "Monocle");
            ms.Box(3, 20, 8, 6, 24, 9, Darker);
            ms.Box(4, 21, 10, 5, 23, 10, b.Glow(Hex(0xFF5A3A)));
            ms.Box(7, 21, 3, 7, 23, 8, Darker);

            // Bake gets the monocle's spot rather than a gun pivot, so the piece has a spot even
            // without guns.
            var lampSpot = b.Pivot(rig.Neck, "Monocle Spot", new Vector3(0.18f, 0.9f, 0.36f), Vector3.zero);
            return b.Bake("Marksman", lampSpot);
        }

        Piece BuildCryo()
        {
            var b = new Builder(this);
            var cold = b.Glow(IceGlow);

            var tk = b.Model(rig.Chest, "Coolant Tanks");
            for (int s = -1; s <= 1; s += 2)
            {
                // Twin tanks on the back, ringed with glowing bands.
                float cx = s * 7.5f;
                // Tanks at x = ±7.5 and z = -21 run from height 1 to 14 and are capped by darker
                // rings at 0 and 15; the glowing bands sit at heights 3, 6, 9 and 12.
                tk.CylY(cx, -21f, 2.8f, 1, 14, Frost);
                tk.CylY(cx, -21f, 3.1f, 0, 0, Darker);
                tk.CylY(cx, -21f, 3.1f, 15, 15, Darker);
                for (int j = 3; j <= 12; j += 3)
                    tk.CylY(cx, -21f, 2.95f, j, j, cold);
                tk.CylY(cx, -21f, CannonTrack, 16, 17, Steel); // relief valve
                // A red cell three wide in x at the top of each valve.
                tk.Box(Mathf.RoundToInt(cx) - 1, 18, -21, Mathf.RoundToInt(cx) + 1, 18, -21, Blood);
            }
            // Straps holding the tanks on.
            for (int s = -1; s <= 1; s += 2)
                for (int y = 4; y <= 11; y += 7)
                    tk.Box(s * 5, y, -19, s * 5, y + 1, -18, Darker);
            tk.Box(-4, 17, -15, 4, 17, -13, Darker);           // back plate where they join
            var spot = b.Pivot(rig.Chest, "Band Light", new Vector3(0f, 0.735f, -0.56f), Vector3.zero);
            // Animate recolours this lamp to show where heat sits against the cryo window; it
            // starts cold.
            bandLight = b.Lamp(spot, PrimitiveType.Cube, BandCold, Vector3.zero, new Vector3(0.28f, 0.03f, 0.06f), "Band");
            // Coolant hoses out the bottom.
            for (int s = -1; s <= 1; s += 2)
            {
                // The loop's y becomes the cell's x (mirrored by s) and its z becomes the cell
                // height. Because y × 7 is a multiple of 7, the pattern depends only on z and
                // side. On the left, z = 13 gives 78 % 7 = 1 and z = 14 gives 0, so only those two
                // rows are drawn; the right side's +3 moves the rows to z = 15, 16 and 17.
                for (int y = 14; y <= 23; y++)
                    for (int z = 13; z <= 17; z++)
                    {
                        int coil = (y * 7 + z * 13 + (s > 0 ? 3 : 0)) % 7;
                        if (coil < 3) tk.Set(s * y, z, 8, coil == 1 ? FrostDark : coil == 0 ? cold : Frost);
                    }
                // Pairs of x and drip length. Each drip hangs down from height 12 for that many
                // cells, and its last cell is Frost.
                var drops = new[] { 14, 2, 16, 1, 19, 2, 21, 1, 23, 2 };
                for (int p = 0; p < drops.Length; p += 2)
                    for (int t = 1; t <= drops[p + 1]; t++)
                        tk.Set(s * drops[p], 13 - t, 6, t == drops[p + 1] ? Frost : FrostDark);
                // Vent points where Animate puffs mist while firing inside the heat window.
                hoseEnds[Slot(s)] = b.Pivot(rig.Chest, "Coolant Vent",
                    new Vector3(s * 0.30f, 0.74f, -0.84f), Vector3.zero);
            }
            return b.Bake("Cryo", spot);
        }

        Piece BuildFurnace()
        {
            var b = new Builder(this);

            // Boiler across the back with rust bands and two smoke stacks.
            var bo = b.Model(rig.Chest, "Boiler");
            // Horizontal boiler along x from -10 to 10 at height 20 and depth -15, with darker end
            // caps and rust rings every 4 cells.
            bo.CylX(20f, -15f, 3.6f, -10, 10, Iron);
            bo.CylX(20f, -15f, 3.9f, -11, -10, IronDark);
            bo.CylX(20f, -15f, 3.9f, 10, 11, IronDark);
            for (int z = -8; z <= 8; z += 4)
                bo.CylX(20f, -15f, 3.75f, z, z, Rust);
            // Grate on the boiler face.
            bo.Box(-6, 17, -19, 6, 22, -19, IronDark);
            // The grate is a filled plate with its interior erased and bars redrawn on every
            // second column, which leaves open slots between them.
            bo.EraseBox(-5, 18, -19, 5, 21, -19);
            for (int x = -5; x <= 5; x += 2)
                bo.Box(x, 18, -19, x, 21, -19, IronDark);
            bo.Box(-1, 23, -20, 1, 23, -19, Brass);        // latch
            for (int s = -1; s <= 1; s += 2)
            {
                float cx = s * 7f;
                // Stacks at x = ±7 run from height 24 to 32. The soot cell at 32 is drawn last, so
                // it covers the centre of the rust rim.
                bo.CylY(cx, -15f, 1.9f, 24, 31, Iron);
                bo.CylY(cx, -15f, 2.3f, 31, 32, Rust);
                bo.CylY(cx, -15f, 0.9f, 32, 32, Soot);       // scorched mouth
                bo.CylY(cx, -15f, 2.1f, 27, 27, IronDark);   // riveted seam
            }
            bo.Box(-3, -5, 12, 3, 0, 12, IronDark);        // front flue...
            bo.EraseBox(-2, -4, 12, 2, -1, 12);            //   ...opened
            for (int x = -2; x <= 2; x += 2)               // grate bars
                bo.Box(x, -4, 12, x, -1, 12, IronDark);
            bo.Box(-3, 1, 12, 3, 1, 12, Rust);
            // Firebox glow inside the grate.
            var spot = b.Pivot(rig.Chest, "Firebox", new Vector3(0f, 0.8f, -0.765f), Vector3.zero);
            var glw = b.Lamp(spot, PrimitiveType.Cube, new Color(1f, 0.5f, 0.1f), Vector3.zero,
                new Vector3(0.42f, 0.16f, 0.01f), "Firebox Glow");
            // Second glow in the front flue.
            var belly = b.LampAt(rig.Chest, PrimitiveType.Cube, new Color(1f, 0.5f, 0.1f),
                new Vector3(0f, -0.08f, 0.47f), new Vector3(PollEvery, 0.16f, 0.02f), "Belly Glow");
            rig.Barrels.Add(glw);                          // cools with the barrels
            rig.Barrels.Add(belly);
            // Stack tops are where Animate emits the furnace smoke and sparks.
            for (int s = -1; s <= 1; s += 2)
                stackTops[Slot(s)] = b.Pivot(rig.Chest, "Stack Top",
                    new Vector3(s * 0.28f, 1.34f, -0.6f), Vector3.zero);
            return b.Bake("Furnace", spot);
        }

        Piece BuildPlasmaPod()
        {
            var b = new Builder(this);

            // Pod on the chest's side, turning toward the aim.
            pod = b.Pivot(rig.Chest, "Plasma Pod", new Vector3(0.70f, 0.88f, -0.02f), Vector3.zero);
            // podRest is the pivot's built position; LateAnimate adds the recoil offset to it each
            // frame.
            podRest = pod.localPosition;
            var v = b.Local(pod, "Plasma Pod");
            v.Prism(-3, -2, -6, 3, 3, 5, Armor);
            v.Box(-3, 3, -6, 3, 3, 5, ArmorDark);          // lid...
            v.Box(-1, -4, -2, 1, -3, 2, Darker);           //   ...and latch
            v.CylZ(0f, 0.5f, 2.3f, 6, 9, Darker, flatTop: 1.2f); // barrel
            v.CylZ(0f, 0.5f, 3.3f, 1, 1, Copper);          // coolant flanges...
            v.CylZ(0f, 0.5f, 3.3f, 3, 3, Copper);          //   ...in copper
            v.Box(-3, -1, -7, 3, 2, -7, Dark);             // back plate...
            v.Box(3, 0, -4, 3, 1, 3, Orange);              //   ...and side rails
            v.Box(-3, 0, -4, -3, 1, 3, Orange);
            v.Set(0, 4, -3, Sticker);                      // tiny nameplate

            // The core lamp rides the pod pivot, so it turns with the pod's aim.
            var core = b.Lamp(pod, PrimitiveType.Cube, new Color(1f, 0.5f, 0.1f),
                new Vector3(0f, 0.02f, 0.3f), new Vector3(0.06f, 0.06f, 0.12f), "Plasma Core");
            rig.Barrels.Add(core);                          // borrow the cool-down hook

            // Emitter point ahead of the barrel; PodMuzzle, PodMuzzlePoint and KickPod read its
            // position.
            podMuzzle = b.LocalPivot(pod, "Pod Muzzle", new Vector3(0f, 0.02f, 0.40f), Vector3.zero);
            return b.Bake("Plasma Pod", pod);
        }

        Piece BuildReactorRing()
        {
            var b = new Builder(this);
            var glow = b.Glow(HolyGlow);

            // Animate spins and scales this pivot under the pelvis.
            ring = b.Pivot(rig.Pelvis, "Reactor Ring", new Vector3(0f, -0.45f, 0f), Vector3.zero);
            var v = b.Local(ring, "Reactor Ring");
            // The band's 24 matches the radius the three nodes sit on below, so the nodes land on
            // the band.
            v.Ring(Vector3.zero, 1, 24f, 0.7f, glow, 1f);  // wide glowing band
            for (int k = 0; k < 3; k++)                    // three nodes
            {
                float a = k * 120f * Mathf.Deg2Rad;
                // Nodes sit at 0, 120 and 240 degrees; k = 1 rounds to (-12, 21).
                int x = Mathf.RoundToInt(Mathf.Cos(a) * 24f), z = Mathf.RoundToInt(Mathf.Sin(a) * 24f);
                v.Box(x - 1, -1, z - 1, x + 1, 1, z + 1, Steel);
                v.Set(x, 2, z, glow);
            }

            // Two emitters on the hips.
            var em = b.Model(rig.Pelvis, "Ring Emitters");
            for (int s = -1; s <= 1; s += 2)
            {
                em.Box(s * 13, -10, -2, s * 14, -7, 2, Darker);
                em.Box(s * 15, -9, -1, s * 15, -8, 1, glow);
            }

            return b.Bake("Reactor Ring", ring);
        }

        Piece BuildTesla()
        {
            var b = new Builder(this);

            // Coils off each barrel; the ball is the arc's terminal.
            for (int s = -1; s <= 1; s += 2)
            {
                var gun = Gun(s);
                if (gun == null) continue;
                // The windings that follow alternate by layer parity: even layers have radius 1.5
                // in copper, and odd layers are in dark copper.
                var v = b.Local(gun, "Tesla Coil");
                v.Box(s * 4, -25, 2, s * 6, -23, 3, Darker); // bracket
                // Alternating copper windings.
                for (int k = 4; k <= 8; k++)
                    v.CylZ(s * 5, -24f, k % 2 == 0 ? 1.5f : CannonTrack, k, k, k % 2 == 0 ? Copper : CopperDark);
                v.Box(s * 5, -24, 9, s * 5, -24, 9, Steel);             // boss behind the ball...
                // The balls are lamps on the gun rather than voxel cells. Their transforms feed
                // CoilNear, Coils, TeslaArc and the idle arcs.
                teslaBalls[Slot(s)] = b.Lamp(gun, PrimitiveType.Sphere, StatusTuning.ShockColor,
                    new Vector3(s * PollEvery, -0.96f, 0.42f),
                    Vector3.one * 0.13f, "Tesla Ball").transform;       // ...and the ball itself
            }

            // Antenna mast on the head gets a lightning rod.
            var mast = rig.Neck != null ? rig.Neck.Find("Antenna") : null;
            // The rod is built only when the neck has a child named Antenna; otherwise rod stays
            // null and RodTip, RodArc and the idle arcs do without it.
            if (mast != null)
            {
                var v = b.Local(mast, "Lightning Rod");
                for (int k = 5; k <= 8; k++)
                    v.Box(-1, k, -1, 1, k, 1, k % 2 == 0 ? Copper : CopperDark);
                rod = b.Lamp(mast, PrimitiveType.Sphere, StatusTuning.ShockColor,
                    new Vector3(0f, 0.5f, 0f), Vector3.one * 0.1f, "Rod Ball").transform;
            }

            // Without a rod, the right coil ball becomes the spot.
            return b.Bake("Tesla", rod != null ? rod : teslaBalls[1]);
        }

        Piece BuildFragBelt()
        {
            var b = new Builder(this);
            var g = b.Model(rig.Pelvis, "Grenade Belt");
            // Three frags per hip at z = -4, 0 and 4, mirrored by s.
            for (int s = -1; s <= 1; s += 2)
                for (int k = -4; k <= 4; k += 4)
                {
                    // Three frags on each hip: round body, band, spoon and
                    // a yellow pull-ring.
                    g.Ellipsoid(s * 15, -8, k, 1.6f, 2.3f, 1.6f, Olive);
                    g.Box(s * 17, -8, k - 1, s * 17, -8, k + 1, OliveDark);
                    g.Box(s * 15, -5, k, s * 15, -5, k, Steel);
                    g.Box(s * 16, -6, k, s * 16, -9, k, Steel);
                    g.Set(s * 17, -5, k, Sticker);
                    g.Box(s * 14, -6, k, s * 14, -6, k, Darker);
                }
            var spot = b.Pivot(rig.Pelvis, "Belt Spot", new Vector3(0.6f, -0.32f, 0f), Vector3.zero);
            return b.Bake("Frag Belt", spot);
        }

        Piece BuildRadiator(bool second)
        {
            // Cooling fins on the back; the second rank adds a wider row.
            var b = new Builder(this);
            var v = b.Model(rig.Chest, second ? "Radiator II" : "Radiator");
            // Rank 1 draws a fin stack on one side, from x = 11 to 14. Rank 2 adds a full-width
            // row lower on the back, so at cooling 2 both pieces show together.
            if (!second)
            {
                v.Box(11, 0, -17, 14, 0, -12, Darker);         // bottom rail...
                v.Box(11, 15, -17, 14, 15, -12, Darker);       // ...and top rail
                // Fins alternate in length: even heights reach x = 14 in steel, and odd heights
                // stop at 12 in dark, which gives a ribbed edge.
                for (int y = 1; y <= 14; y++)
                    v.Box(11, y, -17, y % 2 == 0 ? 14 : 12, y, -12, y % 2 == 0 ? Steel : Darker);
                v.Box(13, 2, -11, 13, 13, -11, Copper);        // heat pipe along the fins
            }
            else
            {
                v.Box(-9, -2, -17, 9, -2, -12, Darker);        // top rail...
                for (int x = -8; x <= 8; x++)                  // ...fins across the back
                    v.Box(x, -5, -17, x, -3, (x & 1) == 0 ? -12 : -14, (x & 1) == 0 ? Steel : Darker);
                v.Box(-9, -6, -17, 9, -6, -12, Darker);        // bottom rail
            }
            var spot = b.Pivot(rig.Chest, "Radiator Spot",
                second ? new Vector3(0f, -0.14f, -0.58f) : new Vector3(0.52f, 0.30f, -0.58f), Vector3.zero);
            return b.Bake(second ? "Radiator II" : "Radiator", spot);
        }

        Piece BuildAmmoDrums()
        {
            var b = new Builder(this);
            Transform spot = null;
            for (int s = -1; s <= 1; s += 2)
            {
                var gun = Gun(s);
                if (gun == null) continue;
                // Ammo drum on each gun; Refresh grows it with the burst rank.
                var pivot = b.LocalPivot(gun, "Ammo Drum", new Vector3(s * 0.16f, -0.36f, 0.04f), Vector3.zero);
                // The voxels hang off this pivot, so Refresh can scale the drum without touching
                // the gun.
                var v = b.Local(pivot, "Ammo Drum");
                // CylX from 0 to s × 2 grows outward on each side, from x 0 to -2 on the left and
                // 0 to 2 on the right; the hub and label sit a cell further out at s × 3.
                v.CylX(0f, 0f, 4.2f, 0, s * 2, AmmoGreen);
                v.CylX(0f, 0f, 4.4f, s, s, Darker);
                v.CylX(0f, 0f, 1.4f, s * 3, s * 3, Steel);  // hub
                v.Box(s * 3, -3, 2, s * 3, -1, 3, Sticker);  // label...
                v.Box(s * 3, 1, -3, s * 3, 3, -2, Darker);   //   ...and a dark bar
                drumPivots[Slot(s)] = pivot;
                spot ??= pivot;
            }
            return b.Bake("Ammo Drums", spot);
        }

        Piece BuildPenetrator()
        {
            // Rails along each barrel, lit at the tip; Refresh stretches them per rank.
            var b = new Builder(this);
            var tip = b.Glow(TipGlow);
            Transform spot = null;
            for (int s = -1; s <= 1; s += 2)
            {
                var gun = Gun(s);
                if (gun == null) continue;
                // The rail voxels run from y = 0 down to -17 below this pivot, so Refresh's y
                // scale lengthens them away from it.
                var pivot = b.LocalPivot(gun, "Rails", new Vector3(0f, -0.84f, -0.16f), Vector3.zero);
                var v = b.Local(pivot, "Rails");
                // Two rails, at x = -2 and x = 2.
                for (int x = -2; x <= 2; x += 4)
                {
                    v.Box(x, -16, 0, x, 0, 0, Steel);        // rail beam...
                    v.Set(x, -17, 0, tip);                   //   ...lit at the mouth
                }
                v.Box(-2, -6, 0, 2, -6, 0, Darker);           // clamps holding
                v.Box(-2, -12, 0, 2, -12, 0, Darker);         //   the rails together
                rails[Slot(s)] = pivot;
                spot ??= pivot;
            }
            return b.Bake("Penetrator", spot);
        }

        Piece BuildBandolier()
        {
            var b = new Builder(this);
            var bandHex = Hex(0x4A3A26);
            var v = b.Model(rig.Chest, "Bandolier");
            // Diagonal strap across the chest, brass rounds set into it.
            var from = new Vector3(-11, 15, 12);
            var to = new Vector3(-5, -5, 12);
            v.Line(from, to, 0.8f, bandHex);
            // Rounds sit at k/7 of the strap for k = 1 to 6, so none falls on an end. For k = 1
            // that is (-10.14, 12.14), which rounds to cell (-10, 12).
            for (int k = 1; k < 7; k++)
            {
                var q = Vector3.Lerp(from, to, k / 7f);
                int x = Mathf.RoundToInt(q.x), y = Mathf.RoundToInt(q.y);
                v.Box(x, y - 1, 13, x, y + 1, 13, Brass);
                v.Set(x, y + 2, 13, Orange);
            }
            var spot = b.Pivot(rig.Chest, "Bandolier Spot", new Vector3(-0.36f, 0.24f, 0.50f), Vector3.zero);
            return b.Bake("Bandolier", spot);
        }

        Piece BuildReactivePlates()
        {
            // Spiked plates on the shoulders and forearms; bake caches the
            // plates' materials so a flash can be undone.
            var b = new Builder(this);
            var chest = b.Model(rig.Chest, "Pad Spikes");
            for (int s = -1; s <= 1; s += 2)
            {
                chest.Box(s * 22, 18, -6, s * 24, 18, 6, PlateBlue);   // plate
                for (int z = -6; z <= 6; z += 3)                       // spike every 3
                {
                    chest.Box(s * 23, 19, z, s * 23, 20, z, PlateBlueDark); // spike
                    chest.Set(s * 23, 21, z, Steel);                   //   ...tipped
                }
            }
            // One plate on each forearm.
            for (int s = -1; s <= 1; s += 2)
            {
                var sv = b.Model(s < 0 ? rig.ElbowL : rig.ElbowR, "Forearm Plate");
                sv.Box(s * 23, 0, -3, s * 23, 3, 3, PlateBlueDark);    // backing...
                sv.Box(s * 24, -1, -4, s * 24, 3, 4, PlateBlue);       // ...plate
                sv.Box(s * 24, -1, -4, s * 24, -1, 4, PlateBlueDark);  //   its lower edge
                // Pairs of y and z, one per rivet cell.
                var rivets = new[] { 0, -3, 0, 3, 3, -3, 3, 3, 1, 0 }; // rivets...
                for (int k = 0; k < rivets.Length; k += 2)
                    sv.Set(s * 25, rivets[k], rivets[k + 1], PlateBlueDark);
                sv.Set(s * 26, 1, 0, Steel);                           // ...one steel head
            }
            var spot = b.Pivot(rig.Chest, "Plates Spot", new Vector3(0f, 0.60f, 0f), Vector3.zero);
            // Materials are copied right after baking, in the same renderer order that FlashPlates
            // and Animate index later.
            var bucket = b.Bake("Reactive Plates", spot);
            plateMats = new Material[bucket.Renderers.Count];
            for (int i = 0; i < plateMats.Length; i++) plateMats[i] = bucket.Renderers[i].sharedMaterial;
            return bucket;
        }

        Piece BuildFragMarine()
        {
            var b = new Builder(this);
            var bone = Bone;
            var crest = b.Model(rig.Neck, "Crest");
            for (int z = -5; z <= 5; z++)                 // high spine
            {
                // Spine heights cycle 30, 31, 29 starting from z = -5, because z + 6 runs from 1
                // to 11 and stays positive for %. Cells at even z get a bone tip.
                int y = 29 + (z + 6) % 3;
                crest.Box(0, 28, z, 0, y, z, Steel);
                crest.Set(0, y + 1, z, z % 2 == 0 ? bone : Steel);
            }
            crest.Box(-1, 28, -5, 1, 28, 5, Darker);       // base under the spine
            var glyph = new[]
            { // 5 wide x 6 tall skull, facing -z
                ".XXX.", "XXXXX", "X.X.X", "XXXXX", ".X.X.", ".XXX.",
            };
            // Row r goes to height 25 - r and column c to x = 2 - c, so the glyph's first row is
            // on top; '.' cells are painted dark rather than left empty.
            for (int r = 0; r < glyph.Length; r++)
                for (int c = 0; c < 5; c++)
                    crest.Set(2 - c, 25 - r, -7, glyph[r][c] == 'X' ? bone : Darker);
            var spot = b.Pivot(rig.Neck, "Crest Spot", new Vector3(0f, 1.2f, 0f), Vector3.zero);
            return b.Bake("Frag Marine", spot);
        }

        Piece BuildHotRodSaint()
        {
            var b = new Builder(this);
            var haloGlow = b.Glow(Hex(0xFFE27A));
            // halo is both the piece's spot and the pivot Animate bobs and spins; haloRest is
            // captured before any lift is applied.
            halo = b.Pivot(rig.Neck, "Halo", new Vector3(0f, 1.3f, 0f), Vector3.zero);
            haloRest = halo.localPosition;
            var viz = b.Local(halo, "Halo");
            viz.Ring(Vector3.zero, 1, 8f, 0.8f, haloGlow, 1f);
            for (int k = 0; k < 4; k++)                    // quadrant studs
            {
                float a = k * 90f * Mathf.Deg2Rad;
                viz.Set(Mathf.RoundToInt(Mathf.Cos(a) * 8f), 1, Mathf.RoundToInt(Mathf.Sin(a) * 8f), Bone);
            }
            var fl = b.Model(rig.Chest, "Flames");
            // Flames climbing both sides of the chest: red bases,
            // orange bodies, yellow tips.
            var sizes = new[] { 2, 4, 3, 5, 2, 4, 3, 5, 3, 2, 4, 2 };
            for (int s = -1; s <= 1; s += 2)
                for (int k = 0; k < sizes.Length; k++)
                {
                    int x = s * (13 + k);
                    for (int y = 0; y < sizes[k]; y++)
                        fl.Set(x, 13 + y, -8, y == sizes[k] - 1 ? Flame3 : y >= sizes[k] - 2 ? Flame2 : Flame1);
                }
            return b.Bake("Hot Rod Saint", halo);
        }

        Piece BuildReactorCore()
        {
            // Lit emblem disc on the chest front in a steel bezel, fan glow
            // on the back.
            var b = new Builder(this);
            var v = b.Model(rig.Chest, "Core Frame");
            v.CylZ(0f, 8f, 3.5f, 12, 13, Darker, flatTop: 2.2f);
            v.CylZ(0f, 8f, 3.6f, 12, 12, Steel, flatTop: 3f);   // bezel
            // Four marks around the bezel.
            for (int k = 0; k < 4; k++)
            {
                // Marks sit at 45, 135, 225 and 315 degrees on radius 3 around height 8; 45
                // degrees gives cell (2, 10).
                float a = (InwardYaw + k * 90f) * Mathf.Deg2Rad;
                v.Set(Mathf.RoundToInt(Mathf.Cos(a) * 3f), 8 + Mathf.RoundToInt(Mathf.Sin(a) * 3f), 14, Sticker);
            }
            var spot = b.Pivot(rig.Chest, "Core", new Vector3(0f, 0.34f, 0.5f), Vector3.zero);
            // The cylinder lamps are turned 90 degrees about x, and their y scale of 0.01 flattens
            // them into discs.
            coreLamp = b.Lamp(spot, PrimitiveType.Cylinder, VioletGlow, Vector3.zero,
                new Vector3(0.18f, 0.01f, 0.18f), "Core Glow", new Vector3(90f, 0f, 0f)).transform;

            var fan = b.Pivot(rig.Chest, "Fan Glow", new Vector3(0f, 0.36f, -0.775f), Vector3.zero);
            fanLamp = b.Lamp(fan, PrimitiveType.Cylinder, VioletGlow, Vector3.zero,
                new Vector3(0.22f, 0.01f, 0.22f), "Fan Glow", new Vector3(90f, 0f, 0f)).transform;
            return b.Bake("Reactor Core", spot);
        }

        // ---------- combat hooks ----------

        public void OnShot(bool right)
        {
            // Only the launcher drum reacts. Each shot adds 60 degrees, one of six chambers, and
            // the target keeps growing, so rapid shots queue several turns.
            int s = right ? 1 : 0;
            if (drums[s] != null) drumTarget[s] += 60f;
        }

        /// <summary>Plasma Pod's emitter; false while the pod is off.</summary>
        public bool PodMuzzle(out Vector3 at)
        {
            // Writes the position whenever the muzzle exists, but returns true only while the
            // Plasma Pod is shown.
            at = podMuzzle != null ? podMuzzle.position : default;
            return podMuzzle != null && On(Id.PlasmaPod);
        }

        /// <summary>Recoil bump on the pod with a spark burst.</summary>
        public void KickPod()
        {
            if (pod == null) return;
            // LateAnimate turns the spring value into an offset along the pod's forward, 0.04
            // units per unit of value.
            podKick.Kick(-2.2f);
            if (podMuzzle != null)
                Fx.Burst(FxKind.Spark, podMuzzle.position, StatusTuning.BurnColor, 6, 4f, 0.1f, PollEvery, 0.1f);
        }

        /// <summary>Reactor Ring flash: the band blooms out and shrinks back.</summary>
        public void ReleaseRing()
        {
            // Starts a bloom only while the ring is worn; a release already in progress restarts
            // from zero.
            if (ring == null || !On(Id.ReactorRing)) return;
            ringRelease = 0f;
        }

        /// <summary>
        /// Picks whichever coil ball is closest to p by squared distance, and fails when the coils
        /// are off or no ball exists.
        /// </summary>
        public bool CoilNear(Vector3 p, out Vector3 at)
        {
            at = default;
            if (!On(Id.Tesla)) return false;
            Transform best = null;
            foreach (var t in teslaBalls)
                if (t != null && (best == null || (t.position - p).sqrMagnitude < (best.position - p).sqrMagnitude))
                    best = t;
            if (best == null) return false;
            at = best.position;
            return true;
        }

        /// <summary>Tip of the lightning rod, for hit arcs.</summary>
        public bool RodTip(out Vector3 at)
        {
            at = rod != null ? rod.position : default;
            return rod != null && On(Id.Tesla);
        }

        public void RodArc(Vector3 to)
        {
            // Without a worn rod, the arc starts 2.2 units above this gear's origin.
            ZapArc.Play(rod != null && On(Id.Tesla) ? rod.position : transform.position + Vector3.up * 2.2f,
                to, StatusTuning.ShockColor, 0.22f, 0.09f);
        }

        /// <summary>A shock finisher's arc to the target, from that side's coil ball while the
        /// coils are worn, else from that gun's muzzle.</summary>
        public void TeslaArc(bool right, Vector3 to)
        {
            var ball = teslaBalls[right ? 1 : 0];
            var muzzle = right ? rig.MuzzleR : rig.MuzzleL;
            if (ball != null && On(Id.Tesla)) ZapArc.Play(ball.position, to, StatusTuning.ShockColor, 0.16f, 0.06f);
            else if (muzzle != null) ZapArc.Play(muzzle.position, to, StatusTuning.ShockColor, 0.16f, 0.06f);
        }

        /// <summary>Plates flash pale blue when they stop a hit.</summary>
        public void FlashPlates()
        {
            // The glow material replaces every plate renderer's material at once, and Animate
            // counts plateFlash down for 0.18 seconds before restoring plateMats. Another call
            // during a flash only restarts the countdown.
            if (!On(Id.ReactivePlates)) return;
            plateFlash = 0.18f;
            var bucket = PieceOf((int)Id.ReactivePlates);
            var m = Prims.GlowMat(new Color(0.75f, 0.95f, 1f));
            foreach (var r in bucket.Renderers)
                if (r != null) r.sharedMaterial = m;
        }

        public void Laser(bool right, Vector3 to)
        {
            // A hit refreshes only the endpoint and the timer; drawing waits for LateAnimate.
            int s = right ? 1 : 0;
            laserTo[s] = to;
            laserTimer[s] = 0.08f;
        }

        // ---------- animation ----------

        protected override void Animate(float dt)
        {
            // Everything below needs the kit's rifles and heat, and heat is used as a 0 to 1 blend
            // factor throughout.
            if (kit == null) return;
            var rifles = kit.Rifles;
            float heat = kit.Heat;
            float now = Time.time;

            // Rotary Gatling.
            if (On(Id.Rotary) && rifles != null)
            {
                // The rate in degrees per second is spin × 1900, plus 120 while overheated, and
                // Repeat keeps the angle within 0 to 360. The left rotor is negated so the pair
                // mirror each other.
                rotorAngle = Mathf.Repeat(rotorAngle + (rifles.Spin * 1900f + (kit.Overheated ? 120f : 0f)) * dt, 360f);
                for (int s = 0; s < 2; s++)
                    if (rotors[s] != null)
                        rotors[s].localRotation = Quaternion.Euler(0f, rotorAngle * (s == 0 ? -1f : 1f), 0f);
            }

            // Drums turn toward their target, one chamber per shot.
            for (int s = 0; s < 2; s++)
            {
                if (drums[s] == null) continue;
                // Turns at up to 720 degrees per second, so one 60 degree chamber takes about
                // 0.083 seconds.
                drumAngle[s] = Mathf.MoveTowards(drumAngle[s], drumTarget[s], 720f * dt);
                drums[s].localRotation = Quaternion.Euler(0f, drumAngle[s] * (s == 0 ? -1f : 1f), 0f);
            }

            // Reactor Ring: spin speed and size track heat; a release blooms
            // it out, then it regrows from nothing.
            if (ring != null && On(Id.ReactorRing))
            {
                // Spin rises from 60 degrees per second at heat 0 to 480 at heat 1, and the base
                // size from 0.8 to 1.25.
                ringAngle = Mathf.Repeat(ringAngle + (60f + 420f * heat) * dt, 360f);
                float size = Mathf.Lerp(0.8f, 1.25f, heat);
                if (ringRelease >= 0f)
                {
                    // The bloom lasts 0.35 seconds and peaks at 1 + 5 = 6 times the base size. At
                    // its end the ring switches to the regrow phase, which starts from size 0.
                    ringRelease += dt / 0.35f;
                    size *= 1f + 5f * ProcAnim.Smooth01(Mathf.Clamp01(ringRelease));
                    if (ringRelease >= 1f) { ringRelease = -1f; ringRegrow = 0f; }
                }
                else if (ringRegrow < 1f)
                {
                    // Regrow takes 0.8 seconds, scaling the ring up from nothing along a smoothed
                    // curve.
                    ringRegrow = Mathf.MoveTowards(ringRegrow, 1f, dt / 0.8f);
                    size *= ProcAnim.Smooth01(ringRegrow);
                }
                // Y scale stays at 1, so only the ring's width changes.
                ring.localScale = new Vector3(size, 1f, size);
                ring.localRotation = Quaternion.Euler(0f, ringAngle, 0f);
            }

            // Steps the pod's recoil spring every frame, with target argument 0; LateAnimate reads
            // its Value.
            if (pod != null) podKick.Step(0f, 6f, 0.5f, dt);

            // Furnace: thicker, faster smoke as the core heats.
            if (On(Id.Furnace))
            {
                smokeTimer -= dt;
                if (smokeTimer <= 0f)
                {
                    // The interval shortens from 0.35 seconds at heat 0 to 0.06 at heat 1, for
                    // example 0.205 at heat 0.5. Overheating forces 0.05 seconds and darker,
                    // longer-lived puffs.
                    smokeTimer = kit.Overheated ? 0.05f : Mathf.Lerp(0.35f, 0.06f, heat);
                    foreach (var top in stackTops)
                    {
                        if (top == null) continue;
                        Fx.Burst(FxKind.Puff, top.position,
                            kit.Overheated ? new Color(0.12f, 0.11f, 0.10f, 0.9f) : SmokeGrey,
                            1, 1.4f, kit.Overheated ? 0.6f : 0.35f, 1.1f, 0.04f);
                        // Sparks join the smoke only above 60 percent heat.
                        if (heat > 0.6f)
                            Fx.Burst(FxKind.Spark, top.position, StatusTuning.BurnColor, 1, 3f, 0.06f, 0.5f, 0.05f);
                    }
                }
            }

            // Cryo Pack: the band shows the heat window; mist vents while
            // firing inside it.
            if (On(Id.Cryo))
            {
                // The window is heat 0.4 to 0.9 inclusive. The band shows BandIn inside it,
                // BandHot above 0.9 and BandCold below 0.4.
                bool window = heat >= 0.4f && heat <= 0.9f;
                if (bandLight != null)
                {
                    var m = Prims.GlowMat(window ? BandIn : heat > 0.9f ? BandHot : BandCold);
                    // Assigns only when the material instance differs, so an unchanged band isn't
                    // rewritten every frame.
                    if (bandLight.sharedMaterial != m) bandLight.sharedMaterial = m;
                }
                mistTimer -= dt;
                // Mist needs heat inside the window, the timer run out and a shot within the last
                // 0.3 seconds. While those hold it repeats every 0.14 seconds, from both vents and
                // both muzzles.
                if (window && mistTimer <= 0f && rifles != null && now - rifles.LastShotTime < 0.3f)
                {
                    mistTimer = 0.14f;
                    foreach (var h in hoseEnds)
                        if (h != null)
                            Fx.Burst(FxKind.Puff, h.position, Mist, 1, 1.1f, 0.16f, FlickerTime, 0.03f);
                    if (rig.MuzzleL != null) Fx.Burst(FxKind.Puff, rig.MuzzleL.position, Mist, 1, 0.6f, 0.12f, 0.3f, 0.02f);
                    if (rig.MuzzleR != null) Fx.Burst(FxKind.Puff, rig.MuzzleR.position, Mist, 1, 0.6f, 0.12f, 0.3f, 0.02f);
                }
            }

            // Shock Coils: random arcs between the balls, sometimes from the rod.
            if (On(Id.Tesla) && teslaBalls[0] != null && teslaBalls[1] != null)
            {
                arcTimer -= dt;
                if (arcTimer <= 0f)
                {
                    // The next idle arc comes after 1.4 seconds at heat 0, down to 0.25 at heat 1,
                    // jittered by ±30 percent.
                    arcTimer = Mathf.Lerp(1.4f, 0.25f, heat) * Random.Range(0.7f, 1.3f);
                    ZapArc.Play(teslaBalls[0].position, teslaBalls[1].position, StatusTuning.ShockColor, 0.10f, 0.04f);
                    // With a rod, 40 percent of arcs also jump from it to a random ball; the
                    // integer Range(0, 2) picks index 0 or 1.
                    if (rod != null && Random.value < 0.4f)
                        ZapArc.Play(rod.position, teslaBalls[Random.Range(0, 2)].position, StatusTuning.ShockColor, 0.10f, 0.04f);
                }
            }

            // Reactor Core: lit disc and fan pulse, arcs jump across the shoulders.
            if (On(Id.ReactorCore))
            {
                // A pulse of ±18 percent whose frequency rises from 5 to 11 radians per second
                // with heat.
                float p = 1f + 0.18f * Mathf.Sin(now * (5f + 6f * heat));
                if (coreLamp != null) coreLamp.localScale = new Vector3(0.18f * p, 0.01f, 0.18f * p);
                if (fanLamp != null) fanLamp.localScale = new Vector3(0.22f * p, 0.01f, 0.22f * p);
                coreArcTimer -= dt;
                if (coreArcTimer <= 0f)
                {
                    // Shoulder arcs come every 0.8 to 2 seconds at heat 0, down to 40 percent of
                    // that at full heat. Their end points are fixed offsets in this gear's local
                    // space.
                    coreArcTimer = Random.Range(0.8f, 2f) * Mathf.Lerp(1f, 0.4f, heat);
                    var l = transform.TransformPoint(new Vector3(-0.8f, 0.76f, 0f));
                    var r = transform.TransformPoint(new Vector3(0.8f, 0.76f, 0f));
                    ZapArc.Play(l, r, new Color(0.75f, 0.5f, 1f), 0.12f, 0.05f);
                }
            }

            // Hot Rod Saint: bob and spin the halo.
            if (halo != null && On(Id.HotRodSaint))
            {
                // A bob of ±0.03 on top of HaloLift, and a spin of 45 degrees per second taken
                // from absolute time.
                halo.localPosition = haloRest + Vector3.up * (HaloLift + 0.03f * Mathf.Sin(now * 2.2f));
                halo.localRotation = Quaternion.Euler(0f, now * 45f, 0f);
            }

            // Plate flash restores the baked materials when it runs out.
            if (plateFlash > 0f)
            {
                plateFlash -= dt;
                if (plateFlash <= 0f && plateMats != null)
                {
                    var bucket = PieceOf((int)Id.ReactivePlates);
                    // Bounded by both counts, so a renderer list whose size differs from plateMats
                    // can't index past it.
                    for (int i = 0; i < bucket.Renderers.Count && i < plateMats.Length; i++)
                        if (bucket.Renderers[i] != null) bucket.Renderers[i].sharedMaterial = plateMats[i];
                }
            }

            // Runs even while the cannons are hidden; it returns early only when neither mount was
            // built.
            AnimateCannons(dt);

            // Laser timers drain here; the lines are drawn in LateAnimate.
            for (int s = 0; s < 2; s++) laserTimer[s] -= dt;
        }

        protected override void LateAnimate(float dt)
        {
            if (kit == null) return;

            // Plasma Pod turns toward the last aim for a second after a shot.
            if (pod != null && On(Id.PlasmaPod))
            {
                var rifles = kit.Rifles;
                float yaw = 0f;
                // The aim is flattened onto the ground plane and measured in chest space, so yaw
                // is relative to the chest's facing. Aims shorter than 0.1 and shots older than a
                // second leave yaw at 0, which sends the pod back to rest.
                if (rifles != null && Time.time - rifles.LastShotTime < 1f && rig.Chest != null)
                {
                    var aim = rifles.LastAim;
                    aim.y = 0f;
                    if (aim.sqrMagnitude > 0.01f)
                    {
                        var local = rig.Chest.InverseTransformDirection(aim);
                        // atan2(x, z) gives 0 straight ahead and positive values to the right, and
                        // the clamp holds the pod within ±70 degrees.
                        yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -70f, 70f);
                    }
                }
                podYaw = ProcAnim.Damp(podYaw, yaw, 10f, dt);
                pod.localRotation = Quaternion.Euler(-6f, podYaw, 0f);
                // Recoil moves the pod along its current forward from podRest, 0.04 units per unit
                // of spring value.
                pod.localPosition = podRest + pod.localRotation * Vector3.forward * (podKick.Value * 0.04f);
            }

            PoseCannons(dt);

            // Guide lasers from the scope to the last marksman hit.
            for (int s = 0; s < 2; s++)
            {
                var line = laserLines[s];
                if (line == null) continue;
                // The line shows only while its timer runs, the Marksman piece is on and the laser
                // pivot is active in the hierarchy; enabled is written only when it changes.
                bool show = laserTimer[s] > 0f && On(Id.Marksman) && lasers[s] != null && lasers[s].gameObject.activeInHierarchy;
                if (line.enabled != show) line.enabled = show;
                if (show)
                {
                    line.SetPosition(0, lasers[s].position);
                    line.SetPosition(1, laserTo[s]);
                    // The width flickers between 0.012 and 0.028 at 40 radians per second, offset
                    // per side.
                    line.widthMultiplier = 0.02f + 0.008f * Mathf.Sin(Time.time * 40f + s);
                }
            }
        }

        /// <summary>The halo rides higher while the cannons are worn.</summary>
        float HaloLift => On(Id.FlameCannons) ? HaloOverCannons : 0f;

        /// <summary>The fire weapon whose shots the cannons fire, resolved
        /// lazily off the player.</summary>
        MagicBoltWeapon FireBolt()
        {
            // Looks the weapon up through the kit's Player only while nothing is cached. A found
            // weapon is kept, and a missing one is searched for again on the next call.
            if (cannonBolt == null && Kit != null)
            {
                var player = Kit.GetComponent<Player>();
                if (player != null && player.Weapons != null)
                    cannonBolt = player.Weapons.Get(typeof(MagicBoltWeapon)) as MagicBoltWeapon;
            }
            return cannonBolt;
        }

        void CannonsShown(bool on)
        {
            var bolt = FireBolt();
            // Without a fire bolt there is nothing to hook, so showing the cannons changes no
            // weapon.
            if (bolt == null) return;
            launchPoint ??= new MagicBoltWeapon.LaunchPoint(CannonShot);
            // Hiding clears the launcher only when it is still this gear's hook, which leaves any
            // launcher installed since then in place.
            if (on) bolt.Launcher = launchPoint;
            else if (bolt.Launcher == launchPoint) bolt.Launcher = null;
        }

        void OnDestroy()
        {
            // Unhooks on destruction so the bolt isn't left pointing at CannonShot, again only if
            // the hook is still this gear's.
            if (cannonBolt != null && launchPoint != null && cannonBolt.Launcher == launchPoint)
                cannonBolt.Launcher = null;
        }

        /// <summary>
        /// Index 0, the left cannon, mirrors angles with -1.
        /// </summary>
        static float Side(int i) => i == 0 ? -1f : 1f;

        // --- flame cannon builders ---

        Piece BuildFlameCannons()
        {
            var b = new Builder(this);
            Transform spot = null;
            for (int s = -1; s <= 1; s += 2)
            {
                int i = Slot(s);
                // Mount on each shoulder; the mount yaws, the gun pitches.
                var mount = cannonMounts[i] = b.Pivot(rig.Chest, "Cannon Mount",
                    new Vector3(s * 0.76f, 1.30f, -0.04f), Vector3.zero);
                // The right mount becomes the piece's spot.
                if (s > 0) spot = mount;

                DrawCannonMount(b.Local(mount, "Cannon Mount"), s);

                // One cell per tier under the gun; only the current tier shows.
                var gun = cannonGuns[i] = b.LocalPivot(mount, "Flame Cannon", Vector3.zero, Vector3.zero);
                // All five tier cells are built up front and named "Flame Cannon 1" to "Flame
                // Cannon 5", so a tier change only toggles renderers.
                for (int t = 1; t <= 5; t++)
                {
                    var v = b.Local(gun, "Flame Cannon " + t);
                    DrawFlameCannon(v, s, t);
                }

                // Throat glow inside the barrel.
                cannonThroats[i] = b.Lamp(gun, PrimitiveType.Cube,
                    ThroatGlow, new Vector3(0f, 0f, ThroatOf(1)), new Vector3(FlashTime, FlashTime, 0.01f), "Cannon Throat");

                // Muzzle point the shot launches from.
                var mouth = cannonMuzzles[i] = b.LocalPivot(gun, "Cannon Muzzle", new Vector3(0f, 0f, MouthOf(1)), Vector3.zero);

                // The outer and core cones get render queues 3000 and 3001, so the core draws
                // after the outer cone.
                flashOuter[i] = FlashFlame(mouth, "Cannon Flash", FlameShapes.Flame(5, 2.2f), ref flashOuterMat, 3000);
                flashCore[i] = FlashFlame(mouth, "Cannon Flash Core", FlameShapes.Flame(0, 1.8f), ref flashCoreMat, 3001);

                // Pilot flame at the muzzle, sized against the mouth's world scale.
                cannonPilots[i] = RopeFire.On(gun).Ball(mouth, 0.04f / Mathf.Max(0.01f, Mathf.Abs(mouth.lossyScale.x)), 1f);
                // i is declared inside the loop body, so each palette lambda captures its own
                // cannon index. The ball size above divides 0.04 by the mouth's world x scale (at
                // least 0.01): a scale of 0.5 gives 0.08.
                cannonPilots[i].Palette = level => PilotFlame(i, level);
            }
            var bucket = b.Bake("Flame Cannons", spot);
            // Cache each cell's renderer for the tier swap.
            for (int s = 0; s < 2; s++)
                for (int t = 1; t <= 5; t++)
                {
                    // Renderers are found by child name after baking and cached per side and tier;
                    // a missing cell leaves null, which every tier swap skips.
                    var piece = cannonGuns[s].Find("Flame Cannon " + t);
                    cannonLooks[s, t] = piece != null ? piece.GetComponent<Renderer>() : null;
                }
            // First paint off the weapon's live level.
            var bolt = FireBolt();
            // The starting tier comes from the bolt's live level, or tier 1 when there is no bolt.
            SetCannonTier(bolt != null ? FireRopeLooks.Tier(bolt.Level) : 1);
            return bucket;
        }

        /// <summary>Show only the given tier's cell and move the muzzle and
        /// throat to match it.</summary>
        void SetCannonTier(int tier)
        {
            // Out-of-range tiers clamp, so 0 shows tier 1 and 7 shows tier 5. Tier 3 moves the
            // muzzle to 0.660 and the throat to 0.585. The throat sits 0.075 behind the mouth on
            // tiers 1 to 3, 0.115 on tier 4 and 0.095 on tier 5.
            cannonTier = Mathf.Clamp(tier, 1, CannonTiers);
            for (int s = 0; s < 2; s++)
            {
                for (int t = 1; t <= 5; t++)
                    if (cannonLooks[s, t] != null) cannonLooks[s, t].enabled = t == cannonTier;
                if (cannonMuzzles[s] != null) cannonMuzzles[s].localPosition = new Vector3(0f, 0f, MouthOf(cannonTier));
                if (cannonThroats[s] != null) cannonThroats[s].transform.localPosition = new Vector3(0f, 0f, ThroatOf(cannonTier));
            }
        }

        /// <summary>Tier-up: flicker the new cell in, with a fire burst,
        /// sparks, debris and a clang.</summary>
        void CannonsTierUp(int level)
        {
            // Starts the blink that AnimateCannons plays on the current tier's cells, then adds a
            // flare, a fire burst, sparks and debris at each built cannon.
            tierFlicker = FlickerTime;
            for (int s = 0; s < 2; s++)
            {
                if (cannonGuns[s] == null) continue;
                cannonFlare[s] = 1f;
                if (cannonMuzzles[s] != null) RopeFire.Burst(cannonMuzzles[s].position, level, 1.5f);
                Fx.Burst(FxKind.Spark, cannonGuns[s].position, new Color(1f, 0.85f, 0.5f), 14, 5f, 0.08f, 0.35f, 0.15f);
                Fx.Burst(FxKind.Debris, cannonGuns[s].position, Steel, 4, 3f, 0.05f, 0.4f, 0.1f);
            }
            Sfx.Play(SfxId.Clang, 0.4f, 1.1f, 0.06f);
        }

        /// <summary>Shoulder mount: a stacked post with a base plate and
        /// pintle hooks.</summary>
        public static void DrawCannonMount(VoxelGrid g, int sx)
        {
            // Static, so the mount can be drawn without an instance; sx picks the orange left or
            // armour-coloured right band on the post.
            g.CylY(0f, 0f, 3f, -14, -13, Darker);
            g.CylY(0f, 0f, 3f, -13, -13, Dark);
            g.CylY(0f, 0f, 1.8f, -12, -9, sx < 0 ? Orange : Armor);
            g.CylY(0f, 0f, 1.1f, -8, -6, Steel);
            g.CylY(0f, 0f, 3f, -5, -5, Darker);
            g.Box(-5, -5, -1, 5, -5, 1, Darker);           // base plate
            g.Box(-5, -4, -1, -5, 0, 1, ArmorDark);        // pintle hooks
            g.Box(5, -4, -1, 5, 0, 1, ArmorDark);
            g.Set(-6, 0, 0, Steel);
            g.Set(6, 0, 0, Steel);
        }

        /// <summary>One cannon cell per tier (1-5): carapace, fuel row, the
        /// tier's barrel, the rear hem and the eye lamp.</summary>
        public static void DrawFlameCannon(VoxelGrid g, int sx, int tier)
        {
            // Tiers clamp to 1 through 5 and share the carapace, fuel row, strut, rear hem and eye
            // lamp. Only the barrel differs per case, and tiers 4 and 5 also recolour trim.
            tier = Mathf.Clamp(tier, 1, 5);
            bool topTier = tier >= 5;        // the reward: brass
            bool roman = tier == 4;       // tier 4: blue trim

            // The five glow colours are marked in this grid's palette before any cell is set.
            foreach (var glow in new[] { VentGlow, HeatGlow, CoilBlue, EmberGold, EyeGlow })
                g.Palette.MarkGlow(glow);
            var armour = topTier ? Brass : sx < 0 ? Orange : Armor;
            g.Prism(-4, -3, -5, 4, 3, 3, armour);             // carapace...
            g.Box(-3, 3, -5, 3, 3, 3, topTier ? BrassDark : sx < 0 ? Shade(Orange, -2) : ArmorDark); // ...and its ridge
            // Fuel row on the outer face at x = sx × 4. The mask parses as (z - y) & 2, which
            // makes diagonal stripes two cells wide: a z - y of 0 or 1 modulo 4 is lit and 2 or 3
            // is dark, so (z 0, y 0) is lit and (z 2, y 0) is dark.
            for (int y = -2; y <= 2; y++)                  // fuel row on the outer face
                for (int z = -4; z <= 2; z++)
                    g.Set(sx * 4, y, z, (z - y & 2) == 0 ? (topTier ? Blood : Sticker) : Darker);
            // Studs every two cells along the ridge top, in bone on tier 5.
            for (int z = -4; z <= 2; z += 2)
                g.Set(0, 4, z, topTier ? Bone : Steel);
            g.Line(new Vector3(0, -3, -10), new Vector3(0, -3, -5), 0.6f, Darker);   // underside strut
            switch (tier)
            {
                case 1:      // plain barrel with a muzzle ring
                    g.CylZ(0f, 0f, 2.2f, 4, 10, Dark);
                    g.CylZ(0f, 0f, 3f, 6, 6, Darker);
                    g.CylZ(0f, 0f, 3f, 11, 11, Steel, flatTop: 1.4f);
                    g.CylZ(0f, 0f, 3.4f, 12, 12, Darker, flatTop: 1.8f);
                    g.Set(0, 3, 11, Soot);                      // soot on the muzzle
                    g.Set(1, 3, 12, Soot);
                    g.Set(-2, 2, 12, Soot);
                    break;
                case 2:      // longer barrel with a vented manifold on top
                    g.CylZ(0f, 0f, 2.2f, 4, 12, Dark);
                    g.CylZ(0f, 0f, 3f, 6, 6, Darker);
                    g.CylZ(0f, 0f, 3f, 9, 9, Darker);
                    g.Box(-1, 3, 5, 1, 3, 11, Darker);             // manifold...
                    foreach (int len in new[] { 7, 8, 10, 11 })    //   ...and its glowing vents
                        g.Set(0, 3, len, VentGlow);
                    g.CylZ(0f, 0f, 3.2f, 13, 13, Steel, flatTop: 1.6f);
                    g.CylZ(0f, 0f, 3.8f, 14, 14, Darker, flatTop: 2.2f);
                    break;
                case 3:      // finned barrel with glowing gaps, then the flare
                    g.CylZ(0f, 0f, 2.2f, 4, 14, Dark);
                    for (int k = 6; k <= 12; k += 2)
                        g.CylZ(0f, 0f, 3.6f, k, k, Steel); // heat fins
                    for (int k = 7; k <= 13; k += 2)
                        g.CylZ(0f, 0f, 2.2f, k, k, HeatGlow);
                    g.CylZ(0f, 0f, 3.8f, 15, 15, Steel, flatTop: 1.8f);
                    g.CylZ(0f, 0f, 4.4f, 16, 16, Darker, flatTop: 2.6f);
                    Stacks(g, HeatGlow);
                    break;
                case 4:      // braced barrel wound with a blue coil, then the cowl
                    g.CylZ(0f, 0f, 2.2f, 4, 15, Dark);
                    g.CylZ(0f, 0f, 3.4f, 5, 5, Steel);     // rear brace...
                    g.CylZ(0f, 0f, 3.4f, 14, 14, Steel);       //   ...and front brace
                    // Two coil strands, half a turn apart, advance 1.1 radians per layer on radius
                    // 2.8 from z = 6 to 13.
                    for (int k = 6; k <= 13; k++)
                        for (int side = 0; side < 2; side++)
                        {
                            float a = k * 1.1f + side * Mathf.PI;
                            g.Set(Mathf.RoundToInt(Mathf.Cos(a) * 2.8f),
                                Mathf.RoundToInt(Mathf.Sin(a) * 2.8f), k, CoilBlue);
                        }
                    g.CylZ(0f, 0f, 3.6f, 16, 16, Steel, flatTop: 1.8f);
                    g.CylZ(0f, 0f, 4.4f, 17, 17, Darker, flatTop: 2.4f);
                    g.CylZ(0f, 0f, 5f, 18, 18, CoilBlue, flatTop: 3f);
                    g.Box(-2, 3, -4, 2, 3, 2, Darker);             // top plate
                    g.Box(-1, 3, -3, 1, 3, 1, CoilBlue);           //   ...with a blue inlay
                    Stacks(g, CoilBlue);
                    break;
                default:     // Tier 5: brass barrel with a flame crown
                    g.CylZ(0f, 0f, 2.2f, 4, 15, Brass);
                    foreach (int len in new[] { 6, 9, 12 })
                        g.CylZ(0f, 0f, 3f, len, len, BrassDark);
                    foreach (int len in new[] { 7, 10, 13 })
                    {
                        g.Set(0, 2, len, EmberGold);
                        g.Set(0, -2, len, EmberGold);
                        g.Set(2, 0, len, EmberGold);
                        g.Set(-2, 0, len, EmberGold);
                    }
                    g.CylZ(0f, 0f, 3.2f, 16, 17, Brass);               // muzzle ring...
                    g.Set(-3, 2, 17, EyeGlow);                          //   ...with running lights
                    g.Set(3, 2, 17, EyeGlow);
                    g.Box(-2, 2, 18, 2, 3, 19, Brass);             // upper lip...
                    g.Box(-1, 2, 20, 1, 2, 20, Brass);             //   ...its tab...
                    g.Set(0, 1, 20, BrassDark);                   //   ...and a pip
                    g.Box(-2, -3, 18, 2, -2, 19, BrassDark);       // lower lip
                    g.Box(-1, -2, 20, 1, -2, 20, BrassDark);       //   ...and its tab
                    // Flame tines on top of the barrel.
                    g.Line(new Vector3(0, 3, 17), new Vector3(0, 7, 13), 0f, Flame2);
                    g.Line(new Vector3(-1, 3, 16), new Vector3(-2, 6, 12), 0f, Flame1);
                    g.Line(new Vector3(1, 3, 16), new Vector3(2, 6, 12), 0f, Flame1);
                    g.Set(0, 8, 12, EmberGold);
                    g.Set(-2, 7, 11, EmberGold);
                    g.Set(2, 7, 11, EmberGold);
                    // Scalloped flame wings on both sides of the carapace.
                    for (int z = -1; z <= 1; z += 2)
                        for (int len = 0; len <= 8; len++)
                            for (int side = 0; side <= 8; side++)
                            {
                                // Each (len, side) cell is tested in polar form, with r its
                                // distance from the wing root and bev its angle. The outline
                                // radius top swings between 5 and 8 as the angle sweeps. For
                                // example, len 4 and side 0 give r = 4, bev = 0 and top = 5, so
                                // the cell is within 1.3 of the edge and painted EmberGold. The
                                // outer z here is the side sign, not depth.
                                float r = Mathf.Sqrt(len * len + side * side);
                                float bev = Mathf.Atan2(side, len);
                                float top = 5f + 3f * Mathf.Pow(Mathf.Abs(Mathf.Sin(bev * 5f)), 0.7f);
                                if (r > top) continue;
                                if (len == 0 && side == 0) continue;
                                var c = r > top - 1.3f ? EmberGold : r > 3.2f ? Flame2 : Brass; // gold edge, orange body
                                // Cells further from the root sit further back, at z2 = -2 -
                                // round(0.6 r). Each gets a second cell behind it, in Flame1
                                // behind gold edges and the same colour otherwise.
                                int z2 = -2 - Mathf.RoundToInt(r * 0.6f);
                                g.Set(z * (4 + len), 3 + side, z2, c);
                                g.Set(z * (4 + len), 3 + side, z2 - 1, c == EmberGold ? Flame1 : c);
                            }
                    break;
            }
            // Rear hem: fuel red, blue on tier 4, with banding.
            var hem = roman ? PlateBlue : FuelRed;
            // Tier 4 swaps the red hem for blue plate with coil-blue bands, tier 5 bands in brass,
            // and the other tiers band in sticker yellow.
            var hemDark = roman ? PlateBlueDark : FuelRedDark;
            var band = roman ? CoilBlue : topTier ? Brass : Sticker;
            // Tiers 1 and 2 get a single rear cylinder of radius 2.2 on tier 1 and 3 on tier 2,
            // and tier 2 also gets a second band.
            if (tier <= 2)
            {
                float rr = tier == 1 ? 2.2f : 3f;
                g.CylZ(0f, 0f, rr, -11, -6, hem);
                g.CylZ(0f, 0f, rr, -8, -8, band);
                if (tier == 2)
                    g.CylZ(0f, 0f, rr, -10, -10, band);
                g.CylZ(0f, 0f, rr, -11, -11, hemDark);
                g.Set(0, tier == 1 ? 3 : 4, -7, Steel);
            }
            else
            {
                // Tiers 3-5: twin tanks either side of the rear.
                for (int side = -1; side <= 1; side += 2)
                {
                    g.CylZ(side * 2.5f, 0f, 2.2f, -11, -6, hem);
                    g.CylZ(side * 2.5f, 0f, 2.2f, -8, -8, band);
                    g.CylZ(side * 2.5f, 0f, 2.2f, -11, -11, hemDark);
                    g.Set(side * 2, 3, -7, topTier ? Bone : Steel);
                }
                g.Box(-2, -2, -12, 2, 2, -12, Darker);       // back plate between them
            }
            // Eye lamp on the back face.
            var eye = new[] { "..X..", ".XX..", ".XYX.", "XYYYX", ".XXX." };
            // X cells take the clamp colour and Y cells the eye colour. Row r goes to height 2 - r
            // and column c to x = sx × (2 - c), so the right cannon draws the glyph mirrored on
            // the back face at z = -12.
            var clamp = roman ? CoilBlue : topTier ? EmberGold : Flame2;
            var eyec = roman ? Frost : Flame3;
            for (int r = 0; r < eye.Length; r++)
                for (int c = 0; c < 5; c++)
                    if (eye[r][c] != '.')
                        g.Set(sx * (2 - c), 2 - r, -12, eye[r][c] == 'Y' ? eyec : clamp);
        }

        /// <summary>Twin vent stacks over the carapace, lit at the top.</summary>
        static void Stacks(VoxelGrid g, Color glow)
        {
            // Used by tiers 3 and 4, each with its own glow colour.
            for (int s = -1; s <= 1; s += 2)
            {
                g.Box(s * 2, 4, -3, s * 2, 6, -3, Darker); // stack...
                g.Set(s * 2, 7, -3, glow);                      //   ...lit top
            }
        }

        /// <summary>One flash cone under the mouth, hidden until lit; the
        /// material is shared and made on first use.</summary>
        static Transform FlashFlame(Transform mouth, string name, Mesh mesh, ref Material material, int queue)
        {
            // Each material slot is filled once and reused by every later cone. When the sprite
            // shader can't be found, the fallback copies the unlit white material.
            if (material == null)
            {
                var shader = Shader.Find("Sprites/Default");
                material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
                material.name = name;
                material.mainTexture = Texture2D.whiteTexture;
                material.renderQueue = queue;
            }
            var go = new GameObject(name);
            go.transform.SetParent(mouth, false);
            // Turned 180 degrees about y relative to the mouth; ShowFlash keeps that yaw when it
            // spins the outer cone.
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            if (Application.isPlaying) AttackFx.Tag(go);
            // Starts inactive, and ShowFlash activates it only while the flash strength is above
            // 0.001.
            go.SetActive(false);
            return go.transform;
        }

        /// <summary>Pilot flame look for a level: tinted by the bolt's own
        /// colours when it has them, swollen by the cannon's flare.</summary>
        FireRopeLook PilotFlame(int i, int level)
        {
            // Starts from the level's stock look. When the bolt reports a visible second core
            // colour, the look's colours are replaced with the bolt's own.
            var look = FireRopeLooks.For(level);
            var bolt = FireBolt();
            if (bolt != null)
            {
                bolt.FlameColours(out var core, out var core2, out var outer, out var outer2);
                if (core2.a > 0f)
                {
                    look.Outer = Alpha(outer, 0.95f);
                    look.OuterTip = Alpha(outer2, 0.35f);
                    look.Core = Alpha(core, 1f);
                    look.CoreTip = Alpha(core2, 0.3f);
                    look.GlowColor = Alpha(core2, 1f);
                    look.Crack = Alpha(core2, 1f);
                }
            }
            // flare runs from 0.92 right after a shot down to 0.22 at rest. cannonFlare decays at
            // 3 per second, so the ball settles in about a third of a second. The ball is capped
            // at 0.4 before scaling, and trail, glow and smoke are scaled down.
            float flare = 0.22f + 0.70f * cannonFlare[i];
            look.Ball = Mathf.Min(look.Ball, 0.4f) * flare;
            look.Trail *= 0.40f;
            look.Glow *= 0.50f;
            look.Embers *= 0.3f + flare;
            look.Smoke *= 0.40f;
            return look;
        }

        /// <summary>
        /// Returns a copy of c with only its alpha replaced; Color is a struct, so the caller's
        /// value is untouched.
        /// </summary>
        static Color Alpha(Color c, float a) { c.a = a; return c; }

        /// <summary>Launch hook for the fire bolt: pick a cannon that can
        /// bear on the target, aim it and fire from its muzzle.</summary>
        bool CannonShot(Vector3 target, int bolt, out Vector3 muzzle)
        {
            // Returns false, with a default muzzle, whenever the cannons are hidden, the chest is
            // missing or either mount was never built.
            muzzle = default;
            if (!On(Id.FlameCannons) || rig.Chest == null
                || cannonMounts[0] == null || cannonMounts[1] == null) return false;

            // Straight ahead or behind: alternate; otherwise the side it's on.
            var rel = rig.Chest.InverseTransformDirection(target - rig.Chest.position);
            // Bearing in chest space, with 0 ahead and positive to the right. A target at 10
            // degrees (inside SharedArc) or 170 (past 155) uses nextCannon, one at 60 degrees uses
            // the right cannon, and one at -60 uses the left.
            float front = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg;
            float lateral = Mathf.Abs(front);
            int pick = lateral < SharedArc || lateral > 155f
                ? nextCannon                                // alternate
                : front > 0f ? 1 : 0;                       // the side it sits on
            // If the chosen cannon can't bear past BackYaw, the other one fires instead. The
            // second CannonAim call recomputes the angles for whichever cannon was finally picked,
            // and if that one can't bear either its yaw is capped at BackYaw.
            if (!CannonAim(pick, target, out float yaw, out float pitch)) pick = 1 - pick;
            CannonAim(pick, target, out yaw, out pitch);

            // The next shared-arc shot goes to the cannon that didn't just fire.
            nextCannon = 1 - pick;
            cannonYaw[pick] = yaw;
            cannonPitch[pick] = pitch;
            cannonTarget[pick] = target;
            cannonFired[pick] = Time.time;
            // Posing before reading the muzzle makes the returned position match the new aim.
            PoseCannon(pick);
            muzzle = cannonMuzzles[pick].position;

            // Recoil grows with tier: tier 3 kicks by -4 × 1.1 = -4.4.
            cannonKick[pick].Kick(-CannonKick * (0.8f + 0.1f * cannonTier));
            cannonFlare[pick] = 1f;
            Flash(pick);
            var dir = cannonMuzzles[pick].forward;

            // Sparks and smoke at the mouth, in the bolt's colour when it has one.
            var fire = new Color(1f, 0.6f, PollEvery);
            var bb = FireBolt();
            if (bb != null)
            {
                bb.FlameColours(out _, out var bcore2, out _, out _);
                if (bcore2.a > 0f) fire = Alpha(bcore2, 1f);
            }
            // The spark count is 4 + level / 2 in integer division, so level 5 gives 6 sparks;
            // spark and smoke sizes also grow with level.
            int level = bb != null ? bb.Level : 1;
            Fx.Burst(FxKind.Spark, muzzle + dir * 0.12f, fire, 4 + level / 2, 4f, 0.06f + 0.005f * level, 0.22f, 0.05f);
            Fx.Burst(FxKind.Puff, muzzle + dir * 0.05f, SmokeGrey, 2, 0.9f, 0.16f + 0.01f * level, 0.5f, 0.04f);

            // Only bolt index 0 plays the launch sound and the model recoil.
            if (bolt == 0)
            {
                Sfx.Play(SfxId.FireballLaunch, 0.12f, Random.Range(1.6f, 1.75f), 0.06f);
                if (kit != null && kit.ModelAnimator != null)
                    kit.ModelAnimator.Recoil(0.5f);
            }
            return true;
        }

        /// <summary>Yaw and pitch for one cannon toward a target; false when
        /// the bearing is past the back stop.</summary>
        bool CannonAim(int i, Vector3 target, out float yaw, out float pitch)
        {
            // Measured from this cannon's mount in chest space and mirrored by Side, so positive
            // yaw turns either cannon toward its own side. Raw angles below -45 wrap by 360, which
            // makes a target far to the other side large: for the right cannon -90 becomes 270,
            // past BackYaw, so the call returns false and yaw is capped at 200.
            var rel = rig.Chest.InverseTransformDirection(target - cannonMounts[i].position);
            float raw = Side(i) * Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg;
            if (raw < -45f) raw += 360f;
            yaw = Mathf.Min(raw, BackYaw);
            float horiz = Mathf.Sqrt(rel.x * rel.x + rel.z * rel.z);
            // Pitch is the negated elevation, clamped to -20..40: a target 1 up and 2 across gives
            // -26.6, which clamps to -20.
            pitch = Mathf.Clamp(-Mathf.Atan2(rel.y, horiz) * Mathf.Rad2Deg, -UpPitch, DownPitch);
            return raw <= BackYaw;
        }

        /// <summary>Light one cannon's muzzle flash, tinted by the bolt and
        /// sized by its level; AnimateCannons plays it out.</summary>
        void Flash(int i)
        {
            // Does nothing when this side's cones were never built.
            if (flashOuter[i] == null) return;
            var bolt = FireBolt();
            int level = bolt != null ? bolt.Level : 1;
            if (bolt != null)
            {
                bolt.FlameColours(out _, out var core2, out var outer, out _);
                if (core2.a > 0f)
                {
                    // Tints the shared static materials, so the colour applies to both cannons'
                    // cones. Without a visible bolt colour, the previous tint stays.
                    if (flashOuterMat != null) flashOuterMat.color = Alpha(outer, 0.9f);
                    if (flashCoreMat != null) flashCoreMat.color = Alpha(Color.Lerp(core2, Color.white, 0.4f), 0.95f);
                }
            }
            // Size grows with level: level 5 gives length 0.21 and width 0.19, the same values
            // PreviewCannonShot uses.
            flashLength = 0.12f + 0.018f * level;
            flashWidth = 0.15f + 0.008f * level;
            flashSeed = Random.value * 10f;
            // Age 0 starts the flash; AnimateCannons advances it and ShowFlash sizes the cones.
            flashAge[i] = 0f;
        }

        void AnimateCannons(float dt)
        {
            // Nothing to animate until the cannon piece has built at least one mount.
            if (cannonMounts[0] == null && cannonMounts[1] == null) return;

            // Follow the bolt's tier; going up plays the install flicker.
            var bolt = On(Id.FlameCannons) ? FireBolt() : null;
            int level = bolt != null ? bolt.Level : 0;
            // The tier follows FireRopeLooks.Tier of the level. Going down swaps cells silently,
            // and going up also plays the install effects.
            if (level > 0 && FireRopeLooks.Tier(level) != cannonTier)
            {
                bool up = FireRopeLooks.Tier(level) > cannonTier;
                SetCannonTier(FireRopeLooks.Tier(level));
                if (up) CannonsTierUp(level);
            }

            if (tierFlicker > 0f)
            {
                tierFlicker -= dt;
                // The current tier's cells blink, toggling every 1/26 second, and are forced
                // visible when the countdown ends.
                bool shown = tierFlicker <= 0f || ((int)(tierFlicker * 26f) & 1) == 0;
                for (int s = 0; s < 2; s++)
                    if (cannonLooks[s, cannonTier] != null) cannonLooks[s, cannonTier].enabled = shown;
            }

            for (int s = 0; s < 2; s++)
            {
                if (cannonMounts[s] == null) continue;
                // Recoil springs and flares step each frame for every built cannon, whether or not
                // a flash is running.
                cannonKick[s].Step(0f, 7f, FlickerTime, dt);
                cannonFlare[s] = Mathf.MoveTowards(cannonFlare[s], 0f, dt * 3f);
                if (cannonPilots[s] != null) cannonPilots[s].Level = level;
                if (flashAge[s] < 0f) continue;
                flashAge[s] += dt;
                // Strength rises linearly over FlashGrow, then eases down over the remaining 0.10
                // seconds. Age 0.015 gives 0.5, and age 0.08 gives SmoothStep at t = 0.5, also
                // 0.5. Past FlashTime the flash is marked idle and hidden with k = 0.
                float k = flashAge[s] < FlashGrow
                    ? flashAge[s] / FlashGrow
                    : Mathf.SmoothStep(1f, 0f, (flashAge[s] - FlashGrow) / (FlashTime - FlashGrow));
                if (flashAge[s] >= FlashTime)
                {
                    flashAge[s] = -1f;
                    k = 0f;
                }
                ShowFlash(s, k);
            }

            // Throat glow repaints in the bolt's colour when its level changes.
            if (bolt != null && level != throatLevel)
            {
                // throatLevel updates only once a visible colour arrives, so a level without one
                // is retried every frame until it has one.
                bolt.FlameColours(out _, out var core2, out _, out _);
                if (core2.a > 0f)
                {
                    throatLevel = level;
                    var mat = Prims.GlowMat(Alpha(core2, 1f));
                    foreach (var throat in cannonThroats)
                        if (throat != null) throat.sharedMaterial = mat;
                }
            }
        }

        /// <summary>Size and spin one cannon's flash cones at strength k;
        /// hidden at zero.</summary>
        void ShowFlash(int i, float k)
        {
            // Below 0.001 both cones are deactivated and nothing else changes.
            bool lit = k > 0.001f;
            flashOuter[i].gameObject.SetActive(lit);
            flashCore[i].gameObject.SetActive(lit);
            if (!lit) return;
            // Length wobbles by a Perlin noise term scaled by PollEvery, sampled along the flash's
            // age from the shot's seed and offset per side so the two cannons differ.
            float wobble = 1f + PollEvery * (Mathf.PerlinNoise(flashSeed + flashAge[i] * 40f, i * 3.7f) * 2f - 1f);
            float length = flashLength * k * wobble;
            // Width narrows to 60 percent as the flash fades, while length scales fully with k.
            // The core cone is 55 percent as wide and 65 percent as long as the outer cone, which
            // spins 1400 degrees per second about its axis.
            float width = flashWidth * Mathf.Lerp(0.6f, 1f, k);
            flashOuter[i].localScale = new Vector3(width, width, length);
            flashOuter[i].localRotation = Quaternion.Euler(0f, 180f, flashAge[i] * 1400f + i * 45f);
            flashCore[i].localScale = new Vector3(width * 0.55f, width * 0.55f, length * 0.65f);
        }

        /// <summary>Track the last target for a moment after a shot, then
        /// settle back to rest.</summary>
        void PoseCannons(float dt)
        {
            // Runs every frame while the cannons are shown, easing each built cannon toward its
            // goal angles.
            if (!On(Id.FlameCannons) || rig.Chest == null) return;
            for (int i = 0; i < 2; i++)
            {
                if (cannonMounts[i] == null) continue;
                float yaw = 0f;
                float pitch = 0f;
                // Within CannonTrack seconds of a shot, the cannon re-aims at the stored target as
                // the body moves, and holds the shot's angles if that target is now out of reach.
                // After the window, the goal is yaw 0 and pitch 0, the rest pose.
                if (Time.time - cannonFired[i] < CannonTrack && !CannonAim(i, cannonTarget[i], out yaw, out pitch))
                {
                    yaw = cannonYaw[i];
                    pitch = cannonPitch[i];
                }
                // Both angles are damped at rate 10 toward the goal, and PoseCannon then writes
                // the eased values.
                cannonYaw[i] = ProcAnim.Damp(cannonYaw[i], yaw, 10f, dt);
                cannonPitch[i] = ProcAnim.Damp(cannonPitch[i], pitch, 10f, dt);
                PoseCannon(i);
            }
        }

        void PoseCannon(int i)
        {
            // Mount yaw is mirrored by Side, so positive yaw turns each cannon outward. Recoil
            // adds kick × 150 degrees of pitch and slides the gun along its pitched forward by
            // kick: a kick of -0.04 tilts the gun by -6 degrees and pulls it back 0.04.
            float kick = cannonKick[i].Value;
            cannonMounts[i].localRotation = Quaternion.Euler(0f, Side(i) * cannonYaw[i], 0f);
            var gun = cannonGuns[i];
            gun.localRotation = Quaternion.Euler(cannonPitch[i] + kick * CannonClimb, 0f, 0f);
            gun.localPosition = gun.localRotation * Vector3.forward * kick;
        }

        // ---------- previews ----------

        /// <summary>Bench preview: pose one cannon mid-shot with its flash
        /// at strength k.</summary>
        public void PreviewCannonShot(int i, float k, float yaw = 0f, float pitch = 6f)
        {
            // Poses a shot without a bolt, using fixed level-5 sizes and fixed colours on the
            // shared materials, an age just past the rise, and recoil set directly from k. Because
            // flashAge is left at FlashGrow, a running AnimateCannons carries this flash on and
            // fades it out.
            if (cannonMounts[i] == null) return;
            flashLength = 0.21f;
            flashWidth = 0.19f;
            flashAge[i] = FlashGrow;
            if (flashOuterMat != null) flashOuterMat.color = new Color(1f, 0.56f, 0.12f, 0.9f);
            if (flashCoreMat != null) flashCoreMat.color = new Color(1f, 0.95f, 0.75f, 0.95f);
            ShowFlash(i, k);
            cannonKick[i].Value = -0.04f * k;
            cannonYaw[i] = yaw;
            cannonPitch[i] = pitch;
            PoseCannon(i);
        }

        /// <summary>
        /// Uses the same clamping as SetCannonTier, with no blink or effects.
        /// </summary>
        public void PreviewCannonTier(int tier) => SetCannonTier(tier);

        /// <summary>Plasma Pod's emitter, or null while the pod is off.</summary>
        public Transform PodMuzzlePoint => podMuzzle != null && On(Id.PlasmaPod) ? podMuzzle : null;

        /// <summary>Reactor Ring pivot while worn, or null.</summary>
        public Transform ReactorRingPivot => ring != null && On(Id.ReactorRing) ? ring : null;

        /// <summary>Shock Coil ball positions; true only while both stand
        /// and the coils are worn.</summary>
        public bool Coils(out Vector3 left, out Vector3 right)
        {
            // Positions are filled for whichever balls exist, even when the call returns false.
            left = teslaBalls[0] != null ? teslaBalls[0].position : default;
            right = teslaBalls[1] != null ? teslaBalls[1].position : default;
            return On(Id.Tesla) && teslaBalls[0] != null && teslaBalls[1] != null;
        }

        /// <summary>Tint the guide lasers; null restores the stock red.</summary>
        public void SightTint(Color? c)
        {
            // Custom tints pass through MajorLooks.Snap, and the alpha is always reset to the
            // stock laser's.
            var col = c.HasValue ? MajorLooks.Snap(c.Value) : LaserRed;
            col.a = LaserRed.a;     // keep the beam's translucency
            // One material is made for the colour and set only on lines whose current material is
            // a different instance.
            var mat = Prims.UnlitMat(col);
            foreach (var line in laserLines)
                if (line != null && line.sharedMaterial != mat) line.sharedMaterial = mat;
        }
    }
}
