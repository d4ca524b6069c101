/*
 * Checks that researched upgrades change how the game's own tools behave, by driving the Host with
 * one script of tool uses and reading the results from the log. Crew builds a game folder whose
 * slot 1 holds every tool plus two Ammo in the ship, with the same research levels on each gear
 * entry. The same script runs twice. With the tools on, every Upgraded line must appear. With each
 * tool's Vanilla section off, none may appear and the game's own values show instead. The theory
 * finishes a bench project on one held item and checks the notice comes before the rnd unlocked
 * line.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CompanyRnD.Tests
{
    /// <summary>Researched upgrades change what the game's own tools do, read from the tools themselves.</summary>
    public class UpgradeTests
    {
        private static readonly string[] Tools = { "Shovel", "Kitchen knife", "Flashlight", "Pro-flashlight", "Walkie-talkie", "Boombox",
            "Jetpack", "Extension ladder", "Lockpicker", "TZP-Inhalant", "Radar-booster", "Spray paint", "Weed killer", "Stun grenade",
            "Zap gun", "Shotgun" };
        /// <summary>
        /// Gear keys in the R&amp;D save; every one gets the same unlock and levels in Crew.
        /// </summary>
        private static readonly string[] Ids = { "v_shovel", "v_knife", "v_flashlight", "v_proflashlight", "v_walkie", "v_boombox",
            "v_jetpack", "v_ladder", "v_lockpicker", "v_tzp", "v_radar", "v_spray", "v_weed", "v_stun", "v_zap", "v_shotgun" };

        // Each tool is used on a creature of its own; the waits sit between the game's own times and the upgraded ones.
        private const string Script = @"host
goto shovel
grab
chat crd enemy hoarding
goto hoarding bug
click
wait 0.1
show near
drop
goto kitchen knife
grab
chat crd enemy mouthdog
goto mouthdog
click
wait 0.1
click
wait 0.1
click
wait 0.1
click
show near
drop
goto zap gun
grab
chat crd enemy puffer
goto puffer
click
wait 0.75
show near
drop
goto flashlight
grab
click
wait 12
show held
drop
goto extension ladder
grab
click
wait 20
show held
drop
goto tzp-inhalant
grab
click
wait 25
show held
drop
goto weed killer
grab
click
wait 30
show held
drop
goto stun grenade
grab
goto 0 0 -20
look 0 1.6 0
chat crd enemy spring
look 0 1.6 -40
click
wait 3
show near
goto shotgun
grab
goto ammo
grab
goto ammo
grab
slot 1
chat crd enemy forestgiant
goto forestgiant
press E
wait 1.2
press E
wait 1.2
click
click
click
click
show near
drop
travel experimentation
land
goto radar-booster
grab
click
drop
type flash
wait 14
type flash
goto lockpicker
grab
goto 0 -200 -18.8
look 0 -199 -20
click
wait 8
quit
";

        // What the upgraded tools do that the game's own can't: a kill in one swing before the plain swing lands, four
        // quick stabs, a faster lock-on, longer batteries and cans, a standing ladder, four harder shells, a wider stun, a
        // lock picked in 8 s (the game's own takes 10 s).
        private static readonly string[] Upgraded = { "Hoarding bug (dead)", "MouthDog (dead)", "Puffer (stunned)",
            "Flashlight, battery 95%", "Extension ladder, in use", "TZP-Inhalant, in use", "Weed killer, in use",
            "fired shells_left=0 max=4", "ForestGiant (dead)", "Spring (stunned)",
            "light item=\"Pro-flashlight\" range=15.0", "jetpack acceleration=15.0", "walkie range=9.0", "DOOR unlocked" };

        /// <summary>A crew with every tool in the ship and three levels of research on each, from the saves.</summary>
        private static HostRun Crew(bool toolsOn)
        {
            var run = new HostRun();
            string save = Path.Combine(run.GameDir, "save");
            Directory.CreateDirectory(Path.Combine(save, "CompanyRnD"));
            // The two extra Ammo let the script grab two shells. The 18 items are spaced 0.6
            // apart, from x -4.0 up to 6.2, so each can be found with goto. Invariant formatting
            // keeps the decimal point a dot in the JSON on any culture.
            var items = Tools.Concat(new[] { "Ammo", "Ammo" })
                .Select((t, i) => System.FormattableString.Invariant($"{{\"item\":\"{t}\",\"x\":{-4 + i * 0.6:0.0},\"y\":0.2,\"z\":2,\"value\":0}}"));
            File.WriteAllText(Path.Combine(save, "LCSaveFile1"), "{\"shipItems\":[" + string.Join(",", items) + "]}");
            // Every gear entry is unlocked, with EffectLevel 3, DurationLevel 2 and CooldownLevel
            // 2.
            var gear = string.Join(",", Ids.Select(id => $"\"{id}\":{{\"Unlocked\":true,\"EffectLevel\":3,\"DurationLevel\":2,\"CooldownLevel\":2}}"));
            File.WriteAllText(Path.Combine(save, "CompanyRnD", "LCSaveFile1.json"), "{\"PlaceVersion\":3,\"Gear\":{" + gear + "}}");
            Directory.CreateDirectory(run.Config);
            // TestLog is on so the tool lines asserted below get printed. With toolsOn false, one
            // section per tool is appended, such as "[Vanilla - Shovel]" with Enabled = false.
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\nTestLog = true\n"
                + (toolsOn ? "" : string.Concat(Tools.Select(t => $"[Vanilla - {t}]\nEnabled = false\n"))));
            return run;
        }

        [Fact]
        public void Researched_tools_hit_harder_swing_faster_and_last_longer()
        {
            string log = Crew(true).Play(Script);
            foreach (string seen in Upgraded) Assert.Contains(seen, log);
            // Two flashes 14 s apart only both fire with the upgraded recharge.
            Assert.DoesNotContain("flash is recharging", log);
        }

        [Theory]
        [InlineData("Fancy lamp", 4, "Flashlight upgrades now lasts 1.5x as long.", "* Flashlight (upgraded)\n  100% light, lasts 1.5x as long")]
        [InlineData("Shovel", 1, "Shovel upgrades now 20% faster.", "* Shovel (upgraded)\n  hits 1x as hard, 20% faster")]
        public void A_finished_duration_or_cooldown_project_on_a_tool_says_what_rnd_unlocked_says(string item, int presses, string notice, string unlocked)
        {
            // Saved writes an empty LCSaveFile1, so the ship items must be written after it, not
            // before.
            var run = HostRun.With("[Debug]\nCommands = true\n").Saved("\"v_flashlight\":{\"Unlocked\":true}");
            File.WriteAllText(Path.Combine(run.GameDir, "save", "LCSaveFile1"), "{\"shipItems\":[{\"item\":\"" + item + "\",\"x\":-4,\"y\":0.2,\"z\":2,\"value\":50}]}");
            // Each "press R" steps the bench to its next project before the project is finished.
            // That is 4 steps for the lamp and 1 for the shovel.
            string log = run.Play($"host\nchat crd company\nwait 40\ngoto {item.ToLowerInvariant()}\ngrab\ngoto bench 1\npress E\n"
                + string.Concat(Enumerable.Repeat("press R\n", presses)) + "chat crd finish\ntype rnd unlocked\nquit\n");
            // The finish notice must come before the matching line of rnd unlocked.
            HostRun.InOrder(log, notice, unlocked);
        }

        [Fact]
        public void Tools_switched_off_in_the_settings_work_as_the_game_made_them_despite_research()
        {
            string log = Crew(false).Play(Script);
            foreach (string seen in Upgraded) Assert.DoesNotContain(seen, log);
            // These are the game's own values for the same script, in place of battery 95%, max=4
            // and acceleration 15.0.
            Assert.Contains("Flashlight, battery 90%", log);
            Assert.Contains("fired shells_left=0 max=2", log);
            Assert.Contains("jetpack acceleration=10.0", log);
            // Without the upgrade, the second flash 14 s after the first is refused.
            Assert.Contains("The radar booster's flash is recharging.", log);
        }
    }
}
