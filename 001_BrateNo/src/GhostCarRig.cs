using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Animates a car's chassis from its own motion. The wheel meshes roll with the measured
    /// forward speed plus <see cref="Wheelspin"/>. The chassis bobs, pitches under
    /// acceleration and rolls into turns on damped springs, and it is rebuilt from its
    /// neutral pose every frame.
    /// </summary>
    public class GhostCarRig : MonoBehaviour
    {
        private const float WheelRadius = 0.21f;
        private const float MaxSpin = 1500f;

        /// <summary>The transform that is lifted and tilted.</summary>
        public Transform Chassis;
        /// <summary>Extra surface speed added to the wheels' roll (units/sec).</summary>
        public float Wheelspin;
        /// <summary>Wheel meshes, spun about their local X axis.</summary>
        public readonly List<Transform> Wheels = new List<Transform>();
        private Vector3 last;
        private float lastYaw;
        private float speed, spin;
        private float lift, liftVel, pitch, pitchVel, roll, rollVel;
        private bool primed;

        /// <summary>Kicks the springs: an upward lift speed and a pitch speed. Each one only
        /// replaces what the springs already carry when it is stronger.</summary>
        public void Bump(float up, float tip)
        {
            liftVel = Mathf.Max(liftVel, up);
            if (Mathf.Abs(tip) > Mathf.Abs(pitchVel)) pitchVel = tip;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || Chassis == null) return;

            Vector3 p = transform.position;
            float yaw = transform.eulerAngles.y;
            // The first frame only records the pose, so a spawn or teleport never reads as a huge
            // speed or turn rate.
            float fwdSpeed = primed ? Vector3.Dot(p - last, transform.forward) / dt : 0f;
            float yawRate = primed ? Mathf.DeltaAngle(lastYaw, yaw) / dt : 0f;
            float prevSpeed = speed;
            // Exponential smoothing toward the measured speed, frame-rate independent: at 60 fps
            // about 28% of the gap closes each frame.
            speed = primed ? Mathf.Lerp(speed, fwdSpeed, 1f - Mathf.Exp(-20f * dt)) : 0f;
            // Taken from the smoothed speed, so one noisy frame cannot slam the pitch spring.
            float accel = (speed - prevSpeed) / dt;
            last = p; lastYaw = yaw; primed = true;

            // Wheel roll: ground speed plus wheelspin over the wheel radius, in deg/sec.
            float spinSpeed = Mathf.Clamp((speed + Wheelspin) / WheelRadius * Mathf.Rad2Deg, -MaxSpin, MaxSpin);
            // Kept in 0..360 so the angle never grows large enough to lose float precision over
            // long runs.
            spin = Mathf.Repeat(spin + spinSpeed * dt, 360f);
            var spinRot = Quaternion.Euler(spin, 0f, 0f);
            for (int i = 0; i < Wheels.Count; i++) Wheels[i].localRotation = spinRot;

            // Road vibration that grows with speed up to full strength at 10 units/sec, about a 3
            // cm wobble.
            float jounce = Mathf.Sin(Time.time * 23f) * 0.03f * Mathf.Clamp01(Mathf.Abs(speed) / 10f);
            Spring(ref lift, ref liftVel, jounce, 260f, 11f, dt);
            // Braking tips the nose down and speeding up tips it back; the target is capped at 14
            // and 10 degrees.
            Spring(ref pitch, ref pitchVel, Mathf.Clamp(-accel * 0.1f, -14f, 10f), 170f, 9f, dt);
            // Leans against the turn direction, capped at 8 degrees either way.
            Spring(ref roll, ref rollVel, Mathf.Clamp(-yawRate * 0.025f, -8f, 8f), 170f, 9f, dt);

            // The floor stops a hard bump from sinking the chassis more than 0.08 below its
            // neutral height.
            Chassis.localPosition = new Vector3(0f, Mathf.Max(lift, -0.08f), 0f);
            Chassis.localRotation = Quaternion.Euler(pitch, 0f, roll);
        }

        /// <summary>
        /// Semi-implicit Euler: velocity is updated first and the position uses the new velocity,
        /// which keeps the stiff springs stable at normal frame rates.
        /// </summary>
        private static void Spring(ref float x, ref float v, float target, float k, float damp, float dt)
        {
            v += ((target - x) * k - v * damp) * dt;
            x += v * dt;
        }
    }
}
