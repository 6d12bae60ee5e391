// Stand-in for the game's RoR2 and EntityStates: States. Plain own code written from the plug-in's calls.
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
    public class EntityStateMachine : MonoBehaviour
    {
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) => throw new System.NotImplementedException();
        public bool IsInMainState() => throw new System.NotImplementedException();
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority) => throw new System.NotImplementedException();
        public void SetNextState(EntityState newNextState) => throw new System.NotImplementedException();
        public void SetNextStateToMain() => throw new System.NotImplementedException();
        public string customName;
        public SerializableEntityStateType mainStateType;
        public EntityState nextState;
        public EntityState state { get; set; }
    }
    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection { get; set; }
        public InputBankTest.ButtonState jump;
        public Vector3 moveVector { get; set; }
        public InputBankTest.ButtonState skill1;
        public InputBankTest.ButtonState skill2;
        public InputBankTest.ButtonState skill3;
        public InputBankTest.ButtonState skill4;
        public InputBankTest.ButtonState sprint;
        public Vector3 aimOrigin { get; set; }
        public struct ButtonState
        {
            public bool down;
            public bool justPressed { get; set; }
            public void PushState(bool newState) => throw new System.NotImplementedException();
        }
    }
}
namespace EntityStates
{
    public class BaseCharacterMain : BaseState
    {
    }
    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }
    public class BaseState : EntityState
    {
        protected Ray GetAimRay() => throw new System.NotImplementedException();
        protected void StartAimMode(float duration = 2f, bool snap = false) => throw new System.NotImplementedException();
        protected float attackSpeedStat;
    }
    public class EntityState
    {
        public virtual void FixedUpdate() => throw new System.NotImplementedException();
        protected T GetComponent<T>() where T : Component => throw new System.NotImplementedException();
        public virtual InterruptPriority GetMinimumInterruptPriority() => throw new System.NotImplementedException();
        public virtual void OnDeserialize(NetworkReader reader) => throw new System.NotImplementedException();
        public virtual void OnEnter() => throw new System.NotImplementedException();
        public virtual void OnExit() => throw new System.NotImplementedException();
        public virtual void OnSerialize(NetworkWriter writer) => throw new System.NotImplementedException();
        public virtual void Update() => throw new System.NotImplementedException();
        protected float age { get; set; }
        protected CharacterBody characterBody { get; set; }
        protected CharacterDirection characterDirection { get; set; }
        protected CharacterMotor characterMotor { get; set; }
        protected float fixedAge { get; set; }
        protected GameObject gameObject { get; set; }
        protected InputBankTest inputBank { get; set; }
        protected bool isAuthority { get; set; }
        public EntityStateMachine outer;
        protected SkillLocator skillLocator { get; set; }
        protected Transform transform { get; set; }
    }
    public class GenericCharacterDeath : BaseState
    {
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) => throw new System.NotImplementedException();
    }
    public class GenericCharacterMain : BaseCharacterMain
    {
        public virtual void ProcessJump() => throw new System.NotImplementedException();
        protected bool jumpInputReceived;
    }
    public class Idle : EntityState
    {
    }
    public enum InterruptPriority
    {
        Any = 0,
        Death = 7,
        PrioritySkill = 2,
        Skill = 1,
    }
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { }
    }
}
