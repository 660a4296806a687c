/*
 * Draws reactor visuals on a character rig: up to three spinning rings and a camera-facing glow at
 * each muzzle, plus a band on the leg ring. The owner sets Tier, Light and LegRing and calls Flare
 * or Shot when firing. LateUpdate builds the pieces once a rig is present, eases visibility, flare
 * and the per-gun kick toward rest each frame, and sizes and tints every piece from them. When
 * Tier drops to zero the pieces fade out at the last tier's size before hiding.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Spinning halos ring each gun's muzzle, with a camera-facing glow at higher tiers,
    /// and a band sits on the leg ring while the reactor level is up.
    /// </summary>
    public sealed class ReactorHalos : MonoBehaviour
    {
        public Color Light = Color.white;
        public int Tier;
        private const int PerGun = 3;
        /// <summary>
        /// Ring slots are indexed gun · PerGun + ring: left gun 0 to 2, right gun 3 to 5.
        /// </summary>
        private readonly Transform[] rings = new Transform[PerGun * 2];
        private readonly Renderer[] ringRenderers = new Renderer[PerGun * 2];
        private readonly Transform[] glows = new Transform[2];
        private readonly Renderer[] glowRenderers = new Renderer[2];
        public Transform LegRing;

        private CharacterRig rig;
        private Transform band;
        private Transform bandOn;
        private Renderer bandRenderer;
        private float shown, flare;
        /// <summary>
        /// Per-gun kick, index 0 for the left gun and 1 for the right.
        /// </summary>
        private readonly float[] shot = new float[2];
        // The last tier held, so the halo keeps its size while it fades out.
        private int lastTier = 1;
        public float Spin = 90f;
        private float angle;

        public static ReactorHalos On(Component owner, CharacterRig rig)
        {
            var h = owner.gameObject.AddComponent<ReactorHalos>();
            h.rig = rig;
            return h;
        }

        /// <summary>Tops the rings up when a shot goes off, so the spend reads at the muzzle.</summary>
        public void Flare(float k) => flare = Mathf.Max(flare, k);

        /// <summary>Kicks one gun's rings when that gun fires; LateUpdate lets it fall off.</summary>
        public void Shot(bool right) => shot[right ? 1 : 0] = 1f;

        /// <summary>
        /// Set even when a muzzle is missing, so Build runs only once; slots for a missing muzzle
        /// stay null and LateUpdate skips them.
        /// </summary>
        bool built;

        void Build()
        {
            built = true;
            for (int i = 0; i < 2; i++)
            {
                Transform m = i == 1 ? rig.MuzzleR : rig.MuzzleL;
                // Pieces hang off the muzzle's parent and are placed from the muzzle's local
                // position.
                if (m == null || m.parent == null) continue;
                for (int k = 0; k < PerGun; k++)
                    rings[i * PerGun + k] = KitchenHalo.Ring(m.parent, "Reactor Halo", out ringRenderers[i * PerGun + k]);
                glows[i] = KitchenHalo.Glow(m.parent, "Reactor Glow", out glowRenderers[i]);
            }
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (rig == null) return;
            // The halo is built the first frame the rig is set.
            if (!built) Build();
            if (Tier > 0) lastTier = Tier;
            // Visibility fades in or out over about a third of a second.
            shown = Mathf.MoveTowards(shown, Tier > 0 ? 1f : 0f, dt * 3f);
            flare = Mathf.MoveTowards(flare, 0f, dt * 3f);
            angle = Mathf.Repeat(angle + Spin * dt, 360f);
            Camera cam = Camera.main;
            int L = lastTier;
            // Tiers 1 and 2 show one ring, 3 and 4 show two, 5 and up show three.
            int count = L >= 5 ? PerGun : L >= 3 ? PerGun - 1 : 1;
            for (int i = 0; i < 2; i++)
            {
                shot[i] = Mathf.MoveTowards(shot[i], 0f, dt * 6f);
                Transform muzzle = i == 1 ? rig.MuzzleR : rig.MuzzleL;
                // Combines the shared flare with 60% of this gun's kick, which decays at 6 per
                // second, so about a sixth of a second.
                float k = flare + .6f * shot[i];
                for (int k2 = 0; k2 < PerGun; k2++)
                {
                    Transform ring = rings[i * PerGun + k2];
                    if (ring == null) continue;
                    bool on = shown > .01f && k2 < count && muzzle != null;
                    if (ring.gameObject.activeSelf != on) ring.gameObject.SetActive(on);
                    if (!on) continue;
                    // Rings stack .16 apart above the muzzle, alternate spin direction and are
                    // offset 40° each.
                    ring.localPosition = muzzle.localPosition + Vector3.up * (.1f + .16f * k2);
                    ring.localRotation = Quaternion.Euler(0, (k2 % 2 == 0 ? angle : -angle) + 40 * k2, 0);
                    // At tier 3, ring 0, no kick and fully shown, the scale is .2 + .045 = .245.
                    ring.localScale = Vector3.one * ((.2f + .015f * L - .02f * k2) * (1f + .35f * k) * shown);
                    KitchenHalo.Tint(ringRenderers[i * PerGun + k2], Light * (1.3f + .3f * L + 2f * k), shown * (.95f - .15f * k2));
                }
                Transform glow = glows[i];
                if (glow != null)
                {
                    // The glow needs tier 2 or above and a main camera, and takes the camera's
                    // rotation so it faces the view.
                    bool on = shown > .01f && L >= 2 && cam != null && muzzle != null;
                    if (glow.gameObject.activeSelf != on) glow.gameObject.SetActive(on);
                    if (on)
                    {
                        glow.SetPositionAndRotation(muzzle.position, cam.transform.rotation);
                        glow.localScale = Vector3.one * ((.45f + .08f * L) * (1f + .6f * k));
                        KitchenHalo.Tint(glowRenderers[i], Light, (.16f + .06f * L) * shown + .5f * k);
                    }
                }
            }
            UpdateBand();
        }

        /// <summary>The leg band, fitted once and moved over if the leg ring changes.</summary>
        void UpdateBand()
        {
            // The band is made on the first leg ring and reparented when LegRing changes; bandOn
            // remembers its current parent.
            if (LegRing != null && bandOn != LegRing)
            {
                bandOn = LegRing;
                if (band == null) band = KitchenHalo.Ring(LegRing, "Reactor Band", out bandRenderer);
                else band.SetParent(LegRing, false);
                band.localPosition = Vector3.zero; band.localRotation = Quaternion.identity;
            }
            if (band == null) return;
            // Hidden while the leg ring is inactive in the hierarchy, even if the reactor is
            // showing.
            bool on = shown > .01f && LegRing != null && LegRing.gameObject.activeInHierarchy;
            if (band.gameObject.activeSelf != on) band.gameObject.SetActive(on);
            if (!on) return;
            band.localScale = Vector3.one * (1.08f + .05f * flare);
            KitchenHalo.Tint(bandRenderer, Light * (1.2f + .25f * lastTier + 2f * flare), shown * .8f);
        }
    }
}
