// Stand-in for the game's RoR2 and EntityStates: Body. Plain own code written from the plug-in's calls.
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
    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public BuffIndex buffIndex { get; set; }
        public bool canStack;
        public Sprite iconSprite;
        public bool isCooldown;
        public bool isDebuff;
        public bool isHidden;
    }
    public enum BuffIndex
    {
    }
    public class CharacterBody : MonoBehaviour
    {
        public void AddBuff(BuffDef buffDef) => throw new System.NotImplementedException();
        public void AddTimedBuff(BuffDef buffDef, float duration) => throw new System.NotImplementedException();
        public void ClearTimedBuffs(BuffDef buffDef) => throw new System.NotImplementedException();
        public int GetBuffCount(BuffDef buffDef) => throw new System.NotImplementedException();
        public bool HasBuff(BuffDef buffDef) => throw new System.NotImplementedException();
        public void MarkAllStatsDirty() => throw new System.NotImplementedException();
        public void RemoveBuff(BuffDef buffDef) => throw new System.NotImplementedException();
        public bool RollCrit() => throw new System.NotImplementedException();
        public void SetAimTimer(float duration) => throw new System.NotImplementedException();
        public void SetBuffCount(BuffIndex buffType, int newCount) => throw new System.NotImplementedException();
        public float attackSpeed { get; set; }
        public float baseAcceleration;
        public float baseArmor;
        public float baseDamage;
        public int baseJumpCount;
        public float baseJumpPower;
        public float baseMaxHealth;
        public float baseMoveSpeed;
        public string baseNameToken;
        public float baseRegen;
        public Color bodyColor;
        public CharacterBody.BodyFlags bodyFlags;
        public BodyIndex bodyIndex { get; set; }
        public CharacterDirection characterDirection { get; set; }
        public CharacterMotor characterMotor { get; set; }
        public Vector3 corePosition { get; set; }
        public float damage { get; set; }
        public Vector3 footPosition { get; set; }
        public bool hasEffectiveAuthority { get; set; }
        public HealthComponent healthComponent { get; set; }
        public HullClassification hullClassification;
        public InputBankTest inputBank { get; set; }
        public bool isBoss { get; set; }
        public bool isChampion;
        public bool isElite { get; set; }
        public bool isSprinting { get; set; }
        public float jumpPower { get; set; }
        public float level { get; set; }
        public float levelDamage;
        public float levelMaxHealth;
        public float levelMoveSpeed;
        public float levelRegen;
        public CharacterMaster master { get; set; }
        public int maxJumpCount { get; set; }
        public ModelLocator modelLocator { get; set; }
        public float moveSpeed { get; set; }
        public Texture portraitIcon;
        public float radius { get; set; }
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; set; }
        public Rigidbody rigidbody { get; set; }
        public SkillLocator skillLocator { get; set; }
        public SkinIndex skinIndex { get; set; }
        public float sprintingSpeedMultiplier;
        public string subtitleNameToken;
        public TeamComponent teamComponent { get; set; }
        public enum BodyFlags
        {
            IgnoreFallDamage = 1,
        }
    }
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public SerializableEntityStateType deathState;
    }
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward { get; set; }
    }
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public PlayerCharacterMasterController playerCharacterMasterController { get; set; }
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation) => throw new System.NotImplementedException();
    }
    public enum DamageColorIndex
    {
        Default = 0,
    }
    public class DamageDealtMessage
    {
        public GameObject attacker;
        public GameObject victim;
    }
    public class DamageInfo
    {
        public GameObject attacker;
        public bool crit;
        public float damage;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public Vector3 force;
        public GameObject inflictor;
        public Vector3 position;
        public float procCoefficient;
        public bool rejected;
    }
    public enum DamageSource
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Special = 8,
    }
    public enum DamageType
    {
        Generic = 0,
    }
    public struct DamageTypeCombo
    {
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource) { }
    }
    public enum DamageTypeExtended
    {
        Generic = 0,
    }
    public class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => throw new System.NotImplementedException();
    }
    public class GlobalEventManager : MonoBehaviour
    {
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) => throw new System.NotImplementedException();
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => throw new System.NotImplementedException();
        public static GlobalEventManager instance;
        public static event Action<DamageDealtMessage> onClientDamageNotified;
    }
    public class HealthComponent : MonoBehaviour
    {
        public void TakeDamage(DamageInfo damageInfo) => throw new System.NotImplementedException();
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false) => throw new System.NotImplementedException();
        public bool alive { get; set; }
        public CharacterBody body;
        public float combinedHealth { get; set; }
    }
    public enum HullClassification
    {
        Human = 0,
    }
    public class HurtBox : MonoBehaviour
    {
        public Collider collider { get; set; }
        public HealthComponent healthComponent;
        public bool isBullseye;
        public TeamIndex teamIndex { get; set; }
    }
    public struct HurtBoxReference
    {
        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => throw new System.NotImplementedException();
        public HurtBox ResolveHurtBox() => throw new System.NotImplementedException();
    }
    public class RoR2Content
    {
        public class Buffs
        {
            public static BuffDef Nullified;
        }
    }
    public class Run : MonoBehaviour
    {
        public static Run instance { get; set; }
        public int stageClearCount { get; set; }
    }
    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; }
    }
    public enum TeamIndex
    {
    }
    public class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => throw new System.NotImplementedException();
    }
}
