using System.Linq;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Belfry Fiend — a corrupted cathedral bell given claws, wings, a biting headspike and a
    /// segmented whip of a tail. 4 legs, 25 bones. Heavy dark-stone body, gold glyphs and glowing
    /// eyes. The wings, head and tail carry the secondary motion; the descent window (attack)
    /// spreads the wings wide and swings the headspike down at the player.
    /// </summary>
    public sealed class BelfryFiend : MonsterSpecies
    {
        int root, pelvis, chest, head, jaw, wingL, wingR, tail0; LegSpec[] limbs;
        const int TailSegments = 4;

        public BelfryFiend()
        {
            Radius = 0.7f; HalfHeight = 0.8f; AttackRange = 1.4f; AttackDuration = 0.8f;
            AttackCooldown = 2f; Lunge = 1.8f; DeathDuration = 1.3f; SinkDuration = 0.9f; SpawnDuration = 1.0f;
            BloodColor = new Color(0.16f, 0.13f, 0.12f);
        }

        protected override RigBuilder MakeBuilder() => new RigBuilder(0.065f);

        protected override void Build(RigBuilder b)
        {
            // 13 colours.
            Color slate = Hex(0x1E1A19), slate2 = Hex(0x110E0E), cast = Hex(0x2E2724);
            Color mot = Hex(0x3E3430), gold = Hex(0xD6D0BE), goldD = Hex(0xA99F8A);
            Color wing = Hex(0x2A1E19), wingDk = Hex(0x1C1411), wingMid = Hex(0x3A2A22), eye = Hex(0x0A0808);
            Color ivory = Hex(0xDDD3B8), tongue = Hex(0x1C0505);
            Color eyeEm = b.Glow(Hex(0xFFB020));

            // --- skeleton (25 bones) ---
            root = b.Bone("Root", -1, Vector3.zero);
            pelvis = b.Bone("Pelvis", root, new Vector3(0, 12, -4));
            chest = b.Bone("Chest", pelvis, new Vector3(0, 4, 5));
            head = b.Bone("Head", chest, new Vector3(0, 3, 7));
            jaw = b.Bone("Jaw", head, new Vector3(0, -1, 2));
            wingL = b.Bone("WingL", chest, new Vector3(-4, 5, -2));
            b.Bone("WingHandL", wingL, new Vector3(-10, 8, -2));
            wingR = b.Bone("WingR", chest, new Vector3(4, 5, -2));
            b.Bone("WingHandR", wingR, new Vector3(10, 8, -2));
            tail0 = b.Bone("Tail0", pelvis, new Vector3(0, 0, -5), new Vector3(-35, 0, 0));
            // Each tail bone takes the previous one as parent via tail0 + i - 1, so this relies on
            // Bone returning consecutive indices for bones created back to back. Any bone inserted
            // inside this loop would break the chain.
            for (int i = 1; i < TailSegments; i++) b.Bone("Tail" + i, tail0 + i - 1, new Vector3(0, 0, -5), new Vector3(i == 1 ? -10 : 12, 10, 0));
            // The foot's parent is hipL + 1, the knee just created. This depends on the same
            // consecutive-index rule, and so do the wb + 1 wing hands and the hip + 1 and hip + 2
            // grids used below.
            int hipL = b.Bone("HipL", pelvis, new Vector3(-4, -1, 0)); b.Bone("KneeL", hipL, new Vector3(0, -6, 0)); b.Bone("FootL", hipL + 1, new Vector3(0, -6, 0));
            int hipR = b.Bone("HipR", pelvis, new Vector3(4, -1, 0)); b.Bone("KneeR", hipR, new Vector3(0, -6, 0)); b.Bone("FootR", hipR + 1, new Vector3(0, -6, 0));
            int shL = b.Bone("ShoulderL", chest, new Vector3(-5, -1, 3)); b.Bone("ElbowL", shL, new Vector3(0, -7, 0)); b.Bone("HandL", shL + 1, new Vector3(0, -7, 0));
            int shR = b.Bone("ShoulderR", chest, new Vector3(5, -1, 3)); b.Bone("ElbowR", shR, new Vector3(0, -7, 0)); b.Bone("HandR", shR + 1, new Vector3(0, -7, 0));

            // --- pelvis: a small stone block with a ridge of gold vertebrae along the top ---
            VoxelGrid vp = b[pelvis];
            vp.Ellipsoid(0, 0, 0, 4.4f, 4f, 5f, slate);
            for (int z = -4; z <= 3; z += 2)
                for (int y = +5; y >= -1; y--)
                    if (vp.Has(0, y, z)) { vp.Set(0, y, z, goldD); vp.Set(0, y + 1, z, gold); break; }
            VoxelArt.Mottle(vp, cast, 2.5f, 0.6f, 211);
            vp.Grime(0.15f, 211);

            // --- chest: a fused mass — great iron belly with gold vertebrae and short rib stubs ---
            VoxelGrid vc = b[chest];
            vc.Ellipsoid(0, 1, 1, 5.5f, 5f, 6f, slate);                 // rounded belly behind / side
            vc.Ellipsoid(0, 3.5f, -1, 6f, 3f, 4f, slate);
            for (int x = -3; x <= 2; x += 2)                            // short curved rib stubs
            {
                VoxelArt.Arc(vc, new Vector3(0, x, 1), Vector3.forward, Vector3.right, 5.6f, 5.2f, -80, -15, 0.4f, gold);
                VoxelArt.Arc(vc, new Vector3(0, x, 1), Vector3.forward, Vector3.right, 5.6f, 5.2f, 15, 80, 0.4f, gold);
            }
            vc.Box(0, -3, 6, 0, 2, 6, goldD);                           // sternum plate
            for (int y = -4; y <= 3; y += 2)                            // gold vertebrae down the back (top at +z)
                for (int z = 8; z >= 0; z--)
                    if (vc.Has(0, z, y)) { vc.Set(0, z + 1, y, gold); vc.Set(0, z + 2, y, goldD); break; }
            VoxelArt.Mottle(vc, cast, 2.5f, 0.62f, 212); VoxelArt.Mottle(vc, mot, 2f, 0.8f, 213);
            vc.Grime(0.15f, 212);

            // --- head: an elongated bone box ending in a forward biting jaw, with glowing eyes ---
            VoxelGrid vh = b[head];
            vh.Ellipsoid(0, 1, 0, 3f, 2.8f, 3f, gold);                 // big cranium
            vh.Line(new Vector3(0, 0.5f, 1), new Vector3(0, -0.5f, 8), 2f, gold, 1.2f); // long muzzle
            vh.Line(new Vector3(0, 2, 0), new Vector3(0, 1.5f, 6), 1.1f, goldD, 0.6f);  // brow ridge
            for (int sx = -1; sx <= 1; sx += 2)                         // glowing yellow eyes up high on each side of the cranium
            {
                vh.Box(sx, 1, 3, sx * 2, 2, 3, eye);                    // shallow socket (on each side)
                vh.Set(sx * 2, 1, 3, eyeEm);                            // the glow
                vh.Line(new Vector3(sx * 2, 3, -1), new Vector3(sx * 3.5f, 5, -5), 1, goldD, 0.6f); // swept horn
                vh.Line(new Vector3(sx * 3.5f, 5, -5), new Vector3(sx * 3, 5.5f, -8), 0.6f, gold, 0);
                for (int y = 3; y <= 7; y += 2) vh.Set(sx, -2, y, ivory);  // cheek plate
            }
            vh.Box(-1, 0, 8, 1, 0, 8, eye);                              // small nostril pits at the muzzle tip
            vh.EraseBox(-1, -2, 2, 1, -1, 9);                            // the mouth opening below the jaw
            vh.Grime(0.06f, 214);

            // --- jaw: a lower plate that drops open, with a tongue and upper teeth ---
            VoxelGrid vj = b[jaw];
            vj.Line(new Vector3(0, -1, 0), new Vector3(0, -1.2f, 6), 1.3f, goldD, 0.8f);
            vj.Box(-1, 0, 1, 1, 0, 5, tongue);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int y = 2; y <= 6; y += 2) vj.Set(sx, 1, y, ivory);    // upper teeth

            // --- wings: taller bat-triangle sheets with a separate hand segment ---
            for (int side = 0; side < 2; side++)
            {
                float sx = side == 0 ? -1 : 1;
                int wb = side == 0 ? wingL : wingR;
                Vector3 tip = new Vector3(sx * 10f, 8f, -2f);
                VoxelGrid vu = b[wb];
                VoxelArt.Triangle(vu, new Vector3(0, -1, -1), tip, new Vector3(sx * 1f, -9, -2), wing);
                VoxelArt.Triangle(vu, tip, new Vector3(sx * 13f, -5, -5), new Vector3(sx * 1f, -9, -2), wingDk);
                vu.Line(Vector3.zero, tip, 1.1f, gold, 0.8f);   // centre spar
                vu.Ellipsoid(0, 0, 0, 1.6f, 1.6f, 1.6f, cast);   // shoulder block over the bone joint (flaps with the spar)
                VoxelGrid vl = b[wb + 1];
                Vector3[] pts = { new Vector3(sx * 6f, 5, -1), new Vector3(sx * 10f, -1, -2), new Vector3(sx * 8f, -9, -3), new Vector3(sx * 3f, -13, -3) };
                for (int k = 0; k + 1 < pts.Length; k++)
                {
                    VoxelArt.Triangle(vl, Vector3.zero, pts[k], pts[k + 1], k % 2 == 0 ? wing : wingMid);
                    // wing membrane: knock out a few clustered holes so the wings read as cracked and decayed
                    Vector3 mid = Vector3.Lerp(pts[k], pts[k + 1], 0.5f) * 0.88f; float rh = 1.6f + VoxelArt.Hash(k, side, 215) * 1.2f;
                    // The ±4 cube bounds the sphere test, so any part of the radius beyond 4 is
                    // not erased.
                    for (int dx = -4; dx <= 4; dx++)
                        for (int dy = -4; dy <= 4; dy++)
                            for (int dz = -4; dz <= 4; dz++)
                                if (dx * dx + dy * dy + dz * dz <= rh * rh)
                                    vl.Erase(Mathf.RoundToInt(mid.x) + dx, Mathf.RoundToInt(mid.y) + dy, Mathf.RoundToInt(mid.z) + dz);
                }
                for (int k = 0; k < pts.Length; k++) vl.Line(Vector3.zero, pts[k], k == 0 ? .8f : .5f, k == 0 ? gold : goldD, 0.3f);
                vl.Ellipsoid(0, 0, 0, 1.3f, 1.3f, 1.3f, gold);               // wrist cap
                vl.Line(Vector3.zero, new Vector3(sx * 1.5f, 3, 1), 0.5f, gold);
            }

            // --- tail: 4 segments lashing sideways ---
            for (int i = 0; i < TailSegments; i++)
            {
                VoxelGrid vt = b[tail0 + i];
                // The radius tapers linearly from 1.4 to 0.3 along the tail, so each segment's end
                // matches the next segment's start. For example, segment 0 runs 1.4 to 1.125 and
                // segment 3 runs 0.575 to 0.3.
                float r0 = Mathf.Lerp(1.4f, 0.3f, i / (float)TailSegments), r1 = Mathf.Lerp(1.4f, 0.3f, (i + 1f) / TailSegments);
                vt.Line(Vector3.zero, new Vector3(0, 0, -5), r0, i % 2 == 0 ? slate : cast, r1);
                vt.Set(0, Mathf.CeilToInt(r0), -2, goldD);
                if (i == TailSegments - 1) vt.Line(new Vector3(0, 0, -5), new Vector3(0, 0, -7), 0.6f, gold); // barbed tip
            }

            // --- legs: thick pillars with iron-shod claws (front pair a touch longer/heavier) ---
            int[] hips = { hipL, hipR, shL, shR };
            foreach (int hip in hips)
            {
                // Front legs are identified by their shoulder index. They are longer (7) but
                // thinner than the hind legs (6).
                bool front = hip == shL || hip == shR;
                VoxelGrid vu = b[hip]; vu.Line(Vector3.zero, new Vector3(0, front ? -7 : -6, 0), front ? 1.8f : 2.4f, slate, front ? 1.4f : 1.6f);
                if (!front) vu.Ellipsoid(0, -2, 0.5f, 2.6f, 3, 3, slate); // thigh bulge (hind)
                VoxelArt.Mottle(vu, cast, 2.5f, 0.6f, hip + 220);
                vu.Grime(0.15f, hip);
                VoxelGrid vs = b[hip + 1]; vs.Line(Vector3.zero, new Vector3(0, front ? -7 : -6, 0), front ? 1.3f : 1.4f, slate, 1);
                vs.Ellipsoid(0, 0, 0, 1.5f, 1.5f, 1.5f, cast);             // joint knob over the knee pivot (0,0,0)
                vs.Grime(0.15f, hip + 1);
                VoxelGrid vf = b[hip + 2]; vf.Box(-1, -1, -1, 1, 0, 2, slate2);   // paw pad, then three claws
                for (int dx = -1; dx <= 1; dx++) VoxelArt.Claw(vf, new Vector3(dx * 1.2f, 0, 2), new Vector3(dx * .3f, -0.2f, 1), front ? 3.2f : 2.6f, 0.55f, gold);
                if (!front) vf.Line(new Vector3(0, 0, -1), new Vector3(0, -1, -3), .4f, gold, 0); // hind dew-claw
            }
        }

        protected override void AfterBake()
        {
            // Indices are looked up by name after baking, not taken from the locals in Build.
            int hipL = Rig.Find("HipL"), hipR = Rig.Find("HipR"), shL = Rig.Find("ShoulderL"), shR = Rig.Find("ShoulderR");
            // The order here matters: Animate treats indices 1 and 3 as the front paws. The phases
            // 0, 0.25, 0.5 and 0.75 stagger the four feet a quarter cycle apart.
            limbs = new[] {
                Leg(hipL, new Vector3(-5.5f, 0, -3), 0, 1, 0, true),
                Leg(shL, new Vector3(-6.5f, 0, 11), 0.25f, -1, 0, true),
                Leg(hipR, new Vector3(5.5f, 0, -3), 0.5f, 1, 0, true),
                Leg(shR, new Vector3(6.5f, 0, 11), 0.75f, -1, 0, true),
            };
        }

        public override void OnAttack(Enemy e)
        {
            // Squared distances are compared to avoid a square root. The attack is silent when
            // there is no player or the player is 18 units away or more.
            if (Player.Instance == null || (e.Position - Player.Instance.Position).sqrMagnitude >= 18f * 18f) return;
            Sfx.Play(SfxId.Whoosh, 0.40f, 0.6f, 0.05f);   // wings snapping out
            Sfx.Play(SfxId.Shriek, 0.25f, 0.9f, 0.08f);   // muffled screech in the descent
        }
        public override void OnDeath(Enemy e)  { Sfx.Play(SfxId.Thud, 0.50f, 0.7f, 0.08f); }
        public override void Vocalize(Enemy e, float volume) { Sfx.Play(SfxId.Shriek, volume * 0.8f, Random.Range(0.75f, 0.9f), 0.06f); }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt, t = i.Time + b.Seed;
            // While dying, the pose comes only from Die; gait, wings and tail are not updated.
            if (i.Death >= 0f) { Die(b, i.Death, t); return; }
            float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float mv = ProcAnim.SmoothRange(0.05f, 1f, speed);
            // The result is never below 0.8, so standing still still steps at 0.8. The maximum of
            // 1.5 is reached at a speed of about 5.33.
            float rate = Mathf.Clamp(0.7f + 0.15f * speed, 0.8f, 1.5f);
            AdvanceGait(b, rate, dt);
            float ph = b.Phase * Mathf.PI * 2f;
            // Swing covers the first 0.7 of the attack value, and bite runs from 0.4 to 0.9. The
            // two overlap, so the chest and jaw lunge while the wings are still spread. A negative
            // attack value zeroes both.
            float ratk = i.Attack, swing = ratk >= 0f ? ProcAnim.Bump(Mathf.Clamp01(ratk / .7f)) : 0f, bite = ratk >= 0f ? ProcAnim.Bump(Mathf.Clamp01((ratk - .4f) / .5f)) : 0f;
            // This is the complement of the spawn input. Where it is above zero, the chest is
            // pitched down, the wings are spread, and the front paws are posed.
            float spawn = 1f - i.Spawn;

            Offset(b, pelvis, new Vector3(Mathf.Sin(ph) * mv * .03f, -Mathf.Abs(Mathf.Cos(ph)) * .03f * mv + swing * .08f, 0));
            Rot(b, pelvis, 10f - swing * 15f + b.HitPitch.Value * .3f, Mathf.Sin(ph) * 5f * mv, Bank(b, .010f, 12f));
            float cp = 14f + Mathf.Sin(t * 1.6f) * 2f - swing * 25f + bite * 25f + b.HitPitch.Value * .5f - spawn * 30f;
            Rot(b, chest, cp, -Mathf.Sin(ph) * 6f * mv, Mathf.Sin(ph) * 4f * mv + b.HitRoll.Value * .4f);

            Vector2 look = LookAngles(b[head], i.Target + Vector3.up * .4f);
            Vector3 tw = Twitch(b, 0, dt, t, 20f, 25, .5f, 2.0f);            // the head twitches on its own
            // Subtracting 0.6 of the chest pitch keeps the head roughly level while the chest
            // rears and dives. The clamps limit the turn to -35..30 pitch and ±60 yaw.
            Rot(b, head, Mathf.Clamp(look.y, -35, 30) - cp * .6f + tw.x * .3f, Mathf.Clamp(look.x, -60, 60) + tw.y * .4f, tw.z * .4f);
            float range = ProcAnim.SmoothRange(10f, 3f, i.Distance);          // jaw gapes a bit at close range; the attack swing drives it wide
            Rot(b, jaw, 10f + range * 15f + swing * 25f + Mathf.Sin(t * 4f) * 2f, 0, 0);

            float flap = Mathf.Sin(t * 9f) * 18f * mv;   // ambient flap while moving
            float outL = 10f + Mathf.Sin(t * 1.2f) * 4f + flap + swing * 25f - bite * 20f + spawn * 30f;
            float upL = 20f * (1f - swing) - swing * 10f + mv * 10f;
            for (int k = 0; k < 2; k++)
            {
                float sg = k == 0 ? -1f : 1f;
                int wb = k == 0 ? wingL : wingR;
                // The sign flips per side so both wings mirror each other's yaw and roll.
                Rot(b, wb, -upL * 0.3f, sg * upL, sg * outL);
                Rot(b, wb + 1, 0, sg * (upL * 0.6f - swing * 10f), sg * (Mathf.Sin(t * 9f - .8f) * 12f * mv - swing * 10f)); // wing hand
            }
            for (int k = 0; k < TailSegments; k++)
            {
                float lag = k * 0.7f;
                // Each segment lags 0.7 radians behind its parent, and the side swing grows 3
                // degrees per segment. This sends a wave down the tail even when the body is
                // still.
                RotBind(b, tail0 + k, Mathf.Sin(t * 1.5f - lag) * 4f, Mathf.Sin(t * 1.1f - lag + ph * .3f) * (6f + k * 3f), 0); // always alive
            }
            StepLegs(b, limbs, 0.62f, rate, 0.14f, mv, 0.45f, 0f);
            if (swing > 0.01f || spawn > 0.01f)
            {
                // Only k = 1 and k = 3 are visited, which are ShoulderL and ShoulderR in the limb
                // order set in AfterBake.
                for (int k = 1; k <= 3; k += 2)           // front paws
                {
                    LegSpec L = limbs[k]; float sg = k == 1 ? -1f : 1f;
                    Vector3 back = new Vector3(sg * .5f, 1.3f, 0.8f), forward = new Vector3(sg * .25f, L.Sole, 1.1f);
                    Vector3 follow = Vector3.Lerp(back, forward, bite);
                    Vector3 neutral = L.Neutral + Vector3.up * L.Sole;
                    // The paws blend from the gait pose toward the strike pose by whichever is
                    // larger, the attack swing or the spawn weight. This lets the same pose also
                    // cover the spawn rise.
                    Reach(b, in L, Vector3.Lerp(neutral, follow, Mathf.Max(swing, spawn)));
                }
            }
        }

        void Die(MonsterBody b, float d, float t)
        {
            // t1 completes over the first 0.4 of the death value. t2 starts at 0.2 and completes
            // at 0.8, so the slump comes before the roll and both finish inside DeathDuration.
            float t1 = ProcAnim.Smooth01(d / .4f), t2 = ProcAnim.Smooth01((d - .2f) / .6f);
            Offset(b, pelvis, new Vector3(0, -.35f * t1, 0));
            // The body topples toward the side given by the sign of DeathDir.x, with zero counting
            // as positive, up to 70 degrees.
            Rot(b, root, 0, 0, (b.DeathDir.x >= 0 ? 1 : -1) * t2 * 70);
            Rot(b, chest, 20f + t2 * 15f, 0, 0);
            Rot(b, head, 30f * t1, 0, 15f * t2); Rot(b, jaw, 30f * t1, 0, 0);
            for (int k = 0; k < 2; k++) { float sg = k == 0 ? -1 : 1; int wb = k == 0 ? wingL : wingR; Rot(b, wb, 0, sg * (20f + t1 * 40f), sg * (10f - t2 * 45f)); Rot(b, wb + 1, 0, sg * 50f * t1, 0); } // wings spread then fold flat
            // Feet splay outward by 30% of their neutral x and lift by 0.25 as the body rolls.
            for (int k = 0; k < limbs.Length; k++) { var L = limbs[k]; Reach(b, in L, L.Neutral + new Vector3(L.Neutral.x * .3f * t1, L.Sole + 0.25f * t2, 0)); }
        }
    }
}
