/*
 * Defines one monster species. The constructor sets its size, attack and timing values. Build lays
 * out the bones (root, palm, eyelid, five three-bone fingers and five two-segment tendrils) and
 * paints voxels onto each one. AfterBake turns the fingers into stepping legs, and Animate poses
 * the rig each frame from gait, attack, spawn and death progress. Both Build and AfterBake address
 * finger bones as toe0 + f * 3 and tendril bones as tendril0 + s, so the order of the Bone calls
 * must not change. The fingers array exists only after AfterBake, and Animate reads it.
 */
namespace BrateNo;

using System;
using UnityEngine;

// The Mother's Hand. A palm with a single open eye that walks on its five
// fingers, with fleshy tendrils trailing from the back of the palm.
public sealed class MothersHand : MonsterSpecies
{
    /// <summary>
    /// Bone indices returned by b.Bone in Build. tendril0 is the first tendril bone, and the other
    /// nine follow it directly.
    /// </summary>
    int root, palm, lid, tendril0;
    const int Fingers = 5, Tendrils = 5, TendrilSegs = 2;
    /// <summary>
    /// Created in AfterBake, with one entry per finger. It stays null until then, so Animate must
    /// not run before the bake.
    /// </summary>
    LegSpec[] fingers;

    public MothersHand()
    {
        Radius = 0.85f; HalfHeight = 0.8f;
        AttackRange = 1.6f; AttackDuration = 1f; AttackCooldown = 2.2f; Lunge = 1.3f;
        DeathDuration = 1.4f; SinkDuration = 1f; SpawnDuration = 1.2f;
        BloodColor = new Color(0.25f, 0.08f, 0.03f);
    }

    protected override RigBuilder MakeBuilder() => new RigBuilder(0.07f);
    protected override float GlowStrength => 2.8f;

