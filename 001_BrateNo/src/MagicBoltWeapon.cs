/*
 * Fires fire-element bolts that are pooled projectiles, each dressed in a layered flame model
 * whose size, colours, particle rates and extras come from a per-level table. A volley searches
 * for nearby enemies and launches Count bolts through Launch, which takes a Projectile from the
 * pool and finds its Bolt visuals in the bolts map. Each LateUpdate animates the bolts in flying
 * and sheds particles from them. When a projectile ends, Release hides the body but leaves the
 * bolt in flying until its trail fades, and only then returns it to the pool. SyncLook runs before
 * launches and every LateUpdate, copying the current level's look and pushing tint or wing
 * overrides into the shared materials and every bolt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace BrateNo
{
    /// <summary>
    /// An auto-firing bolt that flies in a straight line. It grows with its level rather than gaining
    /// trinkets: level 1 is an ember, level 8 a phoenix with feathered wings. Up to three shells of flame
    /// sit one inside the other.
    /// </summary>
    public class MagicBoltWeapon : Weapon
    {
        /// <summary>
        /// The active look, copied by value from Looks and then tinted by Recolour, so tint edits
        /// never reach the static table.
        /// </summary>
        Look look;
        /// <summary>
        /// Every projectile MakeBolt has made, paired with its visuals, whether flying, fading or
        /// idle in the pool; Recolour redresses all of them.
        /// </summary>
        readonly Dictionary<Projectile, Bolt> bolts = new Dictionary<Projectile, Bolt>();
        /// <summary>
        /// Bolts that are flying or fading out their trail; LateUpdate drives them and removes each
        /// once it is done.
        /// </summary>
        readonly List<Bolt> flying = new List<Bolt>();
        /// <summary>
        /// Search radius for targets and, through the lifetime set in Launch, roughly how far a
        /// bolt flies.
        /// </summary>
        public float range = 30f;
        public float speed = 22f;
        /// <summary>
        /// Root scale of every bolt; Dress divides the look's size by it so the body ends up at the
        /// look's size, and hit rings scale from it too.
        /// </summary>
        const float HitSize = 0.45f;
        const float CoreSize = 0.36f;
        const float HaloSize = 2.8f;
        /// <summary>
        /// Caps hit effect bursts per frame; damage and hit events are not capped.
        /// </summary>
        const int MaxHitFxPerFrame = 6;
        /// <summary>
        /// A volley asks for at least this many nearby enemies so sorting has candidates even when
        /// Count is small.
        /// </summary>
        const int BoltCandidates = 8;

        static readonly Color EmberCore = new Color(1f, 0.8f, 0.5f), EmberInner = new Color(1f, 0.66f, 0.28f),
                              EmberMid = new Color(1f, 0.48f, 0.14f), EmberOuter = new Color(.95f, .34f, .08f, .8f);
        static readonly Color FireCore = new Color(1f, .95f, .75f), FireInner = new Color(1f, .84f, .28f, .92f),
                              FireMid = new Color(1f, .56f, .12f), FireOuter = new Color(1f, .36f, .06f, .62f);
        static readonly Color BlazeCore = new Color(1f, 1f, .94f), BlazeInner = new Color(1f, .93f, .48f, .95f),
                              BlazeMid = new Color(1f, .58f, .12f, .8f), BlazeOuter = new Color(.95f, .2f, .05f, .55f);
        static readonly Color BlueCore = new Color(.92f, 1f, 1f), BlueInner = new Color(.6f, .95f, 1f, .95f),
                              BlueMid = new Color(.28f, .58f, 1f, .8f), BlueOuter = new Color(.5f, .24f, 1f, .55f);
        static readonly Color PhoenixCore = new Color(1f, 1f, .9f), PhoenixInner = new Color(1f, .9f, .45f, .95f),
                              PhoenixMid = new Color(1f, .62f, .16f, .82f), PhoenixOuter = new Color(.95f, .16f, .1f, .6f);
        static readonly Color SmokeColor = new Color(.3f, .27f, .25f, .5f);

        /// <summary>
        /// Indexed by level minus one; fields left out stay zero, so levels 1 and 2 have no cinders
        /// or lobes, level 1 has no halo, and levels 7 and 8 have no smoke.
        /// </summary>
        static readonly Look[] Looks = {
            new Look { Size = 0.42f, Tail = 1.1f, Layers = 1, Core = EmberCore, Inner = EmberInner, Mid = EmberMid, Outer = EmberOuter,
                       Roll = 90f, Lick = .12f, Shine = .5f, TrailTime = .07f, TrailWidth = .6f, TrailAlpha = .35f,
                       Embers = 4f, Smoke = 6f, Impact = .6f },
            new Look { Size = 0.48f, Tail = 1.3f, Layers = 1, Core = EmberCore, Inner = EmberInner, Mid = EmberMid, Outer = EmberOuter,
                       Roll = 110f, Lick = .14f, Halo = .08f, Shine = .7f, TrailTime = .09f, TrailWidth = .62f, TrailAlpha = .4f,
                       Embers = 6f, Smoke = 5f, Impact = .7f },
            new Look { Size = 0.55f, Tail = 1.5f, Layers = 2, Lobes = 4, Core = FireCore, Inner = FireInner, Mid = FireMid, Outer = FireOuter,
                       Roll = 160f, Lick = .18f, Halo = .12f, Shine = .9f, TrailTime = .12f, TrailWidth = .66f, TrailAlpha = .45f, CoreTrail = .45f,
                       Embers = 10f, Cinders = 2f, Smoke = 4f, Impact = .85f },
            new Look { Size = 0.62f, Tail = 1.7f, Layers = 2, Lobes = 4, Core = FireCore, Inner = FireInner, Mid = FireMid, Outer = FireOuter,
                       Roll = 180f, Lick = .20f, Halo = .17f, Shine = 1.1f, TrailTime = .15f, TrailWidth = .7f, TrailAlpha = .5f, CoreTrail = .55f,
                       Embers = 14f, Cinders = 4f, Smoke = 3f, Impact = 1f },
            new Look { Size = 0.70f, Tail = 2.0f, Layers = 3, Lobes = 5, Core = BlazeCore, Inner = BlazeInner, Mid = BlazeMid, Outer = BlazeOuter,
                       Roll = 220f, Lick = .22f, Halo = .22f, Shine = 1.35f, TrailTime = .19f, TrailWidth = .74f, TrailAlpha = .56f, CoreTrail = .68f,
                       Embers = 18f, Cinders = 6f, Smoke = 2f, Impact = 1.15f, Ring = true },
            new Look { Size = 0.78f, Tail = 2.2f, Layers = 3, Lobes = 5, Core = BlazeCore, Inner = BlazeInner, Mid = BlazeMid, Outer = BlazeOuter,
                       Roll = 240f, Lick = .24f, Halo = .27f, Shine = 1.6f, TrailTime = .23f, TrailWidth = .78f, TrailAlpha = .62f, CoreTrail = .75f,
                       Embers = 24f, Cinders = 8f, Smoke = 1f, Impact = 1.3f, Ring = true },
            new Look { Size = 0.86f, Tail = 2.4f, Layers = 3, Lobes = 6, Core = BlueCore, Inner = BlueInner, Mid = BlueMid, Outer = BlueOuter,
                       Roll = 300f, Lick = .26f, Halo = .33f, Shine = 1.9f, TrailTime = .27f, TrailWidth = .84f, TrailAlpha = .66f, CoreTrail = .8f,
                       Embers = 30f, Cinders = 6f, Impact = 1.45f, Ring = true },
            new Look { Size = 0.95f, Tail = 2.6f, Layers = 3, Lobes = 6, Core = PhoenixCore, Inner = PhoenixInner, Mid = PhoenixMid, Outer = PhoenixOuter,
                       Roll = 320f, Lick = .28f, Halo = .40f, Shine = 2.3f, TrailTime = .32f, TrailWidth = .92f, TrailAlpha = .74f, CoreTrail = .9f,
                       Embers = 40f, Cinders = 12f, Impact = 1.7f, Ring = true, Wings = true },
        };
        /// <summary>
        /// Per-shell scale and roll multiplier, in the order of ShellNames and shellMats: the outer
        /// shell is largest and the mid shell turns against the others.
        /// </summary>
        static readonly float[] ShellSizes = { 1f, .78f, .58f }, ShellRolls = { 1f, -.7f, 1.35f };
        static readonly string[] ShellNames = { "Outer Flame", "Mid Flame", "Inner Flame" };

        Material coreMat, innerMat, midMat, outerMat, haloMat, trailMat;
        Material[] shellMats;

        static readonly float[] FeatherYaw = { 55f, 80f, 105f };
        static readonly float[] FeatherLength = { 0.42f, 0.52f, 0.6f };
        ComponentPool<Projectile> pool;
        Action<Projectile> release;
        Action<Projectile, Enemy> onHit;
        int shownLevel;
        int hitFx;
        int hitFxFrame = -1;

        public override Element Element => Element.Fire;
        /// <summary>
        /// Level 1 gives 1.1 s and level 8 gives 1.1 - 0.35 = 0.75 s, before the fire cooldown mod.
        /// </summary>
        protected override float BaseCooldown => (1.1f - 0.05f * (Level - 1)) * WeaponMods.Cooldown(Element.Fire);
        /// <summary>
        /// Level 1 deals 12 and level 8 deals 47, times the fire damage mod.
        /// </summary>
        float Damage => (12f + 5f * (Level - 1)) * WeaponMods.Damage(Element.Fire);
        /// <summary>
        /// One bolt, plus one at level 3 and one at level 6, plus extras; Mathf.Max keeps at least
        /// one even if the extras sum to a negative number.
        /// </summary>
        int Count => Mathf.Max(1, 1 + (Level >= 3 ? 1 : 0) + (Level >= 6 ? 1 : 0) + ExtraProjectiles + WeaponMods.Count(Element.Fire));
        /// <summary>
        /// 1 at base, 2 from level 4 and 3 from level 7, plus the fire pierce mod.
        /// </summary>
        int Pierce => 1 + (Level >= 4 ? 1 : 0) + (Level >= 7 ? 1 : 0) + WeaponMods.Pierce(Element.Fire);

        /// <summary>For the HUD: how many bolts one volley fires.</summary>
        public int VolleyCount => Count;

        /// <summary>Raised with the bolt's body each time a bolt is launched.</summary>
        public event Action<Transform> Launched;

        /// <summary>The loadout preview wants Fire's look before anything has been cast.</summary>
        public void FlameColours(out Color core, out Color inner, out Color mid, out Color outer)
        {
            // Without this sync the look would still be a default struct with zero colours if
            // nothing has been fired yet.
            SyncLook();
            core = look.Core; inner = look.Inner; mid = look.Mid; outer = look.Outer;
        }
        public override bool UsesProjectileSpeed => true;
        public override string NextLevelDescription
        {
            get
            {
                // Matches Count and Pierce: levels 3 and 6 add a bolt, levels 4 and 7 add pierce,
                // and damage rises by 5 every level.
                return (Level + 1) switch
                {
                    3 or 6 => "+1 bolt, +5 damage",
                    4 or 7 => "+1 pierce, +5 damage",
                    _      => "+5 damage, faster cooldown",
                };
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // Render queues climb from trail to core so each inner layer draws over the one
            // outside it.
            trailMat = Unlit("Fire Trail", BladeShapes.Beam, 2996);
            haloMat = Unlit("Fire Halo", Shapes.SoftDot, 2997);
            outerMat = Unlit("Fire Outer", null, 2998);
            midMat = Unlit("Fire Mid", null, 2999);
            innerMat = Unlit("Fire Inner", null, 3000);
            coreMat = Unlit("Fire Core", null, 3001);
            // Same order as ShellNames and ShellSizes; MakeBolt picks a shell's material by its
            // index.
            shellMats = new[] { outerMat, midMat, innerMat };
            // Caching the delegates lets each launch reuse one instance instead of converting the
            // method group anew.
            release = Release;
            onHit = OnHit;
            // The pool builds new bolts with MakeBolt, which also registers each one in bolts.
            pool = new ComponentPool<Projectile>(MakeBolt);
        }

        void OnDestroy()
        {
            // Bolt roots live under World.Root rather than under this object, so they are
            // destroyed explicitly, idle pooled ones included.
            foreach (var b in bolts.Values)
                if (b.Root != null) Destroy(b.Root.gameObject);
            // These materials were created in Awake, so this weapon destroys them itself.
            foreach (var m in new[] { coreMat, innerMat, midMat, outerMat, haloMat, trailMat })
                if (m != null) Destroy(m);
        }

        protected override bool TryFire()
        {
            // Searches near the same muzzle point it fires from, and passes the seat's Launcher so
            // bolts can leave from its muzzles.
            Vector3 muzzle = Owner.position + Vector3.up * 0.3f;
            return Volley(muzzle, muzzle, 1f, Launcher);
        }

        /// <summary>
        /// Gets the same 0.3 lift but no launcher, so every bolt starts at the given origin.
        /// </summary>
        public override bool FireFrom(Vector3 origin, float scale) => Volley(origin + Vector3.up * .3f, scale);

        /// <summary>
        /// aimAt only decides which enemies count as nearest; bolts still start at origin and head
        /// for those enemies.
        /// </summary>
        public bool FireToward(Vector3 origin, Vector3 aimAt, float scale = 1f)
            => Volley(origin + Vector3.up * .3f, aimAt, scale);

        bool Volley(Vector3 origin, float scale) => Volley(origin, origin, scale);

        bool Volley(Vector3 origin, Vector3 near, float scale, LaunchPoint launcher = null)
        {
            int count = Count;
            // Fills the shared targets list; sorting runs over the larger candidate set before the
            // list is cut down to Count.
            EnemyRegistry.GetNearest(near, range, Mathf.Max(count, BoltCandidates), targets);
            FusionHost.SortBoltTargets(targets);
            // With Count 2 and 8 candidates, the first two after sorting are kept.
            if (targets.Count > count) targets.RemoveRange(count, targets.Count - count);
            if (targets.Count == 0) return false;

            SyncLook(); // the weapon you levelled fires in its own look
            float v = speed * Stats.Get(StatType.ProjectileSpeed);
            for (int i = 0; i < count; i++)
            {
                // When there are fewer targets than bolts, targets repeat in order, so Count 3
                // with one target sends all three bolts at it.
                var target = targets[i % targets.Count];
                // Each bolt springs from the launcher's muzzle when it offers one, otherwise from the origin.
                Vector3 from = origin;
                if (launcher != null && launcher(target.Position, i, out Vector3 muzzle)) from = muzzle;
                Vector3 dir = (target.Position - from).normalized;
                // Repeat bolts turn by a random yaw of up to 15 degrees either way so they fan out
                // instead of overlapping.
                if (i >= targets.Count) dir = Quaternion.Euler(0f, Random.Range(-15f, 15f), 0f) * dir;
                Launch(from, dir, v, scale, false);
            }
            return true;
        }

        /// <summary>One shot in a given direction.</summary>
        public void FireBolt(Vector3 origin, Vector3 dir, float scale)
        {
            // Flattened to the ground plane; a direction that is nearly zero after flattening
            // launches nothing.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            SyncLook();
            Launch(origin, dir.normalized, speed * Stats.Get(StatType.ProjectileSpeed), scale, false);
        }

        /// <summary>Cast at whatever is nearest the point, for a support skill that wants a volley's distance but no volley.</summary>
        /// <returns>Whether there was anything to cast at.</returns>
        public bool FireBoltAtNearest(Vector3 origin, float scale)
        {
            // Uses AreaHits rather than the registry search, and returns before firing when
            // nothing is in range.
            Enemy target = AreaHits.Nearest(origin, range);
            if (target == null) return false;
            FireBolt(origin, target.Position - origin, scale);
            return true;
        }

        public void Split(Vector3 at, Vector3 forward, float angle, float share)
        {
            // A split with no horizontal heading launches nothing.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f) return;

            float v = speed * Stats.Get(StatType.ProjectileSpeed);
            // Two, not one-or-two: a split is its own weapon, apart from the level table.
            for (int side = -1; side <= 1; side += 2)
                Launch(at + forward.normalized * 0.6f, Quaternion.Euler(0f, side * angle, 0f) * forward.normalized,
                       v, share, true);
        }

        void Launch(Vector3 origin, Vector3 dir, float projectileSpeed, float damageScale, bool split)
        {
            var p = pool.Get();
            // The pool creates projectiles only through MakeBolt, which registers each one here,
            // so this lookup relies on that pairing.
            var b = bolts[p];
            p.enabled = true;
            b.Body.gameObject.SetActive(true);
            b.Dying = 0f;
            // A random starting roll keeps bolts launched together from spinning in step.
            b.Roll = Random.Range(0f, 360f);
            b.Split = split;

            // Lifetime is the time needed to cover range plus half a second, so range 30 at speed
            // 22 lasts about 1.86 s.
            p.Launch(origin, dir, projectileSpeed, Damage * damageScale, Pierce,
                     range / projectileSpeed + .5f, 3f, Stats, release, Element.Fire);
            if (WeaponMods.IsHoming(Element.Fire)) p.SetHoming(true);
            p.HitCallback = onHit;
            // Clearing drops trail points left from the bolt's previous flight, so a reused bolt
            // does not draw a streak from where it last was.
            b.Trail.Clear();
            b.CoreTrail.Clear();
            b.Trail.emitting = true;
            b.CoreTrail.emitting = look.CoreTrail > 0f;
            // The flag keeps a bolt from appearing twice in flying.
            if (!b.InUse) { b.InUse = true; flying.Add(b); }
            // A zero time step sets shell scales, core, halo and light for the current look
            // without advancing the roll.
            Pose(b, 0f);

            Launched?.Invoke(b.Body);
            // Muzzle sparks grow with the shown level: 3 sparks at level 1 and 10 at level 8.
            Fx.Burst(FxKind.Spark, origin + dir * .35f, look.Inner, 2 + shownLevel, 2f + .3f * shownLevel,
                     .1f + .02f * shownLevel, .15f, .05f);
        }

        void Release(Projectile p)
        {
            // A projectile with no Bolt entry goes straight back to the pool.
            if (!bolts.TryGetValue(p, out var b))
            {
                pool.Release(p);
                return;
            }
            // Expiring in the open fizzles. Hitting something is not a fizzle: OnHit burst already.
            if (b.HitFrame != Time.frameCount) Fizzle(b);

            // The projectile stops and the body hides, but the trails keep their points and fade
            // out on their own.
            p.enabled = false;
            b.Body.gameObject.SetActive(false);
            b.Trail.emitting = false;
            b.CoreTrail.emitting = false;
            // Level 1 waits 0.12 s and level 8 waits 0.37 s; LateUpdate counts this down.
            b.Dying = look.TrailTime + .05f; // the trail fades before the bolt goes back to the pool
        }

        void LateUpdate()
        {
            SyncLook(); // the level can rise between launches
            // The look sync runs before this return, so a level rise is applied even with nothing
            // in flight.
            if (flying.Count == 0) return;
            float dt = Time.deltaTime;
            var cam = Camera.main;
            // Iterates backwards so RemoveAt does not skip the next bolt.
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                var b = flying[i];
                // A bolt whose root was destroyed or deactivated elsewhere leaves flying here
                // without being returned to the pool.
                if (b.Root == null || !b.Root.gameObject.activeSelf)
                {
                    b.InUse = false;
                    flying.RemoveAt(i);
                    continue;
                }
                // A released bolt only counts down: it is neither posed nor shedding particles
                // while its trail fades.
                if (b.Dying > 0f)
                {
                    b.Dying -= dt;
                    if (b.Dying <= 0f)
                    {
                        b.InUse = false;
                        flying.RemoveAt(i);
                        // Deferred to here, once the trail has faded.
                        pool.Release(b.Projectile);
                    }
                    continue;
                }
                Pose(b, dt);
                // Turns the halo to face the camera and pushes it half the bolt's size along the
                // view direction, so it sits behind the flame as seen from the camera.
                if (cam != null && b.Halo.gameObject.activeSelf)
                {
                    var t = cam.transform;
                    b.Halo.SetPositionAndRotation(b.Root.position + t.forward * (look.Size * .5f), t.rotation);
                }
                Shed(b, dt);
            }
        }

        void Pose(Bolt b, float dt)
        {
            float now = Time.time, seed = b.Seed;
            b.Roll += look.Roll * dt;
            for (int i = 0; i < b.Shells.Length; i++)
            {
                var t = b.Shells[i].transform;
                if (!t.gameObject.activeSelf) continue;
                // The noise is centred on zero, so a Lick of 0.12 moves the cross-section by about
                // plus or minus 6 percent of the shell's size.
                float breath = ShellSizes[i] * (1f + look.Lick * (Mathf.PerlinNoise(seed + now * 9f, i * 3.1f) - .5f));
                // A flame leans back over the tail as it burns, and the lean is what the noise is for.
                float lick = ShellSizes[i] * (1f + 2.2f * look.Lick * (Mathf.PerlinNoise(seed + now * 11f, i * 3.1f + 1.7f) - .5f));
                // Length along the flight axis swings 2.2 times as far as the width: about plus or
                // minus 13 percent at a Lick of 0.12.
                t.localScale = new Vector3(breath, breath, lick);
                // The mid shell turns backwards at 0.7 speed and the inner one forward at 1.35,
                // and a 47 degree offset per shell keeps their lobes from lining up.
                t.localRotation = Quaternion.Euler(0f, 0f, b.Roll * ShellRolls[i] + i * 47f);
            }
            // The core pulses by 8 percent; the halo ranges about 0.9 to 1.1 of HaloSize and the
            // light about 0.85 to 1.15 of Shine.
            b.Core.localScale = Vector3.one * (CoreSize * (1f + .08f * Mathf.Sin(now * 23f + seed)));
            b.Halo.localScale = Vector3.one * (HaloSize * (.9f + .2f * Mathf.PerlinNoise(seed, now * 7f)));
            b.Light.intensity = look.Shine * (.85f + .3f * Mathf.PerlinNoise(seed + 50f, now * 13f));

            if (!look.Wings) return;
            // The flap angle swings from -14 to 50 degrees; the two wings take opposite signs so
            // they mirror each other.
            float f = 18f + 32f * Mathf.Sin(now * 13f + seed);
            b.Wings[0].localRotation = Quaternion.Euler(0f, 0f, f);
            b.Wings[1].localRotation = Quaternion.Euler(0f, 0f, -f);
        }

        void Shed(Bolt b, float dt)
        {
            var at = b.Root.position;
            var back = -b.Root.forward;
            float size = look.Size;
            // Rates are per second and the remainder carries over: 4 embers a second at 60 fps
            // owes about 0.067 a frame, so one spark appears about every 15 frames.
            b.EmberDebt += look.Embers * dt;
            while (b.EmberDebt >= 1f)
            {
                b.EmberDebt -= 1f;
                // Embers scatter behind the bolt, from 0.2 of its size out to a distance that
                // grows with the tail.
                Vector3 p = at + back * (size * Random.Range(.2f, .4f + .5f * look.Tail)) + Random.insideUnitSphere * (size * .35f);
                Fx.Burst(FxKind.Spark, p, Random.value < .5f ? look.Inner : look.Mid, 1, 1.1f, .05f + .09f * size, .38f, .02f);
            }
            b.CinderDebt += look.Cinders * dt;
            while (b.CinderDebt >= 1f)
            {
                b.CinderDebt -= 1f;
                Fx.Burst(FxKind.Debris, at + back * (size * .5f) + Random.insideUnitSphere * (size * .3f),
                         Opaque(look.Outer), 1, 1.6f, .035f + .03f * size, .55f, .02f);
            }
            b.SmokeDebt += look.Smoke * dt;
            while (b.SmokeDebt >= 1f)
            {
                b.SmokeDebt -= 1f;
                // Smoke trails farthest back, beyond the tail; looks without smoke never enter
                // this loop because their debt stays zero.
                Fx.Burst(FxKind.Puff, at + back * (size * (.6f + .6f * look.Tail)), SmokeColor, 1, .35f,
                         size * .9f, .7f, size * .2f);
            }
        }

        void OnHit(Projectile p, Enemy enemy)
        {
            // Damage events and pair reactions run for every hit; only the visuals below are
            // capped.
            RaiseHit(enemy, p.LastHitDamage, p.LastHitCrit);
            bool tracked = bolts.TryGetValue(p, out var hit);
            SharedPairs.OnBoltHit(this, p, enemy, p.LastHitDamage, enemy.WasCharged, tracked && hit.Split);
            // Stamping the frame tells Release, if it runs this frame, that the bolt ended on a
            // hit and must not fizzle.
            if (tracked) hit.HitFrame = Time.frameCount;
            // The counter resets on the first hit of a new frame; the post-increment lets hits 0
            // to 5 burst and drops the seventh onward.
            if (hitFxFrame != Time.frameCount) { hitFxFrame = Time.frameCount; hitFx = 0; }
            if (hitFx++ >= MaxHitFxPerFrame) return;

            var at = p.transform.position;
            float power = look.Impact;
            // Impact scales counts and sizes: at Impact 1 this gives 9 inner sparks and 6 outer
            // ones.
            Fx.Burst(FxKind.Spark, at, look.Inner, 4 + Mathf.RoundToInt(5f * power), 3.5f * power, .12f * power, .25f, .06f);
            Fx.Burst(FxKind.Spark, at, look.Outer, 2 + Mathf.RoundToInt(4f * power), 2.2f * power, .24f * power, .32f, .1f * power);
            if (look.Cinders > 0f)
                Fx.Burst(FxKind.Debris, at, Opaque(look.Mid), 2 + shownLevel, 3.5f, .05f + .02f * power, .6f, .05f);
            if (look.Smoke > 0f) Fx.Burst(FxKind.Puff, at, SmokeColor, 2, .8f, look.Size * 1.1f, .6f, .1f);
            if (look.Ring) Fx.Ring(at, look.Mid, HitSize * power, 14 + 2 * shownLevel, .22f * power);
            if (look.Wings) Fx.Burst(FxKind.Spark, at, look.Core, 10, 7f, .16f, .4f, .1f);
        }

        void Fizzle(Bolt b)
        {
            var at = b.Root.position;
            // Integer halving means level 5 fizzles with 5 sparks and level 8 with 7.
            Fx.Burst(FxKind.Spark, at, look.Mid, 3 + shownLevel / 2, 1.5f, .08f + .06f * look.Size, .25f, look.Size * .3f);
            // Looks without smoke puff in a faded outer colour instead.
            Fx.Burst(FxKind.Puff, at, look.Smoke > 0f ? SmokeColor : WithAlpha(look.Outer, .4f), 2, .4f, look.Size, .6f, look.Size * .3f);
        }

        // --- look -------------------------------------------------------------------

        void SyncLook()
        {
            // Levels past the table keep the level 8 look.
            int level = Mathf.Clamp(Level, 1, Looks.Length);
            if (level != shownLevel) ApplyLook(level);
            else if (!SameTint(TintOverride, shownTint) || WingsOverride != shownWings)
            {
                // Same level but a changed override: the untinted look is recopied first so an old
                // tint is not tinted again.
                look = Looks[level - 1];
                Recolour();
            }
        }

        void ApplyLook(int level)
        {
            // shownLevel is 0 before the first sync, so the first look applied plays no level-up
            // effect.
            bool levelUp = shownLevel > 0;
            shownLevel = level;
            look = Looks[level - 1];
            Recolour();
            if (!levelUp) return;
            // The level-up burst and ring appear at the bearer, in the new look's colours.
            Fx.Burst(FxKind.Spark, Owner.position + Vector3.up * .6f, look.Inner, 18, 5f, .16f, HitSize, .2f);
            Fx.Ring(Owner.position, look.Mid, 1.4f, 32, .35f);
        }

        static bool SameTint(Color? a, Color? b)
        {
            // Two nulls match; a null and a colour do not.
            if (a.HasValue != b.HasValue) return false;
            if (!a.HasValue) return true;
            var x = a.Value; var y = b.Value;
            // Alpha is ignored, and colours whose summed RGB difference is under 0.03 count as the
            // same: pure red against (0.99, 0.01, 0) differs by 0.02.
            return Mathf.Abs(x.r - y.r) + Mathf.Abs(x.g - y.g) + Mathf.Abs(x.b - y.b) < .03f;
        }

        // What the look was last coloured with, so SyncLook notices a change by comparison.
        Color? shownTint;
        bool shownWings;

        /// <summary>A tint for the flame, null to restore the weapon's own palette.</summary>
        [NonSerialized] public Color? TintOverride;
        /// <summary>
        /// When set, forces wings onto any look; Recolour applies it.
        /// </summary>
        [NonSerialized] public bool WingsOverride;

        static Color Tinted(Color shell, Color tint, float toWhite)
        {
            // Only the tint and how far it is pushed toward white decide the colour, and the shell
            // contributes just its alpha: blue at 0.8 becomes (0.8, 0.8, 1).
            var c = Color.Lerp(tint, Color.white, toWhite); c.a = shell.a; return c;
        }

        /// <summary>
        /// Owned by the weapon and rebuilt by Recolour, then handed to every bolt's trails by
        /// Dress.
        /// </summary>
        readonly Gradient trailGradient = new Gradient();
        readonly Gradient coreGradient = new Gradient();

        void Recolour()
        {
            // Recorded before editing so SyncLook compares against what was requested, not against
            // the edited look.
            shownTint = TintOverride;
            shownWings = WingsOverride;
            // Setting the override only adds wings; clearing it reverts them because SyncLook
            // recopies from the table first.
            if (WingsOverride) look.Wings = true;
            if (TintOverride is Color t)
            {
                look.Core = Tinted(look.Core, t, .8f);
                look.Inner = Tinted(look.Inner, t, .4f);
                look.Mid = Tinted(look.Mid, t, .1f);
                // The outer shell takes the tint itself at 70 percent brightness and keeps its own
                // alpha.
                look.Outer = new Color(t.r * .7f, t.g * .7f, t.b * .7f, look.Outer.a);
            }
            coreMat.color = look.Core;
            innerMat.color = look.Inner;
            midMat.color = look.Mid;
            outerMat.color = look.Outer;
            // The halo's alpha is the look's Halo value, clamped to 0 to 1.
            haloMat.color = WithAlpha(look.Mid, look.Halo);
            // The trail runs from the mid colour to a darkened outer colour and fades from
            // TrailAlpha to nothing.
            trailGradient.SetKeys(new[] { new GradientColorKey(look.Mid, 0f),
                new GradientColorKey(Color.Lerp(look.Outer, Color.black, .3f), 1f) },
                new[] { new GradientAlphaKey(look.TrailAlpha, 0f), new GradientAlphaKey(0f, 1f) });
            coreGradient.SetKeys(new[] { new GradientColorKey(Color.Lerp(look.Inner, Color.white, .5f), 0f),
                new GradientColorKey(look.Inner, 1f) },
                new[] { new GradientAlphaKey(look.CoreTrail, 0f), new GradientAlphaKey(0f, 1f) });
            // Idle bolts are redressed too, so one pulled from the pool later already wears the
            // current look.
            foreach (var b in bolts.Values) if (b.Root != null) Dress(b);
        }

        static Material Unlit(string name, Texture2D texture, int queue)
        {
            var shader = Shader.Find("Sprites/Default");
            // Fallback when the sprite shader is not found; name, texture and queue are set either
            // way.
            var m = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            m.name = name;
            // With no texture the white texture is used, so the material colour alone tints the
            // mesh.
            m.mainTexture = texture != null ? texture : Texture2D.whiteTexture;
            m.renderQueue = queue;
            return m;
        }
        void Dress(Bolt b)
        {
            // One mesh per dressing, shared by all three shells, which differ only in scale, roll
            // and material.
            Mesh flame = FlameShapes.Flame(look.Lobes, look.Tail);
            for (int i = 0; i < b.Shells.Length; i++)
            {
                // The outer shell is always on; two layers add the inner shell, and three add the
                // mid shell between them.
                bool on = i == 0 || (i == 2 && look.Layers >= 2) || (i == 1 && look.Layers >= 3);
                b.Shells[i].gameObject.SetActive(on);
                b.Shells[i].sharedMesh = flame;
            }
            // The root is already scaled by HitSize, so this ratio makes the body's final size
            // equal to Size: level 8 gives 0.95 / 0.45, about 2.11, times 0.45.
            b.Body.localScale = Vector3.one * (look.Size / HitSize);
            // Level 1 has a Halo of 0, so its halo is hidden and LateUpdate skips billboarding it.
            b.Halo.gameObject.SetActive(look.Halo > 0f);
            foreach (var w in b.Wings) w.gameObject.SetActive(look.Wings);

            b.Trail.time = look.TrailTime;
            b.Trail.widthMultiplier = look.TrailWidth * look.Size;
            b.Trail.colorGradient = trailGradient;
            // The core trail is shorter and narrower: 55 percent of the time and 35 percent of the
            // width.
            b.CoreTrail.time = look.TrailTime * .55f;
            b.CoreTrail.widthMultiplier = look.TrailWidth * look.Size * .35f;
            b.CoreTrail.colorGradient = coreGradient;
            // Not while the bolt is dying: that would reopen an emitter the release had closed.
            if (b.InUse && b.Dying <= 0f)
            {
                b.CoreTrail.emitting = look.CoreTrail > 0f;
            }
            b.Light.color = look.Mid;
            // Light reach grows with size: about 4.39 at level 1 and about 6.78 at level 8.
            b.Light.range = 2.5f + 4.5f * look.Size;
        }

        Projectile MakeBolt()
        {
            var box = new GameObject("Fire Bolt");
            box.transform.SetParent(World.Root, false);
            // Created inactive at HitSize scale under the world root, not under this weapon.
            box.transform.localScale = Vector3.one * HitSize;
            box.SetActive(false);
            // A random seed per bolt offsets every noise and sine call in Pose, so bolts do not
            // flicker in step.
            var b = new Bolt { Root = box.transform, Seed = Random.Range(0f, 100f) };
            b.Projectile = box.AddComponent<Projectile>();
            b.Body = ModelKit.Pivot(b.Root, "Body", Vector3.zero, default);
            for (int i = 0; i < b.Shells.Length; i++)
                b.Shells[i] = MeshPart(b.Body, ShellNames[i], shellMats[i]);

            var core = Prims.Make(PrimitiveType.Sphere, Color.white, b.Body, "Core", false, false);
            Unshadowed(core.GetComponent<Renderer>(), coreMat);
            b.Core = core.transform;

            var halo = Prims.Make(PrimitiveType.Quad, Color.white, b.Body, "Halo", false, false);
            Unshadowed(halo.GetComponent<Renderer>(), haloMat);
            b.Halo = halo.transform;

            b.Wings[0] = MakeWing(b.Body, 1f);
            b.Wings[1] = MakeWing(b.Body, -1f);

            b.Light = new GameObject("Fire Light").AddComponent<Light>();
            b.Light.transform.SetParent(b.Body, false);
            b.Light.type = LightType.Point;
            b.Light.shadows = LightShadows.None;

            b.Trail = MakeTrail(b.Root, "Trail");
            b.CoreTrail = MakeTrail(b.Root, "Core Trail");
            // Registered before Dress; this map entry is what Launch, Release and OnHit look up.
            bolts[b.Projectile] = b;
            Dress(b);
            return b.Projectile;
        }

        /// <summary>One wing of feathers, hidden until a look has wings.</summary>
        Transform MakeWing(Transform body, float side)
        {
            var p = ModelKit.Pivot(body, side > 0 ? "Right Wing" : "Left Wing",
                                   new Vector3(.22f * side, .06f, -.08f), default);
            var feather = FlameShapes.Flame(0, 1.6f);
            for (int i = 0; i < FeatherYaw.Length; i++)
            {
                // The last and longest feather, at 105 degrees, uses the inner colour; the others
                // use mid.
                var f = MeshPart(p, "Feather", i == FeatherYaw.Length - 1 ? innerMat : midMat);
                f.sharedMesh = feather;
                // Negating by side mirrors the fan between the right and left wings.
                f.transform.localRotation = Quaternion.Euler(0f, -side * FeatherYaw[i], 0f);
                f.transform.localScale = new Vector3(.34f, .08f, FeatherLength[i]);
            }
            // Hidden until Dress shows wings for a look that has them.
            p.gameObject.SetActive(false);
            return p;
        }

        TrailRenderer MakeTrail(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TrailRenderer>();
            t.sharedMaterial = trailMat;
            t.textureMode = LineTextureMode.Stretch;
            // Full width at the head, tapering to zero at the tail end.
            t.widthCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            t.minVertexDistance = .08f;
            t.emitting = false;
            t.shadowCastingMode = ShadowCastingMode.Off;
            t.receiveShadows = false;
            return t;
        }

        /// <summary>
        /// A mesh rather than the shared sphere (scale cannot squash a sphere); unshadowed.
        /// </summary>
        static MeshFilter MeshPart(Transform parent, string name, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var f = go.AddComponent<MeshFilter>();
            Unshadowed(go.AddComponent<MeshRenderer>(), material);
            return f;
        }

        static void Unshadowed(Renderer r, Material material)
        {
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>
        /// Alpha is clamped to 0 to 1, while Opaque forces it to 1 for debris.
        /// </summary>
        static Color WithAlpha(Color c, float a) { c.a = Mathf.Clamp01(a); return c; }
        static Color Opaque(Color c) { c.a = 1f; return c; }

        /// <summary>
        /// Static, so every instance of this weapon reuses one list, refilled on each volley.
        /// </summary>
        static readonly List<Enemy> targets = new List<Enemy>();

        class Bolt
        {
            public Projectile Projectile;
            public Transform Root, Body, Core, Halo;
            public readonly MeshFilter[] Shells = new MeshFilter[3];
            public readonly Transform[] Wings = new Transform[2];
            public TrailRenderer Trail, CoreTrail;
            public Light Light;
            public float Seed, Roll;
            /// <summary>
            /// Seconds left before a released bolt returns to the pool; zero or below while it is
            /// in flight.
            /// </summary>
            public float Dying;
            // Fractional particles owed, carried from frame to frame.
            public float EmberDebt, CinderDebt, SmokeDebt;
            public bool InUse;
            /// <summary>
            /// Set for bolts launched by Split and passed to SharedPairs on a hit.
            /// </summary>
            public bool Split;
            /// <summary>
            /// Frame of the last hit; -1 matches no frame, so a fresh bolt fizzles if it expires.
            /// </summary>
            public int HitFrame = -1;
        }

        /// <summary>
        /// Where a volley launches bolt `bolt`, aimed at `target`, from; false to launch it from the
        /// volley's origin.
        /// </summary>
        public delegate bool LaunchPoint(Vector3 target, int bolt, out Vector3 muzzle);

        /// <summary>The seat's launcher, null to launch over the bearer.</summary>
        [NonSerialized] public LaunchPoint Launcher;

        struct Look
        {
            /// <summary>
            /// Size is the body's world size; Tail goes to FlameShapes and also stretches ember and
            /// smoke distances behind the bolt.
            /// </summary>
            public float Size, Tail;
            public int Layers, Lobes;
            public Color Core, Inner, Mid, Outer;
            public float Roll, Lick, Halo;
            public float Shine;                                     // light intensity
            public float TrailTime, TrailWidth, TrailAlpha;
            public float CoreTrail;                                 // nonzero when the core still has a tail
            /// <summary>
            /// Particles per second, turned into whole bursts by the debts carried in Bolt.
            /// </summary>
            public float Embers, Cinders, Smoke;
            public float Impact;
            public bool Ring, Wings;
        }
    }
}
