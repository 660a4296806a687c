// Stand-in for Unity's Unity.Services.Multiplayer.VisibilityPropertyOptions, written from 003's callers
// (UgsBackend.cs). Only Public properties show in query results.
namespace Unity.Services.Multiplayer
{
    public enum VisibilityPropertyOptions
    {
        Public = 1,
        Member = 2,
        Private = 3,
    }
}
