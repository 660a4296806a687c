using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The billboarded octagon that floats over a halted enemy for as long as it's stopped. When the hold ends,
    /// the enemy is gone or it is no longer stunned, the icon is handed back through its release callback.
    /// </summary>
    public class StopIcon : MonoBehaviour
    {
        private EnemyRef host;
        private float life;
        private System.Action<StopIcon> release;

        public static StopIcon Create()
        {
            var go = new GameObject("Stop Icon");
            go.transform.SetParent(World.Root, false);
            ModelKit.MeshPart(go.transform, ModelKit.Octagon, Color.white, Vector3.zero, new Vector3(0.36f, 0.36f, 0.02f), Vector3.zero, flat: false, "Border");
            ModelKit.MeshPart(go.transform, ModelKit.Octagon, CrossingGuardKit.StopRed, Vector3.zero, new Vector3(0.3f, 0.3f, 0.04f), Vector3.zero, flat: true, "Plate");
            ModelKit.Part(go.transform, PrimitiveType.Cube, Color.white, Vector3.zero, new Vector3(0.18f, 0.05f, 0.05f), Vector3.zero, flat: true, "Bar");
            go.SetActive(false);
            return go.AddComponent<StopIcon>();
        }

        public void Show(Enemy e, float seconds, System.Action<StopIcon> release)
        {
            host = new EnemyRef(e);
            life = seconds;
            this.release = release;
            // Starts at zero scale and grows back to 1 in Update at 8 per second, so each reuse
            // pops in afresh.
            transform.localScale = Vector3.zero;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            life -= dt;
            // On release the method returns, so a released icon is never moved toward a dead or
            // unstunned host.
            if (life <= 0f || !host.Valid || !host.Enemy.IsStunned) { release?.Invoke(this); return; }
            var e = host.Enemy;
            transform.position = e.Position + Vector3.up * (e.HalfHeight + 0.55f);
            var cam = Camera.main;
            // Looks away from the camera so the plate faces the viewer.
            if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
            transform.localScale = Vector3.one * Mathf.Min(1f, transform.localScale.x + dt * 8f);
        }
    }
}
