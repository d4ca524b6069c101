using System;
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    /// <summary>The example mod of the tests (tests/ExampleMod) laid into the game's plugins folder beside Company R&D.</summary>
    internal static class ExampleMod
    {
        public static string Install(HostRun run, string config = null)
        {
            string folder = Path.Combine(run.GameDir, "BepInEx", "plugins", "ExampleMod");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ExampleMod.dll"), Path.Combine(folder, "ExampleMod.dll"), true);
            Directory.CreateDirectory(run.Config);
            if (config != null) File.WriteAllText(Path.Combine(run.Config, "example.companyrnd.caller.cfg"), config);
            return folder;
        }
    }

    public class ApiTests
    {
        [Fact]
        public void Another_mod_gets_the_current_answers()
        {
            var run = new HostRun();
            ExampleMod.Install(run);
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\n");
            string log = run.Play("host\nchat api Recall Beacon\nchat api Shotgun\nchat crd unlock\nchat api Turret SMG\n"
                + "set Balance/PriceMultiplier 2\nchat api Recall Beacon\nchat api No such thing\nquit\n", "--with-lethalconfig");
            string[] parts = log.Split("crd unlock");
            // Locked gear is carried only when asked for, and still has its price.
            Assert.Contains("Api carried: \n", parts[0]);
            Assert.Contains("Api carried with locked: 22", parts[0]);
            Assert.Contains("Api Recall Beacon: price 70, charge False", parts[0]);
            // A carried name that is the spawned item, not the gear's own name, still finds its gear.
            Assert.Contains("Api Shotgun: price 250, charge False", parts[0]);
            Assert.Contains("Api carried: Recall Beacon, Relay Beacon,", parts[1]);
            Assert.Contains("Api Turret SMG: price 150, charge True", parts[1]);
            // A price setting changed while playing is the Api's answer at once.
            Assert.Contains("Api Recall Beacon: price 140, charge False", parts[1]);
            Assert.Contains("Api No such thing: price 0, charge True", parts[1]);
        }
    }
}
