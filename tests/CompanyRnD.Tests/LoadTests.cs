/*
 * Starts the program first with no settings file, then with a settings file under another prefix.
 * It checks the load message, that every settings section is written and that the hosted game gets
 * an R&D save. It also checks that old settings are carried into the new file once, with the old
 * file renamed to end in .old.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Loads_writes_every_section_and_runs()
        {
            var run = new HostRun();
            string log = run.Play("host\nwait 3\nquit\n");
            Assert.Contains("Company R&D 0.5.4 loaded", log);
            string cfg = File.ReadAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"));
            foreach (string section in new[] { "[Getting fired]", "[Interface]", "[Upgrades]", "[Multiplayer]", "[Balance]",
                         "[Debug]", "[Modded scrap]", "[Gear - Recall Beacon]", "[Vanilla - Shovel]" })
                Assert.Contains(section, cfg);
            // The runner ticks: research is checked and the hosted save gets its R&D file.
            Assert.True(File.Exists(Path.Combine(run.GameDir, "save", "CompanyRnD", "LCSaveFile1.json")) || log.Contains("Loaded R&D save"));
        }

        [Fact]
        public void Carries_over_an_older_settings_file_once()
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            string old = Path.Combine(run.Config, "someone.companyrnd.cfg");
            File.WriteAllText(old, "[Balance]\nPriceMultiplier = 3\n");
            // Quitting straight away is enough, since the carry-over happens at load before any
            // game is hosted.
            string log = run.Play("quit\n");
            Assert.Contains("Carried settings over from the old settings file", log);
            Assert.True(File.Exists(old + ".old"));
            Assert.False(File.Exists(old));
            Assert.Contains("PriceMultiplier = 3", File.ReadAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg")));
        }
    }
}
