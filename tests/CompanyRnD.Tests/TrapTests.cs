/*
 * Scripted runs check packing up traps with a held E. A turret or landmine jammed by the trap
 * jammer becomes carryable scrap that can be researched at a bench and sold at the desk. A live
 * trap, a portable mine and a turret whose scrap is switched off offer no pack-up.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    /// <summary>Packing up switched-off turrets and landmines with a held E.</summary>
    public class TrapTests
    {
        private static HostRun Game(string settings = "") => HostRun.With("[Debug]\nCommands = true\n" + settings);

        [Fact]
        public void Jammed_traps_pack_up_into_scrap_that_is_carried_researched_and_sold()
        {
            // Two jammers: one for each trap, the second once the first one's cooldown is over.
            string log = Game().Play(@"host
travel experimentation
land
chat crd unlock
chat crd gear jammer
chat crd gear jammer
goto trap jammer
grab
goto trap jammer
grab
goto turret
show tips
click
show tips
hold E 2
goto disarmed turret
grab
slot 1
wait 8
goto landmine
click
hold E 2
goto disarmed landmine
grab
goto ship
leave
travel company
land
slot 2
goto bench 1
press E
slot 1
goto desk
sell
quit
");
            // The first show tips comes before the turret is jammed and the second comes after,
            // which gives these two prompts.
            Assert.Contains("Prompt: Switch it off first", log);
            Assert.Contains("Prompt: Pack up turret : [E] (hold)", log);
            Assert.Contains("Slot 2: Disarmed turret, value", log);
            Assert.Contains("Slot 1: Disarmed landmine, value", log);
            Assert.Contains("started researching Turret SMG", log);
            // The sale price must be a positive whole number.
            Assert.Matches(@"Sold for [1-9]\d*\.", log);
        }

        [Fact]
        public void Live_traps_portable_mines_and_scrap_switched_off_are_not_packed_up()
        {
            string log = Game("[Scrap and specimens]\nDisarmed turret = false\n").Play(@"host
travel experimentation
land
chat crd unlock
chat crd gear jammer
chat crd gear mine
goto landmine
show tips
hold E 2
goto trap jammer
grab
goto turret
click
show tips
hold E 2
goto portable mine
grab
click
wait 3
goto landmine
show tips
hold E 2
show near
quit
");
            Assert.Contains("Prompt: Switch it off first", log);
            // The jammed turret offers nothing when its scrap is switched off.
            Assert.Matches(@"> goto turret\n> click\n(?:\[.*\n)*> show tips\nPrompt: \n", log.Replace("\r", ""));
            // A thrown portable mine is told apart from a placed landmine and refused.
            Assert.Contains("Prompt: Portable Mines can't be packed up", log);
            // No disarmed scrap lies nearby, so neither pack-up took place.
            Assert.DoesNotContain("Disarmed turret at", log);
            Assert.DoesNotContain("Disarmed landmine at", log);
        }
    }
}
