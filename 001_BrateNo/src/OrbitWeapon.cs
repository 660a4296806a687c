/*
 * Keeps a ring of blades circling a centre point, which is the owner unless SetCenter has been
 * called this frame or the last, and damages enemies the blades touch. Update runs the frame in a
 * fixed order. It applies the level's look, adds or removes blades to match Count, advances the
 * ring, places and animates each blade and slices nearby enemies, then advances thrown flights,
 * the echo ring and the arcs. A blade's Respawn above zero marks it as off the ring, and every
 * public query and action skips such blades. Fling and Sling take a blade off the ring and turn it
 * into a Flight, a separate model that flies out, optionally returns, and cuts along its path. The
 * skin shown on the blades is SkinOverride, or Grenade when Explosive is set. Each skin model is
 * built once per blade and kept for reuse.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Adds per-blade skin models, thrown flights, detonation and an echo ring on top of the base
    /// Weapon's level and stats.
    /// </summary>
    public class OrbitWeapon : Weapon
    {
        /// <summary>
        /// Read by AnimateSkin on every frame for blades wearing the Sign skin, to choose the Go
        /// face over the Stop face.
        /// </summary>
        public bool SignShowsGo;
        /// <summary>
        /// Length of each Blade.Skins array, which is indexed by the integer value of BladeSkin, so
        /// every skin value used here has to stay below 18.
        /// </summary>
        private const int SkinCount = 18;
        /// <summary>
        /// Flight speed in units per second, used to time the outbound leg. A 6-unit throw takes 6
        /// / 24 = 0.25 s, within the 0.12 to 0.6 s clamp in Fling.
        /// </summary>
        private const float FlingSpeed = 24f;
        private const float FlingRegrow = 0.6f;
        /// <summary>
        /// Degrees per second added to a flight's Spin while it travels, for skins that turn.
        /// </summary>
        private const float FlingSpin = 900f;

        /// <summary>
        /// Blade reach at an AreaMultiplier of 1. Update scales it into `reach`, which sets both
        /// the blade's size and its slicing radius.
        /// </summary>
        private const float BladeRadius = 0.6f;
        /// <summary>
        /// Backward tilt in degrees about the local x axis, shared by ring blades, echo blades and
        /// spinning flights so they all lean the same way.
        /// </summary>
        private const float Bank = 16f;
        private const float CoreSize = 0.26f;
        /// <summary>
        /// Halo quad size relative to the blade's grown scale.
        /// </summary>
        private const float HaloSize = 3.2f;
        /// <summary>
        /// Vertices per arc line. The first and last are pinned to the two blades the arc joins,
        /// and the rest jitter.
        /// </summary>
        private const int ArcPoints = 10;
        /// <summary>
        /// Caps spark bursts from hits in one frame. The counter hitFx is shared by Slice and Cut
        /// and reset at the start of each Update.
        /// </summary>
        private const int MaxHitFxPerFrame = 6;
        /// <summary>
        /// How far down from the centre Update casts for ground. If nothing is hit, the ground is
        /// taken to be FeetDrop below the centre.
        /// </summary>
        private const float GroundProbe = 5f;
        private const float FeetDrop = 1f;
        /// <summary>
        /// Lowest a blade's Lift may sink below the ring, however far the ground drape falls away.
        /// </summary>
        private const float MaxDrop = 2.5f;

        /// <summary>
        /// Parent of every ring blade root. Update moves it to the centre and rotates it by
        /// `angle`, so each blade's local transform depends only on its slot and lift.
        /// </summary>
        private Transform pivot;
        /// <summary>
        /// Created per instance in Awake, tinted every frame in Update and ApplyLook, and destroyed
        /// in OnDestroy.
        /// </summary>
        private Material bodyMat, edgeMat, hubMat, coreMat, beamMat, haloMat;
        /// <summary>
        /// Current entry of Looks. ApplyLook sets it, and almost every visual reads it.
        /// </summary>
        private Look look;
        /// <summary>
        /// Level whose look is applied, 0 before the first ApplyLook. ApplyLook uses the 0 to tell
        /// first dressing from a later change.
        /// </summary>
        private int shownLevel;
        private int hitFx;
        /// <summary>
        /// Ring rotation in degrees, kept in 0 to 360 by Mathf.Repeat.
        /// </summary>
        private float angle;
        /// <summary>
        /// Shared spinner angle for all blades. Each blade adds its own 37 degree offset and its
        /// skin's SpinScale.
        /// </summary>
        private float spin;
        /// <summary>
        /// Brief boost to glow, size and halo after a level change or Pulse. It decays at 1.5 per
        /// second.
        /// </summary>
        private float levelFlash;
        /// <summary>
        /// Centre from the previous frame, compared against the new one to detect a jump.
        /// </summary>
        private Vector3 lastCenter;
        /// <summary>
        /// Degrees turned since the last full turn. When it passes 360, Update reports a cycle to
        /// SharedPairs and subtracts 360.
        /// </summary>
        private float turned;
        /// <summary>
        /// Passed to the skin animators in AnimateSkin.
        /// </summary>
        public int SkinTier;
        /// <summary>
        /// Only used while centerFrame is within one frame of the current frame (see Center).
        /// </summary>
        private Vector3 centerOverride;
        /// <summary>
        /// When set, blades wear the Grenade skin whatever SkinOverride says, and Slice detonates a
        /// blade instead of cutting.
        /// </summary>
        public bool Explosive;
        public BladeSkin SkinOverride;
        /// <summary>
        /// Time before which CutSound stays silent. This spaces hit sounds at least 0.085 s apart.
        /// </summary>
        private float cutSoundAt;

        // One thrown blade in flight, drawn by its own copy of the model.
        private sealed class Flight
        {
            /// <summary>
            /// Root of the flight's own model. Finish destroys it, and a flight whose model is
            /// already gone is dropped by UpdateFlights.
            /// </summary>
            public Transform Model;
            /// <summary>
            /// Child rotated about its vertical axis when Turns is set.
            /// </summary>
            public Transform Spinner;
            /// <summary>
            /// Ring blade the flight was taken from. Its current position is the target of the
            /// return leg.
            /// </summary>
            public Blade From;
            public BladeSkin Skin;
            /// <summary>
            /// To is levelled to Start's height in Fling. Pos is the current point, and Cut uses
            /// the change in Pos to sweep for hits.
            /// </summary>
            public Vector3 Start, To, Pos;
            /// <summary>
            /// T is elapsed time. Scale multiplies Damage for cuts, and 0 turns cutting off. Width
            /// widens the cut, and Arc is the peak height of the outbound hop.
            /// </summary>
            public float T, OutTime, BackTime, Width, Scale, Arc, Spin;
            /// <summary>
            /// Landed flips once when T passes OutTime, so OnLanded fires once. Turns comes from
            /// SpinScale being above zero.
            /// </summary>
            public bool Back, Landed, Turns;
            // Raised once per throw, when the blade lands.
            public System.Action<Vector3> OnLanded;
            /// <summary>
            /// Enemies already cut on the current leg. It is cleared on landing, so a returning
            /// blade can hit the same enemy again on the way back.
            /// </summary>
            public readonly HashSet<Enemy> Hit = new HashSet<Enemy>();
        }

        private class Blade
        {
            /// <summary>
            /// Child of pivot. It is placed at the slot on the ring plus Lift, and banked.
            /// </summary>
            public Transform Root;
            /// <summary>
            /// Scaled by the grown size each frame. AnimateSkin may overwrite that scale while
            /// squashing.
            /// </summary>
            public Transform Body;
            /// <summary>
            /// Rotated by the shared spin. Every model for the blade, including skin models, hangs
            /// under it.
            /// </summary>
            public Transform Spinner;
            public Transform Core;
            public Transform Halo;
            /// <summary>
            /// Mesh is swapped by Dress to match the look's prong count.
            /// </summary>
            public MeshFilter Prongs;
            public MeshFilter Rim;
            public TrailRenderer Trail;
            public TrailRenderer CoreTrail;
            /// <summary>
            /// Angle on the ring in degrees. Each frame it eases toward 360 * i / count, so blades
            /// spread out again when one is added or removed.
            /// </summary>
            public float Slot;
            /// <summary>
            /// Growth from 0 to 1, fed through EaseOutBack into the blade's scale. It stays at 0
            /// while the blade is down.
            /// </summary>
            public float Grow;
            /// <summary>
            /// Hit flash from 1 down to 0, decaying at 6 per second. It swells the blade and core
            /// and drives some skin animations.
            /// </summary>
            public float Flash;
            /// <summary>
            /// Fractional sparks carried between frames by Shed.
            /// </summary>
            public float SparkDebt;
            /// <summary>
            /// Seconds until the blade is back on the ring. Above zero, it is hidden at zero scale,
            /// does not slice, and is skipped by every query.
            /// </summary>
            public float Respawn;
            /// <summary>
            /// Height offset from the ring plane, eased toward the ground drape so blades follow
            /// the terrain.
            /// </summary>
            public float Lift;
            /// <summary>
            /// Skin currently shown. Update calls Reskin whenever it differs from the wanted skin.
            /// </summary>
            public BladeSkin Skin;
            /// <summary>
            /// Wing transforms cached by CacheSkinParts for the Stinger animation, and null for
            /// other skins.
            /// </summary>
            public Transform PartA;
            public Transform PartB;
            public TrafficSign Sign;
            /// <summary>
            /// Mesh filter of the ghost model, kept so Dress can swap its prong mesh with the look.
            /// </summary>
            public MeshFilter GhostMesh;
            /// <summary>
            /// Squash from 1 down to 0, started by Crumple and animated in AnimateSkin.
            /// </summary>
            public float Squash;
            /// <summary>
            /// Skin models built so far, indexed by skin value and built on first use by Reskin.
            /// Only the active skin's model is enabled.
            /// </summary>
            public readonly Transform[] Skins = new Transform[SkinCount];
        }

        private class Arc
        {
            public LineRenderer Line;
            /// <summary>
            /// Seconds until the arc decides again whether it is on. Each new wait is 0.05 to 0.14
            /// s.
            /// </summary>
            public float Toggle;
            public bool On;
            /// <summary>
            /// Random offsets added to the arc's points. The end offsets are kept at zero.
            /// </summary>
            public readonly Vector3[] Jag = new Vector3[ArcPoints];
        }

        private struct Look
        {
            /// <summary>
            /// Prong count passed to BladeShapes.Prongs.
            /// </summary>
            public int Prongs;
            /// <summary>
            /// Tooth count for the rim mesh, used only when Rim is on.
            /// </summary>
            public int Teeth;
            /// <summary>
            /// Shows the rim ring, but only on blades wearing the plain Blade skin.
            /// </summary>
            public bool Rim;
            public Color Body;
            public Color Edge;
            public Color TrailHead;
            public Color TrailTail;
            /// <summary>
            /// Emission multiplier for the edge and core materials, before the pulse and levelFlash
            /// are added.
            /// </summary>
            public float Glow;
            public float TrailTime;
            public float TrailWidth;
            /// <summary>
            /// Alpha at the head of the trail gradient, which fades to 0 at the tail.
            /// </summary>
            public float TrailAlpha;
            /// <summary>
            /// Head alpha of the core trail. At 0 the core trail stops emitting.
            /// </summary>
            public float CoreTrail;
            /// <summary>
            /// Halo alpha. At 0 the halos are hidden and LateUpdate skips them.
            /// </summary>
            public float Halo;
            /// <summary>
            /// Sparks shed per blade per second.
            /// </summary>
            public float Sparks;
            /// <summary>
            /// Chance that a shed spark is an ember (debris burst) instead of a spark.
            /// </summary>
            public float Embers;
            /// <summary>
            /// Arc flicker: 0 gives no arcs, a value below 1 is the chance an arc is on at each
            /// toggle, and 1 or more keeps every arc on.
            /// </summary>
            public float Arcs;
        }

        /// <summary>
        /// Active thrown blades. UpdateFlights walks it backwards and removes flights that finish.
        /// </summary>
        private readonly List<Flight> flights = new List<Flight>();
        /// <summary>
        /// Ring blades in ring order. Indexes into this list are the "index" used by Fling,
        /// DetonateBlade and IndexNear.
        /// </summary>
        private readonly List<Blade> blades = new List<Blade>();
        /// <summary>
        /// Arc line pool. It grows to one arc per blade when the look has arcs and does not shrink;
        /// surplus arcs are disabled.
        /// </summary>
        private readonly List<Arc> arcs = new List<Arc>();
        /// <summary>
        /// Shared by every blade trail and flight trail, so one rebuild in BuildGradients recolours
        /// them all.
        /// </summary>
        private readonly Gradient trailGradient = new Gradient();
        private readonly Gradient coreGradient = new Gradient();
        /// <summary>
        /// Updated each frame around the centre and queried for a height offset at each blade's
        /// point on the ring.
        /// </summary>
        private readonly GroundDrape drape = new GroundDrape(16);
        /// <summary>
        /// Reused list of blade positions handed to SharedPairs.OnOrbitCycle on each full turn.
        /// </summary>
        private readonly List<Vector3> bladePoints = new List<Vector3>();
        /// <summary>
        /// Starts far enough in the past that Center uses the owner until SetCenter is called.
        /// </summary>
        private int centerFrame = -10;
        /// <summary>
        /// Detonation radius before AreaMultiplier, damage scale over Damage, and seconds the blade
        /// stays down afterwards.
        /// </summary>
        public float FragRadius = 2f;
        public float FragScale = 1.5f;
        public float FragRespawn = 1.2f;

        private static readonly Color GrenadeRedHot = new Color(0.62f, 0.15f, 0.06f);
        private static readonly Color GrenadeOrangeHot = new Color(0.95f, 0.42f, 0.12f);
        private static readonly Color FuseWhiteHot = new Color(1f, 0.92f, 0.7f);
        private static readonly Color GhostBody = new Color(0.5f, 0.55f, 1f, 0.32f);
        private static readonly Color GhostEdge = new Color(0.82f, 0.86f, 1f, 0.7f);
        private static readonly Color Ichor = new Color(0.6f, 0.95f, 0.2f);
        private static readonly Color FilmAmber = new Color(0.55f, 0.36f, 0.14f);
        private static readonly Color Rubber = new Color(0.07f, 0.07f, 0.08f);
        private static readonly Color Alu = new Color(0.78f, 0.8f, 0.84f);
        private static readonly Color GripBlue = new Color(0.18f, 0.32f, 0.72f);
        private static readonly Color HookSilver = new Color(0.84f, 0.86f, 0.9f);
        private static readonly Color Whipping = new Color(0.85f, 0.12f, 0.12f);
        private static readonly Color Chrome = new Color(0.8f, 0.82f, 0.86f);
        private static readonly Color TyreBlack = new Color(0.1f, 0.1f, 0.11f);
        private static readonly Color CanRed = new Color(0.85f, 0.2f, 0.15f);
        private static readonly Color BootBrown = new Color(0.45f, 0.28f, 0.15f);
        private static readonly Color Toast = new Color(0.8f, 0.55f, 0.25f);
        private static readonly Color KnifeSteel = new Color(0.78f, 0.8f, 0.84f);
        private static readonly Color Handle = new Color(0.42f, 0.25f, 0.12f);
        private static readonly Color Meat = new Color(0.5f, 0.26f, 0.16f);
        private static readonly Color ReelDark = new Color(0.1f, 0.1f, 0.11f);
        private static readonly Color ReelMid = new Color(0.36f, 0.37f, 0.42f);
        private static readonly Color ReelHole = new Color(0.58f, 0.6f, 0.64f);
        private static readonly Color TeamGold = new Color(1f, 0.82f, 0.2f);
        private static readonly Color Talon = new Color(0.95f, 0.92f, 0.84f);
        private static readonly Color TalonTip = new Color(0.28f, 0.22f, 0.2f);
        private static readonly Color SawOrange = new Color(1f, 0.47f, 0.08f);
        private static readonly Color SawGraphite = new Color(0.2f, 0.21f, 0.23f);
        private static readonly Color SawDecal = new Color(0.95f, 0.93f, 0.86f);
        private static readonly Color SawMuffler = new Color(0.55f, 0.56f, 0.58f);
        private static readonly Color BarSteel = new Color(0.7f, 0.72f, 0.76f);
        private static readonly Color ChainDark = new Color(0.25f, 0.26f, 0.28f);
        private static readonly Color ChainTooth = new Color(0.9f, 0.92f, 0.95f);
        private static readonly Color Exhaust = new Color(0.55f, 0.56f, 0.6f);
        private static readonly Color Steel = new Color(0.66f, 0.69f, 0.76f);
        private static readonly Color SteelEdge = new Color(0.92f, 0.94f, 1f);
        private static readonly Color SteelTail = new Color(0.5f, 0.55f, 0.66f);
        private static readonly Color Polished = new Color(0.8f, 0.85f, 0.92f);
        private static readonly Color Cyan = new Color(0.45f, 0.95f, 1f);
        private static readonly Color CyanTail = new Color(0.15f, 0.45f, 0.95f);
        private static readonly Color Blued = new Color(0.34f, 0.42f, 0.62f);
        private static readonly Color Electric = new Color(0.35f, 0.62f, 1f);
        private static readonly Color ElectricTail = new Color(0.35f, 0.15f, 0.95f);
        private static readonly Color Ink = new Color(0.28f, 0.18f, 0.4f);
        private static readonly Color Violet = new Color(0.8f, 0.42f, 1f);
        private static readonly Color VioletTail = new Color(0.95f, 0.2f, 0.55f);
        private static readonly Color Gold = new Color(0.95f, 0.72f, 0.3f);
        private static readonly Color Radiant = new Color(1f, 0.84f, 0.42f);
        private static readonly Color Ember = new Color(1f, 0.32f, 0.08f);

        // One look per level.
        private static readonly Look[] Looks =
        {
            new Look { Prongs = 2, Body = Steel, Edge = SteelEdge, TrailHead = SteelEdge, TrailTail = SteelTail,
                Glow = 0.3f, TrailTime = 0.07f, TrailWidth = 0.45f, TrailAlpha = 0.3f },
            new Look { Prongs = 2, Body = Steel, Edge = SteelEdge, TrailHead = SteelEdge, TrailTail = SteelTail,
                Glow = 0.55f, TrailTime = 0.11f, TrailWidth = 0.5f, TrailAlpha = 0.38f },
            new Look { Prongs = 3, Body = Polished, Edge = Cyan, TrailHead = Cyan, TrailTail = CyanTail,
                Glow = 1.2f, TrailTime = 0.15f, TrailWidth = 0.55f, TrailAlpha = 0.45f, CoreTrail = 0.5f },
            new Look { Prongs = 3, Body = Polished, Edge = Cyan, TrailHead = Cyan, TrailTail = CyanTail,
                Glow = 1.7f, TrailTime = 0.19f, TrailWidth = 0.6f, TrailAlpha = 0.5f, CoreTrail = 0.6f,
                Halo = 0.12f, Sparks = 3f },
            new Look { Prongs = 4, Body = Blued, Edge = Electric, TrailHead = Electric, TrailTail = ElectricTail,
                Glow = 2.3f, TrailTime = 0.23f, TrailWidth = 0.65f, TrailAlpha = 0.55f, CoreTrail = 0.7f,
                Halo = 0.2f, Sparks = 7f },
            new Look { Prongs = 4, Body = Blued, Edge = Electric, TrailHead = Electric, TrailTail = ElectricTail,
                Glow = 2.9f, TrailTime = 0.27f, TrailWidth = 0.7f, TrailAlpha = 0.6f, CoreTrail = 0.75f,
                Halo = 0.26f, Sparks = 11f },
            new Look { Prongs = 4, Rim = true, Body = Ink, Edge = Violet, TrailHead = Violet, TrailTail = VioletTail,
                Glow = 3.4f, TrailTime = 0.33f, TrailWidth = 0.78f, TrailAlpha = 0.66f, CoreTrail = 0.8f,
                Halo = 0.32f, Sparks = 15f, Arcs = 0.4f },
            new Look { Prongs = 4, Rim = true, Teeth = 18, Body = Gold, Edge = Radiant, TrailHead = Radiant, TrailTail = Ember,
                Glow = 4.4f, TrailTime = 0.42f, TrailWidth = 0.88f, TrailAlpha = 0.75f, CoreTrail = 0.9f,
                Halo = 0.42f, Sparks = 22f, Embers = 0.35f, Arcs = 1f },
        };

        /// <summary>
        /// Tint sets whichever of these properties the material has, so materials from either
        /// shader naming take the colour.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Shared by every instance for ring slicing and flight cuts. Each caller fills it through
        /// EnemyRegistry.Query and reads it immediately.
        /// </summary>
        private static readonly List<Enemy> buffer = new List<Enemy>();

        private static readonly Color GrenadeBody = new Color(0.34f, 0.38f, 0.22f);
        private static readonly Color GrenadeBand = new Color(0.94f, 0.5f, 0.12f);
        private static readonly Color GrenadeLever = new Color(0.62f, 0.64f, 0.68f);
        private static readonly Color GrenadeFuse = new Color(1f, 0.25f, 0.15f);
        private static readonly Color GlassGreen = new Color(0.32f, 0.62f, 0.3f);
        private static readonly Color GlassBrown = new Color(0.5f, 0.3f, 0.1f);
        private static readonly Color GlassEdge = new Color(0.85f, 1f, 0.85f);

        /// <summary>
        /// Fills `into`, after clearing it, with the grenade model of each standing blade that is
        /// wearing the Grenade skin and has that model built.
        /// </summary>
        public void GetGrenades(List<Transform> into)
        {
            into.Clear();
            int slot = (int)BladeSkin.Grenade;
            foreach (Blade b in blades)
                if (b.Respawn <= 0f && b.Skin == BladeSkin.Grenade && b.Skins[slot] != null)
                    into.Add(b.Skins[slot]);
        }

        /// <summary>
        /// Picks materials by tier. The body is plain below tier 3, red-hot glowing at 3 and 4, and
        /// orange-hot from 5. The fuse turns white-hot from tier 4. Children are found by the names
        /// BuildFragGrenade gives them, and a renderer is only assigned when its material differs
        /// from the one chosen.
        /// </summary>
        public static void CookGrenade(Transform grenade, int tier)
        {
            Transform body = grenade.Find("Body");
            if (body != null && body.TryGetComponent(out Renderer bodyRenderer))
            {
                Material mat = tier >= 5 ? Prims.GlowMat(GrenadeOrangeHot)
                    : tier >= 3 ? Prims.GlowMat(GrenadeRedHot) : Prims.Mat(GrenadeBody);
                if (bodyRenderer.sharedMaterial != mat) bodyRenderer.sharedMaterial = mat;
            }
            Transform fuse = grenade.Find("Fuse");
            if (fuse != null && fuse.TryGetComponent(out Renderer fuseRenderer))
            {
                Material mat = Prims.GlowMat(tier >= 4 ? FuseWhiteHot : GrenadeFuse);
                if (fuseRenderer.sharedMaterial != mat) fuseRenderer.sharedMaterial = mat;
            }
        }

        /// <summary>
        /// Builds a grenade from primitives. The "Body" and "Fuse" names are what CookGrenade looks
        /// up, and only the fuse is built glowing.
        /// </summary>
        private static void BuildFragGrenade(Transform t)
        {
            ModelKit.Part(t, PrimitiveType.Sphere, GrenadeBody, Vector3.zero, new Vector3(0.8f, 1f, 0.8f), default, false, "Body");
            ModelKit.Part(t, PrimitiveType.Cylinder, GrenadeBand, Vector3.zero, new Vector3(0.84f, 0.07f, 0.84f), default, false, "Band");
            ModelKit.Part(t, PrimitiveType.Cube, GrenadeLever, new Vector3(0.38f, 0.22f, 0f), new Vector3(0.12f, 0.6f, 0.16f), default, false, "Lever");
            ModelKit.Part(t, PrimitiveType.Cylinder, GrenadeLever, new Vector3(0f, 0.55f, 0f), new Vector3(0.28f, 0.1f, 0.28f), default, false, "Cap");
            ModelKit.Part(t, PrimitiveType.Sphere, GrenadeFuse, new Vector3(0f, 0.66f, 0f), Vector3.one * 0.16f, default, true, "Fuse");
        }

        private int freezeFrame = -10;
        /// <summary>
        /// Has to be called every frame to hold the freeze. Frozen stays true for the calling frame
        /// and the next, so a call at frame 100 freezes frames 100 and 101.
        /// </summary>
        public void Freeze() { freezeFrame = Time.frameCount; }
        /// <summary>
        /// While frozen the ring stops turning, spinners and sway stop, and blades neither slice
        /// nor shed sparks.
        /// </summary>
        public bool Frozen => Time.frameCount - freezeFrame <= 1;

        private int echoFrame = -10;
        /// <summary>
        /// Places the echo ring. UpdateEcho shows it only while Echo has been called this frame or
        /// the last, so callers repeat it each frame.
        /// </summary>
        public void Echo(Vector3 at)
        {
            echoAt = at;
            echoFrame = Time.frameCount;
        }

        /// <summary>
        /// Raises levelFlash to at least `strength` without lowering a stronger flash already
        /// running, and fully swells the echo blades.
        /// </summary>
        public void Pulse(float strength = 0.6f)
        {
            levelFlash = Mathf.Max(levelFlash, strength);
            echoFlash = 1f;
        }

        // Squashes a random standing blade. Returns quietly if none are standing.
        public void Crumple(Color color)
        {
            // Reservoir pick: the k-th standing blade replaces the pick with chance 1/k, because
            // Random.Range(0, k) returns 0 to k-1. With three standing blades, each ends up chosen
            // with chance 1/3.
            Blade pick = null;
            int met = 0;
            foreach (Blade b in blades)
                if (b.Respawn <= 0f && Random.Range(0, ++met) == 0) pick = b;
            if (pick == null) return;
            // AnimateSkin eases this back to 0 over 0.4 s, squashing the body flat and wide along
            // the way.
            pick.Squash = 1f;
            Fx.Burst(FxKind.Debris, pick.Root.position, color, 7, 3f, 0.1f, 0.45f, 0.15f);
            Sfx.Play(SfxId.Thwack, 0.2f, 1.4f, 0.06f);
        }

        // Which way the blades are circling, read off the first standing one; 0 with none.
        public float TurnSign
        {
            get
            {
                Vector3 c = Center;
                foreach (Blade b in blades)
                {
                    if (b.Respawn > 0f) continue;
                    Vector3 out_ = b.Root.position - c; out_.y = 0f;
                    // The sign of the cross product's y between the blade's outward direction and
                    // its local right gives the turning direction as +1 or -1.
                    return Vector3.Cross(out_, b.Root.right).y >= 0f ? 1f : -1f;
                }
                return 0f;
            }
        }

        /// <summary>
        /// Throws the standing blade that points most nearly toward `toward` from the centre. The
        /// throw runs along that blade's tangent, tilted outward by `outward` degrees, for
        /// `distance` units. Returns false when no blade is standing.
        /// </summary>
        public bool Sling(Vector3 toward, float distance, float outward,
            System.Action<Vector3> landed = null, float arc = 0.3f, float regrow = 0.6f)
        {
            Vector3 c = Center;
            // Only the horizontal direction counts. A near-zero direction falls back to world
            // forward, so Normalize has something to work with.
            toward.y = 0f; if (toward.sqrMagnitude < 1e-4f) toward = Vector3.forward; toward.Normalize();
            // -2 is below any dot product, so any standing blade can win. A blade sitting on the
            // centre scores -1.
            Blade pick = null; float best = -2f;
            foreach (Blade b in blades)
            {
                if (b.Respawn > 0f) continue;
                Vector3 d = b.Root.position - c; d.y = 0f;
                float dot = d.sqrMagnitude > 1e-4f ? Vector3.Dot(d.normalized, toward) : -1f;
                if (dot > best) { best = dot; pick = b; }
            }
            if (pick == null) return false;
            Vector3 sat = pick.Root.position - c; sat.y = 0f;
            // A blade at the centre has no outward direction, so the throw direction stands in for
            // it.
            Vector3 dirOut = sat.sqrMagnitude > 1e-4f ? sat.normalized : toward;
            // The throw leaves along the blade's tangent, turned outward by `outward` degrees.
            Vector3 tan = pick.Root.right; tan.y = 0f;
            // When the blade's right axis is vertical, the tangent is rebuilt as perpendicular to
            // the outward direction.
            tan = tan.sqrMagnitude > 1e-4f ? tan.normalized : Vector3.Cross(Vector3.up, dirOut);
            float a = outward * Mathf.Deg2Rad;
            // 0 degrees throws along the tangent and 90 straight out. At 30 the mix is 0.866
            // tangent and 0.5 outward.
            Vector3 dir = (tan * Mathf.Cos(a) + dirOut * Mathf.Sin(a)).normalized;
            // Fixed width 0.3 and scale 0, so a slung blade flies without cutting. Passing the
            // index forces the chosen blade.
            return Fling(pick.Root.position + dir * distance, 0.3f, 0f, false, regrow, landed,
                blades.IndexOf(pick), arc);
        }

        // Flings a single blade from where it is now to `to`, cutting along the way
        // when `scale` is above zero. With `index` set, only that blade is thrown.
        public bool Fling(Vector3 to, float width, float scale, bool back = false,
            float regrow = 0.6f, System.Action<Vector3> landed = null, int index = -1,
            float arc = 0.3f)
        {
            Blade pick = null;
            // With a valid index, only that blade may be thrown. If it is down, Fling returns
            // false instead of choosing another.
            if (index >= 0 && index < blades.Count)
            {
                if (blades[index].Respawn <= 0f) pick = blades[index];
            }
            else
            {
                // Without an index, the standing blade nearest to the target is thrown.
                float best = float.MaxValue;
                foreach (Blade b in blades)
                {
                    if (b.Respawn > 0f) continue;
                    Vector3 d = b.Root.position - to; float sq = d.sqrMagnitude;
                    if (sq < best) { best = sq; pick = b; }
                }
            }
            if (pick == null) return false;

            Vector3 start = pick.Root.position;
            // The flight stays level with its start. Only the Arc hop lifts it.
            to.y = start.y;
            // Example: 6 units gives 0.25 s. 1 unit would give 0.042 s and is raised to 0.12 s; 20
            // units would give 0.83 s and is capped at 0.6 s.
            float outTime = Mathf.Clamp(Vector3.Distance(start, to) / FlingSpeed, 0.12f, 0.6f);
            // The return leg takes 90% of the outbound time.
            float backTime = back ? outTime * 0.9f : 0f;
            // Keeps the ring blade down for the whole flight, plus `regrow` seconds after landing
            // for a one-way throw. When Respawn runs out, the blade grows back in.
            pick.Respawn = outTime + (back ? backTime : regrow);

            BladeSkin skin = pick.Skin;
            var f = new Flight
            {
                From = pick, Skin = skin, Start = start, To = to, Pos = start,
                OutTime = outTime, BackTime = backTime, Width = width, Scale = scale, Arc = arc,
                Back = back, OnLanded = landed, Turns = SpinScale(skin) > 0f,
            };
            // Sized like a ring blade at the same AreaMultiplier.
            float area = 0.6f * AreaMultiplier;
            f.Model = ModelKit.Pivot(transform, "Flung " + skin);
            f.Model.position = start;
            f.Model.localScale = Vector3.one * area;
            f.Spinner = ModelKit.Pivot(f.Model, "Spinner");
            // The plain blade reuses the weapon's shared materials. Other skins build a fresh
            // model whose variant is the blade's ring index.
            if (skin == BladeSkin.Blade) BuildSteel(f.Spinner);
            else BuildSkinModel(f.Spinner, skin, blades.IndexOf(pick), look.Prongs);

            TrailRenderer trail = MakeTrail(f.Model, "Trail");
            // The trail lasts at least 0.12 s, so early looks with very short trails still leave a
            // visible streak behind a throw.
            trail.time = Mathf.Max(0.12f, look.TrailTime);
            trail.colorGradient = trailGradient;
            trail.widthMultiplier = look.TrailWidth * area * 2.2f;

            flights.Add(f);
            Fx.Burst(FxKind.Spark, start, SkinSpark(skin, look.TrailHead), 5, 3f, 0.1f, 0.25f, 0.1f);
            Sfx.Play(SfxId.Whoosh, 0.25f, 1.35f, 0.06f);
            return true;
        }

        /// <summary>
        /// Same prong mesh and hub as MakeBlade builds for a ring blade, but without the rim, core,
        /// halo or trails.
        /// </summary>
        private void BuildSteel(Transform t)
        {
            var prongs = new GameObject("Prongs");
            prongs.transform.SetParent(t, false);
            prongs.AddComponent<MeshFilter>().sharedMesh = BladeShapes.Prongs(look.Prongs);
            prongs.AddComponent<MeshRenderer>().sharedMaterials = new[] { bodyMat, edgeMat };
            GameObject hub = Prims.Make(PrimitiveType.Cylinder, Color.white, t, "Hub", false, false);
            hub.GetComponent<Renderer>().sharedMaterial = hubMat;
            hub.transform.localScale = new Vector3(0.42f, 0.075f, 0.42f);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next flight.
        /// </summary>
        private void UpdateFlights(float dt)
        {
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                Flight f = flights[i];
                // The model can be destroyed elsewhere; such a flight is dropped without Finish.
                if (f.Model == null) { flights.RemoveAt(i); continue; }

                f.T += dt;
                Vector3 prev = f.Pos;
                Vector3 travel;
                if (f.T <= f.OutTime)
                {
                    // Ease-out with a parabolic hop. At u = 0.5 the blade has covered 75% of the
                    // distance and sits at its full Arc height; at u = 1 it is at To with no
                    // height.
                    float u = f.T / f.OutTime;
                    float eased = 1f - (1f - u) * (1f - u);
                    f.Pos = Vector3.Lerp(f.Start, f.To, eased) + Vector3.up * (f.Arc * 4f * u * (1f - u));
                    // Direction used to face non-spinning skins along the throw.
                    travel = f.To - f.Start;
                }
                else
                {
                    if (!f.Landed)
                    {
                        // Landing runs once: snap to the target, reset the hit set for the return
                        // leg, then notify.
                        f.Landed = true;
                        f.Pos = f.To;
                        f.Hit.Clear();
                        // A throwing callback is logged, and the flight still finishes or turns
                        // back.
                        try { f.OnLanded?.Invoke(f.To); }
                        catch (System.Exception ex) { Debug.LogException(ex); }
                        if (!f.Back)
                        {
                            Finish(f);
                            flights.RemoveAt(i);
                            continue;
                        }
                    }
                    // Home follows the ring blade as it moves. If that blade's root is gone, the
                    // flight heads for the centre.
                    Vector3 home = f.From != null && f.From.Root != null ? f.From.Root.position : Center;
                    // BackTime is floored at 0.05 s to avoid dividing by zero. u runs from 0 to 1
                    // across the return leg.
                    float u = Mathf.Clamp01((f.T - f.OutTime) / Mathf.Max(0.05f, f.BackTime));
                    // u squared starts slow and speeds up toward home. The flight ends once u
                    // reaches 1.
                    f.Pos = Vector3.Lerp(f.To, home, u * u);
                    travel = home - f.To;
                    if (u >= 1f)
                    {
                        Finish(f);
                        flights.RemoveAt(i);
                        continue;
                    }
                }

                travel.y = 0f;
                f.Model.position = f.Pos;
                if (f.Turns)
                {
                    f.Spin += FlingSpin * dt;
                    // Spinning skins keep a fixed bank and turn their spinner. Other skins are
                    // aimed along their travel instead.
                    f.Model.rotation = Quaternion.Euler(-Bank, 0f, 0f);
                    f.Spinner.localRotation = Quaternion.Euler(0f, f.Spin, 0f);
                }
                else if (travel.sqrMagnitude > 0.001f)
                {
                    // The extra -90 degree yaw points the model's local x axis along the direction
                    // of travel.
                    f.Model.rotation = Quaternion.LookRotation(travel.normalized) * Quaternion.Euler(0f, -90f, 0f);
                }
                // Cuts along the segment from last frame's position to this one, so fast flights
                // do not skip enemies between frames.
                if (f.Scale > 0f) Cut(f, prev);
            }
        }

        /// <summary>
        /// Sweeps a flat capsule from prev to the current position and damages each live enemy
        /// inside it once per leg, with Damage scaled by the flight's Scale.
        /// </summary>
        private void Cut(Flight f, Vector3 prev)
        {
            // Capsule radius is the flight width plus half a blade reach. At AreaMultiplier 1 and
            // width 0.3, that is 0.3 + 0.3 = 0.6.
            float reach = f.Width + 0.6f * AreaMultiplier * 0.5f;
            Vector3 a = prev;
            Vector3 ab = f.Pos - prev; ab.y = 0f; float sq = ab.sqrMagnitude;
            // One circle query around the segment's midpoint, with radius half its length plus the
            // reach, encloses the whole capsule.
            EnemyRegistry.Query((a + f.Pos) * 0.5f, Mathf.Sqrt(sq) * 0.5f + reach, buffer, true);
            float dmg = Damage * f.Scale;
            foreach (Enemy e in buffer)
            {
                if (!e.IsAlive || f.Hit.Contains(e)) continue;
                Vector3 p = e.Position - a; p.y = 0f;
                // Projects the enemy onto the segment, clamped to its ends. A zero-length segment
                // measures from prev.
                float t = sq > 1e-4f ? Mathf.Clamp01(Vector3.Dot(p, ab) / sq) : 0f;
                if ((p - ab * t).sqrMagnitude > reach * reach) continue;
                f.Hit.Add(e);
                // Knockback follows the flight's travel. A flight that did not move gives none.
                DealDamage(e, dmg, (sq > 1e-4f ? ab.normalized : Vector3.zero) * 6f);
                if (hitFx++ < MaxHitFxPerFrame) Fx.Burst(FxKind.Spark, e.Position,
                    SkinSpark(f.Skin, look.TrailHead), 4, 4f, 0.1f, 0.25f, 0.08f);
            }
        }

        /// <summary>
        /// Ends a flight with a small spark burst where it stopped and destroys its model.
        /// </summary>
        private void Finish(Flight f)
        {
            if (f.Model == null) return;
            Fx.Burst(FxKind.Spark, f.Pos, SkinSpark(f.Skin, look.TrailHead), 4, 2f, 0.08f, 0.2f, 0.05f);
            Destroy(f.Model.gameObject);
        }

        /// <summary>
        /// Grow-only pool of ghost blades, one per ring blade. Surplus entries are hidden.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Transform> echoBlades =
            new System.Collections.Generic.List<UnityEngine.Transform>();
        private readonly UnityEngine.Gradient echoGradient = new UnityEngine.Gradient();
        private UnityEngine.Vector3 echoAt;
        private float echoFlash;
        private UnityEngine.Transform echoPivot;

        /// <summary>
        /// The skin the current gradients were built for. Update rebuilds when the wanted skin
        /// differs.
        /// </summary>
        private BladeSkin gradientSkin;

        /// <summary>
        /// Seconds between hits on the same enemy, before WeaponMods.HitInterval scales it.
        /// </summary>
        public float hitCooldownPerEnemy = 0.4f;

        /// <summary>
        /// Draws ghost copies of the ring at echoAt while Echo keeps being called, and hides them
        /// otherwise. echoFlash keeps decaying even while hidden.
        /// </summary>
        private void UpdateEcho(float radius, float reach, float dt)
        {
            bool live = Time.frameCount - echoFrame <= 1;
            echoFlash = Mathf.MoveTowards(echoFlash, 0f, dt * 3f);
            if (!live)
            {
                if (echoPivot != null && echoPivot.gameObject.activeSelf)
                    echoPivot.gameObject.SetActive(false);
                return;
            }

            if (echoPivot == null)
            {
                echoPivot = ModelKit.Pivot(transform, "Echo Ring");
                // The gradient is built once, with the pivot. It fades from the ghost edge colour
                // to a shadow colour, and its alpha from 0.45 to 0.
                echoGradient.SetKeys(
                    new[] { new GradientColorKey(GhostEdge, 0f), new GradientColorKey(InsomniacKit.Shadow, 1f) },
                    new[] { new GradientAlphaKey(0.45f, 0f), new GradientAlphaKey(0f, 1f) });
            }
            if (!echoPivot.gameObject.activeSelf)
            {
                // On reappearing, the wisps are cleared so they do not streak from wherever the
                // ring was last shown.
                echoPivot.gameObject.SetActive(true);
                foreach (Transform e in echoBlades)
                {
                    TrailRenderer trail = e.GetComponentInChildren<TrailRenderer>();
                    if (trail != null) trail.Clear();
                }
            }

            int count = blades.Count;
            while (echoBlades.Count < count)
            {
                Transform e = ModelKit.Pivot(echoPivot, "Echo Blade");
                // Ghost skin with the ring blade's index as the variant. The Spinner is the first
                // child, which the loop below reaches through GetChild(0).
                BuildSkinModel(ModelKit.Pivot(e, "Spinner"), BladeSkin.Ghost, echoBlades.Count, look.Prongs);
                TrailRenderer wisp = MakeTrail(e, "Wisp");
                wisp.time = 0.3f;
                wisp.colorGradient = echoGradient;
                echoBlades.Add(e);
            }

            for (int i = 0; i < echoBlades.Count; i++)
            {
                Transform e = echoBlades[i];
                bool shown = i < count;
                if (e.gameObject.activeSelf != shown) e.gameObject.SetActive(shown);
                if (!shown) continue;

                // Uses the ring blades' slots, so the echo keeps the same spacing as the real
                // ring.
                Quaternion heading = Quaternion.Euler(0f, blades[i].Slot, 0f);
                float bob = Mathf.Sin(Time.time * 3.1f + i * 1.3f) * 0.12f;
                e.localPosition = heading * Vector3.forward * radius + Vector3.up * bob;
                e.localRotation = heading * Quaternion.Euler(-Bank, 0f, 0f);
                // Scale runs from 0.9 of the reach up to 1.15 right after a Pulse, and shrinks
                // back as echoFlash decays.
                e.localScale = Vector3.one * reach * (0.9f + 0.25f * echoFlash);
                e.GetChild(0).localRotation = Quaternion.Euler(0f, spin * 0.8f + i * 53f, 0f);
                TrailRenderer trail = e.GetComponentInChildren<TrailRenderer>();
                if (trail != null) trail.widthMultiplier = reach * 1.2f;
            }

            // The echo turns by -angle, the opposite way to the real ring.
            echoPivot.SetPositionAndRotation(echoAt, Quaternion.Euler(0f, -angle, 0f));
        }

        // Spin per skin, relative to the ring's own spin rate.
        private static float SpinScale(BladeSkin s)
        {
            switch (s)
            {
                case BladeSkin.Chainsaw:
                case BladeSkin.Squeegee:
                case BladeSkin.Mandible:
                case BladeSkin.Hook:
                case BladeSkin.Pin:
                case BladeSkin.Sign:
                case BladeSkin.Stinger:
                case BladeSkin.Claw:
                case BladeSkin.SpectralHook:
                    // These skins hold still on their spinner. Fling also uses a zero here to aim
                    // the thrown model along its flight instead of spinning it.
                    return 0f;
                case BladeSkin.PomPom: return 0.25f;
                case BladeSkin.Scrap: return 0.55f;
                case BladeSkin.Reel: return 0.8f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Trail tint for a skin, or null to keep the look's own trail colours.
        /// </summary>
        private static Color? SkinTrail(BladeSkin s)
        {
            switch (s)
            {
                case BladeSkin.Squeegee: return NightJanitorKit.Water;
                case BladeSkin.Mandible: return Ichor;
                case BladeSkin.Hook: return new Color(0.85f, 0.9f, 1f);
                case BladeSkin.SpectralHook: return RepoManKit.Spectral;
                case BladeSkin.Scrap: return TrashWizardKit.MagicGreen;
                case BladeSkin.Cleaver: return LunchLadyKit.SlopHot;
                case BladeSkin.Pin: return BirthdayClownKit.Magenta;
                case BladeSkin.Sign: return CrossingGuardKit.Amber;
                case BladeSkin.Ghost: return InsomniacKit.Dream;
                case BladeSkin.Stinger: return BeekeeperKit.Honey;
                case BladeSkin.Reel: return FilmAmber;
                case BladeSkin.Bone: return GraveDiggerKit.Wisp;
                case BladeSkin.PomPom: return MascotKit.Fur;
                case BladeSkin.Claw: return MascotKit.Eye;
                case BladeSkin.Chainsaw: return Exhaust;
                default: return null;
            }
        }

        /// <summary>
        /// Spark colour for a skin's hits and flights. Pin and PomPom pick a random colour on each
        /// call.
        /// </summary>
        private static Color SkinSpark(BladeSkin s, Color fallback)
        {
            switch (s)
            {
                case BladeSkin.Squeegee: return NightJanitorKit.Water;
                case BladeSkin.Mandible: return Ichor;
                case BladeSkin.SpectralHook: return RepoManKit.Spectral;
                case BladeSkin.Scrap: return TrashWizardKit.ScrapColor;
                case BladeSkin.Cleaver: return LunchLadyKit.Slop;
                case BladeSkin.Pin:
                    return BirthdayClownKit.BalloonColors[Random.Range(0, BirthdayClownKit.BalloonColors.Length)];
                case BladeSkin.Ghost: return InsomniacKit.Dream;
                case BladeSkin.Stinger: return BeekeeperKit.Honey;
                case BladeSkin.Bone: return GraveDiggerKit.Bone;
                case BladeSkin.PomPom: return Random.value < 0.5f ? MascotKit.Fur : TeamGold;
                case BladeSkin.Claw: return MascotKit.Eye;
                default: return fallback;
            }
        }

        /// <summary>
        /// Records the skin first, so Update stops asking for a rebuild. A skin tint replaces the
        /// trail head and blends 35% of the way toward the look's tail. The core trail starts 70%
        /// of the way to white and fades into the head colour.
        /// </summary>
        private void BuildGradients()
        {
            gradientSkin = Explosive ? BladeSkin.Grenade : SkinOverride;
            Color head = look.TrailHead;
            Color tail = look.TrailTail;
            Color? tint = SkinTrail(gradientSkin);
            if (tint.HasValue)
            {
                head = tint.Value;
                tail = Color.Lerp(tint.Value, look.TrailTail, 0.35f);
            }
            trailGradient.SetKeys(
                new[] { new GradientColorKey(head, 0f), new GradientColorKey(tail, 1f) },
                new[] { new GradientAlphaKey(look.TrailAlpha, 0f), new GradientAlphaKey(0f, 1f) });
            Color hot = Color.Lerp(head, Color.white, 0.7f);
            coreGradient.SetKeys(
                new[] { new GradientColorKey(hot, 0f), new GradientColorKey(head, 1f) },
                new[] { new GradientAlphaKey(look.CoreTrail, 0f), new GradientAlphaKey(0f, 1f) });
        }

        /// <summary>
        /// Clears the cached parts, then fetches the ones the blade's current skin animates.
        /// Missing children leave the fields null.
        /// </summary>
        private static void CacheSkinParts(Blade b, Transform skin)
        {
            b.PartA = b.PartB = null;
            b.Sign = null;
            if (skin == null) return;
            if (b.Skin == BladeSkin.Sign)
            {
                // Passing true also finds a TrafficSign on an inactive child.
                b.Sign = skin.GetComponentInChildren<TrafficSign>(true);
            }
            else if (b.Skin == BladeSkin.Stinger)
            {
                b.PartA = skin.Find("Wing L");
                b.PartB = skin.Find("Wing R");
            }
        }

        /// <summary>
        /// Runs after Update has set Body's scale, so a squash in progress overrides that scale for
        /// the frame.
        /// </summary>
        private void AnimateSkin(Blade b, int i, float size, float dt)
        {
            if (b.Squash > 0f)
            {
                b.Squash = Mathf.MoveTowards(b.Squash, 0f, dt * 2.5f);
                // sin(Squash * pi) rises from 0 to a peak at Squash 0.5 and returns to 0. At the
                // peak the body is 0.4 of its height and 1.3 of its width.
                float squash = Mathf.Sin(b.Squash * Mathf.PI) * 0.6f;
                b.Body.localScale = new Vector3(size * (1f + squash * 0.5f), size * (1f - squash),
                    size * (1f + squash * 0.5f));
            }
            // The plain blade and the grenade have no skin animation, only the squash above.
            if (b.Skin == BladeSkin.Blade || b.Skin == BladeSkin.Grenade) return;
            Transform model = b.Skins[(int)b.Skin];
            if (model == null) return;

            float time = Time.time;
            switch (b.Skin)
            {
                case BladeSkin.Mandible:
                    MandibleSkin.Animate(model, time, i, b.Flash, SkinTier);
                    break;
                case BladeSkin.Stinger:
                    WaspSkin.Animate(model, b.PartA, b.PartB, time, i, b.Flash, SkinTier);
                    break;
                case BladeSkin.Bone:
                    BoneSawSkin.Animate(model, time, i, b.Flash, SkinTier);
                    break;
                case BladeSkin.Scrap:
                    ScrapSkin.Animate(model, i, SkinTier);
                    break;
                case BladeSkin.Sign:
                {
                    // The face is set every frame, so a change to SignShowsGo shows at once.
                    if (b.Sign != null) b.Sign.Show(SignShowsGo ? TrafficSign.Face.Go : TrafficSign.Face.Stop);
                    Camera cam = Camera.main;
                    if (cam == null) break;
                    Vector3 toCam = cam.transform.position - model.position;
                    toCam.y = 0f;
                    // The rotation is flattened to turn only about the vertical axis, so the sign
                    // swings toward the camera's side without tipping.
                    if (toCam.sqrMagnitude > 0.01f) model.rotation = Quaternion.LookRotation(-toCam.normalized);
                    break;
                }
                case BladeSkin.PomPom:
                {
                    float bounce = Mathf.Sin(time * 13f + i * 2.1f) * 0.1f + b.Flash * 0.25f;
                    model.localScale = new Vector3(1f + bounce, 1f - bounce * 0.8f, 1f + bounce);
                    break;
                }
                case BladeSkin.Claw:
                    model.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(time * 8f + i) * 9f - b.Flash * 20f);
                    break;
                case BladeSkin.Ghost:
                {
                    float breathe = Mathf.Sin(time * 5f + i * 1.7f) * 0.08f;
                    model.localScale = Vector3.one * (1f + breathe);
                    model.localPosition = Vector3.up * Mathf.Sin(time * 3.3f + i) * 0.15f;
                    break;
                }
                case BladeSkin.Squeegee:
                    // A per-frame chance of dt * 4 averages about four drips a second at any frame
                    // rate.
                    if (Random.value < dt * 4f)
                        Fx.Burst(FxKind.Debris, b.Root.position + Vector3.down * 0.15f, NightJanitorKit.Water,
                            1, 1f, 0.05f, 0.3f, 0.1f);
                    break;
                case BladeSkin.SpectralHook:
                    if (Random.value < dt * 5f)
                        Fx.Burst(FxKind.Spark, b.Root.position, RepoManKit.Spectral, 1, 0.6f, 0.1f, 0.35f, 0.1f);
                    break;
                case BladeSkin.Chainsaw:
                    if (Random.value < dt * 3f)
                        Fx.Burst(FxKind.Puff, model.TransformPoint(ChainsawChain.Muffler), Exhaust, 1, 0.5f,
                            0.1f + 0.05f * Random.value, 0.6f, 0.02f);
                    break;
            }
        }

        /// <summary>
        /// Builds a skin's model under `t`. The variant picks among looks: junk kind, cleaver or
        /// fork, balloon colour, pom-pom stripe phase, and chain offset. Its absolute value is
        /// taken first, so negative indexes work with the modulo checks. `prongs` only affects the
        /// Ghost skin, and skins with no case here build nothing.
        /// </summary>
        public static void BuildSkinModel(Transform t, BladeSkin skin, int variant, int prongs = 3)
        {
            variant = Mathf.Abs(variant);
            switch (skin)
            {
                case BladeSkin.Chainsaw:
                {
                    Transform saw = ModelKit.Pivot(t, "Saw");
                    ModelKit.Part(saw, PrimitiveType.Cube, SawOrange, new Vector3(0f, 0f, -0.28f), new Vector3(0.42f, 0.3f, 0.56f), default, false, "Housing");
                    ModelKit.Part(saw, PrimitiveType.Cube, SawOrange, new Vector3(-0.23f, 0f, -0.3f), new Vector3(0.08f, 0.24f, 0.44f), default, false, "Top Cover");
                    ModelKit.Part(saw, PrimitiveType.Cube, Rubber, new Vector3(0.2f, 0f, -0.27f), new Vector3(0.1f, 0.28f, 0.5f), default, false, "Crankcase");
                    ModelKit.Part(saw, PrimitiveType.Cube, SawDecal, new Vector3(-0.03f, 0.152f, -0.32f), new Vector3(0.13f, 0.01f, 0.3f), default, false, "Decal");
                    ModelKit.Part(saw, PrimitiveType.Cube, Rubber, new Vector3(-0.03f, 0.156f, -0.32f), new Vector3(0.035f, 0.01f, 0.2f), default, false, "Lettering");
                    ModelKit.Part(saw, PrimitiveType.Cube, SawGraphite, new Vector3(0.06f, 0.1f, -0.03f), new Vector3(0.3f, 0.1f, 0.32f), default, false, "Clutch Cover");
                    for (int i = 0; i < 2; i++)
                        ModelKit.Part(saw, PrimitiveType.Cylinder, SawMuffler, new Vector3(0.06f, 0.155f, -0.06f + 0.11f * i), new Vector3(0.05f, 0.01f, 0.05f), default, false, "Bar Nut");

                    // The bar is centred at z 0.435 with length 0.97, so it spans about -0.05 to
                    // 0.92, where the nose cylinders sit.
                    float barZ = 0.435f;
                    float barLength = 0.97f;
                    ModelKit.Part(saw, PrimitiveType.Cube, ChainDark, new Vector3(0.05f, 0.03f, barZ), new Vector3(0.205f, 0.024f, barLength), default, false, "Chain");
                    ModelKit.Part(saw, PrimitiveType.Cylinder, ChainDark, new Vector3(0.05f, 0.03f, 0.92f), new Vector3(0.205f, 0.012f, 0.205f), default, false, "Chain Nose");
                    ModelKit.Part(saw, PrimitiveType.Cube, BarSteel, new Vector3(0.05f, 0.03f, barZ), new Vector3(0.17f, 0.03f, barLength), default, false, "Bar");
                    ModelKit.Part(saw, PrimitiveType.Cylinder, BarSteel, new Vector3(0.05f, 0.03f, 0.92f), new Vector3(0.17f, 0.015f, 0.17f), default, false, "Bar Nose");
                    ModelKit.Part(saw, PrimitiveType.Cube, SawOrange, new Vector3(0.05f, 0.047f, 0.36f), new Vector3(0.06f, 0.004f, 0.32f), default, false, "Bar Print");

                    // The cutter teeth are made at the origin and handed to the ChainsawChain
                    // component added below.
                    var cutters = new Transform[24];
                    for (int i = 0; i < cutters.Length; i++)
                        cutters[i] = ModelKit.Part(saw, PrimitiveType.Cube, ChainTooth, Vector3.zero, new Vector3(0.04f, 0.04f, 0.055f), default, false, "Cutter");

                    Bar(saw, new Vector3(-0.14f, 0f, -0.55f), new Vector3(-0.14f, 0f, -0.87f), 0.08f, Rubber, "Rear Handle");
                    Bar(saw, new Vector3(-0.14f, 0f, -0.87f), new Vector3(0.15f, 0f, -0.83f), 0.07f, Rubber, "Rear Handle");
                    Bar(saw, new Vector3(0.15f, 0f, -0.83f), new Vector3(0.17f, 0f, -0.55f), 0.07f, Rubber, "Rear Handle");
                    ModelKit.Part(saw, PrimitiveType.Cube, SawGraphite, new Vector3(-0.08f, 0f, -0.66f), new Vector3(0.06f, 0.05f, 0.1f), default, false, "Trigger");
                    Bar(saw, new Vector3(-0.34f, 0.16f, -0.06f), new Vector3(-0.34f, -0.16f, -0.06f), 0.06f, Rubber, "Front Handle");
                    Bar(saw, new Vector3(-0.34f, 0.16f, -0.06f), new Vector3(-0.14f, 0.16f, -0.06f), 0.06f, Rubber, "Front Handle");
                    Bar(saw, new Vector3(-0.34f, -0.16f, -0.06f), new Vector3(0.2f, -0.17f, -0.06f), 0.06f, Rubber, "Front Handle");
                    ModelKit.Part(saw, PrimitiveType.Cube, Rubber, new Vector3(-0.31f, 0f, 0.03f), new Vector3(0.18f, 0.3f, 0.03f), new Vector3(0f, 15f, 0f), false, "Hand Guard");
                    ModelKit.Part(saw, PrimitiveType.Cube, SawMuffler, new Vector3(-0.15f, 0.06f, 0.03f), new Vector3(0.08f, 0.14f, 0.06f), default, false, "Muffler");
                    ModelKit.Part(saw, PrimitiveType.Cube, Rubber, new Vector3(-0.25f, -0.08f, -0.44f), new Vector3(0.05f, 0.06f, 0.14f), default, false, "Starter Grip");

                    ChainsawChain chain = t.gameObject.AddComponent<ChainsawChain>();
                    chain.Saw = saw;
                    chain.Cutters = cutters;
                    // Each variant passes a different offset, so neighbouring saws start their
                    // chains out of step.
                    chain.Place(variant * 0.37f);
                    return;
                }
                case BladeSkin.Squeegee:
                    ModelKit.Part(t, PrimitiveType.Cube, NightJanitorKit.Yellow, new Vector3(0f, 0.03f, 0f), new Vector3(0.2f, 0.18f, 1.5f), default, false, "Head");
                    ModelKit.Part(t, PrimitiveType.Cube, Rubber, new Vector3(0.13f, -0.08f, 0f), new Vector3(0.07f, 0.16f, 1.56f), default, false, "Rubber");
                    ModelKit.Part(t, PrimitiveType.Cube, NightJanitorKit.Water, new Vector3(0.18f, -0.15f, 0f), new Vector3(0.04f, 0.03f, 1.5f), default, true, "Wet Edge");
                    Bar(t, new Vector3(-0.05f, 0.1f, 0f), new Vector3(-0.7f, 0.72f, 0f), 0.08f, Alu, "Handle");
                    Bar(t, new Vector3(-0.7f, 0.72f, 0f), new Vector3(-0.9f, 0.9f, 0f), 0.13f, GripBlue, "Grip");
                    return;
                case BladeSkin.Mandible:
                    MandibleSkin.Build(t);
                    return;
                case BladeSkin.Hook:
                case BladeSkin.SpectralHook:
                {
                    bool spectral = skin == BladeSkin.SpectralHook;
                    Color metal = spectral ? RepoManKit.Spectral : HookSilver;
                    Color wrap = spectral ? RepoManKit.Gold : Whipping;
                    ModelKit.MeshPart(t, ModelKit.Torus, metal, new Vector3(-0.82f, 0f, 0f), new Vector3(0.26f, 0.5f, 0.26f), default, spectral, "Eye");
                    Bar(t, new Vector3(-0.7f, 0f, 0f), new Vector3(0.2f, 0f, 0f), 0.08f, metal, "Shank", spectral);
                    ModelKit.Part(t, PrimitiveType.Cylinder, wrap, new Vector3(-0.45f, 0f, 0f), new Vector3(0.13f, 0.14f, 0.13f), new Vector3(0f, 0f, 90f), false, "Whipping");
                    // The bend is a half circle of radius 0.26 around bendCenter. It starts at
                    // (0.2, 0, 0), the end of the shank, and is walked in five 36 degree steps to
                    // (0.2, 0, 0.52).
                    Vector3 bendCenter = new Vector3(0.2f, 0f, 0.26f);
                    Vector3 last = bendCenter + new Vector3(0f, 0f, -0.26f);
                    for (int n = 1; n <= 5; n++)
                    {
                        float a = Mathf.Lerp(-90f, 90f, n / 5f) * Mathf.Deg2Rad;
                        Vector3 p = bendCenter + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.26f;
                        Bar(t, last, p, 0.075f, metal, "Bend", spectral);
                        last = p;
                    }
                    Bar(t, last, new Vector3(-0.1f, 0f, 0.46f), 0.065f, metal, "Point", spectral);
                    Bar(t, new Vector3(-0.1f, 0f, 0.46f), new Vector3(-0.26f, 0f, 0.42f), 0.04f, metal, "Tip", spectral);
                    Bar(t, new Vector3(-0.1f, 0f, 0.46f), new Vector3(-0.01f, 0f, 0.33f), 0.05f, metal, "Barb", spectral);
                    return;
                }
                case BladeSkin.Scrap:
                    // Five junk kinds, where 4 falls through to the toaster in BuildJunk.
                    BuildJunk(t, variant % 5);
                    ModelKit.Part(t, PrimitiveType.Sphere, TrashWizardKit.MagicGreen, new Vector3(0.22f, 0.25f, 0.18f), Vector3.one * 0.14f, default, true, "Hex Glint");
                    return;
                case BladeSkin.Cleaver:
                    // Even variants build a cleaver and odd variants a fork.
                    if (variant % 2 == 0)
                    {
                        ModelKit.Part(t, PrimitiveType.Cube, KnifeSteel, new Vector3(0.25f, 0f, 0.05f), new Vector3(0.95f, 0.05f, 0.62f), default, false, "Blade");
                        ModelKit.Part(t, PrimitiveType.Cube, Color.white, new Vector3(0.25f, 0f, 0.37f), new Vector3(0.95f, 0.04f, 0.06f), default, true, "Edge");
                        ModelKit.Part(t, PrimitiveType.Cube, ModelKit.Dim(KnifeSteel, 0.6f), new Vector3(0.25f, 0f, -0.27f), new Vector3(0.95f, 0.08f, 0.06f), default, false, "Spine");
                        ModelKit.Part(t, PrimitiveType.Cylinder, Rubber, new Vector3(0.6f, 0f, -0.12f), new Vector3(0.12f, 0.035f, 0.12f), default, false, "Hole");
                        ModelKit.Part(t, PrimitiveType.Cube, LunchLadyKit.Slop, new Vector3(0.05f, 0.03f, 0.12f), new Vector3(0.3f, 0.02f, 0.25f), default, false, "Stain");
                        ModelKit.Part(t, PrimitiveType.Cube, Handle, new Vector3(-0.52f, 0f, -0.12f), new Vector3(0.62f, 0.14f, 0.16f), default, false, "Handle");
                        for (int q = 0; q < 2; q++)
                            ModelKit.Part(t, PrimitiveType.Cylinder, KnifeSteel, new Vector3(-0.38f - 0.26f * q, 0f, -0.12f), new Vector3(0.06f, 0.08f, 0.06f), default, false, "Rivet");
                        return;
                    }
                    Bar(t, new Vector3(-0.85f, 0f, 0f), new Vector3(-0.28f, 0f, 0f), 0.15f, Handle, "Handle");
                    Bar(t, new Vector3(-0.28f, 0f, 0f), new Vector3(-0.15f, 0f, 0f), 0.12f, KnifeSteel, "Bolster");
                    Bar(t, new Vector3(-0.15f, 0f, 0f), new Vector3(0.25f, 0f, 0f), 0.07f, KnifeSteel, "Shaft");
                    Bar(t, new Vector3(0.25f, 0f, -0.11f), new Vector3(0.25f, 0f, 0.11f), 0.07f, KnifeSteel, "Cross");
                    Bar(t, new Vector3(0.25f, 0f, -0.1f), new Vector3(0.95f, 0f, -0.1f), 0.05f, KnifeSteel, "Tine");
                    Bar(t, new Vector3(0.25f, 0f, 0.1f), new Vector3(0.95f, 0f, 0.1f), 0.05f, KnifeSteel, "Tine");
                    ModelKit.Part(t, PrimitiveType.Sphere, Meat, new Vector3(0.62f, 0.02f, 0.1f), Vector3.one * 0.16f, default, false, "Meatball");
                    return;
                case BladeSkin.Pin:
                {
                    Color[] balloons = BirthdayClownKit.BalloonColors;
                    ModelKit.Part(t, PrimitiveType.Sphere, balloons[variant % balloons.Length], new Vector3(0f, 0f, -0.55f), Vector3.one * 0.44f, default, false, "Pearl");
                    ModelKit.Part(t, PrimitiveType.Sphere, Color.white, new Vector3(0.08f, 0.13f, -0.63f), Vector3.one * 0.1f, default, true, "Shine");
                    Bar(t, new Vector3(0f, 0f, -0.4f), new Vector3(0f, 0f, 0.85f), 0.06f, HookSilver, "Shaft");
                    ModelKit.MeshPart(t, Shapes.Cone, HookSilver, new Vector3(0f, 0f, 0.85f), new Vector3(0.06f, 0.28f, 0.06f), new Vector3(90f, 0f, 0f), false, "Point");
                    return;
                }
                case BladeSkin.Sign:
                    ModelKit.Part(t, PrimitiveType.Cylinder, Alu, new Vector3(0f, -0.5f, 0f), new Vector3(0.08f, 0.4f, 0.08f), default, false, "Post");
                    TrafficSign.Build(ModelKit.Pivot(t, "Paddle", new Vector3(0f, 0.22f, 0f)), 1.05f);
                    return;
                case BladeSkin.Ghost:
                {
                    var ghost = new GameObject("Ghost");
                    ghost.transform.SetParent(t, false);
                    ghost.AddComponent<MeshFilter>().sharedMesh = BladeShapes.Prongs(prongs);
                    MeshRenderer body = ghost.AddComponent<MeshRenderer>();
                    body.sharedMaterials = new[] { Prims.UnlitMat(GhostBody), Prims.UnlitMat(GhostEdge) };
                    body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    Renderer wisp = ModelKit.Part(t, PrimitiveType.Sphere, GhostEdge, Vector3.zero, Vector3.one * 0.3f, default, false, "Wisp").GetComponent<Renderer>();
                    wisp.sharedMaterial = Prims.UnlitMat(GhostEdge);
                    wisp.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    GhostBladeLook.Dress(t);
                    return;
                }
                case BladeSkin.Stinger:
                    WaspSkin.Build(t);
                    return;
                case BladeSkin.Reel:
                    ModelKit.Part(t, PrimitiveType.Cylinder, ReelDark, Vector3.zero, new Vector3(1.15f, 0.04f, 1.15f), default, false, "Flange");
                    ModelKit.MeshPart(t, ModelKit.Torus, ReelMid, Vector3.zero, new Vector3(1.18f, 0.6f, 1.18f), default, false, "Rim");
                    ModelKit.Part(t, PrimitiveType.Cylinder, FilmAmber, Vector3.zero, new Vector3(0.6f, 0.06f, 0.6f), default, false, "Film");
                    for (int u = 0; u < 5; u++)
                    {
                        float a = u * 72f * Mathf.Deg2Rad;
                        ModelKit.Part(t, PrimitiveType.Cylinder, ReelHole, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.42f, new Vector3(0.2f, 0.05f, 0.2f), default, false, "Sprocket");
                    }
                    ModelKit.Part(t, PrimitiveType.Cylinder, HookSilver, Vector3.zero, new Vector3(0.22f, 0.08f, 0.22f), default, false, "Hub");
                    ModelKit.Part(t, PrimitiveType.Cylinder, ReelDark, Vector3.zero, new Vector3(0.08f, 0.09f, 0.08f), default, false, "Spindle");
                    return;
                case BladeSkin.Bone:
                    BoneSawSkin.Build(t);
                    return;
                case BladeSkin.PomPom:
                    ModelKit.Part(t, PrimitiveType.Sphere, MascotKit.Fur, Vector3.zero, Vector3.one * 0.5f, default, false, "Core");
                    for (int w = 0; w < 12; w++)
                    {
                        // Spreads 12 puffs over a sphere: heights step evenly from 11/12 down to
                        // -11/12, and each puff turns by the golden angle of about 2.4 radians, so
                        // the puffs do not line up.
                        float y = 1f - 2f * (w + 0.5f) / 12f;
                        float ring = Mathf.Sqrt(1f - y * y);
                        float a = w * 2.39996f;
                        Vector3 at = new Vector3(Mathf.Cos(a) * ring, y * 0.8f, Mathf.Sin(a) * ring) * 0.34f;
                        // Alternating colours, shifted by the variant, so neighbouring pom-poms
                        // swap stripes.
                        ModelKit.Part(t, PrimitiveType.Sphere, (w + variant) % 2 == 0 ? MascotKit.Fur : TeamGold, at, Vector3.one * 0.36f, default, false, "Puff");
                    }
                    Bar(t, new Vector3(-0.2f, -0.1f, 0f), new Vector3(-0.55f, -0.28f, 0f), 0.09f, Color.white, "Handle");
                    return;
                case BladeSkin.Claw:
                    ModelKit.Part(t, PrimitiveType.Sphere, MascotKit.Creature, new Vector3(-0.3f, 0f, 0f), new Vector3(0.46f, 0.32f, 0.58f), default, false, "Knuckle");
                    // Three talons, fanned a little wider toward their tips through the growing z
                    // factor.
                    for (int k = -1; k <= 1; k++)
                    {
                        float z = 0.22f * k;
                        Bar(t, new Vector3(-0.15f, 0f, z), new Vector3(0.25f, 0.06f, z * 1.2f), 0.11f, Talon, "Talon");
                        Bar(t, new Vector3(0.25f, 0.06f, z * 1.2f), new Vector3(0.55f, -0.02f, z * 1.3f), 0.08f, Talon, "Talon");
                        Bar(t, new Vector3(0.55f, -0.02f, z * 1.3f), new Vector3(0.72f, -0.15f, z * 1.35f), 0.05f, TalonTip, "Tip");
                    }
                    return;
                case BladeSkin.Grenade:
                    BuildFragGrenade(t);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Kinds 0 to 3 build a can, tyre, boot and hubcap. Any other value builds the toaster.
        /// </summary>
        private static void BuildJunk(Transform t, int kind)
        {
            switch (kind)
            {
                case 0:
                    ModelKit.Part(t, PrimitiveType.Cylinder, Chrome, Vector3.zero, new Vector3(0.55f, 0.4f, 0.55f), new Vector3(0f, 0f, 75f), false, "Tin Can");
                    ModelKit.Part(t, PrimitiveType.Cylinder, CanRed, Vector3.zero, new Vector3(0.57f, 0.22f, 0.57f), new Vector3(0f, 0f, 75f), false, "Label");
                    return;
                case 1:
                    ModelKit.MeshPart(t, ModelKit.Torus, TyreBlack, Vector3.zero, new Vector3(1.15f, 2.4f, 1.15f), default, false, "Tyre");
                    ModelKit.Part(t, PrimitiveType.Cylinder, Chrome, Vector3.zero, new Vector3(0.48f, 0.06f, 0.48f), default, false, "Rim");
                    return;
                case 2:
                    ModelKit.Part(t, PrimitiveType.Cube, BootBrown, new Vector3(-0.1f, 0.15f, 0f), new Vector3(0.3f, 0.6f, 0.34f), default, false, "Leg");
                    ModelKit.Part(t, PrimitiveType.Cube, BootBrown, new Vector3(0.12f, -0.12f, 0f), new Vector3(0.62f, 0.24f, 0.34f), default, false, "Toe");
                    ModelKit.Part(t, PrimitiveType.Cube, Rubber, new Vector3(0.04f, -0.27f, 0f), new Vector3(0.78f, 0.07f, 0.36f), default, false, "Sole");
                    return;
                case 3:
                    ModelKit.Part(t, PrimitiveType.Cylinder, Chrome, Vector3.zero, new Vector3(1f, 0.035f, 1f), default, false, "Hubcap");
                    ModelKit.Part(t, PrimitiveType.Cylinder, ReelDark, new Vector3(0f, 0.02f, 0f), new Vector3(0.28f, 0.05f, 0.28f), default, false, "Centre");
                    for (int s = 0; s < 5; s++)
                    {
                        float a = s * 72f * Mathf.Deg2Rad;
                        Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        Bar(t, dir * 0.15f + Vector3.up * 0.03f, dir * 0.46f + Vector3.up * 0.03f, 0.06f, Color.white, "Spoke");
                    }
                    return;
                default:
                    ModelKit.Part(t, PrimitiveType.Cube, Chrome, Vector3.zero, new Vector3(0.75f, 0.5f, 0.45f), default, false, "Toaster");
                    for (int side = -1; side <= 1; side += 2)
                        ModelKit.Part(t, PrimitiveType.Cube, Rubber, new Vector3(0f, 0.25f, 0.1f * side), new Vector3(0.5f, 0.02f, 0.08f), default, false, "Slot");
                    ModelKit.Part(t, PrimitiveType.Cube, Toast, new Vector3(0f, 0.32f, 0.1f), new Vector3(0.4f, 0.18f, 0.06f), default, false, "Toast");
                    ModelKit.Part(t, PrimitiveType.Cube, Rubber, new Vector3(0.4f, 0.05f, 0f), new Vector3(0.08f, 0.12f, 0.1f), default, false, "Lever");
                    return;
            }
        }

        // A box stretched from a to b.
        private static Transform Bar(Transform t, Vector3 a, Vector3 b, float thick, Color c, string name, bool glow = false)
        {
            // A cube centred between the ends, with its z scale set to the length and its z axis
            // turned along a to b.
            Vector3 d = b - a;
            Transform bar = ModelKit.Part(t, PrimitiveType.Cube, c, (a + b) * 0.5f,
                new Vector3(thick, thick, d.magnitude), default, glow, name);
            if (d.sqrMagnitude > 1e-6f)
                bar.localRotation = Quaternion.LookRotation(d,
                    Mathf.Abs(d.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
            return bar;
        }

        public override Element Element => Element.Steel;
        protected override float BaseCooldown => 0f;

        /// <summary>
        /// One extra blade every second level: levels 1 and 2 give 2, levels 3 and 4 give 3, level
        /// 5 gives 4. Extra projectiles and steel mods are added, and the total is at least 1.
        /// </summary>
        private int Count =>
            Mathf.Max(1, 2 + (Level - 1) / 2 + ExtraProjectiles + WeaponMods.Count(Element.Steel));

        /// <summary>
        /// A positive shared halo radius overrides the weapon's own radius, which is 3 units scaled
        /// by area and mods.
        /// </summary>
        private float Radius =>
            SharedPairs.HaloRadius > 0f
                ? SharedPairs.HaloRadius
                : 3f * AreaMultiplier * WeaponMods.Radius(Element.Steel);

        /// <summary>
        /// 8 damage at level 1 and 3 more per level, so 17 at level 4, before the steel damage mod.
        /// </summary>
        private float Damage => (8f + 3f * (Level - 1)) * WeaponMods.Damage(Element.Steel);

        /// <summary>
        /// These materials are created with `new Material` in Awake and belong to this instance, so
        /// they are destroyed here with it.
        /// </summary>
        private void OnDestroy()
        {
            // Each weapon owns its own materials.
            foreach (Material m in new[] { bodyMat, edgeMat, hubMat, coreMat, beamMat, haloMat })
                if (m != null) Destroy(m);
        }

        /// <summary>
        /// Per-enemy time of the next allowed slice. Update clears it wholesale once it passes 1000
        /// entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Enemy, float> nextHitTime =
            new System.Collections.Generic.Dictionary<Enemy, float>();

        /// <summary>
        /// Clears `into` and adds the root of each standing blade.
        /// </summary>
        public void GetBladeRoots(System.Collections.Generic.List<UnityEngine.Transform> into)
        {
            into.Clear();
            foreach (Blade b in blades) if (b.Respawn <= 0f) into.Add(b.Root);
        }

        // Flashes the index'th standing blade.
        public void Jab(int readyIndex)
        {
            foreach (Blade b in blades)
            {
                if (b.Respawn > 0f) continue;
                // Counts only standing blades. An index past the last standing blade flashes
                // nothing.
                if (readyIndex-- == 0) { b.Flash = 1f; return; }
            }
        }

        // The ring's centre: the owner, unless SetCenter was called this frame or the last.
        public UnityEngine.Vector3 Center =>
            UnityEngine.Time.frameCount - centerFrame > 1 ? Owner.position : centerOverride;

        /// <summary>
        /// The override lasts for this frame and the next, so it has to be set every frame to keep
        /// the ring away from the owner.
        /// </summary>
        public void SetCenter(Vector3 at)
        {
            centerOverride = at;
            centerFrame = Time.frameCount;
        }

        /// <summary>
        /// Clears `into` and adds the world position of each standing blade.
        /// </summary>
        public void GetBladePositions(System.Collections.Generic.List<UnityEngine.Vector3> into)
        {
            into.Clear();
            foreach (Blade b in blades) if (b.Respawn <= 0f) into.Add(b.Root.position);
        }

        /// <summary>
        /// Raised after each detonation with its position and the damage it dealt.
        /// </summary>
        public event System.Action<UnityEngine.Vector3, float> Detonated;

        // Takes the first standing blade off the ring for `seconds`.
        public bool TakeBlade(float seconds, out Vector3 at)
        {
            // The blade shrinks away at once, then grows back through Grow when `seconds` have
            // counted down.
            foreach (Blade b in blades)
            {
                if (b.Respawn > 0f) continue;
                at = b.Root.position;
                b.Respawn = seconds;
                return true;
            }
            at = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Detonates the blade at `index` if it exists and is standing, and returns whether it did.
        /// </summary>
        public bool DetonateBlade(int index)
        {
            if (index < 0 || index >= blades.Count || blades[index].Respawn > 0f) return false;
            Detonate(blades[index]);
            return true;
        }

        /// <summary>
        /// Damages every live enemy within FragRadius, scaled by area, for Damage * FragScale,
        /// which is 12 at level 1. It then takes the blade off the ring for FragRespawn seconds.
        /// </summary>
        private void Detonate(Blade b)
        {
            UnityEngine.Vector3 at = b.Root.position;
            float reach = FragRadius * AreaMultiplier;
            float damage = Damage * FragScale;
            // Setting Respawn takes the blade off the ring, so Update's slice pass skips it until
            // it grows back.
            b.Respawn = FragRespawn;

            // Uses a rented list instead of the shared buffer, because Slice calls this while it
            // is still enumerating that buffer.
            System.Collections.Generic.List<Enemy> buf = AreaHits.Rent();
            EnemyRegistry.Query(at, reach, buf, true);
            foreach (Enemy e in buf)
                if (e.IsAlive) DealDamage(e, damage, Weapon.Flat(e.Position - at) * 6f);
            AreaHits.Return(buf);

            Fx.Burst(FxKind.Spark, at, new Color(1f, 0.6f, 0.2f), 14, 6f, 0.25f, 0.3f, 0.2f);
            Fx.Ring(at, new Color(1f, 0.5f, 0.15f), reach, 18, 0.3f);
            Sfx.Play(SfxId.Thwack, 0.25f, 0.6f, 0.06f);
            Detonated?.Invoke(at, damage);
        }

        // The first standing blade within `within` of a point, as a ring index; -1 when none.
        public int IndexNear(Vector3 p, float within)
        {
            for (int i = 0; i < blades.Count; i++)
            {
                if (blades[i].Respawn > 0f) continue;
                // Strict comparison, so a blade exactly `within` away does not count.
                if ((blades[i].Root.position - p).sqrMagnitude < within * within) return i;
            }
            return -1;
        }

        // One hit on everything within the ring's reach of `origin`.
        public override bool FireFrom(Vector3 origin, float scale)
        {
            // Reach is the ring radius plus one blade's reach, for example 3 + 0.6 = 3.6 at area
            // 1.
            float reach = Radius + 0.6f * AreaMultiplier;
            List<Enemy> hits = AreaHits.Rent();
            EnemyRegistry.Query(origin, reach, hits, true);
            int n = 0;
            foreach (Enemy e in hits)
            {
                if (!e.IsAlive) continue;
                DealDamage(e, Damage * scale, Weapon.Flat(e.Position - origin) * 5f);
                n++;
            }
            AreaHits.Return(hits);
            // The ring effect is drawn 0.6 below the origin. The return value reports whether any
            // live enemy was hit.
            Fx.Ring(origin + Vector3.down * 0.6f, look.Edge, reach, 28, 0.3f);
            return n > 0;
        }

        /// <summary>
        /// Spinner speed: 540 degrees per second at level 1 and 70 more per level.
        /// </summary>
        private float SpinPerSecond => 540f + 70f * (Level - 1);

        public override bool UsesProjectileSpeed => true;

        public override string NextLevelDescription
        {
            get
            {
                // Matches Count: reaching an odd level adds a blade, and reaching an even level
                // only raises damage and spin.
                if ((Level + 1) % 2 != 1)
                    return "+3 damage, faster spin";
                return "+1 blade, +3 damage";
            }
        }

        public float CurrentDamage => Damage;
        public float CurrentRadius => Radius;
        public int BladeCount => blades.Count;
        public float BladeReach => 0.6f * AreaMultiplier;

        /// <summary>
        /// Ring speed: 160 degrees per second at level 1, one turn every 2.25 s, plus 15 per level,
        /// scaled by projectile speed and steel mods.
        /// </summary>
        private float DegreesPerSecond =>
            (160f + 15f * (Level - 1)) * Stats.Get(StatType.ProjectileSpeed) * WeaponMods.Speed(Element.Steel);

        /// <summary>
        /// The pivot and materials must exist before MakeBlade runs in Update. Seeding lastCenter
        /// keeps the first frame from counting as a jump.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            pivot = new GameObject("OrbitPivot").transform;
            pivot.SetParent(transform, false);
            bodyMat = Lit("Blade Body", 0.7f, 0.3f, false);
            edgeMat = Lit("Blade Edge", 0.9f, 0.2f, true);
            hubMat = Lit("Blade Hub", 0.5f, 0.4f, false);
            coreMat = Lit("Blade Core", 0.3f, 0f, true);
            beamMat = Unlit("Blade Trail", BladeShapes.Beam);
            haloMat = Unlit("Blade Halo", Shapes.SoftDot);
            lastCenter = Owner.position;
        }

        /// <summary>
        /// Does nothing while the game is not playing. Otherwise it follows the fixed order in
        /// which later steps read what earlier ones set.
        /// </summary>
        protected override void Update()
        {
            if (!Weapon.IsPlaying) return;
            float dt = Time.deltaTime;

            // Levels above the table keep its last look.
            int show = Mathf.Clamp(Level, 1, Looks.Length);
            if (show != shownLevel) ApplyLook(show);

            // New blades start at a provisional slot and ease to their exact place. Surplus blades
            // are destroyed from the end of the list.
            int want = Count;
            while (blades.Count < want) blades.Add(MakeBlade(360f * blades.Count / want));
            while (blades.Count > want)
            {
                Destroy(blades[blades.Count - 1].Root.gameObject);
                blades.RemoveAt(blades.Count - 1);
            }

            Vector3 center = Center;
            bool silenced = WeaponMods.IsSilenced(Element.Steel);
            bool frozen = Frozen;

            // A ring that jumps must not draw trails across the break.
            bool jumped = (center - lastCenter).sqrMagnitude > 25f;
            if (jumped)
                foreach (Blade c in blades) { c.Trail.Clear(); c.CoreTrail.Clear(); }
            lastCenter = center;

            // A skin change rebuilds the trail gradients and re-dresses every blade before the
            // blades are placed.
            if ((Explosive ? BladeSkin.Grenade : SkinOverride) != gradientSkin)
            {
                BuildGradients();
                foreach (Blade c in blades) Dress(c);
            }

            // A frozen ring stops turning and does not count toward a full turn.
            float step = frozen ? 0f : DegreesPerSecond * dt;
            angle = Mathf.Repeat(angle + step, 360f);
            turned += step;
            bool fullTurn = turned >= 360f;
            if (fullTurn) turned -= 360f;

            if (!frozen)
                spin = Mathf.Repeat(spin + SpinPerSecond * dt, 360f);
            pivot.SetPositionAndRotation(center, Quaternion.Euler(0f, angle, 0f));

            levelFlash = Mathf.MoveTowards(levelFlash, 0f, dt * 1.5f);
            // From look 5 onward the glow pulses by plus or minus 15%.
            float pulse = show >= 5 ? Mathf.Sin(Time.time * 7f) * 0.15f : 0f;
            float glow = look.Glow * (1f + pulse) + levelFlash * 3f;
            Tint(edgeMat, look.Edge, look.Edge * glow);
            Tint(coreMat, look.Edge, look.Edge * (glow * 0.9f + 0.3f));
            if (look.Halo > 0f) haloMat.color = WithAlpha(look.TrailHead,
                look.Halo * (1f + pulse) + levelFlash * 0.4f);

            float area = AreaMultiplier;
            float radius = Radius;
            float reach = BladeRadius * area;
            // Gives the same easing per second at any frame rate. At 60 fps it moves each slot
            // about 15% of the way per frame.
            float t = 1f - Mathf.Exp(-10f * dt);   // re-slotting, frame-rate independent

            // Ground height under the centre, or FeetDrop below it when the cast finds nothing
            // within GroundProbe.
            float groundY = Physics.Raycast(center, Vector3.down, out RaycastHit ground,
                GroundProbe, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? ground.point.y : center.y - FeetDrop;
            // The drape covers the whole ring plus a blade's reach and a small margin.
            drape.Update(center, groundY, groundY, radius + reach + 0.25f);
            float r = jumped ? 1f : 1f - Mathf.Exp(-20f * dt);
            hitFx = 0;

            for (int i = 0; i < blades.Count; i++)
            {
                Blade cur = blades[i];
                cur.Slot = Mathf.LerpAngle(cur.Slot, 360f * i / blades.Count, t);

                // Down blades count down and stay at zero size. Silenced blades shrink to 0.1
                // unless frozen, and others grow to full at 3.5 per second.
                if (cur.Respawn > 0f) { cur.Respawn -= dt; cur.Grow = 0f; }
                else cur.Grow = Mathf.MoveTowards(cur.Grow, silenced && !frozen ? 0.1f : 1f, dt * 3.5f);
                cur.Flash = Mathf.MoveTowards(cur.Flash, 0f, dt * 6f);

                Quaternion heading = Quaternion.Euler(0f, cur.Slot, 0f);
                // A frozen blade holds still - no wobble
                float sway = frozen ? 0f : Mathf.Sin(Time.time * 2.3f + i * 1.9f) * 6f;
                // EaseOutBack overshoots slightly, so a returning blade swells past full size
                // before settling. Level flashes and hits add up to 20% and 10%.
                float grow = reach * EaseOutBack(cur.Grow) * (1f + 0.2f * levelFlash + 0.1f * cur.Flash);

                // The blade's world point on the ring, where the pivot's rotation adds `angle` to
                // the slot. The drape is sampled there.
                Vector3 ahead = center + Quaternion.Euler(0f, angle + cur.Slot, 0f)
                    * Vector3.forward * radius;
                cur.Lift = Mathf.Lerp(cur.Lift,
                    Mathf.Max(-MaxDrop, drape.Offset(ahead.x, ahead.z)), r);

                cur.Root.localPosition = heading * Vector3.forward * radius
                    + Vector3.up * cur.Lift;
                cur.Root.localRotation = heading * Quaternion.Euler(-(Bank + sway), 0f, 0f);
                cur.Body.localScale = Vector3.one * grow;
                BladeSkin ath = Explosive ? BladeSkin.Grenade : SkinOverride;
                // Skin models are built lazily here, the first time a blade needs a skin.
                if (cur.Skin != ath) Reskin(cur, ath, i);
                // Per-blade 37 degree offsets keep spinners out of step. Skins with zero SpinScale
                // hold still.
                cur.Spinner.localRotation = Quaternion.Euler(0f, (spin + i * 37f) * SpinScale(ath), 0f);
                AnimateSkin(cur, i, grow, dt);
                cur.Core.localScale = Vector3.one * (CoreSize * (1f + 0.6f * cur.Flash + 0.3f * levelFlash));
                cur.Halo.localScale = Vector3.one * (HaloSize * grow);
                cur.Trail.widthMultiplier = look.TrailWidth * grow * 2f;
                cur.CoreTrail.widthMultiplier = look.TrailWidth * grow * 0.5f;

                // Blades that are down, silenced or frozen are still placed and animated but
                // neither shed sparks nor slice.
                if (cur.Respawn > 0f || silenced || frozen) continue;
                Shed(cur, reach, dt);
                Slice(cur, reach);
            }

            UpdateFlights(dt);
            UpdateEcho(radius, reach, dt);
            UpdateArcs(radius, area);

            // Reported once per 360 degrees of ring rotation, with the blade positions at the end
            // of this frame.
            if (fullTurn)
            {
                bladePoints.Clear();
                foreach (Blade c in blades) bladePoints.Add(c.Root.position);
                SharedPairs.OnOrbitCycle(this, center, Damage, bladePoints);
            }

            // Clearing the table resets every per-enemy cooldown at once.
            if (nextHitTime.Count > 1000) nextHitTime.Clear();
        }
        /// <summary>
        /// Stands each halo beside its blade, offset along the camera's forward by 0.36 of
        /// AreaMultiplier and turned to the camera's rotation.
        /// </summary>
        private void LateUpdate()
        {
            if (look.Halo <= 0f || blades.Count == 0) return;
            var cam = Camera.main;
            if (cam == null) return;

            // The halo floats just in front of its own blade, facing the camera.
            var t = cam.transform;
            float width = 0.6f * AreaMultiplier * 0.6f;
            foreach (Blade c in blades)
                c.Halo.SetPositionAndRotation(c.Root.position + t.forward * width, t.rotation);
        }

        /// <summary>
        /// Hits live enemies within reach of the blade, each at most once per cooldown. An
        /// explosive ring detonates the blade instead.
        /// </summary>
        private void Slice(Blade b, float reach)
        {
            Vector3 drawn = b.Root.position;
            EnemyRegistry.Query(drawn, reach, buffer, false);

            // An explosive blade goes off on the first live enemy it touches.
            if (Explosive)
            {
                // Detonate sets Respawn, so the blade cannot go off again until it regrows.
                foreach (Enemy e in buffer)
                    if (e.IsAlive) { Detonate(b); return; }
                return;
            }

            float dmg = Damage;
            float tickRate = hitCooldownPerEnemy * WeaponMods.HitInterval(Element.Steel);
            Vector3 cutAt = Vector3.zero;
            foreach (Enemy e in buffer)
            {
                if (!e.IsAlive) continue;
                bool seen = nextHitTime.TryGetValue(e, out float ready);
                if (seen && Time.time < ready) continue;
                // If the cooldown ran out less than a frame ago, the next one counts from the old
                // ready time rather than now, so the cadence does not slip a frame per hit.
                // Example: ready 1.000, now 1.010, dt 0.016, rate 0.4 gives 1.400, not 1.410.
                nextHitTime[e] = (seen && Time.time - ready < Time.deltaTime
                    && !Weapon.FrameLockedTimers ? ready : Time.time) + tickRate;
                DealDamage(e, dmg, Weapon.Flat(e.Position - Owner.position) * 5f);
                SharedPairs.OnBladeHit(e, dmg);
                b.Flash = 1f;
                // Vector3.zero marks "not yet computed", so the cut direction is worked out once
                // per slice.
                if (cutAt == Vector3.zero) cutAt = CutDirection(drawn);
                // Only enemies that survived the hit are jolted and made to flinch.
                if (e.IsAlive) React(e, cutAt);
                CutSound(b.Skin);
                if (hitFx++ < MaxHitFxPerFrame)
                {
                    // The skin's own colour on its own hit
                    var c = SkinSpark(b.Skin, look.TrailHead);
                    Fx.Burst(FxKind.Spark, Vector3.Lerp(drawn, e.Position, 0.4f),
                        c, 3 + shownLevel, 3.5f + 0.4f * shownLevel, 0.08f + 0.012f * shownLevel, 0.22f, 0.05f);
                    SlashStreak(e, cutAt, Color.Lerp(c, Color.white, 0.45f));
                }
            }
        }

        // The jolt and flinch a cut gives, both growing with level.
        private float CutJolt => 0.26f + 0.02f * (shownLevel - 1);
        /// <summary>
        /// Flinch strength: 0.6 at level 1, plus 0.05 per level.
        /// </summary>
        private float CutFlinch => 0.6f + 0.05f * (shownLevel - 1);

        /// <summary>
        /// Sideways along the ring, plus half as much outward, so cuts sweep slightly away from the
        /// centre.
        /// </summary>
        private Vector3 CutDirection(Vector3 at)
        {
            Vector3 outward = Weapon.Flat(at - Center);
            return (Vector3.Cross(Vector3.up, outward) + outward * 0.5f).normalized;
        }

        private void React(Enemy e, Vector3 cut)
        {
            e.Jolt(cut, CutJolt);
            // Bosses are jolted but do not flinch.
            if (!e.IsBoss) e.Body.Hit(cut, CutFlinch);
        }

        /// <summary>
        /// At most one cut sound every 0.085 s. Blunt skins thwack, and sharp ones slice a little
        /// louder and higher per level.
        /// </summary>
        private void CutSound(BladeSkin skin)
        {
            if (Time.time < cutSoundAt) return;
            cutSoundAt = Time.time + 0.085f;
            if (Blunt(skin)) { Sfx.Play(SfxId.Thwack, 0.22f, 1.35f, 0.12f); return; }
            Sfx.Play(SfxId.Slice, 0.2f + 0.015f * shownLevel, 0.92f + 0.03f * shownLevel, 0.1f);
        }

        /// <summary>
        /// Skins that hit with a thwack instead of a slice sound.
        /// </summary>
        private static bool Blunt(BladeSkin s)
        {
            switch (s)
            {
                case BladeSkin.Squeegee:
                case BladeSkin.Scrap:
                case BladeSkin.Pin:
                case BladeSkin.Sign:
                case BladeSkin.Reel:
                case BladeSkin.Bone:
                case BladeSkin.PomPom:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Draws a slash of 7 sparks across the enemy's chest along the cut, tilted from high to
        /// low. Sparks are full size in the middle and 45% at the ends.
        /// </summary>
        private void SlashStreak(Enemy e, Vector3 cut, Color color)
        {
            // Half-length is at least 0.45, so small enemies still get a visible slash.
            float half = Mathf.Max(0.45f, e.Radius) * (1f + 0.06f * shownLevel);
            Vector3 chest = e.Position + Vector3.up * (e.HalfHeight * 0.2f);
            Vector3 a = chest - cut * half + Vector3.up * (half * 0.3f);
            Vector3 b = chest + cut * half - Vector3.up * (half * 0.3f);
            float size = 0.08f + 0.006f * shownLevel;
            for (int i = 0; i < 7; i++)
            {
                float u = i / 6f;
                Fx.Burst(FxKind.Spark, Vector3.Lerp(a, b, u), color, 1, 0.5f,
                    size * (1f - 0.55f * Mathf.Abs(u * 2f - 1f)), 0.13f, 0.02f);
            }
        }

        /// <summary>
        /// Sparks per second are turned into whole sparks through a carried debt. At 22 per second
        /// and 60 fps that is about 0.37 per frame, roughly one every third frame.
        /// </summary>
        private void Shed(Blade b, float reach, float dt)
        {
            if (look.Sparks <= 0f) return;
            b.SparkDebt += look.Sparks * dt;
            while (b.SparkDebt >= 1f)
            {
                b.SparkDebt -= 1f;
                // Each spark starts at a random point on a circle of blade reach, in the spinner's
                // plane.
                var at = b.Root.position
                       + b.Spinner.rotation * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                       * Vector3.forward * reach;
                if (Random.value < look.Embers)
                    Fx.Burst(FxKind.Debris, at, look.TrailTail, 1, 2f, 0.05f, 0.5f, 0.02f);
                else
                    Fx.Burst(FxKind.Spark, at, look.TrailHead, 1, 1.2f, 0.12f, 0.35f, 0.02f);
            }
        }

        // Flickering arcs between neighbouring blades.
        private void UpdateArcs(float radius, float area)
        {
            // One arc per blade, each joining blade i to the next and wrapping from the last back
            // to the first.
            int wantArcs = look.Arcs > 0f ? blades.Count : 0;
            while (arcs.Count < wantArcs) arcs.Add(MakeArc());
            // Every other frame rather than every frame
            bool reroll = (Time.frameCount & 1) == 0;
            Color hot = Color.Lerp(look.Edge, Color.white, 0.45f);
            for (int i = 0; i < arcs.Count; i++)
            {
                Arc a = arcs[i];
                if (i >= wantArcs) { a.Line.enabled = false; continue; }

                a.Toggle -= Time.deltaTime;
                if (a.Toggle <= 0f)
                {
                    a.Toggle = Random.Range(0.05f, 0.14f);
                    a.On = look.Arcs >= 1f || Random.value < look.Arcs;
                }
                a.Line.enabled = a.On;
                if (!a.On) continue;

                float slot = blades[i].Slot;
                float lo = blades[i].Lift, hi = blades[(i + 1) % blades.Count].Lift;
                // The angle from this blade to the next, wrapped into 0 to 360. A lone blade arcs
                // all the way around.
                float span = blades.Count > 1
                    ? Mathf.Repeat(blades[(i + 1) % blades.Count].Slot - slot, 360f) : 360f;
                for (int j = 0; j < ArcPoints; j++)
                {
                    // The ends are pinned to the blades.
                    if (reroll)
                        a.Jag[j] = (j == 0 || j == ArcPoints - 1)
                            ? Vector3.zero : Random.insideUnitSphere * 0.14f * area;
                    float t = j / (float)(ArcPoints - 1);
                    // Points follow the ring at its radius from slot to slot, blending the two
                    // blades' lifts. The pivot turns them into world positions for the line.
                    a.Line.SetPosition(j, pivot.TransformPoint(
                        Quaternion.Euler(0f, slot + span * t, 0f) * Vector3.forward * radius
                        + a.Jag[j] + Vector3.up * Mathf.Lerp(lo, hi, t)));
                }
                // The width flickers randomly between 0.7 and 1.3 times its base each frame.
                a.Line.widthMultiplier = (0.04f + 0.04f * look.Arcs) * area
                    * Random.Range(0.7f, 1.3f);
                a.Line.startColor = a.Line.endColor = hot;
            }
        }

        /// <summary>
        /// Loads the level's look into the materials, gradients and blades. Any change after the
        /// first also flashes, bursts sparks from each blade and rings the owner.
        /// </summary>
        private void ApplyLook(int level)
        {
            bool upgrade = shownLevel > 0;
            shownLevel = level;
            // Levels start at 1, so level 1 uses the first look.
            look = Looks[level - 1];
            Tint(bodyMat, look.Body, Color.black);
            Tint(hubMat, Color.Lerp(look.Body, Color.black, 0.6f), Color.black);
            BuildGradients();
            foreach (Blade b in blades) Dress(b);
            if (!upgrade) return;

            levelFlash = 1f;
            foreach (Blade b in blades)
                Fx.Burst(FxKind.Spark, b.Root.position, look.TrailHead, 14, 6f, 0.16f, 0.4f, 0.1f);
            Fx.Ring(Owner.position, look.Edge, Radius * 0.5f, 36, 0.35f);
        }

        /// <summary>
        /// Applies the current look to one blade's meshes, halo and trails.
        /// </summary>
        private void Dress(Blade b)
        {
            b.Prongs.sharedMesh = BladeShapes.Prongs(look.Prongs);
            // The rim shows only on the plain blade. Skins hide it.
            b.Rim.gameObject.SetActive(look.Rim && b.Skin == BladeSkin.Blade);
            if (look.Rim) b.Rim.sharedMesh = BladeShapes.Rim(look.Teeth);
            b.Halo.gameObject.SetActive(look.Halo > 0f);
            b.Trail.time = look.TrailTime;
            b.Trail.colorGradient = trailGradient;
            b.CoreTrail.emitting = look.CoreTrail > 0f;
            // The core trail is 55% as long as the main trail.
            b.CoreTrail.time = look.TrailTime * 0.55f;
            b.CoreTrail.colorGradient = coreGradient;
            if (b.GhostMesh != null) b.GhostMesh.sharedMesh = BladeShapes.Prongs(look.Prongs);
        }

        /// <summary>
        /// Switches a blade to `skin`, building its model under the spinner on first use. Glass and
        /// Grenade are built here rather than through BuildSkinModel. The plain parts are hidden
        /// under any skin.
        /// </summary>
        private void Reskin(Blade b, BladeSkin skin, int index)
        {
            b.Skin = skin;
            int slot = (int)skin;
            if (skin != BladeSkin.Blade && b.Skins[slot] == null)
            {
                Transform model = b.Skins[slot] = ModelKit.Pivot(b.Spinner, skin.ToString());
                if (skin == BladeSkin.Grenade)
                {
                    BuildFragGrenade(model);
                }
                else if (skin == BladeSkin.Glass)
                {
                    Color glass = Random.value < 0.5f ? GlassGreen : GlassBrown;
                    ModelKit.Part(model, PrimitiveType.Cylinder, glass, new Vector3(0f, 0f, -0.25f), new Vector3(0.5f, 0.42f, 0.5f), new Vector3(90f, 0f, 0f), false, "Bottle");
                    ModelKit.Part(model, PrimitiveType.Cylinder, glass, new Vector3(0f, 0f, -0.82f), new Vector3(0.22f, 0.2f, 0.22f), new Vector3(90f, 0f, 0f), false, "Neck");
                    for (int i = 0; i < 4; i++)
                    {
                        float tilt = i * 90f + 20f;
                        Vector3 at = Quaternion.Euler(0f, 0f, tilt) * new Vector3(0.2f, 0f, 0f)
                            + new Vector3(0f, 0f, 0.22f + 0.1f * (i & 1));
                        ModelKit.Part(model, PrimitiveType.Cube, GlassEdge, at, new Vector3(0.12f, 0.12f, 0.3f), new Vector3(0f, 0f, tilt), true, "Jag");
                    }
                }
                else
                {
                    BuildSkinModel(model, skin, index, look.Prongs);
                    if (skin == BladeSkin.Ghost) b.GhostMesh = model.GetComponentInChildren<MeshFilter>();
                }
            }

            // Enables the active skin's model and disables every other built one.
            for (int s = 1; s < SkinCount; s++)
                if (b.Skins[s] != null) b.Skins[s].gameObject.SetActive(s == slot);
            CacheSkinParts(b, b.Skins[slot]);

            bool plain = skin == BladeSkin.Blade;
            b.Prongs.gameObject.SetActive(plain);
            b.Rim.gameObject.SetActive(plain && look.Rim);
            Transform hub = b.Spinner.Find("Hub");
            if (hub != null) hub.gameObject.SetActive(plain);
            if (b.Core != null) b.Core.gameObject.SetActive(plain);
        }

        /// <summary>
        /// Builds a blade as Root &gt; Body &gt; Spinner. Body starts at zero scale so the blade
        /// grows in. The halo hangs off Root rather than the spinner, so it does not spin.
        /// </summary>
        private Blade MakeBlade(float slot)
        {
            var b = new Blade { Slot = slot };
            b.Root = ModelKit.Pivot(pivot, "Blade");
            b.Body = ModelKit.Pivot(b.Root, "Body");
            b.Body.localScale = Vector3.zero;
            b.Spinner = ModelKit.Pivot(b.Body, "Spinner");

            var prongs = new GameObject("Prongs");
            prongs.transform.SetParent(b.Spinner, false);
            b.Prongs = prongs.AddComponent<MeshFilter>();
            prongs.AddComponent<MeshRenderer>().sharedMaterials = new[] { bodyMat, edgeMat };

            var rim = new GameObject("Rim");
            rim.transform.SetParent(b.Spinner, false);
            b.Rim = rim.AddComponent<MeshFilter>();
            rim.AddComponent<MeshRenderer>().sharedMaterial = edgeMat;

            GameObject hub = Prims.Make(PrimitiveType.Cylinder, Color.white, b.Spinner, "Hub", false, false);
            hub.GetComponent<Renderer>().sharedMaterial = hubMat;
            hub.transform.localScale = new Vector3(0.42f, 0.075f, 0.42f);

            GameObject core = Prims.Make(PrimitiveType.Sphere, Color.white, b.Spinner, "Core", false, false);
            core.GetComponent<Renderer>().sharedMaterial = coreMat;
            b.Core = core.transform;

            GameObject halo = Prims.Make(PrimitiveType.Quad, Color.white, b.Root, "Halo", false, false);
            Renderer haloRenderer = halo.GetComponent<Renderer>();
            haloRenderer.sharedMaterial = haloMat;
            haloRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            haloRenderer.receiveShadows = false;
            b.Halo = halo.transform;
            b.Halo.localScale = Vector3.zero;

            b.Trail = MakeTrail(b.Root, "Trail");
            b.CoreTrail = MakeTrail(b.Root, "Core Trail");
            Dress(b);
            return b;
        }

        /// <summary>
        /// Trails taper from full width to nothing along their length. The caller sets time, width
        /// and gradient.
        /// </summary>
        private TrailRenderer MakeTrail(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            trail.sharedMaterial = beamMat;
            trail.textureMode = LineTextureMode.Stretch;
            trail.widthCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            trail.minVertexDistance = 0.05f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            return trail;
        }

        /// <summary>
        /// Arcs are drawn in world space, matching the world points UpdateArcs computes. They start
        /// disabled until an arc turns on.
        /// </summary>
        private Arc MakeArc()
        {
            var go = new GameObject("Blade Arc");
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = ArcPoints;
            line.textureMode = LineTextureMode.Stretch;
            line.sharedMaterial = beamMat;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return new Arc { Line = line };
        }

        /// <summary>
        /// Returns 0 at t = 0 and 1 at t = 1, and overshoots in between. At t = 0.8 it gives about
        /// 1.047.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float a = t - 1f;
            return 1f + 2.70158f * a * a * a + 1.70158f * a * a;
        }

        /// <summary>
        /// Copies the colour with its alpha clamped to 0 to 1.
        /// </summary>
        private static Color WithAlpha(Color c, float a)
        {
            c.a = Mathf.Clamp01(a);
            return c;
        }

        /// <summary>
        /// Copies the shared lit material so this weapon can tint its own. Both smoothness property
        /// names are set, so either shader family picks the value up.
        /// </summary>
        private static Material Lit(string name, float smoothness, float metallic, bool emissive)
        {
            var m = new Material(Prims.Mat(Color.white)) { name = name };
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (emissive) m.EnableKeyword("_EMISSION");
            return m;
        }

        /// <summary>
        /// Prefers the Sprites/Default shader and falls back to a copy of the shared unlit material
        /// if that shader is not found.
        /// </summary>
        private static Material Unlit(string name, Texture2D texture)
        {
            Shader shader = Shader.Find("Sprites/Default");
            Material m = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            m.name = name;
            m.mainTexture = texture;
            return m;
        }

        /// <summary>
        /// Sets the colour under both property names the material may use, and the emission if the
        /// material has it.
        /// </summary>
        private static void Tint(Material m, Color color, Color emission)
        {
            if (m.HasProperty(BaseColorId)) m.SetColor(BaseColorId, color);
            if (m.HasProperty(ColorId)) m.SetColor(ColorId, color);
            if (m.HasProperty(EmissionId)) m.SetColor(EmissionId, emission);
        }
    }
}
