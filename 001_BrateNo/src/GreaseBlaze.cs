using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A patch of burning grease left on the floor. It catches after a delay,
    // along a trail from where it was thrown if that was far enough away, then
    // burns for a while and fades out.
    public sealed class GreaseBlaze : MonoBehaviour
    {
        public static readonly List<GreaseBlaze> Active = new List<GreaseBlaze>();
        public const int MaxBlazes = 10;

        const int RimPoints = 22;
        const int StrandPoints = 8;

        const float RimScale = 2.2f;
        const float StrandScale = 2.6f;
        const float FadeOut = 0.5f;

        static readonly Color Scorch = new Color(0.12f, 0.08f, 0.05f);

        static ComponentPool<GreaseBlaze> pool;

        // Shared point buffers, filled again for each blaze it draws.
        static readonly Vector3[] rimPts = new Vector3[RimPoints];
        static readonly Vector3[] strandPts = new Vector3[StrandPoints];

        // Floor heights under the blaze, surveyed once when it is lit.
        readonly GroundRing floor = new GroundRing();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { pool = null; Active.Clear(); }

        // `delay` is how long the blaze takes to catch after it is placed.
        public static void Light(Vector3 at, float radius, float seconds, int level, float delay, Vector3 catchFrom)
        {
            // A zero level, a radius under 0.3 or no burn time lights nothing.
            if (level <= 0 || radius < 0.3f || seconds <= 0f) return;
            // At the cap the oldest blaze makes room for the new one.
            if (Active.Count >= MaxBlazes) Active[0].End();
            if (pool == null) pool = new ComponentPool<GreaseBlaze>(Create);
            GreaseBlaze blaze;
            using (AttackFx.Scope scope = AttackFx.Begin()) { blaze = pool.Get(); }
            blaze.Init(at, radius, seconds, level, delay, catchFrom);
        }

        static GreaseBlaze Create()
        {
            GameObject go = new GameObject("Grease Fire");
            go.transform.SetParent(World.Root, false);
            GreaseBlaze blaze = go.AddComponent<GreaseBlaze>();
            blaze.rim = Line(go.transform, "Rim", RimPoints, true);
            blaze.strand = Line(go.transform, "Strand", StrandPoints, false);
            // Both lines wear fire cords.
            blaze.fire = RopeFire.On(blaze)
                .Cord(blaze.rim, true, RimScale, 0f)
                .Cord(blaze.strand, true, StrandScale, 0f);
            // The blaze is built inactive, so it joins Active only when the pool hands it out and
            // OnEnable runs.
            go.SetActive(false);
            return blaze;
        }

        static LineRenderer Line(Transform parent, string name, int points, bool loop)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = loop;
            line.positionCount = points;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = Prims.UnlitMat(Scorch);
            return line;
        }

        LineRenderer rim, strand;
        RopeFire fire;
        Vector3 centre, toward, catchFrom;
        float radius, life, delay, width, seed;
        int level;
        bool lit, trail;

        void Init(Vector3 at, float r, float seconds, int lvl, float wait, Vector3 from)
        {
            // The player's duration stat stretches the burn.
            if (Player.Instance != null) seconds *= Mathf.Max(0.1f, Player.Instance.Stats.Get(StatType.Duration));
            centre = at + Vector3.up * 0.06f;   // off the decal, or the two of them fight for the same pixels
            radius = r;
            floor.Survey(at, r, 0, 3f);
            level = lvl;
            // Life counts the wait as well as the burn. For example, 4 s of burn after a 1 s wait
            // gives a life of 5 s. Seconds stays positive after the stat scaling, so life always
            // outlasts the delay and a blaze catches before it ends.
            life = seconds + wait;
            delay = wait;
            seed = Random.value * 10f;
            // The line thickens with size: a radius of 2 gives 0.06 + 0.04 = 0.10.
            width = 0.06f + 0.02f * r;
            Vector3 pull = from - at;
            pull.y = 0f;
            // There is a trail only when the throw point lies more than 0.5 units away on the
            // floor plane (0.5 squared is 0.25).
            trail = pull.sqrMagnitude > 0.25f;
            // With no trail there is no throw direction, so a random heading keeps the strand and
            // the rim start from lining up between blazes.
            toward = trail ? pull.normalized : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            catchFrom = from;
            lit = false;
            fire.Level = 0;     // off until it catches
            rim.enabled = strand.enabled = false;
        }

        void OnEnable() => Active.Add(this);
        void OnDisable() => Active.Remove(this);

        void End()
        {
            // The pool is null only after a statics reset, and then the blaze is just switched
            // off.
            if (pool != null) pool.Release(this);
            else gameObject.SetActive(false);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // A paused frame neither ages the blaze nor counts down its delay.
            if (dt <= 0f) return;
            life -= dt;
            if (life <= 0f) { End(); return; }

            if (!lit)
            {
                delay -= dt;
                if (delay > 0f) return;
                Catch();
            }
            // The width stays full until the last 0.5 s, then falls linearly to zero. At 0.25 s
            // left it is drawn at half width.
            Shape(Mathf.Clamp01(life / FadeOut));
        }

        // The blaze lights: a line of puffs from the throw if it is a trail,
        // a burst at the centre, and a ring unless it is a low-tier trail.
        void Catch()
        {
            lit = true;
            rim.enabled = strand.enabled = true;
            Shape(1f);
            fire.Set(level, false);
            FireRopeLook look = FireRopeLooks.For(level);

            using (AttackFx.Scope scope = AttackFx.Begin())
            {
                if (trail)
                {
                    // Puffs from the throw to the near edge of the blaze.
                    Vector3 from = catchFrom + Vector3.up * 0.15f;
                    Vector3 to = centre + toward * radius * 0.85f + Vector3.up * 0.1f;
                    // The trail gets one step per 0.4 units, clamped to 1..12. The loop runs
                    // inclusive, so a 2 unit throw gives 5 steps and 6 puffs, alternating outer
                    // and core colour.
                    int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / 0.4f), 1, 12);
                    for (int p = 0; p <= steps; p++)
                        Fx.Burst(FxKind.Puff, Vector3.Lerp(from, to, p / (float)steps), p % 2 == 0 ? look.Outer : look.Core, 1, 1f, 0.22f + 0.03f * level, 0.3f, 0.06f);
                }
                RopeFire.Burst(centre + Vector3.up * 0.2f, level, 0.8f + 0.3f * radius);
                // A blaze with no trail always gets the ring. A trail gets it only at tier 3 or
                // higher.
                if (!trail || KitchenLooks.Tier(level) >= 3)
                    RopeFire.Ring(centre, level, radius * 0.9f);
            }
            Sfx.Play(SfxId.FireballLaunch, 0.14f, Random.Range(1.3f, 1.6f), 0.06f);
        }

        // The outline wobbles and the fire line waves: a pool of grease does not
        // sit still, and a static ring is the thing that reads as a bug here.
        void Shape(float fade)
        {
            {
                float time = Time.time;
                float heading = Mathf.Atan2(toward.z, toward.x);

                for (int p = 0; p < RimPoints; p++)
                {
                    // Starting at the heading puts rim point 0 on the throw direction.
                    float a = heading + p * (Mathf.PI * 2f / RimPoints);
                    // Swell stays within 0.72 to 0.92 of the radius: 0.82 plus or minus the 0.07
                    // lobes and the 0.03 ripple over time.
                    float swell = 0.82f + 0.07f * Mathf.Sin(a * 3f + seed) + 0.03f * Mathf.Sin(time * 2.3f + p + seed);
                    float r = radius * swell;
                    rimPts[p] = OnFloor(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r);
                }

                Vector3 across = new Vector3(-toward.z, 0f, toward.x);
                for (int p = 0; p < StrandPoints; p++)
                {
                    // t runs from 0 to 1 inclusive, so the strand ends land exactly on both ends.
                    float t = p / (float)(StrandPoints - 1);
                    Vector3 ravel = across * (0.07f * radius * Mathf.Sin(t * 5f + seed + time * 1.7f));
                    // The strand spans 0.6 of the radius on either side of the centre, along the
                    // throw direction.
                    strandPts[p] = OnFloor(centre + toward * (Mathf.Lerp(-0.6f, 0.6f, t) * radius) + ravel);
                }

                rim.SetPositions(rimPts);
                strand.SetPositions(strandPts);
                rim.widthMultiplier = strand.widthMultiplier = width * fade;
            }
        }

        // A drawn point belongs on the floor it is drawn over, or a blaze over
        // a plinth or into a pit parts from it.
        Vector3 OnFloor(Vector3 p)
            => new Vector3(p.x, p.y + floor.At(p.x, p.z) - floor.Ground, p.z);
    }
}
