/*
 * Moves a grenade shell along a parabolic arc from a start point to a landing point over a set
 * time, spinning it and leaving a puff trail. Create builds the inactive shell model, Launch sets
 * the arc and payload values, and Hop restarts the arc from the current position for a bounce.
 * When the arc completes, Fly sets EquipmentCombat.Current to this shell's stamp and hands the
 * shell to the owning weapon's ShellLanded, or deactivates it when there is no owner.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A thrown grenade shell, riding its own small arc to the landing point.
    /// </summary>
    public class GrenadeShell : MonoBehaviour
    {
        static readonly Color Body = new Color(.34f, .38f, .22f), Band = new Color(.94f, .5f, .12f), Tail = new Color(1, .25f, .15f), Trail = new Color(.62f, .6f, .57f, .6f);

        Vector3 from, to;
        float duration, height, t, smoke;
        Transform spin;
        TwinRiflesWeapon owner;

        public float Scale { get; private set; }
        public int Bounces { get; private set; }
        public bool Cluster { get; private set; }
        public Element Element { get; private set; }
        /// <summary>
        /// Average velocity along the straight chord, ignoring the arc's height: from (0,0,0) to
        /// (6,0,0) over 2 s gives (3,0,0).
        /// </summary>
        public Vector3 Velocity => duration > 0f ? (to - from) / duration : Vector3.zero;

        public static GrenadeShell Create()
        {
            GameObject g = new GameObject("Grenade Shell");
            g.transform.SetParent(World.Root, false);
            GrenadeShell s = g.AddComponent<GrenadeShell>();
            s.spin = new GameObject("Spin").transform;
            s.spin.SetParent(g.transform, false);
            ModelKit.Part(s.spin, PrimitiveType.Sphere, Body, Vector3.zero, new Vector3(.22f, .32f, .22f), name: "Body");
            ModelKit.Part(s.spin, PrimitiveType.Cylinder, Band, Vector3.zero, new Vector3(.235f, .03f, .235f), name: "Band");
            ModelKit.Part(s.spin, PrimitiveType.Cube, Tail, new Vector3(0, -.16f, 0), Vector3.one * .08f, noShadow: true, name: "Tail Light");
            g.SetActive(false);
            return s;
        }

        public void Launch(TwinRiflesWeapon owner, Vector3 from, Vector3 to, float duration, float height, float scale, int bounces, bool cluster, Element element)
        {
            // Duration is floored at .1 s so the t / duration step in Fly never divides by zero;
            // Hop does not apply this floor.
            this.owner = owner; this.from = from; this.to = to; this.duration = Mathf.Max(.1f, duration); this.height = height;
            Scale = scale; Bounces = bounces; Cluster = cluster; Element = element;
            t = 0f; smoke = 0f;
            transform.position = from;
            // Lerp clamps, so scale 0 gives .6 size, 1 gives full size, and values outside 0..1
            // stay in that range.
            transform.localScale = Vector3.one * Mathf.Lerp(.6f, 1f, scale);
        }

        public void Hop(Vector3 next, float duration, float height)
        {
            from = transform.position;
            to = next;
            this.duration = duration;
            this.height = height;
            t = 0f;
            // Each hop uses one bounce; Hop itself does not check the count.
            Bounces--;
        }

        void Update()
        {
            using var _ = AttackFx.Begin();
            Fly();
        }

        void Fly()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            t += dt;
            float k = Mathf.Clamp01(t / duration);
            // The lift 4·h·k·(1−k) is zero at both ends and peaks at h when k is .5; with height 2
            // and k = .25 it is 4·2·.25·.75 = 1.5.
            transform.position = Vector3.Lerp(from, to, k) + Vector3.up * (4f * height * k * (1f - k));
            spin.Rotate(720f * dt, 0f, 0f, Space.Self);
            smoke -= dt;
            if (smoke <= 0f)
            {
                smoke = .045f;
                Fx.Burst(FxKind.Puff, transform.position, Trail, 1, .3f, .16f * transform.localScale.x, .35f, .02f);
            }
            // Once k reaches 1 it stays there, so the landing code runs again each frame unless
            // ShellLanded hops the shell (resetting t) or deactivates it.
            if (k < 1f) return;
            EquipmentAttack was = EquipmentCombat.Current;
            // Current is swapped to this shell's stamp and restored in finally, so effects raised
            // during landing are tied to this shell and the earlier value comes back even if
            // ShellLanded throws.
            EquipmentCombat.Current = EquipmentCombat.Stamp(this);
            try
            {
                if (owner != null) { owner.ShellLanded(this); return; }
                gameObject.SetActive(false);
            }
            finally { EquipmentCombat.Current = was; }
        }
    }
}
