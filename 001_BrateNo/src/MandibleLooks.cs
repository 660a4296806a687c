using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The beetle line's effects: jaws snapping where the beetles bite, shell bits and ichor where
    // a burst lands, and the little bugs that ride the infestation marker.
    public static class MandibleLooks
    {
        /// <summary>Beetle ichor: the sickly yellow-green that spatters from a bite.</summary>
        public static readonly Color Ichor = new Color(0.62f, 0.76f, 0.16f);

        static Mesh busyMesh, idleMesh;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { busyMesh = null; idleMesh = null; }

        /// <summary>
        /// The sheen of each tier's carapace, light enough to read as text or sparks: bronze,
        /// stag red, rhino chestnut, jewel green, gold. Index 0 repeats the first tier.
        /// </summary>
        static readonly Color[] Sheens =
        {
            new Color(0.72f, 0.56f, 0.38f), new Color(0.72f, 0.56f, 0.38f), new Color(0.86f, 0.4f, 0.24f),
            new Color(0.8f, 0.56f, 0.32f), new Color(0.3f, 0.92f, 0.62f), new Color(1f, 0.84f, 0.32f),
        };

        /// <summary>The carapace of a tier as it shines, clamped to 0..5.</summary>
        public static Color Shell(int tier) => Sheens[Mathf.Clamp(tier, 0, Sheens.Length - 1)];

        /// <summary>One bite: a jaw snapping shut over the spot, sized to the bite, and a spatter of ichor.</summary>
        public static void Bite(Vector3 at, float r, int tier)
        {
            JawSnap.Play(at, Mathf.Max(0.8f, r * 0.7f), tier);
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.3f, Ichor, 3 + tier, 2.5f, 0.05f, 0.4f, 0.1f);
        }

        /// <summary>A burst the beetles land on: shell bits and ichor, and on a heavy burst jaws snapping across it.</summary>
        public static void BurstBite(Vector3 c, float r, int tier, bool heavy)
        {
            tier = Mathf.Max(1, tier);
            Fx.Burst(FxKind.Debris, c, PestLooks.Shells, heavy ? 6 + tier : 3, 3.5f, 0.06f, 0.5f, r * 0.2f);
            Fx.Burst(FxKind.Spark, c, Ichor, heavy ? 4 + 2 * tier : 2 + tier, 3f, 0.06f, 0.3f, r * 0.15f);
            if (!heavy) return;
            // One jaw at the centre, one more for every two tiers round it, half the radius out.
            JawSnap.Play(c, Mathf.Max(0.8f, r * 0.5f), tier);
            for (int i = 0; i < tier / 2; i++)
            {
                Vector2 d = Random.insideUnitCircle.normalized * r * 0.5f;
                JawSnap.Play(c + new Vector3(d.x, 0f, d.y), Mathf.Max(0.6f, r * 0.3f), tier);
            }
            Sfx.Play(SfxId.Skitter, 0.3f, 1.1f);
        }

        /// <summary>A bug about one unit long heading +z, in place of the marker's cube: busy has its
        /// legs mid-stride and jaws open, idle its legs even and jaws shut.</summary>
        public static Mesh MarkerMesh(bool busy)
        {
            if (busy && busyMesh != null) return busyMesh;
            if (!busy && idleMesh != null) return idleMesh;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            Box(verts, norms, tris, new Vector3(0f, 0f, -0.05f), new Vector3(0.6f, 0.35f, 0.8f), 0f);   // shell
            Box(verts, norms, tris, new Vector3(0f, -0.02f, 0.45f), new Vector3(0.34f, 0.24f, 0.22f), 0f);   // head
            float jaw = busy ? 25f : 5f;
            for (int side = -1; side <= 1; side += 2)
            {
                Box(verts, norms, tris, new Vector3(0.1f * side, -0.04f, 0.62f), new Vector3(0.07f, 0.06f, 0.22f), -jaw * side);
                for (int k = -1; k <= 1; k++)
                {
                    // Mid-stride the legs swing in two alternating tripods.
                    float swing = busy ? 0.12f * ((k + side) % 2 == 0 ? 1f : -1f) : 0f;
                    Box(verts, norms, tris, new Vector3(0.38f * side, -0.12f, 0.25f * k + swing), new Vector3(0.34f, 0.05f, 0.06f), 0f);
                }
            }
            var m = new Mesh { name = busy ? "Marker Beetle Busy" : "Marker Beetle" };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            if (busy) busyMesh = m; else idleMesh = m;
            return m;
        }

        /// <summary>A box with flat faces, turned about y by yaw degrees.</summary>
        static void Box(List<Vector3> verts, List<Vector3> norms, List<int> tris, Vector3 centre, Vector3 size, float yaw)
        {
            Quaternion q = Quaternion.Euler(0f, yaw, 0f);
            Vector3 h = size * 0.5f;
            for (int d = 0; d < 3; d++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    int u = (d + 1) % 3, v = (d + 2) % 3;
                    var n = new Vector3(); n[d] = sign;
                    var eu = new Vector3(); eu[u] = h[u];
                    var ev = new Vector3(); ev[v] = h[v];
                    Vector3 c = new Vector3(); c[d] = h[d] * sign;
                    Vector3 p0 = c - eu - ev, p1 = c + eu - ev, p2 = c + eu + ev, p3 = c - eu + ev;
                    // Clockwise seen from outside: flip the winding when it runs the other way.
                    if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n) < 0f) { var t = p1; p1 = p3; p3 = t; }
                    int b = verts.Count;
                    verts.Add(centre + q * p0); verts.Add(centre + q * p1); verts.Add(centre + q * p2); verts.Add(centre + q * p3);
                    for (int k = 0; k < 4; k++) norms.Add(q * n);
                    tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
                }
        }
    }
}
