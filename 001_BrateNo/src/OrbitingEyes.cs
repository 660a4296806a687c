namespace BrateNo;

using System;
using UnityEngine;

// The Orbiting Eyes. One big eye set in a fleshy globe, with four smaller eyes,
// each on a slender stalk on a slowly turning ring, that swivel toward its target.
public sealed class OrbitingEyes : MonsterSpecies
{
    int root, body, eye, ring;
    /// <summary>
    /// Each claw's tip bone is made right after it, so its index is claw[k] + 1.
    /// </summary>
    readonly int[] stalk = new int[4], pod = new int[4], claw = new int[4];

    public OrbitingEyes()
    {
        Radius = 0.7f; HalfHeight = 1f;
        AttackRange = 1.4f; AttackDuration = 0.9f; AttackCooldown = 2.2f; Lunge = 1.2f;
        DeathDuration = 1.3f; SinkDuration = 0.9f; SpawnDuration = 1.1f;
        BloodColor = new Color(0.2f, 0.4f, 0.4f);
    }

    protected override RigBuilder MakeBuilder() => new RigBuilder(0.065f);
    protected override float GlowStrength => 2.6f;

    protected override void Build(RigBuilder b)
    {
        var body = Hex(0x2A1A1E);
        var bodyDark = Hex(0x170E11);
        var bodyShade = Hex(0x40282C);
        var flesh = Hex(0x4A1E26);
        var bone = Hex(0xD6D0BE);
        var boneShade = Hex(0xACA28E);
        var slit = Hex(0x060A0A);
        var pupil = b.Glow(Hex(0x4FD6C8));
        var cornea = b.Glow(Hex(0x1E8A86));
        var podPupil = b.Glow(Hex(0xFFA21E));
        var gullet = b.Glow(Hex(0xC8540C));

        root = b.Bone("Root", -1, Vector3.zero, default);
        // The field is set through this because a local colour named body hides it for the rest of
        // Build.
        this.body = b.Bone("Body", root, new Vector3(0, 22, 0), default);
        eye = b.Bone("Eye", this.body, new Vector3(0, 0, 4), default);
        ring = b.Bone("Ring", this.body, new Vector3(0, 0, -1f), default);

        // Four slender eyestalks off the ring, in the plane of the face, an eye pod on each.
        var ang = new[] { 135f, 45f, 225f, 315f };
        for (int k = 0; k < 4; k++)
        {
            float a = ang[k] * Mathf.Deg2Rad;
            var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
            stalk[k] = b.Bone("Stalk" + k, ring, dir * 5f, default);
            // Pod sits where the stalk's bead line ends, 4.5 along dir and 1.5 forward, matching s
            // below.
            pod[k] = b.Bone("Pod" + k, stalk[k], dir * 4.5f + new Vector3(0, 0, 1.5f), default);
        }

        // Four claws under the body, the middle pair further forward, each with a tip segment.
        for (int k = 0; k < 4; k++)
        {
            // Gives x positions -3.3, -1.1, 1.1 and 3.3 across the four claws.
            float sx = (k - 1.5f) * 2.2f;
            claw[k] = b.Bone("Claw" + k, this.body, new Vector3(sx, -5, k == 1 || k == 2 ? 2 : 1), default);
            b.Bone("ClawTip" + k, claw[k], new Vector3(0, -3, 0), default);
        }

        // --- Body: a mottled globe with two creases over the top, a brow,
        // a socket cut in front for the eye, and drips. ---
        var v = b[this.body];
        v.Ellipsoid(0, 0, 0, 5.6f, 5.4f, 5f, body);
        for (int k = 0; k < 16; k++)
        {
            float a = VoxelArt.Hash(k, 1, 291) * MathF.PI * 2f;
            float e = (VoxelArt.Hash(k, 2, 291) - .5f) * 2.4f;
            var pos = new Vector3(Mathf.Cos(a) * Mathf.Cos(e) * 5f, Mathf.Sin(e) * 4.6f, Mathf.Sin(a) * Mathf.Cos(e) * 4.6f - 0.5f);
            v.Ellipsoid(pos.x, pos.y, pos.z, 1.6f, 1.5f, 1.5f, VoxelArt.Hash(k, 3, 291) > 0.5f ? bodyShade : flesh);
        }
        // Two creases running up over the top.
        for (int side = -1; side <= 1; side += 2)
        {
            v.Line(new Vector3(side * 2.5f, 4f, 0), new Vector3(side * 3.5f, 7.5f, -1f), 0.9f, bone, 0.6f);
            v.Line(new Vector3(side * 3.5f, 7.5f, -1f), new Vector3(side * 2.5f, 9f, -3f), 0.6f, boneShade, 0);
        }
        v.Ellipsoid(0, 0, 3.5f, 4.6f, 4f, 1.6f, bone);        // brow
        // Cut after the brow so the socket clears brow voxels too.
        v.EraseBox(-4, -3, 4, 4, 3, 6);        // socket for the eye
        VoxelArt.Drips(v, -5, 5, -4, 4, -2, -6, 1, 3, bodyDark, flesh, 292, 0.45f);
        v.Grime(0.1f, 293);

        // --- One big eye: a glowing iris with a darker rim, a slit pupil and a fleck of light. ---
        v = b[eye];
        for (int x = -4; x <= 4; x++)
            for (int y = -4; y <= 4; y++)
            {
                // Ellipse with half-axes 3.8 by 3.3. Past 0.6 is the cornea rim; under 0.5 gets a
                // second raised layer.
                float r = (x / 3.8f) * (x / 3.8f) + (y / 3.3f) * (y / 3.3f);
                if (r > 1f) continue;
                v.Set(x, y, 0, r > 0.6f ? cornea : pupil); // rim / iris
                if (r < 0.5f) v.Set(x, y, 1, pupil);       // raised centre of the iris
            }
        v.Box(0, -2, 1, 0, 2, 2, slit);             // slit pupil
        v.Set(1, 2, 2, Hex(0xBFF6EE));              // a fleck of light above
        for (int k = 0; k < 4; k++)
        {
            // --- Eyestalk: a chain of beads along a thin core. ---
            v = b[stalk[k]];
            var aa = ang[k] * Mathf.Deg2Rad;
            var s = new Vector3(Mathf.Cos(aa), Mathf.Sin(aa), 0) * 4.5f + new Vector3(0, 0, 1.5f);
            for (int i = 0; i <= 3; i++)
                v.Ellipsoid(s.x * i / 3f, s.y * i / 3f, s.z * i / 3f, 1.1f, 1.1f, 1.1f, i % 2 == 0 ? body : flesh);
            v.Line(Vector3.zero, s, 0.6f, bodyDark, -1f);

            // --- Pod: a small eye with a glowing iris and a slit pupil. ---
            v = b[pod[k]];
            v.Ellipsoid(0, 0, 0, 2.6f, 2.6f, 2.4f, flesh);
            VoxelArt.TintEllipsoid(v, 0, 0, -1, 2.6f, 2.6f, 1.6f, body);
            for (int x = -2; x <= 2; x++)
                for (int y = -2; y <= 2; y++)
                {
                    // 4.5 as the squared radius keeps corners like (2,2), at 8 / 4.5, outside the
                    // disc.
                    float r = (x * x + y * y) / 4.5f;
                    if (r > 1f) continue;
                    v.Set(x, y, 2, r > 0.55f ? gullet : podPupil);
                    // Clears the layer in front of the iris so the flesh ellipsoid does not cover
                    // it.
                    v.Erase(x, y, 3);
                }
            v.Box(0, -1, 2, 0, 1, 2, slit); // the small slit pupil
            var o2 = new Vector3(Mathf.Cos(aa), Mathf.Sin(aa), 0);
            v.Line(o2 * 2, o2 * 4 + new Vector3(0, 0, 1), 0.6f, bone, 0.3f); // a slender last inch of stalk
            v.Line(o2 * 4 + new Vector3(0, 0, 1), o2 * 4 + new Vector3(0, -1.5f, 2.5f), 0.3f, boneShade, 0);
            v.Grime(0.08f, 294 + k);

            // --- Claw: two segments, the tip hooked forward. ---
            v = b[claw[k]];
            v.Line(Vector3.zero, new Vector3(0, -3, 0), 0.6f, boneShade, 0.5f);
            v = b[claw[k] + 1];
            v.Line(Vector3.zero, new Vector3(0, -2, 1), 0.5f, bone, 0.3f);
            v.Line(new Vector3(0, -2, 1), new Vector3(0, -2, 2.5f), 0.3f, bone, 0);
        }
    }

