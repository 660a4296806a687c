/*
 * ControlBindings holds a static table of help rows, grouped under titles, for a controls screen.
 * Each row lists key alternatives, either as fixed text or read live from the player's key profile
 * through a cache tied to KeyBindings.Version. Fx sends out one-shot particle bursts through six
 * particle systems that persist across scene loads. They are built together on the first emit, and
 * AttackFx.Active picks between a normal set and an attack set on layer 31. Burst scatters
 * randomised particles, and Ring sends puffs outward that follow the ground sampled by a
 * GroundRing survey.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class ControlBindings
    {
        public readonly struct Binding
        {
            public readonly string Action, Note;
            /// <summary>
            /// Each inner array is one alternative, shown as keys grouped together; Split builds
            /// them from comma-separated strings.
            /// </summary>
            private readonly string[][] fixedKeys;
            private readonly Live live;
            // Profile actions read their current keys, so a rebind is reflected here on the spot.
            public string[][] Keys => live == null ? fixedKeys : live.Keys(fixedKeys);

            public Binding(string action, string note, string[][] keys, GameAction[] actions = null)
            {
                Action = action;
                Note = note;
                fixedKeys = keys;
                // Rows without profile actions leave live null, so Keys returns the fixed
                // alternatives unchanged; copies of a Binding share the same Live cache.
                live = actions != null ? new Live(actions) : null;
            }
        }

        // Cache of live binding rows. The settings screen rebuilds every
        // frame, so this recomputes only when the profile actually changed.
        private sealed class Live
        {
            private readonly GameAction[] actions;
            private string[][] keys;
            private int version = -1;

            public Live(GameAction[] actions) => this.actions = actions;

            /// <summary>
            /// Rebuilds only when KeyBindings.Version moves, putting up to two live rows (slots 0
            /// and 1) ahead of the fixed alternatives.
            /// </summary>
            public string[][] Keys(string[][] fixedKeys)
            {
                // The null check forces a build on the first call whatever the version reads.
                if (version == KeyBindings.Version && keys != null) return keys;
                version = KeyBindings.Version;

                var rows = new List<string[]>();
                for (var alt = 0; alt < 2; alt++)
                {
                    var names = new string[actions.Length];
                    var any = false;
                    for (var i = 0; i < actions.Length; i++)
                    {
                        names[i] = KeyBindings.Name(actions[i], alt);
                        any |= names[i] != null;
                    }
                    // A slot where none of the actions has a key adds no row, so an unbound action
                    // shows only its fixed alternatives.
                    if (!any) continue;
                    for (var i = 0; i < names.Length; i++)
                        names[i] ??= "—";
                    // Four names reading Up, Left, Down, Right, in the order MoveKeys lists them,
                    // collapse to one "Arrow Keys" entry; a remapped direction keeps the four-name
                    // row.
                    if (names.Length == 4 && names[0] == "Up" && names[1] == "Left" && names[2] == "Down" && names[3] == "Right")
                        names = new[] { "Arrow Keys" };
                    rows.Add(names);
                }
                // Fixed alternatives always follow the live rows, e.g. Pause shows its profile key
                // and then "Esc".
                rows.AddRange(fixedKeys);
                return keys = rows.ToArray();
            }
        }

        public readonly struct Group
        {
            public readonly string Title;
            public readonly Binding[] Bindings;
            public readonly bool DevOnly;

            public Group(string title, bool devOnly, params Binding[] bindings)
            {
                Title = title;
                DevOnly = devOnly;
                Bindings = bindings;
            }
        }

        /// <summary>
        /// With no alternatives, Keys is empty, as for Attack, which has only a note.
        /// </summary>
        private static Binding B(string action, string note, params string[] alternatives)
            => new Binding(action, note, Split(alternatives));

        // Keys come straight from the profile, so the screen cannot drift from it.
        private static Binding K(string action, string note, GameAction a, params string[] alternatives)
            => new Binding(action, note, Split(alternatives), new[] { a });

        /// <summary>
        /// "1,2,3" becomes one alternative {"1","2","3"}; "1–9" has no comma and stays a single
        /// entry.
        /// </summary>
        private static string[][] Split(string[] alternatives)
        {
            var options = new string[alternatives.Length][];
            for (var i = 0; i < alternatives.Length; i++)
                options[i] = alternatives[i].Split(',');
            return options;
        }

        /// <summary>
        /// The order must match the Up, Left, Down, Right check in Live.Keys, or the Arrow Keys
        /// collapse never fires.
        /// </summary>
        private static readonly GameAction[] MoveKeys =
            { GameAction.MoveUp, GameAction.MoveLeft, GameAction.MoveDown, GameAction.MoveRight };

        /// <summary>
        /// Only the developer group has DevOnly set. Move and Browse characters pass empty fixed
        /// keys, so their rows come from the profile alone, and Pan adds "Drag" after its live
        /// rows. Several rows share one action, e.g. Restart also covers the card-hand and
        /// chest-prize rerolls, so rebinding it changes all three.
        /// </summary>
        public static readonly Group[] Groups = {
            new Group("MOVEMENT & CAMERA", false,
                new Binding("Move", null, new string[0][], MoveKeys), B("Look around", null, "Mouse"),
                B("Zoom the camera", null, "Mouse Wheel"), K("Jump", null, GameAction.Jump),
                K("Slide", "hold", GameAction.Slide), K("Movement ability", null, GameAction.Ability)),

            new Group("DURING A RUN", false,
                B("Attack", "weapons fire on their own"), K("Open a chest / shop", "when nearby", GameAction.Interact),
                K("Stats & build", "hold", GameAction.Stats), K("Inventory & item boosts", "pauses", GameAction.Inventory),
                K("World map", "tap: open (pauses) · hold: peek", GameAction.Map), K("Pause", null, GameAction.Pause, "Esc"),
                K("Restart after a run", null, GameAction.Restart)),

            new Group("LEVEL-UPS, CHESTS & SHOPS", false,
                B("Pick an upgrade card", null, "1–9", "Left Click"),
                K("Cards: reroll the hand", "uses a reroll", GameAction.Restart), K("Cards: banish a card for the run", "then its number", GameAction.Banish),
                K("Cards: skip the hand for cash", "uses a skip", GameAction.Skip), K("Chest: skip / collect", null, GameAction.Interact, "Enter", "Left Click"),
                K("Chest: reroll the prize", null, GameAction.Restart), B("Shop: buy an item", null, "1,2,3", "Left Click"),
                B("Shop: buy a reroll / banish / skip", null, "4,5,6", "Left Click"), B("Shop: walk away", null, "Esc")),

            new Group("WORLD MAP", false,
                B("Zoom", null, "Mouse Wheel", "+,-"), new Binding("Pan", null, Split(new[] { "Drag" }), MoveKeys),
                B("Drop / pick up a waypoint", null, "Left Click", "Right Click"), B("Centre on you", null, "Space"),
                B("Ground / crypts", null, "1,2"), B("Hide a kind of marker", "click its legend row", "Left Click"),
                K("Close the map", null, GameAction.Map, "Esc")),

            new Group("MENUS", false,
                B("Confirm / begin run", null, "Enter"), B("Back", null, "Esc"), B("Pick a character", null, "1–9,0"),
                new Binding("Browse characters", null, new string[0][], MoveKeys), B("Switch settings tab", null, "1–4")),

            new Group("DEVELOPER", true, B("Cheat panel", null, "F1", "`")),
        };
    }

    // ---- Fx --------------------------------------------------------------

    /// <summary>
    /// Burst particles. Must live on an object DontDestroyOnLoad so gibs outlive
    /// the run restart that spawned them.
    /// </summary>
    public static class Fx
    {
        /// <summary>
        /// Each system has an attack twin below, created in the same pass with the same settings
        /// except for the layer.
        /// </summary>
        private static ParticleSystem debris;
        private static ParticleSystem puff;
        private static ParticleSystem spark;
        private static ParticleSystem attackDebris;
        private static ParticleSystem attackPuff;
        private static ParticleSystem attackSpark;
        /// <summary>
        /// A null root means the systems are not built yet; Unity's null check also treats a
        /// destroyed container as missing.
        /// </summary>
        private static Transform root;

        private const float RingStart = 0.3f;

        /// <summary>
        /// Runs at startup so references from an earlier play session are cleared and the next emit
        /// builds fresh systems.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            attackSpark = attackPuff = attackDebris = spark = puff = debris = null;
            root = null;
        }

        public static void Burst(FxKind kind, Vector3 position, Color color, int count,
                                 float speed = 4f, float size = 0.15f, float lifetime = 0.6f,
                                 float spread = 0.1f)
        {
            var ps = System(kind);
            if (ps == null) return;
            var p = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (var i = 0; i < count; i++)
            {
                var dir = UnityEngine.Random.onUnitSphere;
                // Debris and puffs are pushed upward: y = -0.5 becomes 0.5·0.8 + 0.2 = 0.6, so y
                // always lands in [0.2, 1.0]; sparks keep the full sphere.
                if (kind != FxKind.Spark) dir.y = Mathf.Abs(dir.y) * 0.8f + 0.2f;
                p.position = position + UnityEngine.Random.insideUnitSphere * spread;
                // Speed varies 0.5–1.1×, size 0.7–1.3×, lifetime 0.7–1.2× per particle.
                p.velocity = dir * speed * UnityEngine.Random.Range(0.5f, 1.1f);
                p.startSize = size * UnityEngine.Random.Range(0.7f, 1.3f);
                p.startLifetime = lifetime * UnityEngine.Random.Range(0.7f, 1.2f);
                p.startColor = color;
                // Only debris has 3D start rotation and renders as cubes, so random orientation
                // and spin up to 720 degrees a second are set just there.
                if (kind == FxKind.Debris)
                {
                    p.rotation3D = new Vector3(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f));
                    p.angularVelocity3D = UnityEngine.Random.insideUnitSphere * 720f;
                }
                ps.Emit(p, 1);
            }
        }

        /// <summary>
        /// Reused ground survey for rings, so a ring follows the surface it is emitted on.
        /// </summary>
        private static readonly GroundRing ringGround = new GroundRing();

        public static void Ring(Vector3 position, Color color, float radius, int count = 24, float size = 0.4f)
        {
            var burst = System(FxKind.Puff);
            if (burst == null) return;
            // Distance at which the ground slope is sampled, e.g. radius 2 gives 0.3 + 1.3 = 1.6;
            // the survey uses 8 to 16 spokes whatever count is.
            var from = RingStart + 0.65f * radius;
            var field = ringGround.Survey(position, from, Mathf.Clamp(count, 8, 16), 2f);
            var p = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (var i = 0; i < count; i++)
            {
                var a = i * Mathf.PI * 2f / count;
                // Maps particle index onto spoke units, e.g. 24 particles over 16 spokes puts
                // particle 3 at 2.0.
                var angle = (float)(i * field.Spokes) / count;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Spawn height relative to field.Ground at the inner radius, so the ring starts on
                // the surface.
                var start = field.Height(angle, RingStart) - field.Ground;
                // Slope from the inner radius out to from, kept within ±1.2. The 0.05 floor guards
                // the division, e.g. ground 0.65 lower over 1.3 gives fall -0.5.
                var fall = Mathf.Clamp((field.Height(angle, from) - field.Ground - start)
                    / Mathf.Max(0.05f, from - RingStart), -1.2f, 1.2f);
                p.position = position + dir * RingStart + Vector3.up * start;
                // Outward speed grows with radius, fall tilts it along the ground, and a small
                // constant lift keeps puffs off the surface.
                p.velocity = (dir + Vector3.up * fall) * (radius * 2.5f) + Vector3.up * RingStart;
                p.startSize = size;
                p.startLifetime = 0.4f;
                p.startColor = color;
                burst.Emit(p, 1);
            }
        }

        private static ParticleSystem System(FxKind kind)
        {
            if (root == null)
            {
                var container = new GameObject("Fx (persistent)");
                UnityEngine.Object.DontDestroyOnLoad(container);
                root = container.transform;
                debris = Create("Debris", 2.2f, true);
                puff = Create("Puff", -0.15f, false);
                spark = Create("Spark", 0f, false);
                attackDebris = Create("Attack Debris", 2.2f, true, 31);
                attackPuff = Create("Attack Puff", -0.15f, false, 31);
                attackSpark = Create("Attack Spark", 0f, false, 31);
            }
            // Kinds other than Debris and Puff fall through to the spark systems.
            if (AttackFx.Active) return kind == FxKind.Debris ? attackDebris : kind == FxKind.Puff ? attackPuff : attackSpark;
            return kind == FxKind.Debris ? debris : kind == FxKind.Puff ? puff : spark;
        }

        private static ParticleSystem Create(string name, float gravity, bool mesh, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(root, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Emission and shape stay disabled and Play is called last, so particles appear only
            // through explicit Emit calls with per-particle parameters.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = 3000;
            // In world space, particles already emitted stay put if the container moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.startRotation3D = mesh;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var growth = ps.sizeOverLifetime;
            growth.enabled = true;
            // Cubes shrink linearly from 1 to 0.2; soft dots grow from 0.6 to full size at 30% of
            // their lifetime, then to 1.3.
            growth.size = new ParticleSystem.MinMaxCurve(1f,
                mesh ? AnimationCurve.Linear(0f, 1f, 1f, 0.2f)
                     : new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(RingStart, 1f), new Keyframe(1f, 1.3f)));
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var key = new Gradient();
            key.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            fade.color = key;
            var velocity = ps.limitVelocityOverLifetime;
            velocity.enabled = true;
            velocity.limit = 1000f;
            // A 1000 limit leaves speed uncapped, so only drag slows particles: 0.3 for cubes, 2.5
            // for soft dots.
            velocity.drag = mesh ? RingStart : 2.5f;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            var shader = Shader.Find("Sprites/Default");
            // Falls back to Prims.UnlitMat when the Sprites/Default shader cannot be found.
            var material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            material.name = "Fx " + name;
            if (mesh)
            {
                renderer.renderMode = ParticleSystemRenderMode.Mesh;
                // A temporary cube exists only so its mesh can be borrowed; the object itself is
                // destroyed straight away.
                var go3 = GameObject.CreatePrimitive(PrimitiveType.Cube);
                renderer.mesh = go3.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(go3);
                material.mainTexture = Texture2D.whiteTexture;
            }
            else
            {
                material.mainTexture = Shapes.SoftDot;
            }
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }
    }
}
