/*
 * Startup entry that BepInEx calls once: Awake sets up logging, carries over an older settings
 * file, binds settings and rules, loads tag files and the asset bundle, registers items, applies
 * every Harmony patch in the assembly and starts a hidden persistent runner object.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompanyRnD
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(LethalConfigSupport.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "solnebex.companyrnd";
        public const string Name = "Company R&D";
        public const string Version = "0.5.4";

        internal static ManualLogSource Log;
        internal static Cfg Settings;

        private void Awake()
        {
            // Assigned first because the later steps and other classes log through this shared
            // source.
            Log = Logger;
            // Runs before any Bind so that values copied from the old file are the ones the
            // settings read.
            MoveOldConfig();
            Settings = new Cfg(Config);
            Rules.Bind(Config);
            LethalConfigSupport.TryRegister(Config, "Research and upgrade every item at the R&D bench. Most settings need a restart.", Logger, Array.Empty<string>());
            Catalog.LoadExternalTagFiles(Paths.PluginPath);
            Stations.LoadBundle(Path.GetDirectoryName(Info.Location));
            // Uses the bundle loaded on the line before.
            BrokenRobotItem.Register(Stations.Bundle);
            UsableItems.Register();
            Specimens.Register();
            TrapItems.Register();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            var runner = new GameObject("CompanyRnD.Runner");
            // The runner survives scene loads and is hidden from the hierarchy and from saving.
            DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            SelfTest.Start(runner.AddComponent<Runner>());

            Log.LogInfo(Name + " " + Version + " loaded");
            TestLog.Startup();
        }

        /// <summary>
        /// Picks one other *.companyrnd.cfg in the config folder, copies it over only when the
        /// current file is missing or empty, and renames it to .old either way so it is handled
        /// once; any error is logged and startup continues.
        /// </summary>
        private void MoveOldConfig()
        {
            try
            {
                string old = Array.Find(Directory.GetFiles(Paths.ConfigPath, "*.companyrnd.cfg"),
                    f => f.EndsWith(".companyrnd.cfg", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(Path.GetFileName(f), Guid + ".cfg", StringComparison.OrdinalIgnoreCase));
                if (old == null)
                    return;

                if (!File.Exists(Config.ConfigFilePath) || new FileInfo(Config.ConfigFilePath).Length == 0L)
                {
                    File.Copy(old, Config.ConfigFilePath, true);
                    Config.Reload();
                    Logger.LogInfo("Carried settings over from the old settings file");
                }
                File.Move(old, old + ".old");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Couldn't carry over the old settings: " + e.Message);
            }
        }
    }
}
