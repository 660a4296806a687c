using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A fingerprint of the game's scripts: the commit, whether the checkout was dirty, a short
    /// SHA-1 over every script, the file count and when it was made.
    ///
    /// Builds read it from a stamped text resource; the editor computes it from the live tree.
    /// </summary>
    public static class BuildStamp
    {
        public const string ResourceName = "BuildStamp";
        public const string ResourcePath = "Assets/BrateNo/Resources/BuildStamp.txt";
        private const string ScriptsDir = "Assets/BrateNo/Scripts";

        public static string Commit { get; private set; } = "";
        public static string ScriptsHash { get; private set; } = "";
        public static string BuiltUtc { get; private set; } = "";
        public static string Dirty { get; private set; } = "?";
        public static int ScriptFiles { get; private set; }

        /// <summary>
        /// What a report quotes, or "unstamped" when there is neither a hash nor a commit.
        /// </summary>
        public static string Line
        {
            get
            {
                Load();
                // Dirty alone doesn't count. It defaults to "?" even when nothing was read.
                if (ScriptsHash.Length == 0 && Commit.Length == 0) return "unstamped";
                string c = Commit.Length > 0 ? Commit : "no-git";
                if (Dirty == "1") c += "+dirty";
                else if (Dirty == "?") c += "?";
                return $"{c} · code {(ScriptsHash.Length > 0 ? ScriptsHash : "?")} ({ScriptFiles} files)";
            }
        }

        private static bool loaded;

        private static void Load()
        {
            if (loaded) return;
            // Set before the try, so a failure isn't retried on every read of Line.
            loaded = true;
            try
            {
                if (Application.isEditor)
                {
                    // In the editor read the live tree — the asset may be stale.
                    FromText(Compute(ProjectRoot()));
                    return;
                }
                var stamp = Resources.Load<TextAsset>(ResourceName);
                if (stamp != null) FromText(stamp.text);
            }
            catch (Exception e) { Debug.LogWarning($"[BuildStamp] Couldn't read the build stamp: {e.Message}"); }
        }

        private static void FromText(string text)
        {
            foreach (var raw in text.Split('\n'))
            {
                int eq = raw.IndexOf('=');
                // Lines without a key, or starting with '=', are skipped. Unknown keys are
                // ignored.
                if (eq <= 0) continue;
                switch (raw.Substring(0, eq).Trim())
                {
                    case "commit": Commit = raw.Substring(eq + 1).Trim(); break;
                    case "dirty": Dirty = raw.Substring(eq + 1).Trim(); break;
                    case "scripts": ScriptsHash = raw.Substring(eq + 1).Trim(); break;
                    // An unparsable count becomes 0.
                    case "files": int.TryParse(raw.Substring(eq + 1).Trim(), out int n); ScriptFiles = n; break;
                    case "built": BuiltUtc = raw.Substring(eq + 1).Trim(); break;
                }
            }
        }

        private static string ProjectRoot() => Path.GetDirectoryName(Application.dataPath);

        /// <summary>
        /// The stamp text for [root]'s scripts: SHA-1 over each .cs file's relative path and LF, its
        /// content without CRs and a NUL, taken in ordinal relative-path order — so a reordering, a
        /// rename, and the same bytes under a different path all change it. The first five bytes are
        /// kept, in hex.
        ///
        /// `commit` falls back to git's short HEAD when empty or "local"; the dirty flag is "?" when
        /// git can't be asked.
        /// </summary>
        public static string Compute(string root, string commit = null)
        {
            string dir = Path.Combine(root, ScriptsDir);
            string hash = "";
            int files = 0;
            if (Directory.Exists(dir))
            {
                string[] paths = Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories);
                var rel = new string[paths.Length];
                // Relative, forward-slashed paths make the hash independent of checkout location
                // and OS.
                for (int i = 0; i < paths.Length; i++) rel[i] = paths[i].Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/');
                // Sorts the full paths along with their relative keys so both stay paired.
                Array.Sort(rel, paths, StringComparer.Ordinal);
                using (var sha = SHA1.Create())
                using (var ms = new MemoryStream())
                {
                    for (int i = 0; i < paths.Length; i++)
                    {
                        var name = Encoding.UTF8.GetBytes(rel[i] + "\n");
                        ms.Write(name, 0, name.Length);
                        // Normalize CRLF: a Windows checkout hashes the same as any other.
                        foreach (byte b in File.ReadAllBytes(paths[i])) if (b != 0x0d) ms.WriteByte(b);
                        // The NUL ends each file so content can't run into the next name.
                        ms.WriteByte(0);
                    }
                    byte[] h = sha.ComputeHash(ms.ToArray());
                    var sb = new StringBuilder();
                    for (int i = 0; i < 5; i++) sb.Append(h[i].ToString("x2"));
                    hash = sb.ToString();
                }
                files = paths.Length;
            }
            string live = Git(root, "rev-parse --short HEAD");
            // Status is asked only when git answered for HEAD. Otherwise dirty becomes "?".
            string status = live != null ? Git(root, "status --porcelain") : null;
            if (string.IsNullOrEmpty(commit) || commit == "local") commit = live ?? "";
            string dirty = status == null ? "?" : status.Trim().Length > 0 ? "1" : "0";
            return $"commit={commit.Trim()}\ndirty={dirty}\nscripts={hash}\nfiles={files}\nbuilt={DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\n";
        }

        private static string Git(string project, string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("git", args)
                {
                    WorkingDirectory = project,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    if (p == null) return null;
                    // Output is read asynchronously before waiting, so a full pipe can't block git
                    // from exiting.
                    var read = p.StandardOutput.ReadToEndAsync();
                    // After 10 s the process is killed and the call counts as a failure.
                    if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } return null; }
                    return p.ExitCode == 0 ? read.Result.Trim() : null;
                }
            }
            catch { return null; }
        }
    }
}
