/*
 * Plays scripted hunts with the Specimen Jar to check catching and sampling. A live bug is refused
 * until the arc rifle kills it, and a Forest Keeper yields a tissue sample. Bench research of a
 * caught specimen marks it in the collection. A second run starts from a pre-written save with the
 * jar at effect level 3, to check awake catches, a switched-off specimen and a repeated sample.
 */
using System.IO;
using Xunit;

namespace CompanyRnD.Tests
{
    /// <summary>The Specimen Jar, its specimens and samples, and the collection.</summary>
    public class SpecimenTests
    {
        /// <summary>
        /// Every run has debug commands on, so chat crd lines can hand out gear and spawn enemies;
        /// any extra settings are appended after.
        /// </summary>
        private static HostRun Game(string settings = "") => HostRun.With("[Debug]\nCommands = true\n" + settings);

        [Fact]
        public void Jar_catches_a_killed_bug_and_samples_a_giant_and_the_bench_adds_it_to_the_collection()
        {
            // The lively bug is refused; the arc rifle kills it and the jar, only half a second on, catches it.
            string log = Game().Play(@"host
travel experimentation
land
chat crd unlock
chat crd gear jar
chat crd gear jar
chat crd gear arc
goto specimen jar
grab
goto specimen jar
grab
goto arc rifle
grab
chat crd enemy hoarding
slot 1
goto hoarding bug
click
slot 3
click
wait 0.2
slot 1
click
goto hoarding bug specimen
grab
chat crd enemy forestgiant
slot 2
goto forestgiant
click
goto forest keeper tissue sample
grab
goto ship
leave
travel company
land
slot 1
goto bench 1
press E
type rnd collection
quit
");
            Assert.Contains("It's too lively. Stun it, shrink it or kill it first.", log);
            Assert.Contains("Caught a Hoarding bug!", log);
            Assert.Contains("Got a Forest Keeper tissue sample!", log);
            Assert.Contains("Slot 2: Forest Keeper tissue sample, value", log);
            Assert.Contains("started researching Hoarding Exoskeleton", log);
            Assert.Contains("[x] Hoarding bug", log);
            // The counter reads 1 of 11 once the single caught bug has gone to the bench.
            Assert.Contains("1/11 researched.", log);
        }

        [Fact]
        public void Level_three_jar_catches_awake_ones_but_not_switched_off_kinds_nor_a_giant_twice()
        {
            // The hoarding bug specimen is switched off, so the jar refuses it while the spore
            // lizard is still caught.
            var run = Game("[Scrap and specimens]\nHoarding bug specimen = false\n");
            string save = Path.Combine(run.GameDir, "save");
            Directory.CreateDirectory(Path.Combine(save, "CompanyRnD"));
            // An empty game save is written beside the R&D save, which marks the jar unlocked at
            // effect level 3.
            File.WriteAllText(Path.Combine(save, "LCSaveFile1"), "{}");
            File.WriteAllText(Path.Combine(save, "CompanyRnD", "LCSaveFile1.json"),
                "{\"PlaceVersion\":3,\"Gear\":{\"jar\":{\"Unlocked\":true,\"EffectLevel\":3}}}");
            string log = run.Play(@"host
travel experimentation
land
chat crd gear jar
chat crd gear jar
chat crd gear jar
goto specimen jar
grab
goto specimen jar
grab
goto specimen jar
grab
chat crd enemy hoarding
goto hoarding bug
click
chat crd enemy puffer
goto puffer
wait 0.5
click
chat crd enemy forestgiant
slot 2
goto forestgiant
click
slot 1
click
quit
");
            Assert.Contains("The host has turned this specimen off.", log);
            Assert.Contains("Caught a Spore lizard!", log);
            Assert.Contains("Got a Forest Keeper tissue sample!", log);
            // The second click on the same giant, made from slot 1, is refused.
            Assert.Contains("You already took a sample from this one.", log);
        }
    }
}
