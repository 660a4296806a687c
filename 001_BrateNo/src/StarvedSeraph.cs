using UnityEngine;

namespace BrateNo
{
    // A membranous angel that never made it out. Thin blood wings with broken bone spurs,
    // stacked organ sacs hanging beneath the body, four dangling tendrils, and a face —
    // the only part still whole.
    public sealed class StarvedSeraph : MonsterSpecies
    {
        int root, body, face, wingL, wingR, organs;
        int tendril0;
        const int Tendrils = 4, TendrilSegs = 3;

        public StarvedSeraph()
        {
            Radius = 0.7f; HalfHeight = 1.2f; AttackRange = 1.6f;
            AttackDuration = 1.0f; AttackCooldown = 2.4f; Lunge = 1.6f;
            DeathDuration = 1.4f; SinkDuration = 0.9f; SpawnDuration = 1.2f;
            BloodColor = new Color(0.35f, 0.07f, 0.10f);
        }
        protected override RigBuilder MakeBuilder() => new RigBuilder(0.07f);
        protected override float GlowStrength => 2.6f;

        protected override void Build(RigBuilder b)
        {
            var wax    = Hex(0xD6D0BE);
            var bone   = Hex(0xACA28E);
            var pit    = Hex(0x0A0707);
            var blood  = Hex(0x1A1616);
            var bloodD = Hex(0x0E0B0B);
            var flesh  = Hex(0x2C2422);
            var org    = Hex(0x5A1A22);
            var orgD   = Hex(0x3C1016);
            var orgL   = Hex(0x7E2E36);
            var ash    = Hex(0x141012);
            var halo   = b.Glow(Hex(0xFFB020));
            var eye    = b.Glow(Hex(0xC85A0A));

            root  = b.Bone("Root", -1, Vector3.zero);
            body  = b.Bone("Body", root, new Vector3(0f, 30f, 0f));
            face  = b.Bone("Face", body, new Vector3(0f, 2f, 2f));
            wingL = b.Bone("WingL", body, new Vector3(-3f, 6f, -1f));
            b.Bone("WingHandL", wingL, new Vector3(-13f, 4f, -3f));
            wingR = b.Bone("WingR", body, new Vector3(3f, 6f, -1f));
            b.Bone("WingHandR", wingR, new Vector3(13f, 4f, -3f));
            organs = b.Bone("Organs", body, new Vector3(0f, -4f, 0f));
            b.Bone("Organs1", organs, new Vector3(0f, -6f, 0f));
            tendril0 = -1;
            var attach = new Vector3[]
                { new Vector3(-3f, -2f, 0f), new Vector3(3f, -2f, 0f), new Vector3(-1.5f, -3f, -1f), new Vector3(1.5f, -3f, 1f) };
            var yaw = new float[] { -25f, 25f, -10f, 12f };
            for (int k = 0; k < Tendrils; k++)
            {
                int prevBone = body; var pos = attach[k];
                for (int s = 0; s < TendrilSegs; s++)
                {
                    int tb = b.Bone($"Tendril{k}{s}", prevBone, pos,
                        s == 0 ? new Vector3(0f, 0f, yaw[k]) : new Vector3((k % 2 == 0 ? 25f : -25f), 0f, -yaw[k] * 0.8f));
                    // Only the first tendril bone is recorded. The later loops reach every segment
                    // as tendril0 + group * 3 + segment, so the tendril bones must be created in
                    // exactly this nested order, with no other bone made in between.
                    if (tendril0 < 0) tendril0 = tb;
                    prevBone = tb; pos = new Vector3(0f, -6f, 0f);
                }
            }

            // ---- torso block -------------------------------------------------
            var B = b[body];
            // The ribcage bulk.
            B.Ellipsoid(0f, 2f, -1.5f, 3.4f, 4.5f, 2.5f, orgD);
            // Collarbones and the ridge going up to the head.
            B.Ellipsoid(0f, 5f, -1f, 4.5f, 1.8f, 2f, bone);
            B.Grime(0.08f, 251);

            // ---- face (only whole part) --------------------------------------
            var F = b[face];
            // A narrow head going up and a jaw going down, ending in a blunt chin.
            for (int y = -9; y <= 7; y++)
            {
                float u = (y + 9) / 16f;
                // The jaw widens from 0.6 at y = -9 to 3.2 at y = 3, where u * 16 / 12 reaches 1.
                // The head then narrows to 1.5 at y = 7. Both branches give 3.2 at y = 3, so the
                // outline has no step there.
                float radY = y > 3 ? Mathf.Lerp(3.2f, 1.5f, (y - 3) / 4f) : Mathf.Lerp(0.6f, 3.2f, Mathf.Pow(u * 16f / 12f, 0.7f));
                // The depth never drops below 1.2, so the narrow chin and crown keep some
                // thickness.
                float radZ = Mathf.Max(1.2f, radY * 0.9f);
                F.Ellipsoid(0f, y, 0f, radY, 0.6f, radZ, wax);
            }
            // A long nose running down from the brow.
            F.Line(new Vector3(0f, 7f, -1f), new Vector3(0f, 9f, -3f), 0.8f, bone, 0.3f);
            // Dark eye sockets with a lit pupil, and a streak running down each cheek.
            for (int side = -1; side <= 1; side += 2)
            {
                F.Box(side, 2, 2, side * 2, 3, 2, pit);
                F.Set(side, 2, 2, eye);
                F.Line(new Vector3(side * 3f, 3f, 0f), new Vector3(side * 2f, -5f, 1f), 0f, bone, -1f);
            }
            // Glowing mouth with a lit slit below it.
            F.Box(-1, -6, 1, 1, -2, 2, halo);
            F.Box(0, -8, 1, 0, -6, 1, eye);
            // A row of little stitches down the cheek.
            for (int y = -6; y <= -2; y += 2) { F.Set(-1, y, 2, wax); F.Set(1, y, 2, wax); }
            F.Grime(0.05f, 252);

            // ---- wings: blood membrane between bone spurs --------------------
            for (int side = 0; side < 2; side++)
            {
                float m = side == 0 ? -1f : 1f;
                int wb = side == 0 ? wingL : wingR;
                // This must match the WingHandL/WingHandR offsets above, so the wrist spur and
                // webbing end where the outer wing bone pivots.
                var tip = new Vector3(m * 13f, 4f, -3f);
                var W0 = b[wb];
                // Shoulder webbing: wedge from the back of the body out to the wrist.
                VoxelArt.Triangle(W0, Vector3.zero, tip, new Vector3(m * 4f, -10f, -1f), blood);
                W0.Line(Vector3.zero, tip, 1f, wax, 0.8f);   // wrist spur from shoulder
                // wb + 1 is taken to be the hand bone made right after each wing bone. Reordering
                // the Bone calls would paint onto the wrong part.
                var W1 = b[wb + 1];
                // The wide outer leaf, tearing apart towards the bottom.
                var pts = new Vector3[]
                    { new Vector3(m * 9f, 2f, -2f), new Vector3(m * 10f, -8f, -3f), new Vector3(m * 6f, -16f, -3f),
                      new Vector3(m * -2f, -16f, -1f), new Vector3(m * -9f, -14f, 2f) };
                // This builds a fan of four triangles from the wrist through consecutive outline
                // points. Every other triangle is coloured flesh.
                for (int j = 0; j + 1 < pts.Length; j++)
                    VoxelArt.Triangle(W1, Vector3.zero, pts[j], pts[j + 1], j % 2 == 0 ? blood : flesh);
                // Radial broken-bone spurs.
                for (int j = 0; j < 4; j++)
                    W1.Line(Vector3.zero, pts[j], j == 0 ? 0.8f : 0.5f, j == 0 ? wax : bone, 0.2f);
                // Finger joints where the bones cross.
                W1.Ellipsoid(0f, 0f, 0f, 1.2f, 1.2f, 1.2f, wax);
                // Scallop the trailing edge between the spurs.
                for (int y = -14; y <= 14; y++)
                    if (VoxelArt.Hash(y, side, 253) < 0.35f)
                        W1.EraseBox(y, -18, -5, y, -9 + (int)(VoxelArt.Hash(y, side, 254) * 4f), 4);
                // Seeds 255/256 and 257/258 differ per side, so the two wings tear and stain
                // differently. Each hash seed in this method is used only once.
                VoxelArt.Drips(W1, -14, 14, -5, 4, -6, -18, 1, 5, bloodD, blood, 255 + side, 0.5f);
                W1.Grime(0.08f, 257 + side);
            }

            // ---- organs: stacked sacs hanging below the body -----------------
            for (int side = 0; side < 2; side++)
            {
                // organs + side selects Organs for side 0 and its child Organs1 for side 1. The
                // second stack hangs 6 voxels below the first and is drawn slightly smaller.
                var O = b[organs + side];
                for (int k = 0; k < 3; k++)
                {
                    float o = -k * 2.2f - 1f;
                    float rr = (side == 0 ? 2.6f : 2f) - k * 0.25f;
                    O.Ellipsoid(0f, o, 0f, rr, 1.3f, rr * 0.9f, k % 2 == 0 ? org : orgL);
                    O.Ellipsoid(0f, o - 1.1f, 0f, rr * 0.7f, 0.5f, rr * 0.6f, orgD);
                }
                O.Line(Vector3.zero, new Vector3(0f, -6f, 0f), 0.6f, orgD, -1f);
                VoxelArt.Drips(O, -2, 2, -2, 2, -1, -7, 1, 3, orgD, org, 259 + side, 0.4f);
                O.Grime(0.08f, 261 + side);
            }

            // ---- tendrils: thin strands, thicker at each root ----------------
            for (int k = 0; k < Tendrils * TendrilSegs; k++)
            {
                var Tt = b[tendril0 + k];
                // This assumes TendrilSegs is 3. Every third bone is a tendril root and is drawn
                // thicker.
                float r = k % 3 == 0 ? 0.6f : 0.4f;
                Tt.Line(Vector3.zero, new Vector3(0f, -6f, 0f), r, ash, r * 0.7f);
            }
        }

