// Stand-in for BepInEx: log sources writing to the console and BepInEx/LogOutput.log.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log source. Each line reads "[Level  :Source] text"; it goes to the console and is
    /// appended to LogOutput.log in Paths.BepInExRootPath. Errors also go on to the engine's log,
    /// so listeners on Application.logMessageReceived see them.
    /// </summary>
    public class ManualLogSource
    {
        private static readonly object fileLock = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            string root = Paths.BepInExRootPath;
            if (!string.IsNullOrEmpty(root))
            {
                lock (fileLock)
                {
                    try
                    {
                        Directory.CreateDirectory(root);
                        File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
                    }
                    catch (IOException)
                    {
                        // A log line that can't be written to the file is still on the console.
                    }
                }
            }
            if (level == "Error") Application.Log(line, Environment.StackTrace, LogType.Error);
        }
    }
}
