using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class StorageTests
    {
        [Fact]
        public void Left_at_the_Company_is_kept_and_put_back_next_visit()
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            // With its effect path off, the LIDAR's research goes to uses: 3 a copy.
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\n[Gear - LIDAR Pulse]\nEffectGain = 0\n");
            string log = run.Play("host\nchat crd unlock\nchat crd scrap\nchat crd company\nwait 40\n"
                + "goto Rubber Ducky\ngrab\ngrab\ngrab\ngoto bench 1\npress E\nchat crd finish\n"
                + "slot 2\ngoto 6 0 20\ndrop\n"
                + "chat crd gear lidar\nlook LIDAR Pulse\ngrab\nclick\nshow tips\ngoto 8 0 20\ndrop\n"
                + "chat crd gear smg\nlook Turret SMG\ngrab\nclick\nwait 1\nclick\nwait 1\nclick\nshow held\ngoto 10 0 20\ndrop\n"
                + "goto ship\nleave\nsave\ntype crd store lidar pulse\ntype confirm\nland\nwait 40\n"
                + "goto 6 0 20\nlook Hairdryer\ngrab\ngoto 8 0 20\nlook LIDAR Pulse\ngrab\nshow tips\ngoto 10 0 20\nlook Turret SMG\ngrab\nquit\n");
            Assert.Contains("LIDAR Pulse now has 3 uses.", log);
            Assert.Contains("Company storage: 3 items left at the Company are kept", log);
            Assert.Contains("Company storage: put back 3 items", log);
            // Value, uses and charge as they were left.
            var values = Regex.Matches(log, @"Hairdryer, value (\d+)");
            Assert.Equal(values[0].Groups[1].Value, values[values.Count - 1].Groups[1].Value);
            var uses = Regex.Matches(log, @"Uses left : (\d+)");
            Assert.Equal(2, uses.Count);
            Assert.NotEqual("3", uses[0].Groups[1].Value);
            Assert.Equal(uses[0].Groups[1].Value, uses[1].Groups[1].Value);
            // 88% is a charge of 0.87999994: it comes back as the same whole percent.
            Assert.Matches(@"Turret SMG, battery 88%[\s\S]*put back[\s\S]*Turret SMG, battery 88%", log);
            // Written to the save when the game saved in orbit.
            string save = File.ReadAllText(Path.Combine(run.GameDir, "save", "CompanyRnD", "LCSaveFile1.json"));
            Assert.Matches(@"""StoredItems"": \[[^\]]*""Name"": ""Turret SMG""", save);
            // The order's dropship opens by itself at the Company.
            Assert.Contains("Company: opening the drop ship", log);
        }
    }
}
