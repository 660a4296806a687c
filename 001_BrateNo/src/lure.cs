/*
 * Keeps a static registry of enabled lures: enabling adds a lure and disabling removes it. Nearest
 * picks the closest lure whose own radius reaches the query point, and subclasses decide how they
 * take damage.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Something a monster can investigate. Active instances register themselves in
    /// <see cref="Active"/>; <see cref="Nearest"/> searches that list.
    /// </summary>
    public abstract class Lure : MonoBehaviour
    {
        public static readonly List<Lure> Active = new List<Lure>();

        public float radius = 10f;

        public float hitRadius = 0.8f;

        public Vector3 Position => transform.position;

        /// <summary>
        /// Clears the registry when the subsystem loads, so entries don't survive a
        /// domain-reload-free play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Active.Clear();

        protected virtual void OnEnable() => Active.Add(this);
        protected virtual void OnDisable() => Active.Remove(this);

        public static Lure Nearest(Vector3 point)
        {
            Lure best = null;
            float bestD = float.MaxValue;
            foreach (Lure t in Active)
            {
                var d = (t.Position - point).sqrMagnitude;
                // Uses squared distances, so radius is compared squared. Returns null if no lure's
                // radius covers the point.
                if (d < t.radius * t.radius && d < bestD)
                {
                    bestD = d;
                    best = t;
                }
            }

            return best;
        }

        public abstract void TakeHit(float damage);
    }
}
