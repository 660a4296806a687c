/*
 * Defines one monster species: the constructor sets its size and timing stats, Build lays out a
 * bone hierarchy through the RigBuilder and paints a voxel grid for each bone, and AfterBake looks
 * up bones in the baked Rig by name to make specs for two walking legs and two reaching arms. Each
 * frame Animate reads MonsterInput and the body's gait and hit state, then turns those into bone
 * rotations and offsets, steps the legs and drives the arms toward support or brace targets.
 * Animate relies on the bone indices Build stores in fields and on the specs AfterBake creates.
 * The remaining overrides play sounds on attack, death and vocalising.
 */
using UnityEngine;

namespace BrateNo
{
    // The big one. A hulking brute with a cage of bone bars grown out of its chest and a
    // parasite riding up on its back. Walks on two legs and follows with two long arms
    // that brace it when it strikes.
    public sealed class Cagebearer : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by b.Bone in Build; Animate passes them to Rot, Offset and the
        /// b[...] indexer, so they must stay in step with the built rig.
        /// </summary>
        int root, pelvis, chest, skull;
        int cageL, cageR, parasite;
        /// <summary>
        /// Index 0 is the left hip and index 1 the right; the death branch of Animate picks them by
        /// that order.
        /// </summary>
        LegSpec[] legs;
        LegSpec armL, armR;

