using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    public class DecorTests
    {
        [Fact]
        public void Furniture_placed_outside_at_the_Company_stays_there_and_hides_elsewhere()
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Debug]\nCommands = true\n");
            string log = run.Play("host\nchat crd company\nwait 40\ngoto Table\npress B\ngoto 0 0 9.5\nlook 0 0 12\npress B\nwait 1\nshow near\n"
                + "leave\nshow near\ntravel experimentation\nland\nshow near\nleave\ntravel company\nland\ngoto 0 0 9.5\nshow near\n"
                + "goto Table\npress B\npress X\nwait 1\nshow near\nquit\n");
            // Build mode reaches past the ship's room while landed at the Company.
            Assert.Contains("Decoration 9 (PlacementCollider) placed at the Company at (0.00, 0.00, 12.00), parts: Table", log);
            string[] near = log.Split("> show near");
            Assert.Contains("Table (furniture) at 2.5 m", near[1]);
            // In orbit and on a moon it is hidden (it would be 14 m from the ship's spawn).
            Assert.DoesNotContain("Table", near[2]);
            Assert.DoesNotContain("Table", near[3]);
            Assert.Contains("Table (furniture) at 2.5 m", near[4]);
            // Stored, it is no longer kept at the Company.
            Assert.DoesNotContain("Table", near[5]);
            Assert.Contains("\"CompanyDecor\": []", File.ReadAllText(Path.Combine(run.GameDir, "save", "CompanyRnD", "LCSaveFile1.json")));
        }
    }
}
