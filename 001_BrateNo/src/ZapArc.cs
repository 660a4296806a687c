/*
 * Draws a short-lived jagged line between two fixed points, taken from a shared pool. Play gets an
 * arc from the pool (Create builds one when needed), sets its ends, jitter size, colour and width,
 * draws it once and starts its lifetime. Update then counts that lifetime down, redraws the jitter
 * every second frame, narrows the line, and hands the arc back to the pool when time runs out.
 */
using UnityEngine;

namespace BrateNo
{
    // a jagged line between two fixed points that fades out, rather than tracking its ends - so a target that
    // dies the next frame cannot leave the other end hanging from a null
    public class ZapArc : MonoBehaviour
    {
        const int Points = 7;

        static ComponentPool<ZapArc> pool;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => pool = null;

        LineRenderer line;
        Vector3 a, b;
        float life, duration, jag;
        int frame = -1;

        public static void Play(Vector3 from, Vector3 to, Color color, float duration = 0.18f, float width = 0.09f)
        {
            pool ??= new ComponentPool<ZapArc>(Create);
            var z = pool.Get();
            z.a = from;
            z.b = to;
            // The jitter grows with length within limits: 2 units gives 0.24, 0.5 units gives
            // 0.08, 10 units gives 0.6.
            z.jag = Mathf.Clamp(Vector3.Distance(from, to) * 0.12f, 0.08f, 0.6f);
            z.line.sharedMaterial = Prims.UnlitMat(color);
            z.line.widthMultiplier = width;
            // With frame at -1, the first Update passes the two-frame check and redraws at once.
            z.frame = -1;
            z.Redraw();
            z.life = z.duration = duration;
        }

        static ZapArc Create()
        {
            var go = new GameObject("Zap");
            go.transform.SetParent(World.Root, false);
            var z = go.AddComponent<ZapArc>();
            z.line = go.AddComponent<LineRenderer>();
            z.line.useWorldSpace = true;
            z.line.positionCount = Points;
            z.line.numCapVertices = 1;
            z.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.SetActive(false);
            return z;
        }

        void Redraw()
        {
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                var p = Vector3.Lerp(a, b, t);
                // The two end points stay exact and only the five inner points are jittered.
                if (i > 0 && i < Points - 1) p += Random.insideUnitSphere * jag;
                line.SetPosition(i, p);
            }
        }

        void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0f)
            {
                pool.Release(this);
                return;
            }
            if (Time.frameCount - frame >= 2)   // the crackle restates; it does not rattle every rendered frame
            {
                frame = Time.frameCount;
                Redraw();
            }
            // Width shrinks by 3% per rendered frame, to about 0.74 of its start after ten frames.
            line.widthMultiplier *= 0.97f;
        }
    }
}
