/*
 * A balloon held on a string that inflates, follows a moving hand, can leak and be topped up, and
 * once released tumbles away deflating and then destroys itself. Inflate builds the mesh and
 * starts it Filling. Each frame Step runs one state handler (Filling, Hold for Full, Leaking,
 * Zip), which updates size, string direction and knot and ends in Place. Place poses the
 * transform, applies the jiggle squash, aims the highlights and redraws the string. Step runs from
 * LateUpdate unless Manual is set, and then the owner must call it. Zipping is final: only Pop or
 * Remove still act on it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public sealed class LiftBalloon : MonoBehaviour
    {
        public enum State : byte { Filling, Full, Leaking, Zipping }

        /// <summary>
        /// Runs before the first scene loads, so a play session started without a domain reload
        /// does not reuse materials cached by an earlier one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            rubber.Clear();
        }

        /// <summary>
        /// Body sphere size and centre height in swell space; PlaceShine's radii are half of Width
        /// and Height, so a change here must be mirrored there.
        /// </summary>
        public const float Width = 1.15f;
        public const float Height = 1.25f;
        public const float Middle = 0.8f;
        public const float StringLength = 1.1f;

        /// <summary>
        /// Seconds from release to removal, also the time over which the loose tail shortens.
        /// </summary>
        private const float ZipTime = 1.05f;
        private const int StringPoints = 12;

        private static readonly Color Air = new Color(0.96f, 0.96f, 1f, 0.55f);
        private static readonly Color StringWhite = new Color(0.95f, 0.95f, 0.95f);
        /// <summary>
        /// Keyed by exact color; entries are never removed during play.
        /// </summary>
        private static readonly Dictionary<Color, Material> rubber = new Dictionary<Color, Material>();

        private Transform swell;
        private Transform shine;
        private Transform glint;
        private LineRenderer line;
        private Transform hand;
        private Color color;
        private State state;
        private Spring jiggle;
        /// <summary>
        /// Unit direction from hand to knot, which is also the balloon's local up in Place.
        /// </summary>
        private Vector3 dir = Vector3.up;
        private Vector3 dirVel;
        private Vector3 knot;
        private Vector3 lastHand;
        private Vector3 handVel;
        private Vector3 handAccel;
        private Vector3 zipVel;
        private Vector3 zipAxis;
        private float clock;
        private float fillTime;
        private float size = 1f;
        private float fromSize;
        private float length = StringLength;
        private float fromLength;
        private float seed;
        private float spin;
        private float leak;
        private float puffTimer;
        private float flutterTimer;
        private float turnTimer;
        private int gulps;
        private bool handKnown;

        // One material per tint, shared by every balloon of that color.
        private static Material Rubber(Color c)
        {
            // A cached material that Unity has already destroyed compares equal to null, so it is
            // rebuilt here rather than returned.
            if (rubber.TryGetValue(c, out var m) && m != null) return m;
            m = new Material(Prims.Mat(c)) { name = "Balloon Rubber " + c };
            // Both property names are set when present, so whichever smoothness property the base
            // material's shader exposes gets the gloss.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.82f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.82f);
            rubber[c] = m;
            return m;
        }

        // `dressed`, when given, replaces the shared rubber for the skin.
        public static LiftBalloon Inflate(Transform parent, Transform hand,
            Color color, Vector3 from, float seconds, Material dressed = null)
        {
            var go = new GameObject("Jumbo Balloon");
            go.transform.SetParent(parent, false);
            var b = go.AddComponent<LiftBalloon>();
            b.color = color;
            b.seed = Random.value * 10f;
            // Build has to run before anything below, because Place uses the swell pivot and line
            // renderer that Build creates.
            b.Build(dressed != null ? dressed : Rubber(color));
            b.hand = hand;
            // With no hand, the anchor is taken one unit below the start point, so the string
            // points straight up with length 1.
            var anchor = hand != null ? hand.position : from + Vector3.down;
            var v = from - anchor;
            // The string keeps its starting length and lerps toward StringLength while filling; a
            // hand at the origin and from at (0,2,0) gives length 2 and dir up. The 0.3 floor
            // keeps a start point on top of the hand from giving a zero-length string.
            b.fromLength = b.length = Mathf.Max(0.3f, v.magnitude);
            b.dir = v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.up;
            b.knot = from;
            b.fromSize = b.size = 0.27826086f;
            // The 0.05 floor keeps the clock / fillTime division in Filling finite when seconds is
            // zero or negative.
            b.fillTime = Mathf.Max(0.05f, seconds);
            b.state = State.Filling;
            // Posing at once keeps the balloon from showing at the parent's origin for a frame.
            b.Place();
            return b;
        }

        // Pivot at the knot, which sits in the opening and keeps sitting
        // there however the mesh is scaled: the string hangs off it.
        private void Build(Material skin)
        {
            // The neck, rim and knot use this dimmed tint of the balloon color.
            var metal = ModelKit.Dim(color, 0.82f);
            // Every body part hangs under this pivot at the knot, so scaling it in Place grows and
            // squashes the body about the knot and the string stays attached.
            swell = ModelKit.Pivot(transform, "Swell", Vector3.zero, Vector3.zero);

            // Pear body: a rounded top, a pinched belly, and a neck, so
            // it tapers down into the opening like a real balloon does.
            Part(PrimitiveType.Sphere, new Vector3(0f, LiftBalloon.Middle, 0f),
                new Vector3(LiftBalloon.Width, LiftBalloon.Height, LiftBalloon.Width), "Skin").sharedMaterial = skin;
            Part(PrimitiveType.Sphere, new Vector3(0f, 0.41f, 0f), new Vector3(0.74f, 0.76f, 0.74f), "Skin").sharedMaterial = skin;
            Part(PrimitiveType.Sphere, new Vector3(0f, 0.07f, 0f), new Vector3(0.17f, 0.16f, 0.17f), "Neck").sharedMaterial = Prims.Mat(metal);

            // The rim: a slightly darker torus round the opening.
            ModelKit.MeshPart(swell, ModelKit.Torus, metal, Vector3.zero,
                Vector3.one * 0.12f, Vector3.zero, false, "Lip");

            // The tied knot the string is wrapped around, at the bottom
            // of the neck.
            Part(PrimitiveType.Sphere, new Vector3(0f, -0.035f, 0f), Vector3.one * 0.07f, "Knot").sharedMaterial = Prims.Mat(metal);

            // Two fake speculars, turned toward the camera by PlaceShine.
            shine = ModelKit.Part(swell, PrimitiveType.Sphere, Color.white,
                new Vector3(-0.3f, 1.1f, 0.5f), new Vector3(0.2f, 0.3f, 0.05f), Vector3.zero, true, "Shine");
            // The positions given to shine and glint here are overwritten by PlaceShine on every
            // Place.
            glint = ModelKit.Part(swell, PrimitiveType.Sphere, Color.white,
                new Vector3(-0.38f, 1.25f, 0.4f), new Vector3(0.07f, 0.07f, 0.03f), Vector3.zero, true, "Glint");

            // World-space points let DrawString write hand and knot positions directly.
            this.line = gameObject.AddComponent<LineRenderer>();
            this.line.useWorldSpace = true;
            this.line.positionCount = StringPoints;
            this.line.widthMultiplier = 0.016f;
            this.line.numCapVertices = 2;
            this.line.sharedMaterial = Prims.UnlitMat(StringWhite);
            this.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private Renderer Part(PrimitiveType type, Vector3 at, Vector3 scale, string name)
        {
            // Parts are first tinted with the balloon color; the calls above then swap in the skin
            // or metal material.
            return ModelKit.Part(swell, type, color, at, scale, Vector3.zero, false, name).GetComponent<Renderer>();
        }

        // Start losing air: the balloon sags but stays held.
        public void Leak()
        {
            // Only a Filling or Full balloon starts leaking; calling it again while Leaking does
            // not restart the sag.
            if (state != State.Filling && state != State.Full) return;
            state = State.Leaking;
            clock = 0f;
            // The shrink starts from the current size, so a balloon that leaks mid-fill sags from
            // its partial size.
            fromSize = size;
        }

        // Cancel a leak or sag and start filling back up.
        public void TopUp(float seconds)
        {
            if (state == State.Zipping) return;
            state = State.Filling;
            clock = 0f;
            // Resetting gulps replays the three gulp kicks, and clearing leak removes the extra
            // sway and string slack.
            gulps = 0;
            fillTime = Mathf.Max(0.05f, seconds);
            fromSize = size;
            fromLength = length;
            leak = 0f;
        }

        // Let go. The hand is already gone; this is the air rushing out.
        public void Release(Vector3 carried)
        {
            if (state == State.Zipping) return;
            state = State.Zipping;
            clock = 0f;
            hand = null;
            fromSize = size;
            // The release velocity is the string direction at 5, part of the hand's carried drift,
            // and an upward push of 1.5.
            zipVel = dir * 5f + carried * 0.6f + Vector3.up * 1.5f;
            zipAxis = Vector3.Cross(dir, Random.onUnitSphere).normalized;
            // When the random vector is nearly parallel to dir, the cross product is tiny and
            // normalizes to zero, so a fixed axis replaces it.
            if (zipAxis.sqrMagnitude < 0.5f) zipAxis = Vector3.right;
            if (!Quiet && !Muted)
                Sfx.Play(SfxId.BalloonZip, 0.5f, Random.Range(0.94f, 1.08f));
        }

        public void Pop()
        {
            if (Quiet) { Gone(); return; }
            var at = Center;
            // Debris size scales with the current balloon size, so a deflated balloon pops into
            // smaller bits.
            float bits = 0.62f * size;
            var palette = BirthdayClownKit.BalloonColors;
            using (AttackFx.Scope fuse = AttackFx.Begin())
            {
                for (int i = 0; i < palette.Length; i++)
                    Fx.Burst(FxKind.Debris, at, palette[i], 9, 7f, 0.07f, 1.4f, bits);
                Fx.Burst(FxKind.Debris, at, color, 10, 4.5f, 0.15f, 0.7f, bits * 0.8f);
                Fx.Burst(FxKind.Spark, at, Color.white, 14, 8f, 0.12f, 0.18f, bits * 0.5f);
                Fx.Burst(FxKind.Puff, at, Air, 6, 3f, 0.4f, 0.35f, bits * 0.6f);
                Fx.Ring(at, color, 1.7f * size, 22, 0.3f);
            }
            // Two pops at different volumes and pitches play together.
            if (!Muted) { Sfx.Play(SfxId.Pop, 0.9f, 0.6f); Sfx.Play(SfxId.Pop, 0.45f, 1.15f); }
            Gone();
        }

        // Take it away without celebrating.
        public void Remove() { Gone(); }

        private void Gone()
        {
            // Unity's overloaded null check is true once the object is destroyed, so a second Gone
            // call does nothing.
            if (this == null) return;
            // Destroy is deferred to the end of the frame during play, while edit mode needs
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }

        private void LateUpdate()
        {
            // Running in LateUpdate reads the hand position after it has moved in this frame's
            // updates.
            if (!Manual) Step(Time.deltaTime);
        }

        public State Phase => state;

        // Drift the held balloon leans into; also what it carries away
        // when the hand is lost.
        public Vector3 Lead { get; set; }

        // The camera the shine faces; the main camera when unset.
        public Camera View { get; set; }

        // When set, the owner calls Step itself instead of LateUpdate.
        public bool Manual { get; set; }

        // No effects: popping just removes it, and no zip sound plays.
        public bool Quiet { get; set; }

        // No sounds.
        public bool Muted { get; set; }

        public Vector3 StringDir => dir;
        public Vector3 Knot => knot;
        public Vector3 Center => swell != null ? swell.TransformPoint(new Vector3(0f, LiftBalloon.Middle, 0f)) : knot;
        /// <summary>
        /// Written only by Filling and Leaking; Full and Zipping leave the last value in place.
        /// </summary>
        public float Fill { get; private set; }

        // The two highlights sit on the body's ellipsoid, on the side
        // facing the camera, a little up and to the left.
        private void PlaceShine()
        {
            var c = View != null ? View : Camera.main;
            if (c == null) return;
            // The camera direction, right and up are turned into swell space, where the body is an
            // axis-aligned ellipsoid.
            Vector3 fromCamera = swell.InverseTransformDirection(
                c.transform.position - swell.TransformPoint(new Vector3(0f, LiftBalloon.Middle, 0f))).normalized;
            Vector3 right = swell.InverseTransformDirection(c.transform.right).normalized;
            Vector3 up = swell.InverseTransformDirection(c.transform.up).normalized;

            Vector3 radii = new Vector3(0.575f, 0.625f, 0.575f);
            Vector3 centre = new Vector3(0f, LiftBalloon.Middle, 0f);
            void Put(Transform spot, Vector3 n)
            {
                n.Normalize();
                // Scaling the unit direction by the radii puts the spot on the ellipsoid surface,
                // and 0.985 sinks it just inside.
                spot.localPosition = centre + Vector3.Scale(n, radii) * 0.985f;
                // For a surface point n*radii the ellipsoid normal points along n/radii; facing
                // the flat highlight along it makes the highlight lie flush with the skin.
                Vector3 grad = new Vector3(n.x / radii.x, n.y / radii.y, n.z / radii.z);
                spot.localRotation = Quaternion.LookRotation(grad, up);
            }
            Put(shine, fromCamera + up * 0.55f - right * 0.4f);
            Put(glint, fromCamera + up * 0.95f - right * 0.62f);
        }

        public void Step(float dt)
        {
            // A zero step would divide by zero in Hold's velocity and acceleration, so it is
            // skipped.
            if (dt <= 0f) return;
            clock += dt;
            spin += dt * 22f;
            // The spring is relaxed toward 0, with its second argument 11 while zipping and 6.5
            // otherwise, and its third 0.30 when Full and 0.20 otherwise.
            jiggle.Step(0f, state == State.Zipping ? 11f : 6.5f, state == State.Full ? 0.30f : 0.20f, dt);

            switch (state)
            {
                case State.Filling: Filling(dt); break;
                case State.Full:    Hold(dt, 1f); break;
                case State.Leaking: Leaking(dt); break;
                default:            Zip(dt); break;
            }
        }

        private void Filling(float dt)
        {
            float t = Mathf.Clamp01(clock / fillTime);
            // The fill is split into thirds; the first frame past each third kicks the spring
            // once, at -2.6, -1.3, then about -0.87.
            int gulp = t < 0.33f ? 1 : t < 0.66f ? 2 : 3;
            if (gulp > gulps) { gulps = gulp; jiggle.Kick(-2.6f / gulp); }

            Fill = BalloonFlight.FillAt(t);
            size = Mathf.Lerp(fromSize, 1f, Fill);
            length = Mathf.Lerp(fromLength, LiftBalloon.StringLength, Fill);
            Hold(dt, Fill);
            // Once the fill time is reached the balloon switches to Full and gets one upward kick.
            if (t < 1f) return;
            state = State.Full;
            jiggle.Kick(1.2f);
        }

        private const float LeakTo = 0.62f;    // it never goes below this
        private const float LeakTime = 1.1f;

        private void Leaking(float dt)
        {
            float t = Mathf.Clamp01(clock / LeakTime);
            leak = t;
            Fill = Mathf.Lerp(1f, 0.55f, t);
            // At t = 1 the size holds at 0.62 of the size the leak began with (1 to 0.62 from
            // full), and the state stays Leaking until TopUp or Release.
            size = Mathf.Lerp(fromSize, fromSize * LeakTo, ProcAnim.Smooth01(t));

            flutterTimer -= dt;
            if (flutterTimer <= 0f)
            {
                flutterTimer = Random.Range(0.06f, 0.11f);
                jiggle.Kick(Random.Range(-0.8f, 0.8f));
            }
            puffTimer -= dt;
            // Flutter kicks happen even when Quiet; only the air puffs are suppressed.
            if (puffTimer <= 0f && !Quiet)
            {
                puffTimer = 0.09f;
                Fx.Burst(FxKind.Puff, knot - dir * 0.03f, Air, 1, 0.9f, 0.06f + 0.05f * size, 0.35f);
            }
            Hold(dt, Fill);
        }

        // Held on the string: the balloon floats up from the hand, swaying,
        // leaning into the drift and pushed back by the hand's acceleration.
        private void Hold(float dt, float lift)
        {
            // Losing the hand lets go, carrying the current Lead drift; Release then leaves the
            // balloon Zipping.
            if (hand == null && state != State.Zipping) { Release(Lead); return; }
            var at = hand.position;
            // The first held frame takes the current hand position as the last one, so velocity
            // starts at zero instead of jumping from the origin.
            if (!handKnown) { lastHand = at; handKnown = true; }
            var vel = (at - lastHand) / dt;
            lastHand = at;
            // The raw acceleration is clamped to 40 and then smoothed, so a teleporting hand
            // cannot fling the string.
            handAccel = ProcAnim.Damp(handAccel, Vector3.ClampMagnitude((vel - handVel) / dt, 40f), 10f, dt);
            handVel = vel;

            float t = clock + seed;
            float sway = 0.08f + 0.22f * leak;
            // Only horizontal drift leans the balloon, scaled by lift squared: a Lead of (2,0,0)
            // at full lift gives (0.14,0,0).
            var lean = new Vector3(Lead.x, 0f, Lead.z) * (0.07f * lift * lift);
            var wobble = new Vector3(ProcAnim.Wobble(t * 0.9f, seed), 0f, ProcAnim.Wobble(t * 0.8f, seed + 3f)) * sway;
            // A smaller lift shortens the up term, so lean, wobble and the hand-acceleration
            // pushback tilt a half-filled balloon further.
            var target = (Vector3.up * Mathf.Lerp(0.55f, 1f, lift) + lean + wobble - handAccel * 0.012f).normalized;
            // A damped spring on the direction: stiffness 38 toward the target and damping 5.5,
            // with velocity updated before position.
            dirVel += ((target - dir) * 38f - dirVel * 5.5f) * dt;
            dir = (dir + dirVel * dt).normalized;
            knot = at + dir * length;
            Place();
        }

        // Loose: tumbling away while the air runs out, then a last puff.
        private void Zip(float dt)
        {
            // After ZipTime the balloon gives a final puff (unless Quiet) and destroys itself.
            float t = clock / ZipTime;
            if (t >= 1f)
            {
                if (!Quiet) Fx.Burst(FxKind.Puff, Center, Air, 3, 1.2f, 0.1f, 0.35f, 0.05f);
                Gone();
                return;
            }
            turnTimer -= dt;
            if (turnTimer <= 0f)
            {
                turnTimer = Random.Range(0.06f, 0.14f);
                zipAxis = (zipAxis + Random.onUnitSphere * 1.2f).normalized;
                jiggle.Kick(Random.Range(-1f, 1f));
            }
            // It turns about a wandering axis at 900 degrees per second at release, slowing to 450
            // by the end, while a slerp keeps pulling it upright.
            dir = (Quaternion.AngleAxis(Mathf.Lerp(900f, 450f, t) * dt, zipAxis) * dir).normalized;
            dir = Vector3.Slerp(dir, Vector3.up, 0.9f * dt).normalized;
            // Velocity eases toward the nose direction at a speed falling from 12 to 4, plus a
            // steady rise of 1.2.
            zipVel = ProcAnim.Damp(zipVel, dir * Mathf.Lerp(12f, 4f, t) + Vector3.up * 1.2f, 7f, dt);
            knot += zipVel * dt;
            size = Mathf.Lerp(fromSize, 0.14f, ProcAnim.Smooth01(t));

            puffTimer -= dt;
            if (puffTimer <= 0f && !Quiet)
            {
                puffTimer = 0.05f;
                Fx.Burst(FxKind.Puff, knot - dir * 0.05f, Air, 1, 1.2f, 0.05f + 0.04f * size, 0.3f);
            }
            Place();
        }

        private void Place()
        {
            // The body's up is turned onto dir, then spun about it; spin grows 22 degrees per
            // second.
            transform.SetPositionAndRotation(knot, Quaternion.FromToRotation(Vector3.up, dir) * Quaternion.Euler(0f, spin, 0f));
            float squash = Mathf.Clamp(jiggle.Value, -0.35f, 0.35f);
            // Squash is clamped to 0.35 either way; at 0.2 the height grows to 1.2 times size and
            // the width narrows to 0.9.
            swell.localScale = new Vector3(size * (1f - 0.5f * squash), size * (1f + squash), size * (1f - 0.5f * squash));
            PlaceShine();
            DrawString();
        }

        private void DrawString()
        {
            float t = clock + seed;
            if (state == State.Zipping)
            {
                // A shortening tail whipping behind the flight.
                var back = zipVel.sqrMagnitude > 0.01f ? -zipVel.normalized : -dir;
                var side = Vector3.Cross(back, Vector3.up);
                if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
                side.Normalize();
                // The tail shortens from StringLength to 0.4 over the flight.
                float trail = Mathf.Lerp(LiftBalloon.StringLength, 0.4f, clock / ZipTime);
                for (int i = 0; i < StringPoints; i++)
                {
                    // u runs from 0 to 1 along the string.
                    float u = i / (StringPoints - 1f);
                    // The sideways wave grows with u, so the tail stays fixed at the knot and
                    // whips at its free end.
                    line.SetPosition(i, knot + back * trail * u + side * Mathf.Sin(t * 26f - u * 7f) * 0.09f * u);
                }
                return;
            }

            // Hand to knot, sagging more as the balloon loses air.
            var start = hand != null ? hand.position : knot - dir * length;
            var span = knot - start;
            var across = Vector3.Cross(span, Vector3.up);
            if (across.sqrMagnitude < 1e-4f) across = Vector3.right;
            across.Normalize();
            // Slack grows with leak and lost fill: fully leaked at Fill 0.55 it is 0.1525, and the
            // middle of the string dips about 0.12.
            float slack = 0.03f + 0.1f * leak + 0.05f * (1f - Fill);
            for (int i = 0; i < StringPoints; i++)
            {
                float u = i / (StringPoints - 1f);
                float belly = Mathf.Sin(u * Mathf.PI);
                // The sine belly is zero at both ends, so the string stays pinned to the hand and
                // the knot while its middle wobbles and sags.
                line.SetPosition(i, start + span * u
                    + across * (ProcAnim.Wobble(t * 1.7f + u * 2f, seed) * slack * belly)
                    + Vector3.down * (slack * 0.8f * belly));
            }
        }
    }
}
