using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelraLia.Net
{
    /// <summary>
    /// Online play: host a game, browse listed games and join one, or join with an invite code.
    /// </summary>
    public interface IOnlineBackend
    {
        string Id { get; }
        string DisplayName { get; }

        /// <summary>Null if online play is available, otherwise why it isn't.</summary>
        string Problem { get; }

        Task<INetTransport> HostAsync(HostSettings settings);

        /// <summary>
        /// Each listing is meant to be passed unchanged to JoinAsync.
        /// </summary>
        Task<List<GameListing>> BrowseAsync(string version);
        Task<INetTransport> JoinAsync(GameListing game);

        /// <summary>
        /// Joins with a code instead of browsing and then calling JoinAsync.
        /// </summary>
        Task<INetTransport> JoinCodeAsync(string code);

        string InviteCode { get; }
        void UpdateListing(int players, bool inProgress, string status);
        Task LeaveAsync();
    }
}
