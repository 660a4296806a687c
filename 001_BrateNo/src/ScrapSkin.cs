/*
 * Swaps the children of a skin transform for a tiered piece of junk and gives each new tier a
 * short grow-in. Animate is driven with Time.deltaTime, so it is meant to be called every frame.
 * Its per-skin state lives in a State component it adds to the skin on the first call. When the
 * tier changes, it destroys the previous tier model and shows or hides the skin's original
 * children. It then builds the new kind through Build, which lays out primitives and uses Bar for
 * stretched struts. The pop scale is advanced on every call until it settles at one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class ScrapSkin
    {
        /// <summary>The junk per tier goes from litter to electronics to car parts.</summary>
        private static readonly Kind[][] Sets =
        {
            null, null,
            new[] {Kind.Tyre, Kind.Cone, Kind.Toaster, Kind.Hubcap, Kind.Microwave},
            new[] {Kind.Microwave, Kind.Telly, Kind.Washer, Kind.Cone, Kind.Toaster},
            new[] {Kind.CarDoor, Kind.Wheel, Kind.Engine, Kind.Telly, Kind.Washer},
            new[] {Kind.Fridge, Kind.CarDoor, Kind.Engine, Kind.Washer, Kind.Telly},
        };

        /// <summary>
        /// Per-skin memory that Animate keeps between frames: the current tier model, the tier it
        /// stands for, the skin's original children and the grow-in progress.
        /// </summary>
        private sealed class State : MonoBehaviour
        {
            public Transform Model;
            /// <summary>
            /// -1 means nothing has been built yet, so the first call always counts as a tier
            /// change but does not trigger a pop.
            /// </summary>
            public int Tier = -1;
            /// <summary>
            /// Filled once, on the first call, with the children the skin had before any tier model
            /// was parented to it; these are the plain scrap that level 0 shows.
            /// </summary>
            public readonly List<GameObject> Built = new List<GameObject>();
            /// <summary>
            /// Grow-in progress from 0 to 1; 1 means finished and the scale is left alone.
            /// </summary>
            public float Pop = 1f;
        }

        /// <summary>Each earned tier swaps the scrap for a heavier, weirder junk
        /// special. Tier one is the scrap itself; a fresh tier gets a quick
        /// pop-in grow.</summary>
        public static void Animate(Transform skin, int index, int tier)
        {
            // The State is created lazily, and the children are captured in the same step, before
            // any Tier Junk pivot exists, so the tier model is never mistaken for original scrap.
            var st = skin.GetComponent<State>();
            if (st == null)
            {
                st = skin.gameObject.AddComponent<State>();
                foreach (Transform t in skin) st.Built.Add(t.gameObject);
            }

            // Tiers of 1 and below, negatives included, map to 0, the original scrap. Higher tiers
            // are clamped to the last set, so tier 3 uses Sets[3] and tier 9 uses Sets[5]. Sets[0]
            // and Sets[1] are never indexed.
            int level = tier <= 1 ? 0 : Mathf.Min(tier, Sets.Length - 1);
            if (st.Tier != level)
            {
                // Only a change away from an already shown tier pops, so a skin's first appearance
                // starts at full size; a drop back to level 0 pops too.
                if (st.Tier >= 0) st.Pop = 0f;
                st.Tier = level;
                // Destroy is deferred to the end of the frame, so Model is cleared right away
                // rather than left pointing at a dying object.
                if (st.Model != null) Object.Destroy(st.Model.gameObject);
                st.Model = null;
                // The original scrap is visible only at level 0. Entries destroyed elsewhere
                // compare equal to null and are skipped.
                foreach (GameObject b in st.Built)
                    if (b != null) b.SetActive(level == 0);
                if (level > 0)
                {
                    st.Model = ModelKit.Pivot(skin, "Tier Junk", Vector3.zero, Vector3.zero);
                    // The index picks the kind within the tier's five-entry set, and Mathf.Abs
                    // keeps negative indices in range. For example, index 7 at level 3 gives 7 % 5
                    // = 2, which is Washer. Build runs before the glint below is added, so
                    // StripGlint inside it cannot remove this new glint.
                    Build(st.Model, Sets[level][Mathf.Abs(index) % Sets[level].Length], index);
                    /* a hex glint that grows with the tier */
                    ModelKit.Part(st.Model, PrimitiveType.Sphere, TrashWizardKit.MagicGreen,
                        new Vector3(0.22f, 0.3f, 0.2f), Vector3.one * (0.12f + 0.03f * level), glow: true, name: "Hex Glint");
                }
            }
            // Pop rises by 4 per second, so the grow-in lasts a quarter of a second. The scale
            // starts at 0.4 and overshoots along the sine bump: at Pop 0.5 it is 0.7 + 0.25 =
            // 0.95, and at 0.75 it is about 0.85 + 0.18 = 1.03.
            if (st.Pop < 1f)
            {
                st.Pop = Mathf.MoveTowards(st.Pop, 1f, Time.deltaTime * 4f);
                float s = Mathf.Lerp(0.4f, 1f, st.Pop) + 0.25f * Mathf.Sin(st.Pop * Mathf.PI);
                // With no tier model, as after falling back to level 0, the whole skin transform
                // is scaled instead.
                Transform t = st.Model != null ? st.Model : skin;
                t.localScale = Vector3.one * s;
                // Sin(PI) in floats is not exactly zero, so the final frame snaps the scale to
                // exactly one.
                if (st.Pop >= 1f) t.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// The kinds are only referenced by name in Sets and Build, so their order here carries no
        /// meaning.
        /// </summary>
        private enum Kind { Tyre, Hubcap, Toaster, Cone, Microwave, Telly, Washer, CarDoor, Wheel, Engine, Fridge }

        private static readonly Color White = new Color(0.9f, 0.9f, 0.87f);
        private static readonly Color Chrome = new Color(0.8f, 0.82f, 0.86f);
        private static readonly Color Rubber = new Color(0.08f, 0.08f, 0.09f);
        private static readonly Color Glass = new Color(0.12f, 0.18f, 0.16f);
        private static readonly Color ConeOrange = new Color(1f, 0.45f, 0.1f);
        private static readonly Color Iron = new Color(0.27f, 0.27f, 0.3f);
        private static readonly Color Wood = new Color(0.42f, 0.27f, 0.14f);
        private static readonly Color Paint = new Color(0.7f, 0.14f, 0.11f);
        private static readonly Color RustSpot = new Color(0.5f, 0.28f, 0.14f);

        /// <summary>
        /// Adds the parts of one junk kind as children of t. Positions and sizes are local to t,
        /// and the model is centred around t's origin.
        /// </summary>
        private static void Build(Transform t, Kind kind, int variant)
        {
            switch (kind)
            {
                /* Low tiers: the scrap blade's own models, without their glint. */
                case Kind.Tyre:
                    // The three low kinds reuse the scrap blade's models from OrbitWeapon. The
                    // glint those models bring is removed, so the only glint left is the one
                    // Animate adds for the tier.
                    OrbitWeapon.BuildSkinModel(t, BladeSkin.Scrap, 1, 3);
                    StripGlint(t);
                    break;
                case Kind.Hubcap:
                    OrbitWeapon.BuildSkinModel(t, BladeSkin.Scrap, 3, 3);
                    StripGlint(t);
                    break;
                case Kind.Toaster:
                    OrbitWeapon.BuildSkinModel(t, BladeSkin.Scrap, 4, 3);
                    StripGlint(t);
                    break;
                /* the rest is built from clean parts */
                case Kind.Cone:
                {
                    // The cone is built upright under a pivot turned -90 degrees about z, which
                    // lays it on its side.
                    Transform c = ModelKit.Pivot(t, "Cone", Vector3.zero, new Vector3(0, 0, -90));
                    ModelKit.MeshPart(c, Shapes.Cone, ConeOrange, new Vector3(0, -0.4f, 0), new Vector3(0.5f, 0.9f, 0.5f), name: "Cone");
                    ModelKit.Part(c, PrimitiveType.Cylinder, White, new Vector3(0, 0.05f, 0), new Vector3(0.29f, 0.05f, 0.29f), glow: true, name: "Reflective Band");
                    ModelKit.Part(c, PrimitiveType.Cube, ModelKit.Dim(ConeOrange, 0.7f), new Vector3(0, -0.42f, 0), new Vector3(0.66f, 0.05f, 0.66f), name: "Base");
                    break;
                }
                case Kind.Microwave:
                    ModelKit.Part(t, PrimitiveType.Cube, White, Vector3.zero, new Vector3(0.8f, 0.48f, 0.56f), name: "Body");
                    ModelKit.Part(t, PrimitiveType.Cube, Glass, new Vector3(-0.1f, 0f, 0.28f), new Vector3(0.5f, 0.34f, 0.02f), name: "Door");
                    ModelKit.Part(t, PrimitiveType.Cube, new Color(0.4f, 0.8f, 0.3f),
                        new Vector3(-0.1f, -0.02f, 0.285f), new Vector3(0.38f, 0.22f, 0.01f), glow: true, name: "Inside Light");
                    ModelKit.Part(t, PrimitiveType.Cube, Iron, new Vector3(0.28f, 0f, 0.285f), new Vector3(0.16f, 0.36f, 0.02f), name: "Keypad");
                    // Three buttons are stacked 0.09 apart at y 0.1, 0.01 and -0.08; only the
                    // first is red and glowing.
                    for (int b = 0; b < 3; b++)
                        ModelKit.Part(t, PrimitiveType.Cube, b == 0 ? new Color(1f, 0.3f, 0.2f) : White,
                            new Vector3(0.28f, 0.1f - 0.09f * b, 0.3f), new Vector3(0.1f, 0.05f, 0.01f), glow: b == 0, name: "Button");
                    break;
                case Kind.Telly:
                    ModelKit.Part(t, PrimitiveType.Cube, Wood, Vector3.zero, new Vector3(0.72f, 0.6f, 0.6f), name: "Cabinet");
                    ModelKit.Part(t, PrimitiveType.Cube, Rubber, new Vector3(-0.06f, 0.02f, 0.3f), new Vector3(0.54f, 0.46f, 0.02f), name: "Bezel");
                    ModelKit.Part(t, PrimitiveType.Cube, new Color(0.5f, 0.95f, 0.45f),
                        new Vector3(-0.06f, 0.02f, 0.31f), new Vector3(0.46f, 0.38f, 0.01f), glow: true, name: "Static");
                    // Two knobs sit at y 0.12 and -0.04. The 90-degree x rotation turns each flat
                    // cylinder face toward +z, the screen side.
                    for (int b = 0; b < 2; b++)
                        ModelKit.Part(t, PrimitiveType.Cylinder, Chrome, new Vector3(0.28f, 0.12f - 0.16f * b, 0.31f),
                            new Vector3(0.07f, 0.01f, 0.07f), new Vector3(90f, 0f, 0f), name: "Knob");
                    // Both aerials start from the same point on top of the cabinet and splay out
                    // to the left and to the right.
                    Bar(t, new Vector3(0, 0.3f, 0), new Vector3(-0.28f, 0.72f, -0.05f), 0.025f, Rubber, "Aerial");
                    Bar(t, new Vector3(0, 0.3f, 0), new Vector3(0.22f, 0.66f, 0.1f), 0.025f, Rubber, "Aerial");
                    break;
                case Kind.Washer:
                    ModelKit.Part(t, PrimitiveType.Cube, White, Vector3.zero, new Vector3(0.7f, 0.76f, 0.64f), name: "Body");
                    ModelKit.Part(t, PrimitiveType.Cube, ModelKit.Dim(White, 0.8f),
                        new Vector3(0, 0.3f, 0.32f), new Vector3(0.7f, 0.14f, 0.02f), name: "Panel");
                    ModelKit.Part(t, PrimitiveType.Cylinder, Chrome, new Vector3(0.2f, 0.3f, 0.335f),
                        new Vector3(0.09f, 0.01f, 0.09f), new Vector3(90f, 0f, 0f), name: "Dial");
                    ModelKit.MeshPart(t, ModelKit.Torus, Chrome, new Vector3(0, -0.06f, 0.33f), new Vector3(0.44f, 0.7f, 0.44f), new Vector3(90f, 0f, 0f), name: "Porthole");
                    ModelKit.Part(t, PrimitiveType.Cylinder, new Color(0.45f, 0.85f, 0.4f),
                        new Vector3(0f, -0.06f, 0.325f), new Vector3(0.36f, 0.01f, 0.36f), new Vector3(90f, 0f, 0f), glow: true, name: "Suds");
                    break;

                /* Top tiers: the kind of junk that needs a pick-up truck. */
                case Kind.CarDoor:
                    ModelKit.Part(t, PrimitiveType.Cube, Paint, new Vector3(0, -0.12f, 0), new Vector3(1.05f, 0.44f, 0.08f), name: "Door");
                    ModelKit.Part(t, PrimitiveType.Cube, Paint, new Vector3(0.38f, 0.24f, 0), new Vector3(0.06f, 0.3f, 0.07f), name: "Pillar");
                    ModelKit.Part(t, PrimitiveType.Cube, Paint, new Vector3(-0.05f, 0.38f, 0), new Vector3(0.86f, 0.05f, 0.07f), name: "Frame");
                    ModelKit.Part(t, PrimitiveType.Cube, new Color(0.3f, 0.5f, 0.55f),
                        new Vector3(-0.05f, 0.2f, 0), new Vector3(0.8f, 0.3f, 0.03f), name: "Window");
                    ModelKit.Part(t, PrimitiveType.Cube, Chrome, new Vector3(0.3f, -0.02f, 0.05f), new Vector3(0.16f, 0.04f, 0.04f), name: "Handle");
                    ModelKit.Part(t, PrimitiveType.Cube, Rubber, new Vector3(0.44f, 0.12f, 0.08f), new Vector3(0.12f, 0.09f, 0.1f), name: "Mirror");
                    ModelKit.Part(t, PrimitiveType.Cube, RustSpot,
                        new Vector3(-0.3f, -0.25f, 0.045f), new Vector3(0.22f, 0.12f, 0.01f), name: "Rust");
                    ModelKit.Part(t, PrimitiveType.Cube, ModelKit.Dim(Paint, 0.6f),
                        new Vector3(0.05f, -0.15f, 0.045f), new Vector3(0.18f, 0.1f, 0.01f), name: "Dent");
                    break;
                case Kind.Wheel:
                {
                    // The steering wheel is tilted 70 degrees about x so its face leans toward the
                    // viewer; its parts are placed flat in the pivot's xz plane.
                    Transform a = ModelKit.Pivot(t, "Steering Wheel", Vector3.zero, new Vector3(70f, 0f, 0f));
                    ModelKit.MeshPart(a, ModelKit.Torus, Rubber, Vector3.zero, new Vector3(0.9f, 1.4f, 0.9f), name: "Rim");
                    ModelKit.Part(a, PrimitiveType.Cylinder, Iron, Vector3.zero, new Vector3(0.26f, 0.06f, 0.26f), name: "Hub");
                    ModelKit.Part(a, PrimitiveType.Cylinder, TrashWizardKit.MagicGreen,
                        new Vector3(0f, 0.04f, 0f), new Vector3(0.14f, 0.03f, 0.14f), glow: true, name: "Horn");
                    // Three spokes of length 0.4 run at 90, 210 and 330 degrees. The first ends at
                    // (0, 0, 0.4), and the second ends at about (-0.35, 0, -0.2).
                    for (int i = 0; i < 3; i++)
                    {
                        float ang = (90f + 120f * i) * Mathf.Deg2Rad;
                        Bar(a, Vector3.zero, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.4f, 0.06f, Iron, "Spoke");
                    }

                    break;
                }
                case Kind.Engine:
                    ModelKit.Part(t, PrimitiveType.Cube, Iron, Vector3.zero, new Vector3(0.76f, 0.46f, 0.5f), name: "Block");
                    ModelKit.Part(t, PrimitiveType.Cube, new Color(0.75f, 0.15f, 0.12f),
                        new Vector3(0, 0.28f, 0), new Vector3(0.62f, 0.1f, 0.3f), name: "Valve Cover");
                    // Four spark plugs are spaced 0.16 apart along x, from -0.24 to 0.24.
                    for (int b = 0; b < 4; b++)
                        ModelKit.Part(t, PrimitiveType.Cylinder, Chrome, new Vector3(-0.24f + 0.16f * b, 0.36f, 0.08f),
                            new Vector3(0.07f, 0.05f, 0.07f), name: "Plug");
                    ModelKit.Part(t, PrimitiveType.Cylinder, Rubber, new Vector3(0.4f, -0.05f, 0), new Vector3(0.3f, 0.04f, 0.3f),
                        new Vector3(0, 0, 90), name: "Pulley");
                    Bar(t, new Vector3(-0.3f, 0.1f, 0.26f), new Vector3(0.3f, 0.1f, 0.26f), 0.06f, RustSpot, "Manifold");
                    /* the magic, leaking out of the block */
                    ModelKit.Part(t, PrimitiveType.Cube, TrashWizardKit.MagicGreen,
                        new Vector3(-0.1f, -0.1f, 0.255f), new Vector3(0.3f, 0.03f, 0.01f), glow: true, name: "Crack");
                    break;
                case Kind.Fridge:
                    ModelKit.Part(t, PrimitiveType.Cube, White, Vector3.zero, new Vector3(0.56f, 1.05f, 0.5f), name: "Body");
                    ModelKit.Part(t, PrimitiveType.Cube, TrashWizardKit.MagicGreen,
                        new Vector3(0f, 0.2f, 0.25f), new Vector3(0.57f, 0.02f, 0.01f), glow: true, name: "Door Gap");
                    ModelKit.Part(t, PrimitiveType.Cube, TrashWizardKit.MagicGreen,
                        new Vector3(-0.285f, 0f, 0.2f), new Vector3(0.01f, 1f, 0.05f), glow: true, name: "Door Seal");
                    ModelKit.Part(t, PrimitiveType.Cube, Chrome,
                        new Vector3(0.21f, 0.36f, 0.27f), new Vector3(0.04f, 0.2f, 0.04f), name: "Handle");
                    ModelKit.Part(t, PrimitiveType.Cube, Chrome,
                        new Vector3(0.21f, -0.05f, 0.27f), new Vector3(0.04f, 0.32f, 0.04f), name: "Handle");
                    Color[] magnets = {new Color(1f, 0.3f, 0.25f), new Color(0.3f, 0.5f, 1f), new Color(1f, 0.85f, 0.2f)};
                    // The magnets step 0.1 along x, from -0.12 to 0.08, and the b % 2 term makes
                    // the middle one sit 0.13 higher.
                    for (int b = 0; b < magnets.Length; b++)
                        ModelKit.Part(t, PrimitiveType.Cube, magnets[b],
                            new Vector3(-0.12f + 0.1f * b, -0.2f + 0.13f * (b % 2), 0.255f),
                            new Vector3(0.07f, 0.07f, 0.02f), name: "Magnet");
                    break;
            }
        }

        /// <summary>
        /// Transform.Find with a plain name searches only the direct children of t. The destroy is
        /// deferred, so the object lingers until the end of the frame.
        /// </summary>
        private static void StripGlint(Transform t)
        {
            Transform glint = t.Find("Hex Glint");
            if (glint != null) Object.Destroy(glint.gameObject);
        }

        /// <summary>
        /// Draws a square-section cube from a to b: it is centred at their midpoint, its local z
        /// length equals their distance, and it is turned so that z runs along a to b. For the
        /// first Telly aerial, d = (-0.28, 0.42, -0.05), which is about 0.51 long.
        /// </summary>
        private static void Bar(Transform t, Vector3 a, Vector3 b, float thick, Color c, string name)
        {
            Vector3 d = b - a;
            Transform bar = ModelKit.Part(t, PrimitiveType.Cube, c, (a + b) * 0.5f,
                new Vector3(thick, thick, d.magnitude), name: name);
            // A near-zero span keeps the default rotation, since LookRotation needs a direction.
            // For a near-vertical bar the up hint switches to forward, because an up vector
            // parallel to the look direction gives no usable roll.
            if (d.sqrMagnitude > 1e-6f)
                bar.localRotation = Quaternion.LookRotation(d, Mathf.Abs(d.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
        }
    }
}
