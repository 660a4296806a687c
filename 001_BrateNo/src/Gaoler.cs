/*
 * Defines a large boss monster with a cage grown through its chest and a captive inside. The
 * constructor sets its body size and timings. Build creates a bone hierarchy and paints voxels
 * onto each bone. AfterBake then looks up the leg and arm specs by bone name in the baked rig. The
 * event hooks play sounds and effects, and Animate poses every bone each frame from gait, attack,
 * spawn, death and boss strike phases. OnReset and Animate share State[4] as a roar timer, and
 * Animate reads legs, armL and armR, which only AfterBake assigns.
 */
namespace BrateNo;

using UnityEngine;

/// <summary>
/// THE GAOLER. A colossal warden fused to his own prison: an iron-banded
/// cage has grown through his chest, and a captive crouches inside it.
///
/// Boss poses drive the cage: a cage slam rocks the whole body, the cage
/// door swings open and bangs shut, alternating forearm strikes swing up
/// and slam down on their target, and when exposed the chest draws up, the
/// palms turn up and the captive inside can be seen flailing.
/// </summary>
public sealed class Gaoler : MonsterSpecies
{
    /// <summary>
    /// Bone indices returned by b.Bone during Build; Animate passes them to Offset, Rot and the
    /// body indexer to pose those bones.
    /// </summary>
    int root, pelvis, chest, head, door, captive;
    /// <summary>
    /// Two hip specs, left at index 0 and right at index 1; Animate indexes this array with
    /// cageSide (0 or 1) to lift the foot on the door's side.
    /// </summary>
    LegSpec[] legs;
    /// <summary>
    /// Shoulder specs, kept so Animate can write rotations straight to their Upper, Lower and End
    /// bones.
    /// </summary>
    LegSpec armL, armR;

    public Gaoler()
    {
        Radius = 2.4f; HalfHeight = 2f;
        AttackRange = 2.6f;
        AttackDuration = 1.4f;
        AttackCooldown = 2.8f;
        Lunge = 1.1f;
        DeathDuration = 2.6f;
        SinkDuration = 1.8f;
        SpawnDuration = 2.4f;
        BloodColor = new Color(0.28f, 0.1f, 0.06f);
    }

    protected override RigBuilder MakeBuilder() => new RigBuilder(0.13f);
    protected override float GlowStrength => 3f;

