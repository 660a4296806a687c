using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace VelraLia.Net.Ugs
{
    /// <summary>
    /// The online back end: Unity Gaming Services multiplayer over Unity Relay. Nothing here opens a port; the transport is a UDP
    /// tunnel through Relay, so both players need only an outbound connection.
    ///
    /// The host only CREATES a session, registering itself with the online service without any inbound traffic. A browser then LISTS
    /// the sessions that are open, which is an ordinary outbound web request, and JOINS one, which is another outbound connection
    /// through Relay.
    /// </summary>
    public sealed class UgsBackend : IOnlineBackend
    {
        const string VersionKey = "v";
        const string HostKey = "host";
        const string LockedKey = "pw";
        const string StatusKey = "st";

        ISession session;
        UtpNetworkHandler handler;
        Task ready;
        bool listingDirty;
        bool wantLocked;
        string wantStatus = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Install() => OnlineBackends.Register(new UgsBackend());

        public string Id => "online";
        public string DisplayName => "Online";
        public string Problem { get; private set; }

        /// <summary>The code to read out to a friend; only known once the session exists.</summary>
        public string InviteCode => session?.Code;

        async Task EnsureReady()
        {
            // A failed or cancelled start is retried on the next call, while a finished or
            // in-flight one is shared, so concurrent callers await the same sign-in.
            if (ready == null || ready.IsFaulted || ready.IsCanceled) ready = Initialize();
            // Clearing Problem on success means an earlier error message disappears as soon as the
            // service becomes reachable again.
            try { await ready; Problem = null; }
            catch (System.Exception e) { Problem = Explain(e); throw new System.InvalidOperationException(Problem, e); }
        }

        static async Task Initialize()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                var options = new InitializationOptions();
                // "-coopprofile" lets a second editor on the same machine be its own anonymous player for testing
                var profile = CommandLine("-coopprofile");
                if (!string.IsNullOrEmpty(profile)) options.SetProfile(Sanitize(profile));
                await UnityServices.InitializeAsync(options);
            }
            if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        static string CommandLine(string flag)
        {
            var args = System.Environment.GetCommandLineArgs();
            // The flag must be followed by a value, so a trailing "-coopprofile" with nothing
            // after it is ignored.
            for (int i = 0; i + 1 < args.Length; i++) if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        static string Sanitize(string profile)
        {
            var sb = new StringBuilder();
            foreach (char c in profile) if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            // Only letters, digits, '-' and '_' survive; a profile made only of other characters
            // becomes "p2", and anything longer is cut to 30 characters.
            var s = sb.Length > 0 ? sb.ToString() : "p2";
            return s.Length > 30 ? s.Substring(0, 30) : s;
        }

        /// <summary>
        /// Turn the rather unkind exceptions the service throws into something a player can act on.
        /// </summary>
        static string Explain(System.Exception e)
        {
            var inner = e;
            while (inner is System.AggregateException ae && ae.InnerException != null) inner = ae.InnerException;
            var message = inner.Message ?? "";
            if (inner is SessionException se)
            {
                switch (se.Error)
                {
                    case SessionError.SessionNotFound: return "No game found with that code. Check it and try again.";
                    case SessionError.RateLimitExceeded: return "Too many requests. Wait a few seconds and try again.";
                    case SessionError.BadRequest:
                    case SessionError.InvalidOperation: return "The online service refused the request (" + message + ")";
                }
            }
            // These substring checks run only when no SessionError case matched above, and the
            // first match wins, so "full" takes precedence over "locked".
            var lower = message.ToLowerInvariant();
            if (lower.Contains("full")) return "That game is full.";
            if (lower.Contains("locked")) return "That game has already started.";
            if (lower.Contains("project") && (lower.Contains("id") || lower.Contains("link"))) return "Online play isn't set up in this build yet: the project needs linking to Unity Cloud. LAN still works.";
            if (lower.Contains("network") || lower.Contains("connect") || lower.Contains("dns") || lower.Contains("resolve")) return "Couldn't reach the online service. Check your internet connection.";
            return message.Length > 0 ? message : "Something went wrong with the online service.";
        }

        static string Clip(string s, int max)
        {
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Missing dictionaries, keys, properties or values all read as "", so listings from other
        /// builds still fill in.
        /// </summary>
        static string Property(IReadOnlyDictionary<string, SessionProperty> props, string key) => props != null && props.TryGetValue(key, out var p) && p != null ? p.Value ?? "" : "";

        // ---- host ----------------------------------------------------------

        public async Task<INetTransport> HostAsync(HostSettings settings)
        {
            await EnsureReady();
            // Any earlier session is left, or deleted if hosted, before a new one is made, so at
            // most one session is held at a time.
            await LeaveAsync();
            handler = new UtpNetworkHandler();
            var options = new SessionOptions
            {
                Name = Clip(string.IsNullOrWhiteSpace(settings.Name) ? "VelraLia" : settings.Name, 48),
                MaxPlayers = Mathf.Clamp(settings.MaxPlayers, 2, 4),
                IsPrivate = !settings.Public,
                IsLocked = false,
                SessionProperties = new Dictionary<string, SessionProperty>
                {
                    { VersionKey, new SessionProperty(Clip(settings.Version, 120), VisibilityPropertyOptions.Public, PropertyIndex.String1) },
                    { HostKey, new SessionProperty(Clip(settings.HostName, 32)) },
                    { LockedKey, new SessionProperty(string.IsNullOrEmpty(settings.Password) ? "0" : "1") },
                    { StatusKey, new SessionProperty("In the lobby") },
                },
            }.WithRelayNetwork().WithNetworkHandler(handler);
            try { session = await MultiplayerService.Instance.CreateSessionAsync(options); }
            catch (System.Exception e) { handler.Transport?.Dispose(); handler = null; throw new System.InvalidOperationException(Explain(e), e); }
            // Matches the properties just published, so UpdateListing pushes nothing until
            // something actually changes.
            wantLocked = false; wantStatus = "In the lobby";
            return handler.Transport ?? throw new System.InvalidOperationException("The relay didn't start.");
        }

        // ---- browse / join -------------------------------------------------

        /// <summary>
        /// List the public games the online service still has room in.
        /// </summary>
        public async Task<List<GameListing>> BrowseAsync(string version)
        {
            var found = new List<GameListing>();
            // Browsing never throws; an unavailable service yields an empty list, with Problem set
            // by EnsureReady.
            try { await EnsureReady(); } catch (System.Exception) { return found; }
            // only games with a free slot, and only those of the given version when there is one
            var open = new QuerySessionsOptions
            {
                Count = 50,
                FilterOptions = new List<FilterOption> { new FilterOption(FilterField.AvailableSlots, "0", FilterOperation.Greater) },
                SortOptions = new List<SortOption> { new SortOption(SortOrder.Descending, SortField.AvailableSlots) },
            };
            if (!string.IsNullOrEmpty(version)) open.FilterOptions.Add(new FilterOption(FilterField.StringIndex1, Clip(version, 120), FilterOperation.Equal));
            try
            {
                foreach (var info in (await MultiplayerService.Instance.QuerySessionsAsync(open)).Sessions)
                {
                    if (info == null) continue;
                    found.Add(new GameListing
                    {
                        Backend = Id, Id = info.Id, Handle = info,
                        Name = info.Name ?? "", Host = Property(info.Properties, HostKey), Version = Property(info.Properties, VersionKey),
                        Status = Property(info.Properties, StatusKey), MaxPlayers = info.MaxPlayers, Players = info.MaxPlayers - info.AvailableSlots,
                        Locked = info.HasPassword || Property(info.Properties, LockedKey) == "1", InProgress = info.IsLocked,
                    });
                }
                Problem = null;
            }
            catch (System.Exception e) { Problem = Explain(e); Debug.LogWarning("[Online] Browse failed: " + e); }
            return found;
        }

        /// <summary>Join a game chosen from the browser.</summary>
        public Task<INetTransport> JoinAsync(GameListing game) => Join(() => MultiplayerService.Instance.JoinSessionByIdAsync(game.Id, new JoinSessionOptions().WithNetworkHandler(handler)));

        /// <summary>Join somebody's game by the code they read out, whether or not it is listed.</summary>
        public Task<INetTransport> JoinCodeAsync(string code) => Join(() => MultiplayerService.Instance.JoinSessionByCodeAsync(Clip(code, 16).ToUpperInvariant(), new JoinSessionOptions().WithNetworkHandler(handler)));

        async Task<INetTransport> Join(System.Func<Task<ISession>> join)
        {
            await EnsureReady();
            await LeaveAsync();
            handler = new UtpNetworkHandler();
            try { session = await join(); }
            catch (System.Exception e) { handler.Transport?.Dispose(); handler = null; throw new System.InvalidOperationException(Explain(e), e); }
            return handler.Transport ?? throw new System.InvalidOperationException("Couldn't connect to the host through the relay.");
        }

        // ---- listing updates ----------------------------------------------

        /// <summary>
        /// Keep the open listing showing the truth: whether the game has started and what it is doing. Several updates within a
        /// moment of each other are coalesced into one push.
        /// </summary>
        public void UpdateListing(int players, bool inProgress, string status)
        {
            if (session == null || !session.IsHost) return;
            // Only a change in started state or status triggers a push; the player count is not
            // compared.
            if (wantLocked == inProgress && wantStatus == (status ?? "")) return;
            wantLocked = inProgress; wantStatus = status ?? "";
            // While a push is already waiting, newer values just overwrite wantLocked and
            // wantStatus and are picked up by that push.
            if (listingDirty) return;
            listingDirty = true;
            // Not awaited; it runs on its own and reports failures only to the log.
            PushListing();
        }

        async Task PushListing()
        {
            // The 1.5-second wait is what coalesces bursts of updates into one save with the
            // latest values.
            await Task.Delay(1500);
            listingDirty = false;
            // The session may have been left during the delay, so it is read again here.
            var s = session;
            if (s == null || !s.IsHost) return;
            try
            {
                var host = s.AsHost();
                host.IsLocked = wantLocked;
                host.SetProperty(StatusKey, new SessionProperty(Clip(wantStatus, 60)));
                await host.SavePropertiesAsync();
            }
            catch (System.Exception e) { Debug.LogWarning("[Online] Couldn't update the listing: " + e.Message); }
        }

        public async Task LeaveAsync()
        {
            var s = session;
            // Fields are cleared before awaiting so that a later Host or Join can't see the
            // session being torn down.
            session = null; handler = null;
            if (s == null) return;
            // The host deletes the session for everyone, while a guest only leaves it.
            try { if (s.IsHost) await s.AsHost().DeleteAsync(); else await s.LeaveAsync(); }
            catch (System.Exception e) { Debug.LogWarning("[Online] Leaving the session: " + e.Message); }
        }
    }

    /// <summary>
    /// Plugs the relay transport into the session API: the session hands over its relay data and this handler builds the relay
    /// connection from it.
    /// </summary>
    internal sealed class UtpNetworkHandler : INetworkHandler
    {
        public UtpTransport Transport { get; private set; }

        public Task StartAsync(NetworkConfiguration configuration, CancellationToken cancellationToken) => StartAsync(configuration);

        public async Task StartAsync(NetworkConfiguration configuration)
        {
            if (configuration.Type != NetworkType.Relay) throw new System.InvalidOperationException("VelraLia only plays sessions over Relay");
            bool host = configuration.Role == SessionRole.Host;
            Unity.Networking.Transport.Relay.RelayServerData data = configuration.RelayServerData;
            // A guest whose server data has no valid endpoint falls back to the client relay data.
            if (!host && !data.Endpoint.IsValid) data = configuration.RelayClientData;
            // Starting again replaces any earlier transport rather than leaking its socket.
            Transport?.Dispose();
            Transport = new UtpTransport(data, host);
            // Waits up to 20 seconds, so creating or joining a session fails instead of hanging if
            // the relay never comes up.
            await Transport.WaitReady(20);
        }

        public Task StopAsync()
        {
            Transport?.Dispose();
            return Task.CompletedTask;
        }
    }
}
