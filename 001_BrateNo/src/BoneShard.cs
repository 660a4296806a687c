/*
 * Throw takes a shard from a lazily created pool and gives it a random bone mesh, flight time, arc
 * height and spin. When MaxShards are already active, it first ends the one at the front of
 * Active. Active is filled by OnEnable and emptied by OnDisable, so its front entry is the shard
 * enabled longest ago. Update flies the shard along its arc, then plays the landing and calls End,
 * which hands it back to the pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A bone arcing to a lit grave: a pooled mesh flying in an arc that lands with a puff of dirt, bounces briefly and sinks into the ground.
    /// </summary>
    public sealed class BoneShard : MonoBehaviour
    {
        public const int MaxShards = 30;

        static readonly List<BoneShard> Active = new List<BoneShard>();

        static ComponentPool<BoneShard> pool;

        MeshFilter filter;
        MeshRenderer body;
        Vector3 from, to;
        Vector3 spin;
        float t, flight, height;
        int tier;

        /// <summary>
        /// Static fields can outlive a play session when domain reload is off, so the pool and the
        /// list start empty each run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { pool = null; Active.Clear(); }

        public static void Throw(Vector3 from, Vector3 to, int tier)
        {
            if (World.Root == null) return;
            if (Active.Count >= MaxShards) Active[0].End();
            pool ??= new ComponentPool<BoneShard>(Create);
            BoneShard b;
            using (AttackFx.Scope _ = AttackFx.Begin()) b = pool.Get();
            // Kind 0 (skull) comes up 25% of the time, kind 1 (femur) 0.75 × 0.6 = 45%, and kind 2
            // (rib) the remaining 30%.
            int kind = Random.value < 0.25f ? 0 : Random.value < 0.6f ? 1 : 2;
            b.filter.sharedMesh = GraveMeshes.Bone(kind, out var mat);
            b.body.sharedMaterial = mat;
            b.from = from; b.to = to; b.tier = tier;
            b.t = 0f;
            b.flight = Random.Range(0.35f, 0.5f);
            b.height = Random.Range(0.7f, 1.3f);
            b.spin = Random.onUnitSphere * Random.Range(500f, 900f);
            b.transform.SetPositionAndRotation(from, Random.rotation);
            b.transform.localScale = Vector3.one;
        }

        static BoneShard Create()
        {
            var go = new GameObject("Bone Shard");
            go.transform.SetParent(World.Root, false);
            var b = go.AddComponent<BoneShard>();
            b.body = GraveMeshes.Attach(go.transform, "Bone", GraveMeshes.Bone(1, out var mat), mat, out b.filter);
            AttackFx.Tag(go);
            go.SetActive(false);
            return b;
        }

        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        void End() { if (pool != null) pool.Release(this); else gameObject.SetActive(false); }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            t += dt;
            if (t < flight)
            {
                float u = t / flight;
                // The term 4·h·u·(1−u) is zero at both ends and peaks at u = 0.5; with height 1
                // the bone passes one unit above the midpoint.
                transform.position = Vector3.Lerp(from, to, u) + Vector3.up * (4f * height * u * (1f - u));
                transform.Rotate(spin * dt, Space.Self);
                return;
            }
            // Lands with one burst of dirt, bounces briefly, then holds a beat and sinks into the ground instead of popping away.
            float fall = t - flight;
            // This holds only on the first frame past flight, because the previous frame still had
            // t below flight, so the bursts fire once.
            if (fall - dt < 0f)
            {
                using AttackFx.Scope _ = AttackFx.Begin();
                Fx.Burst(FxKind.Debris, to + Vector3.up * 0.1f, GraveDiggerKit.Dirt, 3, 2f, 0.06f, 0.4f, 0.08f);
                if (tier >= 3) Fx.Burst(FxKind.Spark, to + Vector3.up * 0.1f, GraveVoxels.Soul,
                    2, 1.5f, 0.06f, 0.3f, 0.05f);
            }
            float bounce = fall < 0.18f ? Mathf.Sin(fall / 0.18f * Mathf.PI) * 0.15f : 0f;
            // Sinking starts 0.5 s after landing and ends at 1 s. At fall 0.75, sink is 0.5, so
            // the bone is half size and 0.075 lower.
            float sink = Mathf.Clamp01((fall - 0.5f) / 0.5f);
            transform.position = to + Vector3.up * (0.05f + bounce - 0.15f * sink);
            transform.localScale = Vector3.one * (1f - sink);
            if (fall < 0.18f) transform.Rotate(spin * 0.3f * dt, Space.Self);
            if (sink >= 1f) End();
        }
    }
}
