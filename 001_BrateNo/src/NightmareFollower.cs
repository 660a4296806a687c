using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BrateNo
{
    /// <summary>
    /// THE NIGHTMARE — a shadowy follower with ridiculously long clawed arms. Its pose idles, strikes,
    /// lunges and plays gestures (reach, spread, conjure, hurl), and it dresses itself with claw fire,
    /// a crooked halo, a third eye and crackling arcs from the tiers it is given.
    /// </summary>
    public class NightmareFollower : MonoBehaviour
    {
        // ----- GESTURES. Reach and Spread hold while they are called every frame: each call stamps the
        // frame number, and the pose keeps the gesture while that stamp is at most one frame old.
        // The hurl is a keyed throw on its own time stamp.

        private int reachFrame = -10;
        private int spreadFrame = -10;
        private float reachW, spreadW;
        private float press;
        private float rakeL, rakeR;
        private float conjureAt = -1f, conjureRise, conjureHold;
        private float flash;

        public const float HurlRelease = 0.2f;
        private const float HurlLength = 0.5f;
        private float hurlAt = -1f;

        private static readonly float[] HurlT = { 0f, 0.16f, 0.21f, 0.32f, 0.5f };
        private static readonly float[] HurlArmR = { 0f, 55f, -130f, -70f, 0f };
        private static readonly float[] HurlArmL = { 0f, -50f, -30f, 15f, 0f };
        private static readonly float[] HurlLean = { 0f, -10f, 28f, 15f, 0f };
        private static readonly float[] HurlYaw = { 0f, 25f, -20f, -10f, 0f };

        /// <summary>"Come here" — claws up and lean back.</summary>
        public void Reach() { reachFrame = Time.frameCount; }

        /// <summary>A push — the raised claws of a reach jab forward and settle back.</summary>
        public void Press() { press = 1f; }

        /// <summary>"All together" — claws wide and high.</summary>
        public void Spread() { spreadFrame = Time.frameCount; }

        /// <summary>Sweeps one claw of a spread across and turns the body after it.</summary>
        public void Rake(bool right)
        {
            if (right) { rakeR = 1f; return; }
            rakeL = 1f;
        }

        /// <summary>Raises the claws overhead over <paramref name="rise"/> seconds and holds them,
        /// trembling, for <paramref name="hold"/> seconds more.</summary>
        public void Conjure(float rise, float hold)
        {
            conjureAt = Time.time;
            conjureRise = Mathf.Max(0.05f, rise);
            conjureHold = hold;
        }

        /// <summary>Plays the throw: the right arm winds back and whips forward while the body leans
        /// and turns into it.</summary>
        public void Hurl() { hurlAt = Time.time; }

        /// <summary>Makes the third eye swell briefly.</summary>
        public void Flash() { flash = 1f; }

        // ----- ANSWERS — where the claws and the third eye are.

        /// <summary>World position of a claw tip, falling back to the arm or the body before the tips exist.</summary>
        public Vector3 Claw(bool right)
        {
            Transform t = right ? clawR : clawL;
            // Claw tips exist only after the first Dress. Before that the point is the same ClawAt
            // offset on the arm, or one size above the root if there are no arms.
            return t != null ? t.position : (right ? armR : armL) != null ? (right ? armR : armL).TransformPoint(ClawAt) : transform.position + Vector3.up * size;
        }

        /// <summary>Whichever claw is nearer to a point.</summary>
        public Vector3 NearClaw(Vector3 p) { Vector3 l = Claw(false), r = Claw(true); return (l - p).sqrMagnitude < (r - p).sqrMagnitude ? l : r; }

        /// <summary>
        /// The Y offset reuses HurlRelease (0.2) as a height, matching where Dress places the third
        /// eye.
        /// </summary>
        public Vector3 ThirdEye => head != null ? head.TransformPoint(new Vector3(0f, HurlRelease, 0.22f)) : transform.position + Vector3.up * 2f * size;

        // ----- DRESSING. The claw tips, eye list and claw fire are built lazily on the first Dress,
        // once the arms exist.

        private Transform clawL, clawR, thirdEye, halo;
        private Renderer[] eyes;
        private RopeFire clawFire;
        private int fireLevel, holyTier, zapTier, haloTier, eyeTier;
        private float eyeOpen, emberTimer, crackleTimer, moteTimer;
        private static readonly Vector3 ClawAt = new Vector3(0f, -1.1f, 0.03f);
        private static readonly Color EyeWhite = new Color(0.95f, 0.95f, 1f);

        private void EnsureParts()
        {
            // clawL marks the parts as built. This does nothing until the arms exist, so a Dress
            // before Build just skips dressing and builds on a later call.
            if (clawL != null || armL == null) return;
            clawL = ModelKit.Pivot(armL, "Claw Tip", ClawAt, Vector3.zero);
            clawR = ModelKit.Pivot(armR, "Claw Tip", ClawAt, Vector3.zero);
            var eyeList = new List<Renderer>();
            // Finds the "Eye" spheres that Build makes, inactive ones included, so the eye colour
            // can be repainted.
            foreach (var r in head.GetComponentsInChildren<Renderer>(true)) if (r.name == "Eye") eyeList.Add(r);
            eyes = eyeList.ToArray();
            clawFire = RopeFire.On(this);
            clawFire.Palette = DreamLooks.Fire;
            clawFire.Ball(clawL, 0.12f, 0.7f).Ball(clawR, 0.12f, 0.7f);
        }

        /// <summary>Sets the claw fire, the halo, the third eye and the eye colour from the fire,
        /// holy and zap levels.</summary>
        public void Dress(int fire, int holy, int zap)
        {
            EnsureParts();
            fireLevel = fire;
            holyTier = DreamLooks.Tier(holy);
            zapTier = DreamLooks.Tier(zap);
            // Claw fire shows only from fire tier 2 up; below that its level is held at 0.
            if (clawFire != null) clawFire.Level = DreamLooks.Tier(fire) >= 2 ? fire : 0;

            // haloTier remembers the last holy tier applied, so the halo is only made or
            // re-coloured when the tier changes.
            if (holyTier != haloTier)
            {
                haloTier = holyTier;
                if (holyTier >= 2 && halo == null)
                {
                    // The halo is made once and kept, and is only hidden when the tier drops below
                    // 2.
                    halo = ModelKit.MeshPart(head, ModelKit.Torus, Color.white, new Vector3(0f, 0.45f, -0.03f), Vector3.one * 0.42f, new Vector3(14f, 0f, -12f), false, "Crooked Halo");
                    halo.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                }
                if (halo != null)
                {
                    halo.gameObject.SetActive(holyTier >= 2);
                    if (holyTier >= 2) halo.GetComponent<Renderer>().sharedMaterial = Prims.GlowMat(DreamLooks.Holy(holyTier));
                }
            }

            // eyeTier works like haloTier for the zap tier. The third eye appears at tier 3 and
            // grows open from eyeOpen 0.
            if (zapTier != eyeTier)
            {
                eyeTier = zapTier;
                if (zapTier >= 3 && thirdEye == null)
                {
                    thirdEye = ModelKit.Part(head, PrimitiveType.Sphere, Color.white, new Vector3(0f, HurlRelease, 0.21f), Vector3.zero, default, true, "Third Eye");
                    thirdEye.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                    eyeOpen = 0f;
                }
                if (thirdEye != null)
                {
                    bool open = zapTier >= 3;
                    thirdEye.gameObject.SetActive(open);
                    if (open) thirdEye.GetComponent<Renderer>().sharedMaterial = Prims.GlowMat(DreamLooks.Static(zapTier));
                }
            }

            // ONE answer, in colour priority: zap from holy from fire — the eyes say what the hands are doing.
            Color shown = zapTier >= 3 ? DreamLooks.Static(zapTier)
                : holyTier >= 2 ? Color.Lerp(DreamLooks.Holy(holyTier), Color.white, 0.4f)
                : DreamLooks.Tier(fire) >= 2 ? DreamLooks.Fire(fire).Crack : EyeWhite;
            // Only a changed colour gets a new material. eyeShown starts as EyeWhite, so the
            // default colour never re-applies.
            if (shown != eyeShown && eyes != null)
            {
                eyeShown = shown;
                Material m = Prims.GlowMat(shown);
                foreach (var e in eyes) if (e != null) e.sharedMaterial = m;
            }
        }
        /// <summary>
        /// This starts equal to the colour the eyes are built with.
        /// </summary>
        private Color eyeShown = EyeWhite;

        private static float Ease(float a, float b, float t) { return ProcAnim.SmoothRange(a, b, t); }

        /// <summary>Eased value along keyframes: times <paramref name="ts"/>, values <paramref name="vs"/>.</summary>
        private static float Keyed(float t, float[] ts, float[] vs)
        {
            // ts must be ascending and as long as vs. Times past the last key hold its value.
            if (t <= ts[0]) return vs[0];
            for (int i = 1; i < ts.Length; i++)
                if (t <= ts[i]) return Mathf.Lerp(vs[i - 1], vs[i], Ease(ts[i - 1], ts[i], t));
            return vs[vs.Length - 1];
        }

        /// <summary>Blends the gestures into the arm angles, lean, yaw and head look; a raised strike overrides reach and spread.</summary>
        private void Gestures(float dt, float t, float strikeRaise, ref Vector3 l, ref Vector3 r, ref float lean, ref float yaw, ref float look)
        {
            // A raised strike takes the arms: at raise 1 the reach and spread add nothing, while
            // the conjure and hurl still blend in.
            float free = 1f - strikeRaise;
            press = Mathf.MoveTowards(press, 0f, dt * 3f);
            // Reach holds only while Reach() was called this frame or last, so Time.frameCount -
            // reachFrame <= 1; at -10 it starts released. The weight eases in or out at 3 per
            // second, taking about a third of a second.
            reachW = Mathf.MoveTowards(reachW, Time.frameCount - reachFrame <= 1 ? 1f : 0f, dt * 3f);
            if (reachW > 0.001f)
            {
                float w = reachW * free;
                // Press goes from 1 to 0 over a third of a second, and Bump(1 - press) moves the
                // raised claws by 32 degrees, then back to the -82 hold.
                float up = -82f + 32f * ProcAnim.Bump(1f - press);
                l = Vector3.Lerp(l, new Vector3(up + Mathf.Sin(t * 1.3f) * 5f, 0f, -10f), w);
                r = Vector3.Lerp(r, new Vector3(up + Mathf.Sin(t * 1.3f + 1.4f) * 5f, 0f, 10f), w);
                lean += 6f * w;
            }

            rakeL = Mathf.MoveTowards(rakeL, 0f, dt * 3.5f);
            rakeR = Mathf.MoveTowards(rakeR, 0f, dt * 3.5f);
            spreadW = Mathf.MoveTowards(spreadW, Time.frameCount - spreadFrame <= 1 ? 1f : 0f, dt * 3f);
            if (spreadW > 0.001f)
            {
                float w = spreadW * free;
                // Each rake goes from 1 to 0 at 3.5 per second, and Bump(1 - rake) moves that claw
                // by 70 degrees, then back to the -15 spread.
                l = Vector3.Lerp(l, new Vector3(-15f - 70f * ProcAnim.Bump(1f - rakeL), 0f, -82f + Mathf.Sin(t * 2.1f) * 8f), w);
                r = Vector3.Lerp(r, new Vector3(-15f - 70f * ProcAnim.Bump(1f - rakeR), 0f, 82f + Mathf.Sin(t * 2.1f + 1.7f) * 8f), w);
                // The body turns after whichever claw raked last: a fresh right rake turns yaw by
                // 25 degrees times the weight.
                yaw += (rakeR - rakeL) * 25f * w;
            }

            if (conjureAt >= 0f)
            {
                float since = t - conjureAt;
                float end = conjureRise + conjureHold;
                // The conjure ends 0.3 seconds after rise plus hold, once the release ease has
                // closed. Until then conjureAt stays at or above zero, which also speeds the arcs
                // and swells the third eye.
                if (since > end + 0.3f) conjureAt = -1f;
                else
                {
                    // Weight rises over conjureRise and falls over the last 0.3 s. Rise 0.5 and
                    // hold 1 give full weight from 0.5 s to 1.5 s, then zero at 1.8 s.
                    float w = Ease(0f, conjureRise, since) * (1f - Ease(end, end + 0.3f, since));
                    float shake = Mathf.Sin(t * 47f) * 3f;
                    l = Vector3.Lerp(l, new Vector3(-168f + shake, 0f, -28f), w);
                    r = Vector3.Lerp(r, new Vector3(-168f - shake, 0f, 28f), w);
                    lean -= 12f * w;
                    look -= 25f * w;
                }
            }

            if (hurlAt >= 0f)
            {
                float since = t - hurlAt;
                // Returning here ends Gestures, so nothing added after the hurl block would run on
                // the frame it ends.
                if (since > HurlLength) { hurlAt = -1f; return; }
                // The hurl keys add to the pose rather than replacing it. With HurlT 0.16 to 0.21,
                // the right arm swings from +55 to -130 degrees in 0.05 s, which is the whip.
                r.x += Keyed(since, HurlT, HurlArmR);
                l.x += Keyed(since, HurlT, HurlArmL);
                lean += Keyed(since, HurlT, HurlLean);
                yaw += Keyed(since, HurlT, HurlYaw);
            }
        }

        /// <summary>Animates the dressing: the blinking third eye, the turning halo, embers, arcs and motes.</summary>
        private void UpdateDress(float dt)
        {
            flash = Mathf.MoveTowards(flash, 0f, dt * 3f);
            if (thirdEye != null && thirdEye.gameObject.activeSelf)
            {
                eyeOpen = Mathf.MoveTowards(eyeOpen, 1f, dt * 2.5f);
                // Once per cycle of about 2.7 s, during the last 3% (about 0.08 s), the eye
                // squints to 15% height.
                float blink = Mathf.Repeat(Time.time * 0.37f + 0.3f, 1f) > 0.97f ? 0.15f : 1f;
                float swell = 1f + 0.5f * flash + (conjureAt >= 0f ? 0.25f : 0f);
                thirdEye.localScale = new Vector3(0.09f * swell, 0.13f * swell * eyeOpen * blink, 0.05f);
            }
            if (halo != null && halo.gameObject.activeSelf)
                halo.localRotation = Quaternion.Euler(14f + Mathf.Sin(Time.time * 1.4f) * 5f, Time.time * 40f, -12f);

            // The decrement happens only while the tier test holds, so the ember timer stays
            // frozen below tier 4.
            if (DreamLooks.Tier(fireLevel) >= 4 && (emberTimer -= dt) <= 0f)
            {
                emberTimer = Random.Range(0.08f, 0.2f);
                Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 0.6f * size, DreamLooks.Fire(fireLevel).Crack, 1, 0.8f, 0.07f, 0.6f, 0.25f * size);
            }

            if (zapTier >= 2 && (crackleTimer -= dt) <= 0f)
            {
                // Crackle gap goes from 0.5 s at zap tier 2 to 0.12 s at tier 5, with ±40% jitter,
                // and is cut to 30% while conjuring.
                crackleTimer = Mathf.Lerp(0.5f, 0.12f, (zapTier - 2) / 3f) * Random.Range(0.6f, 1.4f) * (conjureAt >= 0f ? 0.3f : 1f);
                Color arc = DreamLooks.Static(zapTier);
                using (AttackFx.Begin())
                {
                    // At tier 5 about 35% of the arcs jump across the crown instead of between the
                    // claws.
                    if (zapTier >= 5 && Random.value < 0.35f)
                    {
                        Vector3 crown = head.position + Vector3.up * 0.3f * size;
                        ZapArc.Play(crown + Random.onUnitSphere * 0.3f * size, crown + Random.onUnitSphere * 0.3f * size, arc, 0.08f, 0.03f);
                    }
                    else ZapArc.Play(Claw(false), Claw(true), arc, 0.08f, 0.025f + 0.006f * zapTier);
                }
            }

            if (holyTier >= 3 && (moteTimer -= dt) <= 0f)
            {
                // Mote gap goes from 0.8 s at holy tier 3 to 0.3 s at tier 5, with ±30% jitter.
                moteTimer = Mathf.Lerp(0.8f, 0.3f, (holyTier - 3) / 2f) * Random.Range(0.7f, 1.3f);
                DreamLooks.Motes(transform.position + Vector3.up * 0.1f, 1.2f * size, holyTier, 1);
            }
        }

        // ----- MOTION.

        private Transform body, head, armL, armR, jaw;
        private float strike, gape, lunge, wispTimer;
        private Vector3 lungeFrom, lungeTo;
        private bool lunging;

        private float size = 1f;
        public float Size => size;

        // ----------------------------------------------------------------------------- factory

        /// <summary>
        /// Builds a nightmare of the given size at a point, under the parent or the world root.
        /// </summary>
        public static NightmareFollower Spawn(Vector3 at, float size, Transform parent = null)
        {
            var go = new GameObject("Nightmare");
            go.transform.SetParent(parent != null ? parent : World.Root, false);
            go.transform.position = at;
            var n = go.AddComponent<NightmareFollower>();
            n.size = size;
            // Build must run before the first Update, which uses body, head, arms and jaw without
            // null checks.
            Build(go.transform, out n.body, out n.head, out n.armL, out n.armR, out n.jaw);
            Fx.Burst(FxKind.Puff, at, InsomniacKit.Shadow, 12, 2f, 0.6f, 0.8f, 0.1f);
            return n;
        }

        // ------------------------------------------------------------------------ shared model

        /// <summary>
        /// The nightmare's body, built on ANY transform.
        /// </summary>
        public static void Build(Transform t, out Transform body, out Transform head, out Transform armL, out Transform armR, out Transform jaw)
        {
            Color shadow = InsomniacKit.Shadow, glow = new Color(0.95f, 0.95f, 1f);
            body = ModelKit.Pivot(t, "Body", Vector3.zero, Vector3.zero);
            // Torso tapering into a wisp tail — the nightmare does not end in legs.
            ModelKit.Part(body, PrimitiveType.Capsule, shadow, new Vector3(0f, 1.1f, 0f), new Vector3(0.6f, 0.8f, 0.45f), Vector3.zero, false, "Torso");
            ModelKit.MeshPart(body, Shapes.Cone, shadow, new Vector3(0f, 0.75f, 0f), new Vector3(0.7f, -0.75f, 0.55f), Vector3.zero, false, "Wisp Tail");

            head = ModelKit.Pivot(body, "Head", new Vector3(0f, 1.95f, 0.05f), Vector3.zero);
            ModelKit.Part(head, PrimitiveType.Sphere, shadow, Vector3.zero, new Vector3(0.5f, 0.6f, 0.5f), Vector3.zero, false, "Head");
            for (int d = -1; d <= 1; d += 2)
                ModelKit.Part(head, PrimitiveType.Sphere, glow, new Vector3(d * 0.12f, 0.08f, 0.2f), new Vector3(0.1f, 0.14f, 0.06f), Vector3.zero, true, "Eye");   // eyes
            jaw = ModelKit.Pivot(head, "Grin", new Vector3(0f, -0.12f, 0.2f), Vector3.zero);
            for (int i = 0; i < 6; i++)   // a grin of thin teeth
                ModelKit.Part(jaw, PrimitiveType.Cube, glow, new Vector3((i - 2.5f) * 0.045f, -0.01f * Mathf.Abs(i - 2.5f), 0f), new Vector3(0.03f, 0.06f, 0.02f), new Vector3(0f, 0f, 45f), true, "Tooth");

            // Ridiculously long arms hung down to the knees, each ending in three claws.
            for (int side = -1; side <= 1; side += 2)
            {
                var arm = ModelKit.Pivot(body, side < 0 ? "ArmL" : "ArmR", new Vector3(side * 0.32f, 1.55f, 0f), new Vector3(0f, 0f, side * 12f));
                ModelKit.Part(arm, PrimitiveType.Cube, shadow, new Vector3(0f, -0.5f, 0f), new Vector3(0.09f, 1.0f, 0.09f), Vector3.zero, false, "Long Arm");
                for (int c = -1; c <= 1; c++)
                    ModelKit.Part(arm, PrimitiveType.Cube, shadow, new Vector3(c * 0.04f, -1.08f, 0.02f), new Vector3(0.02f, 0.2f, 0.02f), new Vector3(10f, 0f, c * 12f), false, "Claw");
            }
            armL = body.Find("ArmL"); armR = body.Find("ArmR");
        }

        // ------------------------------------------------------------------------- follower API

        /// <summary>Glide toward a point and turn to face the look target; skipped while lunging.</summary>
        public void Follow(Vector3 at, Vector3 lookAt, float scale)
        {
            // Grows and shrinks toward the requested scale.
            size = Mathf.MoveTowards(size, scale, Time.deltaTime * 0.5f);
            // Size still eases toward scale during a lunge; only the glide and turn wait.
            if (lunging) return;   // a commitment in progress
            Vector3 from = transform.position;
            // The blend 1 - e^(-14 dt) is independent of frame rate. At 60 fps it closes about 21%
            // of the gap each frame, and the 0.95 drop puts the root below the requested point.
            transform.position = Vector3.Lerp(from, at + Vector3.down * 0.95f, 1f - Mathf.Exp(-14f * Time.deltaTime));
            Vector3 f = lookAt - transform.position; f.y = 0f;
            // Y is flattened so it only yaws; under 0.1 units away the facing is left alone, which
            // avoids a zero look direction.
            if (f.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(f), 1f - Mathf.Exp(-6f * Time.deltaTime));
        }

        /// <summary>Both claws raised overhead and brought down — the slash attack.</summary>
        public void Strike() { strike = 1f; }

        /// <summary>Opens the grin wide and throws the head back, easing shut again.</summary>
        public void Gape() { gape = 1f; }

        /// <summary>The commit motion — leaps in a short arc from wherever it stood to the given point,
        /// striking as it goes.</summary>
        public void Lunge(Vector3 to)
        {
            lungeFrom = transform.position;
            // The same 0.95 drop as Follow, so landing matches where following would settle.
            lungeTo = to + Vector3.down * 0.95f;
            lunge = 0f;
            lunging = true;
            strike = 1f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A paused or zero-length frame freezes everything, including the lunge and the
            // timers.
            if (dt <= 0f) return;
            float t = Time.time;

            if (lunging)
            {
                // A lunge takes 0.3 s. The arc peaks 0.8 units up at k = 0.5, if Bump peaks at the
                // middle, and the last frame lands exactly on lungeTo.
                lunge += dt / 0.3f;
                float k = ProcAnim.Smooth01(lunge);
                transform.position = Vector3.Lerp(lungeFrom, lungeTo, k) + Vector3.up * ProcAnim.Bump(k) * 0.8f;
                if (lunge >= 1f) lunging = false;
                Fx.Burst(FxKind.Puff, transform.position + Vector3.up, InsomniacKit.Shadow, 2, 1f, 0.5f, 0.5f, 0.3f);
            }

            strike = Mathf.MoveTowards(strike, 0f, dt * 3f);
            gape = Mathf.MoveTowards(gape, 0f, dt * 1.5f);

            float bob = Mathf.Sin(t * 1.7f) * 0.1f;
            transform.localScale = Vector3.one * size;
            body.localPosition = new Vector3(0f, 0.15f + bob, 0f);

            // The extra factor forces raise to 0 once strike has fully decayed, whatever Bump
            // returns at 1.
            float raise = ProcAnim.Bump(1f - strike) * (strike > 0f ? 1f : 0f);
            float swayL = Mathf.Sin(t * 1.3f) * 10f;
            float swayR = Mathf.Sin(t * 1.3f + 1.4f) * 10f;
            Vector3 l = new Vector3(-150f * raise + swayL, 0f, -12f - 10f * gape);
            Vector3 r = new Vector3(-150f * raise + swayR, 0f, 12f + 10f * gape);
            float lean = 8f + Mathf.Sin(t * 1.1f) * 4f + strike * 20f;
            float yaw = 0f;
            float look = -35f * gape;
            Gestures(dt, t, raise, ref l, ref r, ref lean, ref yaw, ref look);

            body.localRotation = Quaternion.Euler(lean, yaw, Mathf.Sin(t * 0.8f) * 5f);
            armL.localRotation = Quaternion.Euler(l);
            armR.localRotation = Quaternion.Euler(r);
            head.localRotation = Quaternion.Euler(look + Mathf.Sin(t * 2.3f) * 4f, Mathf.Sin(t * 0.7f) * 12f, Mathf.Sin(t * 3.1f) * 6f);
            jaw.localPosition = new Vector3(0f, -0.12f - 0.25f * gape, 0.2f);
            jaw.localScale = Vector3.one * (1f + 1.2f * gape);

            UpdateDress(dt);

            wispTimer -= dt;
            if (wispTimer <= 0f)
            {
                wispTimer = 0.12f;
                Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.3f * size, new Color(0.18f, 0.1f, 0.3f, 0.7f), 1, 0.6f, 0.45f * size, 0.7f, 0.25f * size);
            }
        }
    }
}
