using UnityEngine;

namespace BrateNo {
    // Quarantine cordon around the aura: hazard-banded posts with a spinning beacon lamp on each,
    // and from tier 4 a striped caution tape drawn as a world-space LineRenderer loop between them.
    public sealed class QuarantineCordon : MonoBehaviour {
        public const float PrimedAt = 0.7f;
        const int MaxPosts = 8, SagPoints = 4;
        const float PostHeight = 0.95f, TapeHeight = 0.72f, TapeWidth = 0.07f;
        static readonly Color Pole = new Color(0.2f, 0.2f, 0.22f);
        static readonly Color Dome = new Color(1f, 0.55f, 0.1f);
        static Material markMat, markHot;
        static Texture2D tapeTex;

        /// <summary>
        /// Statics are cleared at subsystem registration so a play session started without a domain
        /// reload rebuilds the materials and the stripe texture instead of reusing destroyed ones.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            markMat = null;
            markHot = null;
            tapeTex = null;
        }

        public static QuarantineCordon Make() {
            var go = new GameObject("Quarantine Cordon");
            // The cordon sits under World.Root rather than under the aura. Its posts are placed in
            // world space each frame.
            go.transform.SetParent(World.Root, false);
            var cordon = go.AddComponent<QuarantineCordon>();
            cordon.Build();
            AttackFx.Tag(go);
            return cordon;
        }

        public void Flash() { flash = 1f; }

        /// <summary>Hazard-yellow mark material, with a brighter variant once primed.</summary>
        public static Material MarkMat(bool primed) {
            // Both variants are created together on first use, so markHot is never null when
            // markMat is set.
            if (markMat == null) {
                markMat = Mark("Biohazard Mark", new Color(PestLooks.HazardYellow.r, PestLooks.HazardYellow.g,
                    PestLooks.HazardYellow.b, PrimedAt));
                markHot = Mark("Biohazard Mark (primed)", new Color(1f, 0.97f, PrimedAt, 0.95f));
            }
            return primed ? markHot : markMat;
        }

        static Material Mark(string name, Color c) {
            var sh = Shader.Find("Sprites/Default");
            // If the sprite shader cannot be found, this falls back to the project's unlit
            // material so the mark still renders.
            var m = sh != null ? new Material(sh) : new Material(Prims.UnlitMat(Color.white));
            m.name = name;
            m.mainTexture = BladeShapes.Beam;
            m.color = c;
            // 2995 sits just below the default transparent queue of 3000, so the mark draws after
            // opaque geometry and before ordinary transparent effects.
            m.renderQueue = 2995;
            return m;
        }

        void Build() {
            holder = ModelKit.Pivot(transform, "Posts", Vector3.zero, Vector3.zero);
            for (int i = 0; i < MaxPosts; i++) posts[i] = BuildPost(holder);
            var tapeGo = new GameObject("Caution Tape");
            tapeGo.transform.SetParent(holder, false);
            tape = tapeGo.AddComponent<LineRenderer>();
            // The tape points are written in world space from the post positions, so the holder's
            // transform has no effect on the tape.
            tape.useWorldSpace = true;
            tape.loop = true;
            tape.numCapVertices = 0;
            tape.textureMode = LineTextureMode.Tile;
            tape.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tape.receiveShadows = false;
            tape.alignment = LineAlignment.View;
            tapeMat = NewTapeMat();
            tape.sharedMaterial = tapeMat;
            tape.widthMultiplier = TapeWidth;
            tape.enabled = false;
            // The posts stay hidden until LateUpdate sees tier 3 or higher with an aura assigned.
            holder.gameObject.SetActive(false);
        }

