using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A zebra-crossing lane painted into the road for a few seconds: pedestrians walk along it, and anything
    /// standing in it is halted while it lasts.
    /// </summary>
    public class Crosswalk : MonoBehaviour
    {
        public static readonly List<Crosswalk> Active = new List<Crosswalk>();

        private CrossingGuardKit kit;
        private Vector3 dir;
        private float length, width, life, tick;
        private readonly GroundLane lane = new GroundLane();

        /// <summary>
        /// Statics survive a play-mode start when domain reload is off; clearing here stops old
        /// crosswalks from lingering in Active.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Active.Clear(); }

        private void OnEnable() { Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }

        public Vector3 StartPoint => transform.position;
        public Vector3 EndPoint => transform.position + dir * length;
        public float Width => width;

        public bool Covers(Vector3 p, float extra = 0f)
        {
            var local = transform.InverseTransformPoint(p);
            // Allows 0.5 past each end along the lane; extra widens only the sides.
            return local.z >= -0.5f && local.z <= length + 0.5f && Mathf.Abs(local.x) <= width * 0.5f + extra;
        }

        public static void Paint(CrossingGuardKit kit, Vector3 start, Vector3 dir, float length, float width, float life = 3.2f)
        {
            var go = new GameObject("Crosswalk");
            go.transform.SetParent(World.Root, false);
            // Lifted 0.04 above the ground to avoid z-fighting; GroundPoint takes this back off.
            go.transform.SetPositionAndRotation(start + Vector3.up * 0.04f, Quaternion.LookRotation(dir));
            var walk = go.AddComponent<Crosswalk>();
            walk.kit = kit;
            walk.dir = dir;
            walk.length = length;
            walk.width = width;
            walk.life = life;

            // Surveyed once, here, so the stripes lie on the slope they cross.
            float half = width * 0.5f;
            walk.lane.Survey(start, start.y, start + dir * length, half);
            // About one stripe column per 0.6 units of width, between 1 and 10: a width of 2 gives
            // 4 columns of 0.5.
            int lanes = Mathf.Clamp(Mathf.CeilToInt(width / 0.6f), 1, 10);
            float laneWidth = width / lanes;
            float span = 1f / lanes;
            for (float along = 0.4f; along < length; along += 0.8f)
                for (int lane = 0; lane < lanes; lane++)
                {
                    // Across runs from -1 to 1 over the lane's half-width; with 4 columns the
                    // centres fall at -0.75, -0.25, 0.25 and 0.75.
                    float across = -1f + (2f * lane + 1f) * span;
                    float y = walk.lane.At(along, across) - start.y;
                    // Pitch taken from the surveyed lane rather than a fresh ray cast.
                    const float Step = 0.42f;
                    float pitch = Mathf.Atan2(walk.lane.At(along + Step * 0.5f, across) - walk.lane.At(along - Step * 0.5f, across), Step) * Mathf.Rad2Deg;
                    // Each stripe tilted to the ground it stands on, pitch along the lane and roll across it,
                    // both clamped to 50 degrees.
                    float roll = Mathf.Atan2(walk.lane.At(along, across + span) - walk.lane.At(along, across - span), laneWidth) * Mathf.Rad2Deg;
                    // Pitch is negated because positive Euler x tips the stripe's front down.
                    var tilt = new Vector3(-Mathf.Clamp(pitch, -50f, 50f), 0f, Mathf.Clamp(roll, -50f, 50f));
                    ModelKit.Part(go.transform, PrimitiveType.Cube, new Color(0.95f, 0.95f, 0.92f),
                        new Vector3(across * half, y, along), new Vector3(laneWidth + 0.02f, 0.02f, 0.42f), tilt, flat: true, "Stripe");
                }
        }
        /// <summary>A point on the stripes' own ground at (<paramref name="t"/>, <paramref name="w"/>) of the way
        /// down and across — what a pedestrian treads, so it stays in the groove on this road.</summary>
        public Vector3 GroundPoint(float t, float w = 0f)
        {
            var wide = Vector3.Cross(Vector3.up, dir) * (w * width * 0.5f);
            var p = transform.position - Vector3.up * 0.04f + dir * (t * length) + wide;
            p.y = lane.At(t * length, w);
            return p;
        }


        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            // The crosswalk is removed once its kit is gone, because halting goes through the kit.
            if (kit == null) { Destroy(gameObject); return; }
            life -= dt;
            if (life <= 0f) { Destroy(gameObject); return; }
            // Over the last 0.4s the crosswalk narrows across its width to nothing.
            if (life < 0.4f) transform.localScale = new Vector3(life / 0.4f, 1f, 1f);
            tick -= dt;
            if (tick > 0f) return;
            // Halts are refreshed every 0.2s with a 0.6s hold, so an enemy in the lane never comes
            // free between ticks.
            tick = 0.2f;
            // The search circle centred mid-lane reaches both ends; the local-space test below
            // trims it back to the rectangle.
            AreaHits.ForEach(transform.position + dir * length * 0.5f, length * 0.5f + width * 0.5f, e =>
            {
                var local = transform.InverseTransformPoint(e.Position);
                if (local.z < -0.5f || local.z > length + 0.5f || Mathf.Abs(local.x) > width * 0.5f + e.Radius) return;
                kit.Halt(e, 0.6f);
            });
        }
    }
}
