// Stand-in for Unity's Unity.Services.Multiplayer.MultiplayerService, written from 003's callers (UgsBackend.cs).
// Sessions live in the stand-in's registry on this machine (SessionRegistry.cs), and the relay is the host's own
// UDP socket on 127.0.0.1 (see NetworkDriver.cs): creating a session starts the host's network handler and
// records the port it listens on; joining starts the guest's handler towards that port. Both await the handler
// before returning, as Unity's do, so a join returns once the host has accepted the connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;

namespace Unity.Services.Multiplayer
{
    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new StandInMultiplayerService();
    }

    sealed class StandInMultiplayerService : IMultiplayerService
    {
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        static readonly Random random = new Random();

        static void RequireSignIn()
        {
            if (!AuthenticationService.Instance.IsSignedIn) throw new SessionException("The player is not signed in", SessionError.InvalidOperation);
        }

        public async Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions)
        {
            RequireSignIn();
            var record = new SessionRegistry.Record
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = sessionOptions.Name ?? "",
                MaxPlayers = sessionOptions.MaxPlayers,
                Players = 1,
                IsPrivate = sessionOptions.IsPrivate,
                IsLocked = sessionOptions.IsLocked,
                OwnerPlayer = StandInAuthenticationService.PlayerId,
            };
            if (sessionOptions.SessionProperties != null)
                foreach (var p in sessionOptions.SessionProperties)
                    if (p.Value != null) record.Properties[p.Key] = new SessionRegistry.Property { Value = p.Value.Value, Visibility = p.Value.Visibility, Index = p.Value.Index };

            var handler = sessionOptions.NetworkHandler;
            if (sessionOptions.Relay && handler != null)
            {
                var relay = new RelayServerData { Endpoint = new NetworkEndpoint(new IPEndPoint(IPAddress.Loopback, 0)), Allocation = new RelayAllocation() };
                await handler.StartAsync(new NetworkConfiguration(NetworkType.Relay, SessionRole.Host, relay, relay));
                record.Port = relay.Allocation.Port;
            }
            SessionRegistry.Change(() =>
            {
                var codes = new HashSet<string>(SessionRegistry.ReadAll().Select(r => r.Code));
                do
                {
                    var code = new char[6];
                    lock (random) for (int i = 0; i < code.Length; i++) code[i] = CodeLetters[random.Next(CodeLetters.Length)];
                    record.Code = new string(code);
                } while (codes.Contains(record.Code));
                SessionRegistry.Write(record);
                return true;
            });
            return new StandInSession(record, true, handler);
        }

        public Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions queryOptions)
        {
            try { RequireSignIn(); }
            catch (Exception e) { return Task.FromException<QuerySessionsResults>(e); }
            var all = SessionRegistry.Change(SessionRegistry.ReadAll);
            IEnumerable<SessionRegistry.Record> found = all.Where(r => !r.IsPrivate);
            foreach (var f in queryOptions.FilterOptions ?? new List<FilterOption>()) found = found.Where(r => Matches(r, f)).ToList();
            var list = found.ToList();
            // Only the first sort option is read, and its field is ignored: results always sort by
            // free slots (MaxPlayers minus Players), whereas Unity's query applies each sort
            // option by its own field.
            var sort = queryOptions.SortOptions?.FirstOrDefault();
            if (sort != null)
            {
                list = sort.Order == SortOrder.Descending
                    ? list.OrderByDescending(r => r.MaxPlayers - r.Players).ToList()
                    : list.OrderBy(r => r.MaxPlayers - r.Players).ToList();
            }
            IList<ISessionInfo> sessions = list.Take(Math.Max(0, queryOptions.Count)).Select(r => (ISessionInfo)new StandInSessionInfo(r)).ToList();
            return Task.FromResult(new QuerySessionsResults(sessions));
        }

        static bool Matches(SessionRegistry.Record r, FilterOption f)
        {
            int c;
            switch (f.Field)
            {
                case FilterField.AvailableSlots:
                    c = (r.MaxPlayers - r.Players).CompareTo(int.TryParse(f.Value, out var n) ? n : 0);
                    break;
                case FilterField.StringIndex1:
                    var p = r.Properties.Values.FirstOrDefault(x => x.Index == PropertyIndex.String1);
                    if (p == null) return false;
                    c = string.CompareOrdinal(p.Value ?? "", f.Value ?? "");
                    break;
                default: return true;
            }
            return f.Operation == FilterOperation.Greater ? c > 0 : c == 0;
        }

        public Task<ISession> JoinSessionByIdAsync(string sessionId, JoinSessionOptions sessionOptions = default)
            => Join(r => r.Id == sessionId, sessionOptions);

        public Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions sessionOptions = default)
            => Join(r => string.Equals(r.Code, (sessionCode ?? "").Trim(), StringComparison.OrdinalIgnoreCase), sessionOptions);

        async Task<ISession> Join(Func<SessionRegistry.Record, bool> which, JoinSessionOptions options)
        {
            RequireSignIn();
            var record = SessionRegistry.Change(() =>
            {
                var r = SessionRegistry.ReadAll().FirstOrDefault(which);
                if (r == null) throw new SessionException("Session not found", SessionError.SessionNotFound);
                if (r.Players >= r.MaxPlayers) throw new SessionException("The session is full", SessionError.Unknown);
                if (r.IsLocked) throw new SessionException("The session is locked", SessionError.Unknown);
                r.Players++;
                SessionRegistry.Write(r);
                return r;
            });
            var handler = options?.NetworkHandler;
            if (handler != null)
            {
                try
                {
                    var relay = new RelayServerData { Endpoint = new NetworkEndpoint(new IPEndPoint(IPAddress.Loopback, record.Port)) };
                    await handler.StartAsync(new NetworkConfiguration(NetworkType.Relay, SessionRole.Client, relay, relay));
                }
                catch (Exception)
                {
                    SessionRegistry.Change(() =>
                    {
                        var r = SessionRegistry.Find(record.Id);
                        if (r != null && r.Players > 0) { r.Players--; SessionRegistry.Write(r); }
                        return true;
                    });
                    throw;
                }
            }
            return new StandInSession(record, false, handler);
        }
    }

    /// <summary>One session as query results show it: only its public properties (not a Unity type).</summary>
    sealed class StandInSessionInfo : ISessionInfo
    {
        internal StandInSessionInfo(SessionRegistry.Record r)
        {
            Id = r.Id; Name = r.Name; MaxPlayers = r.MaxPlayers; AvailableSlots = Math.Max(0, r.MaxPlayers - r.Players);
            // Nothing in this stub's create sets a password, so sessions made here report
            // HasPassword as false, whereas Unity's reports true for a session created with a
            // password.
            HasPassword = r.HasPassword; IsLocked = r.IsLocked;
            var props = new Dictionary<string, SessionProperty>();
            foreach (var p in r.Properties)
                if (p.Value.Visibility == VisibilityPropertyOptions.Public) props[p.Key] = new SessionProperty(p.Value.Value, p.Value.Visibility, p.Value.Index);
            Properties = props;
        }

        public string Id { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, SessionProperty> Properties { get; }
        public int MaxPlayers { get; }
        public int AvailableSlots { get; }
        public bool HasPassword { get; }
        public bool IsLocked { get; }
    }
}