    protected override void Build(RigBuilder b)
    {
        Color skin = Hex(0x5A5A4C), skinD = Hex(0x3C3C32), skinL = Hex(0x74725E);
        Color cloth = Hex(0x4A3E36), bone = Hex(0xD6D0BE), boneD = Hex(0xA99F8A);
        Color ironD = Hex(0x3A2E28), iron = Hex(0x6E3A1E), ironL = Hex(0x8C4E28);
        Color brass = Hex(0x4A2614), blood = Hex(0x120C0A), clothD = Hex(0x0E0A0A), brainE = Hex(0x2A1E1A), pupil = Hex(0x0A0707);
        Color eyeGlow = b.Glow(Hex(0xFFB020)), heartGlow = b.Glow(Hex(0xC8600C));

        // Root has parent -1. Every later bone names a parent index returned by an earlier call,
        // so bones must be created in this order.
        root = b.Bone("Root", -1, Vector3.zero);
        pelvis = b.Bone("Pelvis", root, new Vector3(0, 8, 0));
        chest = b.Bone("Chest", pelvis, new Vector3(0, 3, 0));
        head = b.Bone("Head", chest, new Vector3(0, 20, 3));
        door = b.Bone("CageDoor", chest, new Vector3(-6, 9, 7));
        captive = b.Bone("Captive", chest, new Vector3(0, 7, 2));
        int sl = b.Bone("ShoulderL", chest, new Vector3(-13, 16, 0));
        // The hand's parent sl + 1 is the elbow just created, which assumes Bone hands out
        // consecutive indices; the b[u + 1] and b[u + 2] lookups below rely on the same thing.
        b.Bone("ElbowL", sl, new Vector3(0, -9, 0));
        b.Bone("HandL", sl + 1, new Vector3(0, -9, 0));
        int sr = b.Bone("ShoulderR", chest, new Vector3(13, 16, 0));
        b.Bone("ElbowR", sr, new Vector3(0, -9, 0));
        b.Bone("HandR", sr + 1, new Vector3(0, -9, 0));
        int hLl = b.Bone("HipL", pelvis, new Vector3(-6, -1, 0));
        b.Bone("KneeL", hLl, new Vector3(0, -4, 0));
        b.Bone("FootL", hLl + 1, new Vector3(0, -4, 0));
        int hRr = b.Bone("HipR", pelvis, new Vector3(6, -1, 0));
        b.Bone("KneeR", hRr, new Vector3(0, -4, 0));
        b.Bone("FootR", hRr + 1, new Vector3(0, -4, 0));

        // ---- pelvis: gaunt hips ----
        VoxelGrid v = b[pelvis];
        v.Ellipsoid(0, 0, -1, 9f, 4f, 7f, skin);
        VoxelArt.Mottle(v, skinD, 3, 0.6f, 481);
        v.Grime(0.12f, 481);

        // ---- chest: the prison. This is the centerpiece voxel-art ----
        v = b[chest];
        // Centre of the cage cavity in chest voxel coordinates; the cavity, ribs, hoops and bands
        // are all built around it.
        Vector3 heart = new Vector3(0, 8, 1);
        // rib-gown volume
        v.Ellipsoid(0, 9, -3, 11f, 10f, 8f, skin);
        v.Ellipsoid(0, 16, -2, 13f, 5f, 7f, skin);
        // the captive & gut cavity - dark meat, the door faces +Z
        v.Ellipsoid(heart.x, heart.y, heart.z, 8.6f, 8.6f, 8f, blood);
        v.EraseBox(-9, -1, 3, 9, 17, 11);
        // exposed ribs pushing out of the sides
        for (int k = -84; k <= 84; k += 14)
        {
            // Of the remaining angles, |k| of 56 or 84 passes the % 28 test and gets the darker
            // bone colour, while 42 and 70 stay light, so the shades alternate.
            if (Mathf.Abs(k) < 32) continue;
            float th = k * Mathf.Deg2Rad;
            VoxelArt.Arc(v, heart, new Vector3(Mathf.Sin(th), 0, Mathf.Cos(th)), Vector3.up,
                9f, 9.2f, -78f, 78f, 0.8f, Mathf.Abs(k) % 28 == 0 ? boneD : bone);
        }
        // spine bar down the middle gown
        foreach (float yy in new[] { -5.5f, 5.5f })
        {
            // Hoop radius shrinks with height like a slice of a sphere of radius 9.4: for yy =
            // ±5.5, (5.5/9.4)² ≈ 0.342, so rr ≈ 9.2 × √0.658 ≈ 7.46, drawn at about 7.96.
            float rr = 9.2f * Mathf.Sqrt(1f - (yy / 9.4f) * (yy / 9.4f));
            VoxelArt.Arc(v, heart + new Vector3(0, yy, 0), Vector3.right, Vector3.forward,
                rr + 0.5f, rr + 0.5f, 0, 180, 0.6f, iron);
        }
        // top band
        VoxelArt.Arc(v, heart, Vector3.right, Vector3.up, 9.4f, 9.4f, -90, 90, 0.7f, brass);
        VoxelArt.Arc(v, heart, Vector3.left, Vector3.up, 9.4f, 9.4f, -90, 90, 0.7f, brass);
        // bars jutting up from the back
        for (int r = 0; r < 9; r++)
        {
            // x runs from -12 to 12 in steps of 3. Outer bars start lower (19 − 12 × 0.25 = 16 at
            // the edge, 19 in the middle) and lean outward by 15% of x.
            float x = (r - 4) * 3f;
            Vector3 a = new Vector3(x, 19 - Mathf.Abs(x) * 0.25f, -5);
            v.Line(a, a + new Vector3(x * 0.15f, 3f, -2f), 0.8f, bone);
        }
        // chains hanging inside
        for (int s = -1; s <= 1; s += 2)
        {
            // For each side s this paints a drum with its axis along X, centred at (±10, 21, -1).
            // Its two end slices (|dz| = 3) get radius 4.2 in the dark colour, and the inner
            // slices get radius 3.4 with a pattern by parity of dz + xx.
            for (int dz = -3; dz <= 3; dz++)
                for (int xx = -4; xx <= 4; xx++)
                    for (int yy = -4; yy <= 4; yy++)
                    {
                        float r = Mathf.Sqrt(xx * xx + yy * yy);
                        bool ring = Mathf.Abs(dz) >= 3;
                        if (r > (ring ? 4.2f : 3.4f)) continue;
                        // In C#, % of a negative odd sum gives -1, so every odd sum, negative or
                        // positive, takes brass and only even sums take iron.
                        v.Set(s * 10 + dz, 21 + xx, -1 + yy, ring ? ironD : ((dz + xx) % 2 == 0 ? iron : brass));
                    }
            VoxelArt.Chain(v, new Vector3(s * 12, 18, 2), new Vector3(s * 14, 8, 3), 2.4f, iron, ironL);
            // The second chain ends at z = 9, inside the opened front, where it can be seen
            // through the door.
            VoxelArt.Chain(v, new Vector3(s * 8, 18, 3), new Vector3(s * 6, 2, 9), 2.4f, ironL, iron);
        }
        VoxelArt.Mottle(v, skinL, 4, 0.66f, 482);
        VoxelArt.Mottle(v, cloth, 3, 0.72f, 483);
        v.Grime(0.12f, 484);

        // ---- the cage door (pivots at the left bar) ----
        v = b[door];
        // Shifts the cage centre into the door bone's space by subtracting the door bone's offset:
        // (0,8,1) − (−6,9,7) = (6,−1,−6). The door's arcs then share the chest cage's centre, and
        // rotating the door bone swings them about its own origin.
        Vector3 hinge = heart - new Vector3(-6, 9, 7);
        // k takes -24, -8, 8 and 24: four bars covering the front gap the chest ribs leave between
        // -28 and 28 degrees.
        for (int k = -24; k <= 24; k += 16)
        {
            float th = k * Mathf.Deg2Rad;
            VoxelArt.Arc(v, hinge, new Vector3(Mathf.Sin(th), 0, Mathf.Cos(th)), Vector3.up,
                9f, 9.2f, -78f, 78f, 0.8f, bone);
        }
        VoxelArt.Arc(v, hinge, Vector3.forward, Vector3.up, 9.3f, 9.4f, -76, 76, 0.6f, iron);
        foreach (float yy in new[] { -5.5f, 0f, 5.5f })
        {
            // Same sphere-slice radius as the chest hoops, plus a middle hoop at yy = 0 that gets
            // the lighter iron. The 58 to 122 angle range keeps these hoops to the door's front
            // section.
            float rr = 9.2f * Mathf.Sqrt(1f - (yy / 9.4f) * (yy / 9.4f));
            VoxelArt.Arc(v, hinge + new Vector3(0, yy, 0), Vector3.right, Vector3.forward,
                rr + 0.6f, rr + 0.6f, 58, 122, 0.6f, yy == 0 ? ironL : iron);
        }
        // With hinge = (6,−1,−6) the integer box spans x 4..8, y −3..1, z 3..4, a plate at about
        // the cage radius on the door's front.
        v.Box((int)hinge.x - 2, (int)hinge.y - 2, (int)hinge.z + 9, (int)hinge.x + 2, (int)hinge.y + 2, (int)hinge.z + 10, ironD);
        v.Set((int)hinge.x, (int)hinge.y, (int)hinge.z + 11, ironL);
        // k runs from -6 to 6 in steps of 3, giving five studs in a vertical line one voxel in
        // front of the plate.
        for (int k = -6; k <= 6; k += 3) v.Set((int)hinge.x, (int)hinge.y + k, (int)hinge.z + 10, ironL);
        VoxelArt.Mottle(v, brass, 2, 0.7f, 485);

        // ---- the captive: a skinned, stitched man of the Halls ----
        v = b[captive];
        v.Ellipsoid(0, 0, 0, 3.4f, 4f, 3f, clothD);
        v.Ellipsoid(0, 4, 1, 2.6f, 2.4f, 2.4f, brainE);
        // Two single-voxel glowing eyes at x = ±1 on the captive's head, plus one glowing voxel
        // just below them.
        v.Box(-1, 4, 3, -1, 4, 3, eyeGlow);
        v.Box(1, 4, 3, 1, 4, 3, eyeGlow);
        v.Set(0, 3, 3, heartGlow);
        for (int s = -1; s <= 1; s += 2)
        {
            v.Line(new Vector3(s * 2, 2, 1), new Vector3(s * 5, 5, 4), 0.6f, brainE, 0.3f);
            v.Line(new Vector3(s * 2, -2, 1), new Vector3(s * 4, -5, 4), 0.6f, clothD, 0.3f);
            // exposed ribs, skin wrapped around them
            v.Line(new Vector3(s * 3, 0, 0), new Vector3(s * 6, -1, 3), 0.5f, clothD, 0.2f);
        }
        v = b[head];
        v.Ellipsoid(0, 1.5f, 0, 3.4f, 3.2f, 3.2f, bone);
        v.Ellipsoid(0, -0.5f, 1.5f, 2.6f, 1.8f, 2.2f, boneD);
        for (int s = -1; s <= 1; s += 2)
        {
            // Dark eye sockets are painted first so the glowing voxel set next inside each socket
            // is not overwritten.
            v.Box(s, 2, 3, s * 2, 3, 3, pupil);
            v.Set(s, 2, 3, eyeGlow);
        }
        v.Set(0, 1, 4, pupil);
        // x & 1 is 0 for -2, 0 and 2, and 1 for -1 and 1, so bone and dark voxels alternate along
        // the mouth.
        for (int x = -2; x <= 2; x++) v.Set(x, -1, 4, (x & 1) == 0 ? bone : pupil);
        for (int s = 0; s < 5; s++)
        {
            // th spans -1 to 1 radian, fanning five spikes around the top of the head; their
            // height 3 − |th| runs from 2 at the edges to 3 in the middle.
            float th = (s - 2) * 0.5f;
            Vector3 a = new Vector3(Mathf.Sin(th) * 3, 4, -Mathf.Cos(th) * 1);
            v.Line(a, a + new Vector3(Mathf.Sin(th) * 1.5f, 3 - Mathf.Abs(th), -1), 0.6f, boneD);
        }
        v.Grime(0.06f, 486);

        // ---- arms (gown sleeves + rusted iron bracers) ----
        foreach (int side in new[] { -1, 1 })
        {
            // u is the shoulder index; u + 1 and u + 2 reach the elbow and hand created right
            // after it.
            int u = side < 0 ? sl : sr;
            v = b[u];
            v.Ellipsoid(0, -1, 0, 5f, 5f, 5f, skin);
            v.Line(Vector3.zero, new Vector3(0, -9, 0), 4.4f, skin, 4f);
            for (int k = 0; k < 3; k++)
                v.Line(new Vector3(side * 4f, -2 - k * 3, 0), new Vector3(side * 7f, -1 - k * 3, -1), 0.7f, bone);
            VoxelArt.Mottle(v, skinL, 3, 0.62f, 487 + side);
            v.Grime(0.12f, 489 + side);
            v = b[u + 1];
            v.Line(Vector3.zero, new Vector3(0, -9, 0), 4.2f, skin, 4.6f);
            for (int dy = -8; dy <= -2; dy++)
                for (int dx = -6; dx <= 6; dx++)
                    for (int dz = -6; dz <= 6; dz++)
                    {
                        float r = Mathf.Sqrt(dx * dx + dz * dz);
                        // Keeps a hollow shell whose radius grows 0.05 per step down the forearm;
                        // at dy = −8 that is strictly between 4.4 and 5.4, and at dy = −2 between
                        // 4.7 and 5.7.
                        if (r <= 4.4f + (dy + 8) * 0.05f || r >= 5.4f + (dy + 8) * 0.05f) continue;
                        // Only the slices at dy −8, −5 and −2 are painted, giving three bands, and
                        // the middle one uses the lighter iron.
                        if (dy != -8 && dy != -2 && dy != -5) continue;
                        v.Set(dx, dy, dz, dy == -5 ? ironL : ironD);
                    }
            for (int k = 0; k < 3; k++)
                v.Line(new Vector3(side * 4.5f, -1 - k * 3, 0), new Vector3(side * 7.5f, -k * 3, -1), 0.7f, bone);
            VoxelArt.Mottle(v, skinD, 3, 0.6f, 491 + side);
            v.Grime(0.12f, 493 + side);
            // hand: fingerless stub with dragging claw-hooks
            v = b[u + 2];
            v.Ellipsoid(0, -2.5f, 1, 4.6f, 3.4f, 4f, skinD);
            for (int f = 0; f < 4; f++)
            {
                // fx takes -4, -1.3, 1.4 and 4.1: four fingers spread across the hand, each ending
                // in a claw.
                float fx = -4f + f * 2.7f;
                v.Line(new Vector3(fx, -4f, 3f), new Vector3(fx, -7f, 4.5f), 1.2f, skinD, -1f);
                VoxelArt.Claw(v, new Vector3(fx, -7f, 4.5f), new Vector3(0, -1, 0.7f), 3.5f, 0.9f, bone);
            }
            // An extra hook on the inner side of each hand, mirrored through -side.
            VoxelArt.Claw(v, new Vector3(-side * 4, -3, 3), new Vector3(-side * 0.5f, -1, 0.8f), 3.0f, 0.9f, bone);
        }

        // ---- legs: thick stumps + bare splayed feet ----
        foreach (int side in new[] { -1, 1 })
        {
            int u = side < 0 ? hLl : hRr;
            v = b[u];
            v.Line(Vector3.zero, new Vector3(0, -4, 0), 4.4f, skin, 4f);
            v.Grime(0.12f, 495 + side);
            v = b[u + 1];
            v.Line(Vector3.zero, new Vector3(0, -4, 0), 3.8f, skin, 3.6f);
            v.Grime(0.12f, 497 + side);
            v = b[u + 2];
            v.Ellipsoid(0, 0, 1.5f, 4f, 1.6f, 4.6f, skinD);
            // k takes -3, -1, 1 and 3, giving four toe claws per foot.
            for (int k = -3; k <= 3; k += 2) VoxelArt.Claw(v, new Vector3(k, 0.5f, 5), new Vector3(0, -0.4f, 1), 2.6f, 0.8f, bone);
        }
    }

