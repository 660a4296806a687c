/*
 * Defines a heavy chained brute as a MonsterSpecies. The constructor sets its size, attack, death
 * and spawn timings. Build creates a bone hierarchy through the RigBuilder and paints a voxel grid
 * for each bone. AfterBake then looks up the hips and shoulders by name in the baked Rig, and
 * Animate and Die read those specs on every frame. Animate poses the body from MonsterInput and
 * hands over to Die once a death time is present. It keeps the windlass angle in b.State[4], which
 * OnReset sets back to zero.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// CHAINBOUND — the heavy one. A grey, hunched brute with a bare skull for a face and lank dark hair; a windlass
    /// drum on its back, chains over both shoulders, and a chain running from the right fist to a spiked anchor.
    /// Every swing stops short, the chain goes taut, and the whole chest hauls the fist through.
    /// </summary>
    public sealed class Chainbound : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by RigBuilder.Bone. Build sets them, and Animate and Die use them
        /// to address transforms and voxel grids.
        /// </summary>
        private int root, pelvis, chest, head, jaw, spool;
        private int chain0, anchor;
        /// <summary>
        /// Chain links between the right hand and the anchor. Build and Animate both loop over this
        /// count, but Build's rest angles treat every link after the second like the second.
        /// </summary>
        private const int ChainSegments = 3;

        /// <summary>
        /// Filled in by AfterBake and left null until then, so Animate and Die must not run before
        /// AfterBake.
        /// </summary>
        private LegSpec[] legs;
        private LegSpec armL, armR;

        public Chainbound()
        {
            Radius = 0.6f;
            HalfHeight = 1.1f;
            AttackRange = 1.6f;
            AttackDuration = 1.1f;
            AttackCooldown = 2.6f;
            Lunge = 1.1f;

            DeathDuration = 1.5f;
            SinkDuration = 0.9f;
            SpawnDuration = 1.1f;
            BloodColor = new Color(0.30f, 0.06f, 0.05f);
        }

        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.065f); }

        /// <summary>
        /// Much of the code below assumes that each Bone call returns the next index after the
        /// previous one. For example, armLRoot + 1 is ElbowL and armLRoot + 2 is HandL, and the
        /// chain and leg loops work the same way. Adding a bone between these calls would shift
        /// every offset.
        /// </summary>
        protected override void Build(RigBuilder b)
        {
            Color skin = Hex(0x8E8284), skinD = Hex(0x6C6062), skinDD = Hex(0x4C4244), skinL = Hex(0xA49A9A);
            Color iron = Hex(0x3C3434), ironD = Hex(0x262224);
            Color rust = Hex(0x6E3A1E), rustL = Hex(0x8C4E28), rustD = Hex(0x4A2614);
            Color bone = Hex(0xD6D0BE), boneD = Hex(0xA89F8A);
            Color socket = Hex(0x0C0808), maw = Hex(0x1C0606), tar = Hex(0x1A1416), cloth = Hex(0x231C1C);
            // Only the eye voxels in the skull sockets use this colour, and it is routed through
            // b.Glow.
            Color eye = b.Glow(Hex(0xFFB020));

            root = b.Bone("Root", -1, Vector3.zero);
            pelvis = b.Bone("Pelvis", root, new Vector3(0f, 15f, 0f));
            chest = b.Bone("Chest", pelvis, new Vector3(0f, 3f, 0f));
            head = b.Bone("Head", chest, new Vector3(0f, 8f, 6f));
            jaw = b.Bone("Jaw", head, new Vector3(0f, 0f, 2f));
            spool = b.Bone("Spool", chest, new Vector3(0f, 9f, -7f));
            int armLRoot = b.Bone("ShoulderL", chest, new Vector3(-5f, 9f, 1f));
            b.Bone("ElbowL", armLRoot, new Vector3(0f, -8f, 0f));
            b.Bone("HandL", armLRoot + 1, new Vector3(0f, -8f, 0f));
            int armRRoot = b.Bone("ShoulderR", chest, new Vector3(6f, 9f, 1f));
            b.Bone("ElbowR", armRRoot, new Vector3(0f, -10f, 0f));
            b.Bone("HandR", armRRoot + 1, new Vector3(0f, -9f, 0f));
            // The anchor chain hangs from the right hand.
            chain0 = b.Bone("Chain0", armRRoot + 2, new Vector3(0f, -4f, 1f), new Vector3(-150f, 0f, 0f));
            // With ChainSegments at 3, this makes Chain1 under Chain0 at -15 degrees and Chain2
            // under Chain1 at -70 degrees. Each link hangs 6 units back along -z from its parent.
            for (int c = 1; c < ChainSegments; c++)
                b.Bone("Chain" + c, chain0 + c - 1, new Vector3(0f, 0f, -6f), new Vector3(c == 1 ? -15f : -70f, 0f, 0f));
            // The anchor hangs from the last chain link, so its parent index follows
            // ChainSegments.
            anchor = b.Bone("Anchor", chain0 + ChainSegments - 1, new Vector3(0f, 0f, -6f), new Vector3(-40f, 0f, 0f));

            int hipL = b.Bone("HipL", pelvis, new Vector3(-3f, -1f, 0f));
            b.Bone("KneeL", hipL, new Vector3(0f, -7f, 0f));
            b.Bone("FootL", hipL + 1, new Vector3(0f, -7f, 0f));
            int hipR = b.Bone("HipR", pelvis, new Vector3(3f, -1f, 0f));
            b.Bone("KneeR", hipR, new Vector3(0f, -7f, 0f));
            b.Bone("FootR", hipR + 1, new Vector3(0f, -7f, 0f));

            // ---------------------------------------------------------------- PELVIS (pivot at hip joint)
            VoxelGrid v = b[pelvis];
            v.Box(-3, -2, -2, 3, 1, 2, skin);
            // Ragged hip-cloth.
            v.Box(-4, -2, -3, 4, 0, 3, cloth);
            // The seed numbers (181 to 195) passed to Drips, Mottle, Grime and Hash give each pass
            // its own fixed pattern, so the painted result is the same on every build.
            VoxelArt.Drips(v, -4, 4, -3, 3, 0, -3, 2, 7, cloth, tar, 181, 0.85f);
            v.Grime(0.1f, 181);

            // ---------------------------------------------------------------- CHEST
            v = b[chest];
            v.Ellipsoid(0f, 4f, 0f, 4f, 5.5f, 3f, skin);                  // barrel torso
            v.Ellipsoid(0f, 8.5f, -1f, 5.5f, 2.3f, 3f, skin);             // shoulder yoke
            // Ribs showing down one side.
            for (int y = 2; y <= 7; y += 2)
                v.TintM(1, y, 2, 4, y, 3, skinL);
            // Hunch across the upper back.
            v.Ellipsoid(0f, 8f, -4f, 5f, 3f, 2f, skinD);
            VoxelArt.Mottle(v, skinD, 3f, 0.6f, 182);
            VoxelArt.Mottle(v, skinDD, 2.5f, 0.75f, 183);
            // A chain draped over each shoulder.
            VoxelArt.Chain(v, new Vector3(-5f, 10f, -3f), new Vector3(-4f, 1f, 3f), 2.6f, rust, rustD);
            VoxelArt.Chain(v, new Vector3(5f, 10f, -3f), new Vector3(2f, -2f, 4f), 2.6f, rustL, rust);
            v.Grime(0.1f, 184);

            // ---------------------------------------------------------------- HEAD (a bare skull)
            v = b[head];
            // The neck line runs from below and behind the head pivot up to the pivot, joining the
            // skull to the chest.
            v.Line(new Vector3(0, -3, -2f), new Vector3(0, 0, 0f), 1.2f, skinD, -1f);  // neck
            // The skull.
            v.Ellipsoid(0f, 2f, 0.5f, 2.5f, 3f, 2.6f, boneD);
            v.Ellipsoid(0f, 1.5f, 1.5f, 2.3f, 2.6f, 2.1f, bone);
            // Two deep sockets, a glowing eye in each.
            for (int side = -1; side <= 1; side += 2)
            {
                // This runs for side = -1 and side = 1, so each socket is a box mirrored across x
                // = 0 with two eye voxels inside it.
                v.Box(side, 2, 3, side * 2, 3, 3, socket);
                v.Set(side, 2, 4, eye);
                v.Set(side * 2, 2, 3, eye);
                v.Set(side * 2, 0, 3, boneD);                         // cheekbone
            }
            v.Set(0, 1, 4, socket);                                    // nose hole
            // The erase runs after the skull ellipsoids, so it carves the mouth gap out of bone
            // that is already placed. The teeth that follow are drawn back into that gap.
            v.EraseBox(-2, -2, 2, 2, -1, 5);                           // mouth gap
            // Upper teeth.
            v.Box(-1, 0, 2, 1, 0, 3, maw);
            for (int x = -2; x <= 2; x++)
                v.Set(x, 0, 3, (x & 1) == 0 ? bone : maw);
            // Lank hair over the crown, hanging down the back and sides.
            VoxelArt.TintEllipsoid(v, 0f, 3.5f, -0.5f, 3.2f, 2.2f, 3.2f, tar);
            for (int x = -3; x <= 3; x++)
                for (int z = -2; z <= 1; z += 3)
                {
                    if (z > 0 && Mathf.Abs(x) < 3) continue;
                    // The strand length depends on a hash of its column. For example, a hash of
                    // 0.5 gives len 7, so the box fills y from -3 up to 3.
                    int len = 3 + (int)(VoxelArt.Hash(x, z, 185) * 8f);
                    v.Box(x, 4 - len, z, x, 3, z, tar);
                }
            v.Grime(0.06f, 186);

            // ---------------------------------------------------------------- JAW
            v = b[jaw];
            v.Box(-2, -2, -1, 2, -1, 2, bone);
            v.Box(-1, -3, 0, 1, -3, 2, bone);                         // chin jut
            v.Box(-1, -1, 0, 1, -1, 1, maw);                           // dark throat
            // Even x becomes throat and odd x becomes bone, giving alternating lower teeth on the
            // jaw's front edge.
            for (int x = -2; x <= 2; x++)
                v.Set(x, -1, 2, (x & 1) == 0 ? maw : bone);
            v.Tint(-2, -3, -1, 2, -3, 2, boneD);                       // shading under the chin
            VoxelArt.Drips(v, -2, 2, -1, 1, -3, -4, 1, 3, tar, skinDD, 187, 0.6f);

            // ---------------------------------------------------------------- SPOOL (the great windlass drum)
            v = b[spool];
            // This fills a cylinder along x with radius measured in the y-z plane. Columns with
            // |x| of 5 or 6 are wider end plates (radius 5.6) with an iron rim in the outer 1.2.
            // Columns -4 to 4 form the rope drum (radius 4.4).
            for (int x = -6; x <= 6; x++)
            {
                bool end = Mathf.Abs(x) >= 5;
                float r = end ? 5.6f : 4.4f;
                for (int y = -7; y <= 7; y++)
                    for (int z = -7; z <= 7; z++)
                    {
                        float d = Mathf.Sqrt(y * y + z * z);
                        if (d > r) continue;
                        Color c = end ? (d > r - 1.2f ? iron : ironD)
                            : ((x + Mathf.RoundToInt(Mathf.Atan2(y, z) * 3f)) % 2 == 0 ? rust : rustD);
                        v.Set(x, y, z, c);
                    }
            }
            // Eight points 45 degrees apart on radius 4 on each end face. For k = 1, sin and cos
            // are about 0.707, which rounds to (±6, 3, 3).
            for (int k = 0; k < 8; k++)                              // binding bands
            {
                float ang = k * Mathf.PI / 4f;
                for (int side = -1; side <= 1; side += 2)
                    v.Set(side * 6, Mathf.RoundToInt(Mathf.Sin(ang) * 4f), Mathf.RoundToInt(Mathf.Cos(ang) * 4f), rustL);
            }
            // The axle and the block at z 4 to 6 are drawn after the drum, so they overwrite its
            // voxels.
            v.Box(-7, -1, -1, 7, 1, 1, iron);                         // axle through the drum's centre
            v.Box(-2, -2, 4, 2, 2, 6, ironD);
            VoxelArt.Mottle(v, rustL, 2.5f, 0.72f, 188);
            v.Grime(0.08f, 188);

            // ---------------------------------------------------------------- CHAIN + ANCHOR
            for (int c = 0; c < ChainSegments; c++)
            {
                v = b[chain0 + c];
                // Each link is drawn in its own bone's space from the pivot to -6 on z, which
                // matches the offset of the next bone. Links alternate between rust and rustL.
                VoxelArt.Chain(v, Vector3.zero, new Vector3(0, 0, -6f), 2.4f, c % 2 == 0 ? rust : rustL, rustD);
            }
            v = b[anchor];
            v.Line(Vector3.zero, new Vector3(0, 0, -4f), 0.9f, ironD, -1f);       // shackle bar
            v.Box(-1, -1, -1, 1, 1, 0, iron);                                      // the ring
            // The anchor arms are an arc centred 4 units down the shaft. The two barb lines that
            // follow sit at its two ends, below and above.
            VoxelArt.Arc(v, new Vector3(0, 0, -4f), Vector3.up, new Vector3(0.7f, 0f, -0.7f),
                5f, 4f, -10f, 200f, 1.1f, rust);                                   // the curved arms
            v.Line(new Vector3(0, -5f, -4f), new Vector3(0, -6f, -1f), 0.8f, rustL, 0f);           // barbs, near and far side
            v.Line(new Vector3(0, 5f, -3f), new Vector3(0, 6f, 0f), 0.8f, rustL, 0f);
            VoxelArt.Mottle(v, rustD, 2f, 0.6f, 189);

            // ---------------------------------------------------------------- ARMS + LEGS (right arm the heavier one)
            for (int side = -1; side <= 1; side += 2)
            {
                bool right = side > 0;
                int solderRoot = side < 0 ? armLRoot : armRRoot;
                // The right arm is longer (upper 10, forearm 9) and thicker than the left (8 and
                // 8). These lengths match the bone offsets set earlier.
                int len = right ? 10 : 8, hand = right ? 9 : 8;

                v = b[solderRoot];                                  // upper arm
                v.Ellipsoid(0f, -1f, 0f, right ? 2.6f : 1.6f, right ? 2.6f : 1.8f, right ? 2.6f : 1.6f, skin);
                v.Line(Vector3.zero, new Vector3(0, -len, 0), right ? 2f : 1.1f, skin, right ? 2f : 0.9f);
                VoxelArt.Mottle(v, skinD, 2.5f, 0.6f, 190 + side);
                v.Grime(0.1f, 190 + side);

                v = b[solderRoot + 1];                              // fore-arm + wrist cuff
                v.Line(Vector3.zero, new Vector3(0, -hand, 0), right ? 2.6f : 1f, skin, right ? 2.8f : 0.9f);
                float t = right ? 3.3f : 1.8f;                     // cuff radius
                // This draws a hollow ring three voxels tall near the end of the forearm. A voxel
                // is kept when its distance from the y axis is within 0.7 of t. For the right arm
                // that is 2.6 to 4.0, on rows y -8 to -6, with iron on the middle row.
                for (int y = -hand + 1; y <= -hand + 3; y++)
                    for (int x = -4; x <= 4; x++)
                        for (int z = -4; z <= 4; z++)
                        {
                            float dd = Mathf.Sqrt(x * x + z * z);
                            if (Mathf.Abs(dd - t) < 0.7f)
                                v.Set(x, y, z, y == -hand + 2 ? iron : ironD);
                        }
                VoxelArt.Mottle(v, skinDD, 2.5f, 0.7f, 192 + side);

                v = b[solderRoot + 2];                              // fist
                if (right)
                {
                    v.Ellipsoid(0f, -2f, 0.5f, 3f, 2.6f, 2.6f, skinD);
                    // There are four right-hand fingers. Their x starts are -2.25, -0.75, 0.75 and
                    // 2.25, and they spread a little wider toward their tips.
                    for (int i = -1; i <= 2; i++)
                        v.Line(new Vector3((i - 0.5f) * 1.5f, -3, 1.5f), new Vector3((i - 0.5f) * 1.7f, -6, 2.5f), 0.8f, skinD);
                }
                else
                {
                    v.Box(-1, -2, 0, 1, 0, 1, skinD);
                    for (int i = -1; i <= 1; i++)
                        v.Line(new Vector3(i, -2, 1f), new Vector3(i * 1.3f, -6, 2f), 0f, skinD);
                }

                // Legs with their cuffs.
                int legRoot = side < 0 ? hipL : hipR;
                v = b[legRoot];
                v.Line(Vector3.zero, new Vector3(0, -7, 0), 1.6f, skin, 1.2f);
                v.Grime(0.1f, 194 + side);
                v = b[legRoot + 1];
                v.Line(Vector3.zero, new Vector3(0, -7, 0), 1.2f, skin, 1f);
                // This is the same ring construction as the wrist cuff, with radius 2, on shin
                // rows -6 to -4 and iron at -5.
                for (int y = -6; y <= -4; y++)
                    for (int x = -3; x <= 3; x++)
                        for (int z = -3; z <= 3; z++)
                        {
                            float dd = Mathf.Sqrt(x * x + z * z);
                            if (Mathf.Abs(dd - 2f) < 0.7f)
                                v.Set(x, y, z, y == -5 ? iron : ironD);
                        }
                // The shackle chain trails outward on each leg, because -side flips the x
                // direction between left and right.
                VoxelArt.Chain(v, new Vector3(-side * 2, -5, 0), new Vector3(-side * 3, -7, -4f), 2f, rust, rustD);
                v = b[legRoot + 2];
                v.Box(-1, -1, -1, 1, 0, 3, skinD);
                v.Set(-1, -1, 4, skinDD);
                v.Set(1, -1, 4, skinDD);
            }
        }

        protected override void AfterBake()
        {
            // The lookups go by the bone names given in Build, so renaming a bone there breaks
            // these lookups. The legs pass third arguments of 0 and 0.5, and the arms pass -1
            // where the legs pass 1 as the last argument.
            legs = new[]
            {
                Leg(Rig.Find("HipL"), new Vector3(-3.5f, 0, 0f), 0f, 1f),
                Leg(Rig.Find("HipR"), new Vector3(3.5f, 0, 0f), 0.5f, 1f),
            };
            armL = Leg(Rig.Find("ShoulderL"), Vector3.zero, 0f, -1f);
            armR = Leg(Rig.Find("ShoulderR"), Vector3.zero, 0f, -1f);
        }

        public override void OnAttack(Enemy e)
        {
            // The sound is skipped when there is no player, or when the player is 18 units or more
            // away. The check compares squared distances, so 18f * 18f is 324.
            if (Player.Instance == null || (e.Position - Player.Instance.Position).sqrMagnitude >= 18f * 18f) return;
            Sfx.Play(SfxId.Chain, 0.45f, Random.Range(0.7f, 0.85f), 0.05f);
        }

        public override void OnDeath(Enemy e) { Sfx.Play(SfxId.Clang, 0.4f, 0.5f, 0.05f); }

        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Chain, volume, Random.Range(0.55f, 0.7f), 0.08f);
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            // Adding b.Seed to the time offsets the sine-driven idle motions for each body, so
            // several of these monsters do not move in step.
            float dt = i.Dt, t = i.Time + b.Seed;
            if (i.Death >= 0f) { Die(b, i.Death, t); return; }

            float spd = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float run = ProcAnim.SmoothRange(0.05f, 0.8f, spd);
            // For example, speed 0 gives 0.7, which the clamp raises to 0.8. Speed 2 gives 1.1,
            // and any speed of 3.5 or more is held at 1.4.
            float pace = Mathf.Clamp(0.7f + 0.2f * spd, 0.8f, 1.4f);
            AdvanceGait(b, pace, dt);
            float ph = b.Phase * ProcAnim.Tau;

            // The three swing curves read the same attack clock over overlapping windows. Punch
            // uses 0 to 0.5, stop uses 0.35 to 0.85, and heave ramps linearly from 0.6 to 1.0. For
            // example, Attack 0.8 gives a heave of 0.5.
            float pwEnd = i.Attack >= 0f ? i.Attack : 0f;
            float punch = i.Attack >= 0f ? ProcAnim.Bump(Mathf.Clamp01(pwEnd / 0.5f)) : 0f;
            float stop = i.Attack >= 0f ? ProcAnim.Bump(Mathf.Clamp01((pwEnd - 0.35f) / 0.5f)) : 0f;  // sudden halt
            float heave = i.Attack >= 0f ? Mathf.Clamp01((pwEnd - 0.6f) / 0.4f) : 0f;    // chain reeled onto the windlass
            // Rise stays above zero until Spawn reaches 1. While it does, it straightens the chest
            // and lifts the right arm.
            float rise = 1f - i.Spawn;

            // Heavy, swaying gait.
            float sway = Mathf.Sin(ph) * 0.03f * run;
            float bob = Mathf.Max(0f, Mathf.Sin(ph)) * 0.03f * run;
            Offset(b, pelvis, new Vector3(sway, -0.10f - bob - Mathf.Abs(Mathf.Cos(ph)) * 0.02f * run, 0f));
            Rot(b, pelvis, 6f + b.HitPitch.Value * 0.3f, Mathf.Cos(ph) * 6f * run, 4f + Bank(b, 0.01f, 10f));

            // Chest hunches over the fist, winds up into the swing and straightens while rising from the ground.
            float chestPitch = 30f + Mathf.Sin(t * 1.2f) * 2f - punch * 15f + stop * 20f + b.HitPitch.Value * 0.5f - rise * 25f;
            Rot(b, chest, chestPitch, -Mathf.Cos(ph) * 8f * run + punch * 25f - stop * 30f,
                -5f + Mathf.Sin(ph) * 4f * run + b.HitRoll.Value * 0.5f);

            // Head tracks the target against the hunch; the jaw drops as the target closes in.
            Vector2 toT = LookAngles(b[head], i.Target + Vector3.up * 0.5f);
            float eye = ProcAnim.SmoothRange(10f, 3f, i.Distance);
            // Subtracting 0.6 of chestPitch cancels most of the hunch, so the head stays nearer
            // level while it follows the target.
            Rot(b, head, Mathf.Clamp(toT.y, -35f, 30f) * 0.7f - chestPitch * 0.6f,
                Mathf.Clamp(toT.x, -60f, 60f) * 0.8f, Mathf.Sin(t * 0.6f) * 8f);
            // Eye goes from 0 to 1 as Distance falls from 10 to 3, which opens the jaw from 10 to
            // 24 degrees before the stop adds up to 25 more.
            Rot(b, jaw, 10f + eye * 14f + stop * 25f + Mathf.Sin(t * 5f) * 2f);

            // The windlass turns with the walk and fast when a swing pulls out the slack.
            b.State[4] += dt * (run * 40f + heave * 900f * (1f - heave));
            Rot(b, spool, b.State[4]);

            // Legs grind forward.
            StepLegs(b, legs, 0.6f, pace, 0.13f, run, 0.4f);

            // Arms: the left swings with the walk; the right winds up, swings and stops short.
            float wing = Mathf.Sin(ph) * 20f * run;
            // The left upper arm takes the opposite of most of the chest pitch, so it keeps
            // hanging roughly downward as the torso hunches.
            b[armL.Upper].localRotation = Quaternion.Euler(-chestPitch * 0.8f + 10f + wing, 0f, -8f);
            b[armL.Lower].localRotation = Quaternion.Euler(-15f - Mathf.Sin(t * 1.4f) * 5f, 0f, 0f);

            // Three Lerps run in order: toward -170 by punch, then toward -40 by stop, then toward
            // the overhead pose by rise. Because rise is applied last, it wins during spawning.
            float ru = Mathf.Lerp(-chestPitch * 0.7f + 5f - wing * 0.4f, -170f, punch);
            ru = Mathf.Lerp(ru, -40f, stop);
            ru = Mathf.Lerp(ru, -150f + Mathf.Sin(t * 9f) * 15f, rise);                   // raised overhead while rising
            b[armR.Upper].localRotation = Quaternion.Euler(ru, 0f, 10f + punch * 15f);
            b[armR.Lower].localRotation = Quaternion.Euler(-10f - punch * 40f, 0f, 0f);

            // The chain: trails behind the fist when walking, snaps taut at the end of the swing.
            float reachV = b.S0.Step(-b.LocalVelocity.z * 10f, 1.4f, 0.4f, dt);
            // The -c phase terms make each link lag the one above it, so the sway ripples down the
            // chain. At the halt the first link takes 60 degrees of stop and the others 15, so the
            // snap starts at the fist.
            for (int c = 0; c < ChainSegments; c++)
                RotBind(b, chain0 + c, reachV * 0.4f + Mathf.Sin(t * 1.5f - c) * 4f + stop * (c == 0 ? 60f : 15f),
                    Mathf.Sin(t * 1.1f - c * 0.7f) * 6f, 0f);
            RotBind(b, anchor, stop * 30f, 0f, Mathf.Sin(t * 1.3f) * 5f);
        }

        private void Die(MonsterBody b, float d, float t)
        {
            // Drop finishes by d = 0.4. Fold starts at 0.25 and completes at 0.85, and squaring it
            // makes the topple start slowly and finish fast. At d = 0.85 the root is pitched -78
            // degrees.
            float drop = ProcAnim.Smooth01(d / 0.4f);
            float fold = ProcAnim.Smooth01((d - 0.25f) / 0.6f);
            fold *= fold;
            // Hips drop, then the whole body topples over.
            Offset(b, pelvis, new Vector3(0f, -0.3f * drop, 0f));
            Rot(b, root, -fold * 78f, 0f, b.DeathDir.x * 8f * fold);
            Rot(b, chest, 20f - fold * 15f);
            Rot(b, head, 25f * drop - fold * 30f, 0f, 20f * fold);
            Rot(b, jaw, 35f * drop);
            // The feet are placed by target instead of by gait, and they slide up and forward as
            // the body folds.
            Reach(b, legs[0], legs[0].Neutral + new Vector3(0f, legs[0].Sole + fold * 0.3f, fold * 0.5f));
            Reach(b, legs[1], legs[1].Neutral + new Vector3(0f, legs[1].Sole + fold * 0.2f, fold * 0.4f));
            b[armL.Upper].localRotation = Quaternion.Euler(-fold * 120f, 0f, -20f * fold);
            b[armR.Upper].localRotation = Quaternion.Euler(-fold * 100f, 0f, 30f * fold);
        }

        public override void OnReset(MonsterBody b)
        {
            // State[4] is the windlass angle that Animate adds to, so clearing it here makes a
            // reused body start with the drum at rest.
            b.State[4] = 0f; // windlass back to rest
        }
    }
}
