/*
 * Puts a camera-facing face on a blade and drives it from the parent OrbitWeapon's SkinTier, which
 * it reads every LateUpdate. Dress builds every part hidden. LateUpdate looks up the weapon once
 * and calls Apply only when the tier differs from the cached one. Apply switches parts on or off
 * and sets the eye material and base scale; LateUpdate then rewrites each eye's height every frame
 * to blink. From tier 2 the face also billboards and animates, and from tier 3 it sheds feathers.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// Face on the orbiting blade: appears at skin tier 2, screams at tier 3, grins with wider eyes from tier 4
    /// and stares red at tier 5. From tier 3 it sheds feathers. Pure visual; owns no gameplay numbers.
    public sealed class GhostBladeLook : MonoBehaviour
    {
        private static readonly Color Hollow = new Color(0.1f, 0.06f, 0.18f);
        private static readonly Color Wail = new Color(0.35f, 0.25f, 0.6f, 0.5f);
        private static readonly Color RedEye = new Color(1f, 0.35f, 0.8f);
        private static readonly Color WhiteEye = new Color(0.95f, 0.95f, 1f);
        private Transform face, mouth, grin;
        private Transform[] eyes;
        private OrbitWeapon weapon;
        private bool looked;
        /// <summary>
        /// The last tier passed to Apply. Starting at -1 makes the first LateUpdate call Apply,
        /// even when no weapon is found and the tier reads 0, unless SkinTier itself returns -1.
        /// </summary>
        private int shown = -1;
        /// <summary>
        /// blink counts down, and values between 0 and -0.12 mean the lids are shut; shed counts
        /// down to the next feather; phase offsets the scream wave.
        /// </summary>
        private float blink, shed, phase;

        /// Adds the face to a blade root. Visuals start hidden; the first weapon poll reveals whatever the
        /// weapon's current tier already demands.
        public static void Dress(Transform t)
        {
            var look = t.gameObject.AddComponent<GhostBladeLook>();
            // A random phase keeps screaming mouths on different blades out of step.
            look.phase = UnityEngine.Random.value * 10f;

            look.face = ModelKit.Pivot(t, "Ghost Face", Vector3.zero);
            look.eyes = new Transform[2];
            for (int i = 0; i < 2; i++)
                look.eyes[i] = Bit(look.face, PrimitiveType.Sphere, WhiteEye, new Vector3(i == 0 ? -0.075f : 0.075f, 0.05f, 0.15f), new Vector3(0.07f, 0.1f, 0.04f), true, "Eye");
            look.mouth = Bit(look.face, PrimitiveType.Sphere, Hollow, new Vector3(0f, -0.07f, 0.15f), new Vector3(0.075f, 0.11f, 0.03f), false, "Scream");
            look.grin = ModelKit.Pivot(look.face, "Grin", new Vector3(0f, -0.06f, 0.17f));
            for (int i = 0; i < 5; i++)
            {
                // Teeth span x = -0.056 to 0.056 and drop 0.008 per step from the centre, so tooth
                // 0 sits at y = -0.016 and the middle tooth highest. The 45° roll turns each cube
                // into a diamond.
                Transform tooth = Bit(look.grin, PrimitiveType.Cube, WhiteEye, new Vector3((i - 2) * 0.028f, -0.008f * Mathf.Abs(i - 2), 0f), new Vector3(0.018f, 0.04f, 0.012f), true, "Tooth");
                tooth.localRotation = Quaternion.Euler(0f, 0f, 45f);
            }
            // Hidden until Apply activates it at tier 2 or more.
            look.face.gameObject.SetActive(false);
        }

        private static Transform Bit(Transform parent, PrimitiveType type, Color c, Vector3 at, Vector3 scale, bool glow, string name)
        {
            Transform t = ModelKit.Part(parent, type, c, at, scale, default, glow, name);
            var r = t.GetComponent<Renderer>();
            // Parts built with glow keep the material Part gave them; the rest are swapped to an
            // unlit material of the same colour.
            if (!glow) r.sharedMaterial = Prims.UnlitMat(c);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return t;
        }

        private void Apply(int tier)
        {
            shown = tier;
            face.gameObject.SetActive(tier >= 2);
            mouth.gameObject.SetActive(tier == 3);
            grin.gameObject.SetActive(tier >= 4);
            var mat = Prims.GlowMat(tier >= 5 ? RedEye : WhiteEye);
            float widen = tier >= 4 ? 1.25f : 1f;
            foreach (Transform eye in eyes)
            {
                eye.GetComponent<Renderer>().sharedMaterial = mat;
                // Resets the full eye scale on a tier change; LateUpdate then overwrites only y.
                eye.localScale = new Vector3(0.07f, 0.1f, 0.04f) * widen;
            }
        }

        private void LateUpdate()
        {
            // The flag makes the parent search run once even if it finds nothing, and the tier
            // then stays 0.
            if (!looked) { weapon = GetComponentInParent<OrbitWeapon>(); looked = true; }
            int tier = weapon != null ? weapon.SkinTier : 0;
            if (tier != shown) Apply(tier);
            if (tier < 2) return;

            // Billboard: always faces the camera.
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 d = cam.transform.position - face.position;
                // Skips LookRotation when the camera is almost on the face, where the direction is
                // near zero.
                if (d.sqrMagnitude > 0.0001f) face.rotation = Quaternion.LookRotation(d, Vector3.up);
            }
            // Blink, with eyes wider once grinning, then an animated scream.
            blink -= Time.deltaTime;
            // Once the timer falls below -0.12 s, the eyes have been shut for about 0.12 s; it
            // then resets to 1.5–4 s open.
            if (blink < -0.12f) blink = UnityEngine.Random.Range(1.5f, 4f);
            float lid = blink < 0f ? 0.15f : 1f;
            foreach (Transform eye in eyes)
            {
                Vector3 s = eye.localScale;
                s.y = 0.1f * (shown >= 4 ? 1.25f : 1f) * lid;
                eye.localScale = s;
            }
            if (mouth.gameObject.activeSelf)
                mouth.localScale = new Vector3(0.075f, 0.11f * (0.7f + 0.3f * Mathf.Sin(Time.time * 9f + phase)), 0.03f);

            // Molting: feathers drift off, and the top tier adds a wailing puff.
            if (tier < 3) return;
            shed -= Time.deltaTime;
            if (shed > 0f) return;
            // Dividing by tier - 2 speeds shedding: tier 3 waits 0.35–0.8 s, tier 5 waits about
            // 0.12–0.27 s.
            shed = UnityEngine.Random.Range(0.35f, 0.8f) / (tier - 2);
            using (AttackFx.Begin())
            {
                Fx.Burst(FxKind.Debris, face.position, InsomniacKit.Feather, 1, 0.6f, 0.05f, 0.9f, 0.05f);
                if (tier >= 5) Fx.Burst(FxKind.Puff, face.position, Wail, 1, 0.3f, 0.2f, 0.5f, 0.05f);
            }
        }
    }
}
