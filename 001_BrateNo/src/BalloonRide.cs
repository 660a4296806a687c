/*
 * Runs a balloon-lift ride for the player, holds the tier-to-name and tier-to-colour tables for
 * party favours, and implements the Party Favors weapon. BalloonFlight is a plain state machine
 * that moves through Filling, Aloft, Leaking and Done; each step it damps its velocity toward a
 * per-stage target. BalloonRide is added to the player by Play and measures the feet's height
 * every frame. It feeds that height to BalloonFlight.Step, may move the transform itself, and
 * drives the WalkAnimator hang pose and the LiftBalloon until End tears everything down.
 * PartyFavorsWeapon.TryFire ties balloons to enemies and starts the arm move; Beats stores
 * timestamps that Update fires once each has passed.
 */
using UnityEngine;

namespace BrateNo
{
    /// The balloon-string ride as a player pose. BalloonFlight is the testable
    /// state and BalloonRide the MonoBehaviour that puppets the transform.
    public sealed class BalloonFlight
    {
        /// <summary>
        /// Stages advance in declared order; TopUp sends any stage except Filling back to Aloft
        /// with a fresh clock.
        /// </summary>
        public enum Stage : byte { Filling, Aloft, Leaking, Done }

        /// <summary>
        /// FillTime is the length of the Filling stage in seconds; LiftOff serves both as a window
        /// edge in FillAt and as the fill level where lift begins.
        /// </summary>
        public const float FillTime  = 0.42f, LiftOff = 0.62f;
        public const float HoverHeight = 2.4f, Bob = 0.12f;
        public const float RiseSpeed = 4.2f, SinkSpeed = 2.2f, LandSpeed = 1.3f;
        public const float DriftSpeed = 4.6f, TurnRate = 1.6f;
        public const float MaxLeak = 2.5f;

        /// <summary>
        /// Aloft time grows by 0.15 s per level above 1, and levels below 1 count as 1: level 1
        /// gives 1.6 s, level 5 gives 2.2 s.
        /// </summary>
        public static float AloftFor(int level) => TurnRate + 0.15f * (Mathf.Max(1, level) - 1);

        /// <summary>
        /// The three eases are weighted 0.5, 0.3 and 0.2, which sum to 1, and their windows 0–0.30,
        /// 0.33–0.62 and 0.66–0.95 barely overlap, so the fill swells in three separate puffs.
        /// </summary>
        public static float FillAt(float u) =>
            ProcAnim.SmoothRange(0f, 0.30f, u) * 0.5f +
            ProcAnim.SmoothRange(0.33f, LiftOff, u) * 0.3f +
            ProcAnim.SmoothRange(0.66f, 0.95f, u) * 0.2f;

        public Stage Phase { get; private set; } = Stage.Filling;
        public float Clock { get; private set; }
        public float Age { get; private set; }
        public float Fill { get; private set; }
        public float AloftTime { get; private set; }
        /// <summary>
        /// A public field so a caller can set the clearance for each ride; Aloft bobs by Bob around
        /// it.
        /// </summary>
        public float Hover = HoverHeight;
        public Vector3 Velocity { get; private set; }
        public Vector3 Heading { get; private set; }
        /// <summary>
        /// Latches true on the first step where the feet are at least 0.06 up or no ground is
        /// found, and is never reset.
        /// </summary>
        public bool Off { get; private set; }

        public BalloonFlight(Vector3 velocity, Vector3 facing, float aloft)
        {
            Velocity = velocity;
            facing.y = 0f;
            // Heading is flattened onto the ground plane; a vertical or zero facing falls back to
            // world forward.
            Heading = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
            AloftTime = aloft;
        }

        public void TopUp(float aloft)
        {
            // Keeps whichever is longer, the new time or what is left of the current Aloft: with
            // AloftTime 2 and Clock 1.5, TopUp(1.6) gives max(1.6, 0.5) = 1.6.
            AloftTime = Mathf.Max(aloft, Phase == Stage.Aloft ? AloftTime - Clock : 0f);
            // During Filling only the time changes, so lift-off still happens on schedule and
            // Aloft then uses the topped-up time.
            if (Phase == Stage.Filling) return;
            Phase = Stage.Aloft;
            Clock = 0f;
        }