    protected override void Build(RigBuilder b)
    {
        var skin = Hex(0x1C1513);
        var skinLit = Hex(0x2A1F1A);
        var skinShade = Hex(0x3B2C24);
        var vein = Hex(0x100B0A);
        var knuckle = Hex(0xCFC3A8);
        var knuckleShade = Hex(0xA2967C);
        var nail = Hex(0xD6D0BE);
        var lidSkin = Hex(0xBFAE90);
        var lash = Hex(0x8A7A62);
        var pupil = b.Glow(Hex(0xFFB020));
        var cornea = b.Glow(Hex(0xD0600C));
        var slit = Hex(0x0A0503);
        var tendril = b.Glow(Hex(0x5C1806));

        // A parent of -1 makes Root the top of the hierarchy. Offsets are in voxel units, which
        // AfterBake recovers by dividing by VoxelSize.
        root = b.Bone("Root", -1, Vector3.zero, default);
        palm = b.Bone("Palm", root, new Vector3(0, 14, 0), default);
        lid = b.Bone("Eye", palm, new Vector3(0, 1, 3), default);

        var rootLocal = new[]
        {
            new Vector3(-9.0f, 1f, 0f), new Vector3(-6.5f, -5.5f, 1f), new Vector3(-2.2f, -7.5f, 1.5f),
            new Vector3(2.2f, -7.5f, 1.5f), new Vector3(6.5f, -5.5f, 1f),
        };
        string[] names = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        int[] proxLen = { 8, 9, 10, 9, 8 };
        int[] distLen = { 8, 10, 11, 10, 9 };
        int toe0 = -1;
        // Each finger adds its hip, proximal and distal bones in that order, with nothing in
        // between. For example, the Ring finger (fi = 3) has its hip at toe0 + 9.
        for (int fi = 0; fi < Fingers; fi++)
        {
            int hip = b.Bone(names[fi] + "0", palm, rootLocal[fi], default);
            b.Bone(names[fi] + "1", hip, new Vector3(0, -proxLen[fi], 0), default);
            // Parenting to hip + 1 relies on Bone having returned the next index for the proximal
            // bone just created.
            b.Bone(names[fi] + "2", hip + 1, new Vector3(0, -distLen[fi], 0), default);
            if (toe0 < 0) toe0 = hip;
        }

        // Tendrils, fused into the palm, each of a couple of straight segments that can sway.
        tendril0 = -1;
        var tRoot = new[]
        {
            new Vector3(-2f, 8f, -6f), new Vector3(2f, 8.5f, -5f), new Vector3(0f, 7f, -8f),
            new Vector3(-3f, 7f, -8f), new Vector3(3f, 7.5f, -7f),
        };
        var tBend = new[]
        {
            new Vector3(20f, 0, 30f), new Vector3(10f, 0, -35f), new Vector3(-30f, 0, 5f),
            new Vector3(-20f, 0, 45f), new Vector3(-15f, 0, -50f),
        };
        for (int j = 0; j < Tendrils; j++)
        {
            int parent = palm;
            var off = tRoot[j];
            for (int k = 0; k < TendrilSegs; k++)
            {
                // Bones are created as Tendril00, Tendril01, Tendril10 and so on, so bone tendril0
                // + s has s = j * 2 + k. The base segment takes its tendril's bend from tBend. The
                // tip gets a fixed 15° about x and sits 5 voxels along its parent's y.
                int seg = b.Bone($"Tendril{j}{k}", parent, off, k == 0 ? tBend[j] : new Vector3(15f, 0, 0));
                if (tendril0 < 0) tendril0 = seg;
                parent = seg;
                off = new Vector3(0, 5, 0);
            }
        }

        // --- Palm. Ellipsoid lobes bulging forward so it reads as a living blobby
        // hand rather than a flat slab, then veins, glowing lines and mottling. ---
        var v = b[palm];
        v.Ellipsoid(0, 0, -1f, 8.6f, 8.4f, 3.8f, skin);
        v.Ellipsoid(0, 1f, -2.5f, 7.5f, 7.4f, 3f, skinLit);
        // Fourteen lumps are placed at a hashed angle and a distance of 3 to 7 from the palm
        // centre. The fixed seed 231 gives the same layout on every build.
        for (int i = 0; i < 14; i++)
        {
            float ang = VoxelArt.Hash(i, 1, 231) * MathF.PI * 2f;
            float dist = 3f + VoxelArt.Hash(i, 2, 231) * 4f;
            v.Ellipsoid(MathF.Cos(ang) * dist, MathF.Sin(ang) * dist, -3.5f, 1.4f, 1.4f, 1.2f,
                VoxelArt.Hash(i, 3, 231) > 0.5f ? skinShade : skin);
        }
        v.Line(new Vector3(0, 3, -3f), new Vector3(0, 7, -6f), 4f, skin, 3.6f);
        v.Ellipsoid(0, 7.5f, -6.5f, 3.8f, 1.6f, 3.6f, skinShade);
        VoxelArt.TintEllipsoid(v, 0, 8, -6.5f, 2.6f, 1.2f, 2.5f, tendril); // tendril bases glow
        v.Line(new Vector3(-6, -3, 3), new Vector3(5, -4, 3), 0, vein);
        v.Line(new Vector3(-6, 4, 2), new Vector3(-1, 5, 3), 0, vein);
        v.Line(new Vector3(6, 3, 2), new Vector3(3, -5, 3), 0, vein);
        // Six lines, 60° apart starting at 0.4 rad, each run outward from a 4.5 × 3.5 ellipse to a
        // 6.5 × 5.5 ellipse around y = 1.
        for (int i = 0; i < 6; i++)
        {
            float ang = i * MathF.PI / 3f + 0.4f;
            v.Line(new Vector3(MathF.Cos(ang) * 4.5f, 1f + MathF.Sin(ang) * 3.5f, 3f),
                   new Vector3(MathF.Cos(ang) * 6.5f, 1f + MathF.Sin(ang) * 5.5f, 2f), 0, tendril);
        }
        VoxelArt.Mottle(v, skinShade, 2.5f, 0.68f, 232);
        v.Grime(0.12f, 233);

        // --- Eyelid. A wide open lid framing a glowing eye with a dark slit pupil. ---
        v = b[lid];
        for (int x = -6; x <= 6; x++)
            for (int y = -4; y <= 4; y++)
            {
                // r is the squared ellipse distance with radii 5.4 and 3.8. The bands are lash
                // above 0.85, lid skin from 0.62 (doubled at z = 1), cornea from 0.45, and pupil
                // below that. For example, x = 5, y = 0 gives r ≈ 0.857, which is lash.
                float r = (x / 5.4f) * (x / 5.4f) + (y / 3.8f) * (y / 3.8f);
                if (r > 1f) continue;
                if (r > 0.62f) { v.Set(x, y, 0, r > 0.85f ? lash : lidSkin); v.Set(x, y, 1, lidSkin); }
                else v.Set(x, y, 0, r > 0.45f ? cornea : pupil);
            }
        v.Box(0, -2, 0, 0, 2, 1, slit);            // dark slit pupil
        v.Set(0, 0, 1, slit);
        v.Grime(0.04f, 234);

        // --- Fingers: three segments each, ending in a toe-pad. ---
        for (int f = 0; f < Fingers; f++)
        {
            int hip = toe0 + f * 3;
            // The thumb is a bit thicker than the other four fingers.
            float r = f == 0 ? 1.7f : 1.5f;
            v = b[hip];
            v.Ellipsoid(0, 0, 0, r + 0.6f, r + 0.6f, r + 0.6f, knuckle);
            v.Line(Vector3.zero, new Vector3(0, -proxLen[f], 0), r, skin, r * 0.9f);
            v.Tint(-3, -2, -3, 3, -1, 3, knuckleShade);
            VoxelArt.Mottle(v, skinShade, 2f, 0.7f, 235 + f);
            v = b[hip + 1];
            v.Ellipsoid(0, 0, 0, r + 0.4f, r + 0.5f, r + 0.4f, knuckle);
            v.Line(Vector3.zero, new Vector3(0, -distLen[f], 0), r * 0.9f, skin, r * 0.7f);
            // Shades a one-voxel band just above the tip of the distal segment.
            v.Tint(-3, -distLen[f] + 1, -3, 3, -distLen[f] + 2, 3, knuckleShade);
            VoxelArt.Mottle(v, skinLit, 2f, 0.65f, 240 + f);
            v = b[hip + 2];
            v.Ellipsoid(0, -0.5f, 0, r, r, r, knuckle); // toe-pad
            v.Line(new Vector3(0, -1, 0.5f), new Vector3(0, -3, 1.5f), 0.9f, nail, 0.5f);
            v.Line(new Vector3(0, -3, 1.5f), new Vector3(0, -4.5f, 0.5f), 0.5f, nail, 0);
        }

        // --- Tendril segments. Thin strands, alternating skin and shade. ---
        for (int s = 0; s < Tendrils * TendrilSegs; s++)
        {
            v = b[tendril0 + s];
            // s % TendrilSegs == 0 picks the thicker base segment. The colour alternates on s % 2,
            // and with two segments per tendril this makes the base skin and the tip shade.
            float rr = s % TendrilSegs == 0 ? 0.8f : 0.5f;
            v.Line(Vector3.zero, new Vector3(0, 5, 0), rr, s % 2 == 0 ? skin : skinShade, rr * 0.6f);
        }
    }

