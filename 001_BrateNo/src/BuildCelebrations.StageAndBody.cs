/*
 * Sets up and times one celebration: a stage object that fixes the player's ground, facing and
 * palette when it is built, and static functions that turn a routine and a time into body offsets
 * and sound cues. The stage is constructed once per bow, its anchors are read while the caller
 * advances T, and Dispose must be called at the end to destroy the root object, the attached
 * objects and the materials the stage made. Body and RoutineSounds keep no state; they read a Spec
 * against a shared timeline of length 4.6 with the climax at 2.5. For and Has build the catalog on
 * first use, and For falls back to a spec chosen by element when the id is null or unknown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo {

    /// <summary>The prop's bow, told in motion instead of words. Everything reaches up at one held
    /// blast while the body does the element's own thing, and the prop answers. A prop without its
    /// own moment borrows one by its element.</summary>
    public static partial class BuildCelebrations
    {

        /// <summary>One bow, end to end. The body is the wind-up, the held call to the sky, and the
        /// ebb — the prop is what the crowd comes away remembering.</summary>
        public sealed partial class CelebrationStage
        {
            /// <summary>
            /// Empty object made by the constructor and parented under World.Root when one exists;
            /// Dispose destroys it along with its children.
            /// </summary>
            public readonly Transform Root;
            public readonly Player Player;
            public readonly CharacterRig Rig;
            public readonly Transform Model;
            /// <summary>
            /// Fixed at construction, one unit below the point World.Standing returns for the
            /// player, and never updated afterwards, so it stays on the ground while the model
            /// lifts.
            /// </summary>
            public readonly Vector3 Feet;
            /// <summary>
            /// The player's forward with its height removed; when that is nearly vertical (squared
            /// length at most 0.0001) it falls back to world forward.
            /// </summary>
            public readonly Vector3 Facing;
            /// <summary>
            /// Cross(up, Facing) is the horizontal right: Facing (0,0,1) gives Right (1,0,0). It is
            /// the construction-time facing and does not turn with the body.
            /// </summary>
            public readonly Vector3 Right;
            public readonly Color Color, Bright, Deep, Hot;
            public readonly float Climax, Length;
            /// <summary>
            /// Read once from the reduced-motion setting, so a change to that setting during the
            /// bow has no effect on it.
            /// </summary>
            public readonly bool Calm;
            /// <summary>
            /// Current time on the bow's timeline; the caller sets it, and Out and SinceClimax are
            /// measured from it.
            /// </summary>
            public float T;
            public float Flash;
            public Color FlashColor = Color.white;

            /// <summary>
            /// Objects the stage created, such as the materials from Unlit, which Dispose destroys;
            /// anything created here and left off this list would outlive the bow.
            /// </summary>
            readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
            /// <summary>
            /// Scene objects that Dispose destroys separately from Root; each is null-checked
            /// because it may already be gone.
            /// </summary>
            readonly List<GameObject> attached = new List<GameObject>();
            /// <summary>
            /// Material caches filled on first read through the matching property and reused after
            /// that.
            /// </summary>
            Material beam, pillar, dot, disc, streak, flame;
            MaterialPropertyBlock block;

            /// <summary>
            /// Bright and Deep are 45% blends toward white and black, Hot an 80% blend toward
            /// white: red (1,0,0) gives Bright (1,0.45,0.45), Deep (0.55,0,0) and Hot (1,0.8,0.8).
            /// </summary>
            public CelebrationStage(Player player, Transform model, CharacterRig rig, Color color,
                float climax, float length)
            {
                Player = player;
                Model = model;
                Rig = rig;
                Climax = climax;
                Length = length;
                Calm = GameSettings.ReducedMotion;
                Color = color;
                Bright = Color.Lerp(color, Color.white, 0.45f);
                Deep = Color.Lerp(color, Color.black, 0.45f);
                Hot = Color.Lerp(color, Color.white, 0.8f);

                Vector3 eye = World.Standing(player.Position, 60f);
                Feet = eye + Vector3.down * 1f;
                Vector3 f = player.transform.forward;
                f.y = 0f;
                Facing = f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
                Right = Vector3.Cross(Vector3.up, Facing);
                GameObject go = new GameObject("Build moment");
                // worldPositionStays is true, so the new object keeps its world placement whether
                // or not it gets a parent.
                if (World.Root != null) go.transform.SetParent(World.Root, true);
                Root = go.transform;
            }

            /// <summary>
            /// Destroys attached objects, then the root and its children, then the owned materials;
            /// clearing the lists makes a second call find nothing left to destroy from them.
            /// </summary>
            public void Dispose()
            {
                foreach (GameObject g in attached)
                    if (g != null) UnityEngine.Object.Destroy(g);
                attached.Clear();
                if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
                foreach (UnityEngine.Object o in owned)
                    if (o != null) UnityEngine.Object.Destroy(o);
                owned.Clear();
            }

            /// <summary>
            /// Smoothstep of x between a and b: 0 at or before a, 1 at or after b, 3k²−2k³ in
            /// between. The divisor is floored at 1e-4, so a equal to b gives a step instead of a
            /// division by zero. S(0.35, 2.35, 1.35) gives k = 0.5 and 0.5.
            /// </summary>
            public static float S(float a, float b, float x)
            {
                float k = Mathf.Clamp01((x - a) / Mathf.Max(1e-4f, b - a));
                return k * k * (3f - 2f * k);
            }

            /// <summary>
            /// Back-eased curve from 0 to 1 that overshoots before settling: k = 0 gives 0, k = 0.8
            /// gives about 1.047, and k = 1 gives 1. Input is clamped, so the result never runs
            /// past those ends.
            /// </summary>
            public static float EaseOutBack(float k)
            {
                k = Mathf.Clamp01(k);
                const float c = 1.70158f, d = c + 1f;
                float m = k - 1f;
                return 1f + d * m * m * m + c * m * m;
            }

            /// <summary>1 while the bow runs, then out over the last short while — so a piece born
            /// high in the air leaves with its owner, and everything still falling settles.</summary>
            public float Out => 1f - S(Length - 0.8f, Length - 0.15f, T);
            /// <summary>
            /// Negative before the climax and zero at it: T = 3 with Climax 2.5 gives 0.5. Out,
            /// just above, fades from 1 to 0 between Length − 0.8 and Length − 0.15, which is 3.8
            /// to 4.45 for a length of 4.6.
            /// </summary>
            public float SinceClimax => T - Climax;

            /// <summary>
            /// Follows the live model, which moves with the body offsets, and uses the player's
            /// position when there is no model.
            /// </summary>
            public Vector3 Centre => Model != null ? Model.position : Player.Position;
            /// <summary>
            /// Unlike Feet this moves with the model, so a lifted body carries it up.
            /// </summary>
            public Vector3 ModelFeet => Centre + Vector3.down;

            /// <summary>
            /// Falls back to a point 0.4 above Centre when there is no rig chest, so effects still
            /// have somewhere to sit.
            /// </summary>
            public Vector3 Chest => Rig != null && Rig.Chest != null ? Rig.Chest.position + Vector3.up * 0.2f : Centre + Vector3.up * 0.4f;

            public Vector3 Head
            {
                get
                {
                    // Tries the head bone, then a point 0.25 above the neck, then 0.9 above
                    // Centre.
                    if (Rig != null && Rig.Head != null) return Rig.Head.position;
                    if (Rig != null && Rig.Neck != null) return Rig.Neck.position + Vector3.up * 0.25f;
                    return Centre + Vector3.up * 0.9f;
                }
            }

            public Vector3 Hand(bool right)
            {
                Transform h = Rig != null ? (right ? Rig.HandR : Rig.HandL) : null;
                // Without a hand bone the hand is placed 0.45 to either side of Chest along the
                // construction-time Right, not the current facing.
                return h != null ? h.position : Chest + Right * (right ? 0.45f : -0.45f);
            }

            /// <summary>
            /// n only matters for Anchor.Hands, where an even n gives the right hand and an odd n
            /// the left, so numbered pieces alternate between the hands. Any anchor not listed
            /// resolves to a point 1.4 above the head.
            /// </summary>
            public Vector3 At(Anchor a, int n = 0)
            {
                switch (a)
                {
                    // Horizontal position follows the body, height stays on the fixed ground,
                    // raised 0.05 so pieces sit just above it.
                    case Anchor.Feet: return new Vector3(Centre.x, Feet.y + 0.05f, Centre.z);
                    case Anchor.Centre: return Centre;
                    case Anchor.Chest: return Chest;
                    case Anchor.Head: return Head;
                    // Uses the model's full forward, which tilts with pitch, so the point swings
                    // as the body leans; the flat Facing is used only without a model.
                    case Anchor.Mouth: return Head + (Model != null ? Model.forward : Facing) * 0.3f;
                    case Anchor.HandR: return Hand(true);
                    case Anchor.HandL: return Hand(false);
                    case Anchor.Hands: return Hand((n & 1) == 0);
                    case Anchor.Below: return ModelFeet;
                    default: return Head + Vector3.up * 1.4f;
                }
            }

            /// <summary>Where the body is facing right now — the moves turn, so a sweep goes the way
            /// the feet do.</summary>
            public Vector3 FacingNow
            {
                get
                {
                    // Flattens the model's forward the same way the constructor does, keeping the
                    // construction-time Facing when there is no model or it points straight up or
                    // down.
                    if (Model == null) return Facing;
                    Vector3 f = Model.forward;
                    f.y = 0f;
                    return f.sqrMagnitude > 0.0001f ? f.normalized : Facing;
                }
            }

            /// <summary>Ground for a point a few metres across, cast down from above the feet;
            /// the feet's own height where nothing is hit.</summary>
            public float GroundAt(Vector3 p)
                => Physics.Raycast(new Vector3(p.x, Feet.y + 4f, p.z), Vector3.down, out RaycastHit h, 10f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    ? h.point.y : Feet.y;

            /// <summary>
            /// An alpha of zero counts as unset and is replaced by the stage colour, so a fully
            /// transparent tint can't be asked for this way.
            /// </summary>
            public Color Pick(Color c) => c.a > 0f ? c : Color;

            /// <summary>
            /// The index wraps by modulo, so with three tints i = 4 picks the second; a null or
            /// empty array gives the stage colour.
            /// </summary>
            public Color Pick(Color[] cs, int i) =>
                cs == null || cs.Length == 0 ? Color : Pick(cs[i % cs.Length]);

            /// <summary>
            /// The main-tagged camera, read on each access; it is null when no camera carries the
            /// tag.
            /// </summary>
            public Camera Cam => Camera.main;

            /// <summary>
            /// Prefers the Sprites/Default shader and otherwise copies Prims.UnlitMat's material; a
            /// null texture becomes plain white. Adding the material to owned is what lets Dispose
            /// destroy it.
            /// </summary>
            Material Unlit(string name, Texture tex, int queue)
            {
                Shader sh = Shader.Find("Sprites/Default");
                Material m = sh != null ? new Material(sh) : new Material(Prims.UnlitMat(Color.white));
                m.name = "Build moment " + name;
                m.mainTexture = tex != null ? tex : Texture2D.whiteTexture;
                m.renderQueue = queue;
                owned.Add(m);
                return m;
            }

            /// <summary>
            /// Queues 3001 and 3002 fall just after Unity's transparent queue of 3000, so pillars
            /// draw after beams and both draw after ordinary transparent objects.
            /// </summary>
            public Material BeamMat => beam != null ? beam : beam = Unlit("Beam", BladeShapes.Beam, 3001);
            public Material PillarMat => pillar != null ? pillar : pillar = Unlit("Pillar", AuraShapes.Pillar, 3002);
        }

        /// <summary>
        /// The shared timeline; Body's hard-coded times are laid out on it, with the last landing
        /// finishing by 4.32 and the climax bump centred at 2.58, a little after ClimaxAt.
        /// </summary>
        public const float Length = 4.6f;
        public const float ClimaxAt = 2.5f;

        /// <summary>
        /// Built on the first call to For or Has and kept for the life of the process.
        /// </summary>
        static Dictionary<string, Spec> catalog;

        // ---------------------------------------------------------------- body

        static float S(float a, float b, float x) => CelebrationStage.S(a, b, x);
        static float Clamp01(float x) => Mathf.Clamp01(x);

        /// <summary>A single arc from a to b, peaking at 1 halfway; 0 outside.</summary>
        static float Hop(float a, float b, float t)
        {
            // A parabola 4k(1−k) over the span: halfway gives 1, a quarter of the way gives 0.75.
            // It expects b greater than a.
            if (t <= a || t >= b) return 0f;
            float k = (t - a) / (b - a);
            return 4f * k * (1f - k);
        }

        /// <summary>A bump of the given width centred on a moment; 0 outside.</summary>
        static float Pulse(float t, float at, float width)
        {
            // An inverted parabola over half the width, with the half-width floored at 0.005.
            // Pulse(2.6, 2.58, 0.4) gives d = 0.1 and 0.99; at 2.78 d reaches 1 and the bump is
            // gone.
            float d = Mathf.Abs(t - at) / Mathf.Max(0.01f, width * 0.5f);
            return d >= 1f ? 0f : 1f - d * d;
        }

        /// <summary>The body's part of the bow: lift, turns, lean, scale and shake. Offsets, never
        /// positions — the walk keeps driving and the celebration rides it.</summary>
        public static WalkAnimator.Showpiece Body(Spec p, float t)
        {
            // Starts from the idle pose and lets each routine set only the fields it uses; a
            // routine not handled below comes back idle.
            WalkAnimator.Showpiece s = WalkAnimator.Showpiece.Idle;
            // Turns is rounded so Yaw ends on a whole number of turns and the body faces its
            // starting way again; Mathf.Round rounds halves to even, so 2.5 gives 2.
            float h = p.Height, turns = Mathf.Round(p.Turns);
            float wind = S(3.6f, 4.3f, t);            // letting go of the pose
            float settle = 1f - S(4.1f, 4.32f, t);    // hovering to landing feet
            // Nonzero only between 2.38 and 2.78, so scale swells just around the climax.
            float climax = Pulse(t, 2.58f, 0.4f);
            float sway = Mathf.Sin(t * 2.4f) * 0.08f; // a humming body never sits completely still

            switch (p.Routine)
            {
                case Routine.Ascend:
                {
                    // Rise slowly while turning, leaning back a touch, then settle to earth.
                    float up = S(0.35f, 2.35f, t) * (1f - wind);
                    // The sway is multiplied by up as well, so it is zero while the feet are on
                    // the ground.
                    s.Lift = h * up + sway * up;
                    // All turns finish exactly at ClimaxAt and Yaw holds there afterwards.
                    s.Yaw = 360f * turns * S(0.4f, ClimaxAt, t);
                    s.Pitch = -8f * up;
                    s.Air = S(0.3f, 0.7f, t) * settle;
                    s.Rise = 0.15f;
                    s.Scale = 1f + 0.12f * climax;
                    break;
                }
                case Routine.Rocket:
                {
                    // Leap, spin, flip, and a hard drop back to the ground. The fall is snappier
                    // than the climb, so there's a real acceleration at the bottom.
                    float climb = 1f - Mathf.Pow(1f - Clamp01((t - 0.42f) / 0.42f), 3f);
                    // The peak creeps up by 8% while airborne, so the body keeps drifting upward
                    // instead of stalling.
                    float full = h * (1f + 0.08f * S(0.84f, 2.18f, t));
                    // col goes from 0 to 1 between 2.18 and ClimaxAt; the fall 1 − col² speeds up,
                    // so at t = 2.34 the body is still at 75% of full height and lands at 2.5.
                    float col = Clamp01((t - 2.18f) / (ClimaxAt - 2.18f));
                    // At ClimaxAt col is 1, so the fall already reaches 0 and the switch to 0
                    // leaves no jump.
                    s.Lift = t < 2.18f ? full * climb : t < ClimaxAt ? full * (1f - col * col) : 0f;
                    s.Yaw = 360f * turns * (1f - Mathf.Pow(1f - Clamp01((t - 0.42f) / 0.7f), 2f));
                    // Flips finish by 2.08, then a 24° pitch is added on landing and released
                    // between 2.45 and 2.6.
                    s.Pitch = 360f * p.Flips * S(1.02f, 2.08f, t) + 24f * S(2.18f, 2.33f, t) * (1f - S(2.45f, 2.6f, t));
                    s.Air = S(0.38f, 0.46f, t) * (1f - S(2.47f, 2.53f, t));
                    s.Rise = Mathf.Lerp(1f, 0.4f, S(0.82f, 1.32f, t));
                    s.Scale = 1f - 0.1f * Pulse(t, 2.55f, 0.25f) + 0.06f * Pulse(t, 2.8f, 0.3f);
                    // Starts at the climax at full strength and fades out by 2.85.
                    s.Tremble = t < ClimaxAt ? 0f : 0.04f * (1f - S(ClimaxAt, 2.85f, t));
                    break;
                }
                case Routine.Whirlwind:
                {
                    // Spin up faster and faster, lifted a little, wobbling until the climax.
                    s.Yaw = 360f * turns * Clamp01((t - 0.35f) / 2.15f) * Clamp01((t - 0.35f) / 2.15f);
                    float up = S(0.45f, 1.6f, t) * (1f - S(ClimaxAt, 2.8f, t));
                    s.Lift = h * up;
                    // The wobble grows with spin progress and cuts off at ClimaxAt.
                    s.Roll = 7f * Mathf.Sin(t * 8f) * Clamp01((t - 0.35f) / 2.15f) * (t < ClimaxAt ? 1f : 0f);
                    // Air stays 0 while lift is 0.02 or less, so a barely lifted body doesn't
                    // switch to its airborne state.
                    s.Air = up > 0.02f ? S(0.45f, 0.8f, t) * (1f - S(ClimaxAt, 2.78f, t)) : 0f;
                    s.Rise = 0.3f;
                    s.Scale = 1f + 0.1f * climax;
                    break;
                }
                case Routine.Roulette:
                {
                    // A spin that slows to a stop, like a wheel.
                    float k = Clamp01((t - 0.35f) / 2.15f);
                    // Cubic ease-out: halfway through the time, k = 0.5, the wheel has already
                    // done 87.5% of its turns.
                    s.Yaw = 360f * turns * (1f - Mathf.Pow(1f - k, 3f));
                    float up = S(0.4f, 0.9f, t) * (1f - S(2.25f, 2.65f, t));
                    s.Lift = h * up;
                    s.Air = up;
                    s.Rise = 0.35f;
                    s.Scale = 1f + 0.1f * climax;
                    break;
                }
                case Routine.Powerup:
                {
                    // Brace and shake until the climax, then a hop into the call.
                    float brace = S(0.35f, ClimaxAt, t) * (t < ClimaxAt ? 1f : 0f);
                    s.Tremble = 0.035f * brace;
                    // The hop runs 2.45 to 3.05 and peaks at 2.75, just after the climax.
                    float hop = Hop(2.45f, 3.05f, t);
                    s.Lift = h * hop;
                    s.Air = hop > 0.01f ? 1f : 0f;
                    s.Rise = 0.7f;
                    s.Scale = 1f + 0.06f * brace + 0.14f * climax;
                    break;
                }
                case Routine.Backflip:
                {
                    // Clean back somersaults over one hop, landing at the climax.
                    float body = Clamp01((t - 0.62f) / 1.88f);
                    s.Lift = h * Hop(0.62f, ClimaxAt, t);
                    s.Pitch = -360f * turns * (body * body * (3f - 2f * body));
                    // Air switches on at 0.58, just before the hop begins at 0.62, and off at
                    // ClimaxAt when the hop lands.
                    s.Air = t > 0.58f && t < ClimaxAt ? 1f : 0f;
                    s.Rise = 1f;
                    s.Scale = 1f - 0.1f * Pulse(t, 2.55f, 0.25f) + 0.08f * Pulse(t, 2.85f, 0.3f);
                    break;
                }
                case Routine.Trance:
                {
                    // Rise, lean far back while turning, and come upright just before the climax ends.
                    float up = S(0.3f, 1.3f, t) * (1f - wind);
                    s.Lift = h * up + sway * up;
                    // Leans back by up to 78° and comes upright between 2.38 and 2.58.
                    s.Pitch = -78f * S(0.35f, 1.2f, t) * (1f - S(2.38f, 2.58f, t));
                    s.Yaw = 360f * turns * S(0.4f, 2.35f, t);
                    s.Air = S(0.3f, 0.7f, t) * settle;
                    s.Rise = 0.05f;
                    s.Scale = 1f + 0.12f * climax;
                    break;
                }
                case Routine.Stand:
                {
                    // Stand still, then one hop at the climax.
                    float hop = Hop(2.45f, 3f, t);
                    s.Lift = h * hop;
                    s.Air = hop > 0.01f ? 1f : 0f;
                    s.Rise = 0.6f;
                    s.Scale = 1f + 0.12f * climax;
                    break;
                }
                case Routine.Stomp:
                {
                    // Two planted stomps before the climax, then up.
                    float first = Hop(StompBeats[0] - 0.42f, StompBeats[0], t);
                    float second = Hop(StompBeats[1] - 0.45f, StompBeats[1], t);
                    float up = Hop(1.95f, ClimaxAt, t);
                    s.Lift = h * (0.35f * first + 0.6f * second + up);
                    s.Air = first + second + up > 0.03f ? 1f : 0f;
                    s.Rise = 0.85f;
                    s.Scale = 1f - 0.08f * (Pulse(t, StompBeats[0] + 0.04f, 0.2f) + Pulse(t, StompBeats[1] + 0.04f, 0.2f) + Pulse(t, 2.54f, 0.25f)) + 0.1f * Pulse(t, 2.8f, 0.35f);
                    s.Tremble = 0.03f * (Pulse(t, StompBeats[0] + 0.1f, 0.25f) + Pulse(t, StompBeats[1] + 0.1f, 0.25f) + Pulse(t, 2.65f, 0.35f));
                    break;
                }
                case Routine.Hammer:
                {
                    // Up in one long leap that comes crashing down at the climax, leaning back in
                    // the air and forward on landing, then a shake.
                    float k = Clamp01((t - 0.55f) / 1.95f);
                    // An ease-out rise that reaches Height at k = 0.7 (t = 1.915), then a
                    // quadratic fall that reaches 0 at k = 1, exactly at ClimaxAt.
                    s.Lift = t < 0.55f || t > ClimaxAt ? 0f
                        : k < 0.7f ? h * (1f - Mathf.Pow(1f - k / 0.7f, 2f))
                        : h * (1f - Mathf.Pow((k - 0.7f) / 0.3f, 2f));
                    // Leans back up to 14° in the air and releases that by 2.45, then tips forward
                    // up to 18° from 2.35, held until 3 and gone by 3.5.
                    s.Pitch = -14f * S(0.6f, 1.4f, t) * (1f - S(2.25f, 2.45f, t))
                        + 18f * S(2.35f, ClimaxAt, t) * (1f - S(3f, 3.5f, t));
                    s.Air = S(0.5f, 0.6f, t) * (1f - S(2.47f, ClimaxAt, t));
                    s.Rise = 0.6f;
                    s.Scale = 1f - 0.08f * Pulse(t, 2.55f, 0.25f) + 0.08f * Pulse(t, 2.8f, 0.3f);
                    s.Tremble = t < ClimaxAt ? 0f : 0.035f * (1f - S(ClimaxAt, 2.9f, t));
                    break;
                }
                case Routine.Conductor:
                {
                    // Light on tiptoe, the body gently swaying, the sway fading as the climax comes up.
                    float up = S(0.3f, 1f, t) * (1f - wind);
                    s.Lift = h * up + sway * up;
                    // A yaw sway of up to ±12° that grows with lift and fades out between 2.3 and
                    // ClimaxAt.
                    s.Yaw = 12f * Mathf.Sin(t * 2.2f) * up * (1f - S(2.3f, ClimaxAt, t));
                    s.Air = S(0.3f, 0.6f, t) * settle;
                    s.Rise = 0.25f;
                    s.Scale = 1f + 0.1f * climax;
                    break;
                }
                case Routine.Swagger:
                {
                    // The standing body's bow is a pose, not a date with the sky: a lazy sway that
                    // calms near the climax, and a nod at the top.
                    float drape = 1f - 0.7f * S(2.35f, ClimaxAt, t);
                    s.Roll = 7f * Mathf.Sin(t * 2.6f) * drape * (1f - wind);
                    s.Yaw = 10f * Mathf.Sin(t * 1.7f) * drape * (1f - wind);
                    s.Pitch = 10f * S(2.4f, 2.55f, t) * (1f - S(3.6f, 4f, t));
                    s.Scale = 1f + 0.08f * climax;
                    break;
                }
                case Routine.Bowl:
                    // There is nothing to hop for: the bow is a dip at the climax.
                    s.Pitch = 10f * S(2.3f, ClimaxAt, t) * (1f - S(3.5f, 4f, t));
                    s.Scale = 1f + 0.08f * climax;
                    break;
            }
            return s;
        }

        static readonly float[] NoBeats = new float[0];
        static readonly float[] StompBeats = { 0.85f, 1.65f };
        static readonly float[] ConductBeats = { 0.9f, 1.4f, 1.9f };

        /// <summary>The body's own sounds: the charge up, the whooshes of each routine's big moves,
        /// and one for every tumble.</summary>
        static IEnumerable<(float, SfxId, float, float)> RoutineSounds(Spec p)
        {
            // Each tuple begins with a time on the timeline and a sound; the two floats after it
            // are passed on as given. Every spec gets this charge at 0.35, whatever its routine.
            yield return (0.35f, SfxId.Charge, 0.55f, 0.8f);
            switch (p.Routine)
            {
                case Routine.Rocket:
                    yield return (0.42f, SfxId.Whoosh, 0.8f, 0.7f);
                    yield return (2.18f, SfxId.Whoosh, 0.9f, 1.15f);
                    break;
                case Routine.Backflip:
                    yield return (0.62f, SfxId.Whoosh, 0.7f, 0.8f);
                    yield return (1.50f, SfxId.Whoosh, 0.5f, 1.10f);
                    break;
                case Routine.Hammer:
                    yield return (0.55f, SfxId.Whoosh, 0.6f, 0.8f);
                    yield return (2.30f, SfxId.Whoosh, 0.9f, 1.25f);
                    break;
                case Routine.Whirlwind:
                    // Six whooshes 0.27 apart, from 0.9 to 2.25, with both trailing values rising
                    // as the spin speeds up: the last is (2.25, Whoosh, 0.75, 1.4).
                    for (int i = 0; i < 6; i++)
                        yield return (0.9f + i * 0.27f, SfxId.Whoosh, 0.35f + 0.08f * i, 0.8f + 0.12f * i);
                    break;
                case Routine.Roulette:
                    // Five whooshes 0.4 apart, from 0.45 to 2.05, with both trailing values
                    // falling as the wheel slows: the last is (2.05, Whoosh, 0.28, 0.8).
                    for (int i = 0; i < 5; i++)
                        yield return (0.45f + i * 0.4f, SfxId.Whoosh, 0.6f - 0.08f * i, 1.2f - 0.1f * i);
                    break;
                case Routine.Ascend:
                case Routine.Trance:
                    yield return (0.5f, SfxId.Whoosh, 0.4f, 0.55f);
                    break;
            }
            // Tumble cues are added after the routine's own, so the sequence is not ordered by
            // time.
            if (p.Tumbles != null)
                foreach (float at in p.Tumbles)
                    yield return (at, SfxId.Whoosh, 0.5f, 1.0f);
        }

        // ---------------------------------------------------------------- catalog

        public static Spec For(string id, Element element)
        {
            // A null or unknown id gets a spec built fresh from the element on every call.
            if (catalog == null) catalog = Catalog();
            return id != null && catalog.TryGetValue(id, out Spec spec) ? spec : Fallback(element);
        }

        public static bool Has(string id)
        {
            if (catalog == null) catalog = Catalog();
            return id != null && catalog.ContainsKey(id);
        }

        /// <summary>The element's own effect, voiced under the bow.</summary>
        public static SfxId[] BoomFor(Element e)
        {
            // Returns a new array on each call; any element not listed gets a single clang.
            switch (e)
            {
                case Element.Fire: return new[] { SfxId.FireballBoom };
                case Element.Shock: return new[] { SfxId.Zap, SfxId.FireballBoom };
                case Element.Holy: return new[] { SfxId.StingHoly };
                case Element.Steel: return new[] { SfxId.Clang, SfxId.Slice };
                default: return new[] { SfxId.Clang };
            }
        }

        /// <summary>A bare prop gets a moment built from its element.</summary>
        static Spec Fallback(Element e)
        {
            // Each call returns a new Spec, and Layers is a delegate that creates new layer
            // objects each time it runs, so no two bows share layer state.
            switch (e)
            {
                // Fire leaps as a rocket, with flames raised at the climax and a downward spray
                // from under the body starting at 0.45.
                case Element.Fire: return new Spec
                {
                    Routine = Routine.Rocket, Height = 3.4f, Turns = 1f, Arms = ArmMoves.Superhero, Word = "FWOOM!",
                    Layers = () => new CelebrationLayer[]
                    {
                        new Spires { Shape = Piece.Flame, Count = 8, Radius = 3f, Size = 0.9f, From = ClimaxAt, Stagger = 0.03f, Tints = new[] { Fire, Ember } },
                        new Fountain { At = Anchor.Below, From = 0.45f, Rate = 50f, Velocity = new Vector3(0, -3, 0), Spread = 1.5f, Tints = new[] { Fire, Ember } },
                        new Blast { Tints = new[] { Fire, Ember } },
                    },
                };
                case Element.Shock: return new Spec
                {
                    Routine = Routine.Conductor, Height = 1.2f, Arms = ArmMoves.Conductor, Word = "KRAK!", Points = 6,
                    Layers = () => new CelebrationLayer[]
                    {
                        new Bolts { PerBeat = 2, AtClimax = 8, Crackle = 4f },
                        new Blast { Tints = new[] { Shock, White } },
                    },
                };
                case Element.Holy: return new Spec
                {
                    Routine = Routine.Ascend, Height = 2.6f, Arms = ArmMoves.Exalt, Word = "HALLELUJAH!", Points = 8, Step = 3,
                    Layers = () => new CelebrationLayer[]
                    {
                        new Halo(),
                        new Column(),
                        new Blast { Tints = new[] { Holy, White } },
                    },
                };
                case Element.Steel: return new Spec
                {
                    Routine = Routine.Whirlwind, Height = 0.9f, Turns = 5f, Arms = ArmMoves.SpinFold, Word = "SHINK!",
                    Layers = () => new CelebrationLayer[]
                    {
                        new Swarm { Shape = Piece.Blade, Count = 12, Radius = 1.8f, Height = 0.9f, Speed = 260f, Size = 0.45f, Tints = new[] { SteelGrey } },
                        new Blast { Tints = new[] { SteelGrey, White } },
                    },
                };
                // Covers every element not matched above.
                default: return new Spec
                {
                    Routine = Routine.Powerup, Height = 0.8f, Arms = ArmMoves.PowerFlex, Word = "BOOM!",
                    Layers = () => new CelebrationLayer[]
                    {
                        new Swarm { Shape = Piece.Orb, Count = 10, Radius = 1.6f, Height = 0.8f, Speed = 200f, Size = 0.25f, Rise = 1f, End = SwarmEnd.Burst },
                        new Blast(),
                    },
                };
            }
        }

        // ------------------------------------------------------------------ colours

        static Color[] C(params Color[] cs) => cs;

        /// <summary>
        /// Alpha is 1 unless given; Smoke, Steam and Ghost are partly transparent but still above
        /// zero, so Pick keeps each of these colours rather than replacing it with the stage
        /// colour.
        /// </summary>
        static readonly Color Fire = new Color(1f, 0.5f, 0.12f);
        static readonly Color Ember = new Color(1f, 0.78f, 0.25f);
        static readonly Color Flame = new Color(1f, 0.28f, 0.06f);
        static readonly Color Smoke = new Color(0.22f, 0.20f, 0.22f, 0.85f);
        static readonly Color Shock = new Color(0.6f, 0.85f, 1f);
        static readonly Color Volt = new Color(0.35f, 0.55f, 1f);
        static readonly Color Holy = new Color(1f, 0.92f, 0.55f);
        static readonly Color Gold = new Color(1f, 0.78f, 0.22f);
        static readonly Color White = new Color(1f, 1f, 1f);
        static readonly Color SteelGrey = new Color(0.78f, 0.80f, 0.86f);
        static readonly Color SteelRed = new Color(1f, 0.42f, 0.40f);
        static readonly Color Blood = new Color(0.78f, 0.06f, 0.10f);
        static readonly Color Slime = new Color(0.55f, 0.85f, 0.25f);
        static readonly Color Teal = new Color(0.20f, 0.85f, 0.75f);
        static readonly Color Neon = new Color(1f, 0.25f, 0.85f);
        static readonly Color Cyan = new Color(0.20f, 0.95f, 1f);
        static readonly Color Glass = new Color(0.7f, 0.92f, 1f);
        static readonly Color Bone = new Color(0.95f, 0.91f, 0.8f);
        static readonly Color Honey = new Color(1f, 0.7f, 0.1f);
        static readonly Color Night = new Color(0.45f, 0.40f, 0.9f);
        static readonly Color Coin = new Color(1f, 0.82f, 0.2f);
        static readonly Color Green = new Color(0.30f, 0.95f, 0.35f);
        static readonly Color Red = new Color(1f, 0.18f, 0.18f);
        static readonly Color Amber = new Color(1f, 0.72f, 0.08f);
        static readonly Color Steam = new Color(0.92f, 0.94f, 0.97f, 0.7f);
        static readonly Color Water = new Color(0.35f, 0.72f, 1f);
        static readonly Color Lava = new Color(1f, 0.32f, 0.04f);
        static readonly Color Ink = new Color(0.10f, 0.09f, 0.12f);
        static readonly Color Junk1 = new Color(0.42f, 0.50f, 0.32f);
        static readonly Color Junk2 = new Color(0.55f, 0.44f, 0.34f);
        static readonly Color Junk3 = new Color(0.40f, 0.42f, 0.46f);
        static readonly Color Meat = new Color(0.62f, 0.34f, 0.20f);
        static readonly Color Ghost = new Color(0.85f, 0.95f, 1f, 0.7f);
        static readonly Color Moon = new Color(0.96f, 0.9f, 0.66f);
        static readonly Color Dream = new Color(0.75f, 0.7f, 1f);
        static readonly Color Beetle = new Color(0.16f, 0.13f, 0.1f);
        static readonly Color Rat = new Color(0.42f, 0.33f, 0.28f);
        static readonly Color Storm = new Color(0.25f, 0.3f, 0.45f);
    }
}
