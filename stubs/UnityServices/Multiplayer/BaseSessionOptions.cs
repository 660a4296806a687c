// Stand-in for Unity's Unity.Services.Multiplayer.BaseSessionOptions, the common part of SessionOptions and
// JoinSessionOptions: the network handler set with WithNetworkHandler.
namespace Unity.Services.Multiplayer
{
    public abstract class BaseSessionOptions
    {
        internal INetworkHandler NetworkHandler;
    }
}
