using UnityEngine;

namespace BrateNo;

/// <summary>
/// A dragged player's vital circle. Thin unlit lines on the floor beneath
/// the spot, built from <see cref="GroundRing"/>'s surveyed heights so it
/// follows the ground. It shows how close the rescue is, and turns to a
/// steady green when one of your spells holds it.
/// </summary>
internal sealed class ReviveRing : MonoBehaviour
{
    private const int Points = 48;
    private static readonly Color Green = new(0.50f, 1f, 0.60f);

    private readonly GroundRing floor = new();
    private LineRenderer rim;
    private LineRenderer fill;
    private Vector3 centre;
    private bool placed;

    /// <summary>Last frame shown, so the host can remove stale rings.</summary>
    public int Seen;

    public static ReviveRing Make()
    {
        GameObject go = new("Revive ring");
        go.transform.SetParent(World.Root, worldPositionStays: false);
        // Pitching 90 degrees makes TransformZ alignment face the lines up, so they lie flat on
        // the floor.
        go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        ReviveRing ring = go.AddComponent<ReviveRing>();
        ring.rim = Line(go, 0.11f);
        ring.rim.loop = true;
        // The progress arc draws ON TOP of the outline, as life comes back.
        GameObject arc = new("Revive progress");
        arc.transform.SetParent(go.transform, worldPositionStays: false);
        ring.fill = Line(arc, 0.24f);
        ring.fill.startColor = ring.fill.endColor = Green;
        return ring;
    }

    private static LineRenderer Line(GameObject go, float width)
    {
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.alignment = LineAlignment.TransformZ;
        line.sharedMaterial = Prims.UnlitMat(Color.white);
        line.widthMultiplier = width;
        line.numCornerVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    /// <summary>Show the ring at <paramref name="at"/> with life
    /// <paramref name="progress"/> (0..1) back in; <paramref name="warded"/>
    /// means a rescue spell is already holding the person up.</summary>
    public void Show(Vector3 at, bool warded, float progress, Color color, int frame)
    {
        Seen = frame;
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        // Re-lay only when the spot moves: the body barely does, and a
        // survey is several probes per point.
        if (!placed || (at - centre).sqrMagnitude > 0.25f) Place(at);

        // Unscaled time keeps the pulse going while the game is slowed or paused.
        float t = Time.unscaledTime;
        Color c = warded ? Green : color;
        // Breathing glow; held steady and bright under a rescue.
        float glow = warded ? 0.95f : 0.50f + 0.30f * Mathf.Sin(t * 5f);
        rim.startColor = rim.endColor = new Color(c.r, c.g, c.b, glow);
        rim.widthMultiplier = warded ? 0.20f + 0.04f * Mathf.Sin(t * 12f) : 0.11f;

        progress = Mathf.Clamp01(progress);
        fill.enabled = progress > 0.01f;
        if (!fill.enabled) return;
        // The arc uses the rim's angular step: progress 0.3 gives n = 15, so 16 points, and the
        // last is clamped to exactly 0.3 of a turn instead of 15/48.
        int n = Mathf.Max(1, Mathf.CeilToInt(progress * Points));
        fill.positionCount = n + 1;
        for (int i = 0; i <= n; i++)
            fill.SetPosition(i, Point(Mathf.Min(i / (float)Points, progress), 3.2f));
    }

    private void Place(Vector3 at)
    {
        centre = at;
        placed = true;
        // The survey is made once per placement at radius 3.5 with one sample per rim point, so
        // the arc at 3.2 reads heights from a survey taken wider than itself.
        floor.Survey(at, 3.5f, Points, 3.5f);
        rim.positionCount = Points;
        for (int i = 0; i < Points; i++)
            rim.SetPosition(i, Point(i / (float)Points, 3.5f));
    }

    private Vector3 Point(float k, float radius)
    {
        float a = k * Mathf.PI * 2f;
        float x = centre.x + Mathf.Sin(a) * radius;
        float z = centre.z + Mathf.Cos(a) * radius;
        // Without a surveyed floor the line sits 0.9 below the spot, taken as the feet; the 0.08
        // lift keeps it above the ground to stop z-fighting.
        return new Vector3(x, (floor.Found ? floor.At(x, z) : centre.y - 0.9f) + 0.08f, z);
    }
}
