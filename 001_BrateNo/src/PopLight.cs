using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Very short real point light for a moment: coloured, shadowless, and fading out quickly.
    /// </summary>
    internal sealed class PopLight : MonoBehaviour
    {
        private Light lamp;
        private float peak;
        private float age;
        private const float Life = 0.35f;

        public static void Play(Transform parent, Vector3 at, Color c, float intensity, float range)
        {
            var gO = new GameObject("Flash");
            gO.transform.SetParent(parent, false);
            gO.transform.position = at;
            var p = gO.AddComponent<PopLight>();
            p.lamp = gO.AddComponent<Light>();
            p.lamp.type = LightType.Point;
            p.lamp.shadows = LightShadows.None;
            p.lamp.color = c;
            p.lamp.range = range;
            p.lamp.intensity = intensity;
            // The starting intensity is kept so the fade scales from it.
            p.peak = intensity;
        }

        private void Update()
        {
            age += Time.unscaledDeltaTime;
            // Unscaled time keeps the 0.35 s flash short when game time is slowed or paused.
            if (age >= Life) { Destroy(gameObject); return; }
            // k runs from 1 at start to 0 at end; halfway through, the light is a quarter of its
            // peak.
            float k = 1f - age / Life;
            // Falls as k squared and reaches zero by the end.
            lamp.intensity = peak * k * k;
        }
    }
}
