// Stand-in for Unity's Unity.Services.Multiplayer.INetworkHandler, written from 003's callers (UgsBackend.cs):
// started when a session is created or joined (awaited before that returns) and stopped when it is left.
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    public interface INetworkHandler
    {
        Task StartAsync(NetworkConfiguration configuration);
        Task StopAsync();
    }
}
