using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Four wizards, four tiers. Each vendor is a hooded figure behind a
    /// workbench with a torch, built from voxel models, with the hat, crystal
    /// and fire colours carrying the tier.
    /// </summary>
    public static class VendorWizard
    {
        const float Voxel = 0.1f;
        const int NeckY = 8;
        const float TorchVoxel = 0.08f;
        const int TorchCup = 16;

        /// <summary>
        /// Baked models are shared across vendors by key. The key includes the tier, so each part
        /// is baked once per tier per session.
        /// </summary>
        static readonly Dictionary<string, PropModel> cache = new Dictionary<string, PropModel>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => cache.Clear();

        // Light colour per tier.
        static readonly Color[] Lights =
        {
            new Color(0.92f, 0.93f, 1f), new Color(0.30f, 0.55f, 1f),
            new Color(0.72f, 0.35f, 1f), new Color(1f, 0.84f, 0.2f)
        };

        static readonly Color[] Hats =
        {
            PropKit.Hex(0xD8D4C8), PropKit.Hex(0x2850D8), PropKit.Hex(0x6A28C2), PropKit.Hex(0xE3B41E)
        };

        /// <summary>Fire colours per tier: body, core, tip.</summary>
        static readonly Color[][] Fires =
        {
            new[] { PropKit.Glow(PropKit.Hex(0xE4E6F0)), PropKit.Glow(PropKit.Hex(0xFFFFFF)), PropKit.Glow(PropKit.Hex(0xA8B3C8)) },
            new[] { PropKit.Glow(PropKit.Hex(0x4AA3FF)), PropKit.Glow(PropKit.Hex(0xD2ECFF)), PropKit.Glow(PropKit.Hex(0x1F45FF)) },
            new[] { PropKit.Glow(PropKit.Hex(0xB04DFF)), PropKit.Glow(PropKit.Hex(0xEDD2FF)), PropKit.Glow(PropKit.Hex(0x6A1AFF)) },
            new[] { PropKit.Glow(PropKit.Hex(0xFFD83A)), PropKit.Glow(PropKit.Hex(0xFFF7C8)), PropKit.Glow(PropKit.Hex(0xFFAA00)) }
        };

        static readonly Color Robe = PropKit.Hex(0x1B1720);
        static readonly Color RobeDark = PropKit.Hex(0x100D13);
        static readonly Color Void = PropKit.Hex(0x050404);
        static readonly Color Skin = PropKit.Hex(0x6E6A5C);
        static readonly Color Beard = PropKit.Hex(0x77746C);
        static readonly Color BeardDark = PropKit.Hex(0x4E4C47);
        static readonly Color WoodC = PropKit.Hex(0x4D3826);
        static readonly Color WoodDark = PropKit.Hex(0x2C2017);
        static readonly Color WoodLight = PropKit.Hex(0x6B5138);
        static readonly Color IronC = PropKit.Hex(0x2A2A2F);
        static readonly Color BoneC = PropKit.Hex(0xCFC4A3);
        static readonly Color BoneDark = PropKit.Hex(0x9C9073);
        static readonly Color Socket = PropKit.Hex(0x18120E);
        static readonly Color Wax = PropKit.Hex(0xD8CDB0);
        static readonly Color Paper = PropKit.Hex(0xB8AE94);
        static readonly Color GoldC = PropKit.Hex(0xA67C2A);
        static readonly Color Drape = PropKit.Hex(0x2A1216);
        static readonly Color Flame = PropKit.Glow(PropKit.Hex(0xFFB347));

        static readonly Vector3 Neck = new Vector3(0f, 1.8f, 0.35f);
        static readonly Vector3 BenchAt = new Vector3(0f, 0f, 1.15f);
        static readonly Vector3 TorchAt = new Vector3(1.45f, 0f, 1.05f);

        /// <summary>
        /// Out-of-range tiers are clamped to the ends of the table, so any value above Legendary
        /// uses the gold entry.
        /// </summary>
        public static Color TierColor(Rarity tier) =>
            Lights[Mathf.Clamp((int)tier, 0, Lights.Length - 1)];

        /// <summary>
        /// `root` is the vendor pivot at world level. The head is a child the
        /// gaze script turns.
        /// </summary>
        public static void Build(Transform root, Rarity tier)
        {
            // The tier is clamped the same way as in TierColor, so tier indexes into Lights, Hats
            // and Fires never go out of range.
            int t = Mathf.Clamp((int)tier, 0, Lights.Length - 1);

            Place(root, Body(t), Vector3.zero, "Wizard");

            var head = new GameObject("Head").transform;
            head.SetParent(root, false);
            head.localPosition = Neck;
            // The model is offset down by 0.85 so that its neck lines up with the Head pivot, and
            // the gaze turns it around the neck.
            Place(head, Head(t), new Vector3(0, -0.85f, 0), "Hat and face");
            root.gameObject.AddComponent<VendorGaze>().Head = head;

            Place(root, Bench(t), BenchAt, "Workbench");

            // Torch's own light hangs where the cup burns.
            var torch = Place(root, Torch(t), TorchAt, "Torch");
            // At the torch voxel size of 0.08, a height of 1.68 is voxel 21, just above the cup
            // brim at 17 to 18 where the fire tufts start.
            var flame = new Vector3(0, 1.68f, 0);
            VoxelProps.AddLight(torch, flame, Lights[t], 9f, 2.4f, 0.35f);
            var embers = Particles.Embers(torch, flame, 0.35f).main;
            embers.startColor = new ParticleSystem.MinMaxGradient(Lights[t],
                Color.Lerp(Lights[t], Color.white, 0.6f));

            // One tall cylinder above the vendor so it can be spotted from afar.
            var beacon = Prims.Make(PrimitiveType.Cylinder, Lights[t], root, "Vendor beacon", false, true);
            // Centre at 8.5 with a Y scale of 5. Assuming the standard 2-unit cylinder, the beacon
            // spans from 3.5 to 13.5 above the vendor.
            beacon.transform.localPosition = new Vector3(0, 8.5f, 0);
            beacon.transform.localScale = new Vector3(0.14f, 5f, 0.14f);
        }

        /// <summary>Bought out: a tier-coloured vanish.</summary>
        public static void Vanish(GameObject root, Rarity tier) =>
            root.AddComponent<VendorVanish>().Tint = TierColor(tier);

        /// <summary>One child object rendering the model at the given local position.</summary>
        static Transform Place(Transform parent, PropModel model, Vector3 localPos, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = model.Materials;
            return go.transform;
        }

        static PropModel Get(string key, float voxel, Func<PropGrid, System.Random, BoundsInt?> design)
        {
            if (cache.TryGetValue(key, out var model)) return model;
            var grid = new PropGrid();
            // The seed comes from the key, so the design is repeatable within a runtime.
            // string.GetHashCode is not guaranteed to be stable across runtimes.
            var negative = design(grid, new System.Random(key.GetHashCode()));
            model = PropModel.Bake(key, grid, voxel, negative);
            cache[key] = model;
            return model;
        }

        /// <summary>
        /// Robed body with a ragged hem, shoulders, and two arms reaching
        /// forward to hands over the bench. A tier-coloured sigil sits on the
        /// chest.
        /// </summary>
        static PropModel Body(int t) => Get("VendorBody" + t, Voxel, (g, r) =>
        {
            const int top = TorchCup;
            // The robe is built up in layers from 0 to 16. Its centre moves forward and its radius
            // narrows from 5.5 to 3.2 toward the top.
            for (int y = 0; y <= top; y++)
            {
                float f = y / (float)top;
                PropKit.Cyl(g, 0, Mathf.Lerp(-0.5f, 1.5f, f * f), Mathf.Lerp(5.5f, 3.2f, f), y, y,
                    PropKit.Jitter(Robe, r), -1f);
            }
            for (int x = -6; x <= 6; x++)
                for (int z = -6; z <= 6; z++)
                {
                    // TorchCup (16) is used here as a squared radius of 4, so only voxels outside
                    // that circle are roughed up for the ragged hem.
                    if (x * x + z * z <= TorchCup) continue;
                    if (r.NextDouble() < 0.35) g.Erase(x, 0, z);
                    if (r.NextDouble() < 0.15) g.Erase(x, 1, z);
                }

            // Torso mass.
            PropKit.Blob(g, 0, 16.5f, 1.5f, 4.2f, 2.2f, 2.8f, Robe, r, 1);
            PropKit.Blob(g, -0.6f, 17.4f, -0.6f, 3f, 2f, 2.5f, Robe, r, 1);

            // Arms reaching forward toward the bench, each ending in a hand.
            const float shoulderY = 16.5f;
            const float cuffY = 11f;
            foreach (int side in new[] { -1, 1 })
            {
                PropKit.LineVar(g, new Vector3(side * 4f, shoulderY, 1.5f),
                    new Vector3(side * 3.5f, cuffY, 5.5f), 1.6f, Robe, r);
                PropKit.Blob(g, side * 3.5f, cuffY - 0.5f, 6f, 1.8f, 1.6f, 1.4f, RobeDark, r, 1);
                for (int i = 0; i < 3; i++)
                    g.Set(side * 3 + r.Next(-1, 2), 8 - i, 5 + r.Next(0, 2), RobeDark);

                // Hand with fanned fingers and a thumb to the outside.
                int hx = side * 3;
                g.Box(hx - 1, 9, 7, hx + 1, 10, 8, Skin);
                for (int i = -1; i <= 1; i++)
                    PropKit.Line(g, new Vector3(hx + i, 9, 9), new Vector3(hx + i * 1.6f, 9, 12),
                        0, PropKit.Jitter(Skin, r));
                g.Set(hx + side * 2, 9, 9, Skin);
            }

            // Dark speckle over the robe.
            PropKit.Speckle(g, -6, 0, -6, 6, 19, 8, RobeDark, 0.2f, r);

            // Sigil at chest height ties the robe to the tier colour.
            g.Set(0, 13, 5, PropKit.Glow(Fires[t][0]));
            g.Set(0, 14, 5, PropKit.Glow(Fires[t][1]));
            return default;
        });

        /// <summary>
        /// Hood with a shadowed face, glowing eyes and a beard, under a tall
        /// pointed hat with a brim.
        /// </summary>
        static PropModel Head(int t) => Get("VendorHead" + t, Voxel, (g, r) =>
        {
            var hat = Hats[t];
            // The white tier gets a darker brim, -7 instead of -4, so it stays visible against the
            // pale hat.
            var brim = PropKit.Shade(hat, t == 0 ? -7 : -4);

            // Void face squeezed into the hood's front opening.
            PropKit.Blob(g, 0, 11, 0.8f, 3.2f, 3.2f, 3f, Robe, r, 1);
            PropKit.Blob(g, 0, 11, 1.2f, 2.2f, 2.4f, 2.2f, Void, r, 0);
            var eye = Fires[t][1];
            g.Set(-1, 11, 3, eye);
            g.Set(1, 11, 3, eye);
            g.Set(1, 12, 3, Fires[t][0]);
            // Nose.
            g.Set(0, 10, 4, Skin);
            g.Set(0, 10, 5, Skin);
            g.Set(0, 9, 5, PropKit.Shade(Skin, -2));

            // Beard wedge below the nose line, ragged at the tip.
            for (int gy = 9; gy >= 0; gy--)
            {
                float f = (9 - gy) / 9f;
                // The beard tapers from a half-width of 2 at the top (rounded from 2.4) to 0 at
                // the tip, while its z moves outward by up to 1.
                int half = Mathf.RoundToInt(Mathf.Lerp(2.4f, 0.4f, f));
                for (int x = -half; x <= half; x++)
                    if (gy > 1 || x == 0 || r.NextDouble() < 0.6)
                        g.Set(x, gy, 3 + Mathf.RoundToInt(f * 1.2f), r.NextDouble() < 0.3 ? BeardDark : PropKit.Jitter(Beard, r, 1));
            }
            foreach (int side in new[] { -1, 1 })
                PropKit.LineVar(g, new Vector3(side * 3, 12, 0.5f), new Vector3(side * 3.4f, 4, 1), 0.5f, Beard, r);

            // Hat base at gy 13-14.
            for (int x = -7; x <= 7; x++)
                for (int z = -6; z <= 8; z++)
                {
                    float rr = x * x + (z - 1) * (z - 1);
                    // The hat base is an ellipse of radius 6.5 (6.5² = 42.25). The outer band
                    // beyond radius 5 sits one voxel lower.
                    if (rr > 42.25f) continue;
                    g.Set(x, rr > 25 ? 13 : 14, z, PropKit.Jitter(PropKit.Shade(hat, -1), r));
                }

            // Cone.
            float hx2 = 0f, hz = 1f;
            for (int y = 15; y <= 24; y++)
            {
                float f = (y - 15) / 9f;
                // The cone leans back and tilts along the curve until it ends at the top. The loop
                // leaves hx2 and hz at the top, and the tip line after it is anchored there.
                hx2 = 1.2f * f * f * f;            // lean backward
                hz = 1 - 4 * Mathf.Pow(f, 2.2f);
                PropKit.Cyl(g, hx2, hz, Mathf.Lerp(4.2f, 0.7f, Mathf.Pow(f, 0.8f)),
                    y, y, PropKit.Jitter(hat, r), -1f);
            }
            PropKit.Line(g, new Vector3(hx2, 24, hz), new Vector3(hx2 + 1, 22, hz - 3.5f), 0.6f, hat);
            PropKit.Speckle(g, -5, 15, -6, 5, 25, 6, PropKit.Shade(hat, -3), 0.12f, r);

            // Brim.
            PropKit.Cyl(g, 0, 1, 4.4f, 15, TorchCup, brim, -1f);

            // Glowing bits at the front of the brim.
            g.Set(0, 15, 6, Fires[t][0]);
            g.Set(0, TorchCup, 6, Fires[t][1]);
            return default;
        });

        /// <summary>
        /// Workbench: tabletop on four legs with a drape, two tier-coloured
        /// candles, a crystal, a skull with a candle, paper and coins.
        /// </summary>
        static PropModel Bench(int t) => Get("VendorBench" + t, Voxel, (g, r) =>
        {
            PropKit.BoxVar(g, -10, 7, -4, 10, 8, 4, WoodC, r, 1);
            PropKit.Speckle(g, -10, 8, -4, 10, 8, 4, PropKit.Hex(0x2A1A12), 0.18f, r);
            foreach (int x in new[] { -9, 9 })
                foreach (int z in new[] { -3, 3 })
                    g.Box(x, 0, z, x, 6, z, WoodDark);
            g.Box(-9, 2, -3, 9, 2, -3, WoodDark);

            // Drape hangs off the top edge, not the face.
            for (int x = -8; x <= 8; x++)
                for (int y = r.Next(2, 6), z = 7; z >= y; z--)
                    g.Set(x, z, 5, PropKit.Jitter(Drape, r));

            // Two tier-coloured candles.
            var fire = Fires[t];
            // The left candle is wider (1.4) and shorter (9 to 11), and the middle candle is
            // taller, so the two do not look identical.
            PropKit.Cyl(g, -3, 0, 1.4f, 9, 11, fire[0], -1f);
            g.Box(-3, 12, 0, -3, 13, 0, fire[2]);
            g.Set(-3, 14, 0, WoodLight);
            PropKit.Cyl(g, 0, 0, 1f, 9, 13, fire[0], -1f);
            g.Set(0, 11, 1, fire[1]);
            g.Box(0, 14, 0, 0, 15, 0, fire[2]);
            g.Set(0, 16, 0, WoodLight);

            // Tier-coloured crystal.
            PropKit.Blob(g, 3, 10.5f, 0, 1.6f, 1.6f, 1.6f, fire[0], r, 0);
            g.Box(3, 12, 0, 3, 13, 0, fire[2]);
            g.Set(3, 14, 0, WoodLight);

            // Skull with a candle on top.
            PropKit.Blob(g, -7, 10, 0, 1.6f, 1.4f, 1.8f, BoneC, r, 1);
            g.Set(-8, 10, 2, Socket);
            g.Set(-6, 10, 2, Socket);
            g.Box(-8, 9, 1, -6, 9, 2, BoneDark);
            g.Box(-7, 12, 0, -7, 13, 0, Wax);
            g.Set(-7, 14, 0, Flame);

            // Paper and scattered coins.
            g.Box(5, 9, -1, 8, 9, 2, Paper);
            g.Box(6, 9, -1, 6, 9, 2, PropKit.Hex(0x3A1E14));
            for (int i = 0; i < 5; i++)
                g.Set(r.Next(-9, 10), 9, r.Next(1, 4), GoldC);

            // Rag bundle under the bench.
            PropKit.Blob(g, 5, 2, -1, 2.5f, 2.2f, 2f, PropKit.Hex(0x4A3B28), r, 1);

            // Bones at the foot of the bench.
            g.Box(-6, 0, 0, -3, 0, 0, BoneC);
            g.Set(-6, 0, 1, BoneDark);
            return default;
        });

        /// <summary>
        /// Torch: a base stone, a pole, an iron cup and tufts of tier-coloured
        /// fire.
        /// </summary>
        static PropModel Torch(int t) => Get("VendorTorch" + t, TorchVoxel, (g, r) =>
        {
            PropKit.Blob(g, 0, .5f, 0f, 2.2f, 1f, 2.2f, PropKit.Hex(0x3A3836), r, 1);
            PropKit.Line(g, new Vector3(0, 0, 0), new Vector3(0, 15, 0), 0.6f, WoodDark);

            // The cup sits at voxel 16, just above the pole, which ends at 15.
            PropKit.Cyl(g, 0, 0, 1.6f, 16, 16, IronC, -1f);
            PropKit.Cyl(g, 0, 0, 2.2f, 17, 18, IronC, 1.2f);   // cup brim overhang

            var fire = Fires[t];
            for (int tuft = 0; tuft < 12; tuft++)
            {
                int ox = r.Next(-1, 2), oz = r.Next(-1, 2);
                // Each tuft is 3 to 8 voxels tall. The lowest two voxels use the core colour, the
                // top two the tip colour, and the rest the body colour.
                int tall = r.Next(3, 9);
                for (int y = 0; y < tall; y++)
                    g.Set(ox, 17 + y, oz, y > tall - 3 ? fire[2] : y < 2 ? fire[1] : fire[0]);
            }
            return default;
        });
    }
}