    protected override void AfterBake()
    {
        fingers = new LegSpec[Fingers];
        // Finds the thumb hip by name, since toe0 was local to Build. The +3 stride still applies.
        int toe0 = Rig.Find("Thumb0");
        // Target foot positions per finger, in the same voxel units as the bind-pose local
        // position below.
        var splay = new[]
        {
            new Vector3(-18f, 0f, 0f), new Vector3(-15f, 0, 10f), new Vector3(-5f, 0, 15f),
            new Vector3(5f, 0, 15f), new Vector3(15f, 0, 10f),
        };
        for (int f = 0; f < Fingers; f++)
        {
            int hip = toe0 + f * 3;
            // The hip's bind position relative to the root is the palm offset plus the hip offset.
            // For the thumb this is (-9, 15, 0), so dir = (-9, -15, 0) and yaw = atan2(-9, 0) =
            // -90°.
            var local = (Rig.LocalPositions[palm] + Rig.LocalPositions[hip]) / Rig.VoxelSize; // bind pose
            var dir = splay[f] - local;
            float yaw = MathF.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // The third argument differs per finger: 0, 0.6, 0.2, 0.8, 0.4.
            fingers[f] = Leg(hip, splay[f], f % 2 * 0.5f + f * 0.1f, 1f, yaw);
        }
    }

    public override void OnAttack(Enemy e)
    {
        var p = Player.Instance;
        // A squared distance below 256 means the player is within 16 units, and no square root is
        // needed.
        if (p != null && (e.Position - p.Position).sqrMagnitude < 256f)
            Sfx.Play(SfxId.Squelch, 0.4f, 0.6f, 0.05f);
    }

