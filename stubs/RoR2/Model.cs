// Stand-in for the game's RoR2 and EntityStates: Model. Plain own code written from the plug-in's calls.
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
    public class CharacterModel : MonoBehaviour
    {
        public CharacterModel.RendererInfo[] baseRendererInfos;
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }
    public class ChildLocator : MonoBehaviour
    {
        public ChildLocator.NameTransformPair[] transformPairs;
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
    }
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }
    public struct ItemDisplayRule
    {
    }
    public class ItemDisplayRuleSet : ScriptableObject
    {
    }
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelParentTransform;
        public Transform modelTransform { get; set; }
    }
    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform cameraPositionTransform;
        public Transform focusPointTransform;
        public float maxDistance;
        public float minDistance;
        public Quaternion modelRotation;
    }
    public class ModelSkinController : MonoBehaviour
    {
        public int currentSkinIndex;
        public SkinDef[] skins;
    }
    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins;
        public SkinDef.GameObjectActivation[] gameObjectActivations;
        public Sprite icon;
        public SkinDef.MeshReplacement[] meshReplacements;
        public SkinDef.MinionSkinReplacement[] minionSkinReplacements;
        public string nameToken;
        public SkinDef.ProjectileGhostReplacement[] projectileGhostReplacements;
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObject rootObject;
        public struct GameObjectActivation
        {
        }
        public struct MeshReplacement
        {
        }
        public struct MinionSkinReplacement
        {
        }
        public struct ProjectileGhostReplacement
        {
        }
    }
    public enum SkinIndex
    {
    }
}
