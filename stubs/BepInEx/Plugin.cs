// Stand-in for BepInEx: the plug-in base class, its attributes, the plug-in list and the folder paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Names a plug-in class: its unique GUID, display name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>
    /// Another plug-in this one needs (hard) or can use when present (soft).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>
    /// What the loader knows about one loaded plug-in.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        /// <summary>Full path of the plug-in's assembly file.</summary>
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    /// <summary>
    /// The loader's folders. The Host sets them under its game folder before loading plug-ins.
    /// </summary>
    public static class Paths
    {
        /// <summary>The BepInEx folder inside the game folder.</summary>
        public static string BepInExRootPath { get; set; }
        /// <summary>Where the .cfg files live (BepInEx/config).</summary>
        public static string ConfigPath { get; set; }
        /// <summary>Where plug-ins are installed (BepInEx/plugins).</summary>
        public static string PluginPath { get; set; }
    }

    /// <summary>
    /// Base of every plug-in. The constructor sets everything up from the class's BepInPlugin
    /// attribute, so Config, Logger and Info are ready when AddComponent runs Awake:
    /// Info is the entry in Chainloader.PluginInfos under the plug-in's GUID (one is made and
    /// recorded there if the loader has not), Logger is a log source named after the plug-in,
    /// and Config is the file GUID.cfg in Paths.ConfigPath.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Metadata ??= metadata;
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", metadata.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The loader's list of loaded plug-ins, keyed by GUID. The Host fills it.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
