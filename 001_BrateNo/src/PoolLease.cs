using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Holds an optional <see cref="Return"/> callback for a pooled object.
    /// </summary>
    public sealed class PoolLease : MonoBehaviour
    {
        /// <summary>
        /// Optional; may be null when nothing needs doing on return.
        /// </summary>
        public Action Return;
    }
}
