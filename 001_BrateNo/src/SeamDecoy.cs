using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The Tailor's seam-burster, a lure, as limbs for that round body. Head, arm, or belly,
    /// each a stuffed limb wrapped in the costume's fur coat. They wobble for their short
    /// life unless one of you takes them down first, and either way, at the end, that limb stuffing pops.</summary>
    public class SeamDecoy : Lure
    {
        public enum Piece { Head, Arm, Belly }

        /// <summary>A decoy has popped, here, so the Tailor can decide whether that counted as bursting at the seams (his
        /// Weakest Link). He never holds a reference to the decoy so he cannot tell what pops it for himself.</summary>
        public static event Action<Vector3> BurstAt;

        private MascotKit kit;
        private Transform model;
        private float health, life, wobble, phase;
        private bool burst;

        public static void Spawn(MascotKit kit, Vector3 at, Piece piece)
        {
            // The ground search starts one unit above the spawn point, so a point slightly below
            // the surface still snaps up onto it.
            if (World.TryGround(at, at.y + 1f, out float ground)) at.y = ground;
            var root = new GameObject("Costume Piece");
            root.transform.SetParent(World.Root, false);
            root.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // The root is kept inactive while the component and model are attached and only
            // activated once every field is set.
            root.SetActive(false);
            var decoy = root.AddComponent<SeamDecoy>();
            decoy.kit = kit;
            // Health grows by 5 per player level above the first: level 1 gives 25, level 4 gives
            // 40; with no player it stays 25.
            decoy.health = 25f + 5f * (Player.Instance != null ? Player.Instance.Experience.Level - 1 : 0);
            decoy.life = 6f;
            decoy.radius = 9f;
            decoy.hitRadius = 0.7f;
            decoy.phase = UnityEngine.Random.value * 10f;
            decoy.model = BuildPiece(root.transform, piece);
            root.SetActive(true);
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.5f, MascotKit.Stuffing, 10, 4f, 0.1f, 0.6f, 0.1f);
        }

        /// <summary>One articulated piece of the costume, shared with the Tailor's bow drill.</summary>
        public static Transform BuildPiece(Transform parent, Piece piece)
        {
            var model = ModelKit.Pivot(parent, piece.ToString(), Vector3.zero);
            Color fur = MascotKit.Fur;
            switch (piece)
            {
                case Piece.Head:
                    ModelKit.Part(model, PrimitiveType.Sphere, fur, new Vector3(0f, 0.4f, 0f), Vector3.one * 0.75f, name: "Big Head");
                    for (int side = -1; side <= 1; side += 2)
                    {
                        ModelKit.Part(model, PrimitiveType.Sphere, Color.white, new Vector3(side * 0.15f, 0.5f, 0.3f), new Vector3(0.2f, 0.24f, 0.1f), name: "Eye");
                        ModelKit.Part(model, PrimitiveType.Sphere, Color.black, new Vector3(side * 0.14f, 0.5f, 0.35f), Vector3.one * 0.09f, name: "Pupil");
                        ModelKit.Part(model, PrimitiveType.Sphere, fur, new Vector3(side * 0.3f, 0.78f, 0f), new Vector3(0.22f, 0.22f, 0.1f), name: "Ear");
                    }
                    ModelKit.Part(model, PrimitiveType.Cube, Color.black, new Vector3(0f, 0.28f, 0.33f), new Vector3(0.36f, 0.1f, 0.05f), name: "Grin");
                    break;
                case Piece.Arm:
                    ModelKit.Part(model, PrimitiveType.Capsule, fur, new Vector3(0f, 0.15f, 0f), new Vector3(0.24f, 0.4f, 0.24f), new Vector3(0f, 0f, 70f), name: "Arm");
                    ModelKit.Part(model, PrimitiveType.Sphere, Color.white, new Vector3(0.42f, 0.2f, 0f), Vector3.one * 0.3f, name: "Mitt");
                    break;
                default:
                    ModelKit.Part(model, PrimitiveType.Sphere, fur, new Vector3(0f, 0.35f, 0f), new Vector3(0.8f, 0.7f, 0.6f), name: "Belly");
                    ModelKit.Part(model, PrimitiveType.Sphere, MascotKit.Stuffing, new Vector3(0f, 0.6f, 0f), new Vector3(0.4f, 0.2f, 0.4f), name: "Stuffing");
                    break;
            }
            return model;
        }

        public override void TakeHit(float damage)
        {
            health -= damage;
            wobble = 1f;
            if (health <= 0f) Burst();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Skipping on a zero delta keeps the lure's six-second life from draining while time
            // is stopped, so the lure outlasts a pause.
            if (dt <= 0f) return;   // do not count its life through a paused round
            life -= dt;
            if (life <= 0f || kit == null) { Burst(); return; }           // time's up, or its owner is gone
            phase += dt * 6f;
            wobble = Mathf.MoveTowards(wobble, 0f, dt * 3f);
            // The shake runs at a fixed fast rate off game time and its 15 degree swing fades with
            // wobble, which a hit resets to 1 and which falls to 0 in a third of a second.
            float shake = Mathf.Sin(Time.time * 40f) * 15f * wobble;
            // Taking the absolute sine keeps the hop above the resting height, bouncing between 0
            // and 0.2.
            model.localPosition = new Vector3(0f, Mathf.Abs(Mathf.Sin(phase)) * 0.2f, 0f);
            model.localRotation = Quaternion.Euler(shake, Mathf.Sin(phase * 0.5f) * 20f, Mathf.Sin(phase) * 10f + shake * 0.5f);
        }

        private void Burst()
        {
            // Hits, the timer and a lost owner can all reach here in one frame, so only the first
            // call deals damage, fires BurstAt and destroys the lure.
            if (burst) return;
            burst = true;
            Vector3 at = transform.position + Vector3.up * 0.4f;
            // With no owner there are no stats to hit with, so an orphaned lure still pops
            // visually and reports BurstAt but harms nothing.
            if (kit != null)
            {
                using (Attunement.Begin(CarrierType.Mine))
                    AreaHits.Damage(kit.PlayerStats, at, 2.5f, kit.SeamBurst, 7f, null, false, EquipmentDamage.Other, this, Element.None, CarrierType.None);
            }
            Fx.Burst(FxKind.Debris, at, MascotKit.Stuffing, 18, 5f, 0.1f, 0.8f, 0.1f);
            Fx.Burst(FxKind.Debris, at, MascotKit.Fur, 8, 4f, 0.12f, 0.7f, 0.1f);
            Sfx.Play(SfxId.Rip, 0.5f, 1.2f, 0.06f);
            BurstAt?.Invoke(at);
            Destroy(gameObject);
        }
    }
}
