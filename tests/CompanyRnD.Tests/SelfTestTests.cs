/*
 * Runs the plug-in's built-in self-test with an empty script and only command-line words. It then
 * reads the verdict file left under BepInEx in the game folder and checks that each named leg
 * appears. The normal mode must cover the main legs, and the arrivals mode swaps them for its own.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    /// <summary>The plug-in's own self-test, started with a game word, plays on the Host and writes its verdict.</summary>
    public class SelfTestTests
    {
        /// <summary>
        /// Plays an empty script with the given words. If no verdict file exists it fails with the
        /// run's output as the message; otherwise it returns the file's text.
        /// </summary>
        private static string Verdict(params string[] words)
        {
            var run = new HostRun();
            run.Play("", words);
            string file = Path.Combine(run.GameDir, "BepInEx", "CompanyRnD-selftest.txt");
            Assert.True(File.Exists(file), run.Output);
            return File.ReadAllText(file);
        }

        [Fact]
        public void The_self_test_walks_every_leg_and_writes_its_verdict()
        {
            string verdict = Verdict("--rnd-selftest");
            // The first line starts with either ALL PASSED or a failure count, followed by the
            // passed and failed totals.
            Assert.Matches(@"^(ALL PASSED|\d+ FAILED): \d+ passed, \d+ failed", verdict);
            foreach (string leg in new[]
                     {
                         "PASS  host", "land on a moon", "pack up a turret", "pack up a landmine", "PASS  catalog",
                         "every scrap can be researched", "ship save:", "spawn every gear item", "PASS  land at Company",
                         "start unlock research", "buy featherfall", "look: ", "repair a broken robot",
                         "Company storage:", "config:", "save round trip at the Company", "no Company R&D errors in the log",
                     })
                Assert.Contains(leg, verdict);
        }

        [Fact]
        public void The_arrivals_mode_runs_its_own_legs()
        {
            string verdict = Verdict("--rnd-selftest", "--rnd-arrivals");
            foreach (string leg in new[] { "shots: ", "dropship: two were delivered", "robot: the Flare Pack appears", "stored: after trip 2" })
                Assert.Contains(leg, verdict);
            // Shows that the arrivals mode skips the normal legs instead of adding to them.
            Assert.DoesNotContain("land on a moon", verdict);
        }
    }
}
