/*
 * Draws a timed warning marker with two LineRenderers, a ring that follows the ground and an
 * upward beam, reusing instances from a static pool. Show takes an instance, stores position,
 * duration, start radius and colour, surveys ground heights around the point, then draws at once
 * so it is visible the same frame. Update counts the life down and redraws each frame until the
 * mark goes back to the pool. A single static buffer of ring points serves every instance.
 */
using UnityEngine;

namespace BrateNo
{
    /// A telegraphed warning: a shrinking ground circle with a rising beam. Pooled; nothing exists until
    /// Show() is called, so attacks that never warn pay nothing.
    public sealed class OmenMark : MonoBehaviour
    {
        private const int Points = 28;
        private static ComponentPool<OmenMark> pool;
        /// <summary>
        /// Shared by all marks, since each Draw fills it and passes it to SetPositions before any
        /// other Draw runs.
        /// </summary>
        private static readonly Vector3[] ring = new Vector3[Points];
        private readonly GroundRing floor = new GroundRing();
        private LineRenderer circle;
        private LineRenderer beam;
        private Vector3 at;
        private float life, length, radius;
        private Color color;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => pool = null;

        public static void Show(Vector3 ground, float seconds, Color c, float startRadius = 1.4f)
        {
            // Warnings of 0.02 s or less draw nothing and take no pooled object.
            if (seconds <= 0.02f) return;
            if (pool == null) pool = new ComponentPool<OmenMark>(Create);
            OmenMark m;
            using (AttackFx.Begin()) m = pool.Get();
            m.at = ground + Vector3.up * 0.08f;
            // life counts down while length keeps the total, which Draw uses to compute progress.
            m.life = m.length = seconds;
            m.radius = startRadius;
            // The survey is 6% wider than the start radius, matching the ring's largest swell of
            // 1.06.
            m.floor.Survey(ground, startRadius * 1.06f, Points);
            m.color = c;
            m.Draw();
        }

        private static OmenMark Create()
        {
            var go = new GameObject("Omen");
            go.transform.SetParent(World.Root, false);
            var m = go.AddComponent<OmenMark>();
            m.circle = Line(go.transform, "Ring", Points, true);
            m.beam = Line(go.transform, "Beam", 2, false);
            go.SetActive(false);
            return m;
        }

        private static LineRenderer Line(Transform parent, string name, int points, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // World space, because Draw writes absolute positions.
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = points;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.sharedMaterial = Prims.UnlitMat(Color.white);
            return lr;
        }

        private void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0f)
            {
                // If the pool has been reset, the mark is just deactivated.
                if (pool != null) pool.Release(this);
                else gameObject.SetActive(false);
                return;
            }
            Draw();
        }

        // The ring breathes while it shrinks, the beam grows upward and both grow more opaque as detonation nears.
        // One shared read of progress keeps the curves locked together.
        private void Draw()
        {
            // Runs from 0 at Show to 1 at expiry; with 0.5 s left of 1 s it is 0.5.
            float progress = 1f - life / length;
            // Quadratic easing: with radius 1.4, progress 0.5 gives 1.4 - 1.15 × 0.25 ≈ 1.11.
            float shrink = Mathf.Lerp(radius, 0.25f, progress * progress); // hold wide, collapse at the end
            // Rotates the ring at 90° per second.
            float phase = Time.time * 90f * Mathf.Deg2Rad;
            for (int i = 0; i < Points; i++)
            {
                // Breathing radius over a spinning angle: the loop stays seamless while the shape crawls.
                float swell = 1f + 0.06f * Mathf.Sin(i * 2.7f + Time.time * 23f);
                float angle = phase + i * Mathf.PI * 2f / Points;
                float x = at.x + Mathf.Cos(angle) * shrink * swell;
                float z = at.z + Mathf.Sin(angle) * shrink * swell;
                // Lifts or lowers each point by its sampled ground height relative to the surveyed
                // Ground level, so the ring hugs slopes around the centre.
                ring[i] = new Vector3(x, at.y + floor.At(x, z) - floor.Ground, z);
            }
            circle.SetPositions(ring);
            circle.widthMultiplier = 0.05f + 0.06f * progress;

            beam.SetPosition(0, at);
            // The beam climbs from 0.6 to 3.6 units above the mark.
            beam.SetPosition(1, at + Vector3.up * (0.6f + 3f * progress));
            beam.widthMultiplier = 0.02f + 0.05f * progress;

            Color c = color;
            c.a = 0.35f + 0.6f * progress; // dim→hot
            circle.startColor = circle.endColor = beam.startColor = c;
            // The beam fades to fully transparent at its top.
            beam.endColor = new Color(c.r, c.g, c.b, 0f);
        }
    }
}
