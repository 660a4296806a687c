// The stand-in's session registry (not a Unity type): Unity's session service is not rebuilt. Sessions are kept on
// this machine only, one JSON file a session in a folder, so players in two processes (or two back ends in one)
// see each other. The folder is the setting UGS_STANDIN_DIR (an environment variable), or by default
// "unity-services-standin/sessions" under the temp directory. A session whose owning process has ended is dropped
// when the folder is next read. Changes are made under a lock file, one process at a time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Unity.Services.Multiplayer
{
    internal static class SessionRegistry
    {
        internal sealed class Property
        {
            public string Value { get; set; }
            public VisibilityPropertyOptions Visibility { get; set; }
            public PropertyIndex Index { get; set; }
        }

        internal sealed class Record
        {
            public string Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public int MaxPlayers { get; set; }
            public int Players { get; set; }
            public bool IsPrivate { get; set; }
            public bool IsLocked { get; set; }
            public bool HasPassword { get; set; }
            public Dictionary<string, Property> Properties { get; set; } = new Dictionary<string, Property>();
            /// <summary>The host's UDP port on 127.0.0.1, the stand-in's relay.</summary>
            public int Port { get; set; }
            public string OwnerPlayer { get; set; }
            public int OwnerPid { get; set; }
            public long OwnerStarted { get; set; }
        }

        static readonly object gate = new object();
        static readonly int pid = Environment.ProcessId;
        static readonly long started = StartedTicks(pid);

        static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("UGS_STANDIN_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "unity-services-standin", "sessions") : dir;
            }
        }

        static long StartedTicks(int processId)
        {
            try { using (var p = Process.GetProcessById(processId)) return p.StartTime.ToUniversalTime().Ticks; }
            catch (Exception) { return 0; }
        }

        static bool Alive(Record r)
        {
            if (r.OwnerPid == pid) return r.OwnerStarted == started;
            try
            {
                using (var p = Process.GetProcessById(r.OwnerPid))
                {
                    if (p.HasExited) return false;
                }
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            // A reused process id has a different start time.
            long t = StartedTicks(r.OwnerPid);
            return t == 0 || r.OwnerStarted == 0 || Math.Abs(t - r.OwnerStarted) < TimeSpan.TicksPerSecond;
        }

        /// <summary>Runs the change with the registry to itself.</summary>
        internal static T Change<T>(Func<T> change)
        {
            lock (gate)
            {
                Directory.CreateDirectory(Folder);
                using (Lock()) return change();
            }
        }

        static FileStream Lock()
        {
            var path = Path.Combine(Folder, ".lock");
            var wait = Stopwatch.StartNew();
            while (true)
            {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (wait.Elapsed.TotalSeconds < 10) { Thread.Sleep(5); }
            }
        }

        /// <summary>Every live session; the files of dead owners are removed. Call inside Change.</summary>
        internal static List<Record> ReadAll()
        {
            var all = new List<Record>();
            foreach (var file in Directory.GetFiles(Folder, "*.json"))
            {
                Record r;
                try { r = JsonSerializer.Deserialize<Record>(File.ReadAllText(file)); }
                catch (Exception) { continue; }
                if (r == null || r.Id == null) continue;
                if (!Alive(r)) { try { File.Delete(file); } catch (Exception) { } continue; }
                all.Add(r);
            }
            return all;
        }

        internal static Record Find(string id)
        {
            foreach (var r in ReadAll()) if (r.Id == id) return r;
            return null;
        }

        /// <summary>Call inside Change.</summary>
        internal static void Write(Record r)
        {
            if (r.OwnerPid == 0) { r.OwnerPid = pid; r.OwnerStarted = started; }
            var path = Path.Combine(Folder, r.Id + ".json");
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(r));
            File.Move(temp, path, true);
        }

        /// <summary>Call inside Change.</summary>
        internal static void Delete(string id)
        {
            try { File.Delete(Path.Combine(Folder, id + ".json")); } catch (Exception) { }
        }
    }
}
