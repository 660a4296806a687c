using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A fuse that refills itself. It tops up over time, so bursts come in waves rather than all
    /// at once. Whole charges are what you can spend; the fractional part only builds toward
    /// the next one.
    /// </summary>
    public sealed class FusionFuse
    {
        /// <summary>No matter how fast the host shoots, the fuse will not beat this.</summary>
        public const float MinInterval = 0.2f;

        public readonly int Max;
        float charge;

        /// <summary>
        /// Max is at least 1, so a zero or negative max still gives one charge.
        /// </summary>
        public FusionFuse(int max = 2) { Max = Mathf.Max(1, max); }

        /// <summary>Shots banked. Always a whole number of charges.</summary>
        public int Banked => Mathf.FloorToInt(charge);

        /// <summary>Whether at least one charge is ready to spend.</summary>
        public bool Ready => charge >= 1f;

        /// <summary>Whether the last tick banked a new charge. Read once, next frame it may not be.</summary>
        public bool JustBanked { get; private set; }

        /// <summary>Top the fuse up. Returns true once it is full.</summary>
        public bool Tick(float dt, float interval)
        {
            int before = Banked;
            // Charge may reach Max + 1, one more than the whole charges counted as full. Example:
            // interval 0.1 is raised to 0.2, so dt 0.05 adds 0.25.
            charge = Mathf.Min(Max + 1f, charge + dt / Mathf.Max(MinInterval, interval));
            // A charge banked past Max does not count as newly banked.
            JustBanked = Banked > before && Banked <= Max;
            return charge >= Max + 1f;
        }

        /// <summary>Spend one charge. False when there is none, so a caller may call it blind.</summary>
        public bool Spend()
        {
            if (charge < 1f) return false;
            charge--;
            return true;
        }

        /// <summary>Spend every whole charge at once.</summary>
        public int SpendAll()
        {
            // The fraction is kept, so progress toward the next charge is not lost.
            int banked = Banked;
            charge -= banked;
            return banked;
        }

        public void Clear()
        {
            charge = 0f;
            JustBanked = false;
        }
    }

    /// <summary>
    /// A burning fuse drawn on the body it rides, with particles only.
    ///
    /// Lit is a lit fuse, a spark now and then. Fused is one with its charge spent, sparking
    /// faster and brighter and shedding smoke.
    /// </summary>
    public class FuseFlame : MonoBehaviour
    {
        public bool Lit;
        public bool Fused;
        /// <summary>
        /// Static color set at component creation; each flame may override it.
        /// </summary>
        public Color Tint = StatusTuning.BurnColor;
        public Vector3 Offset;
        float timer;

        public static FuseFlame On(UnityEngine.Component c)
        {
            var f = c.GetComponent<FuseFlame>();
            return f != null ? f : c.gameObject.AddComponent<FuseFlame>();
        }

        public static void Out(UnityEngine.Component c)
        {
            var f = c.GetComponent<FuseFlame>();
            // Only the flags are cleared; the component stays and can be lit again.
            if (f != null) f.Lit = f.Fused = false;
        }

        void LateUpdate()
        {
            if (!Lit && !Fused) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // Fused sparks every 0.025 s, twice the 0.05 s rate of a plain lit fuse.
            timer = Fused ? 0.025f : 0.05f;
            Vector3 p = transform.position + Offset;
            using (AttackFx.Begin())
            {
                Fx.Burst(FxKind.Spark, p, Tint, Fused ? 2 : 1, 0.9f, Fused ? 0.1f : 0.065f, 0.3f, 0.04f);
                if (Fused && Random.value < 0.35f)
                    Fx.Burst(FxKind.Puff, p, Smoke, 1, 0.4f, 0.22f, 0.5f, 0.03f);
            }
        }

        static readonly Color Smoke = new Color(0.3f, 0.27f, 0.25f, 0.5f);
    }
}
