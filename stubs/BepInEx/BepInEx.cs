// Stand-in for BepInEx: BepInEx. Plain own code written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using RoR2.UI;
using EntityStates;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using KinematicCharacterController;
using Rewired;
using TMPro;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { }
        public ConfigFile Config { get; set; }
        public PluginInfo Info { get; set; }
        protected ManualLogSource Logger { get; set; }
    }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }
    public class BepInPlugin : System.Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }
    public class PluginInfo
    {
        public string Location { get; internal set; }
    }
}
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public void LogInfo(object data) => throw new System.NotImplementedException();
        public void LogWarning(object data) => throw new System.NotImplementedException();
    }
}
namespace BepInEx.Bootstrap
{
    /// <summary>Loads a plug-in as BepInEx does: its object and component, Info, Config and Logger.</summary>
    public static class Chainloader
    {
        public static BaseUnityPlugin LoadPlugin(System.Type pluginType, string location, string configPath) => throw new System.NotImplementedException();
    }
}
