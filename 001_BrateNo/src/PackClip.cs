/*
 * Clips OnGUI drawing to one shared rectangular region held in static fields, so fills, textures
 * and diamond markers outside it are trimmed or skipped. Callers set the region with Set or reset
 * it with Whole before drawing. Fill and Tex trim their rectangles through Cut, and Tex also trims
 * the UV rect in proportion. Diamond draws only when its centre lies inside the region. TearEdge
 * draws a repeating ragged strip from one of two lazily built alpha textures, clipped horizontally
 * by the region but vertically only by its yMax argument.
 */
using UnityEngine;

namespace BrateNo
{
    // =====================================================================
    //  ぎざぎざ紙 — パック本体・タブを、破れた袋として描くためのクリップ
    //
    //  OnGUI の中でだけ、呼び出し元が領域を切る。
    //  領域の外に出た塗り・テクスチャ・菱形は描かない。
    // =====================================================================
    public static class PackClip
    {
        /// <summary>
        /// Bounds start at the same wide span that Whole restores; per Owns, X0 and Y0 are
        /// inclusive while X1 and Y1 are exclusive.
        /// </summary>
        public static float X0 = -1000000f, X1 = 1000000f, Y0 = -1000000f, Y1 = 1000000f;
        /// <summary>領域を全面に戻す。起動時にもリセットする</summary>
        public static void Whole() => Set(-1000000f, Open, -1000000f, Open, NoEdge);

        public const float Open = 1000000f;
        public const int NoEdge = 0, FlapEdge = 1, LipEdge = 2;
        public static int Edge;
        /// <summary>null=中心で決める / bool=カード側で1度だけ決めた結果</summary>
        public static bool? Tab;
        /// <summary>破れ線が占める高さ</summary>
        public const float EdgeHeight = 24f;

        public static void Set(float x0, float x1, float y0, float y1, int edge)
        {
            // Set always clears Tab, so a card's one-time tab decision must be assigned after Set
            // or it is lost.
            X0 = x0; X1 = x1; Y0 = y0; Y1 = y1; Edge = edge; Tab = null;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so values left from an earlier
        /// play session are reset even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Whole();

        public static bool Owns(Vector2 c) => c.x >= X0 && c.x < X1 && c.y >= Y0 && c.y < Y1;

        /// <summary>
        /// With the half-open bounds, a tab centred exactly on a shared edge belongs to the region
        /// that starts there.
        /// </summary>
        public static bool HoldsTab(Rect tab) => (Tab ?? Owns(tab.center));

        // ================================================================
        //  クリップ付き描画。全部 OnGUI の中
        // ================================================================
        static bool Cut(ref Rect r, float x0, float x1, float y0, float y1)
        {
            float a = Mathf.Max(r.x, x0), b = Mathf.Min(r.xMax, x1);
            float c = Mathf.Max(r.y, y0), d = Mathf.Min(r.yMax, y1);
            // Overlaps of 0.01 or less count as empty; r is only changed when this returns true.
            if (b - a <= 0.01f || d - c <= 0.01f) return false;
            r = Rect.MinMaxRect(a, c, b, d);
            return true;
        }

        public static void Fill(Rect r, Color c)
        {
            if (Cut(ref r, X0, X1, Y0, Y1)) UIKit.Fill(r, c);
        }
        public static void Diamond(Vector2 c, float size, Color col)
        {
            if (Owns(c)) CollectorCards.Diamond(c, size, col);
        }
        public static void Tex(Rect r, Texture tex, Rect uv, Color c)
        {
            TexCut(r, tex, uv, c, X0, X1, Y0, Y1);
        }

        static void TexCut(Rect r, Texture tex, Rect uv, Color c, float x0, float x1, float y0, float y1)
        {
            var src = r;
            // Example: a 100-wide rect at x=0 cut to 25..100 with uv 0..1 gets uv.x 0.25 and width
            // 0.75. V runs upward, so the y offset comes from what was trimmed at yMax.
            if (!Cut(ref r, x0, x1, y0, y1)) return;
            // 切った分だけ uv も切る（紙テクスチャがずれずに繰り返し方に引き継がれる）
            uv = new Rect(uv.x + uv.width * (r.x - src.x) / src.width,
                          uv.y + uv.height * (src.yMax - r.yMax) / src.height,
                          uv.width * r.width / src.width, uv.height * r.height / src.height);
            CollectorCards.Tex(r, tex, uv, c);
        }

        // ================================================================
        //  ぎざぎざの線
        //  下縁テクスチャは線より下側が不透明、上縁はその反転。
        //  横方向は周期 128（＝幅）で繰り返すので、パック・タブとも
        //  並ぶ幅でぴったり繋がる。
        // ================================================================
        const int EdgeW = 128, EdgeH = 24;
        static Texture2D below, above;

        static float[] Line()
        {
            // The fixed seed gives the same contour every time, so both textures share one line.
            var rng = new System.Random(23);
            var raw = new float[EdgeW];
            for (int i = 0; i < EdgeW; i++) raw[i] = (float)(rng.NextDouble() * 4 - 2);
            var line = new float[EdgeW];
            for (int i = 0; i < EdgeW; i++)
            {
                // Neighbour indices wrap modulo EdgeW, and the sines use whole periods, so the
                // line joins end to end when tiled.
                float n = (raw[(i + EdgeW - 1) % EdgeW] + raw[i] * 2 + raw[(i + 1) % EdgeW]) * 0.25f;
                float w = i * Mathf.PI * 2 / EdgeW;
                float spike = raw[i] > 1.6f ? 3f : raw[i] < -1.75f ? -2.5f : 0;
                // Centred on 12, clamped to 6..18 rows of the 24-row strip.
                line[i] = Mathf.Clamp(12 + 2.6f * Mathf.Sin(w * 2 + 0.7f) + 1.8f * Mathf.Sin(w * 5 + 2) + n * 1.4f + spike, 6, 18);
            }
            return line;
        }

        /// <summary>
        /// The Unity null check rebuilds a texture that has been destroyed.
        /// </summary>
        static Texture2D Below => below ? below : below = MakeEdge(false);
        static Texture2D Above => above ? above : above = MakeEdge(true);

        static Texture2D MakeEdge(bool solidAbove)
        {
            var line = Line();
            var t = new Texture2D(EdgeW, EdgeH, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave, wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[EdgeW * EdgeH];
            for (int py = 0; py < EdgeH; py++)
                for (int x = 0; x < EdgeW; x++)
                {
                    // Texture rows count up from the bottom, so py=23 is the top row with dist 0.
                    float dist = 23 - py;           // この画素が線からいくつ下か
                    float a = solidAbove ? line[x] - dist + 0.5f : dist - line[x] + 0.5f;
                    px[py * EdgeW + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255));
                }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        /// <summary>ぎざぎざの線を、与えた色で現在の横範囲に切って描く</summary>
        public static void TearEdge(float x0, float x1, float y, float anchorX, Color c, bool solidAbove, float yMax = Open)
        {
            // The U offset ties the pattern to anchorX, so x0 = anchorX+64 starts half a period in
            // and strips sharing an anchor line up; -Open and yMax replace the region's Y limits.
            TexCut(new Rect(x0, y, x1 - x0, EdgeHeight), solidAbove ? Above : Below,
                   new Rect((x0 - anchorX) / EdgeW, 0, (x1 - x0) / EdgeW, 1), c,
                   Mathf.Max(X0, x0), Mathf.Min(X1, x1), -Open, yMax);
        }
    }
}
