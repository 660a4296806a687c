using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A cheap pillar of light from the sky down onto one lit grave. One billboarded cylinder on the shared pillar material, tinted by tier, with one mote a beat while the pillar is up.
    /// </summary>
    public sealed class Moonbeam : MonoBehaviour
    {
        const float Height = 9f;
        Renderer quad;
        Vector3 foot;
        float alpha, motes;
        bool has;
        int tier = 1;

        public static Moonbeam Create(Transform parent)
        {
            var go = Prims.Make(PrimitiveType.Cylinder, Color.white, parent, "Moonbeam", false, false);
            go.layer = parent.gameObject.layer;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = KitchenHalo.PillarMaterial();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var b = go.AddComponent<Moonbeam>();
            b.quad = r;
            go.SetActive(true);
            return b;
        }

        /// <summary>Slides the pillar to whatever is being lit: null fades it away. A new spot the pillar was not already at reads as the old one going out before the new one comes up.</summary>
        public void Shine(Vector3? at, int t)
        {
            want = at;
            if (t > 0) tier = t;
        }

        Vector3? want;

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A move counts only when the new spot is more than half a unit from the current foot,
            // since 0.25 is compared against the squared distance.
            bool move = want != null && has && (want.Value - foot).sqrMagnitude > 0.25f;
            // While moving, the target is 0, so the pillar fades out at the old foot before it
            // jumps.
            float target = want != null && !move ? 1f : 0f;
            // Fades in at 2 per second and out at 4, so going out takes half as long as coming up.
            alpha = Mathf.MoveTowards(alpha, target, dt * (target > alpha ? 2f : 4f));
            // The foot is only moved while the pillar is unseen, either on first use or once it
            // has faded below 0.02.
            if (want != null && (!has || alpha <= 0.02f)) { foot = want.Value; has = true; }
            var cam = Camera.main;
            quad.enabled = alpha > 0.01f && cam != null && has;
            if (!quad.enabled) return;
            var view = cam.transform.forward;
            // Only yaw follows the camera, so the pillar stays upright.
            view.y = 0f;
            // Falls back to a fixed heading when the camera looks straight up or down.
            if (view.sqrMagnitude < 0.0001f) view = Vector3.forward;
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 1.3f);
            // A height of 9 centred at 4.4 puts the bottom just below the foot, assuming the
            // cylinder's unit height doubles under scale.
            transform.SetPositionAndRotation(foot + Vector3.up * 4.4f, Quaternion.LookRotation(view));
            transform.localScale = new Vector3(1.3f + 0.1f * tier, Height, 1f);
            var holy = GraveLooks.Holy(tier);
            KitchenHalo.Tint(quad, Color.Lerp(holy, Color.white, 0.3f) * 1.4f, (0.16f + 0.05f * tier) * pulse * alpha);
            if (dt <= 0f) return;
            motes -= dt;
            if (motes > 0f) return;
            // About one every quarter of a second, more often at higher tiers.
            motes = 0.25f / (0.6f + 0.2f * tier);
            var off = Random.insideUnitCircle * 0.5f;
            using AttackFx.Scope j = AttackFx.Begin();
            Fx.Burst(FxKind.Spark, foot + new Vector3(off.x, Random.Range(0.6f, 3f), off.y), holy, 1,
                0.15f, 0.05f, 1.6f, 0.02f);
        }
    }
}
