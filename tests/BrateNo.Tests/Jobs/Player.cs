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
            using var running = Start(args, home);
            // Device commands for the interactive start (no -batchmode), piped in and closed as a shell would.
            if (input != null) { running.process.StandardInput.Write(input); running.process.StandardInput.Close(); }
            int exit = running.Exit(timeoutSeconds);
            return (exit, running.Log, running.Home);
        }

        /// <summary>Starts the player with its standard input left open, for device commands sent while it runs.</summary>
        public static Running Start(string args, string home = null, string env = null, string envValue = null)
        {
            home ??= Directory.CreateTempSubdirectory("brateno-job-").FullName;
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll") + " " + args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                WorkingDirectory = home, UseShellExecute = false
            };
            start.Environment["HOME"] = home;
            start.Environment.Remove("XDG_CONFIG_HOME");
            // The co-op page and LAN hosting probe the outward interface: point that probe at this machine.
            start.Environment["VELRALIA_LAN_PROBE"] = "127.0.0.1";
            if (env != null) start.Environment[env] = envValue;
            var running = new Running(new Process { StartInfo = start }, home);
            running.process.OutputDataReceived += (_, e) => running.Append(e.Data);
            running.process.ErrorDataReceived += (_, e) => running.Append(e.Data);
            running.process.Start();
            running.process.BeginOutputReadLine();
            running.process.BeginErrorReadLine();
            return running;
        }

        /// <summary>A started player: its log so far, lines for its standard input, its exit.</summary>
        public sealed class Running : IDisposable
        {
            internal readonly Process process;
            readonly StringBuilder log = new();
            public readonly string Home;

            internal Running(Process process, string home) { this.process = process; Home = home; }

            internal void Append(string line) { if (line != null) lock (log) log.AppendLine(line); }

            public string Log { get { lock (log) return log.ToString(); } }

            public void Send(string lines)
            {
                process.StandardInput.Write(lines);
                process.StandardInput.Flush();
            }

            /// <summary>Waits for the exit (killed after the timeout: -1).</summary>
            public int Exit(int timeoutSeconds)
            {
                if (!process.WaitForExit(timeoutSeconds * 1000))
                {
                    process.Kill(true);
                    process.WaitForExit();
                    return -1;
                }
                process.WaitForExit();
                return process.ExitCode;
            }

            public void Dispose()
            {
                if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
                process.Dispose();
            }
        }
    }
}
