/*
 * Drives the crd chat commands through a hosted run and checks each command's answer, and that
 * handled commands are not passed on as chat. It also checks that the Debug settings Commands and
 * TestLog switch the commands and the test log on and off, both in the output and in the log's own
 * file under BepInEx.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    public class DebugTests
    {
        private static HostRun With(string cfg) => HostRun.With(cfg);

        [Fact]
        public void Chat_commands_do_their_work()
        {
            // One long script covers credits, unlocks, robots, a bad paint colour, scrap, a bench
            // research finished early, station lookup, gear, turning, limited uses, an enemy and
            // finally the test kit. The second crd company comes after the ship has landed, which
            // is why "has to be in orbit first" is expected.
            string log = With("[Debug]\nCommands = true\n").Play("host\nchat crd\nchat crd credits 1234\nshow state\nchat crd unlock\ntype crd store\n"
                + "chat crd robot\nchat crd lineup\nchat crd paint nocolour\nchat crd scrap\nchat crd company\nwait 40\nchat crd company\n"
                + "goto Metal sheet\ngrab\ngoto bench 1\npress E\nchat crd finish\nchat crd here 1\nchat crd where\n"
                + "chat crd gear arc\nlook Arc Rifle\ngrab\nchat crd turn 90 0 0\nchat crd limited\nchat crd enemy hoarding\nshow near\n"
                + "leave\nchat crd test\nwait 40\nshow state\nquit\n");
            Assert.Contains("CRD debug: crd test = test scrap into the ship + fly to the Company and land", log);
            Assert.Contains("credits: 1234,", log);
            Assert.Contains("* Featherfall  $40", log);
            Assert.Contains("Added a robot (2 now).", log);
            Assert.Matches(@"Added \d+ robots, one in each colour", log);
            Assert.Contains("Usage: crd paint rainbow [station]", log);
            Assert.Contains("Spawned 1 Metal sheet in the ship.", log);
            Assert.Contains("Landing at the Company.", log);
            Assert.Contains("The ship has to be in orbit first.", log);
            Assert.Contains("started researching Plating", log);
            Assert.Contains("finished! Plating effect is now level 2.", log);
            Assert.Contains("Station 1: 0.0 m away.", log);
            Assert.Contains("Slot 1: Arc Rifle", log);
            Assert.Contains("Turned to 90 0 0.", log);
            Assert.Contains("Gear uses count down again.", log);
            // [\s\S]* spans lines, so the spawn message may come anywhere before the show near
            // line that lists the bug.
            Assert.Matches(@"Spawned a Hoarding bug\.[\s\S]*\nHoarding bug at \d", log);
            Assert.Contains("Test kit: all gear unlocked, 5000 credits", log);
            Assert.Contains("Moon: 71 Gordion, landed: True, credits: 5000", log);
            // The commands are not sent on as chat.
            Assert.DoesNotContain("[Chat]", log);
        }

        [Fact]
        public void Without_the_setting_chat_passes_untouched_and_no_test_log()
        {
            var run = With("[Debug]\nCommands = false\nTestLog = false\n");
            string log = run.Play("host\nchat crd credits 5\nshow state\nquit\n");
            Assert.Contains("[Chat] Player: crd credits 5", log);
            // 60 is the starting credits. With Commands off, the credits command went out as chat
            // and changed nothing.
            Assert.Contains("credits: 60,", log);
            Assert.DoesNotContain("CRD debug", log);
            Assert.DoesNotContain("[RNDTEST]", log);
            Assert.False(File.Exists(Path.Combine(run.GameDir, "BepInEx", "CompanyRnD-tests.log")));
        }

        [Fact]
        public void Test_log_goes_to_the_log_and_its_file()
        {
            var run = With("[Debug]\nTestLog = true\n");
            string log = run.Play("host\nwait 1\nquit\n");
            Assert.Contains("[RNDTEST] t=0.0 client STARTUP version=0.5.4", log);
            string kept = File.ReadAllText(Path.Combine(run.GameDir, "BepInEx", "CompanyRnD-tests.log"));
            // The kept file opens the session with a blank line and a timestamped header, then the
            // test lines follow.
            Assert.Matches(@"^\n===== session \d{4}-\d\d-\d\d \d\d:\d\d:\d\d =====\n", kept);
            Assert.Contains("[RNDTEST] t=0.0 client STARTUP version=0.5.4", kept);
        }
    }
}
