/*
 * Keeps a pool of billboarded moon and star motes under the world root. Spawn builds the single
 * host on first use and hands the request to Add. Add creates a new mote GameObject until there
 * are 48, then reuses slots in round-robin order whether or not they are still alive. LateUpdate
 * ages each active mote, moves it, turns it to face the main camera, and writes its colour and
 * fade through one shared MaterialPropertyBlock. The material and both meshes are built lazily
 * once and shared by every mote.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BrateNo
{
    // ------------------------------------------------------------------------ rising motes

    /// <summary>
    /// THE NIGHTMARE STAGE'S motes — crescent moons and four-point stars that rise, drift and fade,
    /// always facing the main camera. They live in a pool of their own (up to a fixed count, the
    /// oldest reused after that) rather than in the shared Fx particles.
    /// </summary>
    public sealed class DreamMotes : MonoBehaviour
    {
        /// <summary>
        /// Cached once so the per-mote SetColor in LateUpdate skips the string lookup.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Static fields survive between play sessions when domain reload is skipped. Clearing them
        /// here makes the next Spawn rebuild the host, meshes and material instead of reusing
        /// objects from the last session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { instance = null; star = null; moon = null; mat = null; }
        /// <summary>
        /// Pos is the simulated position; the drawn position adds a sideways sway on top of it, so
        /// it is kept apart from the transform.
        /// </summary>
        private sealed class Mote
        {
            public Transform T; public Renderer R; public MeshFilter F;
            public Vector3 Pos, Vel;
            public Color Col;
            public float Age, Life, Size, Roll, Spin;
            public bool Moon;
        }
        private const int Max = 48;
        private static DreamMotes instance;
        private static Mesh moon, star;
        private static Material mat;
        private MaterialPropertyBlock block;
        private readonly List<Mote> motes = new List<Mote>(Max);
        /// <summary>
        /// Used only once the pool is full. It cycles through 0..47, so the 49th spawn takes slot
        /// 0, the 50th slot 1, and so on.
        /// </summary>
        private int next;

        /// <summary>Shows a mote, creating the pool under the world root on first use. Does nothing
        /// while there is no world root.</summary>
        public static void Spawn(Vector3 at, Vector3 vel, Color color, float size, float life, bool crescent)
        {
            if (instance == null)
            {
                if (World.Root == null) return;
                var go = new GameObject("Dream Motes");
                go.transform.SetParent(World.Root, false);
                go.layer = 31;
                instance = go.AddComponent<DreamMotes>();
                // Created once per host and shared by all motes; LateUpdate overwrites its colour
                // before each SetPropertyBlock.
                instance.block = new MaterialPropertyBlock();
            }
            instance.Add(at, vel, color, size, life, crescent);
        }

        private void Add(Vector3 at, Vector3 vel, Color color, float size, float life, bool crescent)
        {
            Mote m;
            if (motes.Count < Max)
            {
                var go = new GameObject("Mote");
                go.transform.SetParent(transform, false);
                go.layer = 31;
                m = new Mote { T = go.transform, F = go.AddComponent<MeshFilter>() };
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = Mat; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
                m.R = mr;
                motes.Add(m);
            }
            else { m = motes[next]; next = (next + 1) % Max; }
            m.Moon = crescent;
            m.F.sharedMesh = crescent ? Moon : Star;
            m.Pos = at; m.Vel = vel; m.Col = color; m.Size = size;
            // A life of 0 or less becomes 0.2 s, so Age / Life in LateUpdate never divides by
            // zero.
            m.Life = Mathf.Max(0.2f, life); m.Age = 0f;
            m.Roll = Random.Range(-30f, 30f); m.Spin = crescent ? Random.Range(-20f, 20f) : Random.Range(-90f, 90f);
            m.T.gameObject.SetActive(true);
            // A zero scale keeps the mote invisible until LateUpdate sizes and colours it.
            m.T.position = at; m.T.localScale = Vector3.zero;
        }

        /// <summary>Its own frame beat, like every emitter here.</summary>
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            Camera cam = Camera.main;
            // With no main camera nothing ages or moves, so every mote freezes in place.
            if (cam == null) return;
            Quaternion face = cam.transform.rotation;
            foreach (var m in motes)
            {
                if (!m.T.gameObject.activeSelf) continue;
                m.Age += dt;
                // An expired mote is only deactivated; it stays in the list for reuse.
                if (m.Age >= m.Life) { m.T.gameObject.SetActive(false); continue; }
                m.Pos += m.Vel * dt;
                // Drag scales velocity by 1 - min(1, 0.8·dt), about 1.3% per frame at 60 fps. A dt
                // over 1.25 s zeroes the velocity instead of reversing it.
                m.Vel *= 1f - Mathf.Min(1f, dt * 0.8f);           // hangs, then goes
                float f = m.Age / m.Life;
                // Alpha ramps up over the first 15% of life and fades from 60% to 100%. At f = 0.5
                // both factors are 1.
                float puff = ProcAnim.SmoothRange(0f, 0.15f, f) * (1f - ProcAnim.SmoothRange(0.6f, 1f, f));
                // Star scale pulses between 0.5 and 1.0 of Size; a moon keeps its full size.
                float twinkle = m.Moon ? 1f : 0.75f + 0.25f * Mathf.Sin(m.Age * 14f + m.Roll);
                // The ±0.08 sway along world x is phased by Roll so motes don't move in step. It
                // is never added back into Pos.
                m.T.SetPositionAndRotation(m.Pos + Vector3.right * Mathf.Sin(m.Age * 2.2f + m.Roll) * 0.08f,
                    face * Quaternion.Euler(0f, 0f, m.Roll + m.Spin * m.Age));
                m.T.localScale = Vector3.one * m.Size * twinkle;
                // Colour is brightened 1.6×, and the caller's alpha is replaced by the fade.
                Color c = m.Col * 1.6f; c.a = puff;
                block.SetColor(ColorId, c);
                m.R.SetPropertyBlock(block);
            }
        }

        // ----- meshes, built once and shared -----

        private static Material Mat
        {
            get
            {
                if (mat != null) return mat;
                Shader sh = Shader.Find("Sprites/Default");
                // Falls back to Prims.UnlitMat when Shader.Find returns null for Sprites/Default.
                mat = sh != null ? new Material(sh) : new Material(Prims.UnlitMat(Color.white));
                mat.name = "Dream Mote";                   // vertex colour × the instance block's _Color
                // One above Transparent, so motes draw after objects in the default transparent
                // queue.
                mat.renderQueue = (int)RenderQueue.Transparent + 1;
                return mat;
            }
        }

        /// <summary>A crescent moon — a thick sickle, not a line: an outer arc and an inner arc that
        /// meet at the ends, so the horns taper.</summary>
        private static Mesh Moon
        {
            get
            {
                if (moon != null) return moon;
                const int n = 14;
                // Builds 15 outer/inner vertex pairs along an arc from 50° to 310°, leaving the
                // gap around +x. At both ends tip is 0, so the inner point equals the outer point
                // and the horns close to a point.
                var v = new Vector3[(n + 1) * 2];
                var t = new int[n * 6];
                for (int i = 0; i <= n; i++)
                {
                    float f = i / (float)n, th = Mathf.Lerp(50f, 310f, f) * Mathf.Deg2Rad;
                    var dir = new Vector3(Mathf.Cos(th), Mathf.Sin(th), 0f);
                    float tip = Mathf.Sin(f * Mathf.PI);           // 0 at the horns, 1 mid-arc
                    v[i * 2] = dir * 0.5f;                         // outer arc
                    v[i * 2 + 1] = dir * (0.5f - 0.3f * tip) + Vector3.left * (0.06f * tip);   // inner arc, pushed inward
                }
                // Each step joins pair i to pair i+1 with two triangles, for 14 quads and 84
                // indices.
                for (int i = 0; i < n; i++)
                {
                    int o = i * 2;
                    t[i * 6 + 0] = o; t[i * 6 + 1] = o + 2; t[i * 6 + 2] = o + 1;
                    t[i * 6 + 3] = o + 1; t[i * 6 + 4] = o + 2; t[i * 6 + 5] = o + 3;
                }
                moon = new Mesh { name = "Dream Moon", vertices = v, triangles = t, colors = White(v.Length) };
                moon.RecalculateBounds();
                return moon;
            }
        }

        /// <summary>A four-point star — a fan with alternating long rays.</summary>
        private static Mesh Star
        {
            get
            {
                if (star != null) return star;
                // One centre vertex and 8 rim vertices. The even ones at 0°, 90°, 180° and 270°
                // reach 0.5 and form the rays; the odd ones stop at 0.13.
                var v = new Vector3[9]; var t = new int[24];
                v[0] = Vector3.zero;                               // centre
                for (int i = 0; i < 8; i++)
                {
                    float th = i * Mathf.PI * 0.25f, f = i % 2 == 0 ? 0.5f : 0.13f;
                    v[i + 1] = new Vector3(Mathf.Cos(th), Mathf.Sin(th), 0f) * f;
                    // (i + 1) % 8 + 1 makes the last triangle wrap from vertex 8 back to vertex 1.
                    t[i * 3] = 0; t[i * 3 + 1] = i + 1; t[i * 3 + 2] = (i + 1) % 8 + 1;
                }
                star = new Mesh { name = "Dream Star", vertices = v, triangles = t, colors = White(v.Length) };
                star.RecalculateBounds();
                return star;
            }
        }

        /// <summary>
        /// White vertex colours make the shader's vertex colour × _Color equal the block colour.
        /// </summary>
        private static Color[] White(int n) { var c = new Color[n]; for (int i = 0; i < n; i++) c[i] = Color.white; return c; }
    }
}
