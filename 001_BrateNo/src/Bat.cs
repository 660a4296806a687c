/*
 * Defines a bat monster. The constructor sets its collision size, attack and phase timings and
 * blood color. Build declares a bone hierarchy and paints voxel shapes onto each bone, storing the
 * bone indices in fields that Animate later reads. Animate poses those bones every frame from the
 * input state and keeps the running wing-flap phase in b.State[0] between frames. The sound hooks
 * play a distance-scaled shriek on attack, and squeaks on death and when vocalizing.
 */
using System;
using UnityEngine;

namespace BrateNo {
/// <summary>Chibi bat: a big head with glowing eyes, a fat oval body with a
/// lighter belly, and two-bone wings with scalloped finger spans.</summary>
public sealed class Bat : MonsterSpecies {
    /// <summary>
    /// Bone indices returned by b.Bone. Hand bones are not stored; the wing code reaches each one
    /// as its shoulder index plus one, which relies on each hand being declared directly after its
    /// shoulder.
    /// </summary>
    int root, body, head, wingL, wingR, tail;

    public Bat() {
        Radius = .35f; HalfHeight = .3f;
        AttackRange = 0;                 // shrieking is its attack
        AttackDuration = 1.1f; AttackCooldown = 3;
        Lunge = 1.0f; DeathDuration = .9f; SinkDuration = .5f; SpawnDuration = .6f;
        BloodColor = new Color(.3f, .04f, .06f);
    }
    protected override RigBuilder MakeBuilder() => new RigBuilder(.05f);
    protected override float GlowStrength => 2.8f;   // emissive eyes glow hot

