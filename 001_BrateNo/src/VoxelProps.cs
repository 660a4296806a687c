/*
 * Builds the voxel props that dress the map and caches each one by a string key. Each public
 * accessor calls Get with a key, a voxel size and a design lambda. Get runs the lambda only on a
 * cache miss. The lambda paints coloured voxels into a fresh PropGrid using a Random seeded from
 * the key. It returns optional collider bounds, and PropModel.Bake turns the grid into the cached
 * model. Place and AddLight then put a baked model or a point light into the scene. The cache is
 * the only shared mutable state; it is emptied at subsystem registration, so every play session
 * re-bakes on first use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo {

/// <summary>
/// Map-dressing props, built with design functions and baked once per key.
/// Each accessor takes a variant (for variation) and returns a cached model.
/// Sockets (dark eye/mouth holes) use the Socket colour.
/// </summary>
public static class VoxelProps {
    /// <summary>
    /// Cached models hold Unity meshes that do not survive into a new play session when domain
    /// reload is disabled. Clear the cache every session so Get() re-bakes this session's meshes.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { cache.Clear(); }

    /// <summary>
    /// Equals the StatueBody collider top of 25 voxels times its 0.1 voxel size.
    /// </summary>
    public const float StatueNeckY = 2.5f;
    public const float HangedHeight       = 2.7f;
    public const float GibbetCageTop      = 3.1f;
    public const float ChandelierHeight   = 4.1f;
    public const float BannerHeight       = 2.9f;
    public const float ArmorNeckY         = 2.05f;
    public const float GallowsBeamY       = 5.7f;
    /// <summary>
    /// Matches the middle of the gallows beam, which spans z 4 to 5: 4.5 voxels × 0.125 = 0.5625.
    /// </summary>
    public const float GallowsBeamZ       = 0.56f;
    public const float BellHeight         = 2.1f;
    public const float ChargeTorchTop     = 11.65f;
    /// <summary>
    /// TorchRingArc lays four stones at angle steps of 2π/96, so 24 arcs × 4 stones fill the 96
    /// steps of a full circle.
    /// </summary>
    public const int   TorchRingArcs      = 24;
    /// <summary>
    /// Equals the 32-voxel height of the HangingTree limb times that model's 0.2 voxel size.
    /// </summary>
    public const float HangingLimbY       = 6.4f;

    // ---------------------------------------------------------------- materials
    static readonly Dictionary<string, PropModel> cache = new Dictionary<string, PropModel>();

    /// <summary>
    /// Shared palette for every design. The entries wrapped in PropKit.Glow are the flame, eye,
    /// coal and lava colours; all other entries are plain.
    /// </summary>
    static readonly Color StoneC     = PropKit.Hex(0x55524F), StoneDark = PropKit.Hex(0x3A3836), MossC = PropKit.Hex(0x3E4A2E),
                     Lichen    = PropKit.Hex(0x5F6447), MarbleC    = PropKit.Hex(0x9A9690), MarbleDark = PropKit.Hex(0x6E6B66),
                     BoneC     = PropKit.Hex(0xCFC4A3), BoneDark   = PropKit.Hex(0x9C9073), Socket    = PropKit.Hex(0x18120E),
                     BloodC    = PropKit.Hex(0x4A0606),  BloodWet  = PropKit.Hex(0x6E0A0A),  Gore    = PropKit.Hex(0x7A1A16),
                     RagsC     = PropKit.Hex(0x3D3026),  RagsDark  = PropKit.Hex(0x271E18),  RagsRed  = PropKit.Hex(0x4A1E18),
                     WoodC     = PropKit.Hex(0x4D3826),  WoodDark  = PropKit.Hex(0x2C2017),  WoodLight= PropKit.Hex(0x6B5138),
                     IronC     = PropKit.Hex(0x2A2A2F),  IronDark  = PropKit.Hex(0x18181C),  Rust    = PropKit.Hex(0x4F2D1C),
                     GoldC     = PropKit.Hex(0xA67C2A),  GoldDark  = PropKit.Hex(0x6B4D17),  ClothRed= PropKit.Hex(0x5C0B0D),
                     ClothPurple=PropKit.Hex(0x2E1433),
                     Dirt      = PropKit.Hex(0x2B2117), DirtDark  = PropKit.Hex(0x1C150F), Bark   = PropKit.Hex(0x251E19),
                     BarkGrey  = PropKit.Hex(0x302C29), Wax      = PropKit.Hex(0xD8CDB0), Flame   = PropKit.Glow(PropKit.Hex(0xFFB347)),
                     FlameHot  = PropKit.Glow(PropKit.Hex(0xFFE9A0)), FlameRed= PropKit.Glow(PropKit.Hex(0xFF5A1A)), EyeGlow= PropKit.Glow(PropKit.Hex(0xFFF4E0)),
                     EyeRed    = PropKit.Glow(PropKit.Hex(0xFF2A12)), Coal    = PropKit.Glow(PropKit.Hex(0xC2410C)), Black  = PropKit.Hex(0x0A0909),
                     Void      = PropKit.Hex(0x050404), HellRockC = PropKit.Hex(0x3B120E), Lava   = PropKit.Glow(PropKit.Hex(0xFF4A0A));

    /// <summary>
    /// Skin tones for flesh-covered props; designs pick one with r.Next(Skins.Length), so the
    /// choice is fixed by the prop's seed.
    /// </summary>
    static readonly Color[] Skins = { PropKit.Hex(0x6B6A52), PropKit.Hex(0x8C7F72), PropKit.Hex(0x4D4537), PropKit.Hex(0x6E5E54), PropKit.Hex(0x5A6155) };

    /// <summary>Local offset of the torch flame.</summary>
    public static readonly Vector3 TorchFlame   = new Vector3(0f, 0.85f, -0.1f);

    /// <summary>Local offset of the lantern-post lamp.</summary>
    public static readonly Vector3 LanternFlame = new Vector3(0f, 2.7f, -0.4f);

    /// <summary>Torch fire palettes (body, hot core, tip), indexed by rarity.</summary>
    static readonly Color[][] TorchFires = {
        new[]{ PropKit.Glow(PropKit.Hex(0xFFB347)), PropKit.Glow(PropKit.Hex(0xFFE9A0)), PropKit.Glow(PropKit.Hex(0xFF5A1A)) },
        new[]{ PropKit.Glow(PropKit.Hex(0x4AA3FF)), PropKit.Glow(PropKit.Hex(0xD2ECFF)), PropKit.Glow(PropKit.Hex(0x1F45FF)) },
        new[]{ PropKit.Glow(PropKit.Hex(0xB04DFF)), PropKit.Glow(PropKit.Hex(0xEDD2FF)), PropKit.Glow(PropKit.Hex(0x6A1AFF)) },
        new[]{ PropKit.Glow(PropKit.Hex(0xFFD83A)), PropKit.Glow(PropKit.Hex(0xFFF7C8)), PropKit.Glow(PropKit.Hex(0xFFAA00)) },
    };

    // ---------------------------------------------------------------- helpers

    static PropModel Get(string key, float voxel, Func<PropGrid, System.Random, BoundsInt?> design, int seed = 0) {
        // On a hit the stored model is returned and the design is never run again. Any later call
        // with the same key gets the first bake even if it passes a different voxel size or seed.
        if (cache.TryGetValue(key, out var m)) return m;
        // Each bake paints into a new empty grid, so designs never see voxels from another prop.
        var grid = new PropGrid();
        // The seed mixes the key's hash with seed × 7919, so a design draws the same random
        // sequence each time it is baked under that key. The design's return value is the optional
        // collider box in voxel units.
        var col = design(grid, new System.Random(key.GetHashCode() ^ (seed * 7919)));
        // The baked model is stored before returning, so only the first call per key pays for the
        // design and the bake.
        m = PropModel.Bake(key, grid, voxel, col);
        cache[key] = m;
        return m;
    }

    /// <summary>
    /// Converts inclusive corner coordinates to a BoundsInt whose size is the plain difference:
    /// Col(-4,0,-2,4,13,1) gives position (-4,0,-2) and size (8,13,3).
    /// </summary>
    static BoundsInt Col(int x0, int y0, int z0, int x1, int y1, int z1) => new BoundsInt(x0, y0, z0, x1 - x0, y1 - y0, z1 - z0);

    /// <summary>Instantiates a baked model under the parent, optionally with a box collider.</summary>
    public static Transform Place(Transform parent, PropModel model, Vector3 pos, float yaw, float scale = 1f,
                                  bool collider = false, Vector3 tilt = default, string name = null) {
        // A null name falls back to the mesh's name, which Bake is given as the cache key.
        var go = new GameObject(name ?? model.Mesh.name);
        // worldPositionStays is false, but position and rotation are set in world space straight
        // after, so pos and yaw are world values regardless of the parent's transform.
        go.transform.SetParent(parent, false);
        go.transform.position = pos;
        // Only tilt.x and tilt.z are read; yaw always supplies the Y rotation, so tilt.y has no
        // effect.
        go.transform.rotation = Quaternion.Euler(tilt.x, yaw, tilt.z);
        go.transform.localScale = Vector3.one * scale;
        // sharedMesh and sharedMaterials point at the cached model's assets, so every placed copy
        // of a key uses the same mesh and materials.
        go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = model.Materials;
        // The box collider's centre and size come from the baked model, which Bake derives from
        // the collider bounds the design returned.
        if (collider) { var col = go.AddComponent<BoxCollider>(); col.center = model.ColliderCenter; col.size = model.ColliderSize; }
        return go.transform;
    }

    /// <summary>
    /// Adds a shadowless point light as a child at localPos, which is in the parent's local space
    /// (unlike Place's world position).
    /// </summary>
    public static Light AddLight(Transform parent, Vector3 localPos, Color color, float range, float intensity, float flicker = 0.3f) {
        var lo = new GameObject("Light"); lo.transform.SetParent(parent, false); lo.transform.localPosition = localPos;
        var l = lo.AddComponent<Light>();
        l.type = LightType.Point; l.color = color; l.range = range; l.intensity = intensity; l.shadows = LightShadows.None;
        // A flicker of 0 or less adds no Flicker component, giving a steady light.
        if (flicker > 0) lo.AddComponent<Flicker>().amount = flicker;
        return l;
    }

    // ---------------------------------------------------------------- graveyard & tomb

    public static PropModel Headstone(int v) => Get("Headstone" + v, .1f, (g, r) => {
        // One stone tint per headstone, jittered by the seeded Random, is shared by all parts of
        // the stone.
        var c = PropKit.Jitter(StoneC, r);
        BoundsInt? col = null;
        // v % 6 picks the shape, so variants 0 and 6 have the same outline but are keyed and
        // seeded apart, which changes their random detail.
        switch (v % 6) {
            case 0: // rounded top
                // The eight erased corner voxels round off the top: two voxels from each upper
                // corner on both slab layers, plus one more below and one inward on the front.
                PropKit.BoxVar(g, -4, 2, -1, 4, 13, 0, c, r); g.Erase(-4,13,-1); g.Erase(4,13,-1); g.Erase(-4,13,0); g.Erase(4,13,0);
                g.Erase(-4, 12, -1); g.Erase(4, 12, -1); g.Erase(-3, 13, -1); g.Erase(3, 13, -1);
                g.Box(-2, 7, -1, 2, 7, -1, Socket); g.Box(-2, 5, -1, 1, 5, -1, Socket); // inscription
                // The vertical and horizontal Socket strokes cross at (0,10), cutting a cross into
                // the front face at z=-1.
                g.Box(0, 9, -1, 0, 11, -1, Socket); g.Box(-1, 10, -1, 1, 10, -1, Socket); // carved cross
                col = Col(-4, 0, -2, 4, 13, 1); break;
            case 1: // cross slab
                PropKit.BoxVar(g, -1, 2, -1, 1, 17, 0, c, r); PropKit.BoxVar(g, -4, 11, -1, 4, 13, 0, c, r); col = Col(-4, 0, -2, 4, 17, 1); break;
            case 2: { // obelisk
                // The radius stays 2 up to y=15, then shrinks by one per row: y=16 → 2, y=17 → 1,
                // y=18 to 20 → 0. The top three rows are single-voxel columns forming the point.
                for (int y = 2; y <= 20; y++) { int rr = y < 16 ? 2 : Mathf.Max(0, 2 - (y - 16)); PropKit.BoxVar(g, -rr, y, -rr, rr, y, rr, c, r); }
                PropKit.BoxVar(g, -3, 2, -3, 3, 3, 3, PropKit.Shade(c, -1), r); col = Col(-3, 0, -3, 3, 20, 3); break; }
            case 3: // broken top
                PropKit.BoxVar(g, -4, 2, -1, 4, 9, 0, c, r);
                // The inner loop's start height 6 + r.Next(0,5) is drawn again for every column,
                // so each x gets its own break height between 6 and 10. This gives a jagged rather
                // than straight top.
                for (int xx = -4; xx <= 4; xx++) for (int y = 6 + r.Next(0, 5); y <= 9; y++) { g.Erase(xx, y, -1); g.Erase(xx, y, 0); }
                PropKit.BoxVar(g, -3, 0, -6, 1, 1, -4, c, r); // kerbstone
                col = Col(-4, 0, -2, 4, 9, 1); break;
            case 4: // small marker
                PropKit.BoxVar(g, -3, 1, -1, 3, 6, 0, c, r); g.Erase(-3, 6, -1); g.Erase(3, 6, -1); g.Erase(-3, 6, 0); g.Erase(3, 6, 0);
                col = Col(-3, 0, -2, 3, 6, 1); break;
            default: // angel: wings + head
                PropKit.BoxVar(g, -4, 2, -1, 4, 12, 0, c, r);
                for (int y = 8; y <= 15; y++) { int w = 4 + (15 - y) / 2; g.Box(5, y, 0, w + 1, y, 0, PropKit.Shade(c, -1)); g.Box(-5, y, 0, -w - 1, y, 0, PropKit.Shade(c, -1)); }
                PropKit.Blob(g, 0, 14, -.5f, 1.5f, 1.5f, 1.2f, c, r); col = Col(-4, 0, -2, 4, 15, 1); break;
        }
        // The wide base slab is painted after the switch, so every variant stands on the same
        // footing.
        PropKit.BoxVar(g, -5, 0, -2, 5, 1, 1, PropKit.Shade(StoneDark), r);
        // Here the loop variable y is used as the grid's z coordinate, laying the grave mound in
        // front of the stone on the ground plane.
        for (int x = -3; x <= 3; x++) for (int y = -16; y <= -3; y++) {
            // Ellipse test centred at z=-9.5 with half-widths √12 ≈ 3.5 in x and 7 in z. For
            // example, (x=0, z=-9) gives d ≈ 0.005, so it gets both dirt layers. The raised second
            // layer only covers cells with d < 0.45.
            float d = x * x / 12f + (y + 9.5f) * (y + 9.5f) / 49f;
            if (d <= 1f) { g.Set(x, 0, y, PropKit.Jitter(Dirt, r)); if (d < .45f) g.Set(x, 1, y, PropKit.Jitter(Dirt, r)); }
        }
        // Moss is speckled thickly near the ground and lichen thinly up to the top, within bounds
        // wide enough for the angel's wings and the obelisk.
        PropKit.Speckle(g, -6, 0, -2, 6, 6, 2, MossC, .35f, r);
        PropKit.Speckle(g, -6, 6, -2, 6, 20, 2, Lichen, .08f, r);
        return col;
    }, v);
    public static PropModel Coffin(bool open) => Get(open ? "CoffinOpen" : "Coffin", .1f, (g, r) => {
        for (int z = -10; z <= 10; z++) {
            // Half-width per row: 4 for most of the length, 3 for z < -6, and tapering for z > 4
            // (z=5 → 4, z=7 → 3, z=10 → 2).
            int w = z > 4 ? 4 - (z - 4) / 3 : (z < -6 ? 3 : 4); // pointy feet, broader shoulders
            // An open coffin only fills the floor row y=0, with the two side walls added next. A
            // closed one fills each row solid up to y=4 as its lid.
            PropKit.BoxVar(g, -w, 0, z, w, open ? 0 : 4, z, WoodDark, r);
            if (open) { PropKit.BoxVar(g, -w, 1, z, -w, 4, z, WoodC, r); PropKit.BoxVar(g, w, 1, z, w, 4, z, WoodC, r); }
        }
        if (open) {
            PropKit.BoxVar(g, -3, 1, -10, 3, 4, -10, WoodC, r); PropKit.BoxVar(g, -2, 1, 10, 2, 4, 10, WoodC, r); // panels
            // The skull sits at the narrow z>4 end, and the two Socket eyes are set on its top at
            // y=2.
            PropKit.Blob(g, 0, 2, 7f, 1.5f, 1.3f, 1.6f, BoneC, r); g.Set(-1, 2, 8, Socket); g.Set(1, 2, 8, Socket); // the skull
            g.Box(0, 1, -6, 0, 1, 5, BoneDark); // spine
            for (int i = 0; i < 4; i++) g.Box(-2, 2, 4 - i * 2, 2, 2, 4 - i * 2, BoneC); // ribs
            PropKit.Line(g, new Vector3(-2, 1, 4), new Vector3(-2, 1, -3), 0, BoneC); // arms
            PropKit.Line(g, new Vector3(2, 1, 4), new Vector3(1, 1, -2), 0, BoneC);
            PropKit.Line(g, new Vector3(-1, 1, -6), new Vector3(-1, 1, -9), 0, BoneC); // legs
            PropKit.Line(g, new Vector3(1, 1, -6), new Vector3(2, 1, -9), 0, BoneC);
            // The lid lies flat on the ground beside the coffin, offset along x from 5 to 9.
            PropKit.BoxVar(g, 5, 0, -9, 9, 1, 9, WoodC, r); // lid beside it
        } else { g.Box(0, 5, -7, 0, 5, 6, GoldDark); g.Box(-2, 5, 2, 2, 5, 2, GoldDark); }
        return null;
    });

    public static PropModel Sarcophagus(int v) => Get("Sarcophagus" + v, .1f, (g, r) => {
        // Variant 0 is marble and any other variant is plain stone. Variant 2 additionally gets
        // the broken lid.
        var c = v == 0 ? MarbleC : StoneC;
        PropKit.BoxVar(g, -6, 0, -12, 6, 1, 12, PropKit.Shade(c, -2), r);
        PropKit.BoxVar(g, -5, 2, -11, 5, 7, 11, c, r);
        PropKit.BoxVar(g, -6, 8, -12, 6, 8, 12, PropKit.Shade(c, -1), r);
        PropKit.Blob(g, 0, 10, 8f, 2f, 1.6f, 2f, PropKit.Shade(c, 1), r); // carved head
        PropKit.BoxVar(g, -3, 9, -7, 3, 10, 6, PropKit.Shade(c, 1), r); PropKit.BoxVar(g, -1, 11, 2, 1, 11, 4, PropKit.Shade(c, 2), r);
        g.Box(0, 11, -8, 0, 11, 1, PropKit.Shade(IronC, 2));
        PropKit.Speckle(g, -6, 0, -12, 6, 4, 12, MossC, .2f, r);
        if (v == 2) { // lid broken open at one end, slab lying beside
            // Removes the lid and the carved figure over the z ≤ -2 half. Because this runs after
            // the moss speckle, that moss is erased too.
            g.EraseBox(-5, 8, -12, 5, 11, -2);
            // The broken lid slab lies on the ground, mostly past the coffin's end at z=-12.
            PropKit.BoxVar(g, -7, 0, -16, 0, 1, -8, c, r);
        }
        return null;
    });

    public static PropModel Fence(int v) => Get("Fence" + v, .1f, (g, r) => {
        var c = IronC;
        g.Box(-15, 2, 0, 14, 2, 0, c); g.Box(-15, 13, 0, 14, 13, 0, c);
        // Posts sit every 3 voxels from -15 up to 12, ten in all. The rails still run to x=14.
        for (int x = -15; x <= 14; x += 3) {
            // x % 2 is -1 for negative odd x, so only even x (including negative ones) get the
            // taller 17-voxel post.
            int t = 16 + (x % 2 == 0 ? 1 : 0);
            // In variant 1 each post has a 25% chance to be cut down to 6–11 voxels. The dark cap
            // voxel still sits just above the shortened post.
            if (v == 1 && r.NextDouble() < .25) t = 6 + r.Next(0, 6); // broken
            g.Box(x, 0, 0, x, t, 0, PropKit.Jitter(c, r)); g.Set(x, t + 1, 0, IronDark);
        }
        // The end post at x=-15 is redrawn taller and dark, overriding the regular post there.
        g.Box(-15, 0, 0, -15, 18, 0, IronDark);
        PropKit.Speckle(g, -15, 0, 0, 14, 18, 0, Rust, .12f, r);
        return Col(-15, 0, -1, 14, 18, 1);
    });

    public static PropModel StatueBody(int v) => Get("StatueBody" + v, .1f, (g, r) => {
        var c = v == 0 ? MarbleC : StoneC;
        PropKit.BoxVar(g, -6, 0, -6, 6, 4, 6, PropKit.Shade(c, -2), r); // plinth
        PropKit.BoxVar(g, -5, 5, -5, 5, 5, 5, PropKit.Shade(c, -1), r);
        // Radius is lerped from 5 at y=6 to 3 at y=24, e.g. 4 at y=15, with a fresh jitter per
        // row, so the robe narrows upward.
        for (int y = 6; y <= 24; y++) { float rad = Mathf.Lerp(5f, 3f, (y - 6) / 18f); PropKit.Cyl(g, 0, 0, rad, y, y, PropKit.Jitter(c, r), -1f); } // robed body
        PropKit.BoxVar(g, -1, 16, -5, 1, 19, -4, PropKit.Shade(c, 1), r); // folded hands
        // Only voxels already present on the front face z=-4 are recoloured, so the fold stripes
        // follow the robe's silhouette without adding volume.
        for (int x = -4; x <= 4; x += 2) for (int y = 6; y <= 14; y++) if (g.Has(x, y, -4)) g.Set(x, y, -4, PropKit.Shade(c, -1)); // robe folds
        if (v == 1) // wings
            for (int y = 10; y <= 27; y++) {
                // Wing half-span grows from 2 at y=10 to 5 at y=21, then shrinks from 6 at y=22 to
                // 1 at y=27, giving a pointed top.
                int w = y < 22 ? 2 + (y - 10) / 3 : 6 - (y - 22);
                // s = -1 and +1 mirror each wing row across x, from the back of the body outward.
                for (int s = -1; s <= 1; s += 2) g.Box(s * 2, y, 4, s * (2 + w), y, 5, PropKit.Jitter(c, r));
            }
        PropKit.Speckle(g, -7, 0, -7, 7, 28, 7, MossC, .08f, r);
        PropKit.Speckle(g, -7, 0, -7, 7, 8, 7, Lichen, .12f, r);
        // The collider stops at y=25, just under the wing tips that reach y=27.
        return Col(-6, 0, -6, 6, 25, 6);
    }, v);

    /// <summary>
    /// The key includes the eyes flag, so lit and unlit heads of the same variant are separate
    /// cache entries.
    /// </summary>
    public static PropModel StatueHead(int v, bool eyes) => Get($"StatueHead{v}{(eyes ? "e" : "")}", .1f, (g, r) => {
        var c = v == 0 ? MarbleC : StoneC;
        PropKit.Blob(g, 0, 3, .5f, 3.2f, 3.6f, 3.4f, c, r);
        // The face is carved out, then its back wall at z=-2 is filled with Void, so the hollow
        // reads as a dark recess.
        g.EraseBox(-2, 1, -4, 2, 4, -2); g.Box(-2, 1, -2, 2, 4, -2, Void); // hollow face
        // The glowing eyes replace two Void voxels on that back wall.
        if (eyes) { g.Set(-1, 3, -2, EyeGlow); g.Set(1, 3, -2, EyeGlow); }
        PropKit.Speckle(g, -4, 0, -4, 4, 7, 4, MossC, .05f, r);
        return null;
    }, v);

    public static PropModel Gargoyle(bool eyes) => Get(eyes ? "GargoyleE" : "Gargoyle", .1f, (g, r) => {
        var c = StoneDark;
        PropKit.BoxVar(g, -5, 0, -5, 5, 2, 5, PropKit.Shade(c, -1), r); // plinth
        PropKit.Blob(g, 0, 7, 0, 4f, 4.5f, 3.5f, c, r); // crouched body
        PropKit.Blob(g, 0, 11, -3, 2.6f, 2.4f, 2.6f, c, r); // head
        g.Box(-1, 10, -6, 1, 10, -5, PropKit.Shade(c, -2)); // snout
        g.SetM(1, 9, -6, BoneC); // fangs
        g.SetM(2, 13, -2, PropKit.Shade(c, 1)); g.SetM(3, 14, -1, PropKit.Shade(c, 1)); g.SetM(3, 15, 0, PropKit.Shade(c, 1)); // horns
        // Eye colour is EyeRed when lit and Void otherwise. It is placed with SetM, the same call
        // the fangs and horns use.
        g.SetM(1, 12, -5, eyes ? EyeRed : Void);
        for (int s = -1; s <= 1; s += 2) {
            PropKit.Line(g, new Vector3(s * 3, 5, -2), new Vector3(s * 3, 2, -4), 1f, c); // front legs
            // Wing rows widen by one voxel every two rows of height: y=6 spans 3 to 3, and y=14
            // spans 3 to 7 on each side.
            for (int y = 6; y <= 14; y++) g.Box(s * 3, y, 2, s * (3 + (y - 5) / 2), y, 3, PropKit.Jitter(c, r)); // wings
        }
        PropKit.Speckle(g, -8, 0, -8, 8, 16, 8, MossC, .08f, r);
        return null;
    });

    public static PropModel Corpse(int v) => Get("Corpse" + v, .1f, (g, r) => {
        // The skin and rag colours are both drawn from the seeded Random, so each variant keeps
        // its look across bakes.
        Color flesh = Skins[r.Next(Skins.Length)], rags = r.NextDouble() < .5 ? RagsC : (r.NextDouble() < .5 ? RagsRed : RagsDark);
        float pool = PropKit.RF(r, 5f, 9f);
        for (int x = -10; x <= 10; x++) for (int z = -12; z <= 12; z++) { // blood pool
            // Distance is normalised by the pool radius, with z scaled by 0.6 under the root, so
            // the pool is stretched along z and centred at z=1.
            float d = Mathf.Sqrt(x * x + (z - 1) * (z - 1) * .6f) / pool;
            // Each cell's cut-off is lowered by a random 0 to 0.35, which roughens the edge. Cells
            // with d below 0.5 are the wet inner pool.
            if (d < 1f - PropKit.RF(r, 0f, .35f)) g.Set(x, 0, z, d < .5f ? BloodWet : BloodC);
        }
        PropKit.BoxVar(g, -2, 1, -3, 2, 3, 4, rags, r); // torso
        float hx = PropKit.RF(r, -1f, 1f);
        PropKit.Blob(g, hx, 2.5f, 6.5f, 1.8f, 1.6f, 1.8f, flesh, r); // head
        // The eye sockets follow the head's rounded random x offset.
        g.Set(Mathf.RoundToInt(hx) - 1, 3, 8, Socket); g.Set(Mathf.RoundToInt(hx) + 1, 3, 8, Socket);
        for (int s = -1; s <= 1; s += 2) {
            // The arm angle is measured from +z, swinging outward toward s·x. For example, 90°
            // gives the direction (s,0,0), so the arm ends 6 voxels straight out from the
            // shoulder.
            float arm = PropKit.RF(r, 15f, 120f) * Mathf.Deg2Rad;
            var shoulder = new Vector3(s * 3, 2, 3);
            PropKit.Line(g, shoulder, shoulder + new Vector3(s * Mathf.Sin(arm), 0, Mathf.Cos(arm)) * 6f, .8f, flesh);
            float leg = PropKit.RF(r, -25f, 25f) * Mathf.Deg2Rad;
            var hip = new Vector3(s, 2, -3);
            // Each leg leans by ±25° and drifts half a voxel outward per unit, then reaches 8
            // voxels toward -z. A one-voxel foot is added beyond it.
            var foot = hip + new Vector3(Mathf.Sin(leg) + s * .5f, 0, -Mathf.Cos(leg)) * 8f;
            PropKit.Line(g, hip, foot, .9f, rags);
            PropKit.Line(g, foot, foot + new Vector3(0, 0, -1), .8f, RagsDark);
        }
        // Every third variant (0, 3, 6 …) gets three rib bars laid over the torso top.
        if (v % 3 == 0) for (int i = 0; i < 3; i++) g.Box(-2, 3, 3 - i * 2, 2, 3, 3 - i * 2, BoneC); // exposed ribs
        PropKit.Speckle(g, -4, 1, -4, 4, 4, 6, Gore, .18f, r);
        return null;
    }, v);

    public static PropModel Skeleton(int v) => Get("Skeleton" + v, .08f, (g, r) => {
        PropKit.Blob(g, 0, 2, 9f, 2f, 1.8f, 2.2f, BoneC, r); // skull
        g.Set(-1, 2, 11, Socket); g.Set(1, 2, 11, Socket); g.Set(0, 1, 11, Socket);
        g.Box(0, 1, -4, 0, 1, 6, BoneDark); // spine
        // i/3 is 0 for the first three ribs and 1 for the last two, so the lower ribs narrow from
        // ±3 to ±2.
        for (int i = 0; i < 5; i++) g.Box(-3 + i / 3, 2, 5 - i * 2, 3 - i / 3, 2, 5 - i * 2, BoneC); // ribs
        PropKit.BoxVar(g, -2, 1, -6, 2, 2, -4, BoneC, r); // pelvis
        for (int s = -1; s <= 1; s += 2) {
            float arm = PropKit.RF(r, 10f, 70f) * Mathf.Deg2Rad;
            var shoulder = new Vector3(s * 3, 1, 5);
            // Arms splay 10°–70° outward from +z and reach 8 voxels. Legs swing ±20° and reach 11
            // voxels toward -z.
            PropKit.Line(g, shoulder, shoulder + new Vector3(s * Mathf.Sin(arm), 0, Mathf.Cos(arm)) * 8f, 0, BoneC);
            float leg = PropKit.RF(r, -20f, 20f) * Mathf.Deg2Rad;
            var hip = new Vector3(s * 1.5f, 1, -6);
            PropKit.Line(g, hip, hip + new Vector3(Mathf.Sin(leg), 0, -Mathf.Cos(leg)) * 11f, 0, BoneC);
        }
        // Only about 40% of skeleton variants get moss.
        if (r.NextDouble() < .4) PropKit.Speckle(g, -4, 0, -10, 4, 4, 12, MossC, .15f, r);
        return null;
    }, v);

    public static PropModel Skull() => Get("Skull", .06f, (g, r) => {
        PropKit.Blob(g, 0, 3, 0, 2.6f, 2.4f, 3f, BoneC, r);
        g.Box(-1, 0, -3, 1, 1, -1, BoneDark); // jaw
        g.SetM(1, 3, -3, Socket); g.Set(0, 2, -3, Socket);
        g.Box(-1, 1, -3, 1, 1, -3, BoneC); // teeth
        return null;
    });

    public static PropModel BonePile(int v) => Get("BonePile" + v, .1f, (g, r) => {
        // Pile radius grows by 3 per variant: v=0 → 8, v=2 → 14.
        float rad = 8f + v * 3f;
        for (int x = -(int)rad; x <= rad; x++) for (int z = -(int)rad; z <= rad; z++) {
            float d = Mathf.Sqrt(x * x + z * z) / rad;
            if (d > 1f) continue;
            // The height is a dome (1 - d²) × rad × 0.55 with ±1 noise: at the centre of v=0 that
            // is 4.4 plus noise, and it falls to about 0 at the rim.
            int top = Mathf.RoundToInt((1f - d * d) * rad * .55f + PropKit.RF(r, -1f, 1f));
            // About a fifth of the pile voxels are Socket-coloured, which read as dark gaps among
            // the bones.
            for (int y = 0; y <= top; y++) g.Set(x, y, z, r.NextDouble() < .2 ? Socket : PropKit.Jitter(r.NextDouble() < .5 ? BoneC : BoneDark, r));
        }
        int skulls = 4 + v * 3;
        for (int i = 0; i < skulls; i++) {
            float a = PropKit.RF(r, 0f, Mathf.PI * 2f), dist = PropKit.RF(r, 0f, rad * .8f);
            int x = Mathf.RoundToInt(Mathf.Cos(a) * dist), z = Mathf.RoundToInt(Mathf.Sin(a) * dist);
            // Climbs while the voxel above is filled, to find the top of that column. Skulls from
            // earlier iterations count too, so skulls can stack.
            int y = 0; while (g.Has(x, y + 1, z)) y++;
            PropKit.Blob(g, x, y + 2, z, 1.6f, 1.5f, 1.7f, BoneC, r);
            g.Set(x - 1, y + 2, z - 2, Socket); g.Set(x + 1, y + 2, z - 2, Socket);
        }
        for (int i = 0; i < 10 + v * 6; i++) { // loose long bones
            // Loose bones start at random points up to 0.4 × rad high and run up to 5 voxels in x
            // and z.
            var p = new Vector3(PropKit.RF(r, -rad, rad), PropKit.RF(r, 1f, rad * .4f), PropKit.RF(r, -rad, rad));
            PropKit.Line(g, p, p + new Vector3(PropKit.RF(r, -5f, 5f), PropKit.RF(r, -1f, 1f), PropKit.RF(r, -5f, 5f)), 0, BoneC);
        }
        // The ground speckle only covers y=0, a flat 41×41 area wider than any pile.
        PropKit.Speckle(g, -20, 0, -20, 20, 0, 20, BloodC, .2f, r);
        // The collider covers the inner 60% of the radius and 45% of it in height: v=0 gives ±4
        // wide and 3 high.
        return Col(-(int)(rad * .6f), 0, -(int)(rad * .6f), (int)(rad * .6f), (int)(rad * .45f), (int)(rad * .6f));
    }, v);

    public static PropModel XpCache(int v) => Get("XpCache" + v, .08f, (g, r) => {
        // v 0, 1 and 2 pick dirt, stone and bone mounds. v=3 falls through to the bone palette.
        Color c = v == 0 ? Dirt : v == 1 ? StoneC : BoneC, dark = v == 0 ? DirtDark : v == 1 ? StoneDark : BoneDark;
        // The tier is capped at 2, so v=3 reuses tier 2's crystal colour.
        Color crystal = PropKit.Glow(XpGem.TierColor(Mathf.Min(v, 2)));
        Color crystalHot = PropKit.Glow(Color.Lerp(XpGem.TierColor(Mathf.Min(v, 2)), Color.white, .5f));
        // v=3 is a large 15-voxel mound; other variants have radius 6 + v.
        float rad = v == 3 ? 15f : 6f + v;
        for (int x = -(int)rad; x <= rad; x++) for (int z = -(int)rad; z <= rad; z++) {
            float d = Mathf.Sqrt(x * x + z * z) / rad;
            if (d > 1f) continue;
            // Same dome shape as BonePile, but at half the radius in height and with noise biased
            // downward (-1 to 0.6).
            int top = Mathf.RoundToInt((1f - d * d) * rad * .5f + PropKit.RF(r, -1f, .6f));
            for (int y = 0; y <= top; y++) g.Set(x, y, z, PropKit.Jitter(r.NextDouble() < .5 ? c : dark, r));
        }
        if (v == 0) PropKit.Speckle(g, -8, 0, -8, 8, 6, 8, MossC, .4f, r);
        // Variant 2 gets one buried skull and variant 3 gets five, found with the same column
        // climb as BonePile.
        if (v >= 2)
            for (int i = 0; i < (v == 3 ? 5 : 1); i++) {
                float a = PropKit.RF(r, 0f, Mathf.PI * 2f), dist = PropKit.RF(r, 0f, rad * .6f);
                int x = Mathf.RoundToInt(Mathf.Cos(a) * dist), z = Mathf.RoundToInt(Mathf.Sin(a) * dist);
                int y = 0; while (g.Has(x, y + 1, z)) y++;
                PropKit.Blob(g, x, y + 2, z, 1.6f, 1.5f, 1.7f, BoneC, r);
                g.Set(x - 1, y + 2, z - 2, Socket); g.Set(x + 1, y + 2, z - 2, Socket);
            }
        if (v == 3) PropKit.Speckle(g, -16, 0, -16, 16, 10, 16, GoldC, .12f, r);
        // v=3 has 14 crystals; the others have 3 + v.
        int spikes = v == 3 ? 14 : 3 + v;
        for (int i = 0; i < spikes; i++) { // crystals
            float a = PropKit.RF(r, 0f, Mathf.PI * 2f), dist = PropKit.RF(r, 0f, rad * .55f);
            // Crystals start at a fixed height of 0.3 × rad, partly sunk into the dome.
            var from = new Vector3(Mathf.Cos(a) * dist, rad * .3f, Mathf.Sin(a) * dist);
            float len = PropKit.RF(r, 3f, 5.5f) * (v == 3 ? 1.6f : 1f);
            // The tip leans outward along the same angle a, by 35% of the length horizontally for
            // each unit of rise.
            var tip = from + new Vector3(Mathf.Cos(a) * len * .35f, len, Mathf.Sin(a) * len * .35f);
            PropKit.Line(g, from, tip, v == 3 ? 1.1f : .7f, crystal);
            // The voxel nearest the tip is overwritten with the brighter crystalHot colour.
            g.Set(Mathf.RoundToInt(tip.x), Mathf.RoundToInt(tip.y), Mathf.RoundToInt(tip.z), crystalHot);
        }
        return null;
    }, v);

    public static PropModel Hanged(int v) => Get("Hanged" + v, .1f, (g, r) => {
        Color flesh = Skins[r.Next(Skins.Length)], rags = r.NextDouble() < .5 ? RagsC : RagsDark;
        for (int s = -1; s <= 1; s += 2) {
            PropKit.BoxVar(g, s, 0, 0, s * 2, 8, 1, rags, r); // legs
            g.Box(s, 0, -1, s * 2, 0, 1, RagsDark); // feet
            PropKit.BoxVar(g, s * 3, 9, 0, s * 3, 15, 1, flesh, r); // arms
        }
        PropKit.BoxVar(g, -2, 9, -1, 2, 16, 2, rags, r); // torso
        // Picks the side the head droops to. The sockets and head offset both follow it.
        int tilt = r.Next(0, 2) == 0 ? -1 : 1;
        PropKit.Blob(g, tilt * 1f, 18.5f, .5f, 1.8f, 2f, 1.8f, flesh, r); // lolling head
        g.Set(tilt - 1, 19, -1, Socket); g.Set(tilt + 1, 19, -1, Socket);
        // The rope rises from the neck at y=17 to y=26, above the head.
        g.Box(0, 17, 0, 0, 26, 0, PropKit.Hex(0x5A4A30)); // rope
        PropKit.Speckle(g, -3, 0, -2, 3, 16, 3, Gore, .06f, r);
        return null;
    }, v);

    public static PropModel Impaled(int v) => Get("Impaled" + v, .1f, (g, r) => {
        // Stake height is 32–41 voxels per variant.
        int h = 32 + r.Next(0, 10);
        g.Box(0, 0, 0, 1, h, 1, WoodDark); g.Set(0, h + 1, 0, WoodC); // stake
        // Blood is only speckled on the upper half of the stake.
        PropKit.Speckle(g, 0, h / 2, 0, 1, h, 1, BloodWet, .5f, r);
        // Even variants show a skull at the top. Odd variants show a whole body hung around the
        // stake's top.
        if (v % 2 == 0) { // skull on top
            PropKit.Blob(g, .5f, h - 1, .5f, 2.2f, 2.2f, 2.4f, BoneC, r);
            g.Set(-1, h - 1, -2, Socket); g.Set(2, h - 1, -2, Socket);
        } else { // whole body
            var flesh = Skins[r.Next(Skins.Length)];
            PropKit.BoxVar(g, -2, h - 9, -1, 3, h - 3, 2, RagsC, r);
            PropKit.Blob(g, .5f, h - 1, -1f, 1.8f, 1.8f, 1.8f, flesh, r);
            PropKit.Line(g, new Vector3(-3, h - 4, 0), new Vector3(-5, h - 10, -1), .6f, flesh);
            PropKit.Line(g, new Vector3(4, h - 4, 0), new Vector3(6, h - 9, 1), .6f, flesh);
            PropKit.Line(g, new Vector3(-1, h - 9, 0), new Vector3(-2, h - 17, 1), .7f, RagsDark);
            PropKit.Line(g, new Vector3(2, h - 9, 0), new Vector3(3, h - 16, -1), .7f, RagsDark);
        }
        // The collider only wraps the thin 1×1 stake footprint, not the body or skull.
        return Col(0, 0, 0, 1, h, 1);
    }, v);

    public static PropModel GibbetCage() => Get("GibbetCage", .1f, (g, r) => {
        for (int y = 0; y <= 20; y++) {
            // Cage radius widens 3 → 5 over the bottom three rows, holds 6, then closes 5 → 3 over
            // the top three rows.
            float rad = y < 3 ? 3 + y : y > 17 ? 6 - (y - 17) : 6;
            // Full rings are drawn only at y 0, 10 and 20. Every other row only gets the ten bar
            // voxels.
            if (y == 0 || y == 10 || y == 20) PropKit.Cyl(g, 0, 0, rad, y, y, IronC, rad - 1f); // hoops
            for (int i = 0; i < 10; i++) { // bars
                // Ten bars at 36° steps, each placed at the row's radius, so the bars follow the
                // cage's bulge.
                float a = i * Mathf.PI / 5f;
                g.Set(Mathf.RoundToInt(Mathf.Cos(a) * rad), y, Mathf.RoundToInt(Mathf.Sin(a) * rad), IronC);
            }
        }
        g.Box(0, 21, 0, 0, 30, 0, IronDark); // hanger
        PropKit.Blob(g, 1, 6, 0, 1.8f, 1.8f, 2f, BoneC, r); // skull
        g.Set(0, 6, -2, Socket); g.Set(2, 6, -2, Socket);
        g.Box(0, 1, 0, 0, 4, 0, BoneDark);
        PropKit.Line(g, new Vector3(-2, 2, 1), new Vector3(-4, 1, -3), 0, BoneC);
        PropKit.Line(g, new Vector3(2, 2, 1), new Vector3(3, 1, 4), 0, BoneC);
        PropKit.Speckle(g, -6, 0, -6, 6, 20, 6, Rust, .15f, r);
        return null;
    });

    public static PropModel Chained(int v) => Get("Chained" + v, .1f, (g, r) => {
        // Even variants are bare skeletons; odd ones have flesh in a random skin tone.
        bool bones = v % 2 == 0;
        var c = bones ? BoneC : Skins[r.Next(Skins.Length)];
        g.Box(-7, 24, 2, -6, 25, 2, IronDark); g.Box(6, 24, 2, 7, 25, 2, IronDark); // wall rings
        for (int s = -1; s <= 1; s += 2) {
            // Limb thickness is 0 for bones and about 0.6–0.7 for fleshed bodies, so the same Line
            // calls draw thin bones or thicker limbs.
            PropKit.Line(g, new Vector3(s * 6, 24, 1), new Vector3(s * 3, 16, 0), bones ? 0f : .6f, c); // raised arms
            g.Set(s * 6, 23, 1, IronC); g.Set(s * 5, 21, 1, IronC); // shackles
            PropKit.Line(g, new Vector3(s, 9, 0), new Vector3(s * 2, 1, -2), bones ? 0f : .7f, bones ? BoneC : RagsDark); // legs
        }
        if (bones) {
            g.Box(0, 9, 0, 0, 16, 0, BoneDark);
            for (int i = 0; i < 4; i++) g.Box(-2, 15 - i * 2, 0, 2, 15 - i * 2, 0, BoneC);
            g.Box(-2, 9, 0, 2, 9, 0, BoneC);
            PropKit.Blob(g, 0, 18, -1, 1.7f, 1.8f, 1.7f, BoneC, r);
            g.Set(-1, 18, -3, Socket); g.Set(1, 18, -3, Socket);
        } else {
            PropKit.BoxVar(g, -2, 8, -1, 2, 16, 1, RagsC, r);
            PropKit.Blob(g, 0, 18, -1, 1.7f, 1.8f, 1.7f, c, r);
            PropKit.Speckle(g, -3, 8, -2, 3, 18, 1, Gore, .12f, r);
        }
        return null;
    }, v);

    public static PropModel Stakes(int v) => Get("Stakes" + v, .1f, (g, r) => {
        for (int i = 0; i < 7; i++) {
            // Seven stakes are spaced 3 voxels apart across x -9 to 9, each nudged by up to ±0.5.
            float x = -9 + i * 3 + PropKit.RF(r, -.5f, .5f);
            int h = 12 + r.Next(0, 10);
            // The lean is always toward -z, by 1 to 4 voxels at the top.
            float lean = PropKit.RF(r, -4f, -1f);
            PropKit.Line(g, new Vector3(x, 0, 0), new Vector3(x, h, lean), .8f, PropKit.Jitter(WoodDark, r));
            g.Set(Mathf.RoundToInt(x), h + 1, Mathf.RoundToInt(lean), WoodLight);
            // About 30% of stakes get a skull just under the tip.
            if (r.NextDouble() < .3) PropKit.Blob(g, x, h - 1, lean, 1.4f, 1.4f, 1.4f, BoneC, r);
        }
        // The collider is a fixed box that does not follow each stake's random height.
        return Col(-10, 0, -2, 10, 14, 1);
    }, v);

    // ---------------------------------------------------------------- lights

    public static PropModel Candles(int v) => Get("Candles" + v, .06f, (g, r) => {
        // v % 5 gives 3–7 candles.
        int n = 3 + v % 5;
        for (int i = 0; i < n; i++) {
            // Next's upper bound is exclusive, so positions fall in -7..7 and wax heights in 2..8.
            // Candles can overlap and overwrite each other.
            int x = r.Next(-7, 8), z = r.Next(-7, 8), h = r.Next(2, 9);
            g.Box(x, 0, z, x, h, z, PropKit.Jitter(Wax, r));
            g.Set(x, h + 1, z, Flame);
            if (r.NextDouble() < .5) g.Set(x, h + 2, z, FlameHot);
            // The drip sits at ground level beside the base, so it is painted even where that cell
            // already had a flame or wax.
            g.Set(x + 1, 0, z, Wax); // drip
        }
        return null;
    }, v);

    public static PropModel Torch() => Get("Torch", .08f, (g, r) => {
        g.Box(-1, 0, 3, 1, 5, 3, IronDark); // wall plate
        g.Box(0, 2, 0, 0, 2, 2, IronC);
        PropKit.Line(g, new Vector3(0, 0, 1), new Vector3(0, 7, -1), .6f, WoodDark);
        g.Box(-1, 7, -2, 1, 8, 0, PropKit.Hex(0x2E2214));
        // The flame blob is centred at y=10 above the torch head, with hot voxels above and below
        // it and a red tip at y=13.
        PropKit.Blob(g, 0, 10, -1, 1.5f, 2.2f, 1.5f, Flame, r, 0);
        g.Set(0, 12, -1, FlameHot); g.Set(0, 13, -1, FlameRed); g.Set(0, 9, -1, FlameHot);
        return null;
    });

    /// <summary>
    /// Same bracket and shaft as Torch, with a darker head and a single ember in place of the
    /// flame.
    /// </summary>
    public static PropModel TorchOut() => Get("TorchOut", .08f, (g, r) => {
        g.Box(-1, 0, 3, 1, 5, 3, IronDark);
        g.Box(0, 2, 0, 0, 2, 2, IronC);
        PropKit.Line(g, new Vector3(0, 0, 1), new Vector3(0, 7, -1), .6f, WoodDark);
        g.Box(-1, 7, -2, 1, 8, 0, PropKit.Hex(0x0E0B08));
        g.Set(0, 9, -1, PropKit.Hex(0x2A0E06)); // last ember
        return null;
    });

    public static PropModel Brazier() => Get("Brazier", .1f, (g, r) => {
        for (int i = 0; i < 3; i++) { // legs
            // Three legs at 120° steps lean inward from radius 5 on the ground to radius 3 at the
            // bowl.
            float a = i * Mathf.PI * 2f / 3f;
            PropKit.Line(g, new Vector3(Mathf.Cos(a) * 5, 0, Mathf.Sin(a) * 5), new Vector3(Mathf.Cos(a) * 3, 8, Mathf.Sin(a) * 3), .6f, IronDark);
        }
        PropKit.Cyl(g, 0, 0, 5f, 8, 8, IronC, -1f);
        // Rim around the bowl at y 9–10. The bed of coals at y=9 fills the inside.
        PropKit.Cyl(g, 0, 0, 5.5f, 9, 10, IronC, 4.5f);
        PropKit.Cyl(g, 0, 0, 4.5f, 9, 9, Coal, -1f);
        for (int i = 0; i < 9; i++) {
            int x = r.Next(-3, 4), z = r.Next(-3, 4), h = r.Next(2, 7);
            // Flame columns run from y=10 for h rows: the bottom two are hot, the single top voxel
            // is red and the rest are the base flame.
            for (int y = 10; y < 10 + h; y++) g.Set(x, y, z, y > 10 + h - 2 ? FlameRed : y < 12 ? FlameHot : Flame);
        }
        return Col(-5, 0, -5, 5, 10, 5);
    });

    public static PropModel Candelabra() => Get("Candelabra", .1f, (g, r) => {
        PropKit.Cyl(g, 0, 0, 2.5f, 0, 0, IronDark, -1f);
        g.Box(0, 1, 0, 0, 14, 0, IronC);
        g.Box(-4, 14, 0, 4, 14, 0, IronC);
        // x takes -4, 0 and 4, giving three candles on the crossbar.
        for (int x = -4; x <= 4; x += 4) { g.Box(x, 15, 0, x, 17, 0, Wax); g.Set(x, 18, 0, Flame); g.Set(x, 19, 0, FlameHot); }
        return Col(-2, 0, -2, 2, 19, 2);
    });

    public static PropModel Chandelier() => Get("Chandelier", .1f, (g, r) => {
        // Outer ring at y=0 with an inner hoop at y=2.
        PropKit.Cyl(g, 0, 0, 10f, 0, 0, IronC, 9f);
        PropKit.Cyl(g, 0, 0, 6f, 2, 2, IronC, 5f);
        for (int i = 0; i < 8; i++) {
            float a = i * Mathf.PI / 4f;
            // Eight spokes run from just above the centre to the outer ring at radius 9.5, 45°
            // apart.
            PropKit.Line(g, Vector3.up, new Vector3(Mathf.Cos(a) * 9.5f, 0, Mathf.Sin(a) * 9.5f), 0, IronDark);
            int x = Mathf.RoundToInt(Mathf.Cos(a) * 9.5f), z = Mathf.RoundToInt(Mathf.Sin(a) * 9.5f);
            // Candle heights follow i % 3, so neighbouring candles step 1–3 voxels high.
            g.Box(x, 1, z, x, 2 + i % 3, z, Wax);
            g.Set(x, 3 + i % 3, z, Flame);
        }
        for (int i = 0; i < 4; i++) { // hanging chains
            float a = i * Mathf.PI / 2f + .4f;
            // Four chains, offset 0.4 rad from the spokes, converge on one point at y=14. A single
            // chain continues from there up to y=40.
            PropKit.Line(g, new Vector3(Mathf.Cos(a) * 9, 0, Mathf.Sin(a) * 9), new Vector3(0, 14, 0), 0, IronDark);
        }
        g.Box(0, 14, 0, 0, 40, 0, IronDark);
        return null;
    });

    public static PropModel LanternPost() => Get("LanternPost", .1f, (g, r) => {
        PropKit.Cyl(g, 0, 0, 2f, 0, 1, StoneDark, -1f);
        g.Box(0, 2, 0, 0, 30, 0, IronDark);
        // The arm reaches 4 voxels out toward -z, and the lantern hangs beneath its end.
        g.Box(0, 30, 0, 0, 30, -4, IronDark);
        g.Box(-1, 25, -5, 1, 29, -3, IronC); // lantern
        g.Box(0, 26, -4, 0, 28, -4, Flame);
        // The collider only wraps the post, not the arm or the lantern.
        return Col(-1, 0, -1, 1, 30, 1);
    });

    // ---------------------------------------------------------------- furniture

    public static PropModel Barrel(int v) => Get("Barrel" + v, .1f, (g, r) => {
        for (int y = 0; y <= 10; y++) {
            // The radius bulges with a half sine: 3.6 at y=0 and y=10, up to 4.4 at y=5.
            float rad = 3.6f + Mathf.Sin(y / 10f * Mathf.PI) * .8f;
            for (int x = -5; x <= 5; x++) for (int z = -5; z <= 5; z++)
                if (x * x + z * z <= rad * rad) g.Set(x, y, z, y == 2 || y == 8 ? IronDark : PropKit.Shade(WoodC, ((x + 7 * z) & 3) - 1));
        }
        // The lid disc at y=10 is drawn after the body, overwriting that row in the darker wood.
        PropKit.Cyl(g, 0, 0, 3.6f, 10, 10, WoodDark, -1f);
        if (v == 1) { // smashed open
            // The smashed variant has a wedge cut out of the top front quarter. The blood is
            // speckled afterward, so it can fall inside the cut.
            g.EraseBox(-2, 6, -5, 2, 10, -2);
            PropKit.Speckle(g, -5, 0, -5, 5, 10, 5, BloodC, .06f, r);
        }
        return null;
    }, v);

    public static PropModel Crate(int v) => Get("Crate" + v, .1f, (g, r) => {
        PropKit.BoxVar(g, -4, 0, -4, 4, 8, 4, WoodC, r);
        // a takes only -4 and 4. Each pass draws four of the cube's twelve edges in one direction
        // pair, and the two passes cover all twelve.
        for (int a = -4; a <= 4; a += 8) { // edge frame
            g.Box(a, 0, -4, a, 8, -4, WoodDark); g.Box(a, 0, 4, a, 8, 4, WoodDark);
            g.Box(-4, 0, a, 4, 0, a, WoodDark); g.Box(-4, 8, a, 4, 8, a, WoodDark);
            g.Box(a, 0, -4, a, 0, 4, WoodDark); g.Box(a, 8, -4, a, 8, 4, WoodDark);
        }
        // Only interior lid cells are removed, so the dark frame edges stay intact while roughly
        // half the lid falls away.
        if (v == 1) for (int x = -3; x <= 3; x++) for (int z = -3; z <= 3; z++) if (r.NextDouble() < .5) g.Erase(x, 8, z); // broken lid
        return null;
    }, v);

    public static PropModel FeastTable(int v) => Get("FeastTable" + v, .1f, (g, r) => {
        PropKit.BoxVar(g, -6, 7, -15, 6, 8, 15, WoodC, r);
        PropKit.Speckle(g, -6, 8, -15, 6, 8, 15, PropKit.Hex(0x3B0E0E), .15f, r); // wine stains
        // Four corner legs at x ±5, z ±13.
        foreach (int x in new[] { -5, 5 }) foreach (int z in new[] { -13, 13 }) g.Box(x, 0, z, x, 6, z, WoodDark);
        // Five place settings along z (-12, -6, 0, 6, 12) on each side, ten plates in all. Each
        // has food and a 40% chance of a goblet.
        for (int z = -12; z <= 12; z += 6) for (int s = -1; s <= 1; s += 2) {
            PropKit.Cyl(g, s * 3, z, 1.5f, 9, 9, PropKit.Hex(0x5C5850), -1f); // plate
            var food = r.NextDouble() < .5 ? PropKit.Hex(0x4A3B1E) : (r.NextDouble() < .5 ? PropKit.Hex(0x3E4A22) : PropKit.Hex(0x6B2A1E));
            PropKit.Blob(g, s * 3, 10f, z, 1f, .8f, 1f, food, r);
            if (r.NextDouble() < .4) g.Box(s * 5, 9, z + 2, s * 5, 10, z + 2, GoldC); // goblet
        }
        // The centrepiece depends on v: even variants get a roast at the middle, and v % 3 == 1
        // gets a skull toward +z. v=4 has both, v=3 has neither.
        if (v % 2 == 0) { PropKit.Blob(g, 0, 10.5f, 0, 2.5f, 1.8f, 3f, PropKit.Hex(0x6B4A3A), r); g.Set(0, 11, -3, Socket); } // roast
        if (v % 3 == 1) { PropKit.Blob(g, 1, 10, 6, 1.8f, 1.6f, 1.9f, BoneC, r); g.Set(0, 10, 4, Socket); g.Set(2, 10, 4, Socket); } // skull
        // Two candles at random spots on the tabletop.
        for (int i = 0; i < 2; i++) { int x = r.Next(-4, 5), z = r.Next(-12, 13); g.Box(x, 9, z, x, 12, z, Wax); g.Set(x, 13, z, Flame); }
        return Col(-6, 0, -15, 6, 8, 15);
    }, v);

    public static PropModel Bench() => Get("Bench", .1f, (g, r) => {
        PropKit.BoxVar(g, -2, 4, -14, 2, 4, 14, WoodC, r);
        foreach (int z in new[] { -12, 0, 12 }) g.Box(-1, 0, z, 1, 3, z, WoodDark);
        return null;
    });

    public static PropModel Chair(bool toppled) => Get(toppled ? "ChairDown" : "Chair", .1f, (g, r) => {
        PropKit.BoxVar(g, -3, 5, -3, 3, 5, 3, WoodC, r);
        foreach (int x in new[] { -3, 3 }) foreach (int z in new[] { -3, 3 }) g.Box(x, 0, z, x, 4, z, WoodDark);
        PropKit.BoxVar(g, -3, 6, 3, 3, 13, 3, WoodDark, r); // backrest
        return null;
    });

    public static PropModel SeatedCorpse(int v) => Get("SeatedCorpse" + v, .1f, (g, r) => {
        // Every third variant (v % 3 == 0) is bones.
        bool bones = v % 3 == 0;
        var flesh = bones ? BoneC : Skins[r.Next(Skins.Length)];
        // Cloth: even v → red; odd v with v % 3 == 1 → purple; other odd v → rags. Example: v=7 →
        // purple, v=3 → rags and bones.
        var cloth = v % 2 == 0 ? ClothRed : v % 3 == 1 ? ClothPurple : RagsC;
        for (int s = -1; s <= 1; s += 2) {
            PropKit.BoxVar(g, s, 5, -5, s * 2, 6, 0, cloth, r); // thighs
            PropKit.BoxVar(g, s, 0, -6, s * 2, 4, -5, cloth, r); // shins
            PropKit.Line(g, new Vector3(s * 3, 12, 0), new Vector3(s * 3, 8, -4), bones ? 0f : .6f, flesh); // arms
        }
        PropKit.BoxVar(g, -2, 6, -1, 2, 13, 1, cloth, r);
        float hx = PropKit.RF(r, -1.5f, 1.5f);
        PropKit.Blob(g, hx, 15, -1, 1.8f, 2f, 1.8f, flesh, r);
        // The sockets and nose use the rounded head offset, so they stay centred on the randomly
        // shifted head.
        int ix = Mathf.RoundToInt(hx);
        g.Set(ix - 1, 15, -3, Socket); g.Set(ix + 1, 15, -3, Socket); g.Set(ix, 14, -3, Socket);
        // Only variant 7 wears a crown.
        if (v == 7) { // crown
            g.Box(-2, 17, -2, 2, 18, 0, GoldC);
            g.SetM(2, 19, -2, GoldC); g.Set(0, 19, -2, GoldC); g.SetM(2, 19, 0, GoldC);
        }
        PropKit.Speckle(g, -3, 6, -2, 3, 13, 2, Gore, .07f, r);
        return null;
    }, v);

    public static PropModel Throne() => Get("Throne", .1f, (g, r) => {
        PropKit.BoxVar(g, -8, 0, -6, 8, 6, 6, WoodDark, r); PropKit.BoxVar(g, -6, 6, -6, 6, 7, 4, ClothRed, r); // seat block + cushion
        PropKit.BoxVar(g, -8, 7, 4, 8, 34, 6, WoodDark, r); PropKit.BoxVar(g, -6, 9, 3, 6, 30, 3, ClothRed, r); // backrest + cushion
        for (int a = -1; a <= 1; a += 2) { // arm-rests
            // Each arm-rest is topped with a gold strip, and a gold pole runs up its front corner
            // to the top rail.
            PropKit.BoxVar(g, a * 7, 7, -6, a * 8, 12, 4, WoodDark, r); g.Box(a * 7, 12, -6, a * 8, 12, 4, GoldC);
            g.Box(a * 8, 0, -6, a * 8, 34, -6, GoldDark);
            // Three spikes per side step outward by 3 voxels and shrink from y 38 to 36.
            for (int i = 0; i < 3; i++) g.Box(a * (2 + i * 3), 35, 5, a * (2 + i * 3), 38 - i, 5, GoldC); } // spikes
        g.Box(0, 35, 5, 0, 41, 5, GoldC); g.Box(-8, 34, 4, 8, 34, 6, GoldC); // spine + top rail
        // The crest is placed on the backrest's front, with two red eye voxels set into it.
        PropKit.Blob(g, 0, 26, 3f, 3f, 3f, 1f, GoldDark, r); g.Set(-1, 26, 2, EyeRed); g.Set(1, 26, 2, EyeRed); // crest with red eyes
        return Col(-8, 0, -6, 8, 34, 6);
    });

    public static PropModel Bookshelf(int v) => Get("Bookshelf" + v, .1f, (g, r) => {
        // Solid case first; shelves are then carved into it and refilled with books.
        PropKit.BoxVar(g, -8, 0, 0, 8, 22, 4, WoodDark, r);
        Color[] spines = { PropKit.Hex(0x4A1414), PropKit.Hex(0x1E3322), PropKit.Hex(0x3B2A18), PropKit.Hex(0x1C2238), PropKit.Hex(0x4D4430) };
        for (int s = 0; s < 4; s++) {
            // Four shelves start at y 1, 6, 11 and 16. Each opening is 4 rows tall and 3 deep,
            // leaving the back layer of the case.
            int y = 1 + s * 5;
            g.EraseBox(-7, y, 0, 7, y + 3, 2);
            for (int x = -7; x <= 7; x++) {
                // Variant 1 skips 45% of book slots for a plundered look; others skip 15%.
                if (r.NextDouble() < (v == 1 ? .45 : .15)) continue; // gaps
                // Book heights are 2 or 3, so each book's top stays inside its 4-row opening.
                int h = r.Next(2, 4);
                g.Box(x, y, 1, x, y + h, 2, spines[r.Next(spines.Length)]);
            }
        }
        return null;
    }, v);

    public static PropModel Banner(int v) => Get("Banner" + v, .1f, (g, r) => {
        var c = v == 1 ? ClothPurple : ClothRed;
        g.Box(-7, 28, 0, 7, 28, 0, IronDark); // rod
        for (int x = -6; x <= 6; x++) { // ragged hem
            // Every third column ((x + 6) % 3 == 0, i.e. x = -6, -3, 0, 3, 6) starts 2 higher.
            // Random 0–3 is added, and the centre columns |x| < 2 are lowered by 2.
            int bottom = (x + 6) % 3 == 0 ? 2 : 0;
            bottom += r.Next(0, 4);
            if (System.Math.Abs(x) < 2) bottom -= 2;
            // The hem is clamped to the ground row. Every column then runs up to just under the
            // rod.
            for (int y = System.Math.Max(0, bottom); y <= 27; y++) g.Set(x, y, 0, PropKit.Jitter(c, r));
        }
        var emblem = v == 2 ? GoldC : BoneC; // skull emblem
        // The skull block has two eye holes painted back in the cloth colour, so they match the
        // banner.
        g.Box(-2, 17, 0, 2, 21, 0, emblem); g.Set(-1, 19, 0, c); g.Set(1, 19, 0, c);
        g.Box(-1, 15, 0, 1, 16, 0, emblem);
        // Four teeth alternate between y 13 and 12 below the jaw.
        for (int i = 0; i < 4; i++) g.Set(-3 + i * 2, 13 - i % 2, 0, emblem);
        // Six random single-voxel holes; they can also land on the emblem.
        for (int i = 0; i < 6; i++) g.Erase(r.Next(-6, 7), r.Next(0, 26), 0); // holes
        return null;
    }, v);

    public static PropModel Painting(int v, bool eyes) => Get($"Painting{v}{(eyes ? "e" : "")}", .1f, (g, r) => {
        g.Box(-8, 0, 0, 8, 20, 0, GoldDark);
        PropKit.BoxVar(g, -7, 1, -1, 7, 19, -1, PropKit.Hex(0x14100E), r); // dark background
        var face = PropKit.Hex(0xA89A86);
        // A flat face disc sits in the canvas layer at z=-1, in front of the backing board at z=0.
        PropKit.Blob(g, 0, 12, -1, 3f, 3.6f, .5f, face, r);
        PropKit.BoxVar(g, -5, 1, -1, 5, 8, -1, v == 1 ? ClothPurple : PropKit.Hex(0x1A1A1E), r); // shoulders
        g.Box(-3, 15, -1, 3, 16, -1, PropKit.Hex(0x221A14)); // hair
        // With eyes the pupils glow red; without them they are Socket-coloured.
        g.Set(-1, 12, -1, eyes ? EyeRed : Socket); g.Set(1, 12, -1, eyes ? EyeRed : Socket);
        g.Box(-1, 10, -1, 1, 10, -1, PropKit.Hex(0x3B1A1A)); // mouth
        g.Box(-8, 0, -1, 8, 0, -1, GoldC); g.Box(-8, 20, -1, 8, 20, -1, GoldC); // frame
        g.Box(-8, 0, -1, -8, 20, -1, GoldC); g.Box(8, 0, -1, 8, 20, -1, GoldC);
        // Variant 2 erases 12 random canvas voxels, which can also cut into the face.
        if (v == 2) for (int i = 0; i < 12; i++) g.Erase(r.Next(-6, 7), r.Next(2, 18), -1); // slashed canvas
        return null;
    }, v);

    public static PropModel ArmorBody() => Get("ArmorBody", .1f, (g, r) => {
        // Local steel shades used only by the armour props.
        Color steel = PropKit.Hex(0x55585E), steelDark = PropKit.Hex(0x33363B);
        PropKit.BoxVar(g, -4, 0, -3, 4, 1, 3, StoneDark, r); // stand
        for (int s = -1; s <= 1; s += 2) {
            PropKit.BoxVar(g, s, 2, -1, s * 2, 10, 1, steel, r); // legs
            g.Box(s, 2, -2, s * 2, 2, 1, steelDark);
            PropKit.BoxVar(g, s * 4, 11, -1, s * 4, 18, 1, steel, r); // arms
            PropKit.Blob(g, s * 4, 19, 0, 1.5f, 1.2f, 1.5f, steelDark, r); // pauldrons
        }
        PropKit.BoxVar(g, -3, 10, -2, 3, 19, 2, steel, r); // breastplate
        g.Box(-3, 10, -2, 3, 10, 2, steelDark);
        g.Box(0, 11, -2, 0, 18, -2, steelDark);
        // The sword stands in front of the body at z=-4, tip on the stand and hilt at chest
        // height.
        g.Box(0, 2, -4, 0, 13, -4, PropKit.Hex(0x7A7D82)); // sword blade
        g.Box(-2, 13, -4, 2, 13, -4, GoldDark); // crossguard
        g.Box(0, 14, -4, 0, 15, -4, PropKit.Hex(0x2A1E14)); // grip
        // The forearms angle from the elbows to the hilt, so the hands meet on the sword grip.
        PropKit.Line(g, new Vector3(-4, 11, 0), new Vector3(-1, 14, -3), 0, steel);
        PropKit.Line(g, new Vector3(4, 11, 0), new Vector3(1, 14, -3), 0, steel);
        PropKit.Speckle(g, -4, 2, -3, 4, 20, 3, Rust, .08f, r);
        return Col(-4, 0, -4, 4, 20, 3);
    });

    public static PropModel ArmorHelm(bool eyes) => Get(eyes ? "ArmorHelmE" : "ArmorHelm", .1f, (g, r) => {
        var steel = PropKit.Hex(0x55585E);
        PropKit.BoxVar(g, -2, 0, -2, 2, 4, 2, steel, r);
        // The visor row is painted Void. With eyes, two of its voxels become red.
        g.Box(-2, 2, -2, 2, 2, -2, Void); // visor slit
        if (eyes) { g.Set(-1, 2, -2, EyeRed); g.Set(1, 2, -2, EyeRed); }
        g.Box(0, 5, -1, 0, 6, 2, ClothRed); // plume
        return null;
    });

    // ---------------------------------------------------------------- torture & dungeon

    public static PropModel IronMaiden(bool open) => Get(open ? "IronMaidenOpen" : "IronMaiden", .1f, (g, r) => {
        // Width is 4 up to y=17, then 3 for y 18–19 and 2 for y 20–21, forming the rounded head.
        for (int y = 0; y <= 21; y++) { int w = y > 17 ? 3 - (y - 18) / 2 : 4; PropKit.BoxVar(g, -w, y, 0, w, y, 4, IronC, r); }
        PropKit.Blob(g, 0, 19, -.5f, 2.2f, 2.4f, 1f, PropKit.Hex(0x3E4047), r); // face
        g.Set(-1, 19, -1, Void); g.Set(1, 19, -1, Void); g.Box(-1, 17, -1, 1, 17, -1, Void);
        if (open) {
            // Opening hollows the front three layers of the body. Only the back layers z 3–4 are
            // left, and spikes are painted on z=3.
            g.EraseBox(-3, 1, 0, 3, 16, 2);
            for (int y = 2; y <= 15; y += 3) for (int x = -2; x <= 2; x += 2) g.Set(x, y, 3, PropKit.Hex(0x8A8D92)); // spikes
            PropKit.Speckle(g, -3, 0, 0, 3, 16, 4, BloodWet, .3f, r);
            // The doors are drawn swung out to the sides, running forward from z=0 to -6.
            for (int s = -1; s <= 1; s += 2) PropKit.BoxVar(g, s * 5, 1, -6, s * 5, 16, 0, IronC, r); // doors
        }
        PropKit.Speckle(g, -4, 0, 0, 4, 21, 4, Rust, .1f, r);
        return Col(-4, 0, 0, 4, 21, 4);
    });

    public static PropModel Rack() => Get("Rack", .1f, (g, r) => {
        PropKit.BoxVar(g, -6, 5, -12, 6, 6, 12, WoodC, r);
        foreach (int x in new[] { -6, 6 }) foreach (int z in new[] { -12, 12 }) g.Box(x, 0, z, x, 7, z, WoodDark);
        // Rollers at each end sit level with the top of the bed.
        foreach (int z in new[] { -12, 12 }) PropKit.Cyl(g, 0, z, 1.5f, 7, 7, WoodDark, -1f); // rollers
        // The victim always uses the third skin tone, not a random one.
        var flesh = Skins[2];
        PropKit.BoxVar(g, -2, 7, -4, 2, 8, 4, RagsC, r);
        PropKit.Blob(g, 0, 8, 6, 1.6f, 1.4f, 1.6f, flesh, r);
        PropKit.Line(g, new Vector3(-2, 7, 4), new Vector3(-1, 7, 11), .5f, flesh);
        PropKit.Line(g, new Vector3(2, 7, 4), new Vector3(1, 7, 11), .5f, flesh);
        PropKit.Line(g, new Vector3(-1, 7, -4), new Vector3(-1, 7, -11), .6f, flesh);
        PropKit.Line(g, new Vector3(1, 7, -4), new Vector3(1, 7, -11), .6f, flesh);
        PropKit.Speckle(g, -6, 5, -12, 6, 8, 12, BloodWet, .2f, r);
        return Col(-6, 0, -12, 6, 7, 12);
    });

    public static PropModel Chain(int length) => Get("Chain" + length, .06f, (g, r) => {
        for (int y = 0; y < length; y++) {
            // Every two rows the links switch between an x-facing pair and a z-facing pair: y 0–1
            // along x, y 2–3 along z, and so on.
            if (y / 2 % 2 == 0) { g.Set(-1, y, 0, IronC); g.Set(1, y, 0, IronC); }
            else { g.Set(0, y, -1, IronC); g.Set(0, y, 1, IronC); }
        }
        // A 3×3 plate at the base is painted over the first link row.
        g.Box(-1, 0, -1, 1, 0, 1, IronDark);
        return null;
    });

    /// <summary>
    /// The key holds width × 10 rounded, so widths that round to the same tenth share one baked
    /// model.
    /// </summary>
    public static PropModel Bars(float width) => Get("Bars" + Mathf.RoundToInt(width * 10f), .1f, (g, r) => {
        // hw is the half-width in 0.1 voxels: width 3 → hw 15, bars at -15..15 every 3, eleven
        // bars.
        int hw = Mathf.RoundToInt(width * 5f);
        for (int x = -hw; x <= hw; x += 3) g.Box(x, 0, 0, x, 29, 0, PropKit.Jitter(IronC, r));
        // Rails at the bottom, middle and top of the 30-row grid.
        g.Box(-hw, 0, 0, hw, 0, 0, IronDark); g.Box(-hw, 29, 0, hw, 29, 0, IronDark); g.Box(-hw, 15, 0, hw, 15, 0, IronDark);
        PropKit.Speckle(g, -hw, 0, 0, hw, 29, 0, Rust, .1f, r);
        return Col(-hw, 0, -2, hw, 29, 2);
    });

    /// <summary>
    /// The key rounds width and height to whole units. A later call whose values round the same way
    /// gets the model baked for the first call's exact hw and top.
    /// </summary>
    public static PropModel Portcullis(float width, float height) => Get($"Portcullis{Mathf.RoundToInt(width)}x{Mathf.RoundToInt(height)}", .25f, (g, r) => {
        // At 0.25 voxels, hw = width × 2 covers half the width and top = height × 4 - 1 gives
        // height × 4 rows. For example, 4 × 3 → hw 8, top 11.
        int hw = Mathf.RoundToInt(width * 2f), top = Mathf.RoundToInt(height * 4f) - 1;
        // Each bar gets a tip one voxel below y=0, so the grid hangs its points below the origin.
        for (int x = -hw; x <= hw; x += 3) { g.Box(x, 0, 0, x, top, 0, PropKit.Jitter(IronC, r)); g.Set(x, -1, 0, IronDark); } // bars + spike tips
        // Crossbars every 5 rows from y=2.
        for (int y = 2; y <= top; y += 5) g.Box(-hw, y, 0, hw, y, 0, IronDark);
        PropKit.Speckle(g, -hw, -1, 0, hw, top, 0, Rust, .15f, r);
        return Col(-hw, -1, -1, hw, top, 1);
    });

    // ---------------------------------------------------------------- outdoors

    public static PropModel Cart() => Get("Cart", .1f, (g, r) => {
        PropKit.BoxVar(g, -6, 5, -12, 6, 6, 12, WoodC, r);
        g.Box(-6, 7, -12, -6, 10, 12, WoodDark); g.Box(6, 7, -12, 6, 10, 12, WoodDark); g.Box(-6, 7, 12, 6, 10, 12, WoodDark);
        for (int s = -1; s <= 1; s += 2) // wheels
            for (int y = -5; y <= 5; y++) for (int z = -5; z <= 5; z++) {
                float d = Mathf.Sqrt(y * y + z * z);
                if (d <= 5.2f && (d > 4f || y == 0 || z == 0)) g.Set(s * 7, y + 5, z - 6, WoodDark);
            }
        // The shaft runs forward from the bed to z=-24, outside the collider.
        g.Box(-1, 4, -24, 1, 5, -12, WoodDark); // shaft
        return Col(-7, 0, -12, 7, 10, 12);
    });

    public static PropModel Well() => Get("Well", .125f, (g, r) => {
        // Stone ring at radius 8 with inner value 6, one jittered layer per row up to y=7.
        for (int y = 0; y <= 7; y++) PropKit.Cyl(g, 0, 0, 8f, y, y, PropKit.Jitter(StoneC, r), 6f);
        // The Void disc on the floor inside the ring reads as the dark shaft.
        PropKit.Cyl(g, 0, 0, 6f, 0, 0, Void, -1f);
        foreach (int s in new[] { -1, 1 }) g.Box(s * 7, 8, 0, s * 7, 24, 0, WoodDark); // posts
        // Each roof row narrows by one voxel per side: y=24 spans ±9, y=29 spans ±4.
        for (int y = 24; y <= 29; y++) g.Box(-9 + (y - 24), y, -4, 9 - (y - 24), y, 4, PropKit.Jitter(WoodC, r)); // roof
        g.Box(-7, 18, 0, 7, 18, 0, WoodC); // crank beam
        g.Box(0, 10, 0, 0, 17, 0, PropKit.Hex(0x5A4A30)); // rope
        g.Box(-1, 8, -1, 1, 10, 1, WoodDark); // bucket
        PropKit.Speckle(g, -9, 0, -9, 9, 8, 9, MossC, .25f, r);
        // The collider only covers the stone ring, not the posts or roof.
        return Col(-8, 0, -8, 8, 8, 8);
    });

    public static PropModel Anvil() => Get("Anvil", .1f, (g, r) => {
        PropKit.BoxVar(g, -3, 0, -3, 3, 4, 3, WoodDark, r);
        PropKit.BoxVar(g, -2, 5, -2, 2, 6, 2, IronDark, r);
        PropKit.BoxVar(g, -3, 7, -5, 3, 9, 4, IronC, r);
        g.Box(-1, 8, -8, 1, 9, -6, IronC); // horn
        return null;
    });

    public static PropModel Gallows() => Get("Gallows", .125f, (g, r) => {
        PropKit.BoxVar(g, -20, 0, -10, 20, 8, 10, WoodC, r); // platform
        // Four steps descend toward -z: each one is 3 deeper in front and 2 lower than the last
        // (heights 6, 4, 2, 0).
        for (int i = 0; i < 4; i++) PropKit.BoxVar(g, -5, 0, -12 - i * 3, 5, 6 - i * 2, -10 - i * 3, WoodC, r); // steps
        foreach (int x in new[] { -18, 18 }) g.Box(x, 9, 4, x + 1, 45, 5, WoodDark); // uprights
        g.Box(-20, 45, 4, 21, 46, 5, WoodDark); // beam
        foreach (int s in new[] { -1, 1 }) PropKit.Line(g, new Vector3(s * 18, 38, 4), new Vector3(s * 12, 45, 4), .7f, WoodDark); // braces
        // The trapdoor overwrites the middle of the platform's top row with Void.
        Box(g, -3, 8, -2, 3, 8, 2, Void); // trapdoor
        return Col(-20, 0, -10, 20, 8, 10);
    });

    /// <summary>
    /// Thin wrapper that forwards to PropGrid.Box with the same arguments.
    /// </summary>
    static void Box(PropGrid g, int x0, int y0, int z0, int x1, int y1, int z1, Color c) {
        g.Box(x0, y0, z0, x1, y1, z1, c);
    }

    public static PropModel DeadTree(int v) => Get("DeadTree" + v, .2f, (g, r) => {
        // Height 26–41 voxels, with the crown offset up to ±3 in x and z.
        int h = 26 + r.Next(0, 16);
        float lx = PropKit.RF(r, -3f, 3f), lz = PropKit.RF(r, -3f, 3f);
        var top = new Vector3(lx, h, lz);
        for (int i = 0; i < 5; i++) { // roots
            float a = i * Mathf.PI * 2f / 5f + PropKit.RF(r, -.3f, .3f);
            // Five roots at about 72° apart, each jittered by ±0.3 rad, run from y=2 down to the
            // ground 5 voxels out.
            PropKit.LineVar(g, new Vector3(0, 2, 0), new Vector3(Mathf.Cos(a) * 5, 0, Mathf.Sin(a) * 5), 1f, Bark, r);
        }
        // Odd variants get a trunk 0.6 thicker at the base.
        float w = 2f + v % 2 * .6f;
        int segs = 6;
        var prev = Vector3.zero;
        for (int k = 1; k <= segs; k++) { // trunk
            float t = (float)k / segs;
            // Lean grows with t², so the trunk stays upright low and bends near the top. Each
            // joint is also nudged by ±0.6.
            var p = new Vector3(lx * t * t + PropKit.RF(r, -.6f, .6f), h * t, lz * t * t + PropKit.RF(r, -.6f, .6f));
            // Thickness tapers from w to 0.6, and segments alternate between two bark colours.
            PropKit.LineVar(g, prev, p, Mathf.Lerp(w, .6f, t), k % 2 == 0 ? Bark : BarkGrey, r);
            // Branches start where t > 0.35, i.e. segments 3–6 of 6. Their length shrinks from 12
            // to 6 and their thickness from 1.1 to 0.5 higher up.
            if (t > .35f) Branch(g, r, p, Mathf.Lerp(12f, 6f, t), 2, Mathf.Lerp(1.1f, .5f, t));
            prev = p;
        }
        Branch(g, r, top, 6f, 2, .5f);
        // The collider only wraps the base of the trunk, up to 8 voxels.
        return Col(-2, 0, -2, 2, 8, 2);
    }, v);

    static void Branch(PropGrid g, System.Random r, Vector3 from, float length, int depth, float thickness) {
        // Depth 2 always makes two limbs; depth 1 makes one or two.
        int n = depth == 2 ? 2 : r.Next(1, 3);
        for (int i = 0; i < n; i++) {
            float a = PropKit.RF(r, 0f, Mathf.PI * 2f), rise = PropKit.RF(r, .15f, .8f);
            var dir = new Vector3(Mathf.Cos(a), rise, Mathf.Sin(a)).normalized;
            // The midpoint is jittered, with a downward bias in y (-1.5 to 0.5), so each limb
            // kinks and sags.
            var mid = from + dir * length * .5f + new Vector3(PropKit.RF(r, -1f, 1f), PropKit.RF(r, -1.5f, .5f), PropKit.RF(r, -1f, 1f));
            var end = from + dir * length;
            PropKit.LineVar(g, from, mid, thickness, Bark, r);
            // The outer half is 0.4 thinner, clamped at 0.
            PropKit.LineVar(g, mid, end, Mathf.Max(0f, thickness - .4f), Bark, r);
            // Recursion stops at depth 1, so a depth-2 call draws two limbs, each ending in 1–2
            // twigs at 55% length and 0.5 thinner.
            if (depth > 1) Branch(g, r, end, length * .55f, depth - 1, Mathf.Max(0f, thickness - .5f));
        }
    }

    public static PropModel Crow() => Get("Crow", .05f, (g, r) => {
        Color body = PropKit.Hex(0x111014), head = PropKit.Hex(0x1C1A26), beak = PropKit.Hex(0x2A2A2A);
        PropKit.Blob(g, 0, 4, 0, 2f, 2f, 3f, body, r);
        PropKit.Blob(g, 0, 7, -2.5f, 1.4f, 1.4f, 1.4f, head, r);
        g.Box(0, 7, -5, 0, 7, -4, beak);
        g.SetM(1, 8, -3, EyeRed);
        g.Box(0, 4, 3, 0, 5, 6, body); // tail
        // Two single-voxel legs at ground level under the body.
        g.SetM(1, 0, 0, beak); g.SetM(1, 1, 0, beak); // legs
        return null;
    });

    public static PropModel Bell() => Get("Bell", .125f, (g, r) => {
        Color bronze = PropKit.Hex(0x5C4320), bronzeDark = PropKit.Hex(0x3B2A14);
        for (int y = 0; y <= 13; y++) {
            // Radius shrinks from 7 at the mouth to 3.5 at the top along √t, so it narrows quickly
            // low and slowly high. Halfway up, y=6.5, it is about 4.5.
            float t = y / 13f, rad = Mathf.Lerp(7f, 3.5f, Mathf.Sqrt(t));
            // Every fourth row is a dark band. Rows below 11 are hollow shells with walls about
            // 1.2 thick, and rows 11–13 are solid to close the top.
            PropKit.Cyl(g, 0, 0, rad, y, y, y % 4 == 0 ? bronzeDark : PropKit.Jitter(bronze, r), y < 11 ? rad - 1.2f : -1f);
        }
        g.Box(-1, 14, -1, 1, 16, 1, bronzeDark); // crown
        g.Box(0, 2, 0, 0, 12, 0, IronDark); // clapper
        PropKit.Blob(g, 0, 2, 0, 1.3f, 1.3f, 1.3f, IronDark, r);
        PropKit.Speckle(g, -8, 0, -8, 8, 14, 8, PropKit.Hex(0x2E4A3A), .15f, r); // verdigris
        return null;
    });

    public static PropModel Altar() => Get("Altar", .1f, (g, r) => {
        PropKit.BoxVar(g, -10, 0, -5, 10, 9, 5, StoneDark, r);
        PropKit.BoxVar(g, -11, 9, -6, 11, 10, 6, StoneC, r);
        PropKit.Speckle(g, -11, 9, -6, 11, 10, 6, BloodWet, .35f, r);
        // Seven candles along the back edge at x -9..9 every 3, with random heights 2–5.
        for (int x = -9; x <= 9; x += 3) { int h = r.Next(2, 6); g.Box(x, 11, 4, x, 10 + h, 4, Wax); g.Set(x, 11 + h, 4, Flame); }
        PropKit.Blob(g, 0, 12, 0, 2f, 1.8f, 2.2f, BoneC, r);
        g.Set(-1, 12, -2, Socket); g.Set(1, 12, -2, Socket);
        return Col(-11, 0, -6, 11, 10, 6);
    });

    public static PropModel Watcher() => Get("Watcher", .1f, (g, r) => {
        Color robe = PropKit.Hex(0x080707), robeDark = PropKit.Hex(0x110E0E), pale = PropKit.Hex(0xBDB4A4);
        for (int s = -1; s <= 1; s += 2) g.Box(s, 0, 0, s, 14, 0, robe);
        for (int y = 8; y <= 26; y++) {
            // The robe skirt narrows from half-width 5 at y=8 toward 4 by y=11. From y=14 up it is
            // a fixed narrow 2.
            int w = y < 14 ? 4 - (y - 8) / 3 + 1 : 2;
            // Darker voxels in the skirt fall where (y + w) % 3 == 0, striping the lower robe.
            g.Box(-w, y, -1, w, y, 1, y < 14 && (y + w) % 3 == 0 ? robeDark : robe);
        }
        // About 60% of hem columns hang down to a random 6–8.
        for (int x = -5; x <= 5; x++) if (r.NextDouble() < .6) g.Box(x, 6 + r.Next(0, 3), 0, x, 9, 0, robe); // tattered hem
        for (int s = -1; s <= 1; s += 2) { // long arms + pale fingers
            PropKit.Line(g, new Vector3(s * 3, 25, 0), new Vector3(s * 4, 15, -1), 0, robe);
            PropKit.Line(g, new Vector3(s * 4, 15, -1), new Vector3(s * 4, 9, -2), 0, robe);
            g.Set(s * 4, 8, -2, pale); g.Set(s * 5, 8, -2, pale);
        }
        g.Box(-2, 27, -1, 2, 33, 1, robe); // hood
        g.Box(-1, 28, -2, 1, 32, -2, pale); g.Box(-2, 29, -2, 2, 31, -2, pale); // face
        // Void eye holes are set in the face layer, with the glowing eyes one voxel in front at
        // z=-3.
        g.Set(-1, 31, -2, Void); g.Set(1, 31, -2, Void);
        g.Set(-1, 31, -3, EyeGlow); g.Set(1, 31, -3, EyeGlow);
        g.Box(-1, 29, -2, 1, 29, -2, Void);
        return null;
    });

    // ---------------------------------------------------------------- hell & portal

    public static PropModel BoneSpire(int v) => Get("BoneSpire" + v, .25f, (g, r) => {
        // Height 30–47 voxels, with the tip leaning up to ±6 in x and z, applied by t² like
        // DeadTree.
        int h = 30 + r.Next(0, 18);
        float lx = PropKit.RF(r, -6f, 6f), lz = PropKit.RF(r, -6f, 6f);
        for (int y = 0; y <= h; y++) {
            // Each row's radius tapers from 4.2 at the base to 0.4 at the tip.
            float t = (float)y / h, rad = Mathf.Lerp(4.2f, .4f, t);
            float x = lx * t * t, z = lz * t * t;
            // Every fifth row is a dark band.
            PropKit.Cyl(g, x, z, rad, y, y, y % 5 == 0 ? BoneDark : PropKit.Jitter(BoneC, r), -1f);
            // Paired rib spurs come out on rows where y % 6 == 3, but only below 80% of the
            // height.
            if (y % 6 == 3 && y < h * .8f) // rib spurs
                for (int s = -1; s <= 1; s += 2) PropKit.Line(g, new Vector3(x + s * rad, y, z), new Vector3(x + s * (rad + 4f), y + 3, z - 2f), 0, BoneC);
        }
        // The rock base is drawn last, over the spire's lowest rows.
        PropKit.Blob(g, 0, 2, 0, 5f, 2f, 5f, HellRockC, r);
        // The collider is a fixed base box, not the full leaning spire.
        return Col(-3, 0, -3, 3, 16, 3);
    }, v);

    public static PropModel BloodSeal() => Get("BloodSeal", .1f, (g, r) => {
        Color glow = PropKit.Glow(PropKit.Hex(0xE01010)), dim = PropKit.Glow(PropKit.Hex(0x7A0606)), back = PropKit.Hex(0x1A0303);
        // The grid is centred at y=16: radius 14–16 is a glowing ring at z=0, and everything
        // inside is a dark backing one layer behind at z=1.
        for (int x = -16; x <= 16; x++) for (int y = 0; y <= 32; y++) {
            float d = Mathf.Sqrt(x * x + (y - 16) * (y - 16));
            if (d <= 16f && d > 14f) g.Set(x, y, 0, glow);
            else if (d <= 14f) g.Set(x, y, 1, back);
        }
        // The crossbar sits low (y 9–10) on the upright running y 4–27.
        g.Box(-1, 4, 0, 1, 27, 0, glow); g.Box(-8, 9, 0, 8, 10, 0, glow); // inverted cross
        // Eye outline: o = round(√(36 - x²) × 0.5) gives 3 at x=0 and 0 at x=±6. The points (x, 20
        // ± o) trace a flattened lens around y=20.
        for (int x = -6; x <= 6; x++) { int o = Mathf.RoundToInt(Mathf.Sqrt(36 - x * x) * .5f); g.Set(x, 20 + o, 0, dim); g.Set(x, 20 - o, 0, dim); } // eye
        g.Box(-1, 19, 0, 1, 21, 0, glow);
        // Thirty dim sparks at random spots on the seal face.
        for (int i = 0; i < 30; i++) g.Set(r.Next(-12, 13), r.Next(3, 30), 0, dim);
        return null;
    });

    public static PropModel Bonfire(int v) => Get("Bonfire" + v, .1f, (g, r) => {
        for (int i = 0; i < 6; i++) { // logs
            // Six logs at 60° steps, each jittered by ±0.2 rad, lean from radius 6 on the ground
            // into the centre at y=4.
            float a = i * Mathf.PI / 3f + PropKit.RF(r, -.2f, .2f);
            PropKit.Line(g, new Vector3(Mathf.Cos(a) * 6, 0, Mathf.Sin(a) * 6), new Vector3(Mathf.Cos(a) * 1, 4, Mathf.Sin(a) * 1), .8f, PropKit.Jitter(PropKit.Hex(0x1E1610), r));
        }
        PropKit.Cyl(g, 0, 0, 4f, 0, 0, Coal, -1f);
        for (int i = 0; i < 14; i++) {
            int x = r.Next(-3, 4), z = r.Next(-3, 4), h = r.Next(4, 13);
            // Flame columns span y 1 to h-1: rows below 4 are hot, the top two are red and the
            // rest are the base flame.
            for (int y = 1; y < h; y++) g.Set(x, y, z, y > h - 3 ? FlameRed : y < 4 ? FlameHot : Flame);
        }
        // Variant 2 adds a skull beside the fire.
        if (v == 2) { PropKit.Blob(g, 5, 1, 2, 1.6f, 1.4f, 1.7f, BoneC, r); g.Set(4, 1, 0, Socket); g.Set(6, 1, 0, Socket); }
        return Col(-3, 0, -3, 3, 4, 3);
    }, v);

    public static PropModel ChargeTorchPost() => Get("ChargeTorchPost", .1f, (g, r) => {
        PropKit.BoxVar(g, -6, 0, -6, 6, 2, 6, StoneC, r); // stepped plinth
        PropKit.BoxVar(g, -5, 3, -5, 5, 5, 5, StoneDark, r);
        PropKit.BoxVar(g, -4, 6, -4, 4, 7, 4, StoneC, r);
        PropKit.Speckle(g, -6, 0, -6, 6, 7, 6, MossC, .15f, r);
        // The post is 5×5 and runs from y 8 to 113, one jittered wood row at a time.
        for (int y = 8; y <= 113; y++) g.Box(-2, y, -2, 2, y, 2, PropKit.Jitter(WoodDark, r)); // post
        // Iron bands every 8 rows from y=11.
        for (int y = 11; y <= 113; y += 8) g.Box(-3, y, -3, 3, y + 1, 3, IronDark); // bands
        PropKit.Cyl(g, 0, 0, 3f, 114, 114, IronC, -1f);
        foreach (int y in new[] { 24, 27, 30 }) { // bowl rings
            // Bowl rings at 24, 27 and 30, shifted up by 91 to rows 115, 118 and 121. Their radius
            // widens from 3 to 4.5.
            float rad = Mathf.Lerp(3f, 4.5f, (y - 24) / 6f);
            PropKit.Cyl(g, 0, 0, rad, y + 91, y + 91, IronDark, rad - 1f);
        }
        for (int i = 0; i < 8; i++) { // prongs
            float a = i * Mathf.PI / 4f;
            // Eight prongs at 45° flare from radius 3 at y=115 to radius 4.5 at y=121.
            PropKit.Line(g, new Vector3(Mathf.Cos(a) * 3, 115, Mathf.Sin(a) * 3), new Vector3(Mathf.Cos(a) * 4.5f, 121, Mathf.Sin(a) * 4.5f), 0, IronDark);
        }
        PropKit.Cyl(g, 0, 0, 2.6f, 115, 116, PropKit.Hex(0x15110D), -1f); // cold ash
        PropKit.Blob(g, 0, 117, 0, 2.2f, 1f, 2.2f, PropKit.Hex(0x1C1712), r);
        PropKit.Blob(g, 1, 118, -1, 1.2f, 1.1f, 1.3f, BoneC, r);
        g.Set(0, 118, -2, Socket); g.Set(2, 118, -2, Socket);
        // The collider spans the post's full height, up to the prong tips at y=121.
        return Col(-3, 0, -3, 3, 121, 3);
    });

    /// <summary>
    /// Tufts use a smaller voxel and a smaller footprint. Both rarity and tuft are in the key, so
    /// each pairing bakes once.
    /// </summary>
    public static PropModel TorchFire(int rarity, bool tuft) => Get($"TorchFire{rarity}{(tuft ? "t" : "")}", tuft ? .07f : .1f, (g, r) => {
        // Rarity is clamped into the palette range, so values below 0 use palette 0 and values
        // above 3 use palette 3.
        var pal = TorchFires[Mathf.Clamp(rarity, 0, TorchFires.Length - 1)];
        // Full fires drop 28 columns in radius 4, with heights 6–15. Tufts drop 7 in radius 2,
        // with heights 3–8.
        int rad = tuft ? 2 : 4, count = tuft ? 7 : 28, minH = tuft ? 3 : 6, maxH = tuft ? 9 : 16;
        for (int i = 0; i < count; i++) {
            int x = r.Next(-rad, rad + 1), z = r.Next(-rad, rad + 1);
            // Columns outside the disc are skipped rather than redrawn, so fewer than count
            // columns may be drawn. For rad 4, any x² + z² above 17 is dropped.
            if (x * x + z * z > rad * rad + 1) continue;
            int h = r.Next(minH, maxH);
            // Rows below 3 use the hot core colour, the top two rows the tip colour, and the rest
            // the body colour.
            for (int y = 0; y < h; y++) g.Set(x, y, z, y > h - 3 ? pal[2] : y < 3 ? pal[1] : pal[0]);
        }
        // The seed is unique for each rarity and tuft pair: rarity × 2 plus 1 for a tuft.
        return null;
    }, rarity * 2 + (tuft ? 1 : 0));

    public static PropModel TorchRingArc() => Get("TorchRingArc", .1f, (g, r) => {
        for (int i = 0; i < 4; i++) {
            // Four stones at angle steps of -1.5, -0.5, 0.5 and 1.5 × 2π/96, so the arc is centred
            // on the +x axis.
            float a = (i - 1.5f) * Mathf.PI * 2f / 96f;
            // Each stone sits on a circle of radius 122 voxels, 12.2 units at this voxel size.
            int x = Mathf.RoundToInt(Mathf.Cos(a) * 122f), z = Mathf.RoundToInt(Mathf.Sin(a) * 122f);
            // Even stones are raised one row higher and lighter than odd ones.
            PropKit.BoxVar(g, x - 1, 0, z - 1, x + 1, i % 2 == 0 ? 1 : 0, z + 1, i % 2 == 0 ? StoneC : StoneDark, r);
        }
        return null;
    });

    public static PropModel Door() => Get("Door", .1f, (g, r) => {
        // Plank shade cycles every three columns: x -15..-13 → -1, -12..-10 → 0, -9..-7 → 1, then
        // it repeats.
        for (int x = -15; x <= 14; x++) g.Box(x, 0, 0, x, 44, 1, PropKit.Shade(WoodC, (x + 15) / 3 % 3 - 1)); // planks
        // Straps at y 6, 23 and 40 on the front face.
        for (int y = 6; y <= 40; y += 17) g.Box(-15, y, -1, 14, y + 1, -1, IronDark); // straps
        g.Box(9, 20, -2, 10, 22, -2, IronC); // handle
        PropKit.Speckle(g, -15, 0, -1, 14, 44, 1, BloodC, .03f, r);
        return null;
    });

    public static PropModel HangingTree() => Get("HangingTree", .2f, (g, r) => {
        for (int i = 0; i < 6; i++) { // roots
            float a = i * Mathf.PI / 3f + PropKit.RF(r, -.3f, .3f);
            // Six roots at about 60° apart, each jittered by ±0.3 rad.
            PropKit.LineVar(g, new Vector3(0, 3, 0), new Vector3(Mathf.Cos(a) * 7, 0, Mathf.Sin(a) * 7), 1.4f, Bark, r);
        }
        PropKit.LineVar(g, Vector3.zero, new Vector3(-1, 20, .5f), 3f, Bark, r); // trunk
        PropKit.LineVar(g, new Vector3(-1, 20, .5f), new Vector3(-3, 44, 1), 2f, BarkGrey, r);
        // The limb runs out along +x at about y 32, then droops to 31 and kinks up at the end.
        PropKit.LineVar(g, new Vector3(0, 30, 0), new Vector3(14, 32, 0), 1.6f, Bark, r); // hanging limb
        PropKit.LineVar(g, new Vector3(14, 32, 0), new Vector3(30, 31, 0), 1.1f, Bark, r);
        PropKit.LineVar(g, new Vector3(30, 31, 0), new Vector3(36, 34, 1), .6f, Bark, r);
        for (int i = 0; i < 5; i++) { // side branches
            // Five side branches start high on the trunk (y 26–42). Each has a thicker first half
            // and a tapering twig.
            var from = new Vector3(PropKit.RF(r, -3f, 0f), PropKit.RF(r, 26f, 42f), PropKit.RF(r, -1f, 1f));
            float a = PropKit.RF(r, 0f, Mathf.PI * 2f);
            var mid = from + new Vector3(Mathf.Cos(a) * PropKit.RF(r, 8f, 14f), PropKit.RF(r, 2f, 10f), Mathf.Sin(a) * PropKit.RF(r, 8f, 14f));
            PropKit.LineVar(g, from, mid, .8f, Bark, r);
            PropKit.LineVar(g, mid, mid + new Vector3(PropKit.RF(r, -5f, 5f), PropKit.RF(r, 1f, 5f), PropKit.RF(r, -5f, 5f)), 0f, Bark, r);
        }
        // The collider wraps the trunk up to y=30.
        return Col(-3, 0, -3, 2, 30, 3);
    });

    public static PropModel PortalRing() => Get("PortalRing", .25f, (g, r) => {
        Color glow = PropKit.Glow(PropKit.Hex(0xA040FF)), hot = PropKit.Glow(PropKit.Hex(0xE070FF)), rim = PropKit.Hex(0x1A0628);
        for (int x = -27; x <= 27; x++) for (int z = -27; z <= 27; z++) {
            float d = Mathf.Sqrt(x * x + z * z);
            // The glowing band is 23.5 < d ≤ 26.5, with about 30% hot voxels.
            if (d <= 26.5f && d > 23.5f) g.Set(x, 0, z, r.NextDouble() < .3 ? hot : glow);
            // The outer rim is one row up. About half its cells are filled, so the edge is broken.
            if (d <= 27.5f && d > 26.5f && r.NextDouble() < .5) g.Set(x, 1, z, rim);
        }
        return null;
    });

    public static PropModel PortalCore() => Get("PortalCore", .25f, (g, r) => {
        Color dark = PropKit.Hex(0x0C0012), swirl = PropKit.Glow(PropKit.Hex(0x6A1AB0)), spark = PropKit.Glow(PropKit.Hex(0xF2C6FF));
        for (int x = -24; x <= 24; x++) for (int z = -24; z <= 24; z++) {
            float d = Mathf.Sqrt(x * x + z * z);
            // The disc's cut-off of 23.5 matches the inner edge of PortalRing's band.
            if (d > 23.5f) continue;
            // sin(3θ + 0.35d) curls three arms outward as the distance grows. Cells where the sine
            // exceeds 0.75 are drawn as swirl.
            float s = Mathf.Sin(Mathf.Atan2(z, x) * 3f + d * .35f); // spiral arms
            // Non-swirl cells are dark, except about 1% sparks.
            g.Set(x, 0, z, s > .75f ? swirl : r.NextDouble() < .01 ? spark : dark);
        }
        return null;
    });

    public static PropModel PortalVeil() => Get("PortalVeil", .25f, (g, r) => {
        Color glow = PropKit.Glow(PropKit.Hex(0x3A0404)), hot = PropKit.Glow(PropKit.Hex(0x8A1206)), dark = PropKit.Hex(0x120202);
        for (int x = -27; x <= 27; x++) for (int y = 0; y <= 106; y++) {
            // fx and fy are the cell position in world units at the 0.25 voxel size.
            float fy = y * .25f, fx = x * .25f;
            // Below fy 20 (y < 80) the shape is a column with |fx| < 6.9. Above it is a half-disc
            // of radius 6.9 (6.9² = 47.61) centred at fy 20, topping out near fy 26.9, within the
            // 106-row loop.
            if (fy < 20f ? Mathf.Abs(fx) < 6.9f : fx * fx + (fy - 20f) * (fy - 20f) < 47.61f) { // arched doorway
                double n = r.NextDouble();
                // About 6% of cells are hot, 44% glow and the rest are dark.
                g.Set(x, y, 0, n < .06 ? hot : n < .5 ? glow : dark);
            }
        }
        return null;
    });

    public static PropModel FloatingRock(int v) => Get("FloatingRock" + v, .25f, (g, r) => {
        // The ellipse grows with the variant: v=0 is 8 × 7, v=1 is 11 × 9.
        float rx = 8 + v * 3, rz = 7 + v * 2;
        for (int x = -(int)rx; x <= rx; x++) for (int z = -(int)rz; z <= rz; z++) {
            // Normalised elliptical distance: 0 at the centre, 1 on the rim.
            float d = Mathf.Sqrt(x * x / (rx * rx) + z * z / (rz * rz));
            if (d > 1f) continue;
            // The flat top is at y 14 or 15 per column.
            int top = 14 + r.Next(0, 2);
            // The underside drops deepest at the centre: for v=0, 14 - 8 × 1.3 = 3.6, plus noise.
            // It rises to the top at the rim, so the rock hangs as a downward point. Only the top
            // row gets the lighter crust colour, and about 5% of voxels are lava.
            for (int y = Mathf.RoundToInt(14f - (1f - d) * (rx * 1.3f) + PropKit.RF(r, -1f, 1f)); y <= top; y++)
                g.Set(x, y, z, r.NextDouble() < .05 ? Lava : PropKit.Jitter(y > top - 1 ? PropKit.Hex(0x241614) : HellRockC, r));
        }
        return null;
    }, v);
}
}
