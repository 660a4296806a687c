using System.Text.RegularExpressions;
using Xunit;

namespace BrateNo.Tests.Jobs
{
    /// <summary>The menus played through the interactive start (no -batchmode): device commands piped in, the screen printed.</summary>
    public class MenuJob
    {
        // title -> START RUN -> hero 2 -> START -> pause -> Main Menu -> SETTINGS -> change a value -> back -> QUIT.
        // The loading card lifts by itself, and a level-up hand may be up when the pause key comes (the run doesn't
        // pause then): so up to three tries of P (pause) and Main Menu, a card picked with 1 between them. Once on
        // the title, P, 1 and a click on a missing "Main Menu" do nothing.
        const string Script =
            "wait 3\nscreen\n" +
            "click START RUN\nwait 1\n" +
            "key 2\nwait 1\n" +
            "click BEGIN RUN\nwait 18\n" +
            "key P\nwait 1\nclick Main Menu\nwait 1\n" +
            "key 1\nwait 3\nkey P\nwait 1\nclick Main Menu\nwait 1\n" +
            "key 1\nwait 3\nkey P\nwait 1\nclick Main Menu\nwait 3\n" +
            "click SETTINGS\nwait 1\n" +
            "click Mute All\nwait 1\n" +
            "key Escape\nwait 1\n" +
            "click QUIT\nwait 1\n" +
            "click QUIT\nwait 10\nquit\n";

        [Fact]
        public void MenusPlayThroughAndASettingIsKept()
        {
            var (exit, log, home) = Player.Run("-nographics", 300, input: Script);
            foreach (string item in new[] { "START RUN", "CO-OP (BETA)", "HIGH SCORES", "UNLOCKS", "SETTINGS", "CONTROLS", "CREDITS", "QUIT" })
                Assert.Contains("label \"" + item + "\" @", log);
            Assert.Contains("label \"PICK YOUR DISASTER\"", log);
            Assert.Contains("label \"BEGIN RUN AS DRUNK UNC\"", log);
            Assert.Contains("label \"NOW BONKING AS\"", log);
            Assert.Contains("label \"PAUSED\"", log);
            Assert.Contains("label \"Main Menu\"", log);
            Assert.Contains("label \"Master Volume\"", log);
            Assert.Matches(MuteAll("ON"), log);
            Assert.Contains("label \"STAY\"", log);
            Assert.DoesNotContain("click: nothing on the screen shows \"SETTINGS\"", log);
            Assert.DoesNotContain("click: nothing on the screen shows \"Mute All\"", log);
            Assert.Equal(0, exit);

            // Started again with the same HOME: the setting was saved on leaving the page.
            var (exit2, log2, _) = Player.Run("-nographics", 120, home, "wait 3\nclick SETTINGS\nwait 1\nscreen\nquit\n");
            Assert.Matches(MuteAll("ON"), log2);
            Assert.DoesNotMatch(MuteAll("OFF"), log2);
            Assert.Equal(0, exit2);
        }

        // The Mute All row: its name, then its value drawn next.
        static Regex MuteAll(string value) => new Regex("label \"Mute All\" @ [^\\n]*\\n\\s*label \"" + value + "\" @");
    }
}
