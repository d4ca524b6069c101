/*
 * Checks the terminal store for Company R&D gear. Buying two Recall Beacons charges the credits,
 * and the beacons arrive by dropship on the next landing. Bad counts, unknown or ambiguous names,
 * short credits, a cancelled order and a price that changes before confirming must all buy
 * nothing.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Debug commands are on for crd unlock and crd credits, with any extra config text
        /// appended after.
        /// </summary>
        private static HostRun WithSettings(string extra = "") => HostRun.With("[Debug]\nCommands = true\n" + extra);

        [Fact]
        public void Buys_gear_and_the_dropship_brings_it_on_the_next_moon()
        {
            // The dropship lands beside the ship (12, 0, 14); the player opens it and takes one.
            string log = WithSettings().Play("host\nchat crd unlock\nchat crd credits 1000\ntype crd store\ntype crd store recall 2\n"
                + "type confirm\ntype crd store\ntravel experimentation\nland\nwait 25\ngoto 12 0 12\nlook 12 1 14\npress E\n"
                + "show near\ngoto recall beacon\ngrab\nshow state\nquit\n");
            Assert.Contains("* Recall Beacon  $70", log);
            // Two at $70 each makes $140 against the 1000 credits granted, which leaves the $860
            // checked below.
            Assert.Contains("Order 2 x Recall Beacon?\nTotal: $140 of your $1000.", log);
            Assert.Contains("Ordered 2 x Recall Beacon for $140 ($860 left). It's coming by dropship.", log);
            Assert.Contains("On the way: 2", log);
            // Both beacons lie near the ship once the dropship is opened.
            Assert.Equal(2, Regex.Matches(log, "\nRecall Beacon at ").Count);
            Assert.Contains("Slot 1: Recall Beacon", log);
            Assert.Contains("credits: 860", log);
        }

        [Fact]
        public void Refusals_say_why_and_buy_nothing()
        {
            // With no effect track the exoskeleton's research is its duration, which raises its price.
            string log = WithSettings("[Upgrades]\nBuyStockVersion = true\n[Gear - Hoarding Exoskeleton]\nEffectGain = 0\n").Play(
                "host\nchat crd unlock\nchat crd credits 100\ntype crd store\ntype crd store recall 0\ntype crd store recall 11\n"
                + "type crd store zzz\ntype crd store s\ntype crd store recall 2\n"
                + "type crd store recall\ntype deny\ntype confirm\n"
                + "type crd store recall\ntype rnd status\ntype confirm\n"
                + "type crd store recall\nchat crd credits 50\ntype confirm\nchat crd credits 100\n"
                + "type crd store hoarding\nchat crd company\nwait 5\nchat crd scrap\ngoto hoarding bug specimen\ngrab\n"
                + "goto bench 1\npress E\nchat crd finish\ntype confirm\nshow state\nquit\n");
            Assert.Contains("* Shovel (stock)  $30", log);
            // Both 0 and 11 fall outside 1 to 10 and get the same message.
            Assert.Equal(2, Regex.Matches(log, "You can order 1 to 10 at a time.").Count);
            Assert.Contains("Nothing for sale matches \"zzz\".", log);
            // A one-letter name that matches several items lists them instead of placing an order.
            Assert.Contains("Which one?\n\n* Scare Horn\n* Stim Shot", log);
            // With credits at 100, two beacons at $140 are refused before any confirmation.
            Assert.Contains("2 x Recall Beacon costs $140. You have $100.", log);
            Assert.Contains("Order cancelled.", log);
            // Credits cut to 50 between ordering and confirming are checked again when the order
            // is confirmed.
            Assert.Contains("Recall Beacon: not enough credits ($50 of $70). Nothing was bought.", log);
            Assert.Contains("Hoarding Exoskeleton now lasts one quota.", log);
            // Finishing the exoskeleton's research between ordering and confirming changes its
            // duration and its price, so the pending order is dropped.
            Assert.Contains("Hoarding Exoskeleton: the price has changed to $105 each. Nothing was bought.", log);
            Assert.DoesNotContain("Ordered ", log);
            // The credits end where the script last set them, so no order went through.
            Assert.Contains("credits: 100,", log);
        }
    }
}
