using UnityEngine;

namespace BrateNo;

/// <summary>
/// Wailer — a shrieking spirit in a worn sheet: a trailing tattered tail, dark
/// eye sockets in a pale mask, reaching arms, and a jaw that stretches wide on
/// the scream. The signature gesture is reaching toward the player as it closes in.
/// </summary>
public sealed class Wailer : MonsterSpecies
{
    // bone indices
    int root, body, head, jaw, tail0, armL, armR;   // tail0 is the first of TailSegments
    /// <summary>
    /// Tail bones are created consecutively from tail0, and the code indexes them as tail0 + s.
    /// </summary>
    const int TailSegments = 4;

    public Wailer()
    {
        Radius = 0.45f; HalfHeight = 0.7f;
        AttackRange = 1.4f; AttackDuration = 0.7f; AttackCooldown = 1.6f;
        Lunge = 1.7f;
        DeathDuration = 1.2f;
        SpawnDuration = 0.9f;
        // A pale grey rather than red.
        BloodColor = new Color(0.55f, 0.60f, 0.62f);
    }

    // A tapering sheet wants finer blocks so its hem has somewhere to go.
    protected override RigBuilder MakeBuilder() => new(0.06f);
    // The eye light is turned up.
    protected override float GlowStrength => 1.8f;

    /// <summary>
    /// Bone offsets are in voxels; each forearm is created right after its arm, so arm + 1 is that
    /// forearm.
    /// </summary>
    protected override void Build(RigBuilder b)
    {
        var cloth   = Hex(0xB8B8B0);   // sheet
        var clothDk = Hex(0x8A8A82);   // folds and shading
        var shadow  = Hex(0x5A5A54);   // hem
        var mask    = Hex(0xD6D2C4);   // face, jaw
        var maskDk  = Hex(0xA8A496);   // face shading
        var eye     = Hex(0x030304);   // nothing behind the holes
        var mouth   = Hex(0x040202);   // throat
        var bone    = Hex(0x9A958A);   // teeth, arms
        var tatter  = Hex(0x302B27);   // fingers
        var glow    = b.Glow(Hex(0x7FC4E8));

        root     = b.Bone("Root", -1, Vector3.zero);
        body     = b.Bone("Body", root, new Vector3(0, 16, 0));
        head     = b.Bone("Head", body, new Vector3(0, 3, 1));
        jaw      = b.Bone("Jaw", head, new Vector3(0, -1, 3));
        tail0    = b.Bone("Tail0", body, new Vector3(0, -4, -1));
        for (int i = 1; i < TailSegments; i++)
            b.Bone("Tail" + i, tail0 + i - 1, new Vector3(0, -4, -1));
        armL     = b.Bone("ArmL", body, new Vector3(-4, 0, 3));
        b.Bone("ForeL", armL, new Vector3(0, -4, 0));
        armR     = b.Bone("ArmR", body, new Vector3(4, 0, 3));
        b.Bone("ForeR", armR, new Vector3(0, -4, 0));

        var G = b[body];
        // The gown.
        G.Ellipsoid(0, 0, 0, 4.2f, 4.5f, 3.6f, cloth);
        G.Ellipsoid(0, 5, 1, 4.2f, 5, 4, cloth);
        // Carved under the mask's edge, so the shoulders have a neck behind them.
        G.EraseBox(-2, 1, 4, 2, 8, 7);
        G.EraseBox(-3, 2, 5, 3, 7, 7);
        // A shaded sill under the hollow.
        G.Box(-3, 1, 4, 3, 1, 4, clothDk);
        // Vertical fold lines down the sheet.
        for (int x = -3; x <= 3; x += 3) G.Tint(x, -5, -4, x, 7, 5, clothDk);
        // The bottom band reads as deeper shade.
        G.Tint(-4, -5, -4, 4, -3, 4, shadow);
        G.Grime(0.08f, 21);

        // The mask: a pale face.
        G = b[head];
        G.Ellipsoid(0, 2, 1.5f, 2.7f, 3.6f, 2.5f, mask);
        // Shade the lower face.
        G.Tint(-3, -2, -2, 3, 0, 4, maskDk);
        // Dark sockets, with one voxel of spirit light in each.
        for (int s = -1; s <= 1; s += 2)
        {
            G.Box(s, 2, 3, s * 2, 4, 3, eye);
            G.Set(s * 2, 1, 3, eye);                 // cheek under each socket
            G.Set(s, 3, 3, glow);                    // pinpoint of light in the hole
        }
        G.Set(0, 1, 3, eye);
        // Cut the mouth opening where the jaw hangs.
        G.EraseBox(-1, -2, 2, 1, 0, 5);
        G.Grime(0.06f, 22);

        // The jaw: a long pale slab around a dark throat, with two teeth.
        G = b[jaw];
        G.Box(-2, -10, -2, 2, 0, 1, mask);
        G.Box(-1, -9, -1, 1, 0, 1, mouth);
        G.Tint(-2, -10, -2, 2, -8, 1, maskDk);
        G.Set(-1, 0, 1, bone);
        G.Set(1, 0, 1, bone);
        G.Grime(0.05f, 23);

        // Telescoping tail segments swept behind.
        for (int s = 0; s < TailSegments; s++)
        {
            G = b[tail0 + s];
            // Widths step 3, 3, 2, 2 for four segments, because the integer division rounds down.
            int half = 3 - s * 3 / TailSegments;
            if (s < TailSegments - 1)
            {
                G.Box(-half, -4, -2, half, 0, Mathf.Max(0, 2 - s), cloth);
                G.Tint(-half, -4, -2, -half, 0, 2, clothDk);   // keep shading on the left
                G.Tint(half, -4, -2, half, 0, 2, clothDk);     // ...and on the right
            }
            else
            {
                // Tatters at the hem: columns of varying length.
                for (int x = -half; x <= half; x++)
                    for (int y = -1; y <= 0; y++)
                    {
                        // Hem tatters are two to six voxels long, from a fixed hash so the model
                        // looks the same on every build.
                        int len = 2 + (int)(H(x, y, 9) * 5f);
                        G.Box(x, -len, y, x, 0, y, H(x, y, 4) > 0.5f ? cloth : clothDk);
                    }
            }
            G.Grime(0.08f, 24 + s);
        }

        // Reaching arms: shoulder, then a long forearm thrust forward.
        foreach (int a in new[] { armL, armR })
        {
            G = b[a];
            G.Box(-1, -1, -1, 1, 0, 1, clothDk);          // shoulder cap
            G.Line(Vector3.zero, new Vector3(0, -4, 0), 0f, bone);
            G = b[a + 1];
            G.Line(Vector3.zero, new Vector3(0, -4, 0), 0f, bone);
            for (int d = -1; d <= 1; d++)                 // three long fingers per hand
                G.Line(new Vector3(0, -4, 0),
                       new Vector3(d, -8, 1), 0f, tatter);
        }
    }

