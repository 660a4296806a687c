/*
 * Pooled XP pickups that grow in on spawn and bob in place. A gem flies to the player once the
 * player is within the PickupRange stat, or when something magnetises it from outside. Init and
 * AddValue set the value, which picks a tier, and EnsureVisual builds and caches one mesh and one
 * material set per tier on first use. Update moves the gem and calls Collect, which adds the value
 * to the player's experience, plays a climbing tink through the shared streak state, and hands the
 * gem back through the release callback. Active holds the gems between Init and OnDisable, and
 * static counters total the drops and pickups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // XP crystal pickup. Collecting gems in quick succession plays a tink whose pitch climbs, and the
    // streak resets after a pause.
    //
    // Pooled and non-physical: collection happens by distance in Update rather than by colliders. Larger
    // values grow a bigger crystal with more facets, and fresh gems bob until the player comes in range.
    public class XpGem : MonoBehaviour
    {
        /// <summary>
        /// Filled in Init and emptied in OnDisable. New gems are appended at the end, which
        /// XpCache.Pour relies on to find the newest one.
        /// </summary>
        public static readonly List<XpGem> Active = new List<XpGem>();
        public static int Dropped;
        public static int Collected;
        public static float XpDropped;
        public static float XpCollected;

        /// <summary>
        /// TinkGap silences pickups that come within 0.06 s of the last tink. StreakReset is the
        /// pause after which the ladder starts over.
        /// </summary>
        const float TinkGap = 0.06f;
        const float StreakReset = 0.7f;

        // Semitone steps the collect sound climbs through.
        static readonly int[] TinkSteps = { 0, 2, 4, 7, 9, 12, 14, 16, 19 };

        /// <summary>
        /// Starts far in the past, so the first pickup counts as a fresh streak.
        /// </summary>
        static float lastTink = -10f;
        static int streak;

        float value;
        bool magnetized;
        int tier;

        /// <summary>
        /// speed is the current speed toward the player once magnetised. restY is the centre of the
        /// bob, spawnAge the time since Init for the grow-in, and gemScale the size before that
        /// animation is applied.
        /// </summary>
        float speed;
        float bobPhase;
        float restY;
        float spawnAge;
        float gemScale;
        Renderer rend;
        MeshFilter meshFilter;
        Action<XpGem> release;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Active.Clear();
            lastTink = -10f;
            streak = 0;
            Dropped = Collected = 0;
            XpDropped = XpCollected = 0f;
        }

        public static Color TierColor(int tier) => tier == 0 ? new Color(0.22f, 0.7f, 1f)
                                                   : tier == 1 ? new Color(0.25f, 1f, 0.55f)
                                                   : new Color(1f, 0.72f, 0.18f);

        /// <summary>
        /// Builds an inactive gem with mesh components for a pool. Unity runs Awake on an inactive
        /// object only once it is activated, so the gem must be activated before Init, which needs
        /// the cached renderer and filter.
        /// </summary>
        public static XpGem Create()
        {
            var go = new GameObject("XP crystal");
            go.transform.SetParent(World.Root, false);
            go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(false);
            return go.AddComponent<XpGem>();
        }

        void Awake()
        {
            rend = GetComponent<Renderer>();
            meshFilter = GetComponent<MeshFilter>();
        }

        /// <summary>
        /// Resets all per-use state, so a reused gem starts unmagnetised, at zero speed, and
        /// growing in again.
        /// </summary>
        public void Init(Vector3 groundPoint, float xp, Action<XpGem> releaseAction)
        {
            release = releaseAction;
            magnetized = false;
            speed = 0f;
            spawnAge = 0f;
            transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            bobPhase = UnityEngine.Random.value * 10f;
            // The gem rests 0.65 above the given ground point.
            restY = groundPoint.y + 0.65f;
            transform.position = new Vector3(groundPoint.x, restY, groundPoint.z);
            SetValue(xp);
            Active.Add(this);
            Dropped++;
            XpDropped += xp;
        }

        /// <summary>
        /// Merging XP into a live gem counts as another drop and can raise its tier and size.
        /// spawnAge is not reset.
        /// </summary>
        public void AddValue(float xp)
        {
            Dropped++;
            XpDropped += xp;
            SetValue(value + xp);
        }

        void SetValue(float xp)
        {
            value = xp;
            // Tier thresholds: below 3 XP is tier 0, below 10 is tier 1, and anything else is tier
            // 2.
            tier = xp < 3f ? 0 : xp < 10f ? 1 : 2;
            // The tier picks shape and colour: blue fleck, green chip, amber cluster.
            EnsureVisual(tier);
            meshFilter.sharedMesh = meshes[tier];
            rend.sharedMaterials = materials[tier];
            // The size grows with tier and with value up to 40 XP. 20 XP gives 0.62 + 0.24 + 0.06
            // = 0.92, and 1 XP gives about 0.623.
            gemScale = 0.62f + 0.12f * tier + 0.12f * Mathf.Clamp01(xp / 40f);
            transform.localScale = Vector3.one * gemScale;
        }

        // Faceted hexagonal crystals, one more per tier, built once per tier and cached with three
        // shaded facet materials.
        static readonly Mesh[] meshes = new Mesh[3];
        static readonly Material[][] materials = new Material[3][];

        static void EnsureVisual(int tier)
        {
            // Builds only when this tier's mesh or material set is missing.
            if (meshes[tier] != null && materials[tier] != null && materials[tier][0] != null)
                return;

            var vertices = new List<Vector3>();
            var faces = new List<int>[] { new List<int>(), new List<int>(), new List<int>() };

            // Each triangle gets its own three vertices, so RecalculateNormals gives flat facets.
            // The shade index picks one of three submeshes.
            void Triangle(Vector3 a, Vector3 b, Vector3 c, int shade, Vector3 offset, Quaternion rotation, float scale)
            {
                int at = vertices.Count;
                vertices.Add(offset + rotation * a * scale);
                vertices.Add(offset + rotation * b * scale);
                vertices.Add(offset + rotation * c * scale);
                faces[shade].Add(at);
                faces[shade].Add(at + 1);
                faces[shade].Add(at + 2);
            }

            void Crystal(Vector3 offset, float scale, float lean)
            {
                var rotation = Quaternion.Euler(0f, 0f, lean);

                // A six-sided prism with a pointed cap up to 0.65, two wall triangles from -0.18
                // to 0.22, and a point down to -0.55, making 24 triangles per crystal.
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3f, b = (i + 1) * Mathf.PI / 3f;
                    var low0 = new Vector3(Mathf.Cos(a) * 0.28f, -0.18f, Mathf.Sin(a) * 0.28f);
                    var low1 = new Vector3(Mathf.Cos(b) * 0.28f, -0.18f, Mathf.Sin(b) * 0.28f);
                    var mid0 = new Vector3(low0.x, 0.22f, low0.z);
                    var mid1 = new Vector3(low1.x, 0.22f, low1.z);

                    // Cap facets alternate between the light and base shades, the walls cycle
                    // through all three, and the bottom point is always dark.
                    Triangle(mid0, Vector3.up * 0.65f, mid1, i % 2, offset, rotation, scale);
                    Triangle(low0, mid0, mid1, (i % 3), offset, rotation, scale);
                    Triangle(low0, mid1, low1, (i % 3), offset, rotation, scale);
                    Triangle(low1, Vector3.down * 0.55f, low0, 2, offset, rotation, scale);
                }
            }

            // Tier 0 is one upright crystal. Tier 1 leans it and adds a smaller crystal, and tier
            // 2 adds a third on the other side.
            Crystal(Vector3.zero, 1f, tier == 0 ? 0f : -12f);

            if (tier >= 1)
                Crystal(new Vector3(0.32f, -0.14f, 0.04f), 0.68f, -28f);

            if (tier >= 2)
                Crystal(new Vector3(-0.32f, -0.18f, 0.05f), 0.62f, 32f);

            var faceted = new Mesh { name = "XP faceted crystal tier " + tier, subMeshCount = 3 };
            faceted.SetVertices(vertices);

            for (int i = 0; i < 3; i++)
                faceted.SetTriangles(faces[i], i);

            faceted.RecalculateNormals();
            faceted.RecalculateBounds();
            meshes[tier] = faceted;

            var tint = TierColor(tier);
            // Submesh 0 is the tint lightened 55% toward white, submesh 1 is the tint itself, and
            // submesh 2 is 0.48 of it.
            var shades = new[] { Color.Lerp(tint, Color.white, 0.55f), tint, tint * 0.48f };
            materials[tier] = new Material[3];

            for (int i = 0; i < 3; i++)
            {
                var material = new Material(Prims.Mat(shades[i])) { name = "XP crystal facet", enableInstancing = true };

                // Both smoothness property names are tried, so whichever one the base material's
                // shader has gets the value.
                if (material.HasProperty("_Smoothness"))
                    material.SetFloat("_Smoothness", 0.72f);

                if (material.HasProperty("_Glossiness"))
                    material.SetFloat("_Glossiness", 0.72f);

                material.EnableKeyword("_EMISSION");

                if (material.HasProperty("_EmissionColor"))
                    material.SetColor("_EmissionColor", shades[i] * 0.22f);

                materials[tier][i] = material;
            }
        }

        // The speed starts negative, so the gem hops away briefly before it flies in.
        public void Magnetize()
        {
            // Repeat calls keep the current speed.
            if (magnetized)
                return;

            magnetized = true;
            // With PickupPull 1, the -6 start reaches zero after 0.1 s at 60 units per second
            // squared and reaches the cap of 45 after 0.85 s. While the speed is negative the gem
            // moves away from the player.
            speed = -6f;
        }

        void Update()
        {
            float dt = Time.deltaTime;

            // A zero time step, as when the time scale is 0, freezes the gem entirely.
            if (dt <= 0f)
                return;

            // A quick swell with a slight overshoot makes every drop a tiny event.
            spawnAge += dt;
            float grow = Mathf.Clamp01(spawnAge / 0.3f);
            // The overshoot peaks at 0.15 s, where the scale is 0.65 + 0.22 = 0.87 of gemScale. It
            // is back to zero at 0.3 s, so the gem ends at gemScale exactly.
            float overshoot = Mathf.Sin(grow * Mathf.PI) * 0.22f;
            transform.localScale = Vector3.one * gemScale * (Mathf.Lerp(0.3f, 1f, grow) + overshoot);

            var player = Player.Instance;

            if (player == null)
                return;

            Vector3 toPlayer = player.Position - transform.position;
            float range = player.Stats.Get(StatType.PickupRange);

            // Once magnetised, a gem keeps pursuing the player even after the player leaves the
            // range.
            if (!magnetized && toPlayer.sqrMagnitude < range * range)
                Magnetize();

            if (magnetized)
            {
                speed = Mathf.Min(speed + 60f * SigilEffects.PickupPull * dt, 45f * SigilEffects.PickupPull);

                // Collects within about 0.89 units, or when this frame's step would reach or pass
                // the player, so a fast gem does not fly past.
                if (toPlayer.sqrMagnitude < 0.8f || (speed > 0f && toPlayer.magnitude <= speed * dt))
                {
                    Collect(player);
                    return;
                }

                transform.position += toPlayer.normalized * speed * dt;
            }
            else
            {
                // Bobs 0.12 above and below restY. Because bobPhase starts at a random value,
                // nearby gems bob out of step.
                bobPhase += dt * 3f;
                transform.position = new Vector3(transform.position.x, restY + Mathf.Sin(bobPhase) * 0.12f, transform.position.z);
            }

            transform.Rotate(0f, (magnetized ? 240f : 65f) * dt, 0f, Space.World);
        }

        /// <summary>
        /// Hands the gem back only while it is active and enabled, so an inactive gem is not
        /// released again.
        /// </summary>
        public void Discard()
        {
            if (isActiveAndEnabled)
                release?.Invoke(this);
        }

        void Collect(Player player)
        {
            if (magnetized)
                Fx.Burst(FxKind.Spark, transform.position, TierColor(tier), 3 + tier * 2, 1.8f, 0.08f, 0.25f, 0.1f);

            Tink(tier);
            Collected++;
            XpCollected += value;

            // The gem's value is passed to Experience.Add unchanged.
            player.Experience.Add(value);
            release?.Invoke(this);
        }

        // Each pickup in a streak steps up the ladder; at the top it wobbles among the last few notes.
        static void Tink(int tier)
        {
            // Uses unscaled time, so the streak timing ignores Time.timeScale.
            float now = Time.unscaledTime;

            if (now - lastTink < TinkGap)
                return;

            // The streak climbs one step per pickup. At the top it drops back to index 8, 7 or 6
            // at random and climbs again from there.
            if (now - lastTink > StreakReset)
                streak = 0;
            else if (streak < TinkSteps.Length - 1)
                streak++;
            else
                streak = TinkSteps.Length - 1 - UnityEngine.Random.Range(0, 3);

            lastTink = now;
            // Pitch is 2 raised to the semitones over 12, so step 12 gives 2.0 and step 19 about
            // 3.0. Higher tiers play louder.
            Sfx.Play(SfxId.XpTick, 0.2f + 0.08f * tier, Mathf.Pow(2f, TinkSteps[streak] / 12f), 0f);
        }

        void OnDisable()
        {
            Active.Remove(this);
        }
    }
}
