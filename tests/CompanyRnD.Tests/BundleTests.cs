/*
 * Two hosted runs check content that ships beside the plugin. One turns on debug commands and
 * reads the paint command's colour list along with the load messages. The other writes a save
 * whose R&D file has already seen one scrap name, then lists the research items that name leads
 * to.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    public class BundleTests
    {
        [Fact]
        public void Bundle_beside_the_plugin_gives_stations_the_broken_robot_and_colours()
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\n");
            string log = run.Play("host\nchat crd paint\nquit\n");
            Assert.Contains("Asset bundle loaded: station=True, 4 robot colours", log);
            Assert.Contains("Robot paint shop ready: 4 colours", log);
            Assert.Contains("Broken robot scrap registered", log);
            Assert.Contains("Colours: crimson, olive, orange, teal", log);
        }

        [Fact]
        public void A_patched_scrap_name_feeds_the_gear_of_its_shipped_tags()
        {
            // The shipped patches tag Brass Sextant "navigation optics": Wayfinder and LIDAR Pulse.
            var run = new HostRun();
            string save = Path.Combine(run.GameDir, "save");
            Directory.CreateDirectory(Path.Combine(save, "CompanyRnD"));
            File.WriteAllText(Path.Combine(save, "LCSaveFile1"), "{}");
            File.WriteAllText(Path.Combine(save, "CompanyRnD", "LCSaveFile1.json"), "{\"SeenItems\":[\"Brass Sextant\"]}");
            string log = run.Play("host\ntype rnd items\nquit\n");
            // Carriage returns are stripped so that \n matches on any platform. [^*]* stops at the
            // next starred scrap, so both gear lines must fall under Brass Sextant's entry.
            Assert.Matches(@"\* Brass Sextant\n[^*]*-> Wayfinder:[^*]*-> LIDAR Pulse:", log.Replace("\r", ""));
        }
    }
}