        /// <summary>
        /// Height is the feet's clearance, with infinity meaning no ground below. Steer is
        /// flattened to XZ, and speed scales horizontal cruise. Each stage picks a vertical target
        /// with stiffness k and a horizontal cruise with drag, and Velocity is damped toward both;
        /// the caller integrates position.
        /// </summary>
        public void Step(float dt, float height, Vector3 steer, float speed)
        {
            // A finished flight or a zero or negative dt leaves every clock and velocity
            // untouched.
            if (Phase == Stage.Done || dt <= 0f) return;
            Clock += dt;
            Age += dt;
            steer.y = 0f;
            // Steering shorter than 0.1 counts as no input.
            bool held = steer.sqrMagnitude > 0.01f;
            // With no ground found, Aloft holds zero vertical velocity and Leaking skips the
            // landing slowdown.
            bool launch = float.IsInfinity(height);
            bool low = !launch && height < 0.06f;
            if (!low) Off = true;
            float targetY = 0f, k = 3f, drag = 1.8f;
            Vector3 cruise;
            switch (Phase)
            {
                case Stage.Filling:
                    Fill = FillAt(Clock / FillTime);
                    if (held) Turn(steer, 3.2f * dt);
                    float lift = ProcAnim.SmoothRange(LiftOff, 1f, Fill);
                    // On the ground the target starts at -2 with a stiff k of 30, pressing the
                    // body down until lift builds; once airborne it starts from 0. Both rise
                    // toward 3.36 as lift goes from 0 to 1.
                    targetY = Mathf.Lerp(low ? -2f : 0f, 3.36f, lift);
                    k = low ? 30f : 7f;
                    // The body creeps forward at 40% of speed while the balloon fills.
                    cruise = Heading * speed * 0.4f;
                    drag = 3f;
                    // Next resets Clock, so Aloft's timer counts from lift-off rather than from
                    // the start of the ride.
                    if (Clock >= FillTime) Next(Stage.Aloft);
                    break;
                case Stage.Aloft:
                    Fill = 1f;
                    if (held) Turn(steer, TurnRate * dt);
                    float drift = held ? Vector3.Dot(steer.normalized, Heading) : 0f;
                    // Age is never reset, so the bob stays continuous across stages; SinkSpeed
                    // doubles here as the bob's angular frequency.
                    float target = Hover + Bob * Mathf.Sin(Age * SinkSpeed);
                    // Climb rate is the height error times 2.6, clamped to -2.2..RiseSpeed. With
                    // Hover 2.4 and height 1.0 (bob aside) the target is +3.64; at height 3.5 it
                    // would be -2.86, clamped to -2.2.
                    targetY = launch ? 0f : Mathf.Clamp((target - height) * 2.6f, -2.2f, RiseSpeed);
                    k = 5f;
                    // drift is the dot product of steer and heading, between -1 and 1, so pushing
                    // along the heading speeds cruise by up to 25% and pushing against it slows
                    // cruise by as much.
                    cruise = Heading * speed * (1f + 0.25f * drift);
                    drag = 1.8f;
                    if (Clock >= AloftTime) Next(Stage.Leaking);
                    break;
                // Only Leaking reaches here, since Done returns early.
                default:
                    // The balloon shrinks from full to 0.55 over 1.1 s of leaking.
                    Fill = Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(Clock / 1.1f));
                    if (held) Turn(steer, TurnRate * 0.6f * dt);
                    // Sinking eases from 0.4 up to SinkSpeed over the first 0.35 s of the leak.
                    float sink = Mathf.Lerp(0.4f, SinkSpeed,
                        ProcAnim.SmoothRange(0f, 0.35f, Clock));
                    // Near the ground the sink is capped: 1.3 at height 0, 2.2 at height 1 or
                    // above; at height 0.5 the cap is 1.75.
                    if (!launch) sink = Mathf.Min(sink, Mathf.Lerp(LandSpeed, SinkSpeed, Mathf.Clamp01(height)));
                    targetY = -sink;
                    k = 3f;
                    cruise = Heading * speed * 0.45f;
                    drag = 1.5f;
                    // && binds before ||, so the ride ends on touching ground once 0.15 s of
                    // leaking has passed, or after MaxLeak whatever the height.
                    if (low && Clock > 0.15f || Clock >= MaxLeak) Phase = Stage.Done;
                    break;
            }
            Vector3 v = Velocity;
            // Horizontal and vertical velocity are damped separately, each with its own rate.
            Vector3 h = ProcAnim.Damp(new Vector3(v.x, 0f, v.z), cruise, drag, dt);
            Velocity = new Vector3(h.x, ProcAnim.Damp(v.y, targetY, k, dt), h.z);
        }

