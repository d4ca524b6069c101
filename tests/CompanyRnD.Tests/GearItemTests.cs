/*
 * Spawns each gear item with the debug gear command, picks it up, uses it and checks the log lines
 * it leaves, in order. Saved runs start from an R&D save with research levels already on the gear,
 * which changes how many uses an item has or what it does. Settings change whether an item works
 * and what the tips show. A run can be played twice, so a count saved in the first play is seen
 * again in the second.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    public class GearItemTests
    {
        /// <summary>
        /// Every run turns on debug commands, which spawn the gear, and the test log, whose lines
        /// many of the expectations match.
        /// </summary>
        private const string Debug = "[Debug]\nCommands = true\nTestLog = true\n";

        private static HostRun Run(string cfg = "") => HostRun.With(Debug + cfg);

        /// <summary>The gear item in the hand: spawned at your feet with the debug command, then picked up.</summary>
        private static string Take(string id, string name) => $"chat crd gear {id}\nlook {name}\ngrab\n";

        /// <summary>A game saved with the given research on its gear, as the R&amp;D save holds it.</summary>
        private static HostRun Saved(string gear) => Run().Saved(gear);

        /// <summary>Each text appears in the output, in this order.</summary>
        private static void InOrder(string log, params string[] texts) => HostRun.InOrder(log, texts);

        /// <summary>On a moon: the setup, then click with the item in hand, then the rest.</summary>
        [Theory]
        [InlineData("chat crd gear flare\nlook flare pack\ngrab\n" + "chat crd gear recall\nlook recall beacon\ngrab\ngoto 30 0 30\nclick\nshow held",
            "RECALL teleported from=(30.0,0.0,30.0) to=(0.0,0.0,-2.0) kept_items=False", "Your hands are empty.")]
        [InlineData("chat crd gear relay\nlook relay beacon\ngrab\nclick\nwait 21\ngoto 30 0 30\nclick",
            "Spot marked.", "RELAY teleported from=(30.0,0.0,30.0) to=(0.0,0.0,-2.0)")]
        [InlineData("chat crd gear lidar\nlook lidar pulse\ngrab\nclick\nshow effects\nwait 7\nshow effects",
            "LIDAR rays=800 hits=", "LIDAR Pulse: 6 s", "> show effects\n(nothing shown)")]
        [InlineData("chat crd gear jammer\nlook trap jammer\ngrab\ngoto turret\nclick\nwait 10",
            "TURRET active=False", "TURRET active=True")]
        [InlineData("chat crd enemy hoarding bug\nchat crd gear scare\nlook scare horn\ngrab\nclick",
            "STUN enemy=Hoarding bug", "SCARE range=13 stun=2.3 enemies_in_range=1")]
        [InlineData("chat crd gear stim\nlook stim shot\ngrab\nclick\nshow effects\nwait 9\nshow effects",
            "STIM speed_before=4.60 boost=1.15 seconds=8", "Stim Shot: 8 s", "> show effects\n(nothing shown)")]
        [InlineData("chat crd gear flare\nlook flare pack\ngrab\nclick\nshow near\nwait 91\nshow near",
            "A light at 0.6 m", "> show near\nTable (furniture) at 3.6 m\n> quit")]
        [InlineData("chat crd gear sporebomb\nlook spore bomb\ngrab\nclick\nshow effects",
            "PLACED gear=sporebomb", "Spore Bomb cover: 15 s")]
        [InlineData("chat crd enemy blob\nchat crd gear slimetrap\nlook slime trap\ngrab\ngoto blob\nclick",
            "PLACED gear=slimetrap", "SLIME slowing enemy=Blob")]
        [InlineData("chat crd enemy blob\nchat crd gear stasis\nlook stasis mine\ngrab\ngoto blob\nclick",
            "PLACED gear=stasis", "STASIS triggered enemy=Blob", "STUN enemy=Blob")]
        [InlineData("chat crd gear decoy\nlook music box decoy\ngrab\nclick",
            "PLACED gear=decoy lvl=1", "seconds=20", "DECOY noise at=")]
        [InlineData("chat crd gear hook\nlook ceiling hook\ngrab\ngoto -4 0 -1\nlook terminal\nclick\nwait 1",
            "HOOK anchor=", "HOOK pull_done at=(-4.0,1.0,-5.2)")]
        [InlineData("chat crd gear cloak\nlook shade cloak\ngrab\nclick\nshow effects",
            "Enemies can't see you for 8 s.", "Shade Cloak: 8 s")]
        public void Each_item_does_its_work_on_a_moon(string script, params string[] seen)
        {
            // Each row's script runs after hosting and landing on Experimentation. Its strings are
            // then matched one after another, so each must appear after the one before it.
            string log = Run().Play($"host\ntravel experimentation\nland\n{script}\nquit\n");
            InOrder(log, seen);
        }

        /// <summary>A save where the Scare Horn's uses were researched once (3 uses): they count down one a use,
        /// a use while it recharges refuses, the count survives saving the ship, and the last use takes it.</summary>
        [Fact]
        public void Uses_count_down_cool_down_survive_saving_and_run_out()
        {
            // DurationLevel 1 on the scare horn gives it three uses.
            var run = Saved("\"scare\":{\"DurationLevel\":1}");
            string log = run.Play("host\n" + Take("scare", "scare horn") + "show tips\nclick\nshow tips\nclick\ndrop\nsave\nquit\n");
            // The second click comes straight after the first, so it is refused while the horn
            // recharges and the count stays at 2.
            InOrder(log, "Uses left : 3", "Uses left : 2", "Scare Horn: Recharging: 9.");
            // Playing the same run again loads the saved game. The horn dropped before saving lies
            // on the floor with 2 uses. The first click leaves 1, and after waiting out the
            // recharge the second click uses it up and empties the hand.
            log = run.Play("host\nlook scare horn\ngrab\nshow tips\nclick\nwait 10\nclick\nshow held\nquit\n");
            InOrder(log, "Uses left : 2", "Scare Horn: Used up.", "Your hands are empty.");
        }

        [Fact]
        public void Recall_beacon_at_level_2_keeps_what_you_carry()
        {
            // The flare pack is taken first so that something besides the beacon is in hand when
            // the beacon fires.
            string log = Saved("\"recall\":{\"EffectLevel\":2}").Play("host\n" + Take("flare", "flare pack") + Take("recall", "recall beacon")
                + "goto 30 0 30\nclick\nshow held\nquit\n");
            InOrder(log, "RECALL teleported from=(30.0,0.0,30.0) to=(0.0,0.0,-2.0) kept_items=True", "Slot 1: Flare Pack");
        }

        [Fact]
        public void A_turned_off_item_refuses_and_the_uses_line_follows_its_setting()
        {
            string log = Run("[Gear - Scare Horn]\nEnabled = false\n[Interface]\nShowUsesLeft = false\n")
                .Play("host\n" + Take("scare", "scare horn") + "show tips\nclick\nshow held\nquit\n");
            // With ShowUsesLeft off, the line is missing from the tips. The disabled horn refuses
            // its click yet stays in slot 1.
            Assert.DoesNotContain("Uses left", log);
            InOrder(log, "The host has turned this item off.", "Slot 1: Scare Horn");
        }

        /// <summary>The test kit turns debug gear unlimited; `crd limited` makes it count again.</summary>
        [Fact]
        public void Debug_gear_is_unlimited_until_crd_limited()
        {
            // The test kit makes uses unlimited, so the first click leaves the stim in hand
            // (gone=False). After crd limited and waiting out the recharge, the tips count 1 use
            // and the next click spends it.
            string log = Run().Play("host\nchat crd test\n" + Take("stim", "stim shot")
                + "show tips\nclick\nshow held\nchat crd limited\nslot 1\nshow tips\nwait 10\nclick\nshow held\nquit\n");
            InOrder(log, "Uses left : unlimited", "uses_after=1 gone=False", "Slot 1: Stim Shot", "Uses left : 1",
                "STIM speed_before=4.60", "Stim Shot: Used up.", "Your hands are empty.");
        }
    }
}
