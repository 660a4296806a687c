// Stand-in for Unity's Application, written from the game's callers. The player loop fills in the start-up state
// (command line, batch mode) and carries out Quit at the end of the frame.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        public static bool isBatchMode { get; internal set; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static string companyName => "DefaultCompany";
        public static string productName => "BrateNo";
        public static int targetFrameRate
        {
            get => frameRate;
            set { frameRate = value; targetFrameRateSet = true; }
        }
        static int frameRate = -1;
        internal static bool targetFrameRateSet;
        public static bool runInBackground { get; set; }

        // The -logFile path, or "" when the log goes to standard output.
        public static string consoleLogPath => Debug.LogFilePath ?? "";

        // Beside the player: <player folder>/<productName>_Data, as a Unity player on Linux has it.
        public static string dataPath => Path.Combine(AppContext.BaseDirectory.TrimEnd('/', '\\'), productName + "_Data");

        // $XDG_CONFIG_HOME or ~/.config, then unity3d/<companyName>/<productName>; made on first use.
        public static string persistentDataPath
        {
            get
            {
                if (persistent == null)
                {
                    string root = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(root))
                        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    string path = Path.Combine(root, "unity3d", companyName, productName);
                    try { Directory.CreateDirectory(path); } catch (Exception) { }
                    persistent = path;
                }
                return persistent;
            }
        }
        static string persistent;

        // There is no browser here: the URL is logged.
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
        }

        public static void Quit() { Quit(0); }

        // The loop ends the current frame, then asks wantsToQuit (a veto defers), then OnApplicationQuit,
        // OnDisable/OnDestroy, and Run returns exitCode.
        public static void Quit(int exitCode)
        {
            quitRequested = true;
            quitCode = exitCode;
        }

        internal static bool quitRequested;
        internal static int quitCode;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        // True when every wantsToQuit handler agrees.
        internal static bool AskWantsToQuit()
        {
            var handlers = wantsToQuit;
            if (handlers == null) return true;
            foreach (Func<bool> h in handlers.GetInvocationList())
            {
                try { if (!h()) return false; }
                catch (Exception e) { Debug.LogException(e); }
            }
            return true;
        }

        internal static void RaiseQuitting()
        {
            var handlers = quitting;
            if (handlers == null) return;
            foreach (Action h in handlers.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
