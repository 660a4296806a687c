/*
 * Draws the held mop's steam glow, floating holy halo with its optional glow, and a timed swing
 * trail. On builds these parts under the owner, with the trail parented to the mop head. Show
 * stores the current tiers and bank flags, Flare raises a pulse that decays on its own, and Sweep
 * arms the trail for a set time. LateUpdate eases heat and holy toward on or off at 3 per second
 * and toggles each part only when its active state differs. It then places the parts at the head,
 * facing the main camera where needed. The last nonzero tiers are kept so parts fade out at their
 * previous size and colour after a tier drops to zero.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>The held mop's looks: a boiler glow at the head while steam is up, a floating halo (and its glow from
    /// holy tier two) while holy is up, and a short swing trail.</summary>
    public sealed class MopLooks : MonoBehaviour
    {
        private Transform head;
        private Transform glow;
        private Transform halo;
        private Transform haloGlow;
        private Renderer glowRenderer;
        private Renderer haloRenderer;
        private Renderer haloGlowRenderer;
        private TrailRenderer trail;
        private int steamTier;
        private int holyTier;
        private bool boiling;
        private bool full;
        private float heat;
        private float holy;
        private float flare;
        private float trailUntil;
        /// <summary>
        /// Start at tier one so the size and colour formulas have a valid tier before any nonzero
        /// tier has been shown.
        /// </summary>
        private int lastSteam = 1;
        private int lastHoly = 1;

        /// <summary>
        /// The returned component relies on this setup: LateUpdate reads glow, halo and haloGlow
        /// without null checks.
        /// </summary>
        public static MopLooks On(Component owner, Transform head)
        {
            GameObject go = new GameObject("Mop Looks");
            go.transform.SetParent(owner.transform, false);
            MopLooks looks = go.AddComponent<MopLooks>();
            looks.head = head;
            looks.glow = KitchenHalo.Glow(go.transform, "Boiler Glow", out looks.glowRenderer);
            looks.halo = KitchenHalo.Ring(go.transform, "Mop Halo", out looks.haloRenderer);
            looks.haloGlow = KitchenHalo.Glow(go.transform, "Mop Halo Glow", out looks.haloGlowRenderer);
            // The trail hangs off the head itself, not this object, so it follows the head's
            // motion.
            looks.trail = KitchenHalo.Trail(head);
            looks.trail.name = "Mop Trail";
            looks.trail.transform.localPosition = Vector3.down * 0.1f;
            KitchenHalo.SetLayer(looks.trail.transform, 31);
            return looks;
        }

        public void Show(int steam, bool loaded, bool bankFull, int holyLevelTier)
        {
            steamTier = steam;
            boiling = loaded;
            full = bankFull;
            holyTier = holyLevelTier;
        }

        /// <summary>
        /// Takes the larger value so a weak flare never cuts a stronger one short; LateUpdate
        /// decays it at 3 per second, so a flare of 1 is gone in about a third of a second.
        /// </summary>
        public void Flare(float k)
        {
            flare = Mathf.Max(flare, k);
        }

        public void Sweep(Color color, float width, float seconds)
        {
            if (trail == null)
            {
                return;
            }

            // LateUpdate turns emitting off once Time.time reaches this.
            trailUntil = Time.time + seconds;
            trail.time = 0.18f;
            trail.widthMultiplier = width;
            Color start = color;
            // The trail starts at least half opaque and fades to fully clear at its tail; Clear
            // drops old points so a new sweep doesn't join the last one.
            start.a = Mathf.Max(0.5f, color.a);
            trail.startColor = start;
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
            trail.Clear();
            trail.emitting = true;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            float t = Time.time;

            if (trail != null && trail.emitting && t >= trailUntil)
            {
                trail.emitting = false;
            }

            if (steamTier > 0)
            {
                lastSteam = steamTier;
            }

            if (holyTier > 0)
            {
                lastHoly = holyTier;
            }

            // At 3 per second, a full fade in or out takes about 0.33 s.
            heat = Mathf.MoveTowards(heat, steamTier > 0 ? 1f : 0f, dt * 3f);
            holy = Mathf.MoveTowards(holy, holyTier > 0 ? 1f : 0f, dt * 3f);
            flare = Mathf.MoveTowards(flare, 0f, dt * 3f);

            Camera cam = Camera.main;
            bool visible = head != null && head.gameObject.activeInHierarchy && cam != null;
            bool glowOn = visible && heat > 0.01f;

            if (glow.gameObject.activeSelf != glowOn)
            {
                glow.gameObject.SetActive(glowOn);
            }

            if (glowOn)
            {
                // Boiling with a full bank gives 1.6, boiling alone 1.3, otherwise 1.
                float boost = boiling ? (full ? 1.6f : 1.3f) : 1f;
                glow.SetPositionAndRotation(head.position + Vector3.down * 0.1f, cam.transform.rotation);
                // With lastSteam 2 and a full bank, (0.32 + 0.12) × 1.25 = 0.55, then a ±8%
                // flicker.
                glow.localScale = Vector3.one * ((0.32f + 0.06f * lastSteam) * (full ? 1.25f : 1f) * (1f + 0.08f * Mathf.Sin(t * 17f)));
                // With lastSteam 2, boiling but not full, and heat 1: 0.32 × 1.3 ≈ 0.42 alpha,
                // scaled by Perlin noise into 85–100% of that.
                KitchenHalo.Tint(glowRenderer, JanitorLooks.Heat(lastSteam), (0.18f + 0.07f * lastSteam) * boost * heat * (0.85f + 0.15f * Mathf.PerlinNoise(t * 6f, 0.3f)));
            }

            bool haloOn = visible && holy > 0.01f;

            if (halo.gameObject.activeSelf != haloOn)
            {
                halo.gameObject.SetActive(haloOn);
            }

            // The halo's glow shows only from holy tier two.
            bool haloGlowOn = haloOn && lastHoly >= 2;

            if (haloGlow.gameObject.activeSelf != haloGlowOn)
            {
                haloGlow.gameObject.SetActive(haloGlowOn);
            }

            if (!haloOn)
            {
                return;
            }

            Color color = JanitorLooks.Holy(lastHoly);
            Vector3 top = head.position + Vector3.up * (0.22f + 0.02f * lastHoly + 0.03f * Mathf.Sin(t * 2.6f));
            halo.SetPositionAndRotation(top, Quaternion.Euler(8f * Mathf.Sin(t * 1.7f), t * 40f, 6f * Mathf.Cos(t * 1.3f)));
            // Multiplying by holy shrinks the ring as it fades; a flare of 1 makes it 50% larger.
            halo.localScale = Vector3.one * ((0.13f + 0.02f * lastHoly) * (1f + 0.5f * flare) * holy);
            KitchenHalo.Tint(haloRenderer, color * (1.3f + 0.35f * lastHoly + 2f * flare), holy);

            // Active here exactly when haloGlowOn was true above.
            if (!haloGlow.gameObject.activeSelf)
            {
                return;
            }

            haloGlow.SetPositionAndRotation(Vector3.Lerp(head.position, top, 0.5f), cam.transform.rotation);
            haloGlow.localScale = Vector3.one * ((0.4f + 0.08f * lastHoly) * (1f + 0.6f * flare));
            KitchenHalo.Tint(haloGlowRenderer, color, (0.18f + 0.06f * lastHoly) * holy + 0.5f * flare);
        }
    }
}
