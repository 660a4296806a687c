// Stand-in for the game's leaderboard and play-log server (https://leaderboard.example/api/scores and
// https://playlogs.example/api/playlogs), which can't be had. Written from the game's client (OnlineScores.cs,
// PlayLog.cs class PlayLogUploads). It listens on 127.0.0.1 only and keeps everything in one folder:
//   POST /api/scores            a finished run (JSON), signed: X-Bonk-Signature = hex HMAC-SHA256 of the body bytes
//                               with the game's key; kept, one row per run id; 400 on a bad signature or body
//   GET  /api/scores[?mode=coop|daily&day=yyyy-MM-dd]
//                               the boards the game reads: {available, version, runs, players,
//                               boards:{time,kills,gold,level}}, computed from the stored runs of that mode (and day)
//   GET  /api/scores/run?id=    {ok, loadout} of one stored run, or 404
//   POST /api/playlogs          a run's play log (JSON), signed the same way; kept, one file per run id
// The Unity stand-in sends the game's *.example requests here when STANDIN_EXAMPLE_HOSTS_URL is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ScoreServer
{
    public sealed class LeaderboardServer : IDisposable
    {
        /// <summary>The key the game signs with (OnlineScores.cs Key).</summary>
        public const string GameKey = "YOUR_SIGNING_KEY";

        /// <summary>Rows per board.</summary>
        public const int BoardRows = 25;

        const int MaxBody = 8 * 1024 * 1024;

        readonly HttpListener listener;
        readonly byte[] key;
        readonly string runsDir, logsDir;
        readonly object gate = new object();
        readonly Dictionary<string, Run> runs = new Dictionary<string, Run>(StringComparer.Ordinal);
        readonly Action<string> log;
        Task loop;

        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);
        public string Store { get; }

        sealed class Run
        {
            public string id, version, player, name, hero, daily, when;
            public double seconds;
            public long kills, gold, level, difficulty, players;
            public bool won;
            public string loadout; // the loadout object's JSON text as posted, or null
        }

        LeaderboardServer(string store, int port, string signingKey, Action<string> log, HttpListener listener)
        {
            Store = store;
            Port = port;
            key = Encoding.UTF8.GetBytes(signingKey);
            this.log = log ?? (_ => { });
            this.listener = listener;
            runsDir = Path.Combine(store, "runs");
            logsDir = Path.Combine(store, "playlogs");
        }

        /// <summary>Starts serving on 127.0.0.1:port (0: a free port) with the runs already kept in the store folder.</summary>
        public static LeaderboardServer Start(string store, int port = 0, string signingKey = GameKey, Action<string> log = null)
        {
            if (string.IsNullOrEmpty(store)) throw new ArgumentException("a store folder is needed", nameof(store));
            store = Path.GetFullPath(store);
            HttpListener listener = null;
            for (int attempt = 0; ; attempt++)
            {
                int p = port > 0 ? port : FreePort();
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + p.ToString(CultureInfo.InvariantCulture) + "/");
                try
                {
                    l.Start();
                    listener = l;
                    port = p;
                    break;
                }
                catch (HttpListenerException) when (port == 0 && attempt < 20)
                {
                    l.Close();
                }
            }
            var server = new LeaderboardServer(store, port, signingKey ?? GameKey, log, listener);
            Directory.CreateDirectory(server.runsDir);
            Directory.CreateDirectory(server.logsDir);
            server.LoadStore();
            server.loop = Task.Run(server.Serve);
            return server;
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int p = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return p;
        }

        public void Dispose()
        {
            try { listener.Stop(); } catch (Exception) { }
            try { listener.Close(); } catch (Exception) { }
            try { loop?.Wait(2000); } catch (Exception) { }
        }

        // ---- store ------------------------------------------------------------------------------------------

        void LoadStore()
        {
            foreach (var file in Directory.GetFiles(runsDir, "*.json"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
                    var root = doc.RootElement;
                    var run = ReadRun(root.GetProperty("post"), out _);
                    if (run == null) continue;
                    run.when = root.TryGetProperty("when", out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() : "";
                    runs[run.id] = run;
                }
                catch (Exception e) { log("skipped " + file + ": " + e.Message); }
            }
            log("store " + Store + ": " + runs.Count + " run(s)");
        }

        static string FileName(string id)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(id));
            return Convert.ToHexStringLower(hash, 0, 16) + ".json";
        }

        static void WriteAtomic(string path, byte[] bytes)
        {
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }

        // ---- HTTP -------------------------------------------------------------------------------------------

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status = 500;
            string note = "";
            try
            {
                string path = req.Url.AbsolutePath.TrimEnd('/');
                string method = req.HttpMethod;
                byte[] reply;
                if (path == "/api/scores" && method == "POST") (status, reply, note) = PostScore(req);
                else if (path == "/api/scores" && method == "GET") (status, reply, note) = GetBoards(req);
                else if (path == "/api/scores/run" && method == "GET") (status, reply, note) = GetRun(req);
                else if (path == "/api/playlogs" && method == "POST") (status, reply, note) = PostPlayLog(req);
                else if (path == "/api/scores" || path == "/api/scores/run" || path == "/api/playlogs")
                    (status, reply) = (405, Error("method not allowed"));
                else (status, reply) = (404, Error("not found"));
                Answer(ctx, status, reply);
            }
            catch (Exception e)
            {
                note = e.Message;
                try { Answer(ctx, 500, Error("server error")); } catch (Exception) { }
            }
            log($"{req.HttpMethod} {req.Url.PathAndQuery} {status}{(note.Length > 0 ? " " + note : "")}");
        }

        static void Answer(HttpListenerContext ctx, int status, byte[] body)
        {
            var res = ctx.Response;
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
            res.Close();
        }

        static byte[] Error(string message) =>
            JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { ["ok"] = false, ["error"] = message });

        static readonly byte[] Ok = Encoding.UTF8.GetBytes("{\"ok\":true}");

        static byte[] ReadBody(HttpListenerRequest req)
        {
            using var ms = new MemoryStream();
            var buf = new byte[81920];
            int n;
            while ((n = req.InputStream.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (ms.Length > MaxBody) return null;
            }
            return ms.ToArray();
        }

        bool Signed(HttpListenerRequest req, byte[] body)
        {
            string given = req.Headers["X-Bonk-Signature"];
            if (string.IsNullOrEmpty(given)) return false;
            byte[] want = Encoding.ASCII.GetBytes(Convert.ToHexStringLower(HMACSHA256.HashData(key, body)));
            byte[] got = Encoding.ASCII.GetBytes(given.Trim().ToLowerInvariant());
            return CryptographicOperations.FixedTimeEquals(want, got);
        }

        (int, byte[], string) PostScore(HttpListenerRequest req)
        {
            byte[] body = ReadBody(req);
            if (body == null) return (400, Error("body too large"), "too large");
            if (!Signed(req, body)) return (400, Error("bad signature"), "bad signature");
            Run run;
            string why;
            try
            {
                using var doc = JsonDocument.Parse(body);
                run = ReadRun(doc.RootElement, out why);
            }
            catch (JsonException e) { run = null; why = "not JSON: " + e.Message; }
            if (run == null) return (400, Error("bad run: " + why), why);

            lock (gate)
            {
                // One row per run: a run posted again replaces its row and keeps its first time.
                run.when = runs.TryGetValue(run.id, out var old) && !string.IsNullOrEmpty(old.when)
                    ? old.when
                    : DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                var file = new StringBuilder();
                file.Append("{\"when\":").Append(JsonSerializer.Serialize(run.when)).Append(",\"post\":");
                file.Append(Encoding.UTF8.GetString(body)).Append('}');
                WriteAtomic(Path.Combine(runsDir, FileName(run.id)), Encoding.UTF8.GetBytes(file.ToString()));
                runs[run.id] = run;
            }
            return (200, Ok, "run " + run.id);
        }

        /// <summary>The fields of one posted run; null, with the reason, when the body is not a run.</summary>
        static Run ReadRun(JsonElement post, out string why)
        {
            why = null;
            if (post.ValueKind != JsonValueKind.Object) { why = "not an object"; return null; }
            string missing = null;
            string Text(string name, bool needed)
            {
                if (post.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
                if (needed && missing == null) missing = "no " + name;
                return "";
            }
            double Number(string name, bool needed)
            {
                if (post.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number) return v.GetDouble();
                if (needed && missing == null) missing = "no number " + name;
                return 0;
            }
            bool Flag(string name) =>
                post.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True
                    || v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);

            var run = new Run
            {
                id = Text("run", true), version = Text("version", true), player = Text("player", true),
                name = Text("name", false), hero = Text("hero", false), daily = Text("daily", false),
                seconds = Number("seconds", true), kills = (long)Number("kills", true), gold = (long)Number("gold", true),
                level = (long)Number("level", true), difficulty = (long)Number("difficulty", false),
                players = Math.Max(1, (long)Number("players", false)), won = Flag("won")
            };
            why = missing;
            if (why == null && string.IsNullOrEmpty(run.id)) why = "empty run id";
            if (why == null && (double.IsNaN(run.seconds) || double.IsInfinity(run.seconds))) why = "bad seconds";
            if (why != null) return null;
            if (post.TryGetProperty("loadout", out var kit) && kit.ValueKind == JsonValueKind.Object) run.loadout = kit.GetRawText();
            return run;
        }

        (int, byte[], string) GetBoards(HttpListenerRequest req)
        {
            string mode = req.QueryString["mode"] ?? "";
            string day = req.QueryString["day"];
            if (mode != "" && mode != "coop" && mode != "daily") return (400, Error("unknown mode"), "mode " + mode);
            if (mode == "daily" && string.IsNullOrEmpty(day))
                day = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            List<Run> all;
            lock (gate) all = runs.Values.ToList();

            // The boards are the newest build's, as the game's page says ("Everyone on build v...").
            string version = all.Count == 0 ? "" : all.Select(r => r.version).OrderBy(v => v, VersionOrder.Instance).Last();
            var rows = all.Where(r => r.version == version
                && (mode == "" || mode == "coop" && r.players > 1 || mode == "daily" && r.daily == day)).ToList();

            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteBoolean("available", all.Count > 0);
                w.WriteString("version", version);
                w.WriteNumber("runs", rows.Count);
                w.WriteNumber("players", rows.Select(r => r.player).Distinct(StringComparer.Ordinal).Count());
                w.WriteStartObject("boards");
                Board(w, "time", rows, r => r.seconds);
                Board(w, "kills", rows, r => r.kills);
                Board(w, "gold", rows, r => r.gold);
                Board(w, "level", rows, r => r.level);
                w.WriteEndObject();
                w.WriteEndObject();
            }
            return (200, ms.ToArray(), $"{rows.Count} run(s)");
        }

        // Best value first; ties go to the earlier run, as the game's own boards rank them.
        static void Board(Utf8JsonWriter w, string name, List<Run> rows, Func<Run, double> value)
        {
            w.WriteStartArray(name);
            foreach (var r in rows.OrderByDescending(value).ThenBy(r => r.when, StringComparer.Ordinal).Take(BoardRows))
            {
                w.WriteStartObject();
                w.WriteString("id", r.id);
                w.WriteString("name", r.name);
                w.WriteString("hero", r.hero);
                w.WriteString("when", r.when);
                w.WriteNumber("seconds", r.seconds);
                w.WriteNumber("kills", r.kills);
                w.WriteNumber("level", r.level);
                w.WriteNumber("difficulty", r.difficulty);
                w.WriteNumber("players", r.players);
                w.WriteNumber("gold", r.gold);
                w.WriteBoolean("won", r.won);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        sealed class VersionOrder : IComparer<string>
        {
            public static readonly VersionOrder Instance = new VersionOrder();
            public int Compare(string a, string b)
            {
                bool va = Version.TryParse(a, out var x), vb = Version.TryParse(b, out var y);
                if (va && vb) return x.CompareTo(y);
                if (va != vb) return va ? 1 : -1;
                return string.CompareOrdinal(a, b);
            }
        }

        (int, byte[], string) GetRun(HttpListenerRequest req)
        {
            string id = req.QueryString["id"];
            Run run = null;
            if (!string.IsNullOrEmpty(id)) lock (gate) runs.TryGetValue(id, out run);
            if (run == null) return (404, Error("no such run"), "no run " + id);
            string body = "{\"ok\":true,\"loadout\":" + (run.loadout ?? "null") + "}";
            return (200, Encoding.UTF8.GetBytes(body), "run " + id);
        }

        (int, byte[], string) PostPlayLog(HttpListenerRequest req)
        {
            byte[] body = ReadBody(req);
            if (body == null) return (400, Error("body too large"), "too large");
            if (!Signed(req, body)) return (400, Error("bad signature"), "bad signature");
            string id;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                id = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("run", out var r)
                    && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            }
            catch (JsonException) { id = null; }
            if (string.IsNullOrEmpty(id)) return (400, Error("bad play log"), "bad body");
            lock (gate) WriteAtomic(Path.Combine(logsDir, FileName(id)), body);
            return (200, Ok, "play log " + id);
        }
    }
}
