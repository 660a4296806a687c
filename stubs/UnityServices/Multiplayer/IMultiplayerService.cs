// Stand-in for Unity's Unity.Services.Multiplayer.IMultiplayerService, written from 003's callers (UgsBackend.cs).
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// This stub declares four calls; Unity's also offers CreateOrJoinSessionAsync and more.
    /// </summary>
    public interface IMultiplayerService
    {
        Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions queryOptions);
        Task<ISession> JoinSessionByIdAsync(string sessionId, JoinSessionOptions sessionOptions = default);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions sessionOptions = default);
    }
}