        private void Next(Stage s) { Phase = s; Clock = 0f; }
        /// <summary>
        /// A max magnitude change of zero keeps the heading unit-length while it turns toward the
        /// steer direction by at most the given radians.
        /// </summary>
        private void Turn(Vector3 toward, float radians)
        { Heading = Vector3.RotateTowards(Heading, toward.normalized, radians, 0f); }
    }

    /// The player carried by a big balloon: it inflates, floats him and leaks until
    /// he meets the ground. One balloon of his bunch is hidden meanwhile and comes
    /// back when he lands.
    public sealed class BalloonRide : MonoBehaviour
    {
        /// <summary>
        /// End clears flight, and OnDestroy uses the same null check to tell a finished ride from
        /// one cut short.
        /// </summary>
        public bool Done => flight == null;

        private WalkAnimator anim;
        private LiftBalloon jumbo;
        private BalloonFlight flight;
        private Transform hidden;
        private bool pop, move;
        private float floorY, speed;

        /// <param name="pop">The balloon pops at the landing instead of floating away.</param>
        /// <param name="move">The ride moves the body itself, over the given floor
        ///   height instead of the ground found below.</param>
        /// <param name="speed">Ground speed of the flight.</param>
        /// <param name="hover">Ground clearance to float at.</param>
        /// <param name="muted">The balloon plays no sound.</param>
        public static BalloonRide Play(Transform who, WalkAnimator anim, CharacterRig rig,
            int level, Vector3 facing, bool move = false, float floorY = 0f,
            bool pop = false, float speed = 4.6f, float hover = BalloonFlight.HoverHeight,
            bool muted = false)
        {
            // The ride lives as a component on the player's object and is fully configured before
            // its first Update.
            var ride = who.gameObject.AddComponent<BalloonRide>();
            ride.anim = anim;
            ride.move = move;
            ride.floorY = floorY;
            ride.pop = pop;
            ride.speed = speed;
            ride.flight = new BalloonFlight(Vector3.zero, facing, BalloonFlight.AloftFor(level))
                { Hover = hover };
            // Without a rig or a Bunch point, the player transform stands in, and no bunch balloon
            // is hidden.
            var bunch = rig != null ? rig.Point("Bunch") : null;
            if (bunch == null) bunch = who;
            // This default inflation point and the random tint below are replaced by the hidden
            // balloon's position and material colour when those exist.
            Vector3 start = bunch.position + Vector3.up * 0.9f;
            var tint = BirthdayClownKit.BalloonColors[Random.Range(0, BirthdayClownKit.BalloonColors.Length)];
            if (bunch != who && bunch.childCount > 0)
            {
                // Picks one child of the bunch at random; its colour is read from a renderer at
                // the child path Balloon/Balloon.
                ride.hidden = bunch.GetChild(Random.Range(0, bunch.childCount));
                var prefab = ride.hidden.Find("Balloon");
                var shell = prefab != null ? prefab.Find("Balloon") : null;
                if (prefab != null) start = prefab.position;
                var renderer = shell != null ? shell.GetComponent<Renderer>() : null;
                if (renderer != null)
                    tint = renderer.sharedMaterial.HasProperty("_BaseColor")
                        ? renderer.sharedMaterial.GetColor("_BaseColor")
                        : renderer.sharedMaterial.color;
                // End and OnDestroy both reactivate this balloon.
                ride.hidden.gameObject.SetActive(false);
            }
            // Passing FillTime times the inflation to the Filling stage.
            ride.jumbo = LiftBalloon.Inflate(who.parent != null ? who.parent : who, bunch, tint, start, BalloonFlight.FillTime);
            ride.jumbo.Muted = muted;
            if (anim != null) anim.Bounce(-0.8f);
            return ride;
        }

        /// <summary>
        /// Step is public, so the ride can also be driven with an explicit dt instead of the frame
        /// delta.
        /// </summary>
        void Update() => Step(Time.deltaTime);

        public void Step(float dt)
        {
            // After End, flight is null and the component is a no-op until it is destroyed.
            if (flight == null || dt <= 0f) return;
            // Height of the feet above the ground: over the given floor when moving,
            // else over whatever a ray finds below.
            float height = move ? Mathf.Max(0f, transform.position.y - 1f - floorY)
                : Physics.Raycast(transform.position, Vector3.down, out var ground, 12f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    ? Mathf.Max(0f, transform.position.y - 0.95f - ground.point.y)
                    : float.PositiveInfinity;
            // The height above subtracts 1 or 0.95 to go from the pivot to the feet; a ray that
            // hits nothing within 12 gives infinity. wasOff is sampled before Step so the lift-off
            // reaction fires on exactly one frame.
            bool wasOff = flight.Off;
            // Steering is always zero here, so the heading never turns during a ride and Aloft's
            // drift stays 0.
            flight.Step(dt, height, Vector3.zero, speed);
            if (move)
            {
                Vector3 p = transform.position + flight.Velocity * dt;
                // Clamps the pivot to at least floorY + 1, which keeps the feet from sinking below
                // the floor.
                p.y = Mathf.Max(p.y, floorY + 1f);
                transform.position = p;
                // The body yaws toward Heading at no more than 216 degrees per second.
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(flight.Heading), 216f * dt);
                if (anim != null) anim.previewGrounded = p.y <= floorY + 1.02f;
            }
            if (!wasOff && flight.Off && anim != null)
            {
                // First moment off the ground.
                anim.Bounce(1.5f);
                anim.HangKick(1f);
                anim.Throw(true, -125f, 0.25f);
            }
            // Checked before the balloon and pose updates, because End nulls flight and jumbo.
            if (flight.Phase == BalloonFlight.Stage.Done) { End(); return; }
            if (jumbo != null)
            {
                jumbo.Lead = flight.Velocity;
                // Leak is called on every frame of the Leaking stage, not just once.
                if (flight.Phase == BalloonFlight.Stage.Leaking) jumbo.Leak();
            }
            if (anim != null)
            {
                anim.hangRight = false;
                // The hang pose eases in over the first 45% of the fill, then stays full.
                anim.hang = flight.Phase == BalloonFlight.Stage.Filling
                    ? ProcAnim.SmoothRange(0f, 0.45f, flight.Fill) : 1f;
                if (jumbo != null) anim.HangPull = jumbo.StringDir;
            }
        }

        /// <summary>
        /// Release reads flight.Velocity, so the balloon must be let go before flight is nulled.
        /// Nulling jumbo keeps OnDestroy from also removing it. Destroy(this) then runs OnDestroy,
        /// which finds flight null and leaves the hang alone.
        /// </summary>
        private void End()
        {
            if (anim != null)
            {
                anim.hang = 0f;
                if (move) anim.previewGrounded = true; // the crouch eases back to standing
                anim.Throw(false, -150f, 0.15f);
            }
            if (jumbo != null)
            {
                if (pop) jumbo.Pop();
                else jumbo.Release(flight.Velocity);
                jumbo = null;
            }
            flight = null;
            if (hidden != null) hidden.gameObject.SetActive(true);
            Destroy(this);
        }

        /// <summary>
        /// Also runs when the ride ends normally, where jumbo is already null and the bunch balloon
        /// is set active again.
        /// </summary>
        void OnDestroy()
        {
            if (jumbo != null) jumbo.Remove();
            if (hidden != null) hidden.gameObject.SetActive(true);
            // Destroyed mid-flight: let go of the string.
            if (anim != null && flight != null) anim.hang = 0f;
        }
    }

    /// Names, tiers and colours shared by the party favours and their balloons.
    public static class PartyLooks
    {
        /// <summary>
        /// Each name row is indexed by tier 0–5.
        /// </summary>
        private static readonly string[] FireNames =
            { "", "SPARKLERS!", "ROMAN CANDLES!", "SKYROCKETS!", "GRAND FINALE!", "OH, THE HUMANITY!" };
        private static readonly string[] ZapNames =
            { "", "STATIC!", "NEON PARTY!", "GLOW RAVE!", "LASER SHOW!", "POWER SURGE!" };
        private static readonly string[] HolyNames =
            { "", "ANGEL BALLOONS!", "HOLY HELIUM!", "HEAVENLY PARTY!", "CHOIR OF CLOWNS!", "SEVENTH HEAVEN!" };
        private static readonly string[] PinNames =
            { "", "PIN CUSHION!", "PRICKLY PARTY!", "HEDGEHOG!", "PORCUPINE!", "IRON MAIDEN!" };
        /// <summary>
        /// Pins per tier; tier 5 jumps to 6.
        /// </summary>
        private static readonly int[] PinRow = { 0, 1, 2, 3, 4, 6 };
        public static int Tier(int level) => FireRopeLooks.Tier(level);
        public static string FireName(int tier) => Pick(FireNames, tier);
        public static string ZapName(int tier) => Pick(ZapNames, tier);
        public static string HolyName(int tier) => Pick(HolyNames, tier);
        public static string PinName(int tier) => Pick(PinNames, tier);
        /// <summary>
        /// The clamp maps negative tiers to row 0 and tiers above 5 to the last entry.
        /// </summary>
        private static string Pick(string[] row, int tier)
            => row[Mathf.Clamp(tier, 0, row.Length - 1)];

        public static readonly Color Gold = new Color(1f, 0.84f, 0.45f);
        public static readonly Color Sparkle = new Color(1f, 0.85f, 0.45f);
        private static readonly Color[] ArcRow =
        {
            BirthdayClownKit.Magenta,
            BirthdayClownKit.Magenta,
            new Color(1f, 0.5f, 0.9f),
            new Color(1f, 0.7f, 0.95f),
            new Color(0.9f, 0.85f, 1f),
            new Color(0.75f, 1f, 1f),
        };
        // Holy halos climb from gold to white through the tiers.
        private static readonly Color[] HaloRow =
        {
            Gold,
            Gold,
            new Color(1f, 0.88f, 0.55f),
            new Color(1f, 0.92f, 0.68f),
            new Color(1f, 0.96f, 0.82f),
            new Color(1f, 1f, 0.93f),
        };
        public static int PinsAt(int tier) => PinRow[Mathf.Clamp(tier, 0, PinRow.Length - 1)];
        public static Color Arc(int tier) => ArcRow[Mathf.Clamp(tier, 0, ArcRow.Length - 1)];
        public static Color Halo(int tier) => HaloRow[Mathf.Clamp(tier, 0, HaloRow.Length - 1)];
        /// <summary>
        /// Whitens 6% per tier, capped at tier 5, which gives 30%.
        /// </summary>
        public static Color Neon(Color c, int tier)
            => Color.Lerp(c, Color.white, 0.06f * Mathf.Clamp(tier, 0, 5));
        /// <summary>
        /// Tier, clamped to 1..5, blends 25% to 85% toward Gold; tier 3 gives 0.55.
        /// </summary>
        public static Color Pearl(Color c, int tier)
            => Color.Lerp(c, Gold, 0.25f + 0.15f * (Mathf.Clamp(tier, 1, 5) - 1));
        public static readonly Color Ember = new Color(1f, 0.45f, 0.12f);
        public static readonly Color Smoke = new Color(0.3f, 0.27f, 0.25f, 0.5f);
        public static readonly Color Charred = new Color(0.13f, 0.1f, 0.09f);
        /// T5 pins are iron.
        public static readonly Color PinSilver = new Color(0.78f, 0.8f, 0.85f);
        public static readonly Color Feather = new Color(1f, 0.97f, 0.88f);

        /// <summary>
        /// Both accessors give null when no FusionHost instance exists.
        /// </summary>
        public static AuraWeapon Aura => FusionHost.Instance != null ? FusionHost.Instance.Aura : null;
        public static OrbitWeapon Blades => FusionHost.Instance != null ? FusionHost.Instance.Blades : null;
    }

    /// <summary>The Party Favors weapon: ties balloons to the nearest enemies that
    /// have none yet. The fire, zap, holy and pin levels dress each balloon and pick
    /// the throwing move and its effects; the weapon level adds balloons per toss and
    /// shortens the cooldown.</summary>
    public class PartyFavorsWeapon : Weapon
    {
        /// <summary>
        /// Any non-zero level dresses the balloons; TossMove lets only the first of zap, holy and
        /// pin pick the move.
        /// </summary>
        public int FireLevel, ZapLevel, HolyLevel, PinLevel;

        /// When a fused toss lights its wick, as a share of the move's release time.
        const float LightKey = 0.14f;
        /// <summary>
        /// Like LightKey, these are scaled in Beats. RubStep is also the cooldown cut per level and
        /// an effect value in Released.
        /// </summary>
        const float RubFirst = 0.08f;
        const float RubStep = 0.05f;
        const int Rubs = 3;

        /// <summary>
        /// Time.time stamps, where zero means nothing is scheduled; Update zeroes each one after it
        /// fires.
        /// </summary>
        float lightAt;
        float flashAt;
        float rubAt;
        float rubStep;
        int rubLeft;
        ArmMove flashMove;
        ClownBalloon wick;
        /// <summary>
        /// LightWick lights the wick only if the balloon's Serial still equals this value.
        /// </summary>
        int wickSerial;
        BirthdayClownKit kit;

        /// <summary>
        /// A fused toss always lights; otherwise zap outranks holy, which outranks pin.
        /// </summary>
        ArmMove TossMove(bool fused) => fused ? ArmMoves.BalloonLight
            : ZapLevel > 0 ? ArmMoves.BalloonRub
            : HolyLevel > 0 ? ArmMoves.BalloonRelease
            : PinLevel > 0 ? ArmMoves.BalloonFling
            : ArmMoves.BalloonToss;

        /// Dress the balloon and keep it in hand until release.
        ///
        /// <param name="release">Seconds until this balloon leaves the hand.</param>
        void Dress(ClownBalloon b, bool hydrogen, Transform hand, float release, int index)
        {
            b.Dress(FireLevel, ZapLevel, HolyLevel, PinLevel);
            // A balloon is held only when release is longer than 0.01 s and a hand exists;
            // otherwise it leaves at once.
            if (release > 0.01f && hand != null) b.HoldIn(hand, release, index);
            if (!hydrogen) return;
            // The hydrogen balloon's wick stays out while held; LightWick lights it.
            wick = b;
            wickSerial = b.Serial;
            // Only a held hydrogen balloon has its wick doused; an immediate toss leaves the wick
            // as it is.
            if (release > 0.01f) b.DouseWick();
        }

        /// <summary>
        /// Offsets are scaled by u = release / move.Release. With move.Release 0.5 and release
        /// 0.25, u is 0.5: the light comes at +0.07, rubs at +0.04 then every 0.025, and the
        /// release beat at +0.25.
        /// </summary>
        void Beats(ArmMove move, float release)
        {
            float now = Time.time;
            float u = move.Release > 0f ? release / move.Release : 0f;
            lightAt = move == ArmMoves.BalloonLight ? now + LightKey * u : 0f;
            rubLeft = move == ArmMoves.BalloonRub ? Rubs : 0;
            rubAt = now + RubFirst * u;
            rubStep = RubStep * u;
            // With a zero release, the release beat fires on the next Update.
            flashAt = now + release;
            flashMove = move;
        }

        protected override void Update()
        {
            base.Update();
            // Without a kit, or outside play mode, scheduled beats stay pending.
            if (kit == null || !Application.isPlaying) return;
            float now = Time.time;
            if (lightAt > 0f && now >= lightAt)
            {
                lightAt = 0f;
                using (AttackFx.Begin()) LightWick();
            }
            // At most one rub fires per Update; rubAt steps from its own schedule, so late frames
            // don't stretch the spacing.
            if (rubLeft > 0 && now >= rubAt)
            {
                rubLeft--;
                rubAt += rubStep;
                using (AttackFx.Begin()) Rub();
            }
            if (flashAt > 0f && now >= flashAt)
            {
                flashAt = 0f;
                using (AttackFx.Begin()) Released();
            }
        }

        /// <summary>Flame runs from the horn to the hydrogen balloon's knot and lights
        /// its wick.</summary>
        private void LightWick()
        {
            int tier = Mathf.Max(1, FireLevel);
            var look = FireRopeLooks.For(tier);
            // If the balloon is gone, reused or no longer hydrogen, the flame aims at the bunch
            // hand and nothing is lit.
            bool ready = wick != null && wick.Serial == wickSerial
                && wick.Hydrogen && wick.isActiveAndEnabled;
            Vector3 from = kit.HornTip, to = ready ? wick.Knot : kit.BunchHand;
            // Four puffs sit at 0, 1/3, 2/3 and the end of the line, alternating outer and core
            // colours and growing along the way.
            for (int i = 0; i < 4; i++)
                Fx.Burst(FxKind.Puff, Vector3.Lerp(from, to, i / 3f),
                    i % 2 == 0 ? look.Outer : look.Core, 1, 0.6f, 0.12f + 0.03f * i, 0.18f, 0.03f);
            RopeFire.Burst(to, tier, 0.6f);
            Fx.Burst(FxKind.Spark, to, StatusTuning.BurnColor, 6, 2f, 0.07f, 0.3f, 0.1f);
            if (ready) wick.LightWick();
            Sfx.Play(SfxId.Honk, 0.35f, 0.8f, 0.06f);
            Sfx.Play(SfxId.FireballLaunch, 0.2f, 1.5f, 0.06f);
        }

        /// <summary>One rub of the bunch on the wig: arcs jump between them.</summary>
        private void Rub()
        {
            int tier = PartyLooks.Tier(Mathf.Max(1, ZapLevel));
            Color c = PartyLooks.Arc(tier);
            Vector3 from = kit.WigTop, to = kit.BunchMiddle;
            // Arcs number 2 + tier / 2 with integer division, so tier 3 gives 3.
            for (int i = 0; i < 2 + tier / 2; i++)
                ZapArc.Play(from + Random.insideUnitSphere * 0.15f,
                    to + Random.insideUnitSphere * 0.25f, c, 0.1f, 0.03f + 0.008f * tier);
            Fx.Burst(FxKind.Spark, from, c, 4 + tier, 3f, 0.06f, 0.2f, 0.15f);
            // rubLeft has already been decremented, so the three rubs play at pitch 1.8, 1.65 and
            // 1.5.
            Sfx.Play(SfxId.Zap, 0.1f + 0.02f * tier, 1.5f + 0.15f * rubLeft, 0.06f);
        }

        /// <summary>The release beat: the Holy halo blooms, arcs crackle, fire
        /// sparkles and a pin fling whooshes.</summary>
        private void Released()
        {
            Vector3 at = kit.BunchHand + Vector3.up * 0.35f; // where a flier is, mid-toss
            if (HolyLevel > 0)
            {
                int tier = PartyLooks.Tier(HolyLevel);
                Color c = PartyLooks.Halo(tier);
                Fx.Burst(FxKind.Spark, at, c, 8 + 2 * tier, 3f, RubFirst, 0.35f, 0.15f);
                // The ring appears only from tier 2.
                if (tier >= 2) Fx.Ring(at, c, 0.6f + 0.1f * tier, 14, 0.2f);
                kit.FlareHalo(0.8f);
                Sfx.Play(SfxId.Ding, 0.1f, 1.7f, 0.06f);
            }
            if (ZapLevel > 0)
            {
                int tier = PartyLooks.Tier(ZapLevel);
                Color c = PartyLooks.Arc(tier);
                for (int i = 0; i < 1 + tier / 2; i++)
                    ZapArc.Play(at, at + Random.onUnitSphere * (0.4f + 0.06f * tier), c,
                        0.1f, 0.03f + 0.008f * tier);
            }
            if (FireLevel > 0)
                Fx.Burst(FxKind.Spark, at, PartyLooks.Sparkle, 3,
                    1.5f, RubStep, 0.2f, RubStep);
            // Fling is chosen only with no fuse, zap or holy, so the whoosh needs pin alone.
            if (PinLevel > 0 && flashMove == ArmMoves.BalloonFling)
                Sfx.Play(SfxId.Whoosh, 0.15f, 1.5f, 0.06f);
        }

        /// <summary>
        /// Each party rank adds one balloon per toss.
        /// </summary>
        int Party => kit != null ? kit.Rank("party") : 0;
        /// <summary>
        /// Cooldown drops by 0.05 per level above 1: level 5 gives 1.0 s.
        /// </summary>
        protected override float BaseCooldown => 1.2f - RubStep * (Level - 1);
        /// <summary>
        /// One extra balloon at level 3 and another at 6; level 6 with no extras or party rank
        /// tosses 3.
        /// </summary>
        int Count => 1 + (Level >= 3 ? 1 : 0) + (Level >= 6 ? 1 : 0) + ExtraProjectiles + Party;
        public override string NextLevelDescription
            => Level + 1 == 3 || Level + 1 == 6 ? "+1 balloon per toss" : "Faster tosses";

        public float range = 14f;

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<BirthdayClownKit>();
        }

        protected override bool TryFire()
        {
            if (kit == null) return false;
            // Refills the shared list with up to 12 enemies in range, then drops any that already
            // carry a balloon.
            EnemyRegistry.GetNearest(Owner.position, range, 12, targets);
            targets.RemoveAll(e => kit.HasBalloon(e));
            if (targets.Count == 0) return false;
            var rig = kit.ModelRig;
            var bunch = rig != null ? rig.Point("Bunch") : null;
            Vector3 start = bunch != null ? bunch.position : Owner.position + Vector3.up;
            // Tosses are capped by the number of free targets; targets[0] also sets the attack
            // direction.
            int tosses = Mathf.Min(Count, targets.Count);
            // LightFuse is optional; only the first balloon of a fused toss becomes hydrogen.
            bool hydrogen = LightFuse != null && LightFuse();
            ArmMove move = TossMove(hydrogen);
            var anim = kit.ModelAnimator;
            // While floating or without an animator, release is 0, so balloons leave at once and
            // the beats fire immediately.
            float release = anim != null && !kit.Floating
                ? anim.PlayAttack(move, false, targets[0].Position - Owner.position,
                    VolleyInterval)
                : 0f;
            for (int i = 0; i < tosses; i++)
            {
                var b = kit.Tie(start, targets[i]);
                if (hydrogen && i == 0) b.MakeHydrogen();
                Dress(b, hydrogen && i == 0, bunch, release, i);
            }
            Beats(move, release);
            Sfx.Play(SfxId.Squeak, 0.25f, 1.6f, 0.06f);
            return true;
        }

        /// <summary>
        /// Static, so every instance shares it; its contents mean something only during one TryFire
        /// call.
        /// </summary>
        static readonly System.Collections.Generic.List<Enemy> targets
            = new System.Collections.Generic.List<Enemy>();
        public System.Func<bool> LightFuse;
    }
}
