// Stand-in for the game's RoR2 and EntityStates: Users. Plain own code written from the plug-in's calls.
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
using RoR2.CameraModes;

namespace RoR2.CameraModes
{
    public class CameraModeBase
    {
    }
}
namespace RoR2
{
    public class CameraRigController : MonoBehaviour
    {
        public CameraModeBase cameraMode { get; set; }
        public LocalUser localUserViewer { get; set; }
        public static List<CameraRigController> readOnlyInstancesList { get; set; }
        public Camera sceneCam;
        public CharacterBody targetBody { get; set; }
    }
    public class InputBindingDisplayController
    {
        public static Action onBindingsChanged;
    }
    public class Loadout
    {
        public Loadout.BodyLoadoutManager bodyLoadoutManager;
        public class BodyLoadoutManager
        {
            public uint GetSkinIndex(BodyIndex bodyIndex) => throw new System.NotImplementedException();
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex) => throw new System.NotImplementedException();
        }
    }
    public class LocalUser
    {
        public UserProfile userProfile { get; set; }
    }
    public class PlayerCharacterMasterController : MonoBehaviour
    {
    }
    public class LocalUserManager
    {
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList { get; set; }
        /// <summary>Stand-in only: signs a profile in as a local user.</summary>
        public static LocalUser AddUser(UserProfile profile) => throw new System.NotImplementedException();
    }
    public static class NetworkExtensions
    {
        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader) => throw new System.NotImplementedException();
        public static void Write(this NetworkWriter writer, HurtBoxReference hurtBoxReference) => throw new System.NotImplementedException();
    }
    public class NetworkUser : MonoBehaviour
    {
        public BodyIndex bodyIndexPreference { get; set; }
        public bool isLocalPlayer { get; set; }
        public LocalUser localUser;
        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList { get; set; }
    }
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; set; }
    }
    public class ShakeEmitter : MonoBehaviour
    {
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay) => throw new System.NotImplementedException();
    }
    public class UserProfile
    {
        public void RequestEventualSave() => throw new System.NotImplementedException();
        public string fileName;
        public KeyboardMap keyboardMap;
        public Loadout loadout;
    }
    public struct Wave
    {
        public float amplitude;
        public float frequency;
    }
}
