using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The enormous ball of dragon fire. It flies straight at the mark, spinning as it comes and
    /// trailing sparks and smoke. It bursts on contact with the floor, a wall or anything else solid,
    /// on touching the player, or when its time runs out.
    /// </summary>
    public sealed class DragonFireball : MonoBehaviour
    {
        public const float BallRadius = 3.4f;
        private static readonly Color Ember = new Color(1f, 0.33f, 0.07f);
        private static readonly Color Hot = new Color(1f, 0.68f, 0.2f);
        private static readonly Color White = new Color(1f, 0.95f, 0.72f);
        private Vector3 velocity;
        private float life;
        private Transform[] shells;
        private float[] shellSize;
        private Light glow;
        private DragonTarget target;
        private bool exploded;

        /// <summary>Launches the fireball in a straight line at the aim point and marks where it will land.</summary>
        public static DragonFireball Launch(Vector3 from, Vector3 aimAt, float flightTime, DragonTarget target = null)
        {
            var to = aimAt - from;
            // Distance is floored at 1 so the pace and life below stay finite when the aim point
            // sits on the launch point.
            float dist = Mathf.Max(1f, to.magnitude);
            // It is crossing the room, not threading a needle - a constant pace.
            float pace = Mathf.Clamp(dist / Mathf.Max(0.5f, flightTime), 10f, 85f);
            var go = new GameObject("Dragon fireball");
            go.transform.SetParent(Parent(), true);
            go.transform.position = from;
            var fb = go.AddComponent<DragonFireball>();
            fb.velocity = to.normalized * pace;
            // Life is the straight-line travel time plus 4 seconds of slack, so a shot that misses
            // everything still bursts on its own.
            fb.life = dist / pace + 4f;
            fb.Build();
            // The marker is placed after the velocity is set, because its time-to-hit divides by
            // the velocity's magnitude.
            fb.PlaceMarker(from, to.normalized, dist, target);
            return fb;
        }

        /// <summary>
        /// Fireballs, targets and blasts all hang under the current stage when there is one,
        /// otherwise under the world root.
        /// </summary>
        internal static Transform Parent() => StageDirector.Current != null ? StageDirector.Current.transform : World.Root;

        private void Build()
        {
            // Shells of fire wrapped one around the next, each spinning its own way - a ball reads as
            // a volume rather than a smooth sphere dragged across the floor.
            shells = new Transform[8];
            shellSize = new[] { 1.1f, 1.6f, 2.0f, 1.84f, 0.9f, 1.1f, 1.3f, 0.9f };
            // The sizes above are fractions of the ball radius. Example: the third shell, 2.0,
            // becomes 6.8 units across.
            for (int s = 0; s < shellSize.Length; s++) shellSize[s] *= BallRadius;
            // Colours pair with the shell sizes by index, so both arrays must keep the same length
            // as the shells array.
            var colours = new[] { White, Hot, Ember, Ember, Hot, new Color(0.9f, 0.18f, 0.04f), Hot, new Color(0.9f, 0.18f, 0.04f) };
            for (int i = 0; i < shells.Length; i++) shells[i] = Cube(colours[i], shellSize[i], i).transform;
            var lamp = new GameObject("Fireball light");
            lamp.transform.SetParent(transform, false);
            glow = lamp.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.5f, 0.18f);
            glow.range = 85f;
            glow.intensity = 55f;
            glow.shadows = LightShadows.None;
            // The trail is the thing that makes it read as fire moving fast, not a lantern floating.
            var trail = gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = Prims.GlowMat(Ember);
            trail.time = 0.9f;
            trail.startWidth = BallRadius * 1.5f;
            trail.endWidth = 0f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }

        private GameObject Cube(Color c, float size, int seed)
        {
            var o = Prims.Make(PrimitiveType.Cube, c, transform, "Fireball shell", false);
            o.transform.localScale = Vector3.one * size;
            // The seed gives each shell a different starting tilt so no two start lined up.
            o.transform.localRotation = Quaternion.Euler(seed * 37f, seed * 61f, seed * 23f);
            return o;
        }

        private void PlaceMarker(Vector3 from, Vector3 dir, float dist, DragonTarget given)
        {
            target = given;
            var land = from + dir * dist;
            // The probe reaches 1.4 times the distance plus 60, so it finds a surface even when
            // the aim point falls short of the floor.
            if (Physics.Raycast(from, dir, out var hit, dist * 1.4f + 60f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                land = hit.point;
                // A marker planted on a player is willfully mean, not fair - the fireball itself
                // keeps the punish. This only decides WHERE the ring goes.
                if (hit.collider.GetComponentInParent<Player>() != null) land = DragonTarget.Ground(hit.point);
            }
            else land = DragonTarget.Ground(land);

            // A target handed in by the caller is reused; only when none is given is one made
            // here, locked at once.
            if (target == null)
            {
                target = DragonTarget.Create(land);
                target.Lock();
            }
            // Time to hit is measured to the actual landing point, which can be nearer than the
            // aim point if something is in the way.
            target.Incoming(land, Vector3.Distance(from, land) / Mathf.Max(1f, velocity.magnitude));
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            // While the game is not in play the ball freezes in place: no spin, no flight, no life
            // lost.
            if (gm != null && !gm.IsPlaying) return;
            float dt = Time.deltaTime;
            // Once it has exploded, nothing more runs in the frame before destruction takes
            // effect.
            if (dt <= 0f || exploded) return;
            life -= dt;
            float now = Time.time;

            for (int i = 0; i < shells.Length; i++)
            {
                // Each shell turns at its own rate on every axis, so the shells never fall back
                // into step.
                shells[i].localRotation *= Quaternion.Euler((60f + i * 20f) * dt, (90f - i * 15f) * dt, (40f + i * 30f) * dt);
                // A cube rolled along its own out-of-phase axes grows corners beyond its nominal
                // scale, so the size pulse is small - it stands in for shimmer, not for inflation.
                float pulse = 1f + 0.08f * Mathf.Sin(now * (11f + i * 3f) + i);
                shells[i].localScale = Vector3.one * shellSize[i] * pulse;
            }
            // The glow swings between 42 and 62.
            glow.intensity = 52f + 10f * Mathf.Sin(now * 23f);

            var from = transform.position;
            var step = velocity * dt;
            float stepLen = step.magnitude;
            // It dies the instant it meets the ground, an antenna, or a wall, so covering is real cover.
            if (Physics.SphereCast(from, BallRadius * 0.55f, velocity.normalized, out var hit, stepLen + 0.05f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                // The burst point is pushed 0.6 off the surface along its normal, so the blast's
                // cover test does not start inside the wall it hit.
                Detonate(hit.point + hit.normal * 0.6f);
                return;
            }
            transform.position = from + step;

            // A continuous breath of fire behind it as it flies, on top of the trail.
            Fx.Burst(FxKind.Spark, transform.position, Hot, 4, 14f, 0.45f, 0.7f, BallRadius * 0.7f);
            Fx.Burst(FxKind.Puff, transform.position - velocity.normalized * BallRadius, new Color(0.14f, 0.1f, 0.08f), 2, 5f, 3.2f, 2.2f, BallRadius * 0.6f);
            Fx.Burst(FxKind.Debris, transform.position, Ember, 1, 5f, 0.4f, 1.6f, BallRadius * 0.6f);

            var p = Player.Instance;
            // This is a sphere test around the player's chest, one unit above the feet, at the
            // ball radius plus 0.9, which is 4.3. Squared lengths avoid a square root.
            if (p != null && (p.Position + Vector3.up - transform.position).sqrMagnitude < (BallRadius + 0.9f) * (BallRadius + 0.9f))
            {
                // Walking up to it is not an excuse.
                Detonate(transform.position);
                return;
            }

            // Falling below -40 counts as leaving the stage, and it bursts there rather than
            // falling forever.
            if (life <= 0f || transform.position.y < -40f) Detonate(transform.position);
        }

        private void Detonate(Vector3 at)
        {
            exploded = true;
            DragonBlast.Explode(at);
            // The marker belongs to this fireball, so it goes with it, including a target that the
            // caller passed in.
            if (target != null) Object.Destroy(target.gameObject);
            Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // This also covers a fireball destroyed some other way, such as by stage teardown, so
            // its ring never outlives it.
            if (target != null) Object.Destroy(target.gameObject);
        }
    }

    /// <summary>
    /// The ground ring a dragon volley lands in - a pulsing circle with a cross on the mark and a
    /// beam once it is locked - laid over the real stage geometry.
    /// </summary>
    public sealed class DragonTarget : MonoBehaviour
    {
        /// <summary>
        /// Every enabled target registers itself here. Entries come and go with OnEnable and
        /// OnDisable.
        /// </summary>
        public static readonly List<DragonTarget> Live = new List<DragonTarget>();
        private static readonly Color AimKill = new Color(0.95f, 0.5f, 0.1f);
        private static readonly Color AimHeat = new Color(0.6f, 0.26f, 0.05f);
        private static readonly Color LockKill = new Color(1f, 0.16f, 0.04f);
        private static readonly Color LockHeat = new Color(0.85f, 0.1f, 0.03f);
        private static readonly Color Flare = new Color(1f, 0.85f, 0.5f);
        /// <summary>
        /// This is a shared scratch buffer for Ground. Only the first 12 hits down the column are
        /// seen, and calls must not overlap.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[12];

        /// <summary>
        /// Static fields survive play-mode restarts when domain reload is off, so the list is
        /// cleared at subsystem registration.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Live.Clear();

        private Renderer[] kill;
        private Renderer[] heat;
        private Renderer[] cross;
        private Transform[] killT;
        private Transform[] heatT;
        private Transform[] crossT;
        private Transform beam;
        private Light lamp;
        private float lockedAt = -1f;
        private float timeToHit = -1f;
        private float pulse;
        // So the rings and cross lie on the real stage geometry.
        private readonly GroundDrape ground = new GroundDrape(8);

        private float beamH;
        private const float Lift = 0.25f;
        private const float CrossFrom = 1.9f;
        private const float CrossLength = 5f * 1.08f;
        private const int CrossPieces = 5;
        /// <summary>
        /// A NaN start never equals any position, so the very first Lay always drapes the rings.
        /// </summary>
        private Vector3 laidAt = new Vector3(float.NaN, 0f, 0f);
        // A mover that has just stopped still owes its ring the few physics steps it takes to land,
        // so they keep settling for a moment even though it has stopped moving.
        private int settling;

        public bool Locked => lockedAt >= 0f;
        /// <summary>Seconds until the fireball touches it; negative while it is only aimed, not thrown.</summary>
        public float SecondsToHit => timeToHit;

        /// <summary>
        /// The ground under a point: the nearest surface straight down from a little above it that
        /// is not a player. With nothing found the point itself is returned.
        /// </summary>
        public static Vector3 Ground(Vector3 p)
        {
            // The ray starts 12 above the point and reaches 90 down, so a ceiling closer than 12
            // above can be taken as the ground.
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 12f, Vector3.down, hits, 90f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 point = p;
            for (int i = 0; i < n; i++)
            {
                // Hits are walked in any order, keeping the nearest one that is not part of a
                // player.
                if (hits[i].distance >= best || hits[i].collider.GetComponentInParent<Player>() != null) continue;
                best = hits[i].distance;
                point = hits[i].point;
            }
            return point;
        }

        public static DragonTarget Create(Vector3 ground)
        {
            var go = new GameObject("Dragon target");
            go.transform.SetParent(DragonFireball.Parent(), true);
            go.transform.position = ground + Vector3.up * Lift;
            var t = go.AddComponent<DragonTarget>();
            t.Build();
            t.Lay();
            return t;
        }

        private void Build()
        {
            // Each ring is planks set flat along it, so it lies on the slope it stands on - the
            // overlaps between them are what keep the gaps shut everywhere.
            killT = Ring(5f, 48, AimKill, new Vector3(1.3f, 0.55f, CrossFrom), out kill);
            heatT = Ring(13f, 64, AimHeat, new Vector3(1.0f, 0.4f, 1.2f), out heat);
            cross = new Renderer[20];
            crossT = new Transform[cross.Length];

            // A cross across the kill zone, so it reads as sitting ON the mark rather than hovering above it.
            for (int arm = 0; arm < cross.Length; arm++)
            {
                var o = Prims.Make(PrimitiveType.Cube, AimKill, transform, "Target cross", false);
                // Each piece is one fifth of the arm's length, stretched by 8 percent so
                // neighbours overlap on slopes.
                o.transform.localScale = new Vector3(0.7f, 0.4f, CrossLength / CrossPieces * 1.08f);
                crossT[arm] = o.transform;
                cross[arm] = o.GetComponent<Renderer>();
            }

            var b = Prims.Make(PrimitiveType.Cube, LockKill, transform, "Target beam", false);
            beam = b.transform;
            beam.localScale = new Vector3(0.7f, 0.01f, 0.7f);
            b.SetActive(false);

            var l = new GameObject("Target light");
            l.transform.SetParent(transform, false);
            l.transform.localPosition = Vector3.up * 3f;
            lamp = l.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.4f, 0.1f);
            lamp.range = 30f;
            lamp.intensity = 3f;
            lamp.shadows = LightShadows.None;
        }
        private Transform[] Ring(float r, int count, Color c, Vector3 size, out Renderer[] renderers)
        {
            var ts = new Transform[count];
            renderers = new Renderer[count];
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                var o = Prims.Make(PrimitiveType.Cube, c, transform, "Target ember", false);
                o.transform.localPosition = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                o.transform.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
                o.transform.localScale = size;
                ts[i] = o.transform;
                renderers[i] = o.GetComponent<Renderer>();
            }
            return ts;
        }

        private void OnEnable() => Live.Add(this);
        private void OnDisable() => Live.Remove(this);

        public void Follow(Vector3 ground)
        {
            // A locked ring no longer follows aim.
            if (Locked) return;
            // The exponential smoothing is frame-rate independent: at 60 frames a second it closes
            // about 21 percent of the gap each frame.
            transform.position = Vector3.Lerp(transform.position, ground + Vector3.up * Lift, 1f - Mathf.Exp(-14f * Time.deltaTime));
        }

        public void LockAt(Vector3 ground)
        {
            // Once locked, the position is kept; locking again does nothing.
            if (!Locked) transform.position = ground + Vector3.up * Lift;
            Lock();
        }

        /// <summary>
        /// Lays the rings over the ground under them, recomputed only when the target itself has
        /// moved and for a few frames after it stops.
        /// </summary>
        private void Lay()
        {
            var p = transform.position;
            // Any move re-arms 12 frames of draping, so the ground under the ring can settle under
            // it.
            if (p != laidAt) { laidAt = p; settling = 12; }
            else if (settling <= 0) return;
            settling--;

            float mark = p.y - Lift;
            ground.Update(p, mark, mark, 14.2f);
            // The half extents passed here must match the plank sizes set in Build, or the slopes
            // are sampled over the wrong span.
            Place(killT, 5f, CrossFrom / 2f, 1.3f / 2f);
            Place(heatT, 13f, 1.2f / 2f, 1f / 2f);
            for (int i = 0; i < crossT.Length; i++)
            {
                // There are 20 pieces: four arms of five. The piece index divided by five gives
                // the arm, and the remainder gives the position along it.
                int arm = i / CrossPieces;
                int pc = i % CrossPieces;
                var axis = Quaternion.Euler(0f, arm * 90f, 0f) * Vector3.forward;
                var across = new Vector3(axis.z, 0f, -axis.x);
                // Pieces start at CrossFrom, clear of the kill ring's inner edge, and sit at the
                // middle of their own slot.
                Vector3 p2 = axis * (CrossFrom + CrossLength / CrossPieces * (pc + 0.5f));
                crossT[i].localPosition = p2 + Vector3.up * Rise(p + p2);
                crossT[i].localRotation = Tilt(p + p2, axis, across, CrossLength / CrossPieces * 0.5f, 0.35f);
            }
        }

        private void Place(Transform[] ring, float r, float halfAlong, float halfAcross)
        {
            var p = transform.position;
            for (int i = 0; i < ring.Length; i++)
            {
                float a = i * Mathf.PI * 2f / ring.Length;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                var axis = new Vector3(c, 0f, s);
                var across = new Vector3(-s, 0f, c);
                var p2 = axis * r;
                ring[i].localPosition = p2 + Vector3.up * Rise(p + p2);
                ring[i].localRotation = Tilt(p + p2, across, axis, halfAlong, halfAcross);
            }
        }

        private float Rise(Vector3 p) => ground.Offset(p.x, p.z);

        private Quaternion Tilt(Vector3 p, Vector3 along, Vector3 across, float halfAlong, float halfAcross)
        {
            // Central differences over the plank's own half-length give the slope under its two
            // ends.
            float slopeAlong = (Rise(p + along * halfAlong) - Rise(p - along * halfAlong)) / (2f * halfAlong);
            float slopeAcross = (Rise(p + across * halfAcross) - Rise(p - across * halfAcross)) / (2f * halfAcross);
            // Along rides the slope, across the face it makes.
            return Quaternion.LookRotation(along + Vector3.up * slopeAlong, Vector3.up - along * slopeAlong - across * slopeAcross);
        }

        public void Lock()
        {
            if (Locked) return;
            lockedAt = Time.time;
            Paint(kill, LockKill);
            Paint(heat, LockHeat);
            Paint(cross, LockKill);
            beam.gameObject.SetActive(true);
            // The flare rings show the blast radii themselves, not the ring sizes, so they stay
            // true if the radii change.
            Fx.Ring(transform.position + Vector3.up * 0.3f, Flare, DragonBlast.KillRadius, 40, 2.2f);
            Fx.Ring(transform.position + Vector3.up * 0.3f, LockHeat, DragonBlast.HurtRadius, 56, 2f);
        }

        public void Incoming(Vector3 impact, float seconds)
        {
            Lock();
            // Moves even an already locked ring to the real impact point, since Lock alone does
            // not move it.
            transform.position = impact + Vector3.up * Lift;
            timeToHit = seconds;
        }

        private static void Paint(Renderer[] rs, Color c)
        {
            var mat = Prims.GlowMat(c);
            for (int i = 0; i < rs.Length; i++) rs[i].sharedMaterial = mat;
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            if (gm != null && !gm.IsPlaying) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            // Counts down to zero and stays there. The -1 meaning "not thrown" is left alone.
            if (timeToHit >= 0f) timeToHit = Mathf.Max(0f, timeToHit - dt);
            Lay();
            // The pulse speeds from 8 up to 20 over the last 3 seconds before impact. It pulses 4
            // while aiming.
            float rate = !Locked ? 4f : timeToHit < 0f ? 8f : Mathf.Lerp(8f, 20f, 1f - Mathf.Clamp01(timeToHit / 3f));
            pulse += dt * rate;
            float pulseK = 0.7f + 0.3f * Mathf.Sin(pulse);
            // Locking gives a 1.5 times size kick that eases back to normal over 0.35 seconds.
            float thump = Locked ? 1f + 0.5f * (1f - Mathf.Clamp01((Time.time - lockedAt) / 0.35f)) : 1f;

            for (int i = 0; i < killT.Length; i++) killT[i].localScale = new Vector3(1.3f * pulseK * thump, 0.55f * thump, CrossFrom);
            for (int i = 0; i < heatT.Length; i++) heatT[i].localScale = new Vector3(1.0f * pulseK * thump, 0.4f * thump, 1.2f);
            lamp.intensity = (Locked ? 9f : 3f) * (0.6f + 0.4f * pulseK);

            if (Locked)
            {
                // The beam grows to 46 tall at 160 a second, about 0.29 seconds. It is moved up by
                // half its height so its base stays on the ring.
                beamH = Mathf.MoveTowards(beamH, 46f, 160f * dt);
                beam.localScale = new Vector3(0.7f * (0.8f + 0.4f * pulseK), beamH, 0.7f * (0.8f + 0.4f * pulseK));
                beam.localPosition = Vector3.up * (beamH * 0.5f);
            }
        }
    }

    /// <summary>
    /// The explosion and the burn it leaves: damage and knockback around the point, a flash, smoke
    /// and sparks, and a dark scorch disc on the floor with glowing coals that shrink away.
    /// </summary>
    public sealed class DragonBlast :MonoBehaviour
    {
        public const float KillRadius = 5f;
        public const float HurtRadius = 13f;
        private static readonly Color Burn = new Color(1f, 0.5f, 0.15f);
        private static readonly List<Enemy> caught = new List<Enemy>();
        private readonly GroundRing floor = new GroundRing();
        private readonly GroundBend scorchBend=new GroundBend();
        private readonly GroundBend coalsBend=new GroundBend();
        // Share of an enemy's max health the blast takes: near its edge of the kill zone, at the far
        // edge of the hurt zone, and the slice a boss or puppet loses instead of dying.
        private const float HeatShareNear = 0.85f, HeatShareFar = 0.30f;
        private const float BossShare = 0.10f;

        private Light flash, fire;
        private GameObject scorch, embers;
        private MeshFilter scorchFilter, coalsFilter;
        private Vector3 at;
        private float t;
        private bool ring2, ring3;
        private float nextSpark;

        /// <summary>Puts the blast off at a point and burns anyone standing under it.</summary>
        public static void Explode(Vector3 at)
        {
            // Enemies are burned first, so the kill count is ready for the player's popup.
            int kills = BurnEnemies(at);
            var player = Player.Instance;
            float shake = 0f;
            if (player != null && !player.Health.IsDead)
            {
                // Distance and cover are measured to the chest, 0.9 above the feet, not to the
                // feet.
                var chest = player.Position + Vector3.up * 0.9f;
                float d = Vector3.Distance(at, chest);
                bool sheltered = Sheltered(at, chest);
                if (!sheltered)
                {
                    if (d <= HurtRadius) ComicMoments.Dragon(d <= KillRadius);
                    // Inside the kill radius, damage is a flat 1e5, meant to overwhelm any health.
                    // Beyond it, damage falls from 50 to 12 percent of max. Example: at 9,
                    // halfway, it is 31 percent, times the difficulty factor.
                    if (d <= KillRadius) player.Health.TakeDamage(1e5f);
                    else if (d <= HurtRadius) player.Health.TakeDamage(player.Health.Max * Mathf.Lerp(0.5f, 0.12f, (d - KillRadius) / (HurtRadius - KillRadius)) * Difficulty.HazardDamage);
                }
                // Knockback ignores cover and reaches 20.8. At distance 0 the full push is 26 out
                // and 13 up.
                if (d < 20.8f && player.Controller != null)
                {
                    var away = chest - at;
                    away.y = 0f;
                    // When standing right on the point, the push goes along world forward so the
                    // direction is never a zero vector.
                    away = away.sqrMagnitude < 0.01f ? Vector3.forward : away.normalized;
                    float kb = 1f - Mathf.Clamp01(d / (20.8f));
                    player.Controller.AddImpulse((away * 26f + Vector3.up * 13f) * kb);
                }
                // Shake is full out to about 42 and fades to nothing at 212.5.
                shake = Mathf.Clamp01(1.25f - d / 170f);
                if (kills > 0 && !player.Health.IsDead)
                    DamagePopups.Spawn(player.Position + Vector3.up * 2.2f, kills == 1 ? "DRAGONFIRE!" : $"DRAGONFIRE!  {kills} BURNED", Burn, 1.6f);
            }
            if (shake > 0f) ThirdPersonCamera.Shake(shake);
            Sfx.PlayAt(SfxId.FireballBoom, at, 1f, 650f, Random.Range(0.93f, 1.05f));

            var ember = new Color(1f, 0.33f, 0.07f);
            var hot = new Color(1f, 0.72f, 0.25f);
            // The red channel reuses BossShare's value, 0.10, as a colour. Changing the share
            // changes the smoke colour.
            var charred = new Color(BossShare, 0.08f, 0.07f);
            var rubble = new Color(0.32f, 0.24f, 0.18f);
            // Flying embers, rubble and smoke, then the shockwave rings.
            Fx.Burst(FxKind.Spark, at, hot, 150, 46f, 0.55f, 1.5f, 3f);
            Fx.Burst(FxKind.Spark, at, ember, 150, 28f, 0.7f, 2.2f, 4f);
            Fx.Burst(FxKind.Debris, at, ember, 80, 28f, 0.6f, 2.4f, 3f);
            Fx.Burst(FxKind.Debris, at, rubble, 60, 22f, 0.5f, 2.6f, 3f);
            Fx.Burst(FxKind.Puff, at, charred, 70, KillRadius * 2f, 5.5f, 4.5f, 4f);
            Fx.Burst(FxKind.Puff, at, ember, 50, HurtRadius, 6.5f, 1.4f, 3f);
            Fx.Ring(at + Vector3.up * 0.4f, ember, 24f, 56, 4f);
            Fx.Ring(at + Vector3.up * 0.4f, charred, 34f, 64, 5f);

            var go = new GameObject("Dragon blast");
            go.transform.SetParent(StageDirector.Current != null ? StageDirector.Current.transform : World.Root, true);
            go.transform.position = at;
            go.AddComponent<DragonBlast>().Begin(at);
        }

        // Up close nothing shelters, and a player's or enemy's own collider is never cover.
        private static bool Sheltered(Vector3 at, Vector3 target)
        {
            // Within 3.5 there is no cover at all.
            if (Vector3.Distance(at, target) <= 3.5f) return false;
            // The line starts 1.2 above the blast point, so low floor bumps at the blast do not
            // count as cover.
            if (!Physics.Linecast(at + Vector3.up * 1.2f, target, out var hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;
            return hit.collider.GetComponentInParent<Player>() == null && hit.collider.GetComponentInParent<Enemy>() == null;
        }

        /// <summary>
        /// Burns the enemies around the blast: those in the kill zone are obliterated, the rest lose
        /// a share of their health by distance, and a boss only ever loses a slice. Returns how many
        /// died to it.
        /// </summary>
        private static int BurnEnemies(Vector3 at)
        {
            const float Far = HurtRadius;
            int kills = 0;
            // The query fills a shared static list. It is always cleared in finally, so a throw
            // never leaves stale enemies behind.
            EnemyRegistry.Query(at, Far, caught, false);
            try
            {
                foreach (var e in caught)
                {
                    // Shattered away between the query and now is not a target.
                    if (e == null || !e.IsAlive) continue;
                    var spot = e.Position;
                    // A standee the player is crouched behind is no more burned than the player is.
                    if (Sheltered(at, spot) && Sheltered(at, spot + Vector3.up * (e.HalfHeight + 0.5f))) continue;
                    // Distance is measured to the enemy's surface, not its centre, so large
                    // enemies are caught sooner.
                    float gap = Mathf.Max(0f, Vector3.Distance(at, spot) - e.Radius);
                    float far = Mathf.Clamp01((gap - KillRadius) / (HurtRadius - KillRadius));
                    var away = spot - at;
                    away.y = 0f;
                    away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                    float before = e.Health;
                    if (e.IsBoss || e.IsPuppet)
                    {
                        using var quiet = ElementContext.Quiet();
                        // Bosses and puppets lose 10 percent of max health at the kill edge,
                        // falling to 3.3 percent at the far edge, and never die outright here.
                        e.TakeDamage(e.MaxHealth * BossShare * Mathf.Lerp(1f, 0.33f, far), false, away * 6f);
                    }
                    else if (gap <= KillRadius) { e.Obliterate(away * 18f); before = 0f; }
                    else
                    {
                        using var quiet = ElementContext.Quiet();
                        // Ordinary enemies lose 85 percent of max health just outside the kill
                        // zone, down to 30 percent at 13.
                        e.TakeDamage(e.MaxHealth * Mathf.Lerp(HeatShareNear, HeatShareFar, far), false, away * Mathf.Lerp(14f, 5f, far));
                    }
                    float dealt = before - Mathf.Max(0f, e.Health);
                    if (dealt >= 1f && DamagePopups.ShowDamageNumbers)
                        DamagePopups.Spawn(e.Position + Vector3.up * e.HalfHeight + Random.insideUnitSphere * 0.3f, Mathf.RoundToInt(dealt).ToString(), Burn, 1.2f);
                    if (!e.IsAlive) kills++;
                }
            }
            finally { caught.Clear(); }
            return kills;
        }

        private void Begin(Vector3 point)
        {
            at = point;
            var flashLight = new GameObject("Blast flash");
            flashLight.transform.SetParent(transform, false);
            flashLight.transform.localPosition = Vector3.up * 3f;
            flash = flashLight.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = new Color(1f, 0.82f, 0.55f);
            flash.range = 150f;
            flash.intensity = 120f;
            flash.shadows = LightShadows.None;

            var fireLight = new GameObject("Blast fire");
            fireLight.transform.SetParent(transform, false);
            fireLight.transform.localPosition = Vector3.up * 2f;
            fire = fireLight.AddComponent<Light>();
            fire.type = LightType.Point;
            fire.color = new Color(1f, 0.38f, 0.1f);
            fire.range = 48f;
            fire.intensity = 14f;
            fire.shadows = LightShadows.None;

            // Sample the ground once; the scorch and coals ride it from here on.
            floor.Survey(point, 5.5f, 0, 3f);
            // The charred disc on the floor that lasts.
            scorch = Shapes.Make(GroundBend.Disc, new Color(0.03f, 0.022f, 0.018f), transform, "Scorch", false);
            scorch.transform.localPosition = Vector3.up * 0.06f;
            scorch.transform.localScale = new Vector3(KillRadius * 2.1f, 1f, KillRadius * 2.1f);
            scorchFilter = scorch.GetComponent<MeshFilter>();
            // Bent over the surveyed ground so it follows the slope it lies on.
            scorchBend.Lay(scorchFilter, GroundBend.Disc, floor, floor.Ground, false);
            embers = Shapes.Make(GroundBend.Disc, new Color(0.8f, 0.2f, 0.04f), transform, "Coals", true);
            embers.transform.localPosition = Vector3.up * 0.1f;
            embers.transform.localScale = new Vector3(KillRadius * 1.3f, 1f, KillRadius * 1.3f);
            coalsFilter = embers.GetComponent<MeshFilter>();
            coalsBend.Lay(coalsFilter, GroundBend.Disc, floor, floor.Ground, false);
        }

        /// <summary>
        /// Bent meshes are owned by the bends and must be released with the blast.
        /// </summary>
        private void OnDestroy() { scorchBend.Release(); coalsBend.Release(); }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            t += dt;
            flash.intensity = 120f * Mathf.Exp(-t * 4.2f);
            fire.intensity = Mathf.Max(0f, 14f - t * 1.15f) * (0.8f + 0.2f * Mathf.Sin(t * 19f));
            float live = Mathf.Clamp01(1f - t / 12f);
            // The coals shrink to nothing over 12 seconds. The 0.01 keeps the scale from reaching
            // zero.
            embers.transform.localScale = new Vector3(KillRadius * 1.3f * live + 0.01f, 1f, KillRadius * 1.3f * live + 0.01f);
            coalsBend.Lay(coalsFilter, GroundBend.Disc, floor, floor.Ground, false);

            // The flags make each delayed shockwave fire exactly once.
            if (!ring2 && t > 0.16f)
            {
                ring2 = true;
                Fx.Ring(at + Vector3.up * 0.4f, new Color(1f, 0.55f, 0.15f), 30f, 56, 3.5f);
                Fx.Burst(FxKind.Puff, at + Vector3.up * 6f, new Color(0.12f, 0.09f, 0.08f), 40, 6f, 7f, 5f, 5f);
            }
            if (!ring3 && t > 0.4f)
            {
                ring3 = true;
                Fx.Ring(at + Vector3.up * 0.4f, new Color(0.25f, 0.2f, 0.18f), 40f, 48, 4.5f);
            }

            // Sparks fall about every 0.09 seconds for the first 7 seconds, within 80 percent of
            // the kill radius.
            if (t < 7f && t >= nextSpark)
            {
                nextSpark = t + 0.09f;
                var c = Random.insideUnitCircle * KillRadius * 0.8f;
                // Sparks follow the surveyed ground under the scorch.
                var spot = new Vector3(at.x + c.x, at.y + floor.At(at.x + c.x, at.z + c.y) - floor.Ground + 0.3f, at.z + c.y);
                Fx.Burst(FxKind.Spark, spot, new Color(1f, 0.45f, 0.1f), 2, 5f, 0.3f, 1.3f, 0.5f);
                if (Random.value < 0.5f) Fx.Burst(FxKind.Puff, spot + Vector3.up, new Color(0.14f, 0.11f, 0.09f), 1, 3f, 3f, 3.5f, 0.5f);
            }

            // The scorch stays 20 seconds, which outlasts all the timed effects above.
            if (t > 20f) Destroy(gameObject);
        }
    }
}