        /// <summary>One post: yellow base pad, hazard banding, a lamp dome and a spinning beacon
        /// (root at the foot, beacon at the head).</summary>
        static Post BuildPost(Transform parent) {
            var root = ModelKit.Pivot(parent, "Post", Vector3.zero, Vector3.zero);
            // Base: a flat yellow footprint pad so the ground reads as marked from top-down.
            Part(root, PrimitiveType.Cube, PestLooks.HazardYellow, new Vector3(0f, 0.03f, 0f), new Vector3(0.24f, 0.06f, 0.24f));
            Part(root, PrimitiveType.Cylinder, Pole, new Vector3(0f, 0.95f * 0.5f, 0f), new Vector3(0.05f, 0.95f * 0.5f, 0.05f));
            for (int i = 0; i < 3; i++)
                Part(root, PrimitiveType.Cylinder, i % 2 == 0 ? PestLooks.HazardYellow : Color.black,
                    new Vector3(0f, 0.25f + 0.12f * i, 0f), new Vector3(0.056f, 0.05f, 0.056f));
            var dome = Part(root, PrimitiveType.Sphere, Dome, new Vector3(0f, 1.01f, 0f), Vector3.one * 0.13f, true);
            // Beacon arms spin about the vertical axis.
            var beacon = ModelKit.Pivot(root, "Beacon", new Vector3(0f, 1.01f, 0f), Vector3.zero);
            for (int sgn = -1; sgn <= 1; sgn += 2)
                Part(beacon, PrimitiveType.Cube, Dome, new Vector3(0f, 0f, 0.2f * sgn),
                    new Vector3(0.018f, 0.07f, 0.34f), true);
            return new Post { Root = root, Spinner = beacon, Dome = dome.GetComponent<Renderer>() };
        }

        /// <summary>Menu-diorama builder: exactly one post, beacon set to a given angle, no aura.</summary>
        public static Transform PreviewPost(Transform parent, Vector3 at, float spin) {
            var post = BuildPost(parent);
            post.Root.localPosition = at;
            post.Spinner.localRotation = Quaternion.Euler(0f, spin, 0f);
            return post.Root;
        }

        /// <summary>Pure white so the stripes read true; tint is applied on top.</summary>
        public static Material NewTapeMat() {
            return new Material(Prims.UnlitMat(Color.white)) {
                name = "Caution Tape", mainTexture = TapeTexture, mainTextureScale = new Vector2(2.5f, 1f)
            };
        }

        static Transform Part(Transform parent, PrimitiveType type, Color c, Vector3 at, Vector3 size, bool lit = false) {
            var t = ModelKit.Part(parent, type, c, at, size, lit: lit);
            // Post parts stay shadow-free.
            t.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return t;
        }

