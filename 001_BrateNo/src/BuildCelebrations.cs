/*
 * Shared timing constants and a string-keyed catalog for this static partial class.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static partial class BuildCelebrations
    {
        public const float Length = 4.6f;
        /// <summary>
        /// 2.5 lies within Length's 4.6, a little past its midpoint.
        /// </summary>
        public const float ClimaxAt = 2.5f;

        private static Dictionary<string, Spec> catalog;
    }
}
