using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Photographer: the camera is the weapon. The ability dashes him along his aim
    // and fires three flash pops that dazzle everything around him; once mastered,
    // every enemy still in the light is snapped into a silhouette, and once awakened
    // the pops burn as well. Developed silhouettes circle him until they are used.
    public class PhotographerKit : CharacterKit
    {
        public static readonly Color Flash = new Color(0.92f, 0.95f, 1f);
        public static readonly Color Ghost = new Color(0.75f, 0.85f, 1f);
        public static readonly Color Spare = new Color(1f, 0.8f, 0.45f);
        public static readonly Color Reprint = new Color(0.5f, 0.58f, 0.75f);
        static readonly Color ReelArm = new Color(0.24f, 0.24f, 0.27f);

        // The camera's cine reels: the back reel spins while the reel look is up,
        // the front one joins from tier 2.
        readonly Transform[] reels = new Transform[2];
        readonly SkinSpinner[] spinners = new SkinSpinner[2];

        float flickerRange = 8f;
        Vector3 flickerDir = Vector3.forward;

        // Developed work — each silhouette on the roll.
        readonly List<Silhouette> film = new List<Silhouette>();
        readonly HashSet<Enemy> snapped = new HashSet<Enemy>();
        /// <summary>
        /// 3 slots, plus 2 per rank of "memory".
        /// </summary>
        public int Capacity => 3 + 2 * Rank("memory");       // developed posters he carries
        public bool DoubleExposure => Rank("double") > 0;
        public int Developed => film.Count;
        public float ConeScale = 1f;        // fusion hook
        public int GhostPierceBonus = 0;    // fusion hook
        public bool SilhouettesShootOnly = false;   // fusion hook

        Light flashLight;
        float flashGlow;
        float galleryAngle;

        // The strobe ability's state.
        bool strobing;
        float strobeTimer;
        int strobes;

        // The holy look on the lens bulb: a halo over the bulb and sparkles
        // lifting off it, stronger with each tier.
        LadleHalo dishHalo;
        int holyTier;
        float holyMotes;                // the swinging flecks, in particles/sec

        protected override void Awake()
        {
            base.Awake();
            Transform fl = Rig != null ? Rig.Point("Flash") : null;
            if (fl != null)
            {
                flashLight = fl.gameObject.AddComponent<Light>();
                flashLight.type = LightType.Point;
                flashLight.color = Flash;
                flashLight.range = 14f;
                flashLight.intensity = 0f;
                flashLight.shadows = LightShadows.None;
            }
        }

        void UpdateHalo(float dt, int level)
        {
            int want = PhotoLooks.Tier(level);
            // Tier changes are tracked both ways, but the flourish plays only on a rise. A drop
            // just records the new tier.
            if (want != holyTier)
            {
                bool up = want > holyTier;
                holyTier = want;
                if (up) HolyTierUp(want);
            }

            Transform lens = Rig != null ? Rig.Point("Flash") : null;
            // The bulb gets its halo the first time it glows.
            if (want > 0 && dishHalo == null && lens != null)
            {
                dishHalo = LadleHalo.Over(this, lens);
                // The halo goes on layer 31, the same layer as the other camera looks.
                KitchenHalo.SetLayer(dishHalo.transform, 31);
            }
            if (dishHalo != null) dishHalo.Tier = want;

            if (want <= 0 || lens == null) return;

            // Sparkles accumulate fractionally: 3 per second at tier 1, rising by 1.5 per tier.
            // Whole ones are emitted and the remainder carries over.
            holyMotes += dt * (1.5f + 1.5f * want);
            if (holyMotes < 1f) return;
            Color c = PhotoLooks.Halo(want);
            using (AttackFx.Scope fx = AttackFx.Begin())
                while (holyMotes >= 1f)
                {
                    holyMotes -= 1f;
                    Fx.Burst(FxKind.Puff, lens.position + Random.insideUnitSphere * 0.1f,
                        c, 1, 0.25f, 0.04f + 0.01f * want, 1.1f);
                }
        }

        void HolyTierUp(int tier)
        {
            Color c = PhotoLooks.Halo(tier);
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                KitchenBeam.Play(Feet, 1.1f + 0.15f * tier, 7f + tier, c, 0.7f);
                Fx.Ring(Feet + Vector3.up * 0.1f, c, 2f + 0.3f * tier, 28, 0.35f);
                Fx.Burst(FxKind.Spark, Bulb, c, 14 + 3 * tier, 5f, 0.12f, 0.45f, 0.15f);
            }
            if (dishHalo != null) dishHalo.Flare(1f);
            flashGlow = Mathf.Max(flashGlow, 1.2f);
            Popup(PhotoLooks.HolyName(tier), c, 1.25f);
            Sfx.Play(SfxId.StingHoly, 0.3f, 1.05f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        // Every holy shot flares the halo — more tiers, a brighter, bigger bloom.
        void HaloFlash(int level)
        {
            int t = PhotoLooks.Tier(level);
            if (dishHalo != null) dishHalo.Flare(0.7f + 0.06f * t);
            Fx.Burst(FxKind.Spark, Bulb, Color.Lerp(PhotoLooks.Halo(t), Color.white, 0.3f),
                6 + 2 * t, 3f, 0.08f, 0.3f, 0.06f);
        }

        // Holy captures lift sparkles off the victim; silhouettes carrying the
        // flagged capture bit also get a ring and a chime.
        void HolyCapture(Silhouette s, Enemy e, int level)
        {
            int t = PhotoLooks.Tier(level);
            Color c = PhotoLooks.Halo(t);
            Fx.Burst(FxKind.Spark, e.Position + Vector3.up * 0.3f,
                Color.Lerp(c, Color.white, 0.3f), 3 + t, 2.5f, 0.08f, 0.35f, 0.15f);
            // Bit 8 of the capture mask is the one that adds the ring and chime.
            if ((s.CapturedMask & 8) != 0)
            {
                Fx.Ring(e.FeetPosition + Vector3.up * 0.1f, c, 0.8f + 0.1f * t, 14, 0.2f);
                Sfx.Play(SfxId.Ding, 0.06f, 1.9f, 0.1f);
            }
        }

        public void HaloRing(float radius, int level)
        {
            // Level is floored at 1, so the ring always uses at least the tier of level 1, even
            // with no holy look.
            int t = PhotoLooks.Tier(Mathf.Max(1, level));
            Color c = PhotoLooks.Halo(t);
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                Fx.Ring(Feet + Vector3.up * 0.15f, c, radius * 0.9f, 36, 0.4f);
                Fx.Ring(Feet + Vector3.up * 0.6f, Color.Lerp(c, Color.white, 0.5f),
                    radius * 0.6f, 28, 0.3f);
                KitchenBeam.Play(Feet, 1.4f + 0.15f * t, 9f + t, c, 0.6f);
            }
            if (dishHalo != null) dishHalo.Flare(1.5f);
            Sfx.Play(SfxId.StingHoly, 0.25f, 1.25f, 0.06f);
        }

        // Null until the weapon is dealt.
        public SayCheeseWeapon Camera
        {
            get
            {
                // The lookup is cached only once it succeeds. Until the weapon is dealt it is
                // retried on every access.
                if (cameraWeapon == null && Player != null && Player.Weapons != null)
                    cameraWeapon = Player.Weapons.Get(typeof(SayCheeseWeapon)) as SayCheeseWeapon;
                return cameraWeapon;
            }
        }
        SayCheeseWeapon cameraWeapon;

        // The camera's looks mount on the flash bulb; at zap tiers the bulb crackles.
        Transform cameraLooks;
        RopeFire dishFire;
        int fireTier, zapTier;
        int jolts;                     // strobe jolt arcs left to play
        float crackle, joltTimer;

        Vector3 Bulb => Rig != null ? Rig.PointPosition("Flash") : transform.position + Vector3.up * 0.5f;
        Vector3 LensPoint => Rig != null ? Rig.PointPosition("Lens") : transform.position + Vector3.up * 0.5f;
        Vector3 Feet => transform.position + Vector3.down * 0.9f;

        void SetUpCameraLooks()
        {
            Transform mount = Rig != null ? Rig.Point("Flash") : null;
            if (mount == null) return;
            GameObject box = new GameObject("Camera Looks");
            box.transform.SetParent(mount, false);
            box.layer = 31;
            cameraLooks = box.transform;
            dishFire = box.AddComponent<RopeFire>().Ball(mount, 0.1f, 0.55f);
        }

        // Follows the current camera's look: fire, zap, holy and reel each have their
        // own tier, tier-up flourish and idle effect, and the flash light takes the
        // colour of the strongest one.
        void UpdateLooks(float dt)
        {
            if (dt <= 0f) return;
            SayCheeseWeapon cam = Camera;
            PhotoLook look = cam != null ? cam.Look : default(PhotoLook);
            // If there is no Flash mount, cameraLooks stays null and setup is retried each frame.
            if (look.Any && cameraLooks == null) SetUpCameraLooks();
            if (dishFire != null) dishFire.Level = look.Fire;

            int t = PhotoLooks.Tier(look.Fire);
            if (t != fireTier)
            {
                bool up = t > fireTier;
                fireTier = t;
                if (up) FireTierUp(look.Fire, t);
            }
            t = PhotoLooks.Tier(look.Zap);
            if (t != zapTier)
            {
                bool up = t > zapTier;
                zapTier = t;
                if (up) ZapTierUp(t);
            }
            // Zap tier is settled above first, so a tier-up and the crackle rate agree within the
            // same frame.
            if (zapTier > 0) Crackle(dt);
            if (jolts > 0) Jolt(dt);
            UpdateHalo(dt, look.Holy);
            UpdateReels(dt, look.Reel);

            // When several looks are active, the light colour follows this fixed priority: fire,
            // then zap, holy and reel.
            if (flashLight != null)
                flashLight.color = look.Fire > 0 ? PhotoLooks.FireLight
                    : look.Zap > 0 ? PhotoLooks.ZapLight
                    : look.Holy > 0 ? PhotoLooks.HolyLight
                    : look.Reel > 0 ? PhotoLooks.ReelLight
                    : Flash;
        }

        void FireTierUp(int level, int tier)
        {
            FireRopeLook look = FireRopeLooks.For(level);
            if (dishFire != null) dishFire.Ignite();
            flashGlow = Mathf.Max(flashGlow, 1.2f);
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                RopeFire.Burst(Bulb, level, 1.6f);
                RopeFire.Ring(Feet, level, 2.2f + 0.3f * tier);
            }
            Popup(PhotoLooks.FireName(tier), look.Outer, 1.25f);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.2f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        void ZapTierUp(int tier)
        {
            Color c = PhotoLooks.Arc(tier);
            Vector3 f = Bulb;
            flashGlow = Mathf.Max(flashGlow, 1.2f);
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                ZapArc.Play(f, LensPoint, c, 0.25f, 0.06f);
                // Tier-up throws 3 + tier stray arcs besides the one to the lens.
                for (int i = 0; i < 3 + tier; i++)
                    ZapArc.Play(f, f + Random.onUnitSphere * 1.2f, c, 0.2f, 0.05f);
                Fx.Burst(FxKind.Spark, f, c, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
                Fx.Ring(Feet, c, 2f + 0.3f * tier, 24, 0.35f);
            }
            Popup(PhotoLooks.ZapName(tier), c, 1.25f);
            Sfx.Play(SfxId.Zap, 0.5f, 1.1f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        // Idle crackle off the bulb, faster with the zap tier: at tier 3+ some arcs
        // reach the lens, at tier 4+ some reach the ground at his feet.
        void Crackle(float dt)
        {
            crackle -= dt;
            if (crackle > 0 || Rig == null) return;
            // Sets the gap to the next arc. It is 0.45 s at tier 1 and 0.08 s at tier 5, then
            // scaled by a random factor of 0.6–1.4. Lerp clamps, so tiers above 5 keep the 0.08 s
            // base.
            crackle = Mathf.Lerp(0.45f, 0.08f, (zapTier - 1) / 4f) * Random.Range(0.6f, 1.4f);
            Vector3 a = Bulb;
            Color c = PhotoLooks.Arc(zapTier);
            float w = 0.022f + 0.008f * zapTier;
            float r = Random.value;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                // One roll picks the target. At tier 3+ a roll under 0.30 reaches the lens. At
                // tier 4+ a roll from 0.30 to 0.55 (25%) reaches the ground. Every other roll
                // throws a short arc outward.
                if (zapTier >= 3 && r < 0.30f)
                {
                    ZapArc.Play(a, LensPoint, c, 0.08f, w);
                }
                else if (zapTier >= 4 && r < 0.55f)
                {
                    Vector2 fp = Random.insideUnitCircle * 0.8f;
                    ZapArc.Play(a, Feet + new Vector3(fp.x, -0.05f, fp.y), c, 0.09f, w);
                }
                else
                {
                    ZapArc.Play(a, a + Random.onUnitSphere * (0.2f + 0.07f * zapTier), c, 0.06f, w);
                }
                Fx.Burst(FxKind.Spark, a, c, 1 + zapTier / 2, 2f, 0.05f, 0.15f, 0.04f);
            }
        }

        int reelTier;
        void UpdateReels(float dt, int level)
        {
            int t = PhotoLooks.Tier(level);
            // BuildReels can return without building anything (no lens or lens parent). In that
            // case it is retried each frame while the tier is above zero.
            if (t > 0 && reelRig == null) BuildReels();
            if (t != reelTier)
            {
                bool up = t > reelTier;
                reelTier = t;
                if (up) ReelTierUp(t);
            }
            if (reelRig != null)
            {
                bool on = t > 0;
                // The whole rig is hidden at tier 0 but kept built, so it can come back without
                // being rebuilt.
                if (reelRig.gameObject.activeSelf != on) reelRig.gameObject.SetActive(on);
                if (on)
                {
                    if (reelShown != t) ShowReels(t);
                    reelBoost = Mathf.MoveTowards(reelBoost, 0f, dt * 2.5f);
                    // Tier 1 spins at 220°/s. A fresh boost of 1 multiplies that by 4 (880°/s),
                    // and the boost decays to nothing in 0.4 s. The front reel turns 1.2× faster.
                    float spin = (150f + 70f * t) * (1f + 3f * reelBoost);
                    for (int i = 0; i < 2; i++)
                        if (spinners[i] != null)
                            spinners[i].DegreesPerSecond = spin * (i == 0 ? 1f : 1.2f);
                }
            }
            if (flickers > 0) Flicker(dt);
        }

        // --- Gadget Engraving ----------------------------------------------
        const float FlickerGap = 0.083333336f;   // 1/12s
        Transform reelRig;
        LineRenderer filmLoop;
        int reelShown;
        int flickers;
        float reelBoost, flickerTimer;

        // Two cine reels on the lens housing, each on an arm, with a film loop
        // strung between them.
        void BuildReels()
        {
            Transform lens = Rig != null ? Rig.Point("Lens") : null;
            if (lens == null || lens.parent == null) return;
            reelRig = ModelKit.Pivot(lens.parent, "Cine Reels", Vector3.zero);

            Vector3[] at = { new Vector3(-0.02f, 0.235f, -0.08f), new Vector3(-0.02f, 0.225f, 0.075f) };
            float[] spoolR = { 0.13f, 0.11f };
            for (int i = 0; i < 2; i++)
            {
                reels[i] = ModelKit.Pivot(reelRig, i == 0 ? "Back Reel" : "Front Reel", at[i],
                    new Vector3(0f, 0f, 90f));            // axle laid along the camera's length
                Transform spin = ModelKit.Pivot(reels[i], "Spin", Vector3.zero);
                spin.localScale = Vector3.one * spoolR[i];
                OrbitWeapon.BuildSkinModel(spin, BladeSkin.Reel, 0, 3);
                spinners[i] = spin.gameObject.AddComponent<SkinSpinner>();

                // Each arm runs from height 0.14 up to its reel's axle and is centred halfway. The
                // back arm comes out 0.095 tall.
                ModelKit.Part(reelRig, PrimitiveType.Cube, ReelArm,
                    new Vector3(at[i].x, (0.14f + at[i].y) * 0.5f, at[i].z),
                    new Vector3(0.02f, at[i].y - 0.14f, 0.02f),
                    name: i == 0 ? "Back Arm" : "Front Arm");
            }

            // The film loop: six points on each wheel — the upper half of the back
            // reel and the lower half of the front one.
            GameObject loopObj = new GameObject("Film Loop");
            loopObj.transform.SetParent(reelRig, false);
            filmLoop = loopObj.AddComponent<LineRenderer>();
            filmLoop.useWorldSpace = false;
            filmLoop.loop = true;
            filmLoop.widthMultiplier = 0.018f;
            filmLoop.numCornerVertices = 2;
            filmLoop.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            filmLoop.receiveShadows = false;
            Vector3[] pts = new Vector3[12];
            for (int i = 0; i < 2; i++)
            {
                // The film sits just outside the spool. For the back reel this is 0.13 × 0.575 +
                // 0.004 ≈ 0.079.
                float rr = spoolR[i] * 0.575f + 0.004f;
                for (int k = 0; k < 6; k++)
                {
                    // Six points 36° apart. Each half faces away from the other reel (negative z
                    // for the back reel, positive z for the front one), so the closed loop wraps
                    // around the outside of both wheels.
                    float a = (i == 0 ? Mathf.Lerp(90f, 270f, k / 5f) : Mathf.Lerp(-90f, 90f, k / 5f)) * Mathf.Deg2Rad;
                    pts[i * 6 + k] = new Vector3(at[i].x + 0.012f, at[i].y + Mathf.Sin(a) * rr, at[i].z + Mathf.Cos(a) * rr);
                }
            }
            filmLoop.positionCount = pts.Length;
            filmLoop.SetPositions(pts);
            KitchenHalo.SetLayer(reelRig, 31);
            // Setting this to -1 makes the next UpdateReels call ShowReels whatever the tier is.
            reelShown = -1;
        }

        // The front reel and its arm show from tier 2, the film loop from tier 3
        // (glowing from 4), and the film turns gilt at 5.
        void ShowReels(int tier)
        {
            reelShown = tier;
            if (reels[0] != null) reels[0].gameObject.SetActive(true);
            // The back reel shows at every tier. The front reel and its arm show only from tier 2.
            if (reels[1] != null) reels[1].gameObject.SetActive(tier >= 2);
            Transform frontArm = reelRig.Find("Front Arm");
            if (frontArm != null) frontArm.gameObject.SetActive(tier >= 2);
            if (filmLoop != null)
            {
                filmLoop.enabled = tier >= 3;
                filmLoop.sharedMaterial = tier >= 4 ? Prims.GlowMat(PhotoLooks.FilmGlow) : Prims.Mat(PhotoLooks.FilmDark);
            }
            Material film = tier >= 5 ? Prims.GlowMat(PhotoLooks.Gilt) : Prims.Mat(PhotoLooks.FilmAmber);
            foreach (Renderer r in reelRig.GetComponentsInChildren<Renderer>(true))
                if (r.name == "Film") r.sharedMaterial = film;
        }

        void ReelTierUp(int tier)
        {
            reelBoost = 1f;
            Color hot = PhotoLooks.ReelLight;
            // The burst comes from the back reel when it exists, and from the bulb otherwise.
            Vector3 hub = reels[0] != null ? reels[0].position : Bulb;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Debris, hub, PhotoLooks.FilmDark, 8 + 2 * tier, 3.5f, 0.06f, 0.7f, 0.1f);
                Fx.Burst(FxKind.Debris, hub, PhotoLooks.FilmAmber, 6 + 2 * tier, 3f, 0.05f, 0.7f, 0.1f);
                Fx.Burst(FxKind.Spark, hub, hot, 10 + 2 * tier, 4f, 0.08f, 0.3f, 0.1f);
                Fx.Ring(Feet, hot, 2f + 0.3f * tier, 24, 0.35f);
            }
            flashGlow = Mathf.Max(flashGlow, 1f);
            // The timer starts at zero, so the first of the three tier-up flickers plays on the
            // next frame.
            flickers = 3;
            flickerTimer = 0f;
            flickerDir = transform.forward;
            flickerRange = 6f;
            OrbitWeapon blades = FusionHost.Instance != null ? FusionHost.Instance.Blades : null;
            if (blades != null) blades.Pulse(1f);
            Popup(PhotoLooks.ReelName(tier), hot, 1.25f);
            Sfx.Play(SfxId.Shutter, 0.5f, 0.8f, 0.06f);
            Sfx.Play(SfxId.Whoosh, 0.25f, 1.3f, 0.06f);
            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        // A reel shot queues a run of projector flickers along its aim line, and
        // from tier 3 spills film off the back reel.
        void ReelFlash(Vector3 lens, Vector3 dir, int level)
        {
            int t = PhotoLooks.Tier(level);
            reelBoost = 1f;
            // Sets the run length: tier 1 gives 1 flicker, tiers 2–3 give 2, tiers 4–5 give 3. The
            // first one waits one FlickerGap.
            flickers = 1 + t / 2;
            flickerTimer = FlickerGap;
            flickerDir = dir;
            flickerRange = Camera != null ? Camera.Range : 8f;
            if (t >= 3 && reels[0] != null)
                Fx.Burst(FxKind.Debris, reels[0].position, t >= 5 ? PhotoLooks.Gilt : PhotoLooks.FilmDark,
                    1 + t / 2, 2.5f, 0.05f, 0.5f, 0.05f);
        }

        void Flicker(float dt)
        {
            // The timer counts down inside the test. One flicker plays each time it runs out.
            if ((flickerTimer -= dt) > 0f) return;
            flickerTimer = FlickerGap;
            flickers--;
            flashGlow = Mathf.Max(flashGlow, 0.6f);
            Vector3 l = LensPoint;
            Color c = PhotoLooks.ReelLight;
            c.a = 0.3f;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                FlashRay.Play(l, l + flickerDir * flickerRange * 0.8f + Vector3.down * 0.5f,
                    0.5f + 0.08f * reelTier, c, 0.07f, false);
                Fx.Burst(FxKind.Puff, l + flickerDir * flickerRange * 0.45f + Vector3.down * 0.4f,
                    c, 2, 0.4f, 0.5f, 0.12f, flickerRange * 0.15f);
            }
            Sfx.Play(SfxId.ReelTick, 0.05f, 1.6f, 0.1f);
        }

        // A reel capture: a pale puff and sepia sparks tinted by the tier.
        void ReelCapture(Enemy e, int level)
        {
            int t = PhotoLooks.Tier(level);
            Fx.Burst(FxKind.Puff, e.Position, new Color(1f, 0.97f, 0.9f, 0.5f), 2, 0.3f, 0.35f, 0.12f, 0.1f);
            Fx.Burst(FxKind.Spark, e.Position, PhotoLooks.Sepia(t), 2 + t / 2, 2f, 0.06f, 0.2f, 0.15f);
        }

        public event System.Action<Silhouette, Enemy> Captured;

        public List<Silhouette> Film => film;

        public override void ResetFusionMods()
        {
            ConeScale = 1f;
            GhostPierceBonus = 0;
            SilhouettesShootOnly = false;
        }

        public override float AbilityCooldown => 4.5f;
        public override string MeterLabel => "FILM";
        /// <summary>
        /// Every silhouette on the roll counts here, reprints included, so the meter is clamped
        /// once film outnumbers Capacity.
        /// </summary>
        public override float MeterValue => Mathf.Clamp01((float)film.Count / Capacity);
        public override string MeterText => film.Count > 0
            ? $"{film.Count} ghost{(film.Count > 1 ? "s" : "")} developed" : "Empty roll";
        public override Color MeterColor => Ghost;

        void OnDestroy()
        {
            // Silhouettes still on the roll are destroyed along with him. Ones already handed out
            // by Develop are not.
            foreach (Silhouette s in film)
                if (s != null) Destroy(s.gameObject);
        }

        // A flash "pop" — the light flares each time he snaps.
        public void Pop(float strength = 1f)
        {
            flashGlow = Mathf.Max(flashGlow, strength);
            Vector3 flashPoint = Rig != null ? Rig.PointPosition("Flash") : transform.position;
            Fx.Burst(FxKind.Spark, flashPoint, Flash, 10, 6f, 0.25f, 0.15f, 0.1f);
            Sfx.Play(SfxId.Shutter, 0.55f, Random.Range(0.95f, 1.05f), 0.06f);
        }

        // A snap — the enemy becomes a silhouette. False at capacity or when the
        // enemy has no skin to copy.
        public bool Capture(Enemy e)
        {
            // Capacity is checked against Loaded rather than film.Count, so reprints never block a
            // capture but null entries still use up a slot.
            if (Loaded >= Capacity || e.Skin == null) return false;
            Silhouette s = Silhouette.Take(e);
            film.Add(s);
            Captured?.Invoke(s, e);
            CaptureLooks(s, e);
            return true;
        }

        // Silhouettes that count against capacity; reprints don't.
        int Loaded
        {
            get
            {
                int n = 0;
                foreach (Silhouette f in film)
                    if (f == null || !f.IsReprint) n++;
                return n;
            }
        }

        /// <summary>
        /// Reload bypasses the capacity check entirely.
        /// </summary>
        public void Reload(Silhouette s) { film.Add(s); }

        // Marks up to count silhouettes on the roll to keep their negatives, and
        // pulses the equipment if any were marked.
        void KeepNegatives(int count)
        {
            bool any = false;
            foreach (Silhouette f in film)
            {
                // Count drops only when KeepNegative reports true, so silhouettes that decline
                // don't use up the allowance.
                if (count <= 0) break;
                if (f == null) continue;
                if (f.KeepNegative()) { count--; any = true; }
            }
            if (any) EquipmentCombat.Inventory.Pulse(48);
        }

        // Hands every developed silhouette over and empties the roll.
        public void Develop(List<Silhouette> into)
        {
            // The list is handed over whole, including any reprints and null entries.
            into.AddRange(film);
            film.Clear();
        }

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            if (flashLight != null)
            {
                // The glow fades 6 units per second, so a 1.2 flare is gone in 0.2 s. Light
                // intensity is 9 × glow.
                flashGlow = Mathf.MoveTowards(flashGlow, 0f, dt * 6f);
                flashLight.intensity = flashGlow * 9f;
            }

            // Developed silhouettes hang in a slow ring behind him.
            galleryAngle += dt * 40f;
            for (int i = 0; i < film.Count; i++)
            {
                Silhouette s = film[i];
                if (s == null) continue;
                // Max(1, …) keeps the division defined. The ring is spread evenly, so with three
                // silhouettes each one sits 120° from the next while the whole ring turns at
                // 40°/s.
                float ang = (galleryAngle + i * 360f / Mathf.Max(1, film.Count)) * Mathf.Deg2Rad;
                Vector3 wall = transform.position - transform.forward * 0.9f
                    + new Vector3(Mathf.Cos(ang) * 1.1f, 0.9f + Mathf.Sin(ang * 2f) * 0.15f,
                        Mathf.Sin(ang) * 0.5f);
                s.Hang(wall, dt);
            }

            if (Rig != null) Rig.Intensity = MeterValue;
            if (strobing) UpdateStrobe(dt);
            UpdateLooks(dt);
        }

        // The ability: a dash along the aim with brief invulnerability, then three
        // strobe pops while it lasts.
        protected override bool TryActivate()
        {
            Vector3 dir = Controller.AimDirection;
            // The dash length scales with AbilityReach (20 × reach). Invulnerability (0.35 s) ends
            // just before the 0.36 s dash does.
            Controller.Dash(dir * 20f * AbilityReach, 0.36f, 2f, false, 0.5f);
            Health.GrantInvulnerability(0.35f);
            if (Anim != null) Anim.Lean(20f, 0.36f);
            strobing = true;
            strobes = 0;
            strobeTimer = 0f;
            // Clearing the set here makes every enemy capturable again on each new dash.
            snapped.Clear();
            // Negatives are kept before any capture this dash, so only silhouettes already on the
            // roll are marked.
            if (EquipmentCombat.Has(48)) KeepNegatives(EquipmentCombat.Stacks(48));
            Popup("NO PHOTOS!", Flash, 1f);
            return true;
        }

        /// <summary>
        /// At level 1 this is 8, and it grows by 2 per level (level 5 gives 16), scaled by
        /// AbilityPower.
        /// </summary>
        float StrobeBurn => (8f + 2f * (Player.Experience.Level - 1)) * AbilityPower;

        // Each pop slows everything in range; mastered, it snaps each enemy once per
        // dash; awakened, it also burns them.
        void UpdateStrobe(float dt)
        {
            strobeTimer -= dt;
            if (strobeTimer <= 0f && strobes < 3)
            {
                strobeTimer = 0.12f;
                strobes++;
                Pop(0.8f);
                // The radius is 3.5 scaled by both the Area stat and AbilitySize. It is read for
                // each pop, so a change mid-dash takes effect on the next pop.
                float radius = 3.5f * Stats.Get(StatType.Area) * AbilitySize;
                float dazzle = 1.6f * AbilityPower;
                // Mastery is read once per pop and captured by the callback.
                bool develop = AbilityMastered;
                System.Action<Enemy> hit = e =>
                {
                    e.Slow(0.6f, dazzle);
                    // The enemy is added to snapped before Capture runs, so it gets one capture
                    // attempt per dash even if that attempt fails at capacity. Dead enemies are
                    // never added to the set.
                    if (develop && e.IsAlive && snapped.Add(e) && Capture(e))
                        Fx.Burst(FxKind.Spark, e.Position, Ghost, 4, 2f, 0.15f, 0.3f, 0.1f);
                };
                // Awakened pops route through the damage call with the same callback, so slowing
                // and capturing behave the same whether or not they burn.
                if (AbilityAwakened)
                    AreaHits.Damage(Stats, transform.position, radius, StrobeBurn, 0f, hit, false,
                        EquipmentDamage.Other, this, Element.None, CarrierType.None);
                else
                    AreaHits.ForEach(transform.position, radius, hit, false);
                Fx.Ring(transform.position + Vector3.down * 0.8f, Flash, radius, 20, 0.3f);
            }
            // The strobe ends only once all three pops have fired and the dash is over. The first
            // pop fires on the first update, so the pops land at about 0, 0.12 and 0.24 s.
            if (!Controller.IsDashing && strobes >= 3) strobing = false;
        }

        // Every shot's flash plays the current camera's looks: fire ignites the bulb
        // (and blasts the muzzle on a muzzle kick), zap throws arcs (and queues jolts
        // on a strobe jolt), holy flares the halo, reel starts the flickers.
        public void FlashLooks(Vector3 lens, Vector3 dir, in PhotoLook look, ArmMove move)
        {
            if (look.Fire > 0)
            {
                if (dishFire != null) dishFire.Ignite();
                if (move == ArmMoves.MuzzleKick) MuzzleBlast(lens, dir, look.Fire);
            }
            if (look.Zap > 0)
            {
                int t = PhotoLooks.Tier(look.Zap);
                Color c = PhotoLooks.Arc(t);
                Vector3 f = Bulb;
                // Each zap shot throws 2 + tier/2 arcs, and they reach farther and thicker as the
                // tier rises.
                for (int i = 0; i < 2 + t / 2; i++) ZapArc.Play(f, f + Random.onUnitSphere * (0.4f + 0.1f * t), c, 0.1f, 0.03f + 0.01f * t);
                // Each strobe jolt restarts a run of three arcs, and the first plays on the next
                // update.
                if (move == ArmMoves.StrobeJolt) { jolts = 3; joltTimer = 0f; }
            }
            if (look.Holy > 0) HaloFlash(look.Holy);
            if (look.Reel > 0) ReelFlash(lens, dir, look.Reel);
        }

        // MuzzleKick's reaction — fire puffs along the shot, sparks at the muzzle,
        // and smoke from tier 3.
        void MuzzleBlast(Vector3 lens, Vector3 dir, int level)
        {
            int t = PhotoLooks.Tier(level);
            FireRopeLook look = FireRopeLooks.For(level);
            RopeFire.Burst(lens + dir * 0.3f, level, 1.4f);
            // 3 + tier/2 puffs step 0.35 apart along the shot, alternating core and outer colours
            // and growing in size.
            for (int i = 0; i < 3 + t / 2; i++)
                Fx.Burst(FxKind.Puff, lens + dir * (0.35f + 0.35f * i), i % 2 == 0 ? look.Core : look.Outer,
                    2, 1.2f, 0.2f + 0.06f * i + 0.04f * t, 0.25f, 0.06f);
            Fx.Burst(FxKind.Spark, lens + dir * 0.4f, look.Crack, 8 + 3 * t, 6f, 0.08f, 0.3f, 0.1f);
            // Smoke is added only from tier 3.
            if (t >= 3)
                Fx.Burst(FxKind.Puff, lens + Vector3.up * 0.3f, look.SmokeColor, 2 + t / 2,
                    0.6f, 0.3f, 0.8f, 0.1f);
            Sfx.Play(SfxId.FireballBoom, 0.18f + 0.03f * t, 1.3f, 0.06f);
            ThirdPersonCamera.Shake(0.04f + 0.012f * t);
        }

        // StrobeJolt's reaction — a quick run of arcs from the bulb to both hands and
        // from the lens to the ground, one every 45ms.
        void Jolt(float dt)
        {
            joltTimer -= dt;
            if (joltTimer > 0f) return;
            joltTimer = 0.045f;
            // The count drains even without a rig, so a jolt run always ends.
            jolts--;
            if (Rig == null) return;
            Color c = PhotoLooks.Arc(Mathf.Max(1, zapTier));
            Vector3 f = Bulb;
            float w = 0.03f + 0.008f * zapTier;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                if (Rig.HandL != null) ZapArc.Play(f, Rig.HandL.position, c, 0.07f, w);
                if (Rig.HandR != null) ZapArc.Play(f, Rig.HandR.position, c, 0.07f, w);
                Vector2 a = Random.insideUnitCircle * 0.5f;
                ZapArc.Play(Rig.PointPosition("Lens"), Feet + new Vector3(a.x, 0, a.y), c, 0.08f, w);
                Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 0.3f, c, 3 + zapTier, 3f, 0.06f, 0.2f, 0.3f);
            }
            // jolts is 2 right after the first of three jolts, so the sound plays once at the
            // start of the run.
            if (jolts == 2) Sfx.Play(SfxId.Zap, 0.25f, 1.5f, 0.06f);
        }

        // Captures play the camera's current looks on the captured enemy.
        void CaptureLooks(Silhouette s, Enemy e)
        {
            SayCheeseWeapon cam = Camera;
            if (cam == null) return;
            PhotoLook look = cam.Look;
            if (!look.Any) return;
            using (AttackFx.Scope fx = AttackFx.Begin())
            {
                if (look.Fire > 0) RopeFire.Burst(e.Position, look.Fire, 0.45f);
                if (look.Zap > 0)
                {
                    Color c = PhotoLooks.Arc(PhotoLooks.Tier(look.Zap));
                    ZapArc.Play(e.Position + Vector3.up * 0.3f,
                        e.Position + Random.onUnitSphere * 0.8f, c, 0.1f, 0.04f);
                    Fx.Burst(FxKind.Spark, e.Position, c, 3, 3f, 0.06f, 0.2f, 0.15f);
                }
                if (look.Holy > 0) HolyCapture(s, e, look.Holy);
                if (look.Reel > 0) ReelCapture(e, look.Reel);
            }
        }
    }
}
