using UnityEngine;

namespace BrateNo
{
    // Shared rope drawing: a LineRenderer with a twisted texture, and a sagging
    // hang between two points
    public static class RopeVisual
    {
        public const int Points = 16;
        private const int TwistW = 64, TwistH = 32;
        private static Texture2D twist;
        private static Material material;

        /// <summary>
        /// Clears the cached texture and material when the domain reload is off, so a new play
        /// session rebuilds them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { twist = null; material = null; }

        // A twist so it looks like there's some twists in the rope.
        public static Texture2D Twist
        {
            get
            {
                if (twist != null) return twist;
                twist = new Texture2D(TwistW, TwistH, TextureFormat.RGBA32, true) { name = "Rope Twist" };
                twist.wrapMode = TextureWrapMode.Repeat; twist.filterMode = FilterMode.Bilinear;
                for (int y = 0; y < TwistH; y++)
                {
                    float n = (y + 0.5f) / TwistH;
                    // brightest across the middle, fading out toward both edges
                    float clamp = Mathf.Sin(Mathf.PI * n);
                    for (int x = 0; x < TwistW; x++)
                    {
                        // Three coils across the width, slanted by 0.9 of a coil over the height,
                        // so the stripes run diagonally.
                        float u = Mathf.Repeat((x + 0.5f) / TwistW * 3f + n * 0.9f, 1f);
                        float coil = Mathf.Sin(Mathf.PI * u);
                        float shade = Mathf.Lerp(0.35f, 1f, Mathf.Pow(coil, 0.6f)) * Mathf.Lerp(0.55f, 1f, clamp);
                        // Rows near the top and bottom edge, where the middle brightness is under
                        // 0.08, are fully clear; it is solid by about 0.25.
                        float alpha = Mathf.Clamp01((clamp - 0.08f) * 6f);
                        twist.SetPixel(x, y, new Color(shade, shade, shade, alpha));
                    }
                }
                twist.Apply();
                return twist;
            }
        }

        // "Sprites/Default" where it's available, an unlit material otherwise
        public static Material Material
        {
            get
            {
                if (material != null) return material;
                Shader shader = Shader.Find("Sprites/Default");
                // Falls back to an unlit white material when Sprites/Default is not in the build.
                material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
                material.name = "Rope";
                material.mainTexture = Twist;
                return material;
            }
        }

        public static LineRenderer MakeLine(Transform parent, string name, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = Points;
            line.numCapVertices = 3;   // rounded ends
            line.numCornerVertices = 2; // and rounded corners
            line.textureMode = LineTextureMode.Tile; // the twist repeats along the rope
            line.sharedMaterial = Material;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            Style(line, width, RopeBoyKit.RopeColor);
            return line;
        }

        // Width and colour; the twist tiles to match the width.
        public static void Style(LineRenderer line, float width, Color color)
        {
            line.widthMultiplier = width;
            // One tile covers 5 times the width: at width 0.06 the twist repeats every 0.3 units
            // of rope.
            line.textureScale = new Vector2(1f / (width * 5f), 1f); // thinner ropes tile tighter
            line.startColor = line.endColor = color;
        }

        // Hang between a and b: more slack the further the ends are apart,
        // and sagging down rather than bulging up.
        public static void SetSag(LineRenderer line, Vector3 a, Vector3 b, float sag)
        {
            float span = Vector3.Distance(a, b);
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                // The drop grows with span, peaking in the middle at sag * span * 0.1; sag 0.5
                // over 10 units drops 0.5.
                line.SetPosition(i, Vector3.Lerp(a, b, t) + Vector3.down * Mathf.Sin(t * Mathf.PI) * sag * span * 0.1f);
            }
        }
    }
}
