/*
 * Plays a crew through a missed first quota under different Getting fired settings and checks what
 * survives the firing: research in progress, research levels, gear effects, Company storage and
 * store orders. A shared helper builds the run up to the firing and appends the caller's script
 * after it. Each test then examines only what is printed after the "Fired after 0 quotas" message.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    public class FiringTests
    {
        /// <summary>A crew with research, gear effects, storage and an order misses its first quota, then plays on.</summary>
        private static string Fired(string settings, string after)
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\n[Getting fired]\n" + settings);
            // The repeated leave and land steps spend the quota's days. Along the way, Plating
            // research starts at bench 1 and a LIDAR Pulse is ordered, so there is something of
            // each kind to lose.
            return run.Play("host\nchat crd test\nchat crd scrap\nwait 40\ngoto 6 0 20\nchat crd gear recall\ngoto ship\n"
                + "leave\nsave\nland\nleave\nland\nleave\nland\n"
                + "goto Metal sheet\ngrab\ngoto bench 1\npress E\ntype crd store lidar pulse\ntype confirm\ngoto ship\nleave\nwait 10\n"
                + "type rnd status\ntype rnd unlocked\nwait 1\nshow effects\nland\n" + after + "quit\n");
        }

        [Fact]
        public void Fired_without_keeping_clears_research_effects_storage_and_orders()
        {
            string log = Fired("KeepUpgrades = false\nKeepGear = false\nKeepScrap = false\nResearchInProgress = Delete\n",
                "leave\ntravel experimentation\nland\nwait 30\ngoto LIDAR Pulse\n");
            // Substring from the firing message limits the assertions to what came after it. If
            // the message never appears, IndexOf gives -1, Substring throws and the test fails.
            string after = log.Substring(log.IndexOf("Fired after 0 quotas"));
            Assert.Contains("started researching Plating (improve effect)", log);
            Assert.Matches(@"\* [A-Z]{3}-\d{3}: idle", after);
            Assert.Contains("Nothing yet. Bring scrap to a research bench.", after);
            Assert.Contains("(nothing shown)", after);
            Assert.DoesNotContain("put back", after);
            Assert.Contains("nothing called LIDAR Pulse", after);
        }

        [Fact]
        public void Fired_keeping_all_keeps_them_and_research_keeps_or_restarts_its_timer()
        {
            const string days = "leave\nland\nleave\nland\nleave\n";
            string log = Fired("", days);
            string after = log.Substring(log.IndexOf("Fired after 0 quotas: end dates moved to match"));
            Assert.Contains(": Plating (improve effect)", after);
            Assert.Contains("* Plating  $60", after);
            Assert.Contains("Hoarding Exoskeleton: permanent", after);
            Assert.Contains("Company storage: put back 1 items", after);
            // Kept, it ends where it would have; restarted, it takes its time again from the first new quota.
            Assert.DoesNotContain("finished! Plating", after);
            // after is reused for the whole log of a second run in which research in progress
            // restarts instead of keeping its end date.
            after = Fired("ResearchInProgress = Restart\n", days);
            Assert.Contains("finished! Plating effect is now level 2.", after.Substring(after.IndexOf("Fired after")));
        }
    }
}
