/*
 * Defines an eight-legged monster species. The constructor sets its size and timings. Build makes
 * a bone chain of root, body and face, then a hip, knee and tip for each leg, and sculpts voxels
 * onto every bone. AfterBake turns the baked hip bones into LegSpec gait entries. Animate runs
 * each frame: it drives the gait, body sway, the attack rear and slam, spawn emergence and the
 * head's gaze, or hands the whole pose to Die once a death time is set. Only AfterBake fills legs,
 * so Animate and Die depend on it having run first.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace BrateNo;

/// <summary>A jade-headed monster standing on eight legs.</summary>
public sealed class Falseborn : MonsterSpecies
{
    // Bone layout: root=0, body=1, face=2, then per leg ×3 bones from index 3:
    // hip, knee, tip. Left legs have even leg index, right odd.
    private int root, body, face;
    /// <summary>
    /// Build's four rows times two sides give this count, and Build's leg painting loop runs over
    /// it.
    /// </summary>
    private const int LegCount = 8;
    /// <summary>
    /// One gait entry per leg. i / 2 is the row, even i is the left leg and odd i the right.
    /// </summary>
    private LegSpec[] legs;

    public Falseborn()
    {
        Radius = 0.55f;
        HalfHeight = 0.5f;
        AttackRange = 1.0f;
        AttackDuration = 0.5f;
        AttackCooldown = 1.2f;
        Lunge = 2.0f;
        DeathDuration = 1.2f;
        SpawnDuration = 0.8f;
        BloodColor = new Color(0.85f, 0.82f, 0.76f);
    }

    protected override RigBuilder MakeBuilder() => new(0.05f);

    protected override void Build(RigBuilder b)
    {
        var jade   = Hex(0xE4DACA);
        var pale   = Hex(0xC4B8A4);
        var mouth  = Hex(0x9C9080);
        var socket = Hex(0x0A0808);
        var crack  = Hex(0x7A1E1A);
        var gold   = Hex(0xB89A90);
        var marble = Hex(0x161214);
        var graveC = Hex(0x2C2224);
        var wetC   = Hex(0x5C1E1E);
        var shadow = Hex(0x3A1414);
        var deep   = Hex(0x120E0E);
        var ichor  = Hex(0x4A1A1A);

        // Each Bone call returns the new bone's index, which later calls use as the parent. -1
        // gives the root no parent.
        root = b.Bone("Root", -1, Vector3.zero, default);
        body = b.Bone("Body", root, new Vector3(0, 13.0f, -1), default);
        face = b.Bone("Face", body, new Vector3(0, 1.0f, 4), default);

        // Each leg creates hip, knee and tip one after another, so leg li's hip is firstLegHip + 3
        // * li, its knee +1 and its tip +2. The leg painting loop relies on this.
        int firstLegHip = -1;
        float[] zs = { 3f, 1f, -1f, -3f };
        // The loop runs row-major with left first, giving Leg0L, Leg0R, Leg1L and so on, so leg
        // index = row * 2 + (right ? 1 : 0).
        for (int row = 0; row < 4; row++)
        for (int side = -1; side <= 1; side += 2)
        {
            int h = b.Bone($"Leg{row}{(side < 0 ? "L" : "R")}", body,
                new Vector3(side * 3.0f, 1.0f, zs[row]), default);
            // h + 1 is the knee just created, which serves as the tip's parent on the next line.
            b.Bone($"Knee{row}{(side < 0 ? "L" : "R")}", h, new Vector3(0, -15f, 0), default);
            b.Bone($"Tip{row}{(side < 0 ? "L" : "R")}", h + 1, new Vector3(0, -19f, 0), default);
            if (firstLegHip < 0) firstLegHip = h;
        }

        // ---------------- body ----------------
        var g = b[body];
        // Twin lozenge sacks (plan view), a waist between.
        g.Ellipsoid(0, 1, -2, 4.2f, 3.6f, 5.0f, marble);
        g.Ellipsoid(0, 0, 2, 3.4f, 3.0f, 2.5f, marble);
        // Vertical striations over the back.
        for (int i = 0; i < 9; i++)
        {
            // u runs from -1.32 at i = 0 to 1.32 at i = 8 and is 0 at i = 4, centring the
            // striations. The start z cycles through -2, -0.5 and 1 via i % 3.
            float u = (i - 4) * 0.33f;
            var p = new Vector3(Mathf.Sin(u) * 3.0f, 3.5f, -2 + (i % 3) * 1.5f);
            g.Line(p, p + new Vector3(Mathf.Sin(u) * 2.5f, 3.5f - Mathf.Abs(u) * 1.5f, -2.5f),
                0.6f, (i % 2 == 0) ? graveC : marble);
        }
        // Drips of ichor.
        VoxelArt.Drips(g, -3, 3, 0, 4, 0, -5, 1, 4, ichor, wetC, 121, 0.6f);
        g.Grime(0.12f, 121);

        // ---------------- face ----------------
        g = b[face];
        g.Ellipsoid(0, 1, 0, 6.8f, 7.4f, 4.4f, jade);
        g.EraseBox(-7, -7, -5, 7, 9, -2);             // carve the back flat
        // Pale plate over the front.
        g.Ellipsoid(0, 1, -1.5f, 6f, 6.6f, 1.6f, pale);

        // ----- SOCKETS: a dark patch on each cheek -----
        for (int li = -1; li <= 1; li += 2)
        {
            // cheek swell
            g.Ellipsoid(li * 3.2f, -1.5f, 2.2f, 2.0f, 1.8f, 1.6f, jade);
            // elliptical socket patch, sunk into the surface
            for (int i = 0; i <= 5; i++)
            for (int yy = -1; yy <= 4; yy++)
            {
                // This is an ellipse centred at i = 2.6, yy = 1.6 with radii 2 and 2.5. For
                // example, i = 0 gives fx² = 1.69 and is skipped, and so is i = 5 (1.44), so only
                // columns 1 to 4 get painted.
                float fx = (i - 2.6f) / 2f, fy = (yy - 1.6f) / 2.5f;
                if (fx * fx + fy * fy > 1f) continue;
                // li flips the patch onto the left or right cheek.
                int xx = li * i;
                int z = Falseborn.SurfaceZ(xx, yy);
                // Cells outside the face silhouette return int.MinValue and are skipped.
                if (z != int.MinValue)
                {
                    // The surface voxel and the one behind it are coloured, and the voxel just
                    // outside (z + 1, possibly from the cheek swell) is cleared, so the patch
                    // reads as recessed.
                    g.Set(xx, yy, z, socket);
                    g.Erase(xx, yy, z + 1);
                    g.Set(xx, yy, z - 1, socket);
                }
            }
            // pale brow line above the socket
            for (int i = 1; i <= 4; i++)
            {
                int x = li * i, y = 5;
                int z = Falseborn.SurfaceZ(x, y);
                if (z != int.MinValue) g.Set(x, y, z, pale);
            }
        }

        // ----- MOUTH -----
        g.Set(0, -1, Falseborn.SurfaceZ(0, -1) + 1, jade); // under-lip plate
        g.Set(0, -1, Falseborn.SurfaceZ(0, -1), pale);
        g.Set(0, -2, Falseborn.SurfaceZ(0, -2), mouth);
        g.Set(-1, -3, Falseborn.SurfaceZ(-1, -3), gold); // mirrored lip corners
        g.Set(0, -3, Falseborn.SurfaceZ(0, -3), socket);
        g.Set(1, -3, Falseborn.SurfaceZ(1, -3), gold);
        g.Set(0, -4, Falseborn.SurfaceZ(0, -4), pale); // upper-lip belly

        // ---- hairline cracks across the face, skipping the sockets ----
        var paint = new PaintState { g = g, socket = socket, crack = crack };
        // Each crack is a polyline of (x, y) face cells. PaintState carries the grid and colours
        // by ref into every call.
        PaintCrack(new[] { (1, 7), (1, 5), (2, 4) }, ref paint);
        PaintCrack(new[] { (-1, 7), (-2, 5), (-3, 4) }, ref paint);
        PaintCrack(new[] { (3, -1), (4, -3), (3, -5) }, ref paint);
        PaintCrack(new[] { (-3, -1), (-4, -2), (-5, -4) }, ref paint);
        PaintCrack(new[] { (4, 3), (5, 1) }, ref paint);

        g.Grime(0.04f, 122);

        // ---------------- legs: hip, knee, tip ----------------
        for (int li = 0; li < LegCount; li++)
        {
            int h = firstLegHip + li * 3;
            var hip = b[h];
            hip.Ellipsoid(0, 0, 0, 1.5f, 1.5f, 1.5f, shadow);
            hip.Line(new Vector3(0, -1, 0), new Vector3(0, -14, 0), 1.1f, jade, 0.9f);
            hip.Tint(-1, -14, -1, 1, -11, 1, pale);
            hip.Grime(0.06f, h);

            var knee = b[h + 1];
            knee.Ellipsoid(0, 0, 0, 1.6f, 1.6f, 1.6f, wetC);
            knee.Box(-1, -1, -1, 1, 1, 1, shadow);
            knee.Line(new Vector3(0, -1, 0), new Vector3(0, -8, 0), 0.9f, jade, 0.8f);
            knee.Ellipsoid(0, -9, 0, 1.3f, 1.1f, 1.3f, wetC);
            knee.Line(new Vector3(0, -10, 0), new Vector3(0, -19, 0), 0.8f,deep, 0.25f);
            knee.Grime(0.06f, h + 1);

            var tip = b[h + 2];
            tip.Line(Vector3.zero, new Vector3(0, -2, 0), 0.3f, deep, 0);
        }
    }

    protected override void AfterBake()
    {
        legs = new LegSpec[8];
        // The baked index of the first hip is used, with the same hip/knee/tip spacing of 3 as
        // Build.
        int firstHip = Rig.Find("Leg0L");
        // Legs fan out around the body in 4 rows.
        float[] rows = { 38f, 72f, 108f, 142f }; // degrees from front, each row one pair
        for (int i = 0; i < 8; i++)
        {
            int rowIdx = i / 2;
            float side = (i % 2 == 0) ? -1f : 1f;
            float a = Mathf.Deg2Rad * rows[rowIdx];
            // A foot sits 18 units out along the row's angle from the front (+z). Row 0 at 38°
            // gives x ≈ ±11.1, z ≈ 14.2, and row 3 at 142° gives z ≈ -14.2, behind the body.
            var stance = new Vector3(side * Mathf.Sin(a) * 18f, 0, Mathf.Cos(a) * 18f);
            // This sets two gait groups half a cycle apart on the diagonals: Leg0L = 0, Leg0R =
            // 0.5, Leg1L = 0.5, Leg1R = 0, and so on.
            float phase = ((rowIdx + ((side>0)?1:0)) % 2) * 0.5f;
            float inward = side * rows[rowIdx];
            legs[i] = Leg(firstHip + i * 3, stance, phase, 1.0f, inward);
        }
    }

    public override void OnAttack(Enemy e)
    {
        // The attack sound only plays within 12 units of the player. Squared distances are
        // compared, so no square root is needed.
        if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 12f * 12f)
            Sfx.Play(SfxId.Shatter, 0.2f, Random.Range(1.4f, 1.7f), 0.1f);
    }

    public override void OnDeath(Enemy e) =>
        Sfx.Play(SfxId.Shatter, 0.35f, Random.Range(0.9f, 1.1f), 0.1f);

    public override void Vocalize(Enemy e, float volume) =>
        Sfx.Play(SfxId.Skitter, volume * 1.3f, Random.Range(1.6f, 1.9f), 0.1f);

    public override void Animate(MonsterBody b, ref MonsterInput i)
    {
        float dt = i.Dt;
        float t = i.Time + b.Seed;
        // A negative Death means alive. Otherwise Die poses the whole body and nothing below runs.
        if (i.Death >= 0) { Die(b, i.Death, t); return; }

        float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
        float moving = ProcAnim.SmoothRange(0.05f, 1.2f, speed);
        // At rest 0.5 clamps up to 0.6. Speed 5 gives 1.1, and the 1.3 cap is reached near speed
        // 6.67.
        float gaitRate = Mathf.Clamp(0.5f + 0.12f * speed, 0.6f, 1.3f);
        AdvanceGait(b, gaitRate, dt);
        float ph = b.Phase * ProcAnim.Tau;

        float atk = i.Attack;
        // Rear rises and falls over attack time 0–0.5, and slam over 0.40–0.90, so the two overlap
        // briefly. A negative atk means no attack.
        float rear = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01(atk / 0.5f)) : 0f;        // haunch-up lunge
        float slam = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01((atk - 0.40f) / 0.50f)) : 0f; // floor-slap
        // Spawn counts up from 0 to 1, so emerge starts at 1 and fades out as the creature appears.
        float emerge = 1f - i.Spawn;
        const float alertRange = 9f;
        float alert = ProcAnim.SmoothRange(alertRange, 3f, i.Distance);
        // This is a fast 70 rad/s shake whose amplitude comes from rear (×3) plus alert times a
        // slow clipped sine, so alert trembling arrives in bursts.
        float tremble = Mathf.Sin(t * 70f) * (((rear) * 3f + alert * Mathf.Max(0, Mathf.Sin(t * 0.8f)) * 1.5f));

        // Body: heavy crouched sway on the 8-spread of feet.
        Offset(b, body, new Vector3(
            Mathf.Sin(ph) * 0.010f * moving + 0,
            -rear * 0.18f + slam * 0.12f + Mathf.Abs(Mathf.Sin(ph * 2)) * 0.012f * moving,
            0));
        // At spawn start emerge = 1 pitches the body 30° down, and this fades to 0 as Spawn
        // reaches 1.
        Rot(b, body,
            -slam * 12f + rear * 6f + b.HitPitch.Value * 0.4f - emerge * 30f,
            0,
            Bank(b, 0.008f, 10f) + b.HitRoll.Value * 0.4f + tremble);

        // Face: livelier idle, gaze toward the target.
        var tw = Twitch(b, 0, dt, t, 35f, 18f, 0.5f, 2.2f);
        var ang = LookAngles(b[face], i.Target + Vector3.up * 0.3f);
        // The look angles are scaled from 0.5 (calm) to 1 (alert), and the gaze is fully off while
        // emerging.
        float gaze = Mathf.Lerp(0.5f, 1f, alert) * (1f - emerge);
        Rot(b, face,
            Mathf.Clamp(ang.y, -30f, 25f) * gaze + tw.x * 0.3f + tremble * 0.5f,
            Mathf.Clamp(ang.x, -55f, 55f) * gaze + tw.y * 0.5f,
            tw.z * (1f - alert * 0.5f) + tremble);

        // Walk: eight-legged crawl.
        StepLegs(b, legs, 0.50f, gaitRate, 0.18f, moving, 0.5f);

        // Front legs lift and reach while lunging or spawning.
        if (rear > .01f || emerge > .01f)
        {
            // Only legs 0 and 1, the front pair, are lifted.
            for (int l = 0; l < 2; l++)
            {
                var L = legs[l];
                float side = (l == 0) ? -1 : 1;
                var hovered = new Vector3(side * 0.55f, 1.15f + Mathf.Sin(t * 30f + side) * 0.05f, 0.75f); // leg high, reaching forward
                var neutral = L.Neutral + Vector3.up * L.Sole;
                // The foot blends from its rest point, raised by Sole, toward the hovered pose by
                // whichever of rear or emerge is larger.
                Reach(b, in L, Vector3.Lerp(neutral, hovered, Mathf.Max(rear, emerge)));
            }
        }
    }

    private void Die(MonsterBody b, float d, float t)
    {
        // c completes at d = 0.35, and topple runs from 0.25 to 0.85, so the collapse and topple
        // overlap.
        float c = ProcAnim.Smooth01(d / 0.35f); // collapse
        float topple = ProcAnim.Smooth01((d - 0.25f) / 0.60f);

        Offset(b, body, new Vector3(0, -0.5f * c, 0));
        Rot(b, body,  10f * c, 0, b.DeathDir.x * 12f * c);
        // The head rolls over while its twitch fades out.
        Rot(b, face, 25f * c, 0, 30f * topple + Mathf.Sin(t * 40f) * 8f * Mathf.Exp(-d * 4f));

        for (int i = 0; i < legs.Length; i++)
        {
            var L = legs[i];
            var n = L.Neutral;
            var splay = new Vector3(n.x * 1.15f, L.Sole, n.z * 1.15f);
            var folded = new Vector3(n.x * 0.2f, 0.75f + Mathf.Sin(t * (12 + i)) * 0.04f * Mathf.Exp(-d * 2f), n.z * 0.2f);
            // The feet first splay 15% outward as c grows, then pull in to 20% of their rest
            // radius as topple completes.
            Reach(b, in L, Vector3.Lerp(Vector3.Lerp(n + Vector3.up * L.Sole, splay, c), folded, topple));
        }
    }

    // ---- local paint helpers ----
    internal static int SurfaceZ(int x, int y)
    {
        // Ellipsoid silhouette: solve x²/a² + ((y-1)/b)² + z²/c² = 1 for z.
        const float a = 6.8f, b = 7.4f, c = 4.4f;
        // These radii and the centre y = 1 match the face ellipsoid in Build. For example, (0,1)
        // gives slack 1 and z = round(4.4) = 4, on the front (+z) side.
        float nx = x / a, ny = (y - 1) / b;
        float yslack = 1 - nx * nx - ny * ny;
        if (yslack <= 0) return int.MinValue;
        return Mathf.RoundToInt(0 + c * Mathf.Sqrt(yslack));
    }

    private static void PaintCrack(System.ValueTuple<int, int>[] pts, ref PaintState a)
    {
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            var (ax, ay) = pts[i]; var (bx, by) = pts[i + 1];
            // The Chebyshev length keeps each step within one voxel. Max(1, steps) avoids dividing
            // by zero when two points coincide. For example, (1,7)→(1,5) paints (1,7), (1,6) and
            // (1,5).
            int steps = Mathf.Max(Mathf.Abs(bx - ax), Mathf.Abs(by - ay));
            for (int k = 0; k <= steps; k++)
            {
                int x = Mathf.RoundToInt(Mathf.Lerp(ax, bx, (float)k / Mathf.Max(1, steps)));
                int y = Mathf.RoundToInt(Mathf.Lerp(ay, by, (float)k / Mathf.Max(1, steps)));
                int z = Falseborn.SurfaceZ(x, y);
                // Palette indices are compared so cracks never paint over socket voxels.
                if (z != int.MinValue && a.g.Get(x, y, z) != a.g.Palette.Index(a.socket))
                    a.g.Set(x, y, z, a.crack);
            }
        }
    }

    /// <summary>
    /// Auto layout lets the runtime choose the field order of this ref-passed bundle.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct PaintState { public VoxelGrid g; public Color socket, crack; }
}
