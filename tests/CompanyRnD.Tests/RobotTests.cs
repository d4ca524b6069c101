/*
 * Checks the Broken robot scrap through scripted host runs. It spawns on a moon and can be
 * carried, and a config switch keeps it from spawning. Repairing it at a bench adds a second robot
 * painted like the first. Custom colours from a JSON file and from a PNG in the config folder can
 * be painted onto a bench robot. Each test builds a run, feeds it one command per line and
 * searches the log that comes back.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class RobotTests
    {
        /// <summary>
        /// Shorthand that builds a run from the given config text.
        /// </summary>
        private static HostRun With(string cfg) => HostRun.With(cfg);

        [Fact]
        public void A_moon_has_a_broken_robot_to_carry()
        {
            string log = new HostRun().Play("host\ntravel experimentation\nland\ngoto Broken robot\ngrab\nquit\n");
            Assert.Contains("Slot 1: Broken robot, value", log);
        }

        [Fact]
        public void No_broken_robot_spawns_with_the_item_off()
        {
            string log = With("[Scrap and specimens]\nBroken robot = false\n").Play("host\ntravel experimentation\nland\ngoto Broken robot\nquit\n");
            Assert.Contains("nothing called Broken robot", log);
        }

        [Fact]
        public void Repair_at_a_bench_adds_a_robot_in_the_broken_robots_colour()
        {
            // The leave and land lines come between starting the repair at bench 1 and reading the
            // robot list, so the research has trips to run in before bench 2 is inspected.
            string log = With("[Debug]\nCommands = true\n").Play("host\nchat crd brokenbot\nchat crd company\nwait 10\n"
                + "goto Broken robot\ngrab\ngoto bench 1\npress E\nleave\nland\nleave\nland\nleave\ntype rnd status\nland\ngoto bench 2\nshow near\nquit\n");
            Assert.Contains("started researching Robot repair (repair)", log);
            Assert.Contains("repaired the broken robot! Meet", log);
            // Only the text after the last ROBOTS heading is searched, so the count comes from the
            // final status page: two idle robots, the first one plus the repaired one.
            Assert.Equal(2, Regex.Matches(log.Substring(log.LastIndexOf("ROBOTS")), @"\* [A-Z]{3}-\d{3}: idle").Count);
            // The broken robot was painted first; the new robot at bench 2 wears the same colour.
            string colour = Regex.Match(log, "Robot colour '(\\w+)' ready").Groups[1].Value;
            // The colour name captured from the ready message is spliced into the expected bench
            // text, so the test holds for whichever colour the run picked.
            Assert.Matches("Bench 2 at [0-9.]+ m, robot in Robot_" + colour, log);
        }

        [Fact]
        public void Colours_from_the_config_file_and_a_png_reach_a_station()
        {
            var run = With("[Debug]\nCommands = true\n");
            string folder = Path.Combine(run.Config, "CompanyRnD");
            Directory.CreateDirectory(Path.Combine(folder, "colours"));
            // Mint is complete, with body and metal hex codes and a metallic value. Bad gives its
            // body as a word instead of a hex code, which the first assertion expects the run to
            // report.
            File.WriteAllText(Path.Combine(folder, "colours.json"),
                "[{\"name\":\"Mint\",\"body\":\"#3EB489\",\"metal\":\"#C0C0C0\",\"metallic\":0.9},{\"name\":\"Bad\",\"body\":\"green\"}]");
            // A small PNG in the colours folder; its file name, fox, is the colour name painted
            // below.
            File.WriteAllBytes(Path.Combine(folder, "colours", "fox.png"), System.Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAEElEQVR4nGM4YSMCRwzEcQDSgxGBX9YXCAAAAABJRU5ErkJggg=="));
            string log = run.Play("host\nchat crd company\nwait 10\ngoto bench 1\nchat crd paint mint\nwait 1\nshow near\n"
                + "chat crd paint fox\nwait 1\nshow near\nchat crd paint bad\nquit\n");
            Assert.Contains("Colour 'Bad' in", log);
            Assert.Contains("robot in Robot_mint", log);
            Assert.Contains("robot in Robot_fox", log);
            // Painting with the rejected Bad colour falls back to the usage line.
            Assert.Contains("Usage: crd paint", log);
        }
    }
}
