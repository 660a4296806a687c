using UnityEngine;

namespace BrateNo
{
    /// <summary>Turns its object in place about the vertical axis.</summary>
    public class SkinSpinner : MonoBehaviour
    {
        public float DegreesPerSecond = 600f;

        /// <summary>
        /// Rotation is premultiplied, so the turn is about the parent's vertical axis whatever the
        /// current tilt.
        /// </summary>
        void Update() => transform.localRotation = Quaternion.Euler(0f, DegreesPerSecond * Time.deltaTime, 0f) * transform.localRotation;
    }
}
