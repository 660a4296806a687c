namespace BrateNo;

using System;
using UnityEngine;
using static BrateNo.ProcAnim;

// A head of five petals around a glowing maw, set forward on a stalk above a
// rounded torso. Two long arms hang from a shoulder yoke and two legs carry it.
// The petals thrash harder the closer it gets to its target.
public sealed class Bloomjaw : MonsterSpecies
{
    int root, pelvis, chest, head, petal0, shoulderL, shoulderR;
    const int Petals = 5;
    LegSpec[] legs;
    LegSpec armL, armR;

    public Bloomjaw()
    {
        Radius           = 0.5f;
        HalfHeight       = 0.95f;
        AttackRange      = 1.5f;
        AttackDuration   = 0.7f;
        AttackCooldown   = 1.6f;
        Lunge            = 2f;
        DeathDuration    = 1.3f;
        SpawnDuration    = 1f;
        BloodColor       = new Color(0.4f, 0.04f, 0.04f);
    }
    protected override RigBuilder MakeBuilder() => new RigBuilder(0.065f);
    protected override float GlowStrength => 2.4f;

    protected override void Build(RigBuilder b)
    {
        Color dark = Hex(0x8A837C), dark2 = Hex(0x5E5752), soft = Hex(0xA49C94), petalD = Hex(0x6A4644);
        Color ridge = Hex(0x76615C), bone = Hex(0x8C1C18), boneLt = Hex(0xDED2B4), tooth = Hex(0x2A2321);
        Color throat = b.Glow(Hex(0x4A0604)), core = b.Glow(Hex(0x6A0E0A));

        // Skeleton. Pelvis -> Chest -> Head, five petals on the head, two three-bone arms and two three-bone legs.
        root        = b.Bone("Root",       -1,       Vector3.zero,             default);
        pelvis      = b.Bone("Pelvis",      root,     new Vector3(0,15,0),      default);
        chest       = b.Bone("Chest",       pelvis,   new Vector3(0, 5,0),      default);
        head        = b.Bone("Head",        chest,    new Vector3(0, 8,2),      default);
        petal0      = -1;
        for (int i = 0; i < Petals; i++)
        {
            // Petal 0 points straight up at 90 degrees, and the others follow at 72 degree steps,
            // giving angles of 90, 162, 234, 306 and 378. The z roll of a - 90 turns each blade so
            // it points outward from the face.
            float a = 90f + i * 360f / Petals;
            Vector3 d = new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad), 0f);
            // Each petal root sits 2.2 voxels out from the head on its ring direction, lifted by 1
            // and set 3 forward so it lands on the face.
            int pb = b.Bone("Petal" + i, head, d * 2.2f + new Vector3(0, 1, 3), new Vector3(0,0,a - 90));
            // Only the first petal index is kept. The other petals are reached as petal0 + i,
            // which works because the five petal bones are added in a row with no other bones
            // between them.
            if (petal0 < 0) petal0 = pb;
        }
        shoulderL   = b.Bone("ShoulderL",   chest,    new Vector3(-5,6,0),     default);
              b.Bone("ElbowL",    shoulderL, new Vector3(0,-9,0), default);
              // ElbowL is taken as shoulderL+1 and HandL as shoulderL+2, so these three bones must
              // be created back to back with nothing in between. The arm code later reads b[arm+1]
              // and b[arm+2] on the same assumption.
              b.Bone("HandL",     shoulderL+1,new Vector3(0,-8,0), default);
        shoulderR   = b.Bone("ShoulderR",   chest,    new Vector3(5,6,0),      default);
              b.Bone("ElbowR",    shoulderR, new Vector3(0,-9,0), default);
              b.Bone("HandR",     shoulderR+1,new Vector3(0,-8,0), default);
        int hipL    = b.Bone("HipL",         pelvis,   new Vector3(-3,-1,0),    default);
              b.Bone("KneeL",     hipL,     new Vector3(0,-7,0),       default);
              // The knee is hipL+1, so the hip, knee and foot have to be added one after another.
              // The leg loop relies on this when it reads b[leg+1] and b[leg+2].
              b.Bone("FootL",     hipL+1,   new Vector3(0,-6,0),       default);
        int hipR    = b.Bone("HipR",         pelvis,   new Vector3(3,-1,0),     default);
              b.Bone("KneeR",     hipR,     new Vector3(0,-7,0),       default);
              b.Bone("FootR",     hipR+1,   new Vector3(0,-6,0),       default);

        // Pelvis: a squat block with a darker patch.
        VoxelGrid g = b[pelvis];
        g.Box(-3,-2,-2, 3,1,2, dark);
        g.Tint(-2,-2,1, 2,-1,2, dark2);
        g.Grime(0.1f, 41);

        // Chest: a rounded torso under a shoulder yoke.
        g = b[chest];
        g.Ellipsoid(0,3,0, 4.0f, 4.5f, 2.8f, dark);
        g.Box(-5,5,-1, 5,7,1, dark);                  // shoulder yoke
        g.TintM(1,4,2, 3,6,3, soft);                  // pale underside of the ribcage
        // banded stripes below it
        for (int y = 0; y <= 3; y++) { g.TintM(1,y,2, 3, y, 3, (y&1)==0? dark2 : dark); }
        g.Set(0,6,-3, dark2); g.Set(0,4,-3, dark2); g.Set(0,2,-3, dark2);   // spots down the back
        g.Set(-2,5, 3, petalD); g.Set(-1,4,3, petalD); g.Set(2,2,3, petalD); // flecks on the ribs
        g.Grime(0.1f, 42);

        // Head: a stalk into a round face, a glowing maw in the middle, and a
        // ring of eight pale points around it.
        g = b[head];
        g.Line(new Vector3(0,-3,-1), new Vector3(0,1,1), 1.5f, dark, -1);        // stalk
        g.Ellipsoid(0,1,2, 2.7f, 2.7f, 2.2f, dark2);                              // face
        g.Box(-1,0,4, 1,2,4, throat);                                             // maw
        g.Set(0,1,4, core);
        for (int i = 0; i < 8; i++) { float a = i * Mathf.PI * 2f / 8f; g.Set(Mathf.RoundToInt(Mathf.Cos(a) * 2), 1 + Mathf.RoundToInt(Mathf.Sin(a) * 2), 4, boneLt); }
        g.Grime(0.08f, 43);

        // Petals: a tapering blade with darker edges, a coloured underside and
        // pale flecks on alternate rows, ending in a single tip voxel.
        Color ultra = Hex(0x5A4440);
        for (int pi = 0; pi < Petals; pi++)
        {
            g = b[petal0 + pi];
            for (int y = 0; y <= 8; y++)
            {
                // The half width runs 2, 1, 0 in bands of three rows each. That makes the blade 5,
                // 3 and then 1 voxels wide.
                int half = y < 3 ? 2 : (y < 6 ? 1 : 0);       // lamina tapers to the tip
                for (int x = -half; x <= half; x++)
                {
                    g.Set(x, 1, y, (x == -half || x == half) ? ultra : ridge);  // edges darker
                    g.Set(x, 0, y, bone);                                        // underside
                }
                if (y % 2 == 1 && y < 8)                      // pale flecks on alternate rows
                    for (int x = -half; x <= half; x += Mathf.Max(1, half))
                        g.Set(x, -1, y, boneLt);
            }
            g.Set(0, 0, 9, ultra);    // tip
        }

        // Arms: long bones ending in paws with four claws.
        for (int side = -1; side <= 1; side += 2)
        {
            int arm = side < 0 ? shoulderL : shoulderR;

            g = b[arm];       // upper arm
            g.Line(Vector3.zero, new Vector3(0,-9,0), 1.2f, dark, 0.9f);
            g.Grime(0.1f, 44 + side);

            g = b[arm+1];     // forearm, darker at the wrist
            g.Line(Vector3.zero, new Vector3(0,-8,0), 1.0f, dark, 0.7f);
            g.Tint(-1,-8,-1, 1,-6,1, dark2);

            g = b[arm+2];     // paw: knuckles and claws
            g.Box(-1,-2,-1, 1,0,1, dark2);                                            // knuckles
            for (int t = -1; t <= 2; t++)                                             // four claws
            {
                // The claws sit at t - 0.5, giving -1.5, -0.5, 0.5 and 1.5, so the four of them
                // are spread evenly around the paw's centre.
                float tx = t - 0.5f;
                g.Line(new Vector3(Mathf.Round(tx),-2,0), new Vector3(Mathf.Round(tx*1.8f), -6, 2), 0f, dark2, -1);
                g.Line(new Vector3(Mathf.Round(tx*1.8f),-6,2), new Vector3(Mathf.Round(tx*2f), -8, 3), 0f, tooth, -1);
            }
        }

        // Legs: thigh, shin and a foot with three toes.
        for (int side = -1; side <= 1; side += 2)
        {
            int leg = side < 0 ? hipL : hipR;
            g = b[leg];       // thigh
            g.Line(Vector3.zero, new Vector3(0,-7,0), 1.5f, dark, 1.1f);
            g.Grime(0.1f, 46 + side);

            g = b[leg+1];     // shin
            g.Line(Vector3.zero, new Vector3(0,-6,0), 1.1f, dark, 0.8f);

            g = b[leg+2];     // foot
            g.Box(-1,-1,-1, 1,0,1, dark2);
            for (int t = -1; t <= 1; t++) { g.Line(new Vector3(t,-1,1), new Vector3(t*1.4f,-1,3), 0, dark2, -1); g.Set(Mathf.RoundToInt(t*1.6f), -1, 4, tooth); }
        }
    }

    protected override void AfterBake()
    {
        // Two legs half a cycle apart; the arms reuse the limb setup.
        legs = new LegSpec[] { Leg(Rig.Find("HipL"), new Vector3(-3.4f,0,0), 0.0f, 1.0f, 0.0f, flatFoot: true),
                               Leg(Rig.Find("HipR"), new Vector3( 3.4f,0,0), 0.5f, 1.0f, 0.0f, flatFoot: true) };
        armL = Leg(shoulderL, Vector3.zero, 0f, -1f, 0f, true);
        armR = Leg(shoulderR, Vector3.zero, 0f, -1f, 0f, true);
    }

    public override void OnAttack(Enemy e)
    {
        // Shriek only when the player is within fifteen units.
        if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 225f)
            Sfx.Play(SfxId.Shriek, 0.35f, UnityEngine.Random.Range(0.75f, 0.9f), 0.06f);
    }
    public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Squelch, 0.3f, 0.8f, 0.1f);
    public override void Vocalize(Enemy e, float volume)
    {
        Sfx.Play(SfxId.Growl, volume, UnityEngine.Random.Range(1.1f, 1.35f), 0.05f);
        Sfx.Play(SfxId.Squelch, volume * 0.6f, 0.7f, 0.1f);
    }

    public override void Animate(MonsterBody b, ref MonsterInput i)
    {
        float dt = i.Dt, t = i.Time + b.Seed;

        // A death time of zero or more means the monster is dying. Die takes over every pose from
        // that point and the rest of this method is skipped.
        if (i.Death >= 0f) { Die(b, i.Death, t); return; }

        float moving = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
        float gait   = SmoothRange(0.05f, 1f, moving);
        // At a standstill 0.7 is clamped up to 0.8. The top clamp of 1.6 is reached once moving
        // hits 4.5.
        float pace   = Mathf.Clamp(0.7f + 0.2f * moving, 0.8f, 1.6f);
        AdvanceGait(b, pace, dt);
        float a      = b.Phase * Mathf.PI * 2f;
        float at     = i.Attack;
        // The wind-up rises and falls over the first 0.4 of attack time. The strike runs from 0.3
        // to 0.9, so the two overlap between 0.3 and 0.4.
        float windUp = at >= 0f ? Bump(Mathf.Clamp01(at / 0.4f)) : 0f;
        float strike = at >= 0f ? Bump(Mathf.Clamp01((at - 0.3f) / 0.6f)) : 0f;
        // Spawn counts down to zero, so spawnK starts at 1 and reaches 0 once spawning has
        // finished.
        float spawnK = 1f - i.Spawn;
        // SmoothRange from 11 to 4 ramps alertness up as the distance shrinks. It is full at 4
        // units or closer and zero past 11.
        float alert  = Mathf.Max(SmoothRange(11f, 4f, i.Distance), Mathf.Max(strike, windUp * 0.7f));
        alert        = Mathf.Max(alert, spawnK);
        // The spring eases the alert state in and out.
        float alertT  = Mathf.Clamp(b.S0.Step(alert, 2.2f, 0.45f, dt), -0.2f, 1.25f);

        // Body: a crouch that deepens on the wind-up, a dip with each footfall,
        // and a forward lean that grows with the attack.
        float crouch = 0.16f + windUp * 0.12f - strike * 0.06f;
        float nod = -Mathf.Abs(Mathf.Cos(a)) * 0.03f * gait;
        Offset(b, pelvis, new Vector3(Mathf.Sin(a) * 0.03f * gait, -crouch + nod, strike * 0.1f));
        Rot(b, pelvis, 14f + windUp * 10f + strike * 10f, Mathf.Cos(a) * 8f * gait, Bank(b, 0.01f, 14f));

        float pitch = 16f + 6f * gait + windUp * 12f + strike * 22f + Mathf.Sin(t * 1.8f) * 2f + b.HitPitch.Value * 0.6f - spawnK * 25f;
        Rot(b, chest, pitch, -Mathf.Cos(a) * 12f * gait, Mathf.Sin(a) * 5f * gait + b.HitRoll.Value * 0.5f);

        Vector2 look = LookAngles(b[head], i.Target + Vector3.up * 0.4f);
        Vector3 jitter = Twitch(b, 0, dt, t, 22f, 12f, 0.6f, 2.4f) * (1f - alertT * 0.5f);
        Rot(b, head, Mathf.Clamp(look.y, -40f, 35f) - pitch * 0.3f + jitter.x - spawnK * 40f,
                     Mathf.Clamp(look.x, -55f, 55f) + jitter.y, jitter.z + alertT * 8f * Mathf.Sin(t * 1.3f));

        // Petals spread open as it grows alert and thrash faster; a hit folds them back.
        float open = Mathf.Clamp01(-b.HitPitch.Value / 120f);
        for (int i2 = 0; i2 < Petals; i2++)
        {
            // Each petal gets its own frequency and phase so they never move in sync. The swing
            // grows from 2 degrees when calm to 14 when fully alert.
            float thresh = Mathf.Sin(t * (11f + i2 * 1.7f) + i2 * 2f) * (2f + 12f * alertT);
            float sag    = Mathf.Sin(t * 1.4f + i2) * 4f * (1f - alertT);
            // The spread runs from 14 degrees at rest to -112 when fully alert. Because the lerp
            // is unclamped, an alertT above 1 pushes the petals further than -112.
            float spread = Mathf.LerpUnclamped(14f, -112f, alertT * (1f - open * 0.8f)) + thresh + sag;
            RotBind(b, petal0 + i2, spread, 0f, 0f);
        }

        StepLegs(b, legs, 0.60f, pace, 0.15f, gait, 0.45f, 0f);

        // Arms swing against the stride, rise on the wind-up and sweep
        // inward on the strike; the paws sway on their own.
        for (int side = -1; side <= 1; side += 2)
        {
            LegSpec arm   = side < 0 ? armL : armR;
            // Adding PI puts the right arm in the opposite phase to the left one, so the arms
            // swing against each other.
            float ang     = Mathf.Sin(a + (side < 0 ? 0f : Mathf.PI)) * 12f * gait;
            float reachUp = -38f - pitch * 0.5f + ang - windUp * 40f - strike * 30f + spawnK * -100f;
            // Multiplying by side mirrors the inward sweep between the two arms. Strike subtracts
            // 55, which swings the paws back across the body.
            float reachIn = side * (38f + windUp * 25f - strike * 55f + Mathf.Sin(t * 1.1f + side) * 4f);
            b[arm.Upper].localRotation = Quaternion.Euler(reachUp, side * -10f, reachIn);
            b[arm.Lower].localRotation = Quaternion.Euler(-(35f + windUp * 30f - strike * 25f), 0f, 0f);
            b[arm.End].localRotation   = Quaternion.Euler(-15f - strike * 25f, 0f, side * (10f + Mathf.Sin(t * 6f + side) * 6f));
        }
    }

    // A thrash, then the body topples over, settles with a small bounce, and
    // the petals fold back and shiver out.
    void Die(MonsterBody b, float t01, float t)
    {
        float thrash = Bump(Mathf.Clamp01(t01 / 0.3f));
        float fall   = Smooth01((t01 - 0.2f) / 0.6f);
        // The bounce only starts after t01 reaches 0.8. It oscillates at 18 radians per unit of
        // t01 and decays by a factor of e^-7 per unit.
        float settle = t01 > 0.8f ? Mathf.Sin((t01 - 0.8f) * 18f) * 3f * Mathf.Exp(-(t01 - 0.8f) * 7f) : 0f;
        // The body always topples a full distance in one direction or the other, chosen by the
        // sign of DeathDir.z relative to 0.3.
        float away   = b.DeathDir.z > 0.3f ? 1f : -1f;
        Rot(b, root, away * (fall * 84f + settle), 0f, b.DeathDir.x * 10f * fall);
        Offset(b, pelvis, new Vector3(0, -0.25f * fall, 0));
        Rot(b, chest, -thrash * 25f + fall * 10f, 0f, Mathf.Sin(t * 25f) * 5f * (1f - fall));
        Rot(b, head, -30f * thrash - 20f * fall, 0f, 20f * fall);
        // Petals fold back, their shiver dying away.
        for (int i = 0; i < Petals; i++)
        {
            // The shiver fades to about e^-2, or 14 percent of its size, by the end of the death.
            float wind = Mathf.Sin(t * 20f + i) * 15f * Mathf.Exp(-t01 * 2f);
            RotBind(b, petal0 + i, -125f + wind, 0f, 0f);
        }
        // Feet shift as it falls.
        Reach(b, in legs[0], legs[0].Neutral + new Vector3(0, legs[0].Sole, 0.15f * fall), null);
        Reach(b, in legs[1], legs[1].Neutral + new Vector3(0, legs[1].Sole, -0.10f * fall), null);
        // The arms fall slack.
        for (int side = -1; side <= 1; side += 2)
        {
            LegSpec arm = side < 0 ? armL : armR;
            b[arm.Upper].localRotation = Quaternion.Euler(-60f + fall * -60f * away, 0f, side * (40f + fall * 40f));
            b[arm.Lower].localRotation = Quaternion.Euler(-30f * (1f - fall), 0f, 0f);
        }
    }
}
