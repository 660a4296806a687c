// Stand-in for Unity's Unity.Services.Multiplayer.PropertyIndex, written from 003's callers (UgsBackend.cs): which
// query field (FilterField.StringIndex1) a property fills.
namespace Unity.Services.Multiplayer
{
    public enum PropertyIndex
    {
        None = 0,
        String1,
    }
}
