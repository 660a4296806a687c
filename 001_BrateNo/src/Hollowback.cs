/*
 * Defines a quadruped monster species: a holed bone shell over a fleshy body, a face on a stalk,
 * two tails and four three-bone legs. The constructor sets size and timing tuning, and Build
 * sculpts voxels onto a RigBuilder skeleton, storing bone indices in fields that Animate reads
 * later. AfterBake looks up the four hip bones by name and fills the legs array, so Animate needs
 * AfterBake to have run first. Each frame, Animate mixes gait, idle sway, attack and death blend
 * weights from MonsterInput into bone offsets, rotations and foot targets.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>Hollowback: quadruped with a hollow, holed bone shell, a stalked face and twin tails.</summary>
    public sealed class Hollowback : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by b.Bone. Later tail segments are addressed as tail0L + i and
        /// tail0R + i, which assumes Bone hands out consecutive indices.
        /// </summary>
        int root, body, stalk, face, tail0L, tail0R;
        const int TailSegments = 4;
        LegSpec[] legs;

        public Hollowback()
        {
            Radius = 0.9f; HalfHeight = 2f;
            AttackRange = 2.4f; AttackDuration = 1.2f; AttackCooldown = 2.6f; Lunge = 1.0f;
            DeathDuration = 1.8f; SinkDuration = 1.2f; SpawnDuration = 1.5f;
            BloodColor = new Color(0.12f, 0.08f, 0.07f);
        }

        protected override RigBuilder MakeBuilder() => new RigBuilder(0.1f);

        protected override void Build(RigBuilder b)
        {
            var cBone = Hex(0xD6D0BE); var cBone2 = Hex(0xB2A893); var cBone3 = Hex(0x8C836F);
            var cCarapace = Hex(0x2B1E1A); var cCarapace2 = Hex(0x1A1210);
            var cGold = Hex(0x3A2621); var cAcid = Hex(0xCFC7B0);
            var cGlow = b.Glow(Hex(0xFFA51E)); var cPupil = Hex(0x120C0B); var cWhite = Hex(0xD6CFB8);

            // A parent of -1 gives Root no parent; every other bone's position is relative to its
            // parent.
            root = b.Bone("Root", -1, Vector3.zero);
            body = b.Bone("Body", root, new Vector3(0f, 34f, 0f));
            stalk = b.Bone("Stalk", body, new Vector3(0f, -3f, 10f));
            face = b.Bone("Face", stalk, new Vector3(0f, -6f, 1f));

            tail0L = b.Bone("TailL0", body, new Vector3(-4f, 2f, -11f), new Vector3(-70, 25, 0));
            // Each later tail segment hangs 6 units back from the previous index. Its bend is
            // mirrored between sides: yaw -6 on the left, +6 on the right.
            for (int i = 1; i < TailSegments; i++) b.Bone($"TailL{i}", tail0L + i - 1, new Vector3(0f, 0f, -6f), new Vector3(-12, -6, 0));
            tail0R = b.Bone("TailR0", body, new Vector3(4f, 2f, -11f), new Vector3(-70, -25, 0));
            for (int i = 1; i < TailSegments; i++) b.Bone($"TailR{i}", tail0R + i - 1, new Vector3(0f, 0f, -6f), new Vector3(-12, 6, 0));

            // Each leg makes three consecutive bones: hip, knee 17 below it (hip + 1), and foot 19
            // below the knee (hip + 2). The leg drawing loop relies on this L, L + 1, L + 2
            // layout.
            int foreL = b.Bone("ForeL", body, new Vector3(-7f, -2f, 7f)); b.Bone("ForeKneeL", foreL, new Vector3(0, -17f, 0)); b.Bone("ForeFootL", foreL + 1, new Vector3(0, -19f, 0));
            int foreR = b.Bone("ForeR", body, new Vector3(7f, -2f, 7f)); b.Bone("ForeKneeR", foreR, new Vector3(0, -17f, 0)); b.Bone("ForeFootR", foreR + 1, new Vector3(0, -19f, 0));
            int hindL = b.Bone("HindL", body, new Vector3(-7f, -2f, -7f)); b.Bone("HindKneeL", hindL, new Vector3(0, -17f, 0)); b.Bone("HindFootL", hindL + 1, new Vector3(0, -19f, 0));
            int hindR = b.Bone("HindR", body, new Vector3(7f, -2f, -7f)); b.Bone("HindKneeR", hindR, new Vector3(0, -17f, 0)); b.Bone("HindFootR", hindR + 1, new Vector3(0, -19f, 0));

            // ---- Carapace and shell ----
            var g = b[body];
            // Oval shell with side ribs
            g.Ellipsoid(0f, 1f, 2f, 9f, 7f, 12f, cBone);
            g.Ellipsoid(0f, 0f, -6f, 8f, 6f, 8f, cBone);
            g.Ellipsoid(0f, 7.5f, 0f, 2.2f, 2f, 12.5f, cBone2);
            // Hollow gets the same centres and radii as the two shell ellipsoids above. EraseBox
            // then clears y from -8 to -2 across the whole width and length.
            VoxelArt.Hollow(g, 0f, 1f, 2f, 9f, 7f, 12f, 2.2f);
            VoxelArt.Hollow(g, 0f, 0f, -6f, 8f, 6f, 8f, 2.2f);
            g.EraseBox(-11, -8, -16, 11, -2, 16);
            // s is -1 or 1 and z is -7 or 7, giving four ribs. Each runs from z * 0.8 (±5.6) at y
            // = 2 down to ±7 at y = -2.
            for (int s = -1; s <= 1; s += 2) for (int z = -7; z <= 7; z += 14)
                    g.Line(new Vector3(s * 6.5f, 2f, z * 0.8f), new Vector3(s * 7, -2f, z), 1.4f, cBone2, -1f);

            // Fleshy body inside
            g.Ellipsoid(0f, -1f, -1f, 6.5f, 2.5f, 10f, cCarapace);

            // Holes through the shell, rims tinted
            var spokes = new Vector3[] {
                new Vector3(-4f, 7f, 6f), new Vector3(4f, 7f, 6f), new Vector3(0f, 8f, -1.5f),
                new Vector3(-4.5f, 6f, -7f), new Vector3(4.5f, 6f, -7f),
                new Vector3(-8.5f, 2f, 3f), new Vector3(8.5f, 2f, 3f),
                new Vector3(-7.5f, 1.5f, -8f), new Vector3(7.5f, 1.5f, -8f),
                new Vector3(0f, 3f, 13f)
            };
            for (int i = 0; i < spokes.Length; i++)
            {
                // The tint ellipsoid is 0.9 wider than the hole, so a tinted rim stays around each
                // opening after the erase.
                var h = spokes[i]; float r = 2.6f + VoxelArt.Hash(i, 3, 171) * 1.2f;
                VoxelArt.TintEllipsoid(g, h.x, h.y, h.z, r + 0.9f, r + 0.9f, r + 0.9f, cBone3);
                // Scans the integer bounding box of each hole. For example, the hole at (0, 8,
                // -1.5) with r = 3 scans x -3..3 and z -5..2. It erases only voxels inside the
                // sphere that are not flesh-coloured, so the body shows through.
                for (int x = Mathf.FloorToInt(h.x - r); x <= Mathf.CeilToInt(h.x + r); x++)
                    for (int y = Mathf.FloorToInt(h.y - r); y <= Mathf.CeilToInt(h.y + r); y++)
                        for (int z = Mathf.FloorToInt(h.z - r); z <= Mathf.CeilToInt(h.z + r); z++)
                        {
                            var p = new Vector3(x, y, z) - h;
                            if (p.sqrMagnitude <= r * r && g.Get(x, y, z) != g.Palette.Index(cCarapace)) g.Erase(x, y, z);
                        }
            }

            // The last numbers in each Drips and Grime call (171 to 176) are distinct seeds, so
            // each part gets its own pattern.
            VoxelArt.Drips(g, -10, 10, -14, 14, 2, -4, 2, 8, cGold, cCarapace2, 173, 0.22f);
            g.Grime(0.05f, 172);

            // ---- Body stalk ----
            g = b[stalk];
            g.Line(Vector3.zero, new Vector3(0, -6f, 1f), 0.9f, cCarapace, 0.7f);
            VoxelArt.Drips(g, -1, 1, -1, 1, -2, -6, 1, 3, cGold, cCarapace2, 174, 0.7f);

            // ---- Face ----
            g = b[face];
            g.Ellipsoid(0f, -2f, 0f, 3.2f, 2.8f, 2.8f, cCarapace);
            g.Ellipsoid(0f, -3f, 2f, 1.6f, 1.2f, 1.2f, cCarapace2);
            for (int s = -1; s <= 1; s += 2)
            {
                g.Line(new Vector3(s * 2, -4f, 0), new Vector3(s * 3, -7f, -0.5f), 1f, cCarapace, 0f);
                g.Set(s, -1, 2, s < 0 ? cGlow : cPupil);
            }
            g.Set(1, -1, 3, cPupil); g.Box(-1, -4, 3, 1, -4, 3, cPupil); g.Set(-1, -5, 3, cWhite); g.Set(1, -5, 3, cWhite);
            VoxelArt.Drips(g, -2, 2, -2, 2, 1, -6, 1, 2, cGold, cCarapace2, 175, 0.4f);
            g.Grime(0.08f, 176);

            // ---- Tails ----
            foreach (var t0 in new[] { tail0L, tail0R }) for (int i = 0; i < TailSegments; i++)
                {
                    g = b[t0 + i];
                    // The radius tapers linearly along the whole tail: segment i runs from Lerp at
                    // i/4 to Lerp at (i+1)/4. Segment 0 goes from 0.8 to 0.65 and segment 3 from
                    // 0.35 to 0.2, with no step at the joints. Colours alternate per segment.
                    g.Line(Vector3.zero, new Vector3(0f, 0f, -6f), Mathf.Lerp(0.8f, 0.2f, i / (float)TailSegments), i % 2 == 0 ? cCarapace : cGold, Mathf.Lerp(0.8f, 0.2f, (i + 1) / (float)TailSegments));
                }

            // ---- Legs ----
            foreach (var L in new[] { foreL, foreR, hindL, hindR })
            {
                g = b[L];
                g.Ellipsoid(0f, 0f, 0f, 2f, 2f, 2f, cCarapace);
                g.Line(Vector3.zero, new Vector3(0, -17f, 0), 1.1f, cCarapace, 0.8f);
                // The bone index L is the seed, so each leg's drips and grime differ.
                VoxelArt.Drips(g, -1, 1, -1, 1, -2, -6, 1, 4, cGold, cCarapace2, L, 0.5f);
                g.Grime(0.1f, L);

                g = b[L + 1];
                g.Ellipsoid(0f, 0f, 0f, 1.3f, 1.3f, 1.3f, cGold);
                g.Line(Vector3.zero, new Vector3(0, -19f, 0), 0.8f, cCarapace, 0.5f);
                g.Grime(0.1f, L + 1);

                g = b[L + 2];
                g.Box(-1, -1, -1, 1, 0, 1, cCarapace2);
                // Three claws at x = -1, 0 and 1, their directions fanned by ci * 0.4.
                for (int ci = -1; ci <= 1; ci++)
                    VoxelArt.Claw(g, new Vector3(ci, -0.5f, 1f), new Vector3(ci * 0.4f, -0.2f, 1.0f), 2.0f, 0.3f, cAcid);
            }
        }

        protected override void AfterBake()
        {
            var fLeg = Rig.Find("ForeL"); var rLeg = Rig.Find("ForeR"); var hLeg = Rig.Find("HindL"); var toLeg = Rig.Find("HindR");
            // legs[0] is ForeL, which the attack pose in Animate lifts. The third arguments are
            // 0.25, 0.75, 0 and 0.5, a quarter apart.
            legs = new LegSpec[] {
                Leg(fLeg, new Vector3(-10f, 0, 13f), 0.25f, -1f, 0f, true), Leg(rLeg, new Vector3(10f, 0, 13f), 0.75f, -1f, 0f, true),
                Leg(hLeg, new Vector3(-10f, 0, -12f), 0f, -1f, 0f, true), Leg(toLeg, new Vector3(10f, 0, -12f), 0.5f, -1f, 0f, true)
            };
        }

        public override void OnAttack(Enemy e)
        {
            // Comparing sqrMagnitude with 20 squared limits the shriek to within 20 units without
            // a square root.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 20f * 20f)
                Sfx.Play(SfxId.Shriek, 0.3f, Random.Range(0.7f, 0.8f), 0.05f);
        }

        public override void OnDeath(Enemy e) { Sfx.Play(SfxId.Shatter, 0.4f, 0.55f, 0.05f); }
        /// <summary>
        /// Pitched at 1.9 to 2.2, well above the attack shriek's 0.7 to 0.8.
        /// </summary>
        public override void Vocalize(Enemy e, float volume) { Sfx.Play(SfxId.Shriek, volume * 0.7f, Random.Range(1.9f, 2.2f), 0.05f); }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            // Adding b.Seed to the time keeps individuals' idle motion out of step.
            float dt = i.Dt, t = i.Time + b.Seed;

            float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            // For example, speed 2 gives 1.8 + 0.6 = 2.4. Below speed 0.67 the result is held at
            // 2, and from speed 4 upward it is capped at 3.
            float move = ProcAnim.SmoothRange(0.05f, 0.8f, speed); float gaitSpeed = Mathf.Clamp(1.8f + 0.3f * speed, 2f, 3f);
            AdvanceGait(b, gaitSpeed, dt);
            // 6.2831855 is 2π, so Phase is treated as cycles and converted to radians.
            float ph = b.Phase * 6.2831855f;
            float atk = i.Attack;
            // A negative Attack means no attack, so all weights are 0. atStrength ramps over 0 to
            // 0.55, atSlow over 0.55 to 0.67, and atSettle over 0.8 to 1. At atk = 0.6 the inputs
            // are 1.09, 0.42 and -1.
            float atStrength = atk >= 0 ? ProcAnim.Smooth01(atk / 0.55f) : 0;
            float atSlow = atk >= 0 ? ProcAnim.Smooth01((atk - 0.55f) / 0.12f) : 0;
            float atSettle = atk >= 0 ? ProcAnim.Smooth01((atk - 0.8f) / 0.2f) : 0;
            // spawnEase tilts the body pitch by up to -20 degrees early in the spawn. The death
            // weights overlap: deSink covers 0 to 0.9 and deTwist covers 0.5 to 1.2.
            float spawnEase = 1f - i.Spawn; float dt_ = i.Death;
            float deSink = dt_ >= 0 ? ProcAnim.Smooth01(dt_ / 0.9f) : 0f;
            float deTwist = dt_ >= 0 ? ProcAnim.Smooth01((dt_ - 0.5f) / 0.7f) : 0f;

            // Body: gait bob, attack slump, death slump.
            float bob = Mathf.Sin(ph) * move;
            // Death lowers the body by up to 1.6 + 1.2 = 2.8. The attack lift of 0.15 is cancelled
            // as atSlow reaches 1.
            Offset(b, body, new Vector3(bob * 0.12f, Mathf.Sin(ph * 2f) * 0.05f * move - deSink * 1.6f - deTwist * 1.2f + atStrength * (1f - atSlow) * 0.15f, 0));
            // The death roll takes its direction from the sign of DeathDir.x.
            Rot(b, body, Mathf.Sin(t * 0.6f) * 2f + b.HitPitch.Value * 0.15f - atStrength * (1f - atSettle) * 8f + deTwist * 15f - spawnEase * 20f, bob * 4f,
                bob * 5f + Mathf.Sin(t * 0.45f) * 2f + Bank(b, 0.01f, 8f) + b.HitRoll.Value * 0.15f + deTwist * 20f * (b.DeathDir.x >= 0 ? 1f : -1f));

            // Stalk follows the shell's turn; face looks.
            float sx = b.S0.Step(-b.LocalVelocity.z * 8 - b.Accel * 3 + Mathf.Sin(t * 1.3f) * 6, 0.9f, 0.25f, dt);
            float sy = b.S1.Step(b.TurnRate * 0.05f + Mathf.Sin(t * 0.9f) * 8, 0.8f, 0.25f, dt);
            Rot(b, stalk, sx + atStrength * 20f, 0, sy);
            var look = LookAngles(b[face], i.Target);
            // Face pitch subtracts half of the stalk pitch sx. The clamped look yaw fades out as
            // deSink rises.
            Rot(b, face, Mathf.Clamp(look.y, -40f, 40f) * 0.4f - sx * 0.5f, Mathf.Clamp(look.x, -70f, 70f) * 0.8f * (1f - deSink), Mathf.Sin(t * 0.7f) * 10f);

            // Tail segments sway, lagging down the chain.
            for (int c = 0; c < TailSegments; c++)
            {
                // Each segment lags 0.9 radians behind the one before, so the sway travels down
                // the tail. The right tail adds phase offsets of 1.7 and 1.0 so the two tails do
                // not mirror.
                float lagC = c * 0.9f;
                RotBind(b, tail0L + c, Mathf.Sin(t * 1.1f - lagC) * 6, Mathf.Sin(t * 0.8f - lagC) * 8, 0);
                RotBind(b, tail0R + c, Mathf.Sin(t * 1.0f - lagC + 1.7f) * 6, Mathf.Sin(t * 0.85f - lagC + 1.0f) * 8, 0);
            }

            StepLegs(b, legs, 0.72f, gaitSpeed, 0.45f, move, 1.1f, 0f);

            // Attack: left foreleg rises, then sweeps down.
            if (atStrength > 0.001f && dt_ < 0)
            {
                var lg = legs[0];
                Vector3 cur = lg.Neutral + Vector3.up * lg.Sole;
                Vector3 up = new Vector3(-0.6f, 3.2f, 1.6f);
                Vector3 dn = new Vector3(-0.1f, lg.Sole, 2.4f);
                Reach(b, lg, Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(cur, up, atStrength), dn, atSlow), cur, atSettle), null);
            }

            // Death: legs give out.
            if (dt_ >= 0)
                for (int L = 0; L < legs.Length; L++)
                {
                    var lg = legs[L];
                    var nx = lg.Neutral;
                    Reach(b, lg, new Vector3(nx.x * (1 + deSink * 0.6f), lg.Sole + deSink * 0.4f, nx.z * (1 + deSink * 0.3f)), null);
                }
        }
    }
}
