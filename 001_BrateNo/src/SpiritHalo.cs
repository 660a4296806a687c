/*
 * Shows a halo over the kit's HaloAnchor whose size, colour, height and tilt come from Tier, Feral
 * and Flare. Each LateUpdate eases the shown, flare and feral amounts. It hides both parts when
 * the halo has faded or the anchor is missing or inactive. Otherwise it places and tints the ring,
 * and also the camera-facing glow for tier 2 and above when there is a main camera. Over creates
 * the halo as a child of the kit.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>The player's floating skill aura — a tilting ring over the
    /// anchor plus a camera-facing glow that only shows for tier 2+. Hidden
    /// at tier 0.</summary>
    public sealed class SpiritHalo : MonoBehaviour
    {
        public int Tier;

        /// <summary>Feral mode — blends the ring toward the furnace colour,
        /// lowers, tilts and spins it.</summary>
        public bool Feral;
        private MascotKit kit;
        private Transform ring, glow;
        private Renderer ringRenderer, glowRenderer;
        private float shown;
        private float flare;
        private float feral;
        private float spin;
        /// <summary>
        /// Keeps the last nonzero tier so that, after Tier drops to 0, the halo fades out with its
        /// old look.
        /// </summary>
        private int lastTier = 1;

        /// <summary>
        /// Falls back to 1.5 units above the kit when the ring transform is gone.
        /// </summary>
        public Vector3 Position =>
            ring != null ? ring.position : kit.transform.position + Vector3.up * 1.5f;

        public static SpiritHalo Over(MascotKit kit)
        {
            GameObject go = new GameObject("Spirit Halo");
            go.transform.SetParent(kit.transform, false);
            SpiritHalo h = go.AddComponent<SpiritHalo>();
            h.kit = kit;
            h.ring = KitchenHalo.Ring(go.transform, "Halo", out h.ringRenderer);
            h.glow = KitchenHalo.Glow(go.transform, "Glow", out h.glowRenderer);
            return h;
        }

        public void Flare(float k)
        {
            flare = Mathf.Max(flare, k);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime, now = Time.time;
            if (Tier > 0) lastTier = Tier;
            // Fades in or out over about a third of a second.
            shown = Mathf.MoveTowards(shown, Tier > 0 ? 1f : 0f, dt * 3f);
            flare = Mathf.MoveTowards(flare, 0f, dt * 3f);
            feral = Mathf.MoveTowards(feral, Feral ? 1f : 0f, dt * 4f);

            Transform anchor = kit != null ? kit.HaloAnchor : null;
            Camera cam = Camera.main;
            bool visible = shown > 0.01f && anchor != null && anchor.gameObject.activeInHierarchy;
            ring.gameObject.SetActive(visible);
            glow.gameObject.SetActive(visible && lastTier >= 2 && cam != null);
            if (!visible) return;

            int tier = lastTier;
            float scale = anchor.lossyScale.x;
            Color ringCol = Color.Lerp(SpiritLooks.Halo(tier), SpiritLooks.Furnace(tier), feral);
            // Spin only advances while feral is above zero, at up to 40 degrees per second.
            spin += dt * 40f * feral;
            Vector3 at = anchor.TransformPoint(new Vector3(0f, Mathf.Lerp(0.6f, 0.48f, feral), 0f))
                         + Vector3.up * (0.03f * Mathf.Sin(now * 2.4f));
            Quaternion tilt = Quaternion.Euler(
                Mathf.Lerp(8f * Mathf.Sin(now * 1.7f), 24f, feral),
                spin,
                Mathf.Lerp(6f * Mathf.Cos(now * 1.3f), -10f, feral));
            ring.SetPositionAndRotation(at, tilt);
            // Example: tier 2 with no feral or flare, fully shown and an anchor scale of 1, gives
            // a size of 0.30 + 0.05 = 0.35, tinted at intensity 2.0.
            ring.localScale = Vector3.one * ((Mathf.Lerp(0.30f, 0.22f, feral) + 0.025f * tier) * scale * (1f + 0.4f * flare) * shown);
            KitchenHalo.Tint(ringRenderer, ringCol * (1.3f + 0.35f * tier + 2f * flare), shown);

            // The glow is only active when a camera was found, so cam is set from here on.
            if (!glow.gameObject.activeSelf) return;
            glow.SetPositionAndRotation(at, cam.transform.rotation);
            glow.localScale = Vector3.one * ((0.7f + 0.1f * tier) * scale * (1f + 0.5f * flare));
            // At tier 2 and fully shown, the glow strength is 0.28, and a full flare adds 0.4.
            KitchenHalo.Tint(glowRenderer, ringCol, (0.16f + 0.06f * tier) * shown + 0.4f * flare);
        }
    }
}
