/*
 * Creates one persistent object on the first Sync in play mode. It carries a top-priority global
 * URP Volume that applies the brightness setting and draws an optional FPS counter. Each Sync
 * reapplies brightness and then GameSettings.ApplyListener. Awake builds an in-memory profile that
 * OnDestroy destroys. Update averages frame rate over half-second windows, and OnGUI draws that
 * figure.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BrateNo
{
    /// <summary>
    /// Display settings that need the engine to act: a screen brightness global Volume
    /// and an FPS readout. Created on first Sync, so no scene edits.
    /// </summary>
    public class SettingsRuntime : MonoBehaviour
    {
        static SettingsRuntime instance;

        VolumeProfile profile;
        ColorAdjustments exposure;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            instance = null;
        }

        public static void Sync()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            if (instance == null)
            {
                GameObject go = new GameObject("Settings (runtime)");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<SettingsRuntime>();
            }
            instance.ApplyBrightness();
            GameSettings.ApplyListener();
        }

        void Awake()
        {
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.hideFlags = HideFlags.DontSave;
            // Added with overrides off, so only postExposure, switched on below, overrides
            // anything.
            exposure = profile.Add<ColorAdjustments>(false);
            Volume vol = gameObject.AddComponent<Volume>();
            vol.isGlobal = true;
            // High priority lets this profile's exposure win over other global volumes.
            vol.priority = 1000f;
            vol.sharedProfile = profile;
        }

        void OnDestroy()
        {
            if (profile != null)
            {
                Destroy(profile);
            }
            if (instance == this)
            {
                instance = null;
            }
        }

        void ApplyBrightness()
        {
            // At exactly 1 the override is turned off rather than set to 0 EV. For example, 1.4
            // gives log2 of about +0.49.
            bool on = !Mathf.Approximately(GameSettings.Brightness, 1f);
            exposure.active = on;
            exposure.postExposure.overrideState = on;
            // Post-exposure is measured in EV stops, so the slider's 0.6 to 1.4 reads as even steps either side of normal.
            exposure.postExposure.value = on ? Mathf.Log(GameSettings.Brightness, 2f) : 0f;
        }

        void OnApplicationFocus(bool focused)
        {
            // Passes the focus state through so the listener setting can follow focus.
            GameSettings.ApplyListener(focused);
        }

        float fps;
        float fpsClock;
        int fpsFrames;
        int fpsShown = -1;
        string fpsText;
        GUIStyle fpsStyle;

        void Update()
        {
            fpsFrames++;
            fpsClock += Time.unscaledDeltaTime;
            if (fpsClock < 0.5f)
            {
                return;
            }
            // Example: 30 frames counted over 0.5 s gives 60 fps.
            fps = fpsFrames / fpsClock;
            fpsFrames = 0;
            fpsClock = 0f;
        }

        void OnGUI()
        {
            if (!GameSettings.ShowFps)
            {
                return;
            }
            GUI.depth = -100;
            float W = UIKit.Begin();
            if (fpsStyle == null)
            {
                fpsStyle = new GUIStyle(UIKit.Label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, wordWrap = false };
            }
            // At least 55 is green, 30 up to 55 is amber, and below 30 is red.
            Color c = fps >= 55f ? new Color(0.55f, 1f, 0.55f) : (fps >= 30f ? new Color(1f, 0.85f, 0.35f) : new Color(1f, 0.4f, 0.35f));
            // Updated twice a second, but rebuilding the string and its GUIContent every frame is garbage the collector has to chase.
            int shown = Mathf.RoundToInt(fps);
            // fpsShown starts at -1, which a rounded rate never equals, so the first draw always
            // builds the text.
            if (shown != fpsShown)
            {
                fpsShown = shown;
                fpsText = shown + " FPS";
            }
            UIKit.Shadow(new Rect(W - 184f, 16f, 160f, 22f), fpsText, fpsStyle, c);
        }
    }
}
