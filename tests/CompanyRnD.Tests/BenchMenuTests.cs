/*
 * Plays scripted game sessions with the debug config and checks the robot bench menu through the
 * text log that Play returns. For placement, it also checks the spot and save JSON files the run
 * leaves behind. Each script gives one command per line, and the log echoes each command after ">
 * ". That is why some expected strings hold a command followed by its result. The DoesNotContain
 * checks make sure that keys the menu uses, Escape above all, never reach the pause menu.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static CompanyRnD.Tests.ResearchTests;

namespace CompanyRnD.Tests
{
    public class BenchMenuTests
    {
        [Fact]
        public void Bench_menu_renames_makes_gear_hands_it_over_and_stops()
        {
            // Plating is unlocked by research first, so the robot can make it.
            string log = WithConfig(DebugOn).Play(AtBench + "press E\nchat crd finish\ngoto bench 1\npress E\nshow menu\n"
                + "press E\ntext Mk2\npress Enter\npress Down\npress Down\npress Down\npress E\nshow menu\npress Escape\nshow menu\n"
                + ToDeadline + "goto bench 1\nshow tips\npress E\nwait 1\nshow effects\ngoto bench 1\nshow tips\npress E\npress E\nshow menu\nquit\n");
            // The typed name Mk2 must show up in both the making and the finished messages, so the
            // rename has to take effect before making starts.
            InOrder(log, "Plating is unlocked.", "STATUS: IDLE", "> RENAME ROBOT", "  RANDOM NAME", "  MOVE STATION",
                "PLATING  // ", "MAKE IT  (1 PER RUN, FREE, READY ON THE DEADLINE DAY)", "SELECT : [UP/DOWN]",
                "Mk2 is making Plating: 1 ready on the deadline day.", "STATUS: MAKING PLATING", "> STOP MAKING PLATING",
                "> press Escape\n> show menu\n(nothing shown)", "Mk2 made 1 Plating. They're on its bench.",
                "Prompt: Take Plating : [E]", "You took Plating (one moon).", "Plating: 1 moon left",
                "Prompt: Use bench : [E]", "Mk2", "STATUS: IDLE");
            Assert.DoesNotContain("The pause menu opens.", log);
        }

        [Fact]
        public void Move_station_follows_the_view_turns_and_is_placed_or_cancelled()
        {
            // The run is kept in a variable so that its Config and GameDir folders can be read
            // after play.
            var run = WithConfig(DebugOn);
            string log = run.Play("host\ntravel company\nland\ngoto bench 1\npress B\nshow tips\ngoto 6 0 20\npress R\nclick\n"
                + "goto bench 1\npress B\ngoto 0 0 15\npress Tab\nchat crd where\nquit\n");
            InOrder(log, "Prompt: Place : [B]", "Tip: Rotate : [R]", "Tip: Cancel : [Tab]", "station 0", "at (6.00, 0.00, 22.20)");
            // The view looked along +z from (6, 0, 20): placed 2.2 m ahead, turned 45 degrees from the spot by the desk.
            var desk = JArray.Parse(File.ReadAllText(Path.Combine(run.Config, "CompanyRnD.spot.v3.json")));
            var robot = JObject.Parse(File.ReadAllText(Path.Combine(run.GameDir, "save", "CompanyRnD", "LCSaveFile1.json")))["Robots"][0];
            Assert.True((bool)robot["Placed"]);
            Assert.Equal(22.2f, (float)robot["Z"], 2);
            // The spot file's fourth entry is taken as the desk yaw, and % 360 wraps the sum, e.g.
            // 330 + 45 = 375 ends as 15.
            Assert.Equal(((float)desk[3] + 45f) % 360f, (float)robot["Yaw"], 2);
        }

        [Fact]
        public void Menu_closes_on_walking_away_a_move_key_or_Escape_and_Escape_while_naming_keeps_it()
        {
            string log = WithConfig(DebugOn).Play("host\ntravel company\nland\ngoto bench 1\npress E\ngoto 0 0 15\nshow menu\n"
                + "goto bench 1\npress E\npress W\nshow menu\ngoto bench 1\npress E\npress E\ntext Zed\npress Escape\nshow menu\n"
                + "press Escape\nshow menu\nshow tips\nquit\n");
            // The first two empty shows follow walking away and pressing W; after the first Escape
            // while naming, the menu is still up at RENAME ROBOT, and only the second Escape
            // closes it.
            InOrder(log, "> show menu\n(nothing shown)", "> show menu\n(nothing shown)",
                "> show menu\nCOMPANY R&D", "> RENAME ROBOT", "> show menu\n(nothing shown)", "Prompt: Use bench : [E]");
            Assert.DoesNotContain("NEW NAME", log);
            // The search starts at "> show tips" because the echoed "text Zed" command appears
            // earlier in the log, so only the later output is checked for the discarded name.
            Assert.DoesNotContain("Zed", log.Substring(log.IndexOf("> show tips")));
            Assert.DoesNotContain("The pause menu opens.", log);
        }
    }
}
