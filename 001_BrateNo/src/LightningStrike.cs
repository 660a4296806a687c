using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// One bolt: a jagged ribbon down on its target, a solid core inside
    /// it, odd branches off it, and a flash of light over the spot.
    /// </summary>
    /// <remarks>
    /// LineRenderers, not a Mesh rebuilt each jitter, and not a particle:
    /// a strike's shape is a polyline plus forks, which LineRenderer
    /// draws in world space, and the light is one point light.
    /// </remarks>
    public class LightningStrike : MonoBehaviour
    {
        /// <summary>
        /// Looks use up to 15 segments; Play clamps to this, as points has no room for more.
        /// </summary>
        private const int MaxPoints = 20;
        private const int MaxForks = 8;
        private const int ForkPoints = 5;

        private LineRenderer glow, core;
        private readonly LineRenderer[] forks = new LineRenderer[MaxForks];
        private Transform halo;
        private MeshFilter haloFilter;
        private readonly GroundRing haloGround = new GroundRing();
        private readonly GroundBend haloBend = new GroundBend();
        private bool haloSurveyed;

        /// <summary>
        /// A point light over the spot the bolt hits.
        /// </summary>
        private Light flash;
        private Renderer haloRenderer;
        private MaterialPropertyBlock haloBlock;

        private readonly Vector3[] points = new Vector3[MaxPoints];
        private Vector3 top, bottom;
        private float width, jitter, life, haloSize, shine;
        private float t, nextFlicker;
        private int segments, branchCount;
        private Color coreColor, glowColor;
        private bool isArc, snap;
        private Action<LightningStrike> release;

        /// <summary>
        /// Materials come in from outside rather than being built per
        /// bolt: many strikes on screen at once share a couple of
        /// materials between them.
        /// </summary>
        public void Build(Material beam, Material solid, Material haloMat)
        {
            glow = MakeLine("Glow", beam, MaxPoints);
            core = MakeLine("Core", solid, MaxPoints);
            for (int i = 0; i < MaxForks; i++)
                forks[i] = MakeLine("Fork", beam, ForkPoints);

            var go = new GameObject("Ground Glow");
            // The halo disc is a child, so it moves with the strike and is reset by each Begin.
            go.transform.SetParent(transform, false);
            // The disc is laid out to the ground; this is what keeps it there.
            haloFilter = go.AddComponent<MeshFilter>();
            haloFilter.sharedMesh = GroundBend.Disc;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = haloMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            haloBlock = new MaterialPropertyBlock();
            halo = go.transform;
            haloRenderer = mr;

            var f = new GameObject("Flash");
            f.transform.SetParent(transform, false);
            flash = f.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.shadows = LightShadows.None;
            flash.range = 9f;
        }

        private void OnDestroy()
        {
            // haloBend holds resources of its own that must be let go along with the strike.
            haloBend.Release();
        }

        private LineRenderer MakeLine(string name, Material m, int capacity)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = m;
            lr.useWorldSpace = true;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // View alignment keeps the ribbons facing the camera from any angle.
            lr.alignment = LineAlignment.View;
            lr.positionCount = 0;
            return lr;
        }

        public void Play(Vector3 ground, float height, float width, int segments,
            float jitter, int branches, Color coreColor, Color glowColor,
            float life, float haloSize, float shine, Action<LightningStrike> release)
        {
            isArc = false;
            snap = true;

            bottom = ground;
            top = ground + new Vector3(
                UnityEngine.Random.Range(-1.2f, 1.2f),
                height,
                UnityEngine.Random.Range(-1.2f, 1.2f));

            // At least two points are needed for a line and at most MaxPoints fit in the buffer.
            Begin(width, Mathf.Clamp(segments, 2, MaxPoints), jitter, branches,
                coreColor, glowColor, life, haloSize, shine, release);
        }

        /// <summary>A bolt whose head is somewhere other than the sky,
        /// such as the tip of a sword.</summary>
        /// <remarks>
        /// The sky bolt drops from above the spot it lands in. This one
        /// starts at a given point and wanders in all three axes, like
        /// PlayArc, but still cracks open from its head.
        /// </remarks>
        public void PlayFrom(Vector3 from, Vector3 ground, float width,
            int segments, float jitter, int branches, Color coreColor,
            Color glowColor, float life, float haloSize, float shine,
            Action<LightningStrike> release)
        {
            isArc = true;
            snap = true;

            top = from;
            bottom = ground;

            Begin(width, Mathf.Clamp(segments, 2, MaxPoints), jitter, branches,
                coreColor, glowColor, life, haloSize, shine, release);
        }

        /// <summary>A bridge of light between two points off the ground.</summary>
        public void PlayArc(Vector3 from, Vector3 to, float width, float jitter,
            Color coreColor, Color glowColor, float life,
            Action<LightningStrike> release)
        {
            isArc = true;
            snap = false;

            top = from;
            bottom = to;

            // A bridge uses six points, no forks, halo or flash, so Begin hides both.
            Begin(width, 6, jitter, 0, coreColor, glowColor, life,
                0, 0, release);
        }

        private void Begin(float width, int segments, float jitter, int branches,
            Color coreColor, Color glowColor, float life, float haloSize,
            float shine, Action<LightningStrike> release)
        {
            this.width = width;
            this.segments = segments;
            this.jitter = jitter;
            this.coreColor = coreColor;
            this.glowColor = glowColor;
            this.life = life;
            this.haloSize = haloSize;
            this.shine = shine;
            this.release = release;
            // Only MaxForks fork renderers exist, so a look asking for more is capped.
            branchCount = Mathf.Min(branches, MaxForks);
            t = 0;
            nextFlicker = 0;

            // The object sits at the landing point, so the halo and flash children start there.
            transform.position = bottom;
            gameObject.SetActive(true);

            halo.gameObject.SetActive(haloSize > 0f);
            flash.enabled = shine > 0f;
            flash.color = glowColor;

            halo.position = bottom + Vector3.up * .08f;
            if (haloSize > 0f)
            {
                // The ground is surveyed once per bolt; haloSurveyed tells only the next Lay that
                // the survey is new.
                haloGround.Survey(bottom, haloSize * .6f, 16, 3f);
                haloSurveyed = true;
            }

            Reroll();
        }

        private void Update()
        {
            t += Time.deltaTime;
            // Release comes before any drawing, so a strike handed back to the pool is not touched
            // again this frame.
            float age = Mathf.Clamp01(t / life);
            if (t >= life)
            {
                release?.Invoke(this);
                return;
            }

            // Reroll sets the next flicker a third of the life ahead, so a bolt takes about three
            // shapes.
            if (t >= nextFlicker) Reroll();

            // A long hold at full strength, then a fast fade: real strokes
            // don't linger.
            float hold = age < 0.4f ? 1f : 1f - (age - 0.4f) / 0.6f;
            float w = width * (0.4f + 0.6f * hold);
            // The glow keeps at least 0.7 alpha at full hold, whatever the look's own glow alpha.
            ApplyLine(glow, w * 2.4f, WithAlpha(glowColor,
                Mathf.Max(glowColor.a, 0.7f) * hold));
            ApplyLine(core, w * 0.6f, WithAlpha(coreColor, 1));
            for (int i = 0; i < branchCount; i++)
                ApplyLine(forks[i], w * .35f, WithAlpha(coreColor, hold));

            // A bolt that snaps cracks open from its head in its first
            // fifth of its life rather than being there in full. A bridge
            // is already short and is shown at once.
            float reach = snap ? Mathf.Clamp01(t / (life * .2f)) : 1f;
            Show(glow, reach);
            Show(core, reach);

            // The halo is the stroke's own light, so it fades with it rather than lagging.
            if (haloSize > 0f)
            {
                float s = haloSize * (0.7f + 0.5f * age);
                halo.localScale = new Vector3(s, 1, s);
                haloBend.Lay(haloFilter, GroundBend.Disc, haloGround,
                    bottom.y, haloSurveyed);
                haloSurveyed = false;
                haloRenderer.GetPropertyBlock(haloBlock);
                haloBlock.SetColor("_Color", WithAlpha(glowColor, 0.35f * hold));
                haloRenderer.SetPropertyBlock(haloBlock);
            }

            if (flash.enabled)
            {
                flash.intensity = shine * hold;
                flash.transform.position = bottom + Vector3.up * 2f;
            }
        }

        private void Show(LineRenderer lr, float reach)
        {
            // All points are written first and the count cut after, since the head is points[0]
            // and the bolt grows down from it.
            lr.positionCount = segments;
            lr.SetPositions(points);
            if (reach < 1)
                lr.positionCount = Mathf.Max(2, Mathf.CeilToInt(segments * reach));
        }

        private void ApplyLine(LineRenderer lr, float w, Color c)
        {
            lr.startWidth = lr.endWidth = w;
            lr.startColor = lr.endColor = c;
        }

        /// <summary>
        /// New random shape. Real lightning reforms constantly, and
        /// redrawing a few times over its life is what reads as a living
        /// bolt rather than a static decal.
        /// </summary>
        private void Reroll()
        {
            nextFlicker = t + life / 3f;

            int n = segments;
            for (int i = 0; i < n; i++)
            {
                // Divides by n - 1, so n must be at least 2; Begin's callers ensure this.
                float frac = i / (float)(n - 1);
                Vector3 p = Vector3.Lerp(top, bottom, frac);
                // The sine keeps both ends on their points and throws the middle furthest.
                // Example: jitter 0.5 gives up to 0.8 at the midpoint.
                float offThrow = jitter * 1.6f * Mathf.Sin(frac * Mathf.PI);
                p += new Vector3(
                    UnityEngine.Random.Range(-1f, 1f),
                    isArc ? UnityEngine.Random.Range(-1f, 1f) : 0,
                    UnityEngine.Random.Range(-1f, 1f)) * offThrow;
                points[i] = p;
            }

            for (int b = 0; b < MaxForks; b++)
            {
                var lr = forks[b];
                // Unused fork lines are emptied every reroll, so a recycled strike does not keep
                // forks from a larger look.
                if (b >= branchCount)
                {
                    lr.positionCount = 0;
                    continue;
                }
                // Forks start between the ends, never on the head or landing point.
                int from = Mathf.Clamp(UnityEngine.Random.Range(1, Mathf.Max(2, n - 3)), 1, n - 2);
                Vector3 origin = points[from];
                Vector3 dir = new Vector3(
                    UnityEngine.Random.Range(-1f, 1f),
                    -UnityEngine.Random.Range(0.4f, 1f),
                    UnityEngine.Random.Range(-1f, 1f)).normalized;
                float reach = jitter * UnityEngine.Random.Range(2.5f, 4f);

                lr.positionCount = ForkPoints;
                for (int i = 0; i < ForkPoints; i++)
                {
                    float frac = i / (float)(ForkPoints - 1);
                    Vector3 o = new Vector3(
                        UnityEngine.Random.Range(-1f, 1f),
                        UnityEngine.Random.Range(-0.5f, 0.5f),
                        UnityEngine.Random.Range(-1f, 1f)) * (jitter * 0.3f * frac);
                    lr.SetPosition(i, origin + dir * (reach * frac) + o);
                }
            }
        }

        private static Color WithAlpha(Color c, float a)
        {
            c.a = Mathf.Clamp01(a);
            return c;
        }
    }
}