    protected override void AfterBake()
    {
        // The rig is searched by the names given in Build, so renaming a bone there breaks these
        // lookups. The two legs differ only in offset sign and in the third argument, 0 versus
        // 0.5.
        legs = new[] { Leg(Rig.Find("HipL"), new Vector3(-7, 0, 0), 0.0f, 1, 0), Leg(Rig.Find("HipR"), new Vector3(7, 0, 0), 0.5f, 1, 0) };
        armL = Leg(Rig.Find("ShoulderL"), Vector3.zero, 0f, -1, 0);
        armR = Leg(Rig.Find("ShoulderR"), Vector3.zero, 0f, -1, 0);
    }

    // ------------------------------------------------------------------

    public override void OnSpawned(Enemy e)
    {
        Sfx.Play(SfxId.Roar, 1.0f, 0.6f, 0.02f);
        Sfx.Play(SfxId.Chain, 0.8f, 0.6f, 0.05f);
        Fx.Ring(e.FeetPosition, new Color(0.2f, 0.16f, 0.12f), 6f, 36, 1.1f);
    }

    public override void OnAttack(Enemy e)
    {
        // The squared-distance test against 30 × 30 avoids a square root; with no player, or one
        // 30 or more units away, the attack makes no sound.
        if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 30f * 30f)
        {
            Sfx.Play(SfxId.Clang, 0.7f, 0.5f, 0.04f);
            Sfx.Play(SfxId.Roar, 0.5f, 0.75f, 0.04f);
        }
    }

    public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Roar, 0.9f, 0.45f, 0.02f);

    public override void Vocalize(Enemy e, float volume)
    {
        // dry rasp of chain links shifting, not a roar
        Sfx.Play(SfxId.Chain, volume * 1.5f, Random.Range(0.45f, 0.6f), 0.05f);
    }

    /// <summary>
    /// Starts the roar timer far past its 1.4 window, so Animate's clamped input is already 1, the
    /// value the roar reaches at its end, until a boss Scream sets it back to 0.
    /// </summary>
    public override void OnReset(MonsterBody b) => b.State[4] = 9f;

    /// <summary>
    /// Phase windows shared by the boss strikes: Up's input reaches 1 at p = 0.5, Down's runs from
    /// 0 at p = 0.5 to 1 at 0.6, and Back's from 0 at 0.75 to 1 at 1.0. Products such as Up × (1 −
    /// Down) build pulses out of them.
    /// </summary>
    static float Up(float p) => ProcAnim.Smooth01(p / 0.5f);
    static float Down(float p) => ProcAnim.Smooth01((p - 0.5f) / (0.6f - 0.5f));
    static float Back(float p) => ProcAnim.Smooth01((p - 0.75f) / 0.25f);

    public override void Animate(MonsterBody b, ref MonsterInput i)
    {
        // Adding the per-body seed keeps several of these monsters from breathing and swaying in
        // step.
        float dt = i.Dt, t = i.Time + b.Seed;
        float spd = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
        float move = ProcAnim.SmoothRange(0.05f, 0.8f, spd);
        // Stride frequency is clamped to 1.5 to 2.4: at rest 1.4 is raised to 1.5, and at speed 3
        // it is 2.3.
        float freq = Mathf.Clamp(1.4f + 0.3f * spd, 1.5f, 2.4f);
        // The phase before AdvanceGait is kept so Planted can detect a footfall between this frame
        // and the last.
        float oldPhase = b.Phase;
        AdvanceGait(b, freq, dt);
        float ph = b.Phase * Mathf.PI * 2f;

        float atk = i.Attack;
        // A negative attack value means no attack. Sweep bumps over 0 to 0.9, and rake over 0.2 to
        // 0.8.
        float sweep = atk >= 0 ? ProcAnim.Bump(Mathf.Clamp01(atk / 0.9f)) : 0f;
        float rake = atk >= 0 ? ProcAnim.Bump(Mathf.Clamp01((atk - 0.2f) / 0.6f)) : 0f;
        float spawn = 1f - i.Spawn;
        float death = i.Death;
        // Once dying, up0 rears the body up, reaching 1 at death = 0.7, then down takes it over
        // from 0.6 to 1.8; later lines use down for the forward fall.
        float down = death >= 0 ? ProcAnim.Smooth01((death - 0.6f) / 1.2f) : 0f, up0 = death >= 0 ? ProcAnim.Smooth01(death / 0.7f) : 0f;
        // Dying stops the gait and forces the door sweep open as the body rears.
        if (death >= 0) { move = 0f; sweep = Mathf.Max(sweep, up0); }

        // extensions ride the pose; built-in spawn-roar is the fallback
        var boss = death < 0 ? b.Boss : null;
        // The flag is consumed here, so each Scream starts exactly one roar from a zeroed timer.
        if (boss != null && boss.Scream) { boss.Scream = false; b.State[4] = 0f; }
        b.State[4] += dt;
        float roar = boss != null ? ProcAnim.Bump(Mathf.Clamp01(b.State[4] / 1.4f)) : 0f;
        float exposed = boss != null ? boss.Exposed : 0f;
        // -1 in cageSide, swingA and raiseA marks no active strike; the per-arm and leg code below
        // skips those.
        float cageSwingX = 0f, coreFlareX = 0f; // vital-chain reads: cage slam torque, core flutter
        float chestRock = 0f, doorLag = 0f, killerFlare = 0f, towerSwing = 0f, towerLift = 0f;
        int cageSide = -1;
        float swingA = -1f, raiseA = -1f;
        Vector3 swingAt = default, raiseAt = default;
        if (boss != null)
        {
            // cage slam: the whole chest rocks, door lags behind the gown
            int k = boss.StrikeOf(4);
            // Cage slam: sweep rises with Up and holds until Back, chestRock only lasts from the
            // rise to the sharp Down cut, and rake fills from Down until Back.
            if (k >= 0) { float p = boss.Phase[k]; sweep = Mathf.Max(sweep, Up(p) * (1 - Back(p))); chestRock = Up(p) * (1 - Down(p)); rake = Mathf.Max(rake, Down(p) * (1 - Back(p))); }
            k = boss.StrikeOf(5);
            // d stays 1 until phase 0.93, then fades to 0 at 1.0; cage swing and core flutter both
            // follow it.
            if (k >= 0) { float d = 1f - ProcAnim.Smooth01((boss.Phase[k] - 0.93f) / 0.07f); sweep = Mathf.Max(sweep, d); coreFlareX = cageSwingX = d; }
            // two doors, one wind-up pose per door (alternates L/R by id)
            for (int s = 0; s < 2; s++)
            {
                // Strikes 2 and 3 each drive one door pose. If both are active, strike 3 runs last
                // and its side and values win.
                k = boss.StrikeOf(s == 0 ? 2 : 3);
                if (k < 0) continue;
                float p = boss.Phase[k]; cageSide = s;
                doorLag = Up(p) * (1 - Down(p)); killerFlare = Down(p) * (1 - Back(p));
            }
            // alternating forearms: strike 1 = left arm, strike 0 = right arm
            k = boss.StrikeOf(1); if (k >= 0) { swingA = boss.Phase[k]; swingAt = boss.At[k]; }
            k = boss.StrikeOf(0); if (k >= 0) { raiseA = boss.Phase[k]; raiseAt = boss.At[k]; }
            for (int s = -1; s <= 1; s += 2)
            {
                float aa = s < 0 ? swingA : raiseA;
                if (aa < 0f) continue;
                float up = Up(aa), dn = Down(aa) * (1 - Back(aa));
                // With Up at 1 and Down at 0 (p = 0.5), the left arm adds −16° of chest yaw and
                // −8° of pitch; once Down is also 1, the net is −2° and +2°.
                towerSwing += s * (16f * up - 14f * dn); towerLift += -8f * up + 10f * dn;
            }
        }

        // pelvis: measured weight shift + the gait bob; exposure: chest draws up
        float sway = Mathf.Sin(ph) * move;
        // Door strike 2 shifts the pelvis toward +X and strike 3 toward −X, in proportion to
        // doorLag.
        float cageShift = cageSide < 0 ? 0f : (cageSide == 0 ? 1f : -1f) * doorLag;
        Offset(b, pelvis, new Vector3(sway * 0.15f + cageShift * 0.15f, -Mathf.Abs(Mathf.Cos(ph)) * 0.10f * move - up0 * 0.4f + doorLag * 0.3f - killerFlare * 0.15f - exposed * 0.45f, 0));
        // During the fall, the root pitches up to 75° and rolls by up to 10° times the death
        // direction's x.
        Rot(b, root, -down * 75f, 0, b.DeathDir.x * 10f * down);
        Rot(b, pelvis, 2f + b.HitPitch.Value * 0.15f + exposed * 6f, sway * 4f, sway * 6f - cageShift * 7f + Bank(b));
        float breeze = Mathf.Sin(t) * 1.5f, breath = Mathf.Sin(t * 3.1f) * 6f * exposed;
        // Every pose term adds into one chest pitch, so the strike, roar, exposure, hit and spawn
        // contributions stack rather than replace each other.
        Rot(b, chest, 4f + breeze - sweep * 8f + rake * 10f + towerLift - roar * 16f + exposed * 22f + cageSwingX * 8f + killerFlare * 6f + b.HitPitch.Value * 0.2f - spawn * 20f, -sway * 4f + towerSwing, sway * 3f + breath + b.HitRoll.Value * 0.2f);
        var look = LookAngles(b[head], i.Target + Vector3.up);
        // Head tracking is damped toward zero as up0 or exposure approaches 1, so the head stops
        // following the target.
        Rot(b, head, Mathf.Clamp(look.y, -20, 20) * 0.5f + up0 * 25f - roar * 25f + exposed * 25f, Mathf.Clamp(look.x, -40, 40) * 0.6f * (1 - up0) * (1 - exposed), Mathf.Sin(t * 0.6f) * 4f + breath * 1.5f);
        // door swings out, then bangs the body as it's flung back
        float doorAng = Mathf.Sin(t * 19f) * 2f * move + (ProcAnim.Planted(oldPhase, b.Phase) ? 4f : 0f) + Mathf.Sin(t * 7f) * 12f * exposed;
        Rot(b, door, 0, -(sweep * 95f + Mathf.Abs(doorAng) + exposed * 30f), 0);
        // captive: breathes, jerks at the death bangs
        float bob = Mathf.Sin(t * 0.9f) * 0.15f * (1 - sweep), shake = Mathf.Sin(t * 13f) * 0.08f * coreFlareX;
        // The captive bob fades out as the door sweeps open, and the captive moves forward with
        // sweep and flutter.
        Offset(b, captive, new Vector3(bob + shake, Mathf.Sin(t * 2.1f) * 0.06f - exposed * 0.25f, sweep * 0.6f + coreFlareX * 0.45f));
        var cLook = LookAngles(b[captive], i.Target + Vector3.up * 0.5f);
        Rot(b, captive, Mathf.Clamp(cLook.y, -30, 30) * 0.5f + exposed * 35f, Mathf.Clamp(cLook.x, -50, 50) * 0.6f, Mathf.Sin(t * 2.7f) * 8f + Mathf.Sin(t * 17f) * 14f * coreFlareX);

        StepLegs(b, legs, 0.68f, freq, 0.30f, move, 0.8f, 0f);
        // Runs after StepLegs so this Reach replaces the stepped pose of the foot on the door's
        // side, raising it by doorLag × 0.6.
        if (cageSide >= 0)
        {
            var L = legs[cageSide];
            Reach(b, in L, L.Neutral + new Vector3(0, L.Sole + doorLag * 0.6f, doorLag * 0.3f));
        }
        // The second Planted test, with both phases shifted by 0.5, catches the other foot. Thuds
        // play only above move 0.4 and within 30 units of the player.
        if (ProcAnim.Planted(oldPhase, b.Phase) || ProcAnim.Planted(oldPhase + 0.5f, b.Phase + 0.5f))
        {
            if (move > 0.4f && Player.Instance != null && (b.Model.position - Player.Instance.Position).sqrMagnitude < 30f * 30f)
            {
                Sfx.Play(SfxId.Thud, 0.45f, 0.6f, 0.1f);
                Sfx.Play(SfxId.Chain, 0.15f, 0.7f, 0.1f);
            }
        }

        // arms: forearms weighted down, hands drag. Sweep = iron sweep, rake = claw-drag.
        foreach (int side in new[] { -1, 1 })
        {
            var A = side < 0 ? armL : armR;
            // The π offset swings the two arms in opposite phase with the gait.
            float shoulderSwing = Mathf.Sin(ph + (side < 0 ? Mathf.PI : 0)) * 14f * move;
            float up = Mathf.Lerp(-6.0f + shoulderSwing, -75f, rake);
            float spread = side * rake * -25f + side * chestRock * 40f;
            float twist = side * (18f + rake * 10f - up0 * 5f + roar * 30f);
            // From here, each Lerp blends the pitch toward one pose, and a later full weight
            // replaces everything before it, so death (down) has the final say, then spawn,
            // exposure, roar, and so on.
            up = Mathf.Lerp(up, -60f, chestRock);
            // the striking arm swings up across, then slams down toward its target
            float aa = side < 0 ? swingA : raiseA;
            if (aa >= 0f)
            {
                float up2 = Up(aa), dn2 = Down(aa) * (1f - Back(aa));
                // The target angles steer only the down stroke; on the way up the arm goes to
                // about −165° regardless of target.
                var look2 = LookAngles(b[A.Upper], side < 0 ? swingAt : raiseAt);
                up = Mathf.Lerp(up, -165f + Mathf.Sin(t * 14f + side) * 12f, up2); // THE SWING: across
                up = Mathf.Lerp(up, -80f + Mathf.Clamp(look2.y, -10, 30) * 0.5f, dn2);
                spread = Mathf.Lerp(spread, Mathf.Clamp(look2.x, -60, 60), dn2);
            }
            up = Mathf.Lerp(up, -110f, doorLag * 0.7f);
            up = Mathf.Lerp(up, 10, killerFlare * 0.6f);
            up = Mathf.Lerp(up, -150f, roar);
            // Exposure, or 60% of the cage-swing reading, turns the palms up.
            up = Mathf.Lerp(up, 12, Mathf.Max(exposed, cageSwingX * 0.6f)); // hold-me-down: empty palms up
            up = Mathf.Lerp(up, -130f + Mathf.Sin(t * 6 + side) * 10f, spawn);
            up = Mathf.Lerp(up, -100, down);
            // The arms take rotations written straight into the bones rather than going through
            // Rot, so any earlier pose on these bones is replaced.
            b[A.Upper].localRotation = Quaternion.Euler(up, spread, twist);
            b[A.Lower].localRotation = Quaternion.Euler(-20f - rake * 30f - chestRock * 10f, 0, 0);
            b[A.End].localRotation = Quaternion.Euler(-10 - rake * 20, 0, 0);
        }
        if (death >= 0)
        {
            // While dying, both feet are pulled down and forward with the fall, overriding the
            // gait steps made above.
            for (int s = 0; s < 2; s++) Reach(b, in legs[s], legs[s].Neutral + new Vector3(0, legs[s].Sole + down * 0.5f, down * 0.8f));
        }
    }
}
