/*
 * Swaps the materials under a root object for cached copies built on the "BrateNo/Skyline" shader,
 * copying each source's texture, colour and emission strength. It also turns off shadows on those
 * renderers. Dress does the swap, then adds a Skyline and has it record the world-space centre and
 * radius of each renderer. Before each camera renders in a scriptable render pipeline, Fit
 * publishes the fog and haze values as shader globals. It then overrides each renderer's bounds so
 * they lie just inside that camera's far plane, along the line from the eye.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo
{
public sealed class Skyline : MonoBehaviour
{
    public static float HazeNear = 0.7f, HazeFar = 0.9f;

    public static float GlowCut  = 0.45f;

    public static float MistLine = 0f;

    private Renderer[] renderers = System.Array.Empty<Renderer>();
    private Vector3[]  centres   = System.Array.Empty<Vector3>();
    private float[]    radii     = System.Array.Empty<float>();

    private static readonly int SkyId       = Shader.PropertyToID("_BonkSky");
    private static readonly int HazeId      = Shader.PropertyToID("_BonkSkyHaze");
    private static readonly int BaseMapId   = Shader.PropertyToID("_BaseMap");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int GlowId      = Shader.PropertyToID("_Glow");
    private static readonly int EmissionId  = Shader.PropertyToID("_EmissionColor");

    static Shader skyShader;
    static bool   searched;

    /// <summary>
    /// Runs at startup so the material cache and shader lookup do not carry over between play
    /// sessions when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { looks.Clear(); skyShader = null; searched = false; }

    public static Shader SkyShader
    {
        get
        {
            if (!searched)
            {
                // Set before the lookup, so a failed search is not repeated.
                searched = true;
                // A missing or failing shader leaves the renderers on their own materials.
                var shader = Shader.Find("BrateNo/Skyline");
                skyShader = shader != null && shader.isSupported ? shader : null;
            }
            return skyShader;
        }
    }

    // One look per base material.
    static readonly Dictionary<Material, Material> looks = new();

    public static Material Look(Material source)
    {
        // With no usable shader, or a null slot, the original material stays in place.
        if (source == null || SkyShader == null) return source;
        if (looks.TryGetValue(source, out var look)) return look;
        look = new Material(SkyShader) { name = "Skyline " + source.name };
        if (source.mainTexture != null) look.SetTexture(BaseMapId, source.mainTexture);
        if (source.HasProperty(BaseColorId)) look.SetColor(BaseColorId, source.GetColor(BaseColorId));
        // How hot the material's own emission is, at its brightest channel; zero when it has none.
        float emission = 0f;
        if (source.IsKeywordEnabled("_EMISSION") && source.HasProperty(EmissionId))
        {
            var c = source.GetColor(EmissionId);
            // For example, an emission colour of (2, 0.5, 0) gives a glow of 2.
            emission = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        }
        look.SetFloat(GlowId, emission);
        looks[source] = look;
        return look;
    }

    public static Skyline Dress(Transform root)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue; // particles keep their own materials
            var materials = r.sharedMaterials;
            // Sources that appear more than once share the one cached look.
            for (int i = 0; i < materials.Length; i++) materials[i] = Look(materials[i]);
            r.sharedMaterials = materials;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        var skyline = root.gameObject.AddComponent<Skyline>();
        skyline.Collect();
        return skyline;
    }

    public void Collect()
    {
        var list = new List<Renderer>();
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            // Drops any bounds that Fit set earlier, so a second Collect measures the real
            // geometry again.
            r.ResetBounds();
            list.Add(r);
        }
        renderers = list.ToArray();
        centres = new Vector3[renderers.Length];
        radii   = new float[renderers.Length];
        // These cached values are what Fit uses until Collect runs again, so moved objects need a
        // fresh Collect.
        for (int i = 0; i < renderers.Length; i++)
        {
            var b = renderers[i].bounds;
            centres[i] = b.center;
            radii[i] = b.extents.magnitude;
        }
    }

    void OnEnable()  => RenderPipelineManager.beginCameraRendering += BeforeCamera;
    void OnDisable() => RenderPipelineManager.beginCameraRendering -= BeforeCamera;

    void BeforeCamera(ScriptableRenderContext context, Camera cam) => Fit(cam);

    // Maps a distance into the band just inside the far plane, from 0.955 to 0.995 of it.
    public static float SqueezeAt(float d, float far)
    {
        // For example, with far = 1000, d = 0 gives 955, d = 900 gives about 980.3, and very large
        // d approaches 995.
        return far * Mathf.Lerp(0.955f, 0.995f, 1f - Mathf.Exp(-Mathf.Max(d, 0f) / 900f));
    }

    public void Fit(Camera cam)
    {
        if (cam == null) return;

        // Global vectors receive no colour-space conversion, so the fog colour is linearised here
        // to match linear rendering.
        var color = QualitySettings.activeColorSpace == ColorSpace.Linear
            ? RenderSettings.fogColor.linear : RenderSettings.fogColor;
        Shader.SetGlobalVector(SkyId,
            new Vector4(color.r, color.g, color.b, RenderSettings.fog ? RenderSettings.fogDensity : 0f));
        Shader.SetGlobalVector(HazeId, new Vector4(HazeNear, HazeFar, GlowCut, MistLine));

        var eye = cam.transform.position;
        float far = cam.farClipPlane;
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            if (r == null) continue;

            Vector3 axis = centres[i] - eye;
            float d = axis.magnitude;
            float radius = radii[i];

            // When the eye is inside, or within a unit of, the sphere, a cube with 1.1 × far
            // half-size centred on the eye covers everything in range.
            if (d <= radius + 1f)
            {
                r.bounds = new Bounds(eye, Vector3.one * (far * 2.2f));
                continue;
            }
            // Squeezed distances of the sphere's near and far ends along the ray through its centre.
            float front = SqueezeAt(d - radius, far);
            float back  = SqueezeAt(d + radius, far);
            // The ratio of radius to the tangent length is the tangent of the sphere's angular
            // half-size, so this gives its sideways half-width at the squeezed back distance.
            float side  = back * radius / Mathf.Sqrt(Mathf.Max(d * d - radius * radius, 1f));
            // The half-size covers half the depth span and the side width together, plus a unit of
            // margin, and the box is centred midway between front and back along the ray.
            float half  = Mathf.Sqrt((back - front) * (back - front) * 0.25f + side * side) + 1f;
            r.bounds = new Bounds(eye + axis * ((front + back) * 0.5f / d), Vector3.one * (half * 2f));
        }
    }
}
}
