// Stand-in for Unity's Unity.Services.Core.ServicesInitializationState, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized,
    }
}