    public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Squelch, 0.45f, 0.45f, 0.05f);

    public override void Vocalize(Enemy e, float volume)
        => Sfx.Play(SfxId.Skitter, volume * 1.3f, UnityEngine.Random.Range(0.5f, 0.65f), 0.08f);

    public override void Animate(MonsterBody b, ref MonsterInput i)
    {
        float dt = i.Dt;
        float t = i.Time + b.Seed;
        float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
        float w = ProcAnim.SmoothRange(0.05f, 1f, speed);

        // ---- Finger walk: brisk scurry. ----
        float speedMul = Mathf.Clamp(0.8f + 0.15f * speed, 0.9f, 1.5f);
        // Updates b.Phase, which is read on the next line, so it must come first.
        AdvanceGait(b, speedMul, dt);
        float phase = b.Phase * MathF.PI * 2f;

        float atk = i.Attack;
        // atk is negative when not attacking, which zeroes all three curves. Otherwise the windup
        // spans 0 to 0.4, the slam 0.4 to 0.6 and the recovery 0.65 to 1. For example, at atk =
        // 0.5 the windup is complete and the slam is halfway.
        float windup = atk >= 0f ? ProcAnim.Smooth01(atk / 0.4f) : 0f;
        float slam = atk >= 0f ? ProcAnim.Smooth01((atk - 0.4f) / 0.2f) : 0f;
        float recover = atk >= 0f ? ProcAnim.Smooth01((atk - 0.65f) / 0.35f) : 0f;
        float spawn = 1f - i.Spawn;
        float dyingA = i.Death;
        // d spans the first 0.8 of death progress, and flick spans 0.3 to 0.9.
        float d = dyingA >= 0f ? ProcAnim.Smooth01(dyingA / 0.8f) : 0f;
        float flick = dyingA >= 0f ? ProcAnim.Smooth01((dyingA - 0.3f) / 0.6f) : 0f;

        // Palm: bobs with the gait, rises on the wind-up, slams down and sinks as it dies.
        float bob = MathF.Abs(MathF.Sin(phase * 2.5f)) * 0.04f * w;
        Offset(b, palm, new Vector3(MathF.Sin(phase) * 0.03f * w,
                                    bob + windup * (1f - slam) * 0.2f - d * 0.5f, 0f));
        // At full windup with no slam the tilt is -25°. A slam with no recovery gives +15°, the
        // recovery gives -30° scaled by (1 - d), and flick adds up to +70° as it dies.
        float tilt = -windup * (1f - slam) * 25f + slam * (1f - recover) * 15f - recover * 30f * (1f - d) + flick * 70f;
        Rot(b, palm, tilt + MathF.Sin(t * 1.2f) * 3f + b.HitPitch.Value * 0.3f - spawn * 30f,
            slam * (1f - recover) * 30f * MathF.Sin(atk * MathF.PI * 2f), MathF.Sin(phase) * 4f * w + Bank(b, 0.01f, 10f) + b.HitRoll.Value * 0.3f);

        var lookE = LookAngles(b[lid], i.Target + Vector3.up * 0.3f);
        // Clamps the lid's turn to ±15° on the first axis and ±20° on the second.
        Rot(b, lid, Mathf.Clamp(lookE.y, -15f, 15f), Mathf.Clamp(lookE.x, -20f, 20f), 0);
        // The eye widens during the recovery and closes as it dies.
        float sz = 1f + recover * 0.25f + Mathf.Sin(t * 3f) * 0.03f;
        // As d reaches 1, the vertical scale drops to 0.2, shutting the eye.
        b[lid].localScale = new Vector3(sz, sz * (1f - d * 0.8f), 1f);

        // Tendrils: each segment sways on its own phase, the tips wider, so they writhe in place.
        for (int s = 0; s < Tendrils * TendrilSegs; s++)
        {
            int parity = s % 2;
            int layer = s / 2;
            // parity 0 is a base segment and 1 a tip, and layer is the tendril index. Tips swing
            // 22° against 12° for bases and lag by 0.9 rad.
            float sway = Mathf.Sin(t * 2f - parity * 0.9f + layer * 2.1f) * (12f + parity * 10f);
            RotBind(b, tendril0 + s, sway, Mathf.Sin(t * 1.4f + layer) * 10f, sway * 0.4f);
        }

        // Multiplying by (1 - d) fades stepping out while the death motion takes over.
        StepLegs(b, fingers, 0.6f, speedMul, 0.2f, w * (1f - d), 0.45f);
        // Dying: the fingers draw their tips up and in.
        if (d > 0f)
            for (int f = 0; f < Fingers; f++)
            {
                var hip = fingers[f];
                var rest = hip.Neutral;
                // Each fingertip blends from its raised rest spot toward a point under the palm at
                // 30% of the rest x and z, 1.1 up and 0.3 forward.
                Reach(b, hip, Vector3.Lerp(rest + Vector3.up * hip.Sole, new Vector3(rest.x * 0.3f, 1.1f, rest.z * 0.3f + 0.3f), d));
            }
    }
}
