/*
 * Spawns and runs a short-lived ghost car that drives straight along one direction, follows the
 * ground height and damages each enemy it touches once. Drive creates the object, snaps its start
 * to the ground, and calls Build for the body and the GhostCarRig. Update then moves, tilts and
 * scales the car and checks for hits each frame until its 1.1 seconds run out. Each hit goes
 * through EquipmentCombat.Deal, bumps the rig and raises the static CarHit event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A ghost car that squeals in along a lane and runs anything standing there down. It burns out after a
    /// little over a second and has no steering.
    /// </summary>
    public class GhostCar : MonoBehaviour
    {
        /// <summary>
        /// Raised once per enemy per car, after the damage is dealt, with the car, the enemy and
        /// the rolled damage.
        /// </summary>
        public static event Action<GhostCar, Enemy, float> CarHit;

        /// <summary>
        /// Life is the whole run in seconds, and Launch is the seconds spent speeding up from 5 to
        /// Cruise units per second.
        /// </summary>
        private const float Life = 1.1f, Launch = 0.2f, Cruise = 28f;
        private static readonly Color Ghost = new Color(1f, 0.65f, 0.25f);
        private Vector3 dir;
        private float life, damage, fallSpeed, tilt, puffTimer;
        private PlayerStats stats;
        private GhostCarRig rig;

        public Vector3 Direction => dir;
        /// <summary>
        /// Enemies this car has already damaged. HashSet.Add returns false for them, which stops
        /// the same enemy being hit again on later frames.
        /// </summary>
        private readonly HashSet<Enemy> hit = new HashSet<Enemy>();

        public static void Drive(Vector3 from, Vector3 dir, float damage, PlayerStats stats)
        {
            var go = new GameObject("Ghost Car");
            go.transform.SetParent(World.Root, false);
            // Probes from one unit above the start point. If ground is found the car starts on it;
            // otherwise the given height stands.
            if (World.TryGround(from, from.y + 1f, out float h)) from.y = h;
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(dir));
            // Starts invisible, and the grow-in curve in Update takes the scale from zero to one
            // over the first 0.14 seconds.
            go.transform.localScale = Vector3.zero;
            var car = go.AddComponent<GhostCar>();
            car.dir = dir;
            car.life = Life;
            car.damage = damage;
            car.stats = stats;
            car.rig = Build(go.transform);
            Fx.Burst(FxKind.Puff, from + Vector3.up * 0.6f, new Color(1f, 0.75f, 0.45f, 0.6f), 8, 2.5f, 0.45f, 0.4f, 0.8f);
        }

        /// <summary>
        /// The ghost car's body: chassis, cabin, windshield, lights and four wheels, built under
        /// <paramref name="t"/>. Hands back the rig that spins the wheels.
        /// </summary>
        public static GhostCarRig Build(Transform t)
        {
            var chassis = ModelKit.Pivot(t, "Chassis");
            ModelKit.Part(chassis, PrimitiveType.Cube, Ghost, new Vector3(0f, 0.45f, 0f), new Vector3(1.4f, 0.5f, 2.6f), Vector3.zero, flat: true, "Body");
            ModelKit.Part(chassis, PrimitiveType.Cube, ModelKit.Dim(Ghost, 0.75f), new Vector3(0f, 0.85f, -0.2f), new Vector3(1.2f, 0.4f, 1.3f), Vector3.zero, flat: true, "Cabin");
            ModelKit.Part(chassis, PrimitiveType.Cube, new Color(0.3f, 0.2f, 0.15f), new Vector3(0f, 0.85f, 0.46f), new Vector3(1.1f, 0.32f, 0.04f), new Vector3(-20f, 0f, 0f), flat: false, "Windshield");
            var rig = t.gameObject.AddComponent<GhostCarRig>();
            rig.Chassis = chassis;
            for (int side = -1; side <= 1; side += 2)
            {
                ModelKit.Part(chassis, PrimitiveType.Sphere, new Color(1f, 1f, 0.8f), new Vector3(side * 0.48f, 0.5f, 1.31f), new Vector3(0.24f, 0.18f, 0.06f), Vector3.zero, flat: true, "Headlight");
                ModelKit.Part(chassis, PrimitiveType.Cube, new Color(1f, 0.25f, 0.15f), new Vector3(side * 0.5f, 0.52f, -1.31f), new Vector3(0.26f, 0.12f, 0.04f), Vector3.zero, flat: true, "Tail Light");
                for (int end = -1; end <= 1; end += 2)
                {
                    // Wheels are pivots on the root, not on the chassis, at ±0.72 across and ±0.8
                    // along. The rear pair matches the smoke points in Update.
                    var wheel = ModelKit.Pivot(t, "Wheel", new Vector3(side * 0.72f, 0.22f, end * 0.8f));
                    ModelKit.Part(wheel, PrimitiveType.Cylinder, new Color(0.15f, 0.12f, 0.12f), Vector3.zero, new Vector3(0.42f, 0.08f, 0.42f), new Vector3(0f, 0f, 90f), flat: false, "Tyre");
                    ModelKit.Part(wheel, PrimitiveType.Cube, ModelKit.Dim(Ghost, 0.9f), new Vector3(side * 0.085f, 0f, 0f), new Vector3(0.02f, 0.34f, 0.07f), Vector3.zero, flat: true, "Spoke");
                    rig.Wheels.Add(wheel);
                }
            }
            return rig;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            life -= dt;
            float age = Life - life;
            // Squeal in over the first stretch and cruise through the rest.
            float launch = Mathf.Clamp01(age / Launch);
            // Ease-out from 5 to Cruise. At age 0.1, launch is 0.5 and the blend is 1 − 0.25 =
            // 0.75, so speed is 5 + 23 × 0.75 = 22.25. From 0.2 seconds on it holds at 28.
            float speed = Mathf.Lerp(5f, Cruise, 1f - (1f - launch) * (1f - launch));
            rig.Wheelspin = (1f - launch) * 30f;
            var p = transform.position + dir * speed * dt;
            // Hug the road: come up to meet a rise, hang off the lip and fall when the ground drops away.
            if (World.TryGround(p, p.y + 1f, out float gy))
            {
                // Ground at or above the car: climb toward it at up to 20 units per second and
                // cancel any fall. If TryGround finds nothing, the height is left as it is.
                if (gy >= p.y) { p.y = Mathf.MoveTowards(p.y, gy, 20f * dt); fallSpeed = 0f; }
                else
                {
                    // Ground below: fall under 30 units/s² without passing the ground. A landing
                    // faster than 4 units/s kicks the rig by 0.3 × speed, capped at 3.
                    fallSpeed += 30f * dt;
                    p.y = Mathf.Max(gy, p.y - fallSpeed * dt);
                    if (p.y <= gy)
                    {
                        if (fallSpeed > 4f) rig.Bump(Mathf.Min(fallSpeed * 0.3f, 3f), 0f);
                        fallSpeed = 0f;
                    }
                }
            }
            transform.position = p;
            // Ease the body onto the slope instead of snapping to it, so the silhouette doesn't twitch on steps.
            float pitch = 0f;
            // Pitch comes from the ground heights 1.2 ahead and 1.2 behind, over their 2.4
            // spacing. If either probe misses, the target is level.
            if (World.TryGround(p + dir * 1.2f, p.y + 1.5f, out float ahead) &&
                World.TryGround(p - dir * 1.2f, p.y + 1.5f, out float behind))
                pitch = Mathf.Atan2(ahead - behind, 2.4f) * Mathf.Rad2Deg;
            // Tilt turns at up to 160°/s toward the negated pitch, clamped to ±25°.
            tilt = Mathf.MoveTowards(tilt, Mathf.Clamp(-pitch, -25f, 25f), 160f * dt);
            // Fishtail: a 7° yaw wobble whose size fades to nothing by 0.35 seconds of age.
            float yaw = Mathf.Sin(age * 32f) * 7f * (1f - Mathf.SmoothStep(0f, 1f, age / 0.35f));
            transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(tilt, yaw, 0f);
            // Squeal in: grow with an overshoot, then settle. Burning out: squash thinner and longer before it goes.
            if (age < 0.14f)
            {
                // t runs from −1 to 0. The curve 1 + 2.7t³ + 1.7t² is 0 at t = −1, about 1.09 at t
                // = −0.5 and 1 at t = 0, which gives the overshoot.
                float t = age / 0.14f - 1f;
                transform.localScale = Vector3.one * (1f + 2.7f * t * t * t + 1.7f * t * t);
            }
            else if (life < 0.25f)
            {
                // Over the last 0.25 seconds t falls from 1 to 0, ending at width 0, height 0.35
                // and length 2.8.
                float t = Mathf.Clamp01(life / 0.25f);
                transform.localScale = new Vector3(t, Mathf.Lerp(0.35f, 1f, t), 1f + (1f - t) * 1.8f);
            }
            else transform.localScale = Vector3.one;

            AreaHits.ForEach(p + Vector3.up * 0.5f, 1.4f, e =>
            {
                if (!hit.Add(e)) return;
                float d = stats.RollDamage(damage, out bool crit);
                // A unit vector toward whichever side of the car the enemy stands on, so the
                // knockback is 10 sideways plus 8 forward.
                var sideNormal = Vector3.Cross(Vector3.up, dir) * (Vector3.Dot(e.Position - p, Vector3.Cross(Vector3.up, dir)) >= 0f ? 1f : -1f);
                // Deal runs inside the Banking.Signal and Attunement.Begin(CarrierType.Summon)
                // scopes, and both are disposed straight after it.
                using (Banking.Signal())
                using (Attunement.Begin(CarrierType.Summon))
                    EquipmentCombat.Deal(e, d, crit, sideNormal * 10f + dir * 8f, EquipmentDamage.Other, this);
                Fx.Burst(FxKind.Spark, e.Position, Ghost, 5, 4f, 0.2f, 0.3f, 0.1f);
                rig.Bump(1.4f, -70f);
                CarHit?.Invoke(this, e, d);
            });

            // Exhaust puffs come every 0.035 seconds from 1.3 units behind the car.
            puffTimer -= dt;
            if (puffTimer <= 0f)
            {
                puffTimer = 0.035f;
                Fx.Burst(FxKind.Puff, p + Vector3.up * 0.3f - dir * 1.3f, new Color(1f, 0.7f, 0.4f, 0.5f), 1, 0.5f, 0.5f, 0.4f, 0.4f);
                // While launching, both rear tyres throw smoke and grit.
                if (launch < 1f)
                    for (int side = -1; side <= 1; side += 2)
                    {
                        var wheel = p + Vector3.Cross(Vector3.up, dir) * (side * 0.72f) - dir * 0.8f + Vector3.up * 0.1f;
                        Fx.Burst(FxKind.Puff, wheel, new Color(0.85f, 0.8f, 0.75f, 0.6f), 1, 1.2f, 0.45f, 0.45f, 0.2f);
                        Fx.Burst(FxKind.Debris, wheel, new Color(0.42f, 0.34f, 0.26f), 2, 3.5f, 0.07f, 0.45f, 0.15f);
                    }
            }

            // The final frame still moves the car and checks for hits before the closing puff 1.5
            // units ahead and the destroy.
            if (life <= 0f) { Fx.Burst(FxKind.Puff, p + Vector3.up * 0.6f + dir * 1.5f, new Color(1f, 0.75f, 0.45f, 0.6f), 6, 2f, 0.4f, 0.35f, 0.6f); Destroy(gameObject); }
        }
    }
}
