/*
 * Runs one networked co-op session as a Unity component that survives scene loads. It opens or
 * joins a lobby through a backend, then each frame polls the transport, splits every packet into
 * framed messages and hands them to either the host or the client handlers, which feed the other
 * co-op systems. Outgoing messages are framed as a type byte, a variable length and the payload,
 * and packed per peer into reliable and unreliable buffers that LateUpdate flushes on timers. The
 * host admits peers, keeps the player list and pushes it out; clients mirror that list and hold
 * run messages back until their own stage is built. Static flags and a quit hook tie the session's
 * lifetime to the application's.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using VelraLia.Net;

namespace BrateNo
{
    /// <summary>
    /// One co-op session: everything between "Play co-op" and leaving.
    ///
    /// The host is authoritative, same as single player: it owns enemy spawns, damage and the
    /// run's upgrades. Clients send their own position, their shooting and their damage claims;
    /// the host reports back hits on them and deaths. Enemies on a client are interpolated
    /// snapshots, never simulated.
    /// </summary>
    public sealed class CoopSession : MonoBehaviour
    {
        /// <summary>
        /// Connecting lasts until the host's transport opens or a client gets a Welcome.
        /// NeedPassword follows a Reject that asks for a password. Start moves a lobby to InRun,
        /// and Closed is the end for this instance.
        /// </summary>
        public enum Stage { Connecting, NeedPassword, Lobby, InRun, Closed }

        /// <summary>
        /// Create closes any previous session before replacing this. Dispose and OnDestroy clear it
        /// only while it still points at their own object.
        /// </summary>
        public static CoopSession Instance { get; private set; }

        // Whether the local player is in a run right now, and whether that run is the host's.
        // Systems that don't know the co-op types check the host one before they spawn anything.
        public static bool RunActive { get; private set; }
        /// <summary>
        /// Both flags are written only by the Phase setter and the teardown paths. RunIsHost is
        /// true only while the run is active and this side is the host.
        /// </summary>
        public static bool RunIsHost { get; private set; }

        // The background setting from before the first session, the lobby's leave call that a
        // quit waits on, and whether a quit is being held back for it.
        static bool? backgroundBefore;
        /// <summary>
        /// The backend's LeaveAsync task from the latest Close; WantsToQuit holds a quit back until
        /// it completes.
        /// </summary>
        static Task leaving;
        /// <summary>
        /// Set when a quit is held, so the second quit request goes straight through and OnDestroy
        /// leaves runInBackground alone.
        /// </summary>
        static bool quitHeld;
        /// <summary>
        /// Upper bound on the wait: after 1500 ms the quit goes ahead even if the lobby has not
        /// finished leaving.
        /// </summary>
        const int QuitHoldMs = 1500;

        // A mod that's disabled or reloaded starts this assembly over, and any of these that had
        // got stuck (toggling the mod mid-run, a reload while a quit was waiting on the lobby
        // to leave) would shut this game off for good. So start every load from scratch.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            RunIsHost = RunActive = false;
            Instance = null;
            backgroundBefore = null;
            leaving = null;
            quitHeld = false;
        }

        /// <summary>
        /// Every stage change passes through here, so the static flags follow it. RunIsHost reads
        /// IsHost at the moment of the change, which is why Host sets IsHost before the session can
        /// reach InRun.
        /// </summary>
        public Stage Phase
        {
            get { return phase; }
            private set
            {
                phase = value;
                // Only while this is still the running session: once a new one has replaced
                // it, this one's late "closed" goes nowhere near the new session's flags.
                if (Instance == this || Instance == null)
                {
                    RunActive = value == Stage.InRun;
                    RunIsHost = RunActive && IsHost;
                }
            }
        }
        /// <summary>
        /// Set directly rather than through the setter, so a new instance does not touch the static
        /// flags.
        /// </summary>
        Stage phase = Stage.Connecting;
        public bool IsHost { get; private set; }
        public bool InRun { get { return Phase == Stage.InRun; } }

        /// <summary>
        /// On the host the order is join order, with the host first as Id 0. On a client the list
        /// is sorted by Id after every lobby message. Ids are unique in either case.
        /// </summary>
        public readonly List<CoopPlayer> Players = new List<CoopPlayer>();
        /// <summary>
        /// 0 on the host. A client gets its Id from the Welcome, and until then Players is empty,
        /// so LocalPlayer is null.
        /// </summary>
        public int LocalId { get; private set; }
        public int PlayerCount { get { return Players.Count; } }

        /// <summary>
        /// A linear search on each read. It returns null until the list holds an entry with
        /// LocalId.
        /// </summary>
        public CoopPlayer LocalPlayer { get { return Find(LocalId); } }

        public string ServerName { get; private set; } = "";
        public string InviteCode { get; private set; } = "";
        public bool Public { get; private set; } = true;
        public bool HasPassword { get; private set; }
        public int MaxPlayers { get; private set; } = 4;
        // What the run this player just joined will be played on, whatever their own
        // setting says. Carried by the host.
        public DifficultyLevel RunDifficulty { get; private set; } = DifficultyLevel.Normal;
        // Letting anyone in the game hold up everyone's sim with a pause. Chosen in the lobby.
        public bool TeamPause { get; private set; } = true;
        /// <summary>
        /// Client side only: -1 until the first pong, then smoothed with each new round trip (see
        /// the client Pong case). The host keeps each player's ping on the CoopPlayer instead.
        /// </summary>
        public int PingMs { get; private set; } = -1;
        /// <summary>
        /// The host compares this with the hash each client sends in its Hello, and skips the check
        /// when this has zero length. A client keeps the hash it sends.
        /// </summary>
        string passwordHash = "";

        // The run's seed, handed over when it begins so every stage that's built later is the
        // same one.
        public int Seed { get; private set; }

        /// <summary>
        /// Progress text shown while connecting. It is cleared once a lobby is reached.
        /// </summary>
        public string Notice { get; private set; } = "";
        /// <summary>
        /// The last failure or refusal. It is kept after Close so the menu can still show why the
        /// session ended.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>Which service's lobby this is (online / local_network), for the listing.</summary>
        public string BackendName { get { return backend == null ? "" : backend.DisplayName; } }

        /// <summary>
        /// Plain text describing the transport actually carrying the game, shown in the
        /// lobby. "" until the transport exists.
        /// </summary>
        public string TransportInfo { get { return transport == null ? "" : transport.Description; } }

        // How long a sound the host made is about to be heard on a client: half the smoothed
        // round trip, or one state interval until a ping has come back.
        public float OneWaySeconds
        {
            get
            {
                // PingMs * 0.0005 is milliseconds to seconds, halved: for example a 120 ms round
                // trip gives 0.06 s. Until a ping exists, the 0.05 s state interval is used
                // instead.
                return PingMs > 0 ? PingMs * 0.0005f : StateInterval;
            }
        }

        // ------------------------------------------------------------------
        // Set while the local player is down and waiting to be brought back.
        public bool LocalDowned { get; set; }

        // True once this player's own stage is up. Messages that need that stage are held
        // (in arrival order) while it isn't, and applied once it is (see Parse and DrainBacklog).
        public bool RunReady { get; private set; }

        // Where the day is, in host seconds. On the host that's just the clock now; a client
        // adds the offset worked out from the host's pongs.
        public float HostNow
        {
            // With a client offset of 39.9, a local time of 10.2 reads as host time 50.1.
            get { return IsHost ? Time.unscaledTime : Time.unscaledTime + clockOffset; }
        }
        /// <summary>
        /// The host's clock minus the local clock, in seconds. Only a client uses it.
        /// </summary>
        float clockOffset;
        /// <summary>
        /// False until NoteHostTime or the first accepted pong gives an estimate.
        /// </summary>
        bool clockKnown;

        // Takes the host's clock as reported, only until a first estimate exists.
        internal void NoteHostTime(float hostTime)
        {
            // Once pongs have begun smoothing the offset, a reported time would only override a
            // better estimate, so it is ignored.
            if (IsHost || clockKnown) return;
            clockOffset = hostTime - Time.unscaledTime;
            clockKnown = true;
        }

        // ------------------------------------------------------------------
        // Starting and ending

        static CoopSession Create()
        {
            // The reason is null, so no Leave message goes out. The old session's transport is
            // disposed and its backend is told to leave.
            if (Instance != null) Instance.Close(null, true);
            var go = new GameObject("Co-op Session");
            DontDestroyOnLoad(go);
            // Only the first session records the player's own setting; later sessions would
            // otherwise record the forced true.
            if (!backgroundBefore.HasValue) backgroundBefore = Application.runInBackground;
            // Keeps Update polling the transport while the window is unfocused, so peers are not
            // dropped.
            Application.runInBackground = true;
            // Removing the handler before adding it keeps exactly one registration, however many
            // sessions are created.
            Application.wantsToQuit -= WantsToQuit;
            Application.wantsToQuit += WantsToQuit;
            Instance = go.AddComponent<CoopSession>();
            // The HUD sits on the same object, so it goes with the session when the object is
            // destroyed.
            go.AddComponent<CoopHud>();
            return Instance;
        }

        /// <summary>
        /// IsHost and backend are set before HostRoutine starts, since the async routine uses both.
        /// </summary>
        public static CoopSession Host(IOnlineBackend backend, HostSettings settings)
        {
            var session = Create();
            session.IsHost = true;
            session.backend = backend;
            // Only the notice text depends on the backend's Id.
            session.Notice = backend.Id == "online" ? "Opening an online lobby..." : "Opening the game...";
            session.HostRoutine(settings);
            return session;
        }

        public static CoopSession Join(IOnlineBackend backend, GameListing game, string password)
        {
            var session = Create();
            session.backend = backend;
            session.passwordHash = CoopWire.HashPassword(password);
            session.ServerName = game.Name;
            session.Notice = "Joining " + game.Name + "...";
            session.JoinRoutine(() => backend.JoinAsync(game));
            return session;
        }

        public static CoopSession JoinCode(IOnlineBackend backend, string code, string password)
        {
            var session = Create();
            session.backend = backend;
            session.passwordHash = CoopWire.HashPassword(password);
            session.Notice = "Joining " + code + "...";
            session.JoinRoutine(() => backend.JoinCodeAsync(code));
            return session;
        }

        /// <summary>
        /// Runs synchronously up to the first await, and the rest resumes later on Unity's main
        /// thread. Any failure ends the session through Fail.
        /// </summary>
        async void HostRoutine(HostSettings settings)
        {
            settings.Version = Coop.VersionKey;
            settings.HostName = Coop.PlayerName;
            // Out-of-range requests are pulled into 2..4: 6 becomes 4, and 1 becomes 2.
            settings.MaxPlayers = Mathf.Clamp(settings.MaxPlayers, 2, 4);
            INetTransport opened;
            try { opened = await backend.HostAsync(settings); }
            catch (Exception e) { Fail(Readable(e)); return; }
            // While the backend was opening, the session may have been closed, or its object
            // destroyed (Unity's == null). The new transport is then disposed instead of adopted.
            if (this == null || Phase == Stage.Closed)
            {
                opened.Dispose();
                return;
            }
            transport = opened;
            // The name is cleaned to at most 40 characters, with the host's name as the fallback.
            ServerName = Coop.Clean(settings.Name, 40, Coop.PlayerName + "'s game");
            InviteCode = backend.InviteCode ?? "";
            Public = settings.Public;
            MaxPlayers = settings.MaxPlayers;
            passwordHash = CoopWire.HashPassword(settings.Password);
            HasPassword = passwordHash.Length > 0;
            RunDifficulty = GameSettings.Difficulty;
            // The saved preference defaults to 1, so team pause starts on.
            TeamPause = PlayerPrefs.GetInt("bonk.coop.teampause", 1) != 0;
            LocalId = 0;
            Players.Clear();
            // The host is player 0, always ready and local. It has no peer number, so the send
            // methods skip it.
            Players.Add(new CoopPlayer { Id = 0, Name = Coop.PlayerName, Character = CoopMenu.LastCharacter, Ready = true, Local = true });
            // listingDirty starts true, so the first HostHousekeeping in the lobby pushes the
            // listing at once.
            Phase = Stage.Lobby;
            Notice = "";
            Debug.Log("[Co-op] Hosting \"" + ServerName + "\" on " + transport.Description + ", code " + InviteCode);
        }

        /// <summary>
        /// Only opens the transport. The Hello goes out from Handle when the Connected event
        /// arrives, and the stage stays Connecting until a Welcome.
        /// </summary>
        async void JoinRoutine(Func<Task<INetTransport>> join)
        {
            INetTransport opened;
            try { opened = await join(); }
            catch (Exception e) { Fail(Readable(e)); return; }
            if (this == null || Phase == Stage.Closed)
            {
                opened.Dispose();
                return;
            }
            transport = opened;
            Notice = "Connecting...";
        }

        /// <summary>
        /// Unwraps nested AggregateExceptions from awaited tasks, and an InvalidOperationException
        /// whose own message is empty, to reach a message worth showing. Falls back to a generic
        /// line.
        /// </summary>
        static string Readable(Exception e)
        {
            while (e is AggregateException aggregate && aggregate.InnerException != null) e = aggregate.InnerException;
            if (e is InvalidOperationException && e.InnerException != null && string.IsNullOrEmpty(e.Message))
                e = e.InnerException;
            return string.IsNullOrEmpty(e.Message) ? "Something went wrong." : e.Message;
        }

        /// <summary>
        /// Records the reason in Error and closes without telling peers, because the link is not
        /// usable or was never made.
        /// </summary>
        void Fail(string why)
        {
            Debug.LogWarning("[Co-op] " + why);
            Error = why;
            Close(null, false);
        }

        public void Leave(string reason = null)
        {
            // Without a given reason the host's peers read that the game closed, and a client's
            // host reads "Left".
            Close(reason ?? (IsHost ? "The host closed the game" : "Left"), true);
        }

        void Close(string reason, bool notify)
        {
            // A second Close after everything is released does nothing. A session already Closed
            // but still holding a transport goes through again and releases it.
            if (Phase == Stage.Closed && transport == null) return;
            // Taken before the stage changes, because setting Closed also makes InRun false.
            bool wasInRun = InRun;
            Phase = Stage.Closed;
            if (transport != null)
            {
                try
                {
                    // Each Leave is copied into its peer's reliable buffer by Queue, so scratch
                    // can be reused for every peer. Both flushes run before Dispose so the message
                    // can leave.
                    if (notify && reason != null)
                    {
                        scratch.Clear();
                        scratch.Str(reason);
                        if (IsHost)
                        {
                            foreach (var p in Players)
                            {
                                if (!p.Local && p.Peer >= 0) Queue(p.Peer, CoopMsg.Leave, scratch);
                            }
                        }
                        else Queue(0, CoopMsg.Leave, scratch);
                        FlushReliable();
                        transport.Flush();
                    }
                    transport.Dispose();
                }
                catch (Exception e) { Debug.LogWarning("[Co-op] Closing: " + e.Message); }
                transport = null;
            }
            var oldBackend = backend;
            // The backend field is cleared before LeaveAsync, so nothing else reaches a backend
            // that is leaving. The task is kept for WantsToQuit.
            backend = null;
            if (oldBackend != null) leaving = oldBackend.LeaveAsync();
            // The other co-op systems are cleared only when a run was actually going.
            if (wasInRun) EndRunState();
        }

        /// <summary>
        /// Unpins the run's difficulty and empties the shared co-op state, so single player starts
        /// without leftovers.
        /// </summary>
        void EndRunState()
        {
            Difficulty.Pinned = null;
            LocalDowned = false;
            CoopEnemies.Clear();
            CoopPlayers.Clear();
            CoopPause.Clear();
            CoopWorld.Clear();
        }

        /// <summary>
        /// Leaves with the default reason if still open, clears the statics if this is the current
        /// session, then destroys the object, which runs OnDestroy.
        /// </summary>
        public void Dispose()
        {
            if (Phase != Stage.Closed) Leave();
            if (Instance == this)
            {
                Instance = null;
                RunIsHost = RunActive = false;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Also covers destruction without Dispose, such as a scene or object teardown. Each step
        /// is guarded, so running after Dispose is harmless.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
                RunIsHost = RunActive = false;
            }
            // Waits until no session remains, and does nothing while a quit is held, so the game
            // keeps running in the background until the held quit completes.
            if (Instance == null && backgroundBefore.HasValue && !quitHeld)
            {
                Application.runInBackground = backgroundBefore.Value;
                backgroundBefore = null;
            }
            if (transport != null)
            {
                // Disposal errors are swallowed here; the object is going away.
                try { transport.Dispose(); }
                catch { }
                transport = null;
            }
        }

        void OnApplicationQuit()
        {
            // WantsToQuit normally has already closed the session, which makes InRun false, so
            // neither step repeats. In the editor WantsToQuit returns early, and this does the
            // work.
            if (InRun && GameManager.Instance != null) HighScores.Submit(GameManager.Instance);
            if (Phase != Stage.Closed) Leave(IsHost ? "The host quit" : "Quit");
        }

        // Holds a quit back for a moment while the lobby comes off the listing.
        static bool WantsToQuit()
        {
            // Lets the second request through after a hold, and never holds in the editor.
            if (quitHeld || Application.isEditor) return true;
            var session = Instance;
            // The run's score is submitted before Leave ends the run.
            if (session != null && session.InRun && GameManager.Instance != null) HighScores.Submit(GameManager.Instance);
            if (session != null && session.Phase != Stage.Closed) session.Leave(session.IsHost ? "The host quit" : "Quit");
            var pending = leaving;
            // When there is no leave task, or it has already finished, the quit proceeds at once.
            if (pending == null || pending.IsCompleted) return true;
            // Returning false cancels this quit; QuitWhenLeft asks again later.
            quitHeld = true;
            Debug.Log("[Co-op] Waiting a moment for the game to come off the list before quitting");
            QuitWhenLeft(pending);
            return false;
        }

        /// <summary>
        /// Waits for whichever comes first, the lobby leaving or 1.5 s. Application.Quit then
        /// re-enters WantsToQuit, which returns true because quitHeld is set.
        /// </summary>
        static async void QuitWhenLeft(Task pending)
        {
            try { await Task.WhenAny(pending, Task.Delay(QuitHoldMs)); }
            catch (Exception e) { Debug.LogWarning("[Co-op] Waiting to quit: " + e.Message); }
            Application.Quit();
        }

        /// <summary>
        /// For a link that ended without the player asking. A run's score is saved and the session
        /// closed without notice. Only a run goes back to the menu; in the lobby, Error carries the
        /// reason.
        /// </summary>
        void Lost(string why)
        {
            if (Phase == Stage.Closed) return;
            bool wasInRun = InRun;
            Error = why;
            Debug.Log("[Co-op] " + why);
            if (wasInRun && GameManager.Instance != null) HighScores.Submit(GameManager.Instance);
            Close(null, false);
            if (wasInRun)
            {
                CoopMenu.ShowNotice(why);
                if (GameBootstrap.Instance != null) GameBootstrap.Instance.ReturnToMenu();
            }
        }

        /// <summary>
        /// Linear search by player Id; returns null when absent.
        /// </summary>
        public CoopPlayer Find(int id)
        {
            foreach (var p in Players)
            {
                if (p.Id == id) return p;
            }
            return null;
        }

        /// <summary>
        /// Skips the local player, whose Peer is never assigned, so a peer number cannot match the
        /// host's own entry.
        /// </summary>
        CoopPlayer ByPeer(int peer)
        {
            foreach (var p in Players)
            {
                if (!p.Local && p.Peer == peer) return p;
            }
            return null;
        }

        /// <summary>
        /// The character is clamped to the roster. When nothing changes, nothing is sent.
        /// </summary>
        public void SetLocalChoice(int character, bool ready)
        {
            var me = LocalPlayer;
            if (me == null) return;
            character = Mathf.Clamp(character, 0, CharacterRoster.All.Length - 1);
            if (me.Character == character && me.Ready == ready) return;
            me.Character = character;
            // The host is always ready. A client's ready flag is stored and sent as chosen.
            me.Ready = ready || IsHost;
            CoopMenu.LastCharacter = character;
            // The host only marks the listing, and the next HostHousekeeping broadcasts the
            // change. A client tells the host with a Choice message.
            if (IsHost) listingDirty = true;
            else
            {
                scratch.Clear();
                scratch.U8((byte)character);
                scratch.Bool(ready);
                Queue(0, CoopMsg.Choice, scratch);
            }
        }

        /// <summary>
        /// True on an empty list. Any player not ready makes it false.
        /// </summary>
        public bool AllReady
        {
            get
            {
                foreach (var p in Players)
                {
                    if (!p.Ready) return false;
                }
                return true;
            }
        }

        // Host only, lobby only: the settings are sent out with the listing and carried by
        // Start, so this both changes the next run and shows everyone else what it will be.
        public void SetDifficulty(DifficultyLevel level)
        {
            if (!IsHost || InRun) return;
            RunDifficulty = level;
            listingDirty = true;
        }

        public void SetTeamPause(bool on)
        {
            if (!IsHost || InRun) return;
            TeamPause = on;
            // Saved so the next HostRoutine starts with the same choice.
            PlayerPrefs.SetInt("bonk.coop.teampause", on ? 1 : 0);
            listingDirty = true;
        }

        /// <summary>
        /// Host only. The local player cannot be kicked.
        /// </summary>
        public void Kick(int id)
        {
            if (!IsHost) return;
            var p = Find(id);
            if (p == null || p.Local) return;
            scratch.Clear();
            scratch.Str("The host removed you from the game");
            Queue(p.Peer, CoopMsg.Leave, scratch);
            // The disconnect waits 0.5 s in HostHousekeeping, so the Leave message can reach the
            // peer first. The player is removed from the list at once.
            dropAt[p.Peer] = Time.unscaledTime + 0.5f;
            RemovePlayer(p, "was removed");
        }

        // Host only.
        public void StartRun()
        {
            if (!IsHost || Phase != Stage.Lobby) return;
            // Unity's integer Range excludes the maximum, so the seed lies in 1..int.MaxValue-1
            // and is never 0.
            Seed = UnityEngine.Random.Range(1, int.MaxValue);
            // The Start payload is the seed, the difficulty, team pause, a count, and then Id,
            // name and character for each player. ReadStart reads it in the same order.
            scratch.Clear();
            scratch.I32(Seed);
            scratch.U8((byte)RunDifficulty);
            scratch.Bool(TeamPause);
            scratch.U8((byte)Players.Count);
            foreach (var p in Players)
            {
                scratch.U8((byte)p.Id);
                scratch.Str(p.Name);
                scratch.U8((byte)p.Character);
            }
            // Sent reliably to every remote player before the host starts locally.
            Broadcast(CoopMsg.Start, scratch, true);
            // Marks the listing as in progress at stage 1.
            if (backend != null) backend.UpdateListing(Players.Count, true, "Stage 1");
            BeginRunLocal();
        }

        /// <summary>
        /// Shared by the host (StartRun) and clients (ReadStart). RunReady goes false, so a client
        /// holds stage messages until OnRunBuilt.
        /// </summary>
        void BeginRunLocal()
        {
            Phase = Stage.InRun;
            RunReady = false;
            LocalDowned = false;
            Difficulty.Pinned = RunDifficulty;
            CoopEnemies.Clear();
            CoopWorld.Clear();
            var me = LocalPlayer;
            // The character index is clamped again, and index 0 is used when the local player is
            // missing.
            var character = CharacterRoster.All[Mathf.Clamp(me != null ? me.Character : 0, 0, CharacterRoster.All.Length - 1)];
            Debug.Log("[Co-op] Run starting: seed " + Seed + ", " + Players.Count + " players, " + RunDifficulty + ", as " + character.Name);
            if (GameBootstrap.Instance != null) GameBootstrap.Instance.BeginRun(character);
            // OnRunBuilt runs from the stage build, once the level exists; it holds this
            // player's own world off any message that needs one until then.
        }

        // ------------------------------------------------------------------
        // Restart run. Host only.
        //
        // The seed is chosen here and sent along, so every player builds the same stage.
        public void RestartRun()
        {
            // Host only, during a run. The new seed goes out through CoopWorld before the host's
            // own restart, so clients build the same stage.
            if (!IsHost || !InRun) return;
            Seed = UnityEngine.Random.Range(1, int.MaxValue);
            CoopWorld.SendRestart(Seed);
            ClearForRestart();
            if (GameBootstrap.Instance != null) GameBootstrap.Instance.Restart();
        }

        /// <summary>
        /// The client side of RestartRun: it takes the host's seed and restarts the same way.
        /// </summary>
        internal void ApplyRestart(int seed)
        {
            Seed = seed;
            ClearForRestart();
            if (GameBootstrap.Instance != null) GameBootstrap.Instance.Restart();
        }

        /// <summary>
        /// RunReady goes false again, so held messages wait for the rebuilt stage.
        /// </summary>
        void ClearForRestart()
        {
            LocalDowned = false;
            RunReady = false;
            CoopEnemies.Clear();
            CoopWorld.Clear();
            CoopMenus.Clear();
        }

        /// <summary>
        /// Called while a stage is being built. Holdable messages that arrive now are queued.
        /// </summary>
        public void OnRunBuilding()
        {
            RunReady = false;
        }

        public void OnRunBuilt()
        {
            // Ignored outside a run, so single-player builds change nothing here.
            if (!InRun) return;
            RunReady = true;
            // A new level starts unpaused everywhere.
            CoopPause.Clear();
            CoopPlayers.OnRunBuilt();
            // The host's listing shows the current stage number, or 1 without a bootstrap.
            if (IsHost && backend != null)
                backend.UpdateListing(Players.Count, true, "Stage " +
                    (GameBootstrap.Instance != null ? GameBootstrap.Instance.Stage : 1));
            // If the host has already moved on, this level isn't the run any more: the next
            // stage is queued, and the held messages wait for that one.
            if (CoopWorld.StageQueued) { RunReady = false; return; }
            // Applies everything held during the load, in arrival order.
            DrainBacklog();
        }

        /// <summary>
        /// Marking the listing dirty makes the host push the smaller player list on its next
        /// housekeeping.
        /// </summary>
        void RemovePlayer(CoopPlayer p, string what)
        {
            Players.Remove(p);
            CoopPlayers.OnPlayerLeft(p, what);
            listingDirty = true;
        }

        // ------------------------------------------------------------------
        // Messaging

        // A reusable writer; the payload format is the caller's business, this just frames it.
        public NetWriter Begin()
        {
            // Returns the shared scratch writer. Any later Begin or internal send clears it, so
            // the payload must be handed to a send method before that.
            scratch.Clear();
            return scratch;
        }

        /// <summary>
        /// Creates a peer's reliable buffer the first time that peer is sent to.
        /// </summary>
        NetWriter Out(int peer)
        {
            NetWriter w;
            if (!reliableOut.TryGetValue(peer, out w))
            {
                w = new NetWriter(2048);
                reliableOut[peer] = w;
            }
            return w;
        }

        void Queue(int peer, CoopMsg type, NetWriter payload)
        {
            var w = Out(peer);
            // 6 bytes are allowed for the type and length header: a 100-byte payload counts as
            // 106.
            int length = 6 + payload.Length;
            // When the new message would push a non-empty buffer past 24576 bytes, the buffer is
            // sent first. A batch then stays under the threshold unless one message alone is
            // larger.
            if (w.Length > 0 && w.Length + length > ReliableFlushBytes) FlushPeer(peer, w);
            // Only logged; the message is still queued.
            if (length > RelayMaxReliable)
                Debug.LogError("[Co-op] A " + type + " message of " + payload.Length +
                    " bytes is too big for the relay and will be lost: cut it up where it's written");
            w.U8((byte)type);
            w.VarU((uint)payload.Length);
            w.Bytes(payload.Buffer, 0, payload.Length);
            // A buffer at or past the threshold goes out immediately instead of waiting for the
            // flush timer.
            if (w.Length >= ReliableFlushBytes) FlushPeer(peer, w);
        }

        // A self-contained unreliable message, packed with anything already waiting for
        // the same destination;
        // SendUnreliable puts it on the wire when another one wouldn't fit, and
        // FlushUnreliable flushes whatever is left at the end of the frame, so the relay's
        // per-datagram cost is spread over several messages instead of paid on each.
        void SendNow(int peer, CoopMsg type, NetWriter payload)
        {
            if (transport == null) return;
            // The frame is built separately first, so its full size is known before deciding
            // whether the waiting datagram must go.
            frame.Clear();
            frame.U8((byte)type);
            frame.VarU((uint)payload.Length);
            frame.Bytes(payload.Buffer, 0, payload.Length);
            NetWriter w;
            if (!unreliableOut.TryGetValue(peer, out w))
            {
                w = new NetWriter(1400);
                unreliableOut[peer] = w;
            }
            // A frame larger than the link limit is still appended to an empty buffer and sent on
            // its own.
            if (w.Length > 0 && w.Length + frame.Length > transport.MaxUnreliable)
                SendUnreliable(peer, w);
            w.Bytes(frame.Buffer, 0, frame.Length);
        }

        void SendUnreliable(int peer, NetWriter w)
        {
            // The buffer is cleared even when there is no transport, so it cannot grow.
            if (w.Length > 0) transport?.Send(peer, w.Buffer, 0, w.Length, Delivery.Unreliable);
            w.Clear();
        }

        // Put the packed unreliable datagrams on the wire: one a peer instead of one a message.
        bool FlushUnreliable()
        {
            bool any = false;
            foreach (var kv in unreliableOut)
            {
                if (kv.Value.Length == 0) continue;
                SendUnreliable(kv.Key, kv.Value);
                any = true;
            }
            return any;
        }

        public void SendTo(CoopPlayer p, CoopMsg type, NetWriter payload, bool reliable)
        {
            // Does nothing for null or local players, peers without a number, or a closed
            // transport.
            if (transport == null || p == null || p.Local || p.Peer < 0) return;
            if (reliable) Queue(p.Peer, type, payload);
            else SendNow(p.Peer, type, payload);
        }

        public void SendHost(CoopMsg type, NetWriter payload, bool reliable)
        {
            // Client only; the host is always peer 0.
            if (transport == null || IsHost) return;
            if (reliable) Queue(0, type, payload);
            else SendNow(0, type, payload);
        }

        /// <summary>
        /// except is a player Id, not a peer number. The call does nothing on a client.
        /// </summary>
        public void Broadcast(CoopMsg type, NetWriter payload, bool reliable, int except = -1)
        {
            if (transport == null || !IsHost) return;
            foreach (var p in Players)
            {
                if (p.Local || p.Peer < 0 || p.Id == except) continue;
                SendTo(p, type, payload, reliable);
            }
        }

        // To the peers within range of the segment from a to b (where the sound is), unreliably.
        public void SendNear(CoopMsg type, NetWriter payload, Vector3 a, Vector3 b, float range)
        {
            // Host only. Players without a received state are skipped, since their position is
            // unknown.
            if (transport == null || !IsHost) return;
            foreach (var p in Players)
            {
                if (p.Local || p.Peer < 0 || !p.HasState) continue;
                var e = b - a;
                var position = p.State.Position;
                // t places the player's position on the segment, clamped to 0..1; a segment
                // shorter than 0.01 uses a. For a at the origin, b at (10,0,0) and a player at
                // (5,3,0): t is 0.5, the nearest point is (5,0,0) and the distance is 3, so the
                // message goes out when range is at least 3.
                float t = e.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector3.Dot(position - a, e) / e.sqrMagnitude) : 0f;
                if ((a + e * t - position).sqrMagnitude <= range * range)
                    SendNow(p.Peer, type, payload);
            }
        }

        // The biggest unreliable payload that still fits the link, for a message that has
        // to be cut where it's written.
        public int MaxUnreliablePayload { get { return transport == null ? 1000 : transport.MaxUnreliable - 6; } }

        /// <summary>
        /// Empty buffers and a closed transport are skipped. The buffer is cleared only after a
        /// send.
        /// </summary>
        void FlushPeer(int peer, NetWriter w)
        {
            if (w.Length == 0 || transport == null) return;
            transport.Send(peer, w.Buffer, 0, w.Length, Delivery.Reliable);
            w.Clear();
        }

        /// <summary>
        /// Sends every peer's pending reliable bytes. Empty buffers cost nothing.
        /// </summary>
        void FlushReliable()
        {
            foreach (var kv in reliableOut) FlushPeer(kv.Key, kv.Value);
        }

        // ------------------------------------------------------------------
        // Tick

        void Update()
        {
            if (transport == null) return;
            events.Clear();
            // A failed poll is logged, and whatever events were gathered are still handled.
            try { transport.Poll(events); }
            catch (Exception xx) { Debug.LogWarning("[Co-op] Poll failed: " + xx); }
            for (int i = 0; i < events.Count; i++)
            {
                // A handler may have closed the session; the remaining events are dropped.
                if (transport == null) break;
                try { Handle(events[i]); }
                catch (Exception e) { Debug.LogError("[Co-op] Handling a message failed: " + e); }
            }
            if (transport == null) return;
            // A transport that stopped while the session still thinks it is open counts as a lost
            // link.
            if (!transport.IsRunning && Phase != Stage.Closed)
            {
                Lost(IsHost ? "The network shut down" : "Lost the connection to the host");
                return;
            }

            float now = Time.unscaledTime;
            if (IsHost) HostHousekeeping(now);
            // Once a second, in the lobby or a run, each side pings the other unreliably, stamped
            // with its own clock.
            if (now >= nextPing && (Phase == Stage.Lobby || Phase == Stage.InRun))
            {
                nextPing = now + 1f;
                scratch.Clear();
                scratch.F32(now);
                if (IsHost) Broadcast(CoopMsg.Ping, scratch, false);
                else SendHost(CoopMsg.Ping, scratch, false);
            }
            // A stage the host has moved the run on to starts here, on this player's frame.
            if (InRun && !IsHost && CoopWorld.StageQueued) CoopWorld.StartQueuedStage(this);
            // Everything held waited for this player's own world to be standing (see
            // RunReady): once it is, the held messages are applied in the order they came.
            if (InRun && RunReady) { DrainBacklog(); CoopWorld.Tick(); }
        }

        /// <summary>
        /// Runs after the game's own Update, so state and snapshots carry this frame's results.
        /// </summary>
        void LateUpdate()
        {
            if (transport == null) return;
            // One unscaled clock for every timer in here, so nothing stops during a pause.
            float now = Time.unscaledTime;

            if (InRun && RunReady)
            {
                CoopPause.Tick(this);
                CoopPlayers.Tick();
                CoopCues.Tick();
                // Every 0.05 s a client sends its own state, and both sides flush batched cues.
                if (Due(ref nextState, now, StateInterval))
                {
                    if (!IsHost) CoopPlayers.SendLocalState(this);
                    CoopCues.Flush(this);
                }
                // Every 1/15 s the host sends each remote player a snapshot, within one round.
                if (IsHost && Due(ref nextSnapshot, now, SnapshotInterval))
                {
                    CoopSnapshots.BeginRound();
                    foreach (var p in Players)
                    {
                        if (p.Local || p.Peer < 0) continue;
                        CoopSnapshots.Send(this, p);
                    }
                }
                // A burst that was cut to fit goes out the moment the frame that queued the
                // rest of it ends.
                CoopEnemies.FlushBatches(this);
            }

            // Reliable buffers go out every 1/30 s, and unreliable ones every frame. The transport
            // is flushed only when something was sent.
            bool flush = Due(ref nextFlush, now, FlushInterval);
            if (flush) FlushReliable();
            bool hadUnreliable = FlushUnreliable();
            if (flush || hadUnreliable)
            {
                try { transport.Flush(); }
                catch (Exception e) { Debug.LogWarning("[Co-op] Flush failed: " + e.Message); }
            }
        }

        /// <summary>
        /// The next deadline counts from the previous one, which keeps a steady rate. With next
        /// 1.00, interval 0.05 and now 1.02, next becomes 1.05 and the call returns true. With now
        /// at 1.30, 1.05 is already past, so next becomes 1.35 instead of firing on every frame. A
        /// next of 0 fires on the first call.
        /// </summary>
        static bool Due(ref float next, float now, float interval)
        {
            if (now < next) return false;
            next += interval;
            if (next <= now) next = now + interval;
            return true;
        }

        // ------------------------------------------------------------------
        // Host

        void HostHousekeeping(float now)
        {
            // Peers due for disconnection after a refusal, kick or leave. Keys are collected
            // first, because the dictionary cannot change while it is enumerated.
            if (dropAt.Count > 0)
            {
                List<int> gone = null;
                foreach (var kv in dropAt)
                {
                    if (now < kv.Value) continue;
                    (gone ?? (gone = new List<int>())).Add(kv.Key);
                }
                if (gone != null)
                {
                    foreach (int peer in gone)
                    {
                        dropAt.Remove(peer);
                        pendingPeers.Remove(peer);
                        transport.Disconnect(peer, "Refused");
                    }
                }
            }
            // A peer that connected but sent no Hello within 20 s is disconnected.
            if (pendingPeers.Count > 0)
            {
                List<int> stale = null;
                foreach (var kv in pendingPeers)
                {
                    if (now - kv.Value <= 20f) continue;
                    (stale ?? (stale = new List<int>())).Add(kv.Key);
                }
                if (stale != null)
                {
                    foreach (int peer in stale)
                    {
                        pendingPeers.Remove(peer);
                        transport.Disconnect(peer, "No handshake");
                        Debug.Log("[Co-op] Dropped a connection that never said hello");
                    }
                }
            }

            // In the lobby, the player list is pushed every 2 s or when dirty, and the backend
            // listing is updated with the player count. In a run it is pushed only when dirty.
            if (Phase == Stage.Lobby && (listingDirty || now >= nextLobbyPush))
            {
                nextLobbyPush = now + 2f;
                listingDirty = false;
                SendLobby();
                if (backend != null) backend.UpdateListing(Players.Count, false, "In the lobby (" + Players.Count + "/" + MaxPlayers + ")");
            }
            else if (InRun && listingDirty)
            {
                listingDirty = false;
                SendLobby();
            }
        }

        /// <summary>
        /// On Connected, the host starts the Hello timer for the peer, and a client sends its
        /// Hello. On Disconnected, the host forgets the peer's buffers and timers and removes its
        /// player; any disconnect on a client ends the session.
        /// </summary>
        void Handle(NetEvent ev)
        {
            switch (ev.Kind)
            {
                case NetEventKind.Connected:
                    if (IsHost) pendingPeers[ev.Peer] = Time.unscaledTime;
                    else SendHello();
                    break;

                case NetEventKind.Disconnected:
                    if (IsHost)
                    {
                        pendingPeers.Remove(ev.Peer);
                        dropAt.Remove(ev.Peer);
                        reliableOut.Remove(ev.Peer);
                        unreliableOut.Remove(ev.Peer);
                        var p = ByPeer(ev.Peer);
                        // A reason of "Left" or none reads as "left". Any other reason is shown in
                        // brackets.
                        if (p != null) RemovePlayer(p, ev.Reason == "Left" || string.IsNullOrEmpty(ev.Reason) ? "left" : "disconnected (" + ev.Reason + ")");
                    }
                    else Lost(string.IsNullOrEmpty(ev.Reason) ? "Disconnected from the host" : ev.Reason);
                    break;

                case NetEventKind.Data:
                    Parse(ev.Peer, ev.Data);
                    break;
            }
        }

        /// <summary>
        /// One reader is reused for every dispatch, so a handler must finish reading before it
        /// returns.
        /// </summary>
        readonly NetReader reader = new NetReader();

        /// <summary>
        /// A packet is a sequence of frames, each a type byte, a variable length and that many
        /// payload bytes.
        /// </summary>
        void Parse(int peer, byte[] data)
        {
            var r = new NetReader(data);
            while (!r.AtEnd)
            {
                var type = (CoopMsg)r.U8();
                int length = (int)r.VarU();
                // A bad length abandons the rest of the packet, since the next frame's start
                // cannot be known.
                if (r.Failed || length < 0 || length > r.Remaining) { Debug.LogWarning("[Co-op] Dropped a malformed packet"); return; }
                int at = r.Position;
                // One that touches anything this player's stage builds waits for it (see
                // RunReady): its bytes are kept as they were and the reader goes on.
                if (!IsHost && InRun && !RunReady && Holdable(type))
                {
                    var copy = new byte[length];
                    Buffer.BlockCopy(data, at, copy, 0, length);
                    backlog.Add((peer, type, copy));
                }
                else if (IsHost || !InRun || RunReady || (byte)type < 20)
                {
                    reader.Reset(data, at, length);
                    Dispatch(peer, type, reader);
                }
                // The outer reader always jumps to the next frame, so a handler that reads too
                // little or fails does not shift the frames after it.
                r.Reset(data, at + length, data.Length - at - length);
                if (transport == null) return; // a handler left the session mid-packet
            }
        }

        // The run messages that need this player's world to be standing. Lobby and
        // handshake messages (below 20) never wait, nor do the frequent per-frame ones.
        static bool Holdable(CoopMsg type)
        {
            // Type 20 and above, except the five frequent types; missing those is covered by the
            // next one.
            return (byte)type >= 20 && type != CoopMsg.Snapshot
                && type != CoopMsg.PlayerState && type != CoopMsg.Cue && type != CoopMsg.Tell
                && type != CoopMsg.Shot;
        }

        // Everything kept waiting through the load screen, in arrival order. Stops early if
        // the stage goes away again or the session closes; what's left stays held.
        void DrainBacklog()
        {
            // Held messages wait until the stage is ready.
            if (backlog.Count == 0 || !RunReady) return;
            int held = 0;
            // Stops when a handler makes the stage not ready again, or closes the session. The
            // rest wait for the next drain.
            while (held < backlog.Count && RunReady && transport != null)
            {
                var (peer, type, body) = backlog[held];
                reader.Reset(body, 0, body.Length);
                // A failing held message is logged and still counts as applied, so it is not
                // retried.
                try { Dispatch(peer, type, reader); }
                catch (Exception xx) { Debug.LogError("[Co-op] Applying a held message failed: " + xx); }
                held++;
            }
            // Only the applied messages leave the front of the list; the Min guards against the
            // list having shrunk.
            backlog.RemoveRange(0, Mathf.Min(held, backlog.Count));
        }

        /// <summary>
        /// The peer is passed only to the host side; a client's only peer is the host.
        /// </summary>
        void Dispatch(int peer, CoopMsg type, NetReader r)
        {
            if (IsHost) DispatchHost(peer, type, r);
            else DispatchClient(type, r);
        }

        void DispatchHost(int peer, CoopMsg type, NetReader r)
        {
            // Hello is the only message accepted from a peer that is not yet a player. Any other
            // message from an unknown peer is dropped.
            if (type == CoopMsg.Hello) { HandleHello(peer, r); return; }
            var p = ByPeer(peer);
            if (p == null) return;
            switch (type)
            {
                case CoopMsg.Choice:
                    // A choice counts only in the lobby.
                    if (Phase != Stage.Lobby) break;
                    p.Character = Mathf.Clamp(r.U8(), 0, CharacterRoster.All.Length - 1);
                    p.Ready = r.Bool();
                    listingDirty = true;
                    break;

                case CoopMsg.Ping:
                {
                    // The client's stamp is echoed with the host's clock, which gives the client
                    // its round trip and clock offset.
                    float stamp = r.F32();
                    scratch.Clear();
                    scratch.F32(stamp);
                    scratch.F32(Time.unscaledTime); // the host's clock, for the client's estimate
                    SendTo(p, CoopMsg.Pong, scratch, false);
                    break;
                }
                case CoopMsg.Pong:
                {
                    float stamp = r.F32();
                    // The round trip of the host's own ping, in milliseconds. Values outside
                    // 0..9999 are discarded.
                    int ms = Mathf.RoundToInt((Time.unscaledTime - stamp) * 1000f);
                    if (ms >= 0 && ms < 10000)
                        p.PingMs = p.PingMs < 0 ? ms : Mathf.RoundToInt(Mathf.Lerp(p.PingMs, ms, 0.3f));
                    break;
                }
                case CoopMsg.Leave:
                    // A clean leave: the peer is dropped shortly after, once its line is flushed.
                    dropAt[peer] = Time.unscaledTime + 0.2f;
                    RemovePlayer(p, "left");
                    break;

                case CoopMsg.PlayerState:
                    // Run messages are ignored outside a run.
                    if (!InRun) break;
                    CoopPlayers.OnRemoteState(p, r);
                    break;

                case CoopMsg.Damage:
                    if (!InRun) break;
                    CoopEnemies.HostDamage(p, r);
                    break;

                case CoopMsg.Kill:
                    if (!InRun) break;
                    CoopEnemies.HostKill(p, r);
                    break;

                case CoopMsg.Effect:
                    if (!InRun) break;
                    CoopEnemies.HostEffect(p, r);
                    break;

                case CoopMsg.Request:
                    if (!InRun) break;
                    CoopWorld.OnRequest(p, r);
                    break;

                case CoopMsg.Cue:
                    if (!InRun) break;
                    CoopCues.HostReceive(p, r);
                    break;

                case CoopMsg.PauseAsk:
                    if (InRun) CoopPause.HostAsk(p, r);
                    break;
            }
        }

        /// <summary>
        /// Reads the fields in the order SendHello writes them: protocol, version key, name,
        /// password hash.
        /// </summary>
        void HandleHello(int peer, NetReader r)
        {
            int protocol = r.U16();
            string game = r.Str(200);
            string name = Coop.Clean(r.Str(64), 16, "Player");
            string password = r.Str(128);
            // A truncated Hello is ignored. A peer that is already a player cannot join twice.
            if (r.Failed) return;
            if (ByPeer(peer) != null) return;

            string refuse = null;
            bool needsPassword = false;
            // Checks run in order: protocol and version, then stage, then room, then password. The
            // version message shows the part of each key after its first '|'.
            if (protocol != 3 || game != Coop.VersionKey)
                refuse = "That game is on a different version of VelraLia (host " + Coop.VersionKey.Substring(Coop.VersionKey.IndexOf('|') + 1) + ", you " + (game.Contains("|") ? game.Substring(game.IndexOf('|') + 1) : game) + "). Update to the same build.";
            else if (Phase != Stage.Lobby) refuse = "That game's run has already started.";
            else if (Players.Count >= MaxPlayers) refuse = "That game is full.";
            else if (passwordHash.Length > 0 && password != passwordHash)
            {
                // After a password refusal the peer stays connected, so RetryPassword can send a
                // new Hello. Every other refusal disconnects after 1 s.
                refuse = password.Length == 0 ? "This game needs a password." : "Wrong password.";
                needsPassword = true;
            }

            // The peer has said hello, so the 20 s timer no longer applies to it.
            pendingPeers.Remove(peer);
            if (refuse != null)
            {
                Debug.Log("[Co-op] Refused " + name + ": " + refuse);
                scratch.Clear();
                scratch.Str(refuse);
                scratch.Bool(needsPassword);
                Queue(peer, CoopMsg.Reject, scratch);
                if (!needsPassword) dropAt[peer] = Time.unscaledTime + 1f;
                return;
            }

            // Takes the lowest free Id from 1: with Ids 0, 1 and 3 taken, the new player gets 2.
            int id = 1;
            while (Find(id) != null) id++;
            var p = new CoopPlayer { Id = id, Peer = peer, Name = UniqueName(name) };
            Players.Add(p);
            scratch.Clear();
            scratch.U8((byte)id);
            scratch.Str(ServerName);
            // The Welcome carries the new Id and the server name; the full list follows in the
            // next lobby push.
            Queue(peer, CoopMsg.Welcome, scratch);
            listingDirty = true;
            // The log shows players numbered from 1.
            Debug.Log("[Co-op] " + p.Name + " joined as player " + (id + 1));
        }

        /// <summary>
        /// Compares names without regard to case. If "Ann" is taken the player becomes "Ann2", then
        /// "Ann3".
        /// </summary>
        string UniqueName(string name)
        {
            string chosen = name;
            int n = 2;
            while (true)
            {
                bool taken = false;
                foreach (var p in Players)
                {
                    if (string.Equals(p.Name, chosen, StringComparison.OrdinalIgnoreCase)) { taken = true; break; }
                }
                if (!taken) return chosen;
                chosen = name + n;
                n++;
            }
        }

        /// <summary>
        /// The field order must match ReadLobby.
        /// </summary>
        void SendLobby()
        {
            scratch.Clear();
            scratch.Str(ServerName);
            scratch.Str(InviteCode);
            scratch.Bool(Public);
            scratch.Bool(HasPassword);
            scratch.U8((byte)MaxPlayers);
            scratch.U8((byte)RunDifficulty);
            scratch.Bool(TeamPause);
            scratch.Str(BackendName);
            scratch.U8((byte)Players.Count);
            foreach (var p in Players)
            {
                scratch.U8((byte)p.Id);
                scratch.Str(p.Name);
                scratch.U8((byte)p.Character);
                scratch.Bool(p.Ready);
                // Ping is clamped to -1..9999 so it fits in a short.
                scratch.I16((short)Mathf.Clamp(p.PingMs, -1, 9999));
            }
            Broadcast(CoopMsg.Lobby, scratch, true);
        }

        /// <summary>
        /// The protocol number 3 and the version key must match the host's own, or HandleHello
        /// refuses.
        /// </summary>
        void SendHello()
        {
            scratch.Clear();
            scratch.U16((ushort)3);
            scratch.Str(Coop.VersionKey);
            scratch.Str(Coop.PlayerName);
            scratch.Str(passwordHash);
            Queue(0, CoopMsg.Hello, scratch);
            Notice = "Saying hello...";
        }

        /// <summary>
        /// Only after a password refusal. A new Hello is sent over the same transport.
        /// </summary>
        public void RetryPassword(string password)
        {
            if (IsHost || Phase != Stage.NeedPassword) return;
            passwordHash = CoopWire.HashPassword(password);
            Error = null;
            Phase = Stage.Connecting;
            SendHello();
        }

        /// <summary>
        /// The client side of every message type. Run messages are ignored outside a run.
        /// </summary>
        void DispatchClient(CoopMsg type, NetReader r)
        {
            switch (type)
            {
                case CoopMsg.Welcome:
                {
                    // Stores the assigned Id and enters the lobby, then reports the last used
                    // character as not ready.
                    LocalId = r.U8();
                    ServerName = r.Str(128);
                    Phase = Stage.Lobby;
                    Notice = "";
                    Error = null;
                    Debug.Log("[Co-op] Joined \"" + ServerName + "\" as player " + (LocalId + 1));
                    scratch.Clear();
                    scratch.U8((byte)CoopMenu.LastCharacter);
                    scratch.Bool(false);
                    Queue(0, CoopMsg.Choice, scratch);
                    break;
                }
                case CoopMsg.Reject:
                {
                    string why = r.Str(512);
                    bool asksPassword = r.Bool();
                    Error = why;
                    // A password request moves to NeedPassword and keeps the link; any other
                    // refusal closes the session.
                    if (asksPassword)
                    {
                        Phase = Stage.NeedPassword;
                        Notice = "";
                    }
                    else Fail(why);
                    break;
                }
                case CoopMsg.Lobby:
                    ReadLobby(r);
                    break;

                case CoopMsg.Start:
                    ReadStart(r);
                    break;

                case CoopMsg.Ping:
                {
                    // Echoes the host's stamp, so the host can measure this player's round trip.
                    float stamp = r.F32();
                    scratch.Clear();
                    scratch.F32(stamp);
                    SendHost(CoopMsg.Pong, scratch, false);
                    break;
                }
                case CoopMsg.Pong:
                {
                    float stamp = r.F32();
                    float hostTime = r.F32();
                    float now = Time.unscaledTime;
                    float roundTrip = now - stamp;
                    // Round trips outside 0..10 s are discarded.
                    if (roundTrip >= 0f && roundTrip <= 10f)
                    {
                        PingMs = PingMs < 0 ? Mathf.RoundToInt(roundTrip * 1000f) : Mathf.RoundToInt(Mathf.Lerp(PingMs, roundTrip * 1000f, 0.3f));
                        // The host's clock as it was when it wrote this, taken as landing
                        // mid-way through the round trip. Smoothed, so the scene doesn't jump
                        // every time one slow round trip moves the offset.
                        float sample = hostTime + roundTrip * 0.5f - now;
                        clockOffset = clockKnown ? Mathf.Lerp(clockOffset, sample, 0.2f) : sample;
                        clockKnown = true;
                    }
                    break;
                }
                case CoopMsg.Leave:
                    // The host's own reason ends the session as a lost link.
                    Lost(r.Str(512));
                    break;

                case CoopMsg.Snapshot:
                    if (!InRun) break;
                    CoopSnapshots.Receive(this, r);
                    break;

                case CoopMsg.EnemySpawn:
                    if (!InRun) break;
                    CoopEnemies.ClientSpawn(r);
                    break;

                case CoopMsg.EnemyGone:
                    if (!InRun) break;
                    CoopEnemies.ClientGone(r);
                    break;

                case CoopMsg.PlayerHit:
                    if (!InRun) break;
                    CoopPlayers.OnHit(r);
                    break;

                case CoopMsg.World:
                    if (!InRun) break;
                    CoopWorld.OnWorld(this, r);
                    break;

                case CoopMsg.Tell:
                    if (!InRun) break;
                    CoopWorld.OnTell(r);
                    break;

                case CoopMsg.Shot:
                    if (!InRun) break;
                    CoopWorld.OnShot(r);
                    break;

                case CoopMsg.Progress:
                    if (!InRun) break;
                    CoopWorld.OnProgress(r);
                    break;

                case CoopMsg.Cue:
                    if (!InRun) break;
                    CoopCues.ClientReceive(r);
                    break;

                case CoopMsg.PauseState:
                    if (InRun) CoopPause.OnState(r);
                    break;
            }
        }

        /// <summary>
        /// Reads the layout written by SendLobby, updates known players in place, adds new ones and
        /// drops any the host no longer lists.
        /// </summary>
        void ReadLobby(NetReader r)
        {
            ServerName = r.Str(128);
            InviteCode = r.Str(64);
            Public = r.Bool();
            HasPassword = r.Bool();
            MaxPlayers = r.U8();
            // An out-of-range difficulty byte is clamped to 0..2.
            RunDifficulty = (DifficultyLevel)Mathf.Clamp(r.U8(), 0, 2);
            TeamPause = r.Bool();
            // Read only to move past it; the value is not kept.
            r.Str(32); // the backend, for players who joined by invite code and didn't know it
            int count = r.U8();
            var seen = new List<int>();
            for (int i = 0; i < count && !r.Failed; i++)
            {
                int id = r.U8();
                string name = r.Str(64);
                int character = r.U8();
                bool ready = r.Bool();
                int ping = r.I16();
                seen.Add(id);
                var p = Find(id);
                if (p == null)
                {
                    p = new CoopPlayer { Id = id, Local = id == LocalId };
                    Players.Add(p);
                }
                p.Name = name;
                p.PingMs = ping;
                // The local player's character and ready flag stay as chosen here, so a lobby
                // message sent before the host saw a new choice does not undo it.
                if (!p.Local)
                {
                    p.Character = Mathf.Clamp(character, 0, CharacterRoster.All.Length - 1);
                    p.Ready = ready;
                }
            }
            // Players the host no longer lists are removed. During a run the other systems are
            // told they left.
            for (int i = Players.Count - 1; i >= 0; i--)
            {
                if (seen.Contains(Players[i].Id)) continue;
                var gone = Players[i];
                Players.RemoveAt(i);
                if (InRun) CoopPlayers.OnPlayerLeft(gone, "left");
            }
            // Keeps the client's list in Id order.
            Players.Sort((x, y) => x.Id.CompareTo(y.Id));
        }

        /// <summary>
        /// The player list is rebuilt from the Start message, and every player is marked ready.
        /// </summary>
        void ReadStart(NetReader r)
        {
            Seed = r.I32();
            RunDifficulty = (DifficultyLevel)Mathf.Clamp(r.U8(), 0, 2);
            TeamPause = r.Bool();
            int count = r.U8();
            Players.Clear();
            for (int i = 0; i < count && !r.Failed; i++)
            {
                int id = r.U8();
                var p = new CoopPlayer
                {
                    Id = id,
                    Local = id == LocalId,
                    Name = r.Str(64),
                    Character = Mathf.Clamp(r.U8(), 0, CharacterRoster.All.Length - 1),
                    Ready = true
                };
                Players.Add(p);
            }
            // The run starts only when the message read cleanly and the local Id is among the
            // players.
            if (r.Failed || LocalPlayer == null) { Fail("The host sent a broken start message."); return; }
            BeginRunLocal();
        }

        // ------------------------------------------------------------------
        // State

        IOnlineBackend backend;
        INetTransport transport;
        float nextFlush;
        float nextPing;
        float nextLobbyPush;
        float nextState;
        float nextSnapshot;

        /// <summary>
        /// Intervals in unscaled seconds: reliable flush 30 times a second, own state every 0.05 s,
        /// snapshots 15 times a second.
        /// </summary>
        const float FlushInterval = 1f / 30f;
        const float StateInterval = 0.05f;
        const float SnapshotInterval = 1f / 15f;
        /// <summary>
        /// The size at which a peer's reliable buffer is sent early.
        /// </summary>
        const int ReliableFlushBytes = 24576;
        /// <summary>
        /// Reliable messages larger than this are logged in Queue.
        /// </summary>
        const int RelayMaxReliable = 47104;
        public const int MaxBatchRecords = 256;

        readonly List<NetEvent> events = new List<NetEvent>();
        readonly Dictionary<int, NetWriter> reliableOut = new Dictionary<int, NetWriter>();
        readonly Dictionary<int, NetWriter> unreliableOut = new Dictionary<int, NetWriter>();
        /// <summary>
        /// Peer number to the time it connected, until its Hello arrives.
        /// </summary>
        readonly Dictionary<int, float> pendingPeers = new Dictionary<int, float>();
        /// <summary>
        /// Peer number to the time it is to be disconnected.
        /// </summary>
        readonly Dictionary<int, float> dropAt = new Dictionary<int, float>();
        /// <summary>
        /// Held messages as peer, type and a copy of the payload, in arrival order.
        /// </summary>
        readonly List<(int peer, CoopMsg type, byte[] body)> backlog = new List<(int peer, CoopMsg type, byte[] body)>();
        /// <summary>
        /// Shared by every internal send and by Begin.
        /// </summary>
        readonly NetWriter scratch = new NetWriter(512);
        /// <summary>
        /// Holds one unreliable message while SendNow decides where it goes.
        /// </summary>
        readonly NetWriter frame = new NetWriter(1400);
        /// <summary>
        /// Starts true, so a new host pushes the lobby at once.
        /// </summary>
        bool listingDirty = true;
    }
}
