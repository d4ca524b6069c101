using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class ResearchTests
    {
        internal const string DebugOn = "[Debug]\nCommands = true\n";

        /// <summary>Landed at the Company with a Metal sheet from the test scrap in hand, before the first bench.</summary>
        internal const string AtBench = "host\nchat crd scrap\ntravel company\nland\ngoto Metal sheet\ngrab\ngoto bench 1\n";

        /// <summary>Three days pass, landing at the Company between them: the third leave is on the deadline day.</summary>
        internal const string ToDeadline = "leave\nland\nleave\nland\nleave\nland\n";

        internal static HostRun WithConfig(string cfg) => HostRun.With(cfg);

        /// <summary>Each text is found in the output after the one before it.</summary>
        internal static void InOrder(string log, params string[] texts) => HostRun.InOrder(log, texts);

        [Fact]
        public void Research_starts_cycles_is_taken_back_and_completes_on_the_deadline()
        {
            string log = WithConfig(DebugOn).Play(AtBench
                + "show tips\npress E\nshow held\nshow tips\npress R\npress E\nwait 1\nshow held\npress E\n"
                + "leave\nland\ngoto bench 1\nshow tips\npress E\nwait 1\nshow held\nleave\nland\nleave\nquit\n");
            InOrder(log, "Station 0 placed by the selling desk", "[Tip] Research this!: Metal sheet",
                "Prompt: Research : [E]", "started researching Plating (unlock).", "Your hands are empty.",
                "Next project (1/3) : [R]     Take back : [E]", "will research Breaching Hammer (unlock).",
                "returned the Metal sheet.", "Slot 1: Metal sheet", "started researching Plating (unlock).",
                // Once the ship has left, the sample is locked in.
                "days left: 2", "Prompt: Researching", "> show held\nYour hands are empty.",
                "finished! Plating is unlocked.", "days left: 0");
        }

        [Fact]
        public void A_new_game_puts_the_station_on_the_remembered_spot_and_a_station_for_every_robot()
        {
            var run = WithConfig(DebugOn);
            string first = run.Play("host\ntravel company\nland\nquit\n");
            string spot = Regex.Match(first, @"Station 0 placed by the selling desk at (\([^)]*\))").Groups[1].Value;
            Assert.NotEqual("", spot);

            string log = run.Play("host 2\ntravel company\nland\nchat crd robot\nwait 1\nchat crd where\nquit\n");
            Assert.Contains("Station 0 (factory) placed at " + spot, log);
            Assert.DoesNotContain("by the selling desk", log);
            Assert.Contains("Added a robot (2 now).", log);
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("crd where: station") && l.Contains("active=True")));
        }
    }
}
