using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    public class KitTests
    {
        private static HostRun Run(string cfg = "")
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\nTestLog = true\n" + cfg);
            return run;
        }

        // Orders kits at the terminal, lands, and opens the dropship that brings them.
        private static string Delivered(string orders) => "host\nchat crd unlock\nchat crd credits 5000\n" + orders
            + "travel experimentation\nland\nwait 25\ngoto 12 0 17\nlook 12 1 14\npress E\n";

        private static string After(string log, string command) => log.Substring(log.LastIndexOf("> " + command));

        [Fact]
        public void Kits_grant_effects_that_soften_a_fall_until_the_ship_leaves()
        {
            string log = Run().Play(Delivered("type crd store featherfall\ntype confirm\ntype crd store plating\ntype confirm\n")
                + "goto featherfall kit\ngrab\nclick\ngoto plating kit\ngrab\nclick\nshow effects\n"
                + "goto 0 20 -30\nwait 4\nleave\nshow effects\nquit\n");
            Assert.Contains("Featherfall: 1 moon left\nPlating: 1 moon left", log);
            // 38 from that height without them; 0.6 x 0.85 of it with both.
            Assert.Contains("damage_taken=19 fall=True cause=Gravity", log);
            Assert.Contains("(nothing shown)", After(log, "show effects"));
        }

        [Fact]
        public void A_kit_that_would_not_improve_refuses_and_stays_in_hand()
        {
            string log = Run().Play(Delivered("type crd store featherfall 2\ntype confirm\n")
                + "goto featherfall kit\ngrab\nclick\ngoto featherfall kit\ngrab\nclick\nshow held\nquit\n");
            Assert.Contains("[Tip] Featherfall: You already have this, and it's at least as good. Keep the kit for later.", log);
            Assert.Contains("Slot 1: Featherfall kit (in hand)", After(log, "show held"));
        }

        [Fact]
        public void Headlamp_turns_off_and_on_with_H()
        {
            string log = Run().Play(Delivered("type crd store headlamp\ntype confirm\n")
                + "goto headlamp kit\ngrab\nclick\npress H\nwait 1\nshow effects\npress H\nwait 1\nshow effects\nquit\n");
            Assert.Contains("Headlamp (off): 1 moon left", log);
            Assert.Contains("Headlamp: 1 moon left", After(log, "show effects"));
        }

        [Fact]
        public void Global_scope_prices_by_its_multiplier_and_counts_for_the_crew()
        {
            string log = Run("[Balance]\nGlobalPriceMultiplier = 2\n[Gear - Featherfall]\nScope = Global\n")
                .Play(Delivered("type crd store featherfall\ntype confirm\n") + "goto featherfall kit\ngrab\nclick\nshow effects\nquit\n");
            Assert.Contains("Total: $80 of your $5000.", log);
            Assert.Contains("Featherfall (crew): 1 moon left", log);
        }

        [Fact]
        public void Effects_list_shows_timed_first_hides_with_J_and_never_shows_when_off()
        {
            const string script = "host\nchat crd test\nwait 5\nchat crd gear stim\ngoto stim shot\ngrab\nclick\nshow effects\n"
                + "press J\nshow effects\npress J\nshow effects\nquit\n";
            string log = Run().Play(script);
            // The test kit's permanent exoskeleton makes what you carry feel lighter.
            Assert.Contains("EXO lvl=1 real_weight=1.05 feels=1.04", log);
            Assert.Contains("EFFECTS  [J]\nStim Shot: 8 s\nHoarding Exoskeleton: permanent", log);
            Assert.Contains("effects_hidden=True\n> show effects\n(nothing shown)", log);
            Assert.Contains("Hoarding Exoskeleton: permanent", After(log, "show effects"));

            log = Run("[Interface]\nShowEffects = false\n").Play(script);
            Assert.DoesNotContain("EFFECTS", log);
        }
    }
}
