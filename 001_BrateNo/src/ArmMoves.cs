/*
 * Defines a library of keyframed arm and upper-body poses as static read-only ArmMove and
 * PoleTrack tables, and samples them over time. Each MoveKey pairs a time with a lead-arm pose, an
 * off-arm pose (pitch, out, across, elbow) and body twist, lean and drop; A and K only shorten
 * those constructor calls. Sample finds the key segment that contains t, runs a time-aware
 * Catmull-Rom spline per channel through Ch and Spline, and then multiplies in a fade weight.
 * SamplePole does the same job for pole tracks with eased linear blending, and hands control to
 * SweepPole before a track's sweep time. The tables are built once by static initializers, this
 * code only reads them afterwards, and both samplers expect keys in ascending time order.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Canned arm choreography for procedural arm shows.
    /// </summary>
    public static class ArmMoves
    {
        // ==================================================================
        // Rail poses: per-arm (pitch, out, across, elbow)
        // ==================================================================
        private static ArmKey A(float pitch, float Outv, float across, float elbow)
            => new ArmKey(pitch, Outv, across, elbow);

        /// <summary>
        /// K wraps the MoveKey constructor with twist, lean and drop defaulting to 0, so a key that
        /// passes only two poses, such as K(0f, Rest, Rest), carries a neutral body.
        /// </summary>
        private static MoveKey K(float t, ArmKey lead, ArmKey off, float twist = 0f, float lean = 0f,
            float drop = 0f) => new MoveKey(t, lead, off, twist, lean, drop);

        // ==================================================================
        // Canned CELEBRATION arm choreography.
        // ==================================================================
        public const float CelebrationClimax = 2.5f;
        /// <summary>
        /// Holds the same 2.5 as CelebrationClimax; every celebration built with CelebrationClimax
        /// places one of its keys at exactly 2.50.
        /// </summary>
        private const float Cx = 2.5f;
        /// <summary>
        /// Matches the time of TankPump's first impact-tap key, 0.12.
        /// </summary>
        public const float TankPumpStroke1 = 0.12f;
        /// <summary>
        /// Matches TankPump's second impact-tap key at 0.28; the two strokes are 0.16 apart, with a
        /// recoil key at 0.20 between them.
        /// </summary>
        public const float TankPumpStroke2 = 0.28f;
        /// <summary>
        /// Default pole pitch. SamplePole writes it before doing anything else and returns it
        /// whenever no track value applies. SweepPole, SpinPole and PlungePole begin at pitch 50,
        /// and those three plus SloshPole end at 50, so handing back to this default causes no jump
        /// in pitch.
        /// </summary>
        public const float PoleRest = 50f;
        /// <summary>
        /// 0.61 falls between MopSlosh keys 0.60 and 0.67, where the two arms trade across values
        /// (22 and 38, then 34 and 24), and inside SloshPole's 0.54 to 0.68 stretch where pitch
        /// holds at 125.
        /// </summary>
        public const float SloshWring = 0.61f;
        /// <summary>
        /// 0.41 falls between MopSlosh keys 0.36 and 0.44, where both arms are raised (lead pitch
        /// -150 then -156, off arm -140 then -146), and inside SloshPole's 0.38 to 0.46 segment,
        /// where pitch goes from 20 to 15.
        /// </summary>
        public const float SloshHoist = 0.41f;
        // Each move rests at Rest, builds, holds a climax pose, then settles back to Rest.
        private static readonly ArmKey Rest = new ArmKey(-20f, 15f, 0f, -35f);
        /// <summary>
        /// An off-arm pose held unchanged across FistPump, SignHigh and the build of Stir;
        /// LassoToss opens its off arm with the same four values. Between two Belt keys whose outer
        /// neighbours are also Belt, both spline slopes come out zero and that arm stays still.
        /// </summary>
        private static readonly ArmKey Belt = new ArmKey(15f, 40f, -10f, -95f);
        /// <summary>
        /// Both arms share one pose at every key. The body crouches with drop 0.35 at 0.35, the
        /// arms rise through pitch -110 and -172 to the 2.50 climax, where Out opens to 58, and the
        /// pose holds close to that until 3.70.
        /// </summary>
        public static readonly ArmMove Exalt = new ArmMove("Exalt", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.35f, A(10f, 25f, -10f, -80f), A(10f, 25f, -10f, -80f), 0f, 12f, 0.35f),
            K(1.20f, A(-110f, 40f, 0f, -40f), A(-110f, 40f, 0f, -40f), 0f, -4f, 0f),
            K(2.20f, A(-172f, 10f, 0f, -22f), A(-172f, 10f, 0f, -22f), 0f, -10f, 0f),
            K(2.50f, A(-166f, 58f, -5f, -5f), A(-166f, 58f, -5f, -5f), 0f, -16f, 0f),
            K(3.70f, A(-164f, 52f, -5f, -10f), A(-164f, 52f, -5f, -10f), 0f, -12f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// The arms first spread sideways at low pitch while Out climbs 50, 88, 92. They then jump
        /// to pitch -160 at the 2.50 climax, a change from -10 to -160 in 0.30 s.
        /// </summary>
        public static readonly ArmMove Rapture = new ArmMove("Rapture", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-5f, 50f, 0f, -40f), A(-5f, 50f, 0f, -40f), 0f, 5f, 0f),
            K(1.20f, A(-5f, 88f, 0f, -10f), A(-5f, 88f, 0f, -10f), 0f, -8f, 0f),
            K(2.20f, A(-10f, 92f, 0f, -5f), A(-10f, 92f, 0f, -5f), 0f, -12f, 0f),
            K(2.50f, A(-160f, 40f, 0f, -5f), A(-160f, 40f, 0f, -5f), 0f, -18f, 0f),
            K(3.70f, A(-155f, 45f, 0f, -8f), A(-155f, 45f, 0f, -8f), 0f, -14f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Builds a deepening crouch: drop climbs 0.55, 0.65, 0.75 and lean climbs 18, 22, 26 while
        /// the elbow bends to -115. At 2.50 both arms snap to pitch -90 with Out 82, and drop falls
        /// to 0.05.
        /// </summary>
        public static readonly ArmMove PowerFlex = new ArmMove("PowerFlex", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.35f, A(20f, 30f, -10f, -100f), A(20f, 30f, -10f, -100f), 0f, 18f, 0.55f),
            K(1.50f, A(25f, 32f, -12f, -110f), A(25f, 32f, -12f, -110f), 0f, 22f, 0.65f),
            K(2.25f, A(28f, 34f, -14f, -115f), A(28f, 34f, -14f, -115f), 0f, 26f, 0.75f),
            K(2.50f, A(-90f, 82f, 8f, -100f), A(-90f, 82f, 8f, -100f), 0f, -14f, 0.05f),
            K(3.70f, A(-88f, 80f, 8f, -96f), A(-88f, 80f, 8f, -96f), 0f, -10f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// The arms stay crossed in front (across 48 to 55, pitch -105 to -112) through the build.
        /// At 2.50 they flip to across -35 and pitch 25, so the climax opens outward and downward.
        /// </summary>
        public static readonly ArmMove XBurst = new ArmMove("XBurst", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-105f, 12f, 48f, -100f), A(-105f, 12f, 48f, -100f), 0f, 8f, 0.25f),
            K(2.20f, A(-112f, 10f, 55f, -108f), A(-112f, 10f, 55f, -108f), 0f, 12f, 0.35f),
            K(2.50f, A(25f, 62f, -35f, -10f), A(25f, 62f, -35f, -10f), 0f, -18f, 0f),
            K(3.70f, A(22f, 58f, -30f, -12f), A(22f, 58f, -30f, -12f), 0f, -12f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Only the lead arm moves; the off arm holds Belt from 0.40 to 3.70. After the 2.50 climax
        /// the lead arm dips to pitch -148 with elbow -70 at 2.78 and returns to the exact 2.50
        /// pose at 3.05, giving one pump.
        /// </summary>
        public static readonly ArmMove FistPump = new ArmMove("FistPump", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-60f, 25f, 30f, -120f), Belt, 0f, 10f, 0.3f),
            K(2.10f, A(-40f, 25f, 25f, -125f), Belt, 0f, 14f, 0.45f),
            K(2.50f, A(-172f, 12f, 8f, -10f), Belt, 0f, -12f, 0f),
            K(2.78f, A(-148f, 15f, 5f, -70f), Belt, 0f, -8f, 0f),
            K(3.05f, A(-172f, 12f, 8f, -10f), Belt, 0f, -12f, 0f),
            K(3.70f, A(-170f, 12f, 8f, -12f), Belt, 0f, -10f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// From 0.50 to 1.90 the two arms swap between a high pose (pitch -150) and a low pose
        /// (pitch -70) every 0.4 to 0.5 s. Both then reach pitch -168 at 2.25 and drop together to
        /// -70, with lean 20, at the climax.
        /// </summary>
        public static readonly ArmMove Conductor = new ArmMove("Conductor", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.50f, A(-150f, 40f, -10f, -10f), A(-30f, 30f, 0f, -40f), 0f, -4f, 0f),
            K(0.90f, A(-70f, 25f, 20f, -15f), A(-150f, 40f, -10f, -10f), 0f, 8f, 0.15f),
            K(1.40f, A(-150f, 40f, -10f, -10f), A(-70f, 25f, 20f, -15f), 0f, 8f, 0.15f),
            K(1.90f, A(-70f, 25f, 20f, -15f), A(-150f, 40f, -10f, -10f), 0f, 8f, 0.15f),
            K(2.25f, A(-168f, 30f, 0f, -10f), A(-168f, 30f, 0f, -10f), 0f, -10f, 0f),
            K(2.50f, A(-70f, 30f, 20f, -10f), A(-70f, 30f, 20f, -10f), 0f, 20f, 0.4f),
            K(3.70f, A(-75f, 30f, 15f, -15f), A(-75f, 30f, 15f, -15f), 0f, 12f, 0.3f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// The arms wind up overhead (pitch -170 to -178) from 0.90 to 2.25. The 2.50 key brings
        /// both down to -45 with lean 38 and drop 0.7.
        /// </summary>
        public static readonly ArmMove Hammer = new ArmMove("Hammer", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.35f, A(20f, 20f, -10f, -60f), A(20f, 20f, -10f, -60f), 0f, 15f, 0.45f),
            K(0.90f, A(-170f, 15f, 5f, -45f), A(-170f, 15f, 5f, -45f), 0f, -12f, 0f),
            K(2.25f, A(-178f, 12f, 5f, -60f), A(-178f, 12f, 5f, -60f), 0f, -16f, 0f),
            K(2.50f, A(-45f, 12f, 22f, -10f), A(-45f, 12f, 22f, -10f), 0f, 38f, 0.7f),
            K(3.70f, A(-50f, 12f, 20f, -12f), A(-50f, 12f, 20f, -12f), 0f, 30f, 0.55f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Holds a folded pose (across about 45, elbow about -105) from 0.50 to 2.20, with each
        /// channel changing by two units at most. It then opens to Out 80 at the climax.
        /// </summary>
        public static readonly ArmMove Meditate = new ArmMove("Meditate", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.50f, A(-35f, 8f, 45f, -105f), A(-35f, 8f, 45f, -105f), 0f, 6f, 0f),
            K(2.20f, A(-37f, 8f, 47f, -107f), A(-37f, 8f, 47f, -107f), 0f, 8f, 0f),
            K(2.50f, A(-130f, 80f, -20f, -10f), A(-130f, 80f, -20f, -10f), 0f, -14f, 0f),
            K(3.70f, A(-125f, 75f, -15f, -12f), A(-125f, 75f, -15f, -12f), 0f, -10f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Between keys 1.20 and 1.95 the arms split: the lead reaches across (across 60 to 62)
        /// while the off arm swings back (pitch 30 to 32), with lean 42 to 45. Both meet at pitch
        /// -150 at 2.50.
        /// </summary>
        public static readonly ArmMove Showman = new ArmMove("Showman", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-20f, 70f, 0f, -10f), A(-20f, 70f, 0f, -10f), 0f, -5f, 0f),
            K(1.20f, A(-60f, 10f, 60f, -40f), A(30f, 50f, -20f, -10f), 0f, 42f, 0.2f),
            K(1.95f, A(-65f, 12f, 62f, -45f), A(32f, 52f, -20f, -12f), 0f, 45f, 0.25f),
            K(2.50f, A(-150f, 60f, -10f, -10f), A(-150f, 60f, -10f, -10f), 0f, -14f, 0f),
            K(3.70f, A(-148f, 58f, -10f, -12f), A(-148f, 58f, -10f, -12f), 0f, -10f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Holds the arms wide (Out 80 to 86) until 2.25, then folds them across at 2.50 (across 78
        /// and 80). The folded pose stays unchanged to 3.70, and the two arms differ there by a few
        /// units.
        /// </summary>
        public static readonly ArmMove SpinFold = new ArmMove("SpinFold", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-15f, 80f, 0f, -15f), A(-15f, 80f, 0f, -15f), 0f, 0f, 0f),
            K(2.25f, A(-10f, 86f, 0f, -10f), A(-10f, 86f, 0f, -10f), 0f, -4f, 0f),
            K(2.50f, A(5f, 14f, 78f, -92f), A(5f, 16f, 80f, -88f), 0f, -8f, 0f),
            K(3.70f, A(5f, 14f, 78f, -92f), A(5f, 16f, 80f, -88f), 0f, -6f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Nine keys: a crouch at 0.35, a reach to pitch -165 by 0.60, a wide pose at 1.30, a full
        /// stretch at 2.20, and a landing at 2.50 with drop 0.95 and lean 42. At 3.75, before the
        /// return, the lead and off arms come back to one shared pose at pitch -150.
        /// </summary>
        public static readonly ArmMove Superhero = new ArmMove("Superhero", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.35f, A(20f, 30f, -10f, -90f), A(20f, 30f, -10f, -90f), 0f, 20f, 0.55f),
            K(0.60f, A(-165f, 25f, 0f, -10f), A(-165f, 25f, 0f, -10f), 0f, -10f, 0f),
            K(1.30f, A(-120f, 70f, 0f, -10f), A(-120f, 70f, 0f, -10f), 0f, -5f, 0f),
            K(2.20f, A(-175f, 10f, 5f, -5f), A(-175f, 10f, 5f, -5f), 0f, 25f, 0f),
            K(2.50f, A(-25f, 20f, 10f, -5f), A(35f, 60f, -30f, -20f), 0f, 42f, 0.95f),
            K(3.20f, A(-28f, 20f, 10f, -8f), A(35f, 60f, -30f, -20f), 0f, 40f, 0.9f),
            K(3.75f, A(-150f, 60f, -10f, -10f), A(-150f, 60f, -10f, -10f), 0f, -10f, 0.1f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// The only celebration here that sets twist: it winds from 10 to 35, then flips to -25 at
        /// the climax. Meanwhile the lead arm swings from pitch 55 back to -75 and drop rises to
        /// 0.80.
        /// </summary>
        public static readonly ArmMove Bowl = new ArmMove("Bowl", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.50f, A(-70f, 15f, 30f, -100f), A(-70f, 15f, 40f, -100f), 0f, 5f, 0f),
            K(1.40f, A(-20f, 10f, 0f, -10f), A(-60f, 40f, 0f, -20f), 10f, 15f, 0.30f),
            K(2.10f, A(55f, 15f, -10f, -10f), A(-80f, 60f, 0f, -20f), 35f, 28f, 0.60f),
            K(2.50f, A(-75f, 10f, 20f, -5f), A(-10f, 80f, 0f, -10f), -25f, 30f, 0.80f),
            K(3.70f, A(-150f, 15f, 15f, -10f), A(-10f, 80f, 0f, -10f), -15f, 12f, 0.50f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// The arms alternate between two nearly equal poses, with lean 6 and 1 and pitch differing
        /// by 5: first after 0.5 s, then every 0.25 s until 2.20. At 2.50 they open to Out 85.
        /// </summary>
        public static readonly ArmMove PhotoShoot = new ArmMove("PhotoShoot", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-85f, 20f, 40f, -120f), A(-80f, 15f, 45f, -125f), 0f, 6f, 0.15f),
            K(0.90f, A(-80f, 20f, 40f, -118f), A(-75f, 15f, 45f, -122f), 0f, 1f, 0.15f),
            K(1.15f, A(-85f, 20f, 40f, -120f), A(-80f, 15f, 45f, -125f), 0f, 6f, 0.15f),
            K(1.40f, A(-80f, 20f, 40f, -118f), A(-75f, 15f, 45f, -122f), 0f, 1f, 0.15f),
            K(1.65f, A(-85f, 20f, 40f, -120f), A(-80f, 15f, 45f, -125f), 0f, 6f, 0.15f),
            K(1.90f, A(-80f, 20f, 40f, -118f), A(-75f, 15f, 45f, -122f), 0f, 1f, 0.15f),
            K(2.20f, A(-85f, 20f, 40f, -120f), A(-80f, 15f, 45f, -125f), 0f, 8f, 0.2f),
            K(2.50f, A(-120f, 85f, -25f, -8f), A(-120f, 85f, -25f, -8f), 0f, -14f, 0f),
            K(3.70f, A(-115f, 80f, -20f, -10f), A(-115f, 80f, -20f, -10f), 0f, -10f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// The lead arm shuttles between pitch -150 and -170, and between across -15 and 20, every
        /// 0.5 s while the off arm stays at pitch -100, across 40. At 2.50 both come down to about
        /// -70 and -60 with lean 25.
        /// </summary>
        public static readonly ArmMove RodHigh = new ArmMove("RodHigh", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.50f, A(-165f, 20f, 10f, -30f), A(-100f, 20f, 40f, -60f), 0f, -6f, 0f),
            K(1.00f, A(-150f, 32f, -10f, -30f), A(-100f, 20f, 40f, -60f), 0f, -6f, 0f),
            K(1.50f, A(-170f, 15f, 20f, -30f), A(-100f, 20f, 40f, -60f), 0f, -8f, 0f),
            K(2.00f, A(-152f, 32f, -15f, -30f), A(-100f, 20f, 40f, -60f), 0f, -8f, 0f),
            K(2.30f, A(-178f, 10f, 5f, -20f), A(-105f, 20f, 40f, -60f), 0f, -12f, 0f),
            K(2.50f, A(-70f, 15f, 20f, -10f), A(-60f, 20f, 35f, -30f), 0f, 25f, 0.35f),
            K(3.70f, A(-75f, 15f, 18f, -12f), A(-62f, 20f, 33f, -32f), 0f, 18f, 0.25f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// The lead arm climbs to pitch -175 by 1.20 and nudges to -178 at 2.20 while the off arm
        /// holds Belt. The climax brings the lead arm down to -90 with lean 26.
        /// </summary>
        public static readonly ArmMove SignHigh = new ArmMove("SignHigh", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-120f, 10f, 10f, -60f), Belt, 0f, 4f, 0f),
            K(1.20f, A(-175f, 8f, 5f, -10f), Belt, 0f, -6f, 0f),
            K(2.20f, A(-178f, 8f, 5f, -8f), Belt, 0f, -10f, 0f),
            K(2.50f, A(-90f, 10f, 12f, -5f), Belt, 0f, 26f, 0.45f),
            K(3.70f, A(-92f, 10f, 12f, -8f), Belt, 0f, 20f, 0.35f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// From 0.40 to 1.90 the lead arm alternates between across 30 and across -10 every 0.30 s,
        /// for three full cycles, while the off arm holds Belt. At the climax the off arm leaves
        /// Belt and rises to pitch -140.
        /// </summary>
        public static readonly ArmMove Stir = new ArmMove("Stir", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-45f, 15f, 30f, -70f), Belt, 0f, 15f, 0.2f),
            K(0.70f, A(-50f, 25f, -10f, -70f), Belt, 0f, 15f, 0.2f),
            K(1.00f, A(-45f, 15f, 30f, -70f), Belt, 0f, 15f, 0.2f),
            K(1.30f, A(-50f, 25f, -10f, -70f), Belt, 0f, 15f, 0.2f),
            K(1.60f, A(-45f, 15f, 30f, -70f), Belt, 0f, 15f, 0.2f),
            K(1.90f, A(-50f, 25f, -10f, -70f), Belt, 0f, 15f, 0.2f),
            K(2.20f, A(-30f, 20f, 10f, -90f), Belt, 0f, 18f, 0.3f),
            K(2.50f, A(-172f, 12f, 8f, -15f), A(-140f, 60f, -10f, -10f), 0f, -14f, 0f),
            K(3.70f, A(-170f, 12f, 8f, -18f), A(-138f, 58f, -10f, -12f), 0f, -10f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Until 2.20 the lead arm lifts high (pitch -150 to -168) while the off arm extends
        /// sideways (Out 70 to 75). At 2.50 the lead lowers to -100 and the body leans forward to
        /// 16.
        /// </summary>
        public static readonly ArmMove Toast = new ArmMove("Toast", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.50f, A(-150f, 25f, 10f, -40f), A(-20f, 70f, 0f, -20f), 0f, -4f, 0f),
            K(2.20f, A(-168f, 20f, 10f, -20f), A(-15f, 75f, 0f, -18f), 0f, -8f, 0f),
            K(2.50f, A(-100f, 20f, 20f, -5f), A(-30f, 70f, -10f, -20f), 0f, 16f, 0.2f),
            K(3.70f, A(-102f, 20f, 18f, -8f), A(-28f, 68f, -10f, -20f), 0f, 12f, 0.15f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Passes 0.40 in place of CelebrationClimax, matching its own peak key at 0.40. Its last
        /// key is at 2.10 rather than the 4.40 used by the other moves that rest at Rest.
        /// </summary>
        public static readonly ArmMove Cheer = new ArmMove("Cheer", 0.40f, true, 0f, new[]
        {   // both arms shoot up then pop back down
            K(0f,    Rest, Rest),
            K(0.15f, A(20f, 30f, -10f, -80f), A(20f, 30f, -10f, -80f), 0f, 15f, 0.4f),
            K(0.40f, A(-150f, 60f, -10f, -10f), A(-150f, 60f, -10f, -10f), 0f, -14f, 0f),
            K(1.50f, A(-148f, 58f, -10f, -12f), A(-148f, 58f, -10f, -12f), 0f, -10f, 0f),
            K(2.10f, Rest, Rest),
        });

        /// <summary>
        /// Holds an aiming pose from 0.40 to 2.30, with the lead arm at pitch about -80 and the off
        /// arm at about -70 with across 40. At 2.50 the lead goes to -165 and the off arm to -140.
        /// </summary>
        public static readonly ArmMove Aim = new ArmMove("Aim", CelebrationClimax, true, 0f, new[]
        {
            K(0.00f, Rest, Rest),
            K(0.40f, A(-80f, 15f, 25f, -30f), A(-70f, 10f, 40f, -60f), 0f, 8f, 0.2f),
            K(2.30f, A(-82f, 15f, 25f, -28f), A(-72f, 10f, 40f, -58f), 0f, 10f, 0.25f),
            K(2.50f, A(-165f, 25f, 5f, -10f), A(-140f, 60f, -10f, -10f), 0f, -12f, 0f),
            K(3.70f, A(-163f, 25f, 5f, -12f), A(-138f, 58f, -10f, -12f), 0f, -10f, 0f),
            K(4.40f, Rest, Rest),
        });

        /// <summary>
        /// Passes 0.20, the time of its lunge key. Its arm poses are the ones FireBreath keys at
        /// 0.00, 0.09, 0.18 and 0.40, but here the wind-up takes 0.14 s, the hold lasts until 1.30,
        /// and the move ends at Rest.
        /// </summary>
        public static readonly ArmMove Breath = new ArmMove("Breath", 0.20f, true, 0f, new[]
        {
            K(0f,    A(-40f, 20f, 0f, -40f), A(-40f, 20f, 0f, -40f), 0f, 0f, 0f),
            K(0.14f, A(-130f, 70f, -30f, -70f), A(-130f, 70f, -30f, -70f), 0f, -18f, 0f),
            K(0.20f, A(20f, 45f, -25f, -30f),  A(20f, 45f, -25f, -30f), 0f, 26f, 0.3f),
            K(1.30f, A(25f, 48f, -25f, -28f),  A(25f, 48f, -25f, -28f), 0f, 24f, 0.28f),
            K(1.90f, Rest, Rest),
        });

        // ==================================================================
        // Per-gag hand choreography. All are absolute poses.
        // ==================================================================
        private static readonly ArmKey Free = new ArmKey(0f, 0f, 0f, 0f);

        /// <summary>
        /// Starts from a waist pose rather than Rest and ends at a different one (lead pitch -40 at
        /// 0.68). From 0.26 on, the lead arm and body use the same values that BalloonToss keys at
        /// 0.14, 0.30 and 0.55.
        /// </summary>
        public static readonly ArmMove BalloonLight = new ArmMove("BalloonLight", 0.26f, true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 15f, 0f, -35f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.07f, A(-75f, 12f, 25f, -65f), A(-70f, 12f, 40f, -75f), 0f, 3f, 0.05f),
            K(0.14f, A(-80f, 10f, 30f, -60f), A(-88f, 18f, 32f, -48f), -4f, 6f, 0.08f),
            K(0.20f, A(20f, 20f, -5f, -45f), A(-35f, 15f, 10f, -40f), 15f, 10f, 0.20f),
            K(0.26f, A(-140f, 25f, 5f, -15f), A(-20f, 15f, 0f, -30f), -10f, -6f, 0.05f),
            K(0.42f, A(-160f, 30f, 0f, -10f), A(-20f, 12f, 0f, -30f), -5f, -8f, 0f),
            K(0.68f, A(-40f, 20f, 0f, -30f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
        });
        /// <summary>
        /// The off arm is Free at every key and the bool argument is false, as in every move here
        /// whose off arm is Free. The two grind keys at 0.08 and 0.18 are identical and 0.10 s
        /// apart.
        /// </summary>
        public static readonly ArmMove BalloonRub = new ArmMove("BalloonRub", 0.24f, false, 0.5f, new[]
        {
            K(0.00f, A(-25f, 15f, 0f, -35f), Free, 0f, 0f, 0f),                      // hands at the waist
            K(0.04f, A(-105f, 32f, 35f, -110f), Free, 4f, -3f, 0f),                // press inward/up
            K(0.08f, A(-112f, 12f, 72f, -105f), Free, -8f, -5f, 0.05f),            // hard grind (pass 1)
            K(0.13f, A(-108f, 34f, 32f, -110f), Free, 6f, -3f, 0f),
            K(0.18f, A(-112f, 12f, 72f, -105f), Free, -8f, -5f, 0.05f),            // grind again (pass 2)
            K(0.24f, A(-155f, 25f, 10f, -20f), Free, -10f, -8f, 0.08f),            // flap up and away
            K(0.38f, A(-165f, 30f, 0f, -10f), Free, -5f, -8f, 0f),
            K(0.62f, A(-40f, 20f, 0f, -30f), Free, 0f, 0f, 0f),
        });
        /// <summary>
        /// Both hands pull in low at 0.08 (drop 0.18, lean 8) and throw up to pitch -150 and -145
        /// at 0.16, the time passed as the second argument. They then open to Out 48 at 0.30.
        /// </summary>
        public static readonly ArmMove BalloonRelease = new ArmMove("BalloonRelease", 0.16f, true, 0.5f, new[]
        {
            K(0.00f, A(-25f, 15f, 0f, -35f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.08f, A(-55f, 10f, 28f, -70f), A(-55f, 10f, 38f, -70f), 0f, 8f, 0.18f),
            K(0.16f, A(-150f, 18f, 12f, -22f), A(-145f, 20f, 14f, -25f), 0f, -8f, 0.02f),
            K(0.30f, A(-160f, 48f, -5f, -10f), A(-158f, 48f, -5f, -10f), 0f, -12f, 0f),
            K(0.62f, A(-40f, 20f, 0f, -30f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// A twisting throw: twist goes 30 at 0.06, -15 at 0.12, -24 at 0.17 and -25 at 0.26. The
        /// body turns through 55 units in about 0.2 s while the lead arm's across sweeps from -40
        /// to 40.
        /// </summary>
        public static readonly ArmMove BalloonFling = new ArmMove("BalloonFling", 0.12f, true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 15f, 0f, -35f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.06f, A(-60f, 75f, -40f, -50f), A(-45f, 12f, 10f, -95f), 30f, -2f, 0.1f),
            K(0.12f, A(-82f, 45f, 30f, -15f), A(-60f, 10f, 15f, -80f), -15f, 8f, 0.2f),
            K(0.17f, A(-62f, 25f, 38f, -18f), A(-102f, 14f, -2f, -4f), -24f, 12f, 0.2f),
            K(0.26f, A(-52f, 18f, 40f, -22f), A(-96f, 14f, -2f, -8f), -25f, 10f, 0.15f),
            K(0.52f, A(-30f, 15f, 5f, -35f), A(-20f, 10f, 0f, -30f), -5f, 3f, 0f),
        });
        // Ends in the exact keys of SignSlam's frame 0, so a slam picks up where the cock left off.
        public static readonly ArmMove SignCock = new ArmMove("SignCock", 0.18f, true, 0.4f, new[]
        {
            K(0.00f,  A(-175f, 8f, 0f, -8f),   A(-95f, 10f, 15f, -8f),    0f, -4f, 0.15f),   // sign held high + forward
            K(0.09f,  A(-186f, 12f, -3f, -14f), A(-90f, 14f, 10f, -10f),  10f, -8f, 0.2f),
            K(0.18f,  A(-192f, 15f, -5f, -22f), A(-85f, 18f, 6f, -12f),   18f, -10f, 0.26f),
            K(0.40f,  A(-193f, 15f, -5f, -23f), A(-85f, 18f, 6f, -12f),   19f, -11f, 0.27f), // hold = SignSlam frame 0
        });
        /// <summary>
        /// The lead arm falls from pitch -193 to -78 in 0.08 s. Sample splines each channel as a
        /// plain number, so -193 is treated as a value past -180 and is not wrapped to 167.
        /// </summary>
        public static readonly ArmMove SignSlam = new ArmMove("SignSlam", 0.08f, true, 0.6f, new[]
        {
            K(0.00f,  A(-193f, 15f, -5f, -23f), A(-85f, 18f, 6f, -12f),   19f, -11f, 0.27f), // held sign = cocked frame 0
            K(0.04f,  A(-140f, 12f, 4f, -15f),  A(-40f, 22f, -5f, -20f),   4f, 4f, 0.3f),
            K(0.08f,  A(-78f, 8f, 6f, -6f),     A(15f, 25f, -15f, -20f),  -14f, 20f, 0.45f),
            K(0.2f,  A(-74f, 8f, 8f, -8f),    A(15f, 22f, -12f, -22f),  -12f, 18f, 0.42f),
            K(0.55f,  A(-20f, 12f, 5f, -25f),   A(-15f, 10f, 0f, -25f),   -5f, 4f, 0f),
        });
        /// <summary>
        /// The off arm holds one pose (-70, 12, 5, -15) at every key while the lead arm alternates
        /// recoil and impact keys. The two impact keys are identical, so both strokes hit the same
        /// pose. The bool argument is false even though the off arm is not Free.
        /// </summary>
        public static readonly ArmMove TankPump = new ArmMove("TankPump", 0.12f, false, 0.15f, new[]
        {
            K(0.00f, A(-10f, 12f, 0f, -25f), A(-70f, 12f, 5f, -15f), 0f, 0f, 0f),
            K(0.06f, A(15f, 24f, -12f, -55f), A(-70f, 12f, 5f, -15f), -4f, 3f, 0.05f),
            K(0.12f, A(24f, 18f, -8f, -18f), A(-70f, 12f, 5f, -15f), -6f, 7f, 0.13f), // impact tap 1
            K(0.20f, A(2f, 24f, -12f, -100f), A(-70f, 12f, 5f, -15f), -2f, 3f, 0.03f),
            K(0.28f, A(24f, 18f, -8f, -18f), A(-70f, 12f, 5f, -15f), -6f, 7f, 0.13f), // impact tap 2
            K(0.36f, A(2f, 24f, -12f, -95f), A(-70f, 12f, 5f, -15f), -2f, 3f, 0.04f),
            K(0.50f, A(-10f, 12f, 0f, -25f), A(-70f, 12f, 5f, -15f), 0f, 0f, 0f),
        });

        /// <summary>
        /// Both arms lift at 0.07 with twist 20. At 0.12 the lead straightens (elbow -5), twist
        /// reverses to -10 and drop reaches 0.26, and the body stays low until 0.30.
        /// </summary>
        public static readonly ArmMove Blowtorch = new ArmMove("Blowtorch", 0.12f, true, 0.8f, new[]
        {
            K(0.00f, A(-70f, 12f, 5f, -15f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.07f, A(-105f, 20f, -10f, -40f), A(-70f, 12f, 40f, -75f), 20f, -6f, 0.1f),
            K(0.12f, A(-86f, 8f, 12f, -5f), A(-82f, 8f, 48f, -38f), -10f, 12f, 0.26f),
            K(0.30f, A(-96f, 8f, 10f, -10f), A(-84f, 8f, 46f, -42f), -6f, -5f, 0.22f),
            K(0.56f, A(-70f, 12f, 5f, -15f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
        });
        /// <summary>
        /// At 0.05 the off arm goes nearly straight up (pitch -172, elbow -140) and stays there at
        /// 0.11 while the lead arm snaps from pitch -135 to -75. The off arm then drops to -70 by
        /// 0.22.
        /// </summary>
        public static readonly ArmMove ZapperFlick = new ArmMove("ZapperFlick", 0.11f, true, 0.7f, new[]
        {
            K(0.00f, A(-70f, 12f, 5f, -15f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.05f, A(-135f, 15f, 0f, -70f), A(-172f, 25f, -20f, -140f), 10f, -8f, 0.04f),
            K(0.11f, A(-75f, 10f, 10f, -5f),  A(-168f, 25f, -20f, -135f), -12f, 10f, 0.12f),
            K(0.22f, A(-66f, 10f, 8f, -14f),  A(-70f, 22f, 8f, -65f), -6f, 5f, 0.08f),
            K(0.42f, A(-70f, 12f, 5f, -15f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
        });
        /// <summary>
        /// The lead arm rises to pitch -170 at 0.14, then sweeps across from -25 at 0.30 through 30
        /// to 85 at 0.52, while twist turns from 40 to -45. The off arm stays bent, with elbow
        /// between -80 and -85.
        /// </summary>
        public static readonly ArmMove DeconSweep = new ArmMove("DeconSweep", 0.4f, true, 0.3f, new[]
        {
            K(0.00f, A(-70f, 12f, 5f, -15f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.14f, A(-170f, 20f, 0f, -20f), A(-25f, 35f, -15f, -85f), 0f, -9f, 0f),
            K(0.30f, A(-82f, 75f, -25f, -10f), A(-25f, 35f, -15f, -85f), 40f, 4f, 0.15f),
            K(0.40f, A(-86f, 30f, 30f, -5f),  A(-30f, 30f, -10f, -80f), -15f, 10f, 0.25f),
            K(0.52f, A(-76f, 22f, 85f, -10f), A(-30f, 30f, -10f, -80f), -45f, 8f, 0.22f),
            K(0.80f, A(-70f, 12f, 5f, -15f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// At 0.10 the lead arm points out straight (elbow 0) while the off arm bends back to elbow
        /// -120. The pose holds with small changes until 0.30.
        /// </summary>
        public static readonly ArmMove SicEm = new ArmMove("SicEm", 0.10f, true, 0.8f, new[]
        {
            K(0.00f, A(-70f, 12f, 5f, -15f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.05f, A(-112f, 15f, -15f, -80f), A(-40f, 20f, 20f, -100f), 15f, -4f, 0.05f),
            K(0.10f, A(-92f, 5f, 10f, 0f),      A(-8f, 25f, -12f, -120f), -18f, 12f, 0.15f),
            K(0.30f, A(-90f, 5f, 10f, -2f),     A(-12f, 25f, -12f, -115f), -14f, 10f, 0.12f),
            K(0.50f, A(-70f, 12f, 5f, -15f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
        });
        /// <summary>
        /// Shares its start and end arm poses with RodHeave, RodJolt, RodCast and RodStrike. Here
        /// the lead arm swings wide at 0.06 (Out 70, across -45, twist 32) and crosses to across
        /// -10, twist -32, by 0.22.
        /// </summary>
        public static readonly ArmMove RodSidearm = new ArmMove("RodSidearm", 0.11f, true, 0.8f, new[]
        {
            K(0.00f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), 0f, 0f, 0f),
            K(0.06f, A(-70f, 70f, -45f, -55f), A(-25f, 10f, 45f, -85f), 32f, -2f, 0.1f),
            K(0.11f, A(-35f, 66f, -22f, -30f), A(-30f, 8f, 40f, -80f), -18f, 8f, 0.18f),
            K(0.22f, A(0f, 60f, -10f, -10f),   A(-25f, 8f, 35f, -75f), -32f, 12f, 0.16f),
            K(0.50f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), -5f, 4f, 0f),
        });
        /// <summary>
        /// Lean first tips forward to 10, then reverses to -20 at 0.12 with drop 0.32, so the body
        /// leans back while both arms come up to pitch -95 and -85.
        /// </summary>
        public static readonly ArmMove RodHeave = new ArmMove("RodHeave", 0.12f, true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), 0f, 0f, 0f),
            K(0.05f, A(-5f, 12f, 8f, -5f), A(-30f, 10f, 40f, -70f), -6f, 10f, 0.1f),
            K(0.12f, A(-95f, 10f, 0f, -12f), A(-85f, 10f, 40f, -60f), 14f, -20f, 0.32f),
            K(0.32f, A(-88f, 10f, 0f, -10f), A(-80f, 10f, 40f, -58f), 10f, -16f, 0.28f),
            K(0.65f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), 0f, 0f, 0f),
        });
        /// <summary>
        /// Three shrinking shakes, one every 0.04 s: lead pitch peaks at -47, -45 and -41 and
        /// recovers to -30 and -32 between the peaks. The second argument, 0.03, is the time of the
        /// first peak.
        /// </summary>
        public static readonly ArmMove RodJolt = new ArmMove("RodJolt", 0.03f, true, 0.3f, new[]
        {
            K(0.00f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), 0f, 0f, 0f),
            K(0.03f, A(-47f, 12f, 4f, -26f), A(-24f, 10f, 38f, -82f), 4f, -7f, 0.06f),
            K(0.07f, A(-30f, 14f, 8f, -20f), A(-20f, 10f, 35f, -74f), 0f, -3f, 0.04f),
            K(0.11f, A(-45f, 12f, 3f, -26f), A(-24f, 10f, 38f, -82f), 3f, -6f, 0.06f),
            K(0.15f, A(-32f, 14f, 8f, -20f), A(-20f, 10f, 35f, -74f), 0f, -3f, 0.04f),
            K(0.19f, A(-41f, 12f, 4f, -24f), A(-23f, 10f, 37f, -80f), 2f, -5f, 0.05f),
            K(0.40f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), 0f, 0f, 0f),
        });
        /// <summary>
        /// Drop goes slightly negative (-0.02) at the 0.08 overhead wind-up key. The 0.15 strike
        /// lands with lean 32 and drop 0.6.
        /// </summary>
        public static readonly ArmMove ShovelCleave = new ArmMove("ShovelCleave", 0.15f,
            true, 0.7f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 0f, 0f),
            K(0.08f, A(-175f, 15f, -10f, -60f), A(-162f, 15f, 8f, -66f), 18f, -16f, -0.02f),
            K(0.15f, A(-64f, 10f, 15f, -5f), A(-59f, 10f, 25f, -15f), -10f, 32f, 0.6f),
            K(0.32f, A(-66f, 10f, 15f, -8f), A(-61f, 10f, 25f, -18f), -8f, 30f, 0.55f),
            K(0.46f, A(-38f, 10f, 10f, -22f), A(-34f, 10f, 20f, -32f), 0f, 8f, 0.3f),
            K(0.72f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 3f, 0f),
        });
        /// <summary>
        /// After the strike at 0.12, the arms jitter around one pose every 0.06 s until 0.40, with
        /// pitch between -94 and -102 and twist within ±4. They return at 0.62.
        /// </summary>
        public static readonly ArmMove ShovelGround = new ArmMove("ShovelGround", 0.12f, true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 0f, 0f),
            K(0.06f, A(-140f, 12f, 20f, -35f), A(-134f, 12f, 30f, -35f), 0f, -8f, 0f),
            K(0.12f, A(-100f, 8f, 22f, -12f), A(-96f, 8f, 32f, -14f), 0f, 16f, 0.3f),
            K(0.18f, A(-98f, 11f, 20f, -10f), A(-98f, 6f, 34f, -16f), 4f, 13f, 0.26f),
            K(0.24f, A(-102f, 7f, 23f, -14f), A(-94f, 10f, 31f, -12f), -4f, 17f, 0.29f),
            K(0.30f, A(-98f, 10f, 21f, -10f), A(-97f, 7f, 33f, -15f), 3f, 14f, 0.27f),
            K(0.40f, A(-100f, 8f, 22f, -12f), A(-96f, 8f, 32f, -14f), 0f, 15f, 0.28f),
            K(0.62f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 2f, 0f),
        });
        /// <summary>
        /// The lead arm pulses between elbow -8 and -30 at 0.16, 0.28 and 0.38 while the off arm
        /// stays raised, near pitch -150 to -160 with a deep bend. Both relax by 0.90.
        /// </summary>
        public static readonly ArmMove GraveBlessing = new ArmMove("GraveBlessing", 0.16f,
            true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 0f, 0f),
            K(0.08f, A(-88f, 10f, 12f, -40f), A(-95f, 25f, 25f, -110f), 0f, 6f, 0.05f),
            K(0.16f, A(-62f, 10f, 12f, -8f), A(-150f, 28f, 30f, -128f), 0f, 28f, 0.42f),
            K(0.28f, A(-84f, 10f, 12f, -30f), A(-158f, 30f, 26f, -124f), 0f, 22f, 0.34f),
            K(0.38f, A(-62f, 10f, 12f, -8f), A(-160f, 30f, 24f, -122f), 0f, 30f, 0.44f),
            K(0.62f, A(-62f, 10f, 12f, -12f), A(-130f, 35f, 20f, -110f), 0f, 20f, 0.3f),
            K(0.90f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 2f, 0f),
        });
        /// <summary>
        /// The 0.40 and 1.10 keys are identical, yet the spline still bends between them because
        /// the outer neighbours at 0.14 and 1.35 differ: lean halfway through comes out near 22.75
        /// rather than 20. The 1.35 final key is the latest of any move below the per-gag heading.
        /// </summary>
        public static readonly ArmMove ShovelLean = new ArmMove("ShovelLean", 0.14f, true, 0.5f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 0f, 0f),
            K(0.07f, A(-125f, 12f, 22f, -30f), A(-120f, 12f, 32f, -30f), 0f, -4f, 0f),
            K(0.14f, A(-102f, 8f, 24f, -10f), A(-98f, 8f, 34f, -12f), 0f, 10f, 0.1f),
            K(0.40f, A(-100f, 6f, 26f, -14f), A(-96f, 6f, 36f, -16f), 0f, 20f, 0.12f),
            K(1.10f, A(-100f, 6f, 26f, -14f), A(-96f, 6f, 36f, -16f), 0f, 20f, 0.12f),
            K(1.35f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 0f, 0f),
        });

        /// <summary>
        /// The lead arm winds through three overhead keys (0.07, 0.13, 0.19) with twist 25, 5, 30,
        /// then strikes at 0.25 with twist -18 and drop 0.42.
        /// </summary>
        public static readonly ArmMove PillowBurst = new ArmMove("PillowBurst", 0.25f, true, 0.7f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 0f, 0f),
            K(0.07f, A(-150f, 55f, -35f, -70f), A(-50f, 15f, 35f, -100f), 25f, -6f, 0.05f),
            K(0.13f, A(-178f, 25f, 25f, -55f), A(-55f, 15f, 35f, -105f), 5f, -12f, 0.02f),
            K(0.19f, A(-160f, 60f, -40f, -95f), A(-55f, 15f, 35f, -105f), 30f, -10f, 0.1f),
            K(0.25f, A(-70f, 10f, 15f, -8f), A(-40f, 20f, 25f, -95f), -18f, 26f, 0.42f),
            K(0.34f, A(-45f, 12f, 18f, -12f), A(-35f, 18f, 20f, -90f), -12f, 22f, 0.36f),
            K(0.62f, A(-30f, 15f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 3f, 0f),
        });
        /// <summary>
        /// The off arm rises to pitch -148 and -150 with a deep bend (elbow -128 and -130) and
        /// holds from 0.12 to 0.40, while the lead arm points out nearly straight at elbow -5 to
        /// -8.
        /// </summary>
        public static readonly ArmMove Foresee = new ArmMove("Foresee", 0.12f, true, 0.8f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 0f, 0f),
            K(0.06f, A(-60f, 20f, -20f, -80f), A(-120f, 30f, 30f, -120f), 12f, -6f, 0.04f),
            K(0.12f, A(-95f, 12f, 10f, -5f), A(-148f, 25f, 32f, -128f), -10f, 6f, 0.1f),
            K(0.4f, A(-90f, 12f, 8f, -8f), A(-150f, 25f, 30f, -130f), -8f, 4f, 0.08f),
            K(0.62f, A(-30f, 15f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 0f, 0f),
        });
        /// <summary>
        /// The lead arm's across travels -70, 30, 95, 110 over 0.08 to 0.30, a 180-unit sweep,
        /// while twist turns from 50 to -65.
        /// </summary>
        public static readonly ArmMove PillowWhirl = new ArmMove("PillowWhirl", 0.14f, true, 0.4f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 0f, 0f),
            K(0.08f, A(-75f, 80f, -70f, -30f),  A(-40f, 35f, 40f, -90f), 50f, 0f, 0.15f),
            K(0.14f, A(-85f, 70f, 30f, -5f),    A(-30f, 45f, -10f, -60f), -10f, 8f, 0.25f),
            K(0.22f, A(-80f, 65f, 95f, -10f),   A(-20f, 60f, -30f, -45f), -60f, 10f, 0.25f),
            K(0.3f, A(-70f, 50f, 110f, -20f),   A(-20f, 55f, -25f, -50f), -65f, 8f, 0.2f),
            K(0.55f, A(-30f, 15f, 5f, -35f), A(-25f, 12f, 0f, -35f), -6f, 3f, 0f),
        });
        /// <summary>
        /// Both arms rise together, reaching pitch -172 by 0.18 and -176 at 0.45 before dropping
        /// back at 0.75. Like the celebrations, it passes 0 as its fourth argument.
        /// </summary>
        public static readonly ArmMove Startle = new ArmMove("Startle", 0.08f, true, 0f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 0f, 0f),
            K(0.08f, A(-150f, 45f, 0f, -45f), A(-150f, 45f, 0f, -45f), 0f, -8f, 0.12f),
            K(0.18f, A(-172f, 22f, 0f, -12f), A(-172f, 22f, 0f, -12f), 0f, -14f, 0f),
            K(0.45f, A(-176f, 18f, 0f, -18f), A(-176f, 18f, 0f, -18f), 0f, -12f, 0f),
            K(0.75f, A(-30f, 15f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 2f, 0f),
        });
        /// <summary>
        /// After the punch at 0.16 the fists pump twice, alternating pitch -138 and -168 every 0.05
        /// s. The return pose at 0.6 uses pitch -30 rather than the starting -25.
        /// </summary>
        public static readonly ArmMove PomPomBump = new ArmMove("PomPomBump", 0.05f, true, 0.4f, new[]
        {
            K(0.00f, A(-25f, 20f, 0f, -30f), A(-25f, 20f, 0f, -30f), 0f, 0f, 0f),
            K(0.05f, A(25f, 35f, -15f, -60f), A(25f, 35f, -15f, -60f), 0f, 20f, 0.5f), // grab down
            K(0.1f, A(-70f, 28f, 12f, -95f), A(-70f, 28f, 12f, -95f), 0f, 8f, 0.3f),
            K(0.16f, A(-160f, 45f, 0f, -10f), A(-160f, 45f, 0f, -10f), 0f, -12f, 0f), // fists punch up
            K(0.21f, A(-138f, 28f, 0f, -70f), A(-138f, 28f, 0f, -70f), 0f, -8f, 0.05f),
            K(0.26f, A(-168f, 55f, 0f, -5f), A(-168f, 55f, 0f, -5f), 0f, -12f, 0f),
            K(0.31f, A(-138f, 28f, 0f, -70f), A(-138f, 28f, 0f, -70f), 0f, -8f, 0.05f),
            K(0.36f, A(-168f, 55f, 0f, -8f), A(-168f, 55f, 0f, -8f), 0f, -11f, 0f),
            K(0.6f, A(-30f, 20f, 0f, -30f), A(-30f, 20f, 0f, -30f), 0f, 0f, 0f), // return home
        });
        /// <summary>
        /// Adds a 0.13 key between the first two Breath-like poses that pulls the arms further back
        /// (pitch -122, elbow -82, lean -22) before the 0.18 lunge.
        /// </summary>
        public static readonly ArmMove FireBreath = new ArmMove("FireBreath", 0.18f, true, 0.8f, new[]
        {
            K(0.00f, A(-40f, 20f, 0f, -40f), A(-40f, 20f, 0f, -40f), 0f, 0f, 0f),
            K(0.09f, A(-130f, 70f, -30f, -70f), A(-130f, 70f, -30f, -70f), 0f, -18f, 0.05f),
            K(0.13f, A(-122f, 75f, -35f, -82f), A(-122f, 75f, -35f, -82f), 0f, -22f, 0.08f),
            K(0.18f, A(20f, 45f, -25f, -30f), A(20f, 45f, -25f, -30f), 0f, 26f, 0.3f),
            K(0.4f, A(25f, 48f, -25f, -28f), A(25f, 48f, -25f, -28f), 0f, 24f, 0.28f),
            K(0.62f, A(-40f, 20f, 0f, -40f), A(-40f, 20f, 0f, -40f), 0f, 0f, 0f),           // relax
        });
        /// <summary>
        /// Both arms move together through an overhead wind-up at 0.05, then rake down to across 40
        /// by 0.18 as drop peaks at 0.32. The final pose keeps across at 5 instead of returning to
        /// 0.
        /// </summary>
        public static readonly ArmMove DoubleRake = new ArmMove("DoubleRake", 0.10f, true, 0.8f, new[]
        {
            K(0.00f, A(-40f, 20f, 0f, -40f), A(-40f, 20f, 0f, -40f), 0f, 0f, 0f),
            K(0.05f, A(-165f, 35f, -10f, -50f), A(-165f, 35f, -10f, -50f), 0f, -8f, 0.05f),
            K(0.10f, A(-95f, 25f, 25f, -15f), A(-95f, 25f, 25f, -15f), 0f, 16f, 0.25f),
            K(0.18f, A(-35f, 18f, 40f, -25f), A(-35f, 18f, 40f, -25f), 0f, 22f, 0.32f),
            K(0.4f, A(-40f, 20f, 5f, -40f), A(-40f, 20f, 5f, -40f), 0f, 5f, 0f),
        });

        /// <summary>
        /// Key times step by 0.02 to 0.06. Pitch dips to 14 at 0.26 and climbs to 78 at 0.40 while
        /// yaw ranges from -19 to 71, and the track starts and ends at pitch 50, yaw 0. SamplePole
        /// also uses this track for any other track's times before that track's sweep point.
        /// </summary>
        public static readonly PoleTrack SweepPole = new PoleTrack(
            0f,
            new[]
        {
            new PoleKey(0f,    50f,  0f),
            new PoleKey(.02f,  74f, -4f),
            new PoleKey(.04f,  61f, -10f),
            new PoleKey(.08f,  49f, 55f),
            new PoleKey(.12f,  43f, 37f),
            new PoleKey(.16f,  36f, -19f),
            new PoleKey(.20f,  24f, -13f),
            new PoleKey(.26f,  14f, 6f),
            new PoleKey(.31f,  38f, 71f),
            new PoleKey(.36f,  74f, 63f),
            new PoleKey(.40f,  78f, 32f),
            new PoleKey(.44f,  62f, 9f),
            new PoleKey(.48f,  50f, 0f)
        });

        /// <summary>
        /// Pitch rises to 92 at 0.03, dips to 35 at 0.28 and climbs to 84 at 0.47. Yaw never goes
        /// negative, and both ends sit at pitch 50, yaw 0.
        /// </summary>
        public static readonly PoleTrack SpinPole = new PoleTrack(
            0f,
            new[]
        {
            new PoleKey(0f,   50f,  0f),
            new PoleKey(.03f, 92f, 18f),
            new PoleKey(.06f, 85f,  6f),
            new PoleKey(.10f, 70f, 21f),
            new PoleKey(.16f, 67f, 23f),
            new PoleKey(.22f, 52f,  0f),
            new PoleKey(.28f, 35f, 18f),
            new PoleKey(.34f, 49f, 58f),
            new PoleKey(.40f, 80f, 61f),
            new PoleKey(.47f, 84f, 44f),
            new PoleKey(.60f, 50f, 0f)
        });

        /// <summary>
        /// Its first four keys match MopSweep's. From 0.36 it lifts both arms to pitch -150 and
        /// -140, drops into a bent pose at 0.54, and then alternates twist 26 and -20 at 0.60 and
        /// 0.67.
        /// </summary>
        public static readonly ArmMove MopSlosh = new ArmMove("MopSlosh", 0.16f, true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 20f, 0f, -30f), A(-30f, 10f, 10f, -40f), 0f, 0f, 0f),
            K(0.08f, A(-35f, 55f, -35f, -35f), A(-40f, 5f, 70f, -45f), 35f, 4f, 0.15f),
            K(0.16f, A(-60f, 30f, 30f, -20f), A(-50f, 15f, 35f, -35f), -25f, 14f, 0.30f),
            K(0.26f, A(-50f, 15f, 60f, -25f), A(-45f, 40f, -15f, -30f), -45f, 16f, 0.30f),
            K(0.36f, A(-150f, 25f, 35f, -30f), A(-140f, 15f, 25f, -40f), -30f,  -6f, 0.08f),
            K(0.44f, A(-156f, 22f, 30f, -24f), A(-146f, 12f, 20f, -34f), -24f,  -9f, 0.05f),
            K(0.54f, A(-75f, 15f, 30f, -75f), A(-70f, 10f, 30f, -80f), 5f, 12f, 0.22f),
            K(0.60f, A(-80f, 18f, 22f, -82f), A(-62f, 8f, 38f, -72f), 26f, 14f, 0.25f),
            K(0.67f, A(-66f, 14f, 34f, -66f), A(-74f, 12f, 24f, -84f), -20f, 14f, 0.25f),
            K(0.92f, A(-15f, 12f, 10f, -20f), A(-20f, 10f, 5f, -30f), -6f, 4f, 0f)
        });

        /// <summary>
        /// The leading 0.26 equals the time of MopSlosh's fourth key. The first pole key is at
        /// 0.38, so a sample between the track's sweep time and 0.38 blends from SweepPole into
        /// pitch 20, yaw -10. Integer literals here convert implicitly to float.
        /// </summary>
        public static readonly PoleTrack SloshPole = new PoleTrack(
            0.26f,
            new[]
        {
            new PoleKey(0.38f, 20, -10f),
            new PoleKey(0.46f, 15, -10f),
            new PoleKey(0.54f, 125, 0),
            new PoleKey(0.68f, 125, 0),
            new PoleKey(0.9f,   50, 0)
        });

        /// <summary>
        /// Both arms raise to pitch -115 and -105 at 0.07, then thrust down to -55 and -50 at 0.14
        /// with lean 22 and drop 0.4. They bounce once at 0.20 and settle at 0.30.
        /// </summary>
        public static readonly ArmMove MopPlunge = new ArmMove("MopPlunge", 0.14f, true, 0.7f, new[]
        {
            K(0.00f, A(-25f, 20f, 0f, -30f), A(-30f, 10f, 10f, -40f), 0f, 0f, 0f),
            K(0.07f, A(-115f, 15f, 18f, -60f), A(-105f, 10f, 32f, -70f), 8f, -8f, 0.05f),
            K(0.14f, A(-55f, 12f, 22f, -18f), A(-50f, 8f, 32f, -22f), -4f, 22f, 0.4f),
            K(0.20f, A(-48f, 18f, 18f, -28f), A(-42f, 14f, 28f, -32f), 6f, 6f, 0.28f),
            K(0.30f, A(-55f, 12f, 22f, -20f), A(-50f, 8f, 32f, -24f), 0f, 18f, 0.35f),
            K(0.56f, A(-15f, 12f, 10f, -20f), A(-20f, 10f, 5f, -30f), 0f, 4f, 0f),
        });

        /// <summary>
        /// Yaw is 0 at every key, so only pitch moves: 50 up to 100 at 0.07, down to 15 at 0.14, a
        /// bounce to 36 and 24, then back to 50 at 0.52. Its first three key times after 0 (0.07,
        /// 0.14, 0.20) equal MopPlunge's.
        /// </summary>
        public static readonly PoleTrack PlungePole = new PoleTrack(0f, new[]
        {
            new PoleKey(0.00f,  50, 0),
            new PoleKey(0.07f, 100, 0),
            new PoleKey(0.14f,  15, 0),
            new PoleKey(0.20f,  36, 0),
            new PoleKey(0.32f,  24, 0),
            new PoleKey(0.52f,  50, 0)
        });

        /// <summary>
        /// Shares its first four keys with MopSlosh, then goes straight to a low pose at 0.48
        /// instead of continuing into the lift.
        /// </summary>
        public static readonly ArmMove MopSweep = new ArmMove("MopSweep", 0.16f, true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 20f, 0f, -30f), A(-30f, 10f, 10f, -40f), 0f, 0f, 0f),
            K(0.08f, A(-35f, 55f, -35f, -35f), A(-40f, 5f, 70f, -45f), 35f, 4f, 0.15f),
            K(0.16f, A(-60f, 30f, 30f, -20f), A(-50f, 15f, 35f, -35f), -25f, 14f, 0.30f),
            K(0.26f, A(-50f, 15f, 60f, -25f), A(-45f, 40f, -15f, -30f), -45f, 16f, 0.30f),
            K(0.48f, A(-15f, 12f, 10f, -20f), A(-20f, 10f, 5f, -30f), -8f, 4f, 0f),
        });

        /// <summary>
        /// Twist swings 55 to -70, wider than in the other mop moves, while the lead arm's across
        /// goes -45, 40, 70.
        /// </summary>
        public static readonly ArmMove MopSpin = new ArmMove("MopSpin", 0.22f, true, 0.4f, new[]
        {
            K(0.00f, A(-25f, 20f, 0f, -30f), A(-30f, 10f, 10f, -40f), 0f, 0f, 0f),
            K(0.10f, A(-40f, 70f, -45f, -25f), A(-60f, 20f, 10f, -55f), 55f, 0f, 0.2f),
            K(0.22f, A(-75f, 60f, 40f, -10f), A(-70f, 30f, 50f, -35f), -40f, 12f, 0.35f),
            K(0.34f, A(-60f, 35f, 70f, -15f), A(-50f, 20f, 65f, -35f), -70f, 16f, 0.35f),
            K(0.60f, A(-15f, 12f, 10f, -20f), A(-20f, 10f, 5f, -30f), -10f, 4f, 0f),
        });

        /// <summary>
        /// Lifts the lead arm only to pitch -92 at 0.06 and flicks it forward to -8 by 0.22. Each
        /// off-arm channel stays within ten units of its start.
        /// </summary>
        public static readonly ArmMove RodCast = new ArmMove("RodCast", 0.11f, true, 0.8f, new[]
        {
            K(0.00f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), 0f, 0f, 0f),
            K(0.06f, A(-92f, 15f, -5f, -8f), A(-25f, 10f, 40f, -85f), 20f, -10f, 0.05f),
            K(0.11f, A(-40f, 10f, 10f, -5f), A(-30f, 8f, 40f, -80f), -10f, 6f, 0.12f),
            K(0.22f, A(-8f, 10f, 12f, -5f), A(-25f, 8f, 35f, -75f), -18f, 12f, 0.15f),
            K(0.50f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), -5f, 4f, 0f),
        });

        /// <summary>
        /// Only four keys: one quick tug at 0.06 (lean -14, drop 0.2), held with slight easing to
        /// 0.25, then back to the starting pose at 0.55.
        /// </summary>
        public static readonly ArmMove RodStrike = new ArmMove("RodStrike", 0.06f, true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), 0f, 0f, 0f),
            K(0.06f, A(-62f, 12f, 0f, -25f), A(-25f, 10f, 40f, -90f), 10f, -14f, 0.2f),
            K(0.25f, A(-58f, 12f, 0f, -22f), A(-25f, 10f, 40f, -85f), 6f, -10f, 0.15f),
            K(0.55f, A(-25f, 10f, 5f, -20f), A(-20f, 10f, 35f, -75f), 0f, 0f, 0f),
        });

        /// <summary>
        /// The lead arm swings wide (Out 75, across -40) with twist 30, then whips across to 45
        /// with twist -35 by 0.20, while the off arm stays Free.
        /// </summary>
        public static readonly ArmMove ChainWhip = new ArmMove("ChainWhip", 0.10f, false, 0.8f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.05f, A(-90f, 75f, -40f, -60f), Free, 30f, -4f, 0.08f),
            K(0.10f, A(-95f, 40f, 20f, -15f), Free, -15f, 8f, 0.15f),
            K(0.20f, A(-70f, 15f, 45f, -15f), Free, -35f, 14f, 0.18f),
            K(0.45f, A(-35f, 12f, 10f, -25f), Free, -6f, 3f, 0f),
        });

        /// <summary>
        /// Its first three keys match StaffStir's. Here the move settles from the 0.12 thrust into
        /// a held pose at 0.24 instead of circling.
        /// </summary>
        public static readonly ArmMove StaffJab = new ArmMove("StaffJab", 0.12f, true, 0.8f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -40f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.06f, A(-150f, 25f, -10f, -70f), A(-60f, 35f, 10f, -70f), 15f, -8f, 0f),
            K(0.12f, A(-100f, 15f, 15f, -10f), A(-40f, 45f, 20f, -50f), -15f, 10f, 0.12f),
            K(0.24f, A(-85f, 12f, 15f, -15f), A(-25f, 30f, 10f, -40f), -12f, 8f, 0.1f),
            K(0.45f, A(-35f, 15f, 5f, -35f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// Shares its first four keys with LadleChop. After the 0.14 release the arm holds near
        /// pitch -95 until 0.32.
        /// </summary>
        public static readonly ArmMove LadleLob = new ArmMove("LadleLob", 0.14f, false, 0.7f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.05f, A(35f, 18f, -10f, -35f), Free, 20f, 16f, 0.25f),
            K(0.10f, A(-60f, 12f, 5f, -20f), Free, 0f, 6f, 0.2f),
            K(0.14f, A(-100f, 10f, 10f, -10f), Free, -12f, -4f, 0.05f),
            K(0.32f, A(-95f, 10f, 8f, -20f), Free, -8f, 0f, 0f),
            K(0.55f, A(-30f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
        });

        /// <summary>
        /// The arm builds through three raised keys (pitch -140, -150, -170) while twist climbs 12,
        /// 18, 30. At 0.21 the elbow bends to -95, and the 0.27 swing straightens it to -18.
        /// </summary>
        public static readonly ArmMove LadleFlourish = new ArmMove("LadleFlourish", 0.27f, false, 0.8f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.08f, A(-140f, 28f, -5f, -30f), Free, 12f, -4f, 0.06f),
            K(0.16f, A(-150f, 20f, 0f, -20f), Free, 18f, -8f, 0.1f),
            K(0.21f, A(-170f, 20f, -6f, -95f), Free, 30f, -10f, 0.14f),
            K(0.27f, A(-105f, 12f, 12f, -18f), Free, -18f, 14f, 0.3f),
            K(0.37f, A(-55f, 10f, 30f, -12f), Free, -32f, 22f, 0.38f),
            K(0.68f, A(-30f, 12f, 0f, -35f), Free, -4f, 3f, 0f),
        });

        /// <summary>
        /// Continues past the opening it shares with LadleLob: from the 0.14 release it lifts again
        /// to pitch -160 at 0.21, then chops down to -55 at 0.27 with lean 22.
        /// </summary>
        public static readonly ArmMove LadleChop = new ArmMove("LadleChop", 0.14f, false, 0.7f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.05f, A(35f, 18f, -10f, -35f), Free, 20f, 16f, 0.25f),
            K(0.10f, A(-60f, 12f, 5f, -20f), Free, 0f, 6f, 0.2f),
            K(0.14f, A(-100f, 10f, 10f, -10f), Free, -12f, -4f, 0.05f),
            K(0.21f, A(-160f, 18f, -5f, -85f), Free, 12f, -8f, 0.04f),
            K(0.27f, A(-55f, 10f, 22f, -8f), Free, -22f, 22f, 0.32f),
            K(0.34f, A(-48f, 10f, 24f, -12f), Free, -20f, 20f, 0.3f),
            K(0.55f, A(-30f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
        });

        /// <summary>
        /// The lead arm dips to pitch 25 with lean 10 at 0.06, then tosses up to -140 by 0.14 and
        /// -160 by 0.30.
        /// </summary>
        public static readonly ArmMove BalloonToss = new ArmMove("BalloonToss", 0.14f, false, 0.6f, new[]
        {
            K(0.00f, A(-25f, 15f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.06f, A(25f, 20f, -5f, -45f), Free, 15f, 10f, 0.2f),
            K(0.14f, A(-140f, 25f, 5f, -15f), Free, -10f, -6f, 0.05f),
            K(0.30f, A(-160f, 30f, 0f, -10f), Free, -5f, -8f, 0f),
            K(0.55f, A(-40f, 20f, 0f, -30f), Free, 0f, 0f, 0f),
        });

        /// <summary>
        /// Ends on the same arm poses and body values (twist 0, lean -4, drop 0.15) as SignCock's
        /// first key. SignGo starts from the same arm poses but with zero body values.
        /// </summary>
        public static readonly ArmMove SignStop = new ArmMove("SignStop", 0.13f, true, 0.3f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -30f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.06f, A(-90f, 20f, 10f, -80f), A(-30f, 20f, 0f, -60f), 10f, 6f, 0.2f),
            K(0.13f, A(-178f, 8f, 0f, -5f), A(-100f, 10f, 15f, -5f), -5f, -8f, 0.35f),
            K(0.35f, A(-175f, 8f, 0f, -8f), A(-95f, 10f, 15f, -8f), 0f, -4f, 0.15f),
        });

        /// <summary>
        /// The lead arm drops from the raised pose to pitch -97 at 0.14 while twist swings from 25
        /// to -26, a 51-unit turn in 0.07 s.
        /// </summary>
        public static readonly ArmMove SignGo = new ArmMove("SignGo", 0.14f, true, 0.5f, new[]
        {
            K(0.00f, A(-175f, 8f, 0f, -8f), A(-95f, 10f, 15f, -8f), 0f, 0f, 0f),
            K(0.07f, A(-165f, 25f, -20f, -40f), A(-60f, 25f, -10f, -30f), 25f, -8f, 0.1f),
            K(0.14f, A(-97f, 14f, 16f, -10f), A(10f, 25f, -15f, -20f), -26f, 14f, 0.3f),
            K(0.24f, A(-92f, 12f, 18f, -12f), A(15f, 20f, -10f, -25f), -22f, 12f, 0.25f),
            K(0.50f, A(-20f, 12f, 5f, -25f), A(-15f, 10f, 0f, -25f), -5f, 4f, 0f),
        });

        /// <summary>
        /// A one-arm overhead swing: pitch goes from -170 at 0.06 to -70 at 0.12, with lean 22 and
        /// drop 0.35.
        /// </summary>
        public static readonly ArmMove PillowOverhead = new ArmMove("PillowOverhead", 0.12f, false, 0.6f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.06f, A(-170f, 15f, -5f, -75f), Free, 10f, -10f, 0.05f),
            K(0.12f, A(-70f, 12f, 15f, -10f), Free, -10f, 22f, 0.35f),
            K(0.22f, A(-50f, 12f, 15f, -15f), Free, -8f, 18f, 0.3f),
            K(0.45f, A(-30f, 15f, 0f, -35f), Free, 0f, 4f, 0f),
        });

        /// <summary>
        /// A side swing: the lead arm's across goes -45, 35, 65 while twist goes 40, -30, -50.
        /// </summary>
        public static readonly ArmMove PillowSide = new ArmMove("PillowSide", 0.12f, false, 0.6f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.06f, A(-80f, 70f, -45f, -40f), Free, 40f, 2f, 0.1f),
            K(0.12f, A(-85f, 40f, 35f, -10f), Free, -30f, 10f, 0.2f),
            K(0.22f, A(-70f, 20f, 65f, -15f), Free, -50f, 12f, 0.2f),
            K(0.45f, A(-30f, 15f, 5f, -35f), Free, -6f, 3f, 0f),
        });

        /// <summary>
        /// Only four keys: a bent backswing at 0.07 (elbow -100), an extended push at 0.14 (elbow
        /// -10), then by 0.40 a pose whose pitch, -40, differs from the starting -30.
        /// </summary>
        public static readonly ArmMove Shoo = new ArmMove("Shoo", 0.14f, false, 0.5f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -40f), Free, 0f, 0f, 0f),
            K(0.07f, A(-60f, 20f, -25f, -100f), Free, 15f, 0f, 0f),
            K(0.14f, A(-100f, 25f, 25f, -10f), Free, -15f, 6f, 0.05f),
            K(0.40f, A(-40f, 15f, 0f, -40f), Free, 0f, 0f, 0f),
        });

        /// <summary>
        /// The 0.12 and 0.25 keys are identical, and the 0.07 and 0.19 keys differ by at most six
        /// units, so the arms squeeze and release twice.
        /// </summary>
        public static readonly ArmMove SmokerStoke = new ArmMove("SmokerStoke", 0.12f, true, 0.3f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 0f, 0f),
            K(0.07f, A(-135f, 28f, 20f, -95f), A(-115f, 15f, 55f, -110f), 12f, -8f, 0.08f),
            K(0.12f, A(-140f, 28f, 22f, -105f), A(-120f, 15f, 62f, -128f), 15f, -10f, 0.16f),
            K(0.19f, A(-136f, 28f, 20f, -96f), A(-114f, 15f, 54f, -104f), 12f, -8f, 0.08f),
            K(0.25f, A(-140f, 28f, 22f, -105f), A(-120f, 15f, 62f, -128f), 15f, -10f, 0.16f),
            K(0.55f, A(-25f, 12f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 0f, 0f),
        });

        /// <summary>
        /// Raises the lead arm straight up (pitch -176, elbow -5) at 0.11 and holds it at 0.22,
        /// then bends it to elbow -100 at 0.33 as drop rises to 0.18.
        /// </summary>
        public static readonly ArmMove CallThunder = new ArmMove("CallThunder", 0.11f, false, 0.2f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.06f, A(-120f, 20f, -5f, -75f), Free, 8f, -4f, 0.1f),
            K(0.11f, A(-176f, 12f, 0f, -5f), Free, -4f, -10f, 0.02f),
            K(0.22f, A(-170f, 12f, 0f, -12f), Free, 0f, -8f, 0f),
            K(0.33f, A(-125f, 16f, 6f, -100f), Free, 0f, 3f, 0.18f),
            K(0.60f, A(-25f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
        });

        /// <summary>
        /// A curl repeated twice: the elbow goes -15, -105, -25, -105 at 0.08, 0.16, 0.26 and 0.34
        /// while pitch stays between -90 and -95.
        /// </summary>
        public static readonly ArmMove Beckon = new ArmMove("Beckon", 0.16f, false, 0.4f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.08f, A(-95f, 25f, 15f, -15f), Free, 0f, 2f, 0f),
            K(0.16f, A(-90f, 22f, 20f, -105f), Free, 5f, -2f, 0f),
            K(0.26f, A(-95f, 25f, 15f, -25f), Free, 0f, 2f, 0f),
            K(0.34f, A(-90f, 22f, 20f, -105f), Free, 5f, -2f, 0f),
            K(0.60f, A(-25f, 12f, 0f, -35f), Free, 0f, 0f, 0f),
        });

        /// <summary>
        /// The keys from 0.05 to 0.28 alternate between two poses that differ mostly in the elbows.
        /// The final key at 0.45 is not the starting pose.
        /// </summary>
        public static readonly ArmMove SmokerBlast = new ArmMove("SmokerBlast", 0.05f, true, 0.8f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -35f), A(-25f, 12f, 0f, -35f), 0f, 0f, 0f),
            K(0.05f, A(-85f, 15f, 25f, -40f), A(-78f, 12f, 60f, -55f), -20f, 14f, 0.2f),
            K(0.12f, A(-90f, 15f, 25f, -30f), A(-84f, 12f, 52f, -30f), -22f, 16f, 0.24f),
            K(0.20f, A(-87f, 15f, 25f, -38f), A(-78f, 12f, 60f, -55f), -20f, 15f, 0.2f),
            K(0.28f, A(-90f, 15f, 25f, -30f), A(-84f, 12f, 52f, -30f), -22f, 16f, 0.24f),
            K(0.45f, A(-60f, 15f, 15f, -40f), A(-40f, 12f, 10f, -60f), -8f, 6f, 0.08f),
        });

        /// <summary>
        /// Shares its first three keys with StrobeJolt. The 0.10 key adds twist 3 and lean -8, and
        /// at 0.25 the arms are back in the 0.06 pose.
        /// </summary>
        public static readonly ArmMove Snapshot = new ArmMove("Snapshot", 0.10f, true, 0.8f, new[]
        {
            K(0.00f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
            K(0.06f, A(-70f, 15f, 35f, -95f), A(-70f, 15f, 35f, -95f), 0f, -2f, 0f),
            K(0.10f, A(-74f, 15f, 35f, -101f), A(-74f, 15f, 35f, -101f), 3f, -8f, 0f),
            K(0.25f, A(-70f, 15f, 35f, -95f), A(-70f, 15f, 35f, -95f), 0f, -3f, 0f),
            K(0.50f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// Shares its first three keys with ShovelChop's counterpart ShovelDig. Here the arms hold
        /// the 0.12 strike with small easing to 0.24, and the final key still carries lean 5 and
        /// drop 0.05.
        /// </summary>
        public static readonly ArmMove ShovelChop = new ArmMove("ShovelChop", 0.12f, true, 0.7f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 0f, 0f),
            K(0.06f, A(-165f, 15f, -5f, -55f), A(-150f, 15f, 10f, -60f), 12f, -10f, 0.05f),
            K(0.12f, A(-60f, 10f, 15f, -5f), A(-55f, 10f, 25f, -15f), -8f, 30f, 0.55f),
            K(0.24f, A(-50f, 10f, 15f, -10f), A(-45f, 10f, 25f, -20f), -6f, 28f, 0.5f),
            K(0.55f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 5f, 0.05f),
        });

        /// <summary>
        /// After the shared strike the arms lever up at 0.38: the off arm's across flips to -25,
        /// Out rises to 45, and twist reaches -40. They return at 0.65.
        /// </summary>
        public static readonly ArmMove ShovelDig = new ArmMove("ShovelDig", 0.12f, true, 0.7f, new[]
        {
            K(0.00f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), 0f, 0f, 0f),
            K(0.06f, A(-165f, 15f, -5f, -55f), A(-150f, 15f, 10f, -60f), 12f, -10f, 0.05f),
            K(0.12f, A(-60f, 10f, 15f, -5f), A(-55f, 10f, 25f, -15f), -8f, 30f, 0.55f),
            K(0.24f, A(-45f, 12f, 20f, -15f), A(-40f, 10f, 30f, -25f), -15f, 26f, 0.5f),
            K(0.38f, A(-135f, 15f, 45f, -40f), A(-125f, 45f, -25f, -35f), -40f, -6f, 0.15f),
            K(0.65f, A(-25f, 12f, 0f, -30f), A(-25f, 12f, 10f, -40f), -5f, 0f, 0f),
        });

        /// <summary>
        /// The body crouches at 0.05 (lean 18, drop 0.45), then both arms shoot to pitch -165 at
        /// 0.15. The second argument, 0.05, is the time of the crouch key rather than the raised
        /// one.
        /// </summary>
        public static readonly ArmMove BodyBump = new ArmMove("BodyBump", 0.05f, true, 0.4f, new[]
        {
            K(0.00f, A(-25f, 20f, 0f, -30f), A(-25f, 20f, 0f, -30f), 0f, 0f, 0f),
            K(0.05f, A(20f, 40f, -15f, -40f), A(20f, 40f, -15f, -40f), 0f, 18f, 0.45f),
            K(0.15f, A(-165f, 50f, 0f, -15f), A(-165f, 50f, 0f, -15f), 0f, -12f, 0f),
            K(0.30f, A(-150f, 55f, 0f, -20f), A(-150f, 55f, 0f, -20f), 0f, -8f, 0f),
            K(0.55f, A(-30f, 20f, 0f, -30f), A(-30f, 20f, 0f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// A wide backswing (pitch -150, Out 65) at 0.05, then a swipe across to 55 with twist -35
        /// by 0.18; the off arm stays Free.
        /// </summary>
        public static readonly ArmMove ClawSwipe = new ArmMove("ClawSwipe", 0.10f, false, 0.8f, new[]
        {
            K(0.00f, A(-40f, 20f, 0f, -40f), Free, 0f, 0f, 0f),
            K(0.05f, A(-150f, 65f, -25f, -60f), Free, 30f, -4f, 0.1f),
            K(0.10f, A(-90f, 35f, 30f, -15f), Free, -15f, 14f, 0.2f),
            K(0.18f, A(-40f, 15f, 55f, -25f), Free, -35f, 18f, 0.25f),
            K(0.34f, A(-35f, 18f, 10f, -35f), Free, -5f, 6f, 0f),
        });

        /// <summary>
        /// Only 0.02 s separate the 0.04 wind-up from the 0.06 release, and the second argument
        /// marks the release.
        /// </summary>
        public static readonly ArmMove CardFlick = new ArmMove("CardFlick", 0.06f, false, 0.8f, new[]
        {
            K(0.00f, A(-40f, 15f, 0f, -40f), Free, 0f, 0f, 0f),
            K(0.04f, A(-85f, 60f, -40f, -70f), Free, 30f, 0f, 0.05f),
            K(0.06f, A(-90f, 30f, 20f, -20f), Free, -10f, 4f, 0.08f),
            K(0.14f, A(-80f, 15f, 55f, -20f), Free, -35f, 8f, 0.1f),
            K(0.34f, A(-40f, 15f, 5f, -35f), Free, -5f, 0f, 0f),
        });

        /// <summary>
        /// Both arms dip to pitch 15 with lean 25 and drop 0.5 at 0.08, then heave up to -150 and
        /// -140 at 0.16.
        /// </summary>
        public static readonly ArmMove CoolerHeave = new ArmMove("CoolerHeave", 0.16f, true, 0.6f, new[]
        {
            K(0.00f, A(-25f, 15f, 0f, -40f), A(-25f, 15f, 0f, -40f), 0f, 0f, 0f),
            K(0.08f, A(15f, 8f, 15f, -50f), A(15f, 8f, 15f, -50f), 0f, 25f, 0.5f),
            K(0.16f, A(-150f, 12f, 15f, -30f), A(-140f, 12f, 15f, -35f), 0f, -12f, 0.05f),
            K(0.28f, A(-120f, 15f, 15f, -20f), A(-100f, 15f, 15f, -30f), 0f, 6f, 0.1f),
            K(0.55f, A(-25f, 15f, 0f, -40f), A(-25f, 15f, 0f, -40f), 0f, 0f, 0f),
        });

        /// <summary>
        /// Starts like Snapshot: the 0.07 and 0.12 keys are within two units of Snapshot's 0.06 and
        /// 0.10 keys. It then kicks up to pitch -112 and -110 with lean -17 at 0.17 and eases back
        /// over the next 0.25 s.
        /// </summary>
        public static readonly ArmMove MuzzleKick = new ArmMove("MuzzleKick", 0.12f, true, 0.8f, new[]
        {
            K(0.00f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
            K(0.07f, A(-71f, 15f, 35f, -96f), A(-71f, 15f, 35f, -96f), 0f, -2f, 0f),
            K(0.12f, A(-76f, 15f, 35f, -103f), A(-76f, 15f, 35f, -103f), 3f, -6f, 0f),
            K(0.17f, A(-112f, 18f, 31f, -84f), A(-110f, 18f, 31f, -86f), 7f, -17f, 0.08f),
            K(0.28f, A(-96f, 16f, 33f, -92f), A(-95f, 16f, 33f, -93f), 4f, -11f, 0.12f),
            K(0.42f, A(-74f, 15f, 35f, -98f), A(-74f, 15f, 35f, -98f), 0f, -2f, 0f),
            K(0.62f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// From 0.14 to 0.26 the two arms trade two poses every 0.04 s, the lead taking one while
        /// the off arm takes the other, so they jitter in opposite directions.
        /// </summary>
        public static readonly ArmMove StrobeJolt = new ArmMove("StrobeJolt", 0.10f, true, 0.8f, new[]
        {
            K(0.00f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
            K(0.06f, A(-70f, 15f, 35f, -95f), A(-70f, 15f, 35f, -95f), 0f, -2f, 0f),
            K(0.10f, A(-74f, 15f, 35f, -101f), A(-74f, 15f, 35f, -101f), 3f, -8f, 0f),
            K(0.14f, A(-79f, 19f, 32f, -109f), A(-66f, 12f, 38f, -88f), -5f, -4f, 0.04f),
            K(0.18f, A(-66f, 12f, 38f, -89f), A(-79f, 19f, 32f, -107f), 6f, -10f, 0f),
            K(0.22f, A(-78f, 18f, 33f, -105f), A(-67f, 13f, 37f, -91f), -4f, -5f, 0.03f),
            K(0.26f, A(-69f, 14f, 36f, -95f), A(-75f, 16f, 34f, -100f), 3f, -7f, 0f),
            K(0.50f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// Both arms rise together, staying within two units of each other at every key, to pitch
        /// -176 at 0.28, and hold near -167 at 0.45.
        /// </summary>
        public static readonly ArmMove HaloRaise = new ArmMove("HaloRaise", 0.28f, true, 0.4f, new[]
        {
            K(0.00f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
            K(0.10f, A(-150f, 20f, 14f, -42f), A(-148f, 20f, 14f, -44f), 0f, -4f, 0f),
            K(0.20f, A(-171f, 17f, 8f, -26f), A(-170f, 17f, 8f, -27f), 0f, -8f, 0.03f),
            K(0.28f, A(-176f, 17f, 6f, -22f), A(-175f, 17f, 6f, -23f), 0f, -11f, 0f),
            K(0.45f, A(-167f, 18f, 8f, -30f), A(-166f, 18f, 8f, -31f), 0f, -6f, 0f),
            K(0.75f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// The lead arm stays near (-70, 15, 35, -95) while the off arm steps every 0.05 s from
        /// 0.10 to 0.40. Its pitch goes -44, -62, -80, -62 and its elbow -95, -119, -95, -71,
        /// cycling these four poses across seven keys.
        /// </summary>
        public static readonly ArmMove FilmCrank = new ArmMove("FilmCrank", 0.10f, true, 0.8f, new[]
        {
            K(0.00f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
            K(0.06f, A(-70f, 15f, 35f, -95f), A(-58f, 28f, 14f, -76f), 0f, -2f, 0f),
            K(0.10f, A(-74f, 15f, 35f, -101f), A(-44f, 30f, 12f, -95f), 3f, -8f, 0f),
            K(0.15f, A(-73f, 15f, 35f, -100f), A(-62f, 30f, 12f, -119f), 2f, -6f, 0f),
            K(0.20f, A(-72f, 15f, 35f, -98f), A(-80f, 30f, 12f, -95f), 1f, -5f, 0f),
            K(0.25f, A(-70f, 15f, 35f, -95f), A(-62f, 30f, 12f, -71f), 0f, -3f, 0f),
            K(0.30f, A(-68f, 14f, 33f, -90f), A(-44f, 30f, 12f, -95f), 0f, -3f, 0f),
            K(0.35f, A(-65f, 14f, 31f, -82f), A(-62f, 30f, 12f, -119f), 0f, -2f, 0f),
            K(0.40f, A(-60f, 13f, 27f, -68f), A(-80f, 30f, 12f, -95f), 0f, -1f, 0f),
            K(0.50f, A(-45f, 10f, 15f, -30f), A(-45f, 10f, 15f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// Swings the lead arm overhead for three keys (pitch -158, -168, -160) while twist builds
        /// 6, 12, 18. It then casts out wide at 0.22 and across to 45 by 0.36.
        /// </summary>
        public static readonly ArmMove HookWhirl = new ArmMove("HookWhirl", 0.26f, false, 0.8f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -35f), Free, 0f, 0f, 0f),
            K(0.06f, A(-158f, 18f, 8f, -30f), Free, 6f, -5f, 0.04f),
            K(0.12f, A(-168f, 22f, 0f, -22f), Free, 12f, -8f, 0.06f),
            K(0.17f, A(-160f, 30f, -10f, -28f), Free, 18f, -8f, 0.08f),
            K(0.22f, A(-105f, 80f, -40f, -60f), Free, 32f, -4f, 0.12f),
            K(0.26f, A(-95f, 40f, 20f, -15f), Free, -15f, 8f, 0.18f),
            K(0.36f, A(-70f, 15f, 45f, -15f), Free, -35f, 16f, 0.24f),
            K(0.62f, A(-35f, 12f, 10f, -25f), Free, -6f, 3f, 0f),
        });

        /// <summary>
        /// The lead elbow stays folded past -155 from 0.10 to 0.37 while the arm rises to pitch
        /// -176 and comes down to -128. At 0.48 it opens to Out 75 and elbow -105.
        /// </summary>
        public static readonly ArmMove StaffFlourish = new ArmMove("StaffFlourish", 0.27f, true, 0.8f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -40f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.045f, A(-95f, 80f, -25f, -115f), A(-60f, 30f, 15f, -70f), 4f, -2f, 0.02f),
            K(0.10f, A(-160f, 30f, 0f, -158f), A(-100f, 40f, 20f, -90f), 8f, -6f, 0.04f),
            K(0.16f, A(-172f, 18f, 0f, -165f), A(-130f, 45f, 25f, -100f), 14f, -10f, 0.06f),
            K(0.21f, A(-176f, 22f, -6f, -170f), A(-80f, 30f, 25f, -60f), 22f, -12f, 0.08f),
            K(0.27f, A(-135f, 12f, 12f, -160f), A(-40f, 40f, 15f, -40f), -16f, 14f, 0.26f),
            K(0.37f, A(-128f, 10f, 12f, -156f), A(-30f, 35f, 10f, -35f), -18f, 16f, 0.28f),
            K(0.48f, A(-90f, 75f, -10f, -105f), A(-25f, 20f, 5f, -32f), -8f, 8f, 0.12f),
            K(0.65f, A(-35f, 15f, 5f, -35f), A(-20f, 10f, 0f, -30f), 0f, 2f, 0f),
        });

        /// <summary>
        /// After the three shared jab keys, the lead arm circles overhead with the elbow between
        /// -150 and -168 while across moves 0, 25, 40, 0, one step every 0.07 s.
        /// </summary>
        public static readonly ArmMove StaffStir = new ArmMove("StaffStir", 0.12f, true, 0.8f, new[]
        {
            K(0.00f, A(-30f, 15f, 0f, -40f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
            K(0.06f, A(-150f, 25f, -10f, -70f), A(-60f, 35f, 10f, -70f), 15f, -8f, 0f),
            K(0.12f, A(-100f, 15f, 15f, -10f), A(-40f, 45f, 20f, -50f), -15f, 10f, 0.12f),
            K(0.20f, A(-160f, 45f, 0f, -160f), A(-45f, 40f, 15f, -60f), -2f, 2f, 0.08f),
            K(0.27f, A(-150f, 20f, 25f, -150f), A(-50f, 35f, 15f, -65f), -8f, 4f, 0.06f),
            K(0.34f, A(-165f, 5f, 40f, -160f), A(-50f, 35f, 15f, -65f), -4f, 0f, 0.05f),
            K(0.41f, A(-178f, 20f, 0f, -168f), A(-45f, 35f, 10f, -60f), 6f, -4f, 0.04f),
            K(0.62f, A(-35f, 15f, 5f, -35f), A(-20f, 10f, 0f, -30f), 0f, 0f, 0f),
        });

        /// <summary>
        /// The second argument, 0.145, falls between the 0.11 and 0.15 keys rather than on one. The
        /// lead arm reaches back (Out 85, twist 42) at 0.11 and comes over to pitch -110 by 0.15.
        /// </summary>
        public static readonly ArmMove Overhand = new ArmMove("Overhand", 0.145f, true, 0.8f, new[]
        {
            K(0.00f, A(-20f, 15f, 0f, -45f), A(-20f, 10f, 0f, -20f), 0f, 0f, 0f),
            K(0.06f, A(-70f, 65f, -30f, -70f), A(-60f, 10f, -25f, -20f), 25f, -5f, 0.06f),
            K(0.11f, A(-115f, 85f, -25f, -95f), A(-85f, 8f, -40f, -12f), 42f, -9f, 0.15f),
            K(0.15f, A(-110f, 18f, 8f, -25f), A(-45f, 10f, 25f, -95f), -12f, 10f, 0.3f),
            K(0.24f, A(-50f, 8f, 32f, -12f), A(5f, 12f, 5f, -70f), -32f, 18f, 0.25f),
            K(0.42f, A(-70f, 12f, 12f, -22f), A(-10f, 10f, 0f, -30f), -8f, 4f, 0f),
        });

        /// <summary>
        /// Both arms follow Overhand's lead-arm times with nearly the same poses, but twist stays
        /// 0; lean instead goes -6 and -12 backward, then 12 and 20 forward.
        /// </summary>
        public static readonly ArmMove DoubleOverhand = new ArmMove("DoubleOverhand", 0.145f, true, 0.8f, new[]
        {
            K(0.00f, A(-20f, 15f, 0f, -45f), A(-20f, 15f, 0f, -45f), 0f, 0f, 0f),
            K(0.06f, A(-70f, 65f, -30f, -70f), A(-70f, 65f, -30f, -70f), 0f, -6f, 0.06f),
            K(0.11f, A(-115f, 85f, -25f, -95f), A(-115f, 85f, -25f, -95f), 0f, -12f, 0.15f),
            K(0.15f, A(-110f, 20f, 12f, -25f), A(-110f, 20f, 12f, -25f), 0f, 12f, 0.3f),
            K(0.24f, A(-50f, 10f, 30f, -12f), A(-50f, 10f, 30f, -12f), 0f, 20f, 0.25f),
            K(0.42f, A(-70f, 14f, 10f, -22f), A(-70f, 14f, 10f, -22f), 0f, 4f, 0f),
        });

        /// <summary>
        /// The arms start the move apart at 0.12 (lead pitch 30, off across 60, twist 48) and share
        /// one pose from 0.19 onward.
        /// </summary>
        public static readonly ArmMove Cast = new ArmMove("Cast", 0.18f, true, 0.8f, new[]
        {
            K(0.00f, A(-20f, 12f, 0f, -40f), A(-20f, 12f, 0f, -40f), 0f, 0f, 0f),
            K(0.12f, A(30f, 18f, -15f, -45f), A(-40f, 5f, 60f, -55f), 48f, 14f, 0.45f),
            K(0.19f, A(-105f, 30f, 5f, -15f), A(-105f, 30f, 5f, -15f), -6f, -2f, 0.15f),
            K(0.30f, A(-125f, 48f, -5f, -8f), A(-125f, 48f, -5f, -8f), 0f, -10f, 0f),
            K(0.50f, A(-60f, 25f, 0f, -20f), A(-60f, 25f, 0f, -20f), 0f, 0f, 0f),
        });

        /// <summary>
        /// Opens from a non-neutral body (twist -5, lean 5) and pulls back to pitch 25 with twist
        /// 32 and lean -12 at 0.07.
        /// </summary>
        public static readonly ArmMove Yank = new ArmMove("Yank", 0.06f, false, 0.5f, new[]
        {
            K(0.00f, A(-80f, 15f, 10f, -20f), A(-20f, 10f, 0f, -20f), -5f, 5f, 0f),
            K(0.07f, A(25f, 20f, -15f, -95f), A(10f, 15f, 0f, -40f), 32f, -12f, 0.25f),
            K(0.16f, A(20f, 18f, -10f, -90f), A(5f, 12f, 0f, -35f), 25f, -8f, 0.2f),
            K(0.32f, A(-30f, 15f, 5f, -45f), A(-10f, 10f, 0f, -25f), 5f, 0f, 0f),
        });

        /// <summary>
        /// Both arms pull together to pitch 25, elbow -95 at 0.08, with lean -18 and drop 0.35.
        /// </summary>
        public static readonly ArmMove YankBoth = new ArmMove("YankBoth", 0.07f, true, 0.6f, new[]
        {
            K(0.00f, A(-75f, 12f, 15f, -20f), A(-75f, 12f, 15f, -20f), 0f, 6f, 0f),
            K(0.08f, A(25f, 22f, -10f, -95f), A(25f, 22f, -10f, -95f), 0f, -18f, 0.35f),
            K(0.20f, A(20f, 20f, -5f, -90f), A(20f, 20f, -5f, -90f), 0f, -12f, 0.25f),
            K(0.38f, A(-35f, 15f, 5f, -40f), A(-35f, 15f, 5f, -40f), 0f, 0f, 0f),
        });

        /// <summary>
        /// The lead arm starts overhead at pitch -165 and throws down to -70 by 0.22, while the off
        /// arm starts at Belt's values and eases to (0, 20, 0, -50).
        /// </summary>
        public static readonly ArmMove LassoToss = new ArmMove("LassoToss", 0.10f, true, 0.8f, new[]
        {
            K(0.00f, A(-165f, 18f, 0f, -35f), A(15f, 40f, -10f, -95f), 10f, -6f, 0f),
            K(0.05f, A(-155f, 22f, -8f, -45f), A(15f, 40f, -10f, -95f), 22f, -8f, 0f),
            K(0.11f, A(-100f, 15f, 10f, -10f), A(10f, 35f, -5f, -90f), -15f, 10f, 0.04f),
            K(0.22f, A(-70f, 10f, 20f, -10f), A(5f, 30f, 0f, -80f), -20f, 12f, 0f),
            K(0.36f, A(-75f, 12f, 10f, -20f), A(0f, 20f, 0f, -50f), -5f, 3f, 0f),
        });

        // Sample a pole track at time t. Before the track's sweep time the shared
        // SweepPole drives the pole; keys are eased between with Smooth01.
        public static bool SamplePole(PoleTrack track, float t, out float pitch, out float yaw)
        {
            // The defaults are written first, so every false return hands back pitch PoleRest and
            // yaw 0.
            pitch = PoleRest;
            yaw = 0f;
            // A null track, or a time at or past the track's Length, returns false with those
            // defaults.
            if (track == null || t >= track.Length) return false;
            if (t < track.Sweep)
            {
                // The nested call's result flag is not checked; this branch reports true with
                // whatever angles SweepPole's sampling wrote.
                SamplePole(SweepPole, t, out pitch, out yaw);
                return true;
            }
            var k = track.Keys;
            // An empty key array returns false with the defaults.
            if (k.Length == 0) return false;
            // Times up to and including the first key's time are handled here.
            if (t <= k[0].T)
            {
                // With a sweep time of zero or less, the first key's angles are held for every t
                // up to that key.
                if (track.Sweep <= 0f)
                {
                    pitch = k[0].Pitch;
                    yaw = k[0].Yaw;
                    return true;
                }
                // Otherwise the blend starts from SweepPole's angles at the sweep time and moves
                // toward the first key.
                SamplePole(SweepPole, track.Sweep, out float sweepPitch, out float sweepYaw);
                // The fraction runs from 0 at the sweep time to 1 at the first key; the 0.0001
                // floor keeps the division finite when the two coincide. Example: with a sweep of
                // 0.26 and a first key at 0.38, t = 0.32 gives (0.32 - 0.26) / 0.12 = 0.5 before
                // easing.
                float w = ProcAnim.Smooth01((t - track.Sweep) / Mathf.Max(0.0001f, k[0].T - track.Sweep));
                pitch = Mathf.Lerp(sweepPitch, k[0].Pitch, w);
                yaw = Mathf.Lerp(sweepYaw, k[0].Yaw, w);
                return true;
            }
            // A linear scan finds the first key at or after t, so keys must be in ascending time
            // order.
            for (int i = 1; i < k.Length; i++)
            {
                if (t > k[i].T) continue;
                // Example for PlungePole at t = 0.10: keys 0.07 and 0.14 give (0.10 - 0.07) / 0.07
                // ≈ 0.43 before Smooth01, and pitch is then lerped from 100 toward 15 by the eased
                // weight.
                float w = ProcAnim.Smooth01((t - k[i - 1].T) / Mathf.Max(0.0001f, k[i].T - k[i - 1].T));
                pitch = Mathf.Lerp(k[i - 1].Pitch, k[i].Pitch, w);
                yaw = Mathf.Lerp(k[i - 1].Yaw, k[i].Yaw, w);
                return true;
            }
            // Reached when t is past the last key but still below the track's Length; the defaults
            // come back with false.
            return false;
        }

        /// <summary>
        /// Ch pulls one channel out of four keys with the selector f and passes those values, plus
        /// the four key times, to Spline. Sample calls it 11 times per sample: four lead channels,
        /// four off channels, and twist, lean and drop.
        /// </summary>
        private static float Ch(MoveKey[] k, int i0, int i,
            int i2, int i3, float u, System.Func<MoveKey, float> f)
            => Spline(f(k[i0]), f(k[i]), f(k[i2]), f(k[i3]), k[i0].T, k[i].T, k[i2].T, k[i3].T, u);

        // Sample a multi-key move at time t.
        // Catmull-Rom over keys with neighbor-extrapolated endpoints, so continuous
        // motion is smooth instead of snapped per-key.
        public static void Sample(ArmMove move, float t, out MoveSample s)
        {
            // Keys must be non-empty and sorted by time, since k[0] is read even when n is 1 and
            // the segment search assumes ascending T.
            var k = move.Keys;
            int n = k.Length;
            float len = move.Length;
            // Out-of-range times are clamped first; with u also clamped below, any time past the
            // last key returns that key's values.
            t = Mathf.Clamp(t, 0f, len);
            // i ends at the segment from k[i] to k[i+1] that contains t and never passes n - 2. A
            // t equal to a key's time stays in the earlier segment, where u = 1. Example: Exalt at
            // t = 0.775 stops at i = 1, the 0.35 to 1.20 segment.
            int i = 0;
            while (i < n - 2 && t > k[i + 1].T) i++;
            // Neighbour indices clamp at the ends, so the first segment reuses k[0] as its left
            // neighbour and the last reuses k[n-1] as its right one; Spline turns those repeats
            // into zero slope.
            int i0 = Mathf.Max(0, i - 1), i2 = Mathf.Min(n - 1, i + 1), i3 = Mathf.Min(n - 1, i + 2);
            // With a single key, i2 equals i and the span would be 0; the 0.0001 floor keeps the
            // division finite, and Spline then returns that key's value.
            float seg = Mathf.Max(0.0001f, k[i2].T - k[i].T);
            // For Exalt at t = 0.775: seg = 1.20 - 0.35 = 0.85 and u = 0.425 / 0.85 = 0.5.
            float u = Mathf.Clamp01((t - k[i].T) / seg);
            // Lead pitch for that Exalt sample: p0 to p3 are -20, 10, -110, -172; m1 = (-110 + 20)
            // / 1.2 × 0.85 = -63.75 and m2 = (-172 - 10) / 1.85 × 0.85 ≈ -83.6. At u = 0.5 the sum
            // is 5 - 7.97 - 55 + 10.45 ≈ -47.5.
            s.Lead = new ArmKey(
                Ch(k, i0, i, i2, i3, u, m => m.Lead.Pitch),
                Ch(k, i0, i, i2, i3, u, m => m.Lead.Out),
                Ch(k, i0, i, i2, i3, u, m => m.Lead.Across),
                Ch(k, i0, i, i2, i3, u, m => m.Lead.Elbow));
            s.Off = new ArmKey(
                Ch(k, i0, i, i2, i3, u, m => m.Off.Pitch),
                Ch(k, i0, i, i2, i3, u, m => m.Off.Out),
                Ch(k, i0, i, i2, i3, u, m => m.Off.Across),
                Ch(k, i0, i, i2, i3, u, m => m.Off.Elbow));
            // The body channels use the same spline and the same u, so twist, lean and drop stay
            // in step with the arms.
            s.Twist = Ch(k, i0, i, i2, i3, u, m => m.Twist);
            s.Lean = Ch(k, i0, i, i2, i3, u, m => m.Lean);
            s.Drop = Ch(k, i0, i, i2, i3, u, m => m.Drop);

            // Weight is a ProcAnim.SmoothRange value over [0, FadeIn] times one minus a
            // SmoothRange value over [Length - FadeOut, Length], both taken at the clamped t. The
            // pose channels above are not scaled by it.
            s.Weight = ProcAnim.SmoothRange(0f, move.FadeIn, t) *
                       (1f - ProcAnim.SmoothRange(len - move.FadeOut, len, t));
        }

        // Catmull-Rom evaluated in time over four neighbor values with non-uniform
        // key spacing taken into account: m1 = (p2-p0)/(t2-t0), m2 = (p3-p1)/(t3-t1),
        // pre-multiplied by the segment span. Endpoints reuse the outermost real key
        // as their outside neighbor, which gives them zero slope.
        private static float Spline(float p0, float p1, float p2, float p3,
            float t0, float t1, float t2, float t3, float u)
        {
            // h is the segment's own duration; multiplying each slope by it turns a per-second
            // rate into the per-segment tangent that the Hermite basis expects.
            float h = t2 - t1;
            // m1 is non-zero only when a real key lies before p1 (t1 > t0). In the first segment
            // i0 equals i, so the curve leaves the first key with zero slope.
            float m1 = t2 - t0 > 0.0001f && t1 > t0 ? (p2 - p0) / (t2 - t0) * h : 0f;
            // m2 likewise needs a real key after p2 (t3 > t2), so the last key is reached with
            // zero slope.
            float m2 = t3 - t1 > 0.0001f && t3 > t2 ? (p3 - p1) / (t3 - t1) * h : 0f;
            float u2 = u * u, u3 = u2 * u;
            // The cubic Hermite basis returns p1 at u = 0 and p2 at u = 1, so every key value is
            // hit exactly. Between keys the tangents can carry the curve past them: for
            // ShovelLean's lean keys of 20 at 0.40 and 1.10, m1 ≈ 7.29 and m2 ≈ -14.74, and the
            // midpoint is 20 + 0.91 + 1.84 ≈ 22.75.
            return (2f * u3 - 3f * u2 + 1f) * p1 + (u3 - 2f * u2 + u) * m1 +
                   (-2f * u3 + 3f * u2) * p2 + (u3 - u2) * m2;
        }
    }
}
