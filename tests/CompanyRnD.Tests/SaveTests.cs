using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CompanyRnD.Tests
{
    public class SaveTests
    {
        private static HostRun Game() => HostRun.With("[Debug]\nCommands = true\n");

        private static string RndFile(HostRun run, int slot) => Path.Combine(run.GameDir, "save", "CompanyRnD", "LCSaveFile" + slot + ".json");

        private static int Robots(string log) => Regex.Matches(log, @"\n\* [A-Z]{3}-\d{3}: idle").Count;

        [Fact]
        public void Rnd_data_follows_the_save_slot_and_a_new_game_starts_fresh()
        {
            var run = Game();
            run.Play("host 2\nchat crd robot\nsave\nquit\n");
            Assert.True(File.Exists(RndFile(run, 2)));
            Assert.Equal(2, Robots(run.Play("host 2\ntype rnd status\nquit\n")));
            Assert.Equal(1, Robots(run.Play("host 1\ntype rnd status\nquit\n")));
            // The slot's game save is gone (deleted in the menu): a new game there starts fresh.
            File.Delete(Path.Combine(run.GameDir, "save", "LCSaveFile2"));
            string log = run.Play("host 2\ntype rnd status\nquit\n");
            Assert.Contains("New game in this slot: R&D data reset.", log);
            Assert.Equal(1, Robots(log));
            // Deleting the slot with the main menu's button takes its R&D file with it.
            run.Play("host 1\nsave\nhost 2\nsave\ndelete 2\nquit\n");
            Assert.False(File.Exists(RndFile(run, 2)));
            Assert.False(File.Exists(Path.Combine(run.GameDir, "save", "LCSaveFile2")));
            Assert.True(File.Exists(RndFile(run, 1)));
        }

        [Fact]
        public void Unreadable_file_starts_fresh_and_old_saves_migrate()
        {
            var run = Game();
            run.Play("host\nsave\nquit\n");
            File.WriteAllText(RndFile(run, 1), "{ not json");
            string log = run.Play("host\ntype rnd status\nquit\n");
            Assert.Contains("Couldn't load R&D save, starting fresh", log);
            Assert.Equal(1, Robots(log));
            // An old save: stock goes into the first robot's ready boxes, and its station is placed again.
            File.WriteAllText(RndFile(run, 1), "{\"Robots\":[{\"Name\":\"OLD-001\",\"Placed\":true,\"X\":50,\"Z\":50}],\"Stock\":{\"recall\":2},\"PlaceVersion\":1}");
            log = run.Play("host\ntype rnd status\nchat crd company\nwait 40\nquit\n");
            Assert.Contains("Ready to take: Recall Beacon x2 (OLD-001)", log);
            Assert.Contains("Station 0 placed by the selling desk at (0.00, 0.00, 25.00)", log);
        }
    }
}
