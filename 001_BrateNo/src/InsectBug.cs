/*
 * Spawns a winged insect that circles its kit's owner and, every second or so, dives at a nearby
 * foe and flies back. Update destroys it once the kit is gone or its life runs out, flaps the
 * wings, and then runs one of two modes. When dive is negative it is orbiting. Otherwise dive is
 * its progress, from 0 to 1, through an out-and-back swoop. The hit lands once at the swoop's
 * midpoint, and the kit is told when the bug has returned.
 */
using UnityEngine;
using Object = UnityEngine.Object;


namespace BrateNo
{
    /// <summary>
    /// Exterminator summon: a hatched insect that orbits the kit's owner and occasionally
    /// dive-bombs for a burst of bug damage plus fresh infestation.
    /// </summary>
    public class InsectBug : MonoBehaviour
    {
        ExterminatorKit kit;
        Transform wingL, wingR;
        Vector3 diveFrom;
        EnemyRef target;
        /// <summary>
        /// life and diveTimer are countdowns in seconds; orbit is an angle in degrees that grows
        /// each frame.
        /// </summary>
        float life, orbit, diveTimer;
        /// <summary>
        /// A random per-bug offset that de-syncs wing flaps, vertical bob and orbit radius between
        /// bugs.
        /// </summary>
        float seed;

        public static InsectBug Spawn(ExterminatorKit kit, Vector3 at)
        {
            GameObject go = new GameObject("Insect");
            go.transform.SetParent(World.Root, false);
            go.transform.position = at;
            InsectBug s = go.AddComponent<InsectBug>();
            s.kit = kit;
            // A base of ten seconds, scaled by the summon-life capstone multiplier.
            s.life = 10f * Capstones.SummonLife;
            s.seed = Random.value * 100f;
            s.orbit = Random.value * 360f;
            s.diveTimer = Random.Range(1f, 1.6f);
            Build(go.transform, out s.wingL, out s.wingR);
            return s;
        }

        public static void Build(Transform t, out Transform wingL, out Transform wingR)
        {
            ModelKit.Part(t, PrimitiveType.Sphere, new Color(0.12f, 0.12f, 0.08f),
                Vector3.zero, new Vector3(0.12f, 0.1f, 0.18f), Vector3.zero, false, "Body");
            ModelKit.Part(t, PrimitiveType.Sphere, ExterminatorKit.Toxic,
                new Vector3(0f, 0.02f, 0.09f), Vector3.one * 0.06f, Vector3.zero, true, "Eyes");
            wingL = ModelKit.Pivot(t, "WingL", new Vector3(-0.04f, 0.04f, 0f), Vector3.zero);
            ModelKit.Part(wingL, PrimitiveType.Cube, new Color(0.85f, 1f, 0.7f),
                new Vector3(-0.08f, 0f, 0f), new Vector3(0.16f, 0.01f, 0.07f),
                Vector3.zero, true, "Wing");
            wingR = ModelKit.Pivot(t, "WingR", new Vector3(0.04f, 0.04f, 0f), Vector3.zero);
            ModelKit.Part(wingR, PrimitiveType.Cube, new Color(0.85f, 1f, 0.7f),
                new Vector3(0.08f, 0f, 0f), new Vector3(0.16f, 0.01f, 0.07f),
                Vector3.zero, true, "Wing");
        }

        /// <summary>
        /// Negative means orbiting; 0 to 1 is progress through a dive.
        /// </summary>
        float dive = -1f;

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (kit == null) { Object.Destroy(gameObject); return; }
            life -= dt;
            if (life <= 0f)
            {
                Fx.Burst(FxKind.Puff, transform.position, ExterminatorKit.Toxic, 3, 1f, 0.2f, 0.4f, 0.1f);
                Object.Destroy(gameObject);
                return;
            }
            // The wings swing ±50 degrees, mirrored left and right.
            float flap = Mathf.Sin(Time.time * 60f + seed) * 50f;
            wingL.localRotation = Quaternion.Euler(0f, 0f, flap);
            wingR.localRotation = Quaternion.Euler(0f, 0f, -flap);

            Vector3 prev = transform.position;
            if (dive >= 0f)
            {
                // A full dive takes 0.5 seconds.
                dive += dt / 0.5f;
                Vector3 goal = target.Valid ? target.Enemy.Position : diveFrom;
                // arc rises from 0 to 1 over the first half and falls back to 0 over the second,
                // so at dive 0.5 the bug sits on the goal. If the target is lost, the goal becomes
                // diveFrom and the bug stays there.
                float arc = dive < 0.5f ? ProcAnim.Smooth01(dive * 2f)
                                        : 1f - ProcAnim.Smooth01((dive - 0.5f) * 2f);
                Vector3 p = Vector3.Lerp(diveFrom, goal, arc);
                // This is true only on the frame dive crosses 0.5, for example going from 0.48 to
                // 0.51, so each dive strikes at most once.
                if (dive >= 0.5f && dive - dt / 0.5f < 0.5f && target.Valid)
                {
                    Enemy e = target.Enemy;
                    float d = kit.PlayerStats.RollDamage(kit.BugDamage * kit.BugDamageScale, out bool crit);
                    using (ElementContext.Saved saved = Attunement.Begin(CarrierType.Summon))
                        EquipmentCombat.Deal(e, d, crit, Vector3.zero, EquipmentDamage.Summon, this);
                    kit.Infest(e, 0.25f);
                    Fx.Burst(FxKind.Spark, goal, ExterminatorKit.Toxic, 3, 2f, 0.1f, 0.2f, 0.1f);
                }
                // It faces one step ahead along its motion.
                transform.LookAt(p + (p - prev));
                transform.position = p;
                if (dive >= 1f) { dive = -1f; kit.RaiseBugReturned(transform.position); }
                return;
            }

            orbit += dt * 200f;
            Vector3 centre = kit.transform.position + Vector3.up * (0.6f + Mathf.Sin(Time.time * 4f + seed) * 0.25f);
            float a = orbit * Mathf.Deg2Rad;
            // The orbit runs at 200 degrees per second with a radius of 1.1 + 0.3·sin(seed), which
            // always lies between 0.8 and 1.4.
            Vector3 orbitSpot = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                                          * (1.1f + Mathf.Sin(seed) * 0.3f);
            // Exponential easing that does not depend on frame rate; at 60 fps it closes about
            // 12.5% of the gap each frame (1 − e^(−8/60)).
            Vector3 follow = Vector3.Lerp(prev, orbitSpot, 1f - Mathf.Exp(-8f * dt));
            if ((follow - prev).sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(follow - prev);
            transform.position = follow;

            diveTimer -= dt;
            if (diveTimer > 0f) return;
            // The timer is reset before the search, so if no target is found it waits another 1 to
            // 1.5 seconds before trying again.
            diveTimer = Random.Range(1f, 1.5f);
            // It prefers the shared summon target within 9 units of the bug. Failing that, it
            // takes the foe nearest a random point within 4 units of the owner, searching a 9-unit
            // radius.
            Enemy t = EquipmentCombat.SummonTarget(transform.position, 9f)
                      ?? AreaHits.Nearest(kit.transform.position + Random.insideUnitSphere * 4f, 9f);
            if (t == null) return;
            target = new EnemyRef(t);
            diveFrom = transform.position;
            dive = 0f;
        }

    }
}
