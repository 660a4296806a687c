using System;
using UnityEngine;

namespace BrateNo {
    // Shrinks a visual to nothing across its width over a set time, then hands it back.
    public class FadingVisual : MonoBehaviour {
        Vector3 startScale;
        float duration;
        float t;
        Action<FadingVisual> release;

        public void Play(Vector3 scale, float duration, Action<FadingVisual> release) {
            startScale = scale;
            this.duration = duration;
            this.release = release;
            t = 0f;
            transform.localScale = scale;
        }

        void Update() {
            t += Time.deltaTime;
            // Zero or negative duration makes the ratio infinite or NaN; a non-positive t/duration
            // clamps to full size, so only a positive duration shrinks it.
            float a = 1f - Mathf.Clamp01(t / duration);
            transform.localScale = new Vector3(startScale.x * a, startScale.y, startScale.z * a);
            // Release fires every frame from the end onwards until the receiver disables or
            // removes the component.
            if (t >= duration) release?.Invoke(this);
        }
    }
}
