using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The Grave-Rat: a low, hunched bipedal rat-creature. Skeleton:
    ///   Root
    ///     Pelvis            slung low between the legs, dragging tail
    ///       Tail0
    ///         Tail1
    ///           Tail2
    ///             Tail3
    ///               Tail4
    ///       HipL  → KneeL  → FootL      hind leg planted on the ground
    ///       HipR  → KneeR  → FootR
    ///     Chest             shoulders carry the head out and down
    ///       Head
    ///         Jaw
    ///       ShoulderL → ElbowL → PawL      long forelimbs + claws, reach forward
    ///       ShoulderR → ElbowR → PawR
    /// The bunched hind legs push off the ground with a snapping half-cycle, the
    /// forelimbs reach down in front with each step, and the tail sways behind for
    /// counterbalance.
    /// </summary>
    public sealed class GraveRat : MonsterSpecies
    {
        /// <summary>
        /// Bone handles returned by the builder; Build fills them, and Animate and Die read them,
        /// so Build must run before the first Animate.
        /// </summary>
        private int root, pelvis, chest, head, jaw;
        private int tail0;
        private const int TailSegments = 5;
        private LegSpec[] limbs; // 4 limbs: 0 = HipL, 1 = ShoulderL, 2 = HipR, 3 = ShoulderR

        public GraveRat()
        {
            Radius = 0.5f;
            HalfHeight = 0.45f;
            AttackRange = 1.0f;
            AttackDuration = 0.55f;
            AttackCooldown = 1.2f;
            Lunge = 1.8f;
            DeathDuration = 1.2f;
            SpawnDuration = 0.7f;
            BloodColor = new Color(0.30f, 0.04f, 0.05f);
        }

        protected override RigBuilder MakeBuilder() => new RigBuilder(0.05f);

        protected override void Build(RigBuilder b)
        {
            // ---- Palette: decay on a rat ----
            Color carrion = Hex(0x1C1719), carrionHi = Hex(0x0E0B0C), coatHi = Hex(0x2E2527);
            Color coat = Hex(0x5E3E42), undercoat = Hex(0x7A5458), belly = Hex(0x6E5456);
            Color snoutC = Hex(0x4A3638), snoutHi = Hex(0xA87476), tailC = Hex(0x9A6C6A);
            Color ringC = Hex(0x74504E), bone = Hex(0xD9C99A), nailC = Hex(0xD6D0BE);
            Color tongueC = Hex(0x2A0607), tufts = Hex(0x9C958A);
            Color eye = b.Glow(Hex(0xE0281C));

            // ---- skeleton ----
            root = b.Bone("Root");
            pelvis = b.Bone("Pelvis", root, new Vector3(0, 13f, -9f));
            chest = b.Bone("Chest", pelvis, new Vector3(0, 3, 11));
            head = b.Bone("Head", chest, new Vector3(0, -2, 9));
            jaw = b.Bone("Jaw", head, new Vector3(0, -1, 4));
            tail0 = b.Bone("Tail0", pelvis, new Vector3(0, 1, -6), new Vector3(-55f, 0, 0));  // arcs up and out behind
            float[] tailDrop = { 10f, 15f, 15f, 15f };
            float[] tailOut = { 0f, 14f, 16f, 18f };
            // Each of the four links after Tail0 takes a drop from tailDrop and an outward turn
            // from tailOut at index i - 1. Both arrays must hold TailSegments - 1 entries.
            for (int i = 1; i < TailSegments; i++)
                b.Bone("Tail" + i, tail0 + i - 1, new Vector3(0, 0, -5), new Vector3(tailDrop[i - 1], tailOut[i - 1], 0));

            int hipL  = b.Bone("HipL",  pelvis, new Vector3(-5, -3, -1));
            b.Bone("KneeL", hipL,             new Vector3(0, -5, 0));
            // The knee is the bone created right after its hip, so hipL + 1 names KneeL and this
            // Foot hangs from it. This holds only while each Knee is made straight after its Hip.
            b.Bone("FootL", hipL + 1,         new Vector3(0, -5, 0));
            int hipR  = b.Bone("HipR",  pelvis, new Vector3( 5, -3, -1));
            b.Bone("KneeR", hipR,             new Vector3(0, -5, 0));
            b.Bone("FootR", hipR + 1,         new Vector3(0, -5, 0));
            int shoulderL = b.Bone("ShoulderL", chest, new Vector3(-7, -3,  3));
            b.Bone("ElbowL", shoulderL,       new Vector3(0, -8, 0));
            b.Bone("PawL",   shoulderL + 1,   new Vector3(0, -7, 0));
            int shoulderR = b.Bone("ShoulderR", chest, new Vector3( 7, -3,  3));
            b.Bone("ElbowR", shoulderR,       new Vector3(0, -8, 0));
            b.Bone("PawR",   shoulderR + 1,   new Vector3(0, -7, 0));

            // ---- Pelvis: low-slung hips and rump ----
            VoxelGrid v = b[pelvis];
            // Hips, sunk close to the ground and wider than they are tall.
            v.Ellipsoid(0, 0, -1, 5.5f, 5f, 6.5f, carrion);
            // Haunches swell up and forward over the hind legs.
            v.Ellipsoid(0, 2.5f, 5, 6f, 5.5f, 6f, carrion);
            VoxelArt.Mottle(v, coat, 3.5f, 0.6f, 71);
            VoxelArt.Drips(v, -6, 6, -7, 10, 0, -8, 1, 4, carrionHi, coatHi, 72, 0.4f);
            VoxelArt.Tufts(v, new Vector3(0, 0.5f, -0.85f), 2, 0.07f, carrionHi, coatHi, 73);

            // ---- Chest: broad shoulders the head is carried on ----
            v = b[chest];
            v.Ellipsoid(0, 0, 0, 7f, 6.5f, 7.5f, carrion);
            v.Ellipsoid(0, -3, 3, 6f, 4.5f, 4, coatHi);         // chest
            v.Ellipsoid(0, 3, -2, 5.5f, 4, 5.5f, carrion);     // back, swelling behind the shoulders
            VoxelArt.Mottle(v, coat, 3.5f, 0.58f, 74);
            VoxelArt.Mottle(v, undercoat, 2.5f, 0.78f, 75);
            VoxelArt.Drips(v, -7, 7, -6, 8, 0, -9, 1, 5, carrionHi, carrion, 76, 0.45f);
            VoxelArt.Tufts(v, new Vector3(0, 0.55f, -0.85f), 3, 0.08f, carrionHi, coatHi, 77);

            // ---- Head: blunt skull, long muzzle, big ears ----
            v = b[head];
            v.Ellipsoid(0, 1.5f, 1,   4.6f, 4.2f, 4.8f, coatHi);     // skull: dome over the brow
            v.Ellipsoid(0, 0.5f, 6,   3.2f, 2.8f, 3.6f, belly);      // muzzle: long, low, tapering
            v.Ellipsoid(0, 1, 9,      1.8f, 1.6f, 1.4f, snoutC);     // hairless snout disc
            v.Box(-1, 1, 10, 1, 2, 10, snoutHi);               // wet nostril bar
            for (int side = -1; side <= 1; side += 2)
            {
                // A great ear sweeping out and slightly back from each temple.
                v.Ellipsoid(side * 4.6f, 5.5f, -0.5f, 2.6f, 3.2f, 1.1f, snoutC);
                v.Ellipsoid(side * 4.6f, 5.5f, 0.6f, 1.7f, 2.3f, 0.6f, snoutHi);
                // Eyes burn crimson above the snout, with a dark brow above them.
                v.Box(side * 2, 3, 5, side * 3, 3, 5, eye);
                v.Set(side * 2, 4, 5, carrionHi);
                v.Set(side * 3, 4, 5, carrionHi);
                // Whiskers fan out from the muzzle.
                v.Line(new Vector3(side * 3, 1f, 8f), new Vector3(side * 8, 3f, 5f), 0f, tufts, -1f);
                v.Line(new Vector3(side * 3, 0f, 8f), new Vector3(side * 8, -2f, 6f), 0f, tufts, -1f);
            }
            v.EraseBox(-3, -3, 4, 3, 0, 11);
            v.Box(-2, 0, 3, 2, 0, 9, tongueC);                   // shallow upper mouth
            v.Box(-1, -4, 10, 0, 0, 10, bone);                 // teeth: a pair of incisors
            for (int side = -1; side <= 1; side += 2)
            {
                v.Box(side * 3, -3, 8, side * 3, 0, 8, bone);
                v.Box(side * 3, -2, 6, side * 3, 0, 6, bone);
            }
            v.Grime(0.08f, 78);

            // ---- Jaw: hangs from the head, swings open to bite ----
            v = b[jaw];
            v.Line(new Vector3(0, -2, 0), new Vector3(0, -2, 5), 2.2f, belly, 1.4f);
            v.EraseBox(-3, -1, 0, 3, 2, 7);                                              // hollow mouth
            v.Box(-2, -1, 1, 2, -1, 5, tongueC);                  // throat
            v.Box(-1, -1, 6, 0, 2, 6, bone);                   // lower teeth: two incisors
            for (int side = -1; side <= 1; side += 2)           // ...and a side molar
            {
                v.Box(side * 3, -1, 5, side * 3, 1, 5, bone);
                v.Set(side * 3, 0, 3, bone);
            }
            // Filth drools from the lower jaw.
            VoxelArt.Drips(v, -3, 3, 0, 5, -1, -4, 1, 3, carrion, carrionHi, 79, 0.6f);

            // ---- tail: colossal, naked, sketched as a sickle ----
            for (int i = 0; i < TailSegments; i++)
            {
                v = b[tail0 + i];
                // The radius tapers from 1.4 at the base to 0.3 at the tip, and each segment ends
                // where the next one starts. For i = 0, rA is 1.4 and rB is Lerp(1.4, 0.3, 0.2) =
                // 1.18.
                float rA = Mathf.Lerp(1.4f, 0.3f, i / (float)TailSegments);
                float rB = Mathf.Lerp(1.4f, 0.3f, (i + 1) / (float)TailSegments);
                v.Line(Vector3.zero, new Vector3(0, 0, -5), rA, tailC, rB);
                // Rings band the tail at every other slice.
                for (int k = -1; k >= -5; k -= 2)
                    v.Tint(-2, -2, k, 2, 2, k, ringC);
            }

            // ---- legs: thighs, shanks, feet; forelimbs get claw rows at the tip ----
            int[] limbBones = { hipL, hipR, shoulderL, shoulderR };
            foreach (int li in limbBones)
            {
                bool fore = li == shoulderL || li == shoulderR;

                v = b[li];
                if (fore)
                {
                    v.Line(Vector3.zero, new Vector3(0, -8, 0), 2.4f, carrion, 2.1f);
                    v.Ellipsoid(0, -3, 0.5f, 3f, 3.8f, 3f, carrion);
                    VoxelArt.Drips(v, -3, 3, -3, 3, -2, -8, 1, 3, carrionHi, coatHi, li, 0.3f);
                }
                else
                {
                    v.Line(Vector3.zero, new Vector3(0, -5, 0), 2.3f, carrion, 1.7f);
                    v.Ellipsoid(0, -1, 0, 2.8f, 3, 3.2f, carrion);
                }
                VoxelArt.Mottle(v, coat, 3, 0.62f, li + 80);
                v.Grime(0.14f, li);

                // The limb's middle bone (Knee or Elbow) sits at li + 1 and its end bone (Foot or
                // Paw) at li + 2. This follows from the order the limb bones are created above.
                v = b[li + 1];
                v.Line(Vector3.zero, new Vector3(0, fore ? -7 : -5, 0), fore ? 2 : 1.3f, fore ? carrion : coatHi, fore ? 1.6f : 0.9f);
                if (fore)
                    VoxelArt.Drips(v, -2, 2, -2, 1, 0, -7, 1, 3, carrionHi, carrion, li + 1, 0.3f);
                v.Grime(0.14f, li + 1);

                v = b[li + 2];
                if (fore)
                {
                    // The pads: broad, toe-spread slabs at the end of each forelimb.
                    v.Ellipsoid(0, 0, 0.5f, 2.8f, 1.6f, 2.4f, snoutC);
                    // Claws: four long spikes bared forward, each on its own toe.
                    for (int c = 0; c < 4; c++)
                    {
                        float cx = -3f + c * 2f;
                        v.Ellipsoid(cx, 0.5f, 2.5f, 0.9f, 0.9f, 1.4f, snoutC);
                        VoxelArt.Claw(v, new Vector3(cx, 0.5f, 3), new Vector3(cx * 0.1f, -0.55f, 1).normalized, 4.2f, 0.9f, nailC);
                    }
                }
                else
                {
                    v.Box(-1, -1, -1, 1, 0, 4, belly);
                    for (int c = 0; c < 3; c++)
                        VoxelArt.Claw(v, new Vector3(-2 + c * 2, 0, 4), new Vector3((c - 1) * 0.25f, -0.1f, 1), 3, 0.4f, nailC);
                }
            }
        }

        protected override void AfterBake()
        {
            // Bones are found again by name after baking, so the names here must match the strings
            // passed to Bone in Build.
            int hipL = Rig.Find("HipL"), hipR = Rig.Find("HipR");
            int shoulderL = Rig.Find("ShoulderL"), shoulderR = Rig.Find("ShoulderR");
            // The gait phase offsets 0, 0.25, 0.5 and 0.75 put each limb a quarter cycle apart:
            // left hind, left fore, right hind, right fore. Animate reads the forelimbs as indices
            // 1 and 3, so this order must stay fixed.
            limbs = new[]
            {
                Leg(hipL,      new Vector3(-6.5f, 0, -11f), 0f),      // pushes off the ground tucked behind
                Leg(shoulderL, new Vector3(-10f, 0,  9f), 0.25f, -1f, -20f),
                Leg(hipR,      new Vector3( 6.5f, 0, -11f), 0.5f),
                Leg(shoulderR, new Vector3( 10f, 0,  9f), 0.75f, -1f, 20f),
            };
        }

        public override void OnAttack(Enemy e)
        {
            // The shriek plays only when the player exists and is within 12 units. The squared
            // distance is compared to avoid a square root.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 12f * 12f)
                Sfx.Play(SfxId.Shriek, 0.25f, Random.Range(2.1f, 2.5f), 0.08f);
        }

        public override void OnDeath(Enemy e)
        {
            Sfx.Play(SfxId.Squelch, 0.22f, 1.4f, 0.15f);
        }

        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Skitter, volume * 1.2f, Random.Range(1.3f, 1.6f), 0.1f);
        }

        // ---- animation ----------------------------------------------------

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            float dt = i.Dt;
            float t = i.Time + b.Seed;

            // A non-negative Death value means the death pose takes over completely, and no gait
            // or attack pose is applied on top.
            if (i.Death >= 0)
            {
                Die(b, i.Death, t);
                return;
            }

            // ---- gait ----
            float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float move = ProcAnim.SmoothRange(0.05f, 1f, speed);
            // The stride rate grows with speed but stays between 0.55 and 1.2. At speed 0 the
            // formula gives 0.5, which the clamp raises to 0.55.
            float freq = Mathf.Clamp(0.5f + 0.12f * speed, 0.55f, 1.2f);
            AdvanceGait(b, freq, dt);
            float c = b.Phase * Mathf.PI * 2f;

            // ---- attack shape: bellow wind-up, lunge, snap, recover ----
            float at = i.Attack;
            // The attack reaches its full length once at is 0.65. Bump then shapes that 0 to 1
            // progress into a crouch, a lunge and a return.
            float lunge = at >= 0 ? ProcAnim.Bump(Mathf.Clamp01(at / 0.65f)) : 0f;  // crouch → crash forward → recover
            // The snap starts at at = 0.35 and finishes at 0.65, which is the same point where the
            // lunge window closes.
            float snap = at >= 0 ? ProcAnim.Smooth01((at - 0.35f) / 0.30f) : 0f;   // 0 → 1 over the snap window
            // dead is 1 when the spawn starts and 0 once the spawn is done. It folds the head and
            // chest down and drives the paw push further below.
            float dead = 1f - i.Spawn;                                             // 1 → 0 during the spawn pop

            // ---- body: pelvis carries the locomotion roll, chest bears the head ----
            float bob = Mathf.Abs(Mathf.Sin(c)) * 0.03f * move;
            Offset(b, pelvis, new Vector3(Mathf.Sin(c) * 0.015f * move, bob - 0.02f * move + lunge * 0.05f, 0));
            Rot(b, pelvis, -4f * move - lunge * 18f + b.HitPitch.Value * 0.3f, Mathf.Sin(c) * 6f * move, Bank(b, 0.01f, 12f));

            // The hunched thorax sinks and shudders with every breath.
            float breathe = Mathf.Sin(t * 1.7f) * 2f;
            // The head pitch below subtracts half of this value, so the head partly levels out
            // while the chest hunches.
            float hunch = 6f * move + breathe - lunge * 30f + b.HitPitch.Value * 0.5f - dead * 35f;
            Rot(b, chest, hunch,
                -Mathf.Sin(c) * 7f * move,
                 Mathf.Cos(c) * 4f * move + b.HitRoll.Value * 0.4f);

            Vector3 band = Twitch(b, 0, dt, t, 25f, 20f, 0.3f, 1.4f);
            Vector2 look = LookAngles(b[head], i.Target);
            // During the spawn the head stops tracking the target, and it starts aiming again as
            // dead falls to 0.
            float aim = 1f - dead;
            Rot(b, head,
                Mathf.Clamp(look.y, -35f, 30f) * aim - hunch * 0.5f + Mathf.Sin(t * 13f) * 1.5f + band.x * 0.4f,
                Mathf.Clamp(look.x, -60f, 60f) * aim + band.y * 0.4f, band.z * 0.5f);

            // ---- jaw: chatters faster and wider when a target is close, gapes on the bite ----
            float close = ProcAnim.SmoothRange(8f, 2f, i.Distance);
            Rot(b, jaw, 22f + Mathf.Abs(Mathf.Sin(t * (9f + close * 20f))) * (3f + close * 10f) + lunge * 30f + dead * 25f, 0, 0);

            // ---- tail: a sickle balance blowing out behind ----
            for (int h = 0; h < TailSegments; h++)
            {
                // Each segment lags the one before it by 0.7 rad, so the sway travels from the
                // base to the tip. The swing also widens by 3 degrees per segment.
                float lag = h * 0.7f;                       // the whip cracks toward the tip
                float sway = Mathf.Sin(t * 2.4f - lag + c * 0.5f) * (6f + h * 3f) * (0.6f + move * 0.6f);
                RotBind(b, tail0 + h,
                    Mathf.Sin(t * 1.6f - lag) * 3f + (h == 0 ? move * 12f : 0),
                    sway,
                    0);
            }

            // ---- legs: hind feet push and pull with the bob; fore feet reach and pull ----
            StepLegs(b, limbs, 0.62f, freq, 0.12f, move, 0.4f);

            // Snap: the forelimbs sweep down to strike forward — a stab whose depth scales with the bite.
            // Spawn: the same limbs push the body clear of the dirt as it lifts.
            if (lunge > 0.01f || dead > 0.01f)
            {
                // pi takes only the values 1 and 3, which are the two forelimbs in limbs.
                for (int pi = 1; pi <= 3; pi += 2)
                {
                    LegSpec paw = limbs[pi];
                    // Limb 1 is the left forelimb, so its targets are mirrored to negative x.
                    float sgn = pi == 1 ? -1f : 1f;
                    Vector3 plantA = new Vector3(sgn * 0.35f, 0.95f, 0.65f);            // its planted target
                    Vector3 plantB = new Vector3(sgn * 0.20f, paw.Sole, 0.8f);          // a good forward reach
                    Vector3 swung = Vector3.Lerp(plantA, plantB, snap);                  // the snap strike
                    if (dead > 0.01f)
                        swung = Vector3.Lerp(swung, new Vector3(sgn * 0.4f, 0.8f + Mathf.Sin(t * 15f + sgn) * 0.15f, 0.5f), dead);
                    Vector3 lift = paw.Neutral + Vector3.up * paw.Sole;
                    // The weight is the larger of lunge and dead, so either the bite or the spawn
                    // can pull the paw away from its rest pose. At a weight of 0 the paw stays at
                    // its neutral lifted spot.
                    Reach(b, paw, Vector3.Lerp(lift, swung, Mathf.Max(lunge, dead)));
                }
            }
        }

        /// <summary>
        /// Death: the rat sinks and rolls onto its side, its back, head, jaw and tail slacken,
        /// and its limbs kick briefly before they go limp.
        /// </summary>
        private void Die(MonsterBody b, float d, float t)
        {
            // settle finishes in the first 0.4 of death time. sprawl starts at 0.25 and finishes
            // at 0.85, so the limbs go slack after the body has begun to roll.
            float settle = ProcAnim.Smooth01(d / 0.4f), sprawl = ProcAnim.Smooth01((d - 0.25f) / 0.6f);
            // The body rolls toward the sign of DeathDir.x, and an x of exactly zero rolls to the
            // positive side.
            float side = b.DeathDir.x >= 0 ? 1f : -1f;

            Offset(b, pelvis, new Vector3(0f, -0.28f * settle, 0f));
            Rot(b, pelvis, 0f, 0f, side * 95f * settle);

            Rot(b, chest, 15f * sprawl, 0f, 0f);                       // back slackens, neck hangs
            Rot(b, head, 30f * sprawl, 0f, 0f);
            Rot(b, jaw, 35f * sprawl, 0f, 0f);
            for (int h = 0; h < TailSegments; h++)
                RotBind(b, tail0 + h, 0f, side * 25f * sprawl, 0f);

            // Kick-shuffle on the spot before the limbs go limp.
            for (int k = 0; k < limbs.Length; k++)
            {
                LegSpec s = limbs[k];
                // The kick fades as e^(-2d). By d = 1.2 it is about 9% of its starting size, and
                // each limb kicks at its own rate so the four stay out of step.
                float kick = Mathf.Sin(t * (16f + k * 3f)) * 0.1f * Mathf.Exp(-d * 2f);
                Vector3 nat = s.Neutral;
                Vector3 dragged = new Vector3(nat.x * 0.4f, 0.4f + kick, nat.z * 0.5f);
                Reach(b, s, Vector3.Lerp(nat + Vector3.up * s.Sole, dragged, sprawl));
            }
        }
    }
}
