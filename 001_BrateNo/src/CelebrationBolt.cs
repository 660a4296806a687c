/*
 * Play builds a bolt object under the given parent with a wide tinted glow line, a thin white core
 * line and up to three short fork lines, all using one material created on the first call and kept
 * in a static field. Play rolls the jagged shape and draws it at once, so the bolt shows on its
 * first frame. Update then advances age in unscaled time, re-rolls the points roughly every 0.045
 * seconds, and redraws widths and colours from age over life. Once age reaches life, the object
 * destroys itself.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A forked, jagged beam between two points that re-rolls its shape a few times a second and dies out. All LineRenderers share one material.
    /// </summary>
    internal sealed class CelebrationBolt : MonoBehaviour
    {
        private const int Points = 12;
        private readonly LineRenderer[] forks = new LineRenderer[3];
        private LineRenderer glow, core;
        private Vector3 from, to;
        private float width, life, age, next;
        private int forkCount;
        private Color tint;
        private static Material mat;

        public static void Play(Transform parent, Vector3 from, Vector3 to, Color tint,
                                float width, float life, int forks)
        {
            if (mat == null)
            {
                var s = Shader.Find("Sprites/Default");
                // If the sprite shader cannot be found, a plain unlit white material is used
                // instead.
                mat = s != null ? new Material(s) : new Material(Prims.UnlitMat(Color.white));
                mat.name = "Build moment bolt";
                mat.mainTexture = BladeShapes.Beam;
                // Above ordinary transparency.
                mat.renderQueue = 3004;
            }
            var gO = new GameObject("Bolt");
            gO.transform.SetParent(parent, false);
            var b = gO.AddComponent<CelebrationBolt>();
            b.from = from; b.to = to; b.tint = tint; b.width = width; b.life = life;
            b.glow = Line(gO.transform, Points);
            b.core = Line(gO.transform, Points);
            // The fork count is capped at the three slots in the forks array, and a zero or
            // negative request draws no forks.
            b.forkCount = Mathf.Min(forks, b.forks.Length);
            for (int f = 0; f < b.forkCount; f++)
                b.forks[f] = Line(gO.transform, 5);
            b.Reroll();
            b.Draw();
        }

        private static LineRenderer Line(Transform parent, int n)
        {
            var o = new GameObject("Line");
            o.transform.SetParent(parent, false);
            var l = o.AddComponent<LineRenderer>();
            l.sharedMaterial = mat;
            l.useWorldSpace = true;
            l.positionCount = n;
            l.numCapVertices = 2;
            l.textureMode = LineTextureMode.Stretch;
            l.alignment = LineAlignment.View;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            return l;
        }

        private void Reroll()
        {
            // The next re-roll is scheduled relative to the current age, so Update re-rolls about
            // every 0.045 seconds of unscaled time.
            next = age + 0.045f;
            var along = to - from;
            float len = along.magnitude;
            var across = Vector3.Cross(along, Vector3.up);
            // A vertical bolt lies along world up, which makes the first cross product nearly
            // zero, so world right is used to get a usable sideways axis.
            if (across.sqrMagnitude < 1e-4f) across = Vector3.Cross(along, Vector3.right);
            across.Normalize();
            var sideways = Vector3.Cross(along.normalized, across);
            // The jitter grows with the bolt's length and is capped at 1.2. A bolt 10 units long
            // jitters up to 0.6, and one 30 units long is held at 1.2.
            float wobble = Mathf.Min(1.2f, len * 0.06f);
            // Endpoints held so the bolt always joins the two world points.
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                var p = Vector3.Lerp(from, to, t);
                if (i > 0 && i < Points - 1)
                    p += (across * Random.Range(-1f, 1f) + sideways * Random.Range(-1f, 1f)) * wobble;
                glow.SetPosition(i, p);
                core.SetPosition(i, p);
            }
            for (int f = 0; f < forkCount; f++)
            {
                // The integer range excludes its upper bound, so with 12 points a fork starts
                // between point 2 and point 8, away from both ends.
                int at = Random.Range(2, Points - 3);
                var o = glow.GetPosition(at);
                var dir = (along.normalized + (across * Random.Range(-1f, 1f) + sideways * Random.Range(-1f, 1f)) * 0.9f).normalized;
                for (int i = 0; i < forks[f].positionCount; i++)
                    forks[f].SetPosition(i, o + dir * (len * 0.12f * i / (forks[f].positionCount - 1)) + across * Random.Range(-0.3f, 0.3f) * (i > 0 ? 1 : 0));
            }
        }

        private void Draw()
        {
            float p = Mathf.Clamp01(age / life);
            // The bolt stays fully open for the first 40% of its life and then fades linearly to
            // zero. For example, with life 1 and age 0.7, open is 0.5, the width is 0.725 times
            // width, and the glow alpha is 0.425.
            float open = p < 0.4f ? 1f : 1f - (p - 0.4f) / 0.6f;
            float w = width * (0.45f + 0.55f * open);
            float a = 0.85f * open;
            var g = new Color(tint.r, tint.g, tint.b, a);
            var c = new Color(1f, 1f, 1f, open);
            glow.widthMultiplier = w * 2.6f;
            glow.startColor = glow.endColor = g;
            core.widthMultiplier = w * 0.6f;
            core.startColor = core.endColor = c;
            for (int f = 0; f < forkCount; f++)
            {
                forks[f].widthMultiplier = w * 0.9f;
                forks[f].startColor = g;
                // Forks fade to fully transparent at their tips.
                forks[f].endColor = new Color(g.r, g.g, g.b, 0f);
            }
        }

        private void Update()
        {
            // Unscaled so the bolt dies out on time even when game time is slowed.
            age += Time.unscaledDeltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            if (age >= next) Reroll();
            Draw();
        }
    }
}