    protected override void Build(RigBuilder b) {
        var plum   = Hex(0x2b2124); var plumDk = Hex(0x1c1517); var chestW = Hex(0x4a3a36);
        var wing   = Hex(0x4e2c31); var wingHi = Hex(0x6e5c56); var fang = Hex(0xe2dccb);
        var earIn  = Hex(0x7a4a4e); var nose = Hex(0x0e0a0a); var glow = b.Glow(Hex(0xff4a2a));
        var flap   = Hex(0x36202a); var shade = Hex(0x17110f);

        // Parent -1 marks the root, and every later bone names its parent by an index an earlier
        // call returned, so parents must be declared first.
        root = b.Bone("Root",  -1,   Vector3.zero, default);
        body = b.Bone("Body",  root, new Vector3(0, 6, 0), default);
        head = b.Bone("Head",  body, new Vector3(0, 1, 3),  default);
        wingL = b.Bone("WingL", body, new Vector3(-2, 1, 0), default);
        b.Bone("WingHandL", wingL, new Vector3(-6, 0, -1), default);
        wingR = b.Bone("WingR", body, new Vector3(2, 1, 0),  default);
        b.Bone("WingHandR", wingR, new Vector3(6, 0, -1),  default);
        tail = b.Bone("Tail", body, new Vector3(0, 0, -3), default);

        // Body: fat plum oval, lighter belly, dark back.
        var v = b[body];
        v.Ellipsoid(0, 0, 0, 2.2f, 2f, 3.2f, plum);
        // The tints come after the ellipsoid, so they act on the shape already laid down: the band
        // y -2..-1 is the belly and y 1..2 is the back.
        v.Tint(-2, -2, -3, 2, -1, 3, chestW);              // lighter belly
        v.Tint(-2, 1, -3, 2, 2, -1, plumDk);               // dark back
        v.Grime(.12f, 41);

        // Head: big chibi head with muzzle, fangs and tall ears.
        v = b[head];
        v.Ellipsoid(0, 1, 1.5f, 2.2f, 2f, 2.2f, plum);
        v.Box(-1, 0, 3, 1, 1, 4, plum);                    // muzzle
        v.Set(0, 1, 4, nose);                              // nose
        v.Box(-1, 0, 4, 1, 0, 4, nose);                    // mouth
        v.Set(-1, -1, 4, fang); v.Set(1, -1, 4, fang);     // fangs
        v.Set(-1, 2, 3, glow); v.Set(1, 2, 3, glow);       // glowing eyes
        for (int s = -1; s <= 1; s += 2) {
            // s takes only -1 and 1, which mirrors each ear; the thinner inner-ear line is drawn
            // second so it lies over the outer ear.
            v.Line(new Vector3(s, 2.5f, .5f), new Vector3(s * 2.5f, 6.5f, -.5f), 1, plum, .2f); // ear
            v.Line(new Vector3(s * 1.1f, 3, 1.2f), new Vector3(s * 2.2f, 5.5f, .3f), .45f, earIn, .1f);
        }
        v.Grime(.08f, 42);

        // Wings: each is a two-bone chain (shoulder hump + outer bone) with the
        // classic bat profile — leading edge, diagonal finger spans with their
        // own membrane, and a rounded scallop bitten out between the fingers.
        for (int s = 0; s < 2; s++) {
            float side = s == 0 ? -1 : 1;
            int hum = s == 0 ? wingL : wingR;
            Vector3 wingTip = new Vector3(side * 6, 0, -1);
            Vector3 foldBack = new Vector3(side * .5f, -1, -4);
            v = b[hum];
            // Shoulder membrane, drawn in the shoulder bone's own space from its origin out to the
            // tip and the fold-back point.
            VoxelArt.Triangle(v, Vector3.zero, wingTip, foldBack, wing);
            v.Line(Vector3.zero, wingTip, .7f, wingHi, .5f);             // thumb / leading edge
            v.Ellipsoid(0, 0, 0, 1.2f, 1.2f, 1.2f, plum);                // the joint under the arm
            v = b[hum + 1];                                              // bends off the outer joint
            Vector3[] knot = { new Vector3(side * 4, 2, -1), new Vector3(side * 6, -1, -3),
                               new Vector3(side * 4, -3, -5), new Vector3(side * 1.5f, -3, -5) };
            // Three membrane triangles, one per consecutive pair of knots; edges 0 and 2 use the
            // wing color and edge 1 uses the darker one.
            for (int i = 0; i + 1 < knot.Length; i++) {
                VoxelArt.Triangle(v, Vector3.zero, knot[i], knot[i + 1],
                    i % 2 == 0 ? wing : Hex(0x633a3c));
                // The bite centre is the edge midpoint pulled 10% toward the hand origin. For the
                // left wing, edge 0 gives midpoint (-5,.5,-2), scaled to (-4.5,.45,-1.8), which
                // rounds to about (-4,0,-2).
                Vector3 m = Vector3.Lerp(knot[i], knot[i + 1], .5f) * .9f;
                // The scallop radius starts at .9 and grows by a hashed amount keyed to the edge
                // and the side. The surrounding -2..2 loops cap any bite at radius 2 whatever the
                // hash returns.
                float bite = .9f + VoxelArt.Hash(i, s, 311) * .7f;
                for (int dx = -2; dx <= 2; dx++) for (int dy = -2; dy <= 2; dy++) for (int dz = -2; dz <= 2; dz++)
                    if (dx * dx + dy * dy + dz * dz <= bite * bite)
                        v.Erase(Mathf.RoundToInt(m.x) + dx, Mathf.RoundToInt(m.y) + dy, Mathf.RoundToInt(m.z) + dz);
            }
            // foldBack is given in shoulder space, so subtracting wingTip moves it into the hand
            // bone's space; this matches because the hand bone sits at the wingTip offset from the
            // shoulder.
            VoxelArt.Triangle(v, Vector3.zero, knot[knot.Length - 1], foldBack - wingTip,
                flap);                                                   // the folded-under flap
            // The spans are drawn after the bites are erased, so the fingers stay whole across the
            // scallops.
            for (int i = 0; i < knot.Length; i++)
                v.Line(Vector3.zero, knot[i], i == 0 ? .5f : .35f, wingHi, .2f); // finger spans
            v.Line(Vector3.zero, new Vector3(side * .5f, 1.5f, 1), .4f, shade, 0); // wrist fold
        }

        // Tail: small rudimentary fork dragging behind.
        v = b[tail];
        VoxelArt.Triangle(v, new Vector3(-2, 0, 0), new Vector3(2, 0, 0), new Vector3(0, -1, -3), flap);
        for (int s = -1; s <= 1; s += 2) {
            v.Line(new Vector3(s * 1.5f, 0, 0), new Vector3(s * 1.5f, -1, -2), .4f, plumDk, .3f);
            v.Set(s * 2, -1, -2, shade); v.Set(s, -1, -2, shade);
        }
    }

