// Stand-in for the game's RoR2 and EntityStates: Skills. Plain own code written from the plug-in's calls.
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
    public class GenericSkill : MonoBehaviour
    {
        public float CalculateFinalRechargeInterval() => throw new System.NotImplementedException();
        public bool ExecuteIfReady() => throw new System.NotImplementedException();
        public void RecalculateMaxStock() => throw new System.NotImplementedException();
        public void SetSkillOverride(object source, SkillDef skillDef, GenericSkill.SkillOverridePriority priority) => throw new System.NotImplementedException();
        public void UnsetSkillOverride(object source, SkillDef skillDef, GenericSkill.SkillOverridePriority priority) => throw new System.NotImplementedException();
        public CharacterBody characterBody { get; set; }
        public int maxStock { get; set; }
        public float rechargeStopwatch { get; set; }
        public SkillDef skillDef { get; set; }
        public string skillName;
        public int stock { get; set; }
        public enum SkillOverridePriority
        {
            Upgrade = 2,
        }
    }
    public class SkillLocator : MonoBehaviour
    {
        public SkillLocator.PassiveSkill passiveSkill;
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill special;
        public GenericSkill utility;
        public struct PassiveSkill
        {
            public bool enabled;
            public Sprite icon;
            public string skillDescriptionToken;
            public string skillNameToken;
        }
    }
}
namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public virtual bool CanExecute(GenericSkill skillSlot) => throw new System.NotImplementedException();
        public virtual string GetCurrentDescriptionToken(GenericSkill skillSlot) => throw new System.NotImplementedException();
        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => throw new System.NotImplementedException();
        public virtual string GetCurrentNameToken(GenericSkill skillSlot) => throw new System.NotImplementedException();
        public virtual bool IsReady(GenericSkill skillSlot) => throw new System.NotImplementedException();
        public virtual void OnExecute(GenericSkill skillSlot) => throw new System.NotImplementedException();
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) => throw new System.NotImplementedException();
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public int baseMaxStock;
        public float baseRechargeInterval;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation;
        public bool canceledFromSprinting;
        public bool fullRestockOnAssign;
        public Sprite icon;
        public InterruptPriority interruptPriority;
        public bool isCombatSkill;
        public bool mustKeyPress;
        public int rechargeStock;
        public int requiredStock;
        public bool resetCooldownTimerOnUse;
        public string skillDescriptionToken;
        public string skillName;
        public string skillNameToken;
        public int stockToConsume;
    }
    public class SkillFamily : ScriptableObject
    {
        public SkillFamily.Variant[] variants;
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}