        public override void OnAttack(Enemy e)
        {
            // The squared distance is compared with 20 squared, so attacks beyond 20 units stay
            // silent. Without a player there is no sound.
            if (Player.Instance != null && (e.Position - Player.Instance.Position).sqrMagnitude < 20f * 20f)
                Sfx.Play(SfxId.Shriek, 0.35f, Random.Range(0.6f, 0.7f), 0.05f);
        }

        public override void OnDeath(Enemy e) => Sfx.Play(SfxId.Shriek, 0.40f, 0.45f, 0.05f);

        public override void Vocalize(Enemy e, float volume) =>
            Sfx.Play(SfxId.Shriek, volume * 0.6f, Random.Range(0.5f, 0.6f), 0.04f);

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            // The per-body seed shifts every oscillator, so several seraphs do not hover in step.
            float dt = i.Dt; var time = i.Time + b.Seed;
            float speed = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float attack = i.Attack;
            // Wing snap: a sharp flap inside the strike, then the wings stay open a beat longer.
            float snap = attack >= 0f ? ProcAnim.Bump(Mathf.Clamp01(attack / 0.6f)) : 0f;
            float recover = attack >= 0f ? ProcAnim.Bump(Mathf.Clamp01((attack - 0.45f) / 0.55f)) : 0f;
            // Inverted so that it is 1 at the start of spawning and 0 once done. The body starts
            // raised by 0.6 and settles.
            float spawn = 1f - i.Spawn;
            float death = i.Death;
            // The collapse is complete at death 0.7. The remaining death time holds the fallen
            // pose.
            float die = death >= 0f ? ProcAnim.Smooth01(death / 0.7f) : 0f;
            float v = Rig.VoxelSize;

