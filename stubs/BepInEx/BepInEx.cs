// Stand-in for BepInEx: BepInEx. Plain own code written from the plug-in's calls.
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Info, Config and Logger come from the Chainloader's pending load.</summary>
        protected BaseUnityPlugin()
        {
            var pending = Bootstrap.Chainloader.pending
                ?? throw new InvalidOperationException("A plug-in is made by Chainloader.LoadPlugin.");
            Info = pending.Info;
            Config = pending.Config;
            Logger = pending.Logger;
        }
        public ConfigFile Config { get; set; }
        public PluginInfo Info { get; set; }
        protected ManualLogSource Logger { get; set; }
    }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
        }
    }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        internal static BepInPlugin Of(Type type)
        {
            return (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
        }
    }
    public class PluginInfo
    {
        public string Location { get; internal set; }
    }
}
namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  :Source] text" lines to standard output.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
namespace BepInEx.Bootstrap
{
    /// <summary>Loads a plug-in as BepInEx does: its object and component, Info, Config and Logger.</summary>
    public static class Chainloader
    {
        internal sealed class Pending
        {
            public PluginInfo Info;
            public ConfigFile Config;
            public ManualLogSource Logger;
        }
        /// <summary>The load in progress, read by the BaseUnityPlugin constructor.</summary>
        internal static Pending pending;
        private static GameObject manager;

        /// <summary>
        /// Adds the plug-in component to the "BepInEx_Manager" object; its Info (Location =
        /// location), Config (backed by configPath) and Logger are ready when its Awake runs.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(System.Type pluginType, string location, string configPath)
        {
            if (pluginType == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException("not a BaseUnityPlugin: " + pluginType);
            var meta = BepInPlugin.Of(pluginType);
            if (meta == null) throw new ArgumentException(pluginType + " has no BepInPlugin attribute");
            var info = new PluginInfo { Location = location };
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(manager);
            }
            pending = new Pending
            {
                Info = info,
                Config = new ConfigFile(configPath, meta),
                Logger = new ManualLogSource(meta.Name),
            };
            try
            {
                return (BaseUnityPlugin)manager.AddComponent(pluginType);
            }
            finally
            {
                pending = null;
            }
        }
    }
}
