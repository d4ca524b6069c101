using System;
using System.Diagnostics;
using System.IO;

namespace CompanyRnD.Tests
{
    /// <summary>Plays a script on the Host in its own process, as a player would, and keeps what it printed.</summary>
    public sealed class HostRun
    {
        public string GameDir { get; }
        public string Output { get; private set; } = "";

        public HostRun(string gameDir = null)
        {
            GameDir = gameDir ?? Path.Combine(Path.GetTempPath(), "rnd-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(GameDir);
        }

        public string Config => Path.Combine(GameDir, "BepInEx", "config");

        /// <summary>Runs the commands (one a line) with the start words given; returns what was printed.</summary>
        public string Play(string commands, params string[] words)
        {
            string script = Path.Combine(GameDir, "script.txt");
            File.WriteAllText(script, commands);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string a in new[] { "--game-dir", GameDir, "--script", script }) info.ArgumentList.Add(a);
            foreach (string w in words) info.ArgumentList.Add(w);
            using var p = Process.Start(info);
            var err = p.StandardError.ReadToEndAsync();
            Output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Output += err.Result;
            return Output;
        }
    }
}
