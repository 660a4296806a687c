using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Particle effects built in code: embers, smoke, rain, wind streaks, ash and ground mist.
    /// All share one soft-dot material and simulate in world space.
    /// </summary>
    public static class Particles
    {
        private static Material material;

        /// <summary>A static Material holds a native object: drop it at subsystem registration,
        /// so a new play session builds a live one instead of reading a destroyed asset.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            material = null;
        }

        private static Material Material
        {
            get
            {
                // Built once on first use and shared by every emitter.
                if (material != null) return material;
                Shader shader = Shader.Find("Sprites/Default");
                // Falls back to an unlit material if the sprite shader cannot be found, for
                // example when it is stripped from a build.
                material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
                material.name = "Particles (soft)";
                material.mainTexture = Shapes.SoftDot;
                return material;
            }
        }

        /// <summary>A stopped particle system on its own child object, pointing up, simulating in
        /// world space and drawn with the shared material.</summary>
        private static ParticleSystem Create(Transform parent, Vector3 localPos, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            // Euler -90 about X points the emitter's forward axis straight up, so cones emit
            // upward.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stop and clear right away so particles do not emit while the modules are still being
            // set up; each builder calls Play when it is done.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = true;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Material;
            return ps;
        }

        /// <summary>Embers over a fire. localPos is the emitter's local position under parent;
        /// size scales the emission rate and the cone radius for a larger fire.</summary>
        public static ParticleSystem Embers(Transform parent, Vector3 localPos, float size)
        {
            ParticleSystem ps = Create(parent, localPos, "Embers");
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.35f, 0.05f), new Color(1f, 0.8f, 0.3f));
            main.gravityModifier = -0.05f;                 // a slight rise
            main.maxParticles = 80;

            var emission = ps.emission;
            // With size 1 this is 8 embers a second; at up to 3 seconds of life that is about 24
            // alive, well under the cap of 80.
            emission.rateOverTime = 8f * size;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 20f;
            shape.radius = 0.4f * size;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 0.6f;

            FadeOut(ps);
            ps.Play();
            return ps;
        }

        /// <summary>Smoke over a chimney: slow, dark puffs that grow and thin out as they rise.</summary>
        public static ParticleSystem Smoke(Transform parent, Vector3 localPos, float intensity)
        {
            ParticleSystem ps = Create(parent, localPos, "Smoke");
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(1f, 2f);
            main.startColor = new Color(0.08f, 0.07f, 0.07f, 0.45f);
            main.maxParticles = 60;

            var emission = ps.emission;
            emission.rateOverTime = 3f * intensity;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 10f;
            shape.radius = 0.3f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, 2.5f));
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.2f;

            FadeOut(ps);
            ps.Play();
            return ps;
        }

        /// <summary>Rain: world-space streaks falling out of a 70 by 70 metre sky box centred on
        /// the parent.</summary>
        public static ParticleSystem Rain(Transform parent)
        {
            ParticleSystem ps = Create(parent, Vector3.zero, "Rain");
            // This overrides the upward rotation set in Create.
            ps.transform.rotation = Quaternion.Euler(90f, 0f, 0f);  // streaks fall along world -Y
            var main = ps.main;
            main.startLifetime = 1.3f;
            main.startSpeed = 28f;
            main.startSize = 0.06f;
            main.startColor = new Color(0.65f, 0.7f, 0.8f, 0.35f);
            // 2200 a second for 1.3 seconds is about 2860 drops alive, so the cap of 4000 leaves
            // headroom.
            main.maxParticles = 4000;

            var emission = ps.emission;
            emission.rateOverTime = 2200f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box's z axis lies along the fall direction, so the 70 by 70 face is horizontal.
            shape.scale = new Vector3(70f, 70f, 1f);

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.04f;
            r.lengthScale = 1f;
            ps.Play();
            return ps;
        }

        /// <summary>World-space streaks along a wind's direction, filling a box around a point.</summary>
        public static ParticleSystem Streaks(Transform parent, Vector3 localPos,
            Vector3 box, Vector3 direction)
        {
            ParticleSystem ps = Create(parent, localPos, "Wind");
            // A zero direction vector gives no rotation to look along.
            ps.transform.rotation = Quaternion.LookRotation(direction);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(12f, 20f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
            main.startColor = new Color(0.85f, 0.9f, 1f, 0.22f);
            main.maxParticles = 400;

            var emission = ps.emission;
            emission.rateOverTime = 3f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.12f;
            r.lengthScale = 2f;
            FadeOut(ps);
            ps.Play();
            return ps;
        }

        /// <summary>Glowing ash drifting down out of a 60 by 60 metre box; its emission rate
        /// starts at zero.</summary>
        public static ParticleSystem Ash(Transform parent)
        {
            ParticleSystem ps = Create(parent, Vector3.zero, "Ash");
            ps.transform.rotation = Quaternion.Euler(90f, 0f, 0f);  // falls along world -Y
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.35f, 0.08f, 0.9f), new Color(0.45f, 0.42f, 0.4f, 0.7f));
            main.maxParticles = 2500;

            var emission = ps.emission;
            // Nothing emits until the caller raises the rate.
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(60f, 60f, 1f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.8f;
            noise.frequency = 0.25f;

            FadeOut(ps);
            ps.Play();
            return ps;
        }

        /// <summary>Ground mist over an area: large soft discs that drift slowly in world space,
        /// turn and grow over their life. Prewarmed and looping. localPos is the centre, area
        /// the box in metres (x and z horizontal, y the height of the band), density scales
        /// the particle count.</summary>
        public static ParticleSystem Mist(Transform parent, Vector3 localPos,
            Vector3 area, Color color, float density = 1f)
        {
            ParticleSystem ps = Create(parent, localPos, "Mist");
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 14f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(4f, 8f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            main.startColor = color;
            // About one particle per 18 square metres, scaled by density; a 60 by 60 area gives
            // 200.
            int cap = Mathf.RoundToInt(area.x * area.z / 18f * density);
            // Never below 20, so a small area still shows mist.
            main.maxParticles = Mathf.Max(20, cap);
            main.duration = 14f;
            main.prewarm = true;

            var emission = ps.emission;
            // Dividing by 11, near the middle of the 9 to 14 second life, keeps about cap
            // particles alive.
            emission.rateOverTime = cap / 11f;                  // steady refill over the lifetime span

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Box axes are local; with the emitter rotated by -90 about X, local z becomes world
            // up, so area.y becomes the vertical extent.
            shape.scale = new Vector3(area.x, area.z, area.y);  // ground plane with vertical extent

            // World-space drift: steadily along x, a little either way along z, none vertically.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            vel.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.7f, 1f, 1.3f));

            // Pushes mist back in the sort order so smaller effects in front of it draw on top.
            ps.GetComponent<ParticleSystemRenderer>().sortingFudge = 10f;
            FadeOut(ps);
            ps.Play();
            return ps;
        }

        /// <summary>Shared fade envelope: particles fade in over the first 15% of their life and
        /// fade out over the rest, so an emitter can be stopped by its owner without a pop.</summary>
        private static void FadeOut(ParticleSystem ps)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }
    }
}
