/*
 * Spawns, animates and collects ground drops of four kinds. Spawn builds the look (cached voxel
 * models for the magnet and the heart, primitive shapes for gold and the nuke), adds a Pickup and
 * sets the height it hovers at. Each frame Update spins and bobs the drop, adds its kind's sparks
 * or throb, pings, and collects it once the player is close enough. Every enabled pickup sits in
 * the shared Active list, which Ping scans, and pingPhase holds one ping timer per kind that all
 * drops of that kind share. Collect applies the effect and then destroys the drop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A drop on the ground: a health heart, a gem magnet, a gold rush coin or a nuke. Each one
    /// spins and bobs, is collected when the player stands close, and pings so it can be found.
    /// </summary>
    public class Pickup : MonoBehaviour
    {
        /// <summary>
        /// Past this distance no ping sounds; it is also the distance at which the ping interval
        /// reaches its slowest, 1.5 s.
        /// </summary>
        const float PingRange = 30f;
        const float VoxelSize = 0.04f;
        const float SelfLit = 0.5f;           // glow share of a palette colour that is not marked as glowing

        /// <summary>
        /// Resting height that the bob swings around, set once in Spawn.
        /// </summary>
        float baseY;
        /// <summary>
        /// Renderer of the nuke's Beacon sphere; it is set only for the Nuke kind, and Update reads
        /// it only for that kind.
        /// </summary>
        Renderer beacon;

        /// <summary>
        /// Shared by every heart or magnet, filled on first use through the ref slots of
        /// VoxelModel.
        /// </summary>
        static Mesh heartMesh;
        static Mesh magnetMesh;
        static Material heartMat;
        static Material magnetMat;

        static readonly Color NukeYellow = new Color(1f, 0.82f, 0.1f);
        static readonly Color NukeRed = new Color(1f, 0.12f, 0.08f);
        static readonly Color NukeRedOff = new Color(0.3f, 0.04f, 0.03f);
        static readonly Color NukeToxic = new Color(0.75f, 1f, 0.25f);
        static readonly Color MagnetBlue = new Color(0.5f, 0.7f, 1f);

        /// <summary>
        /// Runs before the first scene loads, so pickups and ping timers left in static state from
        /// an earlier play session do not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Active.Clear();
            System.Array.Clear(pingPhase, 0, pingPhase.Length);
        }

        public PickupKind Kind { get; private set; }
        /// <summary>
        /// Keeps Active in step with the enabled drops; a disabled or destroyed pickup leaves the
        /// list.
        /// </summary>
        void OnEnable()  { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        /// <summary>The hazard-toss strategy destroys a token it has left in flight.</summary>
        public void Burn()
        {
            Fx.Burst(FxKind.Puff, transform.position, new Color(0.25f, 0.22f, 0.20f, 0.7f), 4, 1f, 0.4f, 0.6f, 0.1f);
            Destroy(gameObject);
        }

        /// <summary>The voxel model of the magnet; every other kind gets the health heart.</summary>
        public static GameObject Model(PickupKind kind, Transform parent)
        {
            // Health, Gold and Nuke all fall through to the heart here.
            if (kind != PickupKind.Magnet)
                return VoxelModel("Health Heart", PickupVoxels.Heart, ref heartMesh, ref heartMat, parent, VoxelSize);
            return VoxelModel("Magnet", PickupVoxels.Magnet, ref magnetMesh, ref magnetMat, parent, VoxelSize);
        }

        /// <summary>Builds a voxel model once, with a palette texture and a glow texture, and caches its
        /// mesh and material in the given slots.</summary>
        internal static GameObject VoxelModel(string name, System.Func<VoxelGrid> build, ref Mesh mesh, ref Material mat, Transform parent, float voxel = VoxelSize)
        {
            // Built only while either slot is empty; every later call reuses the same mesh and
            // material, so all copies of a model share them.
            if (mesh == null || mat == null)
            {
                var grid = build();
                var colors = grid.Palette.Colors;
                // At least 1, so a palette with no colours still gets a valid one-pixel texture.
                int width = Mathf.Max(1, colors.Count);

                var palette = new Texture2D(width, 1, TextureFormat.RGBA32, false) { name = name + " Palette" };
                palette.filterMode = FilterMode.Point;
                palette.wrapMode = TextureWrapMode.Clamp;
                var glow = new Texture2D(width, 1, TextureFormat.RGBA32, false) { name = name + " Glow" };
                glow.filterMode = FilterMode.Point;
                glow.wrapMode = TextureWrapMode.Clamp;

                var albedo = new Color[width];
                var emission = new Color[width];
                for (int i = 0; i < colors.Count; i++)
                {
                    Color c = colors[i];
                    // A glowing entry emits its full colour and any other entry emits half of it;
                    // for example (0.8, 0.2, 0.2) without glow emits (0.4, 0.1, 0.1).
                    float lit = grid.Palette.IsGlow(i) ? 1f : SelfLit;
                    albedo[i] = new Color(c.r, c.g, c.b, 1f);
                    emission[i] = new Color(c.r * lit, c.g * lit, c.b * lit, 1f);
                }
                palette.SetPixels(albedo);
                // Uploads without mipmaps and drops the CPU copy, so these pixels cannot be read
                // or set again afterwards.
                palette.Apply(false, true);
                glow.SetPixels(emission);
                glow.Apply(false, true);

                mat = VoxelRig.MakeMaterial(palette, glow, Color.white, 1.5f);
                mat.name = name;

                // Starts from the extreme values so that the first occupied voxel that Extend sees
                // sets the bounds.
                int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
                int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
                grid.Extend(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                // Midpoint of the bounds in world units; x from 0 to 10 with a 0.04 voxel gives
                // 0.2. Translating by -centre puts the model's middle on its origin, so it spins
                // about its middle.
                Vector3 centre = new Vector3(minX + maxX, minY + maxY, minZ + maxZ) * (0.5f * voxel);

                var vertices = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                var triangles = new List<int>();
                VoxelRig.Greedy(grid, Matrix4x4.Translate(-centre), voxel, width, vertices, normals, uvs, triangles);

                mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                // Frees the CPU-side mesh data; scripts can no longer read or change this mesh
                // afterwards.
                mesh.UploadMeshData(true);
            }

            // Every call gets its own GameObject, even when the mesh and the material are shared.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>Each kind gets its own ping tone, volume and timing.</summary>
        static readonly SfxId[] PingSounds  = { SfxId.HeartPing, SfxId.MagnetPing, SfxId.CoinPing, SfxId.NukePing };
        /// <summary>
        /// PingSounds and PingVolumes are indexed by (int)PickupKind, so their order must match the
        /// enum's values.
        /// </summary>
        static readonly float[] PingVolumes = { 0.7f, 0.55f, 0.6f, 0.4f };
        /// <summary>
        /// One accumulator per kind, sized from the enum's member count.
        /// </summary>
        static readonly float[] pingPhase   = new float[System.Enum.GetValues(typeof(PickupKind)).Length];

        public static Pickup Spawn(PickupKind kind, Vector3 groundPoint)
        {
            GameObject go;
            switch (kind)
            {
                case PickupKind.Magnet:
                    go = Model(kind, World.Root);
                    break;

                case PickupKind.Gold:
                    go = new GameObject("Gold Rush");
                    go.transform.SetParent(World.Root, false);
                    var gold = Prims.Make(PrimitiveType.Cylinder, new Color(1f, 0.78f, 0.2f), go.transform, "Coin", false, true);
                    // Turning the cylinder 90 degrees on X stands the coin upright; the 0.07 Y
                    // scale makes it thin.
                    gold.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    gold.transform.localScale = new Vector3(1.1f, 0.07f, 1.1f);
                    // The scale is relative to the coin; 1.5 on the coin's thin axis makes the
                    // face thicker than the coin, so it shows on both sides.
                    Prims.Make(PrimitiveType.Cylinder, new Color(1f, 0.92f, 0.45f), gold.transform, "Face", false, true).transform.localScale = new Vector3(0.62f, 1.5f, 0.62f);
                    break;

                case PickupKind.Nuke:
                    // A yellow shell with black bands and fins, and a blinking red beacon on top.
                    go = new GameObject("Nuke");
                    go.transform.SetParent(World.Root, false);
                    Prims.Make(PrimitiveType.Capsule, NukeYellow, go.transform, "Shell", false, true)
                         .transform.localScale = new Vector3(0.55f, 0.42f, 0.55f);
                    var dark = new Color(0.07f, 0.07f, 0.07f);
                    foreach (float y in new[] { -0.1f, 0.1f })
                    {
                        var band = Prims.Make(PrimitiveType.Cylinder, dark, go.transform, "Band", false, false);
                        band.transform.localPosition = new Vector3(0f, y, 0f);
                        band.transform.localScale = new Vector3(0.575f, 0.035f, 0.575f);
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        var fin = Prims.Make(PrimitiveType.Cube, dark, go.transform, "Fin", false, false);
                        // Fins face 45, 135, 225 and 315 degrees. Rotating the offset by the same
                        // rotation puts each fin 0.26 out along its own facing and 0.3 below the
                        // centre.
                        fin.transform.localRotation = Quaternion.Euler(0f, i * 90f + 45f, 0f);
                        fin.transform.localPosition = fin.transform.localRotation * new Vector3(0f, -0.3f, 0.26f);
                        fin.transform.localScale = new Vector3(0.05f, 0.3f, 0.3f);
                    }
                    // Named "Beacon" because Spawn looks the sphere up by that name below.
                    var light = Prims.Make(PrimitiveType.Sphere, NukeRed, go.transform, "Beacon", false, true);
                    light.transform.localPosition = new Vector3(0f, 0.42f, 0f);
                    light.transform.localScale = Vector3.one * 0.16f;
                    break;

                default:
                    go = Model(PickupKind.Health, World.Root);
                    break;
            }

            // A fresh drop pings on its first frame in range.
            var pickup = go.AddComponent<Pickup>();
            pickup.Kind = kind;
            // Ping fires once the phase reaches 1, so setting it to 1 makes the nearest drop of
            // this kind ping on the next check; the timer is shared by the whole kind.
            pingPhase[(int)kind] = 1f;
            if (kind == PickupKind.Nuke)
                pickup.beacon = go.transform.Find("Beacon").GetComponent<Renderer>();

            // Gold and nuke drops rest 0.75 above the ground; hearts and magnets rest 0.65 above
            // it.
            pickup.baseY = groundPoint.y + (kind == PickupKind.Gold || kind == PickupKind.Nuke ? 0.55f : 0.45f) + 0.2f;
            go.transform.position = new Vector3(groundPoint.x, pickup.baseY, groundPoint.z);
            return pickup;
        }

        void Update()
        {
            // A zero delta, as when the game is paused, freezes spin, bob, effects and collection.
            if (Time.deltaTime <= 0f) return;
            var player = Player.Instance;
            if (player == null) return;

            transform.Rotate(0f, 90f * Time.deltaTime, 0f, Space.World);
            // Bobs up to 0.15 each way around baseY at 3 rad/s, which is about one cycle every 2.1
            // s.
            transform.position = new Vector3(transform.position.x, baseY + Mathf.Sin(Time.time * 3f) * 0.15f, transform.position.z);

            // A chance of deltaTime × 6 per frame gives about six sparks a second at any frame
            // rate.
            if (Kind == PickupKind.Gold && Random.value < Time.deltaTime * 6f)
                Fx.Burst(FxKind.Spark, transform.position + Random.insideUnitSphere * 0.5f,
                    new Color(1f, 0.85f, 0.3f), 1, 0.6f, 0.12f, 0.5f, 0.1f);

            if (Kind == PickupKind.Nuke)
            {
                // Blinks at 2.5 Hz, lit for the first half of each 0.4 s cycle.
                beacon.sharedMaterial = Time.time * 2.5f % 1f < 0.5f ? Prims.GlowMat(NukeRed) : Prims.Mat(NukeRedOff);
                if (Random.value < Time.deltaTime * 5f)
                    Fx.Burst(FxKind.Spark, transform.position + Random.insideUnitSphere * 0.5f,
                        NukeToxic, 1, 0.5f, 0.12f, 0.6f, 0.1f);   // the big blast's own green
            }

            if (Kind == PickupKind.Magnet && Random.value < Time.deltaTime * 4f)
                Fx.Burst(FxKind.Spark, transform.TransformPoint(new Vector3(Random.value < 0.5f ? -0.28f : 0.28f, 0.44f, 0f)),
                    MagnetBlue, 1, 0.7f, 0.1f, 0.4f, 0.1f);

            if (Kind == PickupKind.Health)
            {
                // beat runs from 0 to 1 every 1/0.9 ≈ 1.11 s. throb peaks at 1 at beat 0, then
                // peaks again at about 0.6 from beat 0.18, so the heart grows by up to about 7%.
                float beat = Time.time * 0.9f % 1f;
                var throb = Mathf.Exp(-beat * 14f) + (beat > 0.18f ? 0.6f * Mathf.Exp(-(beat - 0.18f) * 14f) : 0f);
                transform.localScale = Vector3.one * (1f + 0.07f * throb);
            }

            Ping(player);

            // A health heart does nothing for a full tank, so leave it for someone who needs it.
            if (Kind == PickupKind.Health && player.Health.Current >= player.Health.Max) return;

            Vector3 flat = player.Position - transform.position;
            // Height is checked apart from the flat distance: 2.56 is 1.6 squared, so collection
            // needs less than 1.6 across and less than 2 up or down.
            float gap = Mathf.Abs(flat.y);
            flat.y = 0f;
            if (flat.sqrMagnitude < 2.56f && gap < 2f) Collect(player);
        }

        /// <summary>
        /// Holds every enabled pickup through OnEnable and OnDisable; Ping scans it each frame for
        /// every drop.
        /// </summary>
        public static readonly List<Pickup> Active = new List<Pickup>();

        /// <summary>
        /// The soft pulse so a drop is findable across the arena. Only the nearest pickup of each
        /// kind pings, and it pings faster the closer the player is.
        /// </summary>
        void Ping(Player player)
        {
            if (!GameSettings.PickupPings) return;
            if (Kind == PickupKind.Health && player.Health.Current >= player.Health.Max) return;

            float distance = Vector3.Distance(transform.position, player.Position);
            if (distance > PingRange) return;

            // The comparison is strict, so two drops of one kind at exactly the same distance both
            // keep pinging.
            foreach (var pickup in Active)
                if (pickup != this && pickup != null && pickup.Kind == Kind
                    && Vector3.Distance(pickup.transform.position, player.Position) < distance) return;

            int i = (int)Kind;
            // The interval runs from 0.3 s at the player to 1.5 s at PingRange; at 15 units it is
            // 0.9 s, so each frame adds deltaTime / 0.9.
            pingPhase[i] += Time.deltaTime / Mathf.Lerp(0.3f, 1.5f, distance / PingRange);
            if (pingPhase[i] < 1f) return;
            pingPhase[i] = 0f;

            Sfx.PlayAt(PingSounds[i], transform.position, PingVolumes[i], 50f, 1f, 4f);
        }

        void Collect(Player player)
        {
            switch (Kind)
            {
                case PickupKind.Health:
                    // Heals 30% of maximum health, whatever the current amount.
                    player.Health.Heal(player.Health.Max * 0.3f);
                    break;
                case PickupKind.Magnet:
                    foreach (var gem in XpGem.Active) gem.Magnetize();
                    DamagePopups.Spawn(transform.position + Vector3.up, "MAGNET!", new Color(0.5f, 0.7f, 1f), 1.5f);
                    break;
                case PickupKind.Gold:
                    RunEconomy.Instance?.StartGoldRush();
                    ComicMoments.GoldRush();
                    Fx.Burst(FxKind.Spark, transform.position, new Color(1f, 0.85f, 0.3f), 24, 6f, 0.18f, 0.7f);
                    Sfx.Play(SfxId.Jackpot, 0.5f, 1.3f);
                    DamagePopups.Spawn(transform.position + Vector3.up, $"GOLD RUSH! x{RunEconomy.GoldRushMultiplier:0.#} CASH", new Color(1f, 0.82f, 0.3f), 1.6f);
                    break;
                case PickupKind.Nuke:
                    // For a nuke, baseY is ground + 0.75, so subtracting 0.75 recovers the spawn
                    // ground height without the bob.
                    NukeBlast.Detonate(new Vector3(transform.position.x, baseY - 0.75f, transform.position.z));
                    break;
            }
            // Runs for every kind; destroying the object disables it, which removes it from
            // Active.
            Destroy(gameObject);
        }
    }
}
