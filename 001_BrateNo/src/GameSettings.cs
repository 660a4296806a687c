/*
 * Keeps the player's options as static fields, along with their allowed ranges and factory
 * defaults, and moves them between PlayerPrefs and the running engine. Load reads every key,
 * falling back to the field's current value when a key is absent, and clamps most ranges. It then
 * marks the settings as loaded and calls Apply, which pushes the values into audio, input, damage
 * numbers, attack effects, display and the other subsystems before raising Changed. Calling Apply
 * before anything has loaded runs Load first, so the first Apply always acts on stored values
 * rather than initial ones. Save writes the same keys back and flushes them, and each Reset method
 * restores one group from Defaults and applies it.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrateNo
{
    public static class GameSettings
    {
        /// <summary>
        /// Load clamps brightness, field of view and zoom speed to these bounds.
        /// </summary>
        public const float MinBrightness = 0.5f;
        public const float MaxBrightness = 2f;
        public const float MinFieldOfView = 45f;
        public const float MaxFieldOfView = 90f;
        public const float MinMouseSensitivity = 0.2f;
        public const float MaxMouseSensitivity = 3f;
        public const float MinZoomSpeed = 0.25f;
        public const float MaxZoomSpeed = 3f;

        /// <summary>
        /// These initial values match Defaults. Load uses them as the fallback for any key that was
        /// never saved.
        /// </summary>
        public static float MasterVolume = 0.9f;
        public static float EffectsVolume = 0.9f;
        public static float AmbienceVolume = 0.77f;
        public static float MusicVolume = 0.74f;
        public static float VoiceVolume = 0.9f;
        public static bool Muted = false;
        public static bool MuteInBackground = false;
        public static bool PickupPings = true;
        public static bool VSync = false;
        /// <summary>0 leaves the frame rate on auto; a number caps it for slower machines.</summary>
        public static int MaxFps = 0;
        /// <summary>-1 leaves the quality level as built into the project.</summary>
        public static int Quality = -1;
        public static float Brightness = 1f;
        public static float FieldOfView = 60f;
        public static bool ShowFps = false;

        public static DifficultyLevel Difficulty = DifficultyLevel.Normal;
        public static bool ShowDamageNumbers = true;
        public static bool ShowAttackEffects = true;
        public static bool AutoPickRarest = false;
        public static bool QuietAutoPick = false;
        /// <summary>
        /// Load clamps this to 0..2 and CardStyle to 0..1.
        /// </summary>
        public static int PackOpening = 0;
        public static int PackSkip = 0;
        public static int CardStyle = 0;
        public static int MinimapMode = 0;
        /// <summary>
        /// Starts at 1. Load clamps it to 0..2, the same range as MinimapMode.
        /// </summary>
        public static int MinimapZoom = 1;
        public static bool ReducedMotion = false;
        public static float CameraShake = 1f;
        public static bool TutorialHints = true;
        public static bool HeroChatter = true;
        public static bool PostScores = true;
        public static bool SharePlayLogs = true;
        public static bool SecondWind = true;
        public static float MouseSensitivity = 1f;
        public static bool InvertY = false;
        public static float ZoomSpeed = 1f;

        /// <summary>
        /// Captured before the first scene loads so that ResetVideo can return to it. It stays -1
        /// until then.
        /// </summary>
        private static int launchQuality = -1;
        /// <summary>
        /// Lets Apply tell whether stored values have been read yet. Without it, an early Apply
        /// would push the initial defaults and overwrite nothing.
        /// </summary>
        private static bool loaded;

        /// <summary>Slider moves this linearly; listening is roughly logarithmic, so the slider is squared.</summary>
        public static float Gain(float slider)
        {
            // For example, a slider at 0.5 gives a gain of 0.25, and a stray 1.3 is clamped to 1
            // before squaring, giving 1.
            slider = Mathf.Clamp01(slider);
            return slider * slider;
        }

        /// <summary>
        /// Master volume has no property here because it goes to the AudioListener as a whole in
        /// ApplyListener, not to individual sources.
        /// </summary>
        public static float EffectsGain => Gain(EffectsVolume);
        public static float AmbienceGain => Gain(AmbienceVolume);
        public static float MusicGain => Gain(MusicVolume);
        public static float VoiceGain => Gain(VoiceVolume);

        /// <summary>
        /// Uses the application's current focus, so a plain Apply mutes correctly if the window is
        /// already in the background.
        /// </summary>
        public static void ApplyListener() => ApplyListener(Application.isFocused);

        /// <summary>Applies the master volume and background mute for the given focus state.</summary>
        public static void ApplyListener(bool focused)
        {
            // Muted alone drops the volume to 0 but leaves sources running. Muting in the
            // background both zeroes the volume and pauses the sources.
            bool muted = MuteInBackground && !focused;
            AudioListener.volume = Muted || muted ? 0f : Gain(MasterVolume);
            // Pausing halts every source while muted in the background.
            AudioListener.pause = muted;
        }

        /// <summary>
        /// Unity runs this once before the first scene loads, ahead of any Load or Apply that might
        /// change the quality level.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RememberLaunchQuality() => launchQuality = QualitySettings.GetQualityLevel();

        public static void Load()
        {
            // These three volumes are not clamped on load. Gain clamps them whenever they are
            // turned into a volume.
            MasterVolume = PlayerPrefs.GetFloat("bonk.masterVolume", MasterVolume);
            EffectsVolume = PlayerPrefs.GetFloat("bonk.effectsVolume", EffectsVolume);
            AmbienceVolume = PlayerPrefs.GetFloat("bonk.ambienceVolume", AmbienceVolume);
            MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("bonk.musicVolume", MusicVolume));
            VoiceVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("bonk.voiceVolume", VoiceVolume));
            Muted = GetBool("bonk.muted", Muted);
            MuteInBackground = GetBool("bonk.muteInBackground", MuteInBackground);
            PickupPings = GetBool("bonk.pickupPings", PickupPings);
            VSync = GetBool("bonk.vsync", VSync);
            // A negative stored value becomes 0, which means auto.
            MaxFps = Mathf.Max(0, PlayerPrefs.GetInt("bonk.maxFps", MaxFps));
            // No range check happens here. ApplyDisplay ignores any level outside the project's
            // quality names.
            Quality = PlayerPrefs.GetInt("bonk.quality", Quality);
            Brightness = Mathf.Clamp(PlayerPrefs.GetFloat("bonk.brightness", Brightness), MinBrightness, MaxBrightness);
            FieldOfView = Mathf.Clamp(PlayerPrefs.GetFloat("bonk.fieldOfView", FieldOfView), MinFieldOfView, MaxFieldOfView);
            ShowFps = GetBool("bonk.showFps", ShowFps);
            // Clamped to 0..2 before the cast, so a bad stored number still maps onto a defined
            // level.
            Difficulty = (DifficultyLevel)Mathf.Clamp(PlayerPrefs.GetInt("bonk.difficulty", (int)Difficulty), 0, 2);
            ShowDamageNumbers = GetBool("bonk.damageNumbers", ShowDamageNumbers);
            ShowAttackEffects = GetBool("bonk.attackEffects", ShowAttackEffects);
            AutoPickRarest = GetBool("bonk.autoPickRarest", AutoPickRarest);
            QuietAutoPick = GetBool("bonk.quietAutoPick", QuietAutoPick);
            PackOpening = Mathf.Clamp(PlayerPrefs.GetInt("bonk.packOpening", PackOpening), 0, 2);
            PackSkip = Mathf.Clamp(PlayerPrefs.GetInt("bonk.packSkip", PackSkip), 0, 2);
            CardStyle = Mathf.Clamp(PlayerPrefs.GetInt("bonk.cardStyle", CardStyle), 0, 1);
            MinimapMode = Mathf.Clamp(PlayerPrefs.GetInt("bonk.minimapMode", MinimapMode), 0, 2);
            MinimapZoom = Mathf.Clamp(PlayerPrefs.GetInt("bonk.minimapZoom", MinimapZoom), 0, 2);
            ReducedMotion = GetBool("bonk.reducedMotion", ReducedMotion);
            CameraShake = Mathf.Clamp01(PlayerPrefs.GetFloat("bonk.cameraShake", CameraShake));
            TutorialHints = GetBool("bonk.tutorialHints", TutorialHints);
            HeroChatter = GetBool("bonk.heroChatter", HeroChatter);
            PostScores = GetBool("bonk.postScores", PostScores);
            SharePlayLogs = GetBool("bonk.sharePlayLogs", SharePlayLogs);
            SecondWind = GetBool("bonk.secondWind", SecondWind);
            MouseSensitivity = PlayerPrefs.GetFloat("bonk.mouseSensitivity", MouseSensitivity);
            InvertY = GetBool("bonk.invertY", InvertY);
            ZoomSpeed = Mathf.Clamp(PlayerPrefs.GetFloat("bonk.zoomSpeed", ZoomSpeed), MinZoomSpeed, MaxZoomSpeed);
            // Key bindings and LookTest keep their own keys and load alongside these settings.
            KeyBindings.Load();
            LookTest.Load();
            // Set before Apply so that Apply passes its guard instead of calling Load again.
            loaded = true;
            Apply();
        }

        /// <summary>
        /// Writes every field under the same key Load reads. PlayerPrefs.Save then commits them
        /// rather than waiting for a normal quit.
        /// </summary>
        public static void Save()
        {
            PlayerPrefs.SetFloat("bonk.masterVolume", MasterVolume);
            PlayerPrefs.SetFloat("bonk.effectsVolume", EffectsVolume);
            PlayerPrefs.SetFloat("bonk.ambienceVolume", AmbienceVolume);
            PlayerPrefs.SetFloat("bonk.musicVolume", MusicVolume);
            PlayerPrefs.SetFloat("bonk.voiceVolume", VoiceVolume);
            SetBool("bonk.muted", Muted);
            SetBool("bonk.muteInBackground", MuteInBackground);
            SetBool("bonk.pickupPings", PickupPings);
            SetBool("bonk.vsync", VSync);
            PlayerPrefs.SetInt("bonk.maxFps", MaxFps);
            PlayerPrefs.SetInt("bonk.quality", Quality);
            PlayerPrefs.SetFloat("bonk.brightness", Brightness);
            PlayerPrefs.SetFloat("bonk.fieldOfView", FieldOfView);
            SetBool("bonk.showFps", ShowFps);
            PlayerPrefs.SetInt("bonk.difficulty", (int)Difficulty);
            SetBool("bonk.damageNumbers", ShowDamageNumbers);
            SetBool("bonk.attackEffects", ShowAttackEffects);
            SetBool("bonk.autoPickRarest", AutoPickRarest);
            SetBool("bonk.quietAutoPick", QuietAutoPick);
            PlayerPrefs.SetInt("bonk.packOpening", PackOpening);
            PlayerPrefs.SetInt("bonk.packSkip", PackSkip);
            PlayerPrefs.SetInt("bonk.cardStyle", CardStyle);
            PlayerPrefs.SetInt("bonk.minimapMode", MinimapMode);
            PlayerPrefs.SetInt("bonk.minimapZoom", MinimapZoom);
            SetBool("bonk.reducedMotion", ReducedMotion);
            PlayerPrefs.SetFloat("bonk.cameraShake", CameraShake);
            SetBool("bonk.tutorialHints", TutorialHints);
            SetBool("bonk.heroChatter", HeroChatter);
            SetBool("bonk.postScores", PostScores);
            SetBool("bonk.sharePlayLogs", SharePlayLogs);
            SetBool("bonk.secondWind", SecondWind);
            PlayerPrefs.SetFloat("bonk.mouseSensitivity", MouseSensitivity);
            SetBool("bonk.invertY", InvertY);
            PlayerPrefs.SetFloat("bonk.zoomSpeed", ZoomSpeed);
            KeyBindings.Save();
            LookTest.Save();
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Bools are stored as 1 or 0. Any other stored integer reads back as false.
        /// </summary>
        private static bool GetBool(string key, bool fallback) => PlayerPrefs.GetInt(key, fallback ? 1 : 0) == 1;
        private static void SetBool(string key, bool value) => PlayerPrefs.SetInt(key, value ? 1 : 0);

        /// <summary>Loads first if nothing has yet, so a caller never acts on defaults that would
        /// shortly be replaced.</summary>
        public static void Apply()
        {
            // The first call is routed through Load, which calls back into Apply with loaded now
            // set, so the pushes below run exactly once for that call.
            if (!loaded) { loaded = true; Load(); return; }
            ApplyListener();
            GameInput.MouseSensitivity = MouseSensitivity;
            DamagePopups.ShowDamageNumbers = ShowDamageNumbers;
            AttackFx.SetHidden(!ShowAttackEffects);
            ApplyDisplay();
            SettingsRuntime.Sync();
            LookTest.Apply();
            // Raised last, after every subsystem already holds the new values.
            Changed?.Invoke();
        }

        private static void ApplyDisplay()
        {
            if (BotInput.Active) return;            // headless runs keep whatever the project set
            // Only switches when the level is in range and differs from the current one. The
            // default of -1 leaves the project's level alone.
            if (Quality >= 0 && Quality < QualitySettings.names.Length
                && QualitySettings.GetQualityLevel() != Quality)
                QualitySettings.SetQualityLevel(Quality, applyExpensiveChanges: true);
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // Unity treats -1 as the platform's default frame rate, so 0 means uncapped here.
            Application.targetFrameRate = MaxFps > 0 ? MaxFps : -1;
        }

        public static void ResetAudio()
        {
            // Muted and MuteInBackground are set to false directly, which matches their Defaults.
            MasterVolume = Defaults.MasterVolume;
            EffectsVolume = Defaults.EffectsVolume;
            AmbienceVolume = Defaults.AmbienceVolume;
            MusicVolume = Defaults.MusicVolume;
            VoiceVolume = Defaults.VoiceVolume;
            Muted = false;
            MuteInBackground = false;
            PickupPings = Defaults.PickupPings;
            Apply();
        }

        public static void ResetVideo()
        {
            VSync = Defaults.VSync;
            MaxFps = Defaults.MaxFps;
            Quality = Defaults.Quality;
            // Back to the quality level the game launched with.
            if (!BotInput.Active && launchQuality >= 0)
                QualitySettings.SetQualityLevel(launchQuality, applyExpensiveChanges: true);
            Brightness = Defaults.Brightness;
            FieldOfView = Defaults.FieldOfView;
            ShowFps = Defaults.ShowFps;
            LookTest.ResetDefaults();
            Apply();
        }

        /// <summary>
        /// Difficulty, pack and card options, the minimap and the toggles return to Defaults.
        /// Controls and audio are left untouched.
        /// </summary>
        public static void ResetGameplay()
        {
            Difficulty = Defaults.Difficulty;
            ShowDamageNumbers = Defaults.ShowDamageNumbers;
            ShowAttackEffects = Defaults.ShowAttackEffects;
            AutoPickRarest = Defaults.AutoPickRarest;
            QuietAutoPick = Defaults.QuietAutoPick;
            PackOpening = Defaults.PackOpening;
            PackSkip = Defaults.PackSkip;
            CardStyle = Defaults.CardStyle;
            MinimapMode = Defaults.MinimapMode;
            MinimapZoom = Defaults.MinimapZoom;
            ReducedMotion = Defaults.ReducedMotion;
            CameraShake = Defaults.CameraShake;
            TutorialHints = Defaults.TutorialHints;
            HeroChatter = Defaults.HeroChatter;
            PostScores = Defaults.PostScores;
            SharePlayLogs = Defaults.SharePlayLogs;
            SecondWind = Defaults.SecondWind;
            Apply();
        }

        public static void ResetControls()
        {
            MouseSensitivity = Defaults.MouseSensitivity;
            InvertY = Defaults.InvertY;
            ZoomSpeed = Defaults.ZoomSpeed;
            // Key bindings reset together with mouse and zoom, then Apply pushes the new
            // sensitivity into GameInput.
            KeyBindings.ResetDefaults();
            Apply();
        }

        /// <summary>
        /// These hold the same values as the field initialisers above, and the Reset methods copy
        /// from them.
        /// </summary>
        public static class Defaults
        {
            public const float MasterVolume = 0.9f, EffectsVolume = 0.9f, AmbienceVolume = 0.77f, MusicVolume = 0.74f, VoiceVolume = 0.9f;
            public const bool Muted = false, MuteInBackground = false, PickupPings = true, VSync = false, ShowFps = false;
            public const int MaxFps = 0, Quality = -1;
            public const float Brightness = 1f, FieldOfView = 60f;
            public const DifficultyLevel Difficulty = DifficultyLevel.Normal;
            public const bool ShowDamageNumbers = true, ShowAttackEffects = true, AutoPickRarest = false, QuietAutoPick = false;
            public const bool TutorialHints = true, HeroChatter = true, PostScores = true, SharePlayLogs = true, SecondWind = true;
            public const int PackOpening = 0, CardStyle = 0, PackSkip = 0, MinimapMode = 0, MinimapZoom = 1;
            public const bool ReducedMotion = false;
            public const float CameraShake = 1f, MouseSensitivity = 1f, ZoomSpeed = 1f;
            public const bool InvertY = false;
        }

        /// <summary>
        /// Invoked at the end of every Apply that gets past the loaded guard, including those
        /// triggered by Load and by each Reset.
        /// </summary>
        public static event Action Changed;
    }
}
