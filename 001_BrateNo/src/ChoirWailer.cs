/*
 * Builds and animates a three-headed voxel monster with a five-segment tail and two digit-fanned
 * arms, and plays its shriek sounds. Build creates the bone chain and then paints each bone's
 * voxel grid, storing bone indices in fields that Animate later reads every frame. Animate turns
 * distance, attack, death and spawn progress into a few blend weights (near, strike, deathAmt,
 * deathCollapse, spawnAmt, gape) and uses them to drive every bone. The sound hooks play the
 * Shriek effect at different volumes and pitch ranges.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// THE CHOIR-WAILER
    ///
    /// A hunched, three-headed wailer: skull-pale heads with glowing eye pits
    /// on a dark seated body, a tapering tail that frays into ribbons at its
    /// tip, and two long arms ending in fans of digits. It shrieks when it
    /// strikes, when it dies and when it calls out.
    /// </summary>
    public sealed class ChoirWailer : MonsterSpecies
    {
        /// <summary>
        /// Bone indices returned by b.Bone; the other tail segments and both forearms are never
        /// stored, and are reached as tail0 + i and armL/armR + 1.
        /// </summary>
        private int root, body, tail0;
        private readonly int[] head = new int[3];
        private readonly int[] jaw = new int[3];
        private int armL, armR;

        /// <summary>
        /// Sets both how many tail bones Build creates and the taper width h = TailSegments - i,
        /// and it is also used as the divisor for tail drag in Animate.
        /// </summary>
        private const int TailSegments = 5;

        public ChoirWailer()
        {
            Radius = 0.6f; HalfHeight = 0.9f;
            AttackRange = 1.5f; AttackDuration = 0.9f; AttackCooldown = 1.8f; Lunge = 1.5f;
            DeathDuration = 1.3f; SpawnDuration = 1.0f;
            BloodColor = new Color(0.4f, 0.42f, 0.45f);
        }

        protected override RigBuilder MakeBuilder() { return new RigBuilder(0.07f); }
        protected override float GlowStrength { get { return 2.0f; } }

        protected override void Build(RigBuilder b)
        {
            Color flesh = Hex(0x1C1A1E), bruise = Hex(0x111013);
            Color tuft = Hex(0x0A090B), shade = Hex(0x2C2830);
            Color bone = Hex(0xD6D0BE), boneDim = Hex(0xA8A090);
            Color socket = Hex(0x050404), jawInner = Hex(0x050202);
            Color fang = Hex(0xC9C1AC);
            Color arm = Hex(0x2A2420);
            Color glow = b.Glow(Hex(0xFFB020));

            // --- body bones ---
            root = b.Bone("Root", -1, Vector3.zero);
            body = b.Bone("Body", root, new Vector3(0f, 17f, 0f));

            // The outer heads turn 22 degrees outward and roll against that turn by 0.4 of it, so
            // head 0 gets rotation (0, -22, 8.8).
            Vector3[] hp = new Vector3[] { new Vector3(-4f, 4f, 1f), new Vector3(0f, 6f, 2f), new Vector3(4f, 4f, 1f) };
            float[] heads = new float[] { -22f, 0f, 22f };
            for (int i = 0; i < 3; i++)
            {
                head[i] = b.Bone("Head" + i, body, hp[i], new Vector3(0f, heads[i], heads[i] * -0.4f));
                jaw[i] = b.Bone("Jaw" + i, head[i], new Vector3(0f, -1f, 3f));
            }
            // Each later segment is parented to tail0 + i - 1. This works only because Bone
            // returns consecutive indices and no other bone is created inside this loop.
            tail0 = b.Bone("Tail0", body, new Vector3(0f, -5f, -1f), new Vector3(15f, 0f, 0f));
            for (int i = 1; i < TailSegments; i++)
                b.Bone("Tail" + i, tail0 + i - 1, new Vector3(0f, -4f, -1f), new Vector3(12f, 0f, 0f));
            // ForeL is created straight after ArmL, so its index is armL + 1. Build and Animate
            // both rely on that.
            armL = b.Bone("ArmL", body, new Vector3(-6f, 0f, 3f));
            b.Bone("ForeL", armL, new Vector3(0f, -5f, 0f));
            armR = b.Bone("ArmR", body, new Vector3(6f, 0f, 3f));
            b.Bone("ForeR", armR, new Vector3(0f, -5f, 0f));

            // --- body: a seated tube ---
            VoxelGrid g = b[body];
            g.Ellipsoid(0f, -1f, 0f, 6.5f, 6.5f, 4.5f, flesh);
            g.Ellipsoid(0f, 4f, 0.5f, 7.5f, 3.5f, 4.5f, flesh);
            // Seven bruise stripes, one every second column from x = -6 to 6.
            for (int x = -6; x <= 6; x += 2)
                g.Tint(x, -6, -5, x, 6, 5, bruise);
            g.Tint(-7, -6, -5, 7, -4, 5, tuft);
            // The trailing integers here and in Grime are per-part seeds. The loops add i to them,
            // so each head, jaw and tail segment gets its own pattern.
            VoxelArt.Drips(g, -7, 7, -5, 5, -2, -6, 1, 4, bruise, tuft, 301, 0.6f);
            VoxelArt.Tufts(g, new Vector3(0f, -0.5f, -0.85f), 2, 0.2f, bruise, shade, 302);
            g.Grime(0.1f, 303);

            // --- three heads + bleached skull masks ---
            for (int i = 0; i < 3; i++)
            {
                // The middle head is scaled up by 15%.
                float sk = (i == 1) ? 1.15f : 1f;
                g = b[head[i]];
                g.Ellipsoid(0f, 2f, 1.5f, 2.6f * sk, 3.4f * sk, 2.5f * sk, bone);
                g.Tint(-3, -2, -2, 3, 0, 4, boneDim);
                for (int s = -1; s <= 1; s += 2)
                {
                    // For s = -1 the socket spans x -1..-2, and for s = 1 it spans x 1..2. The
                    // next line then overwrites one socket voxel with the glow colour.
                    g.Box(s, 2, 3, s * 2, 4, 3, socket);
                    g.Set(s, 3, 3, glow);
                }
                g.Set(0, 1, 3, socket);
                // The mouth is carved out after the skull is painted, so it also removes any tint
                // inside that box.
                g.EraseBox(-1, -2, 2, 1, 0, 5);
                g.Grime(0.06f, 304 + i);

                g = b[jaw[i]];
                g.Box(-1, -6, -1, 1, 0, 1, bone);
                g.Box(-2, -1, -2, 2, 0, 1, boneDim);
                g.Box(0, -5, 1, 0, 0, 1, jawInner);
                g.Tint(-1, -6, -1, 1, -5, 1, boneDim);
                g.Grime(0.05f, 307 + i);
            }

            // --- tail: tapers; last segment ribbonizes ---
            for (int i = 0; i < TailSegments; i++)
            {
                g = b[tail0 + i];
                // h is the half-width: 5, 4, 3, 2 and 1 from the base to the tip. The depth Max(0,
                // 2 - i) gives 2, 1, 0 and 0 for the boxed segments.
                int h = TailSegments - i;
                if (i < TailSegments - 1)
                {
                    g.Box(-h, -4, -2, h, 0, Mathf.Max(0, 2 - i), flesh);
                    g.Tint(-h, -4, -2, -h, 0, 2, bruise);
                    g.Tint(h, -4, -2, h, 0, 2, bruise);
                }
                else
                {
                    for (int x = -h; x <= h; x++)
                        for (int z = -1; z <= 0; z++)
                        {
                            // Each ribbon column hangs 2 plus the truncated value of 6 times a
                            // hash of its position. Its colour is chosen from a second hash.
                            int l = 2 + (int)(VoxelArt.Hash(x, z, 309) * 6f);
                            g.Box(x, -l, z, x, 0, z, VoxelArt.Hash(x, z, 310) > 0.5f ? flesh : bruise);
                        }
                }
                VoxelArt.Drips(g, -h, h, -2, 2, -3, -5, 1, 3, bruise, tuft, 311 + i, 0.35f);
                g.Grime(0.08f, 316 + i);
            }

            // --- arms: two long bones with fans of digits ---
            foreach (int root0 in new int[] { armL, armR })
            {
                g = b[root0];
                g.Box(-1, -1, -1, 1, 0, 1, bruise);
                g.Line(Vector3.zero, new Vector3(0f, -5f, 0f), 0.4f, fang);
                g = b[root0 + 1];
                g.Line(Vector3.zero, new Vector3(0f, -5f, 0f), 0.4f, fang);
                // The digits run from the forearm tip at y = -5 to x = -1.4, 0 and 1.4 at y = -10.
                for (int d = -1; d <= 1; d++)                    // 3 digits, spread ±1.4
                    g.Line(new Vector3(0f, -5f, 0f), new Vector3(d * 1.4f, -10f, 1f), 0f, fang);
                // Rounding the x values gives -1, 0 and 1, which puts a dark voxel just below each
                // digit tip.
                for (int d = -1; d <= 1; d++)
                    g.Set(Mathf.RoundToInt(d * 1.4f), -11, 1, arm);
            }
        }

        public override void OnAttack(Enemy e)
        {
            // two-voiced shriek, only when the player is near
            if (Player.Instance != null
                && (e.Position - Player.Instance.Position).sqrMagnitude < 18f * 18f)
            {
                // The two shrieks overlap: one is pitched down to 0.85–0.95 and one up to
                // 1.25–1.4.
                Sfx.Play(SfxId.Shriek, 0.35f, Random.Range(0.85f, 0.95f), 0.05f);
                Sfx.Play(SfxId.Shriek, 0.25f, Random.Range(1.25f, 1.4f), 0.05f);
            }
        }

        public override void OnDeath(Enemy e)
        {
            Sfx.Play(SfxId.Shriek, 0.4f, Random.Range(1.1f, 1.3f), 0.08f);
        }

        public override void Vocalize(Enemy e, float volume)
        {
            Sfx.Play(SfxId.Shriek, volume * 0.8f, Random.Range(0.8f, 1.2f), 0.06f);
        }

        public override void Animate(MonsterBody b, ref MonsterInput i)
        {
            // Adding b.Seed offsets the time, so several wailers don't sway in step.
            float ph = i.Time + b.Seed;
            float sp = new Vector2(b.LocalVelocity.x, b.LocalVelocity.z).magnitude;
            float v = Rig.VoxelSize;

            float near = ProcAnim.SmoothRange(10f, 3f, i.Distance);
            float strike = i.Attack >= 0f ? ProcAnim.Bump(i.Attack) : 0f;
            // A negative i.Death means the monster is alive. deathAmt reaches its full value at
            // i.Death = 0.5, while deathCollapse starts at 1 and falls to 0 as i.Death reaches 1.
            float deathAmt = i.Death >= 0f ? ProcAnim.Smooth01(i.Death / 0.5f) : 0f;
            float deathCollapse = i.Death >= 0f ? Mathf.Clamp01(1f - i.Death) : 0f;
            float spawnAmt = 1f - i.Spawn;

            // --- body: sway, pitch from speed, strikes and hits ---
            Offset(b, root, new Vector3(
                Mathf.Sin(ph * 0.8f) * 0.05f,
                (Mathf.Sin(ph * 1.4f) * 0.14f + Mathf.Sin(ph * 0.6f) * 0.06f) * (1f - deathAmt) - deathAmt * 0.5f, 0f));
            // Forward pitch in degrees. For example, a speed of 4 gives 12, and a full strike adds
            // 18, giving 30. When dying it blends toward 70.
            float vel = Mathf.Clamp(sp * 3f, 0f, 20f) + strike * 18f + b.HitPitch.Value * 0.6f;
            vel = Mathf.Lerp(vel, 70f, deathAmt);
            Rot(b, root,
                ProcAnim.Wobble(ph * 0.5f, 2f) * 4f,
                0f,
                ProcAnim.Wobble(ph * 0.4f, 5f) * 5f + Bank(b, 0.01f, 20f));
            // The fast sine at 47 adds a shudder that is only present while deathCollapse is above
            // zero.
            Rot(b, body, vel,
                     0f, b.HitRoll.Value * 0.5f + Mathf.Sin(ph * 47f) * 5f * deathCollapse);
            // The heads open their jaws by whichever is larger: closeness plus the strike, or the
            // death and spawn weights.
            float gape = Mathf.Max(near * 0.6f + strike, Mathf.Max(deathCollapse, spawnAmt));

            // --- heads: each seeks the target, then gapes ---
            for (int i0 = 0; i0 < 3; i0++)
            {
                // The jitter frequencies are 29, 33 and 37 for the three heads, so they don't move
                // together.
                float itch = Mathf.Sin(ph * (29f + i0 * 4f)) * (near * 2f + strike * 6f + deathCollapse * 9f);
                Vector2 look = MonsterSpecies.LookAngles(b[head[i0]], i.Target);
                RotBind(b, head[i0],
                    Mathf.Clamp(look.y, -30f, 30f) * 0.5f * (1f - deathAmt) - vel * 0.5f + itch * 0.4f,
                    Mathf.Clamp(look.x, -40f, 40f) * 0.4f * (1f - deathAmt),
                    ProcAnim.Wobble(ph * (0.5f + i0 * 0.13f), i0 * 3f) * 16f + itch);
                Rot(b, jaw[i0], -4f + itch * 0.3f, 0f, 0f);
                // The jaw stretches vertically by about 7% in a slow breathing cycle, plus 0.8 of
                // gape. It narrows by up to 15% in x and drops by gape voxels.
                float openAmt = 1f + Mathf.Sin(ph * 1.1f + i0 * 2f) * 0.07f + gape * 0.8f;
                b[jaw[i0]].localScale = new Vector3(1f - gape * 0.15f, openAmt, 1f);
                Offset(b, jaw[i0], new Vector3(0f, -gape * v, 0f));
            }

            // --- tail: drag by velocity ---
            float drag = Mathf.Clamp(sp * 5f, 0f, 30f);
            for (int i1 = 0; i1 < TailSegments; i1++)
            {
                float ph0 = i1 * 0.8f;
                float px = Mathf.Sin(ph * 2.3f - ph0) * (6f + i1 * 4f);
                float py = Mathf.Sin(ph * 1.7f - ph0 * 0.9f) * (5f + i1 * 4f);
                // The drag pitch grows along the chain. With drag 30, the segments get -3, -6, -9,
                // -12 and -15 degrees, and the swing amplitude also grows toward the tip.
                RotBind(b, tail0 + i1,
                    -drag / TailSegments * (i1 + 1) * 0.5f + px * (1f - deathAmt * 0.7f) - deathAmt * 10f,
                    py, py * 0.4f);
            }

            // --- arms: swing out and down when striking or when the target is close ---
            for (int i1 = -1; i1 <= 1; i1 += 2)
            {
                // i1 = -1 selects the left arm and 1 the right; it also mirrors the roll sign
                // below.
                int shoulder = i1 < 0 ? armL : armR;
                float lim = Mathf.Sin(ph * 1.5f + i1) * 10f;
                float litU = Mathf.Max(strike, near * 0.4f);
                // As litU rises to 1, the shoulder pitch blends to -90. Spawning adds a further
                // -60.
                Rot(b, shoulder, Mathf.Lerp(-vel + 12f + lim, -90f, litU) + spawnAmt * -60f, 0f,
                    i1 * (14f + litU * -6f + deathAmt * 30f)); // streamer splays sideways
                // The forearm pitch blends from a swinging 20–45 degrees down to 5 as litU rises,
                // and the death bend adds -50.
                Rot(b, shoulder + 1,
                    -Mathf.Lerp(20f + Mathf.Abs(Mathf.Sin(ph * 2.1f + i1)) * 25f, 5f, litU) - deathAmt * 50f,
                    0f, 0f);
            }
        }
    }
}
