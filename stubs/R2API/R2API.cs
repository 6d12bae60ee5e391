// Stand-in for R2API: R2API. Plain own code written from the plug-in's calls.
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

namespace R2API
{
    public class LanguageAPI
    {
        public static void Add(string key, string value) => throw new System.NotImplementedException();
    }
    public static class PrefabAPI
    {
        public static GameObject InstantiateClone(this GameObject g, string nameToSet) => throw new System.NotImplementedException();
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork) => throw new System.NotImplementedException();
    }
    public class RecalculateStatsAPI
    {
        public static event RecalculateStatsAPI.StatHookEventHandler GetStatCoefficients;
        public class StatHookEventArgs
        {
            public float armorAdd;
            public float attackSpeedMultAdd;
            public float attackSpeedReductionMultAdd;
            public float damageMultAdd;
            public float moveSpeedMultAdd;
            public float moveSpeedReductionMultAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args);
    }
    public class SoundAPI
    {
        public class SoundBanks
        {
            public static uint Add(byte[] bank) => throw new System.NotImplementedException();
        }
    }
}
namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 1,
    }
    public class NetworkCompatibility : System.Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { }
    }
    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion = 1,
    }
}
