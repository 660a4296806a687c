// Stand-in for Unity's JetBrains.Annotations.UsedImplicitlyAttribute (the annotations package Unity bundles), written from the game's callers; the player loop reads only what it needs.
using System;

namespace JetBrains.Annotations
{
    // Marks code reached by reflection; nothing reads it.
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
        public UsedImplicitlyAttribute() { }
    }
}
