namespace VelraLia.Net {
  /// <summary>One thing to host, from any backend.</summary>
  public sealed class GameListing {
    /// <summary>
    /// Blank strings rather than null, so listings built without these fields still compare and
    /// display.
    /// </summary>
    public string Backend, Id, Name = "", Host = "", Version = "", Status = "";
    public int Players, MaxPlayers, PingMs = -1;
    public bool Locked, InProgress;
    /// <summary>
    /// A MaxPlayers of zero or less means there is no cap, so the game never reads as full.
    /// </summary>
    public bool Full { get { return MaxPlayers > 0 && Players >= MaxPlayers; } }
    public object Handle;
  }

  public sealed class HostSettings {
    public string Name = "VelraLia", Password = "";
    public bool Public = true;
    public int MaxPlayers = 4;
    /// <summary>A build's exact version: people must not meet across different ones.</summary>
    public string Version = "";
    public string HostName = "";
  }

  public static class OnlineBackends {
    static readonly System.Collections.Generic.List<IOnlineBackend> all =
      new System.Collections.Generic.List<IOnlineBackend>();

    public static System.Collections.Generic.IReadOnlyList<IOnlineBackend> All { get { return all; } }

    public static void Register(IOnlineBackend backend) {
      // A backend with the same Id replaces the earlier one, and the newest goes first in All.
      all.RemoveAll((b) => b.Id == backend.Id);
      all.Insert(0, backend);
    }

    public static IOnlineBackend Get(string id) {
      foreach (var b in all) if (b.Id == id) return b;
      return null;
    }

    public static IOnlineBackend Online { get { return Get("online"); } }

    /// <summary>Always available: LAN multiplayer needs nothing external.</summary>
    public static IOnlineBackend Lan { get { return Get("lan"); } }

    static OnlineBackends() {
      all.Add(new LanBackend());
    }
  }

  /// <summary>
  /// "LAN party": always available, no service. HOST = Transport.UdpTransport on
  /// LanPort; GAMES are found with LanDiscovery probes; the invite code is
  /// "ip", or "ip:port" when not on LanPort.
  /// </summary>
  public sealed class LanBackend : IOnlineBackend {
    const int LanPort = 27777;

    public string Id { get { return "lan"; } }
    public string DisplayName { get { return "LAN"; } }
    public string Problem { get { return null; } }
    public string InviteCode { get; private set; }

    HostSettings hosting;

    public System.Threading.Tasks.Task<INetTransport> HostAsync(HostSettings settings) {
      hosting = settings;
      players = 1; inProgress = false; status = "In the lobby";
      // The host counts as one of MaxPlayers (players starts at 1), so this passes the rest, never
      // below 1: MaxPlayers 4 gives 3.
      var transport = UdpTransport.Host(LanPort, System.Math.Max(1, settings.MaxPlayers - 1));
      // The reply is built fresh for each probe, so UpdateListing changes show at once. After
      // LeaveAsync or with Public off, it returns null.
      transport.DiscoveryInfo = () => hosting != null && hosting.Public ? Encode() : null;
      var ip = LocalAddress();
      // The port is added only when it differs from LanPort, because joining by code assumes
      // LanPort when none is given.
      InviteCode = transport.Port == LanPort ? ip : ip + ":" + transport.Port;
      return System.Threading.Tasks.Task.FromResult<INetTransport>(transport);
    }

    string status = "In the lobby"; int players = 1; bool inProgress;
    byte[] Encode() {
      var w = new NetWriter(128);
      // Format tag; BrowseAsync skips replies whose first byte is not 1, and the field order below
      // must match its reads.
      w.U8(1);
      w.Str(hosting.Name); w.Str(hosting.HostName); w.Str(hosting.Version); w.Str(status);
      // One byte each, so only counts from 0 to 255 come through unchanged.
      w.U8((byte)players); w.U8((byte)hosting.MaxPlayers);
      w.Bool(!string.IsNullOrEmpty(hosting.Password));
      w.Bool(inProgress);
      return w.ToArray();
    }

