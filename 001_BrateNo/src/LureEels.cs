using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
    // Up to three smoke/spark eels (nine beads each) orbiting a lure, shown only while it swims.
    // The host calls Set(tier) whenever the lure's tier changes, and Tick(dt, centre, swimming) every
    // frame. Visibility fades in and out rather than popping.
    // Lunges: Lunge(at) sends one idle eel briefly striking the struck point.
    public sealed class LureEels : MonoBehaviour
    {
        /// <summary>
        /// Each eel is a chain of nine spheres; bead 0 is the head and is read by Lunge for
        /// distance and by Tick for visibility.
        /// </summary>
        const int Beads = 9;
        const int MaxEels = 3;
        // How long a lunge lasts, in seconds.
        const float LungeTime = 0.32f;
        /// <summary>
        /// Eel count per tier, indexed by the clamped tier: tiers 0 and 1 show none, 2 shows one, 3
        /// and 4 show two, 5 and above show three.
        /// </summary>
        static readonly int[] CountRow = { 0, 0, 1, 2, 2, 3 };

        readonly Eel[] eels = new Eel[MaxEels];
        int count;
        int tier;
        float shown;   // 0 hidden, 1 fully shown (swimming)

        sealed class Eel
        {
            public Transform[] Beads;
            public Renderer[] Renderers;
            public float Phase;
            public float Speed;
            public float Radius;
            public float Size;         // scale multiplier
            public float Spacing;      // bead-to-bead phase step, metres (not radians)
            public Vector3 LungeAt;
            public float Lunge = 1f;
        }

        public static LureEels Make(Transform parent)
        {
            GameObject go = new GameObject("Eels");
            go.transform.SetParent(parent, false);
            LureEels eels = go.AddComponent<LureEels>();
            for (int ei = 0; ei < MaxEels; ei++)
            {
                // Phases start 2.1 rad apart so eels sharing an orbit radius do not overlap at
                // spawn.
                Eel eel = new Eel { Beads = new Transform[Beads], Renderers = new Renderer[Beads], Phase = ei * 2.1f };
                for (int s = 0; s < Beads; s++)
                {
                    GameObject segGo = Prims.Make(PrimitiveType.Sphere, StatusTuning.ShockColor, go.transform, "Eel", false, true);
                    Renderer r = segGo.GetComponent<Renderer>();
                    // Bead spheres never cast shadows.
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    eel.Beads[s] = segGo.transform;
                    eel.Renderers[s] = r;
                    // Beads start inactive; Tick switches them on only once the eel is live.
                    segGo.SetActive(false);
                }
                eels.eels[ei] = eel;
            }
            return eels;
        }

        // ----- host-facing API -------------------------------------------------

        public void Set(int zapTier)
        {
            tier = zapTier;
            // Out-of-range tiers clamp to the table ends, so negative tiers show no eels and tiers
            // above 5 show three.
            count = CountRow[Mathf.Clamp(zapTier, 0, CountRow.Length - 1)];
            Color smoke = TackleLooks.Arc(zapTier);
            Color spark = Color.Lerp(smoke, Color.white, 0.5f);
            for (int i = 0; i < MaxEels; i++)
            {
                Eel eel = eels[i];
                // Only the third eel at tier 5 or above becomes the big outer eel.
                bool big = zapTier >= 5 && i == 2;
                // Non-big eels grow 12% per tier above 2, e.g. tier 4 gives 1 + 0.12 * 2 = 1.24.
                eel.Size = big ? 1.8f : 1f + 0.12f * Mathf.Max(0, zapTier - 2);
                eel.Radius = big ? 2.1f : 1.2f + 0.25f * i;
                eel.Spacing = 0.13f * eel.Size;
                // Odd-indexed eels swim the other way, so neighbouring orbits counter-rotate.
                eel.Speed = (big ? 1.3f : 2.2f) * (i % 2 == 0 ? 1f : -1f);   // ±
                // Resetting Lunge to 1 cancels any lunge in flight when the tier changes.
                eel.Lunge = 1f;
                // The head bead gets the brighter spark colour, halfway from the smoke colour to
                // white; the body beads get smoke.
                for (int s = 0; s < Beads; s++) eel.Renderers[s].sharedMaterial = Prims.GlowMat(s == 0 ? spark : smoke);
                // Eels beyond the new count are hidden at once rather than waiting for Tick.
                if (i >= count) foreach (Transform seg in eel.Beads) seg.gameObject.SetActive(false);
            }
        }

        // A lunge: one eel swings from its swim orbit and strikes `at` (the struck enemy).
        // The nearest idle eel flies; if none is idle the strike is absorbed.
        public void Lunge(Vector3 at)
        {
            Eel pick = null;
            float best = float.MaxValue;
            // Only the first `count` eels can lunge, even while hidden, since this loop ignores
            // `shown`.
            for (int i = 0; i < count; i++)
            {
                Eel eel = eels[i];
                if (eel.Lunge < 1f) continue;               // already lunging
                float d2 = (eel.Beads[0].position - at).sqrMagnitude;
                if (d2 < best) { best = d2; pick = eel; }
            }
            if (pick == null) return;
            pick.Lunge = 0f;
            pick.LungeAt = at;
        }

        public void Tick(float dt, Vector3 centre, bool swimming)
        {
            // Fades over about a third of a second at 3 units per second; with no eels it fades
            // out even while swimming.
            shown = Mathf.MoveTowards(shown, swimming && count > 0 ? 1f : 0f, dt * 3f);
            float now = Time.time;
            for (int ei = 0; ei < MaxEels; ei++)
            {
                Eel eel = eels[ei];
                // The 0.01 threshold deactivates the beads once the fade is nearly done, instead
                // of keeping zero-scale spheres active.
                bool live = ei < count && shown > 0.01f;
                // Active state is only toggled on change, checked on the head bead.
                if (eel.Beads[0].gameObject.activeSelf != live)
                    foreach (Transform seg in eel.Beads) seg.gameObject.SetActive(live);
                if (!live) continue;

                eel.Phase += eel.Speed * dt;
                // Lunge runs from 0 to 1 over LungeTime and then sticks at 1, which marks the eel
                // idle again.
                if (eel.Lunge < 1f) eel.Lunge = Mathf.Min(1f, eel.Lunge + dt / LungeTime);
                // Converts the metre spacing into an arc angle on this radius, so beads stay
                // evenly spaced on wider orbits. The sign keeps the tail trailing behind the head
                // whichever way the eel swims.
                float radians = eel.Spacing / eel.Radius * Mathf.Sign(eel.Speed);
                for (int s = 0; s < Beads; s++)
                {
                    float a = eel.Phase - s * radians;
                    float taper = s / (float)(Beads - 1);
                    // The wiggle grows toward the tail: taper is 0 at the head and 1 at the last
                    // bead.
                    float rr = eel.Radius + 0.12f * eel.Size * taper * Mathf.Sin(a * 6f - now * 9f + s * 0.9f);
                    Vector3 pos = centre + new Vector3(
                        Mathf.Cos(a) * rr,
                        0.35f + 0.18f * Mathf.Sin(a * 2f + ei * 1.3f) * eel.Size,
                        Mathf.Sin(a) * rr);
                    if (eel.Lunge < 1f)
                    {
                        // The lunge wave runs along the body, head first.
                        float L = Mathf.Clamp01(eel.Lunge * 1.4f - s * 0.045f);
                        // The sine rises to full strike mid-lunge and returns to the orbit at the
                        // end. Later beads reach up to 7% less far per bead, so the tail lags.
                        pos = Vector3.Lerp(pos, eel.LungeAt + Vector3.up * 0.2f, Mathf.Sin(L * Mathf.PI) * (1f - 0.07f * s));
                    }
                    eel.Beads[s].position = pos;
                    // Scale is multiplied by `shown`, so the fade shrinks the beads rather than
                    // changing their alpha.
                    float scale = (s == 0 ? 0.2f : Mathf.Lerp(0.18f, 0.06f, taper)) * eel.Size * shown;
                    eel.Beads[s].localScale = new Vector3(scale, scale, scale * 1.4f);
                    // Each bead points at the one ahead of it; the head copies the bead behind it.
                    if (s > 0) eel.Beads[s].rotation = Quaternion.LookRotation(eel.Beads[s - 1].position - pos + Vector3.up * 0.0001f);
                }
                // The head has no bead ahead of it, so it copies bead 1's rotation after the loop
                // has set it.
                eel.Beads[0].rotation = eel.Beads[1].rotation;
            }
        }
    }
}
