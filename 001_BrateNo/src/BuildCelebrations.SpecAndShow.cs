/*
 * Builds timed celebration shows around a player's figure and the particle effects they use. A
 * Spec holds the settings for one routine. Show reads it to build a CelebrationStage from the
 * player's animator and rig, always adds a Sigil and an Aura layer ahead of the spec's own layers,
 * and starts the body and arm moves. Each Tick call then fires poses, tumbles, sounds, beats and
 * the climax through forward-only cursors before ticking every layer, so Tick must get increasing
 * times and End must come after the last Tick. CelebrationParticles lazily builds one persistent
 * root holding three particle systems that Emit, Burst and Ring feed by hand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static partial class BuildCelebrations
    {
        /// <summary>
        /// BeatTimes uses the routine to pick default beats for Stomp and Conductor. When BeatSound
        /// is null, Stomp also gets a thud on every beat.
        /// </summary>
        public enum Routine : byte { Ascend, Rocket, Whirlwind, Roulette, Powerup, Backflip, Trance, Stand, Stomp, Hammer, Conductor, Swagger, Bowl }

        /// <summary>
        /// Named points on the figure, resolved through CelebrationStage.At. Flashes defaults to
        /// HandR, and Rings and Booms use Feet.
        /// </summary>
        public enum Anchor : byte { Feet, Centre, Chest, Head, Mouth, HandR, HandL, Hands, Above, Below }

        public enum Piece : byte
        {
            Cube, Orb, Blade, Coin, Flame, Feather, Rod, Spike, Shard, Card, Bone, Frame, Fin, Bee, Pin, Ring
        }

        public enum SwarmEnd : byte { Fling, Burst, Rise, Converge, Hold }

        public enum VortexEnd : byte { Explode, Collapse, Rise, Hold }

        public enum SpireEnd : byte { Flash, Fling, Hold }

        /// <summary>
        /// Plain settings for one show. Show reads them in its constructor and on every Tick, and
        /// none of it is changed there.
        /// </summary>
        public sealed class Spec
        {
            public Routine Routine;
            public float Height = 2.4f, Turns = 1f, Flips;
            /// <summary>
            /// Once t reaches this time, Late plays a single time, and only when an animator was
            /// found.
            /// </summary>
            public float LateAt = 2.1f;
            /// <summary>
            /// Arms starts in the Show constructor. Late is a second arm move that starts at
            /// LateAt.
            /// </summary>
            public ArmMove Arms, Late;
            public BodyPose Pose;
            /// <summary>
            /// The pose is applied once when t first reaches PoseAt, and only if Pose is not its
            /// default value. PoseFor is passed as the duration to ShowPose.
            /// </summary>
            public float PoseAt = 0.35f, PoseFor = 1.85f;
            /// <summary>
            /// Passed on to every ShowTumble call.
            /// </summary>
            public bool Cartwheels = true;
            /// <summary>
            /// Tumble times must be ascending, because the cursor in Tick stops at the first time
            /// not yet reached.
            /// </summary>
            public float[] Tumbles;
            /// <summary>
            /// Copied into the Sigil layer that every show gets.
            /// </summary>
            public int Points = 5, Step = 2;
            public int Runes = 8, Rays = 12;
            public float SigilRadius = 2.8f;
            /// <summary>
            /// Beat times must be ascending. If a tick at t = 1.2 follows Beats {0.5, 1.0}, both
            /// beats fire in that one tick, with indices 0 and 1.
            /// </summary>
            public float[] Beats;
            /// <summary>
            /// Indexed by beat number, so any beat past the end of this array shows no word.
            /// </summary>
            public string[] BeatWords;
            /// <summary>
            /// When set, this plays on each beat at a pitch that drops by 0.08 per beat, so beat 0
            /// plays at 1.0 and beat 3 at 0.76.
            /// </summary>
            public SfxId? BeatSound;
            public float CamFrom = -38f, CamTo = 38f;
            /// <summary>
            /// Said at the chest at the climax with the flag set to true. Null or empty says
            /// nothing.
            /// </summary>
            public string Word;
            public SfxId[] Boom;
            /// <summary>
            /// Item1 is the time. These are merged with the routine's shared sounds and then sorted
            /// by time in the Show constructor.
            /// </summary>
            public (float time, SfxId id, float vol, float pitch)[] Sounds;
            /// <summary>Layers beyond the sigil and the aura, which every show has.</summary>
            public Func<CelebrationLayer[]> Layers;

            /// <summary>Declared beat times, or the routine's defaults when none are given.</summary>
            public float[] BeatTimes => Beats ?? Routine switch
            {
                Routine.Stomp => StompBeats,
                Routine.Conductor => ConductBeats,
                _ => NoBeats
            };
        }

        /// <summary>Where a <see cref="Disc"/> sits relative to the figure.</summary>
        public enum DiscAt : byte { Behind, Chest, Above }

        /// <summary>
        /// One flat disc behind the figure, in front of its chest or above its head.
        /// </summary>
        public sealed class Disc : CelebrationLayer
        {
            /// <summary>
            /// Chooses one of three placements in Tick. Any value other than Behind or Chest falls
            /// through to the spot above the head.
            /// </summary>
            public DiscAt At;
            /// <summary>
            /// Size is the base width, From is when the grow-in starts, and Pulse is the relative
            /// size wobble (0.06 means ±6%).
            /// </summary>
            public float Size = 4f, From = 0.4f, Pulse = 0.06f;
            public bool Burst = true, Crisp;
            public Color Tint;
            private Transform body, halo;
            private Renderer rBody, rHalo;

            /// <summary>
            /// The halo quad is made before the body quad. The Tick(s, 0) call places both before
            /// the first frame draws.
            /// </summary>
            public override void Begin(CelebrationStage s)
            {
                // The glow sits just behind the disc.
                halo = s.Quad("Disc glow", s.DotMat, out rHalo);
                // With Crisp the body uses DiscMat. Otherwise it shares DotMat with the glow.
                body = s.Quad("Disc", Crisp ? s.DiscMat : s.DotMat, out rBody);
                Tick(s, 0);
            }
            public override void Tick(CelebrationStage s, float dt)
            {
                var c = s.Pick(Tint);
                // f rises from 0 over the 0.8 s after From. The alpha below clamps it with Min, so
                // a scale factor above 1 never pushes alpha past 1.
                float f = CelebrationStage.EaseOutBack(CelebrationStage.S(From, From + 0.8f, s.T));
                // burst ramps from 0 to 1 over the half second after the climax, and stays 0 when
                // Burst is off.
                float burst = Burst ? CelebrationStage.S(s.Climax, s.Climax + 0.5f, s.T) : 0;
                // With Size 4, f 1 and no burst, the pulse peak gives 4 × 1.06 = 4.24. During the
                // burst the size grows by a factor of 1 + ClimaxAt × burst.
                float size = Size * f * (1f + Pulse * Mathf.Sin(s.T * 9f)) * (1f + ClimaxAt * burst);
                // The disc fades out completely as burst reaches 1, and s.Out scales it further.
                float alpha = Mathf.Min(1f, f) * (1f - burst) * s.Out;
                // Placed along the camera's line to the chest; without a camera, along the figure's facing.
                var cam = s.Cam;
                // Unit vector from the chest toward the viewer, so "behind" and "in front" stay
                // relative to what is seen.
                var outward = cam != null ? (cam.transform.position - s.Chest).normalized : -s.Facing;
                // Behind sits 3.5 units away from the viewer and 1.2 up. Chest sits 0.35 toward
                // the viewer. Above sits 2.2 over the head.
                var at = At switch
                {
                    DiscAt.Behind => s.Chest - outward * 3.5f + Vector3.up * 1.2f,
                    DiscAt.Chest => s.Chest + outward * 0.35f,
                    _ => s.Head + Vector3.up * 2.2f
                };
                s.Face(body, at, size);
                // The glow is pushed 0.05 further from the viewer so it stays behind the disc, at
                // 2.4 times the disc's size.
                s.Face(halo, at - outward * 0.05f, size * 2.4f);
                // The body colour is brightened by 1.2, while the glow keeps the plain tint at 45%
                // of the alpha.
                s.Tint(rBody, new Color(c.r * 1.2f, c.g * 1.2f, c.b * 1.2f, alpha));
                s.Tint(rHalo, new Color(c.r, c.g, c.b, 0.45f * alpha));
            }
        }

        /// <summary>
        /// Camera-flash moments: at each time a screen flash, a pop and a spark burst at the anchor,
        /// with a shutter sound.
        /// </summary>
        public sealed class Flashes : CelebrationLayer
        {
            /// <summary>
            /// Times must be ascending. The cursor below never rewinds, so each time fires once per
            /// layer instance.
            /// </summary>
            public float[] Times = { 0.9f, 1.4f, 1.9f };
            public Anchor At = Anchor.HandR;
            public float Screen = 0.5f;
            public Color Tint = Color.white;
            private int next;

            public override void Tick(CelebrationStage s, float dt)
            {
                // A while loop, so several flash times passed within one long frame all fire.
                while (next < Times.Length && s.T >= Times[next])
                {
                    next++;
                    var at = s.At(At);
                    // Max keeps any stronger flash already set. Calm scales the flash to 40%, so
                    // the default 0.5 becomes 0.2.
                    s.Flash = Mathf.Max(s.Flash, s.Calm ? Screen * 0.4f : Screen);
                    s.FlashColor = Tint;
                    s.Pop(at, Tint, 9f, 14f);
                    CelebrationParticles.Burst(FxKind.Spark, at, Tint, 14, 6f, 0.18f, 0.35f, 0.1f, 0);
                    Sfx.Play(SfxId.Shutter, 0.6f, 1f, 0.05f);
                }
            }
        }

        public sealed class Rings : CelebrationLayer
        {
            public float Radius = 6f;
            public Color Tint;
            public bool OnBeats = true;
            /// <summary>
            /// Each beat spawns a larger ring. With Radius 6, beats 0, 1 and 2 give 3.6, 4.8 and
            /// 6.0, and the dust ring widens as 2.2 + i.
            /// </summary>
            public override void Beat(CelebrationStage s, int i)
            {
                if (!OnBeats) { return; }
                // Raised 0.15 above the feet anchor.
                var at = s.At(Anchor.Feet) + Vector3.up * 0.15f;
                LevelUpRing.Spawn(at, Radius * (0.6f + 0.2f * i), s.Pick(Tint));
                CelebrationParticles.Ring(FxKind.Puff, at, new Color(0.55f, 0.5f, 0.44f, 0.8f), 2.2f + i, 24,
                    0.45f, 0.45f);
            }
        }

        public sealed class Hoops : CelebrationLayer
        {
            /// <summary>
            /// The arrays are sized from Count in Begin, and Tick loops over Count, so Count must
            /// keep the value it had at Begin.
            /// </summary>
            public int Count = 3;
            public float Radius = 1.3f, Low = 0.1f, High = 2.3f, Speed = 0.6f, From = 0.4f;
            public bool Scan = true;
            public Color[] Tints;
            private Transform[] rings;
            private Renderer[] rends;

            public override void Begin(CelebrationStage s)
            {
                rings = new Transform[Count];
                rends = new Renderer[Count];
                for (int i = 0; i < Count; i++)
                {
                    rings[i] = s.Make("Hoop", AuraShapes.Halo, s.BeamMat, out rends[i]);
                }
                Tick(s, 0);
            }
            public override void Tick(CelebrationStage s, float dt)
            {
                float burst = CelebrationStage.S(s.Climax, s.Climax + 0.45f, s.T);
                for (int i = 0; i < Count; i++)
                {
                    // For Count 3, f is 0, 1/3 and 2/3. Hoop appear times are then 0.4, 0.5 and
                    // 0.6 with the default From.
                    float f = (float)i / Count;
                    float appear = CelebrationStage.EaseOutBack(CelebrationStage.S(From + f * 0.3f, From + f * 0.3f + 0.4f, s.T)) * s.Out;
                    // Scanning hoops swing between Low and High with period 1/Speed seconds,
                    // phase-shifted by f. Fixed hoops stack from Low upward and never reach High,
                    // since f peaks at (Count-1)/Count.
                    float height = Scan ? Mathf.Lerp(Low, High, 0.5f + 0.5f * Mathf.Sin((s.T * Speed + f) * Mathf.PI * 2)) : Mathf.Lerp(Low, High, f);
                    // The climax burst grows each hoop up to six times its radius while it fades.
                    float r = Radius * appear * (1f + 0.06f * Mathf.Sin(s.T * 7f + i)) * (1f + 5f * burst);
                    rings[i].SetPositionAndRotation(s.ModelFeet + Vector3.up * height,
                        Quaternion.Euler(0, s.T * 80f * (i % 2 == 0 ? 1 : -1), 0));
                    // The floor of 0.001 keeps the scale from reaching zero before the hoop
                    // appears.
                    rings[i].localScale = Vector3.one * Mathf.Max(0.001f, r);
                    var c = s.Pick(Tints, i);
                    s.Tint(rends[i], new Color(c.r * 1.5f, c.g * 1.5f, c.b * 1.5f, Mathf.Min(1f, appear) * (1f - burst)));
                }
            }
        }

        public sealed class Booms : CelebrationLayer
        {
            /// <summary>
            /// PerBeat booms go off at random spots on each beat. AtClimax booms go off in an
            /// evenly spaced ring at the climax.
            /// </summary>
            public int PerBeat = 3, AtClimax = 8;
            public float Radius = 4f;
            public Color[] Tints;
            public override void Beat(CelebrationStage s, int i)
            {
                // Each boom lands at 50–100% of Radius, at a random angle around the feet.
                for (int k = 0; k < PerBeat; k++) { Boom(s, Radius * UnityEngine.Random.Range(0.5f, 1f), UnityEngine.Random.value * 360f, k); }
            }
            public override void Climax(CelebrationStage s)
            {
                float at = UnityEngine.Random.value * 360f;
                // The ring starts at a random angle. For 8 booms that gives a 45-degree spacing,
                // and Max(1, …) keeps the divisor from being zero.
                for (int i = 0; i < AtClimax; i++) { Boom(s, Radius, at + i * 360f / Mathf.Max(1, AtClimax), i); }
            }
            private void Boom(CelebrationStage s, float r, float deg, int n)
            {
                var at = s.At(Anchor.Feet)
                    + Quaternion.Euler(0, deg, 0) * Vector3.forward * r;
                // Each boom is snapped to the ground height at its spot, so it sits on slopes.
                at.y = s.GroundAt(at);
                var c = s.Pick(Tints, n);
                CelebrationParticles.Burst(FxKind.Spark, at + Vector3.up * 0.5f, c, 18, 8f, 0.28f, 0.5f, 0.3f, 0.4f);
                CelebrationParticles.Burst(FxKind.Spark, at + Vector3.up * 0.5f, Color.Lerp(c, Color.white, 0.6f), 8, 4f, 0.2f, 0.3f, 0.2f, 0.3f);
                CelebrationParticles.Burst(FxKind.Puff, at + Vector3.up * 0.6f, new Color(0.22f, 0.2f, 0.2f, 0.8f), 8, ClimaxAt,
                    1f, 1.1f, 0.4f, 0.6f);
                CelebrationParticles.Burst(FxKind.Debris, at, new Color(0.25f, 0.2f, 0.16f), 5, 7f, 0.13f, 0.9f, 0.2f, 0.9f);
                s.Pop(at + Vector3.up * 1f, c, 6f, 10f);
                // Only the first three booms of a batch play a sound. A climax of 8 booms
                // therefore plays three booms' worth of sound.
                if (n < 3) { Sfx.Play(SfxId.FireballBoom, 0.45f, UnityEngine.Random.Range(0.8f, 1.15f), 0.05f); }
            }
        }

        // --- the show --------------------------------------------------------------------------

        public sealed class Show
        {
            public readonly Spec Spec;
            public readonly CelebrationStage Stage;
            /// <summary>
            /// The current showpiece, recomputed every Tick. Lift exposes its lift value.
            /// </summary>
            private WalkAnimator.Showpiece body = WalkAnimator.Showpiece.Idle;
            private readonly List<CelebrationLayer> layers = new List<CelebrationLayer>();
            private readonly WalkAnimator anim;
            private readonly Action<string, Vector3, bool> say;
            /// <summary>
            /// Kept sorted by time so the sound cursor can stop at the first entry not yet due.
            /// </summary>
            private readonly List<(float, SfxId, float, float)> sounds = new List<(float, SfxId, float, float)>();
            /// <summary>
            /// Forward-only cursors into the beats, the tumbles and the sorted sounds.
            /// </summary>
            private int beat, tumble, sound;
            private bool climaxed, lateDone, poseDone;
            /// <summary>
            /// Static and never cleared here, so only the first layer exception across all shows is
            /// logged.
            /// </summary>
            private static bool warned;

            /// <summary>
            /// The animator and rig come from the kit when it has them, otherwise from a child
            /// search. The stage follows the animator's transform, falling back to the player's.
            /// </summary>
            public Show(Spec spec, Player player, Color color, Action<string, Vector3, bool> say)
            {
                Spec = spec;
                this.say = say;
                var kit = player.Kit;
                anim = kit != null && kit.ModelAnimator != null ? kit.ModelAnimator : player.GetComponentInChildren<WalkAnimator>();
                var rig = kit != null && kit.ModelRig != null ? kit.ModelRig : player.GetComponentInChildren<CharacterRig>();
                Stage = new CelebrationStage(player, anim != null ? anim.transform : player.transform, rig, color, ClimaxAt, Length);
                // the sigil and the aura are not optional — every show has them; the rest are its own
                layers.Add(new Sigil { Points = spec.Points, Step = spec.Step, Runes = spec.Runes, Rays = spec.Rays, Radius = spec.SigilRadius });
                layers.Add(new Aura());
                if (spec.Layers != null) { layers.AddRange(spec.Layers()); }
                // The loop runs over a copy, so a layer whose Begin throws can be removed from the
                // list without breaking the iteration.
                foreach (var l in layers.ToArray())
                {
                    try { l.Begin(Stage); }
                    catch (Exception e) { Warn(e); layers.Remove(l); }
                }
                // shared sting per routine first, then the spec's own additions
                sounds.AddRange(RoutineSounds(spec));
                if (spec.Sounds != null) { sounds.AddRange(spec.Sounds); }
                // The cursor in Tick assumes ascending times, and routine sounds and spec sounds
                // each come in their own order, so they are sorted together here.
                sounds.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                // Without an animator, the show runs its effects with no body, pose, arm or tumble
                // moves.
                if (anim != null)
                {
                    body = Body(spec, 0);
                    anim.Show(body);
                    if (spec.Arms != null) { anim.PlayShow(spec.Arms, Stage.Facing); }
                }
            }

            public float Lift => body.Lift;

            /// <summary>
            /// Returns true only on the tick where t first reaches ClimaxAt. The body and the
            /// layers update after every event of the tick, so they see that tick's beats and
            /// climax.
            /// </summary>
            public bool Tick(float t, float dt)
            {
                Stage.T = t;
                bool climax = false;
                if (anim != null)
                {
                    // A Pose left at its default value means the spec has no pose.
                    if (!poseDone && Spec.Pose != default && t >= Spec.PoseAt)
                    {
                        poseDone = true;
                        anim.ShowPose(Spec.Pose, Spec.PoseFor);
                    }
                    if (!lateDone && Spec.Late != null && t >= Spec.LateAt)
                    {
                        lateDone = true;
                        anim.PlayShow(Spec.Late, Stage.Facing);
                    }
                    var falls = Spec.Tumbles;
                    // Each tumble also puffs a small dust ring at the feet.
                    while (falls != null && tumble < falls.Length && t >= falls[tumble])
                    {
                        tumble++;
                        anim.ShowTumble(0.55f, Spec.Cartwheels);
                        CelebrationParticles.Ring(FxKind.Puff, Stage.At(Anchor.Feet), new Color(0.55f, 0.5f, 0.44f, 0.8f),
                            1.2f, 14, 0.35f, 0.35f);
                    }
                }
                while (sound < sounds.Count && t >= sounds[sound].Item1)
                {
                    var (_, id, vol, pitch) = sounds[sound++];
                    Sfx.Play(id, vol, pitch, 0.03f);
                }
                var beats = Spec.BeatTimes;
                while (beat < beats.Length && t >= beats[beat])
                {
                    int i = beat++;
                    // A failing Beat is logged but the layer stays. Only failures in Begin or Tick
                    // remove a layer.
                    foreach (var l in layers)
                    {
                        try { l.Beat(Stage, i); } catch (Exception e) { Warn(e); }
                    }
                    if (Spec.BeatWords != null && i < Spec.BeatWords.Length) { say?.Invoke(Spec.BeatWords[i], Stage.Head + Vector3.up * 0.5f, false); }
                    if (Spec.BeatSound != null) { Sfx.Play(Spec.BeatSound.Value, 0.8f, 1f - 0.08f * i); }
                    else if (Spec.Routine == Routine.Stomp) { Sfx.Play(SfxId.Thud, 0.8f, 0.75f + 0.05f * i); }
                    ThirdPersonCamera.Shake(0.18f);
                }
                // Runs once. Layers get Climax before the word is said.
                if (!climaxed && t >= ClimaxAt)
                {
                    climaxed = true;
                    climax = true; // the caller owns the moment-of-truth effects
                    foreach (var l in layers)
                    {
                        try { l.Climax(Stage); } catch (Exception e) { Warn(e); }
                    }
                    if (!string.IsNullOrEmpty(Spec.Word)) { say?.Invoke(Spec.Word, Stage.Chest, true); }
                }
                body = Body(Spec, t);
                if (anim != null) { anim.Show(body); }
                // RemoveAt(i--) steps back so the layer that shifts into slot i is not skipped.
                for (int i = 0; i < layers.Count; i++)
                {
                    try { layers[i].Tick(Stage, dt); }
                    catch (Exception e) { Warn(e); layers.RemoveAt(i--); }
                }
                return climax;
            }

            /// <summary>
            /// Ends the animator show and disposes the stage. It is meant to be called once, after
            /// the last Tick.
            /// </summary>
            public void End()
            {
                if (anim != null) { anim.EndShow(); }
                Stage.Dispose();
            }
            private static void Warn(Exception e)
            {
                if (warned) { return; }
                warned = true;
                Debug.LogException(e);
            }
        }
    }

    // --- particles -------------------------------------------------------------------------

    // Three systems in one persistent root, all of them unscaled-time, looping off.
    public static class CelebrationParticles
    {
        /// <summary>
        /// Built on first use by System and shared by every show.
        /// </summary>
        private static ParticleSystem debris, puff, spark;
        private static Transform root;

        /// <summary>
        /// Clears the cached references when the runtime starts, so System builds fresh objects
        /// instead of reusing ones from an earlier run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { spark = null; puff = null; debris = null; root = null; }

        /// <summary>
        /// Size is jittered to 75–125% and lifetime to 75–120%. Debris also gets a random
        /// orientation and a spin of up to 720 degrees per second.
        /// </summary>
        public static void Emit(FxKind kind, Vector3 at, Vector3 velocity, Color color, float size, float life)
        {
            ParticleSystem ps = System(kind);
            if (ps == null) { return; }
            var p = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = velocity,
                startSize = size * UnityEngine.Random.Range(0.75f, 1.25f),
                startLifetime = life * UnityEngine.Random.Range(0.75f, 1.2f),
                startColor = color
            };
            if (kind == FxKind.Debris)
            {
                p.rotation3D = new Vector3(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f));
                p.angularVelocity3D = UnityEngine.Random.insideUnitSphere * 720f;
            }
            ps.Emit(p, 1);
        }

        /// <summary>
        /// Every particle starts within spread of the point and moves in a random direction at
        /// 0.45–1.1 times speed. up is added before scaling by speed, so up 0.4 with speed 8 adds
        /// 3.2 upward.
        /// </summary>
        public static void Burst(FxKind kind, Vector3 at, Color color, int count, float speed, float size, float life,
            float spread = 0.10f, float up = 0)
        {
            for (int i = 0; i < count; i++)
            {
                var dir = UnityEngine.Random.onUnitSphere;
                Emit(kind, at + UnityEngine.Random.insideUnitSphere * spread,
                    (dir * UnityEngine.Random.Range(0.45f, 1.1f) + Vector3.up * up) * speed, color, size, life);
            }
        }

        /// <summary>
        /// Particles are spaced evenly around a horizontal circle, 15 degrees apart for 24 of them.
        /// Each starts 0.3 out and flies at radius × 2.4 outward with a slight lift.
        /// </summary>
        public static void Ring(FxKind kind, Vector3 at, Color color, float radius, int count, float size, float life = 0.5f)
        {
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2 / count;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Emit(kind, at + dir * 0.3f, dir * radius * 2.4f + Vector3.up * 0.4f, color, size, life);
            }
        }

        /// <summary>
        /// Builds the root and all three systems on the first call after a reset.
        /// </summary>
        private static ParticleSystem System(FxKind kind)
        {
            if (root == null)
            {
                var go = new GameObject("Build moment particles (persistent)");
                UnityEngine.Object.DontDestroyOnLoad(go);
                root = go.transform;
                debris = Create("Debris", 2.2f, true);
                puff = Create("Puff", -0.15f, false);
                spark = Create("Spark", 0, false);
            }
            // Any kind other than Debris or Puff goes to the spark system.
            return kind == FxKind.Debris ? debris : kind == FxKind.Puff ? puff : spark;
        }

        /// <summary>
        /// Emission and shape are disabled, so particles come only from Emit. Play is called at the
        /// end so that emitted particles simulate.
        /// </summary>
        private static ParticleSystem Create(string name, float gravity, bool mesh)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = 4000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Debris falls at 2.2 gravity, puffs drift slightly upward at -0.15, and sparks ignore
            // gravity.
            main.gravityModifier = gravity;
            main.startRotation3D = mesh;
            main.useUnscaledTime = true;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var grow = ps.sizeOverLifetime;
            grow.enabled = true;
            // Mesh debris shrinks to 20% over its life. Soft particles start at 60% size, peak at
            // 30% of their life, and end at 130%.
            grow.size = new ParticleSystem.MinMaxCurve(1f, mesh ? AnimationCurve.Linear(0, 1, 1, 0.2f)
                : new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1, 1.3f)));
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var g = new Gradient();
            // Alpha stays full until 60% of the lifetime, then fades to zero.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 0.6f), new GradientAlphaKey(0, 1) });
            fade.color = g;
            var drag = ps.limitVelocityOverLifetime;
            drag.enabled = true;
            // The limit is set so high that this module acts only as drag: light for debris,
            // strong for puffs and sparks.
            drag.limit = 1000f;
            drag.drag = mesh ? 0.3f : 1.6f;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            var shader = Shader.Find("Sprites/Default");
            // An unlit material is the fallback when the sprite shader cannot be found.
            var material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            material.name = "Build moment " + name;
            if (mesh)
            {
                pr.renderMode = ParticleSystemRenderMode.Mesh;
                // A primitive cube is created only to borrow its mesh, then destroyed.
                var shell = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pr.mesh = shell.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(shell);
                material.mainTexture = Texture2D.whiteTexture;
            }
            else
            {
                material.mainTexture = Shapes.SoftDot;
            }
            pr.sharedMaterial = material;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }
    }
}
