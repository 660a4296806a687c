using UnityEngine;

namespace BrateNo
{
    // Tackle halo: a tinted ring plus a soft halo disc floating above a target, growing and brightening
    // with tier and bobbing gently. At tier 0 it fades out, keeping its last tier's look while it fades.
    public sealed class TackleHalo : MonoBehaviour
    {
        /// <summary>
        /// Tier is set from outside; each LateUpdate reads it, and 0 starts the fade-out.
        /// </summary>
        public int Tier;                // 0 calm (halo fades out), 1..5
        Transform target;
        Transform ring, glow;
        Renderer ringRenderer, glowRenderer;
        float lift, size;               // ring height above target, scale multiplier
        /// <summary>
        /// Moves 3 units per second, so a full fade in or out takes about a third of a second.
        /// </summary>
        float shown;                    // accumulator: 0 calm → 1 thawed; LateUpdate-driven
        float flare;                    // brief brightening, decays back to 0

        // lift = ring height above the target transform; size scales the ring and halo.
        public static TackleHalo Over(Component owner, Transform target, float lift, float size)
        {
            GameObject go = new GameObject("Tackle Halo");
            go.transform.SetParent(owner.transform, false);
            TackleHalo halo = go.AddComponent<TackleHalo>();
            halo.target = target;
            halo.lift = lift;
            halo.size = size;
            // The ring and glow are children of this object, not of the target; their world
            // position is set every frame.
            halo.ring = KitchenHalo.Ring(go.transform, "Halo", out halo.ringRenderer);
            halo.glow = KitchenHalo.Glow(go.transform, "Glow", out halo.glowRenderer);
            return halo;
        }

        // Flare — the halo decays back toward its tier brightness.
        public void Flare(float k) { flare = Mathf.Max(flare, k); }

        /// <summary>
        /// Starts at 1 so a halo that has never had a tier still has a valid look.
        /// </summary>
        int lastTier = 1;          // the ring and halo fade with their LAST thawed tier

        void LateUpdate()
        {
            float now = Time.time;
            float dt = Time.deltaTime;
            if (Tier > 0) lastTier = Tier;
            shown = Mathf.MoveTowards(shown, Tier > 0 ? 1f : 0f, dt * 3f);
            flare = Mathf.MoveTowards(flare, 0f, dt * 3f);     // flare decay
            Camera cam = Camera.main;
            // A missing or inactive target hides both parts without destroying the halo.
            bool visible = shown > 0.01f && target != null && target.gameObject.activeInHierarchy;
            ring.gameObject.SetActive(visible);
            // The soft halo disc shows from tier 2 up and needs a camera to face.
            glow.gameObject.SetActive(visible && lastTier >= 2 && cam != null);
            if (!visible) return;
            int t = lastTier;                                        // fading out at Tier 0: keep the last look
            Color tint = TackleLooks.Holy(t);
            // Higher tiers float higher, 0.03 per tier, plus a 0.03 bob.
            Vector3 pos = target.position + Vector3.up * (lift + 0.03f * t + 0.03f * Mathf.Sin(now * 2.6f));
            ring.SetPositionAndRotation(pos, Quaternion.Euler(8f * Mathf.Sin(now * 1.7f), 0f, 6f * Mathf.Cos(now * 1.3f)));
            // At tier 3, size 1, with no flare and fully shown, the scale is (0.12 + 0.075) =
            // 0.195.
            ring.localScale = Vector3.one * ((0.12f + 0.025f * t) * size * (1f + 0.5f * flare) * shown);
            KitchenHalo.Tint(ringRenderer, tint * (1.3f + 0.35f * t + 2f * flare), shown);
            // Also covers the case of no camera, since the glow is inactive then, which keeps the
            // cam dereference below from running on null.
            if (!glow.gameObject.activeSelf) return;
            // The disc sits 40% of the way from the target up to the ring and copies the camera
            // rotation so it faces the view.
            glow.SetPositionAndRotation(Vector3.Lerp(target.position, pos, 0.4f), cam.transform.rotation);
            glow.localScale = Vector3.one * ((0.4f + 0.08f * t) * size * (1f + 0.6f * flare));
            // The disc scale ignores `shown`; the fade acts only through the alpha passed here.
            KitchenHalo.Tint(glowRenderer, tint, (0.2f + 0.07f * t) * shown + 0.5f * flare);
        }
    }
}
