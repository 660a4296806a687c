using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    // a plate of light on the ground under the player that travels with them: a gold
    // rim with a hot inner line and embers shed slowly off it. Every half second each
    // enemy it covers is burned, and some of them get a golden pillar coming down.
    // Higher levels add runes, a star, rays, a wall of light that turns slowly inside
    // itself, pillars circling with it, and a halo over the player's head.
    public class AuraWeapon : Weapon
    {
        /// <summary>
        /// Lift keeps the plate 4 cm above the ground so it does not z-fight with the floor.
        /// </summary>
        const float Lift = 0.04f;             // above the ground, off the z-fight
        const float GroundProbe = 5f;         // how far down the light looks for its feet
        const float FeetDrop = 1f;            // ground assumed this far below when the probe finds nothing
        const float InnerRimAt = 0.86f;       // the hot inner line, as a fraction of the radius
        const float RuneSpeed = 14f;          // inner ring turns with the time,
        const float StarSpeed = -22f;         // and the star by itself, faster
        const float RaySpeed = 6f;            // rays breathe round so slowly you feel it, not see it
        const float WallSpeed = 30f;          // the wall of light goes around in itself
        const float RippleLife = 0.55f;
        const float SmiteLife = 0.4f;         // how long a pillar lasts
        /// <summary>
        /// The floor for the rim segment count in Trace and the starting count set in Ring.
        /// </summary>
        const int RimSegments = 72;           // fewest segments a rim is drawn with
        const int MaxRipples = 4;
        /// <summary>
        /// Past this many live pillars, Take restarts the one closest to done.
        /// </summary>
        const int MaxSmites = 8;              // past this the oldest pillar is reused
        /// <summary>
        /// Only the first six buffer entries per tick get a spark burst.
        /// </summary>
        const int MaxHitFxPerTick = 6;
        const float SilencedDim = 0.3f;
        const float SilencedShrink = 0.85f;

        Transform root, disc, wall, halo, haloGlow;
        MeshFilter runes, star, rays;
        LineRenderer rim, innerRim, rimCore;
        Material discMat, rippleMat, raysMat, starMat, runesMat, innerRimMat, rimMat, coreMat,
                 wallMat, pillarMat, smiteMat, haloMat, haloGlowMat;
        MaterialPropertyBlock block;
        Look look;
        int shownLevel;
        float pulse, levelFlash, groundY, wallHeight, pillarGrow, haloShown, moteDebt, sparkleDebt;
        bool tracking;
        Vector3 lastOwner;

        // the plate's and the wall's filters, kept for bending.
        MeshFilter discFilter, wallFilter;
        float groundUnder;                    // the ground height directly under the player this frame

        Vector3 centerOverride;
        int centerFrame = -10;
        public Color? TintOverride;
        public AuraStyle StyleOverride;
        AuraStyle shownStyle;
        float dim = 1f;
        float brightWant, brightNow;
        int brightFrame = -10;

        Vector3 echoAt;
        float echoStrength, echoPulse, echoGroundY;
        int echoFrame = -10;
        Transform echoRoot, echoDisc;
        MeshFilter echoRunes, echoStar, echoDiscFilter;
        LineRenderer echoRim;
        Material echoDiscMat, echoSigilMat, echoRimMat;
        GroundDrape echoDrape;

        static readonly Color Ivory = new Color(1.0f, 0.95f, 0.84f);
        static readonly Color Wax = new Color(1.0f, 0.76f, 0.46f);
        static readonly Color Gold = new Color(1.0f, 0.80f, 0.36f);
        static readonly Color Amber = new Color(0.96f, 0.52f, 0.14f);
        static readonly Color Radiant = new Color(1.0f, 0.90f, 0.56f);
        static readonly Color Seraph = new Color(1.0f, 0.97f, 0.86f);
        static readonly Color Sun = new Color(1.0f, 0.64f, 0.20f);

        // one look per level; Fill washes the ground so the level still reads from above.
        static readonly Look[] Looks = {
            new Look {
                Light = Ivory, Deep = Wax, Fill = 0.07f, RimWidth = 0.12f, RimGlow = 1f,
                Ripple = 0.20f, Breathe = 0.08f,
            },
            new Look {
                Light = Ivory, Deep = Wax, Fill = 0.10f, RimWidth = 0.14f, RimGlow = 1.25f,
                Motes = 3f, Ripple = 0.30f, Breathe = 0.10f,
            },
            new Look {
                Light = Gold, Deep = Amber, Fill = 0.12f, RimWidth = 0.16f, RimGlow = 1.5f,
                InnerRim = true, Runes = 8, Motes = 5f, Ripple = 0.40f, Breathe = 0.12f,
            },
            new Look {
                Light = Gold, Deep = Amber, Fill = 0.14f, RimWidth = 0.18f, RimGlow = 1.8f,
                RimCore = 0.35f, InnerRim = true, Runes = 12, Wall = 0.45f, Motes = 7f,
                Ripple = 0.45f, Breathe = 0.14f,
            },
            new Look {
                Light = Radiant, Deep = Gold, Fill = 0.16f, RimWidth = 0.20f, RimGlow = 2.2f,
                RimCore = 0.5f, InnerRim = true, Runes = 12, StarPoints = 6, StarStep = 2,
                Wall = 0.7f, Motes = 10f, Sparkles = 4f, Ripple = 0.50f, Breathe = 0.16f,
            },
            new Look {
                Light = Radiant, Deep = Gold, Fill = 0.18f, RimWidth = 0.22f, RimGlow = 2.6f,
                RimCore = 0.6f, InnerRim = true, Runes = 12, StarPoints = 6, StarStep = 2,
                Rays = 12, Wall = 0.9f, Halo = 0.85f, Motes = 13f, Sparkles = 6f,
                Ripple = 0.55f, Breathe = 0.18f,
            },
            new Look {
                Light = Seraph, Deep = Gold, Fill = 0.20f, RimWidth = 0.25f, RimGlow = 3.1f,
                RimCore = 0.75f, InnerRim = true, Runes = 16, StarPoints = 8, StarStep = 3,
                Rays = 16, Wall = 1.2f, Pillars = 4, Halo = 1.1f, Motes = 17f, Sparkles = 9f,
                Ripple = 0.60f, Smites = 2, Breathe = 0.20f,
            },
            new Look {
                Light = Seraph, Deep = Sun, Fill = 0.24f, RimWidth = 0.30f, RimGlow = 4f,
                RimCore = 0.9f, InnerRim = true, Runes = 16, StarPoints = 8, StarStep = 3,
                Rays = 24, Wall = 1.6f, Pillars = 6, Halo = 1.5f, Motes = 24f, Sparkles = 14f,
                Ripple = 0.70f, Smites = 4, Breathe = 0.22f,
            },
        };

        struct Look {
            public Color Light, Deep;
            public float Fill, RimWidth, RimGlow, RimCore;
            public bool InnerRim;
            public int Runes, StarPoints, StarStep, Rays;
            public float Wall;
            public int Pillars;
            public float Halo, Motes, Sparkles, Ripple;
            public int Smites;
            public float Breathe;
        }

        public override Element Element => Element.Holy;
        protected override float BaseCooldown => 0.5f * WeaponMods.Cooldown(Element.Holy);
        float Radius => (2.5f + 0.35f * (Level - 1)) * AreaMultiplier * WeaponMods.Radius(Element.Holy);
        float Damage => (5f + 2.5f * (Level - 1)) * WeaponMods.Damage(Element.Holy);
        public float CurrentRadius => Radius;
        public float CurrentDamage => Damage;
        public override string NextLevelDescription => "+2.5 damage, bigger radius";

        // the owner's position unless SetCenter has moved the light this frame or the last.
        public Vector3 Center => Time.frameCount - centerFrame > 1 ? Owner.position : centerOverride;

        public void SetCenter(Vector3 at)
        {
            centerOverride = at;
            centerFrame = Time.frameCount;
        }

        // holds only while it is called every frame.
        public void Brighten(float amount)
        {
            // Clamped to 0..1; the plate then eases to it at rate 10 and back to zero once calls
            // stop.
            brightWant = Mathf.Clamp01(amount);
            brightFrame = Time.frameCount;
        }

        public void Flare(float ripple = 0.6f)
        {
            pulse = 1f;
            Ripple(ripple);
        }

        // a second, fainter plate at the given point, shown while it is called every frame.
        public void Echo(Vector3 at, float strength = 0.5f)
        {
            echoAt = at;
            echoStrength = strength;
            echoFrame = Time.frameCount;
        }

        public void EchoPulse()
        {
            echoPulse = 1f;
        }

        public bool Covers(Vector3 p)
        {
            Vector3 d = p - Center;
            d.y = 0f;
            // Ignores height: anything inside the radius on the ground plane counts, however far
            // above or below.
            return d.sqrMagnitude <= Radius * Radius;
        }

        public float GroundOffset(float x, float z) => drape.Offset(x, z);

        static readonly List<Enemy> buffer = new List<Enemy>();
        readonly List<Transform> pillars = new List<Transform>();
        readonly List<Flash> ripples = new List<Flash>();
        readonly List<Flash> smites = new List<Flash>();
        /// <summary>
        /// A pooled flash: Age runs from 0 to 1, Play hides it at 1, and Take reuses finished ones
        /// first.
        /// </summary>
        class Flash {            // one flare playing out: spreads, fades, re-arms
            public Transform T;
            public Renderer R;
            public MeshFilter F;
            public Vector3 At;
            public float Alpha;
            public float Width, Height;     // for the pillar
            /// <summary>
            /// Starts at 1, finished, so a new flash counts as idle until Take resets it.
            /// </summary>
            public float Age = 1f;
        }
        float headHeight = 1f;                // owner to the top of the model, read off the model once
        readonly GroundDrape drape = new GroundDrape(32);
        // what each draped part came from and its own bent copy — so the drape
        // costs a full remesh only on the first frame the light steps.
        readonly Dictionary<MeshFilter, Draped> draped = new Dictionary<MeshFilter, Draped>();
        sealed class Draped {
            public Mesh Source, Own;
            public Vector3[] From, To;
        }

        // a rim segment every quarter metre, so the count grows with the circumference.
        static readonly Quaternion LieFlat = Quaternion.Euler(90f, 0f, 0f);
        static readonly int ColorId = Shader.PropertyToID("_Color");
        const float RimStep = 0.25f;
        /// <summary>
        /// Resized by Trace when the segment count changes, and shared by every rim, the echo's
        /// included.
        /// </summary>
        Vector3[] ringPoints = new Vector3[RimSegments];

        protected override void Awake()
        {
            base.Awake();
            block = new MaterialPropertyBlock();
            root = new GameObject("Aura").transform;
            root.SetParent(transform, false);

            // each part gets its own material and render queue, so the layers draw in order.
            discMat = Unlit("Aura Glow", AuraShapes.Glow, 2990);
            rippleMat = Unlit("Aura Ripple", AuraShapes.Ripple, 2991);
            raysMat = Unlit("Aura Rays", BladeShapes.Beam, 2992);
            starMat = Unlit("Aura Star", BladeShapes.Beam, 2993);
            runesMat = Unlit("Aura Runes", BladeShapes.Beam, 2994);
            innerRimMat = Unlit("Aura Inner Rim", BladeShapes.Beam, 2995);
            rimMat = Unlit("Aura Rim", BladeShapes.Beam, 2996);
            coreMat = Unlit("Aura Rim Core", BladeShapes.Beam, 2997);
            wallMat = Unlit("Aura Wall", AuraShapes.Streaks, 3000);
            pillarMat = Unlit("Aura Pillar", AuraShapes.Pillar, 3000);
            smiteMat = Unlit("Aura Smite", AuraShapes.Pillar, 3000);
            haloMat = Unlit("Aura Halo", BladeShapes.Beam, 3000);
            haloGlowMat = Unlit("Aura Halo Glow", Shapes.SoftDot, 3000);

            // the plate lies flat.
            disc = Quad("Glow", discMat);
            disc.localRotation = LieFlat;

            // the plate's mesh is swapped between its flat silhouette and a copy
            // draped along the slope when the ground steps, so its MeshFilter is
            // found once and reused — the shared Plate then never gets written to.
            discFilter = disc.GetComponent<MeshFilter>();
            SetSource(discFilter, AuraShapes.Plate);

            rays = Part("Rays", raysMat);
            // Rays, star and runes start with no mesh; ShowSigil, called from ApplyLook at the end
            // of Awake, gives them one or turns them off.
            star = Part("Star", starMat);
            runes = Part("Runes", runesMat);

            innerRim = Ring("Inner Rim", innerRimMat);     // the hot ground-hugging edge inside the rim
            rim = Ring("Rim", rimMat);                     // the warm outer line
            rimCore = Ring("Rim Core", coreMat);           // the hot seam some levels get, over it

            wallFilter = Part("Wall", wallMat);
            SetSource(wallFilter, AuraShapes.Wall);
            wall = wallFilter.transform;
            halo = Part("Halo", haloMat, AuraShapes.Halo).transform;
            haloGlow = Quad("Halo Glow", haloGlowMat);
            // ApplyLook runs before shownLevel is set, so wasShowing is false and the level-up
            // flare, ring and pillar are skipped on spawn.
            ApplyLook(Mathf.Clamp(Level, 1, Looks.Length));
        }

        void OnDestroy()
        {
            foreach (var m in new[] { discMat, rippleMat, raysMat, starMat, runesMat,
                                      innerRimMat, rimMat, coreMat, wallMat, pillarMat,
                                      smiteMat, haloMat, haloGlowMat,
                                      echoDiscMat, echoSigilMat, echoRimMat })
            {
                // Materials are made per weapon, and the echo's only on first use, so null checks
                // cover an echo that was never shown.
                if (m != null) Destroy(m);
            }
            foreach (var d in draped.Values)
            {
                // Bent meshes are owned per part and destroyed here; source meshes come from the
                // shape libraries and are left alone.
                if (d.Own != null) Destroy(d.Own);
            }
        }

        public override bool FireFrom(Vector3 origin, float scale)
        {
            float r = Radius;
            // FireFrom burns around a given origin instead of Center and does not feed the pairing
            // hook.
            EnemyRegistry.Query(origin, r, buffer, true);
            for (int i = 0; i < buffer.Count; i++)
            {
                if (!buffer[i].IsAlive) continue;
                DealDamage(buffer[i], Damage * scale, Flat(buffer[i].Position - origin) * 1.5f);
            }
            Fx.Ring(origin + Vector3.down * 0.8f, look.Light, r, 32, 0.35f);
            Fx.Burst(FxKind.Spark, origin, look.Light, 8, 3f, 0.12f, SmiteLife, r * 0.5f);
            // Reports a hit if anything was found, dead entries included.
            return buffer.Count > 0;
        }

        protected override bool TryFire()
        {
            EnemyRegistry.Query(Center, Radius, buffer, true);
            int count = buffer.Count;
            int smote = 0;
            float each = Damage;
            for (int i = 0; i < count; i++)
            {
                var e = buffer[i];
                if (!e.IsAlive) continue;
                Vector3 at = e.Position;
                // the pillar drops at the FOOT, not the transform — an enemy's position
                // is its centre, so sending it down there puts the pillar through it.
                Vector3 foot = e.transform.position - Vector3.up * e.HalfHeight;
                // the push reads as coming from the light.
                DealDamage(e, each, Flat(at - Center) * 1.5f);
                // not every burn gets a picture.
                if (i < MaxHitFxPerTick)
                    Fx.Burst(FxKind.Spark, at, look.Light, 2 + shownLevel / 2, 2f + 0.25f * shownLevel,
                        0.08f + 0.01f * shownLevel, 0.3f, 0.15f);
                // and which ones get a pillar — look.Smites of them, picked evenly at random.
                if (Random.value * (count - i) < look.Smites - smote)
                {
                    smote++;
                    Smite(foot, RippleLife, 4.5f, 0.9f);
                }
            }

            if (count > 0)
            {
                pulse = 1f;
                Ripple(look.Ripple);
            }

            // the second coat some pairings carry, handed this tick's hits.
            SharedPairs.OnAuraTick(this, buffer, each);
            // Always reports a fire, so the cooldown restarts even when no enemy is in reach.
            return true;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            float t = Time.time;
            Vector3 center = FollowGround(dt);
            root.SetPositionAndRotation(center, Quaternion.identity);

            int want = Mathf.Clamp(Level, 1, Looks.Length);
            // Looks only change while IsPlaying; a level gained otherwise waits until play
            // resumes.
            if (want != shownLevel && IsPlaying) ApplyLook(want);

            // a style set since the last frame swaps its own sigil in.
            if (StyleOverride != shownStyle) ShowSigil();

            // the two-coat colour, set by TintOverride, normally null — and the look
            // is handed back afterwards, so a tint on one frame never sticks around.
            var baseLook = Looks[shownLevel - 1];
            look.Light = TintOverride ?? baseLook.Light;
            look.Deep = TintOverride.HasValue
                ? new Color(TintOverride.Value.r * 0.85f, TintOverride.Value.g * 0.55f, TintOverride.Value.b * 0.35f)
                : baseLook.Deep;

            // a Stench Aura draws no wall and no halo.
            bool stench = StyleOverride == AuraStyle.Stench;
            look.Wall = stench ? 0f : baseLook.Wall;
            look.Halo = stench ? 0f : baseLook.Halo;

            dim = ProcAnim.Damp(dim, WeaponMods.IsSilenced(Element.Holy) ? SilencedDim : 1f, 8f, dt);

            // Brighten holds only while it is called every frame.
            brightNow = ProcAnim.Damp(brightNow, Time.frameCount - brightFrame <= 1 ? brightWant : 0f, 10f, dt);
            if (brightNow > 0.001f) look.Light = Color.Lerp(look.Light, Color.white, 0.45f * brightNow);

            pulse = Mathf.MoveTowards(pulse, 0f, dt * 4f);
            levelFlash = Mathf.MoveTowards(levelFlash, 0f, dt * 1.2f);

            float breath = Mathf.Sin(t * (1.6f + 0.25f * shownLevel)) * look.Breathe;
            float light = 0.5f * pulse + 2.5f * levelFlash + 1.2f * brightNow;
            float glow = look.RimGlow * (1f + breath) + light;
            float radius = Radius * (1f + 0.05f * pulse + 0.08f * levelFlash)
                                  * Mathf.Lerp(0.85f, 1f, (dim - 0.3f) / 0.7f);

            // flat ground underneath, a mesh laid along the grade when the floor steps.
            drape.Update(center, groundUnder, groundY, radius * 1.2f + RimStep);

            // the plate.
            disc.localScale = Vector3.one * (radius * 2f * 1.15f);
            discMat.color = WithAlpha(Color.Lerp(look.Light, look.Deep, 0.35f) * (1f + 0.5f * light),
                                      look.Fill * (1f + breath + 0.4f * light));

            float raysAt = radius * (1f + 0.12f * levelFlash);
            Spin(runes.transform, raysAt, t * RuneSpeed);
            Spin(star.transform, raysAt, t * StarSpeed);
            Spin(rays.transform, raysAt, t * RaySpeed);
            runesMat.color = WithAlpha(look.Light * (0.6f + 0.5f * glow), 0.85f);
            starMat.color = WithAlpha(Color.Lerp(look.Light, Color.white, 0.25f) * (0.5f + 0.35f * glow), 0.65f);
            raysMat.color = WithAlpha(Color.Lerp(look.Light, look.Deep, 0.25f) * (1f + 0.3f * light),
                                      0.3f * (1f + 2f * breath) + 0.2f * levelFlash);

            float rimWidth = look.RimWidth * (1f + 0.6f * pulse + levelFlash);
            // SmiteLife is used here as a plain 0.4 factor: the rim sits 0.4 times its own width
            // above the plate.
            float finale = rimWidth * SmiteLife;
            Trace(rim, radius, finale, rimWidth, WithAlpha(look.Light * glow, 0.9f), drape);
            if (innerRim.enabled)
                Trace(innerRim, radius * InnerRimAt, finale, rimWidth * 0.45f, WithAlpha(look.Light * (0.6f * glow), 0.7f), drape);
            if (rimCore.enabled)
                Trace(rimCore, radius, finale, rimWidth * 0.35f, WithAlpha(Color.Lerp(look.Light, Color.white, 0.7f) * (1.3f * glow), look.RimCore), drape);

            wallHeight = Mathf.MoveTowards(wallHeight, look.Wall, dt * 1.2f);
            wall.gameObject.SetActive(wallHeight > 0.01f);
            // SetActive before the scale means a fully shrunk wall is switched off rather than
            // drawn at zero height.
            wall.localScale = new Vector3(radius, wallHeight * (1f + 0.5f * breath + SmiteLife * levelFlash), radius);
            wall.localRotation = Quaternion.Euler(0f, t * WallSpeed, 0f);
            wallMat.color = WithAlpha(look.Light * (1.2f + SmiteLife * light),
                                      0.3f * (1f + breath) + 0.15f * levelFlash);

            var cam = Camera.main;
            var cam_t = cam != null ? cam.transform : null;
            Vector3 facing = cam_t != null ? Flat(cam_t.forward) : Vector3.forward;
            // Looking straight down flattens the camera's forward to zero, and LookRotation needs
            // a non-zero direction.
            if (facing == Vector3.zero) facing = Vector3.forward;

            // pillars grow in, then circle the rim, turning with the runes.
            pillarGrow = Mathf.MoveTowards(pillarGrow, 1f, dt * 2f);
            var turn = Quaternion.Euler(0f, t * RuneSpeed, 0f);
            float pillarHeight = 2f * look.Wall * EaseOut(pillarGrow);
            pillarMat.color = WithAlpha(Color.Lerp(look.Light, Color.white, 0.3f) * (1.6f + light),
                                        0.35f * (1f + breath) + 0.2f * levelFlash);
            // pillars holds at least look.Pillars entries, because ApplyLook grows the pool
            // whenever the look changes.
            for (int i = 0; i < look.Pillars; i++)
            {
                // The half-step offset puts pillars between the angles where the rays and runes
                // start.
                float a = (i + 0.5f) * Mathf.PI * 2f / look.Pillars;
                var o = center + turn * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius * 0.97f);
                o.y += drape.Offset(o.x, o.z);
                Billboard(pillars[i], o, 0.4f * (1f + levelFlash),
                    pillarHeight * (0.85f + 0.15f * Mathf.Sin(t * 3.1f + i * 1.7f)), facing);
            }

            // the halo over the head, with a glow behind it once it is bright enough.
            haloShown = Mathf.MoveTowards(haloShown, look.Halo, dt * 1.5f);
            halo.gameObject.SetActive(haloShown > 0.01f);
            // The glow shows only once the halo goes past 1, which only the two highest looks
            // reach, and only when a main camera exists to face.
            bool glowing = haloShown > 1f && cam_t != null;
            haloGlow.gameObject.SetActive(glowing);
            if (haloShown > 0.01f)
            {
                // headHeight is read from the model only when a look with a halo is applied, so a
                // model swapped later keeps the old height.
                Vector3 crown = Owner.position + Vector3.up * (headHeight + 0.35f + 0.05f * Mathf.Sin(t * 2.2f));
                halo.SetPositionAndRotation(crown, Quaternion.Euler(7f * Mathf.Sin(t * 1.3f), 0f, 5f * Mathf.Cos(t * 1.1f)));
                halo.localScale = Vector3.one * (0.3f * (1f + 0.2f * levelFlash));
                haloMat.color = WithAlpha(Color.Lerp(look.Light, Color.white, 0.35f) * (1.2f + 1.5f * haloShown + light), haloShown);
                if (glowing)
                {
                    haloGlow.SetPositionAndRotation(crown, cam_t.rotation);
                    haloGlow.localScale = Vector3.one * 1.1f;
                    haloGlowMat.color = WithAlpha(look.Light, (haloShown - 1f) * (0.5f + breath));
                }
            }

            // ripples spread out over the plate and fade.
            Color rippleColor = Color.Lerp(look.Light, Color.white, 0.4f) * (1.5f + 0.5f * look.RimGlow);
            foreach (var flash in ripples)
            {
                if (!Play(flash, dt / RippleLife)) continue;
                // Ease-out spread: the ripple grows fast at first and slows; at age 0.5 it is at
                // 75% of the way from 15% to full width.
                float spread = 1f - (1f - flash.Age) * (1f - flash.Age);
                flash.T.localScale = Vector3.one * (2f * radius * Mathf.Lerp(0.15f, 1f, spread));
                Tint(flash.R, WithAlpha(rippleColor, flash.Alpha * (1f - flash.Age)));
            }

            // pillars come down, narrow and fade.
            Color smiteColor = Color.Lerp(look.Light, Color.white, 0.5f) * 2.5f;
            foreach (var flash in smites)
            {
                if (!Play(flash, dt / SmiteLife)) continue;
                Billboard(flash.T, flash.At, flash.Width * (1f - 0.6f * flash.Age), flash.Height, facing);
                Tint(flash.R, WithAlpha(smiteColor, flash.Alpha * Mathf.Pow(1f - flash.Age, 1.5f)));
            }

            // the ground under each silhouette has to move with them, or the light
            // reads as painted on a floor that isn't there.
            Bend(discFilter, drape);
            Bend(rays, drape);
            Bend(star, drape);
            Bend(runes, drape);
            Bend(wallFilter, drape);
            // Ripples are bent after their scale is set this frame, because Bend reads each part's
            // current transform.
            foreach (var flash in ripples) Bend(flash.F, drape);

            Shed(center, radius, dt);
            UpdateEcho(dt, t, radius, glow);
        }

        // a second, fainter plate wherever Echo was called this frame or the last;
        // built on first use and hidden while no one calls it.
        void UpdateEcho(float dt, float t, float radius, float glow)
        {
            // The echo stays visible only while Echo is called every frame or every other frame;
            // otherwise its root is hidden but kept for reuse.
            bool live = Time.frameCount - echoFrame <= 1;
            // EchoPulse decays even while the echo is hidden, so an old pulse does not flare on
            // its return.
            echoPulse = Mathf.MoveTowards(echoPulse, 0f, dt * 3f);
            if (!live)
            {
                if (echoRoot != null && echoRoot.gameObject.activeSelf) echoRoot.gameObject.SetActive(false);
                return;
            }

            if (echoRoot == null)
            {
                echoDiscMat = Unlit("Aura Echo Glow", AuraShapes.Glow, 2990);
                echoSigilMat = Unlit("Aura Echo Sigil", BladeShapes.Beam, 2994);
                echoRimMat = Unlit("Aura Echo Rim", BladeShapes.Beam, 2996);
                echoRoot = new GameObject("Aura Echo").transform;
                echoRoot.SetParent(transform, false);
                echoDisc = Quad("Echo Glow", echoDiscMat);
                echoDisc.SetParent(echoRoot, false);
                echoDisc.localRotation = LieFlat;
                echoDiscFilter = echoDisc.GetComponent<MeshFilter>();
                SetSource(echoDiscFilter, AuraShapes.Plate);
                echoDrape = new GroundDrape(32);
                echoRunes = Part("Echo Runes", echoSigilMat);
                echoRunes.transform.SetParent(echoRoot, false);
                echoStar = Part("Echo Star", echoSigilMat);
                echoStar.transform.SetParent(echoRoot, false);
                echoRim = Ring("Echo Rim", echoRimMat);
                echoRim.transform.SetParent(echoRoot, false);
                // The first echo frame starts at the assumed floor below the point, and the lerp
                // then eases toward the probed ground.
                echoGroundY = echoAt.y - FeetDrop;
            }
            if (!echoRoot.gameObject.activeSelf) echoRoot.gameObject.SetActive(true);

            // it follows its own ground, the way the main plate does.
            float ground = Physics.Raycast(echoAt, Vector3.down, out RaycastHit gh, GroundProbe, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? gh.point.y
                : echoAt.y - FeetDrop;
            echoGroundY = Mathf.Lerp(echoGroundY, ground, 1f - Mathf.Exp(-18f * dt));
            echoRoot.SetPositionAndRotation(new Vector3(echoAt.x, echoGroundY + Lift, echoAt.z), Quaternion.identity);

            // Echo strength scales every echo alpha, and a pulse raises it by up to 2.2 times
            // before WithAlpha applies dim and clamps to 1.
            float echoWeft = echoStrength * (1f + 1.2f * echoPulse) * dim;
            float echoR = radius * (1f + 0.08f * echoPulse);
            echoDrape.Update(echoAt, ground, echoGroundY, echoR * 1.2f + RimStep);

            // RimStep is used here as a 0.25 blend toward the deep colour.
            Color ech = Color.Lerp(look.Light, look.Deep, RimStep);
            SetSource(echoRunes, AuraShapes.Runes(look.Runes > 0 ? look.Runes : 8));
            // Levels without a star or runes still give the echo a 6-point star of step 2 and 8
            // runes.
            SetSource(echoStar, AuraShapes.Star(look.StarPoints > 0 ? look.StarPoints : 6, look.StarPoints > 0 ? look.StarStep : 2));
            // The echo sigil turns the other way from the main plate's.
            Spin(echoRunes.transform, echoR, -t * RuneSpeed);
            Spin(echoStar.transform, echoR, -t * StarSpeed);
            echoDisc.localScale = Vector3.one * (echoR * 2f * 1.15f);
            echoDiscMat.color = WithAlpha(ech, look.Fill * 1.4f * echoWeft);
            echoSigilMat.color = WithAlpha(ech * (0.6f + SmiteLife * glow), 0.8f * echoWeft);
            float rw = look.RimWidth * (1f + 0.6f * echoPulse);
            Trace(echoRim, echoR, rw * SmiteLife, rw, WithAlpha(ech * glow, 0.9f * echoWeft), echoDrape);

            Bend(echoDiscFilter, echoDrape);
            Bend(echoRunes, echoDrape);
            Bend(echoStar, echoDrape);
        }

        // ---- look ------------------------------------------------------------

        // shed motes off the light, and sparkles off its rim. pooled FX only.
        void Shed(Vector3 center, float radius, float dt)
        {
            // Mote debt carries fractional emission across frames, so 3 motes a second at 60 fps
            // still emits about three, one every twentieth frame.
            moteDebt += look.Motes * dim * dt;
            while (moteDebt >= 1f)
            {
                moteDebt -= 1f;
                var p = Random.insideUnitCircle * radius;
                var at = center + new Vector3(p.x, 0.1f, p.y);
                at.y += drape.Offset(at.x, at.z);
                Fx.Burst(FxKind.Puff, at, Color.Lerp(look.Light, look.Deep, Random.value * 0.6f),
                    1, 0.3f, 0.06f + 0.008f * shownLevel, 1.6f, 0f);
            }
            // Sparkles ignore dim, unlike motes, so silencing thins the motes but not the
            // sparkles.
            sparkleDebt += look.Sparkles * dt;
            while (sparkleDebt >= 1f)
            {
                sparkleDebt -= 1f;
                float a = Random.Range(0f, Mathf.PI * 2f);
                var at = center + new Vector3(
                    Mathf.Cos(a) * radius,
                    Random.Range(0.05f, 0.3f + wallHeight),
                    Mathf.Sin(a) * radius);
                at.y += drape.Offset(at.x, at.z);
                Fx.Burst(FxKind.Spark, at, Color.Lerp(look.Light, Color.white, 0.5f),
                    1, 0.3f, 0.12f, SmiteLife, 0f);
            }
        }

        void ApplyLook(int level)
        {
            bool wasShowing = shownLevel > 0;

            // new pillars grow in rather than appear full-size.
            if (Looks[level - 1].Pillars > look.Pillars) pillarGrow = 0f;

            shownLevel = level;
            look = Looks[level - 1];
            ShowSigil();
            rimCore.enabled = look.RimCore > 0f;

            // grows the pool to the level's count; ones past it are hidden.
            while (pillars.Count < look.Pillars) pillars.Add(Quad("Pillar", pillarMat));
            // Pooled pillars beyond the new count are hidden, not destroyed, so a lower look can
            // reuse them later.
            for (int i = 0; i < pillars.Count; i++) pillars[i].gameObject.SetActive(i < look.Pillars);

            if (look.Halo > 0f) headHeight = HeadHeight();
            if (!wasShowing) return;

            levelFlash = 1f;
            Ripple(1f);
            Fx.Ring(root.position + Vector3.up * 0.2f, look.Light, Radius * 0.5f, 40, 0.45f);
            Fx.Burst(FxKind.Spark, Owner.position, look.Light, 24, 6f, 0.15f, 0.5f, SmiteLife);
            Smite(root.position, 1.4f, 9f, 0.8f);
        }

        // picks the rune band and star for the level, or the style's own pair.
        void ShowSigil()
        {
            shownStyle = StyleOverride;

            // a stench aura draws no rays and no inner rim.
            bool stench = StyleOverride == AuraStyle.Stench;
            // Show(null) switches a part off; the level and style together decide which layers
            // exist at all.
            Show(rays, look.Rays > 0 && !stench ? AuraShapes.Rays(look.Rays) : null);
            innerRim.enabled = look.InnerRim && !stench;

            if (stench) { Show(runes, StenchShapes.Stains(6 + 2 * shownLevel)); Show(star, null); return; }
            if (StyleOverride == AuraStyle.Quarantine)
            {
                Show(runes, AuraShapes.HazardBand(shownLevel));
                Show(star, AuraShapes.Biohazard());
                return;
            }
            if (StyleOverride == AuraStyle.Honeycomb)
            {
                // At least 10 faces, even on looks with fewer or no runes.
                int faces = Mathf.Max(10, look.Runes);
                // more rings of comb as the light grows.
                int rings = 1 + (shownLevel + 1) / 2;
                Show(runes, AuraShapes.HoneycombBand(faces));
                Show(star, AuraShapes.Comb(rings));
                return;
            }
            Show(runes, look.Runes > 0 ? AuraShapes.Runes(look.Runes) : null);
            Show(star, look.StarPoints > 0 ? AuraShapes.Star(look.StarPoints, look.StarStep) : null);
        }

        // finds the ground under the centre and eases the plate's height toward it.
        Vector3 FollowGround(float dt)
        {
            Vector3 o = Center;
            // The probe ignores triggers and reaches 5 m down; with no hit, the ground is taken as
            // 1 m below the centre.
            float ground = Physics.Raycast(o, Vector3.down, out RaycastHit gh, GroundProbe, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? gh.point.y
                : o.y - FeetDrop;
            groundUnder = ground;

            // on the first frame, or after a move of more than five metres, it snaps instead.
            bool First = !tracking || (o - lastOwner).sqrMagnitude > 25f;
            groundY = First
                ? ground
                : Mathf.Lerp(groundY, ground, 1f - Mathf.Exp(-18f * dt));
            tracking = true;
            lastOwner = o;
            return new Vector3(o.x, groundY + Lift, o.z);
        }

        float HeadHeight()
        {
            var body = Owner.Find("Model");
            // Without a "Model" child, or with no renderers under it, the head is taken as 1 m
            // above the owner.
            if (body == null) return 1f;
            float top = float.MinValue;
            foreach (var r in body.GetComponentsInChildren<Renderer>())
                top = Mathf.Max(top, r.bounds.max.y);
            if (top <= float.MinValue) return 1f;
            // Clamped to between 0.6 and 2 m so an odd bounds reading cannot float the halo far
            // away.
            return Mathf.Clamp(top - Owner.position.y, 0.6f, 2f);
        }

        // ---- parts -----------------------------------------------------------

        void Ripple(float alpha)
        {
            // A zero ripple strength, as on looks without ripples, takes no flash from the pool.
            if (alpha <= 0f) return;
            var flash = Take(ripples, MaxRipples, "Ripple", rippleMat);
            SetSource(flash.F, AuraShapes.Plate);
            flash.T.localRotation = LieFlat;
            // Starts at zero scale so nothing shows until LateUpdate sizes it.
            flash.T.localScale = Vector3.zero;
            flash.Alpha = alpha;
        }

        void Smite(Vector3 foot, float width, float height, float alpha)
        {
            var flash = Take(smites, MaxSmites, "Smite", smiteMat);
            flash.T.localScale = Vector3.zero;
            flash.At = foot;
            flash.Width = width;
            flash.Height = height;
            flash.Alpha = alpha;
            Fx.Burst(FxKind.Spark, foot + Vector3.up * 0.2f, look.Light, 8, 4f, 0.12f, 0.35f, 0.2f);
        }

        // next one that has finished; if every one is mid-flight and there is
        // still room, add one, otherwise take the most-played-out.
        Flash Take(List<Flash> pool, int max, string name, Material mat)
        {
            Flash pick = null;
            foreach (var f in pool)
            {
                // Picks the highest Age, so a finished flash (Age ≥ 1) wins over every live one,
                // and among live ones the one closest to done is reused.
                if (pick == null || f.Age > pick.Age) pick = f;
            }
            // A new flash is made only when nothing has finished and the pool is under max;
            // otherwise the oldest live one restarts, cutting its flare short.
            if (pick == null || pick.Age < 1f)
            {
                if (pool.Count < max)
                {
                    var t = Quad(name, mat);
                    pick = new Flash { T = t, R = t.GetComponent<Renderer>(), F = t.GetComponent<MeshFilter>() };
                    pool.Add(pick);
                }
            }
            // An empty pool with max above zero always takes the add branch, so pick is never null
            // here for the pools this class owns.
            pick.Age = 0f;
            pick.T.gameObject.SetActive(true);
            return pick;
        }

        static bool Play(Flash f, float step)
        {
            // Finished flashes are skipped without moving, and the frame one finishes it is
            // hidden.
            if (f.Age >= 1f) return false;
            f.Age += step;
            if (f.Age < 1f) return true;
            f.T.gameObject.SetActive(false);
            return false;
        }

        // the line round the rim, repositioned over the ground
        void Trace(LineRenderer line, float radius, float y, float width, Color color, GroundDrape ground)
        {
            // The segment count follows the live Radius property, not the radius argument, rounded
            // up to a multiple of 24 and held between 72 and 360; at radius 2.5 that is
            // 2π·2.5/0.25 ≈ 62.8, /24 → 3, ×24 = 72 segments.
            int n = Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * Radius / RimStep / 24f) * 24, RimSegments, 360);
            if (ringPoints.Length != n) ringPoints = new Vector3[n];
            if (line.positionCount != n) line.positionCount = n;
            var o = line.transform.position;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                float x = Mathf.Cos(a) * radius;
                float z = Mathf.Sin(a) * radius;
                ringPoints[i] = new Vector3(x, y + ground.Offset(o.x + x, o.z + z), z);
            }
            line.SetPositions(ringPoints);
            line.widthMultiplier = width;
            // Every ring has its own material, so setting the colour on the shared material
            // affects only that line.
            line.sharedMaterial.color = color;
        }

        // one flash of one pillar, without instantiating a material for it —
        // shared material, per-renderer block.
        void Tint(Renderer r, Color color)
        {
            // The one property block is refilled for each renderer; SetPropertyBlock copies it, so
            // reuse is fine.
            block.SetColor(ColorId, color);
            r.SetPropertyBlock(block);
        }

        // sets a flat part's size and turn.
        static void Spin(Transform part, float scale, float degrees)
        {
            part.localScale = Vector3.one * scale;
            part.localRotation = Quaternion.Euler(0f, degrees, 0f);
        }

        // stands upright on its foot, facing along the camera's flattened forward.
        static void Billboard(Transform t, Vector3 foot, float width, float height, Vector3 facing)
        {
            t.SetPositionAndRotation(foot + Vector3.up * (height * 0.5f), Quaternion.LookRotation(facing));
            t.localScale = new Vector3(width, height, 1f);
        }

        // off entirely rather than faded to nothing.
        void Show(MeshFilter part, Mesh mesh)
        {
            SetSource(part, mesh);
            part.gameObject.SetActive(mesh != null);
        }

        // the mesh a part draws is swapped between its flat silhouette and its
        // ground-hugging one, so every part remembers what it started from.
        void SetSource(MeshFilter part, Mesh mesh)
        {
            // Entries are keyed by MeshFilter and never removed, so each part keeps one Draped
            // record and one bent mesh for the life of the weapon.
            if (!draped.TryGetValue(part, out var d)) draped[part] = d = new Draped();
            // Assigning the same mesh again is a no-op, which is why UpdateEcho can call SetSource
            // every frame without rebuilding anything.
            if (d.Source == mesh) return;
            d.Source = mesh;
            // Clearing From makes the next Bend rebuild the bent copy from the new source; without
            // this it would keep the old shape's vertices.
            d.From = null;
            part.sharedMesh = mesh;
        }

        // lays the light onto the floor: each vertex rises along world up by the
        // ground's offset under it
        void Bend(MeshFilter part, GroundDrape ground)
        {
            if (part == null || !part.gameObject.activeInHierarchy) return;
            if (!draped.TryGetValue(part, out var d) || d.Source == null) return;

            // on open ground this is the mesh you were given, back — no copy to fall
            // behind, no verts to walk.
            if (ground.Flat)
            {
                if (part.sharedMesh != d.Source) part.sharedMesh = d.Source;
                return;
            }
            EnsureBendable(part, d);

            var t = part.transform;
            var toWorld = t.localToWorldMatrix;
            // The world up direction is brought into the part's local space, so the lift stays
            // vertical even though the plate is rotated 90° to lie flat and scaled.
            var outward = t.worldToLocalMatrix.MultiplyVector(Vector3.up);
            for (int i = 0; i < d.From.Length; i++)
            {
                var v = d.From[i];
                var w = toWorld.MultiplyPoint3x4(v);
                // Offsets are sampled at each vertex's world x and z but added in local space, so
                // the local scale also scales the lift.
                d.To[i] = v + outward * ground.Offset(w.x, w.z);
            }
            d.Own.SetVertices(d.To);
            d.Own.RecalculateBounds();
            if (part.sharedMesh != d.Own) part.sharedMesh = d.Own;
        }

        void EnsureBendable(MeshFilter part, Draped d)
        {
            if (d.From != null) return;
            // Mesh.vertices returns a copy, so From can be read every frame without touching the
            // source.
            d.From = d.Source.vertices;
            d.To = new Vector3[d.From.Length];
            if (d.Own == null)
            {
                d.Own = new Mesh { name = part.name + " (bent)" };
                d.Own.MarkDynamic();
            }
            // vertices before uvs and triangles, or those would not match the vertex count
            d.Own.Clear();
            // The index format is copied before the triangles, so a source with more than 65535
            // vertices still fits.
            d.Own.indexFormat = d.Source.indexFormat;
            d.Own.vertices = d.From;
            d.Own.uv = d.Source.uv;
            d.Own.colors = d.Source.colors;
            d.Own.triangles = d.Source.triangles;
        }

        Transform Quad(string name, Material mat)
        {
            var go = Prims.Make(PrimitiveType.Quad, Color.white, root, name, false, false);
            Dress(go.GetComponent<Renderer>(), mat);
            return go.transform;
        }

        MeshFilter Part(string name, Material mat, Mesh mesh = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            Dress(go.AddComponent<MeshRenderer>(), mat);
            return filter;
        }

        LineRenderer Ring(string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = RimSegments;
            line.textureMode = LineTextureMode.Stretch;
            Dress(line, mat);
            return line;
        }

        static void Dress(Renderer r, Material mat)
        {
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        static float EaseOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        // every alpha here goes through the silenced dim.
        Color WithAlpha(Color c, float a)
        {
            // Every colour set through here is multiplied by dim, so silencing fades the whole
            // light, the echo included.
            c.a = Mathf.Clamp01(a * dim);
            return c;
        }

        static Material Unlit(string name, Texture texture, int queue)
        {
            var shader = Shader.Find("Sprites/Default");
            // Without the sprite shader, a plain unlit material from Prims is used, so each part
            // still gets its own instance to destroy.
            var mat = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            mat.name = name;
            mat.mainTexture = texture;
            // Queues 2990 to 2997 fix the draw order of the ground layers, from plate up to rim
            // core; the upright parts share 3000.
            mat.renderQueue = queue;
            return mat;
        }
    }
}