        /// <summary>Diagonal yellow/black stripes: 32x8 RGBA32, bilinear, repeat.</summary>
        static Texture2D TapeTexture {
            get {
                if (tapeTex != null) return tapeTex;
                tapeTex = new Texture2D(32, 8, TextureFormat.RGBA32, false) { name = "Caution Tape" };
                tapeTex.wrapMode = TextureWrapMode.Repeat;
                tapeTex.filterMode = FilterMode.Bilinear;
                var px = new Color32[32 * 8];
                Color32 a = PestLooks.HazardYellow, b = new Color32(20, 20, 22, 255);
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 32; x++)
                        px[y * 32 + x] = ((x + y * 2) / 8 % 2 == 0) ? a : b;   // 8px stripes, shifted 2px per row
                tapeTex.SetPixels32(px);
                tapeTex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return tapeTex;
            }
        }

        public int Level;
        public AuraWeapon Aura;
        Transform holder;
        LineRenderer tape;
        Material tapeMat;
        readonly Post[] posts = new Post[MaxPosts];
        readonly Vector3[] tapePts = new Vector3[MaxPosts * SagPoints];
        float flash;
        bool domeHot;

        void LateUpdate() {
            int tier = PestLooks.Tier(Level);
            // The cordon shows only from tier 3 upward and only while an aura is assigned.
            // Otherwise the whole holder is switched off and nothing below runs.
            bool on = tier >= 3 && Aura != null;
            if (holder.gameObject.activeSelf != on) holder.gameObject.SetActive(on);
            if (!on) return;
            float dt = Time.deltaTime, t = Time.time;
            flash = Mathf.MoveTowards(flash, 0f, dt * 2f);
            // There are 4 posts at tier 3, 6 at tier 4 and all 8 from tier 5.
            int count = tier >= 5 ? MaxPosts : tier >= 4 ? 6 : 4;
            Vector3 centre = Aura.Center;
            float r = Aura.CurrentRadius * 0.98f;   // just inside the aura edge
            bool hot = flash > 0.3f;
            // The dome material is swapped only when the hot state changes, not every frame.
            if (hot != domeHot) {
                domeHot = hot;
                var m = Prims.GlowMat(hot ? new Color(1f, 0.92f, 0.7f) : Dome);
                foreach (var p in posts) p.Dome.sharedMaterial = m;
            }
            for (int i = 0; i < MaxPosts; i++) {
                var post = posts[i];
                bool posOn = i < count;
                // A post that has just been switched on or off forgets its ground height. This
                // makes it snap to the new target instead of easing in from a stale height left at
                // another angle or radius.
                if (post.Root.gameObject.activeSelf != posOn) {
                    post.Root.gameObject.SetActive(posOn);
                    post.Grounded = false;
                }
                if (!posOn) continue;
                // The half-step offset keeps posts off the axes. With 4 posts the angles are 45,
                // 135, 225 and 315 degrees.
                float ang = (i + 0.5f) * Mathf.PI * 2f / count;
                Vector3 at = centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                // If no usable ground is hit, the post stands one unit below the aura centre.
                float target = centre.y - 1f;
                // The ray starts 1.2 above the post and is 3 long, so it reaches 1.8 below it. It
                // skips the Ignore Raycast layer and trigger colliders. A hit is accepted only if it
                // lies between 2.2 below and 0.3 above the centre, so roofs and pits are ignored.
                if (Physics.Raycast(at + Vector3.up * 1.2f, Vector3.down, out var hit, 3f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    && hit.point.y > centre.y - 2.2f && hit.point.y < centre.y + 0.3f) target = hit.point.y;
                // This is frame-rate-independent smoothing. At 60 fps each frame closes about 18%
                // of the gap to the target height.
                post.Ground = post.Grounded ? Mathf.Lerp(post.Ground, target, 1f - Mathf.Exp(-12f * dt)) : target;
                post.Grounded = true;
                post.Root.SetPositionAndRotation(new Vector3(at.x, post.Ground, at.z), Quaternion.identity);
                post.Spinner.localRotation = Quaternion.Euler(0f, t * 300f + i * 47f, 0f);   // 300 deg/s, phased per post
                post.Spinner.localScale = new Vector3(1f, 1f, (tier >= 5 ? 1.6f : 1f) * (1f + 0.6f * flash));   // T5: longer beacon arms
            }
            tape.enabled = tier >= 4;
            if (!tape.enabled) return;
            // Each span runs from post i to the next one, and the last span wraps back to post 0.
            for (int i = 0; i < count; i++) {
                var a = posts[i].Root.position + Vector3.up * TapeHeight;
                var b = posts[(i + 1) % count].Root.position + Vector3.up * TapeHeight;
                for (int k = 0; k < SagPoints; k++) {
                    // f runs 0, 0.25, 0.5, 0.75 and never reaches 1. Each post's point is
                    // therefore written once, and the loop flag closes the last span back to the
                    // first point.
                    float f = k / (float)SagPoints;
                    // The sag is zero at the posts and 0.12 at mid-span, where sin(pi * 0.5) = 1.
                    tapePts[i * SagPoints + k] = Vector3.Lerp(a, b, f)
                        + Vector3.down * (Mathf.Sin(f * Mathf.PI) * 0.12f)
                        + Vector3.up * (0.02f * Mathf.Sin(t * 3f + i + f * 4f));   // tape flutters
                }
            }
            // The point count is set every frame because count can change between 4, 6 and 8 as
            // the tier changes.
            tape.positionCount = count * SagPoints;
            for (int i = 0; i < count * SagPoints; i++) tape.SetPosition(i, tapePts[i]);
            // Brighten on a flash, and a little more at T5.
            tapeMat.color = Color.Lerp(Color.white, new Color(1.6f, 1.6f, 1.3f), flash + (tier >= 5 ? 0.25f : 0f));
        }

        sealed class Post {
            public Transform Root, Spinner;
            public Renderer Dome;
            public float Ground;
            public bool Grounded;
        }
    }

    // A medic cross that pops over a character the aura just reached, then drifts up and fades.
    public sealed class MedicCross : MonoBehaviour {
        const float Life = 0.55f;
        /// <summary>
        /// Age starts at 1, which counts as expired, so the cross stays idle until Flash resets it
        /// to 0.
        /// </summary>
        float age = 1f;

        public static MedicCross Make(Transform parent) {
            var go = new GameObject("Medic Cross");
            go.transform.SetParent(parent, false);
            var medic = go.AddComponent<MedicCross>();
            Vector3[] bars = { new(0.34f, 0.1f, 0.04f), new(0.1f, 0.34f, 0.04f) };
            for (int i = 0; i < bars.Length; i++)
                ModelKit.Part(go.transform, PrimitiveType.Cube, PestLooks.Medic, Vector3.zero, bars[i], default, true, "Bar")
                    .GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            AttackFx.Tag(go);
            go.SetActive(false);   // wakes on the first flash
            return medic;
        }

        public void Flash() { age = 0f; gameObject.SetActive(true); }

        /// <summary>Rides above the tracked head, facing the camera, easing in and out of existence.</summary>
        public void Follow(Vector3 head) {
            if (!gameObject.activeSelf) return;
            // Age is normalised so that it goes from 0 to 1 over Life, which is 0.55 seconds.
            age += Time.deltaTime / Life;
            // When age reaches 1 the cross switches itself off, and later calls return early until
            // the next Flash.
            if (age >= 1f) { gameObject.SetActive(false); return; }
            var cam = Camera.main;
            transform.position = head + Vector3.up * (0.45f + 0.35f * age);   // drifts up
            if (cam != null) transform.rotation = cam.transform.rotation;
            // Overshoot, then settle; shrink away over the last part of its life.
            float pop = age < 0.2f ? Mathf.Lerp(0.3f, 1.25f, age / 0.2f) : Mathf.Lerp(1.25f, 1f, (age - 0.2f) / 0.3f);
            transform.localScale = Vector3.one * pop * (1f - ProcAnim.SmoothRange(0.6f, 1f, age));
        }
    }

    // A caged UV lantern on the exterminator's tank. Five tubes inside a wire cage light up one per
    // aura tier and flicker; small arcs jump between cage bars, sparks climb the hose, and the
    // nozzle crackles, reaching further as the tier rises.
    public sealed class ZapperLantern : MonoBehaviour {
        const int Tubes = 5, Bars = 10, HosePoints = 8;
        const float CageRadius = 0.205f, CageHalf = 0.23f, TubeRadius = 0.18f, TubeHalf = 0.17f;
        const float CrawlStep = 0.022f;
        static readonly float[] TubeAngles = { 0f, -36f, 36f, -72f, 72f };   // fanned out from the front of the cage
        static readonly Color Wire = new Color(0.6f, 0.62f, 0.68f);
        static readonly Color Frame = new Color(0.12f, 0.12f, 0.14f);
        static readonly Color DeadTube = new Color(0.32f, 0.3f, 0.4f);
        static readonly Color Fried = new Color(0.08f, 0.07f, 0.09f);

        ExterminatorKit kit;
        Transform cage;
        readonly Renderer[] tubes = new Renderer[Tubes];
        /// <summary>
        /// Paint skips any tube whose state is unchanged, so -1 is used to force a repaint.
        /// </summary>
        readonly int[] tubeState = new int[Tubes];   // 0 dead, 1 lit, 2 flicker, 3 flash; -1 unpainted
        readonly Vector3[] barAt = new Vector3[Bars];
        readonly Vector3[] hosePts = new Vector3[HosePoints];
        LineRenderer hose;
        Light glow;
        public int Level;
        float flash, arcTimer, crackleTimer, crawlTimer, idleCrawl = 1f, lastBuzz;
        int crawlAt = -1, shownTier;

        public static ZapperLantern Make(ExterminatorKit kit, Transform tank) {
            var go = new GameObject("Zapper Lantern");
            go.transform.SetParent(tank, false);
            var z = go.AddComponent<ZapperLantern>();
            z.kit = kit;
            z.Build();
            var cable = kit.ModelRig != null ? kit.ModelRig.GetComponentInChildren<Cable>() : null;
            z.hose = cable != null ? cable.GetComponent<LineRenderer>() : null;
            AttackFx.Tag(go);
            return z;
        }

        public void Flash(float amount) { flash = Mathf.Max(flash, amount); }

        /// <summary>Starts a spark climbing the hose from its first point.</summary>
        public void Crawl() { crawlAt = 0; crawlTimer = 0f; }

        void Build() {
            cage = ModelKit.Pivot(transform, "Cage", Vector3.zero, Vector3.zero);
            for (int i = 0; i < Bars; i++) {
                float ang = (i + 0.5f) * Mathf.PI * 2f / Bars;
                // The sin and negative cos pair put angle 0 at local negative z, the front of the
                // cage. The half-step offset keeps a gap on that axis rather than a bar.
                barAt[i] = new Vector3(Mathf.Sin(ang), 0f, -Mathf.Cos(ang)) * CageRadius;
                // Vertical bars.
                Part(PrimitiveType.Cube, Wire, barAt[i], new Vector3(0.012f, CageHalf * 2f, 0.012f),
                    Quaternion.identity);
            }
            foreach (var rim in new[] { -CageHalf, 0f, CageHalf })
                for (int i = 0; i < Bars; i++) {
                    var a = barAt[i];
                    var b = barAt[(i + 1) % Bars];
                    var run = b - a;
                    // The middle ring uses the wire colour and the top and bottom rings use the
                    // frame colour. Each segment is 0.01 longer than the gap so that neighbouring
                    // segments overlap at the bars.
                    Part(PrimitiveType.Cube, rim == 0f ? Wire : Frame, (a + b) * 0.5f + Vector3.up * rim,
                        new Vector3(0.016f, 0.016f, run.magnitude + 0.01f), Quaternion.LookRotation(run));
                }
            Part(PrimitiveType.Cylinder, Frame, Vector3.up * (CageHalf + 0.015f), new Vector3(0.41f, 0.015f, 0.41f), Quaternion.identity);
            Part(PrimitiveType.Cylinder, Frame, Vector3.down * (CageHalf + 0.015f), new Vector3(0.41f, 0.015f, 0.41f), Quaternion.identity);
            Part(PrimitiveType.Cube, Wire, Vector3.up * 0.29f, new Vector3(0.012f, 0.08f, 0.07f), Quaternion.identity);   // handle
            // Tubes: dark until the aura reaches that tier.
            for (int i = 0; i < Tubes; i++) {
                // Tube i sits at TubeAngles[i], so tubes light from the front outward as the tier
                // rises.
                float ang = TubeAngles[i] * Mathf.Deg2Rad;
                var at = new Vector3(Mathf.Sin(ang), 0f, -Mathf.Cos(ang)) * TubeRadius;
                tubes[i] = Part(PrimitiveType.Cylinder, DeadTube, at, new Vector3(0.036f, TubeHalf, 0.036f),
                    Quaternion.identity).GetComponent<Renderer>();
                tubeState[i] = -1;   // paint on the first aura frame
                for (int sgn = -1; sgn <= 1; sgn += 2)   // end caps top and bottom
                    Part(PrimitiveType.Cylinder, Frame, at + Vector3.up * (TubeHalf + 0.012f) * sgn,
                        new Vector3(0.048f, 0.014f, 0.048f), Quaternion.identity);
            }
            var lightGo = new GameObject("UV Glow");
            lightGo.transform.SetParent(cage, false);
            lightGo.transform.localPosition = new Vector3(0f, 0f, -0.35f);
            glow = lightGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.shadows = LightShadows.None;
            glow.range = 2.5f;
            glow.intensity = 0f;
        }

        Transform Part(PrimitiveType type, Color c, Vector3 at, Vector3 size, Quaternion rot, bool lit = false) {
            var t = ModelKit.Part(cage, type, c, at, size, lit: lit);
            t.localRotation = rot;
            // Handheld parts stay shadow-free.
            t.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return t;
        }

        void Paint(int i, int state, Color uv) {
            if (state == tubeState[i]) return;
            tubeState[i] = state;
            Color c = state switch {
                0 => DeadTube,
                3 => Color.Lerp(uv, Color.white, 0.7f),
                2 => uv * 0.55f,
                _ => uv,
            };
            c.a = 1f;
            // Dead tubes are plain, live tubes glow.
            tubes[i].sharedMaterial = state == 0 ? Prims.Mat(c) : Prims.GlowMat(c);
        }
        /// <summary>Menu-diorama builder: a cage lit for a given level, with no effects, so a menu
        /// can show the lantern at the level it represents.</summary>
        public static void Preview(Transform tank, int level) {
            var go = new GameObject("Zapper Lantern");
            go.transform.SetParent(tank, false);
            var z = go.AddComponent<ZapperLantern>();
            z.Build();
            int tier = PestLooks.Tier(level);
            for (int i = 0; i < Tubes; i++) z.Paint(i, i < tier ? 1 : 0, PestLooks.UV(tier));
            z.glow.color = PestLooks.UV(tier);
            z.glow.intensity = 0.4f + 0.25f * tier;
            z.enabled = false;   // static preview: no per-frame update
        }
        Vector3 TubeWorld(int i) => tubes[i] != null ? tubes[i].transform.position : transform.position;

        void LateUpdate() {
            int tier = PestLooks.Tier(Level);
            bool on = tier > 0 && kit != null;
            if (cage.gameObject.activeSelf != on) cage.gameObject.SetActive(on);
            if (!on) return;
            float dt = Time.deltaTime;
            flash = Mathf.MoveTowards(flash, 0f, dt * 3f);
            var uv = PestLooks.UV(tier);
            // When the tier changes, every tube is marked unpainted so the new UV colour reaches
            // tubes whose state did not change.
            if (tier != shownTier) {   // new-level repaint: every tube is re-marked
                shownTier = tier;
                for (int i = 0; i < Tubes; i++) tubeState[i] = -1;
            }
            for (int i = 0; i < Tubes; i++)
                // Lit tubes flash white on a zap and otherwise flicker now and then.
                Paint(i, i >= tier ? 0 : flash > 0.3f ? 3 : Random.value < 0.04f ? 2 : 1, uv);
            // Flickering glow, hotter on a zap.
            glow.color = uv;
            glow.intensity = (0.4f + 0.25f * tier) * (1f + 1.5f * flash) * (0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 9f, 0.3f));
            // The arcs and sparks are created inside this scope so they count as the attack's own
            // effects.
            using (AttackFx.Begin()) {   // arcs and crackles are our own effects
                Grille(tier, uv, dt);
                Hose(tier, uv, dt);
                Nozzle(tier, uv, dt);
            }
        }

        /// <summary>Ambient discharges between neighbouring cage bars, more frequent with tier,
        /// with sparks, the odd bit of debris and an occasional buzz.</summary>
        void Grille(int tier, Color uv, float dt) {
            if ((arcTimer -= dt) > 0f) return;
            // With tier 3 the mean interval is 1 / 3.5, about 0.29 seconds, scaled by a random
            // factor of 0.6 to 1.4.
            arcTimer = 1f / (0.8f + 0.9f * tier) * Random.Range(0.6f, 1.4f);
            // The integer Random.Range excludes its upper bound, and the wrap maps negative values
            // into 0 to 9. Arcs therefore gather around the front bars. At tier 3 the picks are
            // bars 7, 8, 9, 0, 1 and 2.
            int i = Random.Range(-tier, tier), n = Bars;
            i = ((i % n) + n) % n;
            // The range of plus or minus 0.17 stays inside the cage's half height of 0.23.
            float rim = Random.Range(-0.17f, 0.17f);   // somewhere along the bar
            var a = transform.TransformPoint(barAt[i] + Vector3.up * rim);
            var b = transform.TransformPoint(barAt[(i + 1) % n] + Vector3.up * (rim + Random.Range(-0.05f, 0.05f)));
            ZapArc.Play(a, b, uv, 0.06f, 0.012f + 0.003f * tier);
            Fx.Burst(FxKind.Spark, (a + b) * 0.5f, uv, 1 + tier / 2, 1.5f, 0.04f, 0.2f, 0.02f);
            if (Random.value < 0.4f) Fx.Burst(FxKind.Debris, (a + b) * 0.5f, Fried, 1, 0.8f, 0.03f, 0.5f, 0.01f);   // bits of fried bug
            // Occasional buzz, rare enough not to be chatter.
            if (Time.time - lastBuzz > 0.6f && Random.value < 0.35f) {
                lastBuzz = Time.time;
                Sfx.Play(SfxId.Zap, 0.035f + 0.008f * tier, Random.Range(1.8f, 2.3f), 0.06f);
            }
        }

        /// <summary>A spark climbs the hose one point every CrawlStep, then jumps to the nozzle.
        /// When idle, a new climb starts on its own, more often at higher tiers.</summary>
        void Hose(int tier, Color uv, float dt) {
            if (crawlAt < 0) {   // idle: start a new climb when the timer runs out
                if ((idleCrawl -= dt) > 0f) return;
                // The idle gap shrinks from about 3 seconds at tier 1 to 0.8 seconds at tier 5,
                // before the random factor is applied.
                idleCrawl = Mathf.Lerp(3f, 0.8f, (tier - 1) / 4f) * Random.Range(0.7f, 1.3f);
                Crawl();
            }
            // Without a usable hose, any climb is dropped. The idle timer has already been reset,
            // so the next attempt waits a full interval.
            if (hose == null || !hose.enabled || hose.positionCount < 2) { crawlAt = -1; return; }
            if ((crawlTimer -= dt) > 0f) return;
            crawlTimer = CrawlStep;
            // The buffer holds HosePoints entries, so only the first pts points of the hose are
            // used.
            int pts = Mathf.Min(HosePoints, hose.positionCount);
            hose.GetPositions(hosePts);
            // The spark advances one segment per step. After the last point it bridges to the
            // nozzle and the crawl goes idle again.
            if (crawlAt < pts - 1) {
                ZapArc.Play(hosePts[crawlAt], hosePts[crawlAt + 1], uv, 0.07f, 0.018f + 0.004f * tier);
                if (tier >= 3) Fx.Burst(FxKind.Spark, hosePts[crawlAt], uv, 1, 1.2f, 0.04f, 0.15f, 0.02f);
                crawlAt++;
            } else {
                var tip = kit.NozzleTip;
                ZapArc.Play(hosePts[pts - 1], tip, uv, 0.08f, 0.022f + 0.004f * tier);   // bridge to the nozzle
                Fx.Burst(FxKind.Spark, tip, uv, 2 + tier, 2.5f, 0.05f, 0.2f, 0.04f);
                crawlAt = -1;
            }
        }

        /// <summary>Idle crackle from the nozzle: from T3 arcs to a lit tube, from T4 down to the
        /// ground around the kit, otherwise short pops into the air.</summary>
        void Nozzle(int tier, Color uv, float dt) {
            if ((crackleTimer -= dt) > 0f) return;
            // The crackle interval drops from 0.5 seconds at tier 1 to 0.1 seconds at tier 5.
            crackleTimer = Mathf.Lerp(0.5f, 0.1f, (tier - 1) / 4f) * Random.Range(0.6f, 1.4f);
            var tip = kit.NozzleTip;
            float a = 0.02f + 0.006f * tier;
            // The integer Random.Range picks only tubes with an index below the tier, which are
            // the lit ones.
            if (tier >= 3 && Random.value < 0.35f)
                ZapArc.Play(tip, TubeWorld(Random.Range(0, tier)), uv, 0.09f, a);   // to a lit tube
            else if (tier >= 4 && Random.value < 0.35f) {
                var rim = Random.insideUnitCircle * 0.8f;   // the ground around the kit
                var foot = kit.transform.position + Vector3.down * 0.9f;
                ZapArc.Play(tip, foot + new Vector3(rim.x, -0.05f, rim.y), uv, 0.09f, a);
            } else
                ZapArc.Play(tip, tip + Random.onUnitSphere * (0.2f + 0.07f * tier), uv, 0.06f, a);   // tiny bright pops
            Fx.Burst(FxKind.Spark, tip, uv, 1 + tier / 2, 2f, 0.05f, 0.15f, 0.04f);
        }
    }
}
