using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Names the hang points a rig offers (hands, head, muzzles and the like), builds the
    /// walking skeleton, and drives the fan, face flush, barrel and stack lights from Intensity.
    /// </summary>
    public class CharacterRig : MonoBehaviour
    {
        public Transform HandL;
        public Transform HandR;
        public Transform Head;
        public Transform MuzzleL;
        public Transform MuzzleR;
        public Transform Fan;
        public Transform StaffTip;
        public Transform Weight;
        public Transform Mask;
        public Transform Cooler;

        // The skeleton. One arm and one leg on each side.
        [Header("Skeleton (posed by WalkAnimator)")]
        public Transform Pelvis, Chest, Neck;
        public Transform HipL, KneeL, FootL;
        public Transform HipR, KneeR, FootR;
        public Transform ShoulderL, ElbowL;
        public Transform ShoulderR, ElbowR;
        public float Thigh;
        public float Shin;
        public float HipHeight;
        public float AnkleHeight;
        public float HipWidth;
        public Renderer Face;
        public Color FaceColor;
        private MaterialPropertyBlock faceBlock;
        [Range(0f, 1f)]
        public float Intensity;
        private float fanAngle;
        public float Toe = 0.2f;
        public float Heel = 0.07f;

        private readonly Dictionary<string, Transform> points = new Dictionary<string, Transform>();

        public Color FlushColor = new Color(0.95f, 0.35f, 0.3f);
        public readonly List<Renderer> Barrels = new List<Renderer>();
        public readonly List<Renderer> Lights = new List<Renderer>();
        public readonly List<Color> LightColors = new List<Color>();
        public float FanBoost = 1f;
        private int shownStep = -1;
        private int lightFrame = -1;

        private static readonly Color BarrelCool = new Color(0.3f, 0.9f, 1f);
        private static readonly Color BarrelWarm = new Color(1f, 0.55f, 0.1f);
        private static readonly Color BarrelHot = new Color(1f, 0.15f, 0.1f);

        /// <summary>
        /// Every bone is placed relative to its parent, so each y is converted to an offset from
        /// the one above it. Chest sits at chestY - pelvisY above the pelvis, and a hip at hipY -
        /// pelvisY. Side -1 builds the left limbs and side +1 the right, mirroring the x offsets.
        /// </summary>
        public void BuildSkeleton(Transform m, float pelvisY, float hipX, float hipY, float thigh, float shin,
                                  float chestY, float neckY, float shoulderX, float shoulderY, float upperArm)
        {
            Pelvis = ModelKit.Pivot(m, "Pelvis", new Vector3(0f, pelvisY, 0f));
            Chest = ModelKit.Pivot(Pelvis, "Chest", new Vector3(0f, chestY - pelvisY, 0f));
            Neck = ModelKit.Pivot(Chest, "Neck", new Vector3(0f, neckY - chestY, 0f));
            for (int side = -1; side <= 1; side += 2)
            {
                string s = side < 0 ? "L" : "R";
                Transform hip = ModelKit.Pivot(Pelvis, "Leg" + s, new Vector3(side * hipX, hipY - pelvisY, 0f));
                Transform knee = ModelKit.Pivot(hip, "Knee" + s, new Vector3(0f, -thigh, 0f));
                Transform foot = ModelKit.Pivot(knee, "Foot" + s, new Vector3(0f, -shin, 0f));
                Transform shoulder = ModelKit.Pivot(Chest, "Arm" + s, new Vector3(side * shoulderX, shoulderY - chestY, 0f));
                Transform elbow = ModelKit.Pivot(shoulder, "Elbow" + s, new Vector3(0f, -upperArm, 0f));
                if (side < 0) { HipL = hip; KneeL = knee; FootL = foot; ShoulderL = shoulder; ElbowL = elbow; }
                else { HipR = hip; KneeR = knee; FootR = foot; ShoulderR = shoulder; ElbowR = elbow; }
            }
            // Where the feet should meet the ground, so WalkAnimator can plant them.
            Thigh = thigh;
            Shin = shin;
            // The +1 matches the half-metre capsule lift used elsewhere, applied twice over. For
            // example, hipY 0.5 gives HipHeight 1.5, and with thigh 0.25 and shin 0.2 the ankle
            // sits at 0.5 - 0.45 + 1 = 1.05.
            HipHeight = hipY + 1f;
            AnkleHeight = hipY - thigh - shin + 1f;
            HipWidth = hipX;
        }

        // Parts are placed in model space, so a bone parented beneath this rig needs the
        // position expressed in its own frame. These helpers do that once, for every model.
        public Transform PartAt(Transform bone, PrimitiveType type, Color color, Vector3 modelPos,
                                Vector3 scale, Vector3 euler = default, bool glow = false, string name = null)
        {
            // The position goes from model space to world through this rig's transform, then into
            // the bone's local frame. It is correct only for the bone's pose at call time, so call
            // it before any animation moves the bone.
            return ModelKit.Part(bone, type, color, bone.InverseTransformPoint(transform.TransformPoint(modelPos)),
                                 scale, euler, glow, name);
        }
        public Transform MeshAt(Transform bone, Mesh mesh, Color color, Vector3 modelPos, Vector3 scale, Vector3 euler = default, string name = null)
        {
            return ModelKit.MeshPart(bone, mesh, color, bone.InverseTransformPoint(transform.TransformPoint(modelPos)),
                                     scale, euler, false, name);
        }
        public Transform PivotAt(Transform bone, string name, Vector3 modelPos, Vector3 euler = default)
        {
            return ModelKit.Pivot(bone, name, bone.InverseTransformPoint(transform.TransformPoint(modelPos)), euler);
        }

        /// <summary>A named hang point, or null if this rig has no such point.</summary>
        public Transform Point(string name) => points.TryGetValue(name, out Transform t) ? t : null;
        /// <summary>
        /// This overwrites any existing point of the same name, and returns t so a call can be
        /// chained.
        /// </summary>
        public Transform SetPoint(string name, Transform t) { points[name] = t; return t; }

        /// <summary>A hang point's world position, or this rig's if the point is missing.</summary>
        public Vector3 PointPosition(string name)
        {
            Transform p = Point(name);
            return p != null ? p.position : transform.position;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (Fan != null)
            {
                // The fan turns at 420 degrees per second at rest and 3020 at full Intensity,
                // scaled by FanBoost. fanAngle keeps growing without wrapping, so Quaternion.Euler
                // handles the large values.
                fanAngle += (420f + 2600f * Intensity) * FanBoost * dt;
                Fan.localRotation = Quaternion.Euler(0f, 0f, fanAngle);
            }

            // Barrels and face track Intensity by deriving a colour and writing only when it
            // lands on a new visible step. The recomputation is a few float ops, but it is
            // not a per-frame write to the GPU.
            int step = Mathf.RoundToInt(Intensity * 8f);
            if (step != shownStep)
            {
                shownStep = step;
                float t = step / 8f;
                if (Face != null)
                {
                    // Dividing by FaceColor makes the tint, once multiplied by the material's own
                    // colour, come out near FlushColor. The 0.05 floor stops a near-zero channel
                    // from blowing up. At full intensity the face is 80% of the way to that flush.
                    Color flush = new Color(FlushColor.r / Mathf.Max(0.05f, FaceColor.r),
                                            FlushColor.g / Mathf.Max(0.05f, FaceColor.g),
                                            FlushColor.b / Mathf.Max(0.05f, FaceColor.b), 1f);
                    Color face = Color.Lerp(Color.white, flush, t * 0.8f);
                    faceBlock ??= new MaterialPropertyBlock();
                    // Reading the current block first keeps any other properties already set on
                    // this renderer. Both colour names are written so that either a _BaseColor or
                    // a _Color shader picks up the tint.
                    Face.GetPropertyBlock(faceBlock);
                    faceBlock.SetColor("_BaseColor", face);
                    faceBlock.SetColor("_Color", face);
                    Face.SetPropertyBlock(faceBlock);
                }
                if (Barrels.Count > 0)
                {
                    // The barrel lights run cool at rest and only go hot when the fire is up.
                    Color c = t < 0.5f ? Color.Lerp(BarrelCool, BarrelWarm, t * 2f) : Color.Lerp(BarrelWarm, BarrelHot, (t - 0.5f) * 2f);
                    foreach (Renderer b in Barrels) b.sharedMaterial = Prims.GlowMat(c);
                }
            }

            // Stack lights chase.
            if (Lights.Count > 0)
            {
                // The chase runs at 3 to 9 frames per second depending on Intensity. Materials are
                // only reassigned when the frame number changes.
                int frame = Mathf.FloorToInt(Time.time * (3f + Intensity * 6f));
                if (frame != lightFrame)
                {
                    lightFrame = frame;
                    for (int i = 0; i < Lights.Count; i++)
                    {
                        // Every third light in the pattern is dark, and the pattern shifts by one
                        // light each frame. LightColors needs at least as many entries as Lights.
                        bool lit = (frame + i) % 3 != 0;
                        // A dark light uses a plain material at 35% of its colour instead of a
                        // glowing one.
                        Lights[i].sharedMaterial = lit ? Prims.GlowMat(LightColors[i])
                                                       : Prims.Mat(new Color(LightColors[i].r * 0.35f, LightColors[i].g * 0.35f, LightColors[i].b * 0.35f));
                    }
                }
            }
        }
    }

    /// <summary>
    /// A rope between two points that redraws its line every frame, sagging in the middle.
    /// Sag, colour and width are set once when it is made.
    /// </summary>
    public class Cable : MonoBehaviour
    {
        const int Points = 8;
        public Transform A;
        public Transform B;
        [Tooltip("How far the middle droops, in metres.")]
        public float Sag = 0.2f;
        LineRenderer line;

        public static Cable Make(Transform owner, Transform a, Transform b, Color color, float width, float sag)
        {
            var go = new GameObject("Cable");
            go.transform.SetParent(owner, false);
            var c = go.AddComponent<Cable>();
            c.A = a;
            c.B = b;
            c.Sag = sag;
            c.line = go.AddComponent<LineRenderer>();
            c.line.useWorldSpace = true;
            c.line.positionCount = Points;
            c.line.widthMultiplier = width;
            c.line.numCapVertices = 2;
            c.line.sharedMaterial = Prims.UnlitMat(color);
            c.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return c;
        }

        void LateUpdate()
        {
            // Hiding the line when either end is missing or inactive stops it from stretching to a
            // stale or destroyed position.
            bool live = A != null && B != null && A.gameObject.activeInHierarchy && B.gameObject.activeInHierarchy;
            line.enabled = live;
            if (!live) return;
            Vector3 p = A.position, q = B.position;
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                // Sag follows a sine arch: zero at both ends, and the full Sag at t = 0.5. With 8
                // points that middle falls between points 3 and 4, so the deepest drawn point is
                // just under Sag.
                line.SetPosition(i, Vector3.Lerp(p, q, t) + Vector3.down * Mathf.Sin(t * Mathf.PI) * Sag);
            }
        }
    }
}
