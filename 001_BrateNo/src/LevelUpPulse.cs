using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    // The beat that answers a level-up: shove the enemies around the player away.
    //
    // Called directly when a choice is confirmed. The centre pushes HARDER than the edge, so the
    // whole shove stays inside the radius.
    public static class LevelUpPulse
    {
        public const float Radius = 7f;
        const float CentreForce = 34f, EdgeForce = 10f;
        static readonly Color Gold = new Color(1f, 0.85f, 0.35f);
        /// <summary>
        /// Starts far enough in the past that the first level-up always plays.
        /// </summary>
        static float last = -10f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => last = -10f;

        public static void Play(Player player)
        {
            if (player == null) return;

            // Several level-ups within half a second play the beat only once.
            float now = Time.unscaledTime;
            if (now - last < 0.5f) return;
            last = now;

            Sfx.Play(SfxId.LevelUp, 0.85f);
            ThirdPersonCamera.Shake(0.18f);

            Vector3 c = player.Position;
            var foot = c + Vector3.down * 0.9f;
            LevelUpRing.Spawn(foot + Vector3.up * 0.15f, Radius, Gold);
            Fx.Ring(foot + Vector3.up * 0.1f, Gold, 3.5f, 36, 0.45f);
            Fx.Burst(FxKind.Spark, c, Gold, 26, 7f, 0.16f, 0.55f, 0.4f);

            var hits = AreaHits.Rent();
            // A level-up isn't a hit on anything: shoving is fine, marking them is not. Sleeping,
            // dormant and puppet enemies are left alone.
            EnemyRegistry.Query(c, Radius, hits, skipSleeping: true);
            foreach (var e in hits)
            {
                if (e.Dormant || e.IsPuppet) continue;
                // Flattened so the shove is purely horizontal whatever the height difference.
                var dir = e.Position - c;
                dir.y = 0f;
                float d = dir.magnitude;
                // An enemy standing on the player's centre gets a random horizontal direction
                // instead of a zero or unstable normalisation.
                var push = d > 0.01f ? dir / d
                    : Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
                // Force falls linearly with distance: 34 at the centre, 22 at 3.5 m, 10 at the 7 m
                // edge.
                e.Push(push * Mathf.Lerp(CentreForce, EdgeForce, d / Radius));
            }
            // The rented list must go back to the pool after use.
            AreaHits.Return(hits);
        }
    }

    // One flat ring line that grows out from the player and dies.
    internal sealed class LevelUpRing : MonoBehaviour
    {
        const int Points = 48;
        const float Life = 0.45f;
        const float Lift = 0.15f;
        LineRenderer line;
        readonly GroundRing ground = new GroundRing();
        Vector3 centre;
        float radius, age;

        public static void Spawn(Vector3 at, float radius, Color color)
        {
            var go = new GameObject("Level-up ring");
            if (World.Root != null) go.transform.SetParent(World.Root, true);
            var ring = go.AddComponent<LevelUpRing>();
            ring.centre = at;
            ring.radius = radius;

            // Surveyed once over the radius it is about to reach.
            ring.ground.Survey(at, radius, Points, 3f);

            ring.line = go.AddComponent<LineRenderer>();
            ring.line.useWorldSpace = true;
            ring.line.loop = true;
            ring.line.positionCount = Points;
            ring.line.sharedMaterial = Prims.GlowMat(color);
            ring.line.shadowCastingMode = ShadowCastingMode.Off;
            ring.line.receiveShadows = false;
            ring.Draw(0f);
        }

        private void Update()
        {
            // Unscaled so the ring still grows and dies while time is paused or slowed.
            age += Time.unscaledDeltaTime;
            if (age >= Life) { Destroy(gameObject); return; }
            Draw(age / Life);
        }

        private void Draw(float k)
        {
            // Ease-out cubic: the ring covers 87.5% of its growth by half its life.
            float eased = 1f - (1f - k) * (1f - k) * (1f - k);
            float r = Mathf.Lerp(0.6f, radius, eased);
            // The lift is added only where ground was found, so without ground the line sits at
            // the heights Height returns.
            float lift = ground.Found ? Lift : 0f;
            for (int i = 0; i < Points; i++)
            {
                float a = i * Mathf.PI * 2f / Points;
                line.SetPosition(i, new Vector3(centre.x + Mathf.Cos(a) * r, ground.Height(i, r) + lift,
                    centre.z + Mathf.Sin(a) * r));
            }
            // The line thins from 0.9 to 0.05 as it grows.
            line.widthMultiplier = Mathf.Lerp(0.9f, 0.05f, k);
        }
    }
}
