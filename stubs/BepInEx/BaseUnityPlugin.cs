// Stand-in for BepInEx 5's plug-in base and loader records: BaseUnityPlugin does the loader's part for itself.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
    public static class Paths
    {
        // Set by the host to a folder of its own.
        public static string ConfigPath { get; set; }
    }
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // The host may have registered the plug-in already, e.g. to give it a Location.
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                Chainloader.PluginInfos[meta.GUID] = info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info = info;
            info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}
