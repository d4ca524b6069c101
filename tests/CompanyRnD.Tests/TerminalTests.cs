/*
 * Reads the terminal's help and rnd pages. The help test hosts twice to check that the Company R&D
 * entries appear once per help page, after STORE. The second test checks what a new crew sees,
 * with hidden rows and locked entries. The last test turns Spoilers on and unlocks everything to
 * bring those rows out.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void Help_lists_crd_store_and_rnd_once_even_when_hosted_again()
        {
            // Hosting again runs Terminal.Start again on the same help page.
            string log = new HostRun().Play("host\ntype help\nhost\ntype help\nquit\n");
            // Exactly two matches, one for each help typed, means the second hosting added no
            // duplicate entry.
            Assert.Equal(2, Regex.Matches(log, ">CRD STORE\nBuy Company R&D gear").Count);
            Assert.Equal(2, Regex.Matches(log, ">RND\nCompany R&D: robots").Count);
            // The R&D store entry must come after the game's own STORE entry.
            Assert.True(log.IndexOf(">STORE\n") < log.IndexOf(">CRD STORE\n"));
        }

        [Fact]
        public void Rnd_pages_show_what_a_new_crew_knows()
        {
            string log = new HostRun().Play("host\ntype rnd\ntype rnd status\ntype rnd unlocked\ntype rnd items\ntype rnd moons\n"
                + "type rnd codex\ntype rnd codex robot\ntype rnd codex recall\ntype rnd collection\nquit\n");
            Assert.Contains(">RND STATUS\nYour research robots", log);
            // Robots are named with three capital letters, a dash and three digits, and all start
            // idle.
            Assert.Matches(@"\* [A-Z]{3}-\d{3}: idle", log);
            Assert.Contains("Nothing yet. Bring scrap to a research bench.", log);
            Assert.Contains("Nothing discovered yet.", log);
            Assert.Matches(@"\n\d+ more to discover", log);
            // Without spoilers, a moon row shows only a count of undiscovered items.
            Assert.Matches(@"\* 41 Experimentation: \d+ undiscovered", log);
            // The robot's entry is open from the start; locked gear has none.
            Assert.Contains("Company research units, model MANUL", log);
            Assert.Contains("Researched from: Broken robot", log);
            Assert.Contains("No unlocked entry matches \"recall\".", log);
            Assert.Contains("[ ] ???", log);
            Assert.Matches(@"\n0/\d+ researched\.", log);
        }

        [Fact]
        public void Spoilers_and_unlocks_show_the_hidden_rows()
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            // The config is written before Play, so Spoilers and debug commands are on from the
            // start of the run.
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Interface]\nSpoilers = true\n[Debug]\nCommands = true\n");
            string log = run.Play("host\ntype rnd items\ntype rnd moons\ntype rnd codex recall\ntype rnd collection\n"
                + "chat crd unlock\ntype rnd unlocked\nquit\n");
            Assert.Contains("* Hairdryer\n  found on: 41 Experimentation ", log);
            Assert.Contains("  -> Featherfall: Less fall damage.", log);
            Assert.Contains("* any [air] scrap", log);
            Assert.DoesNotContain("to discover", log);
            // With spoilers on, the moon row shows names and a percentage with at most one decimal
            // instead of an undiscovered count.
            Assert.Matches(@"\* 41 Experimentation: [^\n]+ \d+(\.\d)?%", log);
            Assert.DoesNotContain("undiscovered", log);
            // 71 Gordion is left out of the moons list.
            Assert.DoesNotContain("* 71 Gordion:", log);
            Assert.Contains("One shard of a broken ship teleporter", log);
            Assert.Contains("[ ] Hoarding bug", log);
            Assert.Contains("* Recall Beacon  $70", log);
            // After chat crd unlock, unlocked gear shows its effect level and the copies gathered
            // toward the next one.
            Assert.Matches(@"effect level 1 \(0/\d+ to next\)", log);
        }
    }
}
