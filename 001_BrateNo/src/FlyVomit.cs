/*
 * Throws gobs of vomit that arc under gravity and leave short-lived puddles, as one component type
 * whose puddle flag picks its role. Spit takes a gob from a lazily made pool and sets a launch
 * velocity that lands it on the target after the flight time; each Update then advances its age,
 * and a gob either hits a player, strikes the world or times out. A hit calls Pool, which takes a
 * puddle from a second pool; the puddle grows, slows players standing in it on a fixed tick, and
 * shrinks away before release. OnEnable and OnDisable keep the live counts that cap both kinds,
 * and both meshes and their single material are built once and shared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The swarm's ranged threat. A spit is one gob flung along a ballistic arc; it hurts and slows
    /// a player it touches, and where it lands it leaves a puddle on the floor for a few seconds.
    /// Standing in a puddle slows a player but does not hurt.
    /// </summary>
    public sealed class FlyVomit : MonoBehaviour
    {
        /// <summary>
        /// Caps on live gobs and puddles; a spit or puddle asked for past its cap is dropped.
        /// </summary>
        private const int MostGobs = 16;
        private const int MostPuddles = 12;
        private const float Gravity = 20f;
        private const float HitReach = 0.45f;
        /// <summary>
        /// Edge length of one voxel in world units, used by both the bake and the puddle's
        /// footprint.
        /// </summary>
        private const float Voxel = 0.06f;
        private const float PuddleRadius = 1.3f;
        private const float PuddleSeconds = 3.5f;
        private const float SoakSeconds = 0.8f;
        private const float SlowSeconds = 0.35f;
        private const float Tick = 0.15f;
        private const float PuddleGrow = 0.25f;

        private static ComponentPool<FlyVomit> gobs;
        private static ComponentPool<FlyVomit> puddles;
        private static Mesh gobMesh;
        private static Mesh puddleMesh;
        private static Material material;

        /// <summary>
        /// Gobs in flight, kept by OnEnable and OnDisable; puddles are never listed.
        /// </summary>
        public static readonly List<FlyVomit> Live = new List<FlyVomit>();

        private static int gobCount;
        private static int puddleCount;

        private static readonly Color Bile = new Color(0.62f, 0.70f, 0.20f);
        private static readonly Color Curd = new Color(0.86f, 0.82f, 0.60f);

        /// <summary>
        /// Clears static state when the runtime starts up, so pools, meshes and counts from an
        /// earlier play session are not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            puddles = null;
            gobs = null;
            puddleMesh = null;
            gobMesh = null;
            material = null;
            gobCount = puddleCount = 0;
            Live.Clear();
        }

        private bool puddle;
        private Enemy owner;
        /// <summary>
        /// The owner's Life at launch, so damage is credited only if the owner is still on that
        /// same life when the gob hits.
        /// </summary>
        private int ownerLife;
        private Vector3 velocity;
        private Vector3 spinAxis;
        private float age;
        private float life;
        private float damage;
        private float nextTick;
        private float nextSquelch;
        private float nextBubble;
        private float wobble;

        private Transform model;
        private TrailRenderer trail;

        /// <summary>The gob's velocity in flight; zero once it's a puddle.</summary>
        public Vector3 Velocity => puddle ? Vector3.zero : velocity;

        /// <summary>
        /// Flings one gob from <paramref name="from"/> so that it reaches <paramref name="at"/> after
        /// <paramref name="flight"/> seconds, dealing <paramref name="damage"/> to a player it touches.
        /// </summary>
        public static void Spit(Enemy source, Vector3 from, Vector3 at, float flight, float damage)
        {
            if (gobCount >= MostGobs)
            {
                return;
            }

            // The pool's factory makes gobs on demand; gobCount is raised by OnEnable as a gob
            // becomes active, not here.
            gobs ??= new ComponentPool<FlyVomit>(() => Create(false));
            FlyVomit g = gobs.Get();
            // Floors the flight at 0.2 s so a short or zero flight time can't make the velocity
            // below blow up.
            flight = Mathf.Max(0.2f, flight);
            g.owner = source;
            g.ownerLife = source != null ? source.Life : 0;
            g.damage = damage;
            // Horizontal speed covers the gap in the flight time, and the extra upward speed of
            // Gravity * flight / 2 is exactly what gravity takes back by landing time. For a
            // target 10 units away and 1 s of flight: 10 units/s across, 10 upward, peaking 2.5
            // units up at 0.5 s.
            g.velocity = (at - from) / flight + Vector3.up * (Gravity * 0.5f * flight);
            g.age = 0f;
            // A gob that misses keeps falling for 1.5 s past its planned flight before it is
            // released.
            g.life = flight + 1.5f;
            g.wobble = Random.value * 10f;
            g.spinAxis = Random.onUnitSphere;
            g.transform.position = from;
            g.transform.rotation = Random.rotation;
            // Resets scale from the flutter a reused gob may still carry.
            g.model.localScale = Vector3.one;
            if (g.trail != null)
            {
                // Clears the trail so a reused gob doesn't draw a streak from where it last
                // vanished.
                g.trail.Clear();
                g.trail.emitting = true;
            }
        }

        private static FlyVomit Create(bool puddle)
        {
            // Parents to the current stage when there is one, otherwise to the world root.
            Transform parent = StageDirector.Current != null ? StageDirector.Current.transform : World.Root;
            var holder = new GameObject(puddle ? "Fly vomit puddle" : "Fly vomit");
            // Adding the component to an inactive object holds back OnEnable until after the
            // puddle flag is set, so the first enable counts it in the right total.
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);

            var g = holder.AddComponent<FlyVomit>();
            g.puddle = puddle;

            var body = new GameObject("Model").transform;
            body.SetParent(holder.transform, false);
            g.model = body;

            EnsureMeshes();
            var visual = body.gameObject.AddComponent<MeshFilter>();
            visual.sharedMesh = puddle ? puddleMesh : gobMesh;
            var renderer = body.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            if (!puddle)
            {
                g.trail = holder.AddComponent<TrailRenderer>();
                g.trail.sharedMaterial = Prims.GlowMat(new Color(0.55f, 0.66f, 0.16f));
                g.trail.time = 0.18f;
                g.trail.startWidth = 0.22f;
                g.trail.endWidth = 0f;
                g.trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                g.trail.receiveShadows = false;
            }

            return g;
        }

        private void OnEnable()
        {
            if (puddle)
            {
                puddleCount++;
            }
            else
            {
                gobCount++;
                Live.Add(this);
            }
        }

        private void OnDisable()
        {
            if (puddle)
            {
                // Clamped at zero so the counts cannot go negative.
                puddleCount = Mathf.Max(0, puddleCount - 1);
            }
            else
            {
                gobCount = Mathf.Max(0, gobCount - 1);
                Live.Remove(this);
            }

            // Drops the owner reference so a pooled gob does not hold on to an enemy.
            owner = null;
        }

        private void Update()
        {
            // Frozen while the world is.
            if (GameManager.Instance == null || !GameManager.Instance.WorldActive) return;

            float dt = Time.deltaTime;
            if (dt <= 0f)
            {
                return;
            }

            // Age only advances while the world runs and time moves, so a paused gob or puddle
            // keeps its remaining life.
            age += dt;
            if (puddle)
            {
                UpdatePuddle(dt);
                return;
            }

            UpdateGob(dt);
        }

        private void UpdateGob(float dt)
        {
            if (age >= life)
            {
                Release();
                return;
            }

            // Gravity is applied to velocity before the step, and the step runs from the old
            // position to the new one so collision can test the whole segment.
            velocity.y -= Gravity * dt;
            Vector3 from = transform.position;
            Vector3 to = from + velocity * dt;

            float flutter = Mathf.Sin((age + wobble) * 22f);
            // The x and y stretches move in opposite directions, so the gob squashes and stretches
            // rather than swelling.
            model.localScale = new Vector3(1f + 0.14f * flutter, 1f - 0.14f * flutter, 1f + 0.1f * Mathf.Cos((age + wobble) * 17f));
            transform.rotation = Quaternion.AngleAxis(240f * dt, spinAxis) * transform.rotation;

            foreach (var candidate in PlayerTargets.All)
            {
                if (!candidate.Valid)
                {
                    continue;
                }

                // Testing the frame's whole path against each player keeps a fast gob from passing
                // through one between frames.
                float reach = HitReach + candidate.HitRadius;
                if (SegmentDistanceSq(from, to, candidate.Position) > reach * reach)
                {
                    continue;
                }

                // Players are tested before the world, so a gob that reaches a player and a wall
                // in the same frame hits the player.
                candidate.Hurt(damage, owner != null && owner.Life == ownerLife ? owner : null);
                candidate.HazardSlow(0.7f);
                Splash(candidate.Position, Vector3.up, near: true);
                // A gob that hits you lands under you.
                if (Physics.Raycast(candidate.Position, Vector3.down, out RaycastHit under, 3f, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore)
                    && under.normal.y > 0.5f)
                {
                    Pool(under.point, under.normal);
                }

                Release();
                return;
            }

            // Colliders under a Player are skipped here because players were already handled by
            // the segment test.
            if (Physics.Linecast(from, to, out RaycastHit hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Player>() == null)
            {
                Splash(hit.point, hit.normal, false);
                if (hit.normal.y > 0.5f)
                {
                    Pool(hit.point, hit.normal);
                }
                else
                {
                    // A gob that hits a wall pools on the floor beneath it.
                    if (Physics.Raycast(hit.point + hit.normal * 0.3f, Vector3.down, out RaycastHit under, 4f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                        && under.normal.y > 0.5f)
                    {
                        Pool(under.point, under.normal);
                    }
                }

                Release();
                return;
            }

            transform.position = to;

            // Drips specks in flight, only when a player is near enough to see them.
            if (NearPlayer(transform.position, 35f) > 0f && Random.value < 12f * dt)
            {
                Fx.Burst(FxKind.Debris, transform.position, Random.value < 0.7f ? Bile : Curd,
                    1, 0.8f, 0.07f, 0.6f, 0.08f);
            }
        }

        /// <summary>
        /// The puddle grows in, breathes, slows whoever stands in it every tick, bubbles while it's
        /// fresh, and soaks away at the end of its life.
        /// </summary>
        private void UpdatePuddle(float dt)
        {
            if (age >= life)
            {
                Release();
                return;
            }

            // The footprint grows in over PuddleGrow with an overshoot; retreat's argument runs
            // from 0 when the final SoakSeconds begin to 1 at the end of life.
            float footprint = ProcAnim.EaseOutBack(Mathf.Clamp01(age / PuddleGrow), 1.4f);
            float retreat = 1f - ProcAnim.Smooth01((age - (life - SoakSeconds)) / SoakSeconds);
            float breathing = 1f + 0.03f * Mathf.Sin((age + wobble) * 4f);
            float flatten = footprint * retreat;
            // Height never drops below 0.2 of full while the footprint shrinks; breathing widens x
            // while narrowing z by the same factor.
            model.localScale = new Vector3(flatten * breathing, Mathf.Max(0.2f, retreat), flatten / breathing);

            // Players are checked every 0.15 s of puddle age rather than every frame; nextTick
            // starts at 0, so the first check comes on the first update.
            if (age >= nextTick)
            {
                nextTick = age + Tick;
                Vector3 at = transform.position;
                foreach (var candidate in PlayerTargets.All)
                {
                    if (!candidate.Valid)
                    {
                        continue;
                    }

                    float feet = BatFlock.Feet(candidate);
                    var across = candidate.Position - at;
                    across.y = 0f;
                    // The reach shrinks and grows with the visible footprint, and feet must be
                    // within 0.6 of the puddle's height.
                    if (across.sqrMagnitude > (PuddleRadius * flatten) * (PuddleRadius * flatten)
                        || Mathf.Abs(feet - at.y) > 0.6f)
                    {
                        continue;
                    }

                    candidate.HazardSlow(SlowSeconds);
                    // Only the local player hears the squelch, and at most once every 0.45 s of
                    // puddle age.
                    if (candidate.IsLocal && age >= nextSquelch)
                    {
                        nextSquelch = age + 0.45f;
                        Sfx.Play(SfxId.Squelch, 0.16f, Random.Range(0.75f, 0.95f), 0.06f);
                    }
                }
            }

            // Bubbles stop once the puddle has soaked more than halfway, and come again after 0.5
            // to 1.3 s.
            if (age >= nextBubble && retreat > 0.5f)
            {
                nextBubble = age + Random.Range(0.5f, PuddleRadius);
                if (NearPlayer(transform.position, 25f) > 0f)
                {
                    Fx.Burst(FxKind.Puff, transform.position + Random.insideUnitSphere * PuddleRadius * 0.6f + Vector3.up * 0.05f,
                        new Color(0.6f, 0.7f, 0.25f, 0.6f), 1, 0.4f, 0.18f, 0.7f, 0.05f);
                }
            }
        }

        private void Splash(Vector3 at, Vector3 normal, bool near)
        {
            // Beyond 30 units from the player there is no sound or debris at all; nearer, the
            // volume scales with closeness.
            float gain = NearPlayer(at, 30f);
            if (gain <= 0f)
            {
                return;
            }

            Sfx.Play(SfxId.Splat, (near ? 0.5f : 0.35f) * gain, Random.Range(1.05f, 1.25f), 0.05f);
            Fx.Burst(FxKind.Debris, at + normal * 0.1f, Bile, 9, PuddleSeconds, 0.08f, 0.7f, Tick);
            Fx.Burst(FxKind.Debris, at + normal * 0.1f, Curd, 4, 2.5f, 0.07f, SoakSeconds, 0.1f);
        }

        private static void Pool(Vector3 at, Vector3 normal)
        {
            if (puddleCount >= MostPuddles)
            {
                return;
            }

            puddles ??= new ComponentPool<FlyVomit>(() => Create(true));
            FlyVomit p = puddles.Get();
            p.age = 0f;
            p.life = PuddleSeconds;
            // Resetting the timers makes a reused puddle slow players and squelch right away.
            p.nextTick = p.nextSquelch = 0f;
            p.nextBubble = Random.Range(0.3f, SoakSeconds);
            p.wobble = Random.value * 10f;
            // Faces the surface it was pooled on: a floor puddle lies flat, and one pooled on a
            // ramp leans the same way.
            p.transform.SetPositionAndRotation(at + normal * 0.02f,
                Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            // Starts at zero scale so the puddle doesn't show at full size before its first update
            // sets the grow-in.
            p.model.localScale = Vector3.zero;
        }

        private void Release()
        {
            if (trail != null)
            {
                // Stops the trail laying new segments.
                trail.emitting = false;
            }

            var pool = puddle ? puddles : gobs;
            // The pool may be null after statics are reset, in which case nothing is returned.
            pool?.Release(this);
        }

        /// <summary>How close the local player is to <paramref name="p"/>, from 1 on top of it to 0 at
        /// <paramref name="range"/> or without a player.</summary>
        private static float NearPlayer(Vector3 p, float range)
        {
            // For a range of 30 and a player 12 units away: 1 - 12/30 = 0.6.
            return Player.Instance == null ? 0f
                : Mathf.Clamp01(1f - (p - Player.Instance.Position).magnitude / range);
        }

        private static float SegmentDistanceSq(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            // Projects p onto the segment and clamps to its ends; a segment shorter than 0.001 is
            // treated as the point a. For a at the origin, b at (2,0,0) and p at (1,1,0): t is 0.5
            // and the result is 1.
            float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return ((a + ab * t) - p).sqrMagnitude;
        }

        private static void EnsureMeshes()
        {
            // Built once and shared by every gob and puddle.
            if (gobMesh != null && puddleMesh != null && material != null)
            {
                return;
            }

            var palette = new VoxelPalette();
            VoxelGrid gob = Gob(palette);
            VoxelGrid ground = Puddle(palette);

            List<Color> colours = palette.Colors;
            // At least one texel, so the textures have a width even with an empty palette.
            int slots = Mathf.Max(1, colours.Count);
            // One texel per palette slot, with point filtering so neighbouring colours never
            // blend.
            var df = new Texture2D(slots, 1, TextureFormat.RGBA32, false) { name = "Fly vomit palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var gf = new Texture2D(slots, 1, TextureFormat.RGBA32, false) { name = "Fly vomit glow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var day = new Color[slots];
            var glo = new Color[slots];
            for (int i = 0; i < colours.Count; i++)
            {
                Color c = colours[i];
                // Glow colours go into the glow texture at full strength and the rest at 30%.
                float glow = palette.IsGlow(i) ? 1f : 0.3f;
                day[i] = new Color(c.r, c.g, c.b, 1f);
                glo[i] = new Color(c.r * glow, c.g * glow, c.b * glow, 1f);
            }

            df.SetPixels(day);
            // Builds no mipmaps and drops the CPU copy, so these textures can't be read or changed
            // afterwards.
            df.Apply(false, true);
            gf.SetPixels(glo);
            gf.Apply(false, true);
            material = VoxelRig.MakeMaterial(df, gf, Color.white, 1.2f);
            material.name = "Fly vomit";

            // Both grids share one palette, so this one material colours both meshes.
            gobMesh = Bake("Fly vomit gob", gob, slots, centred: true);
            puddleMesh = Bake("Fly vomit puddle", ground, slots, centred: false);
        }

        private static Mesh Bake(string name, VoxelGrid g, int paletteSize, bool centred)
        {
            int sx = int.MaxValue, sy = int.MaxValue, sz = int.MaxValue;
            int ex = int.MinValue, ey = int.MinValue, ez = int.MinValue;
            // Starts from opposite extremes so Extend can widen them to the grid's occupied
            // bounds.
            g.Extend(ref sx, ref sy, ref sz, ref ex, ref ey, ref ez);
            // The gob spins about its own middle; the puddle lies on the floor with its feet at y 0.
            Vector3 pivot = centred
                ? new Vector3(sx + ex, sy + ey, sz + ez) * 0.5f * Voxel
                : new Vector3(0f, (sy - 0.5f) * Voxel, 0f);

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            VoxelRig.Greedy(g, Matrix4x4.Translate(-pivot), Voxel, paletteSize, vertices, normals, uvs, tris);

            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // Drops the CPU copy of the mesh, so it can't be read or edited after this.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>A wad of bile: a lumpy bead flecked with curd and dark specks, with a glint on top.</summary>
        private static VoxelGrid Gob(VoxelPalette palette)
        {
            var g = new VoxelGrid(palette);
            var bile = new Color(0.60f, 0.68f, 0.20f);
            var bileDeep = new Color(0.42f, 0.50f, 0.12f);
            var curd = new Color(0.86f, 0.82f, 0.60f);
            var freckle = new Color(0.30f, 0.22f, 0.12f);
            var glint = new Color(0.90f, 0.96f, 0.55f);
            palette.MarkGlow(glint);

            // Sizes are in voxels, so the 2.6 radius is about 0.16 world units.
            g.Ellipsoid(0f, 0f, 0f, 2.6f, 2.3f, 2.6f, bile);
            for (int i = 0; i < 5; i++)
            {
                // Five lumps at hashed offsets scaled by 4 around the centre, alternating light
                // and deep bile.
                var c = new Vector3(VoxelArt.Hash(i, 1, 611) - 0.5f, VoxelArt.Hash(i, 2, 611) - 0.5f, VoxelArt.Hash(i, 3, 611) - 0.5f) * 4f;
                g.Ellipsoid(c.x, c.y, c.z, 1.3f, 1.2f, 1.3f, i % 2 == 0 ? bile : bileDeep);
            }

            // Takes a copy of the voxels first because the loop recolours the grid while walking
            // it.
            foreach (var (x, y, z, _) in new List<(int, int, int, int)>(g.Voxels()))
            {
                float n = VoxelArt.Hash(x + 20, y + 20, z + 612);
                // A hash below 0.14 gives curd, below 0.20 a dark speck, and anything higher
                // leaves the bile.
                if (n < 0.14f)
                {
                    g.Set(x, y, z, curd);
                }
                else if (n < 0.20f)
                {
                    g.Set(x, y, z, freckle);
                }
            }

            // Two glint voxels near the top, marked as glow above.
            g.Set(-1, 3, 0, glint);
            g.Set(0, 3, -1, glint);
            return g;
        }

        /// <summary>A puddle on the floor: a rough disc whose rim wavers around, with lumps in it.</summary>
        private static VoxelGrid Puddle(VoxelPalette palette)
        {
            var g = new VoxelGrid(palette);
            var bile = new Color(0.56f, 0.64f, 0.18f);
            var bileDeep = new Color(0.44f, 0.50f, 0.14f);
            var curd = new Color(0.86f, 0.82f, 0.60f);
            var freckle = new Color(0.30f, 0.22f, 0.12f);
            var glint = new Color(0.78f, 0.86f, 0.36f);
            palette.MarkGlow(glint);

            // The rim is wavered per angle, so the puddle isn't a plain circle.
            float Radius(float angle) => PuddleRadius / Voxel * (0.78f + 0.16f * Mathf.Sin(angle * 5f + 1.3f)
                                                               + 0.09f * Mathf.Sin(angle * 11f + 0.4f));

            // Reaches 25 voxels out from the centre: the widest rim plus room for stray specks.
            int reach = Mathf.CeilToInt(PuddleRadius / Voxel) + 3;
            for (int x = -reach; x <= reach; x++)
            {
                for (int z = -reach; z <= reach; z++)
                {
                    float angle = Mathf.Atan2(z, x);
                    float edge = Radius(angle);
                    float d = Mathf.Sqrt(x * x + z * z);
                    if (d <= edge)
                    {
                        float n = VoxelArt.Hash(x + 40, z + 40, 621);
                        // The outer 1.5 voxels of the rim are darker; inside, the hash picks curd,
                        // specks, glints or plain bile.
                        g.Set(x, 0, z, d > edge - 1.5f ? bileDeep
                            : n < 0.10f ? curd : n < 0.15f ? freckle : n > 0.97f ? glint : bile);
                        // Thicker lumps of bile toward the middle.
                        if (d < edge * 0.55f && VoxelArt.Noise(x, 0f, z, 3f, 622) > 0.55f)
                        {
                            g.Set(x, 1, z, n < 0.3f ? curd : bile);
                        }
                    }
                    else if (d <= edge + 3f && VoxelArt.Hash(x + 40, z + 40, 623) < 0.06f)
                    {
                        g.Set(x, 0, z, bileDeep);
                    }
                }
            }

            return g;
        }
    }
}
