using UnityEngine;

namespace BrateNo
{
    // The beetle model, the twin of WaspSkin: a shell, two glowing mandibles on pivots and six
    // legs, heading +x like the wasp. Animate works the jaws, snaps them shut on the flash,
    // scuttles the legs and repaints the carapace once when the tier changes.
    public static class MandibleSkin
    {
        /// <summary>The carapace tier the Mandible fusion has reached; 0 when it is off. Freshly built beetles start in it.</summary>
        public static int Tier { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Tier = 0; }

        /// <summary>
        /// Index 0 repeats the first tier; tiers run ground beetle, stag, rhino, jewel, golden stag.
        /// </summary>
        static readonly Color[] Shells =
        {
            new Color(0.13f, 0.11f, 0.10f), new Color(0.13f, 0.11f, 0.10f), new Color(0.30f, 0.12f, 0.07f),
            new Color(0.24f, 0.16f, 0.09f), new Color(0.08f, 0.42f, 0.30f), new Color(0.78f, 0.58f, 0.16f),
        };
        static readonly Color[] Jaws =
        {
            new Color(1f, 0.62f, 0.2f), new Color(1f, 0.62f, 0.2f), new Color(1f, 0.45f, 0.15f),
            new Color(1f, 0.3f, 0.12f), new Color(0.45f, 1f, 0.55f), new Color(1f, 0.9f, 0.45f),
        };

        /// <summary>The carapace colour of a tier, clamped to 0..5.</summary>
        public static Color Shell(int tier) => Shells[Mathf.Clamp(tier, 0, Shells.Length - 1)];

        /// <summary>The glowing mandible colour of a tier, clamped to 0..5.</summary>
        public static Color JawColor(int tier) => Jaws[Mathf.Clamp(tier, 0, Jaws.Length - 1)];

        public static void Build(Transform t)
        {
            int tier = Mathf.Max(1, Tier);
            Color shell = Shell(tier), dark = ModelKit.Dim(shell, 0.55f), jaw = JawColor(tier);
            // Child 0: the shell, which the flash swells.
            Transform body = ModelKit.Pivot(t, "Shell");
            ModelKit.Part(body, PrimitiveType.Sphere, shell, new Vector3(-0.06f, 0f, 0f), new Vector3(0.52f, 0.22f, 0.38f), default, false, "Elytra");
            ModelKit.Part(body, PrimitiveType.Cube, dark, new Vector3(-0.08f, 0.1f, 0f), new Vector3(0.46f, 0.03f, 0.02f), default, false, "Seam");
            ModelKit.Part(body, PrimitiveType.Sphere, shell, new Vector3(0.2f, 0.01f, 0f), new Vector3(0.2f, 0.17f, 0.28f), default, false, "Pronotum");
            ModelKit.Part(body, PrimitiveType.Sphere, dark, new Vector3(0.31f, 0f, 0f), new Vector3(0.12f, 0.1f, 0.17f), default, false, "Head");
            // Children 1 and 2: the mandibles, hinged at the head, left on +z.
            for (int side = 1; side >= -1; side -= 2)
            {
                Transform j = ModelKit.Pivot(t, side > 0 ? "Jaw L" : "Jaw R", new Vector3(0.35f, 0f, 0.05f * side));
                ModelKit.Part(j, PrimitiveType.Cube, jaw, new Vector3(0.09f, 0f, 0.015f * side), new Vector3(0.18f, 0.04f, 0.045f),
                    new Vector3(0f, -15f * side, 0f), false, "Mandible", glow: true);
                ModelKit.Part(j, PrimitiveType.Cube, jaw, new Vector3(0.19f, 0f, -0.01f * side), new Vector3(0.09f, 0.035f, 0.035f),
                    new Vector3(0f, 45f * side, 0f), false, "Tip", glow: true);
            }
            // Child 3: six legs splayed out and down from under the shell.
            Transform legs = ModelKit.Pivot(t, "Legs");
            for (int k = -1; k <= 1; k++)
                for (int side = -1; side <= 1; side += 2)
                    ModelKit.Part(legs, PrimitiveType.Cube, dark, new Vector3(0.13f * k, -0.07f, 0.2f * side),
                        new Vector3(0.03f, 0.03f, 0.2f), new Vector3(-30f * side, 20f * k * side, 0f), false, "Leg");
        }

        public static void Animate(Transform skin, float t, int i, float flash, int tier)
        {
            skin.localPosition = Vector3.zero;
            // Skins with fewer than four children have not been built yet.
            if (skin.childCount < 4) return;
            tier = Mathf.Max(1, tier);
            Transform body = skin.GetChild(0);
            body.localScale = Vector3.one * (1f + 0.15f * flash);
            // The jaws work open and shut and clamp shut on the flash: 40 degrees wide open, 0
            // closed.
            float open = Mathf.Clamp(22f + 16f * Mathf.Sin(t * 9f + i), 0f, 40f) * (1f - flash);
            skin.GetChild(1).localRotation = Quaternion.Euler(0f, -open, 0f);
            skin.GetChild(2).localRotation = Quaternion.Euler(0f, open, 0f);
            Transform legs = skin.GetChild(3);
            legs.localRotation = Quaternion.Euler(0f, 8f * Mathf.Sin(t * 22f + i), 0f);

            // Repaint once when the tier changes: the elytra's material tells which tier is shown.
            Material shellMat = Prims.Mat(Shell(tier));
            Renderer elytra = body.GetChild(0).GetComponent<Renderer>();
            if (elytra == null || elytra.sharedMaterial == shellMat) return;
            Material darkMat = Prims.Mat(ModelKit.Dim(Shell(tier), 0.55f)), jawMat = Prims.GlowMat(JawColor(tier));
            for (int c = 0; c < body.childCount; c++)
                body.GetChild(c).GetComponent<Renderer>().sharedMaterial = c == 0 || c == 2 ? shellMat : darkMat;
            for (int s = 1; s <= 2; s++)
                foreach (Renderer r in skin.GetChild(s).GetComponentsInChildren<Renderer>()) r.sharedMaterial = jawMat;
            foreach (Renderer r in legs.GetComponentsInChildren<Renderer>()) r.sharedMaterial = darkMat;
        }
    }
}
