/*
 * Applies the twin rifles' Plasma, Reactor, Tesla and Frag levels to a fired round or grenade
 * shell as visuals and on-hit effects. Dress copies the levels, recolours the mesh parts, sets up
 * a fire ball, a glow trail and the arc timer, then wraps the projectile's hit callback so Hit
 * runs the earlier callback first and the payload effects after it. Undress zeroes the levels and
 * reruns the same dress steps to strip the visuals, while LateUpdate drives the in-flight arcs and
 * sparks. PlasmaSlag is a pooled, capped puddle that cools from white-hot to crust, spits embers
 * and smoke, and then ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Feeds the player's payload levels onto a round fired by the twin rifles. Plasma sets it alight
    /// and may leave slag. Reactor trails it and flashes on impact. Tesla charges it with arcs. Frag
    /// throws shrapnel on impact. The chosen form sets how hard it lands. The projectile's own
    /// <see cref="Projectile.HitCallback"/> still runs before the payload effects.
    /// </summary>
    public sealed class MajorRound : MonoBehaviour
    {
        /// <summary>
        /// Payload levels; zero turns a payload off, and MajorLooks.Tier maps a level to the tier
        /// used for sizes and timings.
        /// </summary>
        public int Plasma, Reactor, Tesla, Frag;

        /// <summary>
        /// Keep leaves a renderer's own material; the shell roles are separate because RoleOf tells
        /// a grenade shell's Body and Band apart from a bullet's.
        /// </summary>
        private enum Part : byte { Keep, Nose, Head, Body, Band, Tail, Tip, Fin, ShellBody, ShellBand, TailLight }
        public RifleMode Form;
        /// <summary>
        /// Marks the heavy final shot, which enlarges the fire look, tesla hit, frag, plasma burst,
        /// slag and reactor effects.
        /// </summary>
        public bool Last;
        /// <summary>Scales every visual.</summary>
        public float Size = 1f;

        private Projectile projectile;
        private GrenadeShell shell;
        private bool IsShell => shell != null;
        private Action<Projectile, Enemy> inner, onHit;
        private MeshRenderer[] parts;
        private Material[] partMats;
        private Part[] roles;
        private bool recoloured;
        private RopeFire fire;
        private TrailRenderer trail;
        private float sparkle, crackle;

        public void Dress(TwinRiflesWeapon w, RifleMode form, bool last, float size)
        {
            Plasma = w.PlasmaLevel;
            Reactor = w.ReactorLevel;
            Tesla = w.TeslaLevel;
            Frag = w.FragLevel;
            Form = form;
            Last = last;
            Size = size;
            // Components are looked up once and cached; without a Projectile the visuals are still
            // dressed but the hit callback is left alone.
            if (projectile == null) projectile = GetComponent<Projectile>();
            if (shell == null) shell = GetComponent<GrenadeShell>();
            Recolour();
            DressPlasma();
            DressReactor();
            DressTesla();
            if (projectile == null) return;
            // The Hit delegate is made once and reused; inner takes whatever callback the
            // projectile holds at this moment.
            onHit ??= Hit;
            inner = projectile.HitCallback;
            projectile.HitCallback = onHit;
        }

        public void Undress()
        {
            Plasma = Reactor = Tesla = Frag = 0;
            Last = false;
            Recolour();
            DressPlasma();
            DressReactor();
            DressTesla();
        }

        private void Hit(Projectile p, Enemy e)
        {
            inner?.Invoke(p, e);
            // A null enemy or a refused impact skips the payload effects, but the earlier callback
            // has already run.
            if (e == null || !MajorLooks.ImpactAllowed()) return;
            Vector3 at = p.transform.position, axis = p.transform.forward;
            if (Plasma > 0) PlasmaHit(at, e);
            if (Reactor > 0) ReactorHit(at, e);
            if (Tesla > 0) MajorLooks.TeslaHit(at, e, Tesla, Size * (Last ? 1.4f : 1f));
            // Frag scale is .5 for Rotary, 1.6 for Last or Marksman, else 1; Rotary is tested
            // first, so a Rotary last shot still gets .5.
            if (Frag > 0) MajorLooks.Shrapnel(at, axis, Frag, Form == RifleMode.Rotary ? .5f : Last || Form == RifleMode.Marksman ? 1.6f : 1f);
        }

        private void LateUpdate()
        {
            // Returns before opening an AttackFx scope when neither timed effect is on.
            if (Tesla <= 0 && Reactor <= 0) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            using var _ = AttackFx.Begin();
            if (Tesla > 0) CrackleTesla(dt);
            if (Reactor > 0) SparkleReactor(dt);
        }

        // Each round takes its element colour on its parts; the rest keep their own material.
        private void Recolour()
        {
            bool any = Plasma > 0 || Tesla > 0 || Reactor > 0;
            // Nothing to apply and nothing to undo means no work; the part cache is built only
            // when first needed.
            if (!any && !recoloured) return;
            if (parts == null) CacheParts();
            if (!any)
            {
                // Puts back the original shared materials cached by CacheParts.
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i] != null) parts[i].sharedMaterial = partMats[i];
                recoloured = false;
                return;
            }
            // Colour priority is Plasma, then Tesla, then Reactor: Plasma 1 with Tesla 3 gives the
            // plasma colour.
            Color c = Plasma > 0 ? MajorLooks.Plasma(MajorLooks.Heat)
                : Tesla > 0 ? MajorLooks.Arc(MajorLooks.Tier(Tesla))
                : MajorLooks.Reactor(MajorLooks.Heat, MajorLooks.Tier(Reactor));
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == null) continue;
                // Tone returning false keeps the original material; a shell body only takes the
                // colour for plasma.
                bool keep = !Tone(roles[i], c, Plasma > 0, out var tone);
                parts[i].sharedMaterial = keep ? partMats[i] : Prims.GlowMat(MajorLooks.Snap(tone));
            }
            recoloured = true;
        }

        /// <summary>
        /// Lighter parts lerp the colour toward white and darker ones scale it down; Body takes it
        /// unchanged and unknown roles report false.
        /// </summary>
        private static bool Tone(Part role, Color c, bool plasma, out Color tone)
        {
            tone = c;
            switch (role)
            {
                case Part.Nose: tone = Color.Lerp(c, Color.white, .85f); return true;
                case Part.Head: tone = Color.Lerp(c, Color.white, .45f); return true;
                case Part.Body: return true;
                case Part.Band: tone = Color.Lerp(c, Color.white, .65f); return true;
                case Part.Tail: case Part.Fin: tone = c * .78f; return true;
                case Part.Tip: tone = c * .5f; return true;
                case Part.ShellBody: tone = c * .55f; return plasma;
                case Part.ShellBand: tone = Color.Lerp(c, Color.white, .3f); return true;
                case Part.TailLight: tone = Color.Lerp(c, Color.white, .5f); return true;
                default: return false;
            }
        }

        private void CacheParts()
        {
            // Includes inactive children; the three arrays stay parallel by index, and roles come
            // from each renderer's GameObject name.
            parts = GetComponentsInChildren<MeshRenderer>(true);
            partMats = new Material[parts.Length];
            roles = new Part[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                partMats[i] = parts[i].sharedMaterial;
                // RoleOf reads IsShell, so the shell must be cached first, which Dress does before
                // Recolour.
                roles[i] = RoleOf(parts[i].name);
            }
        }

        private Part RoleOf(string name) => name switch
        {
            "Nose" => Part.Nose,
            "Head" => Part.Head,
            "Body" => IsShell ? Part.ShellBody : Part.Body,
            "Band" => IsShell ? Part.ShellBand : Part.Band,
            "Tail" => Part.Tail,
            "Tail Tip" => Part.Tip,
            "Fin" => Part.Fin,
            "Tail Light" => Part.TailLight,
            _ => Part.Keep,
        };

        private void DressPlasma()
        {
            if (Plasma <= 0)
            {
                // The fire is kept at level 0 rather than removed, so a later Dress can reuse it.
                if (fire != null) fire.Level = 0;
                return;
            }
            if (fire == null)
            {
                // Ball size is .2 on a shell and .7 on a bullet; the Palette delegate calls
                // RoundLook, which reads Size and Last whenever it is called.
                fire = RopeFire.On(this).Ball(transform, IsShell ? .2f : .7f);
                fire.Palette = RoundLook;
            }
            fire.Set(Plasma, IsShell);
        }

        private FireRopeLook RoundLook(int level) => MajorLooks.RoundLook(level, Size * (Last ? 1.2f : 1f));

        // The pellet bursts on contact and may leave a cooling puddle of slag at the target's feet.
        private void PlasmaHit(Vector3 at, Enemy e)
        {
            int L = MajorLooks.Tier(Plasma);
            // Burst scale is .45 for Rotary, 1.1 for Last or Marksman, else .75.
            MajorLooks.PlasmaBurst(at, Plasma, Form == RifleMode.Rotary ? .45f : Last || Form == RifleMode.Marksman ? 1.1f : .75f);
            // Slag chance: Rotary 12%, Last or Marksman always, otherwise 45%.
            float drop = Form == RifleMode.Rotary ? .12f : Last || Form == RifleMode.Marksman ? 1f : .45f;
            // Slag sits at the enemy's feet height under the hit point; tier 2 on a last shot
            // gives radius (.2 + .1) · 1.3 = .39.
            if (UnityEngine.Random.value < drop)
                PlasmaSlag.Drop(new Vector3(at.x, e.FeetPosition.y, at.z), (.2f + .05f * L) * (Last ? 1.3f : 1f), Plasma);
        }

        // The pellet trails a short glowing tail.
        private void DressReactor()
        {
            if (Reactor <= 0)
            {
                // Clearing stops a leftover streak when the round is dressed again without
                // reactor.
                if (trail != null) { trail.emitting = false; trail.Clear(); }
                return;
            }
            if (trail == null)
            {
                trail = KitchenHalo.Trail(transform);
                KitchenHalo.SetLayer(trail.transform, gameObject.layer);
            }
            int L = MajorLooks.Tier(Reactor);
            Color c = MajorLooks.Reactor(MajorLooks.Heat, L);
            // Tier 2 on a bullet keeps .07 + .05 = .12 s of trail; a shell keeps 2.5 times that,
            // .3 s.
            trail.time = (.07f + .025f * L) * (IsShell ? 2.5f : 1f);
            trail.widthMultiplier = (.07f + .025f * L) * Size * (IsShell ? 1.4f : 1f);
            // The head colour is pushed above 1 so it reads as a glow, and the tail fades to zero
            // alpha.
            Color head = c * (1.3f + .2f * L);
            head.a = .85f;
            trail.startColor = head;
            trail.endColor = new Color(c.r, c.g, c.b, 0f);
            // Cleared before emitting so the trail does not stretch back to where the object was
            // last drawn.
            trail.Clear();
            trail.emitting = true;
            sparkle = 0f;
        }

        // Single sparks scatter off the round at random intervals that shorten with the level.
        private void SparkleReactor(float dt)
        {
            sparkle -= dt;
            if (sparkle > 0f) return;
            int L = MajorLooks.Tier(Reactor);
            // Interval runs from .14 s at tier 1 to .05 s at tier 5 (Lerp clamps beyond), is 2.5
            // times longer for Rotary, and varies ±30% at random.
            sparkle = Mathf.Lerp(.14f, .05f, (L - 1) / 4f) * (Form == RifleMode.Rotary ? 2.5f : 1f) * UnityEngine.Random.Range(.7f, 1.3f);
            Color c = Color.Lerp(MajorLooks.Reactor(MajorLooks.Heat, L), Color.white, .4f);
            Fx.Burst(FxKind.Spark, transform.position, c, 1, .5f, .05f + .012f * L, .3f, .04f * Size);
        }

        // A flash at the hit point and a column at the target's feet, both stronger for a heavy shot.
        private void ReactorHit(Vector3 at, Enemy e)
        {
            // A last shot or Marksman shot counts as heavy and enlarges both the flash and the
            // column.
            bool heavy = Last || Form == RifleMode.Marksman;
            MajorLooks.ReactorFlash(at, Reactor, Size * (heavy ? 1.5f : 1f));
            MajorLooks.ReactorColumn(e.FeetPosition, Reactor, heavy ? 1.2f : .8f, heavy);
        }

        // Small arcs snap off the round in random directions while it flies, in the level's colour.
        private void DressTesla() => crackle = 0f;

        /// <summary>
        /// Counts down the crackle timer and, when it runs out, fires one short arc from the
        /// round's position in a random direction.
        /// </summary>
        private void CrackleTesla(float dt)
        {
            crackle -= dt;
            if (crackle > 0f) return;
            int L = MajorLooks.Tier(Tesla);
            // Tier 3 gives Lerp(.12, .04, .5) = .08 s between arcs before the Rotary and random
            // factors.
            crackle = Mathf.Lerp(.12f, .04f, (L - 1) / 4f) * (Form == RifleMode.Rotary ? 2.5f : 1f) * UnityEngine.Random.Range(.7f, 1.3f);
            Vector3 c = transform.position;
            Color spark = MajorLooks.Arc(L);
            // Arc length at tier 3 and Size 1 is .2 + .18 = .38.
            float r = (.2f + .06f * L) * Size;
            ZapArc.Play(c, c + UnityEngine.Random.onUnitSphere * r, spark, width: .06f, duration: .018f + .006f * L);
            if (L >= 3 || Last) Fx.Burst(FxKind.Spark, c, spark, 1, 1.5f, .05f, .12f, .03f); // higher tiers add a bright flash at the source
        }
    }

    /// <summary>A puddle of molten slag left where a plasma round hit.</summary>
    public sealed class PlasmaSlag : MonoBehaviour
    {
        /// <summary>
        /// Created lazily on the first Drop.
        /// </summary>
        static ComponentPool<PlasmaSlag> pool;

        readonly Transform[] blobs = new Transform[Blobs];
        readonly Renderer[] blobRenderers = new Renderer[Blobs];
        readonly float[] blobSize = new float[Blobs];
        readonly MeshFilter[] blobFilters = new MeshFilter[Blobs];
        readonly GroundBend[] bends = new GroundBend[Blobs];
        readonly GroundRing floor = new GroundRing();
        bool surveyed;
        /// <summary>
        /// Tracks enabled puddles through OnEnable and OnDisable, oldest at index 0, so Drop can
        /// enforce Max.
        /// </summary>
        static readonly List<PlasmaSlag> active = new List<PlasmaSlag>();
        public const int Max = 14;
        static readonly Color Orange = new Color(1, 0.45f, 0.08f), Cherry = new Color(0.62f, 0.08f, 0.03f), Crust = new Color(0.1f, 0.07f, 0.06f), Smoke = new Color(0.25f, 0.23f, 0.22f, 0.5f);

        /// <summary>
        /// Clears the statics when the subsystem registers, so a stale pool and list are not
        /// carried into a new play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics() { pool = null; active.Clear(); }

        Color hot;
        float life, age, radius, spit;
        const int Blobs = 3;

        /// <summary>Lay a puddle at a point, its size scaled by the plasma level.</summary>
        public static void Drop(Vector3 at, float radius, int level)
        {
            // A zero level or a radius under .05 lays nothing.
            if (level <= 0 || radius < .05f) return;
            // With 14 puddles already out, the oldest one is ended to make room.
            if (active.Count >= Max) active[0].End();
            pool ??= new ComponentPool<PlasmaSlag>(Create);
            PlasmaSlag s;
            // The fetch runs inside an AttackFx scope, so a puddle created here is made under it.
            using (AttackFx.Begin()) s = pool.Get();
            s.Init(at, radius, level);
        }

        static PlasmaSlag Create()
        {
            GameObject g = new GameObject("Plasma Slag");
            g.transform.SetParent(World.Root, false);
            PlasmaSlag s = g.AddComponent<PlasmaSlag>();
            for (int i = 0; i < Blobs; i++)
            {
                s.blobs[i] = KitchenHalo.Glow(g.transform, "Splat", out s.blobRenderers[i]);
                s.blobFilters[i] = s.blobs[i].GetComponent<MeshFilter>();
                // Each blob starts as the small disc mesh that GroundBend later bends over the
                // ground.
                s.blobFilters[i].sharedMesh = GroundBend.SmallDisc;
                s.bends[i] = new GroundBend();
            }
            AttackFx.Tag(g);
            g.SetActive(false);
            return s;
        }

        void Init(Vector3 at, float r, int level)
        {
            int L = MajorLooks.Tier(level);
            radius = r;
            // Tier 2 gives a life of 1.4 + .7 = 2.1 s.
            life = 1.4f + .35f * L;
            age = spit = 0f;
            hot = Color.Lerp(MajorLooks.Plasma(MajorLooks.Heat), Color.white, .25f);
            transform.position = at + Vector3.up * .04f;
            // Survey the ground so the blobs drape over it.
            floor.Survey(at, r * 1.6f, 16, 3f);
            // Tells the next Shade to lay the blobs against the fresh survey; Shade clears it
            // afterwards.
            surveyed = true;
            float spin = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < Blobs; i++)
            {
                // The first blob is centred and largest (2.4 r); the others sit within .75 r and
                // are sized 1 to 1.5 r, turned 47° apart from a random start.
                Vector2 off = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * r * .75f;
                blobs[i].localPosition = new Vector3(off.x, .003f * i, off.y);
                blobs[i].localRotation = Quaternion.Euler(0, spin + 47f * i, 0);
                blobSize[i] = r * (i == 0 ? 2.4f : UnityEngine.Random.Range(1f, 1.5f));
            }
            Shade();
        }

        void OnEnable() => active.Add(this);
        void OnDisable() => active.Remove(this);
        void OnDestroy()
        {
            // Releases each blob's ground bend when the puddle is destroyed.
            foreach (GroundBend bend in bends) bend?.Release();
        }

        void End()
        {
            // Returns to the pool when one exists; otherwise just deactivates.
            if (pool != null) { pool.Release(this); return; }
            gameObject.SetActive(false);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            age += dt;
            if (age >= life) { End(); return; }
            Shade();
            // Cools its crust gradually, giving off smoke and the odd spit ember while it is still hot.
            float t = age / life;
            // Embers come only in the first 55% of life; the gap grows with age, reaching .1 + .3
            // · .55 = .265 s at the cutoff.
            if (t > .55f || (spit -= dt) > 0f) return;
            spit = .1f + .3f * t;
            Vector2 o = UnityEngine.Random.insideUnitCircle * radius;
            Vector3 at = transform.position + new Vector3(o.x, .05f, o.y);
            using var _ = AttackFx.Begin();
            // Sixty percent of emissions are sparks shifting toward orange; the rest are smoke
            // puffs sized by the radius.
            if (UnityEngine.Random.value < .6f) Fx.Burst(FxKind.Spark, at, Color.Lerp(hot, Orange, t * 2), 1, 1.4f, .05f, .35f, .02f);
            else Fx.Burst(FxKind.Puff, at + Vector3.up * .1f, Smoke, 1, .4f, .14f + .1f * radius, .7f, .03f);
        }

        void Shade()
        {
            float t = age / life;
            // Colour stages: hot to Orange up to t .12, Orange to Cherry up to .45, then Cherry to
            // Crust, reaching full crust at .85.
            Color c = t < .12f ? Color.Lerp(hot, Orange, t / .12f) : t < .45f ? Color.Lerp(Orange, Cherry, (t - .12f) / .33f) : Color.Lerp(Cherry, Crust, (t - .45f) / .4f);
            // The glow multiplier falls from 2.2 to 1 over the first 45% of life.
            float heat = Mathf.Lerp(2.2f, 1, Mathf.Clamp01(t / .45f));
            // Alpha holds at .95 until t .75, then fades; at t .875 it is .475.
            float a = t < .75f ? .95f : .95f * (1 - (t - .75f) / .25f);
            // pop grows from .4 to 1 over the first .08 s, and grow shrinks the puddle to .88 of
            // its size by the end.
            float grow = 1 - .12f * t, pop = .4f + .6f * Mathf.Clamp01(age / .08f);
            for (int i = 0; i < Blobs; i++)
            {
                blobs[i].localScale = Vector3.one * (blobSize[i] * pop * grow);
                bends[i].Lay(blobFilters[i], GroundBend.SmallDisc, floor, floor.Ground, surveyed);
                KitchenHalo.Tint(blobRenderers[i], c * heat, a);
            }
            surveyed = false;
        }
    }
}
