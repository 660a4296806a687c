using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Runs a chainsaw's cutters round its bar - two straights joined by half-circle ends - with
    /// alternate cutters set just below and above the bar height, and shakes the saw while it runs.
    /// </summary>
    public class ChainsawChain : MonoBehaviour
    {
        public const float Line = 0.05f, Radius = 0.105f, Back = -0.05f, Tip = 0.92f;
        /// <summary>
        /// Alternate cutters sit 0.01 below and above the bar height.
        /// </summary>
        public const float Y = 0.03f;       // bar height; alternate cutters sit 0.01 below and above it
        public static readonly Vector3 Muffler = new Vector3(-0.15f, 0.06f, 0.07f);
        public const int Teeth = 24;

        const float Speed = 1.6f, Shake = 0.012f;

        public Transform Saw;
        public Transform[] Cutters;
        float run;

        /// <summary>
        /// For example, 2 x 0.97 + 2 x PI x 0.105 is about 2.60 units.
        /// </summary>
        static float Loop => 2f * (Tip - Back) + 2f * Mathf.PI * Radius;   // two straights plus one full perimeter

        void Update()
        {
            // Repeat keeps run inside one loop so it doesn't grow without limit over a long
            // session.
            run = Mathf.Repeat(run + Speed * Time.deltaTime, Loop);
            Place(run);
            if (Saw != null) Saw.localPosition = Random.insideUnitSphere * Shake;    // running shake
        }

        /// <summary>Sets every cutter at its own even share of the loop, counted from the given distance along the path.</summary>
        public void Place(float along)
        {
            if (Cutters == null) return;
            for (int k = 0; k < Cutters.Length; k++)
            {
                if (Cutters[k] == null) continue;
                // Cutters spread evenly, e.g. 24 cutters are Loop/24 apart.
                At(along + k * Loop / Cutters.Length, out var at, out var heading);
                // Even indices sit low and odd ones high.
                at.y = Y + ((k & 1) == 0 ? -0.01f : 0.01f);
                Cutters[k].localPosition = at;
                Cutters[k].localRotation = Quaternion.LookRotation(heading);
            }
        }

        static void At(float s, out Vector3 at, out Vector3 heading)
        {
            const float straight = Tip - Back;
            const float arc = Mathf.PI * Radius;

            // The path order is the up straight at x = Line - Radius, the tip half-circle, the
            // back straight at x = Line + Radius, then the rear half-circle.
            s = Mathf.Repeat(s, Loop);
            if (s < straight) { at = new Vector3(Line - Radius, 0f, Back + s); heading = Vector3.forward; return; }
            s -= straight;
            if (s < arc)
            {
                var t = s / Radius;
                at = new Vector3(Line - Radius * Mathf.Cos(t), 0f, Tip + Radius * Mathf.Sin(t));
                // The heading is the derivative of the arc position, so each cutter faces along
                // the chain.
                heading = new Vector3(Mathf.Sin(t), 0f, Mathf.Cos(t));
                return;
            }
            s -= arc;
            if (s < straight) { at = new Vector3(Line + Radius, 0f, Tip - s); heading = Vector3.back; return; }
            s -= straight;
            var u = s / Radius;
            at = new Vector3(Line + Radius * Mathf.Cos(u), 0f, Back - Radius * Mathf.Sin(u));
            heading = new Vector3(-Mathf.Sin(u), 0f, -Mathf.Cos(u));
        }
    }
}