    public override void OnAttack(Enemy e)
    {
        var p = Player.Instance;
        // 400 is 20 squared, so the zap only plays within 20 units of the player.
        if (p != null && (e.Position - p.Position).sqrMagnitude < 400f)
            Sfx.Play(SfxId.Zap, 0.3f, 1.2f, 0.06f);
    }

    public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Squelch, 0.35f, 1.1f, 0.08f);

    public override void Vocalize(Enemy e, float volume)
        => Sfx.Play(SfxId.Squelch, volume * 0.7f, UnityEngine.Random.Range(1.3f, 1.6f), 0.06f);

    public override void Animate(MonsterBody b, ref MonsterInput i)
    {
        float t = i.Time + b.Seed;
        float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;

        float atk = i.Attack;
        // focus peaks mid-way through Attack's first 0.8 and falls back to zero.
        float focus = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01(atk / 0.8f)) : 0f;

        // Spawn: the body starts higher and settles.
        float spawn = 1f - i.Spawn;
        float d = i.Death;
        float dr = d >= 0f ? ProcAnim.Smooth01(d / 0.6f) : 0f;

        // ---- Body: bobs, pitches with speed, banks into turns and drops as it dies. ----
        Offset(b, body, new Vector3(Mathf.Sin(t * 0.8f) * 0.05f,
                                    Mathf.Sin(t * 1.5f) * 0.1f * (1f - dr) - dr * 1.05f + spawn * 0.5f, 0));
        float pitch = Mathf.Clamp(speed * 4f, 0f, 20f) + b.HitPitch.Value * 0.5f + dr * 40f;
        Rot(b, body, pitch, 0,
            Mathf.Sin(t * 0.6f) * 6f + Bank(b, 0.01f, 15f) + b.HitRoll.Value * 0.5f + dr * 30f);

        // The big eye tracks its target until it dies.
        var look = LookAngles(b[eye], i.Target + Vector3.up * 0.6f);
        // Tracking stops outright once Death goes non-negative.
        float track = d >= 0f ? 0f : 1f;
        // Subtracting the body pitch keeps the eye on target while the body tips forward.
        Rot(b, eye, (Mathf.Clamp(look.y, -25, 25) - pitch) * track * 0.8f, Mathf.Clamp(look.x, -30, 30) * track, 0);
        // The modulo keeps the angle in 0 to 360. Scaling by 1 - focus pulls the ring toward zero
        // while the eye fixes.
        Rot(b, ring, 0, 0, (t * 18f % 360f) * (1f - focus)); // the ring turns slowly, swinging back while the eye fixes

        for (int k = 0; k < 4; k++)
        {
            // Stalks: each sways on its own phase and swings aside, alternating, as the eye fixes.
            float parity = k % 2 == 0 ? -1f : 1f;
            float idle = Mathf.Sin(t * 2f + k * 1.6f) * 8f;
            Rot(b, stalk[k], idle + dr * 30f, parity * focus * 25f + Mathf.Sin(t * 1.3f + k) * 6f,
                                    Mathf.Sin(t * 0.9f + k * 2f) * 8f);
            var dir = LookAngles(b[pod[k]], i.Target + Vector3.up * 0.5f);
            Rot(b, pod[k], Mathf.Clamp(dir.y, -40, 40) * 0.6f * track, Mathf.Clamp(dir.x, -50, 50) * 0.7f * track, 0);

            // Claws: a restless pawing, splayed outward; the tips curl as it dies.
            Rot(b, claw[k], Mathf.Sin(t * 3f + k * 1.3f) * 15f + 10f, 0, (k - 1.5f) * 8f);
            Rot(b, claw[k] + 1, -20f - Mathf.Sin(t * 3f + k) * 15f - dr * 40f, 0, 0);
        }
    }
}
