using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The shovel catching the light. A child of the model that places its glow at the blade every frame instead of parenting to it, so the mesh scale of the base model never stretches a halo. It glows from tier 2, glints and sheds motes at every tier, and flares on demand.
    /// </summary>
    public sealed class ShovelShine : MonoBehaviour
    {
        public int Tier;
        Transform blade, glow;
        Renderer glowRenderer;
        float shown, flare, glint, motes;

        public static ShovelShine On(Transform parent, Transform blade)
        {
            var go = new GameObject("Shovel Shine");
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            var c = go.AddComponent<ShovelShine>();
            c.blade = blade;
            c.glow = KitchenHalo.Glow(go.transform, "Glow", out c.glowRenderer);
            c.glow.gameObject.layer = go.layer;
            return c;
        }

        public void Flare(float k) => flare = Mathf.Max(flare, k);

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Fades in or out over about a third of a second; a tier of 0 or below fades the whole
            // shine out.
            shown = Mathf.MoveTowards(shown, Tier > 0 ? 1f : 0f, dt * 3f);
            flare = Mathf.MoveTowards(flare, 0f, dt * 3f);
            var cam = Camera.main;
            bool show = shown > 0.01f && blade != null && cam != null && blade.gameObject.activeInHierarchy;
            // Below tier 2 the glow only shows while a flare is above 0.05, so a flare can light a
            // tier 1 blade for a moment.
            glow.gameObject.SetActive(show && (Tier >= 2 || flare > 0.05f));
            if (!show) return;
            // Tier 0 still draws here while fading out, so colour and size use at least tier 1.
            int t = Mathf.Max(1, Tier);
            var holy = GraveLooks.Holy(t);
            if (glow.gameObject.activeSelf)
            {
                float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 2.4f);
                glow.SetPositionAndRotation(blade.position, cam.transform.rotation);
                // Example: tier 3 at full pulse with no flare gives 0.5 + 0.24 = 0.74 units
                // across; a flare of 1 makes that 1.7 times larger.
                glow.localScale = Vector3.one * (0.5f + 0.08f * t) * pulse * (1f + 0.7f * flare);
                float a = ((Tier >= 2 ? 0.18f + 0.06f * t : 0f) * pulse + 0.5f * flare) * shown;
                KitchenHalo.Tint(glowRenderer, holy, a);
            }
            if (dt <= 0f || Tier <= 0) return;
            glint -= dt; motes -= dt;
            using (AttackFx.Scope j = AttackFx.Begin())
            {
                if (glint <= 0f)
                {
                    // Example: tier 1 glints every 1.5 to 3.25 seconds, tier 5 every 0.75 to 1.6.
                    glint = Random.Range(1.2f, 2.6f) / (0.6f + 0.2f * t);
                    var at = blade.TransformPoint(Random.Range(-0.12f, 0.12f), 0.15f, 0f);
                    Fx.Burst(FxKind.Spark, at, Color.white, 3, 0.6f, 0.16f + 0.02f * t, 0.18f, 0.01f);
                }
                if (motes <= 0f)
                {
                    // Goes from 0.35 seconds at tier 1 down to 0.1 at tier 5.
                    motes = Mathf.Lerp(0.35f, 0.1f, (t - 1) / 4f);
                    Fx.Burst(FxKind.Spark, blade.position + Random.insideUnitSphere * 0.15f, holy, 1, 0.3f, 0.05f, 0.8f, 0.02f);
                }
            }
        }
    }
}
