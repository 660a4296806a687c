using UnityEngine;

namespace BrateNo
{
    using Em = EmblemPainter;

    /// <summary>
    /// The places of the Rope Boy "zap" fusion emblem (UpgradeArt.RopeBoyAndDrunkUncle.cs): the two
    /// roped rats and the weight, and the two glows drawn over them. The glows are handed to Flat as
    /// shapes and read the places only when the art is painted, so w may be set after the first glow
    /// is added.
    /// </summary>
    internal sealed class RopeZapPlaces
    {
        /// <summary>The first rat, the second rat and the weight.</summary>
        public Vector2 r1, r2, w;

        /// <summary>The charge around both rats.</summary>
        public float RatCharge(Vector2 q)
        {
            return Mathf.Min(Em.Circle(q, r1.x, r1.y, 0.34f), Em.Circle(q, r2.x, r2.y, 0.34f));
        }

        /// <summary>The glow along the two ropes the bolts run on, with the same endpoints as the bolts.</summary>
        public float RopeGlow(Vector2 q)
        {
            return Mathf.Min(Em.Seg(q, w + Em.V(0.15f, 0.3f), r1 + Em.V(-0.15f, 0.06f), 0.07f, 0.07f),
                             Em.Seg(q, r1 + Em.V(0.1f, -0.1f), r2 + Em.V(-0.2f, 0.08f), 0.07f, 0.07f));
        }
    }
}
