using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Finite ground shared by player gameplay, bot play, and camera framing.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// Square arena by default; SetSquareBounds keeps MinZ and MaxZ mirrored at minus and plus
        /// the half size.
        /// </summary>
        public static float HalfSize = 100f;
        public static float MinZ = -100f;
        public static float MaxZ = 100f;
        public static Transform Root;
        public static void SetSquareBounds(float halfSize)
        { HalfSize = halfSize; MinZ = -halfSize; MaxZ = halfSize; }

        /// <summary>
        /// Margin shrinks every edge inward, so with HalfSize 100 and margin 2 a point is inside
        /// only for x and z within -98..98.
        /// </summary>
        public static bool InBounds(Vector3 p, float margin = 2f)
            => Mathf.Abs(p.x) <= HalfSize - margin && p.z >= MinZ + margin && p.z <= MaxZ - margin;

        /// <summary>Ground surface under the point, cast from above it.
        /// 0 when nothing found.</summary>
        public static float GroundY(Vector3 p, float castHeight = 50f, float maxDistance = 100f)
        {
            // Casts from castHeight above the point so ground slightly above it is still found;
            // the Ignore Raycast layer and triggers are skipped.
            if (Physics.Raycast(new Vector3(p.x, p.y + castHeight, p.z), Vector3.down,
                out var hit, maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return 0f;
        }

        /// <summary>Ground near a reference height; false when nothing found.</summary>
        public static bool TryGround(Vector3 p, float referenceY, out float groundY)
        {
            // Searches only from 3 above the reference height down to 9 below it, so floors far
            // above or below that height are not hit.
            if (Physics.Raycast(new Vector3(p.x, referenceY + 3f, p.z), Vector3.down,
                out var hit, 12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            { groundY = hit.point.y; return true; }
            groundY = 0f; return false;
        }

        /// <summary>Lowers a placement onto the surface below, never raises it.
        /// Left unchanged when nothing is found within the drop distance.</summary>
        public static Vector3 Standing(Vector3 p, float maxDrop = 60f)
        {
            if (Physics.Raycast(p, Vector3.down, out var hit, maxDrop, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore))
                p.y = Mathf.Min(p.y, hit.point.y + 1f);
            return p;
        }

        public static Vector3 ClampToArena(Vector3 p, float margin = 2f)
        {
            // Same inset rule as InBounds, so a clamped point with the same margin always passes
            // InBounds.
            float half = HalfSize - margin;
            p.x = Mathf.Clamp(p.x, -half, half);
            p.z = Mathf.Clamp(p.z, MinZ + margin, MaxZ - margin);
            return p;
        }
    }
}
