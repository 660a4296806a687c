/*
 * Draws and animates a flat-shaded danger circle that hugs uneven ground, and lays
 * ground-following lane and fan outlines onto LineRenderers. Make builds one reusable zone whose
 * mesh keeps a fixed layout, a centre vertex plus six rings of 36 spokes, and Draw rewrites only
 * vertex positions and colours each frame. The expected order is Make, then Show, then Strike or
 * Hide. Update fades the circle in, raises its edge alpha as time runs out, and sprinkles grit at
 * the rim. After a strike, Update plays a short flash and then deactivates the object. The static
 * buffers are shared by every caller of LayLane and LayFan, and Set copies them into the line at
 * once.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>A filled &quot;stand here and you die&quot; circle.</summary>
    public sealed class AttackZone : MonoBehaviour
    {
        public static readonly Color Red = new Color(1f, 0.2f, 0.1f);
        public static readonly Color Flash = new Color(1f, 0.95f, 0.82f);
        static readonly Color Dust = new Color(0.55f, 0.5f, 0.45f);

        /// <summary>
        /// The vertex count follows from these two values: 1 + 36 * 6 = 217, which is the size of
        /// verts and colors.
        /// </summary>
        const int Spokes = 36;
        const int Bands = 6;
        const float FadeIn = 0.15f;
        const float FlashTime = 0.2f;
        const float Lift = 0.07f;
        /// <summary>
        /// Radius fraction of each ring. Ring five, at 0.975, carries the coloured edge and ring
        /// six fades to zero alpha, so the rim is a thin band between 0.955 and 1.
        /// </summary>
        static readonly float[] BandAt = { 0.3f, 0.6f, 0.9f, 0.955f, 0.975f, 1f };
        static readonly float[] cos = new float[Spokes];
        static readonly float[] sin = new float[Spokes];
        static readonly GroundLane laneGround = new GroundLane();
        /// <summary>
        /// Scratch point buffer filled by LayLane and LayFan and read by Set.
        /// </summary>
        static readonly Vector3[] laid = new Vector3[256];
        static readonly Vector3[] ray = new Vector3[64];
        static readonly Vector3[] corner = new Vector3[2];

        Mesh mesh;
        float radius;
        float duration;
        float age;
        float flash;
        float gritTimer;
        bool autoStrike;
        bool perfect;
        readonly Vector3[] verts = new Vector3[217];
        readonly Color[] colors = new Color[217];
        readonly GroundRing ground = new GroundRing();

        /// <summary>
        /// Precomputes the unit direction of each spoke, one every 10 degrees.
        /// </summary>
        static AttackZone()
        {
            for (int i = 0; i < Spokes; i++)
            {
                float angle = i * Mathf.PI * 2f / Spokes;
                cos[i] = Mathf.Cos(angle); sin[i] = Mathf.Sin(angle);
            }
        }
        /// <summary>
        /// The object stays inactive until Show, so Update never runs before the mesh and ground
        /// survey exist.
        /// </summary>
        public static AttackZone Make(string name)
        {
            GameObject go = new GameObject(name);
            if (World.Root != null) go.transform.SetParent(World.Root, false);
            go.SetActive(false); AttackZone zone = go.AddComponent<AttackZone>();
            Material material = Prims.UnlitMat(Color.white);
            // A fan of 36 triangles joins the centre to ring one, and two triangles per spoke join
            // each later pair of rings.
            int[] triangles = new int[Spokes * 3 + Spokes * (Bands - 1) * 6];
            int t = 0;
            for (int s = 0; s < Spokes; s++)
            {
                int next = (s + 1) % Spokes; triangles[t++] = 0; triangles[t++] = 1 + next; triangles[t++] = 1 + s;
                for (int band = 1; band < Bands; band++)
                {
                    int inner = 1 + (band - 1) * Spokes, outer = inner + Spokes;
                    triangles[t++] = inner + s; triangles[t++] = inner + next; triangles[t++] = outer + s;
                    triangles[t++] = inner + next; triangles[t++] = outer + next; triangles[t++] = outer + s;
                }
            }
            zone.mesh = new Mesh { name = "Attack zone" };
            zone.mesh.MarkDynamic(); zone.mesh.vertices = zone.verts; zone.mesh.colors = zone.colors; zone.mesh.triangles = triangles;
            go.AddComponent<MeshFilter>().sharedMesh = zone.mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            return zone;
        }
        public void Show(Vector3 centre, float radius, float seconds, bool strikeItself)
        {
            // The duration has a floor of 0.1 s, so the age / duration ratio in Update cannot
            // divide by zero.
            this.radius = radius; duration = Mathf.Max(0.1f, seconds); age = 0f; flash = 0f; gritTimer = 0f; perfect = false; autoStrike = strikeItself;
            transform.SetPositionAndRotation(centre, Quaternion.identity);
            ground.Survey(centre, radius, Spokes, 3f); 
            // Drawn with zero wash and zero alpha, so the zone is invisible on its first frame and
            // then fades in through Update.
            gameObject.SetActive(true); Draw(0f, 0f, Red, false);
        }
        public static void LayLane(LineRenderer line, Vector3 from, Vector3 target, float half, float lift)
        {
            // Set draws the point count that Outline returns.
            laneGround.Survey(from, from.y - lift, target, half); Set(line, laneGround.Outline(laneGround.Length, 1f, lift, laid));
        }
        /// <summary>
        /// Builds one continuous line out of three 20-unit rays at -25, 0 and +25 degrees. After
        /// each of the first two rays, the ray's points are added again in reverse, without its
        /// tip, so the line runs back to the origin before the next ray starts.
        /// </summary>
        public static void LayFan(LineRenderer line, Vector3 from, Vector3 target, float lift)
        {
            Vector3 step = target - from; step.y = 0f; step.Normalize();
            int n = 0; corner[0] = from;
            for (int i = 0; i < 3; i++)
            {
                corner[1] = from + Quaternion.Euler(0f, (i - 1) * 25f, 0f) * step * 20f;
                int count = GroundRing.Path(from, from.y - lift, corner, 2, lift, ray);
                for (int v = 0; v < count; v++) laid[n++] = ray[v];
                if (i < 2) for (int v = count - 2; v >= 0; v--) laid[n++] = ray[v];
            }
            Set(line, n);
        }
        static void Set(LineRenderer line, int count)
        {
            line.positionCount = count;
            for (int i = 0; i < count; i++) line.SetPosition(i, laid[i]);
        }
        public void Strike()
        {
            // A zone that is inactive or already flashing ignores further strikes, so a strike
            // plays only once.
            if (!gameObject.activeSelf || flash > 0f) return;
            flash = 1f; Vector3 at = transform.position + Vector3.up * FadeIn;
            Fx.Ring(at, Dust, radius * 0.5f, 20, 0.45f);
            Fx.Burst(FxKind.Debris, at, Dust, 8, 3.5f, 0.12f, 0.45f, radius * 0.5f);
            // The solid flag turns off the dashed edge, and the wash fills the inner rings with
            // red.
            Draw(0.25f, 0.9f, Red, true);
        }
        /// <summary>
        /// Does nothing during the strike flash, so the flash finishes and Update deactivates the
        /// object afterwards.
        /// </summary>
        public void Hide() { if (flash <= 0f && gameObject.activeSelf) gameObject.SetActive(false); }
        void Update()
        {
            float dt = Time.deltaTime;
            if (flash > 0f)
            {
                // The flash falls from 1 to 0 over 0.2 s.
                flash -= dt / FlashTime;
                if (flash <= 0f) { flash = 0f; gameObject.SetActive(false); return; }
                Draw(0.25f * flash, 0.9f * flash, Red, true); return;
            }
            age += dt;
            if (autoStrike && age >= duration) { Strike(); return; }
            float t = Mathf.Clamp01(age / duration), appear = Mathf.Clamp01(age / FadeIn);
            // Perfect holds only for zones that the caller strikes, and only within
            // BonkBack.Window seconds of the end. While it holds, the edge turns to the Flash
            // colour and is drawn solid.
            perfect = !autoStrike && BonkBack.On && duration - age <= BonkBack.Window;
            // The edge alpha grows with t squared. Halfway through, t = 0.5 gives 0.3 + 0.4 * 0.25
            // = 0.4, and this is scaled down during the first 0.15 s.
            Draw(0f, Mathf.Lerp(0.3f, 0.7f, t * t) * appear, perfect ? Flash : Red, perfect);
            if ((gritTimer -= dt) > 0f) return;
            // Grit bursts come more often as the deadline nears, from every 0.22 s at the start to
            // every 0.07 s at the end.
            gritTimer = Mathf.Lerp(0.22f, 0.07f, t);
            int spoke = Random.Range(0, Spokes);
            Vector3 at = new Vector3(transform.position.x + cos[spoke] * radius, ground.Height(spoke, radius) + 0.05f, transform.position.z + sin[spoke] * radius);
            Fx.Burst(FxKind.Debris, at, Dust, 1, 1.4f, 0.05f, 0.3f, 0.05f);
        }
        void Draw(float wash, float alpha, Color edge, bool solid)
        {
            float y = transform.position.y;
            // Heights are stored relative to the object's own y, because the mesh is drawn in
            // local space.
            verts[0] = new Vector3(0f, ground.Ground - y + Lift, 0f); colors[0] = new Color(Red.r, Red.g, Red.b, wash * 0.5f);
            for (int band = 1; band <= Bands; band++)
            {
                float stage = BandAt[band - 1], r = stage * radius;
                bool danger = band == Bands - 1;
                for (int s = 0; s < Spokes; s++)
                {
                    float height = ground.Height(s, r) - y;
                    int v = 1 + (band - 1) * Spokes + s; verts[v] = new Vector3(cos[s] * r, height + Lift, sin[s] * r);
                    // Unless solid, every third spoke drops to 0.08 alpha, which makes the edge
                    // look dashed.
                    float alternate = solid || s % 3 != 2 ? 1f : 0.08f;
                    colors[v] = danger ? new Color(edge.r, edge.g, edge.b, alpha * alternate) : band == Bands ? new Color(edge.r, edge.g, edge.b, 0f) : new Color(Red.r, Red.g, Red.b, wash * Mathf.Lerp(0.5f, 1f, stage));
                }
            }
            mesh.vertices = verts; mesh.colors = colors; mesh.RecalculateBounds();
        }
        void OnDestroy() { if (mesh != null) Destroy(mesh); }
    }
}
