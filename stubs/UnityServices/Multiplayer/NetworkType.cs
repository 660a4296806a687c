// Stand-in for Unity's Unity.Services.Multiplayer.NetworkType, written from 003's callers (UgsBackend.cs). The
// stand-in's sessions only use Relay.
namespace Unity.Services.Multiplayer
{
    public enum NetworkType
    {
        Relay = 1,
    }
}
