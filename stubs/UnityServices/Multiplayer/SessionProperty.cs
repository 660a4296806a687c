// Stand-in for Unity's Unity.Services.Multiplayer.SessionProperty, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public class SessionProperty
    {
        public SessionProperty(string value, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Public, PropertyIndex index = PropertyIndex.None)
        {
            Value = value; Visibility = visibility; Index = index;
        }

        public string Value { get; }
        public VisibilityPropertyOptions Visibility { get; }
        public PropertyIndex Index { get; }
    }
}
