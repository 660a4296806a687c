/*
 * Plays a short snapping-jaw effect at a point, reusing a small set of jaw objects. Play takes a
 * jaw from the pool, or takes the oldest live one once six are out, then places and scales it,
 * repaints it for the tier and activates it. Update then advances its normalised age, closes and
 * reopens the two jaw pivots, bobs and shrinks the head, and fires one spark burst at the snap.
 * When the age reaches 1 it removes the jaw from the live list and returns it to the pool. The
 * static live list, shared by Play and Update, is kept oldest first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A jaw that snaps shut and fades. Each attack gets its own jaw over any
    /// still out, capped at Max, pooled, and muted through AttackFx.
    /// </summary>
    public sealed class JawSnap : MonoBehaviour
    {
        private const int Max = 6;
        /// <summary>
        /// Duration in seconds; Update divides deltaTime by this, so age goes from 0 to 1 over 0.42
        /// s.
        /// </summary>
        private const float Life = 0.42f;
        /// <summary>
        /// The point in normalised age where the jaw is fully shut and the burst fires.
        /// </summary>
        private const float SnapAt = 0.40f;

        private static ComponentPool<JawSnap> pool;
        private readonly static List<JawSnap> live = new List<JawSnap>();

        private Transform jawL, jawR, body;
        private Renderer[] shells, jaws;
        private float age;
        private bool snapped;
        /// <summary>
        /// The tier the materials were last set for; −1 means none yet.
        /// </summary>
        private int painted = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            live.Clear();
            pool = null;
        }

        public static void Play(Vector3 at, float size, int tier)
        {
            if (pool == null)
                pool = new ComponentPool<JawSnap>(Create);
            // Drops entries whose objects were destroyed, so the count check below only sees real
            // jaws.
            live.RemoveAll(delegate (JawSnap x) { return x == null; });
            JawSnap shot;
            if (live.Count >= Max)
            {
                // The list is kept in play order, so index 0 is the oldest jaw; it restarts in
                // place without going through the pool.
                shot = live[0];
                live.RemoveAt(0);
            }
            else
                shot = pool.Get();
            live.Add(shot);
            shot.transform.SetPositionAndRotation(at,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            shot.transform.localScale = Vector3.one * size;
            shot.age = 0f;
            shot.snapped = false;
            shot.Paint(tier);
            shot.gameObject.SetActive(true);
        }

        private static JawSnap Create()
        {
            GameObject go = new GameObject("Jaw Snap");
            go.transform.SetParent(World.Root, false);
            JawSnap shot = go.AddComponent<JawSnap>();
            shot.body = ModelKit.Pivot(go.transform, "Head", Vector3.zero, Vector3.zero);
            List<Renderer> shells = new List<Renderer>();
            List<Renderer> jaws = new List<Renderer>();
            shells.Add(ModelKit.Part(shot.body, PrimitiveType.Sphere, Color.white,
                new Vector3(0f, 0f, -0.15f), new Vector3(0.4f, 0.28f, 0.34f))
                .GetComponent<Renderer>());
            for (int side = -1; side <= 1; side += 2)
            {
                Transform drum = ModelKit.Pivot(shot.body, "Jaw",
                    new Vector3(0.07f * side, 0f, 0.02f), Vector3.zero);
                jaws.Add(ModelKit.Part(drum, PrimitiveType.Cube, Color.white,
                    new Vector3(0.05f * side, 0f, 0.2f),
                    new Vector3(0.09f, 0.09f, 0.42f)).GetComponent<Renderer>());
                Transform tip = ModelKit.Part(drum, PrimitiveType.Cube, Color.white,
                    new Vector3(-0.02f * side, 0f, 0.43f),
                    new Vector3(0.07f, 0.07f, 0.18f));
                tip.localRotation = Quaternion.Euler(0f, 35f * side, 0f);
                jaws.Add(tip.GetComponent<Renderer>());
                if (side < 0) shot.jawL = drum; else shot.jawR = drum;
            }
            shot.shells = shells.ToArray();
            shot.jaws = jaws.ToArray();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.SetActive(false);
            return shot;
        }

        private void Paint(int tier)
        {
            // Skips the material lookups when a reused jaw already shows this tier. A first call
            // with tier −1 matches the initial value and leaves the created materials in place.
            if (tier == painted)
                return;
            painted = tier;
            Material shell = Prims.Mat(MandibleSkin.Shell(tier));
            Material glow = Prims.GlowMat(MandibleSkin.JawColor(tier));
            foreach (Renderer r in shells)
                r.sharedMaterial = shell;
            foreach (Renderer r in jaws)
                r.sharedMaterial = glow;
        }

        private void Update()
        {
            age += Time.deltaTime / Life;
            if (age >= 1f)
            {
                live.Remove(this);
                if (pool != null)
                    pool.Release(this);
                else
                    gameObject.SetActive(false);
                return;
            }
            // Shut rises while age goes from 0 to 0.40. Then the reopening argument runs from 0 to
            // 1 over the next 0.12, reaching 1 at age 0.52.
            float shut = age < SnapAt
                ? ProcAnim.Smooth01(age / SnapAt)
                : 1f - ProcAnim.Smooth01((age - SnapAt) / 0.12f);
            // Each jaw pivot swings between 4° and 50°, in opposite directions on the two sides.
            float angle = 4f + 46f * shut;
            jawL.localRotation = Quaternion.Euler(0f, angle, 0f);
            jawR.localRotation = Quaternion.Euler(0f, -angle, 0f);
            // The head pitches down as the jaw shuts.
            body.localRotation = Quaternion.Euler(-25f * shut, 0f, 0f);
            // The hop peaks at 0.25 when age is 0.3125, returns to 0 at age 0.625 and stays there.
            body.localPosition = Vector3.up * 0.25f *
                Mathf.Sin(Mathf.Min(1f, age * 1.6f) * Mathf.PI);
            float fade = 1f - ProcAnim.SmoothRange(0.7f, 1f, age);
            body.localScale = Vector3.one * fade;
            // A frame long enough to carry age from below SnapAt straight past 1 ends the jaw
            // above before reaching this check, so no burst plays.
            if (!snapped && age >= SnapAt)
            {
                snapped = true;
                // The burst is created inside an AttackFx scope that the using block disposes. It
                // is placed in front of the jaw at SnapAt times the jaw's scale.
                using (AttackFx.Scope burst = AttackFx.Begin())
                    Fx.Burst(FxKind.Spark,
                        transform.position + transform.forward *
                        SnapAt * transform.localScale.x,
                        MandibleLooks.Ichor, 5, 3f, 0.07f, 0.25f, 0.050f);
            }
        }
    }
}
