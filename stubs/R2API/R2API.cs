// Stand-in for R2API: R2API. Plain own code written from the plug-in's calls.
using System;
using UnityEngine;
using RoR2;

namespace R2API
{
    /// <summary>Language tokens added by mods.</summary>
    public static class LanguageAPI
    {
        /// <summary>Nothing here shows text by token, so the tokens are only accepted.</summary>
        public static void Add(string key, string value)
        {
        }
    }

    public static class PrefabAPI
    {
        /// <summary>A dormant prefab copy of g's hierarchy, named nameToSet.</summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToSet) => InstantiateClone(g, nameToSet, true);

        /// <summary>
        /// A dormant prefab copy of g's hierarchy, named nameToSet. One process holds every peer,
        /// so network registration changes nothing.
        /// </summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            var copy = Engine.Clone(g, true);
            copy.name = nameToSet;
            return copy;
        }
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        /// <summary>Each handler adds to the args whenever a body recalculates its stats.</summary>
        public static event StatHookEventHandler GetStatCoefficients;

        public class StatHookEventArgs
        {
            public float armorAdd;
            public float attackSpeedMultAdd;
            public float attackSpeedReductionMultAdd;
            public float damageMultAdd;
            public float moveSpeedMultAdd;
            public float moveSpeedReductionMultAdd;
        }

        /// <summary>
        /// Runs every handler for the body; a handler that throws is reported and the others
        /// still run.
        /// </summary>
        internal static void GetStatCoefficientsFor(CharacterBody body, StatHookEventArgs args) =>
            Engine.GuardEach(GetStatCoefficients, h => h(body, args), "R2API", "GetStatCoefficients");
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            static uint count;

            /// <summary>Counts the bank and returns its id (1, 2, ...), or 0 for no bank.</summary>
            public static uint Add(byte[] bank)
            {
                if (bank == null || bank.Length == 0) return 0;
                return ++count;
            }
        }
    }
}
namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 1,
    }
    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion = 1,
    }
    /// <summary>Declares how the mod must match between peers; one process here, so nothing to check.</summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { }
    }
}
