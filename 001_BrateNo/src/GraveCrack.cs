using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A crack torn along the ground: a LineRenderer laid out as a zigzag with a RopeFire burning along it. On a fulgurite the burn is electricity instead: no flame, and every so often a bolt jumps along it.
    /// </summary>
    public sealed class GraveCrack : MonoBehaviour
    {
        /// <summary>The cracks the kit keeps burning at once: the oldest burns out if a seventh is lit.</summary>
        public const int MaxCracks = 6;
        const int Points = 9;

        static readonly List<GraveCrack> Active = new List<GraveCrack>();
        static readonly Vector3[] scratch = new Vector3[Points];

        static ComponentPool<GraveCrack> pool;

        LineRenderer line;
        RopeFire fire;
        readonly Vector3[] pts = new Vector3[Points];
        float life, total, width, arcTimer;
        int tier;
        bool zap;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { pool = null; Active.Clear(); }

        public static void Fire(Vector3 at, Vector3 dir, int level, float length, float seconds)
        {
            var c = Get();
            if (c == null) return;
            c.zap = false;
            c.tier = GraveLooks.Tier(level);
            c.Lay(at, dir, length, 0.1f + 0.015f * c.tier, seconds, FireRopeLooks.For(level).Crack);
            c.fire.Set(level, true);
        }

        /// <summary>A scorch where a fulgurite was struck, electric: no flame, just the odd bolt down its own length for as long as it lasts.</summary>
        public static void Fulgurite(Vector3 at, Vector3 dir, int tier, float length, float seconds)
        {
            var c = Get();
            if (c == null) return;
            c.zap = true;
            c.tier = tier;
            c.Lay(at, dir, length, 0.05f + 0.01f * tier, seconds,
                Color.Lerp(GraveLooks.Fulgurite, GraveLooks.Arc(tier), 0.4f));
            c.fire.Level = 0;
        }

        static GraveCrack Get()
        {
            if (World.Root == null) return null;
            // At the limit the oldest crack is ended before a new one is taken, so no more than
            // six are ever active.
            if (Active.Count >= MaxCracks) Active[0].End();
            // The pool is created on first use and cleared on reset so it never keeps objects from
            // a destroyed world.
            pool ??= new ComponentPool<GraveCrack>(Create);
            using AttackFx.Scope _ = AttackFx.Begin();
            return pool.Get();
        }

        static GraveCrack Create()
        {
            var go = new GameObject("Grave Crack");
            go.transform.SetParent(World.Root, false);
            var c = go.AddComponent<GraveCrack>();
            c.line = go.AddComponent<LineRenderer>();
            c.line.useWorldSpace = true;
            // The point count is fixed; Lay always writes exactly this many positions.
            c.line.positionCount = Points;
            c.line.numCapVertices = 2;
            c.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            c.line.receiveShadows = false;
            c.fire = RopeFire.On(c).Cord(c.line, true, 1.7f, 0f);
            AttackFx.Tag(go);
            // Created inactive; OnEnable adds it to Active only when the pool hands it out.
            go.SetActive(false);
            return c;
        }

        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        void End()
        {
            fire.Level = 0;
            // If there is no pool, deactivating still takes it out of Active through OnDisable.
            if (pool != null) pool.Release(this); else gameObject.SetActive(false);
        }

        void Lay(Vector3 at, Vector3 dir, float length, float w, float seconds, Color glow)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            // The crack lies across the heading, at a right angle to dir on the ground plane.
            var across = new Vector3(-dir.z, 0f, dir.x);
            // A small wobble on the heading itself so two cracks fired together do not stack on top of each other.
            float lean = Random.Range(-0.35f, 0.35f);
            for (int i = 0; i < Points; i++)
            {
                // Runs from -0.5 to 0.5, so the crack is centred on the point it was fired at.
                float t = i / (float)(Points - 1) - 0.5f;
                var p = at + (across + dir * lean) * (t * length);
                // The ends stay put; the points between them kink, so it reads as a broken zigzag.
                var heading = dir;
                float kink = Random.Range(-0.12f, 0.12f) * length * (i == 0 || i == Points - 1 ? 0f : 1f);
                p += heading * kink;
                // Snaps each point to the ground found under a probe half a unit above the origin;
                // if nothing is found, the point keeps the origin's height.
                if (World.TryGround(p, at.y + 0.5f, out float floor)) p.y = floor;
                pts[i] = p + Vector3.up * 0.04f;
            }
            pts.CopyTo(scratch, 0);
            line.SetPositions(scratch);
            line.sharedMaterial = Prims.UnlitMat(glow);
            width = w;
            line.widthMultiplier = w;
            // Lasts at least 0.2 seconds, which also keeps the width division below from ever
            // dividing by zero.
            life = total = Mathf.Max(0.2f, seconds);
            arcTimer = 0f;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            life -= dt;
            if (life <= 0f) { End(); return; }
            // Thin out as it burns down, not just at the end.
            line.widthMultiplier = width * Mathf.Clamp01(life / (total * 0.5f));
            if (!zap) return;
            arcTimer -= dt;
            if (arcTimer > 0f) return;
            // Bolts come every 0.12 seconds at tier 1 and every 0.05 at tier 5.
            arcTimer = Mathf.Lerp(0.12f, 0.05f, (tier - 1) / 4f);
            // A bolt from one point of the line to one of the next two.
            int a = Random.Range(0, Points - 1);
            using AttackFx.Scope j = AttackFx.Begin();
            ZapArc.Play(pts[a] + Vector3.up * 0.04f,
                pts[Mathf.Min(Points - 1, a + 1 + Random.Range(0, 2))] + Vector3.up * 0.04f,
                GraveLooks.Arc(tier), 0.07f, 0.03f + 0.008f * tier);
        }
    }
}
