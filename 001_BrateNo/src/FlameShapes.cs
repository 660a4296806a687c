/*
 * Builds flame meshes pointing along +z: a rounded head, then a tail tapering back toward -z, with
 * vertex alpha fading from the head to the tail's end. Each mesh is a grid of rings by sides.
 * Meshes are cached by lobe count and tail rounded to tenths, and the cache is cleared at
 * subsystem registration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Generated flame meshes with a heat fade in the vertex alpha, cached by lobe count and tail length.</summary>
    public static class FlameShapes
    {
        const int HeadRings = 4, TailRings = 12; const float Twist = 2.4f, Split = 0.85f, Reach = 0.35f;
        static readonly Dictionary<int, Mesh> flames = new Dictionary<int, Mesh>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => flames.Clear();

        public static Mesh Flame(int lobes, float tail)
        {
            // The tail counts in tenths; for example, 3 lobes with tail 1.24 gives key 3012.
            var key = lobes * 1000 + Mathf.RoundToInt(tail * 10f);
            if (flames.TryGetValue(key, out var cached) && cached != null) return cached;
            // Rounding the tail to the key's precision means 1.24 and 1.2 build, name and share
            // the same mesh.
            tail = Mathf.RoundToInt(tail * 10f) / 10f;

            // Each lobe gets six sides; without lobes the flame is a plain 12-sided ring.
            var sides = lobes > 0 ? lobes * 6 : TailRings;
            var rings = HeadRings + TailRings + 1;
            var vertices = new Vector3[rings * sides];
            var colors = new Color[vertices.Length];
            for (var i = 0; i < rings; i++)
            {
                float radius, height, u, heat;
                // Head rings sweep a quarter circle, from the tip point (radius 0, height 0.5) out
                // to radius 0.5 at height 0, all at full heat.
                if (i <= HeadRings)
                {
                    var a = Mathf.PI / 2f * i / HeadRings;
                    radius = 0.5f * Mathf.Sin(a); height = 0.5f * Mathf.Cos(a); u = 0f; heat = 1f;
                }
                else
                {
                    // In the tail, u runs from 1/12 to 1, so the last ring shrinks to radius 0 at
                    // height -tail with zero alpha.
                    u = (i - HeadRings) / (float)TailRings;
                    radius = 0.5f * Mathf.Pow(1f - u, 1.3f) * (1f + 0.3f * Mathf.Sin(Mathf.PI * u));
                    height = -tail * u;
                    heat = Mathf.Pow(1f - u, 1.1f);
                }
                for (var j = 0; j < sides; j++)
                {
                    var a = j * Mathf.PI * 2f / sides;
                    // Twist*u turns the lobes along the tail, and u² drags the crests further
                    // back, so the lobes trail toward the end.
                    var wave = lobes > 0 ? Mathf.Cos(lobes * a + Twist * u) : 0f;
                    var r = radius * (1f + Split * Mathf.Sqrt(u) * wave);
                    var z = height - tail * Reach * u * u * Mathf.Max(0f, wave);
                    vertices[i * sides + j] = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z);
                    colors[i * sides + j] = new Color(1f, 1f, 1f, heat);
                }
            }

            var triangles = new int[(rings - 1) * sides * 6];
            for (var i = 0; i < rings - 1; i++) for (var j = 0; j < sides; j++)
            {
                // Each quad joins ring i to ring i+1, and (j+1)%sides closes the seam.
                var a = i * sides + j; var b = i * sides + (j + 1) % sides; var c = a + sides; var d = b + sides;
                triangles[i * sides * 6 + j * 6 + 0] = a; triangles[i * sides * 6 + j * 6 + 1] = b; triangles[i * sides * 6 + j * 6 + 2] = d;
                triangles[i * sides * 6 + j * 6 + 3] = a; triangles[i * sides * 6 + j * 6 + 4] = d; triangles[i * sides * 6 + j * 6 + 5] = c;
            }

            var mesh = new Mesh { name = "Flame " + lobes + " x" + tail.ToString("0.0"), vertices = vertices, colors = colors, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            flames[key] = mesh;
            return mesh;
        }
    }
}
