/*
 * Drops a gas canister that pulses damage and infestation around itself for three seconds and then
 * hands itself back through the release callback. Create builds the model under an inactive
 * object, and Init arms it with a kit, a position and that callback. Update recomputes the radius
 * from the kit each frame and runs one pulse every 0.3 seconds. When the time is up it calls Hatch
 * first, if the ability is mastered, and then calls release.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateNo
{
    /// <summary>
    /// Exterminator thrown canister. Lies where it is placed leaking gas that
    /// damages and infests foes in its area; with Mastery it fully infests every
    /// foe in its area when it runs out.
    /// </summary>
    public class BugBomb : MonoBehaviour
    {
        /// <summary>
        /// Until Init sets this, Update treats the bomb as spent and calls release at once.
        /// </summary>
        ExterminatorKit kit;
        System.Action<BugBomb> release;
        float life;
        float tick;

        public static BugBomb Create()
        {
            GameObject go = new GameObject("Bug Bomb");
            go.transform.SetParent(World.Root, false);
            BuildCanister(go.transform);
            go.SetActive(false);
            return go.AddComponent<BugBomb>();
        }

        // Builds the canister model under the given parent.
        public static Transform BuildCanister(Transform parent)
        {
            Transform root = ModelKit.Pivot(parent, "Canister", Vector3.zero, Vector3.zero);
            ModelKit.Part(root, PrimitiveType.Cylinder, ExterminatorKit.Toxic,
                new Vector3(0f, 0.15f, 0f), new Vector3(0.16f, 0.15f, 0.16f),
                Vector3.zero, false, "Can");
            ModelKit.Part(root, PrimitiveType.Cylinder, new Color(0.2f, 0.2f, 0.22f),
                new Vector3(0f, 0.32f, 0f), new Vector3(0.08f, 0.03f, 0.08f),
                Vector3.zero, false, "Nozzle");
            ModelKit.Part(root, PrimitiveType.Cube, Color.white,
                new Vector3(0f, 0.16f, 0.081f), new Vector3(0.06f, 0.06f, 0.005f),
                Vector3.zero, false, "Skull");
            return root;
        }

        public void Init(ExterminatorKit kit, Vector3 at, System.Action<BugBomb> release)
        {
            this.kit = kit;
            this.release = release;
            transform.position = at;
            // With tick at zero, the first gas pulse lands on the first frame after Init.
            life = 3f;
            tick = 0f;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (kit == null) { release?.Invoke(this); return; }
            // Recomputed each frame so stat changes apply mid-life; for example Area 1.2 and
            // AbilitySize 1 give a radius of 3.5 × 1.2 = 4.2.
            float radius = 3.5f * kit.PlayerStats.Get(StatType.Area) * kit.AbilitySize;
            life -= dt;
            if (life <= 0f)
            {
                // Hatch runs before release because it still reads this bomb's position and kit.
                if (kit.AbilityMastered) Hatch(radius);
                release?.Invoke(this);
                return;
            }
            tick -= dt;
            if (tick > 0f) return;
            // A 0.3-second pulse over a 3-second life gives about ten pulses.
            tick = 0.3f;
            Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.4f,
                new Color(0.7f, 0.85f, 0.4f, 0.55f), 6,
                radius * 0.7f, 0.8f, 1.1f, 0.3f);
            using (ElementContext.Saved saved = Attunement.Begin(CarrierType.Mine))
                AreaHits.Damage(kit.PlayerStats, transform.position, radius,
                    kit.BugDamage * 0.5f * kit.AbilityPower, 0f,
                    e => kit.Infest(e, 0.15f), false, EquipmentDamage.Other, this);
            Sfx.Play(SfxId.Spray, 0.12f, 0.6f, 0.06f);
        }

        void Hatch(float r)
        {
            // The count is only used to decide whether to play the hatch sound.
            int hatched = 0;
            using (ElementContext.Saved saved = Attunement.Begin(CarrierType.Mine))
                AreaHits.ForEach(transform.position, r, e =>
                {
                    kit.Infest(e, 1f);
                    hatched++;
                }, false);
            Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 0.4f, ExterminatorKit.Toxic,
                18, 5f, 0.12f, 0.5f, r * 0.4f);
            Fx.Ring(transform.position + Vector3.up * 0.1f, ExterminatorKit.Toxic, r, 26, 0.4f);
            if (hatched > 0)
                Sfx.Play(SfxId.Spray, 0.5f, 1.3f, 0.06f);
        }
    }
}
