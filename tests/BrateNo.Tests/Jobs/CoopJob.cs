using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    /// <summary>
    /// Co-op through the menus, two interactive players on this machine (in the loopback-only namespace): A hosts
    /// (LAN ONLY with a password, or ONLINE), B joins with the code A's room shows (127.0.0.1, or the invite code; on
    /// the LAN a missing and a wrong password are refused with the game's words first), both pick heroes,
    /// B readies, A starts the run; both reach the run with the other player listed on their HUD; B quits and A is
    /// told B left.
    /// </summary>
    public class CoopJob
    {
        [LoopbackOnlyFact]
        public void LanHostWithAPasswordAndJoinByCodeBothReachTheRun() => HostJoinAndRun(online: false);

        /// <summary>The same online, on the Unity Gaming Services stand-in (its sessions in a folder of this test's own).</summary>
        [LoopbackOnlyFact]
        public void OnlineHostAndJoinByInviteCodeBothReachTheRun() => HostJoinAndRun(online: true);

        static void HostJoinAndRun(bool online)
        {
            string sessions = online ? Directory.CreateTempSubdirectory("brateno-coop-ugs-").FullName : null;
            using var a = Player.Start("-nographics", Home("Alice"), "UGS_STANDIN_DIR", sessions);
            using var b = Player.Start("-nographics", Home("Bob"), "UGS_STANDIN_DIR", sessions);
            try
            {
                Until(a, "label \"CO-OP \\(BETA\\)\"", 120);
                a.Send("click CO-OP (BETA)\nclick HOST A GAME\n" + (online ? "click ONLINE\n" : "click LAN ONLY\nclick No password\ntype secret\n") + "click CREATE GAME\n");
                Until(a, online ? "label \"Online · Public · 1/4 players\"" : "label \"LAN · Public · Password · 1/4 players\"", 60);
                // The code the host's room shows: the invite code online, the address on a LAN.
                string code = Regex.Match(a.Log, "label \"(?:INVITE CODE|ADDRESS)\" @[^\\n]*\\n(?:button[^\\n]*\\n)?label \"([^\"]+)\" @").Groups[1].Value;
                Assert.Matches(online ? "^[A-Z0-9]+$" : "^127\\.0\\.0\\.1$", code);

                Until(b, "label \"CO-OP \\(BETA\\)\"", 120);
                b.Send("click CO-OP (BETA)\nclick JOIN WITH A CODE\nclick ABC123\ntype " + code + "\nclick JOIN\n");
                if (!online)
                {
                    // No password, then a wrong one, then the right one, in the game's password prompt.
                    Until(b, "label \"This game needs a password.\"", 60);
                    b.Send("key Tab\ntype wrong\nclick JOIN\n");
                    Until(b, "label \"Wrong password.\"", 60);
                    // The player takes a while to type; the host keeps the refused connection open past its 20 s hello limit.
                    Thread.Sleep(21000);
                    b.Send("key Tab\n" + string.Concat(Enumerable.Repeat("key Backspace\n", 5)) + "type secret\nclick JOIN\n");
                }
                Until(b, "label \"Bob \\(you\\)\"", 60);
                b.Send("click DRUNK UNC\nclick READY\n");
                Until(b, "label \"Waiting for the host to start\"", 30);

                a.Send("click MAJOR OVERKILL\n");
                UntilScreen(a, "label \"Drunk Unc[^\"]*\" @[^\\n]*\\n(?:[^\\n]*\\n){0,2}\\s*label \"READY\"", "label \"START RUN\"", 30);
                a.Send("click START RUN\n");
                Until(a, "\\[Co-op\\] Run starting: seed \\d+, 2 players, Normal, as Major Overkill", 30);
                Until(b, "\\[Co-op\\] Run starting: seed \\d+, 2 players, Normal, as Drunk Unc", 30);

                // In the run: the HUD's health reads "n / max", and the team list names the other player.
                UntilScreen(a, "label \"\\d+ / \\d+\" @", "label \"Bob\" @", 120);
                UntilScreen(b, "label \"\\d+ / \\d+\" @", "label \"Alice\" @", 120);
                Assert.Matches("label \"Ping \\d+ ms\" @", b.Log);

                b.Send("quit\n");
                Assert.Equal(0, b.Exit(60));
                Until(a, "Bob left", 30);
                a.Send("quit\n");
                Assert.Equal(0, a.Exit(60));
                Assert.DoesNotContain("Exception", a.Log);
                Assert.DoesNotContain("Exception", b.Log);
            }
            catch
            {
                Console.WriteLine("--- A ---\n" + Tail(a.Log) + "\n--- B ---\n" + Tail(b.Log));
                throw;
            }
        }

        // A HOME of its own with the co-op name set, and the frame rate held to 30 (the game leaves it unthrottled).
        static string Home(string name)
        {
            string home = Directory.CreateTempSubdirectory("brateno-coop-").FullName;
            string data = Path.Combine(home, ".config", "unity3d", "DefaultCompany", "BrateNo");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "prefs.txt"), "s\tbonk.coop.name\t" + name + "\ni\tbonk.maxFps\t30\n");
            return home;
        }

        // Asks for the screen once a second until the log matches.
        static void Until(Player.Running p, string pattern, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!Regex.IsMatch(p.Log, pattern))
            {
                Assert.True(DateTime.UtcNow < deadline, "no \"" + pattern + "\" within " + seconds + " s");
                p.Send("screen\n");
                Thread.Sleep(1000);
            }
        }

        // Until one printed screen matches both patterns.
        static void UntilScreen(Player.Running p, string one, string other, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!p.Log.Split("--- screen:").Any(s => Regex.IsMatch(s, one) && Regex.IsMatch(s, other)))
            {
                Assert.True(DateTime.UtcNow < deadline, "no screen with \"" + one + "\" and \"" + other + "\" within " + seconds + " s");
                p.Send("screen\n");
                Thread.Sleep(1000);
            }
        }

        static string Tail(string log) => log.Length > 6000 ? log.Substring(log.Length - 6000) : log;
    }
}
