/*
 * Builds the visual pieces of a celebration and animates them over the stage's time value s.T. The
 * CelebrationStage part supplies shared helpers: cached unlit materials, factories that create
 * mesh, quad and prop objects under Root, per-renderer colour through one shared
 * MaterialPropertyBlock, camera-facing placement, and one-shot lightning and light pops.
 * CelebrationLayer declares four empty hooks, and Sigil, Aura, Halo, Column and Vortex each build
 * their objects in Begin and then call Tick(s, 0f), so the first frame already has positions and
 * colours. Tick recomputes transforms and tints from s.T every frame. In Sigil, Aura, Halo and
 * Column, Climax only sets a pulse value to 1, which Tick then drains.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    public static partial class BuildCelebrations
    {
        public sealed partial class CelebrationStage
        {
            /// <summary>
            /// Cached property id for "_Color". Tint writes colours through this id on a property
            /// block, so the shared materials themselves are never modified.
            /// </summary>
            static readonly int ColorId = Shader.PropertyToID("_Color");

            /// <summary>
            /// Each getter builds its material with Unlit on first read and stores it in the
            /// backing field, so later reads return the same instance. The check uses
            /// UnityEngine.Object equality, so a material that has been destroyed also counts as
            /// null and is rebuilt.
            /// </summary>
            public Material DotMat    => dot    != null ? dot    : (dot    = Unlit("Glow",    Shapes.SoftDot,     3003));
            public Material DiscMat   => disc   != null ? disc   : (disc   = Unlit("Disc",    ComicTheme.DiscTex, 2999));
            public Material StreakMat => streak != null ? streak : (streak = Unlit("Streaks", AuraShapes.Streaks, 3000));
            public Material FlameMat  => flame  != null ? flame  : (flame  = Unlit("Flame",   null,               3002));

            /// <summary>
            /// Records an object in owned. Null is ignored, so callers can pass a result straight
            /// in without checking it. Aura registers its runtime glow material here.
            /// </summary>
            public void Own(UnityEngine.Object o)
            {
                if (o != null) owned.Add(o);
            }

            /// <summary>
            /// Records a GameObject in attached and ignores null. Aura uses this for glow copies it
            /// parents under the model's renderers, which sit outside Root.
            /// </summary>
            public void Attach(GameObject g)
            {
                if (g != null) attached.Add(g);
            }

            /// <summary>
            /// Creates a new object holding the given mesh and material. With no parent it goes
            /// under Root. Passing false to SetParent keeps the local transform at identity
            /// relative to the parent. Shadows are turned off, and the renderer is handed back so
            /// callers can Tint it each frame.
            /// </summary>
            public Transform Make(string name, Mesh mesh, Material mat, out Renderer r, Transform parent = null)
            {
                var g = new GameObject(name);
                g.transform.SetParent(parent != null ? parent : Root, false);
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr      = g.AddComponent<MeshRenderer>();
                mr.sharedMaterial    = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows    = false;
                r = mr;
                return g.transform;
            }

            /// <summary>
            /// Same as Make, but builds a quad through Prims.Make, always under Root, and then
            /// replaces its material with mat.
            /// </summary>
            public Transform Quad(string name, Material mat, out Renderer r)
            {
                GameObject g = Prims.Make(PrimitiveType.Quad, Color.white, Root, name, false, false);
                r = g.GetComponent<Renderer>();
                r.sharedMaterial    = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows    = false;
                return g.transform;
            }

            /// <summary>
            /// Sets only _Color on this one renderer, so many objects can share one material yet
            /// show different colours. A null renderer is skipped, which covers optional parts that
            /// were never created, such as Sigil runes or rays when their count is 0. The block is
            /// created once and reused for every call.
            /// </summary>
            public void Tint(Renderer r, Color c)
            {
                if (r == null) return;
                if (block == null) block = new MaterialPropertyBlock();
                block.SetColor(ColorId, c);
                r.SetPropertyBlock(block);
            }

            /// <summary>
            /// Turns a quad to the camera's forward direction around the vertical axis only, so it
            /// stays upright. Without a camera it uses Facing. If that direction is nearly
            /// vertical, world forward is used instead, because LookRotation cannot use a zero
            /// vector. The centre is raised by half the height so the quad's bottom edge sits on
            /// foot: with height 45, the centre lands 22.5 above foot.
            /// </summary>
            public void Billboard(Transform t, Vector3 foot, float width, float height)
            {
                Camera cam  = Cam;
                Vector3 fwd = cam != null ? cam.transform.forward : Facing;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
                t.SetPositionAndRotation(foot + Vector3.up * (height * 0.5f), Quaternion.LookRotation(fwd));
                t.localScale = new Vector3(Mathf.Max(0.001f, width), Mathf.Max(0.001f, height), 1f);
            }

            /// <summary>
            /// Unlike Billboard, this keeps the camera's full rotation including pitch and centres
            /// the quad on at. Without a camera it looks along -Facing. Scale is uniform and never
            /// below 0.001.
            /// </summary>
            public void Face(Transform t, Vector3 at, float size)
            {
                Camera cam = Cam;
                t.SetPositionAndRotation(at, cam != null ? Quaternion.LookRotation(cam.transform.forward)
                                                         : Quaternion.LookRotation(-Facing));
                t.localScale = Vector3.one * Mathf.Max(0.001f, size);
            }

            /// <summary>
            /// Builds one piece of the given shape. Flame and Ring return early: they use emissive
            /// materials tinted above the base colour (×1.4 and ×1.5) and a uniform scale. The
            /// other shapes are coloured when created and get per-axis proportions times size. The
            /// scale is returned through out rather than applied, so the caller decides when the
            /// piece grows; Swarm first sets it to zero.
            /// </summary>
            public Transform Prop(Piece p, Color c, float size, out Renderer r, out Vector3 scale)
            {
                Transform t;
                switch (p)
                {
                    case Piece.Flame:
                        t = Make("Flame", FlameShapes.Flame(3, 2f), FlameMat, out r);
                        Tint(r, c * 1.4f);
                        scale = Vector3.one * size;
                        return t;
                    case Piece.Ring:
                        t = Make("Ring", AuraShapes.Halo, BeamMat, out r);
                        Tint(r, c * 1.5f);
                        scale = Vector3.one * size;
                        return t;
                    case Piece.Spike:
                        t = Shapes.Make(Shapes.Cone, c, Root, "Spike", true).transform;
                        scale = new Vector3(0.45f, 1.4f, 0.45f) * size;
                        break;
                    case Piece.Fin:
                        t = Shapes.Make(Shapes.Wedge, c, Root, "Fin", true).transform;
                        scale = new Vector3(0.18f, 1f, 1.2f) * size;
                        break;
                    default:
                        // Every shape without its own case falls through to a primitive chosen by
                        // PrimitiveOf, and the object is named after the enum value.
                        t = Prims.Make(PrimitiveOf(p), c, Root, p.ToString(), false, true).transform;
                        scale = ProportionsOf(p) * size;
                        break;
                }
                r = t.GetComponent<Renderer>();
                // Shadows are switched off only when the created object has a renderer.
                if (r != null)
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows    = false;
                }
                return t;
            }

            /// <summary>
            /// Orb and Bee become spheres, Coin, Rod and Pin become cylinders, and every other
            /// shape becomes a cube.
            /// </summary>
            static PrimitiveType PrimitiveOf(Piece p)
            {
                switch (p)
                {
                    case Piece.Orb:
                    case Piece.Bee:
                        return PrimitiveType.Sphere;
                    case Piece.Coin:
                    case Piece.Rod:
                    case Piece.Pin:
                        return PrimitiveType.Cylinder;
                    default:
                        return PrimitiveType.Cube;
                }
            }

            /// <summary>
            /// Per-axis proportions applied on top of the primitive. For example, Blade at size 0.5
            /// becomes (0.11, 0.03, 0.75). Any shape without an entry keeps Vector3.one.
            /// </summary>
            static Vector3 ProportionsOf(Piece p)
            {
                switch (p)
                {
                    case Piece.Blade:   return new Vector3(0.22f, 0.06f, 1.5f);
                    case Piece.Coin:    return new Vector3(1f,    0.1f,  1f);
                    case Piece.Feather: return new Vector3(0.35f, 0.04f, 1.3f);
                    case Piece.Rod:     return new Vector3(0.09f, 1.1f,  0.09f);
                    case Piece.Shard:   return new Vector3(0.45f, 0.12f, 0.9f);
                    case Piece.Card:    return new Vector3(0.7f,  1f,    0.05f);
                    case Piece.Bone:    return new Vector3(0.24f, 1.2f,  0.24f);
                    case Piece.Frame:   return new Vector3(1.3f,  1f,    0.06f);
                    case Piece.Bee:     return new Vector3(0.8f,  0.7f,  1f);
                    case Piece.Pin:     return new Vector3(0.38f, 0.75f, 0.38f);
                    default:            return Vector3.one;
                }
            }

            /// <summary>
            /// Returns a rotation for a piece that travels along `along` from a position lying in
            /// the `outward` direction. A nearly zero input is replaced with world forward so
            /// LookRotation always gets a usable direction. Long shapes point their Z axis along
            /// the travel direction. Rod is pitched 90° so its cylinder axis lies along travel.
            /// Coin, Spike and Ring are pitched 90° against outward. Card and Frame face outward
            /// with a small roll. Pin only yaws. Any other shape tumbles on two axes.
            /// </summary>
            public static Quaternion Orient(Piece p, Vector3 along, Vector3 outward, float spin)
            {
                if (along.sqrMagnitude   < 0.0001f) along   = Vector3.forward;
                if (outward.sqrMagnitude < 0.0001f) outward = Vector3.forward;
                switch (p)
                {
                    case Piece.Blade:
                    case Piece.Flame:
                    case Piece.Feather:
                    case Piece.Fin:
                    case Piece.Bee:
                        // Only Feather rolls with spin, at 0.3 of its value. The other shapes in
                        // this group keep a fixed roll.
                        return Quaternion.LookRotation(along) * Quaternion.Euler(0f, 0f, p == Piece.Feather ? spin * 0.3f : 0f);
                    case Piece.Rod:
                        return Quaternion.LookRotation(along) * Quaternion.Euler(90f, 0f, 0f);
                    case Piece.Coin:
                    case Piece.Spike:
                    case Piece.Ring:
                        return Quaternion.LookRotation(outward) * Quaternion.Euler(90f, spin, 0f);
                    case Piece.Card:
                    case Piece.Frame:
                        return Quaternion.LookRotation(outward) * Quaternion.Euler(0f, 0f, spin * 0.15f);
                    case Piece.Pin:
                        return Quaternion.Euler(0f, spin, 0f);
                    default:
                        return Quaternion.LookRotation(along) * Quaternion.Euler(spin, spin * 0.7f, 0f);
                }
            }

            /// <summary>
            /// Lightning bolt to a ground point. The bolt starts 22 units above the ground point,
            /// shifted up to 1.5 along X and Z at random. It is followed by a spark burst blended
            /// 60% toward white, a low ring of sparks, a pop light 1.5 above the ground, and a zap
            /// sound whose third argument is drawn between 0.55 and 0.8.
            /// </summary>
            public void Strike(Vector3 ground, Color glow, float width = 0.28f, float life = 0.32f)
            {
                Vector3 sky = ground + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 22f, UnityEngine.Random.Range(-1.5f, 1.5f));
                CelebrationBolt.Play(Root, sky, ground, glow, width, life, 3);
                CelebrationParticles.Burst(FxKind.Spark, ground + Vector3.up * 0.3f,
                    Color.Lerp(glow, Color.white, 0.6f), 14, 7f, 0.13f, 0.4f, 0.2f, 0.5f);
                CelebrationParticles.Ring(FxKind.Spark, ground + Vector3.up * 0.1f, glow, 1.2f, 14, 0.18f, 0.35f);
                Pop(ground + Vector3.up * 1.5f, glow, 6f, 10f);
                Sfx.Play(SfxId.Zap, 0.5f, UnityEngine.Random.Range(0.55f, 0.8f), 0.05f);
            }

            /// <summary>
            /// A bolt between two arbitrary points. It passes 0 as the last argument, where Strike
            /// passes 3, and adds no sparks, light or sound.
            /// </summary>
            public void Arc(Vector3 from, Vector3 to, Color glow, float width = 0.12f, float life = 0.14f)
            {
                CelebrationBolt.Play(Root, from, to, glow, width, life, 0);
            }

            public void Pop(Vector3 at, Color c, float intensity, float range)
            {
                PopLight.Play(Root, at, c, intensity, range);
            }
        }

        /// <summary>
        /// Every hook is empty, so a layer overrides only the ones it needs. Beat takes an int
        /// index; none of the layers here override it.
        /// </summary>
        public abstract class CelebrationLayer
        {
            public virtual void Begin(CelebrationStage s) { }
            public virtual void Tick(CelebrationStage s, float dt) { }
            public virtual void Beat(CelebrationStage s, int i) { }
            public virtual void Climax(CelebrationStage s) { }
        }

        public sealed class Sigil : CelebrationLayer
        {
            /// <summary>
            /// Points and Step shape the star mesh. A Runes or Rays value of 0 or less skips
            /// creating that part.
            /// </summary>
            public int    Points = 5, Step = 2, Runes = 8, Rays = 12;
            public float  Radius = 2.8f, Spin = 22f;
            public Color  Tint;

            Transform star, runes, rays, rim, glow;
            Renderer  rStar, rRunes, rRays, rRim, rGlow;
            /// <summary>
            /// flash is set to 1 by Climax and falls by 1.8 per second, so it lasts about 0.56 s.
            /// </summary>
            float flash;

            /// <summary>
            /// The runes and rays objects may stay null. Place and Tint both skip nulls, so Tick
            /// needs no checks.
            /// </summary>
            public override void Begin(CelebrationStage s)
            {
                star = s.Make("Sigil star",  AuraShapes.Star(Points, Step), s.BeamMat, out rStar);
                if (Runes > 0) runes = s.Make("Sigil runes", AuraShapes.Runes(Runes), s.BeamMat, out rRunes);
                if (Rays  > 0) rays  = s.Make("Sigil rays",  AuraShapes.Rays(Rays),   s.BeamMat, out rRays);
                rim  = s.Make("Sigil rim",  AuraShapes.Halo, s.BeamMat, out rRim);
                glow = s.Quad("Sigil glow", s.DotMat,                    out rGlow);
                Tick(s, 0f);
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                flash = Mathf.Max(0f, flash - dt * 1.8f);
                Color c = s.Pick(Tint);
                float arrive = CelebrationStage.S(0.10f, 0.75f, s.T);
                // arrive comes from S and is passed through EaseOutBack. After the climax the
                // radius grows by up to a further 30%. One radius scales every ring, so the parts
                // stay in proportion.
                float radius = Radius * CelebrationStage.EaseOutBack(arrive) * (1f + 0.3f * CelebrationStage.S(s.Climax, s.Climax + 0.5f, s.T));
                // The alpha rises from 0.5 to 1 as the climax nears and is multiplied by s.Out.
                float life   = Mathf.Lerp(0.5f, 1f, CelebrationStage.S(0.6f, s.Climax, s.T)) * s.Out;

                // Every flat part is centred 0.04 above the feet anchor.
                Vector3 center = s.At(Anchor.Feet) + Vector3.up * 0.04f;
                // The star turns at Spin degrees per unit of s.T. The runes turn the opposite way
                // at 0.6 of that, and the rays turn at 0.3.
                float spin = s.T * Spin;
                Place(star, center, radius, spin);
                Place(runes, center, radius, -spin * 0.6f);
                Place(rays,  center, radius * 1.05f, spin * 0.3f);
                Place(rim,   center, radius, 0f);
                // The glow quad is pitched 90° so it lies flat, 0.01 above the rings. Its scale is
                // 2.6 times the radius, so a radius of 2.8 gives 7.28.
                glow.SetPositionAndRotation(center + Vector3.up * 0.01f, Quaternion.Euler(90f, 0f, 0f));
                glow.localScale = Vector3.one * Mathf.Max(0.001f, radius * 2.6f);

                // With no flash the colour is c × 1.3. At flash 1 it is moved 70% toward white and
                // multiplied by 2.8. The rays use 60% of the alpha, and the glow uses c with alpha
                // (0.35 + 0.4 × flash) × life.
                Color bright = Color.Lerp(c, Color.white, flash * 0.7f) * (1.3f + 1.5f * flash);
                bright.a = life;
                s.Tint(rStar, bright); s.Tint(rRunes, bright);
                s.Tint(rRays, new Color(bright.r, bright.g, bright.b, life * 0.6f));
                s.Tint(rRim,  bright);
                s.Tint(rGlow, new Color(c.r, c.g, c.b, (0.35f + 0.4f * flash) * life));
            }

            /// <summary>
            /// A null transform is skipped. The scale never drops below 0.001, even at radius 0.
            /// </summary>
            static void Place(Transform t, Vector3 at, float r, float yaw)
            {
                if (t == null) return;
                t.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
                t.localScale = Vector3.one * Mathf.Max(0.001f, r);
            }

            public override void Climax(CelebrationStage s) => flash = 1f;
        }

        // -------- Aura -------------------------------------------------

        /// Turns the model into light — re-renders its silhouette with a glow material.
        public sealed class Aura : CelebrationLayer
        {
            static readonly int ColorId = Shader.PropertyToID("_Color");

            public Color Tint;
            public float Strength = 1f;
            public float Range    = 10f;

            Material mat;
            /// <summary>
            /// True when the BuildGlow shader was found and is supported. It decides whether Tick
            /// writes _Color with the raw alpha or sets the fallback material's colour with a
            /// reduced alpha.
            /// </summary>
            bool     additive;
            Light    lamp;
            float    flash;

            /// <summary>
            /// Builds a single glow material shared by every copy. If the custom shader is
            /// unavailable, it falls back to Sprites/Default, or else to a material made from
            /// Prims.UnlitMat, with render queue 3010. The material is handed to Own.
            /// </summary>
            public override void Begin(CelebrationStage s)
            {
                Shader sh       = Shader.Find("BrateNo/BuildGlow");
                additive        = sh != null && sh.isSupported;
                if (additive) { mat = new Material(sh) { name = "Build moment glow" }; }
                else
                {
                    Shader fall = Shader.Find("Sprites/Default");
                    mat         = fall != null ? new Material(fall)
                                               : new Material(Prims.UnlitMat(Color.white));
                    mat.name    = "Build moment glow (tint)";
                    mat.renderQueue = 3010;
                }
                s.Own(mat);
                if (s.Model != null)
                    foreach (MeshRenderer mr in s.Model.GetComponentsInChildren<MeshRenderer>())
                    {
                        // Skip hidden renderers, transparent materials and renderers without a mesh.
                        if (!mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                        Material src    = mr.sharedMaterial;
                        // Only materials with a render queue below 2500 are copied.
                        if (src == null || src.renderQueue >= 2500)          continue;
                        MeshFilter mf   = mr.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh == null)             continue;
                        // The copy uses the original's layer and is parented with identity local
                        // transform, so it overlaps the original exactly and follows it as it
                        // moves.
                        var g           = new GameObject("Build glow") { layer = mr.gameObject.layer };
                        g.transform.SetParent(mr.transform, false);
                        g.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                        MeshRenderer glow = g.AddComponent<MeshRenderer>();
                        // One slot per submesh, with at least one, all filled with the same glow
                        // material so every submesh is covered.
                        var mats = new Material[Mathf.Max(1, mf.sharedMesh.subMeshCount)];
                        for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                        glow.sharedMaterials     = mats;
                        glow.shadowCastingMode   = UnityEngine.Rendering.ShadowCastingMode.Off;
                        glow.receiveShadows      = false;
                        s.Attach(g);
                    }

                // A point light under Root with no shadows. It starts at intensity 0 until Tick
                // sets it.
                var lg = new GameObject("Build light"); lg.transform.SetParent(s.Root, false);
                lamp         = lg.AddComponent<Light>();
                lamp.type    = LightType.Point;
                lamp.shadows = LightShadows.None;
                lamp.range   = Range;
                lamp.intensity = 0f;
                Tick(s, 0f);
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                // flash is set to 1 by Climax and falls by 1.6 per second.
                flash = Mathf.Max(0f, flash - dt * 1.6f);
                Color c = s.Pick(Tint);
                float rise   = CelebrationStage.S(0.05f, 0.5f, s.T) * s.Out;
                float charge = Mathf.Lerp(0.3f, 1f, CelebrationStage.S(0.4f, s.Climax, s.T));
                float pulse  = 1f + 0.18f * Mathf.Sin(s.T * 10f);
                // Example with rise, charge, pulse and Strength all at 1: no flash gives 0.85, and
                // a full flash gives 2.65. The fallback path scales by 0.35 and clamps to 0..1, so
                // 0.85 becomes about 0.30.
                float alpha  = rise * (charge * pulse * 0.85f + flash * 1.8f) * Strength;
                if (additive) mat.SetColor(ColorId, new Color(c.r, c.g, c.b, alpha));
                else          mat.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha * 0.35f));

                lamp.color          = c;
                // The lamp sits 0.8 from the chest toward the camera. Without a camera it sits at
                // the chest.
                lamp.transform.position = s.Chest + (s.Cam != null
                    ? (s.Cam.transform.position - s.Chest).normalized * 0.8f : Vector3.zero);
                // At full charge with no flash and Strength 1, intensity is 5. A full flash adds
                // 10.
                lamp.intensity      = rise * (1.5f + 3.5f * charge + 10f * flash) * Strength;
            }

            public override void Climax(CelebrationStage s) => flash = 1f;
        }

        // -------- Halo -------------------------------------------------

        /// Ring hovering just above the head, with a glow facing the camera.
        public sealed class Halo : CelebrationLayer
        {
            /// <summary>
            /// Size scales the ring, Above raises it over Head, and From is the s.T value where it
            /// starts to appear.
            /// </summary>
            public float Size  = 0.36f;
            public float Above = 0.45f;
            public float From  = 0.6f;
            public Color Tint;

            Transform ring, glow;
            Renderer  rRing, rGlow;
            float pop;

            public override void Begin(CelebrationStage s)
            {
                ring = s.Make("Halo", AuraShapes.Halo, s.BeamMat, out rRing);
                glow = s.Quad("Halo glow", s.DotMat, out rGlow);
                Tick(s, 0f);
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                // pop is set to 1 by Climax and falls by 2 per second.
                pop = Mathf.Max(0f, pop - dt * 2f);
                Color c = s.Pick(Tint);
                // The halo grows in over 0.45 of s.T after From and is multiplied by s.Out. The
                // colour alphas cap this value at 1 with Min, but the scale uses it uncapped.
                float arrive = CelebrationStage.EaseOutBack(CelebrationStage.S(From, From + 0.45f, s.T)) * s.Out;
                Vector3 at = s.Head + Vector3.up * Above;

                // The ring yaws 40° per unit of s.T and wobbles by up to 8° of pitch and 6° of
                // roll.
                ring.SetPositionAndRotation(at, Quaternion.Euler(8f * Mathf.Sin(s.T * 3f), s.T * 40f, 6f * Mathf.Cos(s.T * 2.6f)));
                ring.localScale = Vector3.one * Mathf.Max(0.001f, Size * arrive * (1f + 0.5f * pop));
                // The glow is 3.4 times the ring size. A pop doubles the glow but only widens the
                // ring by 1.5×.
                s.Face(glow, at, Mathf.Max(0.001f, Size * 3.4f * arrive * (1f + pop)));
                s.Tint(rRing, new Color(c.r * 1.6f, c.g * 1.6f, c.b * 1.6f, Mathf.Min(1f, arrive)));
                s.Tint(rGlow, new Color(c.r, c.g, c.b, 0.5f * Mathf.Min(1f, arrive)));
            }

            public override void Climax(CelebrationStage s) => pop = 1f;
        }

        // -------- Column -----------------------------------------------

        /// Soft light beam drawn from the ground.
        public sealed class Column : CelebrationLayer
        {
            public float From     = 0.3f;
            public float Width    = 1.4f;
            public float Surge    = 3f;
            public float Height   = 45f;
            /// <summary>
            /// When set, rise stays 0, so the beam is visible only while the climax surge decays.
            /// </summary>
            public bool  OnlyOnClimax;
            public Color Tint;

            Transform beam, core;
            Renderer  rBeam, rCore;
            float surge;

            public override void Begin(CelebrationStage s)
            {
                beam = s.Quad("Column", s.PillarMat, out rBeam);
                core = s.Quad("Column core", s.PillarMat, out rCore);
                Tick(s, 0f);
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                // surge falls by 1.5 per second after Climax. Its square is used below, so the
                // burst fades faster than linearly.
                surge = Mathf.Max(0f, surge - dt * 1.5f);
                Color c = s.Pick(Tint);
                float rise = OnlyOnClimax ? 0f : CelebrationStage.S(From, From + 0.6f, s.T) * s.Out;
                float surge2 = surge * surge;
                // Example: Width 1.4, rise 1, sine term 0, surge 1 gives 1.4 × (1 + 3) = 5.6. The
                // core is 32% of that width.
                float width = Width * (rise * (1f + 0.07f * Mathf.Sin(s.T * 13f)) + Surge * surge2);
                Vector3 at = s.At(Anchor.Feet);
                s.Billboard(beam, at, width, Height);
                s.Billboard(core, at, width * 0.32f, Height);
                // The beam's alpha is capped at 1. The core stays white with the same alpha.
                float a = Mathf.Clamp01(rise * 0.85f + surge2);
                s.Tint(rBeam, new Color(c.r * 1.3f, c.g * 1.3f, c.b * 1.3f, a));
                s.Tint(rCore, new Color(1f, 1f, 1f, a));
            }

            public override void Climax(CelebrationStage s) => surge = 1f;
        }

        // -------- Swarm ------------------------------------------------

        /// Many small solid things instead of flat light. The eye reads a surface as
        /// much as it reads colour, so for shard rain and blade storms this is the
        /// difference between "a glow" and "a hail of glass".
        public sealed partial class Swarm : CelebrationLayer
        {
            /// <summary>
            /// Public settings for the swarm. Begin reads Shape, Tints and the size and spread
            /// values.
            /// </summary>
            public Piece Shape;
            public float Tilt;
            public float Rise;
            public float Wobble  = 0f;
            public bool  Tumble;
            public SwarmEnd End;
            public Color[] Tints;
            public float Trail;

            /// <summary>
            /// Creates Count props spread across the rings in turn (i % rings). Phase spaces the
            /// items evenly around their ring and turns each ring 37° further. Example: Count 10
            /// and 3 rings give perRing = 4, so item 7 is on ring 1 with phase 2 × 360 / 4 + 37 =
            /// 217°.
            /// </summary>
            public override void Begin(CelebrationStage s)
            {
                int rings = Mathf.Max(1, Rings);
                for (int i = 0; i < Count; i++)
                {
                    var it = new Item
                    {
                        Ring   = i % rings,
                        Seed   = UnityEngine.Random.value,
                        C      = s.Pick(Tints, i),
                    };
                    int perRing = Mathf.Max(1, Mathf.CeilToInt(Count / (float)rings));
                    it.Phase = (i / rings) * 360f / perRing + it.Ring * 37f;
                    // Lift is a random offset between -Spread and Spread.
                    it.Lift  = (UnityEngine.Random.value - 0.5f) * 2f * Spread;
                    it.T     = s.Prop(Shape, it.C, Size, out it.R, out it.Scale);
                    // Each prop starts at zero scale. Its full scale is kept in it.Scale.
                    it.T.localScale = Vector3.zero;
                    items.Add(it);
                }
            }
        }

        // -------- Vortex -----------------------------------------------

        public sealed class Vortex : CelebrationLayer
        {
            public float Radius = 1.7f, Height = 5f, Spin = 360f;
            public float From     = 0.4f;
            public float Base;                 // height the funnel stands on
            public float Embers   = 30f;
            public FxKind EmberKind = FxKind.Spark;
            public VortexEnd End  = VortexEnd.Explode;
            public Color Tint, Tint2;

            Transform outer, inner;
            Renderer  rOuter, rInner;
            /// <summary>
            /// Holds the fractional part of ember emission between frames, so the rate stays
            /// correct at any frame rate.
            /// </summary>
            float emberDebt;

            public override void Begin(CelebrationStage s)
            {
                outer = s.Make("Vortex", AuraShapes.Wall, s.StreakMat, out rOuter);
                inner = s.Make("Vortex inner", AuraShapes.Wall, s.StreakMat, out rInner);
                Tick(s, 0f);
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                Color c = s.Pick(Tint);
                // A Tint2 with alpha 0 counts as unset, and s.Bright is used instead.
                Color c2 = Tint2.a > 0f ? Tint2 : s.Bright;
                float grow = CelebrationStage.S(From, From + 0.9f, s.T);
                // The radius starts at 25% of Radius and the height at 0, and both grow with grow.
                float r = Radius * Mathf.Lerp(0.25f, 1f, grow);
                float h = Height * grow;
                float a = grow * s.Out;
                float lift = Base;

                // burst moves over 0.45 of s.T after the climax. Example at burst 1: Explode gives
                // 4× the radius, Collapse gives 0.1× the radius and 2× the height, and Rise lifts
                // the funnel by 8. All three end with alpha 0.
                float burst = CelebrationStage.S(s.Climax, s.Climax + 0.45f, s.T);
                switch (End)
                {
                    case VortexEnd.Explode:                       // flares wide and fades
                        r *= 1f + 3f * burst;
                        a *= 1f - burst;
                        break;
                    case VortexEnd.Collapse:                      // narrows into a tall thin column and fades
                        r *= 1f - 0.9f * burst;
                        h *= 1f + burst;
                        a *= 1f - burst;
                        break;
                    case VortexEnd.Rise:                          // lifts away and fades
                        lift += 8f * burst * burst;
                        a *= 1f - burst;
                        break;
                }

                Vector3 at = s.At(Anchor.Feet) + Vector3.up * lift;
                outer.SetPositionAndRotation(at, Quaternion.Euler(0f,  s.T * Spin,        0f));
                // Each axis is kept at 0.001 or above, so the funnel never collapses to zero
                // scale.
                outer.localScale = new Vector3(Mathf.Max(0.001f, r), Mathf.Max(0.001f, h), Mathf.Max(0.001f, r));
                // The inner wall turns the opposite way, 1.35× as fast, at 72% of the radius and
                // 112% of the height.
                inner.SetPositionAndRotation(at, Quaternion.Euler(0f, -s.T * Spin * 1.35f, 0f));
                inner.localScale = new Vector3(Mathf.Max(0.001f, r * 0.72f), Mathf.Max(0.001f, h * 1.12f), Mathf.Max(0.001f, r * 0.72f));
                s.Tint(rOuter, new Color(c.r * 1.3f,  c.g * 1.3f,  c.b * 1.3f,  0.90f * a));
                s.Tint(rInner, new Color(c2.r * 1.3f, c2.g * 1.3f, c2.b * 1.3f, 0.75f * a));

                // Embers are emitted only before the climax, and only while the funnel is visible.
                // Example: Embers 30 and dt 0.05 add 1.5, so one ember is emitted and 0.5 is
                // carried to the next frame.
                if (Embers > 0f && a > 0.05f && s.T < s.Climax)
                {
                    emberDebt += Embers * dt;
                    while (emberDebt >= 1f)
                    {
                        float ang    = UnityEngine.Random.value * Mathf.PI * 2f;
                        float y      = UnityEngine.Random.value * h * 0.8f;
                        Vector3 rim  = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        // The tangent is perpendicular to the rim direction in the XZ plane, and
                        // its sign follows Spin, so embers move the same way the funnel turns.
                        // Their speed is |Spin| / 60, so 360 gives 6.
                        Vector3 tan  = new Vector3(-rim.z, 0f, rim.x) * Mathf.Sign(Spin);
                        CelebrationParticles.Emit(EmberKind,
                            at + rim * r + Vector3.up * y,
                            tan * (Mathf.Abs(Spin) / 60f) + Vector3.up * ClimaxAt,
                            c2, 0.16f, 0.7f);
                        emberDebt--;
                    }
                }
            }

            /// <summary>
            /// Only the Explode ending fires a ring of 40 particles at the feet, with radius Radius
            /// × ClimaxAt.
            /// </summary>
            public override void Climax(CelebrationStage s)
            {
                if (End != VortexEnd.Explode) return;   // the others read best without a ring of sparks
                CelebrationParticles.Ring(EmberKind,
                    s.At(Anchor.Feet) + Vector3.up * 0.6f, s.Pick(Tint),
                    Radius * ClimaxAt, 40, 0.35f, 0.6f);
            }
        }
    }
}
