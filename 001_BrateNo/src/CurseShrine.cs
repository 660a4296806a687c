/*
 * Scatters curse shrines over a stage's floor points and lets the player take one, which makes its
 * curse permanent. Scatter shuffles the curse kinds, picks well-spread points under a shrinking
 * spacing rule, and Create builds each shrine from a baked voxel model plus a light in the curse's
 * colour. Shrines add themselves to the static All list while enabled. Take turns a shrine spent,
 * calls Curses.Take, swaps in the dark model and plays effects. Models are baked once per kind and
 * spent state, then cached, and both static collections are cleared at subsystem registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A shrine that offers a curse; taking it makes the curse permanent. Never placed in co-op.
    /// </summary>
    public sealed class CurseShrine : MonoBehaviour
    {
        /// <summary>
        /// Holds every enabled shrine, because OnEnable adds to it and OnDisable removes from it,
        /// so disabled or destroyed shrines drop out.
        /// </summary>
        public static readonly List<CurseShrine> All = new List<CurseShrine>();

        // Touch range.
        public const float Reach = 3f;

        /// <summary>
        /// Count caps the shrines per stage, Gap is the starting minimum spacing between them, and
        /// StartClear is the radius kept free around the player start.
        /// </summary>
        private const int Count = 4;
        private const float Gap = 70f;
        private const float StartClear = 30f;

        /// <summary>Places up to <see cref="Count"/> shrines on floor points, clear of the start, the boss area and other taken spots.</summary>
        public static int Scatter(StageDirector dir, List<Vector3> floors, List<Vector3> taken, System.Random random)
        {
            // Returns 0 without placing anything when the director or floor list is null, or while
            // co-op is active.
            if (dir == null || floors == null || Coop.Active) return 0;

            var kinds = new List<CurseKind>();
            foreach (var curse in Curses.All) kinds.Add(curse.Kind);
            // A Fisher-Yates shuffle gives each stage a random order of kinds. Shrine n then gets
            // kinds[n % kinds.Count], so with fewer kinds than Count, kinds repeat.
            for (int i = kinds.Count - 1; i > 0; i--)
            {
                int k = random.Next(i + 1);
                (kinds[i], kinds[k]) = (kinds[k], kinds[i]);
            }

            Vector3 start = dir.playerStart;
            var placed = new List<Vector3>();
            // Each pass relaxes the spacing by 0.7: 70, 49, 34.3, 24.01. The next value, 16.8,
            // fails gap > 20, so there are at most four passes, and points placed in earlier
            // passes still count as neighbours.
            for (float gap = Gap; placed.Count < Count && gap > 20f; gap *= 0.7f)
                foreach (var g in floors)
                {
                    if (placed.Count >= Count) break;
                    // Compares squared distances, avoiding a square root, to skip points within 30
                    // units of the start or inside the boss area.
                    if ((g - start).sqrMagnitude < StartClear * StartClear || dir.IsBossArea(g)) continue;
                    bool near = false;
                    foreach (var p in placed) if ((p - g).sqrMagnitude < gap * gap) { near = true; break; }
                    if (near) continue;
                    // 36 is 6 squared, so a point within 6 units of any already taken spot is
                    // rejected.
                    foreach (var t in taken) if ((t - g).sqrMagnitude < 36f) { near = true; break; }
                    if (near || !EquipmentStation.ChestFits(g)) continue;

                    Create(dir, g, kinds[placed.Count % kinds.Count], (float)random.NextDouble() * 360f);
                    placed.Add(g);
                    // Adding to the caller's taken list keeps later placements by that caller off
                    // this shrine.
                    taken.Add(g);
                }
            return placed.Count;
        }

        private static void Create(StageDirector dir, Vector3 ground, CurseKind kind, float yaw)
        {
            var go = new GameObject("Curse shrine (" + kind + ")");
            // Parents without keeping world position, then sets the world position explicitly.
            go.transform.SetParent(dir.transform, false);
            go.transform.position = ground;
            var shrine = go.AddComponent<CurseShrine>();
            shrine.Kind = kind;
            shrine.Ground = ground;

            shrine.model = VoxelProps.Place(go.transform, Model(kind, false), ground, yaw, 1f, true);

            // A glow in the well, in the curse's own colour.
            shrine.glow = VoxelProps.AddLight(go.transform, Vector3.up * 2.2f, shrine.Curse.Color, 7f, 1.3f, 0.35f);

            // Hands the new shrine's transform to the director's LevelLights component, if it has
            // one.
            dir.GetComponent<LevelLights>()?.Collect(new[] { go.transform });
        }

        // ---- Instance -------------------------------------------------------

        public CurseKind Kind { get; private set; }
        public bool Spent { get; private set; }
        public Vector3 Ground { get; private set; }
        public Curses.Info Curse => Curses.Get(Kind);

        private Transform model;
        private Light glow;

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>Strike the bargain — the curse becomes permanent, the shrine goes dark.</summary>
        public void Take()
        {
            // The guard makes a second Take do nothing, so the curse is never taken twice from one
            // shrine.
            if (Spent) return;
            Spent = true;

            Curses.Take(Kind);

            // Reads the yaw before the old model is destroyed, so the spent model keeps the same
            // facing.
            float yaw = model != null ? model.eulerAngles.y : 0f;
            if (model != null) Destroy(model.gameObject);
            model = VoxelProps.Place(transform, Model(Kind, true), Ground, yaw, 1f, true);

            if (glow != null) glow.intensity *= 0.25f;

            var tint = Curse.Color;
            var burst = Ground + Vector3.up * 2.4f;
            Fx.Burst(FxKind.Spark, burst, tint, 60, 9f, 0.25f, 0.9f, 0.6f);
            Fx.Burst(FxKind.Puff, Ground + Vector3.up * 0.6f, new Color(0.12f, 0.05f, 0.1f), 20, 5f, 1.2f, 1.4f, 1f);
            Fx.Ring(Ground + Vector3.up * 0.2f, tint, 6f, 28, 0.5f);
            ThirdPersonCamera.Shake(0.4f);
            Sfx.PlayAt(SfxId.Roar, burst, 0.55f, 60f, 0.55f, 6f);
            Sfx.Play(SfxId.BuildSting, 0.5f, 0.7f, 0f);

            // Heat is read after Curses.Take, so the banner and log show the value including this
            // curse.
            int heat = Curses.Heat;
            StageDirector.Current?.ShowBanner(Curse.Name.ToUpperInvariant(),
                $"{Curse.Bane}  ·  {Curse.Boon}  ·  HEAT {heat}");
            Debug.Log($"[Curses] took {Kind}; heat {heat}");
        }

        private float nextWisp;

        void Update()
        {
            if (Spent) return;
            var player = Player.Instance;
            // Throttles wisps to one check every 0.25 to 0.6 seconds. The timer advances even when
            // the player is beyond 40 units, so the distance test runs at that same rate.
            if (player == null || Time.time < nextWisp) return;
            nextWisp = Time.time + UnityEngine.Random.Range(0.25f, 0.6f);
            if ((player.Position - Ground).sqrMagnitude > 40f * 40f) return;
            Fx.Burst(FxKind.Spark, Ground + Vector3.up * 2.5f, Curse.Color, 2, 1.1f, 0.1f, 1.1f, 0.35f);
        }

        // ---- Model ----------------------------------------------------------
        // A stone well on a mound, a bone skull on top, a candle at each quarter.

        private static readonly Color Stone = PropKit.Hex(0x4A4642);
        private static readonly Color StoneDark = PropKit.Hex(0x2F2C2A);
        private static readonly Color Bone = PropKit.Hex(0xCFC4A3);
        private static readonly Color BoneDark = PropKit.Hex(0x9C9073);
        private static readonly Color Socket = PropKit.Hex(0x18120E);
        private static readonly Color Wax = PropKit.Hex(0xD8CDB0);
        private static readonly Color Candle = PropKit.Glow(PropKit.Hex(0xFFB347));
        private static readonly Color Dead = PropKit.Hex(0x231A1C);

        private static readonly Dictionary<string, PropModel> models = new Dictionary<string, PropModel>();

        private static PropModel Model(CurseKind kind, bool spent)
        {
            // The key joins the kind's integer value with an "x" suffix when spent, giving each
            // kind two cached models.
            var name = "CurseShrine" + (int)kind + (spent ? "x" : "");
            // A null cached entry is treated as a miss and baked again.
            if (models.TryGetValue(name, out var cached) && cached != null) return cached;

            var grid = new PropGrid();
            // Jitter is seeded from the key, so its variation depends on the key rather than on
            // the call.
            var jit = new System.Random(name.GetHashCode());
            // In the spent model, the glowing parts become the dark Dead and Socket colours.
            var glow = spent ? Dead : PropKit.Glow(Curses.Get(kind).Color);
            var glowCold = spent ? Socket : PropKit.Glow(Color.Lerp(Curses.Get(kind).Color, Color.white, 0.35f));

            // The mound.
            PropKit.Cyl(grid, 0, 0, 9.5f, 0, 1, StoneDark);
            PropKit.Cyl(grid, 0, 0, 7.5f, 2, 3, Stone);

            // The well wall, with glowing rune chips front and back.
            for (int y = 4; y <= 22; y++)
            {
                // The wall is radius 3 below height 12 and narrows to radius 2 above it.
                int r = y < 12 ? 3 : 2;
                PropKit.BoxVar(grid, -r, y, -r, r, y, r, Stone, jit);
            }
            for (int y = 6; y <= 20; y += 2)
            {
                int r = y < 12 ? 3 : 2;
                // Rune chips sit one voxel outside the wall, at z = -r-1 on one side and r+1 on
                // the other.
                grid.Set(0, y, -r - 1, glow);
                grid.Set(jit.Next(2) == 0 ? -1 : 1, y + 1, -r - 1, glow);
                grid.Set(0, y, r + 1, glow);
            }

            // The skull on top, a bone neck below, glowing eyes and dark sockets.
            PropKit.Blob(grid, 0, 26, 0, 3.6f, 3.2f, 3.4f, Bone, jit);
            grid.Box(-1, 22, -2, 1, 23, 1, BoneDark);
            grid.Set(-1, 26, -4, glowCold);
            grid.Set(1, 26, -4, glowCold);
            grid.Set(-2, 26, -3, Socket);
            grid.Set(2, 26, -3, Socket);
            grid.Set(0, 24, -4, Socket);

            // Four candles between the cardinals, each with a flame.
            for (int i = 0; i < 4; i++)
            {
                // Angles fall at 45, 135, 225 and 315 degrees. At radius 6.5, cos 45 times 6.5 is
                // about 4.6, which rounds to 5, so the candles stand at (±5, ±5).
                float a = (i + 0.5f) * Mathf.PI * 0.5f;
                int cx = Mathf.RoundToInt(Mathf.Cos(a) * 6.5f);
                int cz = Mathf.RoundToInt(Mathf.Sin(a) * 6.5f);
                // h is 4 to 6. Wax fills heights 4 to 3+h and the flame sits just above, at 4+h.
                int h = 4 + jit.Next(3);
                grid.Box(cx, 4, cz, cx, 3 + h, cz, Wax);
                grid.Set(cx, 4 + h, cz, spent ? Socket : Candle);
            }

            // Scattered dirt around the base.
            PropKit.Speckle(grid, -9, 0, -9, 9, 3, 9, PropKit.Hex(0x3E4A2E), 0.12f, jit);

            var model = PropModel.Bake(name, grid, 0.09f, new BoundsInt(-4, 0, -4, 8, 30, 8));
            // Stores the baked model under its key so later requests reuse it.
            models[name] = model;
            return model;
        }

        /// <summary>
        /// SubsystemRegistration runs when play starts, so the model cache and All begin each
        /// session empty, with nothing kept from an earlier run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetModels() { models.Clear(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { All.Clear(); }
    }
}
