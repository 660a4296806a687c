// Stand-in for Unity's Unity.Services.Multiplayer.QuerySessionsResults, written from 003's callers (UgsBackend.cs).
using System.Collections.Generic;

namespace Unity.Services.Multiplayer
{
    public class QuerySessionsResults
    {
        internal QuerySessionsResults(IList<ISessionInfo> sessions) { Sessions = sessions; }

        public IList<ISessionInfo> Sessions { get; }
    }
}