            float hover = Mathf.Sin(time * 2.2f);
            Offset(b, body, new Vector3(Mathf.Sin(time * 0.7f) * 0.06f,
                                        hover * 0.12f * (1f - die) - recover * 0.9f - die * 26f * v + spawn * 0.6f, 0f));
            float pitch = Mathf.Clamp(speed * 3f, 0f, 18f) + recover * 25f + b.HitPitch.Value * 0.4f + die * 60f;
            Rot(b, body, pitch, 0f, Mathf.Sin(time * 0.5f) * 3f + Bank(b, 0.01f, 18f) + b.HitRoll.Value * 0.4f);

            var look = LookAngles(b[face], i.Target + Vector3.up * 0.5f);
            // Gaze tracking is switched off entirely once death has begun, not faded.
            float alive = death >= 0f ? 0f : 1f;
            Rot(b, face, Mathf.Clamp(look.y, -40f, 30f) * 0.6f * alive - pitch * 0.4f - snap * 15f,
                Mathf.Clamp(look.x, -50f, 50f) * 0.7f * alive, Mathf.Sin(time * 0.8f) * 6f + Mathf.Sin(time * 37f) * 3f * snap);

            // Wings beat with the hover, snap on the strike and fold down in death.
            float flap = hover * 14f * (1f - die);
            for (int side = 0; side < 2; side++)
            {
                float m = side == 0 ? -1f : 1f;
                int wb = side == 0 ? wingL : wingR;
                float beat = flap + snap * 15f - recover * 10f - die * 40f;
                // Spread narrows during the snap, widens during recovery, and opens further in
                // death.
                float spread = 10f - snap * 15f + recover * 35f + die * 20f;
                Rot(b, wb, 0f, m * spread, m * beat);
                // The outer wing lags the hover by a phase of 0.7 to 0.9, which gives the flap a
                // trailing whip.
                Rot(b, wb + 1, Mathf.Sin(time * 2.2f - 0.7f) * 6f, m * spread * 0.5f,
                    m * (Mathf.Sin(time * 2.2f - 0.9f) * 10f - die * 30f));
            }

            // The organ sacs lag behind the body's motion.
            float yard  = b.S0.Step(-b.LocalVelocity.z * 8f, 1f, 0.35f, dt);
            float pitch2 = b.S1.Step(b.LocalVelocity.x * 8f, 1f, 0.35f, dt);
            Rot(b, organs, yard - pitch * 0.7f + Mathf.Sin(time * 1.3f) * 4f, 0,
                pitch2 + Mathf.Sin(time * 1.1f) * 5f);
            Rot(b, organs + 1, yard * 0.6f + Mathf.Sin(time * 1.3f - 0.8f) * 6f, 0,
                Mathf.Sin(time * 1.1f - 0.8f) * 6f);

            for (int k = 0; k < Tendrils * TendrilSegs; k++)
            {
                // Segment and group come from k in the same order the bones were built. This also
                // assumes TendrilSegs is 3.
                int seg = k % 3, gp = k / 3;
                float f = Mathf.Sin(time * 1.4f - seg * 0.9f + gp * 1.7f) * (8f + seg * 6f);
                // The root segment of each tendril follows the organs' sway.
                RotBind(b, tendril0 + k,
                        f + (seg == 0 ? yard - pitch * 0.7f : 0f),
                        0f,
                        Mathf.Sin(time * 1.1f - seg + gp) * 8f + (seg == 0 ? pitch2 : 0f));
            }
        }
    }
}