    // Shriek on attack, only when the player is close enough to hear it.
    public override void OnAttack(Enemy e)
    {
        // The squared distance is compared with 14 squared to avoid a square root.
        if (Player.Instance != null &&
            (e.Position - Player.Instance.Position).sqrMagnitude < 14f * 14f)
            Sfx.Play(SfxId.Shriek, 0.30f, Random.Range(1.15f, 1.45f), 0.08f);
    }

    // A higher, louder shriek on death.
    public override void OnDeath(Enemy e) =>
        Sfx.Play(SfxId.Shriek, 0.35f, Random.Range(1.5f, 1.8f), 0.10f);

    // Occasional plaintive call; pitch varies so they don't sound identical.
    public override void Vocalize(Enemy e, float volume) =>
        Sfx.Play(SfxId.Shriek, volume * 0.8f, Random.Range(1.05f, 1.3f), 0.06f);

    public override void Animate(MonsterBody b, ref MonsterInput i)
    {
        float t = i.Time + b.Seed;
        float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
        // Attack and death are negative while not active.
        var atk = i.Attack >= 0 ? ProcAnim.Bump(i.Attack) : 0f;
        float dying = i.Death >= 0 ? ProcAnim.Smooth01(i.Death / 0.5f) : 0f;
        // Shudders hardest as it starts to die, easing off over 0.9 s.
        float fade = i.Death >= 0 ? Mathf.Clamp01(1f - i.Death / 0.9f) : 0f;
        // Spawn is taken as running 0 to 1, so eerie is full at the start and gone once formed.
        float eerie = 1 - i.Spawn;                  // arms raised and jaw open while it forms
        // reach rises from 0 at nine units to 1 at three units.
        var reach = ProcAnim.SmoothRange(9f, 3f, i.Distance); // arms out as you come close

        // Hovering: a slow drift, barely grounded. The float is the species,
        // so it does not stop while it forms.
        float drift = (Mathf.Sin(t * 1.6f) * 0.12f +
                       Mathf.Sin(t * 0.7f) * 0.06f) * (1f - dying);
        Offset(b, root, new Vector3(Mathf.Sin(t * 0.9f) * 0.05f, drift, 0));

        // Lurching lean into motion and lunge; pitches forward when it dies.
        float lean = Mathf.Clamp(speed * 3.2f, 0f, 22f) + atk * 30f + b.HitPitch.Value * 0.7f;
        // At full death the lean goes to 70 degrees whatever the motion was.
        lean = Mathf.Lerp(lean, 70f, dying);
        // A slow wobble of the whole body, banking into turns.
        Rot(b, root, ProcAnim.Wobble(t * 0.5f, 2f) * 4f, 0f, ProcAnim.Wobble(t * 0.4f, 5f) * 5f + Bank(b));
        Rot(b, body, lean, 0f, b.HitRoll.Value * 0.6f + Mathf.Sin(t * 47f) * 6f * fade);

        // Head turns to face it while reaching (angles are in the body's frame).
        var look = LookAngles(b[head], i.Target);
        // The mask shakes in the scream, and the jaw works with it.
        var shake = Mathf.Sin(t * 33f) * (reach * 3f + atk * 5f + fade * 9f);
        // The strongest cause wins rather than adding up, which keeps the jaw stretch bounded.
        var scream = Mathf.Max(reach * 0.7f + atk, Mathf.Max(fade, eerie));
        Rot(b, head,
            Mathf.Clamp(look.y, -35f, 35f) * 0.7f * (1f - dying) - lean * 0.5f + shake * 0.5f,
            Mathf.Clamp(look.x, -60f, 60f) * 0.8f * (1f - dying),
            ProcAnim.Wobble(t * 0.6f, 3f) * 18f + shake);
        Rot(b, jaw, -4f + shake * 0.4f, 0f, 0f);
        // The jaw stretches open with the scream, breathing slightly at rest.
        float open = 1f + Mathf.Sin(t * 1.2f) * 0.06f + scream * 0.90f;
        // The jaw narrows as it lengthens, so a full scream scales it to 0.85 wide and about 1.9
        // tall.
        b[jaw].localScale = new Vector3(1f - scream * 0.15f, open, 1f);
        // Lowering by one voxel per unit of scream keeps the stretched jaw clear of the mask.
        Offset(b, jaw, new Vector3(0, -scream * Rig.VoxelSize, 0));

        // The tail trails far behind while the gown sags as it dies.
        float trail = Mathf.Clamp(speed * 5f, 0f, 28f);
        for (int s = 0; s < TailSegments; s++)
        {
            float w = s * 0.85f;
            // Each segment lags the one above by 0.85 radians and swings wider, so a wave runs
            // down the tail.
            float sway = Mathf.Sin(t * 2.6f - w) * (8f + s * 4f);
            float flap = Mathf.Sin(t * 1.9f - w * 0.9f) * (5f + s * 4f);
            // The sway dies down and the segments curl once it dies.
            Rot(b, tail0 + s, -trail / TailSegments * (s + 1) * 0.5f + sway * (1 - dying * 0.7f) - dying * 10f,
                flap, flap * 0.4f);
        }

        // Arms: reaching forward as the player comes close, drooping otherwise.
        for (int a = -1; a <= 1; a += 2)
        {
            int bone = a < 0 ? armL : armR;
            float twitch = Mathf.Sin(t * 1.7f + a) * 10f;
            // Hanging and twitching, then straight out toward the player.
            float wave = Mathf.Max(atk, reach * 0.4f);
            // With wave at 1 the arm points straight forward at -95 degrees, and while forming it
            // lifts a further 60.
            Rot(b, bone, Mathf.Lerp(-lean + 15f + twitch, -95f, wave) + eerie * -60f, 0, a * (12f + wave * -6f + dying * 30f));
            Rot(b, bone + 1,
                -Mathf.Lerp(20f + Mathf.Abs(Mathf.Sin(t * 2.3f + a)) * 25f, 5f, wave) - dying * 50f,
                0, 0);
        }
    }
}
