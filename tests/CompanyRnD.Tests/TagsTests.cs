using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    /// <summary>Research tags for another mod's scrap (the example mod's, common on every moon), as the crew finds it.</summary>
    public class TagsTests
    {
        private static string Find(string scrap, string extra, string tagFile, string then = "")
        {
            var run = new HostRun();
            string folder = ExampleMod.Install(run, "[Scrap]\nName = " + scrap + "\n");
            if (tagFile != null) File.WriteAllText(Path.Combine(folder, "CompanyRnD.json"), tagFile);
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), "[Interface]\nSpoilers = true\n" + extra);
            return run.Play($"host\nland\ngoto {scrap}\ngrab\n{then}quit\n");
        }

        [Fact]
        public void Shipped_patches_then_tag_files_and_the_setting_give_tags()
        {
            Assert.Contains("Tin Whistle: researches into Plating, Scare Horn, Breaching Hammer.", Find("Tin Whistle", "", null));
            // Tags from a CompanyRnD.json under the plugins folder and from ExtraTags add up, and replace the patch.
            string log = Find("Tin Whistle", "[Modded scrap]\nExtraTags = Tin Whistle=optics\n", "{ \"items\": { \"Tin Whistle\": [\"floaty\"] } }");
            Assert.Contains("Loaded research tags from", log);
            Assert.Contains("Tin Whistle: researches into Fog Vision, LIDAR Pulse, Shrink Ray, Float Vest.", log);
        }

        [Fact]
        public void Unknown_modded_scrap_is_researched_by_its_closest_match()
        {
            string log = Find("Odd Trinket", "", null, "goto ship\nleave\ntravel company\nland\ngoto bench 1\npress E\n");
            Assert.Contains("Slot 1: Odd Trinket", log);
            // Nothing names it, so there is no hint; the bench still takes it.
            Assert.DoesNotContain("Research this!", log);
            Assert.Matches(@"started researching \w+", log);
        }
    }
}
