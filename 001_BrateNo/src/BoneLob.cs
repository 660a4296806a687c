/*
 * Throw builds a femur-shaped object under World.Root, puts it at the start point and plays a
 * whoosh. Each frame, Update moves it along a lerped path with a parabolic lift and spins it. When
 * the flight ends it deals area damage at the target, shows debris, clangs, raises Landed and
 * destroys itself, all in that one frame.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    // The thrown bone: a spinning femur arcing to a point and landing as a
    // clanging debris burst. Fire-and-forget, parented to the world root;
    // `Landed` is the shared arrival hook.
    public class BoneLob : MonoBehaviour
    {
        public static event Action<Vector3, float> Landed;

        Vector3 from, to;
        float t;
        float damage;
        PlayerStats stats;

        public static void Throw(Vector3 from, Vector3 to, float damage, PlayerStats stats)
        {
            var go = new GameObject("Bone");
            go.transform.SetParent(World.Root, false);
            var b = go.AddComponent<BoneLob>();
            b.from = from;
            b.to = to;
            b.damage = damage;
            b.stats = stats;
            ModelKit.Part(go.transform, PrimitiveType.Capsule, GraveDiggerKit.Bone,
                Vector3.zero, new Vector3(0.07f, 0.2f, 0.07f), default, false, "Femur");
            // Knuckled ends: small spheres at both tips.
            for (int s = -1; s <= 1; s += 2)
                ModelKit.Part(go.transform, PrimitiveType.Sphere, GraveDiggerKit.Bone,
                    new Vector3(0f, s * 0.2f, 0f), new Vector3(0.14f, 0.09f, 0.1f), default, false, "Knuckle");
            go.transform.position = from;
            Sfx.Play(SfxId.Whoosh, 0.2f, 1.4f, 0.06f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // A zero-time frame, such as a paused game, leaves the flight where it is.
            if (dt <= 0f) return;
            // One flight takes 0.6 s of game time, so t reaches 1 after that long.
            t += dt / 0.6f;
            float c = Mathf.Clamp01(t);
            // The lift 8·c·(1−c) is zero at both ends and peaks at 2 units when c is 0.5.
            transform.position = Vector3.Lerp(from, to, c) + Vector3.up * 4f * 2f * c * (1f - c);
            transform.Rotate(720f * dt, 0f, 300f * dt, Space.Self);
            if (t < 1f) return;
            // The using block keeps the Ground attunement only for this damage call.
            using (ElementContext.Saved _ = Attunement.Begin(CarrierType.Ground))
                AreaHits.Damage(stats, to, 1.3f, damage, 4f, null, false,
                    EquipmentDamage.Other, this);
            Fx.Burst(FxKind.Debris, to + Vector3.up * 0.2f, GraveDiggerKit.Bone, 6,
                3f, 0.08f, 0.5f, 0.1f);
            Sfx.Play(SfxId.Clang, 0.25f, 1.5f, 0.06f);
            Landed?.Invoke(to, damage);
            Destroy(gameObject);
        }
    }
}