        public Cagebearer()
        {
            Radius = 0.85f; HalfHeight = 1.1f;
            AttackRange = 1.6f; AttackDuration = 1.1f; AttackCooldown = 2.4f; Lunge = 1.1f;
            DeathDuration = 1.6f; SinkDuration = 1.0f; SpawnDuration = 1.2f;
            BloodColor = new Color(0.25f, 0.08f, 0.10f);
        }

        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.07f); }

        protected override void Build(RigBuilder b)
        {
            Color meat = Hex(0x4E4148), meatDark = Hex(0x33292F), meatLit = Hex(0x6C5C64);
            Color wet = Hex(0x3E2C34), shadow = Hex(0x120C0E);
            Color bone = Hex(0xD6D0BE), boneDark = Hex(0xAEA592), horn = Hex(0xC9BFA6), nail = Hex(0xD6D0BE);
            Color chitin = Hex(0x0C0A0C), hood = Hex(0x221C22);
            Color lit = b.Glow(Hex(0xFFA21A));
            Color dead = Hex(0x0A0808);

            // ---------------- skeleton ----------------
            root = b.Bone("Root", -1, Vector3.zero);
            pelvis = b.Bone("Pelvis", root, new Vector3(0f, 11f, -1f));
            chest = b.Bone("Chest", pelvis, new Vector3(0f, 3.0f, 0f));
            skull = b.Bone("Skull", chest, new Vector3(0f, 17f, 3f));
            cageL = b.Bone("CageL", chest, new Vector3(-7f, 9f, 1f));
            cageR = b.Bone("CageR", chest, new Vector3(7f, 9f, 1f));
            parasite = b.Bone("Parasite", chest, new Vector3(0f, 8f, 1f));
            int shL = b.Bone("ShoulderL", chest, new Vector3(-10f, 14f, -1f));
            b.Bone("ElbowL", shL, new Vector3(0f, -11f, 0f));
            // shL + 1 is only ElbowL because each Bone call here returns the next consecutive
            // index; the arm and leg loops below rely on the same layout through sh + 1, sh + 2,
            // hip + 1 and hip + 2, so putting another bone between these calls would shift every
            // one of them.
            b.Bone("HandL", shL + 1, new Vector3(0f, -10f, 0f));
            int shR = b.Bone("ShoulderR", chest, new Vector3(10f, 14f, -1f));
            b.Bone("ElbowR", shR, new Vector3(0f, -11f, 0f));
            b.Bone("HandR", shR + 1, new Vector3(0f, -10f, 0f));
            int hiL = b.Bone("HipL", pelvis, new Vector3(-5f, -1f, 0f));
            b.Bone("KneeL", hiL, new Vector3(0f, -5f, 0f));
            b.Bone("FootL", hiL + 1, new Vector3(0f, -5f, 0f));
            int hiR = b.Bone("HipR", pelvis, new Vector3(5f, -1f, 0f));
            b.Bone("KneeR", hiR, new Vector3(0f, -5f, 0f));
            b.Bone("FootR", hiR + 1, new Vector3(0f, -5f, 0f));

            // ---------------- body ----------------
            VoxelGrid g = b[pelvis];
            g.Ellipsoid(0f, 0f, -1f, 7f, 4f, 5.5f, meat);
            VoxelArt.Drips(g, -6, 6, -5, 4, 0, -5, 1, 3, meatDark, wet, 141, 0.6f);
            g.Grime(0.12f, 141);

            g = b[chest];
            g.Ellipsoid(0f, 8f, -2f, 9.5f, 9.5f, 7.5f, meat);                    // main bulk
            g.Ellipsoid(0f, 13f, -5f, 8f, 5f, 5f, meat);                          // bunched shoulders
            g.Ellipsoid(0f, 9f, 3f, 7.4f, 8.2f, 6f, shadow);                      // belly shadow (before the keel punches through)
            // These erases come after the shadow ellipsoid, so they cut back through it; the keel
            // ellipsoid drawn next then refills part of the cleared region.
            g.EraseBox(-8, -1, 5, 8, 18, 12);                                    // between the pecs - keeps the keel straight
            g.EraseBox(-7, 0, 2, 7, 17, 4);                                      // and the belly down the middle
            // the keel: a sternum flap down the middle
            g.Ellipsoid(0f, 9f, -1f, 6f, 7f, 2f, shadow);
            // The loop variable goes in as the third coordinate, so each pass (x = -8, -6, -4, -2)
            // walks the column whose first coordinate is 0 from y = 18 downward. It recolours the
            // first filled voxel it finds and the one above it, then breaks, which leaves at most
            // two voxels recoloured per column.
            for (int x = -8; x <= -2; x += 2)
            {
                for (int y = 18; y >= 8; y--)
                {
                    if (g.Has(0, y, x))
                    {
                        g.Set(0, y, x, boneDark);
                        g.Set(0, y + 1, x, boneDark);
                        break;
                    }
                }
            }
            VoxelArt.Mottle(g, meatLit, 4f, 0.66f, 142);
            VoxelArt.Mottle(g, wet, 3f, 0.70f, 143);
            VoxelArt.Drips(g, -9, 9, -9, 2, 4, -2, 1, 4, meatDark, wet, 144, 0.55f);
            g.Grime(0.12f, 142);

            // The cage is part of the skeleton. Big bent bars, sharpened over the back.
            for (int side = 0; side < 2; side++)
            {
                // s mirrors every x term: -1 builds the left cage bone and +1 the right, from the
                // same code.
                float s = side == 0 ? -1f : 1f;
                g = b[side == 0 ? cageL : cageR];
                // arc centre sits on the outer edge, the back of the arc is over the body's side
                Vector3 o = new Vector3(-s * 7f, 0f, -1f);
                // long rear and front verticals
                foreach (float deg in new[] { 18f, 45f, 72f })
                {
                    float a = deg * Mathf.Deg2Rad;
                    // The direction turns from forward toward side s. At 18 degrees it is
                    // (s*0.309, 0, 0.951), and at 72 degrees (s*0.951, 0, 0.309); only the 45
                    // degree bar gets the darker colour.
                    Vector3 dir = new Vector3(s * Mathf.Sin(a), 0f, Mathf.Cos(a));
                    VoxelArt.Arc(g, o, dir, Vector3.up, 8f, 8.5f, -80, 80, 0.55f, deg == 45f ? boneDark : bone);
                }
                // top and bottom hoops
                VoxelArt.Arc(g, o + new Vector3(s * 0.8f, 0f, 0f), Vector3.forward, Vector3.up, 8.2f, 8.5f, -80, 80, 0.65f, bone);
                foreach (float h in new[] { -4.5f, 0f, 4.5f })
                {
                    // The hoop radius follows an ellipse cross-section in height: h = 0 gives 8.2,
                    // and h = ±4.5 gives 8.2 * sqrt(1 - 0.2615) ≈ 7.05, so the outer hoops sit
                    // inside the middle one.
                    float rr = 8.2f * Mathf.Sqrt(1f - (h / 8.8f) * (h / 8.8f));
                    VoxelArt.Arc(g, o + new Vector3(0f, h, 0f), new Vector3(s, 0f, 0f), Vector3.forward, rr, rr, 0, 90, 0.5f, bone);
                }
                // a crossbar braces it through the middle
                VoxelArt.Arc(g, o + new Vector3(0f, 7.5f, -0.5f), new Vector3(s, 0f, 0f), Vector3.forward, 4f, 4f, 0, 90, 0.7f, boneDark);
                // side gives seeds 145 and 146, so the two cage bones get different grime.
                g.Grime(0.06f, 145 + side);
            }

            // The parasite perches like a spider in the notch at the base of the spine:
            // a swollen body with seven legs under a dark hood.
            g = b[parasite];
            g.Ellipsoid(0f, 0f, 0f, 2.6f, 3.2f, 2.4f, chitin);
            g.Ellipsoid(0f, 2.5f, 1f, 2f, 1.8f, 1.8f, hood);    // the hood
            for (int i = 0; i < 7; i++)
            {                  // seven legs fanned around the body
                // Angles step by 2π/7. Each leg starts on an ellipse with radii 2 and 2.5 and ends
                // at 1.9 times that point, pushed one unit further back in z.
                float a = i / 7f * Mathf.PI * 2f;
                Vector3 punch = new Vector3(Mathf.Cos(a) * 2f, Mathf.Sin(a) * 2.5f, -0.5f);
                g.Line(punch, punch * 1.9f + new Vector3(0f, 0f, -1f), 0.5f, chitin);
            }
            g.Set(-1, 3, 3, lit);
            g.Set(1, 3, 3, lit);
            g.Line(new Vector3(-2f, -1f, 1f), new Vector3(-3f, -3f, 3f), 0.4f, hood);
            g.Line(new Vector3(2f, -1f, 1f), new Vector3(3f, -3f, 3f), 0.4f, hood);

            // ---------------- head ----------------
            g = b[skull];
            g.Ellipsoid(0f, 1.5f, 0f, 2.6f, 2.6f, 2.6f, bone);
            g.Box(-2, -1, 1, 2, 0, 2, boneDark);                                  // the fang shelf
            for (int s = -1; s <= 1; s += 2)
            {                                         // glowing eyes in dark sockets
                // For s = -1 the box spans x -1 to -2, and for s = 1 it spans 1 to 2. The Set that
                // follows overwrites the inner voxel, so the lit eye has to be painted after the
                // dark socket.
                g.Box(s, 1, 2, s * 2, 2, 2, dead);
                g.Set(s, 1, 2, lit);
            }
            g.Set(0, 0, 3, dead);
            for (int x = -1; x <= 1; x++)
            {                                      // teeth
                // x & 1 is 1 for both -1 and 1 in two's complement, so the row reads dead, bone,
                // dead.
                g.Set(x, -1, 3, (x & 1) == 0 ? bone : dead);
            }
            g.Grime(0.06f, 147);

            // ---------------- arms ----------------
            for (int s = -1; s <= 1; s += 2)
            {
                // sh, sh + 1 and sh + 2 address the shoulder, elbow and hand bones that Build
                // created one after another.
                int sh = s < 0 ? shL : shR;
                g = b[sh];                                          // Shoulder
                g.Ellipsoid(0f, -1f, 0f, 3.8f, 3.6f, 3.6f, meat);
                g.Line(Vector3.zero, new Vector3(0f, -11f, 0f), 3.2f, meat, 2.6f);
                // s of -1 and 1 give seeds 147 and 149 here and 151 and 153 in the Mottle below,
                // so the two arms differ.
                VoxelArt.Mottle(g, meatLit, 3f, 0.65f, 148 + s);
                VoxelArt.Drips(g, -3, 3, -3, 3, -6, -12, 1, 2, meatDark, wet, 150 + s, 0.4f);
                g.Grime(0.12f, 148 + s);
                g = b[sh + 1];                                      // Forearm
                g.Line(Vector3.zero, new Vector3(0f, -10f, 0f), 2.8f, meat, 2.4f);
                g.Ellipsoid(0f, -5f, 0.5f, 3.1f, 3.5f, 3f, meat);
                VoxelArt.Mottle(g, wet, 3f, 0.65f, 152 + s);
                g.Grime(0.12f, 152 + s);
                g = b[sh + 2];                                      // Hand: a fan of four claws and a thumb
                g.Ellipsoid(0f, -2f, 0.5f, 3.2f, 2.6f, 2.8f, meatDark);
                for (int d = -1; d <= 2; d++)
                {
                    // d = -1..2 gives dx = -2.4, -0.8, 0.8 and 2.4; rounding places the nails at x
                    // = -2, -1, 1 and 2, skipping 0.
                    float dx = (d - 0.5f) * 1.6f;
                    g.Line(new Vector3(dx, -3f, 2f), new Vector3(dx, -4.5f, 3.2f), 0.9f, horn, -1f);
                    g.Set(Mathf.RoundToInt(dx), -5, 4, nail);
                }
                // The x terms are negated by s, so on the left hand (s = -1) the thumb goes toward
                // +x, across from the claw fan's outer edge.
                g.Line(new Vector3(s * -2.5f, -2f, 1.5f), new Vector3(s * -3.2f, -4f, 3f), 0.7f, horn, -1f);
            }

            // ---------------- legs ----------------
            for (int s = -1; s <= 1; s += 2)
            {
                int hip = s < 0 ? hiL : hiR;
                g = b[hip];                                         // Thigh
                g.Line(Vector3.zero, new Vector3(0f, -5f, 0f), 3.0f, meat, 2.6f);
                g.Grime(0.12f, 154 + s);
                g = b[hip + 1];                                     // Shin
                g.Line(Vector3.zero, new Vector3(0f, -5f, 0f), 2.5f, meat, 2.2f);
                g.Grime(0.12f, 156 + s);
                g = b[hip + 2];
                // Foot pad with three claws out front
                g.Box(-2, -1, -2, 2, 0, 3, meatDark);
                for (int x = -2; x <= 2; x += 2)
                {
                    // Three claws sit at x = -2, 0 and 2 on the front edge of the pad at z = 3.
                    VoxelArt.Claw(g, new Vector3(x, 0f, 3f), new Vector3(0f, -0.2f, 1f), 2.0f, 0.5f, nail);
                }
            }
        }

        protected override void AfterBake()
        {
            // The name strings must match the names given to b.Bone in Build. The hips take 0 and
            // 0.5 as their third argument, and each arm takes the value of the opposite-side leg.
            legs = new[]
            {
                Leg(Rig.Find("HipL"), new Vector3(-5.5f, 0f, 0f), 0.00f, 1f, 0f, true),
                Leg(Rig.Find("HipR"), new Vector3(5.5f, 0f, 0f), 0.50f, 1f, 0f, true),
            };
            // The arms don't swing; they reach. Planted ahead at shoulder height, dug in when braced.
            armL = Leg(Rig.Find("ShoulderL"), new Vector3(-12f, 0f, 5f), 0.5f, -1f, 0f, false);
            armR = Leg(Rig.Find("ShoulderR"), new Vector3(12f, 0f, 5f), 0.0f, -1f, 0f, false);
        }

        public override void OnAttack(Enemy e)
        {
            if (Player.Instance == null) return;
            // The squared distance is compared against 18f * 18 = 324, which avoids a square root;
            // the sounds play only within 18 units of the player.
            if ((e.Position - Player.Instance.Position).sqrMagnitude < 18f * 18)
            {
                Sfx.Play(SfxId.Clang, 0.3f, 0.6f, 0.05f);
                Sfx.Play(SfxId.Shriek, 0.25f, 1.5f, 0.08f);
            }
        }

        public override void OnDeath(Enemy e)
        {
            Sfx.Play(SfxId.Growl, 0.45f, 0.55f, 0.05f);
        }

        public override void Vocalize(Enemy e, float volume)
        {
            // The second argument is 1.3 times the given volume. The third is drawn fresh from
            // 0.55 to 0.7 on each call, so repeated growls vary.
            Sfx.Play(SfxId.Growl, volume * 1.3f, Random.Range(0.55f, 0.7f), 0.05f);
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            // Adding the per-body Seed offsets every sine-driven idle cycle below, so several of
            // these monsters don't move in lockstep.
            float t = i.Time + b.Seed;
            float horiz = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float moving = ProcAnim.SmoothRange(0.05f, 0.8f, horiz);
            // At rest 0.8 clamps up to 0.9; horiz = 1 gives 1.0, and anything from 3 upward
            // saturates at 1.4.
            float gaitF = Mathf.Clamp(0.8f + 0.2f * horiz, 0.9f, 1.4f);
            float atk = i.Attack;
            // A negative Attack means no attack is running. Dividing by 0.85 and clamping makes
            // every atk from 0.85 on feed 1 into Bump.
            float atkBrace = atk >= 0f ? ProcAnim.Bump(Mathf.Clamp01(atk / 0.85f)) : 0f;    // arms snap up and out
            float intro = 1f - i.Spawn;
            float dyingT = i.Death >= 0f ? ProcAnim.Smooth01(i.Death / 1.1f) : 0f;
            // While dying, walking stops and the brace switches to a death value that rises over
            // the first 0.4 of Death and holds at 0.7.
            if (i.Death >= 0f) { moving = 0f; atkBrace = ProcAnim.Smooth01(i.Death / 0.4f) * 0.7f; }
            // The gait must advance before b.Phase is read on the next line, or the pose would lag
            // a frame behind the step.
            MonsterSpecies.AdvanceGait(b, gaitF, dt);
            float ph = b.Phase * Mathf.PI * 2f;
            float sway = Mathf.Sin(ph) * moving;
            // Pelvis bob uses |cos| so it dips twice per cycle; at dyingT = 1 the pelvis has also
            // sunk by 0.7.
            Offset(b, pelvis, new Vector3(sway * 0.05f, -Mathf.Abs(Mathf.Cos(ph)) * 0.05f * moving - dyingT * 0.7f, 0f));
            // The root pitches up to 80 degrees as it dies, with the sign taken from DeathDir.z.
            Rot(b, root, dyingT * 80f * (b.DeathDir.z > 0 ? 1f : -1f), 0f, 0f);
            Rot(b, pelvis, 6f * moving + b.HitPitch.Value * 0.3f, sway * 6f, -sway * 3f + Bank(b, 0.01f, 8f));
            // Chest: leans into the effort. Under brace the body posts up on the arms.
            float heave = Mathf.Sin(t * 1.3f) * 2f;
            // Chest pitch sums a base of 14, a heave of ±2, -22 at full brace, a hit term and -25
            // at the start of spawn.
            Rot(b, chest, 14f + heave - atkBrace * 22f + b.HitPitch.Value * 0.4f - intro * 25f, -sway * 7f,
                sway * 5f + b.HitRoll.Value * 0.4f);
            Vector2 head = LookAngles(b[skull], i.Target + Vector3.up * 0.6f);
            Rot(b, skull, Mathf.Clamp(head.y, -25f, 25f) * 0.5f - 6f, Mathf.Clamp(head.x, -40f, 40f) * 0.6f, Mathf.Sin(t * 0.7f) * 6f);
            // Cage sways against the body, and jars when it gets excited about something
            float excited = Mathf.Sin(t * 23f) * 1.5f * Mathf.Max(0f, Mathf.Sin(t * 0.9f));
            // The two cage bones take opposite yaw signs, so they swing open symmetrically; at
            // full brace that is 75 degrees each.
            Rot(b, cageL, 0f, -(atkBrace * 75f + excited), 0f);
            Rot(b, cageR, 0f, atkBrace * 75f + excited, 0f);
            // The side-to-side sway fades to zero as the brace reaches 1, while the offset adds
            // lift and 0.75 forward.
            float sq = Mathf.Sin(t * 1.1f) * 0.12f * (1f - atkBrace);
            Offset(b, parasite, new Vector3(sq, Mathf.Sin(t * 2.3f) * 0.05f + atkBrace * 0.1f, atkBrace * 0.75f));
            Vector2 eye = LookAngles(b[parasite], i.Target + Vector3.up * 0.5f);
            Rot(b, parasite, Mathf.Clamp(eye.y, -30f, 30f) * 0.5f - atkBrace * 20f, Mathf.Clamp(eye.x, -60f, 60f) * 0.7f, Mathf.Sin(t * 3f) * 10f);
            // Two legs step; the arms follow the gait on a shorter stride and brace when attacking.
            MonsterSpecies.StepLegs(b, legs, 0.65f, gaitF, 0.12f, moving, 0.3f, 0f);
            for (int s = -1; s <= 1; s += 2)
            {
                LegSpec arm = s < 0 ? armL : armR;
                float off = arm.PhaseOffset;
                // Arms run on each spec's own phase offset, with half the leg stride capped at
                // 0.35. For example, gaitF 1.4 gives 0.455, which is then capped.
                Vector3 base_ = ProcAnim.FootPath(b.Phase + off, 0.65f, Mathf.Min(0.65f * gaitF * 0.5f, 0.35f) * moving,
                    0.15f * moving, out _, 0f);
                Vector3 support = arm.Neutral + new Vector3(0f, arm.Sole + base_.y, base_.z);
                Vector3 braceAt = new Vector3(s * 1.4f, 1.1f, 0.4f);
                Vector3 planted = new Vector3(s * 1.2f, arm.Sole, -0.2f);
                // The blend takes the larger of the brace (zeroed once dying) and intro, so the
                // arms hold the brace pose while the monster spawns.
                Vector3 target = Vector3.Lerp(support, braceAt, Mathf.Max(atkBrace * (i.Death < 0f ? 1f : 0f), intro));
                // During death this overrides the blend above, sliding the arms from support
                // toward planted points beside the body.
                if (i.Death >= 0f) target = Vector3.Lerp(support, planted, dyingT);
                MonsterSpecies.Reach(b, arm, target);
            }
            if (i.Death >= 0f)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    // Once dying, each leg reaches its neutral sole point raised by up to 0.3 and
                    // pulled back by up to 0.3 as dyingT reaches 1.
                    MonsterSpecies.Reach(b, legs[s < 0 ? 0 : 1], legs[s < 0 ? 0 : 1].Neutral + new Vector3(0, legs[s < 0 ? 0 : 1].Sole + dyingT * 0.3f, -dyingT * 0.3f));
                }
            }
        }
    }
}
