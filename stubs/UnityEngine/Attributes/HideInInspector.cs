// Stand-in for Unity's HideInInspector, written from the game's callers; the player loop reads only what it needs.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class HideInInspector : Attribute
    {
    }
}
