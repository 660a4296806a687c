/*
 * Drives the scene's weather each frame from a palette sampled at the player's position: rain and
 * ash, fog, flat ambient light, the directional moon, a following lantern, ambience sound and
 * lightning. Start builds the lights, particle systems and audio sources. Update refreshes a roof
 * raycast into the indoor fraction, eases the current palette toward the target, schedules strikes
 * and adjusts audio, then calls Apply to write everything into RenderSettings. Strike and Sheet
 * are coroutines that raise the shared flash value, which Update decays and Apply turns into
 * brighter fog, ambient light and moon colour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    // Scene weather: rain, ash, fog, ambient light and lightning, blended toward the palette
    // of wherever the player stands. The Storm drives the scene's Directional "Moon" light
    // (creating one if none exists) and carries a lantern that follows the player.
    public class Storm : MonoBehaviour
    {
        /// <summary>
        /// Set from outside the class. Apply dims fog, ambient light, the moon and the lantern by
        /// it, with 1 meaning darkest.
        /// </summary>
        [NonSerialized] public float Darkness;
        /// <summary>
        /// Read only in Apply, where it thins fog density by up to 40 percent at 1 or above.
        /// </summary>
        [NonSerialized] public float Clearing;
        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points at this instance.
        /// </summary>
        public static Storm Instance { get; private set; }

        // Fires per thunder strike with how much of the flash reaches the player.
        public event Action<float> Flashed;
        [Header("Audio (generated if left empty)")]
        public AudioClip[] thunderClips;
        public AudioClip ambienceClip;
        [Header("Lightning")]
        // Most strikes land far away; some land close to an outdoor player and hurt the
        // enemies around the impact.
        public Vector2 strikeInterval = new Vector2(5, 14);       // seconds, divided by severity
        [Range(0, 1)] public float closeStrikeChance = 0.3f;
        public float closeStrikeDamage = 60f;
        /// <summary>
        /// Maps a world position to a weather palette. While this is null, Target keeps returning
        /// the current palette.
        /// </summary>
        public Func<Vector3, Palette> paletteAt;
        [Range(0, 1)] public float thunderVolume = 0.9f;
        [Range(0, 1)] public float ambienceVolume = 0.35f;
        const float LanternIntensity = 3f;

        Light moon, lantern;
        Camera cam;
        ParticleSystem rain, ash;
        AudioLowPassFilter muffle;

        // How far the player is under a roof: muffles sound and thins rain and ash.
        float indoor, indoorTarget, indoorTimer;

        AudioSource thunderSource, ambienceSource;

        /// <summary>
        /// The palette currently shown, eased toward Target every frame.
        /// </summary>
        Palette current;
        /// <summary>
        /// flash is the lightning brightness, from 0 to 1. nextStrike is the Time.time at which the
        /// next strike roll happens.
        /// </summary>
        float flash, nextStrike;

        /// <summary>
        /// Static, so the generated clips are built at most once and shared by every Storm.
        /// </summary>
        static AudioClip[] generatedThunder;
        static AudioClip generatedAmbience;
        /// <summary>
        /// Result buffer reused by each enemy query in Strike.
        /// </summary>
        readonly List<Enemy> hits = new List<Enemy>();

        public float Indoors { get { return indoor; } }
        /// <summary>
        /// Palette rain scaled by the outdoor fraction: rain 0.8 with indoor 0.5 gives 0.4.
        /// </summary>
        public float Rain { get { return current.rain * (1f - indoor); } }

        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            cam = Camera.main;
            moon = FindMoon();
            moon.shadows = LightShadows.Soft;
            // Replaces whatever direction and shadow setting a found light had.
            moon.transform.rotation = Quaternion.Euler(35f, -40f, 0f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.ambientMode = AmbientMode.Flat;
            // With no skybox the camera clears to a solid colour. Apply keeps that colour equal to
            // the fog colour, so distant geometry fades into the background.
            RenderSettings.skybox = null;
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.farClipPlane = 400f;
            }

            lantern = new GameObject("Lantern").AddComponent<Light>();
            // Parented to the Storm. Update moves it above the player each frame.
            lantern.transform.SetParent(transform, false);
            lantern.type = LightType.Point;
            lantern.color = new Color(1f, 0.7f, 0.45f);
            lantern.range = 22f;
            lantern.intensity = LanternIntensity;
            lantern.shadows = LightShadows.None;
            lantern.gameObject.AddComponent<Flicker>().amount = 0.08f;

            rain = Particles.Rain(transform);
            ash = Particles.Ash(transform);

            thunderSource = gameObject.AddComponent<AudioSource>();
            thunderSource.playOnAwake = false;
            thunderSource.spatialBlend = 0f;
            thunderSource.volume = GameSettings.AmbienceGain;

            ambienceSource = gameObject.AddComponent<AudioSource>();
            ambienceSource.loop = true;
            ambienceSource.spatialBlend = 0f;
            ambienceSource.volume = ambienceVolume * GameSettings.AmbienceGain;
            ambienceSource.clip = ambienceClip != null ? ambienceClip : Ambience;
            ambienceSource.Play();

            // Starts fully open. Update closes it toward 650 Hz as the player goes indoors.
            muffle = gameObject.AddComponent<AudioLowPassFilter>();
            muffle.cutoffFrequency = 22000f;

            if (thunderClips == null || thunderClips.Length == 0)
                thunderClips = Thunder;

            // Starting at the target palette avoids a fade-in from a default one. The first strike
            // roll comes 3 seconds in.
            current = Target();
            nextStrike = Time.time + 3f;
        }

        void OnDestroy()
        {
            if (lantern != null)
                Destroy(lantern.gameObject);
            // Clears the static only if a newer Storm has not already taken it in its Awake.
            if (Instance == this)
                Instance = null;
        }

        static Light FindMoon()
        {
            // Takes the first active Directional light found. A new Moon light is created only if
            // none exists.
            foreach (Light light in FindObjectsByType<Light>(FindObjectsInactive.Exclude))
            {
                if (light.type == LightType.Directional)
                    return light;
            }
            Light moonLight = new GameObject("Moon").AddComponent<Light>();
            moonLight.type = LightType.Directional;
            return moonLight;
        }

        Palette Target()
        {
            Vector3 position = Player.Instance != null ? Player.Instance.Position : Vector3.zero;
            if (paletteAt == null)
                return current;
            return paletteAt(position);
        }

        void Update()
        {
            Player player = Player.Instance;
            if (player != null)
            {
                lantern.transform.position = player.Position + Vector3.up * 2.5f;
                rain.transform.position = player.Position + Vector3.up * 25f;
                ash.transform.position = player.Position + Vector3.up * 18f;

                // The roof check runs five times a second on unscaled time.
                indoorTimer -= Time.unscaledDeltaTime;
                if (indoorTimer <= 0f)
                {
                    indoorTimer = 0.2f;
                    // Any non-trigger collider within 60 units above head height counts as a roof.
                    // indoorTarget is only ever 0 or 1, and indoor eases toward it.
                    indoorTarget = Physics.Raycast(player.Position + Vector3.up * 2f, Vector3.up, 60f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ? 1f : 0f;
                }
            }
            // At 2.5 per second, a full change between outside and inside takes 0.4 seconds.
            indoor = Mathf.MoveTowards(indoor, indoorTarget, Time.deltaTime * 2.5f);

            // Frame-rate-independent easing. At 60 fps each frame covers about 2.5 percent of the
            // remaining gap, which adds up to about 78 percent per second.
            current = Palette.Lerp(current, Target(), 1f - Mathf.Exp(-1.5f * Time.deltaTime));

            ParticleSystem.EmissionModule rainEmission = rain.emission;
            rainEmission.rateOverTime = 2200f * current.rain * (1f - indoor);
            ParticleSystem.EmissionModule ashEmission = ash.emission;
            ashEmission.rateOverTime = 260f * current.ash * (1f - indoor);

            // Skipped while deltaTime is zero, so a paused game neither rolls nor launches
            // strikes.
            if (Time.time >= nextStrike && Time.deltaTime > 0f)
            {
                float severity = Mathf.Max(current.lightning, 0.05f);
                // The interval shrinks as severity grows. Lightning 0.5 gives 10 to 28 seconds. At
                // or below 0.05 the floor gives 100 to 280 seconds and no strike starts, so calm
                // weather only rechecks rarely.
                nextStrike = Time.time + UnityEngine.Random.Range(strikeInterval.x, strikeInterval.y) / severity;
                if (current.lightning > 0.05f)
                    StartCoroutine(Strike(player));
            }
            // Decays at 5 per second, so a full flash fades in 0.2 seconds unless a coroutine
            // raises it again.
            flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 5f);

            // Calm weather keeps 30 percent of the ambience volume, and being fully indoors takes
            // off a further 45 percent.
            ambienceSource.volume = ambienceVolume * GameSettings.AmbienceGain
                * Mathf.Lerp(0.3f, 1f, Mathf.Max(current.rain, current.ash))
                * (1f - 0.45f * indoor);
            thunderSource.volume = GameSettings.AmbienceGain;
            muffle.cutoffFrequency = Mathf.Lerp(22000f, 650f, indoor);

            Apply();
        }

        Color FlashTint
        {
            get { return Color.Lerp(new Color(0.75f, 0.8f, 1f), new Color(1f, 0.25f, 0.12f), current.ash); }
        }

        void Apply()
        {
            Color tint = FlashTint;
            // The flash lights the scene only in proportion to how far the player is outdoors.
            float outdoorFlash = flash * (1f - indoor);
            float light = 1f - Darkness;

            RenderSettings.fogColor = (current.fog + tint * outdoorFlash * 0.35f) * Mathf.Lerp(1f, 0.25f, Darkness);
            // Darkness 1 multiplies fog density by 2.5. Clearing at 1 or more takes off 40
            // percent.
            RenderSettings.fogDensity = current.fogDensity * (1f + Darkness * 1.5f) * (1f - 0.4f * Mathf.Clamp01(Clearing));

            Color ambient = (current.ambient + tint * outdoorFlash * 0.7f) * Mathf.Lerp(0.12f, 1f, light);
            RenderSettings.ambientLight = ambient;
            // Rebuilds the ambient probe from the flat colour, so probe-lit objects match
            // ambientLight.
            SphericalHarmonicsL2 probe = default(SphericalHarmonicsL2);
            probe.AddAmbientLight(ambient);
            RenderSettings.ambientProbe = probe;

            moon.color = Color.Lerp(current.moon, tint, outdoorFlash);
            // Being indoors cuts moon intensity by up to 60 percent, and a full outdoor flash adds
            // 3. The whole result scales with 1 - Darkness.
            moon.intensity = (current.moonIntensity * (1f - 0.6f * indoor) + outdoorFlash * 3f) * light;
            lantern.intensity = LanternIntensity * Mathf.Lerp(0.15f, 1f, light);

            if (cam != null)
                cam.backgroundColor = RenderSettings.fogColor;
        }

        /// <summary>
        /// Lights the sky with no bolt, damage or thunder. It does nothing while the component is
        /// inactive, because StartCoroutine needs an active component.
        /// </summary>
        public void SheetFlash(float strength = 1f)
        {
            if (isActiveAndEnabled)
                StartCoroutine(Sheet(Mathf.Clamp01(strength)));
        }

        /// <summary>
        /// Three pulses at full, 35 percent and 85 percent strength, timed in real time. Mathf.Max
        /// means a pulse never dims a brighter flash already in progress.
        /// </summary>
        IEnumerator Sheet(float strength)
        {
            flash = Mathf.Max(flash, strength);
            yield return new WaitForSecondsRealtime(0.08f);
            flash = Mathf.Max(flash, 0.35f * strength);
            yield return new WaitForSecondsRealtime(0.07f);
            flash = Mathf.Max(flash, 0.85f * strength);
        }

        IEnumerator Strike(Player player)
        {
            Vector3 origin = player != null ? player.Position : Vector3.zero;
            // A close strike needs a player who is mostly outdoors (indoor below 0.5) and a roll
            // under closeStrikeChance.
            bool close = player != null && indoor < 0.5f && UnityEngine.Random.value < closeStrikeChance;
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            // Close strikes land 10 to 22 units away and far ones 60 to 160, in a random
            // horizontal direction.
            float dist = close ? UnityEngine.Random.Range(10f, 22f) : UnityEngine.Random.Range(60f, 160f);
            Vector3 ground = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
            float groundY;
            // Only close strikes probe for the ground. Far strikes, and close ones where TryGround
            // fails, sit one unit below the player's origin.
            ground.y = close && World.TryGround(ground, origin.y - 1f, out groundY) ? groundY : origin.y - 1f;

            GameObject bolt = Bolt(ground, close ? 0.5f : 1.2f);
            // A flicker sequence: a full flash, a short dim gap with the bolt hidden, then a
            // second bright flash with the bolt shown again.
            flash = 1f;
            // Listeners receive the share of the flash that reaches the player: 1 outside, 0 fully
            // indoors.
            Flashed?.Invoke(1f - indoor);
            yield return new WaitForSecondsRealtime(0.07f);
            bolt.SetActive(false);
            flash = 0.3f;
            yield return new WaitForSecondsRealtime(0.06f);
            bolt.SetActive(true);
            flash = 0.9f;

            if (close)
            {
                EnemyRegistry.Query(ground, 5f, hits, false);
                // Walks a snapshot of hits and skips dead enemies. Each living enemy within 5
                // units takes closeStrikeDamage and a push of 8 away from the impact.
                foreach (Enemy enemy in hits.ToArray())
                {
                    if (!enemy.IsAlive)
                        continue;
                    Vector3 push = (enemy.Position - ground).normalized * 8f;
                    enemy.TakeDamage(closeStrikeDamage, true, push, default(EquipmentDamage), default(EquipmentAttack), Vector3.zero);
                }
            }

            yield return new WaitForSecondsRealtime(0.15f);
            Destroy(bolt);

            // Thunder lags the flash by distance at 140 units per second, so a strike 140 units
            // away is heard one second later.
            yield return new WaitForSecondsRealtime(dist / 140f);
            AudioClip clip = thunderClips[UnityEngine.Random.Range(0, thunderClips.Length)];
            // Random pitch from 0.85 to 1.1, lowered by up to a further 15 percent indoors.
            thunderSource.pitch = UnityEngine.Random.Range(0.85f, 1.1f) * (1f - 0.15f * indoor);
            // Far strikes get quieter with distance: about 0.73 of thunderVolume at 60 units and
            // 0.45 at 160. Close strikes play at full thunderVolume.
            thunderSource.PlayOneShot(clip, thunderVolume * (close ? 1f : Mathf.Lerp(0.9f, 0.45f, dist / 160f)));
        }

        GameObject Bolt(Vector3 ground, float width)
        {
            GameObject root = new GameObject("Lightning Bolt");
            root.transform.SetParent(transform, false);

            // The bolt top sits 140 units up with up to 15 units of sideways drift, so the trunk
            // leans.
            Vector3 top = ground + new Vector3(UnityEngine.Random.Range(-15f, 15f), 140f, UnityEngine.Random.Range(-15f, 15f));
            Vector3[] trunk = JaggedLine(top, ground, 16, 6f);
            Color color = Color.Lerp(new Color(0.85f, 0.9f, 1f), FlashTint, current.ash);
            AddLine(root.transform, trunk, width, color);

            // Two thinner branches start at trunk points 3 to 9. Each runs 20 to 45 units downward
            // with up to 25 units of sideways drift.
            for (int i = 0; i < 2; i++)
            {
                Vector3 start = trunk[UnityEngine.Random.Range(3, 10)];
                Vector3 end = start + new Vector3(UnityEngine.Random.Range(-25f, 25f), -UnityEngine.Random.Range(20f, 45f), UnityEngine.Random.Range(-25f, 25f));
                AddLine(root.transform, JaggedLine(start, end, 7, 4f), width * 0.45f, color);
            }

            Light strikeLight = new GameObject("Strike Light").AddComponent<Light>();
            strikeLight.transform.SetParent(root.transform, false);
            strikeLight.transform.position = ground + Vector3.up * 6f;
            strikeLight.type = LightType.Point;
            strikeLight.color = Color.Lerp(new Color(0.8f, 0.85f, 1f), FlashTint, current.ash);
            strikeLight.range = 45f;
            // Scaled by the outdoor fraction, so a fully indoor player gets no light from the
            // impact.
            strikeLight.intensity = 8f * (1f - indoor);
            return root;
        }

        /// <summary>
        /// Returns segments + 1 points running from one end to the other: segments 16 gives the
        /// trunk 17 points. The ends stay exact, and only the interior points get jitter, in x and
        /// z only.
        /// </summary>
        internal static Vector3[] JaggedLine(Vector3 from, Vector3 to, int segments, float jitter)
        {
            Vector3[] points = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                points[i] = Vector3.Lerp(from, to, (float)i / segments);
                if (i > 0 && i < segments)
                    points[i] += new Vector3(UnityEngine.Random.Range(-jitter, jitter), 0f, UnityEngine.Random.Range(-jitter, jitter));
            }
            return points;
        }

        internal static void AddLine(Transform parent, Vector3[] points, float width, Color color)
        {
            LineRenderer line = new GameObject("Bolt").AddComponent<LineRenderer>();
            line.transform.SetParent(parent, false);
            line.useWorldSpace = true;
            line.positionCount = points.Length;
            line.SetPositions(points);
            line.widthMultiplier = width;
            // The bolt colour comes from startColor and endColor over a shared white unlit
            // material.
            line.sharedMaterial = Prims.UnlitMat(Color.white);
            line.startColor = line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// Built on first access as three deterministic clips seeded 1 to 3, then reused.
        /// </summary>
        internal static AudioClip[] Thunder
        {
            get
            {
                if (generatedThunder != null)
                    return generatedThunder;
                generatedThunder = new AudioClip[3];
                for (int i = 0; i < generatedThunder.Length; i++)
                    generatedThunder[i] = MakeThunder(i + 1);
                return generatedThunder;
            }
        }

        internal static AudioClip Ambience
        {
            get
            {
                if (generatedAmbience == null)
                    generatedAmbience = MakeAmbience();
                return generatedAmbience;
            }
        }

        static AudioClip MakeThunder(int seed)
        {
            // 132300 samples at 22050 Hz make a 6-second mono clip.
            int length = 132300;
            float[] samples = new float[length];
            System.Random random = new System.Random(seed * 7919);
            float rumble = 0f, crack = 0f, peak = 0.0001f;
            float wobble = 1.5f + seed * 0.6f;
            for (int i = 0; i < length; i++)
            {
                float t = i / 22050f;
                float noise = (float)(random.NextDouble() * 2d - 1d);
                // Leaky integration of white noise gives a low, slowly wandering rumble. crack is
                // a one-pole low-pass of the same noise, for the brighter opening crack.
                rumble = (rumble + 0.02f * noise) / 1.02f;
                crack += (noise - crack) * 0.12f;
                // The crack dies away within a fraction of a second. The rumble swells over the
                // first few tenths of a second, then fades slowly, and roll adds a slow beating
                // that depends on the seed.
                float crackEnvelope = Mathf.Exp(-t * 10f);
                float rumbleEnvelope = (1f - Mathf.Exp(-t * 6f)) * Mathf.Exp(-t * 0.75f);
                float roll = 0.55f + 0.45f * Mathf.Sin(t * wobble + seed) * Mathf.Sin(t * 0.6f * wobble + seed * 2f);
                samples[i] = rumble * 6f * rumbleEnvelope * roll + crack * crackEnvelope * 0.8f;
                peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
            }
            for (int i = 0; i < length; i++)
                samples[i] *= 0.9f / peak;

            AudioClip clip = AudioClip.Create("Thunder " + seed, length, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }

        static AudioClip MakeAmbience()
        {
            // 220500 samples at 22050 Hz make 10 seconds. The crossfade trims 0.5 seconds, leaving
            // a 9.5-second loop.
            int length = 220500;
            float[] samples = new float[length];
            System.Random random = new System.Random(1234);
            float brown = 0f, smooth = 0f, peak = 0.0001f;
            for (int i = 0; i < length; i++)
            {
                float t = i / 22050f;
                float noise = (float)(random.NextDouble() * 2d - 1d);
                // smooth tracks the noise, so noise minus smooth is a high-passed hiss. brown uses
                // the same leaky integration as the thunder rumble.
                smooth += (noise - smooth) * 0.3f;
                float hiss = (noise - smooth) * 0.25f;
                brown = (brown + 0.02f * noise) / 1.02f;
                // Two slow sines at 0.2 and 0.3 Hz multiply into a swell that repeats every 10
                // seconds.
                float swell = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f / 10f * 2f) * Mathf.Sin(t * Mathf.PI * 2f / 10f * 3f + 1f);
                samples[i] = hiss + brown * 3f * swell;
                peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
            }

            // Crossfade the tail into the head so the loop is seamless.
            int fade = 11025;
            for (int i = 0; i < fade; i++)
            {
                float w = (float)i / fade;
                // At i = 0 the head sample equals the tail sample at length - fade. Cutting the
                // tail off there makes the end of the loop run straight into the start.
                samples[i] = samples[i] * w + samples[length - fade + i] * (1f - w);
            }
            for (int i = 0; i < length; i++)
                samples[i] *= 0.8f / peak;

            AudioClip clip = AudioClip.Create("Storm Ambience", length - fade, 1, 22050, false);
            float[] looped = new float[length - fade];
            Array.Copy(samples, looped, length - fade);
            clip.SetData(looped, 0);
            return clip;
        }
    }
}
