/*
 * Shapes the surface layout: a road centreline given as x for each z, a noisy east edge for the
 * land, the chosen start camp, and round keep-out zones the forest must avoid. PrepareForest runs
 * a fixed sequence: clear the forest, gather the flat and raised pads, build the land mask and
 * edge field, and bake the ground. Only after that does it register the keep-outs that InKeepOut
 * later tests points against.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

public static partial class StageBuilder
{
    // ---------------------------------------------------------------- the world
    /// <summary>The road's x at a given z: a gentle wiggle, with a wide
    /// bend south of z = -20 and straight on the axis past the north end.</summary>
    private static float RoadX(float z)
    {
        // From z = 50.27 northward the road is pinned to x = 0, and no wiggle or bend is applied.
        if (z >= 50.27f)
        {
            return 0f;
        }

        // The base wiggle has amplitude 5 and peaks where z / 16 = π/2, so z ≈ 25.1 gives x = 5.
        float x = Mathf.Sin(z / 16f) * 5f;
        // past is how far south of z = -20 the point lies, and it is positive only there.
        float past = -20f - z;
        if (past > 0f)
        {
            // The bend is half a sine wave over 130 units of past, weighted by Smooth(0, 30,
            // past); at z = -85, past is 65, the sine's peak, so the bend adds 30 times that
            // weight.
            x += 30f * Mathf.Sin(past * Mathf.PI / 130f) * Smooth(0f, 30f, past);
        }

        return x;
    }

    /// <summary>The noisy east edge of the land, pushed out to 118 around z = 17.</summary>
    private static float EastEdge(float z)
    {
        // Perlin noise lies roughly in 0..1, so the base edge falls between about 92 and 102.
        float edge = 92f + Mathf.PerlinNoise(z * 0.05f, 4.2f) * 10f;
        // bulge is 1 at z = 17 and falls linearly to 0 at z = 9 and z = 25.
        float bulge = Mathf.Clamp01(1f - Mathf.Abs(z - 17f) / 8f);
        // The square root widens the bulge's shoulders: z = 17 lands exactly on 118, and z = 21
        // (bulge 0.5) moves about 71% of the way from the noisy edge toward 118.
        return edge + Mathf.Sqrt(bulge) * (118f - edge);
    }

    private static void ChooseStartCamp()
    {
        StartCamp = StartCamps[RI(0, StartCamps.Length)];
    }

    private static void Keep(float x, float z, float r)
    {
        KeepOuts.Add(new KeepOut { c = new Vector2(x, z), r = r });
    }

    private static void Keep(float x, float z, float r, Outline o)
    {
        KeepOuts.Add(new KeepOut { c = new Vector2(x, z), r = r, o = o });
    }

    private static bool InKeepOut(Vector3 p, float margin = 0f)
    {
        foreach (var k in KeepOuts)
        {
            float r = k.r + margin;
            float dx = p.x - k.c.x;
            float dz = p.z - k.c.y;
            float reach = r * MaxScale(k.o);
            // The squared-distance test against radius times MaxScale runs first, so ShapeDist
            // only runs for zones near p; margin grows every zone by the same amount.
            if (dx * dx + dz * dz < reach * reach && ShapeDist(k.o, k.c, p.x, p.z) < r)
            {
                return true;
            }
        }

        return false;
    }

    private static void PrepareForest()
    {
        ClearForest();
        FlatPads.AddRange(OldGlades);
        FlatPads.Add(P(StartCamp.x, StartCamp.y, 8f, 10f, 0f, false));
        SumpGround();
        WildPads();
        WardenGrounds();
        RaisedPads.Add(Knoll);
        RaisedPads.Add(Barrow);
        RaisedPads.Add(Overlook);
        RaisedPads.Add(Mire);
        WildRaisedPads();
        BuildLandMask();
        BuildEdgeField();
        BakeGround();
        // ground the forest must leave clear
        Keep(-30f, 38f, 10f);
        Keep(-16f, 6f, 7f);
        Keep(58f, DemonShellX, 14f);
        Keep(-2.2f, 30f, 8f);
        Keep(-69f, 16f, 12f);
        Keep(0f, 0f, 10f);
        // The start camp gets a flat pad above and this keep-out, both centred on StartCamp's x
        // and y, which serve as ground x and z.
        Keep(StartCamp.x, StartCamp.y, 10f);
        SumpKeepOuts();
        WildKeepOuts();
    }
}
