/*
 * Draws a ring of water around a centre point, sized by Radius and spun by Turn, laid on the
 * ground below that centre. LateUpdate smooths the ground height first, then updates the tall wall
 * mesh, then emits particles while time is running. Whip starts a one-shot spray that sweeps the
 * ring. The tiers add foam, constant surf and, at tier 5, the wall and rainbow mist.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    public sealed class SqueegeeTide : MonoBehaviour
    {
        public int Tier;
        public float Radius = 3f;
        public float Turn = 1f;
        public Vector3 Centre;
        private const float WhipTime = 0.45f, WallHeight = 0.6f;
        private Transform wall;
        private Material wallMat;
        private float wallShown, surfDebt, mistDebt;
        /// <summary>
        /// A negative value means no whip is running; 0 to 1 is the whip's progress.
        /// </summary>
        private float whipT = -1f;
        private float whipFrom;
        private float groundY;
        private float spin;
        /// <summary>
        /// Only marks that a ground height exists, so the first frame snaps to the ground instead
        /// of easing up from zero.
        /// </summary>
        private bool grounded;
        public static SqueegeeTide Make(Transform owner)
        {
            var go = new GameObject("Squeegee Tide") { layer = 31 };
            // Parenting with worldPositionStays false keeps the new object at its local origin
            // under the owner.
            go.transform.SetParent(owner, false);
            return go.AddComponent<SqueegeeTide>();
        }

        public void Whip(float yaw) { whipFrom = yaw; whipT = 0f; }

        private void OnDestroy()
        {
            // The wall material is created with new Material for each instance, so it has to be
            // destroyed here or it would outlive the component.
            if (wallMat != null) Destroy(wallMat);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Falls back to 0.95 below Centre when no ground is found.
            float want = World.TryGround(Centre, Centre.y + 0.5f, out float gy) ? gy : Centre.y - 0.95f;
            // Exponential smoothing at rate 12 is independent of frame rate. At 60 fps each frame
            // closes about 18% of the gap.
            groundY = grounded ? Mathf.Lerp(groundY, want, 1f - Mathf.Exp(-12f * dt)) : want;
            grounded = true;
            Vector3 floor = new Vector3(Centre.x, groundY, Centre.z);
            // The wall runs even when dt is zero, so it keeps tracking position and fading while
            // paused, though its spin and fade stop.
            Wall(floor, dt);
            if (dt <= 0f) return;
            using (AttackFx.Begin())
            {
                if (whipT >= 0f && Tier > 0) WhipStep(floor, dt);
                if (Tier >= 4) Surf(floor, dt);
            }
        }

        private Vector3 OnRing(Vector3 floor, float yaw, float lift)
            => floor + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * Radius + Vector3.up * lift;

        private void WhipStep(Vector3 floor, float dt)
        {
            float d0 = whipT;
            // A whip lasts WhipTime seconds, 0.45.
            whipT += dt / WhipTime;
            int tier = Tier;
            // Samples every 0.04 of progress covered this frame, capped at the end. At 60 fps that
            // is about one burst per frame, and the angle sweeps Turn full turns over the whole
            // whip.
            for (float at = d0; at < Mathf.Min(1f, whipT); at += 0.04f)
            {
                Vector3 p = OnRing(floor, whipFrom + Turn * 360f * at, 0.2f);
                Fx.Burst(FxKind.Debris, p, JanitorLooks.Spray, 1 + tier / 2, 2.5f, 0.055f, 0.4f, 0.15f);
                if (tier >= 2) Fx.Burst(FxKind.Puff, p, JanitorLooks.Foam, 1, WallHeight, 0.22f + 0.04f * tier, 0.35f, 0.1f);
            }
            if (whipT >= 1f) whipT = -1f;
        }

        private void Surf(Vector3 floor, float dt)
        {
            // Accumulates fractional bursts at 25 per second, or 40 at tier 5. The cap of 4 limits
            // a long frame to four bursts. At tier 4, a 0.1 s frame adds 2.5: two bursts are
            // emitted and 0.5 carries over.
            surfDebt = Mathf.Min(surfDebt + dt * (Tier >= 5 ? 40f : 25f), 4f);
            while (surfDebt >= 1f)
            {
                surfDebt -= 1f;
                Vector3 p = OnRing(floor, Random.Range(0f, 360f), 0.12f);
                // WallHeight also serves as the odds here: about 60% of surf bursts are foam puffs
                // and the rest are spray.
                if (Random.value < WallHeight)
                    Fx.Burst(FxKind.Puff, p, JanitorLooks.Foam, 1, WallHeight, 0.28f, WhipTime, 0.15f);
                else Fx.Burst(FxKind.Debris, p, JanitorLooks.Spray, 1, 2f, 0.05f, 0.4f, 0.1f);
            }
            if (Tier < 5) return;
            // Rainbow mist at 10 per second, capped at 2 per frame, emitted at 80% of wall height.
            mistDebt = Mathf.Min(mistDebt + dt * 10f, 2f);
            while (mistDebt >= 1f)
            {
                mistDebt -= 1f;
                Vector3 p = OnRing(floor, Random.Range(0f, 360f), 0.8f * WallHeight);
                Fx.Burst(FxKind.Puff, p, JanitorLooks.Rainbow[Random.Range(0, JanitorLooks.Rainbow.Length)], 1, 0.3f, 0.5f, 1f, 0.2f);
            }
        }

        private void Wall(Vector3 floor, float dt)
        {
            // Fades in or out at 1.5 per second, so the wall takes about 0.67 s to appear fully
            // once Tier reaches 5.
            wallShown = Mathf.MoveTowards(wallShown, Tier >= 5 ? 1f : 0f, dt * 1.5f);
            if (wallShown <= 0.01f)
            {
                if (wall != null && wall.gameObject.activeSelf) wall.gameObject.SetActive(false);
                return;
            }
            // Built lazily, only the first time the wall becomes visible, and then reused.
            if (wall == null)
            {
                var go = new GameObject("Tidal Wall") { layer = 31 };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = AuraShapes.Wall;
                var mr = go.AddComponent<MeshRenderer>();
                var shader = Shader.Find("Sprites/Default");
                wallMat = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
                wallMat.name = "Tidal Wall";
                wallMat.mainTexture = AuraShapes.Streaks;
                // Queue 3000 places the wall with transparent geometry.
                wallMat.renderQueue = 3000;
                mr.sharedMaterial = wallMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                wall = go.transform;
            }
            if (!wall.gameObject.activeSelf) wall.gameObject.SetActive(true);
            spin += dt * 90f * Turn;
            // Bobs the wall height by ±10%.
            float rise = 1f + 0.1f * Mathf.Sin(Time.time * 4f);
            wall.SetPositionAndRotation(floor, Quaternion.Euler(0f, spin, 0f));
            wall.localScale = new Vector3(Radius, WallHeight * wallShown * rise, Radius);
            wallMat.color = new Color(0.55f, 0.84f, 1f, 0.38f * wallShown);
        }
    }
}