    /// <summary>The host app calls this as players come and go / the map changes.</summary>
    public void UpdateListing(int players, bool inProgress, string status) {
      this.players = players; this.inProgress = inProgress; this.status = status ?? "";
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.List<GameListing>> BrowseAsync(string version) {
      var found = new System.Collections.Generic.List<GameListing>();
      var replies = new System.Collections.Generic.List<(System.Net.IPEndPoint from, byte[] payload)>();
      LanDiscovery disco;
      try { disco = new LanDiscovery(); } catch (System.Exception exception) {
        NetLog.Warn("[LAN] Discovery unavailable: " + exception.Message); return found; }
      try {
        // Probe every 300 ms and keep listening for about 0.9 s in all.
        for (int step = 0; step < 9; step++) {
          // Steps 0, 3 and 6 probe, so three probes go out across nine 100 ms waits.
          if (step % 3 == 0) disco.Probe();
          await System.Threading.Tasks.Task.Delay(100);
          disco.Collect(replies);
        }
      }
      finally { disco.Dispose(); }
      foreach (var reply in replies) {
        var from = reply.from;
        var r = new NetReader(reply.payload);
        if (r.U8() != 1) continue;
        var g = new GameListing {
          Backend = Id, Id = from.ToString(), Handle = from,
          Name = r.Str(128), Host = r.Str(64), Version = r.Str(128), Status = r.Str(128),
          Players = r.U8(), MaxPlayers = r.U8(), Locked = r.Bool(), InProgress = r.Bool(),
        };
        // The reader never throws, so truncated or oversized replies are caught only here.
        if (r.Failed) continue;
        bool dup = false;
        // The address is not compared, so one game answering from several addresses is listed
        // once, by its first reply.
        foreach (var existing in found) if (existing.Handle is System.Net.IPEndPoint ep && ep.Port == from.Port && existing.Name == g.Name && existing.Host == g.Host) { dup = true; break; }
        if (!dup) found.Add(g);
      }
      return found;
    }

    public System.Threading.Tasks.Task<INetTransport> JoinAsync(GameListing game) {
      // The endpoint stored when browsing is preferred; otherwise Id is parsed, with LanPort as
      // the default.
      return System.Threading.Tasks.Task.FromResult<INetTransport>(UdpTransport.Connect(game.Handle as System.Net.IPEndPoint
        ?? UdpTransport.ParseEndpoint(game.Id, LanPort)));
    }

    public System.Threading.Tasks.Task<INetTransport> JoinCodeAsync(string code) {
      return System.Threading.Tasks.Task.FromResult<INetTransport>(UdpTransport.Connect(UdpTransport.ParseEndpoint(code, LanPort)));
    }

    public System.Threading.Tasks.Task LeaveAsync() {
      // A null hosting makes the discovery callback stop answering.
      hosting = null; InviteCode = null;
      return System.Threading.Tasks.Task.CompletedTask;
    }

    static string localAddress;
    static int localAddressAt;

    /// <summary>This machine's own LAN address: the one "a friend on the same
    /// connection" needs, since loopback is unreachable for them. Cached for 5 s.</summary>
    public static string LocalAddress() {
      int now = System.Environment.TickCount;
      // Subtracting TickCount values still gives the right age after the counter wraps.
      if (localAddress != null && now - localAddressAt < 5000) return localAddress;
      // Set before the probe, so a failure also caches loopback for 5 s.
      localAddressAt = now; localAddress = "127.0.0.1";
      try {
        // The address the machine routes OUTWARD from, not guessed from a hostname.
        using (var probe = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
          System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp)) {
          // A UDP connect sends nothing; it only makes the socket pick the outgoing interface.
          probe.Connect(System.Environment.GetEnvironmentVariable("VELRALIA_LAN_PROBE") ?? "8.8.8.8", 65530);
          if (probe.LocalEndPoint is System.Net.IPEndPoint ep) localAddress = ep.Address.ToString();
        }
      } catch (System.Exception) { /* offline: the loopback answer stands */ }
      return localAddress;
    }

    /// <summary>Does this code look like an address (has '.' or ':', or is "localhost")?</summary>
    public static bool LooksLikeAddress(string code) {
      code = (code ?? "").Trim();
      if (code.Length == 0) return false;
      // Covers "ip", "ip:port" and IPv6; any dotted host name also counts.
      if (code.Contains(".") || code.Contains(":")) return true;
      return string.Equals(code, "localhost", System.StringComparison.OrdinalIgnoreCase);
    }
  }
}
