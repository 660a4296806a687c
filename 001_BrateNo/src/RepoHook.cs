/*
 * Drives one pooled hook through a flight. Launch re-aims it and wipes the previous flight's
 * looks, and HoldIn may park it at the claw for the wind-up. Dress then sets the element looks,
 * and all three must run in that order. Update then moves it through a hold, an outbound leg
 * toward the target's last known position (calling OnHooked on arrival) and a faster return that
 * hands it back to the pool at the hand. Every frame it redraws an eight-point sagging chain from
 * the hand to the head and runs timed effects for each element level; OnDisable reports back to
 * the weapon through Home.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>One grappling hook: launches at the target, then returns to the hand.</summary>
    public class RepoHook : MonoBehaviour
    {
        /// <summary>
        /// Point count of the chain line; ChainPoint and Crackling index into these points.
        /// </summary>
        private const int Links = 8;

        private LineRenderer chain;
        private Transform head;
        private FinalNoticeWeapon weapon;
        private Transform hand;
        private EnemyRef target;
        /// <summary>
        /// Keeps the hook flying to the last seen spot once the target is no longer valid.
        /// </summary>
        private Vector3 lastTargetPos;
        private float speed;
        private bool returning;
        private Action<RepoHook> release;
        /// <summary>
        /// Made once in Electrify and reused on later flights.
        /// </summary>
        private Transform liveSpark;

        /// <summary>
        /// Holds the parked hook in the claw, twirling it round the hand if asked, before it goes.
        /// </summary>
        public void HoldIn(Transform at, float seconds, bool twirl, float startAngle)
        {
            holdAt = at;
            hold = holdTotal = at != null ? seconds : 0f;
            whirl = twirl;
            phase = startAngle;
            flared = false;
            if (at != null) head.SetPositionAndRotation(at.position, at.rotation);
        }

        /// <summary>
        /// Returns true while the hook is parked. A claw that is gone or inactive ends the hold
        /// early. t runs from 0 to 1: with a 0.5 s hold, after 0.3 s t is 0.6, which is exactly
        /// when the flare fires.
        /// </summary>
        private bool Holding(float dt)
        {
            if (hold <= 0f) return false;
            hold -= dt;
            if (holdAt == null || !holdAt.gameObject.activeInHierarchy) hold = 0f;
            if (hold <= 0f) return false;

            float t = 1f - hold / holdTotal;
            Vector3 pos = holdAt.position;
            Quaternion rot = holdAt.rotation;
            if (whirl)
            {
                // The orbit sweeps 540 degrees from phase while its radius swells from 0.3 to 0.7.
                // blur eases from the claw pose into the orbit over the first quarter of the hold,
                // and the head faces along the circle's tangent, (-z, 0, x) of the ring.
                float angle = (phase + 540f * t) * Mathf.Deg2Rad;
                float swell = Mathf.Lerp(0.3f, 0.7f, t);
                var ring = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float blur = ProcAnim.Smooth01(Mathf.Clamp01(t / 0.25f));
                pos = Vector3.Lerp(pos, hand.position + ring * swell + Vector3.down * 0.08f, blur);
                rot = Quaternion.Slerp(rot, Quaternion.LookRotation(new Vector3(-ring.z, 0f, ring.x)), blur);
                if (!flared && t >= FlareShare)
                {
                    flared = true;
                    using var _ = AttackFx.Begin();
                    Flare(pos);
                }
            }
            head.SetPositionAndRotation(pos, rot);
            return true;
        }

        /// <summary>
        /// The flick: a burst and a crack partway through the twirl. An un-twirled hook skips this
        /// and just whips off.
        /// </summary>
        private void Flare(Vector3 at)
        {
            if (hotHook)
            {
                int level = Mathf.Max(1, fireLevel);
                int tier = RepoLooks.Tier(level);
                var look = FireRopeLooks.For(level);
                for (int i = 0; i < 2 + tier; i++)
                    Fx.Burst(FxKind.Puff, at + Vector3.up * (0.12f + 0.28f * i), i % 2 == 0 ? look.Outer : look.Core,
                        2, 1.4f + 0.3f * i, Mathf.Max(0.12f, 0.3f + 0.05f * tier - 0.03f * i), 0.32f, 0.06f);
                RopeFire.Burst(at, level, TwirlTurns);
                Sfx.Play(SfxId.FireballLaunch, 0.3f, 1.35f, 0.06f);
            }
            if (liveHook)
            {
                int tier = RepoLooks.Tier(Mathf.Max(1, zapLevel));
                var arc = RepoLooks.Arc(tier);
                for (int i = 0; i < 3 + tier; i++)
                {
                    Vector3 away = UnityEngine.Random.onUnitSphere;
                    away.y = Mathf.Abs(away.y);
                    ZapArc.Play(at, at + away * (FlareShare + 0.15f * tier), arc, 0.14f, 0.04f + 0.01f * tier);
                }
                ZapArc.Play(at, hand.position, arc, 0.16f, 0.05f);
                Fx.Burst(FxKind.Spark, at, arc, 12, 4f, 0.08f, 0.3f, 0.12f);
                Sfx.Play(SfxId.Zap, 0.35f, 1.3f, 0.06f);
            }
            Sfx.Play(SfxId.Chain, 0.3f, TwirlTurns, 0.06f);
        }

        /// <summary>
        /// Maps u in 0..1 to the nearest chain point, so u = 0.3 gives point round(2.1) = 2.
        /// </summary>
        private Vector3 ChainPoint(float u) => chain.GetPosition(Mathf.Clamp(Mathf.RoundToInt(u * (Links - 1)), 0, Links - 1));

        /// <summary>What jolt / the warrant / the blade leave on the chain and the head, in flight.</summary>
        private void UpdateLooks(float dt)
        {
            if (cutLevel > 0) Cutting(dt);
            if (zapLevel > 0 || liveHook) Crackling(dt);
            if (holyLevel > 0) Shining(dt);
        }

        /// <summary>
        /// The head spins at 900 + 180 × tier degrees a second, but only on the outbound leg after
        /// any hold. Glints come every 0.12 s at tier 1, shrinking to 0.04 s at tier 5, and from
        /// tier 3 one also sparks at a random chain point.
        /// </summary>
        private void Cutting(float dt)
        {
            int tier = RepoLooks.Tier(cutLevel);
            if (hold <= 0f && !returning)
            {
                tumble = Mathf.Repeat(tumble + (900f + 180f * tier) * dt, 360f);
                head.rotation *= Quaternion.Euler(tumble, 0f, 0f);
            }
            if ((glint -= dt) > 0f) return;
            glint = Mathf.Lerp(0.12f, 0.04f, (tier - 1) / 4f);
            var cut = RepoLooks.Cut(tier);
            using var _ = AttackFx.Begin();
            Fx.Burst(FxKind.Spark, head.position, cut, 1, TwirlTurns, 0.07f + 0.012f * tier, 0.15f, 0.05f);
            if (tier >= 3)
                Fx.Burst(FxKind.Spark, ChainPoint(UnityEngine.Random.value), cut, 1, 2f, 0.05f, 0.2f, 0.02f);
        }

        private void Crackling(float dt)
        {
            // Tier 3 gives 0.09 s, and a live hook 0.054 s, before the random 0.7 to 1.3 factor.
            if ((crackle -= dt) > 0f) return;
            int tier = RepoLooks.Tier(Mathf.Max(1, zapLevel));
            crackle = Mathf.Lerp(0.14f, 0.04f, (tier - 1) / 4f) * (liveHook ? 0.6f : 1f) * UnityEngine.Random.Range(0.7f, 1.3f);
            var arc = RepoLooks.Arc(tier);
            float width = 0.025f + 0.008f * tier;
            using var _ = AttackFx.Begin();
            // Start point 0 to 5, end point two or three further on, capped at the last point.
            int a = UnityEngine.Random.Range(0, 6);
            ZapArc.Play(chain.GetPosition(a), chain.GetPosition(Mathf.Min(Links - 1, a + 2 + UnityEngine.Random.Range(0, 2))), arc, 0.06f, width);
            ZapArc.Play(head.position, head.position + UnityEngine.Random.onUnitSphere * (0.25f + 0.08f * tier), arc, 0.06f, width);
            // From tier 3, when not parked, the chance is 0.1 × tier, so 30% at tier 3; the arc
            // only shows when ground is found less than 3 below the chain point.
            if (tier >= 3 && hold <= 0f && UnityEngine.Random.value < 0.1f * tier)
            {
                // A little arc off the chain into the ground it passes over.
                var from = ChainPoint(UnityEngine.Random.Range(0.3f, 1f));
                if (World.TryGround(from, from.y, out var ground) && from.y - ground < 3f)
                {
                    var spot = UnityEngine.Random.insideUnitCircle * 0.5f;
                    ZapArc.Play(from, new Vector3(from.x + spot.x, ground, from.z + spot.y), arc, 0.08f, width);
                }
            }
            if (liveHook || tier >= 4)
                Fx.Burst(FxKind.Spark, head.position, arc, 1 + tier / 2, 2.5f, 0.06f, 0.15f, 0.05f);
        }

        private void Shining(float dt)
        {
            // The interval runs from 0.1 s at tier 1 down to 0.035 s at tier 5.
            if ((mote -= dt) > 0f) return;
            int tier = RepoLooks.Tier(holyLevel);
            mote = Mathf.Lerp(0.1f, 0.035f, (tier - 1) / 4f);
            var warrant = RepoLooks.Warrant(tier);
            using var _ = AttackFx.Begin();
            Fx.Burst(FxKind.Puff, ChainPoint(UnityEngine.Random.value), warrant, 1, 0.3f, 0.04f + 0.01f * tier, 0.9f, 0.03f);
            if (tier >= 3)
                Fx.Burst(FxKind.Spark, head.position, Color.Lerp(warrant, Color.white, 0.4f), 1, FlareShare, 0.06f + 0.01f * tier, 0.35f, 0.08f);
        }

        private int fireLevel;
        private int zapLevel;
        private int holyLevel;
        private int cutLevel;
        private bool hotHook;
        private bool liveHook;
        private bool whirl;
        private bool flared;
        /// <summary>
        /// Remaining and starting park time, always set together, so Holding divides by holdTotal
        /// only once hold &gt; 0 shows it is non-zero.
        /// </summary>
        private float hold;
        private float holdTotal;
        /// <summary>
        /// Created on the first fire-dressed flight and kept; ResetLooks zeroes its level instead
        /// of removing it.
        /// </summary>
        private RopeFire burn;
        private float phase;
        private float tumble;
        private float crackle;
        private float mote;
        private float glint;
        private TrailRenderer trail;
        /// <summary>
        /// Captured on the first SetMetal call; lets SetMetal put the original materials back.
        /// </summary>
        private MeshRenderer[] headParts;
        private Material[] headMaterials;
        private Transform holdAt;
        // Fraction of the hold at which a twirled hook flares.
        private const float FlareShare = 0.6f;
        private const float TwirlTurns = 1.5f;
        private static readonly Color BrandingRed = new Color(1f, 0.3f, 0.15f);

        /// <summary>Dress the head and chain by the levels and moves that ride each shot.</summary>
        public void Dress(int fire, int zap, int holy, int cut, bool hot, bool live)
        {
            fireLevel = fire;
            zapLevel = zap;
            holyLevel = holy;
            cutLevel = cut;
            hotHook = hot;
            liveHook = live;
            if (fire > 0 || hot)
            {
                if (burn == null) burn = RopeFire.On(this).Cord(chain, false).Ball(head, 0.13f, 1f);
                burn.Set(Mathf.Max(1, fire), hot);
            }
            SetMetal(RepoLooks.Metal(fire, zap, holy, cut));
            int tier = RepoLooks.Tier(zap);
            chain.sharedMaterial = Prims.UnlitMat(zap > 0 ? RepoLooks.Arc(tier) : holy > 0 ? RepoLooks.Warrant(RepoLooks.Tier(holy)) : RepoManKit.Spectral);
            chain.widthMultiplier = 0.06f + 0.008f * tier;
            // Holy and cutting hooks trail a gleam from the head.
            if (holy <= 0 && cut <= 0) return;
            if (trail == null)
            {
                trail = KitchenHalo.Trail(head);
                KitchenHalo.SetLayer(trail.transform, gameObject.layer);
            }
            int t = RepoLooks.Tier(holy > 0 ? holy : cut);
            var shine = holy > 0 ? RepoLooks.Warrant(t) : RepoLooks.Cut(t);
            var bright = shine * (1.2f + 0.2f * t);
            bright.a = 0.8f;
            trail.time = 0.1f + 0.03f * t;
            trail.widthMultiplier = 0.14f + 0.035f * t;
            trail.startColor = bright;
            trail.endColor = new Color(shine.r, shine.g, shine.b, 0f);
            trail.Clear();
            trail.emitting = true;
        }

        // Back to plain spectral white, so a pooled hook reused in the next volley can't wear
        // whatever this one carried.
        private void ResetLooks()
        {
            fireLevel = zapLevel = holyLevel = cutLevel = 0;
            hotHook = liveHook = whirl = flared = false;
            hold = holdTotal = tumble = 0f;
            holdAt = null;
            if (burn != null) burn.Level = 0;
            if (trail != null) { trail.emitting = false; trail.Clear(); }
            chain.sharedMaterial = Prims.UnlitMat(RepoManKit.Spectral);
            chain.widthMultiplier = 0.06f;
            SetMetal(null);
        }

        // Tints every part of the head with the given metal; null puts back the original materials.
        private void SetMetal(Color? metal)
        {
            // The first call comes from Launch's ResetLooks with null, before any tint is applied,
            // so the stored materials are the build-time ones.
            if (headParts == null)
            {
                headParts = head.GetComponentsInChildren<MeshRenderer>(true);
                headMaterials = new Material[headParts.Length];
                for (int i = 0; i < headParts.Length; i++) headMaterials[i] = headParts[i].sharedMaterial;
            }
            for (int i = 0; i < headParts.Length; i++)
                headParts[i].sharedMaterial = metal.HasValue ? Prims.GlowMat(metal.Value) : headMaterials[i];
        }

        private void OnDisable()
        {
            // Covers every way a hook goes inactive, including the pool release, so HooksOut stays
            // accurate. The flags are still this flight's: ResetLooks runs only in the next Launch.
            if (weapon != null) weapon.Home(this, hotHook, liveHook);
        }

        /// <summary>Built fresh by the pool factory, starting inactive.</summary>
        public static RepoHook Create()
        {
            var go = new GameObject("Repo Hook");
            go.transform.SetParent(World.Root, false);
            var hook = go.AddComponent<RepoHook>();
            hook.chain = go.AddComponent<LineRenderer>();
            // World-space points let DrawChain place them directly between the hand and the head.
            hook.chain.useWorldSpace = true;
            hook.chain.positionCount = Links;
            hook.chain.widthMultiplier = 0.06f;
            hook.chain.sharedMaterial = Prims.UnlitMat(RepoManKit.Spectral);
            hook.chain.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            hook.head = BuildHook(go.transform);
            go.SetActive(false);
            return hook;
        }

        /// <summary>The head's shapes: shank, a downward curve and a small point.</summary>
        public static Transform BuildHook(Transform parent)
        {
            var h = ModelKit.Pivot(parent, "Hook");
            ModelKit.Part(h, PrimitiveType.Capsule, RepoManKit.Spectral, new Vector3(0f, 0.08f, 0f), new Vector3(0.05f, 0.1f, 0.05f), name: "Shank");
            ModelKit.MeshPart(h, ModelKit.Torus, RepoManKit.Spectral, new Vector3(0f, -0.06f, 0.06f), new Vector3(0.22f, 0.8f, 0.22f), new Vector3(0f, 0f, 90f), name: "Curve");
            ModelKit.Part(h, PrimitiveType.Cube, RepoManKit.Spectral, new Vector3(0f, 0.02f, 0.15f), new Vector3(0.04f, 0.09f, 0.04f), new Vector3(-30f, 0f, 0f), name: "Point");
            return h;
        }

        /// <summary>
        /// The target must be non-null, since its position is read at once. Flames and looks left
        /// from the previous flight are cleared here.
        /// </summary>
        public void Launch(FinalNoticeWeapon weapon, Transform hand, Enemy target, float speed, Action<RepoHook> release)
        {
            this.weapon = weapon;
            this.hand = hand;
            this.target = new EnemyRef(target);
            lastTargetPos = target.Position;
            this.speed = speed;
            this.release = release;
            returning = false;
            head.position = hand.position;
            FuseFlame.Out(head);
            if (liveSpark != null) FuseFlame.Out(liveSpark);
            ResetLooks();
        }

        /// <summary>The lit hook: a red pip burning on the head the whole flight.</summary>
        public void Heat()
        {
            var f = FuseFlame.On(head);
            f.Tint = BrandingRed;
            f.Lit = f.Fused = true;
        }

        /// <summary>The charged hook: a shock-coloured spark burning on the head every flight frame.</summary>
        public void Electrify()
        {
            // Made once and then reused, parented to the head.
            if (liveSpark == null)
            {
                liveSpark = new GameObject("Live").transform;
                liveSpark.SetParent(head, false);
            }
            var f = FuseFlame.On(liveSpark);
            f.Tint = StatusTuning.ShockColor;
            f.Lit = f.Fused = true;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero or negative delta, as when paused, freezes the hook.
            if (dt <= 0f) return;
            // With the hand gone the hook has nowhere to return, so it goes straight back to the
            // pool.
            if (hand == null) { release?.Invoke(this); return; }

            // Parked: hold at the claw, twirling if asked, until the hold runs out.
            if (Holding(dt))
            {
                DrawChain(head.position, 0.05f);
                UpdateLooks(dt);
                return;
            }

            Vector3 pos = head.position;
            if (!returning)
            {
                if (target.Valid) lastTargetPos = target.Enemy.Position;
                Vector3 to = lastTargetPos - pos;
                float step = speed * dt;
                // It arrives within step + 0.4: at speed 30 and dt 0.02 the step is 0.6, so
                // arrival comes inside 1.0. It snaps to the spot and turns home, biting only if
                // the target is still valid.
                if (to.magnitude <= step + 0.4f)
                {
                    pos = lastTargetPos;
                    returning = true;
                    // OnHooked gets the horizontal hand-to-head direction.
                    if (target.Valid) weapon.OnHooked(target.Enemy, Flat(pos - hand.position), hotHook, liveHook);
                }
                else
                {
                    pos += to.normalized * step;
                }
                head.rotation = Quaternion.LookRotation(to.sqrMagnitude > 0.001f ? to : Vector3.forward);
            }
            else
            {
                Vector3 to = hand.position - pos;
                // The return is 1.2 times faster and ends within step + 0.3 of the hand.
                float step = speed * 1.2f * dt;
                if (to.magnitude <= step + 0.3f)
                {
                    // Raised on every return to the hand, whether the hook bit or missed.
                    if (weapon != null) weapon.GetComponentInParent<RepoManKit>()?.RaiseChainBroke();
                    release?.Invoke(this);
                    return;
                }
                pos += to.normalized * step;
                head.Rotate(0f, 0f, 900f * dt, Space.Self);
            }

            head.position = pos;
            DrawChain(pos, returning ? 0.1f : 0.3f);
            UpdateLooks(dt);
        }

        /// <summary>
        /// Each point lerps from the hand to the head, sagging by sin(πt) × sag plus a small
        /// time-based sideways wobble. With sag 0.3, point 4 (t = 4/7) drops about 0.29.
        /// </summary>
        private void DrawChain(Vector3 pos, float sag)
        {
            Vector3 from = hand.position;
            for (int i = 0; i < Links; i++)
            {
                float t = i / (float)(Links - 1);
                chain.SetPosition(i, Vector3.Lerp(from, pos, t)
                                     + Vector3.down * (Mathf.Sin(t * Mathf.PI) * sag)
                                     + Vector3.right * (Mathf.Sin(t * 9f + Time.time * 20f) * 0.04f));
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A near-zero vector falls back to world forward.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }
    }
}
