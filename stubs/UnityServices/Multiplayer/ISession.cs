// Stand-in for Unity's Unity.Services.Multiplayer.ISession, written from 003's callers (UgsBackend.cs).
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    public interface ISession
    {
        string Code { get; }
        bool IsHost { get; }
        IHostSession AsHost();
        Task LeaveAsync();
    }
}
