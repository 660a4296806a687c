/*
 * Plays short rings that grow and fade, reusing instances from a shared pool. Play takes an
 * instance, stores the centre, sizes, colour and duration on it, and places it at once. Each
 * LateUpdate then moves its normalized age toward one and gives the instance back to the pool when
 * it gets there. The pool is built on the first Play and cleared at subsystem registration, so a
 * new play session starts with a fresh one.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>A pooled ring that grows from one size to another and fades out.</summary>
    public sealed class CheerWave : MonoBehaviour
    {
        private static ComponentPool<CheerWave> pool;
        private Renderer ring;
        private Vector3 at;
        private Color color;
        private float from, to, life, age;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => pool = null;

        public static void Play(Vector3 centre, float start, float end, Color color, float seconds = 0.4f)
        {
            if (pool == null) pool = new ComponentPool<CheerWave>(Create);
            CheerWave w = pool.Get();
            w.at = centre;
            w.from = start;
            w.to = end;
            w.color = color;
            // The 0.05 floor keeps the age step in LateUpdate finite. With the default 0.4 s, age
            // rises by 2.5 each second.
            w.life = Mathf.Max(0.05f, seconds);
            w.age = 0f;
            w.Place();
        }

        private static CheerWave Create()
        {
            GameObject go = new GameObject("Cheer Wave");
            go.transform.SetParent(World.Root, false);
            CheerWave w = go.AddComponent<CheerWave>();
            KitchenHalo.Ring(go.transform, "Ring", out w.ring);
            AttackFx.Tag(go);
            go.SetActive(false);
            return w;
        }

        private void LateUpdate()
        {
            age += Time.deltaTime / life;
            if (age >= 1f)
            {
                if (pool != null)
                {
                    pool.Release(this);
                    return;
                }
                gameObject.SetActive(false);
                return;
            }
            Place();
        }

        private void Place()
        {
            // This is an ease-out cubic. At age 0.5 the ring is already 0.875 of the way from its
            // start size to its end size, while the fade term below is only about 0.35.
            float grow = 1f - Mathf.Pow(1f - age, 3f);
            transform.SetPositionAndRotation(at, Quaternion.identity);
            transform.localScale = Vector3.one * Mathf.Lerp(from, to, grow);
            KitchenHalo.Tint(ring, color * 2f, Mathf.Pow(1f - age, 1.5f));
        }
    }
}
