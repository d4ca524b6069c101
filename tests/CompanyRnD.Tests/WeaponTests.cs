/*
 * Each weapon test writes a config with debug commands and TestLog on, and may seed an R&D save
 * with research levels. It then lands on a moon, spawns gear and an enemy with chat commands and
 * acts on the enemy. The assertions read the DAMAGE, STUN, SHRINK, FREEZE and MINE lines in the
 * log and the held-item text. That lets force, hit points, seconds and battery be checked exactly.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    public class WeaponTests
    {
        // Lands on a moon and holds the gear the debug command hands out.
        private const string Landed = "host\ntravel experimentation\nland\n";

        // gear: research levels written to the R&D save before the run.
        private static string Play(string script, string cfg = "", string gear = null)
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            // Debug commands let chat hand out gear and spawn enemies, and TestLog is on in every
            // run; cfg is appended after both.
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\nTestLog = true\n" + cfg);
            if (gear != null)
            {
                string save = Path.Combine(run.GameDir, "save");
                Directory.CreateDirectory(Path.Combine(save, "CompanyRnD"));
                // Only when gear is given: an empty game save, plus an R&D save whose Gear object
                // wraps the given entries, for example "freeze":{"CooldownLevel":1}.
                File.WriteAllText(Path.Combine(save, "LCSaveFile1"), "{}");
                File.WriteAllText(Path.Combine(save, "CompanyRnD", "LCSaveFile1.json"), "{\"PlaceVersion\":3,\"Gear\":{" + gear + "}}");
            }
            return run.Play(script);
        }

        /// <summary>
        /// Hands out the gear by id, walks to it by its display name and picks it up.
        /// </summary>
        private static string Holding(string id, string name) => $"chat crd gear {id}\ngoto {name}\ngrab\n";

        [Fact]
        public void Turret_SMG_does_one_damage_and_makes_the_creature_flinch()
        {
            string log = Play(Landed + Holding("smg", "turret smg") + "chat crd enemy hoarding\nlook hoarding bug\nclick\nshow held\nquit\n");
            // The Hoarding bug starts at 2 hit points and takes force 1.
            Assert.Matches(@"DAMAGE enemy=Hoarding bug#\d+ force=1 hp_before=2 weapon=""Turret SMG""", log);
            Assert.Matches(@"STUN enemy=Hoarding bug#\d+ seconds=0\.5", log);
            // One shot takes 4% of the battery, from 100 to 96, which matches the 25 shots per
            // charge the store lists.
            Assert.Contains("Slot 1: Turret SMG, battery 96% (in hand)", log);
        }

        [Fact]
        public void Arc_rifle_damages_and_stuns_until_the_creature_dies()
        {
            string log = Play(Landed + Holding("arc", "arc rifle") + "chat crd enemy flowerman\nlook flowerman\nclick\nwait 1\nclick\nshow near\nquit\n");
            // Two hits of force 2, a second apart, on a Flowerman with 3 hit points leave it dead.
            Assert.Matches(@"DAMAGE enemy=Flowerman#\d+ force=2 hp_before=3", log);
            Assert.Matches(@"STUN enemy=Flowerman#\d+ seconds=2\.0", log);
            Assert.Contains("Flowerman (dead)", log);
        }

        [Fact]
        public void Shrink_ray_shrinks_the_creature_for_its_seconds()
        {
            string log = Play(Landed + Holding("shrink", "shrink ray") + "chat crd enemy flowerman\nlook flowerman\nclick\nwait 24\nshow held\nwait 2\nquit\n");
            // SHRINK start must come before the wait 24 echo and SHRINK end only after wait 2, so
            // the shrink lasts longer than 24 seconds and ends within the next 2.
            Assert.Matches(@"SHRINK start enemy=Flowerman#\d+ scale=1\.00\n> wait 24\n> show held", log);
            Assert.Matches(@"> wait 2\n.*SHRINK end enemy=Flowerman", log);
        }

        [Fact]
        public void Freeze_ray_freezes_after_four_hits_and_a_frozen_creature_takes_double()
        {
            string log = Play(Landed + Holding("smg", "turret smg") + Holding("freeze", "freeze ray")
                + "chat crd enemy flowerman\nlook flowerman\nclick\nwait 1\nclick\nwait 1\nclick\nwait 1\nclick\nslot 1\nclick\nquit\n");
            // The third hit reports 3 of 4 and the fourth freezes the creature for 3 seconds. The
            // SMG shot from slot 1 then lands at double force.
            Assert.Matches(@"FREEZE chill enemy=Flowerman#\d+ hits=3/4", log);
            Assert.Matches(@"FREEZE frozen enemy=Flowerman#\d+ seconds=3 after_hits=4", log);
            Assert.Matches(@"FREEZE shatter enemy=Flowerman#\d+ force=1->2", log);
        }

        [Fact]
        public void An_empty_or_too_low_battery_refuses()
        {
            // Five shots, each followed by a one-second wait.
            const string five = "click\nwait 1\nclick\nwait 1\nclick\nwait 1\nclick\nwait 1\nclick\nwait 1\n";
            // The shrink ray is shot empty and dropped before the freeze ray is handed out. The
            // freeze ray then fires five shots, a sixth, and a refused seventh.
            string log = Play(Landed + Holding("shrink", "shrink ray") + five + "show held\nclick\ndrop\n"
                + Holding("freeze", "freeze ray") + five + "click\nwait 1\nshow held\nclick\nquit\n");
            // Five shots empty the shrink ray; six leave the freeze ray less than a shot.
            Assert.Matches(@"Shrink Ray, battery 0% \(in hand\)\n> click\n(.*\n)?\[Tip\] Shrink Ray: Battery empty\. Charge it on the ship\.", log);
            // Six shots going from 100% down to 10% means 15% a shot, which is more than is left.
            Assert.Matches(@"Freeze Ray, battery 10% \(in hand\)\n> click\n(.*\n)?\[Tip\] Freeze Ray: Battery empty\.", log);
        }

        [Fact]
        public void At_cooldown_level_1_the_freeze_ray_keeps_its_exact_charge_for_eight_shots()
        {
            string eight = string.Concat(System.Linq.Enumerable.Repeat("click\nwait 1\n", 8));
            string log = Play(Landed + Holding("freeze", "freeze ray") + eight + "show held\nclick\nquit\n", gear: "\"freeze\":{\"CooldownLevel\":1}");
            // 0.1125 a shot: eight leave exactly 0.1, less than a ninth, however the whole percents round.
            Assert.Contains("battery_after=0.100", log);
            Assert.Matches(@"Freeze Ray, battery 10% \(in hand\)\n> click\n(.*\n)?\[Tip\] Freeze Ray: Battery empty\.", log);
        }

        [Fact]
        public void Breaching_hammer_breaks_a_locked_door()
        {
            // The player is moved to a fixed spot and faced toward the door position before the
            // swing.
            string log = Play(Landed + Holding("hammer", "breaching hammer") + "goto 0 -200 -18.6\nlook 0 -199 -20\nclick\nwait 1\nquit\n");
            Assert.Contains("[Tip] Breaching Hammer: The lock gives way.", log);
        }

        [Fact]
        public void Portable_mine_arms_where_it_lands_and_a_creature_sets_it_off()
        {
            // The mine is thrown toward z -35 from z -20. After it has had time to arm, the player
            // steps to z -27.4 and a centipede is spawned from there.
            string log = Play(Landed + "goto 0 0 -20\n" + Holding("mine", "portable mine")
                + "look 0 0 -35\nclick\nwait 5\ngoto 0 0 -27.4\nlook mine\nchat crd enemy centipede\nwait 2\nshow near\nquit\n");
            Assert.Contains("MINE armed=True", log);
            Assert.Contains("MINE detonated", log);
            Assert.Contains("Centipede (dead)", log);
        }

        [Fact]
        public void Frag_grenade_kills_close_hurts_further_and_does_not_flash()
        {
            // Each enemy is spawned after looking at a point: the bug toward z -30 and the
            // Flowerman toward x 5 beside it. The bug is close to where the grenade lands and the
            // Flowerman is further off.
            string log = Play(Landed + Holding("frag", "frag grenade") + "goto 0 0 -26\nlook 0 0 -30\nchat crd enemy hoarding\n"
                + "goto 0 0 -29\nlook 5 0 -29\nchat crd enemy flowerman\ngoto 0 0 -20\nlook hoarding bug\nclick\nwait 4\nshow near\nquit\n");
            Assert.Contains("Hoarding bug (dead)", log);
            Assert.Matches(@"DAMAGE enemy=Flowerman#\d+ force=1 hp_before=3", log);
            // No STUN line means the grenade stunned neither creature.
            Assert.DoesNotContain("STUN enemy", log);
        }

        [Fact]
        public void Store_sells_the_shotgun_with_two_shells_guns_by_shots_and_stock_copies_when_asked()
        {
            const string script = "host\nchat crd unlock\ntype crd store\nquit\n";
            string log = Play(script, "[Upgrades]\nBuyStockVersion = true\n");
            // The three items are the shotgun and its two shells.
            Assert.Contains("* Company Shotgun  $250  (3 items)", log);
            Assert.Contains("* Shovel (stock)  $30", log);
            Assert.Contains("1 damage a shot, enemies flinch, 25 shots per charge", log);
            // The same script without BuyStockVersion lists no stock copies.
            Assert.DoesNotContain("(stock)", Play(script));
        }
    }
}
