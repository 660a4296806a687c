using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Calls bolts down on enemies within <see cref="range"/> of the player,
    /// each bolt damaging everything around the spot it hits.
    /// </summary>
    public class LightningWeapon : Weapon
    {
        public Color color = new Color(1f, 1f, 0.5f);

        public float range = 22f;

        /// <summary>
        /// The enemies struck by the last storm, in order.
        /// </summary>
        public readonly List<Enemy> RecentTargets = new List<Enemy>();


        /// <summary>
        /// A strike's look for one weapon level.
        /// </summary>
        private struct Look
        {
            public float Width;
            public int Segments;
            public float Jitter;
            public int Branches;
            public int Prongs;
            public Color Core;
            public Color Glow;
            public float Life;
            public float Halo;
            public float Shine;
            public int Sparks;
            public float Ring;
            public bool Scorch;
            public bool Arcs;
        }

        private static readonly Color ZapCore = new Color(1f, 1f, 0.85f);
        private static readonly Color ZapGlow = new Color(1f, 0.9f, 0.3f, 0.55f);
        private static readonly Color BoltCore = new Color(1f, 1f, 0.95f);
        private static readonly Color BoltGlow = new Color(0.65f, 0.9f, 1f, 0.6f);
        private static readonly Color StormCore = new Color(0.97f, 0.95f, 1f);
        private static readonly Color StormGlow = new Color(0.62f, 0.5f, 1f, 0.65f);
        private static readonly Color GodCore = new Color(1f, 1f, 0.92f);
        private static readonly Color GodGlow = new Color(1f, 0.85f, 0.4f, 0.65f);

        private static readonly Look[] Looks =
        {
            new Look { Width = .22f, Segments = 7, Jitter = .45f,
                Core = ZapCore, Glow = ZapGlow, Life = .16f,
                Halo = 1.6f, Shine = 1.5f, Sparks = 4 },
            new Look { Width = .28f, Segments = 8, Jitter = .50f,
                Core = ZapCore, Glow = ZapGlow, Life = .18f,
                Halo = 1.9f, Shine = 2f, Sparks = 6 },
            new Look { Width = .34f, Segments = 10, Jitter = .60f,
                Branches = 2, Core = BoltCore, Glow = BoltGlow,
                Life = .20f, Halo = 2.4f, Shine = 3f, Sparks = 9 },
            new Look { Width = .40f, Segments = 11, Jitter = .65f,
                Branches = 3, Core = BoltCore, Glow = BoltGlow,
                Life = .22f, Halo = 2.8f, Shine = 3.6f, Sparks = 12,
                Ring = 1.4f },
            new Look { Width = .50f, Segments = 12, Jitter = .75f,
                Branches = 4, Core = StormCore, Glow = StormGlow,
                Life = .25f, Halo = 3.2f, Shine = 4.5f, Sparks = 16,
                Ring = 2f, Scorch = true },
            new Look { Width = .58f, Segments = 13, Jitter = .80f,
                Branches = 5, Core = StormCore, Glow = StormGlow,
                Life = .28f, Halo = 3.6f, Shine = 5.5f, Sparks = 20,
                Ring = 2.4f, Scorch = true, Arcs = true },
            new Look { Width = .64f, Segments = 14, Jitter = .85f,
                Branches = 6, Prongs = 2, Core = StormCore, Glow = StormGlow,
                Life = .30f, Halo = 4f, Shine = 6.5f, Sparks = 24,
                Ring = 2.8f, Scorch = true, Arcs = true },
            new Look { Width = .75f, Segments = 15, Jitter = .90f,
                Branches = 7, Prongs = 4, Core = GodCore, Glow = GodGlow,
                Life = .34f, Halo = 5f, Shine = 8f, Sparks = 32,
                Ring = 3.4f, Scorch = true, Arcs = true },
        };

        /// <summary>How high above the ground a bolt is born.</summary>
        private const float SkyHeight = 11f;

        /// <summary>
        /// The most arcs a strike daisy-chains to, so a thick tangle of
        /// enemies reads as one bolt and not a web.
        /// </summary>
        private const int MaxArcs = 6;

        private ComponentPool<LightningStrike> strikePool;
        private System.Action<LightningStrike> releaseStrike;
        private Material beamMat, coreMat, haloMat;
        private Look look;
        private int shownLevel;

        /// <summary>
        /// A tint from outside that replaces the look's colours.
        /// </summary>
        [System.NonSerialized]
        public Color? TintOverride;

        private static readonly List<Enemy> inRange = new List<Enemy>();
        private static readonly List<Vector3> strikePoints = new List<Vector3>();
        private static readonly List<Enemy> blessed = new List<Enemy>();

        public override Element Element => Element.Shock;

        /// <summary>Faster with level, but mods still read.</summary>
        protected override float BaseCooldown =>
            (2f - .1f * (Level - 1)) * WeaponMods.Cooldown(Element.Shock);

        private int Strikes => Mathf.Max(1,
            1 + Level / 2 + ExtraProjectiles + WeaponMods.Count(Element.Shock));
        private float Damage =>
            (25f + 10f * (Level - 1)) * WeaponMods.Damage(Element.Shock);
        private float SplashRadius => 1.6f * AreaMultiplier
            * WeaponMods.Radius(Element.Shock);

        public override string NextLevelDescription =>
            (Level + 1) % 2 == 0
                ? "+1 strike, +10 damage"
                : "+10 damage, faster cooldown";


        protected override void Awake()
        {
            base.Awake();

            beamMat = Unlit("Lightning Beam", BladeShapes.Beam, 3002);
            coreMat = Unlit("Lightning Core", null, 3003);
            haloMat = Unlit("Lightning Halo", Shapes.SoftDot, 3001);

            releaseStrike = s => strikePool.Release(s);
            strikePool = new ComponentPool<LightningStrike>(() =>
            {
                var go = new GameObject("Lightning Strike");
                go.transform.SetParent(World.Root, false);
                go.SetActive(false);
                var s = go.AddComponent<LightningStrike>();
                s.Build(beamMat, coreMat, haloMat);
                return s;
            });
        }

        private void OnDestroy()
        {
            if (beamMat != null) Destroy(beamMat);
            if (coreMat != null) Destroy(coreMat);
            if (haloMat != null) Destroy(haloMat);
        }

        /// <summary>
        /// Sky bolts centred on the owner at full scale; FireFrom is the same storm from a host's
        /// point and scale.
        /// </summary>
        protected override bool TryFire()
        {
            return Storm(Owner.position, 1f);
        }

        /// <summary>A host asks for this weapon's strikes from another point.</summary>
        public override bool FireFrom(Vector3 origin, float scale)
        {
            return Storm(origin, scale);
        }

        /// <summary>
        /// Sets the bolts on whatever is in range of a center, at a scale.
        /// </summary>
        private bool Storm(Vector3 center, float scale)
        {
            return Storm(center, scale, default);
        }

        /// <summary>
        /// A storm started while another is still running does nothing and returns false, so a host
        /// reacting to a strike cannot recurse into a new storm. The outer source is restored in
        /// finally, so even a throw mid-storm leaves sky bolts as the default.
        /// </summary>
        private bool Storm(Vector3 center, float scale, Source from)
        {
            if (storming) return false;
            storming = true;
            var outer = source;
            source = from;
            try { return StormNow(center, scale); }
            finally
            {
                storming = false;
                source = outer;
            }
        }

        /// <summary>One bolt laid from a given point onto a target.</summary>
        public void ArcStrike(Vector3 from, Enemy target, float scale = 1f)
        {
            // Sets an arc source and lays one bolt, restoring the caller's source afterwards; the
            // bolt is not added to RecentTargets.
            if (target == null || !target.IsAlive) return;
            var outer = source;
            source = new Source { Arc = true, At = from };
            try
            {
                SyncLook();
                strikePoints.Clear();
                StrikeTargetNow(target, scale);
            }
            finally { source = outer; }
        }

        /// <summary>A full storm around a center, its bolts laid from a
        /// given point.</summary>
        public bool ArcStorm(Vector3 from, Vector3 center, float scale = 1f)
        {
            return Storm(center, scale, new Source { Arc = true, At = from });
        }

        /// <summary>A storm whose bolts begin wherever the sword is at the
        /// moment each is laid.</summary>
        public bool ArcStorm(System.Func<Vector3, Vector3> originFor,
            Vector3 center, float scale = 1f)
        {
            return Storm(center, scale,
                new Source { Arc = true, For = originFor });
        }

        /// <summary>A strike from a place that is not the sky.</summary>
        private struct Source
        {
            public bool Arc;
            public Vector3 At;

            /// <summary>Where the bolt starts, at the moment it is laid.</summary>
            public System.Func<Vector3, Vector3> For;

            public Vector3 From(Vector3 ground)
            {
                return For != null ? For(ground) : At;
            }
        }

        private bool storming;
        private Source source;

        private bool StormNow(Vector3 center, float scale)
        {
            // inRange is a static list shared by every instance, refilled here; it is only valid
            // until the next query.
            EnemyRegistry.Query(center, range, inRange);
            // When strikes need blessing, only blessed enemies stay as candidates, and with none
            // the storm does not fire.
            if (SharedPairs.StrikesNeedBlessing)
            {
                blessed.Clear();
                foreach (Enemy ie in inRange)
                {
                    if (ie.IsBlessed) blessed.Add(ie);
                }
                inRange.Clear();
                inRange.AddRange(blessed);
            }
            // Returning false with nothing in range lets the caller treat the shot as not taken.
            if (inRange.Count == 0) return false;

            SyncLook();
            strikePoints.Clear();
            RecentTargets.Clear();
            // Strikes is at least 1, so a storm that got past the empty check always lays a bolt.
            // Example: level 5, no extras, gives 1 + 2 = 3 bolts.
            for (int i = 0; i < Strikes; i++)
            {
                // A diverted bolt lands where the host puts it.
                if (FusionHost.DivertStrike(center, range, out Vector3 blocked))
                {
                    Strike(blocked);
                    strikePoints.Add(blocked);
                    continue;
                }

                // The host's pick first, then a lightning rod, then anyone
                // in range.
                Enemy t = FusionHost.StrikeTarget(inRange)
                    ?? StatusReactions.LightningRod(inRange)
                    ?? inRange[Random.Range(0, inRange.Count)];
                // An earlier bolt's splash may have killed the pick; a dead pick costs that bolt
                // rather than being re-rolled.
                if (t.IsAlive) StrikeTarget(t, scale);
            }

            // The stronger weapons bridge where the bolts fell, as though
            // they had arced from one to the next rather than each brought
            // down from its own cloud.
            if (look.Arcs && Level >= 8)
            {
                // Starts at 1 so each bridge joins a point to the one before; at most MaxArcs
                // bridges, so seven points give six.
                for (int i = 1; i < strikePoints.Count && i <= MaxArcs; i++)
                    Arc(strikePoints[i - 1] + Vector3.up * .8f,
                        strikePoints[i] + Vector3.up * .8f);
            }
            return true;
        }

        /// <summary>A bolt onto a target of the host's own choosing.</summary>
        public void StrikeAt(Enemy target, float scale = 1f)
        {
            // Like ArcStrike it clears strikePoints and skips RecentTargets, so calling it
            // mid-storm drops the points laid so far from the bridges.
            if (target == null || !target.IsAlive) return;
            // Always a sky bolt, whatever source a storm under way has set.
            var localSource = source;
            source = default;
            try
            {
                SyncLook();
                strikePoints.Clear();
                StrikeTargetNow(target, scale);
            }
            finally
            {
                source = localSource;
            }
        }

        /// <summary>The range the bolts reach.</summary>
        public float Range => range;

        /// <summary>How many bolts the next storm lays.</summary>
        public int StrikeCount => Strikes;

        private void StrikeTarget(Enemy target, float scale)
        {
            RecentTargets.Add(target);
            StrikeTargetNow(target, scale);
        }

        private void StrikeTargetNow(Enemy target, float scale)
        {
            Vector3 where = target.Position;
            // The rented list must go back through AreaHits.Return after use; OnStrike reads it
            // first, so the return has to come after.
            var splashHits = AreaHits.Rent();
            EnemyRegistry.Query(where, SplashRadius, splashHits);
            int arcs = 0;
            // Example: level 3 at scale 1 with no damage mods is 25 + 20 = 45 per enemy in the
            // splash.
            float damage = Damage * scale;
            foreach (Enemy e in splashHits)
            {
                if (!e.IsAlive) continue;
                DealDamage(e, damage, Vector3.zero);
                // The target itself is never arced to; up to MaxArcs other enemies in the splash
                // each get a short arc from the hit.
                if (look.Arcs && arcs < MaxArcs && e != target)
                {
                    arcs++;
                    Arc(where + Vector3.up * .8f, e.Position + Vector3.up * .8f);
                }
            }
            SharedPairs.OnStrike(target, splashHits);
            AreaHits.Return(splashHits);

            Strike(where);
            strikePoints.Add(where);
        }

        private void Strike(Vector3 ground)
        {
            // Zoom never shrinks the visual below its look size. Example: AreaMultiplier 2 gives
            // 1.6, AreaMultiplier 1 stays at 1.
            float zoom = Mathf.Max(1f, AreaMultiplier * .8f);
            Color core = CoreColor, glow = GlowColor;
            var s = strikePool.Get();

            if (source.Arc)
            {
                Vector3 at = source.From(ground);
                s.PlayFrom(at, ground, look.Width * zoom, look.Segments,
                    look.Jitter * zoom, look.Branches, core, glow,
                    look.Life, look.Halo * zoom, look.Shine, releaseStrike);
                // A short-lived spark where the bolt starts.
                Fx.Burst(FxKind.Spark, at, glow, 3 + shownLevel / 2,
                    2.5f, .1f, .2f, .1f);
            }
            else
            {
                s.Play(ground, SkyHeight, look.Width * zoom, look.Segments,
                    look.Jitter * zoom, look.Branches, core, glow,
                    look.Life, look.Halo * zoom, look.Shine, releaseStrike);

                for (int i = 0; i < look.Prongs; i++)
                {
                    // Prongs are spread evenly round the hit with a little random twist each,
                    // landing at 80% of the splash radius.
                    float angle = (i + Random.value * .4f) * Mathf.PI * 2
                        / look.Prongs;
                    Vector3 at = ground + new Vector3(Mathf.Cos(angle), 0,
                        Mathf.Sin(angle)) * (SplashRadius * .8f);
                    // Prong bolts have no flash light and keep at least five segments even for a
                    // look with few.
                    strikePool.Get().Play(at, SkyHeight, look.Width * .45f * zoom,
                        Mathf.Max(5, look.Segments - 4), look.Jitter * .8f * zoom,
                        1, core, glow, look.Life * .8f,
                        look.Halo * .4f * zoom, 0, releaseStrike);
                }
            }

            // A hit throws sparks and, where the look has one, a spreading
            // ring, growing with the level.
            Fx.Burst(FxKind.Spark, ground + Vector3.up * .3f, core,
                look.Sparks, 5f + .4f * shownLevel,
                .10f + .012f * shownLevel, .30f, .20f);
            // A second, slower burst in the glow colour.
            Fx.Burst(FxKind.Spark, ground + Vector3.up * .3f, glow,
                look.Sparks / 2, 3f, .22f, .35f, .3f);
            if (look.Ring > 0)
                Fx.Ring(ground + Vector3.up * .1f, glow, look.Ring * zoom,
                    14 + 2 * shownLevel, .25f + .03f * shownLevel);
            if (look.Scorch)
                Fx.Burst(FxKind.Puff, ground, new Color(.18f, .16f, .2f, .6f),
                    2 + shownLevel / 3, .5f, .8f, .7f, .3f);
        }

        /// <summary>A short bridge of light between two points.</summary>
        private void Arc(Vector3 from, Vector3 to)
        {
            strikePool.Get().PlayArc(from, to, look.Width * .45f, look.Jitter * .4f,
                CoreColor, GlowColor, look.Life * 1.1f, releaseStrike);
        }

        /// <summary>
        /// The look's glow, or the tint in its place.
        /// </summary>
        private Color GlowColor
        {
            get
            {
                // A tint keeps the look's own weight.
                if (TintOverride.HasValue)
                {
                    var t = TintOverride.Value;
                    return new Color(t.r, t.g, t.b, look.Glow.a);
                }
                return look.Glow;
            }
        }

        /// <summary>
        /// A tint only leans the core toward it, so the core stays mostly
        /// the look's own.
        /// </summary>
        private Color CoreColor => TintOverride.HasValue
            ? Color.Lerp(look.Core, TintOverride.Value, .25f)
            : look.Core;

        private void LateUpdate()
        {
            SyncLook();
        }

        private void SyncLook()
        {
            // Levels above the table reuse the last look; below 1 uses the first.
            int clamped = Mathf.Clamp(Level, 1, Looks.Length);
            if (clamped == shownLevel) return;

            // A level gained, not the first sync, shows a burst.
            bool risen = shownLevel > 0;
            shownLevel = clamped;
            look = Looks[shownLevel - 1];

            if (!risen) return;
            Fx.Burst(FxKind.Spark, Owner.position + Vector3.up * .6f,
                CoreColor, 18, 5f, .14f, .45f, .25f);
            Fx.Ring(Owner.position, GlowColor, 1.4f, 28, .3f);
        }


        /// <summary>
        /// An unlit material for the strike's parts, falling back to the
        /// game's own unlit material where the sprite shader is missing.
        /// </summary>
        private static Material Unlit(string name, Texture2D texture,
            int queue)
        {
            // The fallback copies the game's unlit material when the sprite shader cannot be
            // found, such as when it is stripped from a build.
            Shader shader = Shader.Find("Sprites/Default");
            Material m = shader != null
                ? new Material(shader)
                : new Material(Prims.UnlitMat(Color.white));
            m.name = name;
            // Without a texture the material samples plain white, so the vertex colour alone sets
            // the look.
            m.mainTexture = texture != null ? texture : Texture2D.whiteTexture;
            // Halo 3001 draws under beam 3002, which draws under core 3003.
            m.renderQueue = queue;
            return m;
        }
    }
}
