/*
 * Plain data for a character's doctrine: two forms plus a hybrid, each with ids, names, stats and
 * optional Trail and End callbacks.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    public sealed class DoctrineForm
    {
        public string Id;
        public string Name;
        public string Flag;
        /// <summary>
        /// A and B default to 1, not 0.
        /// </summary>
        public float A = 1f;
        public float B = 1f;
        public FormStat StatA;
        public FormStat StatB;
        public Action<DoctrineHost, Vector3> Trail;
        public Action<DoctrineHost, Vector3, Vector3> End;
    }

    public sealed class Doctrine
    {
        public string Character;
        public DoctrineForm A;
        public DoctrineForm B;
        public DoctrineForm Hybrid;
    }
}
