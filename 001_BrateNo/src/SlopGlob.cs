/*
 * A pooled slop glob that flies from one point to another on a parabola. It can first sit shrunken
 * in a bowl, and when it lands it calls its landed and release callbacks. Create builds it
 * inactive and Launch rearms it for each flight. Launch clears every look through ResetLooks, so
 * HoldIn, Bless, Burn, Crackle, Carve, Flambe and Spark only last if called after it. Update
 * drives the hold, the scale-in, the arc and the wobble each frame, then runs the blessing,
 * carving and zap effects through UpdateLooks. These all share Size, scaleIn, t and duration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // a glob of freshly cooked slop flying out of the bowl towards where it lands.
    // pooled: Launch resets everything a previous flight painted on it
    public class SlopGlob : MonoBehaviour
    {
        /// <summary>
        /// Built lazily by the first Bless and kept for later flights; ResetBlessing only hides
        /// them.
        /// </summary>
        Transform halo;
        Renderer haloRenderer;
        TrailRenderer holyTrail;
        /// <summary>
        /// Seconds left until the next holy sparkle burst.
        /// </summary>
        float holySparkle;

        /// <summary>
        /// Arrays are sized to these caps, and the per-piece arrays use MaxDice as the larger one,
        /// so KitchenLooks.Pieces must not exceed the cap for the chosen mode.
        /// </summary>
        const int MaxWedges = 4, MaxDice = 8;
        Transform[] wedges;
        Transform[] dice;
        Renderer[] wedgeRenderers, diceRenderers;
        /// <summary>
        /// Cached on the first Whole call. It holds every renderer under the blob, including the
        /// eye and pupil, but not the pieces, which are parented to the root.
        /// </summary>
        Renderer[] wholeRenderers;
        /// <summary>
        /// Per-piece outward direction, spin in degrees per second and base scale, filled by Cut
        /// and read each frame by UpdateCarving.
        /// </summary>
        readonly Vector3[] pieceDir = new Vector3[MaxDice];
        readonly Vector3[] pieceSpin = new Vector3[MaxDice];
        readonly Vector3[] pieceScale = new Vector3[MaxDice];
        int pieceCount;
        bool diced;
        /// <summary>
        /// The start and end sides of the blade ring are latched once per carving; ringChecked
        /// guards that.
        /// </summary>
        bool ringChecked;
        bool startInside, endInside;
        /// <summary>
        /// The flight fraction at the moment of the cut, capped at 0.9.
        /// </summary>
        float carvedAt;

        // shared by every glob, so several cuts in the same moment play the sound once
        static float cutSoundAt;

        /// <summary>
        /// scaleIn sits at this value while held and eases up to 1 in flight.
        /// </summary>
        const float HeldScale = 0.45f;

        // flame does the visual body; the glow material stays on the blob
        RopeFire fire;
        Transform holdAt;
        Vector3 holdOffset;
        /// <summary>
        /// hold counts down the seconds left in the bowl; crackle counts down to the next zap arc.
        /// </summary>
        float hold, crackle;

        public int FireLevel { get; private set; }
        public int ZapLevel { get; private set; }

        /// <summary>
        /// t is the elapsed flight seconds, and the flight fraction is t over duration.
        /// </summary>
        Vector3 from, to;
        float duration, height, t;
        Transform blob;
        Renderer blobRenderer;
        /// <summary>
        /// landed runs on arrival with EquipmentCombat.Current stamped; release runs after the
        /// stamp is restored.
        /// </summary>
        Action<SlopGlob> landed, release;
        public int HolyLevel { get; private set; }

        // the whole shine package in one call: ring, sparkle trail and tints
        public void Bless(int level)
        {
            // Trail and tint grow with tier. At tier 2 the trail lasts 0.22 s and is 0.2 times
            // Size wide, and the ring colour is multiplied by 2.0.
            HolyLevel = level;
            int tier = KitchenLooks.Tier(level);
            if (halo == null)
            {
                halo = KitchenHalo.Ring(transform, "Halo", out haloRenderer);
                holyTrail = KitchenHalo.Trail(transform);
                KitchenHalo.SetLayer(halo, gameObject.layer);
                KitchenHalo.SetLayer(holyTrail.transform, gameObject.layer);
            }
            halo.gameObject.SetActive(true);
            Color tint = KitchenLooks.Halo(tier);
            KitchenHalo.Tint(haloRenderer, tint * (1.4f + 0.3f * tier), 0.95f);
            holyTrail.time = 0.12f + 0.05f * tier;
            holyTrail.widthMultiplier = (0.12f + 0.04f * tier) * Size;
            Color head = tint * (1.2f + 0.2f * tier);
            head.a = 0.8f;
            holyTrail.startColor = head;
            holyTrail.endColor = new Color(tint.r, tint.g, tint.b, 0f);
            // Drops trail points left from a previous flight so no streak is drawn from the old
            // position.
            holyTrail.Clear();
            holyTrail.emitting = true;

            // gravy is the element's body while it is on the blob; fire or zap
            // already painted on top keeps its own body
            if (FireLevel <= 0 && ZapLevel <= 0)
                blobRenderer.sharedMaterial = Prims.GlowMat(KitchenLooks.Gravy(level));
        }

        /// <summary>
        /// Hides the halo and trail but keeps them for reuse.
        /// </summary>
        void ResetBlessing()
        {
            HolyLevel = 0;
            if (halo != null) halo.gameObject.SetActive(false);
            if (holyTrail != null) { holyTrail.emitting = false; holyTrail.Clear(); }
        }

        void UpdateBlessing(float dt)
        {
            if (HolyLevel <= 0) return;
            int tier = KitchenLooks.Tier(HolyLevel);
            float bob = 0.19f * Size * scaleIn;
            float t = Time.time;
            // bob equals the blob sphere's current radius (0.19 of its 0.38 scale), so the halo
            // floats 0.1 above its top with a small sine bob.
            halo.localPosition = new Vector3(0f, bob + 0.1f + 0.03f * Mathf.Sin(t * 9f + Size), 0f);
            halo.localRotation = Quaternion.Euler(12f * Mathf.Sin(t * 5f), 0f, 10f * Mathf.Cos(t * 4f));
            // smaller while held in the bowl, full size once out
            halo.localScale = Vector3.one * ((0.15f + 0.02f * tier) * Size
                                             * Mathf.Lerp(0.6f, 1f, (scaleIn - HeldScale) / (1f - HeldScale)));

            holySparkle -= dt;
            if (holySparkle > 0f) return;
            // The interval shrinks from 0.14 s at tier 1 to 0.04 s at tier 5, with ±30% jitter.
            holySparkle = Mathf.Lerp(0.14f, 0.04f, (tier - 1) / 4f)
                          * UnityEngine.Random.Range(0.7f, 1.3f);
            using (AttackFx.Scope _ = AttackFx.Begin())
                Fx.Burst(FxKind.Spark, blob.position,
                    Color.Lerp(KitchenLooks.Halo(tier), Color.white, 0.4f),
                    1, 0.6f, 0.06f + 0.012f * tier, 0.4f, bob);
        }

        public int CarveLevel { get; private set; }
        public bool Carved { get; private set; }
        /// <summary>
        /// Priority is fire, then zap, then holy, then hot, then plain. CutLooks uses it to colour
        /// the debris.
        /// </summary>
        public Color Tone =>
            FireLevel > 0 ? KitchenLooks.Molten(FireLevel) :
            ZapLevel > 0 ? KitchenLooks.Neon(ZapLevel) :
            HolyLevel > 0 ? KitchenLooks.Gravy(HolyLevel) :
            Hot ? LunchLadyKit.SlopHot : LunchLadyKit.Slop;

        /// <summary>
        /// Only arms carving; the actual cut happens later in UpdateCarving once the hit rule
        /// fires.
        /// </summary>
        public void Carve(int level)
        {
            CarveLevel = level;
            Carved = ringChecked = false;
        }

        void ResetCarving()
        {
            // Brings the whole blob back and hides the pieces before clearing the carve state.
            if (Carved) Whole(true);
            CarveLevel = 0;
            Carved = ringChecked = false;
        }

        void UpdateCarving(float dt)
        {
            if (CarveLevel <= 0) return;
            // Flight fraction from 0 to 1; a zero duration counts as already finished.
            float k = duration > 0f ? Mathf.Clamp01(t / duration) : 1f;

            if (!Carved)
            {
                // still in the bowl - a cut only happens once it is out and moving
                if (hold > 0f) return;
                OrbitWeapon blades = KitchenLooks.Blades;
                bool hit;
                if (blades == null)
                {
                    // With no blade ring, the cut lands at the halfway point of the flight.
                    hit = k >= 0.5f;
                }
                else
                {
                    // which side of the ring the flight starts and ends on is fixed
                    // at the first frame out of the bowl
                    Vector3 c = blades.Center;
                    float r = blades.CurrentRadius;
                    if (!ringChecked)
                    {
                        ringChecked = true;
                        // The 0.9 factor on r² (about 0.95 r) makes a start right on the rim count
                        // as outside.
                        startInside = FlatSqr(from, c) < r * r * 0.9f;
                        endInside = FlatSqr(to, c) < r * r;
                    }
                    // A cut happens at once if the flight starts outside the ring, else when the
                    // glob crosses the radius, else at halfway if it lands inside. For example,
                    // with r = 2, a start 1.5 and an end 1 from the centre never cross the ring,
                    // so the cut comes at k = 0.5.
                    hit = !startInside
                        || FlatSqr(transform.position, c) >= r * r
                        || (endInside && k >= 0.5f);
                }
                // blades may be null here; CutLooks then skips the blade spark and pulse.
                if (hit) Cut(blades, k);
                return;
            }

            // the pieces push apart and come back together over the rest of the flight
            int tier = KitchenLooks.Tier(CarveLevel);
            // st maps the rest of the flight after the cut onto 0 to 1. With carvedAt 0.5 and k
            // 0.75, st is 0.5. The 0.05 floor keeps the division finite.
            float st = Mathf.Clamp01((k - carvedAt) / Mathf.Max(0.05f, 1f - carvedAt));
            // The sine of pi times st^0.6 is 0 at the cut, peaks near st 0.31 and returns to 0 at
            // landing, so the pieces rejoin as the glob lands.
            float push = (0.22f + 0.06f * tier) * Size * Mathf.Sin(Mathf.PI * Mathf.Pow(st, 0.6f));
            for (int i = 0; i < pieceCount; i++)
            {
                // This local t is the piece transform and shadows the flight-time field.
                Transform t = diced ? dice[i] : wedges[i];
                t.localPosition = pieceDir[i] * push;
                t.Rotate(pieceSpin[i] * dt, Space.Self);
                t.localScale = pieceScale[i] * scaleIn;
            }
        }

        /// <summary>
        /// Squared distance on the XZ plane only, so the arc's height does not affect the ring
        /// tests.
        /// </summary>
        static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        void Cut(OrbitWeapon blades, float k)
        {
            Carved = true;
            // The cap leaves at least 10% of the flight for the pieces to spread and rejoin.
            carvedAt = Mathf.Min(k, 0.9f);
            int tier = KitchenLooks.Tier(CarveLevel);
            pieceCount = KitchenLooks.Pieces(tier);
            // Tiers 3 and up use cubes (dice); lower tiers use sphere wedges.
            diced = tier >= 3;

            BuildPieces();

            Vector3 dir = to - from;
            dir.y = 0f;
            // Falls back to forward when start and end are within 0.1 units on the ground plane.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            Vector3 across = Vector3.Cross(Vector3.up, dir);
            Material mat = blobRenderer.sharedMaterial;
            float size = 0.38f * Size;

            for (int i = 0; i < pieceCount; i++)
            {
                // Even pieces go to one side and odd ones to the other. With four pieces, bit 2
                // also picks up or down, giving four quadrants. Other counts get a random
                // direction biased sideways.
                Vector3 side = (i & 1) == 0 ? across : -across;
                Vector3 outward = pieceCount == 2 ? side
                    : pieceCount == 4 ? side + ((i & 2) == 0 ? Vector3.up : Vector3.down) * 0.7f
                    : UnityEngine.Random.onUnitSphere + side * 0.6f;
                pieceDir[i] = outward.normalized;

                Transform part = diced ? dice[i] : wedges[i];
                Renderer r = diced ? diceRenderers[i] : wedgeRenderers[i];
                // Pieces take the blob's current material, so any element tint carries over.
                r.sharedMaterial = mat;
                part.gameObject.SetActive(true);
                part.localPosition = Vector3.zero;
                part.localRotation = diced ? UnityEngine.Random.rotation : Quaternion.LookRotation(pieceDir[i]);
                pieceSpin[i] = diced ? UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(500f, 900f)
                    : new Vector3(0f, 0f, UnityEngine.Random.Range(-200f, 200f));
                // Dice shrink to 0.4 of size when there are more than six of them. Two wedges are
                // halves, and four wedges are flatter quarters.
                pieceScale[i] = diced ? Vector3.one * (size * (pieceCount > 6 ? 0.4f : 0.46f))
                    : pieceCount == 2 ? new Vector3(0.82f, 0.82f, 0.5f) * size
                    : new Vector3(0.64f, 0.64f, 0.42f) * size;
                part.localScale = pieceScale[i] * scaleIn;
            }

            // The whole blob is hidden only after the pieces are shown and placed.
            Whole(false);
            using (AttackFx.Scope _ = AttackFx.Begin())
                CutLooks(blades, tier);
        }

        void BuildPieces()
        {
            // Only the set needed for this mode is built, once, and it is kept for later flights.
            if (diced && dice == null)
                Build(PrimitiveType.Cube, MaxDice, "Diced", out dice, out diceRenderers);
            if (!diced && wedges == null)
                Build(PrimitiveType.Sphere, MaxWedges, "Carved", out wedges, out wedgeRenderers);
        }

        /// <summary>
        /// Parts go under the root, start inactive and match the glob's layer.
        /// </summary>
        void Build(PrimitiveType type, int count, string name,
            out Transform[] parts, out Renderer[] renderers)
        {
            parts = new Transform[count];
            renderers = new Renderer[count];
            for (int i = 0; i < count; i++)
            {
                parts[i] = ModelKit.Part(transform, type, LunchLadyKit.Slop,
                    Vector3.zero, Vector3.one, name: name);
                renderers[i] = parts[i].GetComponent<Renderer>();
                KitchenHalo.SetLayer(parts[i], gameObject.layer);
                parts[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Toggles renderers rather than the blob object, so the blob keeps moving and scaling.
        /// Restoring the blob also hides every piece.
        /// </summary>
        void Whole(bool whole)
        {
            if (wholeRenderers == null) wholeRenderers = blob.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in wholeRenderers) r.enabled = whole;
            if (!whole) return;
            if (wedges != null) foreach (Transform t in wedges) t.gameObject.SetActive(false);
            if (dice != null) foreach (Transform t in dice) t.gameObject.SetActive(false);
        }

        void CutLooks(OrbitWeapon blades, int tier)
        {
            Vector3 at = transform.position;
            Color hot = KitchenLooks.Cut(tier);

            // the spark goes off at the blade nearest to the glob
            Vector3 heading = to - from;
            if (blades != null)
            {
                heading = at - blades.Center;
                // bladeScratch is one static list shared by every glob as scratch space.
                blades.GetBladePositions(bladeScratch);
                float best = float.MaxValue;
                Vector3 struck = at;
                foreach (Vector3 p in bladeScratch)
                {
                    float d = (p - at).sqrMagnitude;
                    if (d < best) { best = d; struck = p; }
                }
                // The spark burst only fires when at least one blade position was returned.
                if (bladeScratch.Count > 0)
                    Fx.Burst(FxKind.Spark, struck, hot, 3 + tier, 2.5f, 0.08f, 0.2f, 0.05f);
                blades.Pulse(0.15f + 0.05f * tier);
            }

            heading.y = 0f;
            heading = heading.sqrMagnitude > 0.01f ? heading.normalized : Vector3.forward;
            Vector3 across = Vector3.Cross(Vector3.up, heading);
            // At tier 5 this is 0.5 times 1.6, which is 0.8 times Size.
            float len = (0.3f + 0.04f * tier) * Size * (tier >= 5 ? 1.6f : 1f);
            // Up to three slashes, rotated -20, 40 and 100 degrees about the heading.
            int slashes = Mathf.Min(tier, 3);
            for (int i = 0; i < slashes; i++)
                KitchenLooks.Slash(at, Quaternion.AngleAxis(-20f + 60f * i, heading) * across,
                    len, hot, 0.07f + 0.008f * tier);

            Fx.Burst(FxKind.Debris, at, Tone, 3 + tier, 2.5f, 0.06f + 0.01f * tier, 0.45f, 0.1f);
            if (tier >= 4)
                Fx.Burst(FxKind.Spark, at, LunchLadyKit.SlopHot,
                    8 + 2 * tier, 5f, 0.07f, 0.3f, 0.1f);
            if (tier >= 5)
                Fx.Burst(FxKind.Puff, at,
                    Color.Lerp(hot, Color.white, 0.5f), 2, 0.4f, 0.5f * Size, 0.12f, 0.02f);

            // Each cut sound sets a 0.06 s window; other globs cut in that window stay silent.
            if (Time.time < cutSoundAt) return;
            cutSoundAt = Time.time + 0.06f;
            Sfx.Play(SfxId.Slice, 0.18f + 0.02f * tier, 1.15f + 0.04f * tier, 0.12f);
        }

        /// <summary>
        /// The fire material overrides any zap or holy glow set earlier.
        /// </summary>
        public void Burn(int level, bool fused)
        {
            FireLevel = level;

            // level 1 builds the flame itself; later tiers edit that same one
            if (fire == null) fire = RopeFire.On(this).Ball(blob, 0.5f, 1.1f);
            fire.Set(level, fused);

            // the body takes the fire's colour
            blobRenderer.sharedMaterial = Prims.GlowMat(KitchenLooks.Molten(level));
        }

        public void Crackle(int level)
        {
            ZapLevel = level;
            // Zeroing the countdown makes the first arc fire on the next update.
            crackle = 0f;

            // a burning body keeps the flame's colour
            if (FireLevel <= 0)
                blobRenderer.sharedMaterial = Prims.GlowMat(KitchenLooks.Neon(level));
        }

        // inside the bowl, scaled down, for the given number of seconds
        public void HoldIn(Transform bowl, float seconds, int index)
        {
            // Must follow Launch, whose ResetLooks clears hold and holdAt. Index 0 sits centred;
            // the others are jittered within 0.08.
            holdAt = bowl;
            hold = seconds;
            holdOffset = index == 0 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * 0.08f;
            scaleIn = HeldScale;
            transform.position = bowl.position + holdOffset;
        }

        // true while the globs are still sitting in the bowl, following it
        bool Held(float dt)
        {
            if (hold <= 0f) return false;
            hold -= dt;
            // A missing or disabled bowl ends the hold at once.
            if (holdAt != null && holdAt.gameObject.activeInHierarchy)
                transform.position = holdAt.position + holdOffset;
            else hold = 0f;
            if (hold > 0f) return true;

            // the flight begins where the blob actually is, not where it was spawned
            from = transform.position;
            t = 0f;
            return false;
        }

        /// <summary>
        /// The fire is turned down to level 0, not removed, so Burn can reuse it.
        /// </summary>
        void ResetLooks()
        {
            FireLevel = ZapLevel = 0;

            if (fire != null) fire.Level = 0;
            holdAt = null; hold = 0f; scaleIn = 1f;
            ResetBlessing();
            ResetCarving();
        }

        void UpdateLooks(float dt)
        {
            UpdateBlessing(dt);
            UpdateCarving(dt);
            if (ZapLevel <= 0) return;

            crackle -= dt;
            if (crackle > 0f) return;

            int tier = KitchenLooks.Tier(ZapLevel);
            // The interval goes from 0.2 s at tier 1 to 0.05 s at tier 5, and a Charged glob
            // crackles 40% faster.
            crackle = Mathf.Lerp(0.2f, 0.05f, (tier - 1) / 4f)
                      * (Charged ? 0.6f : 1f) * UnityEngine.Random.Range(0.7f, 1.3f);

            Vector3 at = blob.position;
            float rim = 0.19f * Size * scaleIn;
            Color hot = KitchenLooks.Arc(tier);
            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                // Each arc reaches from the centre to just past the blob's rim.
                ZapArc.Play(at, at + UnityEngine.Random.onUnitSphere * (rim + 0.2f + 0.1f * tier),
                    hot, 0.07f, 0.02f + 0.008f * tier);
                if (Charged || tier >= 3)
                    Fx.Burst(FxKind.Spark, at, hot, 1 + tier / 2, 2.5f, 0.06f, 0.15f, rim);
            }
        }

        public float Size { get; private set; }
        public bool Hot { get; private set; }
        public bool Spatter { get; set; }
        public bool Fused { get; private set; }

        public void Flambe()
        {
            Fused = true;
            // FuseFlame.On is passed the glob itself; Spark puts its flame on a child instead.
            FuseFlame f = FuseFlame.On(this);
            f.Lit = f.Fused = true;
        }
        public bool Charged { get; private set; }
        Transform spark;

        // a shock-tinted flame on a child of the glob
        public void Spark()
        {
            // Launch clears Charged and puts out the spark child's flame, so this lasts one
            // flight.
            Charged = true;

            // a child, so its own wobble and angle read as a fuse stuck in the top
            // rather than the whole ball leaning
            if (spark == null)
            {
                spark = new GameObject("Spark").transform;
                spark.SetParent(transform, false);
            }
            FuseFlame f = FuseFlame.On(spark);
            f.Tint = StatusTuning.ShockColor;

            f.Lit = f.Fused = true;
        }

        /// <summary>
        /// The glob is built inactive under World.Root with eye and pupil spheres on the blob.
        /// Launch does not activate it.
        /// </summary>
        public static SlopGlob Create()
        {
            GameObject go = new GameObject("Slop");
            go.transform.SetParent(World.Root, false);

            var s = go.AddComponent<SlopGlob>();
            s.blob = ModelKit.Part(go.transform, PrimitiveType.Sphere, LunchLadyKit.Slop,
                Vector3.zero, Vector3.one * 0.38f, name: "Glob");
            s.blobRenderer = s.blob.GetComponent<Renderer>();
            ModelKit.Part(s.blob, PrimitiveType.Sphere, Color.white,
                new Vector3(0.18f, 0.25f, 0.3f), Vector3.one * 0.35f, name: "Eye");
            ModelKit.Part(s.blob, PrimitiveType.Sphere, Color.black,
                new Vector3(0.22f, 0.28f, 0.44f), Vector3.one * 0.15f, name: "Pupil");
            go.SetActive(false);
            return s;
        }

        /// <summary>
        /// The material is set after ResetLooks, so element calls made after this layer their looks
        /// on top of it.
        /// </summary>
        public void Launch(Vector3 from, Vector3 to, float duration, float height,
            float size, bool hot, Action<SlopGlob> landed, Action<SlopGlob> release)
        {
            this.from = from;
            this.to = to;
            this.duration = duration;
            this.height = height;
            this.landed = landed;
            this.release = release;
            Size = size;
            Hot = hot;
            Charged = Spatter = Fused = false;
            FuseFlame.Out(this);
            if (spark != null) FuseFlame.Out(spark);
            ResetLooks();
            t = 0f;
            transform.position = from;
            blobRenderer.sharedMaterial = hot ? Prims.GlowMat(LunchLadyKit.SlopHot) : Prims.Mat(LunchLadyKit.Slop);
        }

        void Update()
        {
            float unscaled = Time.deltaTime;
            // A zero or negative frame time skips the whole update.
            if (unscaled <= 0f) return;
            // Looks update before Held, so effects keep running while in the bowl.
            UpdateLooks(unscaled);

            bool holding = Held(unscaled);

            // eases out of the bowl; the globs sitting in it track size with this
            scaleIn = holding ? HeldScale : Mathf.MoveTowards(scaleIn, 1f, unscaled * 4f);

            float arc = 0f;
            if (!holding)
            {
                t += unscaled;
                arc = Mathf.Clamp01(t / duration);
                // The term 4·height·a·(1−a) is 0 at both ends and equals height at a = 0.5.
                transform.position = Vector3.Lerp(from, to, arc) + Vector3.up * (4f * height * arc * (1f - arc));
            }

            // the wobble is just a squash, so it scales with the blob instead of snapping to full size
            float wobble = Mathf.Sin(t * 26f) * 0.18f;
            blob.localScale = new Vector3(0.38f * (1f + wobble), 0.38f * (1f - wobble), 0.38f * (1f + wobble))
                              * (Size * scaleIn);
            blob.Rotate(0f, 400f * unscaled, 0f, Space.World);

            // The combat stamp is restored in finally even if landed throws, then release runs.
            // Nothing here stops this from repeating on later frames while arc stays at 1.
            if (arc >= 1f)
            {
                var prev = EquipmentCombat.Current;
                EquipmentCombat.Current = EquipmentCombat.Stamp(this);
                try { landed?.Invoke(this); }
                finally { EquipmentCombat.Current = prev; }
                release?.Invoke(this);
            }
        }

        /// <summary>
        /// Starts at 1 for a glob that is never held.
        /// </summary>
        float scaleIn = 1f;
        static readonly List<Vector3> bladeScratch = new List<Vector3>(16);
    }
}
