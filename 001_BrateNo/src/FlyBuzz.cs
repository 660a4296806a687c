/*
 * Plays a looping buzz on two audio sources that follow the houseflies nearest the player, and
 * also refreshes the swarm's bonk and spit counts. One host object is created after the first
 * scene loads and kept across later loads; Awake builds both sources, and Update runs Scan every
 * third frame to fill the nearest pair. Each voice keeps its fly until that fly leaves the nearest
 * pair, dies or changes Life, fades it out, then takes a nearest fly the other voice isn't
 * following. Pitch is recomputed each frame and glided toward, while volume follows a 0 to 1 level
 * per voice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The swarm's persistent sound: two looping voices that follow the flies nearest the player.
    /// Each voice is pitched by the fly's size and its speed toward the listener, rises while the
    /// fly winds up a bonk and higher still while it dashes, and wavers a little over time.
    /// </summary>
    public sealed class FlyBuzz : MonoBehaviour
    {
        private const int Voices = 2;

        /// <summary>Flies farther than this from the player are not voiced.</summary>
        private const float Range = 26f;

        private const float Loud = 0.42f;

        /// <summary>
        /// Scan runs only on frames whose count divides by 3, so the nearest pair can be up to two
        /// frames old.
        /// </summary>
        private const int NearestStride = 3;
        /// <summary>
        /// Each frame moves a level by dt over these times, so a voice rises from 0 to 1 in 0.2 s
        /// and drops from 1 to 0 in 0.12 s.
        /// </summary>
        private const float AttackSeconds = 0.2f;
        private const float ReleaseSeconds = 0.12f;
        /// <summary>
        /// The pitch of a fly of radius 0.5; each further 0.5 of radius lowers it by BaseSpread, so
        /// radius 0.75 gives 1.06 - 0.06 = 1.0.
        /// </summary>
        private const float BaseRatio = 1.06f;
        private const float BaseSpread = 0.12f;
        private const float BonkPitch = 1.22f;
        private const float DashPitch = 1.3f;
        private const float PitchWeave = 0.04f;
        private const float PitchRateHz = 1.7f;
        private const float PitchSeed = 3.1f;
        private const float PitchFollow = 10f;
        private const float OpenCutoff = 16000f;

        private static FlyBuzz instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Keeps a second call from creating a second host and doubling the buzz.
            if (instance != null)
            {
                return;
            }

            var host = new GameObject("Fly Buzz");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<FlyBuzz>();
        }

        private readonly AudioSource[] voice = new AudioSource[Voices];
        private readonly AudioLowPassFilter[] lowpass = new AudioLowPassFilter[Voices];
        /// <summary>
        /// The fly each voice follows, or null while the voice is free.
        /// </summary>
        private readonly Enemy[] riding = new Enemy[Voices];
        /// <summary>
        /// The fly's Life when the voice took it; a different value later counts as losing the fly.
        /// </summary>
        private readonly int[] ridingLife = new int[Voices];
        private readonly float[] level = new float[Voices];
        /// <summary>
        /// Zero marks a freshly taken fly, so its first pitch snaps to the target instead of
        /// gliding from the old fly's.
        /// </summary>
        private readonly float[] pitch = new float[Voices];
        /// <summary>
        /// Filled by Scan, nearest first; either slot may be null when fewer flies are in range.
        /// </summary>
        private readonly Enemy[] nearest = new Enemy[Voices];

        private void Awake()
        {
            for (int i = 0; i < Voices; i++)
            {
                var holder = new GameObject("Buzz " + i);
                holder.transform.SetParent(transform, false);

                var source = holder.AddComponent<AudioSource>();
                source.clip = Sfx.ClipFor(SfxId.FlyBuzz);
                source.loop = true;
                source.playOnAwake = false;
                // Doppler is off because the speed toward the ear already bends pitch below;
                // maxDistance matches the scan range.
                source.spatialBlend = 0.85f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 1.5f;
                source.maxDistance = Range;
                source.dopplerLevel = 0f;
                source.volume = 0f;
                voice[i] = source;
                lowpass[i] = holder.AddComponent<AudioLowPassFilter>();
                // Starts fully open; Sfx.Muffle adjusts it each frame the voice plays.
                lowpass[i].cutoffFrequency = OpenCutoff;
            }
        }

        private void Update()
        {
            var game = GameManager.Instance;
            var player = Player.Instance;
            // Levels drop to 0 so voices fade back in from silence, but riding is kept so the same
            // flies can resume. Scan is skipped too, so FlySwarm's counts are not refreshed while
            // this gate is closed.
            if (game == null || !game.WorldActive || player == null || Time.timeScale <= 0f
                || GameSettings.EffectsVolume <= 0f)
            {
                for (int i = 0; i < Voices; i++)
                {
                    level[i] = 0f;
                    if (voice[i].isPlaying)
                    {
                        voice[i].Pause();
                    }
                }

                return;
            }

            if (Time.frameCount % NearestStride == 0)
            {
                Scan(player.Position);
            }

            float dt = Time.deltaTime;
            Vector3 ear = Camera.main != null ? Camera.main.transform.position : player.Position;
            for (int i = 0; i < Voices; i++)
            {
                AudioSource voice = this.voice[i];
                Enemy holding = riding[i];
                // A voice keeps its fly only while it is alive, on the same Life and still one of
                // the two nearest.
                bool candidate = holding != null && holding.IsAlive && holding.Life == ridingLife[i]
                    && Array.IndexOf(nearest, holding) >= 0;
                if (candidate)
                {
                    level[i] = Mathf.MoveTowards(level[i], 1f, dt / AttackSeconds);
                    voice.transform.position = holding.Position;

                    Vector3 toEar = ear - holding.Position;
                    float speedToEar = Vector3.Dot(holding.FlyVelocity, toEar.normalized);
                    // For a radius 0.5 fly flying 9 toward the ear while winding up: 1.06 * (1 +
                    // min(9/45, 0.14)) * 1.22 ≈ 1.47, then the Perlin term scales it by 0.96 to
                    // 1.04.
                    float target = (BaseRatio - BaseSpread * (holding.Radius / 0.5f - 1f))
                        * (1f + Mathf.Clamp(speedToEar / 45f, -0.1f, 0.14f))
                        * (holding.IsFlyWindingUp ? BonkPitch
                            : holding.IsFlyDashing ? DashPitch : 1f)
                        * (1f - PitchWeave + PitchWeave * 2f * Mathf.PerlinNoise(Time.time * PitchRateHz, i * PitchSeed));
                    // At 60 fps the glide closes about 15% of the gap each frame.
                    pitch[i] = pitch[i] <= 0f
                        ? target : Mathf.Lerp(pitch[i], target, 1f - Mathf.Exp(-PitchFollow * dt));
                    voice.pitch = pitch[i];
                }
                else
                {
                    // A dead fly, or one whose Life has changed, cuts at once rather than fading
                    // over the release time.
                    bool lost = holding != null && (!holding.IsAlive || holding.Life != ridingLife[i]);
                    level[i] = lost ? 0f : Mathf.MoveTowards(level[i], 0f, dt / ReleaseSeconds);
                    if (level[i] <= 0f)
                    {
                        riding[i] = null;
                        // Take the nearest fly that the other voice isn't already following.
                        foreach (Enemy challenger in nearest)
                        {
                            // Comparing against both slots keeps the two voices off the same fly;
                            // this voice's slot was just cleared, so it never blocks itself.
                            if (challenger != null && challenger != riding[0] && challenger != riding[1])
                            {
                                riding[i] = challenger;
                                ridingLife[i] = challenger.Life;
                                pitch[i] = 0f;
                                voice.transform.position = challenger.Position;
                                // Start at a random point of the loop so the voices don't play in phase.
                                voice.timeSamples = UnityEngine.Random.Range(0, voice.clip.samples);
                                break;
                            }
                        }
                    }
                }

                voice.volume = Loud * level[i] * GameSettings.EffectsGain;
                // A just-taken fly still has level 0 here, so its voice starts on the next frame
                // once the attack lifts the level.
                if (level[i] > 0f && riding[i] != null)
                {
                    if (!voice.isPlaying)
                    {
                        voice.Play();
                    }

                    Sfx.Muffle(voice, lowpass[i]);
                }
                else if (voice.isPlaying && level[i] <= 0f)
                {
                    voice.Pause();
                }
            }
        }

        /// <summary>
        /// One pass over the live enemies: finds the two flies nearest the player within range and
        /// counts the flies bonking and spitting for the swarm's caps.
        /// </summary>
        private void Scan(Vector3 me)
        {
            // Both bounds start at Range squared, so only flies within range can fill a slot.
            float bestSq = Range * Range;
            float nextSq = bestSq;
            nearest[0] = nearest[1] = null;
            int bonking = 0;
            int spitting = 0;
            List<Enemy> all = EnemyRegistry.All;
            for (int i = 0; i < all.Count; i++)
            {
                var candidate = all[i];
                if (candidate.Definition.model != EnemyModel.Housefly)
                {
                    continue;
                }

                if (candidate.IsFlyBonking)
                {
                    // Every bonker counts, voiced or not.
                    bonking++;
                }

                if (candidate.IsFlySpitting)
                {
                    spitting++;
                }

                float d = (candidate.Position - me).sqrMagnitude;
                // With squared distances 9, 4 and 16 in turn: 9 fills slot 0, 4 pushes it to slot
                // 1 and takes slot 0, and 16 beats neither bound.
                if (d < bestSq)
                {
                    nextSq = bestSq;
                    nearest[1] = nearest[0];
                    bestSq = d;
                    nearest[0] = candidate;
                }
                else if (d < nextSq)
                {
                    nextSq = d;
                    nearest[1] = candidate;
                }
            }

            // Overwrites FlySwarm's claim counters with this fresh count of every housefly, in
            // range or not.
            FlySwarm.Recount(bonking, spitting);
        }
    }
}
