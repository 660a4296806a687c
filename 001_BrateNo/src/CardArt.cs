/*
 * Makes the pictures shown on collectible cards and the shared overlay textures drawn over them.
 * Item cards take their icon from item or relic art, and place cards use held art or a picture
 * painted on the spot. Every other card is queued, and Get returns null until its picture exists.
 * A hidden baker object takes one queued card per frame: it builds the card's 3D model far below
 * the scene, shoots it twice with a private camera and lights, and stores the composed texture in
 * a static cache keyed by the card's Key. The cache, the queue, the failed set and the broken flag
 * are static and shared by every caller, and the baker destroys itself once the queue is empty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo;

public sealed class CardArt : MonoBehaviour
{
    /// <summary>
    /// Resolution of each render; Compose averages 2x2 blocks, so a finished picture is 256 by 200.
    /// </summary>
    private const int ShotW = 512;
    private const int ShotH = 400;
    /// <summary>
    /// The rig's camera and both lights cull to this layer only, and Shoot moves every transform of
    /// the subject onto it.
    /// </summary>
    private const int Layer = 30;
    private static readonly Vector3 Origin = new Vector3(0, -20000, 0);
    /// <summary>
    /// Finished pictures by card Key; failed keys are never requested again, and queued mirrors
    /// queue so a key waits in it at most once.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();
    private static readonly HashSet<string> failed = new HashSet<string>();
    private static readonly Queue<Collectible> queue = new Queue<Collectible>();
    private static readonly HashSet<string> queued = new HashSet<string>();

    private static CardArt baker;
    /// <summary>
    /// Once set, Request accepts nothing more for the rest of the session.
    /// </summary>
    private static bool broken;
    /// <summary>
    /// Built on the first dragon card and reused by later shots.
    /// </summary>
    private static Dragon dragon;
    private static Texture2D holo, sheen, stars, back;
    private Rig rig;

    /// <summary>
    /// Runs when play starts, before any scene loads, so the queue, flags and baker from an earlier
    /// play session do not carry over when statics survive.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        baker = null;
        broken = false;
        queue.Clear();
        queued.Clear();
        failed.Clear();
        dragon = null;
    }

    /// <summary>
    /// Returns null while a card's shot is pending or has failed, so callers have to ask again on a
    /// later frame to pick up the picture.
    /// </summary>
    public static Texture Get(Collectible c)
    {
        if (c == null) return null;
        if (c.Category == CardCategory.Item)
            return c.ItemId > 0 ? ItemIcons.Get(c.ItemId) : RelicEmblems.Get(c.ArtId);

        // Places: a held picture when there is one, otherwise one painted
        // straight away; every other card becomes a photoshoot.
        if (c.Category == CardCategory.Place)
        {
            Texture2D held = PlaceArt.Get(c.ArtId);
            if (held != null) return held;
        }
        // A cached texture that has been destroyed compares equal to null in Unity, so it falls
        // through and is painted or requested again.
        if (pictures.TryGetValue(c.Key, out Texture2D made) && made != null) return made;
        if (c.Category == CardCategory.Place)
        {
            made = PlacePainter.Paint(c.ArtId);
            // Caching the painted picture under the card's Key means the painter runs once per
            // key, not on every call.
            pictures[c.Key] = made;
            return made;
        }
        Request(c);
        return null;
    }

    /// <summary>
    /// True only for place cards, which Get always answers at once with held or painted art.
    /// </summary>
    public static bool Fills(Collectible c) => c != null && c.Category == CardCategory.Place;

    private static void Request(Collectible c)
    {
        // Skips cards already queued or failed, and queues nothing outside play mode.
        if (broken || failed.Contains(c.Key) || queued.Contains(c.Key) || !Application.isPlaying) return;
        // Without a graphics device nothing can be rendered, so requests stop for good.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) { broken = true; return; }
        queued.Add(c.Key);
        queue.Enqueue(c);
        // One baker drains the whole shared queue; later requests only add to it.
        if (baker != null) return;
        // Kept out of the hierarchy and across scene loads so the queue keeps draining when scenes
        // change.
        GameObject go = new GameObject("Card Art Baker") { hideFlags = HideFlags.HideInHierarchy };
        DontDestroyOnLoad(go);
        baker = go.AddComponent<CardArt>();
    }

    /// <summary>
    /// Shoots at most one card per frame. A null result or an exception marks the key as failed, so
    /// it is not retried.
    /// </summary>
    private void LateUpdate()
    {
        if (queue.Count > 0)
        {
            Collectible c = queue.Dequeue();
            queued.Remove(c.Key);
            try
            {
                // The rig is built on the first shot this baker takes and kept for the rest of its
                // queue.
                rig ??= new Rig();
                Texture2D made = rig.Shoot(c);
                if (made != null) pictures[c.Key] = made; else failed.Add(c.Key);
            }
            catch (System.Exception e)
            {
                failed.Add(c.Key);
                // If rig is still null here, the Rig constructor threw rather than Shoot.
                if (rig == null) broken = true; // no picture could ever be taken here
                Debug.LogException(e);
            }
        }
        // The baker removes itself once the queue is drained or shooting is broken; the next
        // Request creates a fresh baker and rig.
        if (queue.Count == 0 || broken)
        {
            // The check keeps a newer baker, created by a Request after this one was finished,
            // from being cleared.
            if (baker == this) baker = null;
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // Releases the render target, the readback texture and the rig's camera and lights.
        rig?.Dispose();
        rig = null;
        if (baker == this) baker = null;
    }

    /// <summary>
    /// Each overlay is built on first use and rebuilt if its texture has been destroyed.
    /// </summary>
    public static Texture2D Holo => holo != null ? holo : holo = MakeHolo();
    public static Texture2D Sheen => sheen != null ? sheen : sheen = MakeSheen();
    public static Texture2D Stars => stars != null ? stars : stars = MakeStars();
    public static Texture2D Lattice => back != null ? back : back = MakeLattice();

    /// <summary>
    /// Single mip level; HideAndDontSave keeps the texture alive across scene loads and out of
    /// saved assets.
    /// </summary>
    private static Texture2D NewTexture(int w, int h, TextureWrapMode wrap, FilterMode filter = FilterMode.Bilinear)
    {
        return new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave, wrapMode = wrap, filterMode = filter
        };
    }

    // Rainbow bands running diagonally, brighter along a repeating wave.
    private static Texture2D MakeHolo()
    {
        const int N = 128;
        Texture2D tex = NewTexture(N, N, TextureWrapMode.Repeat, FilterMode.Bilinear);
        Color32[] px = new Color32[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // t runs along the diagonal from 0 to about 1.98. Adding N to x + y changes t by
                // exactly 1, and both the hue and the sine repeat over that step, so the tile
                // wraps without a seam.
                float t = (x + y) / (float)N;
                Color hue = Color.HSVToRGB(Mathf.Repeat(t, 1), 0.55f, 1);
                // The sine completes three cycles per unit of t, giving three bright stripes
                // across each tile.
                float wave = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 6);
                // Cubing the wave narrows the bright peaks: alpha is 0.12 at wave 0, 0.17 at wave
                // 0.5 and 0.52 at wave 1.
                float alpha = 0.12f + 0.4f * wave * wave * wave;
                px[y * N + x] = new Color(hue.r, hue.g, hue.b, alpha);
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // One soft diagonal band of light with a thin glint beside it.
    private static Texture2D MakeSheen()
    {
        const int N = 128;
        Texture2D tex = NewTexture(N, N, TextureWrapMode.Repeat, FilterMode.Bilinear);
        Color32[] px = new Color32[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float t = Mathf.Repeat((x + y) / (float)N, 1);
                // The band is full at t = 0.5 and falls to zero 0.12 away; band*band*(3-2*band)
                // smooths that edge. For example, t = 0.56 gives band 0.5 and alpha 0.5. The glint
                // peaks at 0.6 at t = 0.64 and lasts only 0.025 either side.
                float band = Mathf.Clamp01(1 - Mathf.Abs(t - 0.5f) / 0.12f);
                float glint = Mathf.Clamp01(1 - Mathf.Abs(t - 0.64f) / 0.025f) * 0.6f;
                px[y * N + x] = new Color(1, 1, 1, Mathf.Max(band * band * (3 - 2 * band), glint));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // A fixed field of white dots, some of them with a small cross around them.
    private static Texture2D MakeStars()
    {
        const int N = 128;
        Texture2D tex = NewTexture(N, N, TextureWrapMode.Repeat, FilterMode.Point);
        Color32[] px = new Color32[N * N];
        // The fixed seed yields the same star field every time the texture is built.
        System.Random random = new System.Random(77);
        for (int s = 0; s < 70; s++)
        {
            int x = random.Next(N);
            int y = random.Next(N);
            // Next(115) returns 0 to 114, so star alpha ranges from 140 to 254.
            byte alpha = (byte)(140 + random.Next(115));
            px[y * N + x] = new Color32(255, 255, 255, alpha);
            // About 15% of stars get four neighbours at half alpha. The indices wrap with % N so a
            // cross at an edge continues on the opposite side, and later stars may overwrite
            // earlier pixels.
            if (random.NextDouble() < 0.15)
            {
                Color32 halo = new Color32(255, 255, 255, (byte)(alpha / 2));
                px[y * N + (x + 1) % N] = px[y * N + (x + N - 1) % N] = halo;
                px[(y + 1) % N * N + x] = px[(y + N - 1) % N * N + x] = halo;
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // Crossing diagonal lines with a dot in the middle of each diamond.
    private static Texture2D MakeLattice()
    {
        const int N = 32;
        Texture2D tex = NewTexture(N, N, TextureWrapMode.Repeat, FilterMode.Bilinear);
        Color32[] px = new Color32[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // up is the distance of (x + y) mod 32 from 16, so it reaches 15 or 16 only where
                // (x + y) mod 32 is 31, 0 or 1; that gives three-pixel-wide lines. down does the
                // same for x - y, and adding N keeps the modulo argument positive.
                int up = Mathf.Abs((x + y) % N - 16);
                int down = Mathf.Abs((x - y + N) % N - 16);
                float line = Mathf.Max(Mathf.Clamp01(1.5f - Mathf.Abs(up - 16 + 0.5f)),
                                       Mathf.Clamp01(1.5f - Mathf.Abs(down - 16 + 0.5f)));
                // Full-alpha dots sit where x and y are both 8 mod 16, which is four per tile,
                // while lines stay at half alpha.
                float dot = x % 16 == 8 && y % 16 == 8 ? 1 : 0;
                px[y * N + x] = new Color(1, 1, 1, Mathf.Max(line * 0.5f, dot));
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    private sealed class Rig : System.IDisposable
    {
        private readonly GameObject root;
        private readonly Camera cam;
        private readonly Light key, fill;
        private readonly RenderTexture target;
        private readonly Texture2D read;
        /// <summary>
        /// Pixel buffers for the black and white passes, reused by every shot.
        /// </summary>
        private readonly Color32[] black = new Color32[ShotW * ShotH];
        private readonly Color32[] white = new Color32[ShotW * ShotH];
        private readonly List<Renderer> renderers = new List<Renderer>();

        public Rig()
        {
            root = new GameObject("Card Art Rig") { hideFlags = HideFlags.HideAndDontSave };
            root.transform.position = Origin;
            GameObject c = new GameObject("Card Art Camera") { hideFlags = HideFlags.HideAndDontSave };
            c.transform.SetParent(root.transform, false);
            cam = c.AddComponent<Camera>();
            // Disabled so the camera renders only when Render asks it to.
            cam.enabled = false;
            cam.cullingMask = 1 << Layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            cam.fieldOfView = 24;
            key = MakeLight("Card Art Key", 1.05f, new Color(1, 0.96f, 0.9f));
            fill = MakeLight("Card Art Fill", 0.35f, new Color(0.7f, 0.78f, 1));
            // 24-bit depth so the model's own faces sort correctly; MSAA is off because Compose
            // already averages 2x2 blocks.
            target = new RenderTexture(ShotW, ShotH, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "Card Art Shot", antiAliasing = 1, hideFlags = HideFlags.HideAndDontSave
            };
            target.Create();
            read = new Texture2D(ShotW, ShotH, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        }

        private Light MakeLight(string name, float intensity, Color color)
        {
            GameObject go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            go.transform.SetParent(root.transform, false);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
            l.cullingMask = 1 << Layer;
            // Stays off except while a ShotLighting is active.
            l.enabled = false;
            return l;
        }

        public Texture2D Shoot(Collectible c)
        {
            GameObject holder = new GameObject("Card Subject " + c.Key) { hideFlags = HideFlags.HideAndDontSave };
            holder.transform.position = Origin + new Vector3(0, 0, 40);
            // Frame keeps the top of the bounds and takes this share of their height: 1 for the
            // whole model, 0.78 for heroes and 0.9 for the watcher.
            float focus = 1f; // share of the picture's height the card shows and crops to
            try
            {
                // Cards with no model to build come back as null and end up in the failed set.
                if (!Build(c, holder.transform, ref focus)) return null;
                foreach (Transform t in holder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
                // Disabling every behaviour except lights keeps the subject's components from
                // running, moving or spawning effects before it is destroyed.
                foreach (Behaviour b in holder.GetComponentsInChildren<Behaviour>(true))
                    if (!(b is Light)) b.enabled = false; // scripts, emitters, runtime FX

                renderers.Clear();
                holder.GetComponentsInChildren(true, renderers);
                if (renderers.Count == 0) return null;
                // Bounds cover mesh and skinned mesh renderers only; all other renderers are
                // switched off and left out of the framing.
                Bounds b2 = new Bounds();
                bool any = false;
                foreach (Renderer r in renderers)
                {
                    switch (r)
                    {
                        case MeshRenderer:
                        case SkinnedMeshRenderer: break;
                        default: r.enabled = false; continue; // particles, trails, lines: no shape
                    }
                    if (!any) { b2 = r.bounds; any = true; }
                    else b2.Encapsulate(r.bounds);
                }
                if (!any) return null;
                Frame(b2, focus, c.Category == CardCategory.Hero);
                // The using block restores the scene's lights, fog and ambient light even if a
                // render throws.
                using (new ShotLighting(key, fill)) // the live scene's directional lights are off for the shot
                {
                    // Two passes that differ only in background colour; Compose recovers coverage
                    // from where they differ.
                    Render(new Color(0, 0, 0, 0), black);
                    Render(new Color(1, 1, 1, 0), white);
                }
                // Compose returns null when no pixel is visibly covered, and LateUpdate then
                // counts the card as failed.
                Texture2D made = Compose(black, white);
                if (made != null) made.name = "Card Art " + c.Key;
                return made;
            }
            finally { Destroy(holder); }
        }

        private static bool Build(Collectible c, Transform at, ref float focus)
        {
            // A hero with a model builder makes its own model under a child transform, framed
            // tighter than other cards.
            if (c.Category == CardCategory.Hero && c.Hero?.BuildModel != null)
            {
                Transform model = new GameObject("Model").transform;
                model.SetParent(at, false);
                c.Hero.BuildModel(model);
                focus = 0.78f;
                return true;
            }
            VoxelRig rig = null;
            if (c.HasMonster) rig = EnemyModels.Get(c.Monster).Rig;
            else if (c.ArtId == "dragon")
            {
                // The dragon is built only once a card needs it.
                if (dragon == null)
                {
                    dragon = new Dragon();
                    dragon.Init("Dragon Card");
                }
                rig = dragon.Rig;
            }
            else if (c.ArtId == "watcher")
            {
                VoxelProps.Place(at, VoxelProps.Watcher(), at.position, 0f);
                focus = 0.9f;
                return true;
            }
            // Monster and dragon cards need a built mesh; any other art id has no model, so the
            // shot is dropped.
            if (rig == null || rig.Mesh == null) return false;
            GameObject go = new GameObject("Body");
            go.transform.SetParent(at, false);
            go.AddComponent<MeshFilter>().sharedMesh = rig.Mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // The shared material is assigned without copying it.
            r.sharedMaterial = rig.Normal; // normal body, the way it is met
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return true;
        }

        private void Frame(Bounds b, float focus, bool hero)
        {
            // Example: bounds 2 tall with extents 0.5 and focus 0.78 give height 1.56, centred
            // 0.78 below the top. With halfV = 12°, tan is about 0.2126, so the vertical fit is
            // 0.78*1.10/0.2126 ≈ 4.04. Width needs 0.54/0.2721 ≈ 1.98, so dist = 4.04 + 0.5 =
            // 4.54.
            float height = b.size.y * focus;
            Vector3 top = new Vector3(b.center.x, b.max.y - height * 0.5f, b.center.z);
            // Pitch is 4 or 9 degrees down and yaw 196 or 204, with heroes getting the gentler
            // angle.
            Quaternion pose = Quaternion.Euler(hero ? 4 : 9, 180 + (hero ? 16 : 24), 0); // three quarters, looking down
            const float aspect = ShotW / (float)ShotH;
            float halfV = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
            float halfH = Mathf.Atan(Mathf.Tan(halfV) * aspect);
            float cover = Mathf.Max(b.extents.x, b.extents.z) * 1.08f;
            float dist = Mathf.Max(height * 0.5f * 1.10f / Mathf.Tan(halfV),
                                   cover / Mathf.Tan(halfH)) + Mathf.Max(b.extents.x, b.extents.z);
            cam.aspect = aspect;
            cam.transform.SetPositionAndRotation(top - (pose * Vector3.forward) * dist, pose);
            // Near and far planes bracket the subject by twice the length of its extents, with the
            // near plane kept at 0.01 or more.
            cam.nearClipPlane = Mathf.Max(0.01f, dist - b.extents.magnitude * 2);
            cam.farClipPlane = dist + b.extents.magnitude * 2 + 1;
            // Light directions are turned by the camera pose, so the lighting looks the same in
            // every picture whatever the yaw.
            key.transform.rotation = Quaternion.LookRotation(pose * new Vector3(0.55f, -0.7f, 0.6f)); // top-left
            fill.transform.rotation = Quaternion.LookRotation(pose * new Vector3(-0.7f, 0.15f, 0.5f));
        }

        private void Render(Color background, Color32[] into)
        {
            cam.backgroundColor = background;
            // Scriptable pipelines that accept a standard render request draw into the target that
            // way; otherwise the built-in path renders the camera into the target directly.
            RenderPipeline.StandardRequest request = new RenderPipeline.StandardRequest { destination = target };
            if (RenderPipeline.SupportsRenderRequest(cam, request))
                RenderPipeline.SubmitRenderRequest(cam, request);
            else
            {
                cam.targetTexture = target;
                cam.Render();
                cam.targetTexture = null;
            }
            // ReadPixels reads from the active render texture, so the target is made active
            // briefly and the previous one is restored afterwards.
            RenderTexture prior = RenderTexture.active;
            RenderTexture.active = target;
            read.ReadPixels(new Rect(0, 0, ShotW, ShotH), 0, 0, false);
            RenderTexture.active = prior;
            // Color32 matches the RGBA32 layout of read, so the pixels copy straight into the pass
            // buffer.
            read.GetPixelData<Color32>(0).CopyTo(into);
        }

        // The subject is shot once on black and once on white: alpha is how
        // much the two images agree, and colour = black-pass / alpha.
        private static Texture2D Compose(Color32[] black, Color32[] white)
        {
            const int W = ShotW / 2, H = ShotH / 2;
            Color[] px = new Color[W * H];
            bool seen = false;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++) // each picture pixel averages its 2x2 shot block
                {
                    float r = 0, g = 0, b = 0, a = 0;
                    for (int v = 0; v < 2; v++)
                        for (int u = 0; u < 2; u++)
                        {
                            int i = (y * 2 + v) * ShotW + x * 2 + u;
                            Color32 d = black[i], w = white[i];
                            // An opaque pixel is equal in both passes, giving alpha 1. An empty
                            // pixel is black against white, giving alpha 0. A half-covered pixel
                            // is about 127 brighter on white, giving about 0.5.
                            float d_w = Mathf.Clamp01(1 - ((w.r - d.r) + (w.g - d.g) + (w.b - d.b)) / (3 * 255f));
                            r += d.r / 255f;
                            g += d.g / 255f;
                            b += d.b / 255f;
                            a += d_w;
                        }
                    a *= 0.25f;
                    // The black pass holds colour times alpha, so dividing by alpha restores the
                    // colour; below about 1/255 the division is skipped and the pixel stays fully
                    // clear.
                    px[y * W + x] = a > 0.004f
                        ? new Color(Mathf.Clamp01(r * 0.25f / a), Mathf.Clamp01(g * 0.25f / a), Mathf.Clamp01(b * 0.25f / a), a)
                        : new Color(0, 0, 0, 0);
                    // The picture counts only if some pixel reaches alpha above 0.02.
                    seen |= a > 0.02f;
                }
            if (!seen) return null;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            tex.SetPixels(px);
            // Builds the mip chain, then drops the CPU copy, which leaves the texture unreadable
            // from script.
            tex.Apply(true, true);
            return tex;
        }

        public void Dispose()
        {
            // The render target's GPU memory is released before the object itself is destroyed.
            if (target != null) target.Release();
            Destroy(target);
            Destroy(read);
            Destroy(root);
        }
    }

    // Swaps the live scene's directional lights, fog and ambience for the
    // rig's own lighting during the shot and puts the scene back afterwards.
    private readonly struct ShotLighting : System.IDisposable
    {
        /// <summary>
        /// Directional lights this struct switched off, so Dispose turns back on only those.
        /// </summary>
        private readonly List<Light> off;
        private readonly Light sun, key, fill;
        private readonly bool fog;
        private readonly UnityEngine.Rendering.SphericalHarmonicsL2 probe;

        public ShotLighting(Light key, Light fill)
        {
            this.key = key;
            this.fill = fill;
            off = new List<Light>();
            sun = RenderSettings.sun;
            fog = RenderSettings.fog;
            probe = RenderSettings.ambientProbe;
            // Only enabled directional lights on active objects are switched off; the rig's own
            // key and fill are left alone.
            foreach (Light l in FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                if (l != key && l != fill && l.enabled && l.type == LightType.Directional)
                {
                    l.enabled = false;
                    off.Add(l);
                }
            key.enabled = fill.enabled = true;
            RenderSettings.sun = key;
            RenderSettings.fog = false;
            // A flat grey ambient replaces the scene's probe, so the scene's environment does not
            // tint the model.
            UnityEngine.Rendering.SphericalHarmonicsL2 prime = default;
            prime.AddAmbientLight(new Color(0.34f, 0.33f, 0.36f));
            RenderSettings.ambientProbe = prime;
        }

        public void Dispose()
        {
            // Lights destroyed during the shot are skipped.
            foreach (Light l in off) if (l != null) l.enabled = true;
            key.enabled = fill.enabled = false;
            RenderSettings.sun = sun;
            RenderSettings.fog = fog;
            RenderSettings.ambientProbe = probe;
        }
    }
}
