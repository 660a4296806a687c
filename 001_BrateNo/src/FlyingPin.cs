/*
 * Throws short-lived pins from a pool that is created on first use, and skips a throw while
 * MaxFlying pins are enabled. The counter rises and falls through OnEnable and OnDisable. Launch
 * resets each reused pin's material, velocity, spin, pose and scale. Update then applies gravity,
 * faces the pin along its velocity with a growing roll, shrinks it in its last 0.12 seconds and
 * returns it to the pool.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The pins a clown throws, pooled for the run. Each flies on a short life, arcs under gravity,
    /// spins and shrinks away at the end. Capped: once the cap is reached, further throws are skipped.
    /// </summary>
    public sealed class FlyingPin : MonoBehaviour
    {
        public const int MaxFlying = 40;
        const float Life = 0.45f;
        const float Gravity = 14f;

        static ComponentPool<FlyingPin> pool;
        static int flying;

        Renderer head;
        Vector3 velocity;
        float life;
        float spin;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { pool = null; flying = 0; }

        public static void Launch(Vector3 at, Vector3 dir, Color pearl)
        {
            if (flying >= MaxFlying) return;
            pool ??= new ComponentPool<FlyingPin>(Create);
            var pin = pool.Get();
            pin.head.sharedMaterial = Prims.Mat(pearl);
            // Tossed forward with a little lift.
            pin.velocity = dir * UnityEngine.Random.Range(7f, 10f) + Vector3.up * 1.5f;
            pin.life = Life;
            pin.spin = UnityEngine.Random.Range(-720f, 720f);
            pin.transform.SetPositionAndRotation(at, Quaternion.LookRotation(-dir));
            // Reused pins were shrunk toward zero at the end of their last flight.
            pin.transform.localScale = Vector3.one;
        }

        static FlyingPin Create()
        {
            var go = new GameObject("Flying Pin");
            go.transform.SetParent(World.Root, false);
            var pin = go.AddComponent<FlyingPin>();
            ClownBalloon.BuildPin(go.transform, Color.white, out pin.head);
            AttackFx.Tag(go);
            // Adding the component to an active object raises the counter, and deactivating brings
            // it back, so only pins in flight count.
            go.SetActive(false);
            return pin;
        }

        void OnEnable() => flying++;
        void OnDisable() => flying--;

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            life -= dt;
            if (life <= 0f)
            {
                pool.Release(this);
                return;
            }
            velocity.y -= Gravity * dt;
            var t = transform;
            t.position += velocity * dt;
            // A near-zero velocity has no usable direction to look along.
            if (velocity.sqrMagnitude > 0.01f)
                t.rotation = Quaternion.LookRotation(-velocity) * Quaternion.Euler(0f, 0f, spin * (Life - life));
            if (life < 0.12f)
                t.localScale = Vector3.one * (life / 0.12f);
        }
    }
}
