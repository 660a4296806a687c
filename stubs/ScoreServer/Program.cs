// Stand-in for the game's leaderboard and play-log server: the command line. See LeaderboardServer.cs.
//   dotnet run --project stubs/ScoreServer -- --store DIR [--port 5080] [--key KEY]
// Then start the game with STANDIN_EXAMPLE_HOSTS_URL=http://127.0.0.1:5080 so its *.example requests come here.
using System;
using System.Globalization;
using System.Threading;

namespace ScoreServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string store = null, key = LeaderboardServer.GameKey;
            int port = 5080;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                if (a == "--store" && next != null) { store = next; i++; }
                else if (a == "--port" && next != null && int.TryParse(next, NumberStyles.None, CultureInfo.InvariantCulture, out port)) i++;
                else if (a == "--key" && next != null) { key = next; i++; }
                else
                {
                    Console.Error.WriteLine("usage: ScoreServer --store DIR [--port N (5080; 0 = any free port)] [--key KEY]");
                    return 2;
                }
            }
            if (store == null)
            {
                Console.Error.WriteLine("usage: ScoreServer --store DIR [--port N (5080; 0 = any free port)] [--key KEY]");
                return 2;
            }

            using var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            using (var server = LeaderboardServer.Start(store, port, key, line => Console.WriteLine("[ScoreServer] " + line)))
            {
                Console.WriteLine("[ScoreServer] listening on " + server.Url);
                stop.Wait();
            }
            return 0;
        }
    }
}
