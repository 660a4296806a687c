/*
 * Runs summoned rats. Spawn builds the model, gives the rat a limited life scaled by
 * Capstones.SummonLife, and the rat sits in the static Active list while it is enabled. Each
 * Update counts down life and picks a target every 0.4 s or as soon as the old one is gone. It
 * then runs toward the target or wanders, follows the ground and wiggles the body. When the target
 * is in reach and the cooldown is over, it deals summon damage and raises Bit. The rat removes
 * itself when its kit is gone or its life ends.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrateNo
{
    /// <summary>A summoned rat that chases and nibbles enemies until its time runs out.</summary>
    public class CostumeRat : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled rats. It is cleared at subsystem registration so that rats from an
        /// earlier play session don't stay listed.
        /// </summary>
        public static readonly List<CostumeRat> Active = new List<CostumeRat>();
        private MascotKit kit;
        private Enemy target;
        private Transform body;
        private float life, retarget, nibble, scurry, wander;
        private float power = 1f;

        /// <summary>Fires on every bite.</summary>
        public static event System.Action<CostumeRat, Enemy, float> Bit;
        public bool Elite { get; private set; }

        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Active.Clear();

        /// <summary>
        /// A second call changes nothing. Power doubles the damage passed to RollDamage, and the
        /// model is drawn at twice its size.
        /// </summary>
        public void MakeElite()
        {
            if (Elite) return;
            Elite = true;
            power = 2f;
            transform.localScale = Vector3.one * 2f;
        }

        public static void Spawn(MascotKit kit, Vector3 at)
        {
            GameObject go = new GameObject("Rat");
            go.transform.SetParent(World.Root, false);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            CostumeRat rat = go.AddComponent<CostumeRat>();
            rat.kit = kit;
            // Gives between 5 and 6 seconds before the SummonLife multiplier is applied.
            rat.life = (5f + Random.value) * Capstones.SummonLife;
            // body is the pivot that Update bobs and sways.
            rat.body = Build(go.transform);
        }

        /// <summary>Builds the rat model under the given transform.</summary>
        public static Transform Build(Transform t)
        {
            Color coat = new Color(0.45f, 0.42f, 0.42f);
            Color pink = new Color(0.95f, 0.6f, 0.65f);
            Transform b = ModelKit.Pivot(t, "Rat", new Vector3(0f, 0.1f, 0f), Vector3.zero);
            ModelKit.Part(b, PrimitiveType.Sphere, coat, Vector3.zero, new Vector3(0.16f, 0.14f, 0.30f), Vector3.zero, false, "Body");
            ModelKit.Part(b, PrimitiveType.Sphere, coat, new Vector3(0f, 0.02f, 0.17f), new Vector3(0.10f, 0.09f, 0.12f), Vector3.zero, false, "Head");
            ModelKit.Part(b, PrimitiveType.Sphere, pink, new Vector3(0f, 0.01f, 0.23f), Vector3.one * 0.03f, Vector3.zero, false, "Nose");
            ModelKit.Part(b, PrimitiveType.Sphere, MascotKit.Eye, new Vector3(0.03f, 0.05f, 0.20f), Vector3.one * 0.02f, Vector3.zero, true, "Eye");
            ModelKit.Part(b, PrimitiveType.Sphere, MascotKit.Eye, new Vector3(-0.03f, 0.05f, 0.20f), Vector3.one * 0.02f, Vector3.zero, true, "Eye");
            ModelKit.Part(b, PrimitiveType.Cylinder, pink, new Vector3(0f, 0f, -0.28f), new Vector3(0.02f, 0.14f, 0.02f), new Vector3(80f, 0f, 0f), false, "Tail");
            return b;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (kit == null)
            {
                Destroy(gameObject);
                return;
            }
            life -= dt;
            if (life <= 0f)
            {
                Fx.Burst(FxKind.Puff, transform.position, new Color(0.5f, 0.5f, 0.5f), 3, 1f, 0.2f, 0.3f, 0.1f);
                Destroy(gameObject);
                return;
            }

            // The current summon target, else the nearest non-flying enemy.
            retarget -= dt;
            if (retarget <= 0f || target == null || !target.IsAlive)
            {
                retarget = 0.4f;
                target = EquipmentCombat.SummonTarget(transform.position, 10f)
                         ?? AreaHits.Nearest(transform.position, 10f, e => !e.Definition.flying);
            }

            Vector3 pos = transform.position;
            // With no target, the goal is one unit ahead along the drifting wander heading. That
            // is always beyond the 0.2 reach, so the rat keeps moving.
            Vector3 goal = target != null ? target.FeetPosition : pos + Quaternion.Euler(0f, wander, 0f) * Vector3.forward;
            wander += Random.Range(-200f, 200f) * dt;
            Vector3 d = goal - pos;
            d.y = 0f;
            // Example: an enemy of radius 0.5 gives a reach of 0.65. The rat stops closing in at
            // that distance and can bite from within 0.85.
            float reach = target != null ? target.Radius + 0.15f : 0.2f;
            if (d.magnitude > reach)
            {
                pos += d.normalized * 11f * dt;
                // The exponential factor makes the turn rate independent of frame rate.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), 1f - Mathf.Exp(-14f * dt));
            }
            // The ground probe starts 0.8 above the rat. Height eases toward the floor at up to 8
            // units per second instead of snapping to it.
            if (World.TryGround(pos, pos.y + 0.8f, out float floor)) pos.y = Mathf.MoveTowards(pos.y, floor, 8f * dt);
            transform.position = pos;

            // Quad scurry — a little procedural wiggle on the body.
            scurry += dt * 30f;
            // The absolute sine keeps the hop between 0.1 and 0.13 above the root.
            body.localPosition = new Vector3(0f, 0.1f + Mathf.Abs(Mathf.Sin(scurry)) * 0.03f, 0f);
            body.localRotation = Quaternion.Euler(0f, Mathf.Sin(scurry * 0.5f) * 10f, 0f);

            nibble -= dt;
            // d was measured before this frame's move, so the bite range check uses the distance
            // at the start of the frame.
            if (target != null && d.magnitude <= reach + 0.2f && nibble <= 0f)
            {
                nibble = 0.4f;
                float dmg = kit.PlayerStats.RollDamage(kit.RatDamage * power, out bool crit);
                // The Deal call runs inside the scope opened by Attunement.Begin with
                // CarrierType.Summon, and that scope is disposed right after the call.
                using (ElementContext.Saved _ = Attunement.Begin(CarrierType.Summon))
                    EquipmentCombat.Deal(target, dmg, crit, Vector3.zero, EquipmentDamage.Summon, this);
                Bit?.Invoke(this, target, dmg);
            }
        }
    }
}
