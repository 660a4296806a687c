/*
 * Builds and animates a floating cloud that trails its kit's rig and throws lightning effects.
 * Make creates it under World.Root with a mesh and its own material. LateUpdate then fades it in
 * or out from Level, keeps it above the rig's "Hive" point, and drives its size, spin, glow, spark
 * drizzle and, from tier 3, idle arcs. Strike and Flash are called from outside and feed the
 * shared flash value, which LateUpdate decays and uses for size and glow.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A small storm that floats above the bearer: the Hive component's body. Strikes and,
    /// at higher tiers, idle arcs make it throw lightning.
    /// </summary>
    public sealed class HiveCloud : MonoBehaviour
    {
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>The peer's stacked Hive level; the cloud's size and charge scale with it.</summary>
        public int Level;

        BeekeeperKit kit;
        Transform model;
        Material mat;
        /// <summary>
        /// shown is the 0 to 1 fade-in fraction; flash is a pulse strength that decays toward 0.
        /// </summary>
        float shown, flash;
        /// <summary>
        /// flicker, idleArc and drizzle are countdowns in seconds, reset when they reach zero.
        /// </summary>
        float flicker;
        float idleArc;
        float drizzle;
        float spin;
        float seed;

        public static HiveCloud Make(BeekeeperKit kit)
        {
            var host = new GameObject("Hive Thundercloud");
            host.transform.SetParent(World.Root, false);
            var cloud = host.AddComponent<HiveCloud>();
            cloud.kit = kit;
            // seed offsets the bobbing and stretching sine phases so separate clouds do not move
            // in step.
            cloud.seed = Random.value * 10f;

            var modelHost = new GameObject("Model").transform;
            cloud.model = modelHost;
            modelHost.SetParent(host.transform, false);
            Mesh mesh = BeeMeshes.Cloud(out cloud.mat);
            BeeMeshes.Attach(modelHost, "Cloud", mesh, cloud.mat, out MeshFilter _);
            // Start near the final spot so the first frames do not ease in from the scene origin.
            host.transform.position = kit.transform.position + Vector3.up * 2f;
            return cloud;
        }

        int Tier => HiveLooks.Tier(Level);

        /// <summary>Where the cloud's lightning strikes the ground from.</summary>
        public Vector3 Belly => transform.position + Vector3.down * (0.12f * Mathf.Max(0.3f, shown));

        /// <summary>Flash the cloud: brighter and bigger for a moment.</summary>
        public void Flash(float amount) => flash = Mathf.Max(flash, amount);

        /// <summary>Lightning from the cloud's belly to a point at the bearer's feet.</summary>
        public void Strike(Vector3 at)
        {
            // Strikes are dropped while the cloud is under a fifth faded in.
            if (shown < 0.2f) return;
            Flash(0.6f);
            // Tier 0 is treated as 1, so arc width is 0.04 at level 1 and 0.06 at level 3.
            int level = Mathf.Max(1, Tier);
            using (AttackFx.Begin())
            {
                ZapArc.Play(Belly, at, HiveLooks.Arc(level), 0.14f, 0.03f + 0.01f * level);
                Fx.Burst(FxKind.Spark, at, HiveLooks.Arc(level), 3, 1.5f, 0.05f, 0.2f, 0.03f);
            }
        }

        void OnDestroy()
        {
            if (mat != null) Destroy(mat);
        }

        // LateUpdate so the cloud tracks the owner's rig after it has been animated.
        void LateUpdate()
        {
            if (kit == null)
            {
                Destroy(gameObject);
                return;
            }
            float dt = Time.deltaTime, t = Time.time;
            int tier = Tier;

            // A full fade in or out takes about 0.67 s at 1.5 per second.
            shown = Mathf.MoveTowards(shown, Level > 0 ? 1f : 0f, dt * 1.5f);
            bool show = shown > 0.01f;
            if (model.gameObject.activeSelf != show) model.gameObject.SetActive(show);
            if (!show) return;

            var rig = kit.ModelRig;
            var head = rig != null ? rig.PointPosition("Hive") : kit.transform.position + Vector3.up;
            Vector3 target = head + Vector3.up * (1.05f + 0.08f * tier) - kit.transform.forward * 0.15f
                             + Vector3.up * 0.05f * Mathf.Sin(t * 1.7f + seed);
            // Exponential smoothing that holds across frame rates: at 60 fps about 12.5% of the
            // gap closes each frame.
            transform.position = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-8f * dt));

            spin += dt * (8f + 3f * tier);
            // For example, tier 2, fully shown and not flashing gives 0.42 + 0.14 = 0.56.
            float size = (0.42f + 0.07f * Mathf.Max(1, tier)) * Mathf.SmoothStep(0f, 1f, shown) * (1f + 0.12f * flash);
            model.localScale = new Vector3(size, size * (1f + 0.04f * Mathf.Sin(t * 2.3f + seed)), size);
            model.localRotation = Quaternion.Euler(0f, spin, 0f);
            flash = Mathf.MoveTowards(flash, 0f, dt * 3f);

            // The glow flickers, more often at higher tiers, and is brighter while flashing.
            if ((flicker -= dt) <= 0f)
                flicker = Random.Range(0.05f, 0.35f) / Mathf.Max(1, tier);
            // The +2 spike lasts while the countdown is under 0.04 s. At tier 4 resets range from
            // 0.0125 to 0.0875 s, so the spike covers more of the time.
            float emission = 0.5f + 0.3f * tier + (flicker < 0.04f ? 2f : 0f) + 5f * flash;
            if (mat != null) mat.SetColor(EmissionId, Color.white * emission);

            Color arcColor = HiveLooks.Arc(Mathf.Max(1, tier));
            float radius = size * 0.4f;
            // using var keeps the AttackFx scope open until the method returns, so it covers both
            // the drizzle and the arcs.
            using var fx = AttackFx.Begin();
            if ((drizzle -= dt) <= 0f)
            {
                // Spark interval shrinks from 0.25 s at tier 1 to 0.08 s at tier 5 and stays there
                // above it.
                drizzle = Mathf.Lerp(0.25f, 0.08f, (Mathf.Max(1, tier) - 1) / 4f);
                Vector2 m = Random.insideUnitCircle * radius;
                Fx.Burst(FxKind.Spark, Belly + new Vector3(m.x, 0f, m.y), arcColor, 1, 0.3f, 0.035f, 0.35f, 0f);
            }
            if (tier >= 3 && (idleArc -= dt) <= 0f)
            {
                // Tier 3 divides by 1.5, giving 0.33 to 0.93 s between arcs.
                idleArc = Random.Range(0.5f, 1.4f) / (tier - 1.5f);
                Flash(0.35f);
                if (Random.value < 0.5f)
                {
                    ZapArc.Play(Belly, head + Vector3.up * 0.6f, arcColor, 0.1f, 0.03f);
                }
                else
                {
                    ZapArc.Play(Belly + Random.insideUnitSphere * size * 0.3f,
                                Belly + Random.insideUnitSphere * size * 0.3f, arcColor, 0.08f, 0.025f);
                }
            }
        }
    }
}
