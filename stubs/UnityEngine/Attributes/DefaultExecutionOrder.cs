// Stand-in for Unity's DefaultExecutionOrder, written from the game's callers; the player loop reads only what it needs.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }

        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
