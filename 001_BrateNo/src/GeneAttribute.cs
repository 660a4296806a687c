using System;

namespace BrateNo
{
    /// <summary>
    /// A tunable the genetic algorithm explores: its group, its hard bounds, and a
    /// one-line description for the operator.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class GeneAttribute : Attribute
    {
        public readonly string Group;
        public readonly string Help;
        public readonly float Min;
        public readonly float Max;

        /// <summary>
        /// Min and Max are stored as given; nothing here checks that Min is not above Max.
        /// </summary>
        public GeneAttribute(string group, float min, float max, string help)
        {
            Group = group;
            Min = min;
            Max = max;
            Help = help;
        }
    }
}