    public override void OnAttack(Enemy e) {
        if (Player.Instance == null) return;
        float d = (e.Position - Player.Instance.Position).magnitude;
        // Volume falls linearly from .3 at the bat's position to .06 at 26 units, so d=13 gives
        // .18; beyond 26 there is no sound.
        if (d < 26) Sfx.Play(SfxId.Shriek, Mathf.Lerp(.3f, .06f, d / 26), UnityEngine.Random.Range(2.1f, 2.5f), .08f);
    }
    public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Squeak, .22f, UnityEngine.Random.Range(1.6f, 2f), .1f);
    public override void Vocalize(Enemy e, float volume) => Sfx.Play(SfxId.Squeak, volume * .6f, UnityEngine.Random.Range(2f, 2.4f), .08f);

    // ---- animation ------------------------------------------------------------
    public override void Animate(MonsterBody b, ref MonsterInput i) {
        float dt = i.Dt;
        float t = i.Time + b.Seed, fly = b.State[0];
        Vector3 vel = i.Velocity;
        float hspd = new Vector2(vel.x, vel.z).magnitude;
        float spawn = ProcAnim.Smooth01(i.Spawn);
        float attack = i.Attack;
        // Lunge eases up over attack 0..0.2, holds at 1 until .35, then falls linearly to 0 by
        // .42; for example, attack .385 gives .5.
        float lunge = attack >= 0 && attack < .35f ? ProcAnim.Smooth01(attack / .2f)
                    : attack >= .35f && attack < .35f + .07f ? 1 - (attack - .35f) / .07f : 0;
        // Hit eases in over .35..0.41, holds until .65, then eases out to 0 by .8, overlapping the
        // tail of the lunge.
        float hit = attack >= .35f && attack < .35f + .3f ? ProcAnim.Smooth01((attack - .35f) / .06f)
                  : attack >= .65f ? 1 - ProcAnim.Smooth01((attack - .65f) / .15f) : 0;
        float hitover = attack >= .65f ? 1 : 0;                 // after the strike
        // A negative Death means the bat is not dying; otherwise the weight is fully on .35 into
        // the death timer.
        float death = i.Death < 0 ? 0 : ProcAnim.Smooth01(i.Death / .35f);

        // Glide: every so often the wings hold out and flap less,
        // but not while climbing.
        float grounded = ProcAnim.SmoothRange(.35f, .75f, Mathf.Sin(t * .7f)) * (1 - hitover)
                       * Mathf.Clamp01(1 - vel.y * .5f);

        // The flap rate is 4.5 when level, rises to 6.5 once climbing at 3.33 or more, and reaches
        // 7.5 after the strike. The lunge drags it toward 3, and full death stops it, freezing the
        // phase.
        float rate = Mathf.Lerp(Mathf.Lerp(4.5f, 6.5f, Mathf.Clamp01(vel.y * .3f)), 7.5f, hitover);
        rate = Mathf.Lerp(rate, 3f, lunge) * (1 - death);       // it swerves in to bite
        // The rate is in cycles per second, so multiplying by 2π accumulates radians for the sine
        // below.
        b.State[0] = fly + rate * dt * Mathf.PI * 2;
        float phase = Mathf.Sin(b.State[0]);
        float amp = Mathf.Lerp(52, 10, grounded) * (1 - hit);

        // The horizontal speed is floored at .5 so that hovering doesn't snap to ±90°. Falling
        // pitches the nose down; for example, vel.y=-1 with hspd=1 gives 45°, and the result is
        // clamped to -45..75.
        float pitch = Mathf.Clamp(Mathf.Atan2(-vel.y, Mathf.Max(hspd, .5f)) * Mathf.Rad2Deg, -45, 75);
        pitch = Mathf.Lerp(pitch * .6f, pitch, hit) - lunge * 35 + b.HitPitch.Value * .6f;
        float bank = Bank(b, .02f, 35) + b.HitRoll.Value * .6f;
        if (death > 0) {
            pitch = Mathf.Lerp(pitch, 40f + i.Death * 260f, death);
            // The seed picks the tumble direction, and the spin grows with the death timer.
            bank += i.Death * 520 * (b.Seed > 50 ? 1 : -1) * death;
        }

        Offset(b, root, new Vector3(0, -phase * .04f * (1 - hit) * (1 - death), 0));
        Rot(b, root, pitch, 0, bank);
        Rot(b, body, Mathf.Sin(t * 1.3f) * 3, 0, Mathf.Sin(t * .9f) * 3);

        // LookAngles' y feeds head pitch and its x feeds yaw; both are damped and faded out by
        // death.
        var lk = LookAngles(b[head], i.Target);
        float chatter = Mathf.Sin(t * 41) * 6 * lunge;
        Rot(b, head, Mathf.Clamp(lk.y, -40, 40) * .6f * (1 - death) - pitch * .25f + chatter,
                     Mathf.Clamp(lk.x, -50, 50) * .7f * (1 - death), chatter * .5f);

        for (int s = 0; s < 2; s++) {
            float side = s == 0 ? -1 : 1;
            int hum = s == 0 ? wingL : wingR;
            // Airborne downstroke: big, slow sweep, hand trails a little later.
            float sweep = amp * phase + Mathf.Lerp(8, 14, grounded);
            float fold = 6 + phase * 8 * (1 - grounded);
            // The hand runs .9 rad behind the shoulder's phase, so it trails the stroke.
            float sweep2 = amp * .6f * Mathf.Sin(b.State[0] - .9f);
            float dip = 4;
            sweep = Mathf.Lerp(sweep, 22 + Mathf.Sin(t * 38) * 4, lunge);
            fold = Mathf.Lerp(fold, -14, lunge);
            sweep2 = Mathf.Lerp(sweep2, -12, lunge);
            sweep = Mathf.Lerp(sweep, -8, hit);                 // folds its wings during the strike
            fold = Mathf.Lerp(fold, 68, hit);
            sweep2 = Mathf.Lerp(sweep2, -20, hit);
            dip = Mathf.Lerp(dip, 70, hit);
            // Spawn blends from a crumpled pose into whatever the earlier steps produced, so it
            // overrides lunge and hit while spawning.
            sweep = Mathf.Lerp(-75, sweep, spawn);              // spawn: crumpled, unfolding
            fold = Mathf.Lerp(20, fold, spawn);
            sweep = Mathf.Lerp(sweep, -55 + Mathf.Sin(t * 13 + s) * 20, death); // death flailing
            fold = Mathf.Lerp(fold, 35, death); dip = Mathf.Lerp(dip, 60, death);
            // side mirrors the yaw and roll so one set of angles drives both wings.
            Rot(b, hum, -fold * .2f, side * fold, side * sweep);   // upper arm
            Rot(b, hum + 1, 0, side * dip, side * sweep2);         // hand: lags, snaps forward at the bite
        }

        // The tail lifts up to 25° with horizontal speed, bobs with the flap and swings 20° during
        // the hit.
        Rot(b, tail, -15 - Mathf.Clamp(hspd * 2, 0, 25) + phase * 6 * (1 - hit) - hit * 20, 0, 0);
    }
}
}
