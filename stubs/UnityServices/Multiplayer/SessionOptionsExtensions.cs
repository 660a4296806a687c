// Stand-in for Unity's Unity.Services.Multiplayer.SessionOptionsExtensions, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public static class SessionOptionsExtensions
    {
        public static T WithRelayNetwork<T>(this T options) where T : SessionOptions
        {
            options.Relay = true;
            return options;
        }

        public static T WithNetworkHandler<T>(this T options, INetworkHandler networkHandler) where T : BaseSessionOptions
        {
            options.NetworkHandler = networkHandler;
            return options;
        }
    }
}
