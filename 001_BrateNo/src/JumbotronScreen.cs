/*
 * Draws a floating screen above a kit that shows a charge level. Make builds the frame, face quad,
 * a row of LEDs, pixel letters and border bulbs once, all with unlit materials and at zero scale.
 * Callers drive the screen through On, Tier, Charge, Fire and Flash. Each LateUpdate eases the
 * shown, flash and kick values, follows the kit, turns with the camera, scales in, and recolours
 * every part from Tier and Charge. Tier 2 and above adds chasing bulbs, tier 3 and above adds
 * random crackles at the corners, and the screen destroys itself once its kit is gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public sealed class JumbotronScreen : MonoBehaviour
    {
        public const float Height = 2.2f;
        private const float Wide = 1.1f;
        private const float Tall = 0.66f;
        private const float Pixel = 0.06f;
        private const int Leds = 8;
        private const int Bulbs = 16;

        private static readonly string[] Glyphs = { "111100101101111", "111101101101111", "11101" };
        private static readonly int[] GlyphWidths = { 3, 3, 1 };
        private static readonly Color FaceDark = new Color(0.040f, 0.060f, 0.120f);
        private static readonly Color FrameColor = new Color(0.160f, 0.170f, 0.200f);

        public bool On;
        public int Tier = 1;
        public float Charge;

        private MascotKit kit;
        private Transform body;
        private Renderer face;
        private readonly List<Renderer> leds = new List<Renderer>();
        private readonly List<Renderer> bulbs = new List<Renderer>();
        private readonly List<Renderer> pixels = new List<Renderer>();
        private Vector3 pos;
        private float shown, flash, kick, crackle;

        /// <summary>
        /// True only once the scale-in is past 0.3, not as soon as On is set.
        /// </summary>
        public bool Shown => shown > 0.3f;
        /// <summary>
        /// A point 0.08 out on the side where the face quad sits, in front of the frame.
        /// </summary>
        public Vector3 Face => body.position - body.forward * 0.08f;

        public static JumbotronScreen Make(MascotKit kit)
        {
            GameObject go = new GameObject("Jumbotron");
            go.transform.SetParent(World.Root, false);
            JumbotronScreen s = go.AddComponent<JumbotronScreen>();
            s.kit = kit;
            // Starting at the goal height keeps the first smoothing step from sweeping in from the
            // world origin.
            s.pos = kit.transform.position + Vector3.up * Height;
            s.Build();
            AttackFx.Tag(go);
            return s;
        }

        private void Build()
        {
            body = ModelKit.Pivot(transform, "Screen", Vector3.zero, Vector3.zero);
            ModelKit.Part(body, PrimitiveType.Cube, FrameColor,
                Vector3.zero, new Vector3(Wide, Tall, 0.12f), Vector3.zero, false, "Frame");
            ModelKit.Part(body, PrimitiveType.Cube, FrameColor,
                new Vector3(0f, -Tall * 0.5f - 0.05f, 0.02f), new Vector3(Wide - 0.33f, 0.10f, 0.10f),
                Vector3.zero, false, "Speakers");
            face = Unlit(ModelKit.Part(body, PrimitiveType.Quad, Color.white,
                new Vector3(0f, 0f, -0.065f), new Vector3(Wide - 0.10f, Tall - 0.10f, 1f),
                Vector3.zero, false, "Face"));
            for (int i = 0; i < Leds; i++)
            {
                // Centres the row. With 8 LEDs, index 0 sits at -3.5 × 0.115 = -0.4025 and index 7
                // at +0.4025.
                float cx = (i - (Leds - 1) / 2f) * 0.115f;
                leds.Add(Unlit(ModelKit.Part(body, PrimitiveType.Quad, Color.white,
                    new Vector3(cx, -(Tall - 0.10f) * 0.5f + 0.07f, -0.07f), new Vector3(0.09f, Pixel, 1f),
                    Vector3.zero, false, "LED")));
            }
            // “GO!” up top in 3x5 pixel letters.
            float left = -0.24f;
            int col = 0;
            for (int g = 0; g < Glyphs.Length; g++)
            {
                int w = GlyphWidths[g];
                for (int i = 0; i < Glyphs[g].Length; i++)
                {
                    if (Glyphs[g][i] == '1')
                    {
                        int x = i % w, line = i / w;
                        pixels.Add(Unlit(ModelKit.Part(body, PrimitiveType.Quad, Color.white,
                            new Vector3(left + (col + x) * Pixel, 0.18f - line * Pixel, -0.072f),
                            new Vector3(Pixel * 0.85f, Pixel * 0.85f, 1f), Vector3.zero, false, "Pixel")));
                    }
                }
                // The extra column leaves a one-pixel gap before the next glyph.
                col += w + 1;
            }
            // Neon bulbs run the whole border — the billboard look.
            for (int i = 0; i < Bulbs; i++)
            {
                // Spreads the bulbs evenly around the rectangle's perimeter of 2 × (1.1 + 0.66) =
                // 3.52. The path runs along the top from left to right, down the right side, back
                // along the bottom and up the left side. Bulb 0 lands at distance 0.11, on the top
                // edge at x = -0.44.
                float f = (i + 0.5f) / Bulbs;
                float peri = (Wide + Tall) * 2f;
                float d = f * peri;
                Vector3 p;
                if (d < Wide) p = new Vector3(-Wide * 0.5f + d, Tall * 0.5f, 0f);
                else if (d < Wide + Tall) p = new Vector3(Wide * 0.5f, Tall * 0.5f - (d - Wide), 0f);
                else if (d < Wide * 2f + Tall) p = new Vector3(Wide * 0.5f - (d - Wide - Tall), -Tall * 0.5f, 0f);
                else p = new Vector3(-Wide * 0.5f, -Tall * 0.5f + (d - Wide * 2f - Tall), 0f);
                Renderer r = Unlit(ModelKit.Part(body, PrimitiveType.Sphere, Color.white,
                    new Vector3(p.x, p.y, -0.07f), Vector3.one * 0.05f, Vector3.zero, false, "Bulb"));
                bulbs.Add(r);
            }
            // The screen stays invisible until LateUpdate scales it in.
            transform.localScale = Vector3.zero;
        }

        private static Renderer Unlit(Transform t)
        {
            Renderer r = t.GetComponent<Renderer>();
            r.sharedMaterial = Prims.UnlitMat(Color.white);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        /// <summary>Big flash + light kick.</summary>
        public void Fire()
        {
            flash = 1f;
            kick = 1f;
        }

        public void Flash(float k)
        {
            flash = Mathf.Max(flash, k);
        }

        private void LateUpdate()
        {
            if (kit == null)
            {
                Destroy(gameObject);
                return;
            }
            float dt = Time.deltaTime, now = Time.time;

            // The screen takes about 0.33 s to appear and 0.5 s to disappear.
            shown = Mathf.MoveTowards(shown, On ? 1f : 0f, dt * (On ? 3f : 2f));
            flash = Mathf.MoveTowards(flash, 0f, dt * 4f);
            kick = Mathf.MoveTowards(kick, 0f, dt * 6f);
            // When the screen is fully hidden, the rest is skipped, so nothing follows the kit or
            // gets recoloured.
            if (shown <= 0f)
            {
                transform.localScale = Vector3.zero;
                return;
            }

            // Hovers above the kit, gently bobbing — and tilts to face
            // the camera every frame so it always reads from the front.
            Vector3 goal = kit.transform.position + Vector3.up * Height;
            pos = Vector3.Lerp(pos, goal, 1f - Mathf.Exp(-10f * dt));
            Camera cam = Camera.main;
            // LookRotation of the camera's forward turns the screen's back away from the camera,
            // which leaves the face quad on the camera's side. The fallback keeps LookRotation
            // from receiving a zero vector.
            Vector3 look = cam != null ? cam.transform.forward : Vector3.forward;
            if (look.sqrMagnitude < 0.0001f) look = Vector3.forward;
            float bob = Mathf.Sin(now * 2.1f) * 0.05f;
            transform.SetPositionAndRotation(pos + Vector3.up * (bob + 0.08f * kick),
                Quaternion.LookRotation(look) * Quaternion.Euler(6f * kick, 0f, Mathf.Sin(now * 1.4f) * 2f));
            // Eases in with an overshoot. Shown 0.5 gives about 0.88 and shown 0.7 about 1.07, and
            // the value settles to 1 once fully shown.
            float appear = shown < 1f ? Mathf.Sin(shown * Mathf.PI * 0.5f) * (1f + 0.25f * Mathf.Sin(shown * Mathf.PI)) : 1f;
            // At Charge 1 the full size is 1.05, and at Charge 0 it is 0.9.
            transform.localScale = Vector3.one * (appear * (0.90f + 0.15f * Charge));

            // Texture: skill color, lit by charge, flashing on a shot.
            Color c = SpiritLooks.Screen(Tier);
            // Flickers the brightness between 0.8 and 1.0.
            float buzz = 0.90f + 0.10f * Mathf.Sin(now * 37f) * Mathf.Sin(now * 23f);
            Color faceCol = Color.Lerp(FaceDark, c * 0.6f, 0.2f + 0.5f * Charge) * buzz + Color.white * flash;
            KitchenHalo.Tint(face, faceCol, 1f);
            // Charge 0.5 lights ceil(3.99) = 4 LEDs and Charge 0 lights none. The small
            // subtraction stops float error just past a whole step from lighting one extra LED.
            int lit = Mathf.CeilToInt(Charge * Leds - 0.01f);
            for (int i = 0; i < leds.Count; i++)
            {
                KitchenHalo.Tint(leds[i], i < lit ? c * (1.4f + 0.3f * Tier) : FaceDark * 2f, 1f);
            }
            // “GO!” stays lit while charging and blinks once fully charged.
            bool show = Charge < 0.999f || Mathf.Repeat(now * 3f, 1f) < 0.6f;
            // Once Charge reaches 0.999, the letters blink three times a second and are lit for 60
            // percent of each cycle.
            for (int i = 0; i < pixels.Count; i++)
            {
                KitchenHalo.Tint(pixels[i], show ? SpiritLooks.TeamGold * (1.3f + flash) : FaceDark, 1f);
            }
            for (int i = 0; i < bulbs.Count; i++)
            {
                // Every third bulb is hot, and the pattern shifts by one bulb ten times a second,
                // which gives a chase.
                bool hot = Tier >= 2 && (i + Mathf.FloorToInt(now * 10f)) % 3 == 0;
                KitchenHalo.Tint(bulbs[i], hot ? Color.white * 1.6f : FrameColor * 1.5f, 1f);
            }

            // Tier 3 lightning — little crackles at the corners.
            if (Tier >= 3)
            {
                crackle -= dt;
                if (crackle <= 0f)
                {
                    // The base interval is 0.5 at tier 3 and shrinks to 0.15 at tier 5. It is
                    // randomised by a factor of 0.6 to 1.4 and lengthened at low charge: Charge 0
                    // divides by 0.3, so tier 3 waits about 1.7 s on average.
                    crackle = Mathf.Lerp(0.50f, 0.15f, (Tier - 3) / 2f) * UnityEngine.Random.Range(0.6f, 1.4f)
                              / Mathf.Max(0.3f, Charge);
                    bool flip = UnityEngine.Random.value < 0.5f;
                    // Picks one of the four frame corners at random.
                    Vector3 p = body.TransformPoint(new Vector3(
                        flip ? -Wide * 0.5f : Wide * 0.5f,
                        UnityEngine.Random.value < 0.5f ? -Tall * 0.5f : Tall * 0.5f, 0f));
                    ZapArc.Play(p, p + UnityEngine.Random.onUnitSphere * 0.4f, c, 0.08f, 0.03f);
                }
            }
        }
    }
}
