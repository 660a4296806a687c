// Stand-in for Unity's Unity.Services.Multiplayer.IHostSession, written from 003's callers (UgsBackend.cs).
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    public interface IHostSession : ISession
    {
        bool IsLocked { get; set; }
        void SetProperty(string key, SessionProperty property);
        Task SavePropertiesAsync();
        Task DeleteAsync();
    }
}
