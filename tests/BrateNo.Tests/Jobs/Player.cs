using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BrateNo.Tests.Jobs
{
    /// <summary>Starts the player (stubs/UnityPlayer, built beside the tests) as a process, with a HOME of its own.</summary>
    static class Player
    {
        public static (int exit, string log, string home) Run(string args, int timeoutSeconds, string home = null, string input = null)
        {
            home ??= Directory.CreateTempSubdirectory("brateno-job-").FullName;
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll") + " " + args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                WorkingDirectory = home, UseShellExecute = false
            };
            start.Environment["HOME"] = home;
            start.Environment.Remove("XDG_CONFIG_HOME");
            var log = new StringBuilder();
            using var p = new Process { StartInfo = start };
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Device commands for the interactive start (no -batchmode), piped in and closed as a shell would.
            if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
            if (!p.WaitForExit(timeoutSeconds * 1000))
            {
                p.Kill(true);
                p.WaitForExit();
                lock (log) return (-1, log.ToString(), home);
            }
            p.WaitForExit();
            lock (log) return (p.ExitCode, log.ToString(), home);
        }
    }
}
