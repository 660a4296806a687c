using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    /// <summary>A live monster that can front for the menu, animated through <see cref="MonsterBody"/>. A
    /// <see cref="Restless"/> one turns quickly and attacks on its own timer; otherwise it turns slowly and keeps still.</summary>
    public class MenuMob : MonoBehaviour
    {
        /// <summary>Snare hoops held by a body bound by the net.</summary>
        const int SnareRings = 4;

        /// <summary>Dirt thrown up when it emerges.</summary>
        static readonly Color DirtColor = new Color(.16f, .13f, .10f);

        /// <summary>The gold of a snare ring.</summary>
        static readonly Color RopeColor = new Color(.82f, .68f, .42f);

        /// <summary>Models that have already been assembled once.</summary>
        static readonly HashSet<EnemyModel> baked = new HashSet<EnemyModel>();

        /// <summary>The frame on which a model was first assembled; other models not yet assembled wait for a later frame.</summary>
        static int bakeFrame = -1;

        public EnemyModel Model { get; private set; }

        /// <summary>Multiplier on the size of the model.</summary>
        float scale = 1f;

        /// <summary>True turns it quickly and lets it attack on its own timer; false turns it slowly and never attacks
        /// on its own.</summary>
        public bool Restless = true;

        /// <summary>What it faces while set.</summary>
        public Transform Foe;

        /// <summary>Where it looks when it has no foe and is not striking.</summary>
        public Vector3 Gaze;

        MonsterSpecies species;
        MonsterBody body;
        Transform visual;
        Transform[] rings;

        Vector3 home, lastPos, velocity, strikeAt;
        float height;       // a height the caller asked for, overriding scale when positive
        float wakeAt, spawn, attack = -1f, nextAttack;
        float death = -1f, sink;
        float flash;
        bool knocked, hurled, striking;
        Coroutine shuffle;

        /// <summary>Clears the static state when play starts without a domain reload.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // With domain reload off, static fields survive between play sessions; without this,
            // models baked last session would skip the per-frame gate.
            baked.Clear();
            bakeFrame = -1;
        }

        public static MenuMob Create(Transform parent, EnemyModel model, Vector3 position, Transform foe,
                                     float delay, float scale = 1f, float height = 0f)
        {
            var go = new GameObject(model.ToString());
            go.transform.SetParent(parent, false);
            go.transform.position = position;

            var mob = go.AddComponent<MenuMob>();
            mob.Model = model;
            mob.Foe = foe;
            mob.home = position;
            mob.scale = scale;
            mob.height = height;
            mob.wakeAt = Time.time + delay;

            // Facing the foe from the start keeps it from visibly turning while it rises.
            if (foe != null) go.transform.rotation = Quaternion.LookRotation(Flat(foe.position - position));
            return mob;
        }

        public bool Loud { get; set; }

        /// <summary>The ground point it stands on.</summary>
        public Vector3 Feet => transform.position;
        /// <summary>Half its height above the feet, or .8 before it has risen.</summary>
        public Vector3 Center => transform.position + Vector3.up * (species != null ? species.HalfHeight * scale : .8f);
        public SkinnedMeshRenderer Skin => body == null ? null : body.Renderer;

        /// <summary>True once it has emerged, is not knocked and is not mid-attack.</summary>
        public bool Ready => body != null && !Emerging && !knocked && attack < 0;

        /// <summary>
        /// Reads species, so it must only be evaluated after Rise has set it; Ready guards this by
        /// checking body first.
        /// </summary>
        bool Emerging => spawn < species.SpawnDuration;

        bool Rise()
        {
            if (Time.time < wakeAt) return false;

            // Only one model not yet assembled is built per frame, so the cost is spread out.
            if (!baked.Contains(Model))
            {
                // Returning false here leaves body null, so Update calls Rise again next frame; a
                // second uncached model waits until a frame no other model has claimed, and models
                // already in the set skip this gate entirely.
                if (bakeFrame == Time.frameCount) return false;   // someone else pays this frame; later models wait for their own
                bakeFrame = Time.frameCount;
                // The model is marked before it is built, so any other mob of the same model may
                // rise on this same frame without waiting.
                baked.Add(Model);
            }

            species = EnemyModels.Get(Model);
            // A positive height overrides the scale passed to Create; for example HalfHeight .5
            // and height 2 gives scale 2.
            if (height > 0) scale = height / (species.HalfHeight * 2f);
            visual = new GameObject("Model").transform;
            visual.SetParent(transform, false);
            visual.localScale = Vector3.one * scale;
            body = new MonsterBody(species, visual);
            nextAttack = Time.time + Random.Range(1.5f, 5f);
            Emerge();
            return true;
        }

        void Emerge()
        {
            body.Reset();
            body.Renderer.sharedMaterial = species.Rig.Normal;
            spawn = 0f;
            death = -1f;
            sink = 0f;
            attack = -1f;
            flash = 0f;
            lastPos = transform.position;
            velocity = Vector3.zero;
            PlaceVisual();
            Animate(0.016f);

            var r = species.Radius * scale;
            Fx.Burst(FxKind.Debris, Feet + Vector3.up * .2f, DirtColor,
                     Mathf.Clamp(Mathf.RoundToInt(r * 14f), 6, 40), 3f + r * 1.5f, .12f + r * .05f, .8f, r);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // A zero delta, as when the game is paused, would divide by zero in the velocity
            // below.
            if (dt <= 0f) return;

            if (body == null && !Rise()) return;

            var pos = transform.position;
            // Velocity comes from the root's own movement, so shuffles and knocks both drive the
            // body's locomotion without being told.
            velocity = (pos - lastPos) / dt;
            lastPos = pos;

            if (flash > 0f)
            {
                flash -= dt;
                // Restores the normal material once the white flash set by Hit runs out.
                if (flash <= 0f) body.Renderer.sharedMaterial = species.Rig.Normal;
            }

            if (Emerging) spawn += dt;
            else if (!knocked)
            {
                var toTarget = Flat(Target - pos);
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(toTarget), (Restless ? 300f : 25f) * dt);

                // Only a restless one attacks on its own.
                if (Restless && attack < 0f && Time.time >= nextAttack)
                {
                    attack = 0f;
                    // The next attack starts counting only after this one's whole duration, so
                    // timed attacks never overlap.
                    nextAttack = Time.time + species.AttackDuration + Random.Range(2.5f, 6f);
                }
            }

            if (attack >= 0f)
            {
                attack += dt / species.AttackDuration;
                // Attack runs from 0 to 1 over AttackDuration; -1 means no attack is in progress.
                if (attack >= 1f) { attack = -1f; striking = false; }
            }
            if (death >= 0f) death += dt;

            PlaceVisual();
            Animate(dt);
        }

        /// <summary>Where it should be facing or reaching: the strike point while striking, else the foe while it has
        /// one, else its gaze.</summary>
        Vector3 Target
        {
            get
            {
                if (striking) return strikeAt;
                if (Foe != null) return Foe.position;
                return Gaze;
            }
        }

        /// <summary>Hands its motion, its target and its attack, spawn and death progress to the body.</summary>
        void Animate(float dt)
        {
            var target = Target;
            var to = target - transform.position;
            to.y = 0;
            var input = new MonsterInput
            {
                Dt = dt, Time = Time.time,
                Velocity = velocity, Speed = new Vector2(velocity.x, velocity.z).magnitude,
                ToTarget = to, Distance = to.magnitude, Target = target, GroundY = 0f,
                Attack = attack, Spawn = Mathf.Clamp01(spawn / species.SpawnDuration),
                Death = death, Hurled = hurled,
            };
            body.Animate(ref input);
        }

        /// <summary>Sits the model under the root. It rises out of the ground while emerging, and sinking eases the dead
        /// down into the ground rather than vanishing.</summary>
        void PlaceVisual()
        {
            float r = species.HalfHeight * scale;
            float y = 0f;
            // Starts 2.2 times the half height plus .3 underground and rises with a slight
            // overshoot before settling at zero.
            if (Emerging) y -= (r * 2.2f + .3f) * (1f - ProcAnim.EaseOutBack(Mathf.Clamp01(spawn / species.SpawnDuration), 1.2f));
            // Sinks to 80 percent of the full height plus .4 at sink 1.
            if (sink > 0f) y -= ProcAnim.Smooth01(sink) * (r * 2f + .4f) * .8f;
            visual.localPosition = new Vector3(0f, y, 0f);
        }

        void Bleed(Vector3 at, int count, float speed)
        {
            Fx.Burst(FxKind.Debris, at, species.BloodColor, count, speed,
                     .07f * scale, .5f, species.Radius * scale * .5f);
        }

        public void Hit(Vector3 direction, float amount = 1f)
        {
            if (body == null || death >= 0f) return;
            direction.y = 0;
            // A direction with no horizontal part falls back to pushing it backward; the push
            // strength is .8 at the default amount of 1.
            body.Hit(direction.sqrMagnitude > .001f ? direction.normalized : -transform.forward, .35f + amount * .45f);

            // A brief white flash.
            flash = .08f;
            // Hitting again during a flash only restarts the .08 second timer.
            body.Renderer.sharedMaterial = Prims.Mat(Color.white);
            // Four debris particles at the default amount.
            Bleed(Center, 2 + Mathf.RoundToInt(amount * 2f), 3f);
        }

        /// <summary>Fits the snare rings: one per hoop, tilted at random about its body and shown up to <paramref name="stacks"/>.</summary>
        public void SetSnare(int stacks)
        {
            if (rings == null)
            {
                // Nothing is built for zero stacks or before it has risen, so a later call can
                // still build the rings.
                if (stacks <= 0 || species == null) return;
                rings = new Transform[SnareRings];
                float diameter = species.Radius * scale * 2f + .25f;
                for (int i = 0; i < rings.Length; i++)
                {
                    // Four rings spaced .16 apart, centred on the body's middle: offsets -.24,
                    // -.08, .08, .24.
                    float y = species.HalfHeight * scale + (i - 1.5f) * .16f;
                    rings[i] = ModelKit.MeshPart(transform, ModelKit.Torus, RopeColor,
                                                 new Vector3(0, y, 0), new Vector3(diameter, .9f, diameter),
                                                 new Vector3(Random.Range(-14f, 14f), 0, Random.Range(-14f, 14f)), false, "Snare");
                }
            }
            // Stacks above four show all rings; zero or less hides them all.
            for (int i = 0; i < rings.Length; i++) rings[i].gameObject.SetActive(i < stacks);
        }

        /// <summary>Slides to <paramref name="target"/> (at its own height) over <paramref name="duration"/> and stands
        /// there. Ignored while it is knocked.</summary>
        public void Shuffle(Vector3 target, float duration)
        {
            if (knocked) return;
            if (shuffle != null) StopCoroutine(shuffle);
            shuffle = StartCoroutine(ShuffleRoutine(target, duration));
        }

        /// <summary>Walks back to where it was created.</summary>
        public void ReturnHome(float duration = .6f) => Shuffle(home, duration);

        IEnumerator ShuffleRoutine(Vector3 target, float duration)
        {
            var from = transform.position;
            // Keeps its current height so only the ground position moves.
            target.y = from.y;
            for (var t = 0f; t < duration; t += Time.deltaTime)
            {
                transform.position = Vector3.Lerp(from, target, ProcAnim.Smooth01(t / duration));
                yield return null;
            }
            // Snaps exactly onto the target, since the loop stops short of t equal to duration.
            transform.position = target;
            shuffle = null;
        }

        /// <summary>Flung along <paramref name="velocity"/> for <paramref name="flightTime"/>, spinning, then falls dead,
        /// sinks and emerges again at home.</summary>
        public void Knock(Vector3 velocity, float flightTime, float spinSpeed = 900f)
        {
            if (knocked) return;
            // Stopping the shuffle first keeps it from writing the position while the flight moves
            // the root.
            if (shuffle != null) { StopCoroutine(shuffle); shuffle = null; }   // a shuffle and a knock must not both own its position
            StartCoroutine(KnockRoutine(velocity, flightTime, spinSpeed));
        }

        IEnumerator KnockRoutine(Vector3 velocity, float flightTime, float spinSpeed)
        {
            knocked = true;
            hurled = true;
            attack = -1f;
            striking = false;
            // Marks the emerge as finished, so PlaceVisual stops pulling the model underground and
            // Update stops advancing spawn during the flight.
            if (species != null) spawn = species.SpawnDuration; // no emerge micro-anim mid-flight

            var start = transform.position;
            var t = 0f;
            while (t < flightTime)
            {
                float k = t / flightTime;
                // The arc peaks .6 above the straight path at the flight's midpoint, where k is .5
                // and the sine is 1.
                transform.position = start + velocity * t + Vector3.up * Mathf.Sin(k * Mathf.PI) * .6f;
                transform.Rotate(0, spinSpeed * .5f * Time.deltaTime, 0, Space.World);
                yield return null;
                t += Time.deltaTime;
            }

            var at = transform.position;
            // Drops it back to the height it started from, since the arc may leave it off the
            // ground when the loop ends.
            transform.position = new Vector3(at.x, start.y, at.z);

            hurled = false;
            // With no body, the mob was knocked before it rose, so it skips the death and only
            // returns home.
            if (body != null)
            {
                var dir = velocity.sqrMagnitude > .01f ? velocity.normalized : -transform.forward;
                dir.y = 0;
                body.DeathDir = transform.InverseTransformDirection(dir);
                death = 0f;
                SetSnare(0);
                Bleed(Center, 9, 4.5f);
                if (Loud) Sfx.Play(SfxId.Squelch, .35f, .85f, .06f);

                // Death and sink are capped at 1.3 and .7 seconds, so a slow species still
                // respawns within about 2.25 seconds of landing.
                yield return new WaitForSeconds(Mathf.Min(species.DeathDuration, 1.3f));
                float s = Mathf.Min(species.SinkDuration, .7f);
                for (var e = 0f; e < s; e += Time.deltaTime) { sink = e / s; yield return null; }
                sink = 1f;
                yield return new WaitForSeconds(.25f);
            }

            // Back to where it was created, facing its foe, and emerging again.
            transform.position = home;
            if (Foe != null) transform.rotation = Quaternion.LookRotation(Flat(Foe.position - home));
            // Emerge resets death, sink, attack and flash, so the mob rises again from underground
            // at home.
            if (body != null) Emerge();
            SetSnare(0);
            // Cleared last, so Shuffle and Knock stay ignored and Ready stays false until the
            // respawn is fully set up.
            knocked = false;
        }

        /// <summary>Starts an attack at a point on the ground in front of it. False while it is not <see cref="Ready"/>,
        /// so a caller can wait on <see cref="Ready"/> instead.</summary>
        public bool Strike()
        {
            if (!Ready) return false;
            attack = 0f;
            striking = true;
            // The point lies two units beyond the edge of its body, straight ahead on the ground.
            strikeAt = transform.position + transform.forward * (species.Radius * scale + 2f);
            strikeAt.y = 0;
            return true;
        }

        /// <summary>A baked copy of the body as it stands right now, in <paramref name="parent"/>, in a glowing material
        /// of <paramref name="color"/>. Null before the rig has risen.</summary>
        public Transform Snapshot(Transform parent, Color color)
        {
            if (body == null) return null;
            var mesh = new Mesh { name = "Menu Snapshot" };
            // Passing true bakes with the renderer's scale, so the copy matches the scaled model.
            body.Renderer.BakeMesh(mesh, true);
            var root = new GameObject("Preview Silhouette").transform;
            root.SetParent(parent, false);

            // The root keeps the facing; the pose takes the visual's placement.
            root.SetPositionAndRotation(Feet, transform.rotation);
            var pose = new GameObject("Pose");
            pose.transform.SetParent(root, false);
            pose.transform.SetPositionAndRotation(visual.position, visual.rotation);
            pose.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = pose.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Prims.GlowMat(color);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            // The baked mesh is not freed with its GameObject, so this component destroys it along
            // with the pose.
            pose.AddComponent<OwnedMesh>().Mesh = mesh;
            return root;
        }

        /// <summary>
        /// A vector with next to no horizontal part falls back to forward, so LookRotation never
        /// gets zero.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > .0001f ? v.normalized : Vector3.forward; }

    }

    /// <summary>Owns a baked preview mesh.</summary>
    public sealed class OwnedMesh : MonoBehaviour { public Mesh Mesh; void OnDestroy() { if (Mesh != null) Destroy(Mesh); } }
}
