// Stand-in for the game's RoR2 and EntityStates: Content. Plain own code written from the plug-in's calls.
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

namespace RoR2
{
    public class EffectDef { }
    public class BodyCatalog
    {
        public static BodyIndex FindBodyIndex(GameObject bodyObject) => throw new System.NotImplementedException();
    }
    public enum BodyIndex
    {
    }
    public static class BuffCatalog
    {
        public static int buffCount => throw new System.NotImplementedException();
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => throw new System.NotImplementedException();
    }
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
    }
    public class EffectData
    {
        public GameObject ResolveNetworkedObjectReference() => throw new System.NotImplementedException();
        public void SetNetworkedObjectReference(GameObject networkedObject) => throw new System.NotImplementedException();
        public Color32 color;
        public float genericFloat;
        public uint genericUInt;
        public Vector3 origin;
        public Quaternion rotation;
        public float scale;
        public Vector3 start;
    }
    public class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) => throw new System.NotImplementedException();
    }
    public class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => throw new System.NotImplementedException();
    }
    public class RoR2Application
    {
        public static Action onLoad;
    }
    public class SurvivorCatalog
    {
        public static SurvivorIndex FindSurvivorIndex(string survivorName) => throw new System.NotImplementedException();
    }
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string cachedName;
        public string descriptionToken;
        public float desiredSortPosition;
        public string displayNameToken;
        public GameObject displayPrefab;
        public string mainEndingEscapeFailureFlavorToken;
        public string outroFlavorToken;
        public Color primaryColor;
    }
    public enum SurvivorIndex
    {
    }
    public class ViewablesCatalog
    {
        public class Node
        {
            public Node(string name, bool isFolder, ViewablesCatalog.Node parent = null) { }
        }
    }
}
namespace RoR2.ContentManagement
{
    public class ContentManager
    {
        public static event ContentManager.CollectContentPackProvidersDelegate collectContentPackProviders;
        /// <summary>Stand-in only: runs the providers, fills the catalogs, then RoR2Application.onLoad.</summary>
        public static void LoadContent() => throw new System.NotImplementedException();
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(ContentManager.AddContentPackProviderDelegate addContentPackProvider);
    }
    public class ContentPack
    {
        public static void Copy(ContentPack src, ContentPack dest) => throw new System.NotImplementedException();
        public NamedAssetCollection<GameObject> bodyPrefabs;
        public NamedAssetCollection<BuffDef> buffDefs;
        public NamedAssetCollection<EffectDef> effectDefs;
        public NamedAssetCollection<Type> entityStateTypes;
        public NamedAssetCollection<GameObject> masterPrefabs;
        public NamedAssetCollection<GameObject> networkedObjectPrefabs;
        public NamedAssetCollection<GameObject> projectilePrefabs;
        public NamedAssetCollection<SkillDef> skillDefs;
        public NamedAssetCollection<SkillFamily> skillFamilies;
        public NamedAssetCollection<SurvivorDef> survivorDefs;
    }
    public class FinalizeAsyncArgs
    {
        public void ReportProgress(float progress) => throw new System.NotImplementedException();
    }
    public class GetContentPackAsyncArgs
    {
        public void ReportProgress(float progress) => throw new System.NotImplementedException();
        public ContentPack output;
    }
    public interface IContentPackProvider
    {
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        string identifier { get; }
    }
    public class LoadStaticContentAsyncArgs
    {
        public void ReportProgress(float progress) => throw new System.NotImplementedException();
    }
    public class NamedAssetCollection<TAsset>
    {
        public void Add(TAsset[] newAssets) => throw new System.NotImplementedException();
    }
}
