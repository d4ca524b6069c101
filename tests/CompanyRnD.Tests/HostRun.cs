using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CompanyRnD.Tests
{
    /// <summary>Plays a script on the Host in its own process, as a player would, and keeps what it printed.</summary>
    public sealed class HostRun
    {
        public string GameDir { get; }
        public string Output { get; private set; } = "";

        private Process live;
        private readonly StringBuilder seen = new StringBuilder();
        private int shown, states;

        public HostRun(string gameDir = null)
        {
            GameDir = gameDir ?? Path.Combine(Path.GetTempPath(), "rnd-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(GameDir);
        }

        public string Config => Path.Combine(GameDir, "BepInEx", "config");

        /// <summary>A new game folder whose plug-in settings file starts with these lines.</summary>
        public static HostRun With(string cfg)
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.Config);
            File.WriteAllText(Path.Combine(run.Config, "solnebex.companyrnd.cfg"), cfg);
            return run;
        }

        /// <summary>Slot 1 saved, its R&amp;D save holding this progress of the gear (JSON members).</summary>
        public HostRun Saved(string gear)
        {
            string save = Path.Combine(GameDir, "save");
            Directory.CreateDirectory(Path.Combine(save, "CompanyRnD"));
            File.WriteAllText(Path.Combine(save, "LCSaveFile1"), "{}");
            File.WriteAllText(Path.Combine(save, "CompanyRnD", "LCSaveFile1.json"), "{\"PlaceVersion\":3,\"Gear\":{" + gear + "}}");
            return this;
        }

        /// <summary>Each text appears in the log, in this order.</summary>
        public static void InOrder(string log, params string[] texts)
        {
            int at = 0;
            foreach (string t in texts)
            {
                int i = log.IndexOf(t, at, StringComparison.Ordinal);
                Xunit.Assert.True(i >= 0, $"missing after {at}: {t}\n{log}");
                at = i + t.Length;
            }
        }

        /// <summary>Runs the commands (one a line) with the start words given; returns what was printed.</summary>
        public string Play(string commands, params string[] words)
        {
            string script = Path.Combine(GameDir, "script.txt");
            File.WriteAllText(script, commands);
            using var p = Process.Start(Info(words, "--script", script));
            var err = p.StandardError.ReadToEndAsync();
            Output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Output += err.Result;
            return Output;
        }

        /// <summary>Starts the Host with the start words and keeps it running for Step; ends at Dispose.</summary>
        public void Start(params string[] words)
        {
            var info = Info(words);
            info.RedirectStandardInput = true;
            live = Process.Start(info);
            DataReceivedEventHandler keep = (_, e) =>
            {
                if (e.Data == null) return;
                lock (seen)
                {
                    seen.AppendLine(e.Data);
                    if (e.Data.StartsWith("Moon: ")) states++;
                    Monitor.PulseAll(seen);
                }
            };
            live.OutputDataReceived += keep;
            live.ErrorDataReceived += keep;
            live.BeginOutputReadLine();
            live.BeginErrorReadLine();
        }

        /// <summary>Sends the commands and waits until they have run (a `show state` sent after them answers);
        /// returns what was printed since the last step.</summary>
        public string Step(string commands)
        {
            lock (seen)
            {
                int want = states + 1;
                live.StandardInput.Write(commands + "show state\n");
                live.StandardInput.Flush();
                var until = DateTime.UtcNow.AddMinutes(2);
                while (states < want && !live.HasExited && DateTime.UtcNow < until) Monitor.Wait(seen, 1000);
                Output = seen.ToString();
                string now = Output.Substring(shown);
                shown = Output.Length;
                return now;
            }
        }

        /// <summary>Quits the running Host.</summary>
        public void Stop()
        {
            live.StandardInput.Write("quit\n");
            live.StandardInput.Close();
            if (!live.WaitForExit(30000)) live.Kill();
        }

        private ProcessStartInfo Info(string[] words, params string[] more)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string a in new[] { "--game-dir", GameDir }) info.ArgumentList.Add(a);
            foreach (string a in more) info.ArgumentList.Add(a);
            foreach (string w in words) info.ArgumentList.Add(w);
            return info;
        }
    }
}
