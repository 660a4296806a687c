using UnityEngine;

namespace BrateNo
{
    // The chum tin: on a tin kill, throws a chum slick at the corpse. With one stack the slick is owned
    // and never expires; with more it lasts 3.0 s plus 1.0 s per extra stack, and SWAPS to a freshly
    // laid slick 0.5 s BEFORE each slick's own 3.0 s life ends, until that total time runs out.
    public sealed class ChumTin : MonoBehaviour
    {
        public const float Cooldown = 2f;
        public const float ChumLife = 3f;
        public const float PerCopy = 1f;
        public const float SwapBefore = 0.5f;
        static readonly Color Chum = new Color(0.5f, 0.15f, 0.12f);   // dark spray read

        float until;   // when the slick's total time runs out
        /// <summary>
        /// Also left at 0 when a new ChumTin is added; Lay always sets it straight away.
        /// </summary>
        float swapAt;  // when to lay the next slick (MaxValue = never)

        // At the tin kill: spawn the chum slick at the corpse.
        public static void Drop(Vector3 feet)
        {
            Vector3 at = feet + Vector3.up * 0.2f;
            Fx.Burst(FxKind.Debris, at, Chum, 8, 3f, 0.06f, 0.45f, 0.1f);
            Sfx.Play(SfxId.Splash, 0.25f, 0.7f, 0.06f);
            // With stacks 3, the slick lasts 3 + 2 = 5 s: slicks are laid at 0 s and 2.5 s, and
            // the last one is destroyed at 5 s.
            int stacks = EquipmentCombat.Stacks(45);
            if (stacks <= 1) { EquipmentChum.Spawn(at); return; }                        // owned: never expires
            Lay(at, Time.time + ChumLife + PerCopy * (stacks - 1));
        }

        static void Lay(Vector3 at, float until)
        {
            EquipmentChum.Spawn(at);
            // This assumes Spawn appends the new slick as the last entry of Lure.Active; anything
            // else is skipped and the slick stays unmanaged.
            EquipmentChum chum = Lure.Active.Count > 0 ? Lure.Active[Lure.Active.Count - 1] as EquipmentChum : null;
            if (chum == null) return;
            ChumTin swap = chum.gameObject.AddComponent<ChumTin>();
            swap.until = until;
            // Schedules a swap only if more time is left than one slick's life; otherwise the
            // slick just ends at `until`.
            swap.swapAt = until > Time.time + ChumLife ? Time.time + ChumLife - SwapBefore : float.MaxValue;
        }

        void Update()
        {
            if (Time.time >= until)
            {
                Destroy(gameObject);                                   // leftover time expires
                return;
            }
            if (Time.time < swapAt) return;
            // The replacement gets the same `until`, so the total time never grows.
            Lay(transform.position, until);                            // swap 0.5 s before expiry: one lure
            Destroy(gameObject);
        }
    }
}
