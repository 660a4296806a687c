using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Attack-only cosmetics: move markers, the ground circle, combat indicators.
    ///
    /// Hiding puts them on a layer the main camera stops drawing and mutes their lights. They are
    /// found as the growth of World.Root's children while a Begin scope is open, and through roots
    /// handed to Watch. Pickups and enemies are left alone.
    /// </summary>
    public static class AttackFx
    {
        /// <summary>
        /// The layer effects are moved to. The main camera drops it from its culling mask while
        /// effects are hidden.
        /// </summary>
        public const int Layer = 31;

        /// <summary>
        /// Written only by SetHidden. Tag reads it so a light tagged while hidden starts muted.
        /// </summary>
        public static bool Hidden { get; private set; }

        /// <summary>
        /// True inside a Begin scope that isn't paused.
        /// </summary>
        public static bool Active { get { return depth > 0 && paused == 0; } }

        /// <summary>
        /// Lights found by Tag. Destroyed ones are pruned lazily in SetHidden, never elsewhere.
        /// </summary>
        private static readonly List<Light> lights = new List<Light>();
        private static readonly List<Transform> watched = new List<Transform>();
        /// <summary>
        /// Parallel to watched, index for index. It holds the last hierarchyCount seen, and -1
        /// forces a first walk.
        /// </summary>
        private static readonly List<int> watchedCounts = new List<int>();

        /// <summary>
        /// Shared scratch stack for Tag. It is cleared on entry, so Tag must not be re-entered from
        /// inside its own loop.
        /// </summary>
        private static readonly Stack<Transform> walk = new Stack<Transform>();

        // How far into nested scopes we are, and how deep the pauses inside them go. Only the
        // outermost end collects; a pause collects when it starts and marks again when it ends.
        private static int depth;
        private static int paused;
        /// <summary>
        /// The root's child count at the last Mark or Collect. Children at or past this index are
        /// the current move's.
        /// </summary>
        private static int rootMark;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Statics survive a domain-less play restart, so stale depth, marks or a destroyed
            // driver would otherwise carry over.
            rootMark = paused = depth = 0;
            lights.Clear();
            watched.Clear();
            watchedCounts.Clear();
            walk.Clear();
            driver = null;
        }

        public static void SetHidden(bool hidden)
        {
            Hidden = hidden;
            EnsureDriver();
            // Walks backwards so RemoveAt on a destroyed light doesn't skip the next entry.
            for (int i = lights.Count - 1; i >= 0; i--)
            {
                if (lights[i] == null) { lights.RemoveAt(i); continue; }
                // A culling mask of 0 lights nothing and -1 lights every layer. Unhiding sets -1
                // and does not restore any earlier mask.
                lights[i].cullingMask = hidden ? 0 : -1;
            }
            ApplyCamera(Camera.main);
        }

        /// <summary>
        /// Things the main camera should see, as a mask — not by toggling `enabled`.
        /// </summary>
        private static void ApplyCamera(Camera cam)
        {
            if (cam == null) return;
            const int bit = 1 << Layer;
            cam.cullingMask = Hidden ? (cam.cullingMask & ~bit) : (cam.cullingMask | bit);
        }

        /// <summary>
        /// Brackets one spawn. The root's children added after the mark are tagged when the scope
        /// ends. Opening an outermost scope, or one inside a pause, takes a fresh mark.
        /// </summary>
        public static Scope Begin()
        {
            // The enclosing pause depth is saved so Dispose can restore it. Inside that pause,
            // spawns were not being collected, so a fresh mark is needed.
            int savedPause = paused;
            if (depth == 0 || paused > 0) Mark();
            depth++;
            // A nested Begin runs unpaused even inside a Pause, until it is disposed.
            paused = 0;
            return new Scope(true, savedPause);
        }

        public static Scope Pause()
        {
            // A pause outside any scope is inert. A prev of -1 makes its Dispose do nothing.
            if (depth == 0) return new Scope(false, -1);
            // Only the first of nested pauses collects. What spawned before the pause still
            // belongs to the scope.
            if (paused == 0) Collect();
            paused++;
            return new Scope(false, 0);
        }

        public readonly struct Scope : System.IDisposable
        {
            private readonly bool begin;
            private readonly int prev;
            public Scope(bool begin, int prev) { this.begin = begin; this.prev = prev; }

            public void Dispose()
            {
                if (begin)
                {
                    // Guards against double disposal, or a Scope disposed after ResetStatics,
                    // driving depth negative.
                    if (depth == 0) return;
                    if (paused == 0) Collect();
                    depth--;
                    // This restores the pause depth that was open when Begin ran. For example,
                    // Pause, then Begin, then dispose leaves paused at 1 again.
                    paused = depth > 0 ? prev : 0;
                }
                else if (prev >= 0 && paused > 0 && --paused == 0 && depth > 0)
                {
                    // The last pause just ended. Everything spawned during it is skipped by
                    // re-marking at the current count.
                    Mark();
                }
            }
        }

        /// <summary>
        /// Everything standing when this is called belongs to an earlier move and must not be read
        /// back as this one's.
        /// </summary>
        private static void Mark()
        {
            rootMark = World.Root != null ? World.Root.childCount : 0;
        }

        /// <summary>
        /// Tags the root's children added since the mark, then moves the mark to the current count.
        /// </summary>
        private static void Collect()
        {
            var root = World.Root;
            if (root == null) return;
            int count = root.childCount;
            // Min handles children destroyed since the mark. With mark 5 and a count of 3, nothing
            // is tagged, and the mark drops to 3.
            for (int i = Mathf.Min(rootMark, count); i < count; i++) Tag(root.GetChild(i).gameObject);
            rootMark = count;
        }

        /// <summary>
        /// Keeps a persistent root tagged. The driver checks its hierarchy count each frame and
        /// re-walks it only on change, so a static root costs one comparison.
        /// </summary>
        public static void Watch(Transform t)
        {
            // A duplicate Watch is ignored, so each root is walked by the driver once per change.
            if (t == null || watched.Contains(t)) return;
            EnsureDriver();
            watched.Add(t);
            // -1 never equals a real hierarchyCount, which is always at least 1, so the next
            // LateUpdate tags the root.
            watchedCounts.Add(-1);
        }

        /// <summary>
        /// Puts a spawned attack effect and all its children on the effect layer, and mutes its lights
        /// while effects are hidden. Public so spawners outside a scope can say which of their
        /// presentation is an effect.
        ///
        /// Pickups and enemies are never tagged.
        /// </summary>
        public static void Tag(GameObject go)
        {
            // The exemption is checked only on the object passed in. Descendants of a tagged
            // object are tagged whatever they carry.
            if (go == null || Exempt(go)) return;
            walk.Clear();
            walk.Push(go.transform);
            while (walk.Count > 0)
            {
                var t = walk.Pop();
                t.gameObject.layer = Layer;
                // Contains is linear in the light count. The check keeps a re-walk of a watched
                // root from adding the same light twice.
                if (t.TryGetComponent(out Light light) && !lights.Contains(light))
                {
                    lights.Add(light);
                    if (Hidden) light.cullingMask = 0;
                }
                for (int i = 0; i < t.childCount; i++) walk.Push(t.GetChild(i));
            }
        }

        /// <summary>
        /// What the root contains that isn't an attack effect.
        /// </summary>
        private static bool Exempt(GameObject go)
        {
            return go.TryGetComponent(out Pickup _)
                || go.TryGetComponent(out Enemy _)
                || go.TryGetComponent(out FoodPickup _)
                || go.TryGetComponent(out ScrapPickup _)
                || go.TryGetComponent(out GodRelicPickup _);
        }

        private static Driver driver;

        private static void EnsureDriver()
        {
            // Outside play mode no driver is made, since DontDestroyOnLoad and LateUpdate need a
            // running player.
            if (driver != null || !Application.isPlaying) return;
            var go = new GameObject("Attack Fx (persistent)") { hideFlags = HideFlags.HideInHierarchy };
            Object.DontDestroyOnLoad(go);
            driver = go.AddComponent<Driver>();
        }

        /// <summary>
        /// Re-tags watched roots when their hierarchy changes and keeps the main camera's mask in step.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            private void LateUpdate()
            {
                for (int i = watched.Count - 1; i >= 0; i--)
                {
                    var t = watched[i];
                    // Destroyed roots are removed from both lists together to keep the indices
                    // paired.
                    if (t == null) { watched.RemoveAt(i); watchedCounts.RemoveAt(i); continue; }
                    int count = t.hierarchyCount;
                    if (count != watchedCounts[i]) { watchedCounts[i] = count; Tag(t.gameObject); }
                }
                // Runs every frame, so a new or replaced main camera picks up the hidden state
                // without another SetHidden call.
                ApplyCamera(Camera.main);
            }
        }
    }
}
