using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A thrown bottle that flies along an arc in one of several looks. It can
    // carry a lit rag that leaves a fire trail. It lands on the first body in
    // its way, or at the end of its course. A bottle that falls through
    // carries on past the end and drops to the floor below.
    public class BottleShot : MonoBehaviour
    {
        static readonly Color Brown = new Color(0.45f, 0.25f, 0.08f);
        static readonly Color Gold = new Color(1f, 0.78f, 0.25f);
        static readonly Color CoolerBlue = new Color(0.18f, 0.44f, 0.84f);
        static readonly Color Lid = new Color(0.95f, 0.95f, 0.93f);
        static readonly Color Wheel = new Color(0.1f, 0.1f, 0.12f);
        static readonly Color Bubbly = new Color(0.12f, 0.32f, 0.16f);
        static readonly Color Foil = new Color(0.9f, 0.75f, 0.3f);
        static readonly Color Cream = new Color(0.95f, 0.9f, 0.75f);
        static readonly Color RagCloth = new Color(0.86f, 0.82f, 0.7f);
        static readonly Color Flame = new Color(1f, 0.55f, 0.12f);
        static readonly Color Ember = new Color(1f, 0.5f, 0.12f);
        static readonly Color Smoke = new Color(0.3f, 0.27f, 0.25f, 0.6f);
        static readonly Vector3 LitFlame = new Vector3(0.1f, 0.16f, 0.1f);
        static readonly Vector3 FusedFlame = new Vector3(0.18f, 0.3f, 0.18f);
        /// <summary>
        /// Shared by every bottle; HitsBody refills it on each query, so its contents are only good
        /// until the next query.
        /// </summary>
        static readonly List<Enemy> near = new List<Enemy>();
        static Material fireTrailMat;

        // Drop the shared trail material across Play Mode sessions so a rebuilt
        // one is built against the current shader state.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { fireTrailMat = null; }

        /// <summary>
        /// Enemies this bottle has already hit, kept with each one's Life so a reused enemy counts
        /// as new. It is capped at 24 entries in Struck.
        /// </summary>
        readonly List<EnemyRef> struck = new List<EnemyRef>(8);

        // The world-space course being flown.
        Vector3 from, to;
        /// <summary>
        /// t counts seconds into the current course; emberTimer counts down to the next spark
        /// burst.
        /// </summary>
        float duration, height, t, emberTimer;
        Renderer body, neck, label;
        Transform spin, beer, cooler, champagne, rag, flame;
        TrailRenderer fire;
        System.Func<BottleShot, bool> landed;
        System.Action<BottleShot> release;
        bool lit, fused;
        EnemyRef smashed;
        Vector3 heading;

        public bool FallThrough;
        public float FloorY;
        public BottleLeg Leg;
        public bool Loaded, Tab;
        public int SkipsLeft;
        public GlassPatch Via;
        public Transform Follow;
        public Vector3 Heading { get { return heading; } }

        // Hands over the enemy the bottle hit in flight, once; null when there was none.
        public Enemy TakeBody() { var body = smashed.Valid ? smashed.Enemy : null; smashed = EnemyRef.None; return body; }

        public bool Empowered { get; set; }
        // How many times this bottle has been refired.
        public int Generation { get; private set; }

        public BottleLook Look { get; private set; }

        // Lit shows the rag and its fire trail. Fused shows a bigger flame and
        // a wider, longer trail, and it lights the rag too.
        public bool Lit
        {
            get { return lit; }
            // Clearing the trail before it stops emitting keeps an old ribbon from hanging in the
            // air after the rag goes out.
            set { lit = value; rag.gameObject.SetActive(value); if (!value) fire.Clear(); fire.emitting = value; }
        }
        public bool Fused
        {
            get { return fused; }
            // Turning Fused off leaves Lit as it is, so the rag stays lit at the normal trail size
            // of width 0.16 and time 0.18.
            set { fused = value; if (value && !lit) Lit = true; fire.widthMultiplier = value ? 0.32f : 0.16f; fire.time = value ? 0.3f : 0.18f; }
        }

        // Builds one bottle with the parts of every look, the rag and its fire
        // trail. It starts inactive.
        public static BottleShot Create()
        {
            var go = new GameObject("Bottle");
            go.transform.SetParent(World.Root, false);
            var b = go.AddComponent<BottleShot>();
            b.spin = new GameObject("Spin").transform;
            b.spin.SetParent(go.transform, false);

            // Beer: a stubby brown bottle with a neck and a label.
            b.beer = ModelKit.Pivot(b.spin, "Beer");
            b.body = ModelKit.Part(b.beer, PrimitiveType.Cylinder, Brown, new Vector3(0, 0, 0),    new Vector3(0.16f, 0.18f, 0.16f)).GetComponent<Renderer>();
            b.neck = ModelKit.Part(b.beer, PrimitiveType.Cylinder, Brown, new Vector3(0, 0.26f, 0), new Vector3(0.07f, 0.1f, 0.07f)).GetComponent<Renderer>();
            b.label = ModelKit.Part(b.beer, PrimitiveType.Cube, Color.white, new Vector3(0, 0, 0.08f), new Vector3(0.12f, 0.12f, 0.01f), default, false, "Label").GetComponent<Renderer>();

            // Cooler: a blue tub with a white lid and handle and two dark wheels.
            b.cooler = ModelKit.Pivot(b.spin, "Cooler");
            ModelKit.Part(b.cooler, PrimitiveType.Cube, CoolerBlue, new Vector3(0, -0.04f, 0),   new Vector3(0.36f, 0.4f, 0.56f), default, false, "Tub");
            ModelKit.Part(b.cooler, PrimitiveType.Cube, Lid,        new Vector3(0f, 0.19f, 0f),  new Vector3(0.4f, 0.08f, 0.6f), default, false, "Lid");
            ModelKit.Part(b.cooler, PrimitiveType.Cube, Lid,        new Vector3(0, 0.26f, 0),    new Vector3(0.05f, 0.05f, 0.3f), default, false, "Handle");
            for (int s = -1; s <= 1; s += 2)
                ModelKit.Part(b.cooler, PrimitiveType.Cylinder, Wheel, new Vector3(s * 0.2f, -0.22f, -0.22f), new Vector3(0.12f, 0.03f, 0.12f), new Vector3(0, 0, 90), false, "Wheel");

            // Champagne: a long green bottle with a shoulder, foil at the neck
            // and a cream label, laid on its side.
            b.champagne = ModelKit.Pivot(b.spin, "Champagne", default, new Vector3(0, 0, 90));
            ModelKit.Part(b.champagne, PrimitiveType.Cylinder, Bubbly, new Vector3(0, 0, 0),     new Vector3(0.18f, 0.2f, 0.18f), default, false, "Body");
            ModelKit.Part(b.champagne, PrimitiveType.Cylinder, Bubbly, new Vector3(0, 0.24f, 0), new Vector3(0.11f, 0.06f, 0.11f), default, false, "Shoulder");
            ModelKit.Part(b.champagne, PrimitiveType.Cylinder, Foil,   new Vector3(0, 0.34f, 0), new Vector3(0.075f, 0.07f, 0.075f), default, false, "Foil");
            ModelKit.Part(b.champagne, PrimitiveType.Cube, Cream, new Vector3(0, 0, 0.09f), new Vector3(0.13f, 0.12f, 0.01f), default, false, "Label");

            // The rag is tied to the cap (the bottle's +y end).
            b.rag = ModelKit.Pivot(b.beer, "Rag", new Vector3(0, 0.33f, 0));
            ModelKit.Part(b.rag, PrimitiveType.Cube, RagCloth, Vector3.zero, new Vector3(0.06f, 0.07f, 0.05f), new Vector3(0, 0, 15), false, "Cloth");
            // The flame belongs to the rag, so it moves with it when the look changes.
            b.flame = ModelKit.Part(b.rag, PrimitiveType.Cube, Flame, new Vector3(0, 0.09f, 0), LitFlame, default, true, "Flame");
            b.flame.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            b.rag.gameObject.SetActive(false);

            // The fire trail: a shrinking, dimming ribbon of the flame's colors.
            if (fireTrailMat == null)
            {
                var shader = Shader.Find("Sprites/Default");
                // When Sprites/Default is not found, this falls back to an unlit white material so
                // the trail still draws.
                fireTrailMat = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
                fireTrailMat.name = "Molotov Trail";
            }
            b.fire = go.AddComponent<TrailRenderer>();
            b.fire.sharedMaterial = fireTrailMat;
            b.fire.time = 0.18f;
            b.fire.widthMultiplier = 0.16f;
            b.fire.widthCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);   // thick at the bottle, pinched at the tail
            b.fire.minVertexDistance = 0.08f;
            b.fire.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            b.fire.receiveShadows = false;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.85f, 0.4f), 0f),
                              new GradientColorKey(new Color(1f, 0.35f, 0.08f), 0.5f),
                              new GradientColorKey(new Color(0.5f, 0.12f, 0.05f), 1f) },
                      new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            b.fire.colorGradient = g;
            b.fire.emitting = false;

            // The bottle is built inactive and starts nothing until it is launched.
            go.SetActive(false);
            return b;
        }

        // Send the bottle along one course, from from to to over duration
        // seconds, arcing height above the straight line at its peak. landed is
        // called when the bottle comes down and says whether it took the
        // bottle. When it did not, release gets the bottle back.
        public void Launch(Vector3 from, Vector3 to, float duration, float height, BottleLook look,
            bool empowered, bool gold, int generation, System.Func<BottleShot, bool> landed, System.Action<BottleShot> release)
        {
            this.landed = landed;
            this.release = release;
            Empowered = empowered;
            Generation = generation;
            Leg = BottleLeg.Throw;
            Loaded = Tab = false;
            // A pooled bottle keeps state from its last flight, so every per-throw field is reset
            // here.
            SkipsLeft = 0; Via = null; Follow = null; struck.Clear(); smashed = EnemyRef.None;
            FallThrough = false;
            // Lit then Fused both false, then one more Clear, so no trail from the last throw is
            // carried into this one.
            Lit = false; Fused = false; fire.Clear();
            // The bitwise OR evaluates both flags; either one alone is enough to make the bottle
            // glow.
            Dress(look, gold | empowered);   // a gold or empowered bottle glows
            // An empowered bottle is 2.2 times larger, which also widens its hit radius in
            // HitsBody.
            transform.localScale = Vector3.one * (empowered ? 2.2f : 1f);
            Fly(from, to, duration, height);
        }

        // Start a new course from where the bottle is now, at normal size.
        public void Relaunch(Vector3 to, float duration, float height)
        {
            // A relaunch always drops back to normal size, even if the bottle was empowered.
            transform.localScale = Vector3.one;
            FallThrough = false;
            Fly(transform.position, to, duration, height);
        }

        void Fly(Vector3 from, Vector3 to, float duration, float height)
        {
            this.from = from; this.to = to;
            // The floor of 0.05 s keeps t / duration finite when a zero or negative duration is
            // given.
            this.duration = Mathf.Max(0.05f, duration); this.height = height;
            t = 0f; transform.position = from;
        }

        // Show the parts of the given look, give the beer a glowing or plain
        // material, and hang the rag on the shown bottle.
        public void Dress(BottleLook look, bool glow)
        {
            Look = look;
            spin.localRotation = Quaternion.identity;
            // The Neck look reuses the beer pivot. Line 195 hides its body and label, so only the
            // neck shows.
            beer.gameObject.SetActive(look == BottleLook.Beer || look == BottleLook.Neck);
            cooler.gameObject.SetActive(look == BottleLook.Cooler);
            champagne.gameObject.SetActive(look == BottleLook.Champagne);
            body.enabled = label.enabled = look == BottleLook.Beer;
            var mat = glow ? Prims.GlowMat(Gold) : Prims.Mat(Brown);
            body.sharedMaterial = mat; neck.sharedMaterial = mat;
            var hang = look == BottleLook.Champagne ? champagne : look == BottleLook.Cooler ? cooler : beer;
            // localPosition is set after SetParent, so the rag sits on the cap of the shown look.
            rag.SetParent(hang, false);
            rag.localPosition = look == BottleLook.Champagne ? new Vector3(0, 0.41f, 0)
                              : look == BottleLook.Cooler ? new Vector3(0, 0.31f, 0) : new Vector3(0, 0.33f, 0);
        }

        /// <summary>
        /// Hits past the 24th are not recorded, so HasStruck will not report those enemies.
        /// </summary>
        public void Struck(Enemy e) { if (struck.Count < 24) struck.Add(new EnemyRef(e)); }
        public bool HasStruck(Enemy e)
        {
            // Life must also match, so an enemy object reused under a new Life is not treated as
            // already hit.
            for (int i = 0; i < struck.Count; i++) if (struck[i].Enemy == e && struck[i].Life == e.Life) return true;
            return false;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // With a zero time step, as while paused, nothing advances, so the bottle neither
            // lands nor sparks.
            if (dt <= 0f) return;
            t += dt;
            // With Follow set, the end point moves each frame, so the arc bends toward the target
            // as it flies.
            if (Follow != null) to = Follow.position;   // follow a moving target
            float p = Mathf.Clamp01(t / duration);
            var before = transform.position;
            // The arc is 4·h·p·(1−p). It is 0 at both ends and h at p = 0.5; for h = 2 at p = 0.25
            // the lift is 1.5.
            transform.position = Vector3.Lerp(from, to, p) + Vector3.up * (4f * height * p * (1f - p));
            heading = transform.position - before;   // the way of travel this frame
            if (Look == BottleLook.Champagne) spin.Rotate(0, 1100f * dt, 0, Space.Self);   // hand-tumble
            else spin.Rotate((Look == BottleLook.Cooler ? 320f : 900f) * dt, 0, 0, Space.Self);
            if (lit)
            {
                var lft = fused ? FusedFlame : LitFlame;
                // Only the flame's height flickers, between 0.7 and 1.3 of its base height.
                flame.localScale = new Vector3(lft.x, lft.y * Random.Range(0.7f, 1.3f), lft.z);
                emberTimer -= dt;   // a trickle of embers, faster when fused
                if (emberTimer <= 0f)
                {
                    emberTimer = fused ? 0.025f : 0.04f;
                    Fx.Burst(FxKind.Spark, flame.position, Ember,
                        fused ? 2 : 1, 0.8f, fused ? 0.09f : 0.06f, 0.3f, 0.02f);
                    if (fused && Random.value < 0.35f)   // a hotter rag smokes as it goes
                        Fx.Burst(FxKind.Puff, flame.position, Smoke, 1, 0.4f, 0.2f, 0.5f, 0.03f);
                }
            }
            // Only the Throw leg lands early on a body. Other legs fly their whole course.
            if (Leg == BottleLeg.Throw && HitsBody()) { Land(); return; }   // a body in the way catches it early
            if (p < 1f) return;
            // The body check above runs first, so a bottle that falls through can still be caught
            // by an enemy before it drops.
            if (FallThrough) { FallOn(); return; }
            Land();
        }

        // Carry the bottle a little past the end of its course and down to
        // FloorY. If there is ground under that point, it drops to that ground.
        void FallOn()
        {
            // Clearing the flag first means the short drop course ends in Land rather than in
            // another fall.
            FallThrough = false;   // drop only once
            var drift = to - from; drift.y = 0f;
            // A course with no horizontal length gets no drift, and the bottle drops straight
            // down.
            drift = drift.sqrMagnitude > 0.0001f ? drift.normalized : Vector3.zero;
            var end = transform.position + drift * 1.2f;
            end.y = FloorY;
            float surface;
            // Ground is searched from 1 above FloorY, so a surface up to that height under the end
            // point is used in place of FloorY.
            if (World.TryGround(end, FloorY + 1f, out surface)) end.y = surface;   // another level under it
            // The drop is a quick 0.14 s hop with a tiny arc of 0.05.
            Fly(transform.position, end, 0.14f, 0.05f);
        }

        // The first live, not yet struck enemy the bottle touches, if any. It
        // is kept as the smashed body.
        bool HitsBody()
        {
            // Before 0.08 s into a refired bottle's flight, no bodies are hit, so it cannot strike
            // what it just left.
            if (Look == BottleLook.Neck || (Generation > 0 && t < 0.08f)) return false;   // the neck never hits bodies; a refire flies clear at first
            var pos = transform.position;
            var r = 0.18f * transform.localScale.x;
            EnemyRegistry.Query(pos, r, near, true);
            for (int i = 0; i < near.Count; i++)
            {
                var enemy = near[i];
                if (!enemy.IsAlive || HasStruck(enemy)) continue;
                // A vertical check on top of the radius query: the gap in y must be within the
                // enemy's half height plus r.
                if (Mathf.Abs(enemy.Position.y - pos.y) > enemy.HalfHeight + r) continue;
                smashed = new EnemyRef(enemy); return true;
            }
            return false;
        }

        void Land()
        {
            bool took = false;
            var attack = EquipmentCombat.Current;
            // Stamp(this) is set as the current attack while landed runs, and finally puts the
            // earlier value back even if landed throws.
            EquipmentCombat.Current = EquipmentCombat.Stamp(this);
            try { took = landed != null && landed(this); }
            finally { EquipmentCombat.Current = attack; }
            // When no landed handler is set, or it declines the bottle, the bottle is returned
            // through release.
            if (!took) release?.Invoke(this);
        }
    }
}
