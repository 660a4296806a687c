using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    /// The sign's halo: a ring of light facing the camera, a glow behind it from tier two, and from tier three
    /// rays — twice the tier — spinning outward from the ring, bright at the ring and faded out at their tips.
    /// Reads Tier; keeps the last tier above zero while it fades out.
    public sealed class SignNimbus : MonoBehaviour
    {
        const int MaxRays = 10;
        public int Tier;
        public float Held;         // a caller's hold gauge, folded into size, brightness and spin
        public Color Light = SignalLooks.HolyGold; // the halo's colour
        int lastTier = 1;          // last tier above zero — the fade-out keeps its tier's depth
        Transform sign, ring, glow;
        Renderer ringRenderer, glowRenderer;
        LineRenderer[] rays;
        float shown, flare, spin;

        /// One per owner, parented under it and following the given sign.
        public static SignNimbus Behind(Component owner, Transform sign)
        {
            var root = new GameObject("Sign Nimbus");
            root.transform.SetParent(owner.transform, false);
            var n = root.AddComponent<SignNimbus>();
            n.sign = sign;
            n.ring = KitchenHalo.Ring(root.transform, "Nimbus", out n.ringRenderer);
            n.glow = KitchenHalo.Glow(root.transform, "Glow", out n.glowRenderer);
            n.rays = new LineRenderer[MaxRays];
            for (int i = 0; i < MaxRays; i++)
            {
                var ray = new GameObject("Ray");
                ray.transform.SetParent(root.transform, false);
                var lr = ray.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.1f);
                lr.sharedMaterial = Prims.UnlitMat(Color.white);
                lr.enabled = false;
                n.rays[i] = lr;
            }
            KitchenHalo.SetLayer(root.transform, 31);
            return n;
        }

        /// A short extra flare that fades on its own.
        public void Flare(float k) { flare = Mathf.Max(flare, k); }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // lastTier is updated only while Tier is above zero, so when Tier drops to zero the
            // halo shrinks out at the depth it last had instead of losing its glow and rays at
            // once.
            if (Tier > 0) lastTier = Tier;
            // shown goes from 0 to 1 in a third of a second, and back down as quickly once Tier
            // reaches zero.
            shown = Mathf.MoveTowards(shown, Tier > 0 ? 1f : 0f, dt * 3f);
            flare = Mathf.MoveTowards(flare, 0f, dt * 2.5f);

            var cam = Camera.main;
            // Everything is hidden once shown falls to 0.01 or less, or the sign is gone or
            // inactive, or no main camera exists; later steps rely on cam and sign being non-null
            // past the return below.
            bool any = shown > 0.01f && sign != null && sign.gameObject.activeInHierarchy && cam != null;
            ring.gameObject.SetActive(any);
            glow.gameObject.SetActive(any && !(lastTier < 2));
            // Rays appear only from tier three, two per tier, capped at MaxRays: tier 3 gives 6,
            // tier 4 gives 8, tier 5 and above give 10.
            int want = any && lastTier >= 3 ? 2 * lastTier : 0;
            if (want > MaxRays) want = MaxRays;
            for (int i = 0; i < MaxRays; i++) rays[i].enabled = i < want;
            if (!any) return;

            int tier = lastTier;
            var camT = cam.transform;
            var dir = camT.forward;
            var centre = sign.position + dir * 0.06f;
            // Radius example: tier 3, Held 0, no flare, fully shown gives (0.42 + 0.09) × 1 × 1 =
            // 0.51. Multiplying by shown makes the ring shrink to nothing during the fade.
            float r = (0.42f + 0.03f * tier) * (1f + 0.35f * Held + 0.5f * flare) * shown;
            // The ring sits a little toward the camera from the sign. The extra 90° pitch turns
            // the ring mesh so that it faces the camera.
            ring.SetPositionAndRotation(centre, Quaternion.LookRotation(dir) * Quaternion.Euler(90f, 0f, 0f));
            ring.localScale = Vector3.one * r;
            KitchenHalo.Tint(ringRenderer, Light * (1.3f + 0.3f * tier + 1.2f * Held + 2f * flare), shown);
            if (glow.gameObject.activeSelf)
            {
                // The glow sits slightly farther along the camera's forward than the ring and
                // copies the camera's rotation so that it faces the view.
                glow.SetPositionAndRotation(centre + dir * 0.02f, camT.rotation);
                glow.localScale = Vector3.one * r * (2.2f + 0.2f * tier);
                KitchenHalo.Tint(glowRenderer, Light, (0.15f + 0.05f * tier + 0.25f * Held) * shown + 0.4f * flare);
            }
            if (want == 0) return;

            spin += dt * (20f + 60f * Held);
            var c0 = Light * (1.2f + 0.2f * tier + flare);
            c0.a = 0.75f * shown;
            var c1 = Light;
            c1.a = 0f;
            for (int i = 0; i < want; i++)
            {
                // The rays are spaced evenly round the circle, offset by the accumulated spin,
                // which runs at 20°/s and up to 80°/s at Held 1.
                float a = (spin + i * 360f / want) * Mathf.Deg2Rad;
                // The tips are laid out in the camera's right/up plane, so the rays fan out across
                // the screen.
                var tip = camT.right * Mathf.Cos(a) + camT.up * Mathf.Sin(a);
                // Each ray's length pulses between 0.7 and 1.0 of its base length, with a per-ray
                // phase so the rays don't pulse together.
                float len = r * (1.6f + 0.25f * tier + 0.6f * flare)
                          * (0.85f + 0.15f * Mathf.Sin(Time.time * 7f + i * 1.7f));
                var lr = rays[i];
                // A ray starts just outside the ring (1.02 r) so that it doesn't cover the ring's
                // line.
                lr.SetPosition(0, centre + tip * r * 1.02f);
                lr.SetPosition(1, centre + tip * len);
                lr.widthMultiplier = r * (0.12f + 0.02f * tier);
                lr.startColor = c0;
                lr.endColor = c1;
            }
        }
    }

    /// Keeps the paddle upright: its rest pitch on the hand, rolled each frame about the hand's right axis
    /// toward world up once the lean passes a smoothed threshold. Swing, 0–1, blends toward pointing away from
    /// the shoulder.
    [DefaultExecutionOrder(-10)]
    public sealed class SignGrip : MonoBehaviour
    {
        public const float Rest = 15f;          // paddle's rest pitch, in degrees
        public float Swing;
        Transform hand, shoulder;

        public static SignGrip On(Transform paddle, Transform shoulder)
        {
            var g = paddle.GetComponent<SignGrip>();
            if (g == null) g = paddle.gameObject.AddComponent<SignGrip>();
            g.hand = paddle.parent;
            g.shoulder = shoulder;
            return g;
        }

        void LateUpdate()
        {
            if (hand == null || shoulder == null) return;
            // The rest direction and the roll axis are taken in world space from the hand's
            // current rotation.
            var inv = hand.rotation;
            var across = inv * Vector3.right;
            var rest0 = inv * (Quaternion.Euler(Rest, 0f, 0f) * Vector3.up);
            // roll is the signed angle about the hand's right axis that would bring the resting
            // paddle's up direction onto world up.
            float roll = Vector3.SignedAngle(rest0, Vector3.ProjectOnPlane(Vector3.up, across), across);
            // SmoothRange fades the correction in as the lean grows from Rest toward 60 degrees,
            // so small leans keep the paddle's rest pitch.
            roll *= ProcAnim.SmoothRange(Rest, 60f, Mathf.Abs(roll));
            float r = roll;
            if (Swing > 0.001f)
            {
                float sw = Vector3.SignedAngle(rest0, Vector3.ProjectOnPlane(hand.position - shoulder.position, across), across);
                // DeltaAngle takes the shortest way round, so blending toward the swing direction
                // never flips across ±180 degrees.
                r = roll + Mathf.DeltaAngle(roll, sw) * Mathf.Clamp01(Swing);
            }
            transform.localRotation = Quaternion.Euler(Rest + r, 0f, 0f);
        }
    }

    /// The sign's rim as a flame: a rope fire laid along the sign's outline, walked corner to corner from the
    /// middle of the top edge round to the foot, as one open line.
    [DefaultExecutionOrder(-5)]
    public sealed class SignRim : MonoBehaviour
    {
        /// Flame scale and taper handed to the rope fire.
        const float FlameScale = 0.75f;
        const float Taper = 0.16f;
        /// <summary>
        /// These are corner indices handed to SignalLooks.Corner. Six anchors make five edges; the
        /// first and last are cut in half below.
        /// </summary>
        static readonly int[] Path = { 4, 3, 2, 1, 0, 7 };

        Transform sign;
        LineRenderer line;
        readonly Vector3[] anchors = new Vector3[6];
        Vector3[] pts;
        readonly float[] at = new float[6];

        /// Attaches a fresh line under the owner, laid along the sign, and lights it.
        public static RopeFire Burn(Component owner, Transform sign, int points)
        {
            var line2 = new GameObject("Sign Fire") { layer = 31 };
            line2.transform.SetParent(owner.transform, false);
            var lr = line2.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.widthMultiplier = 0.05f;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.sharedMaterial = Prims.UnlitMat(new Color(0f, 0f, 0f, 0f));
            var rim = line2.AddComponent<SignRim>();
            rim.sign = sign;
            rim.line = lr;
            rim.pts = new Vector3[points];
            rim.Lay();
            return RopeFire.On(lr).Cord(lr, true, FlameScale, Taper);
        }

        void LateUpdate() { Lay(); }

        void Lay()
        {
            if (sign == null) return;
            for (int i = 0; i < Path.Length; i++) anchors[i] = SignalLooks.Corner(sign, Path[i], 1.04f);
            // the line starts and ends halfway along its first and last edges
            anchors[0] = Vector3.Lerp(anchors[0], anchors[1], 0.5f);
            anchors[5] = Vector3.Lerp(anchors[5], anchors[4], 0.5f);
            at[0] = 0f;
            // at holds the cumulative distance along the path, so points can be spaced evenly by
            // arc length rather than per edge.
            for (int i = 1; i < anchors.Length; i++) at[i] = at[i - 1] + Vector3.Distance(anchors[i - 1], anchors[i]);
            int n = pts.Length, seg = 0;
            for (int i = 0; i < n; i++)
            {
                float t = at[anchors.Length - 1] * i / (n - 1f);
                while (seg < anchors.Length - 2 && t > at[seg + 1]) seg++;
                pts[i] = Vector3.Lerp(anchors[seg], anchors[seg + 1], Mathf.InverseLerp(at[seg], at[seg + 1], t));
            }
            line.SetPositions(pts);
        }
    }

    /// The wheel's silhouette: the tyre as a flat circle at the blades' mean radius and height, and the rim
    /// inside it from tier four. The tread rolls with the blades' spin.
    public sealed class WheelTyre : MonoBehaviour
    {
        const int Points = 40;
        /// Metres of tyre per repeat of the tread texture.
        const float Block = 0.22f;
        static Texture2D tread;

        readonly Vector3[] pts = new Vector3[Points], rimPts = new Vector3[Points];
        readonly List<Vector3> spots = new List<Vector3>(16);
        LineRenderer tyre, rim;
        Material tyreMat;
        OrbitWeapon blades;
        int tier;
        float lastAngle, roll;     // the first blade's angle last frame; tread repeats rolled so far
        bool hasAngle;

        /// Clears the cached tread when play starts without a domain reload.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => tread = null;

        /// Builds the tyre and rim lines under the owner; Set gives it the blades to follow.
        public static WheelTyre Make(Component owner)
        {
            var root = new GameObject("Wheel Tyre") { layer = 31 };
            root.transform.SetParent(owner.transform, false);
            var w = root.AddComponent<WheelTyre>();
            var shader = Shader.Find("Sprites/Default");
            // Sprites/Default is tried first. If it can't be found, a copy of the unlit rubber
            // material is used. Either way tyreMat is an instance owned here and destroyed in
            // OnDestroy.
            w.tyreMat = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(SignalLooks.Rubber));
            w.tyreMat.name = "Wheel Tyre";
            w.tyreMat.mainTexture = Tread;
            // Scaling U by 1 / Block with tiling repeats the tread once every 0.22 m of tyre,
            // about 4.5 repeats per metre.
            w.tyreMat.mainTextureScale = new Vector2(1f / Block, 1f);
            w.tyre = Line(root.transform, "Tyre", w.tyreMat);
            w.tyre.textureMode = LineTextureMode.Tile;
            w.rim = Line(root.transform, "Rim", Prims.UnlitMat(Color.white));
            return w;
        }

        static LineRenderer Line(Transform parent, string name, Material m)
        {
            var go = new GameObject(name) { layer = 31 };
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = Points;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.sharedMaterial = m;
            lr.enabled = false;
            return lr;
        }

        /// Dark rubber with a lighter band through the middle of the first ten columns, so the roll shows.
        static Texture2D Tread
        {
            get
            {
                if (tread != null) return tread;
                var t = new Texture2D(16, 4, TextureFormat.RGBA32, false) { name = "Tyre Tread" };
                t.filterMode = FilterMode.Bilinear;
                t.wrapModeU = TextureWrapMode.Repeat;
                t.wrapModeV = TextureWrapMode.Clamp;
                // The texture is cached before its pixels are filled, and ResetStatics clears the
                // cache.
                tread = t;
                var px = new Color32[16 * 4];
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        bool top = x < 10 && y > 0 && y < 3;
                        byte v = (byte)(top ? 82 : 22);
                        px[y * 16 + x] = new Color32(v, v, (byte)(v + 4), 255);
                    }
                tread.SetPixels32(px);
                // Apply with makeNoLongerReadable frees the CPU copy, so these pixels can't be
                // read back later.
                tread.Apply(false, true);
                return tread;
            }
        }

        /// The blades it marks, and the tier it draws: the tyre from two, the rim from four, a gold rim from five.
        public void Set(OrbitWeapon ring, int t) { blades = ring; tier = t; }

        void OnDestroy()
        {
            if (tyreMat != null) Destroy(tyreMat);
        }

        void LateUpdate()
        {
            bool show = blades != null && tier >= 2 && blades.isActiveAndEnabled;
            if (show)
            {
                blades.GetBladePositions(spots);
                // At least two blade positions are needed to take a mean radius, and a pose that
                // can't be read also clears hasAngle.
                show = spots.Count >= 2;
            }
            tyre.enabled = show;
            rim.enabled = show && tier >= 4;
            if (!show) { hasAngle = false; return; }    // a re-aim is not a spin

            var centre = blades.Center;
            float radius = 0f, height = 0f;
            foreach (var s in spots)
            {
                var from = s - centre;
                from.y = 0f;
                radius += from.magnitude;
                height += s.y;
            }
            radius /= spots.Count;
            height /= spots.Count;
            // The circle sits at the blades' mean height and horizontal radius, with centre moved
            // to that height before the angle is measured.
            centre.y = height;

            var first = spots[0] - centre;
            float angle = Mathf.Atan2(first.z, first.x) * Mathf.Rad2Deg;
            if (hasAngle)
            {
                float d = Mathf.DeltaAngle(lastAngle, angle);
                // Steps of 60 degrees or more in one frame are treated as a jump rather than spin.
                // Arc length divided by Block gives tread repeats: a 10° step at radius 1.26 m
                // rolls about one repeat.
                if (Mathf.Abs(d) < 60f) roll += d * Mathf.Deg2Rad * radius / Block;
            }
            lastAngle = angle;
            hasAngle = true;
            // A negative offset makes the tread move with the blades' direction of travel.
            tyreMat.mainTextureOffset = new Vector2(-roll, 0f);

            for (int i = 0; i < Points; i++)
            {
                float a = i * Mathf.PI * 2f / Points;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                pts[i] = centre + dir * radius;
                // The rim is drawn at 86% of the radius and lifted 2 cm so it doesn't fight the
                // tyre for depth.
                rimPts[i] = centre + dir * (radius * 0.86f) + Vector3.up * 0.02f;
            }
            tyre.SetPositions(pts);
            // Width grows 3 cm per tier above two: tier 2 is 0.16, tier 5 is 0.25.
            tyre.widthMultiplier = 0.16f + 0.03f * (tier - 2);
            tyre.startColor = tyre.endColor = new Color(1f, 1f, 1f, 0.9f); // tread is the texture's
            if (!rim.enabled) return;

            rim.SetPositions(rimPts);
            rim.widthMultiplier = 0.05f + 0.01f * (tier - 4);
            var c = tier >= 5 ? SignalLooks.Gold : SignalLooks.Chrome;
            rim.startColor = rim.endColor = c * (1f + 0.25f * Mathf.Sin(Time.time * 6f));
        }
    }

    /// A brief flash along each blade's spoke, from the ring's centre out to the blade, fading over the
    /// given seconds.
    public sealed class SpokeFlash : MonoBehaviour
    {
        const int MaxSpokes = 16;
        readonly LineRenderer[] lines = new LineRenderer[MaxSpokes];
        readonly List<Vector3> spots = new List<Vector3>(MaxSpokes);
        OrbitWeapon blades;
        Color color;
        float life, age = 1f, width;

        /// Lives under the owner; each Play runs its own fade.
        public static SpokeFlash Make(Component owner)
        {
            var root = new GameObject("Wheel Spokes") { layer = 31 };
            root.transform.SetParent(owner.transform, false);
            var flash = root.AddComponent<SpokeFlash>();
            for (int i = 0; i < MaxSpokes; i++)
            {
                var line = new GameObject("Spoke") { layer = 31 };
                line.transform.SetParent(root.transform, false);
                var lr = line.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.numCapVertices = 1;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.widthCurve = AnimationCurve.Linear(0f, 0.4f, 1f, 1f);
                lr.sharedMaterial = Prims.UnlitMat(Color.white);
                lr.enabled = false;
                flash.lines[i] = lr;
            }
            return flash;
        }

        /// Flashes the ring's spokes in colour c at width w for the given seconds.
        public void Play(OrbitWeapon ring, Color c, float seconds, float w)
        {
            blades = ring;
            color = c;
            life = Mathf.Max(0.05f, seconds);
            width = w;
            age = 0f;
        }

        void LateUpdate()
        {
            // life is also floored at 0.05 here, so a frame before any Play can't divide by zero;
            // age starts at 1, so nothing shows until Play.
            age += Time.deltaTime / Mathf.Max(0.05f, life);
            int shown = 0;
            if (age < 1f && blades != null && blades.isActiveAndEnabled)
            {
                blades.GetBladePositions(spots);
                shown = Mathf.Min(spots.Count, MaxSpokes);
            }
            var c = color * 1.6f;
            // The square of the remaining fraction drops fast: at halfway the alpha is already
            // 0.25.
            c.a = (1f - age) * (1f - age);     // burst, not a tail
            for (int i = 0; i < MaxSpokes; i++)
            {
                var lr = lines[i];
                lr.enabled = i < shown;
                if (i < shown)
                {
                    var from = blades.Center;
                    // Each spoke is flat, starting from the ring's centre at its blade's height.
                    from.y = spots[i].y;
                    lr.SetPosition(0, from);
                    lr.SetPosition(1, spots[i]);
                    lr.widthMultiplier = width;
                    lr.startColor = lr.endColor = c;
                }
            }
        }
    }

    public sealed class SkidMark : MonoBehaviour
    {
        const int Points = 20;
        const int MaxMarks = 8;
        /// <summary>
        /// arc is shared scratch space, only valid within a single Lay call.
        /// </summary>
        static readonly Vector3[] arc = new Vector3[Points];
        static readonly List<SkidMark> active = new List<SkidMark>(MaxMarks);
        static ComponentPool<SkidMark> pool;
        static AnimationCurve taper;

        static AnimationCurve Taper =>
            taper ?? (taper = new AnimationCurve(
                new Keyframe(0f, 0.3f), new Keyframe(0.15f, 1f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0.3f)));

        LineRenderer line;
        readonly Vector3[] pts = new Vector3[64];
        float life, age;

        /// Clears the pool and the live marks when play starts without a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { pool = null; active.Clear(); }

        /// Lays a fading arc on the ground at the given radius, from startDeg over sweepDeg, keeping at most
        /// MaxMarks alive at once.
        public static void Lay(Vector3 centre, float radius, float startDeg, float sweepDeg,
                               float width, float seconds)
        {
            if (radius < 0.3f) return;      // too small to show; no mark, no pool entry
            // When the limit is reached, the oldest live mark is ended first. Its OnDisable drops
            // it from active, so the count stays at MaxMarks or below.
            if (active.Count >= MaxMarks) active[0].End();
            if (pool == null) pool = new ComponentPool<SkidMark>(Create);
            var m = pool.Get();
            for (int i = 0; i < Points; i++)
            {
                float a = (startDeg + sweepDeg * i / (Points - 1f)) * Mathf.Deg2Rad;
                arc[i] = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            }
            // the arc follows the ground, probed under the centre
            float ground = GroundDrape.Probe(centre.x, centre.z, centre.y + 0.5f, 3f);
            // The path may keep more or fewer points than the arc has, up to the 64 in pts; only
            // kept points are drawn.
            int kept = GroundRing.Path(centre, float.IsNaN(ground) ? centre.y : ground, arc, Points, 0.03f, m.pts);
            m.line.positionCount = kept;
            m.line.SetPositions(m.pts);
            m.line.widthMultiplier = width;
            m.life = Mathf.Max(0.1f, seconds);
            m.age = 0f;
            m.Shade();
        }

        static SkidMark Create()
        {
            var go = new GameObject("Skid Mark") { layer = 31 };
            go.transform.SetParent(World.Root, false);
            var m = go.AddComponent<SkidMark>();
            m.line = go.AddComponent<LineRenderer>();
            m.line.useWorldSpace = true;
            m.line.positionCount = Points;
            m.line.numCapVertices = 2;
            m.line.shadowCastingMode = ShadowCastingMode.Off;
            m.line.receiveShadows = false;
            m.line.sharedMaterial = Prims.UnlitMat(Color.white);
            m.line.widthCurve = Taper;
            // With TransformZ alignment and the object pitched -90°, the line lies flat facing up
            // rather than turning to the camera.
            m.line.alignment = LineAlignment.TransformZ;
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f); // local +Z = world up
            go.SetActive(false);
            return m;
        }

        void OnEnable() { active.Add(this); }
        void OnDisable() { active.Remove(this); }

        void End()
        {
            // Without a pool, the mark is only deactivated, which still removes it from active
            // through OnDisable.
            if (pool != null) pool.Release(this);
            else gameObject.SetActive(false);
        }

        void Update()
        {
            age += Time.deltaTime / life;
            if (age >= 1f) { End(); return; }
            Shade();
        }

        void Shade()
        {
            var c = SignalLooks.Rubber;
            // Alpha stays at 0.8 for the first half of the mark's life, then falls linearly to
            // zero at the end.
            c.a = 0.8f * Mathf.Clamp01(2f - 2f * age);   // hold, then fade over the latter half
            line.startColor = line.endColor = c;
        }
    }
}
