// Stand-in for BepInEx: Configuration. Plain own code written from the plug-in's calls.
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

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { }
    }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { }
    }
    public class ConfigDefinition
    {
        public string Key { get; set; }
    }
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { }
    }
    public class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        public T Value { get; set; }
    }
    public class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; set; }
    }
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => throw new System.NotImplementedException();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => throw new System.NotImplementedException();
        public void Save() => throw new System.NotImplementedException();
    }
}
