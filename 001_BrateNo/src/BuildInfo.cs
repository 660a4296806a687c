using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Version, track and the script fingerprint.
    ///
    /// `Version` and `Commit` come from Application.version, split at its '+'. `Track` is "dev" in
    /// the editor and otherwise read from track.txt beside the build, falling back to "dev".
    /// </summary>
    public static class BuildInfo
    {
        public static string Version { get; private set; }
        public static string Commit { get; private set; }
        public static string Track { get; private set; }

        public static bool IsStable => Track == "stable";
        public static string Label
        {
            get
            {
                // Only the first letter is capitalised, for example "stable" becomes "Stable".
                string t = Track.Length > 0 ? char.ToUpper(Track[0]) + Track.Substring(1) : Track;
                return Commit.Length > 0 ? $"{Version} · {Commit} · {t}" : $"{Version} · {t}";
            }
        }
        /// <summary>
        /// BuildStamp's line: the commit with its dirty flag, the script hash and the file count.
        /// </summary>
        public static string Fingerprint => BuildStamp.Line;

        /// <summary>
        /// The label plus the fingerprint: what a player reads back on the other end of a report.
        /// </summary>
        public static string FullLabel => $"{Label} · {Fingerprint}";

        /// <summary>
        /// Runs on first access, so Version, Commit and Track are never null when read.
        /// </summary>
        static BuildInfo() { Load(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void LogAtStartup() => Debug.Log($"[BuildInfo] VelraLia {FullLabel}");

        private static void Load()
        {
            string raw = Application.version;
            int plus = raw.IndexOf('+');
            Version = plus < 0 ? raw : raw.Substring(0, plus);
            Commit = plus < 0 ? "" : raw.Substring(plus + 1);
            // A build reads track.txt once per run. Editing the file needs a restart.
            Track = Application.isEditor ? "dev" : ReadTrack();
        }

        private static string ReadTrack()
        {
            // The editor never reaches here — Track is "dev" there by construction.
            try
            {
                string dir = System.IO.Path.GetDirectoryName(Application.dataPath) ?? "";
                string path = System.IO.Path.Combine(dir, "track.txt");
                if (System.IO.File.Exists(path))
                {
                    // Lower-cased so "Stable" still counts for IsStable.
                    string t = System.IO.File.ReadAllText(path).Trim().ToLowerInvariant();
                    if (t.Length > 0) return t;
                }
            }
            catch (System.Exception e) { Debug.LogWarning($"[BuildInfo] Couldn't read track.txt: {e.Message}"); }
            return "dev";
        }
    }
}
