using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Ranged enemy projectiles: an orange ember bolt that pops on impact, a green venom spit that bursts
    // into gunk, and an ice splinter that shatters on contact. All three are one component, shaped and
    // struck differently by its Look.
    //
    // They test player targets directly: each frame the travelled segment is checked against every valid
    // player target's position, and the first one within reach takes the hit. Anything else in the way is
    // found with a linecast, so a shot is stopped by geometry, and one that hits nothing fizzles when its
    // time runs out or its caster is gone.
    //
    // A fixed cap limits how many are live at once.
    public sealed class HostileProjectile : MonoBehaviour
    {
        public enum Look : byte { Ember, Venom, Hail }

        /// <summary>
        /// Looks must equal the number of Look values. The meshes and materials arrays are indexed
        /// by (byte)look.
        /// </summary>
        const int MostBolts = 24, Looks = 3;
        const float Speed = 9f, Seconds = 3f, Voxel = 0.05f;

        // How close the shot's path has to pass to a target's position to count as a hit.
        const float HitReach = 1.22f;

        static readonly Color EmberFire = new Color(1.0f, 0.36f, 0.06f), EmberSmoke = new Color(0.25f, 0.22f, 0.20f, 0.7f);
        static readonly Color VenomGreen = new Color(0.6f, 0.86f, 0.16f), VenomFroth = new Color(0.88f, 0.98f, 0.6f);
        static readonly Color HailIce = new Color(0.56f, 0.8f, 1.0f), HailFrost = new Color(0.94f, 0.98f, 1f);

        // Every bolt currently in flight.
        public static readonly List<HostileProjectile> Live = new List<HostileProjectile>();

        static ComponentPool<HostileProjectile> pool;
        static int count;
        static Mesh[] meshes;
        static Material[] materials;

        Enemy owner;
        int lifeId;
        Vector3 velocity, spinAxis;
        float remaining, damage;
        float age, wobble;
        Look look;
        Transform model;
        MeshFilter filter;
        MeshRenderer body;
        TrailRenderer trail;

        // Cleared before the world reloads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            pool = null; count = 0; meshes = null; materials = null;
            Live.Clear();
        }

        public Vector3 Velocity
        {
            get { return velocity; }
        }

        // Past the cap a cast is simply dropped.
        public static void Fire(Enemy source, Vector3 position, Vector3 direction, Look look = Look.Ember)
        {
            // The cap reads count, which only OnEnable and OnDisable change, so it tracks bolts
            // that are enabled rather than bolts handed out. The StageDirector check must come
            // before pool.Get, because Create parents new bolts under StageDirector.Current.
            if (count >= MostBolts || StageDirector.Current == null || source == null) return;
            if (direction.sqrMagnitude < 0.0001f) return;

            if (pool == null) pool = new ComponentPool<HostileProjectile>(Create);
            var b = pool.Get();
            b.owner = source;
            // Records which life of the caster fired this shot. Update fizzles the bolt once
            // owner.Life differs, so a caster that respawns does not keep its old shots alive.
            b.lifeId = source.Life;
            b.damage = source.Damage;
            b.velocity = direction.normalized * Speed;
            b.remaining = Seconds;
            b.age = 0f;
            // Gives each bolt a random phase offset of 0 to 10 seconds for the pulse and flicker
            // in Animate, so shots fired together do not throb in step.
            b.wobble = Random.value * 10f;
            b.spinAxis = Random.onUnitSphere;
            b.look = look;

            Dress(look, b.filter, b.body, b.trail);
            b.transform.SetPositionAndRotation(position, Quaternion.LookRotation(b.velocity));
            // The models are built with their tail along -z, and LookRotation turns +z onto the
            // velocity. Ember and Venom therefore only roll about the flight axis, which keeps the
            // tail behind them. Hail has no tail and tumbles freely, so it can take any
            // orientation.
            b.model.localRotation = look == Look.Hail ? Random.rotation : Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            // A pooled bolt keeps the scale its last Animate left on it, since Ember and Venom
            // both change localScale, so it has to be reset here.
            b.model.localScale = Vector3.one;
            if (b.trail != null)
            {
                // Clearing first stops a reused bolt from drawing a streak from wherever it was
                // last released to its new muzzle position.
                b.trail.Clear();
                b.trail.emitting = true;
            }
            // Shared with co-op peers for its whole span.
            CoopWorld.Shot(KindOf(look), position, b.velocity, b.remaining);
        }

        // The bolt's own voxel body under an arbitrary parent: a mesh, a matching material, and a trail.
        // It is dressing only, and never touches the pool or the live count.
        public static GameObject Model(Look look, Transform parent, string name)
        {
            var gob = new GameObject(name);
            gob.transform.SetParent(parent, false);
            MeshFilter filter;
            MeshRenderer mr;
            Build(gob, out filter, out mr);
            Dress(look, filter, mr, AddTrail(gob));
            return gob;
        }

        // Maps each look to the shot kind CoopWorld carries, and back.
        public static CoopWorld.ShotKind KindOf(Look look)
        {
            switch (look)
            {
                case Look.Venom: return CoopWorld.ShotKind.Venom;
                case Look.Hail: return CoopWorld.ShotKind.Hail;
                default: return CoopWorld.ShotKind.Bolt;
            }
        }

        public static Look LookOf(CoopWorld.ShotKind kind)
        {
            switch (kind)
            {
                case CoopWorld.ShotKind.Venom: return Look.Venom;
                case CoopWorld.ShotKind.Hail: return Look.Hail;
                default: return Look.Ember;
            }
        }

        static HostileProjectile Create()
        {
            var gob = new GameObject("Hostile bolt");
            gob.SetActive(false);
            // Requires StageDirector.Current to be non-null. Fire checks that before the pool can
            // call Create.
            gob.transform.SetParent(StageDirector.Current.transform, false);

            var b = gob.AddComponent<HostileProjectile>();
            b.model = Build(gob, out b.filter, out b.body);
            b.trail = AddTrail(gob);
            return b;
        }

        static Transform Build(GameObject root, out MeshFilter filter, out MeshRenderer renderer)
        {
            var visual = new GameObject("Model").transform;
            visual.SetParent(root.transform, false);
            filter = visual.gameObject.AddComponent<MeshFilter>();
            renderer = visual.gameObject.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return visual;
        }

        static TrailRenderer AddTrail(GameObject root)
        {
            var trail = root.AddComponent<TrailRenderer>();
            trail.endWidth = 0f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            return trail;
        }

        static void Dress(Look look, MeshFilter filter, MeshRenderer renderer, TrailRenderer trail)
        {
            EnsureMeshes();
            // The enum values 0 to 2 double as array indices here, which is why Look is a byte and
            // is never reordered without matching EnsureMeshes.
            filter.sharedMesh = meshes[(byte)look];
            renderer.sharedMaterial = materials[(byte)look];
            if (trail == null) return;
            switch (look)
            {
                case Look.Venom:
                    trail.sharedMaterial = Prims.GlowMat(new Color(0.55f, 0.82f, 0.14f));
                    trail.time = 0.2f; trail.startWidth = 0.28f;
                    break;
                case Look.Hail:
                    trail.sharedMaterial = Prims.GlowMat(new Color(0.55f, 0.8f, 1.0f));
                    trail.time = 0.24f; trail.startWidth = 0.2f;
                    break;
                default:
                    trail.sharedMaterial = Prims.GlowMat(new Color(0.95f, 0.26f, 0.05f));
                    trail.time = 0.22f; trail.startWidth = 0.32f;
                    break;
            }
        }

        void OnEnable()
        {
            count++;
            Live.Add(this);
        }

        // A bolt released any way other than expiring or hitting - a stage change, a reload - still leaves
        // the ledger.
        void OnDisable()
        {
            // Clamped at zero so count can never go negative and wrongly open room under the cap.
            count = Mathf.Max(0, count - 1);
            owner = null;
            Live.Remove(this);
        }

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || !gm.WorldActive) return;
            var dt = Time.deltaTime;
            if (dt <= 0f) return;

            // A bolt whose caster is gone, dead or respawned, or whose time has run out, fizzles.
            if (owner == null || !owner.IsAlive || owner.Life != lifeId
                || (remaining -= dt) <= 0f)
            {
                Fizzle();
                return;
            }
            age += dt;

            var from = transform.position;
            var to = from + velocity * dt;

            // Only player targets are tested, so enemies never hit each other. Invalid targets cost a flag
            // check, not a vector.
            foreach (var t in PlayerTargets.All)
            {
                // The comparison uses squared distances to avoid a square root. 1.22 squared is
                // about 1.49, so a path passing within 1.22 units of the target's position counts
                // as a hit.
                if (!t.Valid || SegmentDistanceSq(from, to, t.Position) > HitReach * HitReach) continue;

                t.Hurt(damage, null);
                // The impact effect is pushed out from the target's centre toward where the shot
                // was this frame, by the target's hit radius, so it lands on the surface. If the
                // shot starts exactly at the centre, the effect stays at the centre.
                var away = from - t.Position;
                Burst(t.Position + (away.sqrMagnitude > 0.0001f ? away.normalized * t.HitRadius : Vector3.zero),
                    -velocity.normalized, true);
                Release();
                return;
            }

            RaycastHit hit;
            // Player colliders are skipped because player hits are already decided by the target
            // test above. A linecast that clipped a player first must not turn into a wall impact.
            // Triggers are ignored so volumes do not stop shots.
            if (Physics.Linecast(from, to, out hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Player>() == null)
            {
                Burst(hit.point, hit.normal, false);
                Release();
                return;
            }

            transform.position = to;
            Animate(dt);
        }

        void Animate(float dt)
        {
            // Any distance under 35 units from the local player gives a value above zero. Farther
            // bolts still move and turn but spawn no flight particles.
            bool nearCamera = NearPlayer(transform.position, 35f) > 0f;
            switch (look)
            {
                case Look.Venom:
                    // A wet pulse on two axes at different rates, so the glob never pulses in unison - that
                    // reads as mechanical, and a toxic blob should squash like one, not like a balloon.
                    var pulse = Mathf.Sin((age + wobble) * 20f);
                    model.localScale = new Vector3(1f + 0.13f * pulse, 1f - 0.13f * pulse, 1f + 0.12f * Mathf.Cos((age + wobble) * 15f));
                    model.localRotation = Quaternion.AngleAxis(90f * dt, Vector3.forward) * model.localRotation;
                    // A chance of 12 times dt per frame averages out to about 12 droplets per
                    // second at any frame rate. Hail's 9 and Ember's 14 work the same way.
                    if (nearCamera && Random.value < 12f * dt)
                        Fx.Burst(FxKind.Debris, transform.position, Random.value < 0.7f ? VenomGreen : VenomFroth,
                            1, 0.8f, 0.08f, 0.6f, 0.1f);
                    break;
                case Look.Hail:
                    model.localRotation = Quaternion.AngleAxis(420f * dt, spinAxis) * model.localRotation;
                    if (nearCamera && Random.value < 9f * dt)
                        Fx.Burst(FxKind.Puff, transform.position, new Color(0.85f, 0.95f, 1.0f, 0.55f),
                            1, 0.4f, 0.16f, 0.5f, 0.12f);
                    break;
                default:
                    model.localRotation = Quaternion.AngleAxis(260f * dt, Vector3.forward) * model.localRotation;
                    model.localScale = Vector3.one * (1f + 0.06f * Mathf.Sin((age + wobble) * 31f));
                    if (nearCamera && Random.value < 14f * dt)
                        Fx.Burst(FxKind.Spark, transform.position, EmberFire, 1, 1.2f, 0.1f, 0.35f, 0.15f);
                    break;
            }
        }

        // The impact's character: an ember pops, venom bursts into a gout of gunk, the ice splinter
        // shatters into crystals. All gated by distance from the player.
        void Burst(Vector3 at, Vector3 normal, bool onPlayer)
        {
            // Effects and sound fade with distance: 15 units away gives near = 0.5, so a Venom hit
            // on a player plays at 0.45 × 0.5 = 0.225 volume. At 30 units or more nothing is
            // spawned.
            float near = NearPlayer(at, 30f);
            if (near <= 0f) return;
            var lift = at + normal * 0.1f;
            switch (look)
            {
                case Look.Venom:
                    Fx.Burst(FxKind.Debris, lift, VenomGreen, 10, 3.5f, 0.09f, 0.7f, 0.15f);
                    Fx.Burst(FxKind.Debris, lift, VenomFroth, 4, 2.5f, 0.07f, 0.8f, 0.1f);
                    Fx.Burst(FxKind.Puff, lift, new Color(0.7f, 0.95f, 0.3f, 0.6f), 3, 0.8f, 0.3f, 0.6f, 0.15f);
                    Sfx.Play(SfxId.Splat, (onPlayer ? 0.45f : 0.3f) * near, Random.Range(1.15f, 1.35f), 0.05f);
                    break;
                case Look.Hail:
                    Fx.Burst(FxKind.Debris, lift, HailIce, 10, 4.5f, 0.1f, 0.6f, 0.15f);
                    Fx.Burst(FxKind.Debris, lift, HailFrost, 5, 3.0f, 0.06f, 0.5f, 0.1f);
                    Fx.Burst(FxKind.Puff, lift, new Color(0.85f, 0.95f, 1.0f, 0.7f), 4, 1.0f, 0.35f, 0.6f, 0.2f);
                    Sfx.Play(SfxId.Shatter, (onPlayer ? 0.4f : 0.26f) * near, Random.Range(1.3f, 1.55f), 0.06f);
                    break;
                default:
                    Fx.Burst(FxKind.Spark, lift, EmberFire, 9, 4.5f, 0.12f, 0.35f, 0.15f);
                    Fx.Burst(FxKind.Puff, lift, EmberSmoke, 3, 0.9f, 0.35f, 0.7f, 0.15f);
                    Sfx.Play(SfxId.Poof, (onPlayer ? 0.35f : 0.22f) * near, Random.Range(0.75f, 0.9f), 0.06f);
                    break;
            }
        }

        void Fizzle()
        {
            if (NearPlayer(transform.position, 30f) > 0f)
            {
                Fx.Burst(FxKind.Puff, transform.position,
                    look == Look.Venom ? new Color(0.7f, 0.95f, 0.3f, 0.6f)
                    : look == Look.Hail ? new Color(0.85f, 0.95f, 1.0f, 0.7f) : EmberSmoke,
                    4, 0.8f, 0.3f, 0.5f, 0.15f);
            }
            Release();
        }

        void Release()
        {
            // Only emission stops. The trail stays on the object, so whatever fading it shows
            // depends on how the pool handles the released object.
            if (trail != null) trail.emitting = false; // let the tail fade instead of vanishing mid-flight
            pool?.Release(this);
        }

        static float NearPlayer(Vector3 p, float range)
        {
            // Returns 0 with no local player, which also silences every effect. At 10 of 30 units
            // it returns 1 − 10/30 ≈ 0.67.
            return Player.Instance == null ? 0f : Mathf.Clamp01(1f - (p - Player.Instance.Position).magnitude / range);
        }

        // Squared distance from a point to a segment - the whole per-target hit test, free of spheres and
        // allocation, run once per player target per bolt per frame.
        static float SegmentDistanceSq(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            // The projection parameter is clamped to 0 to 1, so points beyond either end measure
            // to the nearest endpoint. A near-zero segment, such as a tiny dt, collapses to point
            // a so the code never divides by zero.
            var t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (a + ab * t - p).sqrMagnitude;
        }

        static void EnsureMeshes()
        {
            if (meshes != null)
            {
                var built = true;
                // Unity objects that were destroyed compare equal to null. If any mesh or material
                // is gone, for example after a scene unload, all three are rebuilt rather than
                // patched.
                for (var i = 0; i < Looks; i++) built &= meshes[i] != null && materials[i] != null;
                if (built) return;
            }

            meshes = new Mesh[Looks];
            materials = new Material[Looks];
            for (var i = 0; i < Looks; i++)
            {
                var look = (Look)(byte)i;
                var palette = new VoxelPalette();
                var grid = look == Look.Ember ? Ember(palette) : look == Look.Venom ? Venom(palette) : Hail(palette);
                materials[i] = Paint(palette, look + " bolt", look == Look.Hail ? 0.4f : 0.3f,
                    look == Look.Ember ? 1.6f : look == Look.Venom ? 1.2f : 1.0f);
                // At least 1 so the palette width never reaches zero, matching the one-texel
                // minimum texture in Paint.
                meshes[i] = Bake(look + " bolt", grid, Mathf.Max(1, palette.Colors.Count));
            }
        }

        // A palette texture and a glow texture, one texel per colour: glowing colours keep full strength in
        // the glow texture, the rest are scaled by the ambient factor, and glowStrength decides how hard the
        // material feeds the post pass.
        static Material Paint(VoxelPalette palette, string name, float ambient, float glowStrength)
        {
            // Always at least one texel wide, because an empty palette would otherwise ask for a
            // zero-width texture.
            var colors = palette.Colors; var width = Mathf.Max(1, colors.Count);
            var atlas = new Texture2D(width, 1, TextureFormat.RGBA32, false) { name = name + " palette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var glow = new Texture2D(width, 1, TextureFormat.RGBA32, false) { name = name + " glow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var texels = new Color[width]; var lit = new Color[width];
            for (var i = 0; i < colors.Count; i++)
            {
                var rgb = colors[i]; var factor = palette.IsGlow(i) ? 1f : ambient;
                texels[i] = new Color(rgb.r, rgb.g, rgb.b, 1f);
                lit[i] = new Color(rgb.r * factor, rgb.g * factor, rgb.b * factor, 1f);
            }
            // Passing true for makeNoLongerReadable drops the CPU copy after upload, so these
            // textures cannot be read or edited afterwards.
            atlas.SetPixels(texels); atlas.Apply(false, true); glow.SetPixels(lit); glow.Apply(false, true);
            var material = VoxelRig.MakeMaterial(atlas, glow, Color.white, glowStrength);
            material.name = name;
            return material;
        }

        // Greedy-meshes the grid at the bolt's voxel size.
        static Mesh Bake(string name, VoxelGrid g, int paletteSize)
        {
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            VoxelRig.Greedy(g, Matrix4x4.identity, Voxel, paletteSize, verts, normals, uvs, tris);
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            // Likewise marks the mesh as no longer readable. Its vertices cannot be changed after
            // baking.
            mesh.RecalculateBounds(); mesh.UploadMeshData(true);
            return mesh;
        }

        // Recolours the topmost filled voxel of a column.
        static void Cap(VoxelGrid g, int x, int z, Color c)
        {
            // Only heights from 12 down to −12 are searched. A column with no voxel in that range
            // is left unchanged.
            for (var y = 12; y >= -12; y--)
                if (g.Has(x, y, z)) { g.Set(x, y, z, c); return; }
        }

        // Ember: a coal ball with the embers in it and a fizzing spark trail.
        public static VoxelGrid Ember(VoxelPalette palette)
        {
            var grid = new VoxelGrid(palette);
            var coal = new Color(0.24f, 0.09f, 0.06f); var ash = new Color(0.12f, 0.06f, 0.05f);
            var fire = new Color(1.0f, 0.36f, 0.06f); var bright = new Color(1.0f, 0.6f, 0.16f);
            var tail = new Color(0.95f, 0.24f, 0.04f);
            palette.MarkGlow(fire); palette.MarkGlow(bright); palette.MarkGlow(tail);

            grid.Ellipsoid(0f, 0f, 0f, 4.5f, 4.2f, 4.5f, coal);
            for (var i = 0; i < 4; i++)
            {
                var o = new Vector3(VoxelArt.Hash(i, 1, 631) - 0.5f, VoxelArt.Hash(i, 2, 631) - 0.5f, VoxelArt.Hash(i, 3, 631) - 0.5f) * 4.8f;
                grid.Ellipsoid(o.x, o.y, o.z, 2.2f, 2.1f, 2.2f, coal);
            }
            // The voxels are copied into a list first so recolouring with Set does not change the
            // collection being iterated. The same applies to Venom and Hail.
            foreach (var v in new List<(int x, int y, int z, int b)>(grid.Voxels()))
            {
                var n = VoxelArt.Noise(v.x, v.y, v.z, 3.5f, 632);
                var r = VoxelArt.Hash(v.x + 20, v.y + 20, v.z + 633);
                // Only a thin band around the noise midpoint, within ±0.05 of 0.5, becomes fire,
                // which draws glowing veins rather than patches. The remaining voxels get bright
                // at a 4% chance and ash at a 22% chance.
                if (Mathf.Abs(n - 0.5f) < 0.05f) grid.Set(v.x, v.y, v.z, fire);
                else if (r < 0.04f) grid.Set(v.x, v.y, v.z, bright);
                else if (r < 0.26f) grid.Set(v.x, v.y, v.z, ash);
            }
            // Four sparks fizzing off around the body, receding down the flight axis.
            for (var i = 0; i < 4; i++)
            {
                var a = i * Mathf.PI / 2f + VoxelArt.Hash(i, 4, 634);
                // Negative z is behind the bolt, because the model's +z follows the velocity. The
                // sparks start 2.6 voxels back and trail further away.
                var head = new Vector3(Mathf.Cos(a) * 2.3f, Mathf.Sin(a) * 2.3f, -2.6f);
                var foot = head + new Vector3(Mathf.Cos(a) * 1.1f, Mathf.Sin(a) * 1.1f + 0.8f, -4.5f - VoxelArt.Hash(i, 5, 634) * 3f);
                grid.Line(head, foot, 1.6f, tail, 0.3f);
            }
            return grid;
        }

        // Venom: a round green blob with a lighter froth showing through, and a thick trailing body.
        public static VoxelGrid Venom(VoxelPalette palette)
        {
            var grid = new VoxelGrid(palette);
            var green = VenomGreen; var dark = new Color(0.34f, 0.55f, 0.08f);
            var froth = VenomFroth; var pale = new Color(0.82f, 1.0f, 0.35f); var foam = new Color(0.96f, 1.0f, 0.8f);
            palette.MarkGlow(pale); palette.MarkGlow(foam);

            // The body is offset 0.7 voxels forward on z so the bulk sits ahead of the tail drawn
            // behind it.
            grid.Ellipsoid(0, 0f, 0.7f, 4.6f, 4.2f, 5f, green);
            for (var i = 0; i < 5; i++)
            {
                var o = new Vector3(VoxelArt.Hash(i, 1, 641) - 0.5f, VoxelArt.Hash(i, 2, 641) - 0.5f, VoxelArt.Hash(i, 3, 641) - 0.5f) * 5.0f;
                grid.Ellipsoid(o.x, o.y, o.z, 2.1f, 2.0f, 2.1f, i % 2 == 0 ? green : dark);
            }
            // The trailing body: a long tail drawn out behind the blob along the flight axis.
            grid.Line(new Vector3(0f, 0f, -2.8f), new Vector3(0.8f, 0.6f, -9f), 2.8f, green, 1f);
            grid.Line(new Vector3(0.8f, 0.6f, -9f), new Vector3(0.3f, 1.3f, -12f), 1.0f, dark, 0f);
            foreach (var v in new List<(int x, int y, int z, int b)>(grid.Voxels()))
            {
                var r = VoxelArt.Hash(v.x + 20, v.y + 20, v.z + 642);
                if (r < 0.12f) grid.Set(v.x, v.y, v.z, dark);
                else if (r < 0.2f) grid.Set(v.x, v.y, v.z, froth);
                else if (r > 0.94f) grid.Set(v.x, v.y, v.z, pale);
            }
            // These recolour the top surface at a few columns near the centre, giving glowing foam
            // highlights on the upper side of the glob.
            Cap(grid, -1, 1, foam);
            Cap(grid, 0, 2, foam); Cap(grid, -2, 0, foam); Cap(grid, -1, 2, foam); Cap(grid, 1, 3, foam);
            return grid;
        }

        // Hail: an irregular ice lump with a few spikes off it and glinting tips.
        public static VoxelGrid Hail(VoxelPalette palette)
        {
            var grid = new VoxelGrid(palette);
            var ice = HailIce; var dark = new Color(0.38f, 0.62f, 0.92f);
            var pale = new Color(0.84f, 0.94f, 1.0f); var frost = HailFrost; var glint = new Color(0.75f, 0.95f, 1.0f);
            palette.MarkGlow(glint);

            grid.Ellipsoid(0, 0f, 0f, 4.0f, 3.8f, 4.0f, ice);
            for (var i = 0; i < 4; i++)
            {
                var o = new Vector3(VoxelArt.Hash(i, 1, 651) - 0.5f, VoxelArt.Hash(i, 2, 651) - 0.5f, VoxelArt.Hash(i, 3, 651) - 0.5f) * 4.2f;
                grid.Ellipsoid(o.x, o.y, o.z, 2.1f, 2.0f, 2.1f, ice);
            }
            foreach (var v in new List<(int x, int y, int z, int b)>(grid.Voxels()))
            {
                var r = VoxelArt.Hash(v.x + 20, v.y + 20, v.z + 652);
                if (r < 0.20f) grid.Set(v.x, v.y, v.z, dark);
                else if (r > 0.82f) grid.Set(v.x, v.y, v.z, frost);
            }
            // Spikes are the diagnostic part: a hailstone that still reads as a blob is just a blob.
            var spikes = new[] { new Vector3(1, 0.3f, 0f), new Vector3(-0.8f, 0.5f, 0.4f), new Vector3(0.2f, -1f, 0.3f),
                new Vector3(0.3f, 0.6f, -0.9f), new Vector3(-0.4f, -0.3f, -1f), new Vector3(0.6f, -0.2f, 1f),
                new Vector3(-0.9f, -0.6f, -0.2f), new Vector3(0f, 1f, 0.2f) };
            for (var i = 0; i < spikes.Length; i++)
            {
                var dir = spikes[i].normalized;
                // Spike lengths run from 6.4 to 8.4 voxels, starting 2.2 out from the centre
                // inside the lump.
                var len = 6.4f + VoxelArt.Hash(i, 7, 653) * 2.0f;
                grid.Line(dir * 2.2f, dir * len, 1.8f, pale, 0f);
                // Places one glowing voxel at the rounded spike tip, overwriting whatever the line
                // drew there.
                grid.Set(Mathf.RoundToInt(dir.x * len), Mathf.RoundToInt(dir.y * len), Mathf.RoundToInt(dir.z * len), glint);
            }
            return grid;
        }
    }
}
