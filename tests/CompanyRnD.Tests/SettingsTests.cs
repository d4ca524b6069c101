/*
 * Tests the plug-in's settings through the config file it reads from the run's config folder.
 * Every key must be handed to LethalConfig as its own control. Gear that is switched off must
 * vanish from the store, the bench and the robot's list. Gain and cost-curve values must change
 * effect levels and copy counts, and values changed mid-run with set commands must apply at once.
 * Cfg writes the file before Play, so the run starts with those values.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Creates the config folder, writes the text as the plug-in's config file and returns the
        /// text unchanged.
        /// </summary>
        private static string Cfg(HostRun run, string text)
        {
            Directory.CreateDirectory(run.Config);
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), text);
            return text;
        }

        [Fact]
        public void LethalConfig_lists_every_setting_once_with_its_control()
        {
            var run = new HostRun();
            // Even a run that only quits leaves the config file behind, and the file is read back
            // to count its keys.
            string log = run.Play("quit\n", "--with-lethalconfig");
            // Each control the run reports starts with 'LethalConfig ['; the part before the first
            // colon is the section and the key.
            string[] listed = log.Split('\n').Where(l => l.StartsWith("LethalConfig [")).ToArray();
            string cfg = File.ReadAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"));
            // A key line does not start with #, [ or a line break and has a name up to ' = '. For
            // example, 'Commands = true' counts, while '[Debug]' and '# note' do not.
            int keys = Regex.Matches(cfg, @"^[^#\[\r\n][^=\r\n]* = ", RegexOptions.Multiline).Count;
            Assert.True(keys > 300);
            // The number of distinct names and the total number of lines must both equal the key
            // count, so each key is listed exactly once.
            Assert.Equal(keys, listed.Select(l => l.Substring(0, l.IndexOf(':'))).Distinct().Count());
            Assert.Equal(keys, listed.Length);
            // Each is its own control (none left to the automatic listing), needing a restart.
            Assert.All(listed, l => Assert.EndsWith("(restart)", l.TrimEnd()));
            // One sample of each control type: a checkbox for a bool, a slider with its range,
            // input fields for a float and for text, and a dropdown for an enum.
            Assert.Contains("LethalConfig [Debug] Commands: BoolCheckBoxConfigItem (restart)", log);
            Assert.Contains("LethalConfig [Gear - Plating] EffectGain: FloatSliderConfigItem 0..100 (restart)", log);
            Assert.Contains("LethalConfig [Balance] PriceMultiplier: FloatInputFieldConfigItem (restart)", log);
            Assert.Contains("LethalConfig [Modded scrap] ExtraTags: TextInputFieldConfigItem (restart)", log);
            Assert.Contains("LethalConfig [Getting fired] ResearchInProgress: EnumDropDownConfigItem`1 (restart)", log);
            Assert.Contains("LethalConfig mod CompanyRnD: Research and upgrade every item", log);
            // Without it nothing is handed to it.
            Assert.DoesNotContain("LethalConfig", new HostRun().Play("quit\n"));
        }

        [Fact]
        public void Gear_turned_off_cannot_be_bought_made_used_or_researched()
        {
            var run = new HostRun();
            // Plating and Recall Beacon are both off. The script then tries the store, the gear
            // command, the bench menu and research with Metal sheet.
            Cfg(run, "[Debug]\nCommands = true\n[Gear - Plating]\nEnabled = false\n[Gear - Recall Beacon]\nEnabled = false\n");
            string log = run.Play("host\nchat crd unlock\ntype crd store plating\nchat crd scrap\nchat crd company\nwait 40\n"
                + "chat crd gear recall\nlook Recall Beacon\ngrab\nclick\ndrop\n"
                + "goto bench 1\npress E\nshow menu\npress Escape\ngoto Metal sheet\ngrab\ngoto bench 1\npress E\nquit\n");
            Assert.Contains("Nothing for sale matches \"plating\"", log);
            Assert.Contains("Recall Beacon: The host has turned this item off.", log);
            // The robot makes the unlocked gear that is on: Plating would stand between these two.
            Assert.Matches(@"FEATHERFALL  //.*\n.*\nHUSHED STEPS  //", log);
            Assert.Contains("Slot 1: Metal sheet", log);
            Assert.Contains("started researching", log);
            Assert.DoesNotContain("researching Plating", log);
        }

        [Fact]
        public void Gains_and_cost_curves_change_levels_and_copies()
        {
            var run = new HostRun();
            // The global CostCurveBase of 5 is set beside Plating's own EffectCostCurve of 3. The
            // expected 0/3 below shows that the gear's own curve wins.
            Cfg(run, "[Debug]\nCommands = true\n[Balance]\nCostCurveBase = 5\n[Gear - Plating]\nEffectGain = 2\nEffectCostCurve = 3\n");
            string log = run.Play("host\nchat crd unlock\nchat crd scrap\nchat crd company\nwait 40\n"
                + "goto Metal sheet\ngrab\ngoto bench 1\npress E\nchat crd finish\ntype rnd unlocked\nquit\n");
            // Finishing the research raises Plating from level 1 to effect level 2.
            Assert.Contains("Plating effect is now level 2.", log);
            // Level 2 counts as level 3 (28% at the normal gain), and step 2 needs 3 copies, not 2 or 5.
            Assert.Contains("* Plating  $60\n  39% less damage, lasts one moon\n  effect level 2 (0/3 to next)", log);
        }

        [Fact]
        public void Changes_while_playing_apply_at_once()
        {
            var run = new HostRun();
            // The four expected prices fit $40 times PriceMultiplier 2 times a global factor. That
            // factor is 1 before Global scope, then 0.5 and 3, then 1 again when 'lots' falls back
            // to n with one player.
            Cfg(run, "[Debug]\nCommands = true\n[Interface]\nSpoilers = true\n[Balance]\nPriceMultiplier = 2\n");
            string log = run.Play("host\nchat crd unlock\ntype crd store\nset Gear - Featherfall/Scope Global\n"
                + "set Balance/GlobalPriceMultiplier 0.5n\ntype crd store\nset Balance/GlobalPriceMultiplier 3\ntype crd store\n"
                + "set Balance/GlobalPriceMultiplier lots\ntype crd store\n"
                + "set Scrap and specimens/Broken teleporter core false\ntype rnd items\n"
                + "set Scrap and specimens/Broken teleporter core true\ntype rnd items\nquit\n", "--with-lethalconfig");
            // PriceMultiplier, then Global scope priced by GlobalPriceMultiplier (one player: n is 1).
            Assert.Equal(new[] { "80", "40", "240", "80" },
                Regex.Matches(log, @"\* Featherfall  \$(\d+)").Select(m => m.Groups[1].Value).ToArray());
            Assert.Contains("GlobalPriceMultiplier \"lots\" can't be read (use n, a number, or a number times n, like 0.5n). Using n.", log);
            // A scrap turned off leaves the moons' spawn lists and comes back with its rarity.
            string[] found = Regex.Matches(log, @"\* Broken teleporter core\n  found on: (.*)").Select(m => m.Groups[1].Value).ToArray();
            // Two item pages are read: the first while the core is off and the second after it is
            // turned back on.
            Assert.Equal(2, found.Length);
            Assert.Equal("not found on any moon's scrap list", found[0]);
            Assert.Contains("41 Experimentation", found[1]);
        }
    }
}
