/*
 * Tracks stage-by-stage wear on a costume and launches copies of popped heads. For each stage,
 * CostumeWear holds the intact patch objects and the torn objects registered through Add. Show
 * hides every patch and reveals every torn piece for the stages below the chosen one, and hides
 * Ear at the last stage. StageFor turns a remaining share into that stage number. CostumeHeadPop
 * clones a head, throws it with gravity and spin, and destroys it after its short life.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>A costume that wears through in stages — patches hide and
    /// torn pieces show as the stage rises.</summary>
    public class CostumeWear : MonoBehaviour
    {
        public const int Stages = 3;
        /// <summary>
        /// Both arrays hold exactly three lists to match Stages. If Stages is raised without adding
        /// lists, Add and Show index past the end.
        /// </summary>
        private readonly List<GameObject>[] patches =
            { new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
        private readonly List<GameObject>[] guts =
            { new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
        private readonly Transform[] focus = new Transform[Stages];
        public Transform Ear;
        public int Stage { get; private set; }

        /// <summary>Stage for a remaining share: one more per quarter lost, up to Stages.</summary>
        public static int StageFor(float share)
        {
            // Counts how many of the thresholds 0.75, 0.5 and 0.25 the share is below, stopping at
            // Stages. A share of 0.6 gives 1, and a share of 0.2 gives 3.
            int stage = 0;
            while (stage < Stages && share < 1f - 0.25f * (stage + 1)) stage++;
            return stage;
        }

        /// <summary>
        /// The stage must be 0 to 2. Either renderer may be null and is then skipped.
        /// </summary>
        public void Add(int stage, Renderer patch, Renderer torn)
        {
            if (patch != null) patches[stage].Add(patch.gameObject);
            if (torn != null) guts[stage].Add(torn.gameObject);
        }

        /// <summary>Focus point of a stage.</summary>
        public void SetFocus(int stage, Transform at) { focus[stage] = at; }
        public Vector3 FocusOf(int stage, Vector3 fallback) =>
            focus[stage] != null ? focus[stage].position : fallback;

        public void Show(int stage)
        {
            // A stage equal to Stages (3) is allowed and means every stage is worn through.
            Stage = Mathf.Clamp(stage, 0, Stages);
            for (int s = 0; s < Stages; s++)
            {
                // Example: Show(2) hides the patches and shows the torn pieces of stages 0 and 1,
                // while stage 2 stays intact.
                bool gone = Stage > s;
                foreach (GameObject o in patches[s]) o.SetActive(!gone);
                foreach (GameObject o in guts[s]) o.SetActive(gone);
            }
            if (Ear != null) Ear.gameObject.SetActive(Stage < Stages);
        }
    }

    /// <summary>A popped head — launches a CLONE so the original head
    /// survives, tumbles it away and puffs it out.</summary>
    public class CostumeHeadPop : MonoBehaviour
    {
        private Vector3 velocity, spin;
        private float life;

        public static CostumeHeadPop Launch(Transform head, Vector3 forward)
        {
            GameObject head2 = Instantiate(head.gameObject, World.Root);
            head2.SetActive(true);
            head2.transform.SetPositionAndRotation(head.position, head.rotation);
            head2.transform.localScale = head.lossyScale;
            // The clone keeps no SpringBone components, so only this component's Update moves it.
            foreach (SpringBone bone in head2.GetComponentsInChildren<SpringBone>())
                Destroy(bone);
            CostumeHeadPop pop = head2.AddComponent<CostumeHeadPop>();
            // The launch is mostly upward at 7 units per second against a gravity of 20, so the
            // head peaks after about 0.35 s while drifting opposite to forward.
            pop.velocity = forward * -2f + Vector3.up * 7f + Random.insideUnitSphere * 2f;
            pop.spin = Random.insideUnitSphere * 720f;
            pop.life = 1.4f;
            return pop;
        }

        private void Update()
        {
            float delta = Time.deltaTime;
            // Nothing moves or expires while time is stopped.
            if (delta <= 0f) return;
            life -= delta;
            velocity += Vector3.down * 20f * delta;
            transform.position += velocity * delta;
            transform.Rotate(spin * delta, Space.World);
            if (life <= 0f)
            {
                Fx.Burst(FxKind.Puff, transform.position, MascotKit.Fur,
                    8, 2f, 0.4f, 0.5f, 0.1f);
                Destroy(gameObject);
            }
        }
    }
}
