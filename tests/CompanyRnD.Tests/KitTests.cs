/*
 * Orders effect kits at the terminal with debug credits, lands on Experimentation, opens the
 * dropship that brings them and uses each kit. Each effect is checked in numbers the game reports:
 * fall damage, creature sight and hearing distances, fog, sinking and air, the compass and the
 * effects list. Saved research levels and settings vary how strong a kit is, how long it lasts,
 * what it costs and whether the list shows at all.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CompanyRnD.Tests
{
    public class KitTests
    {
        // gear: research levels written to the R&D save before the run, e.g. "\"featherfall\":{\"EffectLevel\":5}".
        private static HostRun Run(string cfg = "", string gear = null)
        {
            // Debug commands supply credits, unlocks, gear and enemies, and the test log carries
            // the numbers checked. The run starts from an R&D save only when gear is given.
            var run = HostRun.With("[Debug]\nCommands = true\nTestLog = true\n" + cfg);
            return gear == null ? run : run.Saved(gear);
        }

        // Orders kits at the terminal, lands, and opens the dropship that brings them.
        private static string Delivered(string orders) => "host\nchat crd unlock\nchat crd credits 5000\n" + orders
            + "travel experimentation\nland\nwait 25\ngoto 12 0 17\nlook 12 1 14\npress E\n";

        /// <summary>
        /// LastIndexOf picks the final echo of the command, so the slice holds only the output of
        /// its last use and whatever follows.
        /// </summary>
        private static string After(string log, string command) => log.Substring(log.LastIndexOf("> " + command));

        [Fact]
        public void Kits_grant_effects_that_soften_a_fall_until_the_ship_leaves()
        {
            string log = Run().Play(Delivered("type crd store featherfall\ntype confirm\ntype crd store plating\ntype confirm\n")
                + "goto featherfall kit\ngrab\nclick\ngoto plating kit\ngrab\nclick\nshow effects\n"
                + "goto 0 20 -30\nwait 4\nleave\nshow effects\nquit\n");
            // Both lines are checked before leaving. The final show effects, after the ship
            // leaves, must print nothing.
            Assert.Contains("Featherfall: 1 moon left\nPlating: 1 moon left", log);
            // 38 from that height without them; 0.6 x 0.85 of it with both.
            Assert.Contains("damage_taken=19 fall=True cause=Gravity", log);
            Assert.Contains("(nothing shown)", After(log, "show effects"));
        }

        [Fact]
        public void Featherfall_5_takes_no_fall_damage_and_a_one_quota_kit_ends_on_the_deadline_day()
        {
            // EffectLevel 5 removes fall damage altogether, and DurationLevel 1 makes the kit last
            // one quota instead of one moon. The leave and land steps then count the days down to
            // the deadline.
            string log = Run(gear: "\"featherfall\":{\"EffectLevel\":5,\"DurationLevel\":1}").Play(Delivered("type crd store featherfall\ntype confirm\n")
                + "goto featherfall kit\ngrab\nclick\ngoto 0 20 -30\nwait 4\nleave\nland\nleave\nshow effects\nland\nleave\nshow effects\nquit\n");
            Assert.Contains("damage_taken=0 fall=True cause=Gravity", log);
            Assert.Contains("days left: 1\n> show effects\nEFFECTS  [J]\nFeatherfall: 1 quota left", log);
            Assert.Contains("days left: 0\n> show effects\n(nothing shown)", log);
        }

        // What the first line after each `show` of the kind says.
        private static string[] Shown(string log, string command) =>
            log.Split("> " + command + "\n").Skip(1).Select(s => s.Substring(0, s.IndexOf('\n'))).ToArray();

        [Fact]
        public void Low_profile_and_hushed_steps_keep_a_creature_from_seeing_and_hearing_you()
        {
            string log = Run().Play(Delivered("type crd store hushed\ntype confirm\ntype crd store low profile\ntype confirm\n")
                + "goto hushed steps kit\ngrab\nchat crd gear scare\nchat crd gear scare\nlook scare horn\ngrab\nlook scare horn\ngrab\n"
                + "goto low profile kit\ngrab\ngoto 60 0 10\nlook 60 1 20\nchat crd enemy hoarding bug\ngoto 60 0 -40\nshow near\nclick\nshow near\n"
                + "goto 60 0 40\nslot 2\nclick\nshow near\ngoto 60 0 -12\nslot 1\nclick\nslot 3\nclick\nshow near\nquit\n");
            // Sight 60 m, 48 with Low Profile; the horn carries 30 m behind it, 22.5 with Hushed Steps.
            Assert.Equal(new[] { "Hoarding bug at 54.0 m, watching you", "Hoarding bug at 54.0 m",
                "Hoarding bug at 26.0 m, watching you", "Hoarding bug at 26.0 m" }, Shown(log, "show near"));
        }

        [Fact]
        public void Wayfinder_fog_vision_and_float_vest_show_on_the_moon()
        {
            string log = Run().Play(Delivered("type crd store wayfinder\ntype confirm\ntype crd store fog vision\ntype confirm\ntype crd store float vest\ntype confirm\n")
                + "goto wayfinder kit\ngrab\nclick\ngoto fog vision kit\ngrab\nshow state\nclick\nwait 1\nshow state\ngoto float vest kit\ngrab\n"
                + "goto -40 0 20\nwait 3\nshow state\ngoto -40 0 40\nclick\ngoto -40 0 20\nwait 3\nshow state\n"
                + "goto 30 0 30\nlook 30 1 60\nshow effects\nleave\ntravel experimentation\nland\nshow state\nquit\n");
            // In order, state holds the readings before and after using Fog Vision, in the pond
            // without and then with the Float Vest used, and after a fresh visit to the moon.
            string[] state = Shown(log, "show state");
            // Fog 2.5 times thinner, back as it was on the next visit; in the pond, sinking and air loss at 0.6 the pace.
            Assert.EndsWith("fog: 40 m", state[0]);
            Assert.EndsWith("fog: 100 m", state[1]);
            Assert.EndsWith("sunk: 62%, air: 69%", state[2]);
            // 62% x 0.6 is about 37%. The air lost, 31% x 0.6, is about 19%, which leaves 81%.
            Assert.EndsWith("sunk: 37%, air: 81%", state[3]);
            Assert.EndsWith("fog: 40 m", state[4]);
            // The main entrance, 45 degrees to the left, on the compass bar.
            Assert.Contains("Compass: v MAIN at -160 px", log);
        }

        [Fact]
        public void A_kit_that_would_not_improve_refuses_and_stays_in_hand()
        {
            string log = Run().Play(Delivered("type crd store featherfall 2\ntype confirm\n")
                + "goto featherfall kit\ngrab\nclick\ngoto featherfall kit\ngrab\nclick\nshow held\nquit\n");
            // The first of the two ordered kits is used, so the second would bring nothing better.
            Assert.Contains("[Tip] Featherfall: You already have this, and it's at least as good. Keep the kit for later.", log);
            Assert.Contains("Slot 1: Featherfall kit (in hand)", After(log, "show held"));
        }

        [Fact]
        public void Headlamp_turns_off_and_on_with_H()
        {
            string log = Run().Play(Delivered("type crd store headlamp\ntype confirm\n")
                + "goto headlamp kit\ngrab\nclick\npress H\nwait 1\nshow effects\npress H\nwait 1\nshow effects\nquit\n");
            // The first H turns the headlamp off, shown as (off), and the second turns it back on.
            Assert.Contains("Headlamp (off): 1 moon left", log);
            Assert.Contains("Headlamp: 1 moon left", After(log, "show effects"));
        }

        [Fact]
        public void Global_scope_prices_by_its_multiplier_and_counts_for_the_crew()
        {
            string log = Run("[Balance]\nGlobalPriceMultiplier = 2\n[Gear - Featherfall]\nScope = Global\n")
                .Play(Delivered("type crd store featherfall\ntype confirm\n") + "goto featherfall kit\ngrab\nclick\nshow effects\nquit\n");
            // This is Featherfall's $40 price doubled by GlobalPriceMultiplier 2.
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

            // The same script with ShowEffects off must never print the list header, not even
            // after J is pressed.
            log = Run("[Interface]\nShowEffects = false\n").Play(script);
            Assert.DoesNotContain("EFFECTS", log);
        }
    }
}
