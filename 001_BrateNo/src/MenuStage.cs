/*
 * Builds and runs a procedural night scene behind the main menu: a street set, one preview actor
 * per roster entry with its mobs, region bosses far back, a blood moon, rain and storm audio.
 * Build creates the component and runs its setup steps in a fixed order, because Apply needs the
 * camera and key light from SetupLighting, and the slot layout is shared by the set, the actors
 * and the camera. Update drives lightning, bell tolls, hazard and street-lamp blinking, and the
 * Flash value that Apply turns into fog, ambient and key-light colour. LateUpdate eases the camera
 * toward a slow pan or the slot in Focus, and keeps the moon, rain and boss gazes tied to it.
 * Actors and mobs share indices, so Focus selects both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Night-time street behind the main menu. The roster stands in a row with their mobs, the
    /// region bosses loom further back, and rain, lightning, thunder and a tolling bell play on.
    /// The camera pans slowly along the line, or frames the focused character.
    /// </summary>
    public class MenuStage : MonoBehaviour
    {
        /// <summary>
        /// Distance between neighbouring roster slots along x.
        /// </summary>
        public const float SlotSpacing = 3.4f;
        /// <summary>
        /// Slot positions are centred on zero: with 5 roster entries, index 0 gives (0 - 2) * 3.4 =
        /// -6.8 and index 4 gives 6.8.
        /// </summary>
        public static float Slot(int index) => (index - (CharacterRoster.All.Length - 1) * 0.5f) * SlotSpacing;
        /// <summary>
        /// Half the street's working length: the outermost slot plus 4 units of margin, e.g. 6.8 +
        /// 4 = 10.8 for five characters. Set extents, lamp spacing, boss spread and the camera pan
        /// range all derive from it.
        /// </summary>
        static float HalfLength => Mathf.Abs(Slot(0)) + 4;

        /// <summary>
        /// Resting colours that Apply mixes with FlashTint by the current Flash; Night is the fog
        /// and camera background, Ambient the flat ambient light.
        /// </summary>
        static readonly Color Night = new Color(0.075f, 0.025f, 0.04f);
        static readonly Color Ambient = new Color(0.17f, 0.13f, 0.18f);
        static readonly Color FlashTint = new Color(0.75f, 0.8f, 1f);
        /// <summary>
        /// Key light colour and intensity at rest; Apply lerps the colour toward FlashTint and adds
        /// up to 2.2 intensity during a flash.
        /// </summary>
        static readonly Color Moonlight = new Color(0.55f, 0.62f, 0.9f);
        const float MoonlightIntensity = 0.55f;
        /// <summary>
        /// Street lamp colour, used for lit bulbs and their lights, and dimmed for a sputtering
        /// bulb while it is cut out.
        /// </summary>
        static readonly Color Sodium = new Color(1f, 0.58f, 0.3f);
        /// <summary>
        /// Direction from the camera to the moon; LateUpdate keeps the moon at this bearing and the
        /// rim light shines back along it.
        /// </summary>
        static readonly Vector3 MoonBearing = new Vector3(0.22f, 0.3f, -1f).normalized;

        /// <summary>
        /// The scene's main camera or one created in SetupLighting; LateUpdate looks it up again if
        /// it is lost.
        /// </summary>
        Camera cam;
        Light key;
        Transform moon;
        ParticleSystem rain;
        AudioSource thunder, ambience;
        /// <summary>
        /// One mob list per actor, in the same order as Actors, so index i in both belongs to the
        /// same roster slot.
        /// </summary>
        readonly List<List<MenuMob>> mobs = new List<List<MenuMob>>();
        readonly List<MenuMob> bosses = new List<MenuMob>();
        /// <summary>
        /// Lamps built with state 1; Update switches them on and off.
        /// </summary>
        readonly List<Sputter> sputtering = new List<Sputter>();
        /// <summary>
        /// Hazard-lamp boxes on the cars, all toggled together in Update.
        /// </summary>
        readonly List<GameObject> hazards = new List<GameObject>();

        /// <summary>
        /// Lightning brightness from 0 to 1, set by the Lightning coroutine and decayed in Update
        /// at 4 per second, so a full flash fades in a quarter second.
        /// </summary>
        public float Flash { get; private set; }
        /// <summary>Slot being inspected, or -1 for the wide view.</summary>
        public int Focus = -1;
        public readonly List<PreviewActor> Actors = new List<PreviewActor>();

        /// <summary>
        /// Smoothed camera pose kept apart from the camera transform, so shake is added on top
        /// without feeding back into the smoothing. snapped stays false until the first LateUpdate
        /// places the camera directly.
        /// </summary>
        Vector3 camPos; Quaternion camRot; bool snapped;
        /// <summary>
        /// shake is the camera shake strength set by RearUp; nextStrike and nextToll are Time.time
        /// deadlines for the next bolt and bell.
        /// </summary>
        float shake, nextStrike, nextToll;

        /// <summary>
        /// Creates the stage under parent and builds it. Order matters: SetupLighting assigns cam
        /// and key before anything calls Apply, BuildSet runs before BuildActors so its collider
        /// sweep leaves actors alone, and SetupWeather creates the rain and audio sources that
        /// Update and LateUpdate use every frame.
        /// </summary>
        public static MenuStage Build(Transform parent)
        {
            var go = new GameObject("Menu Stage"); go.transform.SetParent(parent, false);
            var s = go.AddComponent<MenuStage>();
            s.SetupLighting();
            s.BuildSet();
            s.BuildActors();
            s.BuildBosses();
            s.SetupWeather();
            return s;
        }

        void SetupLighting()
        {
            // Reuses the first active directional light found, so the scene does not end up with
            // two; only when there is none is a new one made.
            foreach (var l in FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                if (l.type == LightType.Directional) { key = l; break; }
            if (key == null) key = new GameObject("Sun").AddComponent<Light>();
            // Whatever the found light had, it is overwritten with the moonlight colour, intensity
            // and a fixed angle.
            key.type = LightType.Directional; key.color = Moonlight; key.intensity = MoonlightIntensity; key.shadows = LightShadows.Soft;
            key.transform.rotation = Quaternion.Euler(38, 155, 0);
            var rim = new GameObject("Blood Moon Rim").AddComponent<Light>();
            rim.transform.SetParent(transform, false);
            // The rim light points along -MoonBearing, so it shines from the moon's side of the
            // sky toward the viewer.
            rim.transform.rotation = Quaternion.LookRotation(-MoonBearing);
            rim.type = LightType.Directional; rim.color = new Color(1, 0.22f, 0.16f); rim.intensity = 0.7f; rim.shadows = LightShadows.None;

            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = 10; RenderSettings.fogEndDistance = 85;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            // No skybox; the camera clears to a solid colour that Apply sets to the fog colour, so
            // distant geometry fades into the background.
            RenderSettings.skybox = null;
            cam = Camera.main;
            // Without a main camera one is created, tagged so Camera.main finds it, with an audio
            // listener for the storm sounds.
            if (cam == null)
            {
                var c = new GameObject("Main Camera"); c.tag = "MainCamera";
                cam = c.AddComponent<Camera>();
                c.AddComponent<AudioListener>();
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.fieldOfView = 55f;
            cam.farClipPlane = 220;
            // Sets fog, ambient and background from the resting state at once; cam and key must
            // already be assigned here.
            Apply();

            moon = new GameObject("Blood Moon").transform; moon.SetParent(transform, false);
            // The moon is an unlit disc with a larger translucent halo 30 units further along its
            // facing axis, which puts the halo behind the disc once LateUpdate turns the moon
            // along MoonBearing.
            var disc = Prims.Make(PrimitiveType.Sphere, Color.white, moon, "Disc");
            disc.GetComponent<Renderer>().sharedMaterial = Prims.UnlitMat(new Color(0.85f, 0.16f, 0.1f));
            disc.transform.localScale = Vector3.one * 22;
            var halo = Prims.Make(PrimitiveType.Sphere, Color.white, moon, "Halo");
            halo.GetComponent<Renderer>().sharedMaterial = Prims.UnlitMat(new Color(0.7f, 0.06f, 0.05f, 0.14f));
            halo.transform.localPosition = new Vector3(0, 0, 30); halo.transform.localScale = Vector3.one * 52;
        }

        void SetupWeather()
        {
            // Rain is emitted at 900 particles per second; LateUpdate keeps the emitter above and
            // behind the camera.
            rain = Particles.Rain(transform);
            var em = rain.emission; em.rateOverTime = 900;
            // A low mist layer spans the whole street plus 15 units past each end and 34 units
            // deep, centred behind the actor line.
            Particles.Mist(transform, new Vector3(0, 0.3f, -14), new Vector3(HalfLength * 2 + 30, 1.2f, 34), new Color(0.3f, 0.24f, 0.28f, 0.16f), 1f);
            thunder = gameObject.AddComponent<AudioSource>();
            thunder.playOnAwake = false; thunder.spatialBlend = 0;
            ambience = gameObject.AddComponent<AudioSource>();
            // The loop starts silent; Update sets its volume from the ambience setting every
            // frame.
            ambience.clip = Storm.Ambience; ambience.loop = true; ambience.spatialBlend = 0; ambience.volume = 0;
            ambience.Play();
            Stingers.Play(StingerId.Rumble, 0.4f, 0.8f, AudioBus.Ambience);
            // First lightning 1.1 seconds in and first bell at 9 seconds; after that Update picks
            // random intervals.
            nextStrike = Time.time + 1.1f;
            nextToll = Time.time + 9;
        }

        // ---------------------------------------------------------------------
        // The set
        // ---------------------------------------------------------------------

        Transform Box(Color c, Vector3 pos, Vector3 scale, Vector3 euler = default, bool glow = false, Transform parent = null)
            => ModelKit.Part(parent != null ? parent : transform, PrimitiveType.Cube, c, pos, scale, euler, glow);

        /// <summary>
        /// Lays out the static set around the actor line at z = 0, with positive z toward the
        /// camera and negative z into the distance: road in front, paving, railings and graveyard
        /// behind, lamps, fire lights, cars, bodies and props. Most placements are random, so each
        /// build differs. It ends by destroying every collider under the stage, which includes
        /// anything built in SetupLighting; actors and bosses come later and keep theirs.
        /// </summary>
        void BuildSet()
        {
            var asphalt = new Color(0.1f, 0.1f, 0.115f);
            var kerb = new Color(0.045f, 0.045f, 0.05f);
            var paint = new Color(0.5f, 0.42f, 0.16f);
            var concrete = new Color(0.3f, 0.29f, 0.3f);
            var facade = new Color(0.12f, 0.095f, 0.08f);
            // The road runs 20 units past the working length at each end; with half = 10.8 it is
            // 61.6 long.
            float half = HalfLength, length = half * 2 + 40;

            // Road with broken lane paint, cracks and pools of blood.
            Box(asphalt, new Vector3(0, -0.1f, 0), new Vector3(length, 0.2f, 22));
            // Lane dashes every 4 units, each with a 70% chance, so gaps appear at random.
            for (float x = -half - 18; x <= half + 18; x += 4)
                if (UnityEngine.Random.value < 0.7f)
                    Box(paint, new Vector3(x + UnityEngine.Random.Range(-0.3f, 0.3f), 0.01f, 4.5f),
                        new Vector3(UnityEngine.Random.Range(0.7f, 2f), 0.02f, 0.18f));
            // Thin dark strips as cracks, one per 2.5 units of road, e.g. 25 strips for a
            // 61.6-long road.
            for (int i = 0; i < length / 2.5f; i++)
                Box(kerb, new Vector3(UnityEngine.Random.Range(-half - 15, half + 15), 0.008f, UnityEngine.Random.Range(-7, 9)),
                    new Vector3(UnityEngine.Random.Range(1f, 4f), 0.02f, 0.07f), new Vector3(0, UnityEngine.Random.Range(0f, 180f), 0));
            for (int i = 0; i < 9; i++)
                Props.BloodPool(transform, new Vector3(UnityEngine.Random.Range(-half, half), 0, UnityEngine.Random.Range(-7f, 2.5f)), UnityEngine.Random.Range(0.6f, 1.7f));

            // Uneven paving slabs behind the line.
            for (float x = -half - 18; x < half + 18; x += 2f)
                Box(Color.Lerp(concrete, facade, UnityEngine.Random.value * 0.45f),
                    new Vector3(x + 1f, 0.05f + UnityEngine.Random.Range(0f, 0.06f), -9f),
                    new Vector3(1.94f, 0.3f, 3f), new Vector3(UnityEngine.Random.Range(-3f, 3f), 0, UnityEngine.Random.Range(-2f, 2f)));

            // A large ground plane far behind, so the graveyard and buildings have floor under
            // them.
            Box(facade, new Vector3(0, -0.1f, -40), new Vector3(length + 60, 0.2f, 60));
            Railings(half);
            Graveyard(half);
            Lamps(half);

            // Warm flickering fill lights in front of the line.
            for (float lx = -half; lx <= half + 0.1f; lx += 13)
            {
                // Lights start at -half and step 13 units; the 0.1 tolerance lets one land on
                // +half despite float rounding. With half = 10.8 there are two, at -10.8 and 2.2.
                var l = new GameObject("Firelight").AddComponent<Light>();
                l.transform.SetParent(transform, false);
                l.transform.position = new Vector3(lx, 3f, 9f);
                l.type = LightType.Point; l.color = new Color(1f, 0.45f, 0.18f); l.range = 15;
                l.intensity = 1.1f; l.shadows = LightShadows.None;
                var fl = l.gameObject.AddComponent<Flicker>(); fl.amount = 0.3f; fl.speed = 5f;
            }

            // Two abandoned cars, one with its headlights on and one crashed, and bodies at both ends.
            Car(new Vector3(-half - 3.5f, 0, 1.2f), 96f, new Color(0.28f, 0.3f, 0.34f), true, false);
            // The right-hand car sits further back, tilted, with a bent lamp post and smoke; the
            // left one is turned across the road with a headlight on.
            Car(new Vector3(half + 4f, 0, -5.6f), -58, new Color(0.35f, 0.08f, 0.07f), false, true);
            for (int i = 0; i < 4; i++)
            {
                // Even i go to the left end and odd i to the right, so each end gets two bodies,
                // 0.5 to 6 units past the half length.
                var side = i % 2 == 0 ? -1f : 1f;
                Props.Corpse(transform, new Vector3(side * (half + UnityEngine.Random.Range(0.5f, 6f)), 0,
                    UnityEngine.Random.Range(-6f, 5f)), UnityEngine.Random.Range(0f, 360f), true);
            }
            // One more body lies on the paving behind the line, raised to slab height.
            Props.Corpse(transform, new Vector3(UnityEngine.Random.Range(-half, half), 0.2f, -9.2f), UnityEngine.Random.Range(0f, 360f), false);

            // A burning barrel beside the drunk's slot.
            int drunkIdx = Array.IndexOf(CharacterRoster.All, CharacterRoster.DrunkUnc);
            // The barrel stands left of and behind the slot of CharacterRoster.DrunkUnc, found by
            // its index in the roster.
            float drunkX = Slot(drunkIdx);
            var brazier = Props.Root(transform, "Burning Barrel", new Vector3(drunkX - 1.6f, 0, -7.9f), 0);
            ModelKit.Part(brazier, PrimitiveType.Cylinder, new Color(0.3f, 0.15f, 0.09f), new Vector3(0, 0.5f, 0), new Vector3(0.75f, 0.5f, 0.75f));
            ModelKit.Part(brazier, PrimitiveType.Cylinder, new Color(0.12f, 0.1f, 0.1f), new Vector3(0, 1.0f, 0), new Vector3(0.8f, 0.03f, 0.8f));
            Props.Fire(transform, brazier.position + Vector3.up * 0.95f, 0.55f);

            // Bins and a trash bag beside the wizard's slot.
            float wizX = Slot(Array.IndexOf(CharacterRoster.All, CharacterRoster.TrashWizard));
            // Three cans right of the wizard's slot; two are rolled onto their sides at 90 and -80
            // degrees and lifted so they rest on the ground.
            TrashCan(new Vector3(wizX + 2.3f, 0, -7.6f), 0);
            TrashCan(new Vector3(wizX + 3.2f, 0.35f, -8.1f), 90);
            TrashCan(new Vector3(wizX + 1.5f, 0.35f, -8.3f), -80);
            // The bag is placed in the stage's local space and scaled to 0.8.
            var bag = TrashBagDecoy.BuildBag(transform);
            bag.localPosition = new Vector3(wizX + 3.8f, 0, -7.2f); bag.localScale = Vector3.one * 0.8f;

            // Houses at both ends and a tower far behind the graveyard.
            Props.House(transform, new Vector3(-half - 10, 0, -21), 195, new Vector3(9, 5, 7), burning: true, ruined: false);
            Props.House(transform, new Vector3(half + 11, 0, -19), 160, new Vector3(8, 4.5f, 7), burning: false, ruined: true);
            Props.GothicTower(transform, new Vector3(-half * 0.2f, 0, -62), 3.5f, 26, false);

            // Set dressing needs no collision.
            foreach (var c in GetComponentsInChildren<Collider>(true)) Destroy(c);
        }

        /// <summary>
        /// Fence along z = -10.8 in 6-unit sections from 12 units past each end. A section is
        /// broken at random 25% of the time, and always when its centre lies within 3 units of
        /// blocked = 0.35 * half; the TURN BACK sign stands beside that spot.
        /// </summary>
        void Railings(float half)
        {
            var steel = new Color(0.07f, 0.07f, 0.08f);
            var post = new Color(0.27f, 0.26f, 0.26f);
            var blocked = half * 0.35f;
            for (float sx = -half - 12; sx < half + 12; sx += 6)
            {
                Box(post, new Vector3(sx, 1.05f, -10.8f), new Vector3(0.5f, 2.1f, 0.5f));
                Box(post, new Vector3(sx, 2.18f, -10.8f), new Vector3(0.62f, 0.16f, 0.62f));
                // sx + 3 is the section centre. With half = 10.8, sections start at -22.8 and step
                // 6, blocked is 3.78, and the section starting at 1.2 has centre 4.2, 0.42 away,
                // so it is broken.
                bool wartime = UnityEngine.Random.value < 0.25f || Mathf.Abs(sx + 3f - blocked) < 3f;
                if (!wartime)
                {
                    // Top and bottom rails of an intact section.
                    Box(steel, new Vector3(sx + 3, 0.35f, -10.8f), new Vector3(6, 0.06f, 0.05f));
                    Box(steel, new Vector3(sx + 3, 1.55f, -10.8f), new Vector3(6, 0.06f, 0.05f), new Vector3(0, 0, UnityEngine.Random.Range(-1.5f, 1.5f)));
                }
                // Pickets every 0.45 units. Broken sections skip 55% and topple half of the rest;
                // intact ones skip 8% and topple 10%. Each picket hangs from its own pivot at
                // ground level, so any tilt leans it from the base.
                for (float px = sx + 0.45f; px < sx + 5.8f; px += 0.45f)
                {
                    if (UnityEngine.Random.value < (wartime ? 0.55f : 0.08f)) continue;
                    bool toppled = UnityEngine.Random.value < (wartime ? 0.5f : 0.1f);
                    var pivot = ModelKit.Pivot(transform, "Railing", new Vector3(px, 0, -10.8f), toppled
                        ? new Vector3(UnityEngine.Random.Range(-30f, 30f), 0, UnityEngine.Random.Range(-20f, 20f))
                        : new Vector3(0, 0, UnityEngine.Random.Range(-2f, 2f)));
                    Box(steel, new Vector3(0, 0.9f, 0), new Vector3(0.05f, 1.8f, 0.05f), default, false, pivot);
                    Box(steel, new Vector3(0, 1.86f, 0), new Vector3(0.09f, 0.09f, 0.09f), new Vector3(45, 0, 45), false, pivot);
                }
            }
            // Warning signs along the fence, facing the street.
            Props.WarningSign(transform, new Vector3(blocked + 1.8f, 0, -10.1f), 180, "TURN\nBACK");
            Props.WarningSign(transform, new Vector3(-half * 0.7f, 0, -10.1f), 180, "THEY\nRISE");
        }

        /// <summary>
        /// Rows from z = -13.5 back in 3.2-unit steps while z &gt; -31, which gives six rows.
        /// Within a row the gap is random from 2.2 to 4 units and each spot has an 80% chance of a
        /// grave turned roughly toward the street.
        /// </summary>
        void Graveyard(float half)
        {
            for (float gz = -13.5f; gz > -31f; gz -= 3.2f)
                for (float gx = -half - 14; gx < half + 14; gx += UnityEngine.Random.Range(2.2f, 4f))
                {
                    if (UnityEngine.Random.value < 0.8f)
                        Props.Grave(transform, new Vector3(gx, 0, gz + UnityEngine.Random.Range(-0.5f, 0.5f)), 180 + UnityEngine.Random.Range(-15f, 15f));
                }
            // Seven trees, each at a random point inside its own seventh of the span, so they
            // spread out without bunching.
            for (int i = 0; i < 7; i++)
                Props.DeadTree(transform, new Vector3(Mathf.Lerp(-half - 6, half + 6, (i + UnityEngine.Random.Range(0.1f, 0.9f)) / 7f), 0, UnityEngine.Random.Range(-15f, -32f)),
                    UnityEngine.Random.Range(5f, 9f));
            Props.Gallows(transform, new Vector3(-half * 0.55f, 0, -18), 180, hanged: 2);
            for (int i = 0; i < 4; i++)
                Props.Candles(transform, new Vector3(UnityEngine.Random.Range(-half, half), 0, UnityEngine.Random.Range(-12.4f, -14f)),
                    UnityEngine.Random.Range(3, 7));
        }

        /// <summary>
        /// Street lamps spread along the pavement: every fourth one dark, every fourth one
        /// sputtering, the rest flickering gently. Each post leans a little.
        /// </summary>
        void Lamps(float half)
        {
            // About one post per 12 units of street, never fewer than 2 so the divisor below is at
            // least 1; with half = 10.8, 21.6 / 12 = 1.8 rounds to 2, giving 3 posts.
            int posts = Mathf.Max(2, Mathf.RoundToInt(half * 2 / 12) + 1);
            for (int i = 0; i < posts; i++)
            {
                // Posts spread evenly from 2 units inside one end to 2 units inside the other.
                var x = Mathf.Lerp(-half + 2, half - 2, i / (posts - 1f));
                var p = new Vector3(x, 0, -7.5f);
                // i % 4 of 1 gives state 0 (dark), 3 gives state 1 (sputtering), 0 and 2 give
                // state 2 (gentle flicker).
                int kind = i % 4 == 1 ? 0 : i % 4 == 3 ? 1 : 2;
                Lamp(p, kind);
            }
        }

        /// <summary>
        /// State 0 builds a dead lamp with a grey, unglowing bulb and no light. State 1 adds a
        /// light that Update drives through a Sputter entry. Any other state adds a light with a
        /// gentle Flicker.
        /// </summary>
        void Lamp(Vector3 p, int state)
        {
            var iron = new Color(0.1f, 0.1f, 0.11f);
            // The whole lamp hangs from one pivot tilted at random by up to 4 degrees on x and z.
            var pivot = ModelKit.Pivot(transform, "Street Lamp", p,
                new Vector3(UnityEngine.Random.Range(-4f, 4f), 0, UnityEngine.Random.Range(-4f, 4f)));
            ModelKit.Part(pivot, PrimitiveType.Cylinder, iron, Vector3.up * 2.6f, new Vector3(0.18f, 2.6f, 0.18f));
            ModelKit.Part(pivot, PrimitiveType.Cube, iron, new Vector3(0, 5.15f, 0.7f), new Vector3(0.1f, 0.1f, 1.5f));   // arm
            var bulb = Box(state == 0 ? new Color(0.2f, 0.19f, 0.17f) : Sodium,
                           new Vector3(0, 5.02f, 1.35f), new Vector3(0.5f, 0.2f, 0.5f), default, state != 0, pivot);
            if (state == 0) return;
            var l = new GameObject("Lamp Light").AddComponent<Light>();
            l.transform.SetParent(pivot, false);
            l.transform.localPosition = new Vector3(0, 4.6f, 1.35f);
            l.type = LightType.Point; l.color = Sodium; l.range = 13; l.intensity = 2.2f; l.shadows = LightShadows.None;
            // The entry starts with On true, matching the glowing bulb just built, so Update swaps
            // materials only once the noise first turns it off. Seed gives each lamp its own noise
            // track, so they do not cut out together.
            if (state == 1)
                sputtering.Add(new Sputter { Light = l, Bulb = bulb.GetComponent<Renderer>(), Seed = UnityEngine.Random.value * 100f });
            else
                l.gameObject.AddComponent<Flicker>().amount = 0.12f;
        }

        /// <summary>
        /// Builds a car under one root at pos, turned by yaw. crashed adds a 4 degree roll, a bent
        /// lamp post at the front and smoke; headlights adds a lamp box and a spotlight on the
        /// right front only.
        /// </summary>
        void Car(Vector3 pos, float yaw, Color paint, bool headlights, bool crashed)
        {
            var car = Props.Root(transform, "Abandoned Car", pos, yaw);
            if (crashed) car.localRotation *= Quaternion.Euler(0, 0, 4);
            var glass = new Color(0.04f, 0.05f, 0.06f);
            var tyre = new Color(0.05f, 0.05f, 0.05f);
            var tail = new Color(1, 0.55f, 0.1f);

            Box(paint, new Vector3(0, 0.65f, 0), new Vector3(1.9f, 0.75f, 4.3f), default, false, car);
            Box(ModelKit.Dim(paint, 0.8f), new Vector3(0, 1.35f, -0.25f), new Vector3(1.7f, 0.65f, 2.2f), default, false, car);
            Box(glass, new Vector3(0, 1.38f, 0.87f), new Vector3(1.55f, 0.5f, 0.05f), new Vector3(-25, 0, 0), false, car);
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
                ModelKit.Part(car, PrimitiveType.Cylinder, tyre, new Vector3(x * 0.92f, 0.36f, z * 1.35f), new Vector3(0.72f, 0.14f, 0.72f), new Vector3(0, 0, 90));
            // Driver's door left open.
            var door = ModelKit.Pivot(car, "Door", new Vector3(-0.95f, 0.7f, 0.55f), new Vector3(0, -55, 0));
            // The panel is offset back from the hinge pivot, so the pivot's -55 degree turn swings
            // it open.
            Box(paint, new Vector3(0, 0, -0.55f), new Vector3(0.06f, 0.75f, 1.1f), default, false, door);
            for (int side = -1; side <= 1; side += 2)
            {
                Box(new Color(0.35f, 0.02f, 0.02f), new Vector3(side * 0.7f, 0.75f, -2.16f), new Vector3(0.35f, 0.15f, 0.04f), default, true, car);   // tail lamps
                if (headlights && side > 0)
                    Box(new Color(1, 0.95f, 0.8f), new Vector3(side * 0.7f, 0.72f, 2.16f), new Vector3(0.35f, 0.18f, 0.04f), default, true, car);
                // Each side adds a front and a rear amber lamp to hazards, four per car, and
                // Update blinks them together.
                hazards.Add(Box(tail, new Vector3(side * 0.88f, 0.8f, 2.15f), new Vector3(0.14f, 0.1f, 0.05f), default, true, car).gameObject);
                hazards.Add(Box(tail, new Vector3(side * 0.88f, 0.8f, -2.15f), new Vector3(0.14f, 0.1f, 0.05f), default, true, car).gameObject);
            }
            if (headlights)
            {
                var l = new GameObject("Headlight").AddComponent<Light>();
                l.transform.SetParent(car, false);
                l.transform.localPosition = new Vector3(0.7f, 0.75f, 2.3f);
                l.transform.localRotation = Quaternion.Euler(4, -6, 0);
                l.type = LightType.Spot; l.spotAngle = 38f; l.range = 34; l.intensity = 4.0f;
                l.color = new Color(1, 0.92f, 0.75f); l.shadows = LightShadows.None;
            }
            if (crashed)
            {
                // The post stands at the car's front, leaning back over it.
                var lamp = ModelKit.Pivot(car, "Bent Lamp Post", new Vector3(0.3f, 0, 2.45f), new Vector3(-30, 0, 14f));
                ModelKit.Part(lamp, PrimitiveType.Cylinder, new Color(0.1f, 0.1f, 0.11f), Vector3.up * 2.6f, new Vector3(0.18f, 2.6f, 0.18f));
                ModelKit.Part(lamp, PrimitiveType.Cube, new Color(0.2f, 0.19f, 0.17f), new Vector3(0, 5.2f, 0.3f), new Vector3(0.5f, 0.2f, 0.5f));
                Particles.Smoke(car, new Vector3(0, 1.1f, 2.0f), 0.8f);
            }
        }

        /// <summary>
        /// A bin under its own transform with a random yaw; tilt rolls it on z, e.g. 90 lays it on
        /// its side.
        /// </summary>
        void TrashCan(Vector3 p, float tilt)
        {
            var can = new GameObject("Trash Can").transform; can.SetParent(transform, false);
            can.localPosition = p;
            can.localRotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), tilt);
            ModelKit.Part(can, PrimitiveType.Cylinder, new Color(0.3f, 0.33f, 0.32f), new Vector3(0, 0.5f, 0), new Vector3(0.6f, 0.5f, 0.6f));
            ModelKit.Part(can, PrimitiveType.Cylinder, new Color(0.36f, 0.4f, 0.38f), new Vector3(0, 1.02f, 0), new Vector3(0.66f, 0.03f, 0.66f));
        }

        // ---------------------------------------------------------------------
        // People
        // ---------------------------------------------------------------------

        void BuildActors()
        {
            // For each roster entry, places a preview actor at its slot, 1 unit up, with its mobs
            // behind it. Mob spots and enemy kinds are picked by the roster Id; an Id with no case
            // gets two spots and a Smiler and a Crawler.
            var heroes = CharacterRoster.All;
            for (int i = 0; i < heroes.Length; i++)
            {
                var p = new Vector3(Slot(i), 1f, 0);
                // Where each character's mobs stand, relative to the slot.
                var spots = heroes[i].Id switch
                {
                    "ropeboy" => new[] { new Vector3(-0.5f, 0, -4.2f), new Vector3(1.1f, 0, -5.8f) },
                    "drunkunc" => new[] { new Vector3(0.3f, 0, -4.8f) },
                    "major" => new[] { new Vector3(0, 0, -5.0f) },
                    "trashwizard" => new[] { new Vector3(-0.9f, 0, -4.2f), new Vector3(0.8f, 0, -4.9f), new Vector3(-0.1f, 0, -6.1f) },
                    "janitor" or "crossingguard" or "mascot" => new[] { new Vector3(-1.1f, 0, -4.3f), new Vector3(0.1f, 0, -4.9f), new Vector3(1.2f, 0, -4.4f) },
                    "exterminator" => new[] { new Vector3(-0.6f, 0, -4.3f), new Vector3(0.5f, 0, -4.6f), new Vector3(-0.1f, 0, -5.5f) },
                    "fisherman" => new[] { new Vector3(-1.4f, 0, -4.6f), new Vector3(0.2f, 0, -5.9f), new Vector3(1.4f, 0, -4.8f) },
                    _ => new[] { new Vector3(-0.6f, 0, -4.5f), new Vector3(0.9f, 0, -5.3f) },
                };
                // Kinds pair with spots by index; j % kinds.Length repeats the kinds if a
                // character has more spots than kinds.
                EnemyModel[] kinds;
                switch (heroes[i].Id)
                {
                    case "ropeboy":       kinds = new[] { EnemyModel.Smiler, EnemyModel.GraveRat }; break;
                    case "drunkunc":      kinds = new[] { EnemyModel.Skinwalker }; break;
                    case "major":         kinds = new[] { EnemyModel.Cagebearer }; break;
                    case "trashwizard":   kinds = new[] { EnemyModel.Crawler, EnemyModel.Falseborn, EnemyModel.Smiler }; break;
                    case "lunchlady":     kinds = new[] { EnemyModel.Bloomjaw, EnemyModel.SplitBloomjaw }; break;
                    case "janitor":       kinds = new[] { EnemyModel.Smiler, EnemyModel.Crawler, EnemyModel.Wailer }; break;
                    case "repoman":       kinds = new[] { EnemyModel.Chainbound, EnemyModel.Hollowback }; break;
                    case "insomniac":     kinds = new[] { EnemyModel.Stalker, EnemyModel.VeiledStalker }; break;
                    case "exterminator":  kinds = new[] { EnemyModel.GraveRat, EnemyModel.Crawler, EnemyModel.Falseborn }; break;
                    case "clown":         kinds = new[] { EnemyModel.OrbitingEyes, EnemyModel.Smiler }; break;
                    case "fisherman":     kinds = new[] { EnemyModel.MothersHand, EnemyModel.ChoirWailer, EnemyModel.Crawler }; break;
                    case "crossingguard": kinds = new[] { EnemyModel.GallowsHound, EnemyModel.AntleredPursuer, EnemyModel.GraveRat }; break;
                    case "beekeeper":     kinds = new[] { EnemyModel.BelfryFiend, EnemyModel.StarvedSeraph }; break;
                    case "photographer":  kinds = new[] { EnemyModel.HollowSaint, EnemyModel.Wailer }; break;
                    case "gravedigger":   kinds = new[] { EnemyModel.AshDeacon, EnemyModel.Smiler }; break;
                    case "mascot":        kinds = new[] { EnemyModel.GallowsHound, EnemyModel.Smiler, EnemyModel.Crawler }; break;
                    default:              kinds = new[] { EnemyModel.Smiler, EnemyModel.Crawler }; break;
                }
                var list = new List<MenuMob>();
                // The list is handed to the actor before it is filled; being the same List object,
                // it holds the mobs added below.
                var actor = PreviewActor.Create(transform, heroes[i], p, list, i);
                // Mob x is relative to the slot, z is absolute and y is ground level. Each mob
                // gets the actor's transform and a random delay of 0.2 to 1.5.
                for (int j = 0; j < spots.Length; j++)
                    list.Add(MenuMob.Create(transform, kinds[j % kinds.Length],
                        new Vector3(p.x + spots[j].x, 0, spots[j].z), actor.transform,
                        delay: 0.2f + UnityEngine.Random.value * 1.3f));
                // Added together so Actors[i] and mobs[i] stay paired.
                Actors.Add(actor);
                mobs.Add(list);
            }
        }

        /// <summary>
        /// One boss per campaign region, spread evenly over ±span in x and staggered between depths
        /// near -36 and -44 on alternate indices. With HalfLength 10.8 the span is min(10.8, 30) -
        /// 3 = 7.8, so three regions sit near x = -7.8, 0 and 7.8 before jitter.
        /// </summary>
        void BuildBosses()
        {
            // This local name hides the bosses field, which is reached as this.bosses below.
            var bosses = CampaignDefinition.Regions;
            float span = Mathf.Min(HalfLength, 30f) - 3;
            for (int i = 0; i < bosses.Length; i++)
            {
                // One region would divide by zero in i / (Length - 1), so it is centred at t =
                // 0.5.
                float t = bosses.Length > 1 ? i / (bosses.Length - 1f) : 0.5f;
                var p = new Vector3(Mathf.Lerp(-span, span, t) + UnityEngine.Random.Range(-1.5f, 1.5f), 0,
                    (i % 2 == 0 ? -36 : -44) + UnityEngine.Random.Range(-2, 2f));
                var bm = MenuMob.Create(transform, bosses[i].boss, p, null, 0.5f + i * 0.35f, 1, UnityEngine.Random.Range(9f, 11f));
                // The forward Gaze set here only orients the boss; LateUpdate replaces it with the
                // camera position every frame.
                bm.Restless = false;
                bm.Gaze = new Vector3(p.x * 0.5f, 2f, 11);
                // Faces the boss toward its gaze point on the ground plane only.
                bm.transform.rotation = Quaternion.LookRotation(Flat(bm.Gaze - p));
                this.bosses.Add(bm);
            }
        }

        /// <summary>
        /// Drops y and normalises; vectors shorter than 0.01 give Vector3.forward, so LookRotation
        /// never receives a zero vector.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward; }

        // ---------------------------------------------------------------------
        // Update — the world ticks over; the camera does its work in LateUpdate
        // ---------------------------------------------------------------------

        void Update()
        {
            // Lightning every 7 to 15 seconds; 45% of strikes also try to rear a boss.
            if (Time.time >= nextStrike)
            {
                nextStrike = Time.time + UnityEngine.Random.Range(7f, 15f);
                StartCoroutine(Lightning(UnityEngine.Random.value < 0.45f));
            }
            if (Time.time >= nextToll)
            {
                // Bell every 28 to 50 seconds.
                nextToll = Time.time + UnityEngine.Random.Range(28f, 50f);
                Stingers.Play(StingerId.Bell, 0.2f, 0.7f, AudioBus.Ambience);
            }
            // Flash decays every frame, also between the coroutine's steps, so each value the
            // coroutine sets is a peak that begins fading at once. Apply then pushes the current
            // value into fog, ambient and the key light.
            Flash = Mathf.MoveTowards(Flash, 0, Time.deltaTime * 4f);
            Apply();

            // Storm audio follows the ambience volume setting.
            ambience.volume = 0.3f * GameSettings.AmbienceGain;
            // Thunder plays at the full ambience gain and the storm loop at 0.3 of it.
            thunder.volume = GameSettings.AmbienceGain;

            // Hazard lights blink.
            bool alit = Mathf.Repeat(Time.time, 1.1f) < 0.55f;
            // The blink cycle is 1.1 seconds, lit for the first 0.55.
            foreach (var h in hazards) h.SetActive(alit);

            // Sputtering lamps cut in and out, throwing sparks when they come back.
            foreach (var s in sputtering)
            {
                // A lamp is on while its noise track is above 0.38, with a 3% chance per frame of
                // a one-frame drop even then. Materials and sparks change only when the state
                // flips, and sparks only when it comes back on.
                bool on = Mathf.PerlinNoise(s.Seed, Time.time * 2.2f) > 0.38f && UnityEngine.Random.value > 0.03f;
                if (on == s.On) continue;
                s.On = on;
                s.Light.enabled = on;
                s.Bulb.sharedMaterial = on ? Prims.GlowMat(Sodium) : Prims.Mat(ModelKit.Dim(Sodium, 0.25f));
                if (on) Fx.Burst(FxKind.Spark, s.Bulb.transform.position, new Color(1, 0.85f, 0.45f), 6, 4f, 0.08f, 0.5f, 0.1f);
            }
        }

        /// <summary>
        /// Turns Flash into scene lighting. At 0, fog and background are Night and the key light is
        /// Moonlight at 0.55. At 1, fog becomes Night + 0.3 * FlashTint = (0.3, 0.265, 0.34),
        /// ambient gains 0.9 * FlashTint, and the key light takes FlashTint at 0.55 + 2.2 = 2.75.
        /// </summary>
        void Apply()
        {
            float f = Flash;
            Color fog = Night + FlashTint * f * 0.3f;
            RenderSettings.fogColor = fog;
            Color ambient = Ambient + FlashTint * f * 0.9f;
            RenderSettings.ambientLight = ambient;
            // The ambient probe is rebuilt from the same flat colour, so probe-lit objects
            // brighten with the flash too.
            var probe = new UnityEngine.Rendering.SphericalHarmonicsL2();
            probe.AddAmbientLight(ambient);
            RenderSettings.ambientProbe = probe;
            if (key != null) { key.color = Color.Lerp(Moonlight, FlashTint, f); key.intensity = MoonlightIntensity + f * 2.2f; }
            if (cam != null) cam.backgroundColor = fog;
        }

        /// <summary>
        /// Builds a bolt behind the graveyard, between z -75 and -55, flashes it and plays thunder
        /// late. Timeline: Flash 1 for 0.07 s; bolt hidden at 0.3 for 0.06 s; bolt back at 0.9,
        /// when a boss may rear; bolt destroyed 0.15 s later; thunder after a further 0.3 to 1.3 s.
        /// </summary>
        IEnumerator Lightning(bool wakeBoss)
        {
            var at = new Vector3(UnityEngine.Random.Range(-HalfLength - 20f, HalfLength + 20f), 0, UnityEngine.Random.Range(-75f, -55f));
            var bolt = new GameObject("Lightning Bolt");
            bolt.transform.SetParent(transform, false);
            // The main channel runs from 120 units up, offset by up to 15 on x and z, down to the
            // strike point.
            var pts = Storm.JaggedLine(at + new Vector3(UnityEngine.Random.Range(-15f, 15f), 120, UnityEngine.Random.Range(-15f, 15f)), at, 16, 6f);
            Storm.AddLine(bolt.transform, pts, 1.2f, new Color(0.85f, 0.9f, 1f));
            for (int b = 0; b < 2; b++)
            {
                // Two branches fork from points 3 to 9 of the main line (the int upper bound of
                // Random.Range is exclusive) and run down and outward.
                var branch = pts[UnityEngine.Random.Range(3, 10)];
                Storm.AddLine(bolt.transform, Storm.JaggedLine(branch, branch + new Vector3(UnityEngine.Random.Range(-25f, 25f), -UnityEngine.Random.Range(20f, 45f), UnityEngine.Random.Range(-10f, 10f)), 7, 4), 0.5f, new Color(0.85f, 0.9f, 1f));
            }
            // The light is a child of the bolt, so hiding or destroying the bolt takes the light
            // with it.
            var l = new GameObject("Strike Light").AddComponent<Light>();
            l.transform.SetParent(bolt.transform, false);
            l.transform.position = at + Vector3.up * 10;
            l.type = LightType.Point; l.color = FlashTint; l.range = 70; l.intensity = 6;

            Flash = 1f;
            yield return new WaitForSeconds(0.07f);
            bolt.SetActive(false); Flash = 0.3f;
            yield return new WaitForSeconds(0.06f);
            bolt.SetActive(true); Flash = 0.9f;
            if (wakeBoss) RearUp();
            yield return new WaitForSeconds(0.15f);
            Destroy(bolt);
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.3f, 1.3f));
            var clips = Storm.Thunder;
            // Each clap gets a random clip and pitch; loudness also follows the source volume that
            // Update scales by the ambience setting.
            thunder.pitch = UnityEngine.Random.Range(0.8f, 1.05f);
            thunder.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)], 0.75f);
        }

        /// <summary>
        /// Starts at a random boss and walks the list once, stopping at the first whose Strike
        /// returns true; that one roars and shakes the camera. If none does, or there are no
        /// bosses, nothing happens.
        /// </summary>
        void RearUp()
        {
            int start = UnityEngine.Random.Range(0, bosses.Count);
            for (int i = 0; i < bosses.Count; i++)
                if (bosses[(start + i) % bosses.Count].Strike())
                {
                    Sfx.Play(SfxId.Roar, 0.35f, UnityEngine.Random.Range(0.4f, 0.55f), pitchJitter: 0.02f);
                    // 0.8 decays at 1.2 per second in LateUpdate, so the shake lasts about two
                    // thirds of a second.
                    shake = 0.8f;
                    return;
                }
        }

        // ---------------------------------------------------------------------
        // Camera — runs in LateUpdate, after everything else has moved
        // ---------------------------------------------------------------------

        void LateUpdate()
        {
            // The camera may appear or change after Build; with none the frame is skipped.
            if (cam == null) cam = Camera.main;
            if (cam == null) return;

            // Only the focused actor and its mobs are Loud; with Focus at -1 or out of range, none
            // are.
            for (int i = 0; i < Actors.Count; i++)
            {
                bool focused = i == Focus;
                Actors[i].Loud = focused;
                foreach (var m in mobs[i]) m.Loud = focused;
            }

            Vector3 wantPos, wantLook;
            if (Focus < 0 || Focus >= Actors.Count)
            {
                // Wide view: slow lateral pan along the line with a slight bob.
                float t = Time.time;
                // The slow pan has a period of about 140 seconds (2π / 0.045) and an amplitude of
                // HalfLength - 9, e.g. 1.8 for 10.8, and zero for short rosters. Faster sines add
                // a 1.8 sideways sway and a 0.15 bob to the position, while the look target
                // follows only the slow pan.
                float x = Mathf.Sin(t * 0.045f) * Mathf.Max(0, HalfLength - 9);
                wantPos = new Vector3(x + Mathf.Sin(t * 0.13f) * 1.8f, 2.7f + Mathf.Sin(t * 0.21f) * 0.15f, 11.5f);
                wantLook = new Vector3(x, 1.8f, -1.5f);
            }
            else
            {
                // Close on the focused character, slightly above and in front.
                var a = Actors[Focus].Home; a.y = 0;
                // The camera sits 1.6 right, 1.75 up and 4.6 in front of the character's ground
                // position, looking at a point 1.05 up and 1.2 behind it.
                wantPos = a + new Vector3(1.6f, 1.75f, 4.6f);
                wantLook = a + new Vector3(0, 1.05f, -1.2f);
                // Shifted off to one side.
                var side = Vector3.Cross(Vector3.up, (wantLook - wantPos).normalized);
                wantPos += side * 1.3f; wantLook += side * 1.3f;
            }
            // The first frame places the camera directly; later frames ease toward the target.
            if (!snapped) { snapped = true; camPos = wantPos; camRot = Quaternion.LookRotation(wantLook - wantPos); }
            else
            {
                // Frame-rate independent easing: each second covers about 97% (1 - e^-3.5) of the
                // remaining distance. Unscaled time keeps the camera moving when the time scale is
                // zero.
                float s = 1 - Mathf.Exp(-3.5f * Time.unscaledDeltaTime);
                camPos = Vector3.Lerp(camPos, wantPos, s);
                camRot = Quaternion.Slerp(camRot, Quaternion.LookRotation(wantLook - wantPos), s);
            }
            // Shake from a rearing boss dies away.
            shake = Mathf.MoveTowards(shake, 0, Time.deltaTime * 1.2f);
            // Each axis gets Perlin noise in ±0.5 scaled by shake * 0.3, so a fresh 0.8 shake
            // moves the camera up to 0.12 units; multiplying by camRot applies it in the camera's
            // own plane.
            var jitter = new Vector3(Mathf.PerlinNoise(Time.time * 23, 0) - 0.5f, Mathf.PerlinNoise(0, Time.time * 23) - 0.5f, 0) * shake * 0.3f;
            cam.transform.SetPositionAndRotation(camPos + camRot * jitter, camRot);

            // The moon stays 160 units from the smoothed camera along MoonBearing, inside the 220
            // far clip, so panning never shifts it, as with distant sky.
            moon.SetPositionAndRotation(camPos + MoonBearing * 160f, Quaternion.LookRotation(MoonBearing));
            // Rain is kept above and behind the camera, and below every boss's Gaze is set to the
            // smoothed camera position.
            rain.transform.position = camPos + new Vector3(0, 22, -18f);

            // Bosses watch the camera.
            foreach (var b in bosses) b.Gaze = camPos;
        }

        /// <summary>
        /// State of one sputtering lamp: its light, the bulb renderer whose material Update swaps,
        /// a noise seed, and whether it is currently shown as on.
        /// </summary>
        sealed class Sputter
        {
            public Light Light;
            public Renderer Bulb;
            public float Seed;
            public bool On = true;
        }
    }
}
