using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Makes a child bone lag and wobble with its parent's motion through a damped
    /// spring: capes stream out in the run and drag back when the man stops,
    /// bellies bounce, hats sway.
    ///
    /// Joint-local: parent velocity and acceleration are taken in the parent's own
    /// frame, so the same component works on any part with no axis fiddling per skin.
    /// </summary>
    public class SpringBone : MonoBehaviour
    {
        [Tooltip("Degrees of swing per m/s² of the parent's acceleration (the lag).")]
        public float inertia = 2.2f;

        [Tooltip("Degrees the part trails backward per m/s of forward speed (capes streaming out).")]
        public float drag;

        [Tooltip("Flutter in degrees at full speed (cloth snapping in the wind).")]
        public float flutter;

        [Tooltip("Bounce up and down as well (bellies). Metres per m/s².")]
        public float jiggle;

        [Tooltip("Spring frequency (Hz) and damping (1 = no wobble).")]
        public float frequency = 2.5f, damping = 0.35f;

        public float maxAngle = 45f;

        [Tooltip("The part sticks up from its pivot (hats, antennas) instead of hanging down (capes, beards).")]
        public bool upright;

        [System.NonSerialized]
        public Vector2 Lean;

        public Quaternion RestRotation { get { return restRotation; } }

        private Quaternion restRotation;
        private Vector3 restPosition;
        private Vector3 lastPos;
        private Vector3 lastVel;
        private Spring pitch, roll, bounce;
        private float seed;
        private bool primed;

        private void Awake()
        {
            restRotation = transform.localRotation;
            restPosition = transform.localPosition;
            seed = Random.value * 50f;
        }

        private void OnEnable()
        {
            primed = false;
        }

        /// <summary>
        /// After the animator, which writes the bone's transform in Update: the
        /// motion this part lags is the animated one, not the rest pose.
        /// </summary>
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            Transform parent = transform.parent;
            if (parent == null) return;

            Vector3 pos = transform.position;
            // On the first frame after enable there is no previous position, so it only records
            // one and returns; otherwise a huge velocity spike would show.
            if (!primed) { lastPos = pos; lastVel = Vector3.zero; primed = true; return; }
            Vector3 vel = (pos - lastPos) / dt;
            // Above 60 m/s the move is treated as a teleport and the last velocity is kept.
            if (vel.sqrMagnitude > 60f * 60f) vel = lastVel; // a teleport keeps the last velocity
            // Acceleration is capped at 80 m/s² so single-frame jerks can't fling the part.
            Vector3 acc = Vector3.ClampMagnitude((vel - lastVel) / dt, 80f);
            lastPos = pos;
            lastVel = vel;

            Vector3 localAcc = parent.InverseTransformDirection(acc);
            Vector3 localVel = parent.InverseTransformDirection(vel);
            float speed = new Vector2(localVel.x, localVel.z).magnitude;

            // An upright part leans against the motion that a hanging part swings with.
            float sign = upright ? -1f : 1f;
            // Forward acceleration and speed pitch the part; the total is clamped to ±maxAngle
            // before the spring.
            float wantPitch = Mathf.Clamp(sign * (localAcc.z * inertia + localVel.z * drag), -maxAngle, maxAngle);
            float wantRoll = Mathf.Clamp(-sign * localAcc.x * inertia, -maxAngle, maxAngle);
            float p = pitch.Step(wantPitch, frequency, damping, dt);
            float r = roll.Step(wantRoll, frequency, damping, dt);

            if (flutter > 0f)
            {
                // Wind reaches full strength at 8 m/s of horizontal speed; the mixed frequencies
                // and the per-instance seed keep parts from fluttering in sync.
                float wind = flutter * Mathf.Clamp01(speed / 8f);
                p += Mathf.Sin(Time.time * 17f + seed) * wind + Mathf.Sin(Time.time * 29f + seed) * wind * 0.4f;
                r += Mathf.Sin(Time.time * 13f + seed * 2f) * wind * 0.5f;
            }

            // Lean is added after the spring, so it acts at once without any wobble.
            transform.localRotation = restRotation * Quaternion.Euler(p + Lean.x, 0f, r + Lean.y);

            if (jiggle > 0f)
            {
                // The bounce spring runs 1.6 times faster and is capped at ±0.08 m.
                float up = bounce.Step(Mathf.Clamp(-localAcc.y * jiggle, -0.08f, 0.08f), frequency * 1.6f, damping, dt);
                transform.localPosition = restPosition + Vector3.up * up;
                float squash = 1f - up * 2.5f; // volume-preserving squash and stretch
                // Squash is floored at 0.5 so the side scale stays finite; for example up = 0.04
                // gives y 0.9 and x, z about 1.054.
                transform.localScale = new Vector3(1f / Mathf.Sqrt(Mathf.Max(0.5f, squash)), squash, 1f / Mathf.Sqrt(Mathf.Max(0.5f, squash)));
            }
        }
    }
}
